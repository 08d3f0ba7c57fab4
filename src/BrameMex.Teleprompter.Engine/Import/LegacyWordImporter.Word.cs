using System.Diagnostics;
using System.Runtime.Versioning;

namespace BrameMex.Teleprompter.Engine.Import;

public static partial class LegacyWordImporter
{
    /// <summary>
    /// Has Word open <paramref name="source"/> read-only, hidden, with no alerts and no macros, and save it as a .docx at
    /// <paramref name="target"/>. A Word this started is quit afterwards, and ended when it outlives <see cref="TimeLimitSeconds"/>.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void Convert(Type wordType, string source, string target, string sourceName)
    {
        // Word processes already running are recorded, so that on a timeout only the ones started
        // since then are killed.
        var before = WordProcessIds();
        dynamic? word = null;
        dynamic? documents = null;
        dynamic? document = null;
        // The COM work runs on its own task so the wait below can be bounded; a call that never
        // returns cannot hold the import past the limit.
        var work = Task.Run(() =>
        {
            word = Activator.CreateInstance(wordType)!;
            word.Visible = false;
            word.DisplayAlerts = WdAlertsNone;
            word.AutomationSecurity = MsoAutomationSecurityForceDisable;
            documents = word.Documents;
            // The arguments are ConfirmConversions false, ReadOnly true and AddToRecentFiles
            // false.
            document = documents.Open(source, false, true, false);
            document.SaveAs2(target, WdFormatXmlDocument);
            document.Close(WdDoNotSaveChanges);
        });
        var finished = Task.WaitAny([work], TimeSpan.FromSeconds(TimeLimitSeconds)) == 0;
        try
        {
            if (finished)
            {
                // Quit is asked only when the work finished. After a timeout, the new processes
                // are killed below instead.
                word?.Quit(WdDoNotSaveChanges);
            }
        }
        catch (Exception)
        {
            // Word went away on its own.
        }
        finally
        {
            Release(document);
            Release(documents);
            Release(word);
            // A Word that this import started and that is still there now is ended, so it does not linger hidden.
            if (!finished)
            {
                foreach (var id in WordProcessIds().Except(before))
                {
                    try
                    {
                        using var p = Process.GetProcessById(id);
                        p.Kill();
                    }
                    catch (Exception gone) when (gone is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
                    {
                    }
                }
            }
        }
        if (!finished)
        {
            throw new TimeoutException($"Word took longer than {TimeLimitSeconds} seconds to read {sourceName}, so the import was stopped.");
        }
        // The work's exception is read only once the task has finished; after a timeout the
        // TimeoutException above is thrown instead.
        if (work.Exception?.GetBaseException() is { } failed)
        {
            throw new InvalidDataException($"Word could not read {sourceName}: {failed.Message}", failed);
        }
    }
}
