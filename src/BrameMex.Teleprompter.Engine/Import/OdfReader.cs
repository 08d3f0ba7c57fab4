/*
 * Turns an OpenDocument text package into script markup. The constructor loads content.xml, which
 * is required, and styles.xml, which is optional, and indexes their named styles and list styles.
 * The caller then hands body elements to Blocks, which dispatches headings, paragraphs, lists,
 * sections and tables; each paragraph fills a ParagraphBuffer through Inline and is then written.
 * Formatting is resolved by walking a style's parent chain, and every flag a style leaves unset
 * stays null. Pictures, embedded objects and tables are tallied while reading and reported by
 * AddWarnings afterwards.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BrameMex.Teleprompter.Engine.Import
{
    /// <summary>
    /// Reads the text of an OpenDocument package (content.xml, with its styles) into the markup, the way DocxImporter reads Word:
    /// each paragraph through a <see cref="ParagraphBuffer"/>, headings by their outline level, lists with their bullets or
    /// numbers, spans with their styles, notes and comments as notes, text boxes after their paragraph, tables cell by cell.
    /// </summary>
    internal sealed class OdfReader
    {
        public static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
        public static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
        public static readonly XNamespace Style = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
        public static readonly XNamespace Fo = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
        public static readonly XNamespace Draw = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
        public static readonly XNamespace Presentation = "urn:oasis:names:tc:opendocument:xmlns:presentation:1.0";
        public static readonly XNamespace Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
        private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";

        /// <summary>
        /// What the reader keeps of a named style: its parent's name, its own run formatting,
        /// whether it starts a new page, its outline level (0 for none) and its list style's name.
        /// </summary>
        private sealed record OdfStyle(string? Parent, RunFormat Run, bool BreakBefore, int Outline, string? ListStyle);

        private readonly ZipArchive _zip;
        private readonly ImportOptions _options;
        private readonly MarkupWriter _w;
        /// <summary>
        /// Named styles from styles.xml and content.xml, keyed by style:name with case kept.
        /// </summary>
        private readonly Dictionary<string, OdfStyle> _styles = new(StringComparer.Ordinal);
        private readonly Dictionary<string, XElement> _listStyles = new(StringComparer.Ordinal);
        /// <summary>
        /// Text colour of the default paragraph style, handed to ToStyle each time a run is
        /// written.
        /// </summary>
        private readonly string? _defaultColor;
        private int _pictures, _objects;
        private bool _tables;

        public OdfReader(ZipArchive zip, string name, ImportOptions options, MarkupWriter writer)
        {
            _zip = zip;
            _options = options;
            _w = writer;
            // A missing or damaged content.xml throws an error that names the file; a missing or
            // damaged styles.xml is simply null.
            Content = ImportHelpers.LoadXml(zip, "content.xml", name);
            var styles = ImportHelpers.LoadXml(zip, "styles.xml", null);
            // styles.xml is read first, so a style in content.xml with the same name replaces the
            // one from styles.xml.
            foreach (var root in new[] { styles?.Root, Content.Root })
            {
                foreach (var s in root?.Descendants(Style + "style") ?? [])
                {
                    if ((string?)s.Attribute(Style + "name") is not { } styleName) continue;
                    // The outline level comes from default-outline-level, or from the style's name
                    // when that attribute is absent, so a style named Heading 2 still gives level
                    // 2.
                    _styles[styleName] = new OdfStyle(
                        (string?)s.Attribute(Style + "parent-style-name"),
                        ParseText(s.Element(Style + "text-properties")),
                        (string?)s.Element(Style + "paragraph-properties")?.Attribute(Fo + "break-before") == "page",
                        int.TryParse((string?)s.Attribute(Style + "default-outline-level"), out var level) ? level : HeadingLevel(s),
                        (string?)s.Attribute(Style + "list-style-name"));
                }
                foreach (var l in root?.Descendants(Text + "list-style") ?? [])
                    if ((string?)l.Attribute(Style + "name") is { } listName) _listStyles[listName] = l;
            }
            // Only the default style of the paragraph family supplies the fallback colour.
            var defaults = styles?.Root?.Descendants(Style + "default-style")
                .FirstOrDefault(d => (string?)d.Attribute(Style + "family") == "paragraph");
            _defaultColor = ParseText(defaults?.Element(Style + "text-properties")).Color;
        }

        /// <summary>A heading level from a style's name, as Word's are read: "Heading 2" is 2, "Title" is 1, anything else 0.</summary>
        private static int HeadingLevel(XElement style)
        {
            // ODF writes a space in a style name as _20_, so Heading_20_2 reads as Heading 2 and
            // gives 2; Heading 9 is capped at 6.
            var name = (string?)style.Attribute(Style + "display-name") ?? (string?)style.Attribute(Style + "name") ?? "";
            var m = Regex.Match(name.Replace("_20_", " "), @"^heading\s*([1-9])$", RegexOptions.IgnoreCase);
            return m.Success ? Math.Min(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), 6)
                : name.Equals("Title", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        }

        /// <summary>content.xml.</summary>
        public XDocument Content { get; }

        /// <summary>The title the document gives itself in meta.xml.</summary>
        public string? MetaTitle() =>
            ImportHelpers.NullIfBlank(ImportHelpers.LoadXml(_zip, "meta.xml", null)?.Descendants(Dc + "title").FirstOrDefault()?.Value);

        /// <summary>What the reader left out, for the import's warnings.</summary>
        public void AddWarnings(List<string> warnings)
        {
            if (_tables) warnings.Add("Tables were read row by row, one cell after another.");
            ImportHelpers.WarnCount(warnings, _pictures, "picture", "pictures", "left out");
            ImportHelpers.WarnCount(warnings, _objects, "embedded object", "embedded objects", "left out");
        }

        /// <summary>Counts a shape with no text of its own: a picture, or an embedded object or chart.</summary>
        public void CountMedia(XElement shape)
        {
            if (shape.DescendantsAndSelf(Draw + "image").Any()) _pictures++;
            else if (shape.DescendantsAndSelf(Draw + "object").Any() || shape.DescendantsAndSelf(Draw + "object-ole").Any()) _objects++;
        }

        /// <summary>A shape's or box's text: one line for each of its paragraphs that has words.</summary>
        public static string PlainText(XElement element)
        {
            // Every p and h under the element, nested ones included, becomes one collapsed line,
            // and lines left empty are dropped.
            var lines = element.Descendants().Where(e => e.Name == Text + "p" || e.Name == Text + "h")
                .Select(p => ImportHelpers.Collapse(Plain(p)))
                .Where(l => l.Length > 0);
            return string.Join("\n", lines);
        }

        private static string Plain(XElement p)
        {
            var sb = new StringBuilder();
            // Notes and comments are left out of the plain text; a space, tab or line-break
            // element adds one space, and Collapse later merges such runs.
            foreach (var node in p.Nodes())
            {
                if (node is XText t) sb.Append(t.Value);
                else if (node is XElement e && e.Name != Office + "annotation" && e.Name != Text + "note")
                {
                    if (e.Name == Text + "s" || e.Name == Text + "tab" || e.Name == Text + "line-break") sb.Append(' ');
                    else sb.Append(Plain(e));
                }
            }
            return sb.ToString();
        }

        /// <summary>Writes block-level elements: headings, paragraphs, lists, sections and tables.</summary>
        public void Blocks(IEnumerable<XElement> elements)
        {
            foreach (var e in elements)
            {
                // An h takes its outline-level clamped to 1–6 (1 when absent). A p takes the first
                // outline level found up its style chain, capped at 6, so a paragraph styled as a
                // heading counts as one. Sections and soft page breaks are read through for their
                // children.
                if (e.Name == Text + "h")
                    Paragraph(e, new ParagraphBuffer { Heading = Math.Clamp(int.TryParse((string?)e.Attribute(Text + "outline-level"), out var l) ? l : 1, 1, 6) });
                else if (e.Name == Text + "p")
                    Paragraph(e, new ParagraphBuffer { Heading = Math.Min(StyleOf<int>(e, s => s.Outline > 0 ? s.Outline : null) ?? 0, 6) });
                else if (e.Name == Text + "list")
                    List(e, 0, (string?)e.Attribute(Text + "style-name"));
                else if (e.Name == Text + "section" || e.Name == Text + "soft-page-break")
                    Blocks(e.Elements());
                else if (e.Name == Table + "table")
                {
                    // A cell is taken only when its nearest table is this one; the cells of a
                    // nested table are reached when Blocks meets that table inside its cell, so no
                    // cell is read twice.
                    _tables = true;
                    // A table inside a cell is read with that cell.
                    foreach (var cell in e.Descendants(Table + "table-cell").Where(c => c.Ancestors(Table + "table").First() == e))
                        Blocks(cell.Elements());
                }
            }
        }

        private void List(XElement list, int depth, string? styleName)
        {
            // A list's own style name takes priority; a nested list that has none keeps its
            // parent's.
            styleName = (string?)list.Attribute(Text + "style-name") ?? styleName;
            // List levels count from 1, so depth 0 looks for the level element with
            // text:level="1".
            var level = styleName is not null && _listStyles.TryGetValue(styleName, out var ls)
                ? ls.Elements().FirstOrDefault(x => (string?)x.Attribute(Text + "level") == (depth + 1).ToString(CultureInfo.InvariantCulture))
                : null;
            // Items are numbered only under a number level style with a non-empty num-format;
            // otherwise each item gets a dash.
            var numbered = level?.Name == Text + "list-level-style-number" && (string?)level.Attribute(Style + "num-format") is { Length: > 0 };
            // A start-value of 3 gives 3., 4., 5.; the count rises once per list-item, even for an
            // item that holds only a nested list.
            var number = int.TryParse((string?)level?.Attribute(Text + "start-value"), out var start) ? start : 1;
            foreach (var item in list.Elements().Where(x => x.Name == Text + "list-item" || x.Name == Text + "list-header"))
            {
                // A list-header carries no bullet and takes no number.
                var bullet = item.Name == Text + "list-header" ? null : numbered ? $"{number++}." : "-";
                foreach (var child in item.Elements())
                {
                    if (child.Name == Text + "list")
                    {
                        List(child, depth + 1, styleName);
                    }
                    else if (child.Name == Text + "p" || child.Name == Text + "h")
                    {
                        // Only an item's first paragraph carries the bullet; any later paragraph
                        // is indented to the same depth without one.
                        Paragraph(child, new ParagraphBuffer { Bullet = bullet, Indent = depth });
                        bullet = null;
                    }
                }
            }
        }

        private void Paragraph(XElement p, ParagraphBuffer buffer)
        {
            // The page break comes from the nearest style in the chain that sets break-before to
            // page.
            buffer.BreakBefore = StyleOf<bool>(p, s => s.BreakBefore ? true : null) ?? false;
            var boxes = new List<XElement>();
            // The paragraph's own style gives the starting formatting that its spans build on.
            Inline(p, Run((string?)p.Attribute(Text + "style-name")), buffer, boxes);
            buffer.WriteTo(_w, _options.PageBreaksAsSlides);
            // Text boxes met inside the paragraph are written as blocks after it, so their text
            // does not split the paragraph.
            foreach (var box in boxes) Blocks(box.Elements());
        }

        private void Inline(XElement parent, RunFormat format, ParagraphBuffer buffer, List<XElement> boxes)
        {
            foreach (var node in parent.Nodes())
            {
                if (node is XText t)
                {
                    // Each run of white space becomes one space; deliberate spacing comes from
                    // text:s elements instead.
                    Add(buffer, Regex.Replace(t.Value, @"\s+", " "), format);
                    continue;
                }
                // Elements not matched below are read through for their children, except comment
                // ends and soft page breaks.
                if (node is not XElement e) continue;
                if (e.Name == Text + "span")
                    Inline(e, format.Over(Run((string?)e.Attribute(Text + "style-name"))), buffer, boxes);
                else if (e.Name == Text + "s")
                    Add(buffer, new string(' ', int.TryParse((string?)e.Attribute(Text + "c"), out var c) ? c : 1), format);
                else if (e.Name == Text + "tab")
                    Add(buffer, " ", format);
                else if (e.Name == Text + "line-break")
                    buffer.LineBreak();
                else if (e.Name == Text + "note")
                {
                    // Only the note-body is read, so the note's citation mark stays out; a note
                    // with no note-body is read whole.
                    if (ImportHelpers.NullIfBlank(PlainText(e.Element(Text + "note-body") ?? e)) is { } note) buffer.Notes.Add(note);
                }
                else if (e.Name == Office + "annotation")
                {
                    // Comments become notes only when the options ask for them; otherwise they are
                    // dropped.
                    if (_options.CommentsAsNotes && ImportHelpers.NullIfBlank(PlainText(e)) is { } comment) buffer.Notes.Add(comment);
                }
                else if (e.Name.Namespace == Draw)
                {
                    // Only the outermost text boxes under the shape are kept, so a box inside
                    // another box is read once, with the outer box's blocks.
                    var texts = e.DescendantsAndSelf(Draw + "text-box")
                        .Where(b => !b.Ancestors().TakeWhile(a => a != e).Any(a => a.Name == Draw + "text-box"))
                        .ToList();
                    // A shape with no text box is counted as a picture or an embedded object
                    // instead.
                    if (texts.Count > 0) boxes.AddRange(texts);
                    else CountMedia(e);
                }
                else if (e.Name != Office + "annotation-end" && e.Name != Text + "soft-page-break")
                    Inline(e, format, buffer, boxes);
            }
        }

        private void Add(ParagraphBuffer buffer, string text, RunFormat format)
        {
            // Uppercase text-transform is applied to the characters themselves, using the current
            // culture.
            if (format.Caps == true) text = text.ToUpper(CultureInfo.CurrentCulture);
            // Hidden text is passed along with its flag rather than dropped here.
            buffer.Add(text, format.ToStyle(_defaultColor), format.Hidden == true);
        }

        /// <summary>A style's own value or, when it has none, the one it inherits.</summary>
        private T? StyleOf<T>(XElement e, Func<OdfStyle, T?> pick) where T : struct
        {
            var name = (string?)e.Attribute(Text + "style-name");
            // The chain is followed at most 30 styles up, which also stops a loop of parents; the
            // first style whose pick is not null decides the result.
            for (var depth = 0; name is not null && depth < 30 && _styles.TryGetValue(name, out var s); depth++, name = s.Parent)
                if (pick(s) is { } value) return value;
            return null;
        }

        /// <summary>
        /// Formatting is built from the root style down, each style's own run laid over what its
        /// parents give; an unknown name, or more than 30 levels, yields default.
        /// </summary>
        private RunFormat Run(string? name, int depth = 0) =>
            name is null || depth > 30 || !_styles.TryGetValue(name, out var s) ? default : Run(s.Parent, depth + 1).Over(s.Run);

        private static RunFormat ParseText(XElement? p)
        {
            if (p is null) return default;
            string? A(XNamespace ns, string local) => (string?)p.Attribute(ns + local);
            // Underline and strike-through are on for any line style other than none.
            bool? Line(string local) => A(Style, local) is { } v ? v != "none" : null;
            // A weight counts as bold for "bold" or for a number of 600 or more: 700 is bold, 500
            // is not.
            var weight = A(Fo, "font-weight");
            var background = A(Fo, "background-color");
            // Each value stays null when its attribute is absent, meaning the style does not set
            // it; a colour that is present but not six hex digits becomes an empty string rather
            // than null.
            return new RunFormat(
                weight is null ? null : weight == "bold" || (int.TryParse(weight, out var w) && w >= 600),
                A(Fo, "font-style") is { } italic ? italic is "italic" or "oblique" : null,
                Line("text-underline-style"),
                Line("text-line-through-style"),
                background is null ? null : background != "transparent",
                A(Text, "display") is { } display ? display == "none" : null,
                A(Fo, "text-transform") is { } transform ? transform == "uppercase" : null,
                A(Fo, "color") is { } color ? ImportHelpers.HexColor(color) ?? "" : null);
        }
    }
}
