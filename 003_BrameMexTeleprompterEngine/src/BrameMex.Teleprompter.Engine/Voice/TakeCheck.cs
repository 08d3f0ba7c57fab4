namespace BrameMex.Teleprompter.Engine.Voice;

public sealed record TakeEvent(double Seconds, DateTime At, string Kind, string Text, int Word);
