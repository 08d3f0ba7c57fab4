using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrameMex.AppKit.Feedback;

/// <summary>A report the site took: its ticket and the ticket's page, as this computer's sent log keeps it.</summary>
public sealed record FeedbackSent(string Ticket, string Title, string Kind, string Program, string SentAt, string? StatusUrl);

/// <summary>What became of a report: sent, saved to the outbox, or refused (Error says why).</summary>
public sealed class DeliveryResult(FeedbackSent? sent, string? savedPath, FeedbackException? error)
{
    public FeedbackSent? Sent { get; } = sent;
    public string? SavedPath { get; } = savedPath;
    public FeedbackException? Error { get; } = error;
    public bool IsSent => Sent is not null;
    public bool IsSaved => SavedPath is not null;
}

public static class FeedbackDelivery
{
    /// <summary>Sends the report; when the site can't be reached it goes to the outbox, and a report the site refuses is neither.</summary>
    public static async Task<DeliveryResult> SendOrSave(FeedbackClient client, FeedbackReport report, FeedbackOutbox outbox,
        FeedbackSentLog sentLog, CancellationToken ct = default)
    {
        try
        {
            var sent = await client.Submit(report, ct);
            sentLog.Add(client.ServerKey, sent);
            return new DeliveryResult(sent, null, null);
        }
        catch (FeedbackException e) when (e.Code == "unreachable")
        {
            return new DeliveryResult(null, outbox.Save(report, client.ServerKey), e);
        }
        catch (FeedbackException e)
        {
            return new DeliveryResult(null, null, e);
        }
    }
}

/// <summary>One report waiting in the outbox.</summary>
public sealed record OutboxItem(string Id, string Title, string Kind, string Program, DateTimeOffset SavedAt, bool Sending,
    int Attempts, bool Held, string? LastError, string Server);

/// <summary>What a round of the outbox did: the reports sent (id, title, ticket), how many of this server's still wait, how many
/// are held, and why it stopped early, if it did.</summary>
public sealed record OutboxRound(List<(string Id, string Title, FeedbackSent Ticket)> Sent, int Left, int Held, string? StoppedBecause);

/// <summary>
/// Reports waiting to be sent, one file each in the outbox folder, shared by every BrameMex program on this computer. A report the
/// site could not be reached for is tried again; one it refused is held until the user asks for it again.
/// </summary>
public sealed class FeedbackOutbox
{
    public string Folder { get; } = Path.Combine(FeedbackPaths.LocalFolder, "outbox");

    private string FileOf(string id) => Path.Combine(Folder, id + ".json");
    private string LockOf(string id) => Path.Combine(Folder, id + ".sending");

    /// <summary>Keeps a report to send later, for the server it was meant for; gives the file.</summary>
    public string Save(FeedbackReport report, string server)
    {
        Directory.CreateDirectory(Folder);
        var id = $"{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}"[..27];
        var entry = new JsonObject { ["server"] = server, ["savedAt"] = DateTimeOffset.Now.ToString("o"), ["attempts"] = 0, ["held"] = false,
            ["lastError"] = null, ["report"] = FeedbackJson.ToJson(report) };
        File.WriteAllText(FileOf(id), entry.ToJsonString());
        return FileOf(id);
    }

    /// <summary>Every waiting report, oldest first; with a server, only that server's.</summary>
    public List<OutboxItem> List(string? server = null)
    {
        if (!Directory.Exists(Folder)) return [];
        var items = new List<OutboxItem>();
        foreach (var file in Directory.GetFiles(Folder, "*.json"))
        {
            var id = Path.GetFileNameWithoutExtension(file);
            if (Read(id) is not { } e) continue;
            var report = e["report"]!;
            var item = new OutboxItem(id, (string)report["title"]!, (string)report["kind"]!, (string)report["program"]!["name"]!,
                DateTimeOffset.Parse((string)e["savedAt"]!, CultureInfo.InvariantCulture), File.Exists(LockOf(id)),
                (int)e["attempts"]!, (bool)e["held"]!, (string?)e["lastError"], (string)e["server"]!);
            if (server is null || FeedbackPaths.SameServer(item.Server, server)) items.Add(item);
        }
        return items.OrderBy(i => i.SavedAt).ToList();
    }

    public int Count(string? server = null) => List(server).Count;

    /// <summary>Removes a report without sending it; false while another program is sending it.</summary>
    public bool Discard(string id)
    {
        if (File.Exists(LockOf(id))) return false;
        File.Delete(FileOf(id));
        return true;
    }

    /// <summary>Sends what waits for the client's server; with <paramref name="includeHeld"/>, the held reports and those saved for other
    /// servers as well. A site that can't be reached ends the round, and the rest wait.</summary>
    public async Task<OutboxRound> SendAll(FeedbackClient client, FeedbackSentLog sentLog, bool includeHeld, CancellationToken ct = default)
    {
        var sent = new List<(string, string, FeedbackSent)>();
        string? stopped = null;
        foreach (var item in List())
        {
            if (!includeHeld && (item.Held || !FeedbackPaths.SameServer(item.Server, client.ServerKey))) continue;
            FileStream sending;
            try { sending = new FileStream(LockOf(item.Id), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose); }
            catch (IOException) { continue; }   // another program has it
            await using (sending)
            {
                if (Read(item.Id) is not { } entry) continue;
                var report = FeedbackJson.FromJson(entry["report"]!.AsObject());
                report.Tries = item.Attempts + 1;
                try
                {
                    var ticket = await client.Submit(report, ct);
                    sentLog.Add(client.ServerKey, ticket);
                    File.Delete(FileOf(item.Id));
                    sent.Add((item.Id, item.Title, ticket));
                }
                catch (FeedbackException e)
                {
                    entry["attempts"] = report.Tries;
                    entry["lastError"] = e.Message;
                    entry["held"] = e.Code != "unreachable";
                    File.WriteAllText(FileOf(item.Id), entry.ToJsonString());
                    if (e.Code == "unreachable")
                    {
                        stopped = e.Message;
                        break;
                    }
                }
            }
        }
        var left = List(client.ServerKey);
        return new OutboxRound(sent, left.Count(i => !i.Held), left.Count(i => i.Held), stopped);
    }

    private JsonObject? Read(string id)
    {
        try { return JsonNode.Parse(File.ReadAllText(FileOf(id))) as JsonObject; }
        catch (Exception e) when (e is IOException or JsonException) { return null; }
    }
}

/// <summary>This computer's record of the reports it sent, for each server: what My feedback shows when the site can't be asked.</summary>
public sealed class FeedbackSentLog
{
    private static readonly object Gate = new();

    public string File { get; } = Path.Combine(FeedbackPaths.LocalFolder, "sent.json");

    /// <summary>A server's sent reports, newest first.</summary>
    public List<FeedbackSent> For(string server)
    {
        lock (Gate)
        {
            using var others = Exclusive();
            return Load().Where(e => FeedbackPaths.SameServer((string?)e!["server"], server))
                .Select(e => e!["sent"].Deserialize<FeedbackSent>()!).Reverse().ToList();
        }
    }

    public void Add(string server, FeedbackSent sent)
    {
        lock (Gate)
        {
            using var others = Exclusive();
            var all = Load();
            all.Add(new JsonObject { ["server"] = server, ["sent"] = JsonSerializer.SerializeToNode(sent) });
            System.IO.File.WriteAllText(File, all.ToJsonString());
        }
    }

    /// <summary>Every BrameMex program on this computer keeps this log: the lock file beside it lets one of them at a time read
    /// or write it, so none reads it half written. The lock goes with the stream.</summary>
    private FileStream Exclusive()
    {
        var path = File + ".lock";
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        while (true)
        {
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None); }
            catch (IOException) when (System.IO.File.Exists(path)) { Thread.Sleep(20); }   // another program has it
        }
    }

    private JsonArray Load()
    {
        try { return JsonNode.Parse(System.IO.File.ReadAllText(File)) as JsonArray ?? []; }
        catch (Exception e) when (e is IOException or JsonException) { return []; }
    }
}
