// A program's part in feedback: a main window of its own, a FeedbackService for it, the menu that opens each window, and the
// outbox sent at start. Point it at the site's stand-in with BRAMEMEX_FEEDBACK_URL.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using BrameMex.AppKit.Avalonia;
using BrameMex.AppKit.Avalonia.Feedback;
using BrameMex.AppKit.Feedback;
using BrameMex.AppKit.Updates;
using BrameMex.Teleprompter.Engine.Voice;

// Starts a desktop Avalonia app with a dark Fluent theme whose single window carries a Feedback
// menu. One FeedbackService is built once the framework is ready, and every menu item calls into
// it; the outbox send comes last, after the window is set as main.
AppBuilder.Configure<ExampleApp>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);

sealed class ExampleApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // The cast holds because the app was started with the classic desktop lifetime; any other
        // lifetime would throw here.
        var desktop = (IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!;
        var main = new Window { Title = "Feedback example", Width = 640, Height = 420 };
        EngineLog.Write("feedback example: started");
        // LogFile and Owner are passed as callbacks, so EngineLog.File and main are read each time
        // they are called, not once here.
        var feedback = new FeedbackService(new FeedbackOptions
        {
            Program = new FeedbackProgram("Feedback example", "1.0.0", "100"),
            LogFile = () => EngineLog.File,
            Owner = () => main,
            Log = EngineLog.Write,
        });
        var menu = new Menu();
        var items = new MenuItem { Header = "_Feedback" };
        // Each loop pass gets its own kind variable, so every captured lambda opens the kind of
        // its own menu item.
        foreach (var kind in FeedbackKinds.All)
            items.Items.Add(Item(FeedbackKinds.Label(kind), () => feedback.Open(kind)));
        items.Items.Add(new Separator());
        items.Items.Add(Item("My feedback", () => feedback.OpenMine()));
        items.Items.Add(Item("What is sent and why", () => feedback.OpenPrivacy()));
        items.Items.Add(Item("What's new", () => new WhatsNewWindow("1.0.0",
        [
            new WhatsNewEntry("1.0.0", "2026-12-10", ["Feedback from every window", "My feedback lists your reports and the replies"]),
            new WhatsNewEntry("0.9.0", "2026-11-02", ["The first try-out"]),
        ]).Show(main)));
        menu.Items.Add(items);
        var panel = new DockPanel();
        // The menu docks to the top; the text block, added last, fills the space that remains.
        DockPanel.SetDock(menu, Dock.Top);
        panel.Children.Add(menu);
        panel.Children.Add(new TextBlock { Text = "A program that sends feedback.", Margin = new Thickness(20) });
        main.Content = panel;
        desktop.MainWindow = main;
        feedback.SendOutboxAtStart();
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Wraps an action as a menu item whose Click ignores sender and arguments and just runs it.
    /// </summary>
    private static MenuItem Item(string header, Action open)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => open();
        return item;
    }
}
