using LorviDex.Platform.macOS.Services.Platform;
using LorviDex.Services.Security;

namespace LorviDex.Platform.macOS.Services.Security;

/// <summary>
/// Keeps credentials as generic passwords in the login keychain, through the security tool.
/// </summary>
public class KeychainCredentialService : ICredentialStorageService
{
    private const string ServiceName = "LorviDex";

    public async Task StoreAsync(string key, string value)
    {
        var (exitCode, _) = await HostProcess.RunAsync("security",
            new[] { "add-generic-password", "-U", "-s", ServiceName, "-a", key, "-w", value });
        if (exitCode != 0)
        {
            throw new InvalidOperationException($"Keychain refused to store '{key}' (exit {exitCode})");
        }
    }

    public async Task<string?> RetrieveAsync(string key)
    {
        var (exitCode, output) = await HostProcess.RunAsync("security",
            new[] { "find-generic-password", "-s", ServiceName, "-a", key, "-w" });
        return exitCode == 0 ? output.TrimEnd('\n') : null;
    }

    public Task DeleteAsync(string key)
        => HostProcess.RunAsync("security", new[] { "delete-generic-password", "-s", ServiceName, "-a", key });
}
