using LorviDex.Services.Audio;

namespace LorviDex.Services.Recording;

/// <summary>
/// Manages the recording lifecycle state machine.
/// Handles transitions between Idle, Recording, Processing, and Error states.
/// </summary>
public class RecordingStateMachine
{
    private readonly object _stateLock = new();
    private RecordingState _currentState = RecordingState.Idle;

    /// <summary>
    /// Event raised when the recording state changes.
    /// </summary>
    public event EventHandler<RecordingStateChangedEventArgs>? StateChanged;

    /// <summary>
    /// Event raised when recording completes successfully.
    /// </summary>
    public event EventHandler<AudioRecordingResult>? RecordingCompleted;

    /// <summary>
    /// Event raised when recording is cancelled.
    /// </summary>
    public event EventHandler? RecordingCancelled;

    /// <summary>
    /// Event raised when an error occurs.
    /// </summary>
    public event EventHandler<RecordingError>? ErrorOccurred;

    /// <summary>
    /// Gets the current recording state.
    /// </summary>
    public RecordingState CurrentState
    {
        get
        {
            lock (_stateLock)
            {
                return _currentState;
            }
        }
    }

    /// <summary>
    /// Gets whether recording is currently in progress.
    /// </summary>
    public bool IsRecording => CurrentState == RecordingState.Recording;

    /// <summary>
    /// Gets whether processing is in progress.
    /// </summary>
    public bool IsProcessing => CurrentState == RecordingState.Processing;

    /// <summary>
    /// Attempts to transition to a new state.
    /// </summary>
    /// <param name="newState">The target state.</param>
    /// <returns>True if the transition was successful; otherwise, false.</returns>
    public bool TryTransitionTo(RecordingState newState)
    {
        lock (_stateLock)
        {
            if (!IsValidTransition(_currentState, newState))
            {
                return false;
            }

            var previousState = _currentState;
            _currentState = newState;

            // Raised while the lock is held, so handlers run before any other transition can start
            // and must not block on another thread that transitions.
            StateChanged?.Invoke(this, new RecordingStateChangedEventArgs(previousState, newState));
            return true;
        }
    }

    /// <summary>
    /// Determines if a state transition is valid.
    /// </summary>
    private static bool IsValidTransition(RecordingState from, RecordingState to)
    {
        // Processing cannot go straight back to Recording, so a new recording waits until output
        // completes or an error resets to Idle.
        return (from, to) switch
        {
            // From Idle: can only start recording
            (RecordingState.Idle, RecordingState.Recording) => true,

            // From Recording: can stop (to processing) or cancel (to idle)
            (RecordingState.Recording, RecordingState.Processing) => true,
            (RecordingState.Recording, RecordingState.Idle) => true,

            // From Processing: can complete (to idle) or error
            (RecordingState.Processing, RecordingState.Idle) => true,
            (RecordingState.Processing, RecordingState.Error) => true,

            // From Error: can reset to idle
            (RecordingState.Error, RecordingState.Idle) => true,

            _ => false
        };
    }

    /// <summary>
    /// Starts the recording phase.
    /// </summary>
    public void OnRecordingStarted()
    {
        // A start while already Recording or Processing is silently ignored.
        TryTransitionTo(RecordingState.Recording);
    }

    /// <summary>
    /// Stops recording and transitions to processing.
    /// </summary>
    public void OnRecordingStopped(AudioRecordingResult result)
    {
        // RecordingCompleted fires only if the machine was Recording, so a stop with no active
        // recording drops the result.
        if (TryTransitionTo(RecordingState.Processing))
        {
            RecordingCompleted?.Invoke(this, result);
        }
    }

    /// <summary>
    /// Cancels recording and returns to idle.
    /// </summary>
    public void OnRecordingCancelled()
    {
        // Also succeeds from Processing or Error, so RecordingCancelled can fire after a stop as
        // well as during recording.
        if (TryTransitionTo(RecordingState.Idle))
        {
            RecordingCancelled?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Called when text output completes successfully.
    /// </summary>
    public void OnProcessingCompleted()
    {
        TryTransitionTo(RecordingState.Idle);
    }

    /// <summary>
    /// Reports an error and transitions to error state.
    /// </summary>
    public void OnError(string message, Exception? exception = null)
    {
        // Error is reachable only from Processing; an error reported while Recording or Idle
        // raises no ErrorOccurred.
        if (TryTransitionTo(RecordingState.Error))
        {
            ErrorOccurred?.Invoke(this, new RecordingError(message, exception));
        }

        // Auto-reset to idle after error
        TryTransitionTo(RecordingState.Idle);
    }

    /// <summary>
    /// Resets the state machine to idle.
    /// </summary>
    public void Reset()
    {
        lock (_stateLock)
        {
            // Skips the transition rules and always reports Error as the previous state, whatever
            // the real one was.
            _currentState = RecordingState.Idle;
            StateChanged?.Invoke(this, new RecordingStateChangedEventArgs(RecordingState.Error, RecordingState.Idle));
        }
    }
}
