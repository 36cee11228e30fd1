using System;

namespace LorviDex.PluginSdk;

/// <summary>
/// Action performed by a recording trigger
/// </summary>
public enum RecordingTriggerAction
{
    /// <summary>
    /// Disabled is zero, so an unset field of this type means no action.
    /// </summary>
    Disabled = 0,
    ToggleRecording = 1,
    PushToTalk = 2,
    KeyboardShortcut = 3
}

/// <summary>
/// Event args for trigger events (hotkey press/release, etc.)
/// </summary>
public class TriggerEventArgs : EventArgs
{
    public string TriggerId { get; }
    public RecordingTriggerAction Action { get; }
    public string? KeyboardShortcut { get; }
    public DateTime Timestamp { get; }

    public TriggerEventArgs(string triggerId, RecordingTriggerAction action, string? keyboardShortcut = null)
    {
        TriggerId = triggerId;
        Action = action;
        KeyboardShortcut = keyboardShortcut;
        // The timestamp is taken in UTC when these args are created, not when the key event itself
        // occurred.
        Timestamp = DateTime.UtcNow;
    }
}
