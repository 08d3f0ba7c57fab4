/*
 * Parses one sample script in the teleprompter markup and checks what the parser derives from it:
 * sections, slides, block kinds, styled runs, cues, and the spoken word list with its sentence
 * ends. The reading-time arithmetic is then checked on the same document. Small extra inputs cover
 * escaped comment openers, comments that start on a heading line, and escaped asterisks inside
 * emphasis.
 */
using BrameMex.Teleprompter.Engine.Script;
using BrameMex.Teleprompter.Engine.Timing;

namespace BrameMex.Teleprompter.Engine.Tests;

public class ScriptTests
{
    /// <summary>
    /// The sample holds every construct the assertions look at: two headings, a speaker line with
    /// bold, italic, a colour and a pause cue, a comment, a &gt; note, a --- slide break, and list
    /// items carrying mark, speed and stop cues.
    /// </summary>
    private const string Markup = """
        # Opening

        ANNA: Good evening. Welcome to **the show** and *its* {red}guests{/}. [pause 2]

        <!-- not read -->
        > A note for the reader

        ---

        ## Second part

        - [mark rivers] Rivers carry [speed 120] stories.
        - [stop] The end!
        """;

    [Fact]
    public void MarkupCompilesIntoBlocksSectionsSlidesAndWords()
    {
        var doc = MarkupParser.Parse(Markup);

        Assert.Equal(["Opening", "Second part"], doc.Sections.Select(s => s.Title));
        Assert.Equal(2, doc.SlideCount);
        var line = doc.Blocks.First(b => b.Speaker == "ANNA");
        Assert.Equal(TextClass.Speaker, line.Runs[0].Class);
        Assert.Contains(line.Runs, r => r.Text == "the show" && r.Style == RunStyle.Bold);
        Assert.Contains(line.Runs, r => r.Text == "its" && r.Style == RunStyle.Italic);
        Assert.Contains(line.Runs, r => r.Text == "guests" && r.Color is not null);
        Assert.Contains(line.Runs, r => r.Cue == CueKind.Pause && r.CueValue == 2);
        var cues = doc.Blocks.SelectMany(b => b.Runs).Where(r => r.IsCue).Select(r => r.Cue).ToList();
        Assert.Equal([CueKind.Pause, CueKind.Mark, CueKind.Speed, CueKind.Stop], cues);
        Assert.Contains(doc.Blocks, b => b.Runs.Any(r => r.Class == TextClass.Comment));
        Assert.Contains(doc.Blocks, b => b.Kind == BlockKind.Lines && b.Runs.All(r => r.Class == TextClass.Note));
        Assert.Equal(2, doc.Blocks.Count(b => b.Kind == BlockKind.ListItem));

        // the spoken words only, each sentence ending where its punctuation is
        Assert.Equal("good evening welcome to the show and its guests rivers carry stories the end",
            string.Join(' ', doc.Words.Select(w => w.Norm)));
        // The count of 14 leaves out cue words, the comment, the note and the speaker name.
        Assert.Equal(14, doc.SpokenWords);
        Assert.True(doc.Words[1].EndsSentence);
        Assert.True(doc.Words[^1].EndsSentence);
        // The spoken words run good0 evening1 welcome2 to3 the4 show5 and6 its7 guests8 rivers9
        // carry10 stories11 the12 end13. Word 5 therefore lies in the sentence starting at 2,
        // after evening, and 13 lies in the one starting at 12.
        Assert.Equal(2, doc.SentenceStart(5));
        Assert.Equal(9, doc.SentenceStart(10));
        Assert.Equal(12, doc.SentenceStart(13));

        // an escaped comment opener is text, and the lines after it keep their own blocks
        var escaped = MarkupParser.Parse("Type \\<!-- to open one.\n\n# Next\n");
        Assert.Equal(["Next"], escaped.Sections.Select(s => s.Title));
        // a comment a heading opens stays unspoken to its end, and the line after it is read
        var noted = MarkupParser.Parse("# Title <!-- a note\nthat goes on -->\nSpoken words.\n");
        Assert.Equal(["Title"], noted.Sections.Select(s => s.Title));
        Assert.Equal("spoken words", string.Join(' ', noted.Words.Select(w => w.Norm)));
        // and escaped marks at the edges of an emphasis stay inside it
        var quoted = Assert.Single(MarkupParser.Parse(@"*\*quoted\**").Blocks[0].Runs);
        Assert.Equal(("*quoted*", RunStyle.Italic), (quoted.Text, quoted.Style));
    }

    [Fact]
    public void ReadingTimeCountsWordsPausesAndSections()
    {
        var doc = MarkupParser.Parse(Markup);

        Assert.Equal(60, ReadingTime.Seconds(150, ReadingTime.DefaultWpm));
        // Only the [pause 2] cue adds time, and it carries its own value, so the 1-second default
        // is not used.
        Assert.Equal(2, ReadingTime.PauseSeconds(doc, defaultPause: 1));
        var sections = ReadingTime.Sections(doc, 60, 1);
        Assert.Equal([9, 5], sections.Select(s => s.Words));
        // At 60 words a minute the opening's 9 words take 9 seconds, and its 2-second pause brings
        // that to 11.
        Assert.Equal(11, sections[0].Seconds, 3);
        // 65 seconds minus 5 seconds of pauses leaves 60 seconds for 150 words, which is 150 words
        // a minute.
        Assert.Equal(150, ReadingTime.WpmFor(150, 65, pauseSeconds: 5), 3);
        // Hours appear only when needed. ParseClock accepts both the m:ss form and the h/m/s unit
        // form, and returns null for text it cannot read.
        Assert.Equal("1:01:05", ReadingTime.Clock(3665));
        Assert.Equal("2:05", ReadingTime.Clock(125));
        Assert.Equal(125, ReadingTime.ParseClock("2:05"));
        Assert.Equal(3723, ReadingTime.ParseClock("1h 2m 3s"));
        Assert.Null(ReadingTime.ParseClock("soon"));
    }
}
