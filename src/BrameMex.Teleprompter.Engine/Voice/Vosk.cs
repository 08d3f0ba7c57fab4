using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace BrameMex.Teleprompter.Engine.Voice;

/// <summary>
/// The Vosk engine, straight through libvosk's C interface. The library is fetched into the
/// teleprompter's own folder rather than shipped in a package, so the resolver here is the only
/// way the first call finds it - it opens the downloaded file itself, by absolute path.
/// </summary>
internal static partial class VoskNative
{
    /// <summary>
    /// The resolver answers only for this exact string, so every import must name Lib.
    /// </summary>
    private const string Lib = "libvosk";

    private static bool _resolverSet;

    public static void EnsureLoaded()
    {
        // SetDllImportResolver throws when the assembly already has a resolver, so two models made
        // at once must not both register.
        lock (Gate)
        {
            if (_resolverSet) return;
            // Registered for this assembly alone, and answering only for the name the imports use.
            NativeLibrary.SetDllImportResolver(typeof(VoskNative).Assembly, (name, _, _) =>
                name == Lib ? NativeLibrary.Load(VoiceInstaller.EngineDll) : IntPtr.Zero);
            // Only the resolver is set here. The engine file is opened at the first native call,
            // so a missing file fails there.
            _resolverSet = true;
        }
    }

    [LibraryImport(Lib, EntryPoint = "vosk_set_log_level")]
    public static partial void SetLogLevel(int level);

    [LibraryImport(Lib, EntryPoint = "vosk_model_new", StringMarshalling = StringMarshalling.Utf8)]
    public static partial IntPtr ModelNew(string path);

    [LibraryImport(Lib, EntryPoint = "vosk_model_free")]
    public static partial void ModelFree(IntPtr model);

    [LibraryImport(Lib, EntryPoint = "vosk_recognizer_new")]
    public static partial IntPtr RecognizerNew(IntPtr model, float sampleRate);

    [LibraryImport(Lib, EntryPoint = "vosk_recognizer_new_grm", StringMarshalling = StringMarshalling.Utf8)]
    public static partial IntPtr RecognizerNewGrammar(IntPtr model, float sampleRate, string grammar);

    [LibraryImport(Lib, EntryPoint = "vosk_recognizer_set_words")]
    public static partial void SetWords(IntPtr recognizer, int words);

    // Every return value is libvosk's own memory, owned by the recognizer and valid until the
    // next call on it. Read it straight away, which Text does.
    [LibraryImport(Lib, EntryPoint = "vosk_recognizer_result")]
    public static partial IntPtr Result(IntPtr recognizer);

    [LibraryImport(Lib, EntryPoint = "vosk_recognizer_partial_result")]
    public static partial IntPtr PartialResult(IntPtr recognizer);

    [LibraryImport(Lib, EntryPoint = "vosk_recognizer_final_result")]
    public static partial IntPtr FinalResult(IntPtr recognizer);

    [LibraryImport(Lib, EntryPoint = "vosk_recognizer_reset")]
    public static partial void Reset(IntPtr recognizer);

    [LibraryImport(Lib, EntryPoint = "vosk_recognizer_free")]
    public static partial void RecognizerFree(IntPtr recognizer);

    /// <summary>
    /// Pass the buffer's exact length: Vosk reads that many bytes. Returns 1 when an utterance
    /// just completed, 0 otherwise.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "vosk_recognizer_accept_waveform")]
    public static partial int AcceptWaveform(IntPtr recognizer, byte[] data, int length);

    /// <summary>Reads a UTF-8 string that libvosk owns - valid only until its next call.</summary>
    public static string Text(IntPtr utf8) => Marshal.PtrToStringUTF8(utf8) ?? "";

    private static readonly object Gate = new();
}

/// <summary>
/// A speech model, loaded once and shared by every session made on it.
/// </summary>
public sealed class VoskModel : IDisposable
{
    private IntPtr _handle;

    public VoskModel(string folder)
    {
        VoskNative.EnsureLoaded();
        // -1 keeps libvosk's own log output quiet, set before the model load that would print it.
        VoskNative.SetLogLevel(-1);
        _handle = VoskNative.ModelNew(NarrowPath(folder));
        // Zero is libvosk's sign that the folder could not be read as a model.
        if (_handle == IntPtr.Zero)
            throw new InvalidOperationException("the speech model could not be loaded from " + folder);
        Folder = folder;
    }

    public string Folder { get; }
    internal IntPtr Handle => _handle;

    /// <summary>
    /// On Windows, hands the engine the folder's 8.3 short name when the path holds non-ASCII
    /// characters; keeps the long path when there is no short name to be had.
    /// </summary>
    private static string NarrowPath(string folder)
    {
        // ASCII-only paths, and every path off Windows, go through unchanged.
        if (!OperatingSystem.IsWindows() || folder.All(c => c < 128)) return folder;

        var buffer = new StringBuilder(1024);
        // 0 means the call failed, and then the long path is used.
        return GetShortPathName(folder, buffer, buffer.Capacity) > 0 ? buffer.ToString() : folder;
    }

    [DllImport("kernel32.dll", EntryPoint = "GetShortPathNameW", CharSet = CharSet.Unicode)]
    private static extern int GetShortPathName(string longPath, StringBuilder shortPath, int size);

    public void Dispose()
    {
        // The handle is zeroed, so a second Dispose frees nothing twice.
        if (_handle != IntPtr.Zero) VoskNative.ModelFree(_handle);
        _handle = IntPtr.Zero;
    }
}

/// <summary>
/// One recognition session on a model. Not thread safe - one stream's speech, one caller, as
/// libvosk keeps answers in memory owned by the recognizer (VoskNative.Text).
/// </summary>
public sealed class VoskSession : IDisposable
{
    private IntPtr _handle;

    /// <param name="words">
    /// What to listen for - the script's own vocabulary. Empty listens for everything.
    /// </param>
    public VoskSession(VoskModel model, int sampleRate, IReadOnlyCollection<string>? words)
    {
        // A null or empty list gives the open recognizer with the model's full vocabulary.
        if (words != null && words.Count > 0)
        {
            // A grammar must also allow for words said that are not on the page - otherwise
            // every ad lib is forced into the nearest word of the script.
            var grammar = words.Where(w => w.Length > 0).Distinct().Append(Unknown).ToList();
            _handle = VoskNative.RecognizerNewGrammar(model.Handle, sampleRate, JsonSerializer.Serialize(grammar));
        }
        // A grammar libvosk refuses gives Zero here, and the session then falls back to the open
        // recognizer without saying so.
        if (_handle == IntPtr.Zero)
            _handle = VoskNative.RecognizerNew(model.Handle, sampleRate);
        if (_handle == IntPtr.Zero)
            throw new InvalidOperationException("the speech recognizer could not start");

        // Without this Vosk leaves out each word's timing, which Detail reads.
        VoskNative.SetWords(_handle, 1);
        // A rate Vosk cannot use is not checked here.
        SampleRate = sampleRate;
    }

    public int SampleRate { get; }

    /// <summary>Feed 16-bit samples; true when the engine finished an utterance and has a result ready.</summary>
    public bool Accept(byte[] pcm16, int length) => VoskNative.AcceptWaveform(_handle, pcm16, length) == 1;

    /// <summary>What is being said now - changing while you talk.</summary>
    public string Partial() => Field(VoskNative.Text(VoskNative.PartialResult(_handle)), "partial");

    /// <summary>The last completed utterance.</summary>
    public string Result() => Field(VoskNative.Text(VoskNative.Result(_handle)), "text");

    /// <summary>Whatever is still pending - call when the stream ends.</summary>
    public string Final() => Field(VoskNative.Text(VoskNative.FinalResult(_handle)), "text");

    /// <summary>
    /// The last completed utterance's text together with the time each word was spoken.
    /// </summary>
    public (string Text, List<HeardWord> Words) ResultDetail() => Detail(VoskNative.Text(VoskNative.Result(_handle)));

    /// <summary>Whatever is still pending as <see cref="ResultDetail"/> reads it - call when the stream ends.</summary>
    public (string Text, List<HeardWord> Words) FinalDetail() => Detail(VoskNative.Text(VoskNative.FinalResult(_handle)));

    /// <summary>
    /// A missing start or end reads as 0 and a missing conf as 1. Bad JSON gives empty text along
    /// with the words read before the error.
    /// </summary>
    private static (string Text, List<HeardWord> Words) Detail(string json)
    {
        var heard = new List<HeardWord>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("result", out var words) && words.ValueKind == JsonValueKind.Array)
                foreach (var element in words.EnumerateArray())
                {
                    var word = element.TryGetProperty("word", out var w) ? w.GetString() ?? "" : "";
                    if (word.Length == 0 || word == Unknown) continue;   // a word it could not place names no spot
                    heard.Add(new HeardWord(word,
                        element.TryGetProperty("start", out var s) ? s.GetDouble() : 0,
                        element.TryGetProperty("end", out var e) ? e.GetDouble() : 0,
                        element.TryGetProperty("conf", out var c) ? c.GetDouble() : 1));
                }
            // [unk] is removed but the spaces around it stay, so "the [unk] cat" gives "the  cat";
            // only the ends are trimmed.
            return (doc.RootElement.TryGetProperty("text", out var t)
                ? (t.GetString() ?? "").Replace(Unknown, "").Trim() : "", heard);
        }
        catch (JsonException) { return ("", heard); }
    }

    /// <summary>Drop the pending audio and start a fresh utterance.</summary>
    public void Reset() => VoskNative.Reset(_handle);

    /// <summary>The grammar's stand-in for any word the script does not have - still in Vosk's outputs, stripped here.</summary>
    private const string Unknown = "[unk]";

    /// <summary>
    /// A missing field, or text that is not JSON, gives "".
    /// </summary>
    private static string Field(string json, string name)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty(name, out var value) ? (value.GetString() ?? "").Replace(Unknown, "").Trim() : "";
        }
        catch (JsonException) { return ""; }
    }

    /// <summary>
    /// Frees the recognizer once; after this the session must not be fed.
    /// </summary>
    public void Dispose()
    {
        if (_handle != IntPtr.Zero) VoskNative.RecognizerFree(_handle);
        _handle = IntPtr.Zero;
    }
}

/// <summary>
/// Reads 16-bit mono sound out of a WAV file - anything else is refused rather than
/// silently converted.
/// </summary>
public static class WavFile
{
    public static (byte[] Pcm, int SampleRate) Read(string path)
    {
        using var reader = new BinaryReader(File.OpenRead(path), Encoding.ASCII);

        // The RIFF size that follows is read past and never checked against the file's length.
        if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("not a WAV file");
        reader.ReadInt32();
        if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("not a WAV file");

        int rate = 0, channels = 0, bits = 0;
        // A chunk header needs 8 bytes. Chunks of odd length carry one pad byte, so a 7-byte chunk
        // is skipped as 8.
        while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
        {
            var id = new string(reader.ReadChars(4));
            var length = reader.ReadInt32();
            if (id == "fmt ")
            {
                var format = reader.ReadInt16();
                channels = reader.ReadInt16();
                rate = reader.ReadInt32();
                reader.ReadInt32();
                reader.ReadInt16();
                bits = reader.ReadInt16();
                // A fmt chunk may run past its first 16 bytes. The rest is skipped so the next
                // header is read in place.
                reader.BaseStream.Seek(length - 16, SeekOrigin.Current);
                // Only format tag 1 passes, so an extensible-format file is refused even when it
                // holds PCM.
                if (format != 1) throw new InvalidDataException("the WAV file is not plain PCM");
            }
            else if (id == "data")
            {
                // A data chunk ahead of fmt still has 0 channels and 0 bits here, so it is
                // refused.
                if (channels != 1 || bits != 16)
                    throw new InvalidDataException($"the WAV file is {channels} channel(s) of {bits}-bit sound; voice follow reads 16-bit mono");
                // The rate is returned as read, unchecked. A truncated file gives fewer bytes than
                // the chunk names.
                return (reader.ReadBytes(length), rate);
            }
            else reader.BaseStream.Seek(length + (length & 1), SeekOrigin.Current);
        }
        // Reached when the chunks run out without a data chunk.
        throw new InvalidDataException("the WAV file has no sound");
    }
}
