namespace BrameMex.Teleprompter.Engine.Script;

/// <summary>What a run of text is in the script: spoken, or one of the kinds the reader sees but does not say.</summary>
public enum TextClass
{
    Spoken,
    Heading,
    Direction,
    Note,
    Parenthetical,
    Comment,
    Speaker,
}

/// <summary>A run's character styling.</summary>
[Flags]
public enum RunStyle
{
    /// <summary>
    /// Each style is its own bit, so a run can carry several at once; None is the empty set.
    /// </summary>
    None = 0,
    Bold = 1,
    Italic = 2,
    Underline = 4,
    Strike = 8,
    Highlight = 16,
    Mono = 32,
}

/// <summary>Which cue a run stands for.</summary>
public enum CueKind
{
    /// <summary>
    /// A run that stands for no cue.
    /// </summary>
    None,
    Pause,
    Stop,
    Speed,
    Mark,
}

/// <summary>Which block a block is.</summary>
public enum BlockKind
{
    Paragraph,
    Heading,
    ListItem,
    Lines,
    SlideBreak,
}
