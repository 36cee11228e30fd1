namespace LorviDex.Services.Security;

/// <summary>
/// Stores secrets (tokens, the account email) in the platform's credential store.
/// </summary>
public interface ICredentialStorageService
{
    Task StoreAsync(string key, string value);

    /// <summary>Null when nothing is stored under the key.</summary>
    Task<string?> RetrieveAsync(string key);

    Task DeleteAsync(string key);
}
