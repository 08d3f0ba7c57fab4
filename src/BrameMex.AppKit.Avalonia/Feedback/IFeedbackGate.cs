using Avalonia.Controls;

namespace BrameMex.AppKit.Avalonia.Feedback;

/// <summary>
/// The program's say over which feedback a copy may send (for example, only registered copies may ask questions).
/// The program hands one in as <see cref="FeedbackService.Gate"/>; without one, everything is open.
/// </summary>
public interface IFeedbackGate
{
    /// <summary>Whether this copy may open a kind of report, or "mine".</summary>
    bool Allows(string what);

    /// <summary>Shows the program's own word on why it is locked, and gives that window.</summary>
    Window ShowLocked(string what);
}
