/*
 * Builds a resizable release-notes window from a version label and a list of entries, each
 * becoming a titled card with one wrapped line per item. Colours come from app theme resources
 * through a lookup that falls back to black or white when a key is missing, so the window still
 * renders without the theme. The Close button sits in a fixed bottom bar below the scrolling
 * notes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BrameMex.AppKit.Updates;
using System;
using System.Collections.Generic;

namespace BrameMex.AppKit.Avalonia;

/// <summary>The "What's new" window: one card per release entry, in the order given.</summary>
public sealed class WhatsNewWindow : Window
{
    public WhatsNewWindow(string current, IReadOnlyList<WhatsNewEntry> entries)
    {
        Title = "What's new in " + current;
        Width = 560;
        Height = 460;
        MinWidth = 380;
        MinHeight = 240;
        CanResize = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush("Bg", Brushes.Black);

        var body = new StackPanel { Margin = new Thickness(20, 16, 20, 8), Spacing = 14 };
        // With no entries the body shows a muted placeholder line instead of staying blank.
        if (entries.Count == 0)
            body.Children.Add(Line("This version has no notes.", "Ink2"));

        foreach (var e in entries)
        {
            var card = new StackPanel { Spacing = 5 };
            // The heading drops the parentheses when Date is null or empty, e.g. version 2.1 with
            // no date reads "Version 2.1".
            card.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(e.Date) ? "Version " + e.Version
                    : "Version " + e.Version + " (" + e.Date + ")",
                FontSize = 15,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brush("Ink", Brushes.White),
            });
            foreach (var item in e.Items)
                card.Children.Add(Line(item, "Ink"));
            body.Children.Add(card);
        }

        // IsDefault and IsCancel let both Enter and Escape press Close.
        var close = new Button
        {
            Content = "Close", MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right,
            IsDefault = true, IsCancel = true,
        };
        close.Classes.Add("AccentButton");
        close.Click += (_, _) => Close();

        var bar = new Border
        {
            Padding = new Thickness(20, 10, 20, 16),
            Child = close,
        };
        DockPanel.SetDock(bar, Dock.Bottom);

        // The bar is added first and docked to the bottom, so the ScrollViewer, as the last child,
        // fills the remaining height and scrolls long notes.
        Content = new DockPanel
        {
            Children =
            {
                bar,
                new ScrollViewer
                {
                    Content = body,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                },
            },
        };
        // Keyboard focus on Close once the window is open.
        Opened += (_, _) => close.Focus();
    }

    /// <summary>
    /// Shared style for note lines and the placeholder; ink is a resource key resolved through
    /// Brush, with white when it is missing.
    /// </summary>
    private static TextBlock Line(string text, string ink) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 13,
        Foreground = Brush(ink, Brushes.White),
        Margin = new Thickness(0, 0, 0, 1),
    };

    // The theme brush for the key, or the fallback when the app has no such resource.
    private static IBrush Brush(string key, IBrush fallback) =>
        Application.Current is { } app
        && app.TryGetResource(key, app.ActualThemeVariant, out var value)
        && value is IBrush b
            ? b
            : fallback;
}
