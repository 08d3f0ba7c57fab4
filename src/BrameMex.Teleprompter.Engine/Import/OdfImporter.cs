/*
 * Turns OpenDocument packages into teleprompter markup: both importers open the zip, wrap it in an
 * OdfReader that writes into a shared MarkupWriter, and finish by collecting the reader's warnings
 * and taking the title from the metadata or, failing that, from the path. Text documents hand the
 * children of the body's text element straight to the reader's Blocks. Presentations walk each
 * page instead: a slide break before every slide but the first, a heading from the title shape,
 * the notes frame's contents as blocks, and optionally the slide's other text as a note block,
 * while slides without notes are recorded for one summary warning.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace BrameMex.Teleprompter.Engine.Import
{
    /// <summary>Imports OpenDocument text (.odt).</summary>
    public static class OdtImporter
    {
        public static ImportResult Import(string path, ImportOptions options)
        {
            string name = Path.GetFileName(path);
            using var zip = ImportHelpers.OpenPackage(path, "an OpenDocument text");

            var writer = new MarkupWriter();
            var warnings = new List<string>();
            var reader = new OdfReader(zip, name, options, writer);
            // Each step is null-conditional, so a missing root, body or text element leaves text
            // null; the import still succeeds, and the writer's output is then just "\n".
            var text = reader.Content.Root?.Element(OdfReader.Office + "body")?.Element(OdfReader.Office + "text");
            if (text != null)
            {
                reader.Blocks(text.Elements());
            }

            reader.AddWarnings(warnings);
            // MetaTitle is asked first; TitleOf(path) is used only when it returns null.
            return new ImportResult(writer.ToString(), reader.MetaTitle() ?? ScriptImporter.TitleOf(path), "OpenDocument text", warnings);
        }
    }

    /// <summary>Imports OpenDocument presentations (.odp) as speaker-notes scripts.</summary>
    public static class OdpImporter
    {
        private static readonly XNamespace Draw = OdfReader.Draw;
        private static readonly XNamespace Presentation = OdfReader.Presentation;

        public static ImportResult Import(string path, ImportOptions options)
        {
            string name = Path.GetFileName(path);
            using var zip = ImportHelpers.OpenPackage(path, "an OpenDocument presentation");

            var writer = new MarkupWriter();
            var warnings = new List<string>();
            var reader = new OdfReader(zip, name, options, writer);
            var body = reader.Content.Root?.Element(OdfReader.Office + "body")?.Element(OdfReader.Office + "presentation");

            List<int> withoutNotes = new List<int>();
            int slideNumber = 0;
            foreach (XElement page in body?.Elements(Draw + "page") ?? Enumerable.Empty<XElement>())
            {
                slideNumber++;
                // SlideBreak also refuses a break at the very start or right after another one, so
                // the check here only keeps the first slide's heading from being preceded by
                // "---".
                if (slideNumber > 1)
                {
                    writer.SlideBreak();
                }

                // The slide's own text — its title first, then the rest of its boxes. What a slide
                // shows on its own: the spoken words are in the notes, or there are none to say.
                string? title = null;
                var lines = new List<string>();
                // The page number, date, footer and header boxes are placeholders, not words being said.
                foreach (XElement shape in Shapes(page))
                {
                    string kind = (string?)shape.Attribute(Presentation + "class") ?? "";
                    if (kind is "page-number" or "date-time" or "footer" or "header")
                    {
                        continue;
                    }

                    string shapeText = OdfReader.PlainText(shape);
                    // Only the first title-class shape becomes the title; a later one fails this
                    // test and falls through to the lines like any other text.
                    if (kind == "title" && title == null)
                    {
                        title = ImportHelpers.NullIfBlank(shapeText);
                    }
                    else if (shapeText.Length > 0)
                    {
                        lines.AddRange(shapeText.Split('\n'));
                    }
                    else
                    {
                        // A shape with no text is handed to the reader to be counted rather than
                        // written.
                        reader.CountMedia(shape);
                    }
                }

                // Slide 3 with the title "Budget" gives "# Slide 3: Budget"; with no title it
                // gives "# Slide 3". Heading collapses whitespace and escapes the text.
                writer.Heading(1, title == null ? $"Slide {slideNumber}" : $"Slide {slideNumber}: {title}");

                XElement? notes = page.Element(Presentation + "notes");
                // The notes page also carries other frames, such as a thumbnail of the slide;
                // the frame whose class is "notes" holds the notes themselves.
                XElement? notesBox = notes?.Elements(Draw + "frame")
                    .Where(f => (string?)f.Attribute(Presentation + "class") == "notes")
                    .Select(f => f.Element(Draw + "text-box"))
                    .FirstOrDefault(b => b != null);
                // A notes frame whose plain text is empty counts the same as having no notes, so
                // such a slide is still added to withoutNotes.
                if (notesBox != null && OdfReader.PlainText(notesBox).Length > 0)
                {
                    reader.Blocks(notesBox.Elements());
                }
                else
                {
                    withoutNotes.Add(slideNumber);
                }

                if (options.SlideTextAsNotes && lines.Count > 0)
                {
                    // The slide's own text comes after the notes; NoteBlock trims each line and
                    // drops the blank ones, and an empty result writes nothing.
                    writer.NoteBlock(string.Join("\n", lines));
                }
            }

            if (slideNumber == 0)
            {
                warnings.Add("The presentation has no slides.");
            }
            else if (withoutNotes.Count == slideNumber)
            {
                warnings.Add("No slide has speaker notes, so there are no words to say: only the slide titles" +
                    (options.SlideTextAsNotes ? " and the slides' text as notes." : "."));
            }
            else if (withoutNotes.Count > 0)
            {
                warnings.Add((withoutNotes.Count == 1 ? "Slide " : "Slides ") + ImportHelpers.JoinNumbers(withoutNotes) +
                    (withoutNotes.Count == 1 ? " has" : " have") + " no speaker notes.");
            }

            // The reader's own warnings follow the slide-level ones.
            reader.AddWarnings(warnings);
            return new ImportResult(writer.ToString(), reader.MetaTitle() ?? ScriptImporter.TitleOf(path), "OpenDocument presentation", warnings);
        }

        /// <summary>A page's shapes in reading order, with groups unpacked — a group moves as one, but its members are still its text.</summary>
        private static IEnumerable<XElement> Shapes(XElement container)
        {
            foreach (XElement shape in container.Elements())
            {
                // Only shapes in the draw namespace are kept; a draw:g group is not yielded itself
                // but its members are, recursively, in document order.
                if (shape.Name.Namespace != Draw)
                {
                    continue;
                }

                if (shape.Name == Draw + "g")
                {
                    foreach (XElement child in Shapes(shape))
                    {
                        yield return child;
                    }
                }
                else
                {
                    yield return shape;
                }
            }
        }
    }
}
