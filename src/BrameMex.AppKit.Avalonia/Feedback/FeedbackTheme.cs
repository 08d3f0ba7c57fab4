using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace BrameMex.AppKit.Avalonia.Feedback;

/// <summary>
/// Style for feedback's windows in an Avalonia app.
/// </summary>
/// <remarks>
/// Each window of feedback gets our icons, our styles and any colour the app's own
/// resources lack. The app's own colours and style classes win over ours.
///
/// The title bar on Windows is coloured to match once a window is open, and an app
/// can call this again after a theme change.
///
/// 	FeedbackTheme.ColourTitleBar(myWindow);
/// </remarks>
public static class FeedbackTheme
{
	/// <summary>
	/// FeedbackIcons.axaml.
	/// </summary>
	public static Uri IconsUri { get; } = new("avares://BrameMex.AppKit.Avalonia/Feedback/FeedbackIcons.axaml", UriKind.Absolute);

	/// <summary>
	/// FeedbackTheme.axaml, the styles.
	/// </summary>
	public static Uri StylesUri { get; } = new("avares://BrameMex.AppKit.Avalonia/Feedback/FeedbackTheme.axaml", UriKind.Absolute);

	/// <summary>
	/// The resource names the feedback windows use.
	/// </summary>
	public static readonly IReadOnlyList<string> Keys =
	[
		"Bg", "Surface", "Surface2", "Surface3", "Line",
		"Ink", "Ink2", "Ink3",
		"Accent", "AccentDark", "Ok", "Warn", "RecordDark",
		"UiFont", "MonoFont",
		"Card", "CardTitle", "Caption", "AccentButton", "BaseButton", "ButtonText",
	];

	/// <summary>
	/// One cached load, for the app's own use; Prepare loads its own copy for each window instead.
	/// </summary>
	static ResourceDictionary? _icons;

	/// <summary>
	/// The icon glyph collection, loaded once.
	/// </summary>
	public static ResourceDictionary Icons
		=> _icons ??= LoadIcons();

	static ResourceDictionary LoadIcons()
		=> (ResourceDictionary)AvaloniaXamlLoader.Load(IconsUri)!;

	/// <summary>
	/// Runs on a new window before its XAML is loaded, so the icons, fallback colours and styles
	/// are already in place when its controls are made.
	/// </summary>
	internal static void Prepare(Window w)
	{
		// Our own icons ride along for every window of feedback, as the window's own
		// resources.
		w.Resources.MergedDictionaries.Add(LoadIcons());

		// Each colour is the app's own resource, looked up the way Avalonia would, or
		// one of ours.
		var app = Application.Current;
		// With no application there is no variant to ask for, and Dark is assumed.
		var variant = app?.ActualThemeVariant ?? ThemeVariant.Dark;

		// A fallback goes into the window only for a key the app cannot resolve, so an app colour
		// is never hidden by ours.
		foreach (var (key, fallback) in Fallbacks())
			if (app is null || !app.TryGetResource(key, variant, out _))
				w.Resources[key] = fallback;

		// The styles. Ours whose classes the app's styling also names are dropped, and
		// the app's win.
		var appClasses = AppStyleClasses();
		// The styles are loaded again for each window, because each style is moved out of this
		// load into the window.
		if (AvaloniaXamlLoader.Load(StylesUri) is Styles ours)
			foreach (var style in ours.ToList())
				if (style is Style { Selector: { } selector } && !ClassesIn(selector.ToString()!).Any(appClasses.Contains))
				{
					// A style can have only one parent, so it leaves ours before it joins the
					// window's.
					ours.Remove(style);
					w.Styles.Add(style);
				}

		// The window's own theme variant follows how dark the background is.
		if (Lookup(w, "Bg") is ISolidColorBrush bg)
			w.RequestedThemeVariant = IsDark(bg.Color) ? ThemeVariant.Dark : ThemeVariant.Light;

		// And the title bar once the window is open.
		w.Opened += (_, _) => ColourTitleBar(w);
	}

	internal static void UseResource(Control c, AvaloniaProperty property, string key)
		=> c.Bind(property, c.GetResourceObservable(key));

	internal static object? Lookup(Window w, string key)
		=> w.Resources.TryGetResource(key, w.ActualThemeVariant, out var own) ? own
		: Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var theirs) ? theirs
		: null;

	/// <summary>
	/// Luma with the Rec. 709 weights, dark below half of 255. Our "Bg" #0F1318 gives 0.2126*15 +
	/// 0.7152*19 + 0.0722*24 ≈ 18.5, so it is dark; white gives 255.
	/// </summary>
	static bool IsDark(Color c)
		=> 0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B < 128;

	static IImmutableSolidColorBrush B(string hex)
		=> new ImmutableSolidColorBrush(Color.Parse(hex));

	static IEnumerable<(string Key, object Value)> Fallbacks()
	{
		yield return ("Bg", B("#0F1318"));
		yield return ("Surface", B("#171C23"));
		yield return ("Surface2", B("#1F2630"));
		yield return ("Surface3", B("#28313D"));
		yield return ("Line", B("#2E3845"));
		yield return ("Ink", B("#E7ECF3"));
		yield return ("Ink2", B("#A3AFBF"));
		yield return ("Ink3", B("#6F7B8C"));
		yield return ("Accent", B("#4DA3FF"));
		yield return ("AccentDark", B("#2B7FD8"));
		yield return ("Ok", B("#3DD68C"));
		yield return ("Warn", B("#F0A23B"));
		yield return ("RecordDark", B("#B9363A"));
		yield return ("UiFont", OperatingSystem.IsWindows()
			? new FontFamily("Segoe UI Variable Text, Segoe UI")
			: FontFamily.Default);
		yield return ("MonoFont", new FontFamily(OperatingSystem.IsWindows()
			? "Cascadia Mono, Consolas"
			: "Menlo, Monaco"));
	}

	// One selector, the classes of it, a leading name like "Card:nth-child(even)/template/..."
	// or "Window" to none. It is the test of whether one of ours is needed.
	static readonly Regex HeadPart = new(@"^[^:/\s>]+", RegexOptions.Compiled);
	static readonly Regex ClassPart = new(@"\.([A-Za-z_][\w-]*)", RegexOptions.Compiled);

	static IEnumerable<string> ClassesIn(string selector)
		=> selector.Split(',').SelectMany(part =>
			ClassPart.Matches(HeadPart.Match(part.Trim()).Value).Select(m => m.Groups[1].Value));

	// Every class the app's styling names, anywhere in it.
	static HashSet<string> AppStyleClasses()
	{
		var names = new HashSet<string>(StringComparer.Ordinal);

		if (Application.Current is { } app)
			Walk(app.Styles, names, 0);

		return names;
	}

	static void Walk(IStyle style, HashSet<string> names, int depth)
	{
		// Caps the walk at 33 levels, however deep or circular the includes go.
		if (depth > 32) return;

		if (style is Style { Selector: { } selector })
			names.UnionWith(ClassesIn(selector.ToString()!));

		IReadOnlyList<IStyle> children;
		try
		{
			// Loading an include can throw; a failing include then adds no classes, and the walk
			// goes on elsewhere.
			children = style is StyleInclude include
				? include.Loaded is { } loaded ? new[] { loaded } : Array.Empty<IStyle>()
				: style.Children;
		}
		catch
		{
			return;
		}

		foreach (var child in children)
			Walk(child, names, depth + 1);
	}

	/// <summary>
	/// Whether any of it is on screen. A window whose place has gone from under it
	/// is coming back to a monitor that is not there, and must come up somewhere it is.
	/// </summary>
	internal static bool OnAScreen(Window w)
	{
		if (!w.IsVisible || w.WindowState == WindowState.Minimized)
			return false;

		var scale = w.DesktopScaling > 0 ? w.DesktopScaling : 1;
		// Bounds are in device-independent units and screens in pixels. 400×300 at 1.5 makes
		// 600×450. At least 1×1, so an unmeasured window still has a rectangle to test.
		var size = new PixelSize(Math.Max(1, (int)Math.Ceiling(w.Bounds.Width * scale)), Math.Max(1, (int)Math.Ceiling(w.Bounds.Height * scale)));
		var rect = new PixelRect(w.Position, size);

		try
		{
			return w.Screens.All.Any(s => s.Bounds.Intersects(rect));
		}
		catch
		{
			// When the screens cannot be read, the window counts as on a screen, so the close
			// question is still asked.
			return true;
		}
	}

	// The title bar, which Windows draws for the window.
	const int CaptionColor = 35;
	const int TextColor = 36;

	/// <summary>
	/// Windows' title bar is coloured to the window's own, or if it cannot be, nothing is done.
	/// </summary>
	public static void ColourTitleBar(Window w)
	{
		// Returning here keeps dwmapi.dll from being loaded on any other system.
		if (!OperatingSystem.IsWindows())
			return;

		try
		{
			// A window with no native handle yet, such as one not yet shown, is left alone.
			if (w.TryGetPlatformHandle()?.Handle is not { } hwnd || hwnd == 0)
				return;

			if (Lookup(w, "Bg") is not ISolidColorBrush bg || Lookup(w, "Ink") is not ISolidColorBrush ink)
				return;

			// A COLORREF is 0x00BBGGRR, with alpha dropped. #0F1318 becomes 0x0018130F. << binds
			// tighter than |.
			var caption = bg.Color.R | bg.Color.G << 8 | bg.Color.B << 16;
			DwmSetWindowAttribute(hwnd, CaptionColor, ref caption, sizeof(int));

			var text = ink.Color.R | ink.Color.G << 8 | ink.Color.B << 16;
			DwmSetWindowAttribute(hwnd, TextColor, ref text, sizeof(int));
		}
		catch
		{
		}
	}

	[DllImport("dwmapi.dll")]
	static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
}
