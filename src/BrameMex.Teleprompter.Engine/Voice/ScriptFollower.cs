using BrameMex.Teleprompter.Engine.Script;

namespace BrameMex.Teleprompter.Engine.Voice;

public sealed class ScriptFollower
{
    readonly string[] _script;
    public const int WholeSearchWords = 20000;

    public ScriptFollower(IReadOnlyList<string> scriptWords) => _script = scriptWords.ToArray();

    public int Committed { get; private set; } = -1;
    public int Position { get; private set; } = -1;
    public int LookAhead { get; set; } = 60;

    public int Count => _script.Length;

    public void SetPosition(int word)
    {
        // -1 means before the first word. Both marks move, so the next hearing expects word + 1.
        Position = Committed = Math.Clamp(word, -1, _script.Length - 1);
    }

    public string[] ScriptWords(int from, int count) =>
        _script.Skip(Math.Max(0, from)).Take(Math.Max(0, count)).ToArray();

    public bool Hear(string text, bool final) => Hear(Tokens(text), final);

    public bool Hear(string[] heard, bool final)
    {
        if (heard.Length == 0 || _script.Length == 0) return false;
        // Only the last 16 heard words are aligned. A growing partial result then costs the same
        // each time.
        var key = heard.Length > 16 ? heard[^16..] : heard;
        var expected = Committed + 1;
        var near = new Window(Math.Max(0, expected - 8),
                              Math.Min(_script.Length, expected + LookAhead + heard.Length),
                              2, 1.4);
        // The end expected if reading went on exactly. Example: Committed 99 with 5 heard words
        // gives 104. Partial results search the whole script only when it has at most
        // WholeSearchWords words.
        var fit = Choose(key, near, expected + heard.Length - 1,
                         whole: final || _script.Length <= WholeSearchWords)?.Fit.End
               ?? FirstWords(key, expected) ?? -1;
        if (fit < 0)
        {
            if (final) EngineLog.Write($"voice: no match for \"{string.Join(' ', heard)}\" near word {expected}");
            return false;
        }
        var before = Position;
        Position = fit;
        // Only final results commit. The next partial result still anchors at Committed + 1, so a
        // revised hypothesis realigns from the same place.
        if (final) Committed = fit;
        return Position != before;
    }

    // Judges each heard word against the script word it aligns to and writes the verdict into the
    // take. Pending script words skipped before the first aligned word are marked missed.
    public bool Check(IReadOnlyList<HeardWord> heardWords, TakeCheck take)
    {
        var tokens = heardWords.Select(h => (Clean: MarkupParser.Normalize(h.Word.AsSpan()), h))
                               .Where(h => h.Clean.Length > 0).ToList();
        if (tokens.Count == 0 || _script.Length == 0) return false;

        var heard = tokens.Select(h => h.Clean).ToArray();
        var expected = Committed + 1;
        var expectedEnd = expected + heard.Length - 1;
        var path = Choose(heard, new Window(Math.Max(0, expected - 10),
                                            Math.Min(_script.Length, expected + LookAhead + heard.Length * 2),
                                            2, 1.4),
                          expectedEnd) is { Window: var w }
            ? AlignPath(heard, w.From, w.To, expectedEnd, w.MinMatched, w.MinScore)
            : FirstWordsPath(heard, expected);
        if (path is null) return false;
        var first = path.Where(step => step.Script >= 0).Select(step => step.Script).DefaultIfEmpty(-1).Min();
        var last = path.Where(step => step.Script >= 0).Select(step => step.Script).DefaultIfEmpty(-1).Max();
        if (first < 0) return false;

        var start = tokens[0].h.Start;
        // Only gaps up to 200 words are marked missed, and only words still Pending. A longer jump
        // leaves the skipped words untouched.
        if (first > expected && first - expected <= 200)
            for (var s = expected; s < first; s++)
                if (take[s] == WordVerdict.Pending) take.Set(s, WordVerdict.Missed, null, start);

        foreach (var (script, heardAt, score) in path)
        {
            if (script < 0) continue;
            if (heardAt < 0) { take.Set(script, WordVerdict.Missed, null, start); continue; }
            var h = tokens[heardAt].h;
            // Exact (1) or close spelling (0.7) is Correct, and a clipped prefix (0.6) is Slurred.
            // A forced pair with no similarity is Slurred if the edit ratio reaches 0.6 or the
            // recognizer was unsure, otherwise Wrong.
            WordVerdict verdict = score >= 0.7 ? WordVerdict.Correct
                                 : score > 0 ? WordVerdict.Slurred
                                 : Ratio(tokens[heardAt].Clean, _script[script]) >= 0.6 || h.Confidence < 0.5
                                     ? WordVerdict.Slurred : WordVerdict.Wrong;
            take.Set(script, verdict, tokens[heardAt].Clean, h.Start);
        }
        // Check always commits, moving both marks to the last aligned script word.
        Position = Committed = last;
        return true;
    }

    // Takes the near span when it matches at least half the heard words (or when a whole-script
    // search is not allowed). Otherwise the whole script is searched, and that result wins when
    // the near span found nothing or it matches at least three more words.
    (Fit Fit, Window Window)? Choose(string[] heard, Window near, int expected, bool whole = true)
    {
        var local = Best(heard, near, expected);
        if (local is { } first && (first.Matched * 2 >= heard.Length || !whole))
            return (first, near);
        if (!whole) return null;
        // A jump anywhere in the script needs four close matches and a score of 3.2, not the near
        // window's two and 1.4.
        var far = Best(heard, new Window(0, _script.Length, 4, 3.2), expected);
        return far is { } second && (local is not { } chosen || second.Matched >= chosen.Matched + 3)
            ? (second, new Window(Math.Max(0, second.End - heard.Length * 3 - 20), second.End + 1, 4, 3.2))
            : local is { } fallback ? (fallback, near) : null;
    }

    // Local alignment of the heard words against the span, keeping two rolling columns. A pair
    // scores its similarity (or -0.6), skipping a heard word costs 0.35 (a filler 0.05) and
    // skipping a script word 0.3 (a short word 0.1). The best end is nudged toward the expected word.
    Fit? Best(string[] heard, Window w, int expected)
    {
        var m = heard.Length;
        var n = w.To - w.From;
        if (n <= 0 || m == 0) return null;
        var prev = new double[m + 1]; var cur = new double[m + 1];
        var prevHits = new int[m + 1]; var curHits = new int[m + 1];
        var drops = heard.Select(h => Fillers.Contains(h) ? 0.05 : 0.35).ToArray();
        Fit? best = null;
        var bestKey = double.MinValue;
        for (var j = 1; j <= n; j++)
        {
            var symbol = _script[w.From + j - 1];
            var skip = ShortWords.Contains(symbol) ? 0.1 : 0.3;
            for (var i = 1; i <= m; i++)
            {
                var similarity = Similarity(heard[i - 1], symbol);
                var pair = prev[i - 1] + (similarity > 0 ? similarity : -0.6);
                var heardSkip = cur[i - 1] - drops[i - 1];
                var scriptSkip = prev[i] - skip;
                // Clamping at zero lets an alignment start at any heard or script word. cur[0] and
                // prev[0] stay zero for the same reason.
                cur[i] = Math.Max(0, Math.Max(pair, Math.Max(heardSkip, scriptSkip)));
                // Hits follow the branch that produced the score, tried in the same order (pair,
                // heard skip, script skip) as Table. This keeps Best and AlignPath agreeing on
                // matched counts.
                curHits[i] = cur[i] == 0 ? 0
                    : cur[i] == pair ? prevHits[i - 1] + (similarity >= 0.6 ? 1 : 0)
                    : cur[i] == heardSkip ? curHits[i - 1]
                    : prevHits[i];
            }
            // The score only counts alignments that reach the last heard word. Each word of
            // distance from the expected end costs 0.01, so of two equal repeats 50 words apart
            // the nearer wins by 0.5. On a tie the strict > keeps the earliest column.
            var key = cur[m] - 0.01 * Math.Abs(w.From + j - 1 - expected);
            if (key > bestKey) { bestKey = key; best = new Fit(w.From + j - 1, cur[m], curHits[m]); }
            (prev, cur) = (cur, prev);
            (prevHits, curHits) = (curHits, prevHits);
        }
        // Thresholds are checked only on the best-keyed end. A weaker end that would pass is not
        // tried.
        return best is { Score: var score, Matched: var matched } && score >= w.MinScore && matched >= w.MinMatched
            ? best : null;
    }

    // End word when up to two heard words equal the script words starting at the anchor;
    // a single word shorter than three letters does not count.
    int? FirstWords(string[] tail, int anchor)
    {
        // A single heard word can never reach the near window's two matches. This exact match is
        // how one-word results advance.
        if (tail.Length > 2 || anchor >= _script.Length) return null;
        for (var i = 0; i < tail.Length; i++)
            if (anchor + i >= _script.Length || _script[anchor + i] != tail[i]) return null;
        // One word under three letters repeats too often to place.
        return tail.Length == 1 && tail[0].Length < 3 ? null : anchor + tail.Length - 1;
    }

    /// <summary>
    /// Score 1.0 makes Check mark these words Correct.
    /// </summary>
    List<(int Script, int Heard, double Score)>? FirstWordsPath(string[] heard, int anchor) =>
        FirstWords(heard, anchor) is { } end
            ? Enumerable.Range(0, heard.Length)
                        .Select(i => (Script: anchor + i, Heard: i, Score: 1.0)).ToList()
            : null;

    // Full alignment table over the script span, with the step taken at each cell. Row i is
    // heard word i - 1, column j is script word from + j - 1.
    (double[,] Score, int[,] Hits, Step[,] Step, double[,] Similarity) Table(string[] heard, int from, int to)
    {
        var m = heard.Length;
        var n = to - from;
        var score = new double[m + 1, n + 1];
        var hits = new int[m + 1, n + 1];
        var step = new Step[m + 1, n + 1];
        var sim = new double[m + 1, n + 1];
        for (var i = 1; i <= m; i++)
        {
            var drop = Fillers.Contains(heard[i - 1]) ? 0.05 : 0.35;
            for (var j = 1; j <= n; j++)
            {
                var symbol = _script[from + j - 1];
                var similarity = Similarity(heard[i - 1], symbol);
                sim[i, j] = similarity;
                var skip = ShortWords.Contains(symbol) ? 0.1 : 0.3;
                var pair = score[i - 1, j - 1] + (similarity > 0 ? similarity : -0.6);
                var heardSkip = score[i - 1, j] - drop;
                var scriptSkip = score[i, j - 1] - skip;
                var best = Math.Max(0, Math.Max(pair, Math.Max(heardSkip, scriptSkip)));
                score[i, j] = best;
                if (best == 0) { hits[i, j] = 0; step[i, j] = Step.None; }
                else if (best == pair)
                { hits[i, j] = hits[i - 1, j - 1] + (similarity >= 0.6 ? 1 : 0); step[i, j] = Step.Pair; }
                else if (best == heardSkip) { hits[i, j] = hits[i - 1, j]; step[i, j] = Step.HeardOnly; }
                else { hits[i, j] = hits[i, j - 1]; step[i, j] = Step.ScriptOnly; }
            }
        }
        return (score, hits, step, sim);
    }

    /// <summary>
    /// Same key as in Best. Over the same window AlignPath therefore traces from the end Choose
    /// picked.
    /// </summary>
    static int BestEnd(double[,] score, int m, int n, int from, int expected)
    {
        var end = -1;
        var best = double.MinValue;
        for (var j = 1; j <= n; j++)
        {
            var key = score[m, j] - 0.01 * Math.Abs(from + j - 1 - expected);
            if (key > best) { best = key; end = j; }
        }
        return end;
    }

    // Path over the window; Script -1 = heard word with no script counterpart, Heard -1 =
    // script word that was not heard.
    List<(int Script, int Heard, double Score)>? AlignPath(string[] heard, int from, int to,
        int expected, int minMatched, double minScore)
    {
        var m = heard.Length;
        var n = to - from;
        if (n <= 0) return null;
        var (score, hits, step, sim) = Table(heard, from, to);
        var end = BestEnd(score, m, n, from, expected);
        if (end < 0 || score[m, end] < minScore || hits[m, end] < minMatched) return null;
        var path = new List<(int Script, int Heard, double Score)>();
        // Traceback stops at a zero cell, where the local alignment began, or at the table border.
        for (var (i, j) = (m, end); i > 0 && j > 0 && score[i, j] > 0;)
            switch (step[i, j])
            {
                case Step.Pair: path.Add((from + j - 1, i - 1, sim[i, j])); i--; j--; break;
                case Step.HeardOnly: path.Add((-1, i - 1, 0)); i--; break;
                case Step.ScriptOnly: path.Add((from + j - 1, -1, 0)); j--; break;
                default: i = 0; break;
            }
        // Steps are collected end first. Reversing puts script indices in reading order.
        path.Reverse();
        return path;
    }

    enum Step : byte
    {
        None,
        Pair,
        HeardOnly,
        ScriptOnly,
    }

    // Filler words carry no script content and are cheap to skip.
    static readonly HashSet<string> Fillers = new(StringComparer.Ordinal)
    {
        "um", "uh", "er", "erm", "ah", "hmm", "mm",
        "like", "so", "okay", "ok", "well", "yeah", "you", "know"
    };
    static readonly HashSet<string> ShortWords = new(StringComparer.Ordinal)
    {
        "a", "an", "the", "and", "of", "to", "in", "on", "at", "is", "it", "i", "we", "for", "or", "that", "this", "be", "are", "was"
    };

    public static string[] Tokens(string text) =>
        text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => MarkupParser.Normalize(w.AsSpan())).Where(w => w.Length > 0).ToArray();

    // Aligns "word" / "words" / "wording" and tolerates a recognizer clipping off the end of a
    // word ("differen" for "different"). Words whose lengths differ by more than a quarter match
    // only when one is a prefix of the other of at least four letters. Close spellings (edit
    // ratio 0.75 or more) score 0.7, a bare prefix 0.6.
    public static double Similarity(string a, string b)
    {
        if (a == b) return 1;
        var shorter = Math.Min(a.Length, b.Length);
        var longer = Math.Max(a.Length, b.Length);
        // "word" vs "wording": 3 × 4 > 7, so they pass only because "word" is a four-letter
        // prefix. The edit ratio 1 − 3/7 ≈ 0.57 then leaves 0.6.
        if ((longer - shorter) * 4 > longer
            && (shorter < 4 || !a.StartsWith(b, StringComparison.Ordinal) && !b.StartsWith(a, StringComparison.Ordinal)))
            return 0;
        // "differen" vs "different": 1 − 1/9 ≈ 0.89 gives 0.7.
        if (a.Length >= 3 && b.Length >= 3 && Ratio(a, b) >= 0.75) return 0.7;
        return shorter >= 4 && (a.StartsWith(b, StringComparison.Ordinal) || b.StartsWith(a, StringComparison.Ordinal))
            ? 0.6 : 0;
    }

    public static double Ratio(string a, string b) =>
        a.Length == 0 && b.Length == 0
            ? 1
            : 1 - (double)Levenshtein(a, b) / Math.Max(a.Length, b.Length);

    // Plain O(m·n) edit distance with two rolling rows.
    static int Levenshtein(string a, string b)
    {
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) prev[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (var j = 1; j <= b.Length; j++)
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1),
                                  prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            (prev, cur) = (cur, prev);
        }
        return prev[b.Length];
    }

    readonly record struct Window(int From, int To, int MinMatched, double MinScore);

    readonly record struct Fit(int End, double Score, int Matched);
}
