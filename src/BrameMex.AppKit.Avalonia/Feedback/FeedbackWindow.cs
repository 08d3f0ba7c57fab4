/*
 * Shows a feedback form in which the user picks a kind of report, fills in a title, body and
 * optional email, adds pictures and chooses what extra material goes with it. BuildReport turns
 * the form into a FeedbackReport, checking the input and trimming the log to fit the server's size
 * limit. ShowPreview and SendAsync both start from it: the first shows the report as text in the
 * preview pane, and the second hands it to the service and switches to the result pane on success.
 * The window keeps the attachment rows, any delivery result, a busy flag and the system summary,
 * which is collected once. Three panes share the window, and exactly one of them is visible at a
 * time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using BrameMex.AppKit.Feedback;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BrameMex.AppKit.Avalonia.Feedback
{
    // The feedback form: it collects a report, can show it as it will be sent,
    // and sends or saves it.
    public partial class FeedbackWindow : Window
    {
        private readonly FeedbackService _svc;
        /// <summary>
        /// Each row wraps one attachment; the same collection feeds the attachment list on screen,
        /// the report's attachments and Describe.
        /// </summary>
        private readonly ObservableCollection<AttachmentRow> _files = new();
        private FeedbackSystem? _system;
        private DeliveryResult? _result;
        private bool _busy;
        private bool _quiet;
        private bool _asking;                  // this window is showing its own message box
        private bool _settingKind;
        private readonly FeedbackLicense? _license;

        private const long LargestFile = 50_000_000;

        public FeedbackWindow(FeedbackService service, string kind)
        {
            _svc = service;
            FeedbackTheme.Prepare(this);
            InitializeComponent();

            foreach (var key in FeedbackKinds.All)
            {
                // A kind the service does not allow is still listed, but it is disabled and
                // labelled.
                var allowed = _svc.Allows(key);
                KindBox.Items.Add(new ComboBoxItem
                {
                    Content = FeedbackKinds.Label(key) + (allowed ? "" : " (registered copies)"),
                    Tag = key,
                    IsEnabled = allowed,
                });
            }

            AttachList.ItemsSource = _files;
            // Set only after the items exist, because the Kind setter looks up the matching item
            // and then fills in the title, icon and texts.
            Kind = kind;

            // When the client offers a license, its box is ticked by default, so the license goes
            // with the report unless the user unticks it.
            _license = _svc.Client.LicenseToOffer();
            if (_license != null)
            {
                LicenseBox.Content = "My license, " + _license.Describe();
                LicenseBox.IsChecked = true;
                LicenseBox.IsVisible = LicenseNote.IsVisible = true;
            }

            ToolTip.SetTip(SaveButton, "Keep it on this " + FeedbackWords.Pc + "; it goes the next time a BrameMex program starts");
            SystemNote.Text = FeedbackWords.SystemNote;
            var limits = Limits;
            LimitsText.Text = $"Up to {limits.MaxAttachments} files, {FeedbackClient.Size(limits.MaxAttachmentBytes)} together: PNG or JPEG pictures, or plain text.";

            // Without a log file the log box is disabled; SetIncludes checks this, so a caller
            // cannot tick it.
            if (_svc.LogFile() == null)
            {
                LogBox.IsEnabled = false;
                LogNote.Text = "This program has no log file to send yet.";
            }
            else
            {
                LogNote.Text = $"The last {_svc.Options.LogLines} lines: what the program did just before the problem. Your user folder in it is written as %\u2060USERPROFILE\u2060%.";
            }

            // Called now because the boxes may already hold text, and no text-changed event has
            // fired yet.
            UpdateHints();
            // Once the window is measured: put each hint where the text will start,
            // then give the window's own focus to the title box.
            Loaded += (_, _) =>
            {
                AlignHint(TitleBox, TitleHint, false);
                AlignHint(BodyBox, BodyHint, true);
                AlignHint(EmailBox, EmailHint, false);
                TitleBox.Focus();
            };
        }

        /// <summary>
        /// True only after a delivery that was sent or saved; a failed delivery never sets the
        /// result.
        /// </summary>
        public bool IsDone => _result is { } result && (result.IsSent || result.IsSaved);

        public DeliveryResult? Result => _result;

        /// <summary>
        /// Uses the limits the client has cached from the server when there are any, and otherwise
        /// the contract's fixed limits.
        /// </summary>
        private FeedbackLimits Limits => _svc.Client.CachedLimits ?? FeedbackLimits.Contract;

        // Title, icon, introduction and hints for the chosen kind.
        private void ApplyKind()
        {
            var kind = Kind;
            Title = FeedbackKinds.Label(kind);
            Heading.Text = FeedbackKinds.Label(kind);
            // If the resource is missing or is not a Geometry, the icon is left empty instead of
            // failing.
            HeadIcon.Data = this.TryFindResource(kind switch
            {
                "bug" => "IconFeedbackProblem",
                "feature" => "IconFeedbackFeature",
                "question" => "IconFeedbackQuestion",
                "praise" => "IconFeedbackThanks",
                _ => "IconFeedbackMine",
            }, out var icon) ? icon as Geometry : null;
            var program = _svc.Options.Program.Name;
            Intro.Text = kind switch
            {
                "bug" => "Tell BrameMex what went wrong in " + program + ". Nothing is sent until you press Send, and you can see exactly what will be sent first.",
                "feature" => "Tell BrameMex what you would like " + program + " to do. Nothing is sent until you press Send.",
                "question" => "Ask BrameMex about " + program + ". The answer appears in My feedback, and by email if you give an address.",
                "praise" => "Tell BrameMex what you liked about " + program + ".",
                _ => "Anything else you would like BrameMex to know about " + program + ".",
            };
            TitleHint.Text = kind switch
            {
                "bug" => "For example: Thumbnails are black for DVD-RAM discs",
                "feature" => "For example: Remember the last folder I used",
                "question" => "For example: Which files can it open?",
                "praise" => "For example: The new menus are easy to find",
                _ => "A few words that say what it is about",
            };
            BodyHint.Text = kind switch
            {
                "bug" => "What happened, what you expected, and the steps that lead to it.",
                "feature" => "What it should do, and what it would help you with.",
                "question" => "Your question, and what you have tried.",
                "praise" => "What you liked.",
                _ => "Your message.",
            };
        }

        private void Kind_Changed(object? sender, SelectionChangedEventArgs e)
        {
            // Selection events can fire while InitializeComponent is still running, before Heading
            // exists, and while the Kind setter is changing the selection itself, which calls
            // ApplyKind on its own.
            if (_settingKind || !IsInitialized || Heading == null) return;
            ApplyKind();
        }

        // The hint is what the box looks like when it is empty. It goes once
        // there is something to read and comes back if the text is taken away.
        private void Text_Changed(object? sender, TextChangedEventArgs e) => UpdateHints();
        private void Email_Changed(object? sender, TextChangedEventArgs e)
        {
            if (EmailBox == null || ContactBox == null) return;
            var any = (EmailBox.Text ?? "").Trim().Length > 0;
            ContactBox.IsEnabled = any;
            if (!any) ContactBox.IsChecked = false; // a check box stays on while it cannot be changed, so a report that kept this and was left without an address would ask to be emailed
            UpdateHints();
        }
        private void UpdateHints()
        {
            // The text-changed handlers can run before every control has been created.
            if (TitleHint == null || BodyHint == null || EmailHint == null) return;
            TitleHint.IsVisible = string.IsNullOrEmpty(TitleBox.Text);
            BodyHint.IsVisible = string.IsNullOrEmpty(BodyBox.Text);
            EmailHint.IsVisible = string.IsNullOrEmpty(EmailBox.Text);
        }

        // The hint has to start beyond the box's border and padding, which a
        // theme can change.
        private static void AlignHint(TextBox box, TextBlock hint, bool top)
        {
            // For example, a border of 1 and padding of 4 puts the hint 5 units in from the left,
            // level with where typed text starts.
            var left = box.BorderThickness.Left + box.Padding.Left;
            var right = box.BorderThickness.Right + box.Padding.Right;
            hint.Margin = new Thickness(left, top ? box.BorderThickness.Top + box.Padding.Top : 0, right, 0);
        }

        private void Include_Changed(object? sender, RoutedEventArgs e) => ShowProblem(null);

        // Collects the form into a report, or explains what is wrong. Nothing has
        // been sent when this fails.
        private FeedbackReport? BuildReport()
        {
            // Clears any earlier message, so a message that remains after this call belongs to
            // this attempt.
            ShowProblem(null);
            var title = (TitleBox.Text ?? "").Trim();
            if (title.Length == 0)
            {
                ShowProblem("Give the report a title: a few words that say what it is about.");
                TitleBox.Focus();
                return null;
            }
            var email = (EmailBox.Text ?? "").Trim();
            if (email.Length > 0 && !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            {
                ShowProblem("That email address does not look complete. Correct it, or leave the box empty.");
                EmailBox.Focus();
                return null;
            }

            var report = _svc.NewReport(Kind, title, (BodyBox.Text ?? "").Trim());
            // Contact permission is only recorded together with an address.
            if (email.Length > 0) { report.Email = email; report.AllowContact = ContactBox.IsChecked ?? false; }

            // The summary is cached in _system, so a preview followed by Send collects it only
            // once.
            if (SystemBox.IsChecked ?? false) report.SystemInfo = _system ??= SystemSummary.Collect();
            if (LogBox.IsChecked ?? false)
            {
                var file = _svc.LogFile();
                if (file != null)
                    try { report.Log = LogTail.Read(file, _svc.Options.LogLines, 40_000, true); }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    { ShowProblem("The log could not be read: " + ex.Message); return null; }
            }
            report.Attachments = _files.Select(f => f.Attachment).ToList();

            if (_license != null && (LicenseBox.IsChecked ?? false))
                report.License = _license.File.DeepClone().AsObject();

            // What does not fit goes, the log's earliest lines first.
            var limits = Limits;
            var budget = limits.MaxBodyBytes;
            // Only the log is trimmed. Each pass drops a tenth of its lines from the start: 100
            // lines lose 10 and keep 90, and 11 lines lose 1. A log of 10 lines or fewer is
            // dropped whole. If the report is still over the budget once the log is gone, it is
            // returned as it is.
            while (report.Log is { Length: > 0 } log && FeedbackClient.TextBytes(report) > budget)
            {
                var lines = log.Split('\n');
                report.Log = lines.Length > 10 ? string.Join("\n", lines.Skip(Math.Max(1, lines.Length / 10))) : "";
            }
            // A log that was trimmed to nothing is left out of the report altogether.
            if (report.Log is { Length: 0 }) report.Log = null;
            return report;
        }

        private void ShowProblem(string? text)
        {
            if (Problem == null) return;
            Problem.Text = text ?? "";
            Problem.IsVisible = !string.IsNullOrEmpty(text);
        }

        private void SetBusy(string? text)
        {
            // Any text, even an empty string, means busy; only null ends it. Both button rows and
            // the form are disabled together.
            _busy = text != null;
            BusyText.Text = text ?? "";
            BusyRow.IsVisible = _busy;
            FormButtons.IsEnabled = PreviewButtons.IsEnabled = !_busy;
            FormPane.IsEnabled = !_busy;
        }

        private void ShowPane(string pane)
        {
            // A name that matches none of the panes hides all three.
            FormPane.IsVisible = pane == "form";
            PreviewPane.IsVisible = pane == "preview";
            ResultPane.IsVisible = pane == "result";
            FormButtons.IsVisible = pane == "form";
            PreviewButtons.IsVisible = pane == "preview";
            ResultButtons.IsVisible = pane == "result";
        }
        /// <summary>
        /// Read back from visibility, with result checked first, then preview; with nothing visible
        /// it reports the form.
        /// </summary>
        private string Pane => ResultPane.IsVisible ? "result" : PreviewPane.IsVisible ? "preview" : "form";

        // ----- what can be set from outside -----

        public string Kind
        {
            // With nothing selected, the kind reads as "bug".
            get => (KindBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "bug";
            set
            {
                // A value that matches no kind falls back to the first item. The flag keeps
                // Kind_Changed from running ApplyKind, so it runs exactly once, below.
                var item = KindBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == value)
                           ?? KindBox.Items.OfType<ComboBoxItem>().First();
                _settingKind = true;
                KindBox.SelectedItem = item;
                _settingKind = false;
                ApplyKind();
            }
        }

        public void SetDraft(string title, string body, string? email = null, bool allowContact = false)
        {
            TitleBox.Text = title;
            BodyBox.Text = body;
            EmailBox.Text = email ?? "";
            // Matches Email_Changed: without an address the contact box cannot stay ticked.
            ContactBox.IsChecked = allowContact && !string.IsNullOrEmpty(email);
        }

        public void SetIncludes(bool system, bool log)
        {
            SystemBox.IsChecked = system;
            // The log is only included if its box is enabled, that is, if a log file exists.
            LogBox.IsChecked = log && LogBox.IsEnabled;
        }

        // Adds pictures of these sizes, skipping what does not fit.
        public int AddPictures(IEnumerable<FeedbackPicture> pictures)
        {
            var added = 0;
            var limits = Limits;
            foreach (var picture in pictures)
            {
                // Reaching the count limit stops the loop, while a picture that is too large is
                // skipped and the next one is tried. The message that remains is from the last
                // problem met.
                if (_files.Count >= limits.MaxAttachments)
                {
                    ShowProblem($"At most {limits.MaxAttachments} files can go with a report.");
                    break;
                }
                // The room left is the byte limit minus the bytes already attached; Fit gets the
                // picture and that room, and returns null when it cannot make the picture fit.
                var room = limits.MaxAttachmentBytes - _files.Sum(f => f.Attachment.ByteCount);
                var fit = FeedbackPictures.Fit(picture.Name, picture.Png, room);
                if (fit == null)
                {
                    ShowProblem($"\"{picture.Name}\" does not fit in what is left of the {FeedbackClient.Size(limits.MaxAttachmentBytes)} for files.");
                    continue;
                }
                var (name, png) = fit.Value;
                _files.Add(new AttachmentRow(FeedbackAttachment.FromBytes(name, png)));
                added++;
            }
            return added;
        }

        // Builds the report and shows it as it will be sent.
        public void ShowPreview()
        {
            // Invalid input leaves the form in place and shows why.
            var report = BuildReport();
            if (report == null) return;
            // The submit address is resolved against the server address by the usual URI rules: a
            // base ending in /api/ gives /api/submit, while a base with no trailing slash has its
            // last segment replaced.
            var destination = new Uri(_svc.Client.Server, "submit");
            var secure = destination.Scheme == Uri.UriSchemeHttps;
            var pc = FeedbackWords.Pc;
            PreviewIntro.Text =
                "This is the whole report as it will go to " + destination.Host + destination.AbsolutePath + " "
                + (secure ? "over HTTPS. " : "over plain HTTP, to a test server on this " + pc + ". ")
                + "Each picture or file goes in full; here it shows as its size and kind. The request also carries this " + pc + "'s client id, the time and a signature made with this " + pc + "'s key; the key itself is never sent.";
            PreviewText.Text = FeedbackJson.Preview(report);
            ShowPane("preview");
        }

        public async Task<DeliveryResult?> SendAsync()
        {
            // Returns null, without building anything, while a send is already running or when the
            // form fails its checks.
            if (_busy) return null;
            var report = BuildReport();
            if (report == null) return null;

            SetBusy("Sending to " + _svc.Client.Server.Host + "...");
            try
            {
                var result = await _svc.Deliver(report);
                // The result is kept and the result pane shown only for a report that was sent or
                // saved; any other outcome returns to the form and shows the error.
                if (result.IsSent || result.IsSaved)
                {
                    _result = result;
                    ShowResult();
                }
                else
                {
                    ShowPane("form");
                    ShowProblem(result.Error?.Message ?? "The report was not sent.");
                }
                return result;
            }
            finally
            {
                // Runs even if Deliver throws, so the form never stays disabled.
                SetBusy(null);
            }
        }

        // Marks the window quiet and closes it.
        public void CloseQuietly() { _quiet = true; Close(); }

        // ----- what the window is showing -----

        public object Describe() => new
        {
            kind = Kind,
            title = TitleBox.Text ?? "",
            files = _files.Select(f => new { name = f.Name, contentType = f.Attachment.ContentType, bytes = f.Attachment.ByteCount }),
            system = SystemBox.IsChecked ?? false,
            log = LogBox.IsChecked ?? false,
            pane = Pane,
            busy = _busy,
            problem = Problem.IsVisible ? Problem.Text : null,
            ticket = _result?.Sent?.Ticket,
            saved = _result?.IsSaved ?? false,
        };

        // A quiet window filled with a sample bug report, which shows its
        // preview once loaded if asked to.
        internal static FeedbackWindow Sample(FeedbackService svc, bool preview)
        {
            // The flag is set in the object initializer, which runs after the whole constructor.
            // The preview is set up on Loaded instead of being built at once.
            var w = new FeedbackWindow(svc, "bug") { _quiet = true };
            w.SetDraft("The window stays grey after opening a file",
                       "I opened a video from my camera with File > Open. The window stayed grey for a minute, then showed the picture.\n\nSteps: start the program, File > Open, pick the file, wait.",
                       "you@example.com", true);
            if (preview) w.Loaded += (_, _) => w.ShowPreview();
            return w;
        }
    }
}
