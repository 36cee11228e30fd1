/*
 * Enumerations for the lifecycle stage of a transcription session and the category of error it
 * reports.
 */
namespace LorviDex.Core.Services.Transcription;

/// <summary>
/// Members take implicit values counting up from zero, so default(TranscriptionState) is Idle.
/// </summary>
public enum TranscriptionState
{
    Idle,
    Connecting,
    Streaming,
    Finalizing,
    Error
}

public enum TranscriptionErrorKind
{
    NoMicrophone,
    MicPermissionDenied,
    MicOpenFailed,
    MicDisconnected,
    NoNetwork,
    TokenUnavailable,
    ConnectTimeout,
    ConnectRejected,
    StreamDropped,
    FinalizeTimeout,
    NoSpeechDetected,
    Cancelled,
    Unknown
}
