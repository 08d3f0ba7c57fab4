using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(BrameMex.AppKit.Avalonia.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrameMex.AppKit.Avalonia.Tests;

// A program's application, with the Fluent theme and none of the feedback colours of its own.
public sealed class TestApp : Application
{
    /// <summary>
    /// Only the Fluent theme, so the feedback windows fall back to colours and icons of their own.
    /// </summary>
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
