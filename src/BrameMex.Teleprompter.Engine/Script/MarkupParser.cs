using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BrameMex.Teleprompter.Engine.Script;

/// <summary>
/// Compiles the script markup language into a <see cref="ScriptDocument"/>.
///
/// The two rule alphabets (<see cref="MarkupOptions"/>) are the extension
/// point: adding a block or inline construct is one entry in one of those
/// tables, and this Markdown-shaped default is what ships. Every character
/// of the source is accounted for - unrecognised markup comes through as
/// plain spoken text, so a typo in a script shows up as ordinary words
/// rather than lost words.
///
/// A `#` inside a paragraph stays literal, and an underscore inside a word
/// is not emphasis.
/// </summary>
public static partial class MarkupParser
{
    /// <summary>Punctuation a backslash protects from emphasis and link markup.</summary>
    public const string Escapable = @"\`*_{}[]()#+-.!=~<>|:/""'";

    /// <summary>
    /// This is a line of three or more of one of -, *, _ or =, with up to three leading spaces. It
    /// is tested before headings, rules and lists.
    /// </summary>
    [GeneratedRegex(@"^\s{0,3}(-{3,}|\*{3,}|_{3,}|={3,})\s*$")]
    private static partial Regex SlideBreakLine();

    /// <summary>
    /// "#" must be followed by a space, a tab or the line end, so "#hashtag" stays prose, and seven
    /// or more "#" is no heading.
    /// </summary>
    [GeneratedRegex(@"^\s{0,3}(#{1,6})(?:[ \t]+|$)")]
    private static partial Regex HeadingLine();

    [GeneratedRegex(@"^(\s*)([-*+]|\d{1,3}[.)])[ \t]+")]
    private static partial Regex ListLine();

    /// <summary>
    /// A label is up to four words of capitals, digits and ' ’ . -, followed by a colon and a space
    /// or tab, as in "NARRATOR 2:".
    /// </summary>
    [GeneratedRegex(@"^\s*([A-Z][A-Z0-9'’.\-]*(?: [A-Z0-9'’.\-]+){0,3}):[ \t]+")]
    private static partial Regex SpeakerLabel();

    /// <summary>
    /// Matches "pause", "pause 2", "pause 1.5s" and "pause 3 seconds", in any case.
    /// </summary>
    [GeneratedRegex(@"^pause(?:\s+(\d+(?:\.\d+)?)\s*(?:s|sec|secs|seconds?)?)?$", RegexOptions.IgnoreCase)]
    private static partial Regex PauseCue();

    [GeneratedRegex(@"^stop$", RegexOptions.IgnoreCase)]
    private static partial Regex StopCue();

    /// <summary>
    /// "speed 80" and "speed 80%" both mean 80 percent.
    /// </summary>
    [GeneratedRegex(@"^speed\s+(\d+(?:\.\d+)?)\s*%?$", RegexOptions.IgnoreCase)]
    private static partial Regex SpeedCue();

    [GeneratedRegex(@"^mark\s+(.+)$", RegexOptions.IgnoreCase)]
    private static partial Regex MarkCue();

    /// <summary>
    /// \G ties the match to the index passed to Match, so only a token starting exactly at the "{"
    /// counts.
    /// </summary>
    [GeneratedRegex(@"\G\{(#[0-9a-fA-F]{6}|#[0-9a-fA-F]{3}|[a-zA-Z]+)\}")]
    private static partial Regex ColorOpen();

    /// <summary>
    /// Names usable in a <c>{name}</c> colour span, resolved to six-digit
    /// <c>#RRGGBB</c> hex. The rendering layer owns the hex-to-brush
    /// conversion.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NamedColors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["red"] = "#FF5A5F",
        ["orange"] = "#FF9F43",
        ["yellow"] = "#FFD43B",
        ["green"] = "#51CF66",
        ["blue"] = "#4DA3FF",
        ["purple"] = "#B197FC",
        ["pink"] = "#F783AC",
        ["cyan"] = "#3BC9DB",
        ["gray"] = "#ADB5BD",
        ["grey"] = "#ADB5BD",
        ["white"] = "#FFFFFF",
        ["black"] = "#000000",
    };

    // ------------------------------------------------------------------
    // Top-level parse: lines -> IR blocks -> inline runs -> document.
    // ------------------------------------------------------------------

    public static ScriptDocument Parse(string text, MarkupOptions? options = null)
    {
        options ??= new();
        text ??= "";

        var doc = new ScriptDocument();
        // <!-- --> comments are whole-document, not line-by-line: a comment
        // commonly spans blank lines, so the line scanner has to know in
        // advance which spans are comments.
        var comments = CommentRanges(text);

        // Line rules, longest prefix first so "##" outranks "#".
        var lineRules = options.LineRules
            .Where(r => r.Enabled && r.Prefix.Length > 0)
            .OrderByDescending(r => r.Prefix.Length)
            .ToList();

        // Pass 1: group lines into raw blocks (contiguous runs of the same kind).
        var raws = new List<RawBlock>();
        RawBlock? cur = null;

        void Close() { if (cur is not null) raws.Add(cur); cur = null; }

        foreach (var (lineStart, lineLenRaw) in Lines(text))
        {
            var line = text.Substring(lineStart, lineLenRaw);

            // A comment line that carries real text is a comment, even if it
            // looks like a heading: a comment that spans lines splits into one
            // paragraph per line, and the continuation lines must not open
            // sections or become spoken. A single-line comment has only text
            // between its markers, so it falls through to the block rules below.
            if (InComment(comments, lineStart))
            {
                // Blank lines inside a comment also come here, so they do not close the block and
                // the comment stays in one block.
                cur ??= new RawBlock { Kind = BlockKind.Paragraph };
                cur.Segments.Add((lineStart, lineLenRaw));
                // A heading kept open for its comment closes on the line where the comment ends.
                if (cur.Kind == BlockKind.Heading && !InComment(comments, lineStart + lineLenRaw)) Close();
                continue;
            }

            if (string.IsNullOrWhiteSpace(line))
            {
                Close();
                continue;
            }

            if (SlideBreakLine().IsMatch(line))
            {
                Close();
                var b = new RawBlock { Kind = BlockKind.SlideBreak };
                b.Segments.Add((lineStart, lineLenRaw));
                raws.Add(b);
                continue;
            }

            var heading = HeadingLine().Match(line);
            if (heading.Success)
            {
                Close();
                var b = new RawBlock { Kind = BlockKind.Heading, Level = heading.Groups[1].Length };
                b.Segments.Add((lineStart + heading.Length, lineLenRaw - heading.Length));
                // A comment the heading opens keeps its later lines in the heading, which ends with the comment.
                if (InComment(comments, lineStart + lineLenRaw)) cur = b;
                else raws.Add(b);
                continue;
            }

            if (MatchLineRule(line, lineRules) is (var rule, var contentOffset) && rule is not null)
            {
                // Consecutive rule lines share a block (a stack of leads is
                // still one Lines block); a different class opens a new one.
                if (cur is not { Kind: BlockKind.Lines } || cur.Rule?.Class != rule.Class)
                {
                    Close();
                    cur = new RawBlock { Kind = BlockKind.Lines, Rule = rule };
                }
                cur.Segments.Add((lineStart + contentOffset, lineLenRaw - contentOffset));
                continue;
            }

            var list = ListLine().Match(line);
            if (list.Success)
            {
                // The item stays open, so the lines that follow it join it.
                Close();
                // The level is the indent width halved, a tab counting as four spaces: two spaces
                // give 1, three spaces give 1, and one tab gives 2.
                cur = new RawBlock { Kind = BlockKind.ListItem, Level = list.Groups[1].Value.Replace("\t", "    ").Length / 2, Bullet = list.Groups[2].Value };
                cur.Segments.Add((lineStart + list.Length, lineLenRaw - list.Length));
                continue;
            }

            // Plain prose. A speaker cue closes the current block so a new
            // speaker's line never glues onto the previous paragraph.
            if (cur is { Kind: BlockKind.Lines } || (cur is not null && options.SpeakerLabels && IsSpeakerLabel(line)))
                Close();

            cur ??= new RawBlock { Kind = BlockKind.Paragraph };
            cur.Segments.Add((lineStart, lineLenRaw));
        }
        Close();

        // Pass 2: inline parsing, slides and speakers.
        var inline = new InlineParser(options);
        string? speaker = null;
        int slide = 0;
        int section = -1;

        foreach (var raw in raws)
        {
            // Lines blocks always keep their line breaks. Other blocks join their lines with a
            // space unless KeepLineBreaks is set.
            var (content, map) = Join(text, raw.Segments, options.KeepLineBreaks || raw.Kind == BlockKind.Lines);
            var block = new Block
            {
                Kind = raw.Kind,
                Level = raw.Level,
                Bullet = raw.Bullet is null ? null : char.IsDigit(raw.Bullet[0]) ? raw.Bullet : "•",
                SourceStart = raw.Segments.Count > 0 ? raw.Segments[0].Start : 0,
                SourceEnd = raw.Segments.Count > 0 ? raw.Segments[^1].Start + raw.Segments[^1].Length : 0,
                Index = doc.Blocks.Count,
            };

            // A slide break takes the number of the slide it ends, and later blocks get the next
            // one. Blocks before the first break and the break itself are slide 0; the blocks
            // after it are slide 1.
            if (raw.Kind == BlockKind.SlideBreak)
            {
                block.Slide = slide++;
                block.Section = section;
                doc.Blocks.Add(block);
                continue;
            }

            switch (raw.Kind)
            {
                case BlockKind.Heading:
                    // The '#' run is only the heading prefix the line pass
                    // already matched and stripped, so no inline construct
                    // re-parses it.
                    inline.Parse(content, 0, content.Length, map, TextClass.Heading, RunStyle.None, null, block.Runs);
                    // A heading ends the current speaker. Otherwise a label's speaker carries on
                    // to every later block until the next label.
                    speaker = null;
                    break;

                case BlockKind.Lines:
                    // Authored label/marker lines.
                    if (raw.Rule!.Class == TextClass.Comment)
                    {
                        // Comment rule lines are not inline-parsed: their whole text, markup
                        // included, becomes one comment run.
                        if (content.Length > 0)
                            block.Runs.Add(new Run { Text = content, Class = TextClass.Comment, Source = map[0] });
                    }
                    else
                        inline.Parse(content, 0, content.Length, map, raw.Rule.Class, RunStyle.None, null, block.Runs);
                    break;

                default:
                    // Prose and list items share one group; a list item's
                    // marker renders from its own field, not the text.
                    var from = 0;
                    if (options.SpeakerLabels)
                    {
                        var m = SpeakerLabel().Match(content);
                        if (m.Success && IsSpeakerName(m.Groups[1].Value))
                        {
                            speaker = m.Groups[1].Value.Trim();
                            block.Runs.Add(new Run { Text = speaker + ": ", Class = TextClass.Speaker, Source = map[m.Groups[1].Index] });
                            // Inline parsing starts after the label, so its colon and space are
                            // not spoken.
                            from = m.Length;
                        }
                    }
                    inline.Parse(content, from, content.Length, map, TextClass.Spoken, RunStyle.None, null, block.Runs);
                    break;
            }
            // Trimming happens before Finish records each mark's run index, so those indexes refer
            // to the trimmed list.
            TrimRuns(block.Runs);

            block.Speaker = speaker;
            block.Slide = slide;

            if (raw.Kind is BlockKind.Heading)
            {
                // The section title is the heading's text with its whitespace
                // collapsed; a heading without text gets a numbered title.
                var words = string.Join(' ', string.Concat(block.Runs.Where(r => r.Class == TextClass.Heading && !r.IsCue).Select(r => r.Text)).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
                // An untitled heading is numbered by its place among all sections, so a blank
                // third heading gets "Section 3".
                doc.Sections.Add(new Section(block.Index, raw.Level, words.Length > 0 ? words : $"Section {doc.Sections.Count + 1}"));
                section = doc.Sections.Count - 1;
            }
            // Blocks before the first heading keep section -1.
            block.Section = section;

            doc.Blocks.Add(block);
        }

        Finish(doc);
        return doc;
    }

    // ------------------------------------------------------------------
    // Block row construction: raw lines -> blocks
    // ------------------------------------------------------------------

    /// <summary>
    /// One block being assembled. A raw block is a block kind plus its
    /// source extents: the inline runs decorate these rather than
    /// re-deriving kind and level.
    /// </summary>
    private sealed class RawBlock
    {
        public BlockKind Kind;
        public int Level;
        public string? Bullet;
        public LineRule? Rule;
        /// <summary>Source extents of this block's lines, in order.</summary>
        public readonly List<(int Start, int Length)> Segments = new();
    }


    private static void Finish(ScriptDocument doc)
    {
        var maxSlide = 0;
        var all = 0;
        foreach (var b in doc.Blocks)
        {
            if (b.Kind != BlockKind.SlideBreak && b.Runs.Count > 0)
                maxSlide = Math.Max(maxSlide, b.Slide);
            for (var i = 0; i < b.Runs.Count; i++)
                if (b.Runs[i].Cue == CueKind.Mark)
                    doc.Marks.Add(new Mark(b.Index, i, b.Runs[i].CueName ?? ""));

            // AllWords counts every word outside comments, headings and directions included.
            // doc.Words holds only the spoken words.
            all += CountWords(b, spokenOnly: false, into: null);
            CountWords(b, spokenOnly: true, into: doc.Words);
        }
        doc.AllWords = all;
        doc.SlideCount = maxSlide + 1;
    }

    /// <summary>
    /// Count the words of a block, optionally the ones the audience hears.
    /// A word's identity for matching is its normalised form with the run's
    /// source position - index-to-script is then a string join.
    /// </summary>
    private static int CountWords(Block block, bool spokenOnly, List<WordRef>? into)
    {
        var count = 0;
        var startRun = -1;
        var startOffset = 0;
        var length = 0;
        // This records the first entry this block adds, so an earlier block's last word is never
        // marked.
        var sentenceStart = into?.Count ?? 0;
        var word = new StringBuilder();

        void End()
        {
            if (startRun >= 0)
            {
                var norm = Normalize(word.ToString());
                // A token with no letters or digits, such as "—" or "...", is not a word.
                if (norm.Length > 0)
                {
                    var raw = word.ToString();
                    // startRun and startOffset mark where the word begins, and length counts its
                    // characters across runs, excluding skipped comments. For example,
                    // "hel<!--x-->lo" is one word, "hello", of length 5.
                    into?.Add(new WordRef(block.Index, startRun, startOffset, length, norm, raw, EndsSentence(raw)));
                    count++;
                }
            }
            startRun = -1;
            length = 0;
            word.Clear();
        }

        for (var r = 0; r < block.Runs.Count; r++)
        {
            var run = block.Runs[r];
            // Comments are skipped without ending the current word; cues are
            // timing events, not words, and end it, as do unspoken runs when
            // only spoken words count.
            if (run.Class is TextClass.Comment && !run.IsCue)
                continue;
            if (run.IsCue || (spokenOnly && run.Class is not TextClass.Spoken))
            {
                End();
                continue;
            }
            for (var i = 0; i < run.Text.Length; i++)
            {
                var ch = run.Text[i];
                if (char.IsWhiteSpace(ch))
                {
                    End();
                }
                else
                {
                    if (startRun < 0) { startRun = r; startOffset = i; }
                    word.Append(ch);
                    length++;
                }
            }
        }
        End();

        // A block's last word always ends a sentence, whatever its
        // punctuation.
        if (into is not null && into.Count > sentenceStart)
        {
            var i = into.Count - 1;
            var w = into[i];
            into[i] = w with { EndsSentence = true };
        }
        return count;
    }

    private static bool EndsSentence(string word)
    {
        // Closing quotes, brackets and emphasis marks are ignored, so "“Stop.”" and "(done!)" end
        // a sentence.
        var trimmed = word.TrimEnd('"', '\'', '’', '”', ')', ']', '*', '_');
        return trimmed.Length > 0 && trimmed[^1] is '.' or '!' or '?' or '…';
    }

    // ------------------------------------------------------------------
    // Word helpers.
    // ------------------------------------------------------------------

    /// <summary>Split text into normalised words for scoring.</summary>
    public static IEnumerable<(int Start, int Length, string Norm)> WordsIn(string s)
    {
        // Start and Length are positions in s, and words are split on whitespace only.
        int i = 0;
        while (i < s.Length)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            var start = i;
            while (i < s.Length && !char.IsWhiteSpace(s[i])) i++;
            if (i > start)
            {
                var norm = Normalize(s.AsSpan(start, i - start));
                if (norm.Length > 0) yield return (start, i - start, norm);
            }
        }
    }

    /// <summary>Lowercase, keep letters/digits/internal apostrophes; curly quote to ASCII.</summary>
    public static string Normalize(ReadOnlySpan<char> word)
    {
        // "Don’t" gives "don't", "'Tis" gives "tis", "dogs'" gives "dogs", "well-known" gives
        // "wellknown", and "—" gives "".
        var sb = new StringBuilder(word.Length);
        foreach (var ch in word)
        {
            if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            else if (ch == '\'' || ch == '’') { if (sb.Length > 0) sb.Append('\''); }
        }
        while (sb.Length > 0 && sb[^1] == '\'') sb.Length--;
        return sb.ToString();
    }

    private static bool IsSpeakerLabel(string line)
    {
        var m = SpeakerLabel().Match(line);
        return m.Success && IsSpeakerName(m.Groups[1].Value);
    }

    /// <summary>
    /// A name needs at least two letters, so "A:" and "Q1:" stay prose.
    /// </summary>
    private static bool IsSpeakerName(string name) =>
        name.Count(char.IsLetter) >= 2 && !name.Any(char.IsLower);

    // ------------------------------------------------------------------
    // Whole-document scan helpers
    // ------------------------------------------------------------------

    /// <summary>Match a line against the line rules, tolerating leading indentation.</summary>
    private static (LineRule? Rule, int ContentOffset)? MatchLineRule(string line, List<LineRule> rules)
    {
        var indent = 0;
        // Indentation is tolerated (a rule marker re-indented by wrapping
        // editors) but bounded: past three columns "  Note" is content, and
        // tab-led source (Markdown's indented-code spelling) never turns
        // into rule output.
        while (indent < line.Length && indent < 4 && line[indent] is ' ' or '\t') indent++;
        foreach (var rule in rules)
        {
            // A prefix with letters is a word tag, matched without regard to case and kept in the
            // content. With "Note:", "  note: x" gives "note: x"; with "//", "  // x" gives "x".
            var letters = rule.Prefix.Any(char.IsLetter);
            if (string.Compare(line, indent, rule.Prefix, 0, rule.Prefix.Length, letters ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) != 0)
                continue;
            var after = indent + (letters ? 0 : rule.Prefix.Length);
            // Word-tag prefixes ("Note:") stay part of the line's text; bare
            // marker prefixes ("//") are dropped with one following space.
            if (!letters && after < line.Length && line[after] == ' ') after++;
            return (rule, after);
        }
        return null;
    }

    private static IEnumerable<(int Start, int Length)> Lines(string text)
    {
        int i = 0;
        // Because the loop runs while i <= text.Length, text ending in a newline yields a final
        // empty line, and empty text yields one empty line. A "\r" before "\n" is left out; a lone
        // "\r" is no break.
        while (i <= text.Length)
        {
            var nl = text.IndexOf('\n', i);
            var end = nl < 0 ? text.Length : nl;
            var len = end - i;
            if (len > 0 && text[end - 1] == '\r') len--;
            yield return (i, len);
            if (nl < 0) yield break;
            i = nl + 1;
        }
    }

    /// <summary>Ranges of HTML comments (<c>&lt;!-- --&gt;</c>) in the whole document.</summary>
    private static List<(int Start, int End)> CommentRanges(string text)
    {
        var ranges = new List<(int Start, int End)>();
        var at = 0;
        while ((at = text.IndexOf("<!--", at, StringComparison.Ordinal)) >= 0)
        {
            // "\<!--" is the opener written as text, as the inline pass reads it too.
            if (at > 0 && text[at - 1] == '\\') { at += 4; continue; }
            // An unclosed comment runs to the end of the text. A range ends just past "-->".
            var close = text.IndexOf("-->", at + 4, StringComparison.Ordinal);
            var next = close < 0 ? text.Length : close + 3;
            ranges.Add((at, next));
            at = next;
        }
        return ranges;
    }

    private static bool InComment(List<(int Start, int End)> ranges, int at)
    {
        foreach (var (s, e) in ranges)
            if (at > s && at < e) return true;
        return false;
    }

    private static (string Content, int[] Map) Join(string text, List<(int Start, int Length)> segments, bool keepBreaks)
    {
        var sb = new StringBuilder();
        var map = new List<int>();
        for (var i = 0; i < segments.Count; i++)
        {
            var (start, len) = segments[i];
            // The separator maps to the source character just before its segment.
            if (i > 0) { sb.Append(keepBreaks ? '\n' : ' '); map.Add(start - 1); }
            for (var j = 0; j < len; j++) { sb.Append(text[start + j]); map.Add(start + j); }
        }
        // The extra last entry is the source end, so map[content.Length] is valid for a run that
        // starts at the very end.
        map.Add(segments.Count > 0 ? segments[^1].Start + segments[^1].Length : 0);
        return (sb.ToString(), map.ToArray());
    }

    private static void TrimRuns(List<Run> runs)
    {
        // Cue and comment runs are kept as they are; only plain text at the
        // ends of the block is trimmed.
        static Run With(Run r, string t) => new()
        {
            Text = t, Class = r.Class, Style = r.Style, Color = r.Color,
            Cue = r.Cue, CueValue = r.CueValue, CueName = r.CueName, Source = r.Source,
        };

        // A block holding only blank text loses all its runs.
        var first = runs.FindIndex(r => r.IsCue || r.Class == TextClass.Comment || r.Text.Trim().Length > 0);
        if (first < 0) { runs.Clear(); return; }
        runs.RemoveRange(0, first);
        if (!runs[0].IsCue && runs[0].Class != TextClass.Comment)
            runs[0] = With(runs[0], runs[0].Text.TrimStart());

        var last = runs.FindLastIndex(r => r.IsCue || r.Class == TextClass.Comment || r.Text.Trim().Length > 0);
        runs.RemoveRange(last + 1, runs.Count - last - 1);
        if (!runs[^1].IsCue && runs[^1].Class != TextClass.Comment)
            runs[^1] = With(runs[^1], runs[^1].Text.TrimEnd());

        // Runs trimmed to nothing are removed, and so are empty comment runs such as "<!---->";
        // cues stay.
        runs.RemoveAll(r => r.Text.Length == 0 && !r.IsCue);
    }

    // ------------------------------------------------------------------
    // Cue runs
    // ------------------------------------------------------------------

    /// <summary>Recognise a cue's inside text and build its run, or null when it is no cue.</summary>
    internal static Run? Cue(string inner, int source, RunStyle style)
    {
        var s = inner.Trim();
        var m = PauseCue().Match(s);
        if (m.Success)
        {
            // Without a length the value is NaN and the run shows "⏸" alone. 1.5 shows "⏸ 1.5s",
            // and 2 shows "⏸ 2s".
            var seconds = m.Groups[1].Success
                ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)
                : double.NaN;
            return new Run
            {
                Text = double.IsNaN(seconds) ? "⏸" : "⏸ " + seconds.ToString("0.#", CultureInfo.InvariantCulture) + "s",
                Class = TextClass.Direction,
                Style = style,
                Cue = CueKind.Pause,
                CueValue = seconds,
                Source = source,
            };
        }

        if (StopCue().IsMatch(s))
            return new Run { Text = "⏹", Class = TextClass.Direction, Style = style, Cue = CueKind.Stop, Source = source };

        m = SpeedCue().Match(s);
        if (m.Success)
        {
            var percent = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            return new Run
            {
                Text = "⏩ " + percent.ToString("0.#", CultureInfo.InvariantCulture) + "%",
                Class = TextClass.Direction,
                Style = style,
                Cue = CueKind.Speed,
                CueValue = Math.Clamp(percent, 5, 1000),
                Source = source,
            };
        }

        m = MarkCue().Match(s);
        if (m.Success)
        {
            var name = m.Groups[1].Value.Trim();
            return new Run { Text = $"⚑ {name}", Class = TextClass.Direction, Style = style, Cue = CueKind.Mark, CueName = name, Source = source };
        }

        return null;
    }

    // ------------------------------------------------------------------
    // Inline markup: escapes, 2-char emphasis, 1-char emphasis, then compile.
    // ------------------------------------------------------------------

    sealed class InlineParser
    {
        /// <summary>
        /// Two-character tokens come first, so "**" is never read as two italics.
        /// </summary>
        static readonly (string Token, RunStyle Style)[] Marks =
        {
            ("**", RunStyle.Bold), ("__", RunStyle.Bold),
            ("==", RunStyle.Highlight),
            ("~~", RunStyle.Strike),
            ("++", RunStyle.Underline),
            ("*", RunStyle.Italic), ("_", RunStyle.Italic),
        };

        private readonly List<DelimiterRule> _rules;

        public InlineParser(MarkupOptions options)
        {
            // Longest opener first, so a longer opener wins over a shorter one that shares its
            // start.
            _rules = options.Delimiters
                .Where(r => r.Enabled && r.Open.Length > 0 && r.Close.Length > 0)
                .OrderByDescending(r => r.Open.Length)
                .ToList();
        }

        public void Parse(string s, int from, int to, int[] map, TextClass cls, RunStyle style, string? color, List<Run> output)
        {
            var buf = new StringBuilder();
            var bufStart = -1;

            void Flush()
            {
                if (buf.Length == 0) return;
                output.Add(new Run { Text = buf.ToString(), Class = cls, Style = style, Color = color, Source = map[bufStart] });
                buf.Clear();
                bufStart = -1;
            }
            void Add(char c, int at)
            {
                if (bufStart < 0) bufStart = at;
                buf.Append(c);
            }

            var i = from;
            while (i < to)
            {
                var c = s[i];

                // Escapes: the character stands for itself, markup disabled.
                if (c == '\\' && i + 1 < to && Escapable.Contains(s[i + 1]))
                {
                    // The escaped character is mapped to the backslash's position.
                    Add(s[i + 1], i);
                    i += 2;
                    continue;
                }

                // Comments are unspoken notes the author wrote to
                // themselves; they become a run of their own.
                if (Starts(s, i, to, "<!--"))
                {
                    // An unclosed comment runs to the end of the span.
                    var end = s.IndexOf("-->", i + 4, to - i - 4, StringComparison.Ordinal);
                    var stop = end < 0 ? to : end;
                    Flush();
                    output.Add(new Run { Text = s[(i + 4)..stop], Class = TextClass.Comment, Source = map[i] });
                    i = end < 0 ? to : end + 3;
                    continue;
                }

                // Code spans: literal, mono.
                if (c == '`')
                {
                    var close = i + 1 < to ? s.IndexOf('`', i + 1, to - i - 1) : -1;
                    // "``" is no code span, and an unclosed backtick stays literal.
                    if (close > i + 1)
                    {
                        Flush();
                        output.Add(new Run { Text = s[(i+1)..close], Class = cls, Style = style | RunStyle.Mono, Color = color, Source = map[i + 1] });
                        i = close + 1;
                        continue;
                    }
                }

                // Images (![alt](target)) are dropped entirely.
                if (c == '!' && i + 1 < to && s[i+1] == '[' && TryLink(s, i + 1, to, out _, out var linkEnd))
                {
                    Flush();
                    i = linkEnd;
                    continue;
                }

                // Delimiter rules: opener...closer around a span.
                if (cls != TextClass.Comment && TryRule(s, ref i, to, map, cls, style, color, output, Flush)) continue;

                // Colour span {name} ... {/}: the token is a named colour or
                // #RRGGBB hex. Runs to a matching {/} so emphasis and cues
                // still parse inside. Unknown tokens stay literal.
                if (c == '{')
                {
                    var open = MatchColorOpen(s, i);
                    // The whole opener must end within the span.
                    if (open.Success && open.Index + open.Length <= to)
                    {
                        var value = ColorValue(open.Groups[1].Value);
                        if (value is not null)
                        {
                            var close = FindColorClose(s, i + open.Length, to);
                            if (close >= 0)
                            {
                                Flush();
                                Parse(s, i + open.Length, close, map, cls, style, value, output);
                                i = close + 3;
                                continue;
                            }
                        }
                    }
                }

                if (TryEmphasis(s, ref i, to, map, cls, style, color, output, Flush)) continue;

                Add(c, i);
                i++;
            }
            Flush();
        }

        private bool TryRule(string s, ref int i, int to, int[] map, TextClass cls, RunStyle style, string? color, List<Run> output, Action flush)
        {
            foreach (var rule in _rules)
            {
                if (!Starts(s, i, to, rule.Open)) continue;
                // A link is [text](target); the target never renders.
                if (rule.Open == "[" && TryLink(s, i, to, out var textEnd, out var afterTarget))
                {
                    flush();
                    Parse(s, i + 1, textEnd, map, cls, style, color, output);
                    i = afterTarget;
                    return true;
                }
                var innerFrom = i + rule.Open.Length;
                var close = FindClose(s, innerFrom, to, rule.Open, rule.Close);
                if (close <= innerFrom) continue; // no closer or empty span; try the next rule
                flush();
                // A direction span whose text is a cue becomes one cue run; any other direction
                // text is parsed as Direction-class text.
                if (rule.Class == TextClass.Direction)
                {
                    var cue = MarkupParser.Cue(s[innerFrom..close], map[i], style);
                    if (cue is not null) output.Add(cue);
                    else Parse(s, innerFrom, close, map, rule.Class, style, color, output);
                }
                else
                    Parse(s, innerFrom, close, map, rule.Class, style, color, output);
                i = close + rule.Close.Length;
                return true;
            }
            return false;
        }

        private bool TryEmphasis(string s, ref int i, int to, int[] map, TextClass cls, RunStyle style, string? color, List<Run> output, Action flush)
        {
            foreach (var (token, add) in Marks)
            {
                if (!Starts(s, i, to, token)) continue;
                var innerFrom = i + token.Length;
                // A mark followed by a space is not emphasis ("2 * 3",
                // " * ", prose asterisks) - treat as literal.
                if (innerFrom >= to || char.IsWhiteSpace(s[innerFrom])) return false;
                // "_" only opens emphasis at a word start: underscores inside
                // a word or path stay literal.
                if (token[0] == '_' && i > 0 && char.IsLetterOrDigit(s[i - 1])) return false;
                var close = FindEmphasisClose(s, innerFrom, to, token);
                // With no closer, the next and shorter token is tried.
                if (close < 0) continue;
                flush();
                Parse(s, innerFrom, close, map, cls, style | add, color, output);
                i = close + token.Length;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Find the closer for an emphasis mark: not escaped, not an
        /// underscore inside a word, and preceded by non-whitespace (a "*"
        /// after a space is prose, not markup).
        /// </summary>
        private static int FindEmphasisClose(string s, int from, int to, string token)
        {
            var unit = token[0];
            // an escape that opens the span is skipped with the character it protects
            for (var i = s[from] == '\\' ? from + 2 : from + 1; i + token.Length <= to; i++)
            {
                if (s[i] == '\\') { i++; continue; }
                if (!Starts(s, i, to, token) || char.IsWhiteSpace(s[i - 1])) continue;
                // Fences that can only be part of a *longer* fence (the
                // "***" inside a "**bold *italic***" close) are skipped, so
                // nested emphasis balances like Markdown.
                if (token.Length == 1)
                {
                    if (i + 1 < to && s[i + 1] == unit) { i++; continue; }
                    if (s[i - 1] == unit && s[i - 2] != '\\') continue;
                }
                else
                {
                    // A "**" followed by a third mark moves one place right. In "***" the last two
                    // close the bold, and the first closes the italic inside it.
                    if (i + token.Length < to && s[i + token.Length] == unit) { i++; if (!Starts(s, i, to, token)) continue; }
                }
                // An underscore followed by a letter or digit is inside a word and cannot close.
                if (unit == '_' && i + token.Length < to && char.IsLetterOrDigit(s[i + token.Length])) continue;
                return i;
            }
            return -1;
        }

        /// <summary>Depth-aware find of the {/} closing a colour span.</summary>
        private static int FindColorClose(string s, int from, int to)
        {
            var depth = 0;
            for (var i = from; i < to; i++)
            {
                // Escaped characters are passed over, so "\{/}" does not close.
                if (s[i] == '\\') { i++; continue; }
                if (Starts(s, i, to, "{/}"))
                {
                    if (depth == 0) return i;
                    depth--; i += 2;
                    continue;
                }
                if (s[i] == '{')
                {
                    var open = MatchColorOpen(s, i);
                    // Only openers that resolve to a colour nest, so "{note}" inside needs no
                    // "{/}" of its own.
                    if (open.Success && ColorValue(open.Groups[1].Value) is not null) { depth++; i += open.Length - 1; }
                }
            }
            return -1;
        }

        /// <summary>Depth-aware find of a rule's closer (e.g. nested parens).</summary>
        private static int FindClose(string s, int from, int to, string open, string close)
        {
            var depth = 0;
            for (var i = from; i + close.Length <= to; i++)
            {
                if (s[i] == '\\') { i++; continue; }
                // When opener and closer are the same token, spans don't nest and the first closer
                // ends the span. Otherwise "((a) b)" closes at the last ")".
                if (open != close && Starts(s, i, to, open)) { depth++; i += open.Length - 1; continue; }
                if (Starts(s, i, to, close))
                {
                    if (depth == 0) return i;
                    depth--; i += close.Length - 1;
                }
            }
            return -1;
        }
    }

    private static bool Starts(string s, int at, int to, string token) =>
        at + token.Length <= to && string.CompareOrdinal(s, at, token, 0, token.Length) == 0;

    /// <summary>Resolve a colour token to canonical six-digit <c>#RRGGBB</c>, or null.</summary>
    internal static string? ColorValue(string token)
    {
        if (token.StartsWith('#'))
            return token.Length == 4 ? "#" + string.Concat(token.Skip(1).Select(c => $"{c}{c}")).ToUpperInvariant() : token.ToUpperInvariant();
        return NamedColors.TryGetValue(token, out var hex) ? hex : null;
    }

    /// <summary>The {token} colour opener match at this position, or an unsuccessful match.</summary>
    internal static Match MatchColorOpen(string s, int at) => ColorOpen().Match(s, at);

    /// <summary>
    /// A balanced [text](target) link starting at the '[': on success
    /// textEnd is the ']' closing the label and after is just past the
    /// target's ')'. A target holding a space or line break is no link.
    /// </summary>
    private static bool TryLink(string s, int at, int to, out int textEnd, out int after)
    {
        textEnd = after = -1;
        var bracketDepth = 0;
        for (var i = at + 1; i < to; i++)
        {
            if (s[i] == '\\') { i++; continue; }
            if (s[i] == '[') bracketDepth++;
            else if (s[i] == ']')
            {
                // Brackets in the label nest, so "[a [b] c](x)" has the label "a [b] c".
                if (bracketDepth > 0) { bracketDepth--; continue; }
                if (i + 1 < to && s[i + 1] == '(')
                {
                    // The target ends at the first ")" after "](". A space or line break in it
                    // means no link, and the characters are then read as ordinary text.
                    var paren = s.IndexOf(')', i + 2, to - i - 2);
                    if (paren < 0 || s.AsSpan(i + 2, paren - i - 2).ContainsAny(" \n".AsSpan())) return false;
                    textEnd = i;
                    after = paren + 1;
                    return true;
                }
                // A "]" not followed directly by "(" ends the attempt, so "[a] (x)" is no link.
                return false;
            }
        }
        return false;
    }
}
