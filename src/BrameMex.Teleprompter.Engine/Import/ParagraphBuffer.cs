using System.Text;

namespace BrameMex.Teleprompter.Engine.Import;

/// <summary>
/// One paragraph as it has been read out of a source document: styled runs, hard breaks and
/// page breaks, plus what kind of paragraph it is. A format writes these out through
/// <see cref="ImportHelpers.ParagraphSink"/>.
/// </summary>
internal sealed class ParagraphBuffer
{
    public List<Piece> Pieces { get; } = new();
    public List<string> Notes { get; } = new();

    /// <summary>0 for body text, otherwise the 1-6 heading level.</summary>
    public int Heading { get; set; }
    /// <summary>Bullet marker for a list item, or null for a plain paragraph.</summary>
    public string? Bullet { get; set; }
    /// <summary>Nesting level of a list item; 0 outside a list.</summary>
    public int Indent { get; set; }
    public bool BreakBefore { get; set; }
    public bool BreakAfter { get; set; }

    /// <summary>
    /// Hidden runs and runs of only whitespace do not count.
    /// </summary>
    public bool HasText => Pieces.Any(p => p.Kind == PieceKind.Text && p.Text.Trim().Length > 0);

    public void Add(string? text, InlineStyle style, bool hidden = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        if (hidden)
        {
            // Hidden text is kept whole and unstyled and leaves the spacing state alone, so a run
            // after it still loses a leading space when the run before it ended in one.
            Pieces.Add(new Piece(PieceKind.Hidden, text, InlineStyle.Plain));
            return;
        }
        // A leading space is dropped when the previous run already ended in one, so run
        // boundaries do not double the spacing between words.
        if (_space && text.Length > 0 && text[0] == ' ') text = text.TrimStart(' ');
        // A run of nothing but spaces adds no piece.
        if (text.Length == 0) return;
        Pieces.Add(new Piece(PieceKind.Text, text, style));
        _space = text[^1] == ' ';
    }

    public void LineBreak()
    {
        Pieces.Add(new Piece(PieceKind.LineBreak, "", InlineStyle.Plain));
        // As at the start of the paragraph, the next run's leading spaces are dropped after a hard
        // break.
        _space = true;
    }

    /// <summary>
    /// A page break leaves the spacing state as it was.
    /// </summary>
    public void PageBreak() => Pieces.Add(new Piece(PieceKind.PageBreak, "", InlineStyle.Plain));

    public string PlainText()
    {
        var sb = new StringBuilder();
        foreach (Piece p in Pieces)
        {
            // Line breaks read as spaces; hidden text and page breaks are left out.
            if (p.Kind == PieceKind.Text) sb.Append(p.Text);
            else if (p.Kind == PieceKind.LineBreak) sb.Append(' ');
        }
        return ImportHelpers.Collapse(sb.ToString());
    }

    /// <summary>Writes the paragraph into the output document, honouring page breaks.</summary>
    public void WriteTo(MarkupWriter w, bool pageBreaksAsSlides)
    {
        if (BreakBefore && pageBreaksAsSlides) w.SlideBreak();

        // Line breaks at either edge of the paragraph are layout slack and are skipped.
        int first = 0, last = Pieces.Count - 1;
        while (first <= last && Pieces[first].Kind == PieceKind.LineBreak) first++;
        while (last >= first && Pieces[last].Kind == PieceKind.LineBreak) last--;

        if (Heading > 0)
        {
            // A page break before the heading's words opens a new slide ahead of the heading;
            // one after them closes the heading's slide once the heading is written.
            int text = Pieces.FindIndex(p => p.Kind == PieceKind.Text);
            int pageBreak = Pieces.FindIndex(p => p.Kind == PieceKind.PageBreak);
            // Only the first page break counts; when the paragraph has no text at all, it goes
            // ahead of the heading.
            if (pageBreaksAsSlides && pageBreak >= 0 && (text < 0 || pageBreak < text))
                w.SlideBreak();
            w.Heading(Heading, PlainText());
            // In a heading every hidden piece joins one comment written after the heading,
            // wherever it stood; a blank one is dropped.
            string documentNote = string.Concat(
                Pieces.Where(p => p.Kind == PieceKind.Hidden).Select(p => p.Text));
            if (documentNote.Trim().Length > 0) w.Comment(documentNote);
            foreach (string note in Notes) w.Note(note);
            if (pageBreaksAsSlides && pageBreak >= 0 && text >= 0 && pageBreak > text) w.SlideBreak();
        }
        else
        {
            if (Bullet is not null) w.BeginListItem(Bullet, Indent);
            else w.BeginParagraph();
            // Consecutive hidden pieces are gathered and sent as one comment; anything between
            // them flushes it, so comments keep their place among text and slide breaks.
            var pending = new StringBuilder();
            for (int i = first; i <= last; i++)
            {
                Piece piece = Pieces[i];
                if (piece.Kind == PieceKind.Hidden) { pending.Append(piece.Text); continue; }
                if (pending.Length > 0)
                {
                    w.Comment(pending.ToString());
                    pending.Clear();
                }
                switch (piece.Kind)
                {
                    case PieceKind.Text: w.Text(piece.Text, piece.Style); break;
                    case PieceKind.LineBreak: w.LineBreak(); break;
                    case PieceKind.PageBreak: if (pageBreaksAsSlides) w.SlideBreak(); break;
                }
            }
            if (pending.Length > 0) w.Comment(pending.ToString());
            foreach (string note in Notes) w.Note(note);
            w.EndParagraph();
        }

        if (BreakAfter && pageBreaksAsSlides) w.SlideBreak();
    }

    /// <summary>
    /// Starts true, so leading spaces on a paragraph's first run are dropped as well.
    /// </summary>
    private bool _space = true;
}
