namespace LorviDex.Services.Notifications;

/// <summary>
/// Shows system notifications.
/// </summary>
public interface INotificationService
{
    Task ShowNotificationAsync(string title, string message);
}
