// A program's part in updating itself: Velopack runs first, then the feed is chosen and the updater asked where it stands.
// Usage: UpdatesExample [FEED] [--check]
using BrameMex.AppKit.Updates;
using Velopack;

// Reports an updater's state and, given --check, downloads any update with its progress printed.
// Velopack's startup handling runs before anything else.
VelopackApp.Build().Run();

// The feed is the first argument not starting with "--", or null if there is none.
var configured = args.FirstOrDefault(a => !a.StartsWith("--"));
var feed = AppUpdater.FeedFor(configured, builtIn: "");
var updater = new AppUpdater(feed, Console.WriteLine);
var version = updater.InstalledVersion ?? typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "";

void Show()
{
    var line = updater.Line("Updates example", version, checkAtStart: false);
    Console.WriteLine($"{line.Status}: {line.Title}");
    Console.WriteLine(line.Detail);
}

Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(updater.Describe()));
Show();
if (args.Contains("--check"))
{
    // Starting at -1 makes the first downloading report print even at 0%; later ones print only
    // when the percent changes.
    var last = -1;
    updater.Changed += () =>
    {
        if (updater.State == UpdateState.Downloading && updater.Percent != last)
        {
            last = updater.Percent;
            Console.WriteLine($"Downloading {updater.Percent}%");
        }
        else if (updater.State != UpdateState.Downloading)
        {
            Console.WriteLine($"State {updater.State}");
        }
    };
    var state = await updater.CheckAndDownload(CancellationToken.None);
    Show();
    if (state == UpdateState.Ready)
    {
        Console.WriteLine($"Ready {updater.NewVersion} ({updater.DownloadBytes} bytes); applying on exit: {updater.ApplyOnExit(restart: false)}");
    }
}
