namespace BrameMex.AppKit.Updates;

/// <summary>One release in "What's new": its version, its date (may be empty) and what changed.</summary>
public sealed record WhatsNewEntry(string Version, string? Date, IReadOnlyList<string> Items);
