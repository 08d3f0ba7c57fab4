using System.Collections.Concurrent;
using System.Diagnostics;
using BrameMex.Teleprompter.Engine.Script;

namespace BrameMex.Teleprompter.Engine.Voice;

/// <summary>
/// Runs the microphone through Vosk and turns what it hears into script movement. A
/// partial hypothesis moves the cue as it changes, so the line follows the voice rather
/// than waiting for a phrase to end; a final result moves it again with the whole phrase.
/// Spoken commands are found in what's heard and carried out, unless the script itself
/// says the same words near the cue.
/// </summary>
public sealed class VoiceFollower : IDisposable
{
    /// <summary>Vosk models are trained at 16 kHz, so the device is opened at that rate.</summary>
    public const int SampleRate = 16000;

    static readonly object ModelGate = new();
    static VoskModel? _model;

    /// <summary>
    /// Bounded at 400 pieces. The microphone's TryAdd drops pieces once the queue is full instead
    /// of blocking the capture thread, while FeedFile waits for room.
    /// </summary>
    readonly BlockingCollection<byte[]> _queue = new(new ConcurrentQueue<byte[]>(), 400);
    IMicrophone? _mic;
    Thread? _worker;
    CancellationTokenSource? _stop;
    volatile bool _restartSession;
    IReadOnlyList<string> _words = [];
    IReadOnlyList<WordRef> _wordRefs = [];
    string _lastPartial = "";
    /// <summary>
    /// Counts samples, so Seconds is audio time, not the wall clock.
    /// </summary>
    long _samples;
    double _sessionOffset;
    ScriptFollower _follower = new([]);
    ScriptFollower _checker = new([]);
    VoiceOptions _options = new();
    /// <summary>
    /// How many commands of the current phrase have been carried out, so that partials repeating
    /// the same command don't fire it again.
    /// </summary>
    int _fired;
    /// <summary>
    /// Set while a command at the end of the partial is being held back.
    /// </summary>
    bool _pending;
    double _partialChangedAt;

    /// <summary>The script word the cue moved to.</summary>
    public event Action<int>? Moved;

    /// <summary>Each hypothesis heard, with whether it's the final one for the phrase.</summary>
    public event Action<string, bool>? Heard;

    /// <summary>A spoken command and the script word it was carried out at.</summary>
    public event Action<HeardCommand, int>? Command;

    /// <summary>The take log changed.</summary>
    public event Action? Checked;

    /// <summary>The capture stopped on its own — the device was taken away, or the audio service went away.</summary>
    public event Action<string>? Failed;

    /// <summary>The take log of the script (verdicts, scratches, commands); cleared on a rewind from there on, or when the script changes.</summary>
    public TakeCheck Take { get; } = new();

    /// <summary>Whether the follower is running, from Start to Stop.</summary>
    public bool Running { get; private set; }

    /// <summary>Whether the follower is running and moving the cue through the script.</summary>
    public bool Tracking => Running && _options.Track;

    /// <summary>Whether heard words are kept from moving the cue for now.</summary>
    public bool Held { get; set; }

    /// <summary>The loudness of the last piece of audio, 0 to 1, for a level meter.</summary>
    public double Level { get; private set; }

    /// <summary>The script word the movement last stopped at.</summary>
    public int Position => _follower.Position;

    /// <summary>What is being followed: a microphone's name, a file's name, or "text".</summary>
    public string Source { get; private set; } = "";

    /// <summary>The most recent hypothesis heard, partial or final.</summary>
    public string LastHeard { get; private set; } = "";

    /// <summary>When <see cref="LastHeard"/> arrived.</summary>
    public DateTime? LastHeardAt { get; private set; }

    /// <summary>How many non-empty final hypotheses the recogniser has produced.</summary>
    public int FinalCount { get; private set; }

    /// <summary>Where the audio is, in seconds, the same scale as the heard words' timestamps.</summary>
    public double Seconds => _samples / (double)SampleRate;

    /// <summary>Seconds a partial must sit unchanged before a command in it is taken as finished.</summary>
    const double CommandWait = 0.4;

    /// <summary>The microphone names to choose from, for Tools > Voice follow > Microphone.</summary>
    public static List<string> Microphones() => Voice.Microphones.List();

    /// <summary>The model, loaded once and shared by every follower.</summary>
    public static VoskModel Model()
    {
        lock (ModelGate)
        {
            // Only a loaded model is cached; a missing install throws on every call.
            if (_model is not null)
            {
                return _model;
            }

            if (!VoiceInstaller.Installed)
            {
                throw new InvalidOperationException("voice follow is not installed (Tools > Setup check)");
            }

            var timer = Stopwatch.StartNew();
            _model = new VoskModel(VoiceInstaller.ModelFolder);
            EngineLog.Write($"voice: model loaded in {timer.ElapsedMilliseconds} ms from {VoiceInstaller.ModelFolder}");

            return _model;
        }
    }

    /// <summary>Point at a (new) script. The same words keep the followers and the take log, with only the word references updated; changed words replace them, since the take log's positions refer to the old words.</summary>
    public void SetScript(IReadOnlyList<WordRef> wordRefs, int position)
    {
        var words = wordRefs.Select(w => w.Norm).ToList();

        _wordRefs = wordRefs;

        // Compared by normalised word, so a script that only changes its markup keeps the take log
        // and followers.
        if (words.SequenceEqual(_words))
        {
            Take.UpdateWords(wordRefs);

            return;
        }

        _words = words;
        Take.Reset(wordRefs);
        _follower = new ScriptFollower(words);
        // Clamped to the last word; on an empty script that gives -1.
        _follower.SetPosition(Math.Min(position, words.Count - 1));
        _checker = new ScriptFollower(words);
        _checker.SetPosition(Math.Min(position, words.Count - 1));

        // The recogniser's grammar is built from the script's words, so a running worker
        // starts a new session.
        _restartSession = Running;
    }

    /// <summary>Put the cue somewhere in the script.</summary>
    public void SetPosition(int word)
    {
        _follower.SetPosition(word);
        _checker.SetPosition(word);
    }

    /// <summary>Put the cue before the given script word, and drop the take log from there on — a rewind starts that stretch of the take again, so an earlier section's record isn't shown as still there.</summary>
    public void Rewind(int start)
    {
        // The cue goes one word before start, so start is the next word expected; a start of 0
        // gives -1.
        SetPosition(start - 1);
        Take.ClearFrom(start);
        Checked?.Invoke();
    }

    /// <summary>The word the sentence restarts at from a given word: the one after the last sentence-ending word before it, or the script's start.</summary>
    public int SentenceStart(int word)
    {
        if (_words.Count == 0)
        {
            return 0;
        }

        var start = Math.Clamp(word, 0, _words.Count - 1);

        // _wordRefs and _words come from the same list in SetScript, so the index stays in range.
        while (start > 0 && !_wordRefs[start - 1].EndsSentence)
        {
            start--;
        }

        return start;
    }

    /// <summary>What a scratch heard at a word rewinds to: the start of the sentence it's in, or of the sentence before when the word is at most one word into its own.</summary>
    public int ScratchTarget(int heard)
    {
        if (heard < 0)
        {
            return 0;
        }

        var start = SentenceStart(heard);

        // For example, with a sentence starting at word 10, a scratch at word 11 goes back to the
        // previous sentence, and one at word 14 goes back to 10.
        if (heard - start <= 1 && start > 0)
        {
            start = SentenceStart(start - 1);
        }

        return start;
    }

    /// <summary>Start listening on a microphone, or on the system default when the index is -1.</summary>
    public void Start(int device, VoiceOptions options, bool newTake = true)
    {
        // Stops any earlier capture first, so only one device is held at a time.
        Stop();
        _options = options;

        var mic = Voice.Microphones.Open(device, SampleRate);

        // Runs on the capture thread. A full queue drops the piece rather than stalling the
        // device.
        mic.Data += piece => { Level = Rms(piece); _queue.TryAdd(piece); };
        mic.Failed += reason =>
        {
            // Reported only while running, so a failure raised during Stop stays quiet.
            if (Running)
            {
                EngineLog.Write("voice: the microphone stopped: " + reason);
                Failed?.Invoke(reason);
            }
        };

        try
        {
            // The worker loads the model before the microphone starts, so a missing install throws
            // before any sound is captured.
            StartWorker(newTake);
        }
        catch
        {
            // Without the engine the microphone just opened isn't ours to keep.
            mic.Dispose();
            throw;
        }

        mic.Start();
        _mic = mic;

        Source = device >= 0
            ? Microphones().ElementAtOrDefault(device) ?? $"microphone {device}"
            : "the default microphone";

        EngineLog.Write($"voice: listening on {Source}, {(!options.Track ? "for commands only" : options.RestrictToScript ? "for the script's words" : "for any words")}{(options.CheckTake && options.Track ? ", checking the take" : "")}{(options.Commands is not null ? ", with commands" : "")}");
    }

    /// <summary>Run a 16 kHz WAV recording through instead of the microphone, in real time or as fast as the worker takes it.</summary>
    public async Task FeedFile(string path, bool realTime, VoiceOptions options, CancellationToken ct = default)
    {
        Stop();
        _options = options;

        var (pcm, rate) = WavFile.Read(path);
        if (rate != SampleRate)
        {
            throw new InvalidDataException($"the WAV file is {rate} Hz; voice follow reads {SampleRate} Hz");
        }

        StartWorker(newTake: true);
        Source = Path.GetFileName(path);
        Take.Recording = Source;

        // 1600 bytes is 800 samples, 50 ms at 16 kHz, which matches the 50 ms wait per piece in
        // real time.
        const int chunk = 1600;

        for (var at = 0; at < pcm.Length && Running && !ct.IsCancellationRequested; at += chunk)
        {
            var piece = pcm.AsSpan(at, Math.Min(chunk, pcm.Length - at)).ToArray();

            Level = Rms(piece);
            // Retries every 100 ms until the piece is taken or the follower stops.
            while (!_queue.TryAdd(piece, 100) && Running)
            {
                // The worker hasn't caught up; nothing's lost, the file just goes in order.
            }

            if (realTime)
            {
                await Task.Delay(50, ct);
            }
        }

        // The final hypothesis waits for a pause — words alone won't force it out.
        for (var i = 0; i < 20 && Running; i++)
        {
            // Twenty pieces of zeros make one second of silence (20 × 800 samples).
            _queue.TryAdd(new byte[chunk], 100);
        }

        // Let the queue empty before the caller reads LastHeard.
        var wait = Stopwatch.StartNew();
        // Gives up after 30 s even if the worker never empties the queue.
        while (_queue.Count > 0 && Running && wait.ElapsedMilliseconds < 30000)
        {
            await Task.Delay(50, ct);
        }

        // An empty queue can still mean the last piece is being decoded, so this gives the worker
        // time to finish it.
        await Task.Delay(300, ct);
    }

    /// <summary>Start following text handed in through <see cref="Inject"/> instead of the microphone. The hypotheses go through the same path as the recogniser's.</summary>
    public void StartText(VoiceOptions options)
    {
        Stop();
        _options = options;
        // No worker or model is involved; Running alone lets Stop and Inject treat this like a
        // capture.
        Running = true;
        Held = false;
        _samples = 0;
        _fired = 0;
        _pending = false;
        _lastPartial = "";

        if (options.Track)
        {
            Take.Reset(_wordRefs);
        }

        Source = "text";
    }

    /// <summary>Hand the follower a hypothesis as if a recogniser had heard it, partial or final.</summary>
    public void Inject(string text, bool final)
    {
        // Timed the way recognisers time words, so the commands' pause and the take
        // check's timing line up end to end.
        var words = ScriptFollower.Tokens(text).Select((w, i) =>
            new HeardWord(w, Seconds + (i * 0.3), Seconds + (i * 0.3) + 0.25, 1.0)).ToList();
        // Each word advances the clock by 0.3 s. For example, three words add 0.9 s, which is
        // 14400 samples.
        _samples += (long)(words.Count * 0.3 * SampleRate);

        if (final)
        {
            HandleFinal(words);

            if (_options.CheckTake && _options.Track)
            {
                CheckFinal(words);
            }
        }
        else
        {
            HandlePartial(text, false);
        }
    }

    void StartWorker(bool newTake)
    {
        // Loaded before any state changes, so a missing install throws with Running still false.
        var model = Model();

        while (_queue.TryTake(out _))
        {
            // Anything buffered belongs to the take that was just abandoned.
        }

        _stop = new CancellationTokenSource();
        var token = _stop.Token;

        Running = true;
        Held = false;
        _restartSession = false;

        if (newTake)
        {
            // A take that continues keeps its clock, so word times carry on from before.
            _samples = 0;
        }

        _fired = 0;
        _pending = false;
        _lastPartial = "";

        // A new take starts its take log afresh.
        if (newTake && _options.Track)
        {
            Take.Reset(_wordRefs);
        }

        _worker = new Thread(() => Work(model, token))
        {
            IsBackground = true,
            Name = "voice follow",
            Priority = ThreadPriority.Normal,
        };
        _worker.Start();
    }

    /// <summary>The recogniser's grammar: the command words alone when only commands are listened for, the script's words and the command words when tracking is restricted to the script, otherwise none.</summary>
    List<string>? TrackGrammar()
    {
        var commands = _options.Commands?.GrammarWords.ToList() ?? [];

        if (!_options.Track)
        {
            return commands.Count > 0 ? commands : null;
        }

        return _options.RestrictToScript
            ? _words.Concat(commands).Distinct().ToList()
            : null;
    }

    // ---- the worker thread ----

    void Work(VoskModel model, CancellationToken token)
    {
        VoskSession? session = null;
        VoskSession? checker = null;

        try
        {
            (session, checker) = Sessions(model);
            _sessionOffset = Seconds;

            while (!token.IsCancellationRequested)
            {
                // Waits at most 100 ms. Cancellation throws and ends the loop through the catch
                // below.
                if (!_queue.TryTake(out var buffer, 100, token))
                {
                    continue;
                }

                // A restart takes effect only when a piece arrives, and that piece goes into the
                // new session.
                if (_restartSession)
                {
                    _restartSession = false;
                    session.Dispose();
                    checker?.Dispose();
                    (session, checker) = Sessions(model);
                    _sessionOffset = Seconds;
                    _lastPartial = "";
                    _fired = 0;
                }

                // Counted before decoding, so Seconds and the session offset include this piece.
                _samples += buffer.Length / 2;

                // The checker is fed the same audio, so its word times line up with the tracker's.
                if (checker is not null && checker.Accept(buffer, buffer.Length))
                {
                    CheckFinal(Shift(checker.ResultDetail().Words));
                }

                if (session.Accept(buffer, buffer.Length))
                {
                    var (_, words) = session.ResultDetail();
                    var heard = Shift(words);

                    _lastPartial = "";

                    if (heard.Count == 0)
                    {
                        // An empty final still ends the phrase, so its commands can fire again in
                        // the next one.
                        _fired = 0;

                        continue;
                    }

                    FinalCount++;
                    HandleFinal(heard);

                    // With no separate checker, the tracking session is unrestricted, so its own
                    // final result is checked.
                    if (checker is null && _options.CheckTake && _options.Track)
                    {
                        CheckFinal(heard);
                    }
                }
                else
                {
                    var text = session.Partial();
                    // An unchanged partial is handled again only while a command is held back and
                    // has sat for CommandWait; it is then passed as complete, so the command
                    // fires.
                    if (text != _lastPartial)
                    {
                        _lastPartial = text;
                        // Measured in audio time, so a file fed faster than real time still waits
                        // 0.4 s of audio.
                        _partialChangedAt = Seconds;

                        if (text.Length > 0)
                        {
                            HandlePartial(text, false);
                        }
                    }
                    else if (_pending && Seconds - _partialChangedAt >= CommandWait)
                    {
                        HandlePartial(text, true);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The recogniser is native code and the model file can be anything from
            // Tools > Setup check — say so, rather than silently going deaf.
            EngineLog.Write("voice: stopped: " + ex);
            Failed?.Invoke(ex.Message);
        }
        finally
        {
            session?.Dispose();
            checker?.Dispose();
        }
    }

    /// <summary>Times shifted onto the running read's clock. A recogniser restart resets the session's word times, but the audio they describe kept going.</summary>
    List<HeardWord> Shift(List<HeardWord> words)
    {
        // With no offset, the list is returned as it came.
        return _sessionOffset == 0 ? words
            : words.Select(w => w with { Start = w.Start + _sessionOffset, End = w.End + _sessionOffset }).ToList();
    }

    /// <summary>The tracking session and, when the take is checked while tracking is restricted to the script, an unrestricted session for the take check.</summary>
    (VoskSession tracker, VoskSession? checker) Sessions(VoskModel model)
    {
        var tracker = new VoskSession(model, SampleRate, TrackGrammar());
        // A grammar made of script words can only report script words, so checking the take needs
        // an unrestricted session to hear what was actually said.
        var checker = _options.Track && _options.CheckTake && _options.RestrictToScript
            ? new VoskSession(model, SampleRate, null)
            : null;

        return (tracker, checker);
    }

    /// <summary>A partial hypothesis, which the recogniser sends as it decides and again as more audio improves on the same words.</summary>
    void HandlePartial(string text, bool complete)
    {
        LastHeard = text;
        LastHeardAt = DateTime.Now;
        Heard?.Invoke(text, false);
        var heard = ScriptFollower.Tokens(text);
        // Command words are taken out before the script follows the rest.
        var words = Commands(heard, complete);

        if (_options.Track && !Held && words.Length > 0 && _follower.Hear(words, false))
        {
            Moved?.Invoke(_follower.Position);
        }
    }

    /// <summary>A finished phrase: the script follows the whole of it.</summary>
    void HandleFinal(IReadOnlyList<HeardWord> words)
    {
        var text = string.Join(' ', words.Select(w => w.Word));
        LastHeard = text;
        LastHeardAt = DateTime.Now;
        Heard?.Invoke(text, true);

        var heard = ScriptFollower.Tokens(text);
        var step = Commands(heard, true);
        // A final ends the phrase: the next partial starts counting fired commands from zero.
        _fired = 0;
        _pending = false;

        if (_options.Track && !Held && step.Length > 0 && _follower.Hear(step, true))
        {
            Moved?.Invoke(_follower.Position);
        }
    }

    /// <summary>Finds the commands in what's heard and fires each one not fired yet for this phrase, unless the script says those words near the cue; returns the words the script should follow.</summary>
    string[] Commands(string[] heard, bool complete)
    {
        if (_options.Commands is null)
        {
            return heard;
        }
        var (all, moves) = _options.Commands.Find(heard, complete);
        // Pending when reading the phrase as complete finds more commands than the held-back
        // reading does. The extra one is the command at the end.
        _pending = _options.Commands.Find(heard, true).Commands.Count > all.Count;

        var fire = all.Where(c => !InScript(c)).ToList();

        // Only commands past _fired run, so a partial that keeps the same command as it grows
        // fires it once.
        for (var i = _fired; i < fire.Count; i++)
        {
            Fire(fire[i]);
        }

        _fired = Math.Max(_fired, fire.Count);

        if (fire.Count == 0)
        {
            // Nothing fired. If every command found is said by the script, the whole phrase moves
            // the cue; if one is held back, only the other words do.
            return all.Count != 0 && !_pending ? heard : moves;
        }

        var last = fire[^1];

        // Only the words after the last fired command move the cue, since the command, a scratch
        // for example, applies from there.
        return _options.Commands.Find(heard[(last.Index + last.Length)..], complete).Others;
    }

    bool InScript(HeardCommand command)
    {
        // A command phrase the script itself says near the cue is read, not obeyed.
        var heard = VoiceCommands.Words(command.Words);
        // The window starts four words behind the cue, so a phrase the reader has just started
        // saying still counts as script.
        var low = Math.Max(0, _follower.Position - 4);
        var script = _follower.ScriptWords(low, 40);

        for (var s = 0; s + heard.Length <= script.Length; s++)
        {
            if (script.Skip(s).Take(heard.Length).SequenceEqual(heard))
            {
                return true;
            }
        }

        return false;
    }

    void Fire(HeardCommand c)
    {
        var at = Math.Max(0, _follower.Position);

        if (c.Action == "Scratch" && _options.Track)
        {
            // The event is filed after the rewind, which clears events from at onward, so the
            // scratch itself stays in the log.
            at = ScratchTarget(_follower.Position);
            Rewind(at);
        }

        if (c.Action == "VoiceHold" && _options.Track)
        {
            Held = true;
        }
        else if (c.Action == "VoiceResume")
        {
            Held = false;
        }

        if (_options.Track)
        {
            Take.Add(new(Seconds, DateTime.Now, c.Action == "Scratch" ? "scratch" : "command", c.Words, at));
        }

        EngineLog.Write($"voice: command \"{c.Words}\" ({c.Action} x{c.Count}) at {Seconds:0.0} s, word {at}");
        Command?.Invoke(c, at);
        Checked?.Invoke();
    }

    void CheckFinal(IReadOnlyList<HeardWord> words)
    {
        if (Held || !_options.Track || words.Count == 0)
        {
            return;
        }

        // Empty normalised words are dropped before Find, so command indices refer to this list.
        var heard = words
            .Select(w => (norm: MarkupParser.Normalize(w.Word.AsSpan()), w))
            .Where(w => w.norm.Length > 0)
            .ToList();

        // Command words aren't read from the script, so they're left out of the check.
        var keep = heard.Select(_ => true).ToArray();

        if (_options.Commands is { } commands)
        {
            foreach (var c in commands.Find(heard.Select(h => h.norm).ToArray(), true).Commands)
            {
                for (var i = c.Index; i < c.Index + c.Length && i < keep.Length; i++)
                {
                    keep[i] = false;
                }

                // A scratch rewinds past the words before it, so they go with it.
                if (c.Action == "Scratch")
                {
                    // Everything heard before a scratch in this phrase is dropped from the check
                    // as well.
                    for (var i = 0; i < c.Index; i++)
                    {
                        keep[i] = false;
                    }
                }
            }
        }

        var final = heard.Where((_, i) => keep[i]).Select(h => h.w).ToList();

        if (final.Count > 0 && _checker.Check(final, Take))
        {
            Checked?.Invoke();
        }
    }

    /// <summary>Stop listening.</summary>
    public void Stop()
    {
        if (_mic is not null)
        {
            // Dispose doesn't reliably end a capture that's still running, and a capture
            // left running keeps the microphone — and Windows' lock on it.
            try
            {
                _mic.Stop();
            }
            catch (Exception ex)
            {
                EngineLog.Write("voice: stopping the microphone: " + ex.Message);
            }

            _mic.Dispose();
            _mic = null;
        }

        if (Running)
        {
            Running = false;
            _stop?.Cancel();
            // Waits up to 2 s for the worker; the sessions are disposed on the worker's own
            // thread.
            _worker?.Join(2000);
            _worker = null;

            EngineLog.Write("voice: stopped listening");
        }

        // The meter drops to zero once stopped.
        Level = 0;
    }

    static double Rms(byte[] pcm)
    {
        if (pcm.Length < 2)
        {
            return 0;
        }

        double sum = 0;
        var count = pcm.Length / 2;

        for (var i = 0; i < count; i++)
        {
            // Each sample is scaled to -1..1 before squaring.
            var v = BitConverter.ToInt16(pcm, i * 2) / 32768.0;

            sum += v * v;
        }

        // Four times the RMS, since speech sits well below full scale on an untrimmed
        // microphone and what the bars need is to move, not to be accurate.
        return Math.Min(1, Math.Sqrt(sum / count) * 4);
    }

    /// <summary>Disposes.</summary>
    public void Dispose() => Stop();
}
