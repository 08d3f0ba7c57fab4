using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BrameMex.Teleprompter.Engine.Import;

// ---------------------------------------------------------------------------
//  CSV and TSV.
//
//  A spreadsheet of script is one row per line and one column per field.
//  When the header row names a text column, each column is read by its
//  role: speaker, text, note or direction. Otherwise every row is read as
//  one line of plain text.
//
//  The delimiter of a CSV is guessed from its first line, because Excel's
//  "Save As CSV" writes the list separator of the machine it runs on rather
//  than a comma: on a Dutch or German system that is a semicolon, on a US
//  one a comma.
//
//  TSV is the same with one fixed delimiter, so it is read without asking.
// ---------------------------------------------------------------------------

/// <summary>
///     Imports CSV and TSV scripts.
/// </summary>
public static class CsvImporter
{
    // How each column of the header row is to be read. Anything that is not one
    // of these is left out when the header is used.
    private enum Role { None, Speaker, Text, Note, Direction }

    private static readonly Dictionary<string, Role> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["speaker"] = Role.Speaker, ["character"] = Role.Speaker, ["name"] = Role.Speaker,
        ["who"] = Role.Speaker, ["role"] = Role.Speaker, ["actor"] = Role.Speaker,
        ["talent"] = Role.Speaker, ["person"] = Role.Speaker, ["host"] = Role.Speaker,
        ["presenter"] = Role.Speaker,
        ["text"] = Role.Text, ["line"] = Role.Text, ["lines"] = Role.Text,
        ["dialogue"] = Role.Text, ["dialog"] = Role.Text, ["script"] = Role.Text,
        ["words"] = Role.Text, ["says"] = Role.Text, ["speech"] = Role.Text,
        ["copy"] = Role.Text, ["narration"] = Role.Text, ["audio"] = Role.Text,
        ["voiceover"] = Role.Text, ["voice over"] = Role.Text, ["spoken"] = Role.Text,
        ["read"] = Role.Text,
        ["note"] = Role.Note, ["notes"] = Role.Note, ["comment"] = Role.Note,
        ["comments"] = Role.Note, ["remark"] = Role.Note, ["remarks"] = Role.Note,
        ["direction"] = Role.Direction, ["directions"] = Role.Direction,
        ["action"] = Role.Direction, ["actions"] = Role.Direction,
        ["cue"] = Role.Direction, ["cues"] = Role.Direction,
        ["stage direction"] = Role.Direction, ["stage directions"] = Role.Direction,
        ["video"] = Role.Direction, ["visual"] = Role.Direction,
        ["visuals"] = Role.Direction, ["shot"] = Role.Direction, ["camera"] = Role.Direction
    };

    private static Role RoleOf(string header)
    {
        StringBuilder letters = new();
        string s = header.Trim();
        for (int k = 0; k < s.Length; k++)
        {
            char ch = s[k];
            // Any non-letter becomes a space, and the name lookup ignores case, so "Voice-over" is
            // looked up as "voice over".
            letters.Append(char.IsLetter(ch) ? ch : ' ');
        }

        string name = ImportHelpers.Collapse(letters.ToString());
        return Names.TryGetValue(name, out Role role) ? role : Role.None;
    }

    private static void MappedRow(MarkupWriter w, List<string> row, Role[] roles)
    {
        // All cells of one role are joined, so two text columns give one line. Cells past the last
        // header column have no role and are ignored.
        string Of(Role r) =>
            string.Join(" ", row.Where((_, i) => i < roles.Length && roles[i] == r)
                .Select(c => c.Trim())
                .Where(c => c.Length > 0));

        string speaker = ImportHelpers.Collapse(Of(Role.Speaker));
        string text = Of(Role.Text);
        string direction = Of(Role.Direction);
        // Outer square brackets around the whole direction are stripped, as are double braces
        // around the note, before each goes to its own markup call.
        if (direction.StartsWith('[') && direction.EndsWith(']'))
        {
            direction = direction[1..^1];
        }

        string note = Of(Role.Note);
        if (note.StartsWith("{{", StringComparison.Ordinal) && note.EndsWith("}}", StringComparison.Ordinal))
        {
            note = note[2..^2];
        }

        // A row with no speaker, text, direction or note writes no paragraph.
        if (speaker.Length + text.Length + direction.Length + note.Length == 0)
        {
            return;
        }

        // Inside the paragraph the order is speaker label, direction plus a space, text, then
        // note.
        w.BeginParagraph();
        if (speaker.Length > 0)
        {
            w.Text(ImportHelpers.SpeakerLabel(speaker));
        }

        if (direction.Length > 0)
        {
            w.Direction(direction);
            w.Text(" ");
        }

        w.Text(text);
        if (note.Length > 0)
        {
            w.Note(note);
        }

        w.EndParagraph();
    }

    /// <summary>Imports the specified script.</summary>
    /// <param name="path"> The path. </param>
    /// <param name="options"> The options. </param>
    /// <returns> the result of the operation. </returns>
    public static ImportResult Import(string path, ImportOptions options)
    {
        // The byte order mark is trimmed after decoding so that it does not end up in the first
        // field.
        string text = ScriptImporter.DecodeText(ImportHelpers.ReadAllBytesShared(path)).TrimStart('\uFEFF');
        // A .tsv file always uses a tab. Every other extension has its separator guessed.
        char sep = Path.GetExtension(path).Equals(".tsv", StringComparison.OrdinalIgnoreCase)
            ? '\t'
            : GuessSeparator(text);

        List<List<string>> rows = Parse(text, sep);

        List<string> notes = [];

        MarkupWriter w = new();

        // The first row is taken as a header when it names a text column; each
        // column is then read by the role its header gives it.
        CsvImporter.Role[] across = rows.Count > 0
            ? rows[0].Select(RoleOf).ToArray()
            : [];

        if (across.Contains(CsvImporter.Role.Text))
        {
            // Columns whose header names no role are left out, and the import says so.
            List<string> unnamed =
            [
                .. rows[0].Where((h, i) => across[i] == Role.None && h.Trim().Length > 0)
                .Select(h => h.Trim())
            ];
            // Columns with a blank header are dropped without a mention.
            if (unnamed.Count > 0)
            {
                notes.Add((unnamed.Count == 1 ? "The column " : "The columns ")
                          + string.Join(", ", unnamed.Select(s => "\"" + s + "\""))
                          + (unnamed.Count == 1 ? " was" : " were") + " left out.");
            }

            foreach (List<string> row in rows.Skip(1))
            {
                MappedRow(w, row, across);
            }
        }
        else
        {
            // Here the first row is read as text too. The non-empty cells of each row are joined
            // with single spaces, and empty rows are skipped.
            foreach (List<string> row in rows)
            {
                string line = string.Join(" ", row.Select(c => c.Trim()).Where(c => c.Length > 0));
                if (line.Length == 0)
                {
                    continue;
                }

                w.BeginParagraph();
                w.Text(line);
                w.EndParagraph();
            }
        }

        return new ImportResult(w.ToString(), ScriptImporter.TitleOf(path), "Table", notes);
    }

    /// <summary>
    ///     Works out which character separates the fields of a CSV.
    ///     Counts the separator characters outside quotes on the first line of the file.
    /// </summary>
    private static char GuessSeparator(string text)
    {
        // Only the first line is counted, so a quoted field that breaks across lines there is
        // counted only up to its break.
        int end = text.IndexOf('\n');
        string first = end < 0 ? text : text[..end];

        int commas = 0;
        int semis = 0;
        int tabs = 0;

        // A character inside a quoted field is text, not a separator.
        bool quoted = false;
        foreach (char c in first)
        {
            if (c == '"')
            {
                quoted = !quoted;
                continue;
            }

            if (quoted)
            {
                continue;
            }

            switch (c)
            {
                case ',':
                    commas++;
                    break;
                case ';':
                    semis++;
                    break;
                case '\t':
                    tabs++;
                    break;
            }
        }

        // Tabs win when there are more of them than commas and at least as many as semicolons.
        if (tabs > commas && tabs >= semis)
        {
            return '\t';
        }

        // Otherwise the semicolon wins only when it outnumbers the comma.
        if (semis <= commas)
        {
            return ',';
        }

        return ';';
    }

    /// <summary>
    ///     Splits the text into rows of fields. A field wrapped in quotes may itself
    ///     hold the separator or a line break, and a doubled quote inside one is a
    ///     quote rather than the end of it.
    /// </summary>
    private static List<List<string>> Parse(string text, char sep)
    {
        List<List<string>> rows = [];
        List<string> row = [];
        StringBuilder field = new();
        bool quoted = false;
        bool sawAnything = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];

            if (quoted)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        // A closing quote only leaves quoted mode. Characters after it, up to the
                        // separator, are still appended to the same field, so "ab"c reads as abc.
                        quoted = false;
                    }
                }
                else
                {
                    field.Append(c);
                }

                continue;
            }

            // The field has not begun, so a quote right here opens one and is not
            // text of its own. A quote anywhere else is data, and left alone.
            if (c == '"' && field.ToString().Trim().Length == 0)
            {
                // Spaces typed before the opening quote are dropped here.
                field.Clear();
                quoted = true;
                sawAnything = true;
                continue;
            }

            if (c == sep)
            {
                row.Add(field.ToString());
                field.Clear();
                sawAnything = true;
                continue;
            }

            // A \r\n pair, a lone \r and a lone \n each end one row. An empty line still adds a
            // row holding one empty field.
            if (c == '\n' || c == '\r')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }

                row.Add(field.ToString());
                field.Clear();
                rows.Add(row);
                row = [];
                sawAnything = false;
                continue;
            }

            field.Append(c);
            sawAnything = true;
        }

        // A line break resets sawAnything, so text that ends in a line break adds no empty last
        // row, and empty text gives no rows at all. An unclosed quote keeps everything after it in
        // the last field.
        if (sawAnything || field.Length > 0)
        {
            row.Add(field.ToString());
            rows.Add(row);
        }

        return rows;
    }
}
