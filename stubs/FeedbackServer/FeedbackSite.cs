// Stand-in for the BrameMex feedback site (www.bramemex.org), which can't be had here. It speaks what FeedbackClient sends:
// it gives a computer its key, checks each signed request (refusing a changed, stale or replayed one), enforces the limits
// it announces, numbers tickets, keeps each ticket's status page, and lists a client's own tickets with status and replies.
// /admin/tickets/{ticket}/status and /reply are its own, for tests and for a person trying My feedback.
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrameMex.Stubs.FeedbackServer;

public static class FeedbackSite
{
    public static readonly JsonObject Limits = new() { ["maxAttachments"] = 5, ["maxAttachmentBytes"] = 10_000_000L, ["maxBodyBytes"] = 100_000L };

    // a report's text is counted as the client writes it: UTF-8 itself, not \u escapes
    private static readonly JsonSerializerOptions AsWritten = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static readonly string[] Kinds = ["bug", "feature", "question", "praise", "other"];
    private static readonly Dictionary<string, string> Labels = new()
    {
        ["new"] = "Received", ["open"] = "Being looked at", ["answered"] = "Answered", ["done"] = "Done", ["closed"] = "Closed",
    };

    private sealed class Ticket
    {
        public required string Number, Client, Title, Kind, Program, Token, SubmittedAt;
        public string Status = "new", UpdatedAt = "";
        public List<JsonObject> Replies = [];
    }

    /// <summary>The site on <paramref name="url"/>, e.g. http://127.0.0.1:0, not started.</summary>
    public static WebApplication Build(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var gate = new object();
        var clients = new Dictionary<string, byte[]>();
        var nonces = new HashSet<string>();
        var tickets = new List<Ticket>();

        static IResult Refuse(int status, string code, string message) =>
            Results.Json(new JsonObject { ["code"] = code, ["message"] = message }, statusCode: status);

        string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}/";

        // The client whose signature the request carries, or why it is refused.
        async Task<(string? Client, byte[] Body, IResult? Refusal)> Check(HttpRequest r)
        {
            using var copy = new MemoryStream();
            await r.Body.CopyToAsync(copy);
            var body = copy.ToArray();
            string H(string name) => r.Headers[name].ToString();
            var (client, time, nonce, signature) = (H("X-BrameMex-Client"), H("X-BrameMex-Time"), H("X-BrameMex-Nonce"), H("X-BrameMex-Signature"));
            lock (gate)
            {
                if (!clients.TryGetValue(client, out var key))
                    return (null, body, Refuse(401, "unknown-client", "This computer is not known to the feedback site."));
                if (!long.TryParse(time, out var seconds) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > 300)
                    return (null, body, Refuse(401, "stale", "The request's time is too far from the site's; check this computer's clock."));
                var text = $"{r.Method}\n{r.Path}\n{time}\n{nonce}\n{Convert.ToHexString(SHA256.HashData(body))}";
                var expected = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(text));
                byte[] given;
                try { given = Convert.FromBase64String(signature); } catch (FormatException) { given = []; }
                if (!CryptographicOperations.FixedTimeEquals(expected, given))
                    return (null, body, Refuse(401, "bad-signature", "The request's signature does not match: it was changed on the way."));
                if (!nonces.Add(client + nonce))
                    return (null, body, Refuse(401, "replayed", "This request was already received once."));
            }
            return (client, body, null);
        }

        app.MapPost("/register", () =>
        {
            var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
            var key = RandomNumberGenerator.GetBytes(32);
            lock (gate) clients[id] = key;
            return Results.Json(new JsonObject { ["clientId"] = id, ["key"] = Convert.ToBase64String(key), ["limits"] = Limits.DeepClone() });
        });

        app.MapPost("/submit", async (HttpRequest r) =>
        {
            var (client, body, refusal) = await Check(r);
            if (refusal is not null) return refusal;
            JsonObject report;
            try { report = JsonNode.Parse(body)!.AsObject(); }
            catch (Exception) { return Refuse(400, "bad-report", "The report is not readable."); }
            if (string.IsNullOrWhiteSpace((string?)report["title"])) return Refuse(400, "title-missing", "A report needs a title.");
            if (!Kinds.Contains((string?)report["kind"])) return Refuse(400, "bad-kind", "The report's kind is not one the site takes.");
            var files = report["attachments"]?.AsArray() ?? [];
            if (files.Count > (int)Limits["maxAttachments"]!) return Refuse(413, "too-many-files", $"At most {Limits["maxAttachments"]} files can go with a report.");
            long total = 0;
            foreach (var file in files)
            {
                byte[] bytes;
                try { bytes = Convert.FromBase64String((string)file!["bytes"]!); } catch (Exception) { return Refuse(400, "bad-file", "A file is not readable."); }
                var type = (string?)file["contentType"];
                var ok = type switch
                {
                    "image/png" => bytes is [0x89, 0x50, 0x4E, 0x47, ..],
                    "image/jpeg" => bytes is [0xFF, 0xD8, 0xFF, ..],
                    "text/plain" => !bytes.Contains((byte)0),
                    _ => false,
                };
                if (!ok) return Refuse(400, "bad-file", $"\"{file["name"]}\" is not the PNG, JPEG or plain text it says it is.");
                total += bytes.Length;
            }
            if (total > (long)Limits["maxAttachmentBytes"]!) return Refuse(413, "files-too-large", "The files are larger than the site takes.");
            report["attachments"] = new JsonArray();
            if (Encoding.UTF8.GetByteCount(report.ToJsonString(AsWritten)) > (long)Limits["maxBodyBytes"]!)
                return Refuse(413, "text-too-large", "The report's text is longer than the site takes.");
            Ticket ticket;
            lock (gate)
            {
                ticket = new Ticket
                {
                    Number = $"BMX-{1001 + tickets.Count}", Client = client!, Title = (string)report["title"]!, Kind = (string)report["kind"]!,
                    Program = (string?)report["program"]?["name"] ?? "", Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
                    SubmittedAt = DateTimeOffset.UtcNow.ToString("o"),
                };
                ticket.UpdatedAt = ticket.SubmittedAt;
                tickets.Add(ticket);
            }
            return Results.Json(new JsonObject { ["ticket"] = ticket.Number, ["statusUrl"] = $"{Base(r)}ticket/{ticket.Token}" });
        });

        app.MapGet("/mine", async (HttpRequest r) =>
        {
            var (client, _, refusal) = await Check(r);
            if (refusal is not null) return refusal;
            lock (gate)
                return Results.Json(new JsonObject
                {
                    ["tickets"] = new JsonArray(tickets.Where(t => t.Client == client).OrderByDescending(t => t.SubmittedAt).Select(t => (JsonNode)new JsonObject
                    {
                        ["ticket"] = t.Number, ["title"] = t.Title, ["kind"] = t.Kind, ["program"] = t.Program, ["status"] = t.Status,
                        ["statusLabel"] = Labels[t.Status], ["statusUrl"] = $"{Base(r)}ticket/{t.Token}", ["submittedAt"] = t.SubmittedAt,
                        ["updatedAt"] = t.UpdatedAt, ["replies"] = new JsonArray(t.Replies.Select(x => (JsonNode)x.DeepClone()).ToArray()),
                    }).ToArray()),
                });
        });

        app.MapGet("/ticket/{token}", (string token) =>
        {
            lock (gate)
                return tickets.FirstOrDefault(t => t.Token == token) is { } t
                    ? Results.Text($"{t.Number}: {t.Title}\nStatus: {Labels[t.Status]}\n" + string.Concat(t.Replies.Select(x => $"\n{x["at"]}\n{x["text"]}\n")))
                    : Results.NotFound();
        });

        // The stand-in's own: what BrameMex's staff do on the real site.
        app.MapPost("/admin/tickets/{number}/{what}", async (string number, string what, HttpRequest r) =>
        {
            var value = (await new StreamReader(r.Body).ReadToEndAsync()).Trim();
            lock (gate)
            {
                if (tickets.FirstOrDefault(t => t.Number == number) is not { } t) return Results.NotFound();
                if (what == "status" && Labels.ContainsKey(value)) t.Status = value;
                else if (what == "reply" && value.Length > 0) t.Replies.Add(new JsonObject { ["at"] = DateTimeOffset.UtcNow.ToString("o"), ["text"] = value });
                else return Refuse(400, "bad-change", "status takes new, open, answered, done or closed; reply takes its text");
                t.UpdatedAt = DateTimeOffset.UtcNow.ToString("o");
                return Results.Ok();
            }
        });

        return app;
    }
}
