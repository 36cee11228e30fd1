using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using LorviDex.Services.Hotkey;

namespace LorviDex.Avalonia.Views;

/// <summary>
/// Modal dialog that captures a user-supplied push-to-talk hotkey.
///
/// Behaviour:
///   - Hold modifiers (Cmd/Ctrl/Option/Shift), then tap a trigger key
///   - Held modifiers are previewed live in the status line
///   - Esc cancels and closes the dialog
///   - The dialog result is exposed via <see cref="CaptureAsync"/>
/// </summary>
public partial class HotkeyCaptureDialog : AppWindow
{
    /// <summary>
    /// Stays null unless a valid chord was captured, so any other way of closing reads as a cancel.
    /// </summary>
    private (KeyCode, ModifierKeys)? _result;

    public HotkeyCaptureDialog()
    {
        InitializeComponent();
        // Lets the window itself hold focus, so key events reach it even without a focusable
        // child.
        Focusable = true;
        // Attach to the tunnel phase so the dialog grabs the keyboard before any
        // focused child can swallow our capture events.
        AddHandler(KeyDownEvent, OnKeyDown, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    public async Task<(KeyCode Key, ModifierKeys Modifiers)?> CaptureAsync(Window owner)
    {
        await ShowDialog(owner);
        return _result;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape → cancel without changing anything
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
        {
            _result = null;
            Close();
            e.Handled = true;
            return;
        }

        // Ignore bare modifier key presses — we need at least one trigger key
        // alongside modifiers to register a PTT chord.
        if (IsModifierKey(e.Key))
        {
            UpdatePreview(e.KeyModifiers, null);
            e.Handled = true;
            return;
        }

        var mods = ConvertModifiers(e.KeyModifiers);
        var key = ConvertKey(e.Key);

        // Unsupported keys and bare triggers leave the dialog open so the user can try again.
        if (key == KeyCode.Unknown)
        {
            CapturedText.Text = "Unsupported key";
            HintText.Text = "Try A-Z, F1-F12, Space, or Esc";
            e.Handled = true;
            return;
        }

        if (mods == ModifierKeys.None)
        {
            CapturedText.Text = $"{key}";
            HintText.Text = "Add at least one modifier (Cmd/Ctrl/Option/Shift)";
            e.Handled = true;
            return;
        }

        // Set before Close so CaptureAsync, which resumes once ShowDialog completes, returns it.
        _result = (key, mods);
        Close();
        e.Handled = true;
    }

    private void OnCancelClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        _result = null;
        Close();
    }

    private void UpdatePreview(KeyModifiers mods, KeyCode? key)
    {
        var parts = new System.Collections.Generic.List<string>();
        if (mods.HasFlag(KeyModifiers.Meta)) parts.Add("Cmd");
        if (mods.HasFlag(KeyModifiers.Control)) parts.Add("Ctrl");
        if (mods.HasFlag(KeyModifiers.Alt)) parts.Add("Option");
        if (mods.HasFlag(KeyModifiers.Shift)) parts.Add("Shift");
        if (key != null) parts.Add(key.ToString()!);

        CapturedText.Text = parts.Count == 0
            ? "Waiting…"
            : string.Join("+", parts) + "+ …";
        HintText.Text = "Now tap a trigger key (e.g. Space)";
    }

    private static bool IsModifierKey(Key key) => key is
        Key.LeftShift or Key.RightShift
        or Key.LeftAlt or Key.RightAlt
        or Key.LeftCtrl or Key.RightCtrl
        or Key.LWin or Key.RWin;

    /// <summary>
    /// Both ranges rely on A–Z and F1–F12 being contiguous and in the same order in Key and
    /// KeyCode, so Key.C maps to KeyCode.A + 2. Escape only reaches this switch with a modifier
    /// held.
    /// </summary>
    private static KeyCode ConvertKey(Key key) => key switch
    {
        >= Key.A and <= Key.Z => KeyCode.A + ((int)key - (int)Key.A),
        Key.Space => KeyCode.Space,
        Key.Escape => KeyCode.Escape,
        >= Key.F1 and <= Key.F12 => KeyCode.F1 + ((int)key - (int)Key.F1),
        _ => KeyCode.Unknown
    };

    private static ModifierKeys ConvertModifiers(KeyModifiers mods)
    {
        var result = ModifierKeys.None;
        if (mods.HasFlag(KeyModifiers.Shift)) result |= ModifierKeys.Shift;
        if (mods.HasFlag(KeyModifiers.Control)) result |= ModifierKeys.Control;
        if (mods.HasFlag(KeyModifiers.Alt)) result |= ModifierKeys.Alt;
        if (mods.HasFlag(KeyModifiers.Meta)) result |= ModifierKeys.Meta;
        return result;
    }
}
