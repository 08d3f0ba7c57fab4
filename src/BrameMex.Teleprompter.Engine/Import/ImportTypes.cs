namespace BrameMex.Teleprompter.Engine.Import;

/// <summary>
/// The outcome of reading one document: the script in the program's markup, a title for it, and anything the reader had to leave out.
/// </summary>
public sealed record ImportResult(string Markup, string Title, string Format, IReadOnlyList<string> Warnings)
{
	/// <summary>The document was already in the program's own format: read again, not translated.</summary>
	public bool IsNative { get; init; }
}

/// <summary>Choices that are about the people making the script, not about the document.</summary>
public sealed class ImportOptions
{
	/// <summary>Each page of a PDF starts a new slide.</summary>
	public bool PdfPagesAsSlides { get; set; }

	/// <summary>A word-processor comment is kept as a note on its paragraph.</summary>
	public bool CommentsAsNotes { get; set; } = true;

	/// <summary>A page break in the document becomes a slide break.</summary>
	public bool PageBreaksAsSlides { get; set; } = true;

	/// <summary>The text on the slides of a deck is kept as notes.</summary>
	public bool SlideTextAsNotes { get; set; } = true;

	/// <summary>Subtitle timings are kept as comments on the lines they were on.</summary>
	public bool SubtitleTimesAsComments { get; set; }
}
