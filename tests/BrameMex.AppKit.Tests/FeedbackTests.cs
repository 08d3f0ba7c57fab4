using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using BrameMex.AppKit.Feedback;
using BrameMex.Stubs.FeedbackServer;
using Microsoft.AspNetCore.Builder;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrameMex.AppKit.Tests;

// The core's feedback calls as FeedbackService makes them, against the site's stand-in on 127.0.0.1, with this user's
// folders in a temporary folder.
public sealed class FeedbackTests : IAsyncLifetime
{
    private static readonly FeedbackProgram Program = new("Prompter", "2.1.0", "2101");
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
    /// <summary>
    /// Replaced when the offline test restarts the site on the same port, so DisposeAsync disposes
    /// whichever instance is current.
    /// </summary>
    private WebApplication _site = null!;
    private string _url = "";

    public async Task InitializeAsync()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        // Port 0 lets the system choose a free port; the real address is read back from Urls once
        // StartAsync has returned.
        _site = FeedbackSite.Build("http://127.0.0.1:0");
        await _site.StartAsync();
        // The trailing slash lets relative paths such as submit and admin/tickets/... be appended
        // directly.
        _url = _site.Urls.First() + "/";
        Environment.SetEnvironmentVariable(FeedbackPaths.UrlVariable, _url);
    }

    public async Task DisposeAsync()
    {
        // Cleared so that nothing run later is pointed at this site after it has been stopped.
        Environment.SetEnvironmentVariable(FeedbackPaths.UrlVariable, null);
        await _site.DisposeAsync();
    }

    private static FeedbackReport Report(string title)
    {
        var report = FeedbackReport.For(Program, "bug", title, "It went grey.");
        report.SystemInfo = SystemSummary.Collect();
        report.Attachments = [FeedbackAttachment.FromBytes("window.png", Png)];
        return report;
    }

    [Fact]
    public async Task ReportIsSentAndMineListsItsStatusAndReplies()
    {
        var client = new FeedbackClient(Program);
        var log = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.log");
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // 300 lines, each holding the real user-profile path, so one read checks both where the
        // tail starts and that the path is masked.
        File.WriteAllLines(log, Enumerable.Range(1, 300).Select(i => $"line {i} in {home}/work"));
        var report = Report("The window stays grey");
        report.Log = LogTail.Read(log, 200, 40_000, true);
        Assert.StartsWith("line 101 in %USERPROFILE%/work", report.Log);

        // The site is up, so SendOrSave sends rather than saving to the outbox; the asserts show
        // it also registered the client and cached the site's limits.
        var result = await FeedbackDelivery.SendOrSave(client, report, new FeedbackOutbox(), new FeedbackSentLog(), CancellationToken.None);

        Assert.True(result.IsSent);
        Assert.Equal("BMX-1001", result.Sent!.Ticket);
        Assert.True(client.IsRegistered);
        Assert.Equal(FeedbackLimits.Contract, client.CachedLimits);
        // A fresh FeedbackSentLog reads the record, so it must have reached disk under the
        // client's ServerKey.
        Assert.Equal("BMX-1001", new FeedbackSentLog().For(client.ServerKey).Single().Ticket);

        // another program that is rewriting the sent log keeps it until it is done, and both records stay
        var sentLog = new FeedbackSentLog();
        var whole = File.ReadAllText(sentLog.File);
        // Holding the .lock file with FileShare.None acts as another program partway through a
        // rewrite, and the sent log is left half-written meanwhile.
        var other = new FileStream(sentLog.File + ".lock", FileMode.OpenOrCreate, FileAccess.Read, FileShare.None);
        File.WriteAllText(sentLog.File, whole[..(whole.Length / 2)]);
        // The final assert passes only if Add waits for the lock and then reads the restored file;
        // reading the half-written one would lose the first record.
        var adding = Task.Run(() => sentLog.Add(client.ServerKey, result.Sent with { Ticket = "BMX-0999" }));
        // Gives Add time to start and meet the held lock before the file is put back whole.
        await Task.Delay(300);
        File.WriteAllText(sentLog.File, whole);
        other.Dispose();
        await adding;
        // The record added by hand comes first, although it was added second.
        Assert.Equal(["BMX-0999", "BMX-1001"], sentLog.For(client.ServerKey).Select(s => s.Ticket));
        // The signing key stored in the client file must not appear anywhere in the report's
        // preview text.
        Assert.DoesNotContain((string)JsonNode.Parse(File.ReadAllText(FeedbackPaths.ClientFile))![client.ServerKey]!["key"]!,
            FeedbackJson.Preview(report));

        using var http = new HttpClient();
        // The site's admin routes set the ticket's status and add a reply, so Mine has something
        // new to return.
        await http.PostAsync($"{_url}admin/tickets/BMX-1001/status", new StringContent("answered"));
        await http.PostAsync($"{_url}admin/tickets/BMX-1001/reply", new StringContent("Fixed in 2.1.1."));
        var ticket = (await client.Mine()).Single();
        // The status answered shows as the label Answered, and Tone puts it in the active group.
        Assert.Equal(("Answered", "active", "Fixed in 2.1.1."), (ticket.StatusLabel, FeedbackStatuses.Tone(ticket.Status), ticket.Replies.Single().Text));
        Assert.Contains("Status: Answered", await http.GetStringAsync(ticket.StatusUrl));
    }

    [Fact]
    public async Task UnreachableSiteKeepsTheReportUntilTheOutboxSendsIt()
    {
        var outbox = new FeedbackOutbox();
        var sentLog = new FeedbackSentLog();
        // The port is kept so the site can come back on the address the client was given.
        var port = new Uri(_url).Port;
        await _site.StopAsync();
        var client = new FeedbackClient(Program);

        var saved = await FeedbackDelivery.SendOrSave(client, Report("Saved while offline"), outbox, sentLog, CancellationToken.None);
        Assert.True(saved.IsSaved);
        Assert.Equal("unreachable", saved.Error!.Code);
        // With the site down, the round stops at the first failure: nothing sent, one left, and
        // StoppedBecause set.
        var round = await outbox.SendAll(client, sentLog, includeHeld: false);
        Assert.Equal((0, 1), (round.Sent.Count, round.Left));
        Assert.NotNull(round.StoppedBecause);

        // a report meant for another server is left alone unless asked for; one the site refuses is held
        outbox.Save(Report("For another server"), "https://elsewhere.example/feedback/");
        // Saved under this client's ServerKey with a blank title and empty text, which the site
        // refuses.
        outbox.Save(FeedbackReport.For(Program, "bug", " ", ""), client.ServerKey);
        _site = FeedbackSite.Build($"http://127.0.0.1:{port}");
        await _site.StartAsync();

        // With includeHeld false, the offline report goes and the blank one is refused and marked
        // held. Left is 0, so the report for another server is not counted in this round.
        round = await outbox.SendAll(client, sentLog, includeHeld: false);
        Assert.Equal(["Saved while offline"], round.Sent.Select(s => s.Title));
        Assert.Equal((0, 1, null), (round.Left, round.Held, round.StoppedBecause));
        var held = outbox.List(client.ServerKey).Single();
        // Held after a single attempt, with the site's own message kept as LastError.
        Assert.Equal((true, 1, "A report needs a title."), (held.Held, held.Attempts, held.LastError));
        // Still on disk: the held report and the one for the other server.
        Assert.Equal(2, outbox.Count());

        // With includeHeld true, the other server's report is sent through this client; the held
        // one is not among those sent and stays until Discard removes it.
        round = await outbox.SendAll(client, sentLog, includeHeld: true);
        Assert.Equal(["For another server"], round.Sent.Select(s => s.Title));
        Assert.True(outbox.Discard(held.Id));
        Assert.Equal(0, outbox.Count());
    }

    [Fact]
    public async Task SiteRefusesChangedAndReplayedRequests()
    {
        var client = new FeedbackClient(Program);
        await client.Mine();
        Assert.Empty(await client.Mine());   // nothing sent yet, and no key asked for
        // Submitting registers the client, which writes its clientId and base64 key to the client
        // file read next.
        await client.Submit(Report("Get a key"));
        var registration = JsonNode.Parse(File.ReadAllText(FeedbackPaths.ClientFile))![client.ServerKey]!;
        var key = Convert.FromBase64String((string)registration["key"]!);
        using var http = new HttpClient();

        // Builds the site's signed request by hand so that the body sent and the body signed can
        // differ. The signed text is the method, path, Unix time in seconds, nonce and hex SHA-256
        // of the signed bytes, one per line. Its HMAC-SHA256 under the registration key goes in
        // the signature header.
        async Task<string> Post(byte[] body, byte[] signed)
        {
            var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            var text = $"POST\n/submit\n{time}\nn1\n{Convert.ToHexString(SHA256.HashData(signed))}";
            using var request = new HttpRequestMessage(HttpMethod.Post, _url + "submit") { Content = new ByteArrayContent(body) };
            request.Headers.Add("X-BrameMex-Client", (string)registration["clientId"]!);
            request.Headers.Add("X-BrameMex-Time", time);
            request.Headers.Add("X-BrameMex-Nonce", "n1");
            request.Headers.Add("X-BrameMex-Signature", Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(text))));
            using var response = await http.SendAsync(request);
            // A response without a code field counts as sent.
            return (string?)JsonNode.Parse(await response.Content.ReadAsStringAsync())!["code"] ?? "sent";
        }

        var body = FeedbackClient.CheckAndSerialize(Report("Signed by hand"), FeedbackLimits.Contract);
        var changed = FeedbackClient.CheckAndSerialize(Report("Changed on the way"), FeedbackLimits.Contract);
        // Sending one body with another body's signature fails the signature check.
        Assert.Equal("bad-signature", await Post(changed, body));
        Assert.Equal("sent", await Post(body, body));
        // Repeating nonce n1 on an otherwise valid request is refused as replayed.
        Assert.Equal("replayed", await Post(body, body));
    }

    [Fact]
    public void ReportsOverTheLimitsAndUnknownFilesAreRefusedBeforeSending()
    {
        var report = Report("Too much");
        // Six attachments are over FeedbackLimits.Contract's file count.
        report.Attachments = Enumerable.Range(0, 6).Select(i => FeedbackAttachment.FromBytes($"{i}.png", Png)).ToList();
        Assert.Equal("too-many-files", Assert.Throws<FeedbackException>(() => FeedbackClient.CheckAndSerialize(report, FeedbackLimits.Contract)).Code);
        report.Attachments = [FeedbackAttachment.FromBytes("big.txt", new byte[20].Select(_ => (byte)'a').ToArray())];
        // Under these smaller limits a single 20-byte file is already too large.
        Assert.Equal("files-too-large", Assert.Throws<FeedbackException>(() => FeedbackClient.CheckAndSerialize(report, new FeedbackLimits(5, 10, 100_000))).Code);
        // 200,000 characters of log are over the contract's text limit, and this is caught before
        // any send.
        report.Log = new string('x', 200_000);
        Assert.Equal("text-too-large", Assert.Throws<FeedbackException>(() => FeedbackClient.CheckAndSerialize(report, FeedbackLimits.Contract)).Code);

        Assert.Equal("image/jpeg", FeedbackAttachment.FromBytes("a.jpg", [0xFF, 0xD8, 0xFF, 0xE0]).ContentType);
        Assert.Equal("text/plain", FeedbackAttachment.FromBytes("a.txt", "héllo\n"u8.ToArray()).ContentType);
        // An archive is refused as soon as the attachment is made, with a message naming the kinds
        // allowed.
        var refused = Assert.Throws<FeedbackException>(() => FeedbackAttachment.FromBytes("a.zip", [0x50, 0x4B, 3, 4, 0]));
        Assert.Contains("PNG or JPEG picture or plain text", refused.Message);
        // Sizes use decimal units with no fraction: 12,400 bytes is 12 KB, and counts under 1,000
        // are shown in bytes.
        Assert.Equal(("10 MB", "12 KB", "850 bytes"), (FeedbackClient.Size(10_000_000), FeedbackClient.Size(12_400), FeedbackClient.Size(850)));
    }
}
