using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BrameMex.Teleprompter.Engine.Import;

/// <summary>
/// Reads ONE older Word file (.doc) by having Word itself save it back out
/// as a .docx, then reading that. Windows-only: if Microsoft Word isn't
/// available this refuses with a plain explanation and imports nothing —
/// better than a half guess.
/// </summary>
public static partial class LegacyWordImporter
{
    /// <summary>Fixed best-effort limit — same rule as the other importers.</summary>
    public const int TimeLimitSeconds = 60;

    /// <summary>The Word constant for "WordprocessingML / DOCX" (saves with this are .docx).</summary>
    private const int WdFormatXmlDocument = 16;

    /// <summary>wdDoNotSaveChanges — close without keeping anything.</summary>
    private const int WdDoNotSaveChanges = 0;

    /// <summary>wdAlertsNone — don't let a dialog box stop an unattended import.</summary>
    private const int WdAlertsNone = 0;

    /// <summary>msoAutomationSecurityForceDisable — don't run macros hidden in the file.</summary>
    private const int MsoAutomationSecurityForceDisable = 3;

    /// <summary>
    /// Imports one .doc by converting it with Word.
    /// </summary>
    /// <exception cref="FileNotFoundException">The file is missing.</exception>
    /// <exception cref="NotSupportedException">Not running on Windows, or Word is not installed.</exception>
    public static ImportResult Import(string path, ImportOptions options)
    {
        // Only the file NAME is ever reported — never the expanded path.
        var sourceName = Path.GetFileName(path);
        // The full path is used for the check and the conversion, while messages name only the
        // file.
        var sourcePath = Path.GetFullPath(path);
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException($"{sourceName} was not found.", sourcePath);
        }

        if (!OperatingSystem.IsWindows())
        {
            throw new NotSupportedException(
                $"{sourceName} is an older kind of document that only Microsoft Word on Windows can read for the teleprompter. Open the file in the program that made it, save it as a Word document (.docx) and open that.");
        }

        // A null here means no COM class is registered under this ProgID.
        var wordType = Type.GetTypeFromProgID("Word.Application");
        if (wordType == null)
        {
            throw new NotSupportedException(
                $"{sourceName} is an older kind of document that needs Microsoft Word to read, and Word is not installed on this PC. Open the file in the program that made it, save it as a Word document (.docx) and open that.");
        }

        var tempFolder = Path.Combine(Path.GetTempPath(), "BrameMex Teleprompter");
        Directory.CreateDirectory(tempFolder);
        // A fresh Guid name per import keeps concurrent imports from overwriting each other's
        // converted copy.
        var temp = Path.Combine(tempFolder, $"{Guid.NewGuid():N}.docx");

        try
        {
            Convert(wordType, sourcePath, temp, sourceName);
            // The title comes from the user's original path, not the temp file, so it never shows
            // the random Guid name.
            return DocxImporter.Read(temp, ScriptImporter.TitleOf(path), "Older Word document", options);
        }
        finally
        {
            // This runs even when Convert or Read throws, and a failed delete is swallowed so it
            // cannot replace the result or the real exception.
            try { File.Delete(temp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Tidiness only.
            }
        }
    }

    /// <summary>The ids of every running Word process right now.</summary>
    private static HashSet<int> WordProcessIds()
    {
        var ids = new HashSet<int>();
        foreach (var p in Process.GetProcessesByName("WINWORD"))
        {
            ids.Add(p.Id);
            // Only the Id is kept, so each process handle is freed straight away.
            p.Dispose();
        }
        return ids;
    }

    /// <summary>Lets go of a COM object at once instead of waiting for the garbage collector.</summary>
    private static void Release(object? o)
    {
        if (o != null && Marshal.IsComObject(o))
        {
            // This drops every reference the runtime holds on the object, so it must not be used
            // after this call.
            Marshal.FinalReleaseComObject(o);
        }
    }
}
