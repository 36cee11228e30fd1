namespace LorviDex.Services.Audio;

/// <summary>
/// Represents the result of audio device validation.
/// </summary>
/// <param name="IsValid">Whether a valid audio device is available</param>
/// <param name="ErrorType">Type of error if validation failed</param>
/// <param name="ErrorMessage">Human-readable error message if validation failed</param>
/// <param name="AvailableDevices">List of available audio recording devices</param>
/// <param name="DefaultDevice">The default audio recording device</param>
public record AudioDeviceValidationResult(
    bool IsValid,
    AudioValidationErrorType? ErrorType,
    string? ErrorMessage,
    IReadOnlyList<AudioDevice> AvailableDevices,
    AudioDevice? DefaultDevice = null);

/// <summary>
/// Represents an audio recording device.
/// </summary>
/// <param name="Id">Device identifier</param>
/// <param name="Name">Human-readable device name</param>
/// <param name="IsDefault">Whether this is the system default recording device</param>
public record AudioDevice(string Id, string Name, bool IsDefault);

/// <summary>
/// Represents the result of an audio recording session.
/// </summary>
/// <param name="AudioData">Raw audio data in PCM format</param>
/// <param name="Duration">Duration of the recording</param>
/// <param name="SampleRate">Audio sample rate in Hz</param>
/// <param name="Channels">Number of audio channels</param>
/// <param name="FilePath">Optional file path if audio was saved to disk</param>
public record AudioRecordingResult(
    byte[] AudioData,
    TimeSpan Duration,
    int SampleRate,
    int Channels,
    string? FilePath = null);

/// <summary>
/// Represents an audio recording error.
/// </summary>
/// <param name="Message">Human-readable error message</param>
/// <param name="ErrorType">Type of recording error</param>
/// <param name="InnerException">Optional inner exception</param>
public record AudioRecordingError(
    string Message,
    AudioRecordingErrorType ErrorType,
    Exception? InnerException = null);
