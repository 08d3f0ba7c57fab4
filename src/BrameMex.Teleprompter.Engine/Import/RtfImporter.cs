using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BrameMex.Teleprompter.Engine.Import;

/// <summary>
/// Reads a <c>.rtf</c> document: walks the braces and control words and writes the paragraphs it has
/// collected as markup. Fields show their result and not their code.
/// </summary>
public static class RtfImporter
{
	/// <summary>The destinations whose text is not script: they are either side channels or rendering furniture.</summary>
	private static readonly HashSet<string> SkipDestinations = new(StringComparer.Ordinal)
	{
		"header", "headerl", "headerr", "headerf",
		"footer", "footerl", "footerr", "footerf",
		"fldinst",
		"xe", "tc", "tcn", "txe", "rxe",       // index
		"bkmkstart", "bkmkend",
		"listtable", "listoverridetable",      // document lists, numbering: no visible text
		"revtbl", "rsidtbl", "generator",
		"themedata", "colorschememapping", "datastore", "latentstyles", "pgdsctbl", "filetbl", "private",
		"xmlnstbl", "wgrffmtfilter",
		"ftnsep", "ftnsepc", "ftncn", "aftnsep", "aftnsepc", "aftncn",  // separators and continuation notices
		"pntxta", "pntxtb", "pn",              // old-style numbering
		"mmathPr", "docvar", "template", "userprops",
		"fchars", "lchars", "protusertbl", "xform", "listpicture", "passwordhash", "nonshppict",
		"atnid", "atnauthor", "atndate", "atnref", "atrfstart", "atrfend", "atnparent", "atnicn", "atntime", "factoidname",
		"pgptbl", "mhtmltag", "htmltag", "objdata", "objclass", "objname",
		"result", "picprop", "blipuid", "dptxbxtext",
	};

	public static ImportResult Import(string path, ImportOptions options)
	{
		string fileName = Path.GetFileName(path);
		byte[] data = ImportHelpers.ReadAllBytesShared(path);

		int start = 0;
		if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
			start = 3;

		// Exactly five bytes are compared: "{\rtf", with no version digit.
		if (data.Length - start < 5 || Encoding.ASCII.GetString(data, start, 5) != @"{\rtf")
			throw new InvalidDataException($"{fileName} is not a rich text file: it does not start the way rich text does. Open it in the program that made it and save it again as rich text or as a Word document.");

		Parser parser = new(data, start, options);
		parser.Run();

		// The title comes from the \info title and falls back to the file name.
		return new ImportResult(parser.Writer.ToString(), parser.Title ?? ScriptImporter.TitleOf(path), "Rich text", parser.Warnings);
	}

	enum Dest
	{
		Text,        // ordinary text: into the paragraph
		Skip,        // discarded, and so is everything inside it
		FontTable,
		ColorTable,
		StyleSheet,
		Info,        // document properties; only the title is wanted
		Title,
		ListText,    // the printed bullet or number for a paragraph
		Footnote,
		Annotation,  // a comment's text
	}

	/// <summary>The destination and formatting in effect; saved at each opening brace and restored at the closing one.</summary>
	struct State
	{
		public Dest Dest;
		public bool Bold, Italic, Underline, Strike, Hidden, Caps, Deleted;
		public int Color;      // index into the colour table
		public int Highlight;  // as Color
		public int Font;
		public int Uc;            // characters to skip after a \uN
		public int ParaStyle;     // \sN on the paragraph
		public int Outline;       // \outlinelevelN; -1: body text
		public int ListLevel;
	}

	sealed class Parser(byte[] data, int start, ImportOptions options)
	{
		private readonly byte[] _data = data;
		private readonly int _start = start;
		private readonly ImportOptions _options = options;
		private readonly Stack<State> _stack = new();

		private State _s;
		private readonly List<byte> _bytes = [];
		private int _codePage = 1252;
		private readonly Dictionary<int, int> _fontCodePages = [];
		private int _fontId = -1, _fontCharset = -1;

		private readonly List<string> _colors = [];
		private int _red = -1, _green = -1, _blue = -1;

		/// <summary>
		/// Only heading styles get an entry; for any other style EndParagraph reads 0.
		/// </summary>
		private readonly Dictionary<int, int> _styleHeadings = [];  // \sN -> h level
		private int _styleId = -1, _styleOutline = -1;
		private readonly StringBuilder _name = new();

		public MarkupWriter Writer { get; } = new();
		public List<string> Warnings { get; } = [];
		public string? Title { get; private set; }

		private readonly StringBuilder _run = new();
		private bool _star;
		private int _skipChars;
		private int _defaultFont;
		private InlineStyle _runStyle;
		private bool _runHidden;
		private ParagraphBuffer _para = new();
		private bool _sectionNoBreak;
		private readonly StringBuilder _listText = new();
		private readonly StringBuilder _note = new();
		private readonly StringBuilder _title = new();
		private int _pictures, _objects, _shapes;
		private bool _tables;

		public void Run()
		{
			_s.Uc = 1;
			_s.Outline = -1;

			int i = _start + 1, n = _data.Length;   // past the document's own brace, so its closing one ends the run below
			while (i < n)
			{
				byte b = _data[i];
				if (b == '{')
				{
					// Bytes are flushed before anything changes the state, because FlushBytes
					// decodes with the font in effect at flush time. A brace or control word that
					// switched font first would decode the pending bytes in the wrong code page.
					FlushBytes();
					_stack.Push(_s);
					_skipChars = 0;        // a skip is per group
					i++;
					continue;
				}
				if (b == '}')
				{
					FlushBytes();
					_skipChars = 0;
					// The document's own opening brace was never pushed, so an empty stack here
					// means its matching closing brace.
					if (_stack.Count == 0)
					{
						// The top-level group closed: what follows is not part of the document.
						break;
					}

					State left = _s;
					_s = _stack.Pop();
					// Only a change of destination ends one. A nested group in the same
					// destination, such as a bold span in a footnote, must not close the footnote
					// early.
					if (left.Dest != _s.Dest)
						EndDestination(left.Dest);
					i++;
					continue;
				}
				if (b == '\\')
				{
					i = Control(i);
					continue;
				}
				if (b is (byte)'\r' or (byte)'\n')
				{
					i++;     // only a \par is a paragraph; a raw break inside a script carries nothing
					continue;
				}

				if (_skipChars > 0)
				{
					_skipChars--;
					i++;
					continue;
				}
				// High bytes collect until something else arrives, so a double-byte character
				// written as two \'hh escapes or two raw bytes is decoded as one sequence.
				if (b >= 0x80)
				{
					AddByte(b);
					i++;
					continue;
				}
				FlushBytes();
				AddChar((char)b);
				i++;
			}
			FlushBytes();
			EndParagraph();
			if (_tables)
				Warnings.Add("Tables were read row by row, one cell after another.");
			ImportHelpers.WarnCount(Warnings, _pictures, "picture", "pictures", "left out");
			ImportHelpers.WarnCount(Warnings, _objects, "embedded object", "embedded objects", "left out");
			ImportHelpers.WarnCount(Warnings, _shapes, "drawing or text box", "drawings and text boxes", "left out");
		}

		/// <summary>Returns the index after the control word (and its parameter and delimiter).</summary>
		private int Control(int i)
		{
			int n = _data.Length;
			i++;                       // past the backslash
			if (i >= n)
				return i;

			byte c = _data[i];
			// This is a control symbol: a backslash and one non-letter, with no parameter or
			// delimiter.
			if (!IsLetter(c))
			{
				i++;
				if (c == (byte)'\'')
				{
					// Read both hex digits before deciding whether this byte is part of a skipped run:
					// advancing past only one of them would leave the escape's second digit to be read as
					// ordinary text, and appear in the script.
					int hi = i < n ? Hex(_data[i]) : -1;
					int lo = i + 1 < n ? Hex(_data[i + 1]) : -1;
					// This may step past the end of the data; the main loop then stops.
					i += 2;
					if (_skipChars > 0)
						_skipChars--;
					else if (hi >= 0 && lo >= 0)
						AddByte((byte)(hi * 16 + lo));
				}
				else
				{
					if (_skipChars > 0)
					{
						_skipChars--;
						return i;
					}
					FlushBytes();
					// Symbols not listed, such as the optional hyphen \-, produce nothing.
					switch ((char)c)
					{
						case '\\': case '{': case '}': AddChar((char)c); break;
						case '~': AddChar(' '); break;
						case '_': AddChar('-'); break;     // a non-breaking hyphen is read as a plain one
						case '*': _star = true; break;
						// A backslash before a raw line break is a paragraph mark, the same as
						// \par.
						case '\r': case '\n': Paragraph(); break;
						case '\t': AddChar(' '); break;    // \tab is the control word; as a character it is layout
					}
				}
				return i;
			}

			int wordStart = i;
			// At most 32 letters make the word and at most 10 digits its parameter. Any further
			// letters or digits are read as text.
			while (i < n && IsLetter(_data[i]) && i - wordStart < 32)
				i++;
			string word = Encoding.ASCII.GetString(_data, wordStart, i - wordStart);

			bool hasParam = false;
			int param = 0;
			// A minus counts only when a digit follows it; otherwise the minus is left for the
			// main loop.
			if (i < n && _data[i] == '-' && i + 1 < n && IsDigit(_data[i + 1]))
			{
				hasParam = true;
				i++;
				int digitStart = i;
				while (i < n && IsDigit(_data[i]) && i - digitStart < 10)
				{
					param = param * 10 + (_data[i] - '0');
					i++;
				}
				param = -param;
			}
			else
			{
				int digitStart = i;
				while (i < n && IsDigit(_data[i]) && i - digitStart < 10)
				{
					param = param * 10 + (_data[i] - '0');
					i++;
				}
				hasParam = i > digitStart;
			}
			if (i < n && _data[i] == ' ')
				i++;       // the space that ends a control word belongs to it

			if (word == "bin")
				return Math.Min(n, i + Math.Max(0, param));

			if (_skipChars > 0)
				_skipChars--;
			else
			{
				FlushBytes();
				// \* applies only to the control word right after it; reading that word clears it.
				bool star = _star;
				_star = false;
				Word(word, hasParam, param, star);
			}
			return i;
		}

		private void Word(string word, bool hasParam, int param, bool star)
		{
			// A parameter of 0 turns a toggle off: \b and \b1 set bold, and \b0 clears it.
			bool on = !hasParam || param != 0;

			switch (word)
			{
				// destinations
				case "fonttbl": _s.Dest = Dest.FontTable; return;
				case "colortbl": _s.Dest = Dest.ColorTable; return;
				case "stylesheet": _s.Dest = Dest.StyleSheet; return;
				case "info": _s.Dest = Dest.Info; return;
				// \title counts only inside \info; elsewhere the word leaves the destination as it
				// is.
				case "title": if (_s.Dest == Dest.Info) _s.Dest = Dest.Title; return;

				// Groups already skipped are not counted again, so a \pict nested in a \shppict is
				// one picture.
				case "pict":
					if (_s.Dest != Dest.Skip) _pictures++;
					_s.Dest = Dest.Skip; return;
				case "object":
					if (_s.Dest != Dest.Skip) _objects++;
					_s.Dest = Dest.Skip; return;
				case "shp":
				case "do":
					if (_s.Dest != Dest.Skip) _shapes++;
					_s.Dest = Dest.Skip; return;
				// \shppict is the picture, and its \nonshppict alternative is in SkipDestinations,
				// so a picture saved both ways is counted once.
				case "shppict": if (_s.Dest != Dest.Skip) _pictures++; _s.Dest = Dest.Skip; return;

				case "footnote":
					// A footnote counts only when it opens from body text. One found in any other
					// destination, including another footnote, is skipped.
					_s.Dest = _s.Dest == Dest.Text ? Dest.Footnote : Dest.Skip; return;
				case "annotation":
					// Comment text is kept only with CommentsAsNotes; otherwise it is dropped.
					_s.Dest = _s.Dest == Dest.Text && _options.CommentsAsNotes ? Dest.Annotation : Dest.Skip; return;

				case "listtext":       // old style: the number is written in as text
				case "pntext":
					_s.Dest = _s.Dest == Dest.Text ? Dest.ListText : Dest.Skip; return;

				// Neither word changes the destination, so the result's text goes wherever the
				// enclosing group was going.
				case "fldrslt":        // the field's result, read as text; the code itself is skipped
					return;
				case "field":          // the group's other half: keep reading, its \fldinst is skipped
					return;

				default:
					// An unknown destination marked with \* is skipped together with everything
					// inside it.
					if (SkipDestinations.Contains(word) || (star && !KnownStarred(word)))
					{
						_s.Dest = Dest.Skip;
						return;
					}
					break;
			}

			// In a skipped group only the destination words above still act; every other word is
			// ignored.
			if (_s.Dest == Dest.Skip)
				return;

			switch (word)
			{
				case "ansicpg": _codePage = param; return;
				case "mac": _codePage = 10000; return;
				case "pc": _codePage = 437; return;                    // IBM code page 437
				case "pca": _codePage = 850; return;

				case "deff": _defaultFont = param; return;
				// Inside the font table \fN opens a font's entry. Elsewhere it selects the font,
				// and with it the code page FlushBytes uses.
				case "f":
					if (_s.Dest == Dest.FontTable) _fontId = param;
					else _s.Font = param;
					return;
				case "fcharset": _fontCharset = param; return;

				case "red": _red = param; return;
				case "green": _green = param; return;
				case "blue": _blue = param; return;

				case "s":
					if (_s.Dest == Dest.StyleSheet) _styleId = param; else _s.ParaStyle = param;
					return;
				case "cs" or "ds" or "ts":
					// The style's name and outline level, read next, are then not recorded as a
					// heading style.
					if (_s.Dest == Dest.StyleSheet) _styleId = -1;           // a character or table style is not a heading
					return;
				case "outlinelevel":
					if (_s.Dest == Dest.StyleSheet) _styleOutline = param; else _s.Outline = param;
					return;
				case "plain":
					_s.Bold = _s.Italic = _s.Underline = _s.Strike = _s.Hidden = _s.Caps = _s.Deleted = false;
					_s.Highlight = _s.Color = 0;
					_s.Font = _defaultFont;
					return;

				case "b": _s.Bold = on; return;
				case "i": _s.Italic = on; return;
				case "ul" or "uld" or "uldash" or "uldashd" or "uldashdd" or "uldb" or "ulhwave" or "ulldash" or "ulth" or "ulthd"
					or "ulthdash" or "ulthdashd" or "ulthdashdd" or "ulthldash" or "ululdbwave" or "ulw" or "ulwave":
					_s.Underline = on; return;
				case "ulnone": _s.Underline = false; return;
				case "strike" or "striked": _s.Strike = on; return;
				case "v": _s.Hidden = on; return;
				case "caps" or "scaps": _s.Caps = on; return;
				case "deleted": _s.Deleted = on; return;

				case "cf": _s.Color = param; return;
				case "highlight" or "cb" or "chcbpat": _s.Highlight = param; return;

				case "uc": _s.Uc = Math.Max(0, param); return;
				case "u":
					AddChar((char)(param < 0 ? param + 65536 : param));
					_skipChars = _s.Uc;
					return;

				case "par": Paragraph(); return;
				// \pard resets paragraph properties only; character formatting carries on.
				case "pard": _s.ParaStyle = 0; _s.Outline = -1; _s.ListLevel = 0; return;
				case "ilvl": _s.ListLevel = Math.Clamp(param, 0, 8); return;
				case "line":
					// Outside body text, such as in a footnote or the title, \line becomes a
					// space.
					if (_s.Dest == Dest.Text) { FlushRun(); _para.LineBreak(); }
					else AddChar(' ');
					return;
				case "tab": AddChar(' '); return;
				case "page":
					if (_s.Dest == Dest.Text) { FlushRun(); _para.PageBreak(); }
					return;
				case "sect":
					if (_s.Dest == Dest.Text)
					{
						Paragraph();
						// the section that opens here says how it breaks in the words that follow (\sbk...), so its
						// first paragraph is marked and the break is settled when that paragraph ends
						_para.BreakBefore = true;
					}
					return;
				case "sectd": _sectionNoBreak = false; return;   // a new section starts with a plain break
				case "sbknone": _sectionNoBreak = true; return;
				// A column break does not start a new page, so it counts as no break.
				case "sbkeven" or "sbkpage" or "sbkodd" or "sbkcol":
					_sectionNoBreak = word == "sbkcol";
					return;
				// Each cell ends a paragraph, so a table comes out as one paragraph per cell, row
				// by row.
				case "cell" or "nestcell":
					_tables = true;
					Paragraph();
					return;

				// named characters
				case "emdash": AddChar('—'); return;
				case "endash": AddChar('–'); return;
				case "bullet": AddChar('•'); return;
				case "lquote": AddChar('‘'); return;
				case "rquote": AddChar('’'); return;
				case "ldblquote": AddChar('“'); return;
				case "rdblquote": AddChar('”'); return;
				case "enspace" or "emspace" or "qmspace": AddChar(' '); return;
				// Everything else is formatting or layout and does not reach the script.
			}
		}

		private static bool KnownStarred(string word) => word is "annotation" or "footnote" or "fldinst" or "shppict" or "listtext" or "pntext";

		/// <summary>A byte with the top bit set is one code-page position; ASCII passes through <see cref="AddByte"/> too.</summary>
		private void AddByte(byte b)
		{
			// Skipped groups and the info block keep no bytes. The title inside info has its own
			// destination and keeps them.
			if (_s.Dest == Dest.Skip || _s.Dest == Dest.Info)
				return;
			_bytes.Add(b);
		}

		private void FlushBytes()
		{
			if (_bytes.Count == 0)
				return;
			// A font whose charset mapped to a code page wins over \ansicpg. When CodePage returns
			// null for the page, 1252 is used.
			int page = _fontCodePages.TryGetValue(_s.Font, out int bound) ? bound : _codePage;
			string text = (ImportHelpers.CodePage(page) ?? ImportHelpers.CodePage(1252)).GetString(_bytes.ToArray());
			_bytes.Clear();
			foreach (char c in text)
				AddChar(c);
		}

		private void AddChar(char c)
		{
			switch (_s.Dest)
			{
				case Dest.Text:
					// Text marked deleted by tracked changes is dropped.
					if (_s.Deleted)
						return;
					InlineStyle style = Style();
					// A new run starts whenever the style or the hidden flag changes, so each run
					// carries one format.
					if (_run.Length > 0 && (style != _runStyle || _s.Hidden != _runHidden))
						FlushRun();
					_runStyle = style;
					_runHidden = _s.Hidden;
					// Upper-casing uses the current culture. Small caps (\scaps) also become
					// capitals.
					_run.Append(_s.Caps ? char.ToUpper(c, CultureInfo.CurrentCulture) : c);
					break;

				case Dest.Title: _title.Append(c); break;
				case Dest.ListText: _listText.Append(c); break;
				case Dest.Footnote or Dest.Annotation:
					if (!_s.Deleted && !_s.Hidden)
						_note.Append(c);
					break;

				case Dest.FontTable:
					if (c == ';')
						EndFont();
					break;

				case Dest.ColorTable:
					if (c == ';')
					{
						// An entry with no colour words, such as the usual first ";" of the table,
						// is null, so index 0 gives no colour. A missing component counts as 0.
						_colors.Add(_red < 0 && _green < 0 && _blue < 0 ? null : ImportHelpers.RgbColor(Math.Max(0, _red), Math.Max(0, _green), Math.Max(0, _blue)));
						_red = _green = _blue = -1;
					}
					break;

				case Dest.StyleSheet:
					if (c == ';')
						EndStyle();
					else
						_name.Append(c);
					break;
			}
		}

		private void FlushRun()
		{
			if (_run.Length == 0)
				return;
			_para.Add(_run.ToString(), _runStyle, _runHidden);
			_run.Clear();
		}

		private InlineStyle Style()
		{
			RunFormat format = new(_s.Bold, _s.Italic, _s.Underline, _s.Strike, Highlighted(), null, null, null);
			// Index 0, and any index outside the table, give no colour.
			string? color = _s.Color > 0 && _s.Color < _colors.Count ? _colors[_s.Color] : null;
			return format.ToStyle() with { Color = color };
		}

		private bool Highlighted()
		{
			if (_s.Highlight <= 0)
				return false;
			// A highlight index outside the table still counts as highlighted; only a white entry
			// does not.
			return _s.Highlight >= _colors.Count || _colors[_s.Highlight] != "#FFFFFF";
		}

		private void EndFont()
		{
			// A font whose charset has no entry keeps no mapping and decodes with the document
			// code page.
			if (_fontId >= 0 && CharsetCodePage(_fontCharset) is { } page)
				_fontCodePages[_fontId] = page;
			_fontId = -1;
			_fontCharset = -1;
		}

		private void EndStyle()
		{
			if (_styleId >= 0)
			{
				string name = ImportHelpers.Collapse(_name.ToString());
				int level = 0;
				// "Heading 2" and "heading2" both give level 2, and "heading 8" is capped to 6.
				// The outline level is zero-based, so \outlinelevel0 gives level 1.
				Match m = Regex.Match(name, @"^heading\s*([1-9])$", RegexOptions.IgnoreCase);
				if (m.Success)
					level = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
				else if (name.Equals("Title", StringComparison.OrdinalIgnoreCase))
					level = 1;
				else if (_styleOutline is >= 0 and < 9)
					level = _styleOutline + 1;
				if (level > 0)
					_styleHeadings[_styleId] = Math.Min(level, 6);
			}
			_styleId = -1;
			_styleOutline = -1;
			_name.Clear();
		}

		private void EndDestination(Dest dest)
		{
			switch (dest)
			{
				case Dest.FontTable:
					EndFont();
					break;
				case Dest.StyleSheet:
					// The last style may end at the closing brace without a ";", and it is still
					// recorded.
					if (_name.Length > 0 || _styleId >= 0)
						EndStyle();
					break;
				case Dest.Title:
					Title = ImportHelpers.NullIfBlank(_title.ToString());
					break;
				case Dest.ListText:
					ListText();
					break;
				case Dest.Footnote or Dest.Annotation:
					string? note = ImportHelpers.NullIfBlank(_note.ToString());
					// A note goes into the paragraph only when the group that held it is body
					// text. It is cleared either way, so it never carries into the next note.
					if (note != null && _s.Dest == Dest.Text)
						_para.Notes.Add(note);
					_note.Clear();
					break;
			}
		}

		private void ListText()
		{
			// "1.", "(12)" and "3)" become the numbers "1.", "12." and "3.". A lone symbol or "o"
			// becomes a "-" bullet. Anything else, such as "a.", is written as text followed by a
			// space.
			string text = _listText.ToString().Replace("\t", string.Empty).Trim();
			_listText.Clear();
			FlushRun();
			// Only list text that arrives before the paragraph has text becomes its marker.
			if (text.Length == 0 || _para.HasText)
				return;
			Match m = Regex.Match(text, @"^\(?(\d{1,3})[.)]?$");
			if (m.Success)
				_para.Bullet = m.Groups[1].Value + ".";
			else if (text.Length == 1 && !char.IsLetterOrDigit(text[0]))
				_para.Bullet = "-";
			else if (text.Length == 1 && text[0] == 'o')
				_para.Bullet = "-";
			else
			{
				_para.Add(text + " ", InlineStyle.Plain, false);
				return;
			}
			// The indent is set from the list level only for a recognised bullet or number.
			_para.Indent = _s.ListLevel;
		}

		private void Paragraph()
		{
			// Inside a note a paragraph mark becomes a space, so a note stays on one line.
			if (_s.Dest is Dest.Footnote or Dest.Annotation)
				_note.Append(' ');
			else if (_s.Dest == Dest.Text)
				EndParagraph();
		}

		private void EndParagraph()
		{
			FlushRun();
			// The paragraph's own \outlinelevel wins over its style's heading level. Level 0 gives
			// h1, and anything past 5 is capped at h6. A heading loses any list bullet.
			int heading = _s.Outline is >= 0 and < 9 ? Math.Min(_s.Outline + 1, 6) : _styleHeadings.GetValueOrDefault(_s.ParaStyle);
			if (heading > 0)
			{
				_para.Heading = heading;
				_para.Bullet = null;
			}
			// The break flagged by \sect is settled here, after the new section's \sbk words have
			// been read.
			if (_sectionNoBreak)
				_para.BreakBefore = false;
			_para.WriteTo(Writer, _options.PageBreaksAsSlides);
			_para = new ParagraphBuffer();
		}

		/// <summary>The Windows code page a charset number stands for.</summary>
		private static int? CharsetCodePage(int charset) => charset switch
		{
			0 => 1252,      // ANSI
			77 => 10000,    // Mac Roman
			128 => 932,     // Shift JIS
			129 => 949,     // Hangul
			130 => 1361,    // Johab
			134 => 936,     // GB 2312
			136 => 950,     // Big 5
			161 => 1253,    // Greek
			162 => 1254,    // Turkish
			163 => 1258,    // Vietnamese
			177 => 1255,    // Hebrew
			178 => 1256,    // Arabic
			186 => 1257,    // Baltic
			204 => 1251,    // Cyrillic
			222 => 874,     // Thai
			238 => 1250,    // Eastern Europe
			255 => 437,     // OEM
			_ => null,
		};

		private static bool IsLetter(byte b) => b is >= (byte)'a' and <= (byte)'z' or >= (byte)'A' and <= (byte)'Z';

		private static bool IsDigit(byte b) => b is >= (byte)'0' and <= (byte)'9';

		private static int Hex(byte b) => b switch
		{
			>= (byte)'0' and <= (byte)'9' => b - '0',
			>= (byte)'a' and <= (byte)'f' => b - 'a' + 10,
			>= (byte)'A' and <= (byte)'F' => b - 'A' + 10,
			_ => -1000,    // not a hex digit: the escape was malformed
		};
	}
}
