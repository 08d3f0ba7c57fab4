using Avalonia.Controls;

namespace BrameMex.AppKit.Avalonia.Feedback
{
    /// <summary>
    /// The shared "Report a problem" dialog.
    /// </summary>
    public partial class FeedbackWindow : Window
    {
    }
}
