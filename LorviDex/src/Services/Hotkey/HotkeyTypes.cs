namespace LorviDex.Services.Hotkey;

/// <summary>
/// Keys a hotkey can be bound to. A..Z and F1..F12 are contiguous and in order, so a key can be
/// computed as <c>KeyCode.A + offset</c>.
/// </summary>
public enum KeyCode
{
    Unknown = 0,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    Space,
    Escape
}

/// <summary>
/// Modifier keys of a hotkey chord.
/// </summary>
[Flags]
public enum ModifierKeys
{
    None = 0,
    Shift = 1,
    Control = 2,
    /// <summary>Option on macOS.</summary>
    Alt = 4,
    /// <summary>Command on macOS, the Windows/Super key elsewhere.</summary>
    Meta = 8
}

/// <summary>
/// How a registered hotkey reports its key.
/// </summary>
public enum HotkeyMode
{
    /// <summary>Pressed on the chord, released when its key or a modifier is let go.</summary>
    PushToTalk,
    /// <summary>Pressed on the chord only.</summary>
    Toggle,
    /// <summary>Pressed on the chord only.</summary>
    Press
}

/// <summary>
/// A key with its modifiers, as stored in settings.
/// </summary>
public record HotkeyDescriptor(KeyCode Key, ModifierKeys Modifiers)
{
    /// <summary>
    /// "⌃⇧E" on macOS (modifier symbols in the order ⌃⌥⇧⌘), "Ctrl+Shift+E" elsewhere.
    /// </summary>
    public string ToDisplayString(bool isMac)
    {
        var key = Key == KeyCode.Escape ? "Esc" : Key.ToString();
        if (isMac)
        {
            var symbols = (Modifiers.HasFlag(ModifierKeys.Control) ? "⌃" : "")
                + (Modifiers.HasFlag(ModifierKeys.Alt) ? "⌥" : "")
                + (Modifiers.HasFlag(ModifierKeys.Shift) ? "⇧" : "")
                + (Modifiers.HasFlag(ModifierKeys.Meta) ? "⌘" : "");
            return symbols + key;
        }

        var parts = new List<string>();
        if (Modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (Modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (Modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (Modifiers.HasFlag(ModifierKeys.Meta)) parts.Add("Meta");
        parts.Add(key);
        return string.Join("+", parts);
    }
}

/// <summary>
/// A hotkey registration: its id, chord and mode.
/// </summary>
public record HotkeyConfiguration(string Id, KeyCode Key, ModifierKeys Modifiers, HotkeyMode Mode);

/// <summary>
/// Carries the id of the hotkey that was pressed or released.
/// </summary>
public class HotkeyEventArgs : EventArgs
{
    public string HotkeyId { get; }

    public HotkeyEventArgs(string hotkeyId) => HotkeyId = hotkeyId;
}

/// <summary>
/// Global hotkeys: registered chords are reported wherever the focus is.
/// </summary>
public interface IHotkeyService
{
    event EventHandler<HotkeyEventArgs>? HotkeyPressed;
    event EventHandler<HotkeyEventArgs>? HotkeyReleased;

    /// <summary>Registers or replaces the hotkey with this id; false when it can't be registered.</summary>
    Task<bool> RegisterHotkeyAsync(HotkeyConfiguration configuration);

    Task UnregisterHotkeyAsync(string hotkeyId);

    /// <summary>Runs the global hook until <see cref="StopListeningAsync"/>.</summary>
    Task StartListeningAsync();

    Task StopListeningAsync();
}
