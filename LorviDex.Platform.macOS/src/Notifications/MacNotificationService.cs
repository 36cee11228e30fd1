using LorviDex.Platform.macOS.Services.Platform;
using LorviDex.Services.Notifications;

namespace LorviDex.Platform.macOS.Services.Notifications;

/// <summary>
/// Posts a Notification Center notification through osascript.
/// </summary>
public class MacNotificationService : INotificationService
{
    public Task ShowNotificationAsync(string title, string message)
        => HostProcess.OsaScriptAsync(
            $"display notification {HostProcess.AppleScriptString(message)} with title {HostProcess.AppleScriptString(title)}");
}
