namespace LorviDex.ViewModels.Services;

/// <summary>
/// Launch at login.
/// </summary>
public interface IStartupService
{
    bool IsLaunchAtLoginEnabled { get; }

    void SetLaunchAtLogin(bool enabled);
}
