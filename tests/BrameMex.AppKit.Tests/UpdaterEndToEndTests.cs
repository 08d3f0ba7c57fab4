/*
 * Packs the updates example as 1.0.0 and 1.0.1 with examples/Updates/pack.sh, installs a copy of
 * the 1.0.0 AppImage in a work folder, and runs it with --appimage-extract-and-run, reading what
 * it prints. A run against a closed port must report the failed check, and a run against the
 * packed feed must check, download and queue the update for exit. The test then waits for the
 * installed file to become 1.0.1's and runs the copy until it reports 1.0.1. A last run must find
 * no newer version. Run removes the feed variable and points TMPDIR at the work folder, so each
 * child uses only the feed on its command line and unpacks where Dispose deletes.
 */
using System.Diagnostics;
using BrameMex.AppKit.Updates;

namespace BrameMex.AppKit.Tests;

// The updates example packed by Velopack's own packer (examples/Updates/pack.sh) as 1.0.0 and 1.0.1, the 1.0.0 AppImage run
// as Velopack's Linux packages run, and what it prints read back.
[Collection(nameof(AppUpdater))]
public class UpdaterEndToEndTests : IDisposable
{
    /// <summary>
    /// Velopack's download folder for this app, removed before the run and in Dispose so no run
    /// starts with an earlier one's downloads.
    /// </summary>
    private const string Packages = "/var/tmp/velopack/BrameMexUpdatesExample";
    private readonly string _work = Directory.CreateTempSubdirectory().FullName;

    // what the run made: its folder, where the AppImages unpack themselves too, and Velopack's downloads
    public void Dispose()
    {
        Directory.Delete(_work, recursive: true);
        if (Directory.Exists(Packages)) Directory.Delete(Packages, recursive: true);
    }

    private string Run(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        start.Environment.Remove(AppUpdater.FeedVariable);
        start.Environment["TMPDIR"] = _work;
        using var process = Process.Start(start)!;
        // Standard output is read asynchronously while standard error is drained on this thread,
        // so neither pipe can fill up and stall the child.
        var output = process.StandardOutput.ReadToEndAsync();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return output.Result;
    }

    [Fact]
    public void InstalledCopyDownloadsAndAppliesANewerVersion()
    {
        // Five levels up from the test's output folder is taken as the repository root.
        var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        // pack.sh is given the feed folder and prints its path; the test expects the 1.0.0
        // AppImage to be left in the work folder, which is copied next.
        var feed = Run("bash", Path.Combine(root, "examples/Updates/pack.sh"), Path.Combine(_work, "feed")).Trim();
        var app = Path.Combine(Directory.CreateDirectory(Path.Combine(_work, "installed")).FullName, "BrameMexUpdatesExample.AppImage");
        File.Copy(Path.Combine(_work, "BrameMexUpdatesExample-1.0.0.AppImage"), app);
        if (Directory.Exists(Packages)) Directory.Delete(Packages, recursive: true);
        string Example(string feedArgument, bool check = true) =>
            check ? Run(app, "--appimage-extract-and-run", feedArgument, "--check") : Run(app, "--appimage-extract-and-run", feedArgument);

        var failed = Example("http://127.0.0.1:9/feed");
        Assert.Contains("Off: Updates example 1.0.0: could not look for updates\nhttp://127.0.0.1:9/feed: Connection refused", failed);

        var update = Example(feed);
        Assert.Contains("\"InstalledVersion\":\"1.0.0\"", update);
        Assert.Contains("State Checking", update);
        Assert.Matches(@"Downloading \d+%", update);
        Assert.Contains("Downloading 100%", update);
        // The ready size needs at least five digits, that is at least 10,000 bytes.
        Assert.Matches(@"Ready 1\.0\.1 \(\d{5,} bytes\); applying on exit: True", update);

        // the updater applies it once the example has exited, before anything starts it again: the installed AppImage becomes 1.0.1's
        var newest = File.ReadAllBytes(Path.Combine(feed, "BrameMexUpdatesExample.AppImage"));
        bool Applied()
        {
            try { return File.ReadAllBytes(app).AsSpan().SequenceEqual(newest); }
            catch (IOException) { return false; }
        }
        // Polls up to 60 times, half a second apart (about 30 seconds), because the update is
        // applied after the example exits; an IOException while the file is being replaced counts
        // as not yet.
        for (var i = 0; i < 60 && !Applied(); i++) Thread.Sleep(500);
        Assert.True(Applied(), "the installed AppImage is not 1.0.1's after the example exited");

        var after = "";
        // Runs without --check until the installed copy reports 1.0.1, for up to about 30 more
        // seconds.
        for (var i = 0; i < 60 && !after.Contains("\"InstalledVersion\":\"1.0.1\""); i++)
        {
            Thread.Sleep(500);
            after = Example(feed, check: false);
        }
        after = Example(feed);
        Assert.Contains("Ok: Updates example 1.0.1 is the newest version", after);
    }
}
