using System.Text;
using System.Text.RegularExpressions;
using BrameMex.Teleprompter.Engine.Script;

namespace BrameMex.Teleprompter.Engine.Import
{
    /// <summary>
    /// The styling a text run carries: its style flags and an optional colour.
    /// </summary>
    public readonly record struct InlineStyle(RunStyle Style = RunStyle.None, string? Color = null)
    {
        /// <summary>
        /// Equal to default. Render compares against it to tell styled runs from plain ones.
        /// </summary>
        public static readonly InlineStyle Plain = new();
    }

    /// <summary>
    /// Builds a script in the teleprompter's narrow markup dialect. Everything the importers produce goes
    /// through here, so escaping lives in exactly one place — and is applied once, because the marker
    /// characters of markup arriving from a document are literal words in every other program.
    ///
    /// Text is buffered until a block is closed: a document's runs are styled word by word, while the
    /// script wants one line per block, with neighbouring runs of the same style merged into one.
    /// </summary>
    public sealed class MarkupWriter
    {
        private readonly StringBuilder _out = new StringBuilder();
        private readonly List<(string Text, InlineStyle Style, bool Literal)> _runs = new();
        private string _prefix = "";
        private bool _open;

        /// <summary>Makes running text safe to put in front of the reader.</summary>
        public static string Escape(string text)
        {
            StringBuilder sb = new StringBuilder(text.Length + 8);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // At the end of the text the lookahead is '\0', so a trailing "<", ">", "!" or
                // doubled marker is never escaped.
                char next = i + 1 < text.Length ? text[i + 1] : '\0';
                // Paired markers are escaped only when doubled, and only the first of the pair.
                // "a==b" becomes "a\==b", while a lone "=" stays as it is.
                bool marker = c switch
                {
                    '*' or '_' or '`' or '{' or '}' or '[' or ']' or '\\' => true,
                    '<' => next is '<' or '!',          // <<cue>> and <!-- comment -->
                    '>' => next is '>',                 // <<<cue>>>
                    '!' => next is '[',                 // a literal "![word]" cue
                    '~' or '=' or '+' => next == c,     // ~~strike~~, ==highlight==, ++underline++
                    _ => false,
                };
                if (marker)
                {
                    sb.Append('\\');
                }

                sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Escapes what would stop being ordinary text at the start of a line — a "-" that begins a
        /// paragraph is a talking point in this dialect, not a dash. The line's own indent is kept.
        /// </summary>
        private static string EscapeLineStart(string line)
        {
            string t = line.TrimStart();
            if (t.Length == 0)
            {
                return line;
            }

            int lead = line.Length - t.Length;
            // "+" or "-" only needs escaping when it stands alone, is followed by a space, or
            // starts "---". "-5" and "+1" pass through.
            if (t[0] is '#' or '>' || ((t[0] is '+' or '-') && (t.Length == 1 || t[1] == ' ' || t.StartsWith("---"))) ||
                t.StartsWith("//") || t.StartsWith("==="))
            {
                return line[..lead] + "\\" + t;
            }

            if (t.StartsWith("NOTE:", StringComparison.OrdinalIgnoreCase) || t.StartsWith("NOTES:", StringComparison.OrdinalIgnoreCase))
            {
                int colon = t.IndexOf(':');
                // The backslash goes before the colon, so "Note: x" becomes "Note\: x" and the
                // word keeps its case.
                return line[..lead] + t[..colon] + "\\" + t[colon..];
            }

            // "2." opens a list item, so a sentence that begins with a number and a full stop or
            // parenthesis would otherwise be read as one.
            int digits = 0;
            while (digits < t.Length && char.IsDigit(t[digits]))
            {
                digits++;
            }

            // A number followed by a space or the line end counts, so "2. Go" becomes "2\. Go".
            // "2.5" is left alone.
            if (digits > 0 && digits < t.Length && t[digits] is ')' or '.' && (digits + 1 == t.Length || t[digits + 1] == ' '))
            {
                return line[..(lead + digits)] + "\\" + t[digits..];
            }

            return line;
        }

        /// <summary>A heading of its own, closing the block in progress.</summary>
        public void Heading(int level, string text)
        {
            EndParagraph();
            string body = Collapse(text);
            if (body.Length == 0)
            {
                return;
            }

            Separate();
            // Levels are clamped: 0 writes "#" and 9 writes "######".
            _out.Append(new string('#', Math.Clamp(level, 1, 6))).Append(' ').Append(Escape(body)).Append('\n');
        }

        /// <summary>Starts a paragraph.</summary>
        public void BeginParagraph() => Begin("");

        /// <summary>Starts a list item with the given bullet, indented two spaces per level.</summary>
        public void BeginListItem(string bullet = "-", int indent = 0) => Begin(new string(' ', Math.Max(0, indent) * 2) + bullet + " ");

        /// <summary>Starts a "> " note block.</summary>
        public void BeginNoteBlock() => Begin("> ");

        private void Begin(string prefix)
        {
            EndParagraph();
            _prefix = prefix;
            _open = true;
        }

        /// <summary>Text of the block in progress.</summary>
        public void Text(string text, InlineStyle style = default)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            if (!_open)
            {
                BeginParagraph();
            }

            // Line ends are folded to "\n" and tabs to spaces, so Render and EndParagraph only
            // have to split on '\n'.
            _runs.Add((text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' '), style, false));
        }

        /// <summary>A line break the writer put there (a slide's title over its bullets), as opposed to one in the prose.</summary>
        public void LineBreak()
        {
            if (!_open)
            {
                BeginParagraph();
            }

            _runs.Add(("\n", InlineStyle.Plain, false));
        }

        /// <summary>
        /// A note anchored mid-speech: "{{...}}", shown beside the prompter phrase and never spoken.
        /// </summary>
        public void Note(string text)
        {
            string t = Collapse(text);
            if (t.Length == 0)
            {
                return;
            }

            if (!_open)
            {
                NoteBlock(t);   // with no block open, the note becomes a note block of its own
                return;
            }

            // The leading space keeps the note off the word before it. The run is literal because
            // its text is already escaped.
            _runs.Add((" {{" + Escape(t) + "}}", InlineStyle.Plain, true));
        }

        /// <summary>"[Audience, laughter]" — a cue to the room, shown inline and never spoken.</summary>
        public void Direction(string text)
        {
            string t = Collapse(text);
            if (t.Length == 0)
            {
                return;
            }

            if (!_open)
            {
                BeginParagraph();
            }

            _runs.Add(("[" + Escape(t) + "]", InlineStyle.Plain, true));
        }

        /// <summary>
        /// A "> " block of its own, one line for each non-blank line of the text.
        /// </summary>
        public void NoteBlock(string text)
        {
            EndParagraph();
            List<string> lines = text.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            if (lines.Count == 0)
            {
                return;
            }

            Separate();
            foreach (string line in lines)
            {
                _out.Append("> ").Append(Escape(line)).Append('\n');
            }
        }

        /// <summary>An HTML comment: inline in the block in progress, otherwise a block of its own.</summary>
        public void Comment(string text)
        {
            // A "-->" inside the text would close the comment early, so it is split apart. The
            // body is not escaped otherwise.
            string body = text.Replace("-->", "- ->").Trim();
            if (body.Length == 0)
            {
                return;
            }

            if (_open)
            {
                _runs.Add(("<!-- " + body + " -->", InlineStyle.Plain, true));
            }
            else
            {
                Separate();
                _out.Append("<!-- ").Append(body).Append(" -->\n");
            }
        }

        /// <summary>"---": a slide's edge. Never at the very start and never doubled.</summary>
        public void SlideBreak()
        {
            EndParagraph();
            if (_out.Length == 0 || EndsWithSlideBreak())
            {
                return;
            }

            Separate();
            _out.Append("---\n");
        }

        /// <summary>
        /// Passes markup through as-is, as a block of its own.
        /// </summary>
        public void Raw(string markup)
        {
            EndParagraph();
            Separate();
            // Raw markup is not escaped. Trailing whitespace is trimmed so that Separate counts
            // newlines correctly.
            _out.Append(markup.TrimEnd()).Append('\n');
        }

        /// <summary>Ends the block in progress, if any. A block with no text of its own leaves no trace.</summary>
        public void EndParagraph()
        {
            if (!_open)
            {
                return;
            }

            _open = false;
            string body = Render();
            _runs.Clear();
            // A block holding only whitespace is dropped with its prefix, so an empty list item or
            // note writes nothing.
            if (body.Trim().Length == 0)
            {
                return;
            }

            Separate();
            var lines = body.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd();
                if (i == 0)
                {
                    // The first line gets the block prefix and loses its own indent. Later lines
                    // keep their indent but still start a line, so they are checked too.
                    _out.Append(_prefix).Append(EscapeLineStart(line.TrimStart()));
                }
                else
                {
                    // A second line of a note block is still a note line; other blocks' later
                    // lines are written without the prefix.
                    _out.Append(_prefix == "> " ? "> " : "").Append(EscapeLineStart(line));
                }

                _out.Append('\n');
            }
        }

        public override string ToString()
        {
            EndParagraph();
            // This closes any open block first. The output always ends in exactly one newline, and
            // calling it again gives the same result.
            return _out.ToString().TrimEnd() + "\n";
        }

        private void Separate()
        {
            if (_out.Length > 0)
            {
                // Keeps exactly one blank line between blocks. Output ending "\n\n" gets nothing,
                // ending "\n" gets one more, and anything else gets two. An empty buffer gets
                // nothing, so the script never opens with a blank line.
                _out.Append(_out.Length >= 2 && _out[^1] == '\n' && _out[^2] == '\n' ? "" : _out[^1] == '\n' ? "\n" : "\n\n");
            }
        }

        /// <summary>
        /// The "---" must be a whole line, so the character before it has to be a newline or the
        /// buffer start. Text such as "a---" does not count.
        /// </summary>
        private bool EndsWithSlideBreak() => _out.Length >= 4 && _out[^1] == '\n' && _out[^2] == '-' && _out[^3] == '-' && _out[^4] == '-' && (_out.Length == 4 || _out[^5] == '\n');

        /// <summary>
        /// A null separator splits on any whitespace, so newlines and tabs collapse to single
        /// spaces. Whitespace-only input gives "".
        /// </summary>
        private static string Collapse(string s) => string.Join(' ', s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

        // One pass merges neighbouring runs of the same style, the next writes them. A run's outer
        // spaces stay outside its markers, and where a styled run that ended flush meets a run
        // starting with the same marker character, an empty comment keeps the two markers apart.
        private string Render()
        {
            var merged = new List<(string Text, InlineStyle Style, bool Literal)>();
            foreach (var run in _runs)
            {
                // Literal runs are already escaped markup and "\n" runs are writer breaks, so
                // neither is merged. Merged text is escaped once, in Wrap.
                if (merged.Count > 0 && !run.Literal && !merged[^1].Literal && merged[^1].Style == run.Style
                    && run.Text != "\n" && merged[^1].Text != "\n")
                {
                    merged[^1] = (merged[^1].Text + run.Text, run.Style, false);
                }
                else
                {
                    merged.Add(run);
                }
            }

            var sb = new StringBuilder();
            bool pendingSpace = false;   // the last run was styled and ended without a space of its own
            foreach (var run in merged)
            {
                if (run.Literal || run.Text == "\n")
                {
                    sb.Append(run.Text);
                    pendingSpace = false;
                    continue;
                }

                // Runs of spaces are collapsed to one.
                string spaced = Regex.Replace(run.Text, "[ \u00A0]{2,}", " ");
                string core = spaced.Trim(' ', '\n');
                if (core.Length == 0)
                {
                    sb.Append(spaced);
                    pendingSpace = false;
                    continue;
                }

                // The text before core is only spaces and newlines, so the first match is the
                // trimmed start. The outer spaces are written outside the markers.
                int lead = spaced.IndexOf(core, StringComparison.Ordinal);
                string wrapped = Wrap(core, run.Style);
                // A styled run that ended flush, followed by one starting flush with the same
                // character, would fuse its markers. For example, bold "a" then italic "b" would
                // give "**a***b*". The empty comment makes it "**a**<!---->*b*".
                if (lead == 0 && pendingSpace && sb.Length > 0 && sb[^1] == wrapped[0])
                {
                    sb.Append("<!---->");   // two markers back to back would read as one
                }

                sb.Append(spaced[..lead]).Append(wrapped).Append(spaced[(lead + core.Length)..]);
                // Only a styled run whose text ends on its closing marker can cause that fusion;
                // plain runs and runs with trailing spaces reset the flag.
                pendingSpace = run.Style != InlineStyle.Plain && lead + core.Length == spaced.Length;
            }

            return sb.ToString();
        }

        /// <summary>A run of text in markup: bold and italic the plain wrappers, the rest the extensions.</summary>
        private static string Wrap(string text, InlineStyle s)
        {
            // Each line of a multi-line run is wrapped on its own.
            if (text.Contains('\n'))
            {
                // Each line of a multi-line run gets its own markers, since a marker pair is not
                // carried across a line end. Blank lines stay unwrapped.
                return string.Join("\n", text.Split('\n').Select(l => l.Trim().Length == 0 ? l : Wrap(l.Trim(), s)));
            }

            // The code span holds the text unescaped, so a backtick inside it is swapped for an
            // apostrophe. Wrappers nest with strike innermost and colour outermost, so bold italic
            // "a" becomes "***a***".
            string body = s.Style.HasFlag(RunStyle.Mono) ? "`" + text.Replace("`", "'") + "`" : Escape(text);
            if (s.Style.HasFlag(RunStyle.Strike)) { body = "~~" + body + "~~"; }
            if (s.Style.HasFlag(RunStyle.Underline)) { body = "++" + body + "++"; }
            if (s.Style.HasFlag(RunStyle.Italic)) { body = "*" + body + "*"; }
            if (s.Style.HasFlag(RunStyle.Bold)) { body = "**" + body + "**"; }
            if (s.Style.HasFlag(RunStyle.Highlight)) { body = "==" + body + "==" ; }
            if (s.Color is { Length: > 0 } color) { body = "{" + color + "}" + body + "{/}"; }
            return body;
        }
    }
}
