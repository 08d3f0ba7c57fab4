using BrameMex.Teleprompter.Engine.Script;

namespace BrameMex.Teleprompter.Engine.Import;

/// <summary>
/// Per-run formatting seen in a source document - Word runs, RTF formatting groups or
/// Markdown emphasis. Null members mean "inherit from the enclosing level".
/// </summary>
internal readonly record struct RunFormat(
    bool? Bold = null,
    bool? Italic = null,
    bool? Underline = null,
    bool? Strike = null,
    bool? Highlight = null,
    bool? Hidden = null,
    bool? Caps = null,
    string? Color = null)
{
    /// <summary>This format laid over a more general one.</summary>
    public RunFormat Over(RunFormat top) => new(
        top.Bold ?? Bold, top.Italic ?? Italic, top.Underline ?? Underline,
        top.Strike ?? Strike, top.Highlight ?? Highlight, top.Hidden ?? Hidden,
        top.Caps ?? Caps, top.Color ?? Color);

    public InlineStyle ToStyle(string? defaultColor = null)
    {
        RunStyle styles = RunStyle.None;
        // Only an explicit true sets a flag. Null (inherited and never set) and false both leave
        // the style off.
        if (Bold == true) styles |= RunStyle.Bold;
        if (Italic == true) styles |= RunStyle.Italic;
        if (Underline == true) styles |= RunStyle.Underline;
        if (Strike == true) styles |= RunStyle.Strike;
        if (Highlight == true) styles |= RunStyle.Highlight;
        // Empty colours and colours matching defaultColor, ignoring case, become null, so text in
        // the default colour carries no explicit colour.
        string? color = string.IsNullOrEmpty(Color)
            || string.Equals(Color, defaultColor, StringComparison.OrdinalIgnoreCase) ? null : Color;
        return new InlineStyle(styles, color);
    }
}
