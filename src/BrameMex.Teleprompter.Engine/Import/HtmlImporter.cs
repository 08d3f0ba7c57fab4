/*
 * Reads HTML pages into the script markup through a MarkupWriter. Decode turns a page's bytes into
 * text first. Builder.Append then parses each page with HtmlAgilityPack, walks the body's block
 * elements, and gathers each paragraph's text and inline styles into a ParagraphBuffer before
 * writing it. Loose text and inline elements between blocks collect in one open paragraph, which
 * the next block or the end of the page flushes. Pictures are counted across all pages, and Finish
 * is called last to close the script and report them.
 */
using System.Text;
using System.Text.RegularExpressions;
using BrameMex.Teleprompter.Engine.Script;
using HtmlAgilityPack;

namespace BrameMex.Teleprompter.Engine.Import;

/// <summary>HTML and XHTML pages (an e-book's chapters), read into the markup: headings, paragraphs, lists, inline styles and
/// line breaks. Pictures are counted for the warnings; scripts and styles are skipped.</summary>
public static partial class HtmlImporter
{
    /// <summary>
    /// Captures the name after an XML encoding= or a meta charset=, with or without a quote, e.g.
    /// windows-1252 from charset="windows-1252".
    /// </summary>
    [GeneratedRegex(@"(?:encoding|charset)\s*=\s*[""']?([A-Za-z0-9_\-]+)", RegexOptions.IgnoreCase)]
    private static partial Regex DeclaredCharset();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    /// <summary>
    /// Makes the Windows code pages available to Encoding.GetEncoding in Decode; without this, only
    /// the encodings built into .NET resolve.
    /// </summary>
    static HtmlImporter() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// Elements in this set end the open paragraph and are read as blocks; any other element is
    /// read as inline content of the paragraph around it.
    /// </summary>
    private static readonly HashSet<string> BlockNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "div", "h1", "h2", "h3", "h4", "h5", "h6", "ul", "ol", "li", "table", "tr", "td", "th", "thead", "tbody", "tfoot",
        "blockquote", "section", "article", "header", "footer", "aside", "nav", "main", "figure", "figcaption", "pre", "dl", "dt",
        "dd", "hr", "body", "html", "caption",
    };

    /// <summary>A page's text: in the encoding its byte-order mark or its own declaration names, else as plain text is decoded.</summary>
    public static string Decode(byte[] bytes)
    {
        // A UTF-8 or UTF-16 byte-order mark settles the encoding, so a declaration is looked for
        // only when there is none.
        if (bytes is not ([0xEF, 0xBB, 0xBF, ..] or [0xFF, 0xFE, ..] or [0xFE, 0xFF, ..]))
        {
            // A declaration sits at the top of a page, so the first 1024 bytes read as ASCII are
            // enough to find it.
            var head = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 1024));
            // A declared UTF encoding is left to the plain-text decoding below; only other names
            // are decoded here.
            if (DeclaredCharset().Match(head) is { Success: true } m && !m.Groups[1].Value.StartsWith("utf", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Encoding.GetEncoding throws ArgumentException for a name it does not know,
                    // which lands in the catch below.
                    return Encoding.GetEncoding(m.Groups[1].Value).GetString(bytes);
                }
                catch (ArgumentException)
                {
                    // an encoding with no name here: read as plain text is
                }
            }
        }
        return ScriptImporter.DecodeText(bytes);
    }

    /// <summary>Writes pages, one after another, into one script.</summary>
    public sealed class Builder(MarkupWriter writer)
    {
        /// <summary>
        /// Pictures skipped across every appended page, reported once by Finish.
        /// </summary>
        private int _pictures;
        /// <summary>
        /// Text and inline elements met between blocks, gathered into one paragraph until the next
        /// block or the page's end; null while none is open.
        /// </summary>
        private ParagraphBuffer? _open;

        /// <summary>Adds one page.</summary>
        public void Append(string html)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(html);
            var body = doc.DocumentNode.Descendants("body").FirstOrDefault() ?? doc.DocumentNode;
            Blocks(body);
            // Ends the page's loose paragraph so that it does not run into the first text of the
            // next page.
            Flush();
        }

        /// <summary>Ends the script and adds what was left out to the notices.</summary>
        public void Finish(List<string> notices)
        {
            Flush();
            writer.EndParagraph();
            ImportHelpers.WarnCount(notices, _pictures, "picture", "pictures", "left out");
        }

        private void Blocks(HtmlNode parent)
        {
            foreach (var node in parent.ChildNodes)
            {
                if (node.NodeType != HtmlNodeType.Element || !BlockNames.Contains(node.Name))
                {
                    // Text, comments and inline elements join the open paragraph, which is created
                    // by the first of them.
                    Inline(node, _open ??= new ParagraphBuffer(), RunStyle.None);
                    continue;
                }
                // Loose text before a block is written as its own paragraph ahead of that block.
                Flush();
                switch (node.Name.ToLowerInvariant())
                {
                    case "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
                        // The level is the digit in the name: h3 gives '3' - '0' = 3.
                        Paragraph(node, new ParagraphBuffer { Heading = node.Name[1] - '0' });
                        break;
                    case "ul" or "ol":
                        List(node, 0);
                        break;
                    // A rule writes nothing; the Flush above has already ended the paragraph
                    // before it.
                    case "hr":
                        break;
                    default:
                        // A block that holds other blocks, such as a div of paragraphs, is walked
                        // into; one with only inline content becomes a single paragraph.
                        if (node.ChildNodes.Any(c => c.NodeType == HtmlNodeType.Element && BlockNames.Contains(c.Name)))
                            Blocks(node);
                        else
                            Paragraph(node, new ParagraphBuffer());
                        break;
                }
            }
        }

        private void List(HtmlNode list, int depth)
        {
            var ordered = list.Name.Equals("ol", StringComparison.OrdinalIgnoreCase);
            // Numbering starts at the start attribute, or at 1 when that is absent or not a
            // number: start="4" numbers the items 4., 5., 6.
            var number = int.TryParse(list.GetAttributeValue("start", "1"), out var start) ? start : 1;
            // Only li children count as items; any other child of the list is skipped.
            foreach (var item in list.ChildNodes.Where(c => c.Name.Equals("li", StringComparison.OrdinalIgnoreCase)))
            {
                var buffer = new ParagraphBuffer { Bullet = ordered ? $"{number++}." : "-", Indent = depth };
                foreach (var child in item.ChildNodes)
                {
                    if (child.Name is "ul" or "ol")
                    {
                        // The item's text so far is written before the nested list, which follows
                        // one indent deeper.
                        buffer.WriteTo(writer, true);
                        buffer = new ParagraphBuffer();
                        List(child, depth + 1);
                    }
                    else
                    {
                        if (BlockNames.Contains(child.Name) && buffer.HasText)
                        {
                            // the item's first paragraph carries the bullet; a later one is a paragraph of its own
                            buffer.WriteTo(writer, true);
                            buffer = new ParagraphBuffer { Indent = depth };
                        }
                        // A block nested in an item goes through Inline, so its children are read
                        // into the item's paragraph.
                        Inline(child, buffer, RunStyle.None);
                    }
                }
                buffer.WriteTo(writer, true);
            }
        }

        private void Paragraph(HtmlNode node, ParagraphBuffer buffer)
        {
            Inline(node, buffer, RunStyle.None);
            buffer.WriteTo(writer, true);
        }

        private void Flush()
        {
            _open?.WriteTo(writer, true);
            _open = null;
        }

        private void Inline(HtmlNode node, ParagraphBuffer buffer, RunStyle style)
        {
            switch (node.NodeType)
            {
                case HtmlNodeType.Text:
                    // Entities become characters and each run of white space becomes one space, as
                    // a browser shows it.
                    buffer.Add(Spaces().Replace(HtmlEntity.DeEntitize(node.InnerText), " "), new InlineStyle(style));
                    return;
                case not HtmlNodeType.Element:
                    return;
            }
            switch (node.Name.ToLowerInvariant())
            {
                // Returning before the children loop means nothing inside these elements is read.
                case "script" or "style" or "head" or "title": return;
                case "br": buffer.LineBreak(); return;
                case "img" or "svg" or "image" or "picture": _pictures++; return;
                // The style is added to a copy passed down, so it applies to this element's
                // children and not to its siblings.
                case "b" or "strong": style |= RunStyle.Bold; break;
                case "i" or "em" or "cite" or "var": style |= RunStyle.Italic; break;
                case "u" or "ins": style |= RunStyle.Underline; break;
                case "s" or "strike" or "del": style |= RunStyle.Strike; break;
                case "mark": style |= RunStyle.Highlight; break;
                case "code" or "tt" or "kbd" or "samp": style |= RunStyle.Mono; break;
            }
            // Elements such as span or a add no style, but their children are still read.
            foreach (var child in node.ChildNodes)
                Inline(child, buffer, style);
        }
    }
}
