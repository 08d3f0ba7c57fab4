using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrameMex.AppKit.Avalonia.Feedback;

public sealed record FeedbackPicture(string Name, byte[] Png);

/// <summary>
/// Captures the app's own windows for the feedback report — pictures come from the app alone,
/// never the whole screen. Held as PNG straight off the renderer.
/// </summary>
public static class FeedbackPictures
{
    /// <summary>Each visible window of the app as a picture; the feedback windows themselves aren't shots.</summary>
    public static IReadOnlyList<FeedbackPicture> OpenWindows()
    {
        var shots = new List<FeedbackPicture>();
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
            return shots;

        // A copy of the window list is walked, so windows opening or closing meanwhile don't
        // change what is iterated.
        foreach (var window in lifetime.Windows.ToList())
        {
            if (!window.IsVisible || window is FeedbackWindow
                || window is MyFeedbackWindow || window is FeedbackPrivacyWindow or FeedbackDialog)
                continue;

            var png = Capture(window);
            if (png != null)
                shots.Add(new FeedbackPicture(
                    SafeName(string.IsNullOrEmpty(window.Title) ? "window" : window.Title!) + ".png", png));
        }
        return shots;
    }

    /// <summary>One window as a PNG, rendered from the window itself rather than grabbed from
    /// the screen, on its own background so transparent corners come out flat.</summary>
    public static byte[]? Capture(Window w)
    {
        // Bounds are rounded up and rendered at 96 dpi, one pixel per unit: 800.4 × 600 gives 801
        // × 600; a zero size gives no picture.
        var pw = (int)Math.Ceiling(w.Bounds.Width);
        var ph = (int)Math.Ceiling(w.Bounds.Height);
        if (pw <= 0 || ph <= 0) return null;

        var size = new PixelSize(pw, ph);
        var dpi = new Vector(96, 96);
        var all = new Rect(0, 0, pw, ph);

        using var drawn = new RenderTargetBitmap(size, dpi);
        drawn.Render(w);                      // the window, its corners still transparent
        using var backed = new RenderTargetBitmap(size, dpi);
        using (var ctx = backed.CreateDrawingContext())
        {
            // A window without a background is backed with black.
            ctx.FillRectangle(w.Background ?? Brushes.Black, all);   // the window's background, flat
            ctx.DrawImage(drawn, all);                     // beneath the window's own picture
        }
        return Encode(backed, null);
    }

    /// <summary>The visual as a live brush, unscaled from its top-left corner, cut to the given size.</summary>
    public static VisualBrush WholeOf(Visual root, int width, int height) =>
        new(root)
        {
            Stretch = Stretch.None,
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top,
            SourceRect = new RelativeRect(0, 0, width, height, RelativeUnit.Absolute),
        };

    /// <summary>The picture itself when it fits, else progressively smaller JPEGs — null when
    /// even the smallest is too big, meaning leave it out of the report whole.</summary>
    public static (string Name, byte[] Bytes)? Fit(string name, byte[] picture, long budget)
    {
        if (picture.Length <= budget)
            return (name, picture);
        Bitmap bmp;
        try { bmp = new Bitmap(new MemoryStream(picture)); }
        catch (Exception) { return null; }   // unreadable: leave it out, not the report
        using (bmp)
        {
            var jpgName = Path.ChangeExtension(name, ".jpg");
            var jpg = Encode(bmp, 85);
            // Tries scales 0.75, 0.60, 0.45 and 0.30 of the original (not of the last try) until
            // one fits; 2000 × 1000 at 0.45 is 900 × 450, and no side drops below one pixel.
            for (var scale = 0.75; jpg.Length > budget && scale >= 0.2; scale -= 0.15)
            {
                var small = new PixelSize(
                    Math.Max(1, (int)Math.Round(bmp.PixelSize.Width * scale)),
                    Math.Max(1, (int)Math.Round(bmp.PixelSize.Height * scale)));
                using var scaled = bmp.CreateScaledBitmap(small, BitmapInterpolationMode.HighQuality);
                jpg = Encode(scaled, 80);
            }
            // Null when even the 0.30 JPEG exceeds the budget.
            return jpg.Length > budget ? null : (jpgName, jpg);
        }
    }

    /// <summary>The stored picture as a small bitmap for the preview thumbnail, or null when it isn't readable.</summary>
    public static Bitmap? Thumbnail(byte[] bytes)
    {
        // Decoded straight to 120 pixels wide.
        try { return Bitmap.DecodeToWidth(new MemoryStream(bytes), 120); }
        catch (Exception) { return null; }   // a corrupt shot shows no thumbnail
    }

    private static byte[] Encode(Bitmap src, int? jpegQuality)
    {
        using var ms = new MemoryStream();
        if (jpegQuality is { } q)
            src.Save(ms, new JpegBitmapEncoderOptions { Quality = q });
        else
            src.Save(ms, new PngBitmapEncoderOptions());
        return ms.ToArray();
    }

    private static readonly char[] Bad = "\"<>|:*?\\/".ToCharArray();
    private static string SafeName(string title)
    {
        // Control characters and characters not allowed in file names become spaces; the result is
        // cut to 60 characters and trimmed, so a title made only of such characters leaves just
        // ".png".
        var safe = new string(title.Select(c => c < ' ' || Bad.Contains(c) ? ' ' : c).ToArray()).Trim();
        return safe.Length <= 60 ? safe : safe[..60].Trim();
    }
}
