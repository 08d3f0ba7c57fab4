namespace BrameMex.AppKit;

/// <summary>Where BrameMex programs keep their own files: a BrameMex folder in the user's local application data.</summary>
public static class AppKitPaths
{
    /// <summary>The BrameMex folder itself.</summary>
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "BrameMex");

    /// <summary>A path under the BrameMex folder, e.g. Sub("Models", name). Nothing is created.</summary>
    public static string Sub(params string[] parts) => Path.Combine([Root, .. parts]);
}
