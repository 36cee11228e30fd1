namespace LorviDex.Services.RemoteControl;

/// <summary>
/// Request for switching microphone device.
/// </summary>
internal class MicrophoneRequest
{
    /// <summary>
    /// Index into the device list is not range-checked here, so a negative or out-of-range value
    /// passes through unchanged.
    /// </summary>
    public int Index { get; set; }
}

/// <summary>
/// Request for updating keyboard shortcuts.
/// </summary>
internal class ShortcutsRequest
{
    /// <summary>
    /// Null when the field is absent from the request, which is distinct from an empty dictionary.
    /// </summary>
    public Dictionary<string, string>? Shortcuts { get; set; }
}

/// <summary>
/// Request for suggesting actions for selected text.
/// </summary>
internal class SuggestActionsRequest
{
    public string? Text { get; set; }
    public string? ProcessName { get; set; }
    public string? WindowTitle { get; set; }
}

/// <summary>
/// Request for generating reply suggestions.
/// </summary>
internal class GenerateReplyRequest
{
    public string? OriginalText { get; set; }
    public string? Instruction { get; set; }
    public string? ContextType { get; set; }
    public string? ProcessName { get; set; }
    public string? WindowTitle { get; set; }
}

/// <summary>
/// Request for stopping or cancelling a remote transcription session.
/// </summary>
internal class RemoteTranscriptionStopRequest
{
    public string? SessionId { get; set; }
    /// <summary>
    /// False stops the session normally; true cancels it instead.
    /// </summary>
    public bool Cancel { get; set; }
}
