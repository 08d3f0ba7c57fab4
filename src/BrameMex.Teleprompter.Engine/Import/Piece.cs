namespace BrameMex.Teleprompter.Engine.Import;

/// <summary>Smallest unit of a document: a run of text, a hard break or a page break.</summary>
internal readonly record struct Piece(PieceKind Kind, string Text, InlineStyle Style);

/// <summary>What a <see cref="Piece"/> is.</summary>
internal enum PieceKind
{
    /// <summary>A run of text.</summary>
    Text,
    /// <summary>A hard line break inside a paragraph.</summary>
    LineBreak,
    /// <summary>A page break.</summary>
    PageBreak,
    /// <summary>Text the document hides.</summary>
    Hidden,
}
