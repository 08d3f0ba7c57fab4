using BrameMex.Teleprompter.Engine.Script;

namespace BrameMex.Teleprompter.Engine.Voice;

/// <summary>
/// A scratch or command heard in the take: audio time in seconds, clock time, the kind ("scratch"
/// or "command"), the phrase, and the script word it was carried out at.
/// </summary>
public sealed record TakeEvent(double Seconds, DateTime At, string Kind, string Text, int Word);

/// <summary>How one script word was read in the take.</summary>
public enum WordVerdict
{
    /// <summary>Not reached yet.</summary>
    Pending,
    /// <summary>Read as written.</summary>
    Correct,
    /// <summary>Close to the word, but not clearly it.</summary>
    Slurred,
    /// <summary>Another word was said in its place.</summary>
    Wrong,
    /// <summary>Skipped.</summary>
    Missed,
}

/// <summary>One script word in the take: its place in the script, its verdict, what was heard for it and when.</summary>
public sealed record TakeWord(WordRef Ref, WordVerdict Verdict, string? Heard, double Seconds);

/// <summary>
/// The take log: the verdict on each script word as it is read, and the scratches and commands heard on the way. Written from
/// the voice worker, read by the program when <see cref="VoiceFollower.Checked"/> says it changed.
/// </summary>
public sealed class TakeCheck
{
    /// <summary>
    /// One lock guards both lists, since the voice worker writes while the program reads; readers
    /// get copies.
    /// </summary>
    readonly object _gate = new();
    readonly List<TakeWord> _words = [];
    readonly List<TakeEvent> _events = [];

    /// <summary>The recording the take came from, when it came from a file.</summary>
    public string? Recording { get; set; }

    /// <summary>The verdict on a script word; Pending for a word outside the script.</summary>
    public WordVerdict this[int word]
    {
        // A word outside the script reads as Pending.
        get { lock (_gate) return word >= 0 && word < _words.Count ? _words[word].Verdict : WordVerdict.Pending; }
    }

    /// <summary>Each script word's entry, in script order.</summary>
    public IReadOnlyList<TakeWord> Words { get { lock (_gate) return _words.ToList(); } }

    /// <summary>The scratches and commands, in the order they were heard.</summary>
    public IReadOnlyList<TakeEvent> Events { get { lock (_gate) return _events.ToList(); } }

    /// <summary>Writes a word's verdict.</summary>
    public void Set(int word, WordVerdict verdict, string? heard, double seconds)
    {
        lock (_gate)
        {
            // A word outside the script is ignored.
            if (word >= 0 && word < _words.Count)
                _words[word] = _words[word] with { Verdict = verdict, Heard = heard, Seconds = seconds };
        }
    }

    /// <summary>A new take of a script: every word pending, no events.</summary>
    public void Reset(IReadOnlyList<WordRef> wordRefs)
    {
        lock (_gate)
        {
            _words.Clear();
            _words.AddRange(wordRefs.Select(w => new TakeWord(w, WordVerdict.Pending, null, 0)));
            _events.Clear();
            // Reset clears Recording, so a caller that sets it must do so after the reset.
            Recording = null;
        }
    }

    /// <summary>The same words at new places in the script: the verdicts stay.</summary>
    public void UpdateWords(IReadOnlyList<WordRef> wordRefs)
    {
        lock (_gate)
        {
            // Only the common length is touched; extra entries on either side are left as they
            // were.
            for (var i = 0; i < _words.Count && i < wordRefs.Count; i++)
                _words[i] = _words[i] with { Ref = wordRefs[i] };
        }
    }

    /// <summary>A rewind to a word: its verdict and every one after it go back to pending, and so do the events from there on.</summary>
    public void ClearFrom(int word)
    {
        lock (_gate)
        {
            // A negative word clears the whole take.
            for (var i = Math.Max(0, word); i < _words.Count; i++)
                _words[i] = _words[i] with { Verdict = WordVerdict.Pending, Heard = null, Seconds = 0 };
            // Events filed at the rewind word itself go too.
            _events.RemoveAll(e => e.Word >= word);
        }
    }

    /// <summary>Files a scratch or a command.</summary>
    public void Add(TakeEvent e)
    {
        lock (_gate) _events.Add(e);
    }
}
