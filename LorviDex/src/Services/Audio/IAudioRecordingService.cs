namespace LorviDex.Services.Audio;

/// <summary>
/// Records 16-bit PCM audio from an input device.
/// </summary>
public interface IAudioRecordingService : IDisposable
{
    /// <summary>Raised with the input level (0.0 to 1.0) while recording.</summary>
    event EventHandler<float>? AudioLevelChanged;

    /// <summary>Raised when a recording has been stopped, with the recorded audio.</summary>
    event EventHandler<AudioRecordingResult>? RecordingCompleted;

    /// <summary>Raised when recording fails.</summary>
    event EventHandler<AudioRecordingError>? RecordingError;

    /// <summary>Raised with each chunk of raw PCM captured, for streaming.</summary>
    event EventHandler<AudioChunkEventArgs>? AudioChunkAvailable;

    bool IsRecording { get; }

    AudioDevice? SelectedDevice { get; }

    Task<bool> StartRecordingAsync(string? deviceId = null);

    Task<AudioRecordingResult> StopRecordingAsync();

    Task CancelRecordingAsync();

    Task<IReadOnlyList<AudioDevice>> GetAvailableDevicesAsync();
}
