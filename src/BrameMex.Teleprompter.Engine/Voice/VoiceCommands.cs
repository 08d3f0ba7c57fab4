namespace BrameMex.Teleprompter.Engine.Voice;

/// <summary>A command found in what was heard: the action, its phrase, how many times in a row it was said, and where it
/// stands among the heard words (Index, Length in words, repeats included).</summary>
public sealed record HeardCommand(string Action, string Words, int Count, int Index, int Length);

/// <summary>
/// The spoken commands: phrases the program hands in, each with the action it stands for. The follower carries out Scratch,
/// VoiceHold and VoiceResume itself; every command goes to its Command event.
/// </summary>
public sealed class VoiceCommands
{
    readonly List<(string[] Words, string Phrase, string Action)> _phrases;

    /// <summary>Phrase to action, e.g. "scratch that" to "Scratch".</summary>
    public VoiceCommands(IEnumerable<KeyValuePair<string, string>> phrases)
    {
        // Longest phrases come first, so a longer phrase wins over a shorter one it begins with.
        // Phrases with no words are dropped, since they would match at every position.
        _phrases = phrases.Select(p => (Words: Words(p.Key), Phrase: p.Key, Action: p.Value))
            .Where(p => p.Words.Length > 0)
            .OrderByDescending(p => p.Words.Length)
            .ToList();
    }

    /// <summary>Every word of every phrase, for the recogniser's grammar.</summary>
    public IEnumerable<string> GrammarWords => _phrases.SelectMany(p => p.Words).Distinct();

    /// <summary>A phrase as the words the recogniser gives for it.</summary>
    public static string[] Words(string phrase) => ScriptFollower.Tokens(phrase);

    /// <summary>The commands in the heard words, and the other words, which the script should follow. When the phrase may still go
    /// on (<paramref name="complete"/> false), a command that ends at the last heard word is held back, and so are its words.</summary>
    public (List<HeardCommand> Commands, string[] Others) Find(string[] heard, bool complete)
    {
        var found = new List<HeardCommand>();
        var rest = new List<string>();
        for (var i = 0; i < heard.Length;)
        {
            var match = _phrases.FirstOrDefault(p => At(heard, i, p.Words));
            // The default tuple has null Words, which means no phrase starts here.
            if (match.Words is null)
            {
                rest.Add(heard[i++]);
                continue;
            }
            var count = 1;
            // Back-to-back repeats fold into one command. For example, "stop stop stop" is Count
            // 3, Length 3.
            while (At(heard, i + count * match.Words.Length, match.Words))
            {
                count++;
            }
            var length = count * match.Words.Length;
            // A held-back command's words are skipped and don't go into Others either, so they
            // don't move the script until the phrase settles.
            if (complete || i + length < heard.Length)
            {
                found.Add(new HeardCommand(match.Action, match.Phrase, count, i, length));
            }
            i += length;
        }
        return (found, rest.ToArray());
    }

    /// <summary>
    /// The bounds are checked first, so a phrase longer than the words left never matches.
    /// </summary>
    static bool At(string[] heard, int at, string[] words) =>
        at + words.Length <= heard.Length && heard.AsSpan(at, words.Length).SequenceEqual(words);
}
