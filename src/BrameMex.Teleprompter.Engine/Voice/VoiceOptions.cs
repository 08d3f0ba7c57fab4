namespace BrameMex.Teleprompter.Engine.Voice;

/// <summary>How a voice follower listens.</summary>
public sealed class VoiceOptions
{
    /// <summary>The cue follows the voice through the script; off, only commands are listened for.</summary>
    public bool Track { get; init; } = true;

    /// <summary>The recogniser listens for the script's own words (and the commands) only.</summary>
    public bool RestrictToScript { get; init; }

    /// <summary>Each script word read gets a verdict in the take log.</summary>
    public bool CheckTake { get; init; }

    /// <summary>The spoken commands to listen for; null for none.</summary>
    public VoiceCommands? Commands { get; init; }
}
