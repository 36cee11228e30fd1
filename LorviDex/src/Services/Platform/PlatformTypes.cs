namespace LorviDex.Services.Platform;

/// <summary>
/// Where the app keeps its files on this platform.
/// </summary>
public interface IPlatformPaths
{
    string SettingsFilePath { get; }

    void EnsureDirectoriesExist();
}

/// <summary>
/// Identifies the app that was in front, so it can be brought back before text is typed.
/// </summary>
public record ForegroundAppToken(int ProcessId, string? BundleIdentifier, string? Name);

/// <summary>
/// Captures the frontmost app and restores it later.
/// </summary>
public interface IForegroundAppService
{
    /// <summary>Null when the front app can't be determined.</summary>
    ForegroundAppToken? Capture();

    /// <summary>True when the app was brought back to the front.</summary>
    Task<bool> RestoreAsync(ForegroundAppToken token);
}

/// <summary>
/// Used where no platform service is registered: captures nothing and restores nothing.
/// </summary>
public sealed class NullForegroundAppService : IForegroundAppService
{
    public ForegroundAppToken? Capture() => null;

    public Task<bool> RestoreAsync(ForegroundAppToken token) => Task.FromResult(false);
}
