using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using LorviDex.Services;

namespace LorviDex.Avalonia.Services;

public enum UpdateCheckStatus
{
    UpdateAvailable,
    UpToDate,
    Error
}

public sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    string CurrentVersion,
    string? NewVersion = null,
    string? DownloadUrl = null,
    string? ErrorMessage = null);

/// <summary>
/// Checks the backend's update feed (<c>/updates/latest</c>) for a newer version than this one.
/// </summary>
public sealed class UpdateService : IDisposable
{
    private const string ApiBaseUrl = "https://transcribe-api.example";

    private readonly ILogger<UpdateService>? _logger;
    private HttpClient? _httpClient;

    public UpdateService(ILogger<UpdateService>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// False in a Mac App Store build (it carries a store receipt), where the store delivers
    /// updates.
    /// </summary>
    public static bool IsAvailable => !File.Exists(Path.Combine(AppContext.BaseDirectory, "..", "_MASReceipt", "receipt"));

    public static string CurrentVersion
    {
        get
        {
            var version = typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0);
            return $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
        }
    }

    public void Initialize()
    {
        _httpClient ??= new HttpClient
        {
            BaseAddress = new Uri(BackendUrl.Resolve(ApiBaseUrl)),
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    public async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        Initialize();
        var current = CurrentVersion;
        try
        {
            var json = await _httpClient!.GetStringAsync("/updates/latest");
            using var doc = JsonDocument.Parse(json);
            var data = doc.RootElement.GetProperty("data");
            var latest = data.GetProperty("latestVersion").GetString() ?? "";
            var url = data.TryGetProperty("downloadUrl", out var u) ? u.GetString() : null;
            if (!Version.TryParse(latest, out var latestVersion))
            {
                return new UpdateCheckResult(UpdateCheckStatus.Error, current, ErrorMessage: $"Unreadable version '{latest}'");
            }
            return latestVersion > Version.Parse(current)
                ? new UpdateCheckResult(UpdateCheckStatus.UpdateAvailable, current, latest, url)
                : new UpdateCheckResult(UpdateCheckStatus.UpToDate, current);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Update check failed");
            return new UpdateCheckResult(UpdateCheckStatus.Error, current, ErrorMessage: ex.Message);
        }
    }

    public void Dispose() => _httpClient?.Dispose();
}
