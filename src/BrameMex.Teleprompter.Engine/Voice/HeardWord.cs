namespace BrameMex.Teleprompter.Engine.Voice;

/// <summary>One word the recogniser heard, with its start and end in seconds and how sure it was (0 to 1).</summary>
public sealed record HeardWord(string Word, double Start, double End, double Confidence);
