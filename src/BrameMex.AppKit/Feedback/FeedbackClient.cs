using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrameMex.AppKit.Feedback;

/// <summary>Where feedback goes and where this computer keeps its part of it.</summary>
public static class FeedbackPaths
{
    /// <summary>Names a test server to send to instead of the site.</summary>
    public const string UrlVariable = "BRAMEMEX_FEEDBACK_URL";

    /// <summary>
    /// The trailing slash matters: new Uri(Server, "submit") resolves against the last slash,
    /// giving /feedback/submit rather than /submit.
    /// </summary>
    public static Uri Site { get; } = new("https://www.bramemex.org/feedback/");

    /// <summary>Whether this run sends to a test server named by <see cref="UrlVariable"/>.</summary>
    public static bool IsTestServer => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(UrlVariable));

    /// <summary>Whether two server keys name the same server.</summary>
    public static bool SameServer(string? a, string? b) =>
        string.Equals(a?.TrimEnd('/'), b?.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    // the folders the feedback windows name: SiggySoft's on Windows, BrameMex's elsewhere
    private static string Maker => OperatingSystem.IsWindows() ? "SiggySoft" : "BrameMex";

    /// <summary>This computer's key for each server: client.json, readable by this user alone.</summary>
    public static string ClientFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), Maker, "Feedback", "client.json");

    /// <summary>The outbox and the sent log.</summary>
    public static string LocalFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), Maker, "Feedback");
}

/// <summary>A ticket on the site, with its status and replies.</summary>
public sealed record FeedbackTicket(string Ticket, string Title, string Kind, string Program, string Status, string StatusLabel,
    string? StatusUrl, string SubmittedAt, string UpdatedAt, List<FeedbackReply> Replies);

public sealed record FeedbackReply(string At, string Text);

/// <summary>
/// Talks to the feedback site. The first report gets this computer's key from the site; every request after carries the
/// client id, the time, a nonce and a signature made with the key, never the key itself.
/// </summary>
public sealed class FeedbackClient
{
    /// <summary>
    /// A timeout surfaces as TaskCanceledException without the caller's token cancelled, and Send
    /// reports that as "unreachable".
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly Action<string>? _log;

    public FeedbackClient(FeedbackProgram program, Action<string>? log = null)
    {
        Program = program;
        _log = log;
        var url = Environment.GetEnvironmentVariable(FeedbackPaths.UrlVariable);
        // The test URL gets exactly one trailing slash, for the same relative resolution as Site.
        Server = string.IsNullOrWhiteSpace(url) ? FeedbackPaths.Site : new Uri(url.Trim().TrimEnd('/') + "/");
    }

    public FeedbackProgram Program { get; }
    public Uri Server { get; }
    /// <summary>
    /// This string keys the registrations in client.json and filters the outbox and sent log.
    /// Changing its form leaves existing registrations unfound.
    /// </summary>
    public string ServerKey => Server.AbsoluteUri;
    /// <summary>
    /// Both read client.json anew on every call.
    /// </summary>
    public bool IsRegistered => Registration() is not null;
    public FeedbackLimits? CachedLimits => Registration()?["limits"]?.Deserialize<FeedbackLimits>(Web);

    /// <summary>The program's licence, when it has one to offer.</summary>
    public Func<FeedbackLicense?>? LicenseProvider { get; set; }

    /// <summary>
    /// Null unless SendWithReports is on and a provider is set.
    /// </summary>
    public FeedbackLicense? LicenseToOffer() => FeedbackLicense.SendWithReports ? LicenseProvider?.Invoke() : null;

    /// <summary>"850 bytes", "12 KB", "2.5 MB".</summary>
    public static string Size(long bytes) =>
        bytes < 1000 ? $"{bytes} bytes" : bytes < 1_000_000 ? $"{Math.Round(bytes / 1000.0)} KB" : $"{Math.Round(bytes / 1_000_000.0, 1)} MB";

    /// <summary>The report's text as sent, without its files.</summary>
    public static long TextBytes(FeedbackReport report)
    {
        // The attachments are emptied so only the text is counted, measured with the same Options
        // used for sending.
        var json = FeedbackJson.ToJson(report);
        json["attachments"] = new JsonArray();
        return Encoding.UTF8.GetByteCount(json.ToJsonString(FeedbackJson.Options));
    }

    /// <summary>The report as the site takes it; one over the limits is refused before anything is sent.</summary>
    public static byte[] CheckAndSerialize(FeedbackReport report, FeedbackLimits limits)
    {
        // Checked in order: count, total size, then text; the first limit exceeded throws. Sizes
        // are raw file bytes, before base64 grows them by a third.
        if (report.Attachments.Count > limits.MaxAttachments)
            throw new FeedbackException("too-many-files", $"At most {limits.MaxAttachments} files can go with a report.");
        if (report.Attachments.Sum(a => a.ByteCount) > limits.MaxAttachmentBytes)
            throw new FeedbackException("files-too-large", $"The files come to more than the {Size(limits.MaxAttachmentBytes)} a report can carry.");
        if (TextBytes(report) > limits.MaxBodyBytes)
            throw new FeedbackException("text-too-large", $"The report's text is more than the {Size(limits.MaxBodyBytes)} a report can carry.");
        return Encoding.UTF8.GetBytes(FeedbackJson.ToJson(report).ToJsonString(FeedbackJson.Options));
    }

    /// <summary>Sends a report and gives its ticket. A site that can't be reached throws code "unreachable"; a report it refuses
    /// throws its code and reason.</summary>
    public async Task<FeedbackSent> Submit(FeedbackReport report, CancellationToken ct = default)
    {
        // Without limits stored in the registration, FeedbackLimits.Contract applies.
        var body = CheckAndSerialize(report, CachedLimits ?? FeedbackLimits.Contract);
        var answer = await Signed(HttpMethod.Post, "submit", body, ct);
        // SentAt is this computer's clock, not the site's.
        var sent = new FeedbackSent((string)answer["ticket"]!, report.Title, report.Kind, report.Program.Name,
            DateTimeOffset.Now.ToString("o"), (string?)answer["statusUrl"]);
        _log?.Invoke($"feedback: sent as {sent.Ticket}");
        return sent;
    }

    /// <summary>This computer's tickets on the site, with their status and replies; none before its first report.</summary>
    public async Task<List<FeedbackTicket>> Mine(CancellationToken ct = default)
    {
        // Unregistered means no request at all, so viewing tickets never creates a key.
        if (!IsRegistered) return [];
        var answer = await Signed(HttpMethod.Get, "mine", [], ct);
        return answer["tickets"]!.Deserialize<List<FeedbackTicket>>(Web)!;
    }

    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    // A request signed with this computer's key, registering first when there is none. A site that no longer knows the key
    // gives a new one, once.
    private async Task<JsonObject> Signed(HttpMethod method, string path, byte[] body, CancellationToken ct)
    {
        // At most two passes. The second comes only after "unknown-client" on the first, when
        // Save(null) has cleared the registration and Register runs.
        for (var attempt = 0; ; attempt++)
        {
            var registration = Registration() ?? await Register(ct);
            // The site must rebuild this exact text: method, path, Unix seconds, nonce and
            // upper-case hex body hash, joined by newlines.
            var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            // 16 random bytes, 32 hex characters, fresh on each pass.
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var target = new Uri(Server, path);
            var text = $"{method.Method}\n{target.AbsolutePath}\n{time}\n{nonce}\n{Convert.ToHexString(SHA256.HashData(body))}";
            // The key is stored as base64. Only the HMAC of the text is sent.
            var signature = HMACSHA256.HashData(Convert.FromBase64String((string)registration["key"]!), Encoding.UTF8.GetBytes(text));
            // A request message can be sent only once, so each pass builds its own.
            using var request = new HttpRequestMessage(method, target);
            request.Headers.Add("X-BrameMex-Client", (string)registration["clientId"]!);
            request.Headers.Add("X-BrameMex-Time", time);
            request.Headers.Add("X-BrameMex-Nonce", nonce);
            request.Headers.Add("X-BrameMex-Signature", Convert.ToBase64String(signature));
            // A GET carries no content, but the hash of the empty body is still signed.
            if (method != HttpMethod.Get)
                request.Content = new ByteArrayContent(body) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } };
            try
            {
                return await Send(request, ct);
            }
            catch (FeedbackException e) when (e.Code == "unknown-client" && attempt == 0)
            {
                _log?.Invoke("feedback: the site no longer knows this computer's key; asking for a new one");
                // This writes JSON null for this server, which Registration reads as no
                // registration.
                Save(null);
            }
        }
    }

    /// <summary>
    /// Registering is unsigned. The whole answer, including the key, client id and any limits, is
    /// stored as it came.
    /// </summary>
    private async Task<JsonObject> Register(CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(Server, "register"))
        {
            Content = JsonContent(new JsonObject { ["program"] = Program.Name, ["version"] = Program.Version }),
        };
        var answer = await Send(request, ct);
        Save(answer);
        _log?.Invoke($"feedback: this computer is registered with {Server.Host}");
        return answer;
    }

    private static StringContent JsonContent(JsonNode node) => new(node.ToJsonString(), Encoding.UTF8, "application/json");

    private async Task<JsonObject> Send(HttpRequestMessage request, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request, ct);
        }
        catch (Exception e) when (e is HttpRequestException || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            throw new FeedbackException("unreachable", $"{Server.Host} could not be reached: {e.Message.TrimEnd('.')}.", e);
        }
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync(ct);
            JsonObject? answer = null;
            try { answer = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { }
            // A 5xx answer or a body that is not a JSON object counts as unreachable. Other
            // refusals carry the site's code, which the "unknown-client" retry depends on.
            if ((int)response.StatusCode >= 500 || answer is null)
                throw new FeedbackException("unreachable", $"{Server.Host} could not take the report just now ({(int)response.StatusCode} {response.ReasonPhrase}).");
            if (!response.IsSuccessStatusCode)
                throw new FeedbackException((string?)answer["code"] ?? response.StatusCode.ToString(),
                    (string?)answer["message"] ?? $"{Server.Host} refused the report ({(int)response.StatusCode}).");
            return answer;
        }
    }

    // client.json: this computer's registration with each server.
    private JsonObject? Registration()
    {
        try
        {
            // A missing, unreadable or broken file, or no entry for this server, all read as
            // unregistered.
            return JsonNode.Parse(File.ReadAllText(FeedbackPaths.ClientFile))?[ServerKey]?.AsObject();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private void Save(JsonObject? registration)
    {
        var file = FeedbackPaths.ClientFile;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        JsonObject all;
        // The whole file is rewritten and other servers' entries are kept; a broken file is
        // replaced.
        try { all = JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? []; }
        catch (Exception e) when (e is IOException or JsonException) { all = []; }
        // A JsonNode can belong to only one parent, so a copy is stored.
        all[ServerKey] = registration?.DeepClone();
        File.WriteAllText(file, all.ToJsonString());
        // On Unix the file is limited to its owner, after each write.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
}
