/*
 * Turns a Word .docx package into the teleprompter's markup text, paired with the package title
 * and a list of warnings about content that was left out. Import and Read open the zip and hand it
 * to a private Reader, whose Run first loads the styles, numbering, comments, footnotes and
 * endnotes parts into dictionaries. It then walks the body's blocks: paragraphs, tables flattened
 * cell by cell, and content controls. For each paragraph it works out the heading level, the list
 * marker and the layered run formatting into a ParagraphBuffer, which writes into one MarkupWriter
 * shared by the whole document. List counters, the stack of open fields and the set of comments
 * already used live on the Reader, so they carry from one paragraph to the next within a Run.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BrameMex.Teleprompter.Engine.Import;

/// <summary>Reads a Word 2007 or later <c>.docx</c> file.</summary>
public static class DocxImporter
{
    /// <summary>
    /// The title falls back to ScriptImporter.TitleOf(path), and the format label is "Word
    /// document"; Read takes both as arguments so the same reading can be labelled differently.
    /// </summary>
    public static ImportResult Import(string path, ImportOptions options) =>
        Read(path, ScriptImporter.TitleOf(path), "Word document", options);

    /// <summary>Reads the Word package at <paramref name="path"/>; the fallback title is
    /// used when the package names none.</summary>
    internal static ImportResult Read(string path, string fallbackTitle, string format,
        ImportOptions options)
    {
        // The archive stays open until the result is built, because both reader.Run() and
        // CoreTitle read parts from it; arguments are evaluated left to right, so Run has finished
        // and filled Warnings before the result is created.
        using var zip = ImportHelpers.OpenPackage(path, "a Word document");
        var reader = new Reader(zip, Path.GetFileName(path), options);
        return new ImportResult(reader.Run(), ImportHelpers.CoreTitle(zip) ?? fallbackTitle, format,
            reader.Warnings);
    }

    /// <summary>
    /// One w:style entry exactly as declared. The nullable members mean "not set on this style",
    /// which lets the Style* lookups fall back along BasedOn.
    /// </summary>
    private sealed class Style
    {
        public string Id = "";
        public string Name = "";
        public string Type = "";
        public string? BasedOn;
        /// <summary>
        /// Only this style's own run properties; StyleRun merges them with those of the styles it
        /// is based on.
        /// </summary>
        public RunFormat Run;
        public int? Outline;
        public string? NumId;
        public int? Ilvl;
        public bool? PageBreakBefore;
    }

    /// <summary>One paragraph level as the abstract numbering defines it: numbered
    /// with <see cref="Start"/>, or a bullet with <see cref="Numbered"/> false.</summary>
    private sealed record Level(bool Numbered, int Start);

    /// <summary>One field, from <c>fldCharType="begin"</c> to
    /// <c>fldCharType="end"</c>. Whether its result is shown is decided
    /// once the separator is seen, because the instruction comes first.</summary>
    private sealed class Field
    {
        public readonly StringBuilder Instruction = new();
        public bool InResult;
        public bool Skip;
    }

    private sealed class Reader
    {
        /// <summary>
        /// The namespace used until Run replaces _ns with the one the document root actually
        /// declares.
        /// </summary>
        private const string MainNs = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        private readonly ZipArchive _zip;
        private readonly string _fileName;
        private readonly ImportOptions _options;

        // Part-level defaults, filled in while the styles part is read.
        private RunFormat _defaults;
        /// <summary>
        /// Id of the paragraph style marked as default; Paragraph uses it when a paragraph has no
        /// pStyle.
        /// </summary>
        private string _defaultParaStyle;
        /// <summary>
        /// Colour of the document defaults overlaid with the default paragraph style, computed at
        /// the end of LoadStyles and passed to RunFormat.ToStyle for every run.
        /// </summary>
        private string _defaultColor;

        // Counts for the warnings.
        private int _pictures, _charts, _diagrams, _objects;
        /// <summary>
        /// Set by Table and by an altChunk block; together with the counters above, these are read
        /// once at the end of Run to build the warnings.
        /// </summary>
        private bool _tables, _altChunks;

        /// <summary>
        /// The single writer that every paragraph, including text-box paragraphs, writes into; Run
        /// returns its text.
        /// </summary>
        private readonly MarkupWriter _w = new();
        private readonly Dictionary<string, Style> _styles = new(StringComparer.Ordinal);
        /// <summary>
        /// Merged run format per style id, so each basedOn chain is walked once rather than once
        /// per paragraph or run.
        /// </summary>
        private readonly Dictionary<string, RunFormat> _runCache = new(StringComparer.Ordinal);
        /// <summary>
        /// Heading level per style id; 0 is cached too, so body styles are not looked up again.
        /// </summary>
        private readonly Dictionary<string, int> _headingCache = new(StringComparer.Ordinal);

        /// <summary>Abstract numbering: per level, whether it is numbered and the value
        /// it starts at.</summary>
        private readonly Dictionary<string, Dictionary<int, Level>> _abstractNums =
            new(StringComparer.Ordinal);
        /// <summary>
        /// numId → its abstract numbering id, plus the startOverride values that num sets per
        /// level.
        /// </summary>
        private readonly Dictionary<string, (string Abstract, Dictionary<int, int> Starts)> _nums =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Per numId, nine counters for levels 0–8; int.MinValue marks a level that has not started
        /// yet. Because they are keyed by numId, two nums sharing one abstract definition count
        /// separately.
        /// </summary>
        private readonly Dictionary<string, int[]> _counters = new(StringComparer.Ordinal);

        /// <summary>
        /// Comment text keyed by the raw comment id.
        /// </summary>
        private readonly Dictionary<string, string> _comments = new(StringComparer.Ordinal);
        /// <summary>
        /// Footnotes and endnotes share this map: LoadNotes stores them under "f" or "e" plus the
        /// id, so footnote 2 and endnote 2 do not collide.
        /// </summary>
        private readonly Dictionary<string, string> _footnotes = new(StringComparer.Ordinal);
        /// <summary>
        /// Comment ids already attached; a comment reached through both commentRangeStart and
        /// commentReference is added once.
        /// </summary>
        private readonly HashSet<string> _commentsDone = new(StringComparer.Ordinal);
        /// <summary>
        /// Stack of open fields; a nested field's begin pushes on top and its end pops it.
        /// </summary>
        private readonly List<Field> _fields = new();

        public List<string> Warnings { get; } = new();

        public Reader(ZipArchive zip, string fileName, ImportOptions options)
        {
            _zip = zip;
            _fileName = fileName;
            _options = options;
        }

        /// <summary>
        /// Parts are loaded before the body is walked, because Paragraph and RunElement read the
        /// style, numbering and note dictionaries.
        /// </summary>
        public string Run()
        {
            // The main part's path comes from the package-level relationships; word/document.xml
            // is used if none is found.
            var mainPart = ImportHelpers.RelTarget(ImportHelpers.ReadRels(_zip, ""),
                "/officeDocument") ?? "word/document.xml";
            var doc = ImportHelpers.LoadXml(_zip, mainPart, _fileName);
            // A document with no root yields an empty script.
            if (doc.Root == null) return "";
            // Set before the other parts are loaded, because every element lookup in them uses
            // _ns.
            _ns = doc.Root.Name.Namespace;

            var rels = ImportHelpers.ReadRels(_zip, mainPart);
            // Each secondary part is found through the main part's relationships, with the
            // conventional path as a fallback.
            LoadStyles(ImportHelpers.RelTarget(rels, "/styles") ?? "word/styles.xml");
            LoadNumbering(ImportHelpers.RelTarget(rels, "/numbering") ?? "word/numbering.xml");
            // Comments are loaded only when they are to become notes; AddComment checks the same
            // option.
            if (_options.CommentsAsNotes)
                LoadNotes(ImportHelpers.RelTarget(rels, "/comments") ?? "word/comments.xml",
                    "comment", "", _comments);
            LoadNotes(ImportHelpers.RelTarget(rels, "/footnotes") ?? "word/footnotes.xml",
                "footnote", "f", _footnotes);
            LoadNotes(ImportHelpers.RelTarget(rels, "/endnotes") ?? "word/endnotes.xml",
                "endnote", "e", _footnotes);

            // Only the body's direct children are walked; the body-level sectPr matches no case in
            // Blocks and is passed over.
            var body = doc.Root.Element(_ns + "body");
            if (body != null) Blocks(body.Elements());

            // Warnings come in a fixed order: tables, pictures, charts, diagrams, embedded
            // objects, then pasted-in parts.
            if (_tables)
                Warnings.Add("Tables were read row by row, one cell after another.");
            ImportHelpers.WarnCount(Warnings, _pictures, "picture", "pictures", "left out");
            ImportHelpers.WarnCount(Warnings, _charts, "chart", "charts", "left out");
            ImportHelpers.WarnCount(Warnings, _diagrams, "diagram", "diagrams", "left out");
            ImportHelpers.WarnCount(Warnings, _objects, "embedded object", "embedded objects",
                "left out");
            if (_altChunks) Warnings.Add(
                "A part of the document that was pasted in from another file was left out.");

            return _w.ToString();
        }

        // Styles.

        private void LoadStyles(string part)
        {
            // A missing or empty styles part leaves the defaults, the styles map and the default
            // colour unset.
            var doc = ImportHelpers.LoadXml(_zip, part, null);
            if (doc?.Root == null) return;

            var rPr = doc.Root.Element(_ns + "docDefaults")
                ?.Element(_ns + "rPrDefault")?.Element(_ns + "rPr");
            // docDefaults/rPrDefault/rPr forms the bottom layer under every paragraph's
            // formatting; when it is absent, ParseRPr gives the default RunFormat.
            _defaults = ParseRPr(rPr);

            foreach (var s in doc.Root.Elements(_ns + "style"))
            {
                // A style without a styleId cannot be referenced, so it is skipped.
                var id = (string?)s.Attribute(_ns + "styleId");
                if (id == null) continue;
                var pPr = s.Element(_ns + "pPr");
                var numPr = pPr?.Element(_ns + "numPr");
                // A missing type is read as a paragraph style, and a missing name falls back to
                // the id.
                var style = new Style
                {
                    Id = id,
                    Type = (string?)s.Attribute(_ns + "type") ?? "paragraph",
                    Name = Val(s.Element(_ns + "name")) ?? id,
                    BasedOn = Val(s.Element(_ns + "basedOn")),
                    Run = ParseRPr(s.Element(_ns + "rPr")),
                    Outline = Int(Val(pPr?.Element(_ns + "outlineLvl"))),
                    NumId = Val(numPr?.Element(_ns + "numId")),
                    Ilvl = Int(Val(numPr?.Element(_ns + "ilvl"))),
                    PageBreakBefore = Toggle(pPr?.Element(_ns + "pageBreakBefore")),
                };
                // A later style with the same id replaces an earlier one.
                _styles[id] = style;
                // The default flag is accepted as "1", "true" or "on"; if several paragraph styles
                // carry it, the last one read wins.
                if (style.Type == "paragraph" &&
                    (string?)s.Attribute(_ns + "default") is "1" or "true" or "on")
                    _defaultParaStyle = id;
            }

            // Computed after the whole loop, because the default style's basedOn chain may name
            // styles that appear later in the part.
            _defaultColor = _defaults.Over(StyleRun(_defaultParaStyle)).Color;
        }

        /// <summary>
        /// Reads abstract numbering definitions first, then the num instances that point at them
        /// with optional per-level start overrides.
        /// </summary>
        private void LoadNumbering(string part)
        {
            var doc = ImportHelpers.LoadXml(_zip, part, null);
            if (doc?.Root == null) return;

            foreach (var an in doc.Root.Elements(_ns + "abstractNum"))
            {
                var id = (string?)an.Attribute(_ns + "abstractNumId");
                if (id == null) continue;
                var levels = new Dictionary<int, Level>();
                foreach (var lvl in an.Elements(_ns + "lvl"))
                {
                    // A level without an ilvl attribute is stored as level 0.
                    var lvlIndex = Int((string?)lvl.Attribute(_ns + "ilvl")) ?? 0;
                    var fmt = Val(lvl.Element(_ns + "numFmt")) ?? "decimal";
                    // A "none" format becomes Start -1, which makes Bullet print nothing; "bullet"
                    // gives a dash; any other format (roman, letters and so on) is counted with
                    // plain decimal numbers from its start value, or from 1.
                    levels[lvlIndex] = fmt == "none" ? new Level(false, -1)
                        : new Level(fmt != "bullet", Int(Val(lvl.Element(_ns + "start"))) ?? 1);
                }
                _abstractNums[id] = levels;
            }
            foreach (var num in doc.Root.Elements(_ns + "num"))
            {
                var id = (string?)num.Attribute(_ns + "numId");
                var abs = Val(num.Element(_ns + "abstractNumId"));
                // A num without an id or without an abstract reference is skipped, so paragraphs
                // pointing at it get no marker.
                if (id == null || abs == null) continue;
                var starts = new Dictionary<int, int>();
                // Only startOverride is kept from each override; an override without ilvl is
                // ignored.
                foreach (var ov in num.Elements(_ns + "lvlOverride"))
                {
                    var lvl = Int((string?)ov.Attribute(_ns + "ilvl"));
                    if (lvl == null) continue;
                    var from = Int(Val(ov.Element(_ns + "startOverride")));
                    if (from != null) starts[lvl.Value] = from.Value;
                }
                _nums[id] = (abs, starts);
            }
        }

        /// <summary>Footnote, endnote or comment text by id — the whole text, with
        /// tracked deletions left out.</summary>
        private void LoadNotes(string part, string element, string prefix,
            Dictionary<string, string> into)
        {
            // Unlike the main part, a missing note part is not an error: the map just stays empty.
            var doc = ImportHelpers.LoadXml(_zip, part, null);
            if (doc?.Root == null) return;
            foreach (var note in doc.Root.Elements(_ns + element))
            {
                var id = (string?)note.Attribute(_ns + "id");
                var type = (string?)note.Attribute(_ns + "type");
                // Separator and continuation entries are layout marks rather than notes, so they
                // are skipped.
                if (id == null || type is "separator" or "continuationSeparator"
                    or "continuationNotice") continue;
                // Each w:p becomes its w:t text outside any w:del, collapsed; empty paragraphs are
                // dropped and the rest joined with one space. Example: footnote id 2 with
                // paragraphs "First" and "Second" is stored as "First Second" under "f2".
                var lines = note.Descendants(_ns + "p").Select(p => string.Concat(
                        p.Descendants().Where(e => e.Name == _ns + "t" &&
                            !e.Ancestors(_ns + "del").Any()).Select(e => e.Value)))
                    .Select(ImportHelpers.Collapse).Where(l => l.Length > 0);
                var value = string.Join(" ", lines);
                // A note without any text is not stored, so its reference later adds nothing.
                if (value.Length > 0) into[prefix + id] = value;
            }
        }

        private RunFormat StyleRun(string? id) => StyleRun(id, 0);

        private RunFormat StyleRun(string? id, int depth)
        {
            // A null or unknown id gives the default format, and a chain deeper than 30 stops
            // there, so a circular basedOn chain still ends.
            if (id == null || depth > 30 || !_styles.TryGetValue(id, out var s)) return default;
            if (_runCache.TryGetValue(id, out var cached)) return cached;
            // The base chain is merged first and this style's own properties are laid over it.
            // Example: Heading1 based on Normal gives StyleRun(Normal).Over(Heading1.Run), where
            // StyleRun(Normal) is default.Over(Normal.Run).
            var merged = StyleRun(s.BasedOn, depth + 1).Over(s.Run);
            _runCache[id] = merged;
            return merged;
        }

        /// <summary>1–6 for a heading style, looked up along <c>basedOn</c>;
        /// 0 for a body style.</summary>
        private int StyleHeading(string? id, int depth = 0)
        {
            if (id == null || depth > 30 || !_styles.TryGetValue(id, out var s)) return 0;
            if (_headingCache.TryGetValue(id, out var cached)) return cached;
            int h;
            // Checked in order: a name like "heading 3" (any case, optional space), an id like
            // "Heading3", the name or id "Title" as level 1, the style's outline level, and
            // finally the base style.
            var m = Regex.Match(s.Name, @"^heading\s*([1-9])$", RegexOptions.IgnoreCase);
            if (!m.Success)
                m = Regex.Match(s.Id, @"^heading([1-9])$", RegexOptions.IgnoreCase);
            // Levels above 6 are capped: "heading 8" gives 6.
            if (m.Success) h = Math.Min(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), 6);
            else if (s.Name.Equals("Title", StringComparison.OrdinalIgnoreCase) ||
                     s.Id.Equals("Title", StringComparison.OrdinalIgnoreCase)) h = 1;
            else if (s.Outline is int o) h = o < 9 ? Math.Min(o + 1, 6) : 0;
            else h = StyleHeading(s.BasedOn, depth + 1);
            _headingCache[id] = h;
            return h;
        }

        /// <summary>The style's own list reference, or one from the style it
        /// inherits. A level a derived style leaves out stays the base's.</summary>
        private (string? NumId, int Ilvl) StyleNumbering(string? id, int depth = 0)
        {
            if (id == null || depth > 30 || !_styles.TryGetValue(id, out var s))
                return (null, 0);
            // The first style in the chain with a numId supplies it. The level comes from the
            // nearest style that sets one, starting here. Example: B based on A, A with numId 5
            // and ilvl 1, B setting only ilvl 2 → (5, 2).
            if (s.NumId != null) return (s.NumId, s.Ilvl ?? 0);
            var inherited = StyleNumbering(s.BasedOn, depth + 1);
            return (inherited.NumId, s.Ilvl ?? inherited.Ilvl);
        }

        /// <summary>Page break before, set on this style or on the one it
        /// inherits from.</summary>
        private bool StylePageBreakBefore(string? id, int depth = 0)
        {
            // An explicit "off" on a derived style stops the search, because only a null value
            // falls back to the base.
            if (id == null || depth > 30 || !_styles.TryGetValue(id, out var s)) return false;
            return s.PageBreakBefore ?? StylePageBreakBefore(s.BasedOn, depth + 1);
        }

        /// <summary>The main-document namespace, taken from the document part.
        /// Everything the styles and numbering parts contribute uses it too, so
        /// they are matched against the one the document part actually declares.</summary>
        private XNamespace _ns = MainNs;

        /// <summary>The text for one paragraph of a list, or null when the list or
        /// its level prints nothing. Numbered levels count on from paragraph to
        /// paragraph; a bullet level is marked with a dash.</summary>
        private string? Bullet(string numId, int ilvl)
        {
            // numId "0" removes numbering, and an unknown num or abstract definition likewise
            // gives no marker.
            if (numId == "0" || !_nums.TryGetValue(numId, out var num) ||
                !_abstractNums.TryGetValue(num.Abstract, out var levels)) return null;
            // Levels are clamped to 0–8 to match the nine counters.
            ilvl = Math.Clamp(ilvl, 0, 8);
            // A level the abstract definition leaves out is marked like a bullet.
            var level = levels.TryGetValue(ilvl, out var l) ? l : new Level(false, 1);
            // A "none" level prints nothing and leaves the counters untouched.
            if (level.Start < 0) return null;
            if (!_counters.TryGetValue(numId, out var counters))
                _counters[numId] = counters = Enumerable.Repeat(int.MinValue, 9).ToArray();
            // Starting or continuing a level restarts every deeper level, bullets included.
            // Example with two decimal levels: ilvl 0, 1, 1, 0, 1 gives "1.", "1.", "2.", "2.",
            // "1.".
            for (var i = ilvl + 1; i < 9; i++) counters[i] = int.MinValue;
            if (!level.Numbered) return "-";
            // A level that has not started takes the num's startOverride if there is one,
            // otherwise the abstract start; after that it adds 1 per paragraph.
            counters[ilvl] = counters[ilvl] == int.MinValue
                ? (num.Starts.TryGetValue(ilvl, out var from) ? from : level.Start)
                : counters[ilvl] + 1;
            return counters[ilvl].ToString(CultureInfo.InvariantCulture) + ".";
        }

        // Body.

        private void Blocks(IEnumerable<XElement> elements)
        {
            // Walks block-level content in document order, unwrapping containers so that nested
            // paragraphs and tables are reached.
            foreach (var child in elements)
            {
                // Of elements outside the main namespace, only AlternateContent is followed,
                // through its chosen branch; anything else is skipped.
                if (child.Name.Namespace != _ns)
                {
                    if (child.Name.LocalName == "AlternateContent")
                        Blocks(ChooseAlternate(child).Elements());
                    continue;
                }
                switch (child.Name.LocalName)
                {
                    case "p": Paragraph(child); break;
                    case "tbl": Table(child); break;
                    // A table-of-contents control is dropped. Any other control's content is read,
                    // and one without sdtContent reads as empty.
                    case "sdt":
                        if (IsTableOfContents(child)) break;
                        Blocks((child.Element(_ns + "sdtContent") ??
                            new XElement("x")).Elements());
                        break;
                    // Inserted and moved-to content is unwrapped; w:del and moveFrom have no case,
                    // so deleted text is not read.
                    case "ins": case "customXml": case "moveTo":
                        Blocks(child.Elements());
                        break;
                    // Pasted-in content is not read, only noted for the warning.
                    case "altChunk": _altChunks = true; break;
                }
            }
        }

        /// <summary>A table of contents content control — its entries repeat the
        /// headings already in the body.</summary>
        private bool IsTableOfContents(XElement sdt)
        {
            // Matches by prefix, case-insensitively, on the docPartGallery of the control's
            // docPartObj.
            var gallery = Val(sdt.Element(_ns + "sdtPr")?.Element(_ns + "docPartObj")
                ?.Element(_ns + "docPartGallery"));
            return gallery != null &&
                gallery.StartsWith("Table of Contents", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tables are flattened: the blocks of each cell follow one another, row by row and cell by
        /// cell.
        /// </summary>
        private void Table(XElement tbl)
        {
            _tables = true;
            foreach (var tr in Children(tbl, "tr"))
                foreach (var tc in Children(tr, "tc"))
                    Blocks(tc.Elements());
        }

        /// <summary>
        /// Lazily yields the main-namespace children named local, looking through sdt content and
        /// customXml wrappers at any depth.
        /// </summary>
        private IEnumerable<XElement> Children(XElement parent, string local)
        {
            foreach (var e in parent.Elements())
            {
                if (e.Name == _ns + local) yield return e;
                else if (e.Name == _ns + "sdt")
                    foreach (var x in Children(e.Element(_ns + "sdtContent") ?? new XElement("x"), local))
                        yield return x;
                else if (e.Name == _ns + "customXml")
                    foreach (var x in Children(e, local)) yield return x;
            }
        }

        // Paragraphs.

        private void Paragraph(XElement p)
        {
            var pPr = p.Element(_ns + "pPr");
            // The paragraph's own pStyle wins; without one, the default paragraph style applies.
            var styleId = Val(pPr?.Element(_ns + "pStyle")) ?? _defaultParaStyle;
            var buf = new ParagraphBuffer();

            // A direct outline level wins over the style's heading level; 0–8 map to heading 1–6
            // (capped), and 9 or more mark body text. Example: outlineLvl 2 → heading 3.
            if (Int(Val(pPr?.Element(_ns + "outlineLvl"))) is int outline)
                buf.Heading = outline < 9 ? Math.Min(outline + 1, 6) : 0;
            else
                buf.Heading = StyleHeading(styleId);

            // A direct pageBreakBefore wins, including an explicit off; otherwise the style chain
            // decides.
            buf.BreakBefore = Toggle(pPr?.Element(_ns + "pageBreakBefore"))
                ?? StylePageBreakBefore(styleId);
            var sectPr = pPr?.Element(_ns + "sectPr");
            if (sectPr != null)
            {
                // A section's type says how it starts after the one before, so the break after this
                // paragraph is the next section's.
                var next = p.ElementsAfterSelf().SelectMany(e => e.DescendantsAndSelf(_ns + "sectPr")).FirstOrDefault();
                // The next sectPr is the first among the following siblings or their descendants;
                // a missing type counts as nextPage. Example: if the next section is "continuous",
                // no break follows.
                var type = Val(next?.Element(_ns + "type")) ?? "nextPage";
                buf.BreakAfter = type is "nextPage" or "evenPage" or "oddPage";
            }

            // Headings never get list markers, even when they carry numbering.
            if (buf.Heading == 0)
            {
                var numPr = pPr?.Element(_ns + "numPr");
                var numId = Val(numPr?.Element(_ns + "numId"));
                // -1 marks "no direct level", so the style's level can fill it in; a direct numId
                // with no ilvl ends up at level 0.
                var ilvl = Int(Val(numPr?.Element(_ns + "ilvl"))) ?? -1;
                // The style's numbering applies only when the paragraph names no numId; a direct
                // level still wins over the style's.
                if (numId == null)
                {
                    var inherited = StyleNumbering(styleId);
                    numId = inherited.NumId;
                    if (ilvl < 0) ilvl = inherited.Ilvl;
                }
                if (numId != null)
                {
                    // Indent is the list level even when Bullet returns null for a "none" level.
                    buf.Bullet = Bullet(numId, Math.Max(0, ilvl));
                    buf.Indent = Math.Max(0, ilvl);
                }
            }

            // Text boxes found in runs are collected here, not read inline, so their text is not
            // mixed into this paragraph's text.
            var boxes = new List<XElement>();
            // The paragraph's base format is the document defaults with the paragraph style's
            // merged run format laid over them.
            Inline(p, _defaults.Over(StyleRun(styleId)), buf, boxes);
            buf.WriteTo(_w, _options.PageBreaksAsSlides);

            // Text-box content is read after the paragraph is written, so its paragraphs follow it
            // in the output.
            foreach (var b in boxes) Blocks(b.Elements());
        }

        /// <summary>
        /// Walks a paragraph's inline content, passing the paragraph base format down to every run
        /// it reaches.
        /// </summary>
        private void Inline(XElement parent, RunFormat baseFormat, ParagraphBuffer buf,
            List<XElement> boxes)
        {
            foreach (var child in parent.Elements())
            {
                // Foreign elements: AlternateContent follows its chosen branch, and Office Math
                // contributes the concatenated text of every t element under it, in the
                // paragraph's base format; others are skipped.
                if (child.Name.Namespace != _ns)
                {
                    switch (child.Name.LocalName)
                    {
                        case "AlternateContent":
                            Inline(ChooseAlternate(child), baseFormat, buf, boxes);
                            break;
                        case "oMath": case "oMathPara":
                            AddText(buf, string.Concat(child.Descendants()
                                .Where(d => d.Name.LocalName == "t").Select(d => d.Value)),
                                baseFormat);
                            break;
                    }
                    continue;
                }
                switch (child.Name.LocalName)
                {
                    case "r":
                        RunElement(child, baseFormat, buf, boxes);
                        break;
                    case "hyperlink": case "customXml": case "ins": case "dir": case "bdo":
                    case "moveTo": case "smartTag":
                        Inline(child, baseFormat, buf, boxes);
                        break;
                    case "sdt":
                        if (child.Element(_ns + "sdtContent") is { } c)
                            Inline(c, baseFormat, buf, boxes);
                        break;
                    // A simple field whose instruction is a table of contents, index or table of
                    // authorities is dropped; otherwise its result runs are read.
                    case "fldSimple":
                        if (SkipField((string?)child.Attribute(_ns + "instr") ?? "")) break;
                        Inline(child, baseFormat, buf, boxes);
                        break;
                    // The comment is attached where its range starts; _commentsDone stops its
                    // later reference from adding it again.
                    case "commentRangeStart":
                        AddComment((string?)child.Attribute(_ns + "id"), buf);
                        break;
                }
            }
        }

        /// <summary>
        /// Reads one run's children in order, each with the run's fully layered format.
        /// </summary>
        private void RunElement(XElement r, RunFormat baseFormat, ParagraphBuffer buf,
            List<XElement> boxes)
        {
            var rPr = r.Element(_ns + "rPr");
            // Layers go from weakest to strongest: paragraph base, then the run's character style,
            // then direct run properties.
            var format = baseFormat
                .Over(StyleRun(Val(rPr?.Element(_ns + "rStyle")))).Over(ParseRPr(rPr));

            foreach (var e in r.Elements())
            {
                if (e.Name.Namespace != _ns)
                {
                    // The chosen branch's children are wrapped in a fresh run, so the same switch
                    // handles them with this run's format as their base.
                    if (e.Name.LocalName == "AlternateContent")
                        RunElement(new XElement(_ns + "r", ChooseAlternate(e).Elements()),
                            format, buf, boxes);
                    continue;
                }
                switch (e.Name.LocalName)
                {
                    case "t": AddText(buf, e.Value, format); break;
                    // Tabs become a single space.
                    case "tab": case "ptab": AddText(buf, " ", format); break;
                    case "noBreakHyphen": AddText(buf, "-", format); break;
                    // char is hex; only code points 32 to 0xDFFF are used, so symbol-font values
                    // such as F0E0 are dropped, while 0041 gives "A".
                    case "sym":
                        if (int.TryParse((string?)e.Attribute(_ns + "char"), NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture, out var cp) && cp > 31 && cp < 0xE000)
                            AddText(buf, char.ConvertFromUtf32(cp), format);
                        break;
                    // A page break goes to PageBreak, a column break is dropped, and any other
                    // type (or none) becomes a line break; all are ignored while Visible is false.
                    case "br": case "cr":
                        if (!Visible) break;
                        var brType = (string?)e.Attribute(_ns + "type");
                        if (brType == "page") buf.PageBreak();
                        else if (brType != "column") buf.LineBreak();
                        break;
                    case "fldChar": FieldChar((string?)e.Attribute(_ns + "fldCharType")); break;
                    // Instruction text is collected only for the innermost field, and only before
                    // its separator.
                    case "instrText":
                        if (_fields.Count > 0 && !_fields[^1].InResult)
                            _fields[^1].Instruction.Append(e.Value);
                        break;
                    // Note references are dropped while inside a hidden field part, and ids with
                    // no stored text add nothing.
                    case "footnoteReference":
                        if (!Visible) break;
                        if (_footnotes.TryGetValue("f" + (string?)e.Attribute(_ns + "id"), out var f))
                            buf.Notes.Add(f);
                        break;
                    case "endnoteReference":
                        if (!Visible) break;
                        if (_footnotes.TryGetValue("e" + (string?)e.Attribute(_ns + "id"), out var n))
                            buf.Notes.Add(n);
                        break;
                    case "commentReference": AddComment((string?)e.Attribute(_ns + "id"), buf); break;
                    case "drawing": Drawing(e, boxes); break;
                    case "pict": Vml(e, boxes); break;
                    // Embedded objects are counted for the warning, not read.
                    case "object": _objects++; break;
                }
            }
        }

        /// <summary>Text counts only inside the result of every open field, and only
        /// when none of those fields is one that is skipped.</summary>
        private bool Visible => _fields.Count == 0 || _fields.TrueForAll(f => f.InResult && !f.Skip);

        /// <summary>
        /// begin pushes a field, separate marks the top one as in its result and decides whether to
        /// skip it, and end pops it. Separate or end with no open field is ignored. Example: in a
        /// PAGE field the instruction runs are hidden and the result "3" is shown.
        /// </summary>
        private void FieldChar(string? type)
        {
            switch (type)
            {
                case "begin":
                    _fields.Add(new Field());
                    break;
                case "separate":
                    if (_fields.Count > 0)
                    {
                        _fields[^1].InResult = true;
                        _fields[^1].Skip = SkipField(_fields[^1].Instruction.ToString());
                    }
                    break;
                case "end":
                    if (_fields.Count > 0) _fields.RemoveAt(_fields.Count - 1);
                    break;
            }
        }

        private static bool SkipField(string instruction)
        {
            // Leading space is trimmed and case ignored, so " toc \o" is skipped.
            var s = instruction.TrimStart().ToUpperInvariant();
            return s.StartsWith("TOC") || s.StartsWith("INDEX") || s.StartsWith("TOA");
        }

        private void AddText(ParagraphBuffer buf, string text, RunFormat format)
        {
            // Empty text, and text in an instruction or a skipped field result, is dropped.
            if (text.Length == 0 || !Visible) return;
            // Caps text is uppercased with the current culture before it is stored; hidden
            // (vanish) text is passed on with its flag.
            if (format.Caps == true) text = text.ToUpper(CultureInfo.CurrentCulture);
            buf.Add(text, format.ToStyle(_defaultColor), format.Hidden == true);
        }

        private void AddComment(string? id, ParagraphBuffer buf)
        {
            // Nothing is added when comments are not wanted, when the id is missing, or when this
            // comment has already been added.
            if (!_options.CommentsAsNotes || id == null || !_commentsDone.Add(id)) return;
            if (_comments.TryGetValue(id, out var c)) buf.Notes.Add(c);
        }

        // Drawings and objects — text boxes are read after their paragraph;
        // pictures, charts and diagrams are counted for the warning.

        private void Drawing(XElement drawing, List<XElement> boxes)
        {
            // Only the outermost text boxes inside this drawing are kept; boxes nested in them are
            // reached later when Blocks reads the outer box's content.
            var texts = drawing.Descendants(_ns + "txbxContent")
                .Where(t => !t.Ancestors().TakeWhile(a => a != drawing)
                    .Any(a => a.Name == _ns + "txbxContent"))
                .ToList();
            // A drawing with a text box is read as text and not counted as a picture.
            if (texts.Count > 0) { boxes.AddRange(texts); return; }
            var data = drawing.Descendants().FirstOrDefault(d => d.Name.LocalName == "graphicData");
            var uri = (string?)data?.Attribute("uri") ?? "";
            // Chart is checked first, then diagram, then picture; any blip under the drawing also
            // counts as a picture, while a drawing matching none of these is not counted.
            if (uri.Contains("/chart", StringComparison.OrdinalIgnoreCase)) _charts++;
            else if (uri.Contains("/diagram", StringComparison.OrdinalIgnoreCase)) _diagrams++;
            else if (uri.Contains("/picture", StringComparison.OrdinalIgnoreCase) ||
                     drawing.Descendants().Any(d => d.Name.LocalName == "blip")) _pictures++;
        }

        /// <summary>A VML shape: read the text box inside, count a picture only
        /// when there is no box.</summary>
        private void Vml(XElement pict, List<XElement> boxes)
        {
            // The same outermost-box selection as Drawing, applied to a VML shape.
            var texts = pict.Descendants(_ns + "txbxContent")
                .Where(t => !t.Ancestors().TakeWhile(a => a != pict)
                    .Any(a => a.Name == _ns + "txbxContent"))
                .ToList();
            if (texts.Count > 0) { boxes.AddRange(texts); return; }
            // Several imagedata elements in one shape still count as one picture.
            var images = pict.Descendants().Count(d => d.Name.LocalName == "imagedata");
            if (images > 0) _pictures++;
        }

        /// <summary>
        /// The first Choice wins, then Fallback; with neither, an empty element is returned so
        /// callers read no children.
        /// </summary>
        private static XElement ChooseAlternate(XElement alt) =>
            alt.Elements().FirstOrDefault(e => e.Name.LocalName == "Choice") ??
            alt.Elements().FirstOrDefault(e => e.Name.LocalName == "Fallback") ??
            new XElement("x");

        /// <summary>
        /// The w:val attribute in the document's namespace, or null when the element or attribute
        /// is missing.
        /// </summary>
        private string? Val(XElement? e) => (string?)e?.Attribute(_ns + "val");

        /// <summary>
        /// Invariant integer parse; null or non-numeric input gives null.
        /// </summary>
        private static int? Int(string? s) =>
            int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null;

        /// <summary>
        /// A missing val means on (as in &lt;w:b/&gt;); only "0", "false", "off" and "none" turn a
        /// toggle off.
        /// </summary>
        private static bool IsOn(string? v) =>
            v == null || v is not ("0" or "false" or "off" or "none");

        /// <summary>
        /// Null means the element is absent, which keeps "not set" apart from an explicit off.
        /// </summary>
        private bool? Toggle(XElement? e) => e == null ? null : IsOn(Val(e));

        /// <summary>Direct run formatting.</summary>
        private RunFormat ParseRPr(XElement? rPr)
        {
            // No rPr gives the default RunFormat.
            if (rPr == null) return default;
            bool? under = null;
            var u = rPr.Element(_ns + "u");
            // Any underline value except "none" turns underline on.
            if (u != null) under = Val(u) != "none";
            var strike = Toggle(rPr.Element(_ns + "strike"));
            // Double strikethrough combines with single: on if either is on. Example: no strike
            // element and dstrike val="0" gives false.
            if (Toggle(rPr.Element(_ns + "dstrike")) is { } ds) strike = (strike == true) || ds;
            bool? highlight = null;
            var h = rPr.Element(_ns + "highlight");
            if (h != null) highlight = Val(h) != "none";
            // Shading counts as highlight only when no highlight element is present, and only when
            // its fill is not auto, not FFFFFF and not empty; a missing fill reads as auto.
            if (highlight == null && rPr.Element(_ns + "shd") is { } shd)
            {
                var fill = ((string?)shd.Attribute(_ns + "fill") ?? "auto").ToUpperInvariant();
                highlight = fill is not ("AUTO" or "FFFFFF") && fill != "";
            }
            string? color = null;
            // A color element gives a non-null colour even when HexColor returns null.
            if (rPr.Element(_ns + "color") is { } c)
                color = ImportHelpers.HexColor(Val(c)) ?? "";
            return new RunFormat(
                Toggle(rPr.Element(_ns + "b")),
                Toggle(rPr.Element(_ns + "i")),
                under,
                strike,
                highlight,
                Toggle(rPr.Element(_ns + "vanish")),
                Toggle(rPr.Element(_ns + "caps")),
                color);
        }
    }
}
