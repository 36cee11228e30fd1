namespace LorviDex.Services.Input;

/// <summary>
/// Sends synthetic keyboard input to the app in front.
/// </summary>
public interface IInputSimulatorService
{
    Task TypeTextAsync(string text);

    /// <summary>Copy shortcut: Cmd+C on macOS, Ctrl+C elsewhere.</summary>
    Task SimulateCopySelectionAsync();

    /// <summary>Paste shortcut: Cmd+V on macOS, Ctrl+V elsewhere.</summary>
    Task SimulatePasteAsync();
}
