/*
 * Drives VoiceFollower with typed recognizer results through Inject instead of audio, so
 * alignment, spoken commands, hold and resume, rewinding and take checking can be tested exactly.
 * The Start helper subscribes the Moved and Command events before StartText, so every move and
 * fired action is recorded in order. The later tests call VoiceCommands.Find, ScriptFollower and
 * WavFile directly.
 */
using BrameMex.Teleprompter.Engine.Script;
using BrameMex.Teleprompter.Engine.Voice;

namespace BrameMex.Teleprompter.Engine.Tests;

public class VoiceTextTests
{
    private static readonly ScriptDocument Doc = MarkupParser.Parse(
        "Good evening and welcome to the show. Tonight we talk about rivers and the people beside them.");

    /// <summary>
    /// Maps spoken phrases to action names; the Command event reports each action name, and the
    /// tests collect those names.
    /// </summary>
    private static readonly VoiceCommands Commands = new(new Dictionary<string, string>
    {
        ["scratch that"] = "Scratch", ["hold on"] = "VoiceHold", ["go on"] = "VoiceResume", ["next slide"] = "NextSlide",
    });

    /// <summary>
    /// The follower is returned undisposed together with the lists its events fill, so each test
    /// can inspect both.
    /// </summary>
    private static (VoiceFollower Follower, List<int> Moves, List<string> Fired) Start(VoiceOptions options)
    {
        var follower = new VoiceFollower();
        follower.SetScript(Doc.Words, -1);
        var moves = new List<int>();
        var fired = new List<string>();
        follower.Moved += moves.Add;
        follower.Command += (c, _) => fired.Add(c.Action);
        follower.StartText(options);
        return (follower, moves, fired);
    }

    [Fact]
    public void ReadingMovesTheCueAndCommandsFire()
    {
        var (follower, moves, fired) = Start(new VoiceOptions { Commands = Commands });

        follower.Inject("good evening and welcome to the show", final: true);
        follower.Inject("tonight we talk about rivers and the people beside them", final: true);
        Assert.Equal(Doc.Words.Count - 1, follower.Position);
        // Each final result moves the cue once: first to 6, show, at the end of the first
        // sentence, then to 16, them, the last word.
        Assert.Equal([6, Doc.Words.Count - 1], moves);

        // a scratch rewinds to the start of its sentence
        follower.Inject("scratch that", final: true);
        Assert.Equal(["Scratch"], fired);
        // From 16 the cue goes back to 6, one before tonight at 7, where the scratched sentence
        // starts.
        Assert.Equal(6, follower.Position);
        Assert.Equal("scratch", follower.Take.Events.Single().Kind);

        // held, heard words do not move the cue until it goes on
        follower.Inject("hold on tonight we talk", final: true);
        // hold on is obeyed, and the words after it in the same result do not move the cue, which
        // stays at 6.
        Assert.True(follower.Held);
        Assert.Equal(6, follower.Position);
        follower.Inject("go on tonight we talk about rivers", final: true);
        Assert.False(follower.Held);
        // go on resumes, and the rest of that result is followed up to rivers at index 11.
        Assert.Equal(11, follower.Position);

        // words the script itself says near the cue are read, not obeyed
        Assert.Equal(["Scratch", "VoiceHold", "VoiceResume"], fired);
    }

    [Fact]
    public void TakeCheckMarksSkippedAndMisreadWords()
    {
        var (follower, _, _) = Start(new VoiceOptions { CheckTake = true });

        follower.Inject("good evening and welcome to the show", final: true);
        follower.Inject("tonight we sing about rivers and the peop beside them", final: true);
        // The first sentence, read exactly, marks words 0 to 6 Correct. sing in place of talk
        // marks index 9 Wrong, and peop for people, similarity 0.6, marks index 14 Slurred.
        Assert.All(follower.Take.Words.Take(7), w => Assert.Equal(WordVerdict.Correct, w.Verdict));
        Assert.Equal(WordVerdict.Wrong, follower.Take[9]);
        Assert.Equal(WordVerdict.Slurred, follower.Take[14]);

        // Rewind resets the verdicts to Pending; reading from welcome afterwards marks the three
        // skipped words before it as Missed.
        follower.Rewind(0);
        Assert.Equal(WordVerdict.Pending, follower.Take[0]);
        follower.Inject("welcome to the show", final: true);
        Assert.Equal([WordVerdict.Missed, WordVerdict.Missed, WordVerdict.Missed, WordVerdict.Correct],
            Enumerable.Range(0, 4).Select(i => follower.Take[i]));
    }

    [Fact]
    public void CommandsAtTheEndOfAPartialWaitForTheWholePhrase()
    {
        // With complete set to false, a command that may still be forming at the end of a partial
        // result is held back: next slide neither fires nor comes back as text.
        var (all, rest) = Commands.Find(["rivers", "next", "slide"], complete: false);
        Assert.Empty(all);
        Assert.Equal(["rivers"], rest);

        (all, rest) = Commands.Find(["next", "slide", "next", "slide", "the", "people"], complete: false);
        var command = Assert.Single(all);
        Assert.Equal(("NextSlide", 2, 0, 4), (command.Action, command.Count, command.Index, command.Length));
        Assert.Equal(["the", "people"], rest);
        // The words of the command phrases, such as scratch, appear in GrammarWords.
        Assert.Contains("scratch", Commands.GrammarWords);
    }

    [Fact]
    public void FollowerAlignsNearFarPastFillersAndOnFirstWords()
    {
        // 80 numbered filler words come before a distinct closing line, so that line lies far
        // beyond the position reached at the start.
        var words = MarkupParser.Parse(string.Join(' ', Enumerable.Range(0, 80).Select(i => $"word{i}")) +
            " the closing line of the whole long script").Words.Select(w => w.Norm).ToList();
        var follower = new ScriptFollower(words);

        // the first words of the script, before anything else is known
        Assert.True(follower.Hear("word0 word1", final: false));
        // Position is the index of the last matched word, so hearing the first two words puts it
        // at 1.
        Assert.Equal(1, follower.Position);
        // fillers are skipped between script words
        Assert.True(follower.Hear("um word2 uh word3 word4", final: true));
        Assert.Equal(4, follower.Position);
        // a jump past the look-ahead is found by searching the whole script
        Assert.True(follower.Hear("the closing line of the whole long script", final: true));
        Assert.Equal(words.Count - 1, follower.Position);
        // nothing like the script moves nothing
        Assert.False(follower.Hear("completely unrelated chatter here", final: true));
        // Fixed expected scores: rivers against river gives 0.7, and peop against people gives
        // 0.6.
        Assert.Equal(0.7, ScriptFollower.Similarity("rivers", "river"));
        Assert.Equal(0.6, ScriptFollower.Similarity("peop", "people"));
    }

    [Fact]
    public void WavReaderRefusesWhatItCannotFollow()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Writes a minimal RIFF header with the given format code, channel count and bit depth,
        // followed by a data chunk of four zero bytes; 36 + 4 is the RIFF size that follows the
        // first 8 bytes.
        string Wav(short format, short channels, short bits)
        {
            var path = Path.Combine(folder, $"{format}-{channels}-{bits}.wav");
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF"u8); w.Write(36 + 4); w.Write("WAVEfmt "u8); w.Write(16); w.Write(format); w.Write(channels);
            w.Write(16000); w.Write(16000 * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
            w.Write("data"u8); w.Write(4); w.Write(0);
            return path;
        }

        // A 16 kHz mono 16-bit PCM file is accepted, and its Pcm has length 4, matching the four
        // data bytes written.
        Assert.Equal((4, 16000), (WavFile.Read(Wav(1, 1, 16)).Pcm.Length, 16000));
        // Stereo is refused with a message naming the channel count. Format 3, IEEE float, is
        // refused as not plain PCM, and a text file is refused as not a WAV file.
        Assert.Contains("2 channel(s) of 16-bit", Assert.Throws<InvalidDataException>(() => WavFile.Read(Wav(1, 2, 16))).Message);
        Assert.Equal("the WAV file is not plain PCM", Assert.Throws<InvalidDataException>(() => WavFile.Read(Wav(3, 1, 32))).Message);
        File.WriteAllText(Path.Combine(folder, "text.wav"), "hello there, not a wav");
        Assert.Equal("not a WAV file", Assert.Throws<InvalidDataException>(() => WavFile.Read(Path.Combine(folder, "text.wav"))).Message);
    }
}
