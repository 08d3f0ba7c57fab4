using System.Runtime.InteropServices;
using System.Text;

namespace BrameMex.Teleprompter.Engine.Voice;

/// <summary>A capture device, handing out 16-bit mono sound as it comes.</summary>
public interface IMicrophone : IDisposable
{
    /// <summary>A piece of sound: 16-bit little-endian mono samples.</summary>
    event Action<byte[]>? Data;

    /// <summary>The capture stopped on its own, with why.</summary>
    event Action<string>? Failed;

    void Start();

    void Stop();
}

/// <summary>
/// The system's microphones, through OpenAL's capture API (OpenAL Soft, which reaches PulseAudio, ALSA, WASAPI and Core Audio).
/// OpenAL is looked up by each system's own library name when it is first needed.
/// </summary>
public static unsafe class Microphones
{
    /// <summary>
    /// ALC enum values, passed unchanged to alcGetString and alcGetIntegerv.
    /// </summary>
    const int CaptureDeviceSpecifier = 0x310;
    const int CaptureSamples = 0x312;
    const int Connected = 0x313;
    const int FormatMono16 = 0x1101;

    static readonly object Gate = new();
    static IntPtr _lib;

    static IntPtr Lib
    {
        get
        {
            lock (Gate)
            {
                if (_lib != IntPtr.Zero) return _lib;
                // The first name that loads is kept for the process. A failed search stores
                // nothing, so each later call searches again and throws again.
                foreach (var name in new[] { "libopenal.so.1", "libopenal.so", "OpenAL32.dll", "soft_oal.dll", "libopenal.1.dylib", "openal" })
                    if (NativeLibrary.TryLoad(name, out _lib)) return _lib;
                throw new InvalidOperationException("no microphone can be opened: OpenAL (libopenal) is not installed");
            }
        }
    }

    static IntPtr Fn(string name) => NativeLibrary.GetExport(Lib, name);

    /// <summary>The names of the capture devices, in the order <see cref="Open"/> numbers them.</summary>
    public static List<string> List()
    {
        var alcGetString = (delegate* unmanaged[Cdecl]<IntPtr, int, byte*>)Fn("alcGetString");
        var names = new List<string>();
        // With no device, the capture specifier is a list of names, each ending in a zero byte,
        // with one more zero byte after the last.
        var p = alcGetString(IntPtr.Zero, CaptureDeviceSpecifier);
        while (p is not null && *p != 0)
        {
            var length = 0;
            while (p[length] != 0) length++;
            names.Add(Encoding.UTF8.GetString(p, length));
            p += length + 1;
        }
        return names;
    }

    /// <summary>Opens a capture device by its number in <see cref="List"/>, or the default one for -1, at the sample rate asked.</summary>
    public static IMicrophone Open(int device, int sampleRate)
    {
        var name = device >= 0
            ? List().ElementAtOrDefault(device) ?? throw new InvalidOperationException($"there is no microphone number {device}")
            : null;
        var open = (delegate* unmanaged[Cdecl]<byte*, uint, int, int, IntPtr>)Fn("alcCaptureOpenDevice");
        IntPtr handle;
        // A null name asks OpenAL for the default device; a named one needs its terminating zero
        // byte. The last argument is the device buffer in samples, one second's worth.
        fixed (byte* p = name is null ? null : Encoding.UTF8.GetBytes(name + "\0"))
            handle = open(p, (uint)sampleRate, FormatMono16, sampleRate);
        if (handle == IntPtr.Zero)
            throw new InvalidOperationException($"the microphone {name ?? "(default)"} could not be opened at {sampleRate} Hz");
        return new Capture(handle, sampleRate);
    }

    sealed class Capture(IntPtr device, int sampleRate) : IMicrophone
    {
        IntPtr _device = device;
        Thread? _thread;
        volatile bool _running;

        public event Action<byte[]>? Data;
        public event Action<string>? Failed;

        public void Start()
        {
            ((delegate* unmanaged[Cdecl]<IntPtr, void>)Fn("alcCaptureStart"))(_device);
            _running = true;
            _thread = new Thread(Pump) { IsBackground = true, Name = "microphone" };
            _thread.Start();
        }

        // Takes what the device has gathered every 20 ms; a device that goes away ends the capture with Failed.
        void Pump()
        {
            var getIntegers = (delegate* unmanaged[Cdecl]<IntPtr, int, int, int*, void>)Fn("alcGetIntegerv");
            var samples = (delegate* unmanaged[Cdecl]<IntPtr, byte*, int, void>)Fn("alcCaptureSamples");
            // Two bytes per 16-bit sample, so one second of audio, the same size as the device
            // buffer asked for in Open.
            var buffer = new byte[sampleRate * 2];
            while (_running)
            {
                // connected starts at 1, so a driver that leaves the value unset counts as still
                // connected.
                int count, connected = 1;
                getIntegers(_device, CaptureSamples, 1, &count);
                getIntegers(_device, Connected, 1, &connected);
                if (connected == 0)
                {
                    _running = false;
                    Failed?.Invoke("the microphone was disconnected");
                    return;
                }
                if (count > 0)
                {
                    // Never more than the buffer holds; the rest is taken on the next pass.
                    count = Math.Min(count, buffer.Length / 2);
                    fixed (byte* b = buffer)
                        samples(_device, b, count);
                    // Each piece is a fresh array, so listeners can keep it while the buffer is
                    // reused.
                    Data?.Invoke(buffer.AsSpan(0, count * 2).ToArray());
                }
                else
                {
                    // Sleeps only when nothing was gathered, so a backlog drains without waiting.
                    Thread.Sleep(20);
                }
            }
        }

        public void Stop()
        {
            if (!_running) return;
            _running = false;
            // Gives the pump up to a second to see _running go false before the device is stopped
            // under it.
            _thread?.Join(1000);
            ((delegate* unmanaged[Cdecl]<IntPtr, void>)Fn("alcCaptureStop"))(_device);
        }

        public void Dispose()
        {
            Stop();
            // A second Dispose finds the handle cleared and closes nothing.
            if (_device == IntPtr.Zero) return;
            ((delegate* unmanaged[Cdecl]<IntPtr, byte>)Fn("alcCaptureCloseDevice"))(_device);
            _device = IntPtr.Zero;
        }
    }
}
