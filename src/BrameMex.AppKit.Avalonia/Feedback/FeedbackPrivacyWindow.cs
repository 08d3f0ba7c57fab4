/*
 * Builds a window that explains what feedback reports contain and where they go. The constructor
 * first fills the Intro text, choosing the wording by whether a test server is configured. It then
 * takes the sections from Texts, using the configured number of log lines and the current limits,
 * and may insert the license section. Each section becomes a card in the Sections panel. Texts is
 * static, so the same wording can be produced without opening the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using BrameMex.AppKit.Feedback;

namespace BrameMex.AppKit.Avalonia.Feedback;

/// <summary>A window with the page that says exactly what the reports carry and where they go.</summary>
public partial class FeedbackPrivacyWindow : Window
{
    public FeedbackPrivacyWindow(FeedbackService service)
    {
        FeedbackTheme.Prepare(this);
        // InitializeComponent loads the markup and creates the named controls Intro and Sections,
        // so both must only be used after this call.
        InitializeComponent();

        // When the client holds no limits cached from the server, the contract defaults are used
        // instead. The attachment count and size shown on the page can then differ from what the
        // server currently allows.
        var limits = service.Client.CachedLimits ?? FeedbackLimits.Contract;
        // The host name appears only in the test-server wording; the normal wording names the
        // public site as fixed text.
        var destination = service.Client.Server.Host;
        Intro.Text = FeedbackPaths.IsTestServer
            ? $"This copy is set to send to {destination}, a test server (BRAMEMEX_FEEDBACK_URL)."
            : "Feedback goes to BrameMex at www.bramemex.org, and only when you send it.";

        // ToList copies the read-only result into a list that can take an insertion.
        var sections = Texts(service.Options.LogLines, limits).ToList();
        // The license section is added only when both conditions hold. Math.Min keeps the index
        // within range. With the seven sections from Texts it goes in at index 3, after "What you
        // choose to add" and before "How it travels".
        if (FeedbackLicense.SendWithReports && service.Client.LicenseProvider != null)
            sections.Insert(Math.Min(3, sections.Count), LicenseSection);
        foreach (var (heading, lines) in sections)
        {
            // Each section gets its own card with the Card style class, padded 16 at the sides, 12
            // at the top and 14 at the bottom.
            var card = new Border { Classes = { "Card" }, Padding = new Thickness(16, 12, 16, 14) };
            var stack = new StackPanel();
            // The heading is always the first child of the card's stack, above the section's
            // lines.
            stack.Children.Add(new TextBlock
            {
                Text = heading, FontSize = 14, FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            foreach (var line in lines)
            {
                var text = new TextBlock
                {
                    Text = line, Margin = new Thickness(0, 6, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                };
                // Body lines take their foreground from the theme resource named Ink2, while
                // headings keep the default brush.
                FeedbackTheme.UseResource(text, TextBlock.ForegroundProperty, "Ink2");
                stack.Children.Add(text);
            }
            card.Child = stack;
            // Cards are appended in the list's order, so the order in Texts, plus the insertion
            // above, is the order on screen.
            Sections.Children.Add(card);
        }
    }

    /// <summary>The page: heading, list of lines, for this program's logging settings and limits.</summary>
    public static IReadOnlyList<(string Heading, string[] Lines)> Texts(int logLines, FeedbackLimits limits)
    {
        // Any system other than Windows gets the macOS wording for system details and key storage.
        var windows = OperatingSystem.IsWindows();
        var pc = FeedbackWords.Pc;
        // The order of this array matters, because the constructor inserts the license section by
        // position. Attachment sizes are formatted with FeedbackClient.Size, and the counts come
        // from the limits passed in.
        return new (string, string[])[]
        {
            ("When something is sent", new[]
            {
                $"Only when you press Send in the feedback window, or when a report you saved goes out from the outbox. " +
                $"The programs send nothing in the background: no usage counts, no crash reports, nothing about your files.",
                "Show exactly what will be sent, in the feedback window, shows the whole report before it goes."
            }),
            ("What every report holds", new[]
            {
                $"The kind, the title and the description you wrote; the program's name, version and build; " +
                $"the time on this {pc} when you wrote it; and how many times it has been tried. " +
                $"BrameMex needs these to know which program and which version a report is about."
            }),
            ("What you choose to add", new[]
            {
                "Your email address, if you would like an answer by email, and whether BrameMex may email you about the report.",
                windows
                    ? $"System details, ticked unless you untick them: the Windows and .NET versions, the processor, the amount of " +
                      $"memory, the graphics card with its driver version, and the screen size and scale. " +
                      $"Problems often depend on these. They are read from this {pc} only when the box is ticked."
                    : $"System details, ticked unless you untick them: the macOS and .NET versions, the kind of processor and the " +
                      $"amount of memory. Problems often depend on these. They are read from this {pc} only when the box is ticked.",
                $"The program's log, not ticked unless you tick it: the last {logLines} lines, which show what the program did just " +
                $"before a problem. Your user folder is written as %\u2060USERPROFILE\u2060%, so your " +
                $"{(windows ? "Windows user name" : "user name")} is not in it.",
                $"Pictures and files: up to {limits.MaxAttachments} files, {FeedbackClient.Size(limits.MaxAttachmentBytes)} " +
                $"together, PNG or JPEG pictures or plain text. Pictures of the program's windows are taken only when you press the " +
                $"button for them."
            }),
            ("How it travels", new[]
            {
                $"Over HTTPS to www.bramemex.org. The first report from this {pc} gets a key from the site, which every BrameMex program " +
                $"on this {pc} then uses. Each report is signed with it, so it cannot be changed on the way or sent a second time by " +
                $"someone else.",
                windows
                    ? $"The key is kept in {FeedbackWords.ClientFile}, protected by Windows so that only your Windows account can read it. " +
                      $"It tells BrameMex which reports came from the same {pc}; it holds no name and there is no account or sign-in."
                    : $"The key is kept in {FeedbackWords.ClientFile}, a file only your user account can read. " +
                      $"It tells BrameMex which reports came from the same {pc}; it holds no name and there is no account or sign-in."
            }),
            ("Who sees it", new[]
            {
                "BrameMex, on the site's staff pages. Every report is checked automatically for attack code and hidden text first, " +
                "and staff may use automated tools, which can include AI, to help read the reports they have approved. " +
                "Each report has a status page whose address only you get. It shows the title, the status and BrameMex's replies, " +
                "never your email address, the system details, the log or the pictures."
            }),
            ("Reports that could not be sent", new[]
            {
                $"When the site does not answer, the report waits on this {pc} in {FeedbackWords.OutboxFolder} and goes the next time " +
                $"a BrameMex program starts, or when you press Send them now in My feedback. " +
                $"It is deleted from this {pc} once the site has given it a ticket number."
            }),
            ("Removing it", new[]
            {
                $"To make this {pc} forget its key and its list of sent reports, delete the folders " +
                $"{FeedbackWords.ClientFolder} and {FeedbackWords.LocalFolder}. " +
                $"To have a report removed from the site, send a new report with its ticket number and ask."
            })
        };
    }

    /// <summary>The optional heading, only for a program that sends its license.</summary>
    public static (string Heading, string[] Lines) LicenseSection { get; } = (
        "Your license, when this copy is registered",
        new[]
        {
            "My license, ticked unless you untick it: the license file, with the name and e-mail address it was registered with " +
            "and its level. BrameMex sees that the report comes from a registered copy. The file is kept with the report."
        });

    /// <summary>
    /// Click handler that closes the window; the page saves nothing and returns no result.
    /// </summary>
    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
