namespace BrameMex.AppKit.Setup;

/// <summary>One line of an app's setup dialog: what it is about, where it stands, and the control that fixes or manages it, if any.</summary>
public sealed record SetupItem(string Id, SetupGroup Group, SetupStatus Status, string Title, string Detail, SetupFix? Fix = null)
{
    /// <summary>Set when the line is worth a notice of its own; a notice with the same key is shown once.</summary>
    public string? NoticeKey { get; init; }
}

/// <summary>A control on a setup line: its label and the id of the action it starts.</summary>
public sealed record SetupFix(string Label, string Id);

/// <summary>Which part of the setup dialog a line stands in.</summary>
public enum SetupGroup
{
    Settings,
}

/// <summary>Where a setup line stands.</summary>
public enum SetupStatus
{
    /// <summary>Not active.</summary>
    Off,
    /// <summary>Busy now.</summary>
    Work,
    /// <summary>All is well.</summary>
    Ok,
    /// <summary>An update is waiting.</summary>
    Update,
}
