using System.Collections.Generic;
using System.Linq;

namespace BrameMex.Teleprompter.Engine.Script;

// ---------------------------------------------------------------------------
//  The script model.
//
//  A script is a sequence of blocks. A block has a kind, an outline level,
//  a bullet (for numbered lists) and a run of inline text. Inline text is a
//  sequence of runs, each carrying a class, a style and a colour. A run may
//  also be a cue rather than words.
//
//  Colour is kept as the text the file settled on, for example "FF0000" or
//  "#FF000080".
//
//  Alongside the blocks the document holds:
//
//      Mark    a bookmark at a position in the script
//      Section the text between two bookmarks (a slide)
//      Word    one spoken word, in reading order, with a source
//              position
//
//  A Word is what the engine counts.
// ---------------------------------------------------------------------------

/// <summary>
///     A run of inline text with a single style.
/// </summary>
public sealed class Run
{
    /// <summary>The literal text of this run.</summary>
    public required string Text { get; init; }

    /// <summary>Which of the file's private text classes this run belongs to, if any.</summary>
    public TextClass Class { get; init; }

    /// <summary>The run's character styling.</summary>
    public RunStyle Style { get; init; }

    /// <summary>
    ///     The text colour the file settled on, for example "FF0000" or "#FF000080".
    ///     Null when the run is the default colour.
    /// </summary>
    public string? Color { get; init; }

    /// <summary>
    ///     When this run is a cue that was written inline rather than as a bookmark,
    ///     which kind of cue it is. <see cref="CueKind.None" /> for ordinary text.
    ///     A run with a non-zero <see cref="Cue" /> is not spoken and carries no
    ///     words.
    /// </summary>
    public CueKind Cue { get; init; }

    /// <summary>
    ///     The name part of an inline cue. "Video.Bob.Open" names the fragment
    ///     "Open" of the action "Video.Bob"; "Timer.Stopwatch" names the timer
    ///     "Stopwatch". Unused for other cues.
    /// </summary>
    public string CueName { get; init; }

    /// <summary>
    ///     The number an inline name carried, "Slide(12)" naming slide 12.
    ///     NaN when there was none, so a cue that means 0 still means that.
    /// </summary>
    public double CueValue { get; init; } = double.NaN;

    /// <summary>Where the run began in the source file, for locating it again.</summary>
    public int Source { get; init; }

    /// <summary>Whether this run is a cue (any kind) rather than words.</summary>
    public bool IsCue => Cue != CueKind.None;

    /// <summary>Returns a text label that is useful for debugger diagnostics.</summary>
    /// <returns>Text in the form that is presented by the debugger for this element.</returns>
    public override string ToString() =>
        $"{Class}{(Style == RunStyle.None ? "" : " " + Style)}{(Cue == CueKind.None ? "" : " " + Cue)}: {Text}";
}

/// <summary>
///     One block of the script: a paragraph, a heading, a list item, a direction,
///     a note, a break, or a real page break (which advances the slide).
///     A block is a list of runs.
/// </summary>
public sealed class Block
{
    /// <summary>Which block this is.</summary>
    public BlockKind Kind { get; init; }

    /// <summary>
    ///     Where this block came from in its source, used to find the file's own
    ///     copy of a block so a change lands where the author wrote it.
    /// </summary>
    public int SourceStart { get; init; }

    /// <summary>The end of the same span.</summary>
    public int SourceEnd { get; init; }

    /// <summary>
    ///     The outline level, for headings and lists. Headings start at 1; list
    ///     items are indented by this many steps.
    /// </summary>
    public int Level { get; init; }

    /// <summary>
    ///     What stands before a list item: "•", "1.", "a.", and so on. Null for a
    ///     block that is not a list item.
    /// </summary>
    public string? Bullet { get; init; }

    /// <summary>
    ///     Who is speaking, so the script can be shown split out by speaker.
    /// </summary>
    public string? Speaker { get; set; }

    /// <summary>
    ///     The section this block belongs to, or -1 when none has been set.
    /// </summary>
    public int Section { get; set; } = -1;

    /// <summary>The inline text, as runs.</summary>
    public List<Run> Runs { get; } = [];

    /// <summary>
    ///     Where the block sits among all the blocks in its file.
    /// </summary>
    public int Index { get; set; }

    /// <summary>
    ///     The slide this block belongs to, numbered from 0.
    /// </summary>
    public int Slide { get; set; }

    /// <summary>The text without its cues: what is actually spoken, and so what the transcript holds.</summary>
    public string PlainText => string.Concat(Runs.Where(r => !r.IsCue).Select(r => r.Text));

    /// <summary>Returns a text label that is useful for debugger diagnostics.</summary>
    /// <returns>Text in the form that is presented by the debugger for this element.</returns>
    public override string ToString() => $"{Index} {Kind}{(Level > 0 ? Level.ToString() : "")}: {PlainText}";
}

/// <summary>
///     A section of the script: the text between one bookmark and the next, read in
///     the order it was written, whatever blocks it spans.
/// </summary>
/// <param name="BlockIndex"> Where the bookmark sits among the script's blocks. </param>
/// <param name="Level"> The level of the item. </param>
/// <param name="Title"> The title of the item. </param>
public sealed record Section(int BlockIndex, int Level, string Title);

/// <summary>
///     A bookmark at a position in the script.
/// </summary>
/// <param name="BlockIndex"> The Index of the block the bookmark refers to. </param>
/// <param name="RunIndex"> The RunIndex of the run the bookmark refers to. </param>
/// <param name="Name"> The name of the item. </param>
public sealed record Mark(int BlockIndex, int RunIndex, string Name);

/// <summary>
///     One spoken word of the script, in reading order.
///     Block, Run, Offset and Length locate the word in the document's block structure:
///     which block, which run, and where in that block's reading text.
/// </summary>
/// <param name="Block"> The index of the block the reference refers to. </param>
/// <param name="Run"> The index of the run the reference refers to. </param>
/// <param name="Offset"> The offset of the reference. </param>
/// <param name="Length"> The length of the reference. </param>
/// <param name="Norm"> The normalized form of the reference. </param>
/// <param name="EndsSentence"> Whether the reference ends a sentence. </param>
/// <param name="Text"> The raw text of the reference. </param>
public readonly record struct WordRef(
    int Block, int Run, int Offset, int Length, string Norm, string Text = "", bool EndsSentence = false);

/// <summary>
///     A script, as a document: its blocks, sections, bookmarks and words.
///     SlideCount defaults to one slide.
/// </summary>
public sealed class ScriptDocument
{
    /// <summary>The script's blocks, in reading order.</summary>
    public List<Block> Blocks { get; } = [];

    /// <summary>The script's sections.</summary>
    public List<Section> Sections { get; } = [];

    /// <summary>The script's bookmarks, in reading order.</summary>
    public List<Mark> Marks { get; } = [];

    /// <summary>The script's words, in reading order.</summary>
    public List<WordRef> Words { get; } = [];

    /// <summary>How many slides the script has.</summary>
    public int SlideCount { get; set; } = 1;

    /// <summary>
    ///     The width of the whole file in words.
    /// </summary>
    public int AllWords { get; set; }

    /// <summary>How many words the prompter counts as spoken: the number of <see cref="Words" />.</summary>
    public int SpokenWords => Words.Count;

    /// <summary>
    ///     Where the sentence containing a word starts, as the <see cref="Words" />
    ///     index of its first word. Sentences run from one Words entry whose
    ///     <see cref="WordRef.EndsSentence" /> is set to the next, so the word the
    ///     punctuation rode in on is the last one of its sentence.
    /// </summary>
    public int SentenceStart(int word)
    {
        // This guard has to come before the clamp. With no words, Clamp would be given a maximum
        // of -1, below its minimum of 0, and Math.Clamp throws when min exceeds max.
        if (Words.Count == 0)
        {
            // Returns 0 for an empty document even though Words has no entry 0, so a caller must
            // check Words.Count before indexing with the result.
            return 0;
        }

        // Out-of-range input is pulled into range rather than rejected. A negative index answers
        // for the first word and an index past the end answers for the last word's sentence, so a
        // caller holding a stale position after the words change still gets a usable index.
        word = Math.Clamp(word, 0, Words.Count - 1);

        // The search starts at the word itself, so a word that directly follows a sentence end is
        // returned unchanged as its own start.
        int start = word;
        // Step back while the word before does not end a sentence. The word carrying the
        // punctuation therefore stays with the sentence it closes. With six words where only word
        // 2 has EndsSentence set, SentenceStart(4) checks words 3 and 2 and returns 3, while
        // SentenceStart(2) walks back to 0. The start > 0 test means the first sentence always
        // begins at 0, even though no word before it ends a sentence.
        while (start > 0 && !Words[start - 1].EndsSentence)
        {
            // Each call rescans from the word back to the sentence start, so its cost grows with
            // the length of the sentence; nothing is cached between calls.
            start--;
        }

        // The result is always between 0 and Words.Count - 1 whenever Words is not empty.
        return start;
    }

    /// <summary>
    ///     An empty script, so that there is something to hand out that is not null.
    /// </summary>
    public static ScriptDocument Empty { get; } = new();
}
