namespace LorviDex.Services.Recording;

/// <summary>
/// States of the recording lifecycle.
/// </summary>
public enum RecordingState
{
    Idle,
    Recording,
    Processing,
    Error
}

/// <summary>
/// A transition of <see cref="RecordingStateMachine"/>.
/// </summary>
public record RecordingStateChangedEventArgs(RecordingState PreviousState, RecordingState NewState);

/// <summary>
/// An error reported through <see cref="RecordingStateMachine.ErrorOccurred"/>.
/// </summary>
public record RecordingError(string Message, Exception? Exception);

/// <summary>
/// Raised by <see cref="UsageLimitEnforcer"/> when usage crosses the warning threshold.
/// </summary>
public record UsageLimitWarningEventArgs(double UsagePercent, int RemainingSeconds, bool IsPremium);
