/*
 * Builds small sample documents on disk and runs each importer on them, comparing the returned
 * title, markup and warnings with exact expected values. The sample documents are zip packages
 * assembled part by part, plain text files, and PDFs generated with PdfPig. Each test instance
 * gets its own temporary folder, which the Zip and Write helpers fill. Several tests feed the
 * produced markup back through MarkupParser.Parse to check that the importer output becomes the
 * expected slides, sections, speakers and words. The error tests check both the exception type and
 * the wording of the message given for damaged or unsupported files.
 */
using System.IO.Compression;
using System.Text;
using BrameMex.Teleprompter.Engine.Import;
using BrameMex.Teleprompter.Engine.Script;
using UglyToad.PdfPig.Writer;
using UglyToad.PdfPig.Fonts.Standard14Fonts;

namespace BrameMex.Teleprompter.Engine.Tests;

public class ImportTests
{
    /// <summary>
    /// Default options shared by every test that needs no setting changed; only the PDF slide check
    /// builds its own with PdfPagesAsSlides set.
    /// </summary>
    private static readonly ImportOptions Options = new();
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test writes into a fresh folder
    /// and names such as notes.pdf never clash between tests.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Writes a zip archive whose entries are the given part paths holding the given text, which is
    /// how Office Open XML and OpenDocument packages are laid out; parts are added in the order
    /// listed.
    /// </summary>
    private string Zip(string name, params (string Part, string Text)[] parts)
    {
        var path = Path.Combine(_folder, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (part, text) in parts)
        {
            // Disposing the writer at the end of each pass flushes and closes that entry before
            // the next one is created, because a zip opened in create mode allows only one entry
            // stream to be open at a time.
            using var writer = new StreamWriter(zip.CreateEntry(part).Open());
            writer.Write(text);
        }
        return path;
    }

    /// <summary>
    /// Without an explicit encoding the text is written as UTF-8 with no byte-order mark, so
    /// importers see the text bytes with nothing ahead of them.
    /// </summary>
    private string Write(string name, string text, Encoding? encoding = null)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, text, encoding ?? new UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// Namespace declarations spliced into the sample XML so the w: and v: prefixes resolve; Rel is
    /// the base URI that each relationship type extends.
    /// </summary>
    private const string W = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"";
    private const string V = "xmlns:v=\"urn:schemas-microsoft-com:vml\"";
    private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    [Fact]
    public void WordDocumentGivesHeadingsListsEmphasisNotesAndSlides()
    {
        // styles.xml has no relationship entry here, yet the Heading1 paragraph must still come
        // out as a level-one heading; the core properties and the comments and numbering parts are
        // all reached through relationships.
        var path = Zip("talk.docx",
            ("_rels/.rels", $"""<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="r1" Type="{Rel}/officeDocument" Target="word/document.xml"/><Relationship Id="r2" Type="http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties" Target="docProps/core.xml"/></Relationships>"""),
            ("docProps/core.xml", """<cp:coreProperties xmlns:cp="x" xmlns:dc="http://purl.org/dc/elements/1.1/"><dc:title>The Talk</dc:title></cp:coreProperties>"""),
            ("word/_rels/document.xml.rels", $"""<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="c" Type="{Rel}/comments" Target="comments.xml"/><Relationship Id="n" Type="{Rel}/numbering" Target="numbering.xml"/></Relationships>"""),
            ("word/styles.xml", $"""<w:styles {W}><w:style w:type="paragraph" w:styleId="Heading1"><w:name w:val="heading 1"/></w:style></w:styles>"""),
            ("word/numbering.xml", $"""<w:numbering {W}><w:abstractNum w:abstractNumId="0"><w:lvl w:ilvl="0"><w:start w:val="1"/><w:numFmt w:val="decimal"/></w:lvl></w:abstractNum><w:num w:numId="1"><w:abstractNumId w:val="0"/></w:num></w:numbering>"""),
            ("word/comments.xml", $"""<w:comments {W}><w:comment w:id="0"><w:p><w:r><w:t>Slow down here</w:t></w:r></w:p></w:comment></w:comments>"""),
            ("word/document.xml", $"""
                <w:document {W}><w:body>
                <w:p><w:pPr><w:pStyle w:val="Heading1"/></w:pPr><w:r><w:t>Welcome</w:t></w:r></w:p>
                <w:p><w:commentRangeStart w:id="0"/><w:r><w:t xml:space="preserve">Hello </w:t></w:r><w:r><w:rPr><w:b/></w:rPr><w:t>everyone</w:t></w:r><w:r><w:rPr><w:color w:val="FF0000"/></w:rPr><w:t xml:space="preserve"> here</w:t></w:r></w:p>
                <w:p><w:pPr><w:numPr><w:ilvl w:val="0"/><w:numId w:val="1"/></w:numPr></w:pPr><w:r><w:t>First point</w:t></w:r></w:p>
                <w:p><w:pPr><w:numPr><w:ilvl w:val="0"/><w:numId w:val="1"/></w:numPr></w:pPr><w:r><w:t>Second point</w:t></w:r></w:p>
                <w:p><w:r><w:pict><v:shape {V}><v:textbox><w:txbxContent><w:p><w:r><w:t>Outer box</w:t></w:r><w:r><w:pict><v:shape {V}><v:textbox><w:txbxContent><w:p><w:r><w:t>Inner box</w:t></w:r></w:p></w:txbxContent></v:textbox></v:shape></w:pict></w:r></w:p></w:txbxContent></v:textbox></v:shape></w:pict></w:r></w:p>
                <w:p><w:pPr><w:sectPr/></w:pPr><w:r><w:br w:type="page"/></w:r><w:r><w:t>Next slide</w:t></w:r></w:p>
                <w:p><w:r><w:t>Same slide</w:t></w:r></w:p><w:sectPr><w:type w:val="continuous"/></w:sectPr>
                </w:body></w:document>
                """));

        var result = DocxImporter.Import(path, Options);

        Assert.Equal("The Talk", result.Title);
        // The comment joins its paragraph in double braces, and the red run is wrapped in a colour
        // tag. The inner text box follows the outer one as its own paragraph. The paragraph
        // carrying both a section break and a page break yields exactly one --- before Next slide,
        // and the continuous final section adds nothing.
        Assert.Equal("""
            # Welcome

            Hello **everyone** {#FF0000}here{/} {{Slow down here}}

            1. First point

            2. Second point

            Outer box

            Inner box

            ---

            Next slide

            Same slide

            """, result.Markup);
        // Parsing the markup confirms that the single --- splits it into two slides and that the #
        // heading names the first section.
        var doc = MarkupParser.Parse(result.Markup);
        Assert.Equal(2, doc.SlideCount);
        Assert.Equal("Welcome", doc.Sections[0].Title);
    }

    /// <summary>
    /// Declares every OpenDocument prefix the samples use; the text and presentation tests share
    /// it.
    /// </summary>
    private const string OdfNs = """xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0" xmlns:text="urn:oasis:names:tc:opendocument:xmlns:text:1.0" xmlns:style="urn:oasis:names:tc:opendocument:xmlns:style:1.0" xmlns:fo="urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0" xmlns:draw="urn:oasis:names:tc:opendocument:xmlns:drawing:1.0" xmlns:presentation="urn:oasis:names:tc:opendocument:xmlns:presentation:1.0" xmlns:dc="http://purl.org/dc/elements/1.1/" """;

    private const string T = "xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\"";

    [Fact]
    public void OpenDocumentTextGivesHeadingsListsSpansNotesAndPageBreaks()
    {
        // T1 and T2 map spans to italic and bold, and P1 puts a page break before its paragraph.
        // The heading is a plain text:p carrying a heading style rather than a text:h element, and
        // it must still become a level-two heading.
        var path = Zip("story.odt",
            ("meta.xml", $"""<office:document-meta {OdfNs}><office:meta><dc:title>A Story</dc:title></office:meta></office:document-meta>"""),
            ("content.xml", $"""
                <office:document-content {OdfNs}><office:automatic-styles>
                <style:style style:name="T1" style:family="text"><style:text-properties fo:font-style="italic"/></style:style>
                <style:style style:name="T2" style:family="text"><style:text-properties fo:font-weight="bold"/></style:style>
                <style:style style:name="P1" style:family="paragraph"><style:paragraph-properties fo:break-before="page"/></style:style>
                <style:style style:name="Heading_20_2" style:display-name="Heading 2" style:family="paragraph"/>
                <text:list-style style:name="L1"><text:list-level-style-number text:level="1" style:num-format="1"/></text:list-style>
                </office:automatic-styles><office:body><office:text>
                <text:p text:style-name="Heading_20_2">Chapter one</text:p>
                <text:p>It was <text:span text:style-name="T1">very</text:span> <text:span text:style-name="T2">late</text:span>.<text:note><text:note-body><text:p>True story</text:p></text:note-body></text:note><office:annotation><dc:creator>Ann</dc:creator><text:p>Check this</text:p></office:annotation></text:p>
                <text:list text:style-name="L1"><text:list-item><text:p>One</text:p></text:list-item><text:list-item><text:p>Two</text:p></text:list-item></text:list>
                <text:p text:style-name="P1">After<text:line-break/>the break</text:p>
                <text:p><draw:frame><draw:image/></draw:frame></text:p>
                <text:p><draw:frame><draw:text-box><text:p>Outer box<draw:frame><draw:text-box><text:p>Inner box</text:p></draw:text-box></draw:frame></text:p></draw:text-box></draw:frame></text:p>
                <table:table {T}><table:table-row><table:table-cell><text:p>Cell</text:p><table:table><table:table-row><table:table-cell><text:p>Inner cell</text:p></table:table-cell></table:table-row></table:table></table:table-cell></table:table-row></table:table>
                </office:text></office:body></office:document-content>
                """));

        var result = OdtImporter.Import(path, Options);

        Assert.Equal("A Story", result.Title);
        // The footnote and the annotation both become double-brace notes, and the annotation
        // author is dropped. The page break before P1 shows as ---, while the line break stays a
        // single newline inside its paragraph. Nested frames and table cells are flattened into
        // one paragraph each, outer before inner, and the image-only paragraph leaves no text.
        Assert.Equal("""
            ## Chapter one

            It was *very* **late**. {{True story}} {{Check this}}

            1. One

            2. Two

            ---

            After
            the break

            Outer box

            Inner box

            Cell

            Inner cell

            """, result.Markup);
        // Two tables, one nested in the other, still produce only one table warning; the
        // image-only frame is counted as one picture.
        Assert.Equal(["Tables were read row by row, one cell after another.", "1 picture was left out."], result.Warnings);
    }

    [Fact]
    public void OpenDocumentPresentationGivesSlidesWithTheirNotes()
    {
        // Builds one slide with title, outline and notes frames; passing an empty notes string
        // leaves that slide's notes text box empty.
        static string Page(string title, string notes) => $"""
            <draw:page><draw:frame presentation:class="title"><draw:text-box><text:p>{title}</text:p></draw:text-box></draw:frame>
            <draw:frame presentation:class="outline"><draw:text-box><text:p>Point</text:p></draw:text-box></draw:frame>
            <presentation:notes><draw:frame presentation:class="notes"><draw:text-box>{notes}</draw:text-box></draw:frame></presentation:notes></draw:page>
            """;
        var path = Zip("deck.odp", ("content.xml", $"""
            <office:document-content {OdfNs}><office:body><office:presentation>
            {Page("Hello", "<text:p>Say hello.</text:p>")}{Page("Bye", "")}
            </office:presentation></office:body></office:document-content>
            """));

        var result = OdpImporter.Import(path, Options);

        // The package has no meta.xml, so the title falls back to the file name without its
        // extension.
        Assert.Equal("deck", result.Title);
        // Each slide becomes a heading numbered from 1 with its title. The speaker notes follow as
        // spoken text, the outline text follows as a > reader note, and --- separates the slides.
        Assert.Equal("# Slide 1: Hello\n\nSay hello.\n\n> Point\n\n---\n\n# Slide 2: Bye\n\n> Point\n", result.Markup);
        // Only the slide whose notes are empty is reported.
        Assert.Equal(["Slide 2 has no speaker notes."], result.Warnings);
    }

    [Fact]
    public void EbookReadsItsChaptersInSpineOrder()
    {
        // The manifest lists chapter two first, but the spine orders a before b, so chapter one
        // must come first; each href is resolved relative to the OEBPS folder that holds the OPF
        // file.
        var path = Zip("book.epub",
            ("META-INF/container.xml", """<container><rootfiles><rootfile full-path="OEBPS/book.opf"/></rootfiles></container>"""),
            ("OEBPS/book.opf", """
                <package xmlns:dc="http://purl.org/dc/elements/1.1/"><metadata><dc:title>River Book</dc:title></metadata>
                <manifest><item id="b" href="text/two.xhtml" media-type="application/xhtml+xml"/><item id="a" href="text/one.xhtml" media-type="application/xhtml+xml"/></manifest>
                <spine><itemref idref="a"/><itemref idref="b"/></spine></package>
                """),
            ("OEBPS/text/one.xhtml", """<html><head><style>p{}</style></head><body><h1>Start</h1><p>The <em>river</em> runs.<br/>On and on.</p><img src="x.png"/></body></html>"""),
            ("OEBPS/text/two.xhtml", """<html><body><ol><li>Go <strong>north</strong></li><li>Rest</li><li><p>One</p> <p>Two</p></li></ol><script>skip()</script></body></html>"""));

        var result = EpubImporter.Import(path, Options);

        Assert.Equal("River Book", result.Title);
        // The head style and the script contents are dropped, and <br/> becomes a newline inside
        // the paragraph. The list items are numbered 1 to 3, and the item holding two paragraphs
        // keeps its number on the first, with the second in a paragraph of its own.
        Assert.Equal("# Start\n\nThe *river* runs.\nOn and on.\n\n1. Go **north**\n\n2. Rest\n\n3. One\n\nTwo\n", result.Markup);
        // The single img element is the only thing counted as left out.
        Assert.Equal(["1 picture was left out."], result.Warnings);
    }

    [Fact]
    public void ScreenplayTableAndRichTextGiveSpeakersAndEmphasis()
    {
        // The sample has a title-page key, a scene heading, a forced action line opened by !, a
        // character cue with a parenthetical, and dialogue with emphasis. The action lines are
        // joined into one bracketed stage direction.
        var fountain = FountainImporter.Import(Write("play.fountain", "Title: The Play\n\nINT. HOUSE - DAY\n\n!SILENCE.\nThe lights go out.\n\nBOB\n(quietly)\nHello *there*.\n"), Options);
        Assert.Equal("The Play", fountain.Title);
        Assert.Contains("[SILENCE. The lights go out.]", fountain.Markup);
        Assert.Contains("BOB: [quietly]", fountain.Markup);
        Assert.Contains("Hello *there*.", fountain.Markup);
        // Parsing the imported markup attributes the dialogue after the cue to BOB.
        Assert.Equal("BOB", MarkupParser.Parse(fountain.Markup).Blocks.Last().Speaker);
        // The lyric file opens with a [[ ]] note ahead of the ~ lyric marker. The import runs on a
        // worker task with a 10-second limit, so a hang fails the test instead of blocking it.
        var lyric = Write("song.fountain", "[[softly]]~Sing a song\n~of sixpence\n");
        var song = Task.Run(() => FountainImporter.Import(lyric, Options));
        Assert.True(song.Wait(10_000), "a lyric that opens with a note did not finish");
        Assert.Equal("{{softly}}Sing a song\nof sixpence\n", song.Result.Markup);

        // Semicolon-separated with a header row. Speaker names come out upper-cased, the Notes
        // column adds no spoken words, and the empty trailing Notes field is accepted.
        var table = CsvImporter.Import(Write("lines.csv", "Speaker;Text;Notes\nAnna;Good evening;smile\nBob;Hi;\n"), Options);
        var doc = MarkupParser.Parse(table.Markup);
        Assert.Equal(["ANNA", "BOB"], doc.Blocks.Select(b => b.Speaker).Distinct());
        Assert.Equal("good evening hi", string.Join(' ', doc.Words.Select(w => w.Norm)));

        // The RTF uses a hex escape in the 1252 code page. cf1 selects the second colour-table
        // entry, because the first is the empty default. \page gives ---. \sect followed by
        // \sbknone starts a section with no break, so Runs on follows Last as an ordinary
        // paragraph, and the NUL after the closing brace must not reach the markup.
        var rtf = RtfImporter.Import(Write("memo.rtf", @"{\rtf1\ansi\ansicpg1252{\colortbl;\red255\green0\blue0;}{\info{\title Memo}}Caf\'e9 is {\b open}, {\cf1 red} now.\par Next\page Last\par\sect\sectd\sbknone Runs on\par}" + "\0"), Options);
        Assert.Equal("Memo", rtf.Title);
        Assert.Contains("Café is **open**, {#FF0000}red{/} now.", rtf.Markup);
        Assert.Contains("---", rtf.Markup);
        Assert.EndsWith("Last\n\nRuns on\n", rtf.Markup);
    }

    [Fact]
    public void PdfGivesItsTextAndLegacyWordRefusesOffWindows()
    {
        // Builds two A4 pages, each holding one line of Helvetica at 72,700 points; with
        // PdfPagesAsSlides set, each page becomes its own slide.
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText("The quick brown fox jumps.", 12, new(72, 700), font);
        builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText("A second page of words.", 12, new(72, 700), font);
        var pdf = Path.Combine(_folder, "notes.pdf");
        File.WriteAllBytes(pdf, builder.Build());

        var result = PdfImporter.Import(pdf, new ImportOptions { PdfPagesAsSlides = true });
        // The title comes from the file name without its extension.
        Assert.Equal("notes", result.Title);
        Assert.Equal(2, MarkupParser.Parse(result.Markup).SlideCount);
        Assert.Contains("The quick brown fox jumps.", result.Markup);
        // pages that can't be read are said to be so, not taken for a scan
        File.WriteAllBytes(pdf, Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(File.ReadAllBytes(pdf)).Replace("/FlateDecode", "/FlateDecodX")));
        Assert.Equal(["Pages 1 and 2 could not be read."], PdfImporter.Import(pdf, Options).Warnings);

        // a page that holds nothing but its number leaves nothing to read
        builder = new PdfDocumentBuilder();
        font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText("1", 12, new(300, 40), font);
        File.WriteAllBytes(pdf, builder.Build());
        // The expected markup is a single newline, so the lone number placed near the bottom
        // margin is dropped and nothing else remains.
        Assert.Equal("\n", PdfImporter.Import(pdf, Options).Markup);

        // a word broken over a line end is joined back whole, though its style changes inside it
        builder = new PdfDocumentBuilder();
        font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var bold = builder.AddStandard14Font(Standard14Font.HelveticaBold);
        var page = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
        page.AddText("The whole of the infor-", 12, new(72, 700), font);
        var letters = page.AddText("mation", 12, new(72, 686), font);
        // AddText returns the placed letters, and the right edge of the last letter of mation
        // places the bold run flush against it with no gap, 14 points below the first line.
        page.AddText("al part ends here.", 12, new(letters[^1].BoundingBox.Right, 686), bold);
        File.WriteAllBytes(pdf, builder.Build());
        // The hyphen and the line end vanish and the bold marker opens mid-word, so the word stays
        // whole while its style change still shows.
        Assert.Equal("The whole of the information**al part ends here.**\n", PdfImporter.Import(pdf, Options).Markup);

        // The content is plain text; the importer must refuse it with a NotSupportedException
        // whose message begins with the file name.
        var doc = Write("old.doc", "not really a doc");
        var refusal = Assert.Throws<NotSupportedException>(() => LegacyWordImporter.Import(doc, Options));
        Assert.StartsWith("old.doc is an older kind of document that only Microsoft Word on Windows can read", refusal.Message);
    }

    [Fact]
    public void DamagedPackagesAndTextEncodingsAreHandled()
    {
        // A text file named .docx is not a zip package, and it must be reported as an
        // InvalidDataException with a readable message rather than a zip error.
        var notZip = Write("broken.docx", "plain words");
        Assert.Equal("broken.docx cannot be read: it is not a Word document, or it is damaged.",
            Assert.Throws<InvalidDataException>(() => DocxImporter.Import(notZip, Options)).Message);
        // A valid zip that lacks content.xml must name the missing part in the message.
        var noContent = Zip("empty.odt", ("meta.xml", "<x/>"));
        Assert.Contains("its part content.xml is missing",
            Assert.Throws<InvalidDataException>(() => OdtImporter.Import(noContent, Options)).Message);

        // The trailing 0xE9 alone is not valid UTF-8, and the expected Café shows a single-byte
        // reading. Valid UTF-8 is read as UTF-8, and a leading FF FE byte-order mark selects
        // UTF-16 little-endian without being kept in the text.
        Assert.Equal("Café", ScriptImporter.DecodeText([0x43, 0x61, 0x66, 0xE9]));
        Assert.Equal("Café", ScriptImporter.DecodeText(Encoding.UTF8.GetBytes("Café")));
        Assert.Equal("Hi", ScriptImporter.DecodeText([0xFF, 0xFE, (byte)'H', 0, (byte)'i', 0]));
    }
}
