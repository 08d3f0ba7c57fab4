using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrameMex.AppKit.Feedback;

/// <summary>A report as the site takes it: JSON, each file's bytes in base64.</summary>
public static class FeedbackJson
{
    /// <summary>How a report is written out for the preview, the size check and the site alike: its text as UTF-8 itself, not as
    /// \u escapes.</summary>
    public static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Copies Options, so the preview escapes text exactly as the sent report does.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new(Options) { WriteIndented = true };

    /// <summary>
    /// With bytes false, each file shows a readable size instead of its content. That output is
    /// only for the preview, since FromJson needs "bytes".
    /// </summary>
    public static JsonObject ToJson(FeedbackReport r, bool bytes = true) => new()
    {
        ["kind"] = r.Kind,
        ["title"] = r.Title,
        ["body"] = r.Body,
        ["program"] = new JsonObject { ["name"] = r.Program.Name, ["version"] = r.Program.Version, ["build"] = r.Program.Build },
        ["email"] = r.Email,
        ["allowContact"] = r.AllowContact,
        ["system"] = r.SystemInfo is { } s ? JsonSerializer.SerializeToNode(s) : null,
        ["log"] = r.Log,
        ["license"] = r.License?.DeepClone(),
        ["writtenAt"] = r.WrittenAt.ToString("o"),
        ["tries"] = r.Tries,
        ["attachments"] = new JsonArray(r.Attachments.Select(a => (JsonNode)new JsonObject
        {
            ["name"] = a.Name,
            ["contentType"] = a.ContentType,
            [bytes ? "bytes" : "size"] = bytes ? Convert.ToBase64String(a.Bytes) : FeedbackClient.Size(a.ByteCount),
        }).ToArray()),
    };

    /// <summary>
    /// Missing program, name, version, build, kind, title, writtenAt or attachments throw. Missing
    /// body, allowContact and tries default to "", false and 1. contentType is not read back.
    /// </summary>
    public static FeedbackReport FromJson(JsonObject j)
    {
        var program = j["program"]!.AsObject();
        return new FeedbackReport
        {
            Program = new FeedbackProgram((string)program["name"]!, (string)program["version"]!, (string)program["build"]!),
            Kind = (string)j["kind"]!,
            Title = (string)j["title"]!,
            Body = (string?)j["body"] ?? "",
            Email = (string?)j["email"],
            AllowContact = (bool?)j["allowContact"] ?? false,
            SystemInfo = j["system"]?.Deserialize<FeedbackSystem>(),
            Log = (string?)j["log"],
            License = j["license"]?.AsObject().DeepClone().AsObject(),
            WrittenAt = DateTimeOffset.Parse((string)j["writtenAt"]!, CultureInfo.InvariantCulture),
            Tries = (int?)j["tries"] ?? 1,
            Attachments = j["attachments"]!.AsArray().Select(a =>
                FeedbackAttachment.FromBytes((string)a!["name"]!, Convert.FromBase64String((string)a["bytes"]!))).ToList(),
        };
    }

    /// <summary>The whole report as it will be sent, each file shown as its size and kind.</summary>
    public static string Preview(FeedbackReport report) => ToJson(report, bytes: false).ToJsonString(Indented);
}
