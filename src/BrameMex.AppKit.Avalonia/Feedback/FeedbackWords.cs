/*
 * Supplies the feedback screens' user-facing wording, row models and a string-match converter.
 * Text that depends on the operating system is computed once, when the type is first used. On
 * Windows, folders are shown as environment-variable paths. Elsewhere, real paths are built from
 * special folders and shortened with ~.
 */
using Avalonia.Data.Converters;

namespace BrameMex.AppKit.Avalonia.Feedback;

internal static class FeedbackWords {
    // what this system calls the computer
    public static string Pc { get; } = OperatingSystem.IsWindows() ? "PC" : OperatingSystem.IsMacOS() ? "Mac" : "computer";
    /// <summary>
    /// Static initializers run in text order, so Pc must stay declared above this line.
    /// </summary>
    public static string RemoveFromThisPc { get; } = "Remove from this " + Pc;
    public static string SystemNote { get; } = OperatingSystem.IsWindows()
        ? "The Windows and .NET versions, the processor, the memory, the graphics card and the screen size. Problems often depend on them."
        : "The macOS and .NET versions, the kind of processor and the memory. Problems often depend on them.";
    /// <summary>
    /// ClientFolder depends on this value, so it must stay declared before ClientFolder.
    /// </summary>
    public static string ClientFile { get; } = OperatingSystem.IsWindows()
        ? @"%APPDATA%\SiggySoft\Feedback\client.json"
        : Shown(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrameMex", "Feedback", "client.json"));

    // the folders we write, shown as the user knows them.
    public static string LocalFolder { get; } = OperatingSystem.IsWindows()
        ? @"%LOCALAPPDATA%\SiggySoft\Feedback"
        : Shown(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrameMex", "Feedback"));
    public static string ClientFolder { get; } = OperatingSystem.IsWindows()
        ? @"%APPDATA%\SiggySoft\Feedback"
        : Path.GetDirectoryName(ClientFile) ?? ClientFile;
    public static string OutboxFolder { get; } = OperatingSystem.IsWindows()
        ? @"%LOCALAPPDATA%\SiggySoft\Feedback\outbox"
        : LocalFolder + "/outbox";

    // A path inside the user's home folder comes back with ~ in place of the home folder.
    private static string Shown(string path)
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The length guard skips an empty or one-character home such as "/". For example, home
        // "/Users/a" and path "/Users/a/x" give "~/x".
        return home.Length > 1 && path.StartsWith(home, StringComparison.Ordinal)
            ? "~" + path.Substring(home.Length)
            : path;
    }
}

// One ticket, ready to draw.
public sealed class TicketRow
{
    public string Ticket { get; init; } = "";
    public string Title { get; init; } = "";
    public string Meta { get; init; } = "";
    public string StatusLabel { get; init; } = "";
    public string Tone { get; init; } = "waiting";
    public string? StatusUrl { get; init; }
    public List<ReplyRow> Replies { get; init; } = new();
    /// <summary>
    /// True only when StatusUrl is neither null nor empty.
    /// </summary>
    public bool HasLink => !string.IsNullOrEmpty(StatusUrl);
}

public sealed record ReplyRow(string Header, string Text);

// One held item in the outbox, ready to draw.
public sealed class OutboxRow
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Meta { get; init; } = "";
    public bool Held { get; init; }
}

/// <summary>
/// Compares with string ==, so the match is ordinal and two nulls count as equal.
/// </summary>
internal static class FeedbackConverters
{
    // true when the value equals the parameter
    public static readonly IValueConverter Is =
        new FuncValueConverter<string?, string?, bool>(
            (value, parameter) => value == parameter);
}
