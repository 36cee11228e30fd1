namespace LorviDex.Avalonia.Assets;

/// <summary>
/// Provides paths to tray icon assets.
/// </summary>
public static class TrayIconAssets
{
    /// <summary>
    /// Gets the path to the idle (normal) tray icon.
    /// </summary>
    public static string IdleIconPath => GetAssetPath("tray-idle.png");

    /// <summary>
    /// Gets the path to the recording tray icon.
    /// </summary>
    public static string RecordingIconPath => GetAssetPath("tray-recording.png");

    /// <summary>
    /// Gets the path to the processing tray icon.
    /// </summary>
    public static string ProcessingIconPath => GetAssetPath("tray-processing.png");

    /// <summary>
    /// Order: base-directory Assets, then on macOS the bundle's Resources and Resources/Assets,
    /// then Assets beside the assembly. If none exists, the first candidate is returned, so the
    /// path may not point at a file.
    /// </summary>
    private static string GetAssetPath(string filename)
    {
        var baseDir = AppContext.BaseDirectory;

        // Assets folder in the application base directory
        var devPath = Path.Combine(baseDir, "Assets", filename);
        if (File.Exists(devPath))
            return devPath;

        // In app bundle (Resources folder), assets are in Resources
        if (OperatingSystem.IsMacOS())
        {
            var bundlePath = Path.Combine(baseDir, "..", "Resources", filename);
            if (File.Exists(bundlePath))
                return bundlePath;

            // Alternative bundle path: MacOS/../Resources/Assets/
            var bundlePathAssets = Path.Combine(baseDir, "..", "Resources", "Assets", filename);
            if (File.Exists(bundlePathAssets))
                return bundlePathAssets;
        }

        // Fallback: try relative to executable
        var exePath = Path.GetDirectoryName(typeof(TrayIconAssets).Assembly.Location);
        // GetDirectoryName gives null for a Location with no directory part, which skips this
        // step.
        if (exePath != null)
        {
            var fallback = Path.Combine(exePath, "Assets", filename);
            if (File.Exists(fallback))
                return fallback;
        }

        // Return dev path as last resort (may not exist)
        return devPath;
    }

    /// <summary>
    /// Checks if the idle and recording tray icon assets exist.
    /// </summary>
    public static bool AllAssetsExist()
    {
        // The processing icon is not checked, so this can be true while that file is missing.
        return File.Exists(IdleIconPath) &&
               File.Exists(RecordingIconPath);
    }
}
