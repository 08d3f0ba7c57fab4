using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Layout;
using Avalonia.Media;
using System.Threading.Tasks;

namespace BrameMex.AppKit.Avalonia.Feedback;

/// <summary>
/// A centered confirmation window in place of a system message box — question icon, the text on
/// the right, Yes/No on the bottom right, Yes first.
/// </summary>
internal sealed class FeedbackDialog : Window
{
    private FeedbackDialog(string text, string title)
    {
        FeedbackTheme.Prepare(this);
        Title = title;
        // The window takes its size from its content; the text is capped at 420 wide so long
        // questions wrap instead of widening it.
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontSize = 13;
        FeedbackTheme.UseResource(this, BackgroundProperty, "Bg");
        FeedbackTheme.UseResource(this, ForegroundProperty, "Ink");
        FeedbackTheme.UseResource(this, FontFamilyProperty, "UiFont");

        // The question icon, filled with the accent colour.
        var icon = new Path { Width = 26, Height = 26, Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top };
        FeedbackTheme.UseResource(icon, Path.DataProperty, "IconFeedbackQuestion");
        FeedbackTheme.UseResource(icon, Shape.FillProperty, "Accent");
        DockPanel.SetDock(icon, Dock.Left);

        var yes = new Button { Content = "Yes", MinWidth = 86, Margin = new Thickness(0, 0, 8, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center };

        // No is both default and cancel, so Enter and Escape each answer No.
        var no = new Button { Content = "No", MinWidth = 86, IsDefault = true, IsCancel = true,
            HorizontalContentAlignment = HorizontalAlignment.Center };

        // Close(true) is the result ShowDialog<bool> hands back; closing from the title bar gives
        // false.
        yes.Click += (_, _) => Close(true);
        no.Click += (_, _) => Close(false);

        // Yes first, No last.
        var row = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        row.Children.Add(yes);
        row.Children.Add(no);
        DockPanel.SetDock(row, Dock.Bottom);

        // DockPanel lays children out in the order added: the row first spans the whole bottom,
        // the icon takes the left, and the text, added last, fills the rest.
        var content = new DockPanel();
        content.Children.Add(row);
        content.Children.Add(icon);
        content.Children.Add(new TextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 420,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var frame = new Border
        {
            Padding = new Thickness(22, 18, 22, 18),
            Child = content,
        };
        FeedbackTheme.UseResource(frame, Border.BackgroundProperty, "Bg");
        Content = frame;

        // Focus goes to No, so Enter can't say Yes.
        Opened += (_, _) => no.Focus();
    }

    /// <summary>Shows the confirmation and resumes with whether Yes was chosen.</summary>
    public static Task<bool> Ask(Window owner, string text, string title) =>
        new FeedbackDialog(text, title).ShowDialog<bool>(owner);
}
