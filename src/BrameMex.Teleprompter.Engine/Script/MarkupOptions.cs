namespace BrameMex.Teleprompter.Engine.Script;

/// <summary>A delimited span, user-extensible: text between <see cref="Open"/>
/// and <see cref="Close"/> is given <see cref="Class"/>.</summary>
public sealed class DelimiterRule
{
    public string Open { get; set; } = "";
    public string Close { get; set; } = "";
    public TextClass Class { get; set; }
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// A shallow copy is enough here: every member is a string, enum or bool, so the copy shares no
    /// mutable state with the original.
    /// </summary>
    public DelimiterRule Clone() => (DelimiterRule)MemberwiseClone();
}

/// <summary>A line-leading marker: a line beginning with <see cref="Prefix"/>
/// is given <see cref="Class"/>.</summary>
public sealed class LineRule
{
    public string Prefix { get; set; } = "";
    public TextClass Class { get; set; }
    public bool Enabled { get; set; } = true;
    public LineRule Clone() => (LineRule)MemberwiseClone();
}

/// <summary>
/// Markup settings: the delimiter pairs and line-leading markers that class
/// script text, plus line-break and speaker-label handling. Both rule lists
/// are user-extensible and start from the defaults below.
/// </summary>
public sealed class MarkupOptions
{
    /// <summary>
    /// Builds a fresh list on every call, so each MarkupOptions starts with its own rules and edits
    /// to one never reach another. The parenthetical pair starts out disabled.
    /// </summary>
    public static List<DelimiterRule> DefaultDelimiters() => new()
    {
        new() { Open = "[",  Close = "]",  Class = TextClass.Direction },
        new() { Open = "{{", Close = "}}", Class = TextClass.Note },
        new() { Open = "(",  Close = ")",  Class = TextClass.Parenthetical, Enabled = false },
        new() { Open = "<<", Close = ">>", Class = TextClass.Note },
    };

    public static List<LineRule> DefaultLineRules() => new()
    {
        new() { Prefix = ">",     Class = TextClass.Note },
        new() { Prefix = "NOTE:", Class = TextClass.Note },
        new() { Prefix = "NOTES:", Class = TextClass.Note },
        new() { Prefix = "//",    Class = TextClass.Comment },
    };

    /// <summary>
    /// Copies each rule as well as the lists, so editing a clone's rules never alters this
    /// instance's rules.
    /// </summary>
    public MarkupOptions Clone() => new()
    {
        Delimiters = Delimiters.Select(d => d.Clone()).ToList(),
        LineRules = LineRules.Select(l => l.Clone()).ToList(),
        KeepLineBreaks = KeepLineBreaks, SpeakerLabels = SpeakerLabels,
    };

    public List<DelimiterRule> Delimiters { get; set; } = DefaultDelimiters();
    public List<LineRule> LineRules { get; set; } = DefaultLineRules();

    /// <summary>True keeps the source line breaks; false lets runs flow into
    /// one continuous paragraph.</summary>
    public bool KeepLineBreaks { get; set; } = true;

    /// <summary>Whether speaker lines get a label.</summary>
    public bool SpeakerLabels { get; set; } = true;
}
