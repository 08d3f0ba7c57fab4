using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using BrameMex.AppKit.Feedback;

namespace BrameMex.AppKit.Avalonia.Feedback;

/// <summary>
/// Pictures, when set, replaces the default window capture; PrepareWindow runs on every window
/// shown and on every snapshot form.
/// </summary>
public sealed class FeedbackOptions {
    public required FeedbackProgram Program { get; init; }

    public Func<string?>? LogFile { get; init; }
    public Func<IReadOnlyList<FeedbackPicture>>? Pictures { get; init; }
    public Action<string>? Log { get; init; }
    public int LogLines { get; init; } = 200;
    public Func<Window?>? Owner { get; init; }
    public Action<Window>? PrepareWindow { get; init; }
}

// The feedback state: the server, the outbox and the last send.
public sealed record FeedbackStatusInfo(string Server, bool TestServer, bool Registered, int Outbox,
    int OutboxOtherServers, bool Sending, string? LastResult, string? LastTicket, DateTimeOffset? LastAt);

// One feedback round: the client, the outbox, the sent log, the forms that open
// on them, and the remote commands that open them.
public sealed class FeedbackService {
    private FeedbackWindow? _open;
    /// <summary>
    /// Held for a whole outbox round, so only one round runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _round = new(1, 1);

    public FeedbackService(FeedbackOptions options) {
        Options = options;
        Client = new FeedbackClient(options.Program, log: Log);
        Outbox = new FeedbackOutbox();
        SentLog = new FeedbackSentLog();
    }

    public FeedbackOptions Options { get; }
    public FeedbackClient Client { get; }
    public FeedbackOutbox Outbox { get; }
    public FeedbackSentLog SentLog { get; }

    // The last send, for the form's status line.
    public string? LastResult { get; private set; }
    public string? LastTicket { get; private set; }
    public DateTimeOffset? LastAt { get; private set; }
    public bool Sending { get; private set; }

    // Changed when something the status line shows changes.
    public event EventHandler? Changed;

    public IFeedbackGate? Gate { get; set; }

    /// <summary>
    /// No gate means every kind is allowed.
    /// </summary>
    public bool Allows(string what) => Gate?.Allows(what) ?? true;

    internal void Log(string line) => Options.Log?.Invoke(line);

    private static IEnumerable<Window> Windows
        => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows
           ?? Array.Empty<Window>();

    private static Window? MainWindow =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    // Open the form, or lift it to the top if it is already open. Kind names the
    // kind of report; null means a bug.
    public FeedbackWindow Open(string? kind = null) {
        // A null or unknown kind becomes "bug", and the gate is asked about that parsed kind.
        var k = FeedbackKinds.Parse(kind) ?? "bug";
        var gate = Gate;
        if (gate != null && !gate.Allows(k)) {
            gate.ShowLocked(k);
            // Null when the gate refuses; Remote asks the gate first, so it never gets this null.
            return null!;
        }
        var open = _open;
        // An open, unfinished form is reused and switched to the new kind; a closed or finished
        // one is replaced.
        if (open != null && open.IsLoaded && !open.IsDone) {
            open.Kind = k;
            open.Activate();
            return open;
        }
        var window = new FeedbackWindow(this, k);
        _open = window;
        // Only the current form clears _open, so an older form closing late can't forget a newer
        // one.
        window.Closed += (_, _) => {
            if (ReferenceEquals(_open, window)) _open = null;
        };
        Show(window);
        return window;
    }

    // Open my sent feedback, or lift it to the top.
    public MyFeedbackWindow OpenMine() {
        var gate = Gate;
        if (gate != null && !gate.Allows("mine")) {
            gate.ShowLocked("mine");
            return null!;
        }
        // At most one My feedback window; a reused one is refreshed so it shows the latest list.
        var open = Windows.OfType<MyFeedbackWindow>().FirstOrDefault();
        if (open != null) {
            open.Activate();
            open.Refresh();
            return open;
        }
        open = new MyFeedbackWindow(this);
        Show(open);
        return open;
    }

    // Open the privacy page, or lift it to the top.
    public FeedbackPrivacyWindow OpenPrivacy() {
        var open = Windows.OfType<FeedbackPrivacyWindow>().FirstOrDefault();
        if (open != null) {
            open.Activate();
            return open;
        }
        open = new FeedbackPrivacyWindow(this);
        Show(open);
        return open;
    }

    // A form for a snapshot, prepared as the program prepares its windows. Not shown.
    public Window CreateForSnapshot(string what) {
        // Snapshot forms are neither shown nor tracked in _open; any other name throws.
        Window window = what switch {
            "feedback" or "preview" => FeedbackWindow.Sample(this, what == "preview"),
            "mine" => new MyFeedbackWindow(this),
            "privacy" => new FeedbackPrivacyWindow(this),
            _ => throw new ArgumentException("feedback, preview, mine or privacy")
        };
        Options.PrepareWindow?.Invoke(window);
        return window;
    }

    private void Show(Window w) {
        var owner = Options.Owner?.Invoke() ?? MainWindow;
        // The owner counts only when visible and not the window itself; otherwise the window opens
        // centred on the screen.
        var ownerShows = owner is { IsVisible: true } && !ReferenceEquals(owner, w);
        if (!ownerShows) w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The owner is there but not on a screen: place the form next to it, and
        // don't activate it.
        var stray = ownerShows && !FeedbackTheme.OnAScreen(owner!);
        if (stray) {
            w.ShowActivated = false;
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            // 40 units converted to pixels with the owner's scaling: at 1.5 the form opens 60
            // pixels right and down; a scaling of 0 or less counts as 1.
            var step = (int)Math.Round(40
                                       * (owner!.DesktopScaling > 0 ? owner.DesktopScaling : 1));
            w.Position = new PixelPoint(owner.Position.X + step, owner.Position.Y + step);
        }
        // Runs before Show, so the window appears already prepared.
        Options.PrepareWindow?.Invoke(w);
        if (ownerShows) w.Show(owner!);
        else w.Show();
        if (!stray) w.Activate();
    }

    public FeedbackReport NewReport(string kind, string title, string body)
        => FeedbackReport.For(Options.Program, kind, title, body);

    // The program's own log; null when there is none or its file is gone.
    public string? LogFile() {
        try {
            var file = Options.LogFile?.Invoke();
            // An empty path, a missing file or a throwing callback all give null.
            return file is { Length: > 0 } && File.Exists(file) ? file : null;
        }
        catch (Exception) {
            return null;
        }
    }

    // The program's windows as pictures.
    public IReadOnlyList<FeedbackPicture> TakePictures() {
        try {
            return Options.Pictures?.Invoke() ?? FeedbackPictures.OpenWindows();
        }
        catch (Exception e) {
            Log("feedback: the program's pictures failed: " + e.Message);
            return Array.Empty<FeedbackPicture>();
        }
    }

    // Send a report now, or save it in the outbox when the send fails.
    public async Task<DeliveryResult> Deliver(FeedbackReport report, CancellationToken ct = default) {
        var result = await FeedbackDelivery.SendOrSave(Client, report, Outbox, SentLog, ct);
        // A failed send leaves the last ticket as it was, since Note keeps it when given null.
        if (result.IsSent) Note("sent as " + result.Sent!.Ticket, result.Sent.Ticket);
        else if (result.IsSaved) Note("saved to send later: " + result.Error!.Message, null);
        else Note("not sent: " + result.Error!.Message, null);
        return result;
    }

    public string SaveForLater(FeedbackReport report) {
        // Saved under this server's key, which decides which server it is sent to later.
        var path = Outbox.Save(report, Client.ServerKey);
        Note("saved to send later", null);
        return path;
    }

    // Send what is waiting: this server's always, the other servers' only when
    // asked. One round at a time.
    public async Task<OutboxRound> SendOutbox(bool includeHeld = false, CancellationToken ct = default) {
        // Cancelled before entry, the round throws without touching Sending.
        await _round.WaitAsync(ct);
        Sending = true;
        Changed?.Invoke(this, EventArgs.Empty);
        try {
            var round = await Outbox.SendAll(Client, SentLog, includeHeld, ct);
            // A round that sent nothing, held nothing and didn't stop leaves the status line
            // alone.
            if (round.Sent.Count > 0 || round.StoppedBecause != null || round.Held > 0) {
                var line = $"outbox: {round.Sent.Count} sent"
                           + (round.Left > 0 ? $", {round.Left} waiting" : "")
                           + (round.Held > 0 ? $", {round.Held} held" : "")
                           + (round.StoppedBecause != null ? " (" + round.StoppedBecause + ")" : "");
                Log("feedback: " + line);
                Note(line, round.Sent.LastOrDefault().Ticket?.Ticket);
            }
            return round;
        }
        finally {
            Sending = false;
            _round.Release();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    // When the program starts, send what waits for this server, on its own thread;
    // never the other servers' reports.
    public void SendOutboxAtStart() => Task.Run(async () => {
        try {
            // Skips when nothing waits for this server; held reports for other servers stay, since
            // includeHeld is false.
            if (Outbox.Count(Client.ServerKey) == 0) return;
            await SendOutbox();
        }
        catch (Exception e) {
            Log("feedback: the outbox at start: " + e.Message);
        }
    });

    public FeedbackStatusInfo Status() {
        var items = Outbox.List();
        // Outbox items split into this server's and all others'.
        var here = items.Count(i => FeedbackPaths.SameServer(i.Server, Client.ServerKey));
        return new FeedbackStatusInfo(Client.Server.AbsoluteUri, FeedbackPaths.IsTestServer,
            Client.IsRegistered, here, items.Count - here, Sending, LastResult, LastTicket, LastAt);
    }

    private void Note(string result, string? ticket) {
        LastResult = result;
        LastTicket = ticket ?? LastTicket;
        LastAt = DateTimeOffset.Now;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // The remote feedback commands: feedback opens a form, feedbackstatus answers
    // the status, feedbacksend sends a report for the test routine.
    public async Task<object?> Remote(string command, string arg) {
        switch (command.ToLowerInvariant()) {
            case "feedback": {
                var word = arg.Trim().ToLowerInvariant();
                // An empty argument opens a bug report; anything that is not mine, privacy or a
                // known kind throws.
                var topic = word is "mine" or "privacy" ? word
                    : word.Length == 0 ? "bug"
                    : FeedbackKinds.Parse(word)
                      ?? throw new ArgumentException("feedback needs bug, feature, question, praise, other, mine or privacy");
                var gate = Gate;
                if (gate != null && !gate.Allows(topic))
                    return new { title = gate.ShowLocked(topic).Title, locked = true };
                Window window;
                if (topic == "mine") window = OpenMine();
                else if (topic == "privacy") window = OpenPrivacy();
                else window = Open(topic);
                return new { title = window.Title };
            }
            case "feedbackstatus": {
                var s = Status();
                return new { server = s.Server, testServer = s.TestServer, registered = s.Registered,
                    outbox = s.Outbox, outboxOtherServers = s.OutboxOtherServers, sending = s.Sending,
                    lastResult = s.LastResult, lastTicket = s.LastTicket,
                    lastAt = s.LastAt?.ToString("yyyy-MM-dd'T'HH:mm:sszzz") };
            }
            case "feedbacksend": {
                // Sends a report now, for the test routine. Requires the test
                // server, so it cannot reach the server the user chose.
                if (!FeedbackPaths.IsTestServer)
                    throw new InvalidOperationException("feedbacksend works only against a test server named by BRAMEMEX_FEEDBACK_URL");
                // The first word is the kind, the rest the title: "bug Crash on save" gives kind
                // "bug", title "Crash on save".
                var parts = arg.Trim().Split(' ', 2, StringSplitOptions.TrimEntries);
                var topic = FeedbackKinds.Parse(parts[0]);
                if (topic is null)
                    throw new ArgumentException("feedbacksend needs KIND TITLE");
                if (!Allows(topic))
                    throw new InvalidOperationException(FeedbackKinds.Label(topic) + " needs a registered copy "
                                                                                   + "(Report a problem is open to every copy)");
                // A missing or empty title gets a fixed one.
                var title = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : "Sent by the test routine";
                var report = NewReport(topic, title, "Sent by the test routine through the control pipe.");
                // Carries the license file when the client offers one.
                report.License = Client.LicenseToOffer()?.File;
                var delivery = await Deliver(report);
                return new { sent = delivery.IsSent, ticket = delivery.Sent?.Ticket, statusUrl = delivery.Sent?.StatusUrl,
                    saved = delivery.IsSaved, code = delivery.Error?.Code, message = delivery.Error?.Message };
            }
            default:
                throw new ArgumentException("not a feedback command: " + command);
        }
    }
}
