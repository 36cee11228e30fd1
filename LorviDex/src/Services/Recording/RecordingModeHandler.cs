using LorviDex.Models;

namespace LorviDex.Services.Recording;

/// <summary>
/// Handles recording mode logic (PushToTalk vs Toggle).
/// Determines when to start and stop recording based on hotkey events and mode.
/// </summary>
public class RecordingModeHandler
{
    private RecordingMode _currentMode;
    private bool _isHotkeyHeld;
    private bool _isRecordingActive;

    /// <summary>
    /// Gets or sets the current recording mode.
    /// </summary>
    public RecordingMode Mode
    {
        get => _currentMode;
        set
        {
            if (_currentMode != value)
            {
                // The event fires only on an actual change, so assigning the same mode twice
                // raises nothing.
                _currentMode = value;
                ModeChanged?.Invoke(this, value);
            }
        }
    }

    /// <summary>
    /// Event raised when the recording mode changes.
    /// </summary>
    public event EventHandler<RecordingMode>? ModeChanged;

    /// <summary>
    /// Event raised when recording should start.
    /// </summary>
    public event EventHandler? StartRecordingRequested;

    /// <summary>
    /// Event raised when recording should stop.
    /// </summary>
    public event EventHandler? StopRecordingRequested;

    /// <summary>
    /// Called when the hotkey is pressed down.
    /// </summary>
    public void OnHotkeyPressed()
    {
        _isHotkeyHeld = true;

        // Any mode other than PushToTalk or Toggle leaves recording untouched but still marks the
        // key as held.
        switch (_currentMode)
        {
            case RecordingMode.PushToTalk:
                // PushToTalk: Start recording on key down
                if (!_isRecordingActive)
                {
                    _isRecordingActive = true;
                    StartRecordingRequested?.Invoke(this, EventArgs.Empty);
                }
                break;

            case RecordingMode.Toggle:
                // Toggle: Start or stop based on current state
                if (_isRecordingActive)
                {
                    _isRecordingActive = false;
                    StopRecordingRequested?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    _isRecordingActive = true;
                    StartRecordingRequested?.Invoke(this, EventArgs.Empty);
                }
                break;
        }
    }

    /// <summary>
    /// Called when the hotkey is released.
    /// </summary>
    public void OnHotkeyReleased()
    {
        // Cleared in every mode so IsHotkeyHeld stays accurate even when Toggle ignores the
        // release.
        _isHotkeyHeld = false;

        // Only handle key release for PushToTalk mode
        if (_currentMode == RecordingMode.PushToTalk && _isRecordingActive)
        {
            _isRecordingActive = false;
            StopRecordingRequested?.Invoke(this, EventArgs.Empty);
        }
        // Toggle mode ignores key release - stops on next press
    }

    /// <summary>
    /// Resets the handler state.
    /// </summary>
    public void Reset()
    {
        // No stop event is raised, so a caller resetting during a recording must stop the audio
        // itself.
        _isHotkeyHeld = false;
        _isRecordingActive = false;
    }

    /// <summary>
    /// Gets whether recording is currently active.
    /// </summary>
    public bool IsRecordingActive => _isRecordingActive;

    /// <summary>
    /// Gets whether the hotkey is currently being held down.
    /// </summary>
    public bool IsHotkeyHeld => _isHotkeyHeld;
}
