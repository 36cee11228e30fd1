using LorviDex.Services.Platform;

namespace LorviDex.Platform.macOS.Services.Platform;

/// <summary>
/// The app's files live in &lt;ApplicationData&gt;/LorviDex (~/Library/Application Support/LorviDex
/// on macOS), which is where App reads the theme before any service exists.
/// </summary>
public class MacPlatformPaths : IPlatformPaths
{
    public static string AppDataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorviDex");

    public string SettingsFilePath => Path.Combine(AppDataDirectory, "settings.json");

    public void EnsureDirectoriesExist() => Directory.CreateDirectory(AppDataDirectory);
}
