namespace LorviDex.Platform.macOS.Services.Permissions;

/// <summary>
/// macOS microphone authorization status.
/// </summary>
public enum MicrophoneAuthorizationStatus
{
    Unknown = 0,
    /// <summary>
    /// StartRecordingAsync prompts for permission only in this state.
    /// </summary>
    NotDetermined = 1,
    Restricted = 2,
    Denied = 3,
    Authorized = 4,
}
