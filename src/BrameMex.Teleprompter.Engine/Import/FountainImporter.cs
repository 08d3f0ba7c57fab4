using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BrameMex.Teleprompter.Engine.Script;

namespace BrameMex.Teleprompter.Engine.Import;

/// <summary>
/// A Fountain screenplay, the plain-text screenwriting format. A script is a
/// run of elements separated by blank lines, an optional title page naming
/// the work before the first of them: one key and its value per line,
/// continuation lines of a value indented.
///
/// Elements recognized:
///
/// * **Scene heading**: a line after a blank line opening `INT.`, `EXT.`,
///   `EST.`, `INT./EXT.` or `I/E` (with or without the period, any case), or
///   one forced in with a leading `.` which is dropped. A scene number such
///   as `#1#` at its end is dropped.
/// * **Section**: a line opening with `#`, a heading of that depth.
/// * **Action**: any other run of lines, read as a direction; a leading `!`
///   on a line is dropped.
/// * **Character** (CUE, in all caps, or forced with `@`) followed by
///   **dialogue**, whose parentheticals are read as directions.
/// * **Transitions**: all-caps lines ending in `TO:`, forced with `>`.
///   Centered text is written between `>` and `<`.
/// * Notes `[[...]]` are kept as notes, boneyard `/* ... */` as comments and
///   `=` synopses as note blocks; a `~` line is a lyric; `===` a page break.
///
/// Emphasis: `*italic*`, `**bold**`, `***both***`, `_underline_`, a `\` to
/// print a mark as it stands.
/// </summary>
public static partial class FountainImporter
{
    // The keys Fountain reserves on a title page; a title page must open
    // with one of them.
    private static readonly HashSet<string> TitleKeys = new(StringComparer.OrdinalIgnoreCase)
    { "title", "credit", "author", "authors", "source", "draft date", "date",
      "contact", "notes", "copyright", "revision", "episode", "format" };

    [GeneratedRegex(@"^([A-Za-z][A-Za-z0-9 ]*?):\s*(.*)$")]
    private static partial Regex TitleKey();

    [GeneratedRegex(@"^(?:INT|EXT|EST|INT\.?/EXT|I/E)[. ]", RegexOptions.IgnoreCase)]
    private static partial Regex SceneStart();

    [GeneratedRegex(@"\s*#[^#\s][^#]*#\s*$")]
    private static partial Regex SceneNumber();

    [GeneratedRegex(@"^={3,}\s*$")]
    private static partial Regex PageBreakLine();

    [GeneratedRegex("\uE000(\\d+)\uE001")]
    private static partial Regex Placeholder();

    public static ImportResult Import(string path, ImportOptions options)
    {
        // Line endings are made uniform so that splitting on '\n' works. Tabs become four spaces,
        // so a tab-indented title-page line still meets the three-space continuation test.
        var text = ScriptImporter.DecodeText(ImportHelpers.ReadAllBytesShared(path))
            .Replace("\r\n", "\n").Replace('\r', '\n').Replace("\t", "    ");

        var extras = new List<Extra>();
        var body = TakeOut(text, extras);
        var lines = body.Split('\n');

        var writer = new MarkupWriter();
        string? title = null;
        var i = TitlePage(lines, writer, ref title);
        Elements(lines, i, writer, extras);

        return new ImportResult(writer.ToString(), title ?? ScriptImporter.TitleOf(path),
            "Fountain screenplay", []);
    }

    /// <summary>Notes and boneyards are spans of the text; each is given a mark
    /// here and read back when the text is set, so a note may hold any number
    /// of lines and stand anywhere in the script.</summary>
    private sealed record Extra(bool IsNote, string Text);

    private static string TakeOut(string text, List<Extra> extras)
    {
        var sb = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length;)
        {
            var note = string.CompareOrdinal(text, i, "/*", 0, 2) == 0;
            var inline = !note && string.CompareOrdinal(text, i, "[[", 0, 2) == 0;
            if (note || inline)
            {
                var close = text.IndexOf(note ? "*/" : "]]", i + 2, StringComparison.Ordinal);
                // An unclosed boneyard runs to the end of the text. An unclosed "[[" is left in
                // the text as it stands.
                if (close >= 0 || note)
                {
                    var end = close < 0 ? text.Length : close;
                    extras.Add(new Extra(inline, text[(i + 2)..end]));
                    sb.Append('\uE000').Append(extras.Count - 1).Append('\uE001');
                    i = close < 0 ? text.Length : close + 2;
                    continue;
                }
            }
            sb.Append(text[i]);
            i++;
        }
        return sb.ToString();
    }

    /// <summary>A title page is Key: Value lines opening with a reserved key,
    /// recognized only at the very beginning of a file.</summary>
    private static int TitlePage(string[] lines, MarkupWriter w, ref string? title)
    {
        // Leading blank lines are skipped, and only the first non-blank line decides. When it is
        // not a reserved key, 0 is returned and the elements are read from the top.
        var i = 0;
        while (i < lines.Length && lines[i].Trim().Length == 0) i++;
        if (i >= lines.Length)
            return 0;
        var m = TitleKey().Match(lines[i].Trim());
        if (!m.Success || !TitleKeys.Contains(m.Groups[1].Value.Trim()))
            return 0;

        var pairs = new List<(string Key, StringBuilder Value)>();
        while (i < lines.Length && lines[i].Trim().Length > 0)
        {
            var raw = lines[i];
            // After the first pair, a line indented three spaces is always a continuation, even if
            // it looks like "Key:". Any later "Key:" line opens a new pair, reserved or not.
            // Example: "Title:" then "   My Play" gives title "My Play".
            var keyMatch = raw.StartsWith("   ", StringComparison.Ordinal) && pairs.Count > 0
                ? null : TitleKey().Match(raw.Trim());
            if (keyMatch is not null && keyMatch.Success)
                pairs.Add((keyMatch.Groups[1].Value.Trim(), new(keyMatch.Groups[2].Value.Trim())));
            else if (pairs.Count > 0)
                pairs[^1].Value.Append(pairs[^1].Value.Length > 0 ? " " : "")
                    .Append(raw.Trim());
            i++;
        }

        var kept = new StringBuilder();
        foreach (var (key, value) in pairs)
        {
            // Notes are dropped from title-page values. Only the first title names the script, and
            // every other non-empty pair goes into one note block.
            var plain = Plain(Placeholder().Replace(value.ToString(), ""));
            if (key.Equals("title", StringComparison.OrdinalIgnoreCase) && title is null)
                title = ImportHelpers.NullIfBlank(plain);
            else if (plain.Length > 0) kept.Append(key).Append(": ").Append(plain).Append('\n');
        }
        if (kept.Length > 0) w.NoteBlock(kept.ToString());
        // This is the index of the blank line that ends the title page, or the end of the file.
        return i;
    }

    private static void Elements(string[] lines, int i, MarkupWriter w, List<Extra> extras)
    {
        // This starts as true so that a scene heading or a cue may open the script.
        var blankBefore = true;
        while (i < lines.Length)
        {
            var raw = lines[i];
            var line = Placeholder().Replace(raw, "").Trim();
            // && binds tighter than ||. A next line of exactly two spaces counts as not blank,
            // which lets dialogue go on across it. A line holding only notes counts as blank.
            var blankAfter = i + 1 >= lines.Length || Placeholder().Replace(lines[i + 1], "").Trim().Length == 0 && lines[i + 1] != "  ";

            if (line.Length == 0)
            {
                // A line holding only placeholders still counts as blank for what follows.
                if (raw.Trim().Length > 0) Rich(w, raw, extras);   // a boneyard standing alone
                blankBefore = true;
                i++;
                continue;
            }
            // This must come before the '=' synopsis test, since "===" also opens with '='.
            if (PageBreakLine().IsMatch(line))
            {
                w.SlideBreak();
                blankBefore = true;
                i++;
                continue;
            }
            if (line.StartsWith('#'))
            {
                // Depth is capped at 6, so "### Act" becomes a level-3 heading "Act".
                var head = line.TakeWhile(c => c == '#').Count();
                w.Heading(Math.Min(head, 6), Plain(line[head..]));
                Extras(w, raw, extras);
                blankBefore = false;
                i++;
                continue;
            }
            if (line.StartsWith('='))
            {
                w.NoteBlock(Plain(line[1..]));
                Extras(w, raw, extras);
                i++;
                continue;
            }

            // A single leading '.' forces a scene heading. ".." (an ellipsis) and a lone "." do
            // not.
            var forcedAction = line.StartsWith('.') && !line.StartsWith("..", StringComparison.Ordinal) && line.Length > 1;
            // A period or space must follow the prefix, so "INTERIOR" is not a heading. Example:
            // "int. house - day #1#" becomes heading "int. house - day".
            if (forcedAction || (blankBefore && SceneStart().IsMatch(line)))
            {
                var text = SceneNumber().Replace(forcedAction ? line[1..] : line, "");
                w.Heading(2, Plain(text));
                Extras(w, raw, extras);
                blankBefore = false;
                i++;
                continue;
            }
            // Centered text is tested before transitions because both open with '>'.
            if (line.StartsWith('>') && line.EndsWith('<') && line.Length > 1)
            {
                Direction(w, raw.Trim().TrimStart('>').TrimEnd('<'), extras);
                blankBefore = false;
                i++;
                continue;
            }
            // A natural transition needs a blank line on both sides and must be all caps ending in
            // "TO:". A leading '!' keeps the line as action.
            if (line.StartsWith('>') || (blankBefore && blankAfter && !line.StartsWith('!') && IsUpper(line) && line.EndsWith("TO:", StringComparison.Ordinal)))
            {
                Direction(w, raw.Trim().TrimStart('>'), extras);
                blankBefore = false;
                i++;
                continue;
            }
            if (line.StartsWith('~'))
            {
                // This loop moves i itself, so the branch does not step past the last lyric line
                // again.
                w.BeginParagraph();
                // a note or boneyard may stand before a line's '~'
                for (var first = true; i < lines.Length && Placeholder().Replace(lines[i], "").Trim().StartsWith('~'); first = false)
                {
                    if (!first) w.LineBreak();
                    // Only the first '~' is removed, and it may come after a leading placeholder.
                    Rich(w, lines[i].Trim().Remove(lines[i].Trim().IndexOf('~'), 1), extras);
                    i++;
                }
                w.EndParagraph();
                blankBefore = false;
                continue;
            }
            // A cue needs a blank line before and a non-blank line after. '@' forces a cue even in
            // lower case.
            if (blankBefore && !blankAfter && !line.StartsWith('!') && (line.StartsWith('@') || IsCharacter(line)))
            {
                i = Dialogue(lines, i, w, extras);
                blankBefore = false;
                continue;
            }

            // Action: the run of lines up to the next blank line.
            var sb = new StringBuilder();
            // The current line is non-empty, so at least one line is taken each time and the loop
            // always advances. Lines are joined with spaces.
            while (i < lines.Length && Placeholder().Replace(lines[i], "").Trim().Length > 0)
            {
                var piece = lines[i].Trim();
                if (piece.StartsWith('!')) piece = piece[1..];
                sb.Append(sb.Length > 0 ? " " : "").Append(piece);
                i++;
            }
            Direction(w, sb.ToString(), extras);
            blankBefore = false;
        }
    }

    /// <summary>A cue, its parentheticals and the speeches under it.</summary>
    private static int Dialogue(string[] lines, int i, MarkupWriter w, List<Extra> extras)
    {
        // The '@' force mark and the trailing '^' are dropped from the cue.
        var cue = Placeholder().Replace(lines[i], "").Trim().TrimStart('@').TrimEnd('^').Trim();
        // A cue may carry parentheticals of its own, "NAME (V.O.)".
        var cueMatch = Regex.Match(cue, @"^(.*?)\s*((?:\([^)]*\)\s*)*)$");
        // Example: "BOB (V.O.) (CONT'D)" gives "BOB" and two directions. A cue that is all
        // parentheticals leaves the name empty, so the whole cue becomes the label.
        var character = cueMatch.Groups[1].Value.Trim();
        w.BeginParagraph();
        w.Text(ImportHelpers.SpeakerLabel(character.Length > 0 ? character : cue));
        foreach (Match p in Regex.Matches(cueMatch.Groups[2].Value, @"\(([^)]*)\)"))
            w.Direction(p.Groups[1].Value);
        Extras(w, lines[i], extras);
        i++;
        // When the cue wrote directions, a space separates them from the first speech.
        var first = cueMatch.Groups[2].Value.Length == 0;
        while (i < lines.Length)
        {
            var raw = lines[i];
            var t = Placeholder().Replace(raw, "").Trim();
            // Only a truly blank line ends the speech. "  " or a line holding only notes keeps it
            // going.
            if (t.Length == 0 && raw != "  " && raw.Trim().Length == 0) break;
            if (!first) w.Text(" ");
            first = false;
            if (t.StartsWith('(') && t.EndsWith(')'))
            {
                w.Direction(t[1..^1]);
                Extras(w, raw, extras);
            }
            else
                Rich(w, raw.Trim().TrimStart('~'), extras);
            i++;
        }
        w.EndParagraph();
        return i;
    }

    // ----- emphasis and set-aside text --------------------------------------

    private static void Rich(MarkupWriter w, string raw, List<Extra> extras)
    {
        var at = 0;
        foreach (Match m in Placeholder().Matches(raw))
        {
            var before = raw[at..m.Index];
            // The space before a note is trimmed. The space before a boneyard is kept.
            if (extras[int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)].IsNote) before = before.TrimEnd();
            if (before.Length > 0)
                foreach (var (t, style) in Emphasis(before))
                    w.Text(t, new InlineStyle(style));
            WriteExtra(w, extras[int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)]);
            at = m.Index + m.Length;
        }
        if (at < raw.Length)
            foreach (var (t, style) in Emphasis(raw[at..]))
                w.Text(t, new InlineStyle(style));
    }

    private static void Direction(MarkupWriter w, string raw, List<Extra> extras)
    {
        w.BeginParagraph();
        var at = 0;
        foreach (Match m in Placeholder().Matches(raw))
        {
            // Directions go through Plain, so emphasis marks are removed and no style is kept.
            if (m.Index > at) w.Direction(Plain(raw[at..m.Index]));
            WriteExtra(w, extras[int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)]);
            at = m.Index + m.Length;
        }
        if (at < raw.Length) w.Direction(Plain(raw[at..]));
        w.EndParagraph();
    }

    private static void Extras(MarkupWriter w, string raw, List<Extra> extras)
    {
        foreach (Match m in Placeholder().Matches(raw))
            WriteExtra(w, extras[int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)]);
    }

    private static void WriteExtra(MarkupWriter w, Extra e)
    {
        if (e.IsNote) w.Note(e.Text); else w.Comment(e.Text);
    }

    /// <summary>
    /// At least one letter is required, so "123" or "..." is not upper case.
    /// </summary>
    private static bool IsUpper(string s) =>
        s.Any(char.IsLetter) && !s.Any(char.IsLower);

    private static bool IsCharacter(string t)
    {
        // Parentheticals are ignored, so "JOHN (cont'd)" is still a cue. A trailing ':' rules out
        // transitions and key-like lines.
        var c = Regex.Replace(t.TrimEnd('^'), @"\(([^)]*)\)", "").Trim();
        return c.Length > 0 && IsUpper(c) && !c.EndsWith("TO:", StringComparison.Ordinal) &&
               !c.EndsWith(':');
    }

    private static string Plain(string s) =>
        ImportHelpers.Collapse(string.Concat(Emphasis(s).Select(x => x.Text)));

    private static List<(string Text, RunStyle Style)> Emphasis(string s)
    {
        var result = new List<(string, RunStyle)>();
        var sb = new StringBuilder();
        var style = RunStyle.None;
        void Flush()
        {
            if (sb.Length > 0) result.Add((sb.ToString(), style));
            sb.Clear();
        }
        for (var i = 0; i < s.Length;)
        {
            var c = s[i];
            // Only '*', '_' and '\' can be escaped. Any other backslash stays as text.
            if (c == '\\' && i + 1 < s.Length && (s[i + 1] is '*' or '_' or '\\'))
            {
                sb.Append(s[i + 1]);
                i += 2;
                continue;
            }
            if (c == '*' || c == '_')
            {
                // The longest star run is tried first. Underscore is always a single mark.
                var run = c == '_' ? "_"
                    : string.CompareOrdinal(s, i, "***", 0, 3) == 0 ? "***"
                    : string.CompareOrdinal(s, i, "**", 0, 2) == 0 ? "**" : "*";
                var bit = run switch
                {
                    "***" => RunStyle.Bold | RunStyle.Italic,
                    "**" => RunStyle.Bold,
                    "*" => RunStyle.Italic,
                    _ => RunStyle.Underline,
                };
                // If every bit of this run is already on, the run closes it. For "***" both bold
                // and italic must be on.
                if ((style & bit) == bit)
                {
                    Flush();
                    style &= ~bit;
                    i += run.Length;
                    continue;
                }
                // A run opens only if the same run appears again later and not immediately after.
                // So "5 * 3" and "****" stay as literal text.
                if (s.IndexOf(run, i + run.Length, StringComparison.Ordinal) > i + run.Length)
                {
                    Flush();
                    style |= bit;
                    i += run.Length;
                    continue;
                }
            }
            sb.Append(c);
            i++;
        }
        Flush();
        return result;
    }
}
