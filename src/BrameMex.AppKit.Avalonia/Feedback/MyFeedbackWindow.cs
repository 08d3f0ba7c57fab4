/*
 * Shows the reports this PC has sent, with their status and replies, and the reports still waiting
 * in the outbox. Each refresh reloads the outbox first. If the client is registered, it then asks
 * the server for this PC's tickets and fills in any missing page link from the local sent log. If
 * that request throws a FeedbackException, the logged reports are listed as "Not checked" instead.
 * The service's Changed event reloads the outbox on the UI thread for as long as the window is
 * open, and buttons send, discard, refresh or open a ticket page.
 */
using System.Globalization;
using System.Text;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BrameMex.AppKit.Feedback;

namespace BrameMex.AppKit.Avalonia.Feedback;

/// <summary>
/// Every report this workstation sent, newest first, with the status and the
/// developer's replies to each, and its reports still waiting to be sent. When the
/// site cannot be asked, the reports this PC logged still show.
/// </summary>
public partial class MyFeedbackWindow : Window
{
    private readonly FeedbackService _svc;
    /// <summary>
    /// The handler is kept in a field so the very same delegate can be removed on Closed; a new
    /// lambda there would leave the subscription in place.
    /// </summary>
    private readonly EventHandler _changed;
    /// <summary>
    /// Refresh can be reached from Loaded, the Refresh button and SendNow_Click. While one call is
    /// running, another call returns at once instead of interleaving with it.
    /// </summary>
    private bool _refreshing;
    private List<TicketRow> _tickets = new();
    private List<OutboxRow> _outbox = new();

    public MyFeedbackWindow(FeedbackService service)
    {
        _svc = service;
        FeedbackTheme.Prepare(this);
        InitializeComponent();
        Intro.Text = $"Reports sent from this {FeedbackWords.Pc} by every BrameMex program, " +
                     "newest first, with their status and BrameMex's replies.";
        // A report sent while this window is open appears without reopening it.
        _changed = (_, _) => Dispatcher.UIThread.Post(LoadOutbox);
        _svc.Changed += _changed;
        Closed += (_, _) => _svc.Changed -= _changed;
        Loaded += async (_, _) => await Refresh();
    }

    /// <summary>Asks the developer's site about every ticket on this PC and redraws the lists.</summary>
    public async Task Refresh()
    {
        if (_refreshing) return;
        _refreshing = true;
        RefreshButton.IsEnabled = false;
        try
        {
            // The outbox is loaded before any server work, so it shows even when the client is
            // unregistered or the request fails.
            LoadOutbox();
            var known = _svc.SentLog.For(_svc.Client.ServerKey);
            if (!_svc.Client.IsRegistered)
            {
                // A site that was never pointed at cannot answer about a ticket, and
                // telling it over and over helps nobody.
                ShowTickets(new(), NothingSent);
                StatusText.Text = "";
                return;
            }

            StatusText.Text = $"Asking {_svc.Client.Server!.Host}...";
            try
            {
                // Each server ticket is matched to the first sent-log entry with the same Ticket
                // id, and that entry's StatusUrl is passed to Row as a fallback.
                var fresh = (await _svc.Client.Mine()).Select(
                    t => Row(t, known.FirstOrDefault(s => s.Ticket == t.Ticket)?.StatusUrl)).ToList();
                ShowTickets(fresh, NothingSent);
                StatusText.Text = $"Updated at {DateTime.Now:HH:mm}";
            }
            catch (FeedbackException x)
            {
                // Still knowing the reports is better than an empty window, and saying
                // the status could not be asked beats pretending it is current.
                var sent = known.Select(s => new TicketRow
                {
                    Ticket = s.Ticket,
                    Title = s.Title,
                    StatusLabel = "Not checked",
                    Tone = "closed",
                    StatusUrl = s.StatusUrl,
                    Meta = $"{FeedbackKinds.Short(s.Kind)}, {s.Program}, sent {When(s.SentAt)}",
                }).ToList();
                ShowTickets(sent, "The status of your reports could not be read just now.");
                StatusText.Text = x.Message;
            }
        }
        finally
        {
            // Clearing the flag here keeps a failed request from blocking every later refresh.
            _refreshing = false;
            RefreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns a plain snapshot of what the window currently holds: the outbox count, each ticket's
    /// id, label and reply count, and the status line text.
    /// </summary>
    public object Describe() => new
    {
        outbox = _outbox.Count,
        tickets = _tickets.Select(t => new { t.Ticket, t.StatusLabel, replies = t.Replies.Count }),
        intro = StatusText.Text,
    };

    private static string NothingSent =>
        "No reports have been sent from this " + FeedbackWords.Pc + " yet. Use the Feedback menu to send one.";

    /// <summary>
    /// The "updated" part of Meta appears only when UpdatedAt is non-empty and differs from
    /// SubmittedAt. Otherwise Meta ends after the "sent" time.
    /// </summary>
    private static TicketRow Row(FeedbackTicket t, string? localUrl)
    {
        return new TicketRow
        {
            Ticket = t.Ticket,
            Title = t.Title,
            StatusLabel = t.StatusLabel,
            Tone = FeedbackStatuses.Tone(t.Status),
            // This PC's own record of the ticket's page is the fallback when the site
            // does not supply one.
            StatusUrl = t.StatusUrl ?? localUrl,
            Meta = $"{FeedbackKinds.Short(t.Kind)}, {t.Program}, sent {When(t.SubmittedAt)}" +
                   (t.UpdatedAt.Length > 0 && t.UpdatedAt != t.SubmittedAt ? $", updated {When(t.UpdatedAt)}" : ""),
            Replies = t.Replies.Select(r => new ReplyRow($"BrameMex, {When(r.At)}", r.Text)).ToList(),
        };
    }

    private void ShowTickets(List<TicketRow> rows, string emptyText)
    {
        // _tickets is kept in step with the list so that Describe reports what is on screen.
        // Exactly one of EmptyText and Scroller is visible.
        _tickets = rows;
        TicketList.ItemsSource = rows;
        EmptyText.Text = emptyText;
        EmptyText.IsVisible = rows.Count == 0;
        Scroller.IsVisible = rows.Count > 0;
    }

    private void LoadOutbox()
    {
        var waiting = _svc.Outbox.List(_svc.Client.ServerKey);
        // For example, an item with Attempts 2, not held, and LastError "timeout" gets "; tried 2
        // times; last answer: timeout". A held item shows its refusal reason in place of the last
        // answer.
        _outbox = waiting.Select(i => new OutboxRow
        {
            Id = i.Id,
            Title = i.Title,
            Held = i.Held,
            Meta = $"{FeedbackKinds.Short(i.Kind)}, {i.Program}, saved {When(i.SavedAt.ToString("o"))}" +
                   (i.Sending ? "; being sent now" : "") +
                   (i.Attempts > 0 ? $"; tried {i.Attempts} {(i.Attempts == 1 ? "time" : "times")}" : "") +
                   (i.Held ? $"; held, the site refused it: {i.LastError}" :
                    i.LastError is { } e ? $"; last answer: {e}" : ""),
        }).ToList();
        OutboxList.ItemsSource = _outbox;
        OutboxList.IsVisible = waiting.Count > 0;
        OutboxText.Text = waiting.Count == 0
            ? "Nothing is waiting. A report that cannot be sent at once waits here and goes the next time a BrameMex program starts."
            : waiting.Count == 1
                ? $"1 report is on this {FeedbackWords.Pc}, not sent yet."
                : $"{waiting.Count} reports are on this {FeedbackWords.Pc}, not sent yet.";
        // Send now stays disabled when nothing is waiting or the service is already sending.
        SendNowButton.IsEnabled = waiting.Count > 0 && !_svc.Sending;
    }

    private static string When(string iso)
    {
        // A string that does not parse is returned unchanged. A time without an offset is read as
        // UTC, then shown in local time.
        if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var t)) return iso;
        return t.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }

    private async void SendNow_Click(object? sender, RoutedEventArgs e)
    {
        SendNowButton.IsEnabled = false;
        StatusText.Text = $"Sending to {_svc.Client.Server!.Host}...";
        try
        {
            var round = await _svc.SendOutbox(true);
            // The summary is built before Refresh because Refresh overwrites StatusText; it is
            // written back afterwards so it stays visible.
            var said = new StringBuilder();
            if (round.Sent.Count == 0) said.Append("Nothing was sent.");
            else if (round.Sent.Count == 1) said.Append($"Sent 1 report ({round.Sent[0].Ticket.Ticket}).");
            else said.Append($"Sent {round.Sent.Count} reports.");
            if (round.StoppedBecause is { } stopped) said.Append($" {stopped}");
            await Refresh();
            StatusText.Text = said.ToString();
        }
        catch (Exception x)
        {
            StatusText.Text = x.Message;
            LoadOutbox();
        }
    }

    private async void Discard_Click(object? sender, RoutedEventArgs e)
    {
        // The row arrives through the clicked control's Tag. Any other sender is ignored.
        if (sender is not Control { Tag: OutboxRow row }) return;
        try
        {
            var yes = await FeedbackDialog.Ask(
                this, $"Remove \"{row.Title}\" from this {FeedbackWords.Pc} without sending it?", "My feedback");
            if (!yes) return;
            // A false result from Discard leaves the item in place, and the message reports it.
            if (!_svc.Outbox.Discard(row.Id))
                StatusText.Text = "Another BrameMex program is sending it right now.";
            LoadOutbox();
        }
        catch (Exception x)
        {
            StatusText.Text = x.Message;
        }
    }

    private async void Refresh_Click(object? sender, RoutedEventArgs e) => await Refresh();

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();

    private async void Link_Click(object? sender, RoutedEventArgs e)
    {
        // Only absolute http or https addresses reach the launcher; anything else is dropped
        // without a message.
        if (sender is not Control { Tag: string s } ||
            !Uri.TryCreate(s, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return;
        try
        {
            // A false result from LaunchUriAsync is reported as no browser being available.
            if (!await Launcher.LaunchUriAsync(uri))
                StatusText.Text = "The page could not be opened: the system has no browser for it.";
        }
        catch (Exception x)
        {
            StatusText.Text = "The page could not be opened: " + x.Message;
        }
    }
}
