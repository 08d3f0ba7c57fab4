using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BrameMex.Teleprompter.Engine.Script;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Exceptions;

namespace BrameMex.Teleprompter.Engine.Import;

/// <summary>
/// PDF has no paragraphs, lists or headings: only text sprinkled across a page
/// with a position and a font size on it. So we read the words of each page and
/// work out the structure from that - which lines join up into a paragraph,
/// which line opens a list, which line is the title - and leave that structure
/// out as the plain-text markup the rest of the app reads.
///
/// Pictures cannot be carried over, so they are only counted and left out.
/// </summary>
public static partial class PdfImporter
{
    private const string Bullets = "•●◦▪■□–·‣⁃▸►➢✓✔-*o";

    // A line that is nothing but a page number ("-3-", "Page 3", "3 of 12").
    [GeneratedRegex(@"^\s*(?:page\s*)?[\divxlcIVXLC]+(?:\s*(?:of|/)\s*\d+)?\s*$|^\s*[-–—]\s*\d+\s*[-–—]\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex PageNumber();

    // Titles a writer forgot to fill in: the application that made the file leaks through.
    [GeneratedRegex(@"^(?:untitled|document\d*|microsoft word - .*|.*\.(?:docx?|pdf|txt|rtf|odt|pptx?|indd|pages|html?))$", RegexOptions.IgnoreCase)]
    private static partial Regex PoorTitle();

    // A list marker that is a number with its dot or bracket: "1." "12)" "(3)".
    [GeneratedRegex(@"^\(?(\d{1,3})[.)]$")]
    private static partial Regex NumberBullet();

    public static ImportResult Import(string path, ImportOptions options)
    {
        var notes = new List<string>();
        var name = Path.GetFileName(path);

        using var stream = ImportHelpers.OpenShared(path);
        PdfDocument doc;
        try
        {
            doc = PdfDocument.Open(stream, new ParsingOptions
            {
                UseLenientParsing = true,
                // A font that cannot be loaded must not fail the page: we read the
                // mappings a font says it has, and most of a script reads fine
                // without the glyph shapes.
                SkipMissingFonts = true
            });
        }
        // An encrypted PDF is the one failure that is not a damaged file, and the
        // message has to say so - "did not really open" tells the writer nothing.
        catch (PdfDocumentEncryptedException ex)
        {
            throw new InvalidDataException(
                $"{name} is protected with a password. Open it in a PDF reader, save a copy without the password, and open that copy.", ex);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure but running out of memory reads as a damaged file, cause kept inside;
            // the encrypted case is caught first and keeps its own message.
            throw new InvalidDataException(
                $"{name} cannot be read as a PDF: the file is damaged, or it is not really a PDF.", ex);
        }

        using (doc)
        {
            var pages = new List<List<Line>>();
            var unreadable = new List<int>();
            int pictures = 0, rotated = 0;

            for (int p = 1; p <= doc.NumberOfPages; p++)
            {
                try
                {
                    var page = doc.GetPage(p);
                    pictures += page.NumberOfImages;
                    var words = new List<PdfWord>();

                    foreach (var w in page.GetWords())
                    {
                        // A caption written down the side is not in the middle of a script.
                        if (w.TextOrientation != TextOrientation.Horizontal) { rotated++; continue; }
                        // With no letters there is no size or baseline; Letters[0] and Max below
                        // need at least one.
                        if (string.IsNullOrWhiteSpace(w.Text) || w.Letters.Count == 0) continue;

                        // A font name says how it is drawn ("Garamond-Bold"); when the word
                        // gives none, its first letter's stands in.
                        string font = w.FontName ?? w.Letters[0].FontName ?? "";
                        var style = RunStyle.None;
                        if (font.Contains("Bold", StringComparison.OrdinalIgnoreCase)
                            || font.Contains("Black", StringComparison.OrdinalIgnoreCase)
                            || font.Contains("Heavy", StringComparison.OrdinalIgnoreCase)) style |= RunStyle.Bold;
                        if (font.Contains("Italic", StringComparison.OrdinalIgnoreCase)
                            || font.Contains("Oblique", StringComparison.OrdinalIgnoreCase)) style |= RunStyle.Italic;

                        // A word is as big as its biggest letter; without a point size,
                        // the height of its box stands in.
                        double size = w.Letters.Max(l => l.PointSize);
                        if (size <= 0) size = w.BoundingBox.Height;

                        words.Add(new PdfWord
                        {
                            Text = w.Text.Trim(),
                            Left = w.BoundingBox.Left,
                            Right = w.BoundingBox.Right,
                            Baseline = w.Letters[0].StartBaseLine.Y,
                            Size = Math.Max(1, size),
                            Style = style
                        });
                    }

                    pages.Add(BuildLines(words, page.Height));
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // An unreadable page keeps its place as an empty one and counts as a page
                    // without text.
                    unreadable.Add(p);
                    pages.Add(new List<Line>());
                }
            }

            string title = PdfTitle(doc) ?? ScriptImporter.TitleOf(path);

            if (unreadable.Count > 0)
                notes.Add((unreadable.Count == 1 ? "Page " : "Pages ") + ImportHelpers.JoinNumbers(unreadable) + " could not be read.");

            // When every page failed, only the unreadable-pages note stands: a scan needs at least
            // one page that was read.
            if (pages.All(p => p.Count == 0))
            {
                // Pages that could not be read are no sign of a scan.
                if (doc.NumberOfPages == 0 || unreadable.Count < doc.NumberOfPages)
                    notes.Add(doc.NumberOfPages == 0
                        ? "The PDF has no pages."
                        : "This PDF has no text, only pictures of its pages (a scan). Run text recognition (OCR) on it in a PDF program first, then open the result.");
                return new ImportResult("", title, "PDF", notes);
            }

            DropRepeatedLines(pages);

            var writer = new MarkupWriter();
            Write(pages, writer, options);
            string body = string.Concat(pages.SelectMany(p => p).Select(l => l.Text));

            // Private-use, control and replacement characters count as text a font did not map.
            // Example: 50 of them in 400 characters give the note, since 500 > 400.
            int missingText = body.Count(c => char.GetUnicodeCategory(c) == UnicodeCategory.PrivateUse
                                              || c < ' ' || c == 0xFFFD);
            if (body.Length > 0 && missingText * 10 > body.Length)
            {
                notes.Add("Some of this PDF's fonts do not say which letters they draw, so parts of the text may be wrong. " +
                          "Text recognition (OCR) on the PDF gives better text.");
            }

            ImportHelpers.WarnCount(notes, pictures, "picture", "pictures", "left out");
            if (rotated > 0)
                notes.Add("Text that runs up, down or upside down on the page was left out.");

            return new ImportResult(writer.ToString(), title, "PDF", notes);
        }
    }

    /// <summary>The title the PDF names for itself, when it names a real one.</summary>
    private static string? PdfTitle(PdfDocument doc)
    {
        var title = ImportHelpers.NullIfBlank(doc.Information?.Title);
        return title is null || PoorTitle().IsMatch(title) ? null : title;
    }

    /// <summary>Puts a page's loose words onto lines, top to bottom, left to right.</summary>
    private static List<Line> BuildLines(List<PdfWord> words, double pageHeight)
    {
        // Two words share a line when their letters share a baseline, and their
        // size bounds how far apart those baselines can be and still count: a
        // run of small print must not join the body text above it because the
        // page has no other line between them.
        var lines = new List<Line>();
        // PDF measures y upward from the bottom of the page, so the highest baseline comes first.
        foreach (var w in words.OrderByDescending(w => w.Baseline).ThenBy(w => w.Left))
        {
            var line = lines.Count > 0 ? lines[^1] : null;
            // Words are measured against the line's first baseline, not the last word's. Example:
            // a 12-point line and a 10-point word allow 4 points, so baselines 700 and 697 share a
            // line, 700 and 695 do not.
            if (line != null
                && Math.Abs(line.Baseline - w.Baseline) <= Math.Max(1, 0.4 * Math.Min(line.Size, w.Size)))
            {
                line.Words.Add(w);
            }
            else
            {
                line = new Line { Baseline = w.Baseline };
                line.Words.Add(w);
                lines.Add(line);
            }
            line.Size = Math.Max(line.Size, w.Size);
        }

        foreach (var line in lines)
        {
            // Example for the joining below: two 12-point words 1 point apart are joined, being
            // under 1.2; overlapping words are joined too.
            line.Words.Sort((a, b) => a.Left.CompareTo(b.Left));

            // Words closer together than a tenth of their size belong together,
            // with no space between them.
            for (int i = 1; i < line.Words.Count; i++)
                line.Words[i].Joined = line.Words[i].Left - line.Words[i - 1].Right
                                       < 0.1 * Math.Min(line.Words[i].Size, line.Words[i - 1].Size);

            line.PageHeight = pageHeight;
            line.Left = line.Words[0].Left;
            line.Right = line.Words[^1].Right;
            // The line's size is the one most of its letters are set in, so a big
            // initial or a small mark in another font does not decide it.
            line.Size = line.Words
                .GroupBy(w => Math.Round(w.Size))
                .OrderByDescending(g => g.Sum(w => w.Text.Length))
                .First().First().Size;
            line.Text = JoinWords(line.Words);
        }
        return lines;
    }

    /// <summary>
    /// Drops lines that sit on nearly every page in the same spot: headers,
    /// footers and the lines a document keeps printing across its own pages.
    /// </summary>
    private static void DropRepeatedLines(List<List<Line>> pages)
    {
        int withText = pages.Count(p => p.Count > 0);
        // Example: 10 pages with text need a line on 5 of them, 4 pages on 3; with fewer than
        // three pages only page numbers are dropped.
        double needed = Math.Max(3, withText / 2.0);

        var exact = new Dictionary<string, int>(StringComparer.Ordinal);
        var masked = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var page in pages)
        {
            var edges = EdgeLines(page);
            foreach (var key in edges.Select(e => Key(e.Line)).Distinct())
                exact[key] = exact.GetValueOrDefault(key) + 1;
            // Second count, with digits wiped, so "Page 3" and "Page 4" count together.
            foreach (var key in edges.Select(e => Masked(e.Line)).Distinct())
                masked[key] = masked.GetValueOrDefault(key) + 1;
        }

        foreach (var page in pages)
        {
            var drop = EdgeLines(page).Where(e =>
                    PageNumber().IsMatch(e.Line.Text)
                    || (withText >= 3 && exact.GetValueOrDefault(Key(e.Line)) >= needed)
                    || (withText >= 3 && e.Solitary && masked.GetValueOrDefault(Masked(e.Line)) >= needed))
                .Select(e => e.Line).ToHashSet();
            page.RemoveAll(drop.Contains);
        }
    }

    // Same text at the same height on the page; the masked key wipes the digits too.
    private static string Key(Line l) => l.Text.ToLowerInvariant().Trim() + "@" + Math.Round(l.Baseline / 4);
    /// <summary>
    /// Example: baselines 790 and 793 both give 198, and "Page 3" and "Page 12" both mask to "page
    /// #".
    /// </summary>
    private static string Masked(Line l) => Regex.Replace(l.Text.ToLowerInvariant(), @"\d+", "#").Trim() + "@" + Math.Round(l.Baseline / 4);

    /// <summary>
    /// The lines at the top and the bottom edge of a page, with whether the
    /// paragraph begins and ends on them. Repeats only count when they sit
    /// alone at an edge: a body line with those words in it, or a slide's one
    /// line in the middle of the page, must not be thrown away.
    /// </summary>
    private static List<(Line Line, bool Solitary)> EdgeLines(List<Line> lines)
    {
        // True when line upper and the one below it lie more than 1.4 usual gaps apart; an index
        // off either end gives false.
        bool SeamBelow(int upper, double gap) => upper >= 0 && upper + 1 < lines.Count
            && lines[upper].Baseline - lines[upper + 1].Baseline > 1.4 * gap;

        // A gap between neighbours wider than the page's usual one means a
        // second paragraph begins somewhere between them; a page with no usable
        // gap measures against its first line's size.
        var gap = Median(Gaps(lines)) ?? (lines.Count > 0 ? lines[0].Size * 1.2 : 0);

        var result = new List<(Line Line, bool Solitary)>();
        for (int i = 0; i < Math.Min(2, lines.Count); i++)
            result.Add((lines[i], SeamBelow(i, gap) || SeamBelow(i + 1, gap) && i + 1 < 2));
        for (int i = Math.Max(2, lines.Count - 2); i < lines.Count; i++)
            result.Add((lines[i], SeamBelow(i - 1, gap) || SeamBelow(i - 2, gap) && i - 1 >= lines.Count - 2));
        // Whatever their seams, only lines in the top or bottom band come back: on a 792-point
        // page, baselines above 696.96 or below 95.04.
        return result.Where(e => IsEdge(e.Line)).ToList();
    }

    // A line within the top or bottom eighth or so of its page, or any line
    // when the page has no height.
    private static bool IsEdge(Line l) => l.PageHeight <= 0
        || l.Baseline > 0.88 * l.PageHeight || l.Baseline < 0.12 * l.PageHeight;

    private static void Write(List<List<Line>> pages, MarkupWriter w, ImportOptions options)
    {
        // The body size is the one most of the text is set in; none when every line was a page
        // number or a header.
        double body = pages.SelectMany(p => p).ToList()
            .GroupBy(l => Math.Round(l.Size))
            .OrderByDescending(g => g.Sum(l => l.Text.Length))
            .FirstOrDefault()?.First().Size ?? 0;
        // The usual distance between lines is the median gap of the whole file,
        // or 1.2 of the body size when there is none. A page with too few lines
        // keeps it.
        double gap = Median(pages.SelectMany(Gaps)) ?? body * 1.2;

        Paragraph? para = null;
        bool first = true;
        foreach (var page in pages)
        {
            // Empty pages make no slide, and a paragraph left open runs on across them to the next
            // page with text.
            if (page.Count == 0) continue;

            if (options.PdfPagesAsSlides)
            {
                // With pages as slides every page starts a fresh paragraph, so none carries over.
                Flush(ref para, w, body);
                if (!first) w.SlideBreak();
            }
            first = false;

            // A page with enough lines measures its own line spacing.
            double lineGap = page.Count >= 4 ? Median(Gaps(page)) ?? gap : gap;

            // Past the writer's measure a sentence does not run on to the next
            // line, so a line that stops anywhere but near its page's right edge
            // closed its sentence and the next one opens another.
            double rightEdge = Percentile(page.Select(l => l.Right), 0.9);

            Line? previous = null;
            foreach (var line in page)
            {
                var bullet = BulletOf(line);
                // A line opens a new paragraph when it has a bullet or number at
                // its front, sits further below the line before than the spacing
                // allows, is indented, changes size, or follows a short line that
                // ended a sentence. The first line of a page carries on the
                // paragraph the page before left open, when it reads on.
                bool newParagraph = para == null
                    || (previous == null
                        ? !ContinuesOnNextPage(para, line)
                        : bullet != null
                          || previous.Baseline - line.Baseline > 1.35 * lineGap
                          || line.Left - (para.Bullet != null ? para.TextLeft : previous.Left)
                              > 0.9 * Math.Min(previous.Size, line.Size)
                          || Math.Abs(line.Size - previous.Size) > 0.15 * Math.Max(line.Size, previous.Size)
                          // A line that ends a sentence well short of the page's
                          // right edge closes its paragraph.
                          || EndsSentence(previous.Text) && previous.Right < rightEdge - 4 * Math.Min(previous.Size, line.Size));

                if (newParagraph)
                {
                    Flush(ref para, w, body);
                    para = new Paragraph { Size = line.Size, TextLeft = line.Left };
                    if (bullet != null)
                    {
                        para.Bullet = bullet;
                        // With the marker skipped, later lines of the item are measured against
                        // where its text begins.
                        para.TextLeft = line.Words.Count > 1 ? line.Words[1].Left : line.Left;
                    }
                }

                // para is set by now, since newParagraph is true whenever it was null; only the
                // line that opened a list item loses its marker.
                AddLine(para!, line, newParagraph && bullet != null);
                previous = line;
            }
        }
        Flush(ref para, w, body);
    }

    /// <summary>The gap between each pair of neighbouring lines on a page.</summary>
    private static IEnumerable<double> Gaps(List<Line> lines)
    {
        for (int i = 1; i < lines.Count; i++)
        {
            // A gap of three line heights or more is a break between blocks, not
            // line spacing.
            double gap = lines[i - 1].Baseline - lines[i].Baseline;
            // Example: for 12-point lines, gaps of 36 points or more are left out, as are gaps of
            // zero or less.
            if (gap > 0 && gap < 3 * Math.Max(lines[i].Size, lines[i - 1].Size))
                yield return gap;
        }
    }

    /// <summary>
    /// A paragraph carries on over a page break when it did not end a sentence
    /// and the next page opens at its size with a lower-case word.
    /// </summary>
    private static bool ContinuesOnNextPage(Paragraph para, Line first)
        => para.LastLine != null
           && !EndsSentence(para.LastLine.Text)
           && Math.Abs(first.Size - para.Size) <= 0.15 * para.Size
           && char.IsLower(first.Text.FirstOrDefault(char.IsLetterOrDigit));

    /// <summary>Whether the text stops at the end of a sentence.</summary>
    private static bool EndsSentence(string text)
    {
        // A bare colon ends a sentence, but a closing quote or bracket does only after "!", "." or
        // "?".
        var trailing = text.TrimEnd();
        return trailing.Length > 0 && (trailing[^1] switch { '!' or '.' or ':' or '?' or '…' => true, _ => false }
                                       || (trailing.Length > 1 && trailing[^1] is '"' or ')' or '’' or '”'
                                           && trailing[^2] is '!' or '.' or '?'));
    }

    /// <summary>How a line that opens a list entry marks it - "-" or "3." - or null when it is not a list entry.</summary>
    private static string? BulletOf(Line line)
    {
        // A marker stands alone: a bullet or a number with its dot or bracket.
        // Needing a second word keeps a footnote's lone "1" from opening a list.
        if (line.Words.Count < 2) return null;
        var first = line.Words[0].Text;
        if (first.Length == 1 && Bullets.Contains(first[0])) return "-";

        // Example: "(3)" and "12)" give "3." and "12."; four digits are no marker.
        var m = NumberBullet().Match(first);
        return m.Success ? m.Groups[1].Value + "." : null;
    }

    private static void AddLine(Paragraph para, Line line, bool skipBullet)
    {
        para.Lines++;
        para.LastLine = line;
        if (para.Words.Count > 0)
            para.LineStarts.Add(para.Words.Count);

        foreach (var word in skipBullet ? line.Words.Skip(1) : (IEnumerable<PdfWord>)line.Words)
        {
            // A word broken across a line end with a hyphen is joined back
            // together when the next line goes on in lower case; before a
            // capital the hyphen stays.
            if (ReferenceEquals(word, line.Words[skipBullet ? 1 : 0])
                && para.Words.Count > 0 && para.Words[^1] is var last && last.Text.Length > 1
                && last.Text[^1] == '-' && char.IsLetter(last.Text[^2]) && word.Text.Length > 0
                && char.IsLower(word.Text[0]))
            {
                // A new word replaces the last one, so the word its line still holds stays as it
                // was. Example: "teleprom-" and "pter" become "teleprompter"; "Anglo-" and "Saxon"
                // stay apart.
                para.Words[^1] = new PdfWord
                {
                    Text = last.Text[..^1] + word.Text,
                    Left = last.Left,
                    Right = word.Right,
                    Baseline = word.Baseline,
                    Size = last.Size,
                    Style = last.Style,
                    Joined = last.Joined
                };
                para.LineStarts.Remove(para.Words.Count);   // the line now starts inside the joined word
                continue;
            }
            para.Words.Add(word);
        }
    }

    private static void Flush(ref Paragraph? para, MarkupWriter w, double body)
    {
        if (para == null || para.Words.Count == 0) { para = null; return; }

        var text = JoinWords(para.Words);

        // Example with 11-point body text: 18 points is level 1, 15 is level 2, 14 is level 3, and
        // 13 stays body text, being under 13.2.
        if (para.Bullet == null && para.Size >= 1.2 * body && text.Length <= 120 && para.Lines <= 3)
        {
            w.Heading(para.Size >= 1.6 * body ? 1 : para.Size >= 1.35 * body ? 2 : 3, text);
            para = null;
            return;
        }

        if (para.Bullet != null) w.BeginListItem(para.Bullet, 0);
        else w.BeginParagraph();

        // Neighbouring words of the same style are written as one run.
        RunStyle run = para.Words[0].Style;
        var buffer = new StringBuilder(para.Words[0].Text);
        for (int i = 1; i < para.Words.Count; i++)
        {
            var word = para.Words[i];
            // Joined words get no space between them, except where a new line begins.
            bool space = !word.Joined || para.LineStarts.Contains(i);
            if (word.Style == run) buffer.Append(space ? " " : "").Append(word.Text);
            else
            {
                w.Text(buffer.ToString(), new InlineStyle(run, null));
                if (space) w.Text(" ", default);
                buffer.Clear().Append(word.Text);
                run = word.Style;
            }
        }
        w.Text(buffer.ToString(), new InlineStyle(run, null));

        w.EndParagraph();
        para = null;
    }

    private static string JoinWords(IEnumerable<PdfWord> words)
    {
        var sb = new StringBuilder();
        foreach (var word in words)
        {
            // A word joined to the one before it gets no space.
            if (sb.Length > 0 && !word.Joined) sb.Append(' ');
            sb.Append(word.Text);
        }
        return sb.ToString();
    }

    private static double? Median(IEnumerable<double> values)
    {
        var v = values.OrderBy(v => v).ToList();
        // An even count takes the upper middle: 10, 12, 14, 16 give 14.
        return v.Count == 0 ? null : v[v.Count / 2];
    }

    private static double Percentile(IEnumerable<double> values, double p)
    {
        var v = values.OrderBy(v => v).ToList();
        return v.Count == 0 ? 0 : v[Math.Clamp((int)(p * (v.Count - 1)), 0, v.Count - 1)];
    }

    private sealed class PdfWord
    {
        public string Text = "";
        public double Left, Right, Baseline, Size;
        public RunStyle Style;
        public bool Joined;
    }

    private sealed class Line
    {
        public readonly List<PdfWord> Words = new();
        public string Text = "";
        public double Left, Right, Size, Baseline, PageHeight;
    }

    private sealed class Paragraph
    {
        public readonly List<PdfWord> Words = new();
        // The word index of the first word of each line after the first.
        public readonly HashSet<int> LineStarts = new();
        public double Size;
        public string? Bullet;
        public double TextLeft;
        public int Lines;
        public Line? LastLine;
    }
}
