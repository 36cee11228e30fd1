namespace LorviDex.Platform.macOS.Services.Permissions;

/// <summary>
/// Accessibility trust (needed for global hotkeys and simulated input), through AXIsProcessTrusted.
/// </summary>
public class AccessibilityPermissionHandler
{
    public bool IsAccessibilityPermissionGranted() => CheckAccessibilityPermission(false);

    /// <summary>With prompt, macOS asks the user to trust the app when it is not trusted yet.</summary>
    public bool CheckAccessibilityPermission(bool prompt)
    {
        if (!OperatingSystem.IsMacOS()) return false;
        if (!prompt) return MacFrameworks.AXIsProcessTrusted();

        var options = MacFrameworks.TrustedCheckOptions();
        try
        {
            return MacFrameworks.AXIsProcessTrustedWithOptions(options);
        }
        finally
        {
            MacFrameworks.CFRelease(options);
        }
    }
}
