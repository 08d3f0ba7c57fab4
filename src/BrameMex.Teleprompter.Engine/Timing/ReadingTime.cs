using System.Globalization;
using System.Text.RegularExpressions;
using BrameMex.Teleprompter.Engine.Script;

namespace BrameMex.Teleprompter.Engine.Timing;

/// <summary>
/// The time estimator: word counts and reading pace.
/// Pauses are cues (<see cref="CueKind.Pause"/>); a pause without a value
/// counts as the default pause length.
/// </summary>
public static class ReadingTime
{
    /// <summary>The default pace in words per minute.</summary>
    public const double DefaultWpm = 150;

    /// <summary>
    /// A pace of zero or below gives no speaking time instead of dividing by it, and pauses are
    /// still added. For example, 300 words at 150 wpm plus 10 s of pause is 130 s.
    /// </summary>
    public static double Seconds(int words, double wpm, double pauseSeconds = 0)
        => (wpm <= 0 ? 0 : words / wpm * 60.0) + pauseSeconds;

    /// <summary>Seconds of pause cues within a block range.</summary>
    public static double PauseSeconds(ScriptDocument doc, double defaultPause, int fromBlock = 0, int toBlock = int.MaxValue)
    {
        double s = 0;
        // The count taken is clamped to the block count and never goes below 0, so a range past
        // the end or reversed adds nothing.
        foreach (var block in doc.Blocks.Skip(fromBlock).Take(Math.Max(0, Math.Min(toBlock, doc.Blocks.Count) - fromBlock)))
            foreach (var run in block.Runs)
                if (run.Cue == CueKind.Pause)
                    s += double.IsNaN(run.CueValue) ? defaultPause : run.CueValue;
        return s;
    }

    /// <summary>Words falling in [fromBlock, toBlock).</summary>
    public static int WordsIn(ScriptDocument doc, int fromBlock, int toBlock)
        => doc.Words.Count(w => w.Block >= fromBlock && w.Block < toBlock);

    /// <summary>Words per section: section i spans blocks [s.BlockIndex, next section's start or EOF).</summary>
    public static List<(Section Section, int Words, double Seconds)> Sections(ScriptDocument doc, double wpm, double defaultPause)
    {
        var result = new List<(Section, int, double)>();
        for (int i = 0; i < doc.Sections.Count; i++)
        {
            var s = doc.Sections[i];
            int from = s.BlockIndex;
            // The last section runs to the end of the document.
            int to = i + 1 < doc.Sections.Count ? doc.Sections[i + 1].BlockIndex : doc.Blocks.Count;
            int w = WordsIn(doc, from, to);
            result.Add((s, w, Seconds(w, wpm, PauseSeconds(doc, defaultPause, from, to))));
        }
        return result;
    }

    /// <summary>The pace a run of <paramref name="words"/> words finished in
    /// <paramref name="seconds"/> implies — the inverse of <see cref="Seconds"/>
    /// with pauses excluded. 0 when there is nothing to measure.</summary>
    public static double WpmFor(int words, double seconds, double pauseSeconds = 0)
    {
        double speaking = seconds - pauseSeconds;
        // Pauses that fill the whole time give 0, not a negative or infinite pace. For example,
        // 300 words in 150 s with 30 s of pause is 150 wpm.
        return speaking > 0 ? words / speaking * 60.0 : 0;
    }

    /// <summary>H:MM:SS (or M:SS under an hour).</summary>
    public static string Clock(double seconds)
    {
        if (double.IsNaN(seconds) || double.IsInfinity(seconds)) return "--:--";
        // Rounded to whole seconds and floored at 0, so 59.6 s shows as 1:00 and a negative time
        // as 0:00.
        TimeSpan t = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds)));
        return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
                                 : $"{(int)t.TotalMinutes}:{t.Seconds:00}";
    }

    /// <summary>Accepts seconds as a number, M:SS, H:MM:SS, or a form like "1h 2m 3s".</summary>
    public static double? ParseClock(string text)
    {
        text = text.Trim();
        // A plain number is tried first, so "90" is 90 seconds, not minutes.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double s))
            return s;
        string[] parts = text.Split(':');
        if (parts.Length is >= 2 and <= 3 && parts.All(p => int.TryParse(p, out _)))
        {
            double total = 0;
            // Each part multiplies the total so far by 60. For example, "1:02:03" is 3723 and
            // "2:30" is 150.
            foreach (string p in parts) total = total * 60 + int.Parse(p, CultureInfo.InvariantCulture);
            return total;
        }
        Match m = Regex.Match(text, @"^(?:(\d+)\s*h)?\s*(?:(\d+)\s*m)?\s*(?:(\d+)\s*s)?$", RegexOptions.IgnoreCase);
        // Every group is optional, so the pattern also matches empty text; requiring a group turns
        // that into null.
        if (m.Success && m.Length > 0 && (m.Groups[1].Success || m.Groups[2].Success || m.Groups[3].Success))
            return (m.Groups[1].Success ? int.Parse(m.Groups[1].Value) * 3600 : 0)
                 + (m.Groups[2].Success ? int.Parse(m.Groups[2].Value) * 60 : 0)
                 + (m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0);
        return null;
    }
}
