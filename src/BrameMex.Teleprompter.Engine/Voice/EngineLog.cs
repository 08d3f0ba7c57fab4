using BrameMex.AppKit;

namespace BrameMex.Teleprompter.Engine.Voice;

/// <summary>The engine's log: timed lines in a file under the BrameMex folder, which a program can hand to the feedback form.</summary>
public static class EngineLog
{
    /// <summary>
    /// Serialises writers within this process so lines from different threads don't interleave.
    /// </summary>
    static readonly object Gate = new();

    /// <summary>The log file.</summary>
    public static string File => AppKitPaths.Sub("Logs", "engine.log");

    /// <summary>Appends a line, with the time, to the log; a log that can't be written is passed over.</summary>
    public static void Write(string line)
    {
        lock (Gate)
        {
            try
            {
                // The folder is created on every write, so a Logs folder removed while running
                // comes back.
                Directory.CreateDirectory(Path.GetDirectoryName(File)!);
                System.IO.File.AppendAllText(File, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
