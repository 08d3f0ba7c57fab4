/*
 * Runs the installed speech recognizer end to end. A sample sentence is synthesized once with
 * espeak-ng and converted by sox to 16 kHz mono 16-bit WAV. It is then fed to a VoiceFollower,
 * either from the file or played through the capture device. The follower holds the parsed
 * script's words and moves its position as speech is recognized, and each test passes once that
 * position reaches the last few words.
 */
using System.Diagnostics;
using BrameMex.Teleprompter.Engine.Script;
using BrameMex.Teleprompter.Engine.Voice;

namespace BrameMex.Teleprompter.Engine.Tests;

// Speech through the installed engine (test.sh installs the stand-in in stubs/vosk), from a WAV file and from the
// microphone that test.sh sets up: a PulseAudio null sink whose monitor is the capture device.
public class VoiceSpeechTests
{
    private const string Text = "Good evening and welcome to the show. Tonight we talk about rivers and the people who live beside them.";
    private static readonly ScriptDocument Doc = MarkupParser.Parse(Text);
    /// <summary>
    /// Lazy, so the external tools run only on first use and both tests share the converted file.
    /// </summary>
    private static readonly Lazy<string> Wav = new(() =>
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Run("espeak-ng", $"-s 120 -v en-us -w {folder}/speech.wav \"{Text}\"");
        Run("sox", $"{folder}/speech.wav -r 16000 -c 1 -b 16 {folder}/speech16.wav");
        return $"{folder}/speech16.wav";
    });

    private static void Run(string program, string arguments)
    {
        // Starts the tool, waits for it to exit, and fails the calling test on a nonzero exit
        // code.
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardError = true })!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task RecordingMovesTheCueThroughTheScript(bool restrictToScript)
    {
        Assert.True(VoiceInstaller.Installed);
        using var follower = new VoiceFollower();
        follower.SetScript(Doc.Words, -1);
        var moves = new List<int>();
        follower.Moved += moves.Add;

        await follower.FeedFile(Wav.Value, realTime: false, new VoiceOptions { RestrictToScript = restrictToScript });

        Assert.True(follower.FinalCount > 0);
        // Four words of slack allow for the recognizer missing the final words of the sentence.
        Assert.True(follower.Position >= Doc.Words.Count - 4, $"stopped at {follower.Position} after hearing \"{follower.LastHeard}\"");
        Assert.True(moves.Count > 1);
    }

    [Fact]
    public async Task MicrophoneHearsTheSpeechPlayedIntoIt()
    {
        var mics = Microphones.List();
        var monitor = mics.FindIndex(m => m.Contains("Monitor", StringComparison.OrdinalIgnoreCase));
        Assert.True(monitor >= 0, "no monitor among: " + string.Join(", ", mics));
        using var follower = new VoiceFollower();
        follower.SetScript(Doc.Words, -1);

        // An index equal to the microphone count is one past the last device and must be refused.
        Assert.Throws<InvalidOperationException>(() => follower.Start(mics.Count, new VoiceOptions()));
        follower.Start(monitor, new VoiceOptions());
        Run("paplay", Wav.Value);
        // Run waits for paplay to finish, so this loop only gives recognition time to catch up: up
        // to 40 checks 100 ms apart, about four seconds, ending early once the cue nears the end.
        for (var i = 0; i < 40 && follower.Position < Doc.Words.Count - 4; i++) await Task.Delay(100);
        follower.Stop();

        Assert.True(follower.Position >= Doc.Words.Count - 4, $"stopped at {follower.Position} after hearing \"{follower.LastHeard}\"");
    }
}
