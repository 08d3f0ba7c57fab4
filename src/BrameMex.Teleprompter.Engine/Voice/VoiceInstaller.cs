using BrameMex.AppKit;
using BrameMex.AppKit.Downloads;
using System.IO.Compression;

namespace BrameMex.Teleprompter.Engine.Voice;

/// <summary>
/// Puts the speech-recognition files - the Vosk engine for your system and the small English
/// model - into the teleprompter's own folder, fetching them once.
/// </summary>
public static class VoiceInstaller
{
    /// <summary>The model folder name, as Alpha Cephei packages it.</summary>
    public const string ModelName = "vosk-model-small-en-us-0.15";
    /// <summary>
    /// The archive's hash and size below belong to this exact file, so a new model URL needs
    /// ModelSha256, ModelBytes and ModelName changed with it.
    /// </summary>
    public const string ModelUrl = "https://alphacephei.com/vosk/models/vosk-model-small-en-us-0.15.zip";
    public const string ModelSha256 = "30f26242c4eb449f948e42cb302dd7a686cb29a3423a8367f99ff41780942498";
    public const long ModelBytes = 41_205_931;

    public const string LicensePage = "https://github.com/alphacep/vosk-api/blob/master/COPYING";
    /// <summary>The Alpha Cephei page that lists the models.</summary>
    public const string ModelsPage = "https://alphacephei.com/vosk/models";

    /// <summary>
    /// The build for this machine - the Mac one on a Mac, the Windows one anywhere else - so
    /// each machine fetches only its own.
    /// </summary>
    private static EngineBuild Build => OperatingSystem.IsMacOS() ? MacBuild : WindowsBuild;
    /// <summary>
    /// These follow Build, so they give the Mac or the Windows values depending on the machine they
    /// run on.
    /// </summary>
    public static string EngineVersion => Build.Version;
    public static string EngineUrl => Build.Url;
    public static string EngineSha256 => Build.Sha256;
    public static long EngineBytes => Build.Bytes;

    /// <summary>The engine folder, named for its version.</summary>
    public static string EngineFolder => AppKitPaths.Sub("Vosk", Build.Top);
    /// <summary>The model folder.</summary>
    public static string ModelFolder => AppKitPaths.Sub("Models", ModelName);
    /// <summary>The engine's library, as the engine loads it.</summary>
    public static string EngineDll => Path.Combine(EngineFolder, Build.Library);

    /// <summary>
    /// Counts both archives even when one is already installed. On Windows 14,882,445 + 41,205,931
    /// = 56,088,376 bytes; on a Mac 4,702,506 + 41,205,931 = 45,908,437.
    /// </summary>
    public static long TotalBytes => EngineBytes + ModelBytes;

    /// <summary>Set to 1 to treat the voice files as absent, whatever is on disk.</summary>
    public const string HideVariable = "BRAMEMEX_NO_VOICE";

    /// <summary>True when both files are in place - a half-fetched install counts as absent.</summary>
    public static bool EngineInstalled =>
        Environment.GetEnvironmentVariable(HideVariable) != "1" && File.Exists(EngineDll)
        && (Build.Helper is null || File.Exists(Path.Combine(EngineFolder, Build.Helper)));
    /// <summary>True when the model's key files are in place.</summary>
    public static bool ModelInstalled =>
        Environment.GetEnvironmentVariable(HideVariable) != "1"
        && File.Exists(Path.Combine(ModelFolder, "am", "final.mdl"))
        && File.Exists(Path.Combine(ModelFolder, "conf", "model.conf"));
    /// <summary>True when everything the voice-follow needs is present.</summary>
    public static bool Installed => EngineInstalled && ModelInstalled;

    /// <summary>One platform's Vosk build and the library it loads.</summary>
    private sealed record EngineBuild(string Version, string Top, string Url, string Sha256, long Bytes, string Library, string? Helper);

    // The Windows build also needs its C++ runtime library beside the engine.
    private static readonly EngineBuild WindowsBuild = new(
        Version: "0.3.45",
        Top: "vosk-win64-0.3.45",
        Url: "https://github.com/alphacep/vosk-api/releases/download/v0.3.45/vosk-win64-0.3.45.zip",
        Sha256: "f1dcc9cca460630f81ea8f71794f69c80bed6556d2a4e6237b5785e1d2dff34b",
        Bytes: 14_882_445,
        Library: "libvosk.dll",
        Helper: "libstdc++-6.dll");

    /// <summary>
    /// No helper, so on a Mac EngineInstalled checks the dylib alone. The version differs from the
    /// Windows one, so the engine folder name differs too.
    /// </summary>
    private static readonly EngineBuild MacBuild = new(
        Version: "0.3.42",
        Top: "vosk-osx-0.3.42",
        Url: "https://github.com/alphacep/vosk-api/releases/download/v0.3.42/vosk-osx-0.3.42.zip",
        Sha256: "65395f196c9d0583d79949142b25560acaf9c295f36284e18433097f3adb0ea1",
        Bytes: 4_702_506,
        Library: "libvosk.dylib",
        Helper: null);

    /// <summary>
    /// Each half is skipped when already in place, so running this again after a failure fetches
    /// only what is still missing.
    /// </summary>
    public static async Task Install(IProgress<string>? status, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        var temp = AppKitPaths.Sub("Vosk", "download");
        Directory.CreateDirectory(temp);

        if (!EngineInstalled)
        {
            status?.Report($"Downloading the speech engine (Vosk {EngineVersion}, {Downloader.Megabytes(EngineBytes)})...");
            var zip = Path.Combine(temp, Build.Top + ".zip");
            await Downloader.Download(EngineUrl, zip, EngineSha256, progress, ct);

            status?.Report("Unpacking the speech engine...");
            // The token stops the unpack only if it has not started yet; once running, it goes to
            // the end.
            await Task.Run(() => Unpack(zip, AppKitPaths.Sub("Vosk"), Build.Top), ct);
            // Reached only after a good unpack. When Unpack throws, the archive stays in the
            // download folder.
            File.Delete(zip);
        }

        if (!ModelInstalled)
        {
            status?.Report($"Downloading the English speech model ({Downloader.Megabytes(ModelBytes)})...");
            var zip = Path.Combine(temp, ModelName + ".zip");
            await Downloader.Download(ModelUrl, zip, ModelSha256, progress, ct);

            status?.Report("Unpacking the English speech model...");
            await Task.Run(() => Unpack(zip, AppKitPaths.Sub("Models"), ModelName), ct);
            File.Delete(zip);
        }

        // Only an IOException is ignored here, so a leftover download folder never fails an
        // install whose files are in place; other errors still propagate.
        try { Directory.Delete(temp, recursive: true); } catch (IOException) { }

        // An archive can unpack without error yet lack a key file. With BRAMEMEX_NO_VOICE set to 1
        // this throws every time, after both downloads.
        if (!Installed)
            throw new InvalidDataException("the voice-follow files are not complete after unpacking");
        status?.Report("Voice follow is installed.");
    }

    /// <summary>
    /// Both archives open with a folder holding the files, and only that folder is wanted,
    /// without the .lib and .h files that are there for building against Vosk.
    /// The unpack lands in a folder of its own and is moved into place at the end, so a failed
    /// one never leaves the engine or the model half in place.
    /// </summary>
    private static void Unpack(string zip, string parent, string top)
    {
        // The work folder sits beside the final one. A leftover from an earlier failed run is
        // cleared first.
        var unpacking = Path.Combine(parent, top + ".unpacking");
        if (Directory.Exists(unpacking)) Directory.Delete(unpacking, recursive: true);
        Directory.CreateDirectory(unpacking);

        // The trailing separator stops a sibling such as "X.unpacking2" from passing as inside.
        // Any entry that resolves outside, like "../x", is refused before anything is written.
        var guard = Path.GetFullPath(unpacking) + Path.DirectorySeparatorChar;
        using (var archive = ZipFile.OpenRead(zip))
            foreach (var entry in archive.Entries)
            {
                var destination = Path.GetFullPath(Path.Combine(unpacking, entry.FullName));
                if (!destination.StartsWith(guard, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("the archive names a file outside its folder: " + entry.FullName);
                // Zip names use '/', and a trailing one marks a folder entry.
                if (entry.FullName.EndsWith('/'))
                {
                    Directory.CreateDirectory(destination);
                    continue;
                }
                // Matched by file name at any depth, not only in the top folder.
                if (entry.Name.EndsWith(".lib", StringComparison.OrdinalIgnoreCase)
                    || entry.Name.EndsWith(".h", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Archives may list files without their folders, so the parent is made here.
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                entry.ExtractToFile(destination, overwrite: true);
            }

        // Only the top folder is moved; anything else at the archive's root is dropped with the
        // work folder.
        var folder = Path.Combine(unpacking, top);
        if (!Directory.Exists(folder))
            throw new InvalidDataException("the archive does not hold the folder " + top);
        var final = Path.Combine(parent, top);
        // An older or partial folder of the same name is replaced. A failure between this delete
        // and the move leaves no folder, which the Installed checks read as absent.
        if (Directory.Exists(final)) Directory.Delete(final, recursive: true);
        Directory.Move(folder, final);
        Directory.Delete(unpacking, recursive: true);
    }
}
