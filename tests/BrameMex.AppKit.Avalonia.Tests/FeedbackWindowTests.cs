using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using BrameMex.AppKit.Avalonia.Feedback;
using BrameMex.AppKit.Feedback;
using BrameMex.AppKit.Updates;
using BrameMex.Stubs.FeedbackServer;
using Microsoft.AspNetCore.Builder;

namespace BrameMex.AppKit.Avalonia.Tests;

// The feedback windows through their own code paths, as a program opens them, against the site's stand-in on 127.0.0.1.
public class FeedbackWindowTests
{
    private static readonly FeedbackProgram Program = new("Prompter", "2.1.0", "2101");
    private static readonly WebApplication Site;
    private static readonly string Url;

    /// <summary>
    /// Runs once, before any test. Port 0 lets the system pick a free port, and Url reads back the
    /// address actually bound. The trailing slash is added because the tests append paths such as
    /// "admin/tickets/...". The XDG variables are set before any service exists, so whatever is
    /// kept under them goes into a fresh temporary folder.
    /// </summary>
    static FeedbackWindowTests()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        Site = FeedbackSite.Build("http://127.0.0.1:0");
        Site.StartAsync().GetAwaiter().GetResult();
        Url = Site.Urls.First() + "/";
    }

    private static FeedbackService Service(string? log = null, string? url = null)
    {
        Environment.SetEnvironmentVariable(FeedbackPaths.UrlVariable, url ?? Url);
        return new FeedbackService(new FeedbackOptions { Program = Program, LogFile = () => log });
    }

    /// <summary>
    /// Round-trips whatever Describe returns through JsonSerializer, so a test can index any of its
    /// properties by name. The keys follow the described objects' own spelling, which is why one
    /// row reads "Ticket" and "StatusLabel" but also "replies".
    /// </summary>
    private static JsonNode Json(object described) => JsonNode.Parse(JsonSerializer.Serialize(described))!;

    /// <summary>
    /// A name that is not in the window gives null, so the test fails at its first use of the
    /// control.
    /// </summary>
    private static T Find<T>(Window w, string name) where T : Control => w.FindControl<T>(name)!;

    /// <summary>
    /// A fake gate that allows only the kinds it was given. Each refused kind is recorded in Shown,
    /// and a placeholder window is returned in its place.
    /// </summary>
    private sealed class Gate(params string[] open) : IFeedbackGate
    {
        public List<string> Shown { get; } = [];
        public bool Allows(string what) => open.Contains(what);
        public Window ShowLocked(string what) { Shown.Add(what); return new Window { Title = "Registered copies only" }; }
    }

    [AvaloniaFact]
    public void OpenShowsOneFormAtATimeForItsKindAndHonoursTheGate()
    {
        var svc = Service();
        var form = svc.Open("feature");
        Assert.Equal("Suggest a feature", form.Title);
        // Runs the work queued on the UI thread, so the second Open finds the form as the first
        // call left it. That second Open gives back the same form with its Kind switched, not a
        // second window.
        Dispatcher.UIThread.RunJobs();
        Assert.Same(form, svc.Open("question"));
        Assert.Equal("question", form.Kind);

        form.CloseQuietly();
        var gate = new Gate("bug");
        svc.Gate = gate;
        // With only "bug" allowed, a "question" gives no form and is handed to ShowLocked instead.
        // Open(null) still yields a form, and it is a new one because the first was closed.
        Assert.Null(svc.Open("question"));
        Assert.Equal(["question"], gate.Shown);
        Assert.NotSame(form, svc.Open(null));
    }

    [AvaloniaFact]
    public void FormRefusesAMissingTitleAndAMalformedEmailInItsOwnWords()
    {
        var form = Service().Open("bug");
        form.SetDraft("", "Something broke.");
        form.ShowPreview();
        // A refused preview puts its message in Describe's "problem", and "pane" stays "form".
        Assert.Equal("Give the report a title: a few words that say what it is about.", (string?)Json(form.Describe())["problem"]);

        form.SetDraft("Broken", "Something broke.", "someone@nowhere");
        form.ShowPreview();
        Assert.StartsWith("That email address does not look complete.", (string?)Json(form.Describe())["problem"]);
        Assert.Equal("form", (string?)Json(form.Describe())["pane"]);
    }

    [AvaloniaFact]
    public void PreviewShowsTheWholeReportWithSystemLogAndLicence()
    {
        // Each log line is the number, a space and 190 euro signs, which is about 38,900
        // characters in all. At three UTF-8 bytes per euro sign, the same lines come to about
        // 114,900 bytes.
        var log = Path.Combine(Directory.CreateTempSubdirectory().FullName, "engine.log");
        // all 200 lines fit the log reader's 40,000 characters, but not, with the rest, the report's 100 KB
        File.WriteAllLines(log, Enumerable.Range(1, 200).Select(i => $"{i} " + new string('€', 190)));
        var svc = Service(log);
        svc.Client.LicenseProvider = () => new FeedbackLicense(new JsonObject { ["name"] = "Ann Example", ["level"] = "Pro" });
        var form = svc.Open("bug");
        form.SetDraft("The window stays grey", "Steps: open a file.", "ann@example.com", allowContact: true);
        // Turning both on puts "system" and "log" into the previewed report.
        form.SetIncludes(system: true, log: true);

        form.ShowPreview();

        Assert.Equal("preview", (string?)Json(form.Describe())["pane"]);
        var report = JsonNode.Parse(Find<TextBox>(form, "PreviewText").Text!)!;
        Assert.Equal(("The window stays grey", "ann@example.com", true), ((string?)report["title"], (string?)report["email"], (bool)report["allowContact"]!));
        Assert.Equal("Ann Example", (string?)report["license"]!["name"]);
        Assert.NotNull(report["system"]!["Os"]);
        // the log is cut from its start until the report's text fits
        var sentLog = (string)report["log"]!;
        // The last line survives whole while the first is gone, and the whole report's text,
        // counted by FeedbackClient.TextBytes, stays within the contract's MaxBodyBytes.
        Assert.EndsWith("200 " + new string('€', 190), sentLog);
        Assert.False(sentLog.StartsWith("1 "));
        Assert.True(FeedbackClient.TextBytes(FeedbackJson.FromJson(report.AsObject())) <= FeedbackLimits.Contract.MaxBodyBytes);
        Assert.Contains("over plain HTTP, to a test server", Find<TextBlock>(form, "PreviewIntro").Text);
    }

    [AvaloniaFact]
    public async Task SendGivesATicketAndMyFeedbackShowsItWithItsReply()
    {
        var svc = Service();
        var form = svc.Open("question");
        form.SetDraft("Which files can it open?", "I have .pages files.");

        // A sent result carries the ticket number. The form's Describe, its ResultTicket text and
        // the service's LastTicket all show that same number.
        var result = await form.SendAsync();

        var ticket = result!.Sent!.Ticket;
        Assert.Equal(ticket, (string?)Json(form.Describe())["ticket"]);
        Assert.Equal(ticket, Find<TextBlock>(form, "ResultTicket").Text);
        Assert.Equal(ticket, svc.LastTicket);
        using var http = new HttpClient();
        await http.PostAsync($"{Url}admin/tickets/{ticket}/reply", new StringContent("Only .docx for now."));

        var mine = svc.OpenMine();
        await mine.Refresh();
        var row = Json(mine.Describe())["tickets"]!.AsArray().Single(t => (string?)t!["Ticket"] == ticket)!;
        Assert.Equal(("Received", 1), ((string?)row["StatusLabel"], (int)row["replies"]!));
        form.Close();
        Assert.False(form.IsVisible);
    }

    [AvaloniaFact]
    public async Task LongNonLatinReportGoesAsTextItself()
    {
        var form = Service().Open("bug");
        var body = string.Concat(Enumerable.Repeat("Окно остаётся серым. ", 1000))[..19_000];
        form.SetDraft("Серое окно", body);

        form.ShowPreview();
        Assert.Contains(body, Find<TextBox>(form, "PreviewText").Text);
        var result = await form.SendAsync();

        Assert.StartsWith("BMX-", result!.Sent!.Ticket);
    }

    [AvaloniaFact]
    public async Task UnreachableSiteSavesTheReportAndSendThemNowSendsIt()
    {
        var port = new Uri(Url).Port + 1;
        var svc = Service(url: $"http://127.0.0.1:{port}/");
        var form = svc.Open("bug");
        form.SetDraft("Saved while the site is down", "Grey window.");

        var result = await form.SendAsync();

        Assert.True(result!.IsSaved);
        Assert.True((bool)Json(form.Describe())["saved"]!);
        Assert.Equal("Saved to send later", Find<TextBlock>(form, "ResultHeading").Text);
        var mine = svc.OpenMine();
        await mine.Refresh();
        Assert.Equal(1, (int)Json(mine.Describe())["outbox"]!);

        // Send them now sends the reports saved for other servers too
        Service().SaveForLater(FeedbackReport.For(Program, "bug", "Saved for another server", ""));
        var site = FeedbackSite.Build($"http://127.0.0.1:{port}");
        await site.StartAsync();
        try
        {
            Dispatcher.UIThread.RunJobs();
            Find<Button>(mine, "SendNowButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var status = Find<TextBlock>(mine, "StatusText");
            // Polls for up to 100 × 50 ms, that is 5 seconds, because the send runs after the
            // click returns. Both saved reports must have gone, emptying both outbox counts.
            for (var i = 0; i < 100 && !status.Text!.StartsWith("Sent"); i++) await Task.Delay(50);
            Assert.Equal("Sent 2 reports.", status.Text);
            Assert.Equal((0, 0), (svc.Status().Outbox, svc.Status().OutboxOtherServers));
        }
        finally
        {
            await site.DisposeAsync();
        }
    }

    [AvaloniaFact]
    public void PicturesOfTheProgramsWindowsAreAddedAndRemoved()
    {
        var main = new Window { Title = "Prompter", Width = 400, Height = 300, Content = new TextBlock { Text = "Script" } };
        main.Show();
        // Capture gives PNG bytes of a shown window, and AddPictures returns how many pictures it
        // took.
        var png = FeedbackPictures.Capture(main)!;
        var form = Service().Open("bug");

        Assert.Equal(1, form.AddPictures([new FeedbackPicture("Prompter.png", png)]));

        var row = Assert.Single(Find<ItemsControl>(form, "AttachList").Items.OfType<AttachmentRow>());
        Assert.Equal(("image/png", "Prompter.png"), (row.Attachment.ContentType, row.Name));
        Assert.NotNull(row.Thumbnail);
        Assert.StartsWith("PNG picture, ", row.Detail);
        // a picture too big for what is left is made a smaller JPEG
        var fit = FeedbackPictures.Fit("Prompter.png", png, png.Length / 2)!.Value;
        Assert.Equal("Prompter.jpg", fit.Name);
        Assert.Equal("image/jpeg", FeedbackAttachment.FromBytes(fit.Name, fit.Bytes).ContentType);
        Assert.Null(FeedbackPictures.Fit("Prompter.png", png, 10));
    }

    [AvaloniaFact]
    public void ClosingAWrittenFormAsksFirst()
    {
        var form = Service().Open("bug");
        form.Close();
        // A form with nothing written closes at once.
        Assert.False(form.IsVisible);   // nothing written: it just closes

        form = Service().Open("bug");
        form.SetDraft("Half a report", "");
        form.Close();
        // With a title written, Close leaves the form open and shows an owned confirmation window.
        // The form closes only after Yes is clicked and the queued UI work has run.
        Assert.True(form.IsVisible);
        var question = Assert.Single(form.OwnedWindows);
        Assert.Contains(question.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Close without sending? What you wrote is not kept.");
        question.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == "Yes").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.False(form.IsVisible);
    }

    [AvaloniaFact]
    public async Task RemoteCommandsOpenAnswerAndSend()
    {
        var svc = Service();
        // Remote takes a command name and one argument string, and returns a describable result
        // whose "title" names the window it opened.
        Assert.Equal("Ask a question", (string?)Json((await svc.Remote("feedback", "question"))!)["title"]);
        Assert.Equal("My feedback", (string?)Json((await svc.Remote("feedback", "mine"))!)["title"]);

        var sent = Json((await svc.Remote("feedbacksend", "bug Sent by remote"))!);
        Assert.True((bool)sent["sent"]!);
        var status = Json((await svc.Remote("feedbackstatus", ""))!);
        Assert.Equal((Url, true, true, (string?)sent["ticket"]), ((string?)status["server"], (bool)status["testServer"]!, (bool)status["registered"]!, (string?)status["lastTicket"]));
        // A kind that is not known makes Remote throw ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => svc.Remote("feedback", "complaint"));
    }

    [AvaloniaFact]
    public void PrivacyPageSaysWhatIsSentWithTheLicenceWhenOneIsOffered()
    {
        var svc = Service();
        var page = svc.OpenPrivacy();
        var cards = Find<StackPanel>(page, "Sections").Children.Count;
        // There is one card per text from Texts for the service's log lines and the contract
        // limits. Offering a licence adds exactly one card, the licence section.
        Assert.Equal(FeedbackPrivacyWindow.Texts(svc.Options.LogLines, FeedbackLimits.Contract).Count, cards);
        Assert.Contains("a test server", Find<TextBlock>(page, "Intro").Text);
        page.Close();

        svc.Client.LicenseProvider = () => new FeedbackLicense(new JsonObject { ["name"] = "Ann Example", ["level"] = "Pro" });
        page = svc.OpenPrivacy();
        Assert.Equal(cards + 1, Find<StackPanel>(page, "Sections").Children.Count);
        Assert.Contains(page.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == FeedbackPrivacyWindow.LicenseSection.Heading);
    }

    [AvaloniaFact]
    public void WhatsNewListsItsEntries()
    {
        var window = new WhatsNewWindow("2.1.0",
        [
            new WhatsNewEntry("2.1.0", "2026-12-01", ["Voice follow", "PDF import"]),
            new WhatsNewEntry("2.0.0", null, ["A new look"]),
        ]);
        window.Show();
        // The window's Close button is dropped from the texts. A dated entry shows its date in
        // parentheses, and an entry with a null date shows the version alone.
        var texts = window.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).Where(t => t != "Close").ToList();
        Assert.Equal("What's new in 2.1.0", window.Title);
        Assert.Equal(["Version 2.1.0 (2026-12-01)", "Voice follow", "PDF import", "Version 2.0.0", "A new look"], texts);
    }

    [AvaloniaFact]
    public void EveryWindowIsThemedWithIconsStylesAndFallbackColours()
    {
        var svc = Service();
        foreach (var what in new[] { "feedback", "preview", "mine", "privacy" })
        {
            var window = svc.CreateForSnapshot(what);
            window.Show();
            // Every snapshot kind must carry the icon geometries and the Bg brush, and must paint
            // its cards with the Surface colour.
            Assert.True(window.TryFindResource("IconFeedbackPrivacy", out var icon) && icon is Geometry, what);
            Assert.IsType<global::Avalonia.Media.Immutable.ImmutableSolidColorBrush>(window.Resources["Bg"]);
            var card = window.GetLogicalDescendants().OfType<Border>().First(b => b.Classes.Contains("Card"));
            Assert.Equal(((ISolidColorBrush)window.Resources["Surface"]!).Color, ((ISolidColorBrush)card.Background!).Color);
            window.Close();
        }
        // A "preview" snapshot opens on the preview pane, and a name that is not a known window
        // kind throws ArgumentException.
        var preview = (FeedbackWindow)svc.CreateForSnapshot("preview");
        preview.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("preview", (string?)Json(preview.Describe())["pane"]);
        Assert.Throws<ArgumentException>(() => svc.CreateForSnapshot("settings"));
    }
}
