namespace LorviDex.Models;

/// <summary>
/// How the recording hotkey drives a recording.
/// </summary>
public enum RecordingMode
{
    /// <summary>Record while the hotkey is held.</summary>
    PushToTalk,

    /// <summary>One press starts, the next press stops.</summary>
    Toggle
}
