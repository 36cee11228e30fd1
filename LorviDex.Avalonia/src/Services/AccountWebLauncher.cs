using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using LorviDex.Services.Auth;

namespace LorviDex.Avalonia.Services;

/// <summary>
/// Opens the LorviDex web account page in the user's default browser, with an exchange token
/// attached so the desktop client and the web account are auto-signed-in to the same identity.
/// </summary>
/// <remarks>
/// Flow: request an exchange token with our current device session → server returns a
/// token scoped to that user → we open
///   https://account.example/account?t={token}
///
/// Fallback: if the exchange call fails (offline, 401, anything), we open the plain
/// /account/login URL. The user can still sign in manually.
/// </remarks>
public sealed class AccountWebLauncher
{
    private const string BaseUrl = "https://account.example";
    private readonly LorviDexApiService _api;
    private readonly ILogger? _logger;

    public AccountWebLauncher(LorviDexApiService api, ILogger? logger = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _logger = logger;
    }

    /// <summary>Build the account URL.</summary>
    public static string BuildAccountUrl(string? token)
    {
        // A null or empty token means the exchange failed, so the plain login page is used. The
        // token is escaped so characters like '+', '&' or '=' survive the query string. For
        // example, "a b" becomes "?t=a%20b".
        return string.IsNullOrEmpty(token)
            ? $"{BaseUrl}/account/login"
            : $"{BaseUrl}/account?t={Uri.EscapeDataString(token)}";
    }

    /// <summary>
    /// Request an exchange token and open the URL in the default browser. Always opens
    /// something — if the exchange fails, falls back to the plain login page.
    /// </summary>
    public async Task OpenAccountAsync()
    {
        string? token = null;
        try
        {
            token = await _api.RequestExchangeTokenAsync();
        }
        catch (Exception ex)
        {
            // Log but don't rethrow — the fallback URL still gives the user a working login page
            _logger?.LogWarning(ex, "Exchange token request threw");
        }

        var url = BuildAccountUrl(token);
        try
        {
            // UseShellExecute is needed to hand a URL to the default browser; without it .NET
            // tries to run the URL as an executable. A launch failure is only logged, so this
            // method never throws.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to open account URL {Url}", url);
        }
    }
}
