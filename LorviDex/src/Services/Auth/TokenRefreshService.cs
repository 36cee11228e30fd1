using System;
using System.Globalization;
using System.Threading.Tasks;
using LorviDex.Services.Security;

namespace LorviDex.Services.Auth;

/// <summary>
/// Manages JWT token lifecycle - checking validity and storing tokens
/// </summary>
public class TokenRefreshService
{
    private readonly ICredentialStorageService _credentialStorage;
    /// <summary>
    /// Tokens count as invalid this long before their stored expiry, so callers get null early
    /// enough to refresh before the server would reject them.
    /// </summary>
    private readonly TimeSpan _tokenRefreshBuffer = TimeSpan.FromMinutes(5);

    public TokenRefreshService(ICredentialStorageService credentialStorage)
    {
        _credentialStorage = credentialStorage ?? throw new ArgumentNullException(nameof(credentialStorage));
    }

    /// <summary>
    /// Check if we have a valid access token
    /// </summary>
    public async Task<bool> IsTokenValidAsync()
    {
        var accessToken = await _credentialStorage.RetrieveAsync("lorvidex_access_token");

        if (string.IsNullOrEmpty(accessToken))
        {
            return false;
        }

        // Check if token is close to expiry
        var expiryStr = await _credentialStorage.RetrieveAsync("lorvidex_token_expiry");
        if (string.IsNullOrEmpty(expiryStr))
        {
            return false;
        }

        // Expiry is written in round-trip "O" form from a UTC time, so it is parsed invariantly as
        // UTC; a value that does not parse counts as invalid.
        if (DateTime.TryParse(expiryStr, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var expiry))
        {
            // Example: stored at 12:00 UTC with expiresIn 3600, the expiry is 13:00 and this
            // returns true only until 12:55.
            return expiry > DateTime.UtcNow.Add(_tokenRefreshBuffer);
        }

        return false;
    }

    /// <summary>
    /// Get current access token
    /// </summary>
    public async Task<string?> GetAccessTokenAsync()
    {
        // Returns null when the token is missing, past expiry or inside the buffer, so callers
        // never get a token about to lapse.
        if (await IsTokenValidAsync())
        {
            return await _credentialStorage.RetrieveAsync("lorvidex_access_token");
        }

        return null;
    }

    /// <summary>
    /// Store tokens after successful authentication
    /// </summary>
    public async Task StoreTokensAsync(string accessToken, string refreshToken, int expiresIn, string? userEmail)
    {
        // Expiry comes from the local clock at storage time, not from the token itself.
        var expiry = DateTime.UtcNow.AddSeconds(expiresIn);

        await _credentialStorage.StoreAsync("lorvidex_access_token", accessToken);

        // An empty refresh token or email leaves any earlier stored value in place.
        if (!string.IsNullOrEmpty(refreshToken))
        {
            await _credentialStorage.StoreAsync("lorvidex_refresh_token", refreshToken);
        }

        await _credentialStorage.StoreAsync("lorvidex_token_expiry", expiry.ToString("O"));

        if (!string.IsNullOrEmpty(userEmail))
        {
            await _credentialStorage.StoreAsync("lorvidex_user_email", userEmail);
        }
    }

    /// <summary>
    /// Get the stored user email
    /// </summary>
    public async Task<string?> GetUserEmailAsync()
    {
        return await _credentialStorage.RetrieveAsync("lorvidex_user_email");
    }

    /// <summary>
    /// Clear all stored tokens
    /// </summary>
    public async Task ClearTokensAsync()
    {
        await _credentialStorage.DeleteAsync("lorvidex_access_token");
        await _credentialStorage.DeleteAsync("lorvidex_refresh_token");
        await _credentialStorage.DeleteAsync("lorvidex_token_expiry");
        await _credentialStorage.DeleteAsync("lorvidex_user_email");
    }

    /// <summary>
    /// Get the refresh token for authenticating with backend
    /// </summary>
    public async Task<string?> GetRefreshTokenAsync()
    {
        return await _credentialStorage.RetrieveAsync("lorvidex_refresh_token");
    }
}
