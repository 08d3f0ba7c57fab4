using System.Text.RegularExpressions;
using BrameMex.AppKit.Setup;
using Velopack;

namespace BrameMex.AppKit.Updates;

/// <summary>
/// An app's own update, through Velopack (https://github.com/velopack/velopack). An installed copy looks in its feed, downloads the new
/// version and applies it when it closes or on "Restart and update". A copy outside an installation of its own does not update itself.
/// It says where it runs from and where the installer from the feed puts it instead.
/// </summary>
public sealed class AppUpdater
{
    /// <summary>An alternative feed for a single run, which beats the configured one.</summary>
    public const string FeedVariable = "BRAMEMEX_UPDATE_FEED";
    private readonly Action<string> _log;
    private readonly UpdateManager? _mgr;
    private UpdateInfo? _found;
    private readonly object _gate = new();

    /// <summary>Which feed the updater verifies and downloads from: the <see cref="FeedVariable"/> environment variable first, then <paramref name="configured"/>,
    /// then the app's own <paramref name="builtIn"/> feed.</summary>
    public static string FeedFor(string? configured, string builtIn)
    {
        var fromEnvironment = Environment.GetEnvironmentVariable(FeedVariable);
        return string.IsNullOrEmpty(fromEnvironment)
            ? string.IsNullOrWhiteSpace(configured) ? builtIn : configured.Trim()
            : fromEnvironment;
    }

    public AppUpdater(string feed, Action<string> log)
    {
        Feed = feed;
        _log = log;
        if (string.IsNullOrWhiteSpace(feed))
        {
            State = UpdateState.NoFeed;
            return;
        }
        try
        {
            // A copy that runs inside another installation's current folder is installed and updated by that installation.
            if (HostInstall(AppContext.BaseDirectory) is { } host)
            {
                PartOf = host;
                State = UpdateState.NotInstalled;
                _log($"updates: part of {host}, which installs and updates it; this copy does not update itself");
                return;
            }
            _mgr = new UpdateManager(feed);
            State = _mgr.IsInstalled ? UpdateState.Idle : UpdateState.NotInstalled;
            InstalledVersion = _mgr.CurrentVersion?.ToString();
            if (_mgr.IsInstalled)
            {
                var pending = _mgr.UpdatePendingRestart;
                if (pending is not null)
                {
                    NewVersion = pending.Version.ToString();
                    State = UpdateState.Ready;
                }
            }
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            State = UpdateState.Failed;
            _log($"updates: {ex.Message}");
        }
    }

    /// <summary>The name of the installation this copy runs inside, when it is part of one that installs and updates it. Null for a copy that
    /// is not.</summary>
    public string? PartOf { get; }

    /// <summary>Which installation a running copy belongs to, if it is run out of another one: an enclosing folder named <c>current</c> with an
    /// <c>Update.exe</c> one level up. The installation's name is taken from the manifest kept there (<c>sq.version</c>, its title or else its id),
    /// else from the folder holding <c>Update.exe</c>. Null when the copy's own folder is <c>current</c> (an app that updates itself) or when no
    /// such folder encloses it.</summary>
    public static string? HostInstall(string baseDirectory)
    {
        var current = new DirectoryInfo(Path.GetFullPath(baseDirectory).TrimEnd('\\', '/'));
        if (current.Name.Equals("current", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        for (var installation = current.Parent; installation?.Parent is { } folder; installation = folder)
        {
            if (installation.Name.Equals("current", StringComparison.OrdinalIgnoreCase)
                && File.Exists(Path.Combine(folder.FullName, "Update.exe")))
            {
                // the installation's name is the one it was built under (sq.version's title), so a self-built installer need not carry Setup's product name
                var name = folder.Name;
                try
                {
                    var manifest = File.ReadAllText(Path.Combine(installation.FullName, "sq.version"));
                    var title = Regex.Match(manifest, "<title>([^<]+)</title>");
                    if (!title.Success)
                    {
                        title = Regex.Match(manifest, "<id>([^<]+)</id>");
                    }
                    if (title.Success)
                    {
                        name = System.Net.WebUtility.HtmlDecode(title.Groups[1].Value.Trim());
                    }
                }
                catch (IOException) { /* the folder name is the fallback */ }
                catch (UnauthorizedAccessException) { }
                return name;
            }
        }
        return null;
    }

    /// <summary>Where updates are looked for.</summary>
    public string Feed { get; }
    /// <summary>Where the updater stands.</summary>
    public UpdateState State { get; private set; }
    /// <summary>The running version, e.g. "1.4.0"; null outside an installation.</summary>
    public string? InstalledVersion { get; }
    /// <summary>The next version once one is found, else null.</summary>
    public string? NewVersion { get; private set; }
    /// <summary>How much the pending update downloads, in bytes; zero when there is none.</summary>
    public long DownloadBytes { get; private set; }
    /// <summary>How much of the pending update is downloaded, in percent; zero when there is none.</summary>
    public int Percent { get; private set; }
    /// <summary>The last failure, if any.</summary>
    public string? Error { get; private set; }
    /// <summary>When the feed was last asked; null if never.</summary>
    public DateTime? LastChecked { get; private set; }
    public bool IsInstalled => _mgr?.IsInstalled == true;
    public bool IsBusy => State is UpdateState.Checking or UpdateState.Downloading;

    /// <summary>Raised, with no arguments, when the state or the progress changes, from the updater's own threads: marshal it to a UI thread before touching
    /// a window.</summary>
    public event Action? Changed;
    /// <summary>Files a state change and raises <see cref="Changed"/>.</summary>
    private void Set(UpdateState s) { State = s; Changed?.Invoke(); }

    /// <summary>Asks the feed for a newer version and, if there is one, downloads it with progress; it is applied the next time the app closes, or now
    /// through <see cref="ApplyOnExit"/>. A check that is already running does nothing.</summary>
    public async Task<UpdateState> CheckAndDownload(CancellationToken ct)
    {
        lock (_gate)
        {
            if (_mgr is null || !_mgr.IsInstalled || IsBusy)
            {
                return State;
            }
            Error = null;
            Percent = 0;
            State = UpdateState.Checking;
        }
        Changed?.Invoke();
        _log($"updates: looking at {Feed}");
        try
        {
            var info = await _mgr.CheckForUpdatesAsync().ConfigureAwait(false);
            LastChecked = DateTime.Now;
            if (info is null)
            {
                _log($"updates: {InstalledVersion} is the newest at {Feed}");
                Set(UpdateState.UpToDate);
                return State;
            }
            NewVersion = info.TargetFullRelease.Version.ToString();
            // the delta packages when there are any, else the full one
            DownloadBytes = info.DeltasToTarget is { Length: > 0 } d ? d.Sum(x => x.Size) : info.TargetFullRelease.Size;
            _log($"updates: {NewVersion} found, downloading {DownloadBytes / 1_000_000.0:0.0} MB "
                 + $"({(info.DeltasToTarget is { Length: > 0 } deltas ? $"{deltas.Length} delta package(s)" : "the full package")})");
            Set(UpdateState.Downloading);
            await _mgr.DownloadUpdatesAsync(info, p => { Percent = p; Changed?.Invoke(); }, ct).ConfigureAwait(false);
            _found = info;
            _log($"updates: {NewVersion} downloaded; it is applied when the program closes");
            Set(UpdateState.Ready);
        }
        catch (OperationCanceledException)
        {
            _log("updates: stopped");
            Set(UpdateState.Idle);
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            _log($"updates: could not update from {Feed}: {ex.Message}");
            Set(UpdateState.Failed);
        }
        return State;
    }

    /// <summary>
    /// Applies the downloaded update: an updater takes over when this process ends, and starts it again when there is a restart.
    /// </summary>
    public bool ApplyOnExit(bool restart)
    {
        if (_mgr is null || State != UpdateState.Ready)
        {
            return false;
        }
        try
        {
            // the release downloaded in this run, else one already waiting from an earlier one
            var toApply = _found?.TargetFullRelease ?? _mgr.UpdatePendingRestart;
            if (toApply is null)
            {
                return false;
            }
            _log($"updates: applying {toApply.Version} when this process ends{(restart ? ", then starting it again" : "")}");
            _mgr.WaitExitThenApplyUpdates(toApply, silent: true, restart: restart);
            return true;
        }
        catch (Exception ex)
        {
            _log($"updates: could not start the update: {ex.Message}");
            return false;
        }
    }

    /// <summary>The updates line in an app's setup dialog: where it looks for updates, what it found and the controls to manage it, for whichever state the
    /// updater is in now. A copy that is part of another installation (PartOf) says so and offers no control.</summary>
    public SetupItem Line(string program, string runningVersion, bool checkAtStart)
    {
        var check = new SetupFix("Check for updates", Id: "check-updates");
        var checkedAt = LastChecked is { } c ? $" Checked at {c:HH:mm}." : "";
        return State switch
        {
            UpdateState.NoFeed => new SetupItem("update", SetupGroup.Settings, SetupStatus.Off, $"{program} {runningVersion}", "No update feed is set, so it does not look for new versions."),
            UpdateState.NotInstalled when PartOf is { } host => new SetupItem("update", SetupGroup.Settings, SetupStatus.Off, $"{program} {runningVersion}", $"Part of {host}, which installs it and keeps it up to date."),
            UpdateState.NotInstalled when !OperatingSystem.IsWindows() => new SetupItem("update", SetupGroup.Settings, SetupStatus.Off, $"{program} {runningVersion} is not installed by its installer",
                $"This copy runs from {AppContext.BaseDirectory.TrimEnd('/')}, so it does not update itself. The installer from {Feed} installs it "
                + "in Applications, and the installed copy then updates itself."),
            UpdateState.NotInstalled => new SetupItem("update", SetupGroup.Settings, SetupStatus.Off, $"{program} {runningVersion} is not installed by Setup",
                $"This copy runs from {AppContext.BaseDirectory.TrimEnd('\\')}, so it does not update itself. Setup.exe in {Feed} installs it "
                + "for this Windows user, without administrator rights, and the installed copy then updates itself."),
            UpdateState.Checking => new SetupItem("update", SetupGroup.Settings, SetupStatus.Work, $"{program} {runningVersion}", $"Looking for a newer version in {Feed}..."),
            UpdateState.Downloading => new SetupItem("update", SetupGroup.Settings, SetupStatus.Work, $"Downloading {program} {NewVersion}",
                $"{Percent}% of {DownloadBytes / 1_000_000.0:0.0} MB from {Feed}. It is installed when {program} closes."),
            UpdateState.UpToDate => new SetupItem("update", SetupGroup.Settings, SetupStatus.Ok, $"{program} {runningVersion} is the newest version", $"No newer version in {Feed}." + checkedAt, check),
            UpdateState.Ready => new SetupItem("update", SetupGroup.Settings, SetupStatus.Update, $"{program} {NewVersion} is ready to install",
                $"Downloaded from {Feed}. It is installed when {program} closes, or now with Restart and update (never while it is busy).",
                new SetupFix("Restart and update", Id: "update-restart"))
            { NoticeKey = "update:" + NewVersion },
            UpdateState.Failed => new SetupItem("update", SetupGroup.Settings, SetupStatus.Off, $"{program} {runningVersion}: could not look for updates", $"{Feed}: {Error}", new SetupFix("Try again", Id: "check-updates")),
            _ => new SetupItem("update", SetupGroup.Settings, SetupStatus.Off, $"{program} {runningVersion}", checkAtStart ? $"Looks for a newer version in {Feed} at every start." : "Looking for updates at start is off in Settings.", check),
        };
    }

    /// <summary>Where this updater stands, as a plain object. <see cref="Line"/> carries the wording for a window, which needs the version and the setting
    /// only a window has.</summary>
    public object Describe() => new { State = State.ToString(), IsInstalled, PartOf, InstalledVersion, NewVersion, Percent, DownloadBytes, Feed, Error, LastChecked };
}

/// <summary>Where the updater stands.</summary>
public enum UpdateState
{
    /// <summary>No feed is set, so there is nothing to look at.</summary>
    NoFeed,
    /// <summary>Cannot update: the copy does not run as an installation of its own.</summary>
    NotInstalled,
    /// <summary>An installed copy, not checking now.</summary>
    Idle,
    /// <summary>Asking the feed for a newer version.</summary>
    Checking,
    /// <summary>The newest version is installed already.</summary>
    UpToDate,
    /// <summary>A newer version is downloading; it is applied when the app closes.</summary>
    Downloading,
    /// <summary>A newer version is downloaded and ready to install.</summary>
    Ready,
    /// <summary>The last check or download failed; <see cref="AppUpdater.Error"/> says why.</summary>
    Failed,
}
