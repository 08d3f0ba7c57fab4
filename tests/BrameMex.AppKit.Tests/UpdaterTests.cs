/*
 * Checks three things about AppUpdater: which feed it picks, how it sees a copy that lives inside
 * another Velopack installation, and the setup line it builds for a copy that has no feed or is
 * not installed. The static constructor runs VelopackApp once, before any updater is made. The
 * feed variable and the AppContext base directory are put back in finally blocks after being
 * changed. The shared collection keeps these tests from running at the same time as the end-to-end
 * test.
 */
using BrameMex.AppKit.Setup;
using BrameMex.AppKit.Updates;

namespace BrameMex.AppKit.Tests;

// with the end-to-end test, not beside it: this class changes the process's own folder and feed variable for a moment
[Collection(nameof(AppUpdater))]
public class UpdaterTests
{
    // as a program does at its start, before it makes an updater
    static UpdaterTests() => Velopack.VelopackApp.Build().Run();

    [Fact]
    public void FeedVariableBeatsConfiguredWhichBeatsBuiltIn()
    {
        Environment.SetEnvironmentVariable(AppUpdater.FeedVariable, null);
        // A configured feed of only whitespace counts as unset, so the built-in one is used.
        Assert.Equal("built-in", AppUpdater.FeedFor("  ", "built-in"));
        // A configured feed is trimmed before use.
        Assert.Equal("/configured", AppUpdater.FeedFor(" /configured ", "built-in"));
        Environment.SetEnvironmentVariable(AppUpdater.FeedVariable, "/from-variable");
        try
        {
            // The variable wins even when a feed is configured.
            Assert.Equal("/from-variable", AppUpdater.FeedFor("/configured", "built-in"));
        }
        finally
        {
            Environment.SetEnvironmentVariable(AppUpdater.FeedVariable, null);
        }
    }

    [Fact]
    public void ACopyInsideAnotherInstallationSaysWhoseItIs()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var host = Path.Combine(root, "HostApp");
        var app = Directory.CreateDirectory(Path.Combine(host, "current", "tools", "Example")).FullName;
        // An empty Update.exe at the host root is all that marks the folder as an installation
        // here.
        File.WriteAllText(Path.Combine(host, "Update.exe"), "");
        // the updater a copy run from that folder makes, and its setup line
        (string? PartOf, string Detail) RunFrom(string folder)
        {
            var own = AppContext.BaseDirectory;
            // AppContext.BaseDirectory reads this data key, so the updater takes folder as its
            // own; the finally block puts the real value back for later tests.
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", folder);
            try
            {
                var updater = new AppUpdater("/feed", _ => { });
                return (updater.PartOf, updater.Line("Example", "1.0.0", checkAtStart: true).Detail);
            }
            finally
            {
                AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", own);
            }
        }

        // no manifest: the folder holding Update.exe
        Assert.Equal(("HostApp", "Part of HostApp, which installs it and keeps it up to date."), RunFrom(app));
        // A current/sq.version manifest names the owner by its package id.
        File.WriteAllText(Path.Combine(host, "current", "sq.version"), "<package><id>host.app</id></package>");
        Assert.Equal("host.app", RunFrom(app).PartOf);
        // A title is used over the id, its XML entity is decoded, and a trailing slash on the
        // folder changes nothing.
        File.WriteAllText(Path.Combine(host, "current", "sq.version"), "<package><id>host.app</id><title>Host &amp; Co</title></package>");
        Assert.Equal("Host & Co", RunFrom(app + "/").PartOf);

        // an app whose own folder is current updates itself; a folder outside any installation belongs to none
        Assert.Null(RunFrom(Path.Combine(host, "current")).PartOf);
        Assert.Null(RunFrom(root).PartOf);
    }

    [Fact]
    public void LineSaysWhatACopyThatIsNotInstalledCanDo()
    {
        // An empty feed gives NoFeed before anything else is looked at.
        var none = new AppUpdater("", _ => { });
        Assert.Equal(UpdateState.NoFeed, none.State);
        var line = none.Line("Prompter", "1.2.0", checkAtStart: true);
        Assert.Equal((SetupStatus.Off, "Prompter 1.2.0"), (line.Status, line.Title));
        Assert.StartsWith("No update feed is set", line.Detail);

        // A real folder as feed, but this test process is not an installed copy, so the state is
        // NotInstalled.
        var plain = new AppUpdater(Path.GetTempPath(), _ => { });
        Assert.Equal(UpdateState.NotInstalled, plain.State);
        Assert.False(plain.IsInstalled);
        // In that state CheckAndDownload also returns NotInstalled, and ApplyOnExit returns false.
        Assert.Equal(UpdateState.NotInstalled, plain.CheckAndDownload(CancellationToken.None).Result);
        Assert.False(plain.ApplyOnExit(restart: false));
        line = plain.Line("Prompter", "1.2.0", checkAtStart: true);
        Assert.Equal("Prompter 1.2.0 is not installed by its installer", line.Title);
        Assert.Contains($"The installer from {Path.GetTempPath()}", line.Detail);
        // No Fix is offered for a copy that is not installed.
        Assert.Null(line.Fix);
        Assert.Contains("NotInstalled", plain.Describe().ToString());
    }
}
