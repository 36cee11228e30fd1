/*
 * Records 16 kHz mono 16-bit PCM from a PortAudio input device into memory and reports level,
 * chunks, completion and errors through events. StartRecordingAsync resolves a device index and
 * opens a stream. Its AudioCallback runs on PortAudio's audio thread and copies each buffer into
 * _audioBuffer under _lock. StopRecordingAsync clears the flag, stops the stream and returns the
 * accumulated bytes, while CancelRecordingAsync aborts and discards them. PortAudio is initialized
 * in the constructor and terminated in Dispose.
 */
using Microsoft.Extensions.Logging;
using PortAudioSharp;
using LorviDex.Platform.macOS.Services.Permissions;
using LorviDex.Services.Audio;

namespace LorviDex.Platform.macOS.Services.Audio;

/// <summary>
/// macOS-specific cross-platform audio recording using PortAudioSharp.
/// </summary>
public class PortAudioRecordingService : IAudioRecordingService
{
    /// <summary>
    /// One 16-bit channel at 16000 samples per second grows the buffer by 32000 bytes each second.
    /// Ten seconds is about 320 KB held in memory until stop.
    /// </summary>
    private const int SampleRate = 16000;
    private const int Channels = 1; // Mono
    /// <summary>
    /// 1024 frames at 16 kHz is 64 ms of audio per callback.
    /// </summary>
    private const int FramesPerBuffer = 1024;

    private readonly ILogger<PortAudioRecordingService>? _logger;
    private readonly MicrophonePermissionHandler? _permissionHandler;

    /// <summary>
    /// The open stream while recording, null when idle. StartRecordingAsync sets it, and it is
    /// cleared by stop, cancel, ReleaseAfterFailure and Dispose.
    /// </summary>
    private PortAudioSharp.Stream? _stream;
    /// <summary>
    /// Holds every captured byte of the current recording. AudioCallback writes it, and the
    /// caller-side methods replace or release it, always under _lock.
    /// </summary>
    private MemoryStream? _audioBuffer;
    private DateTime _recordingStartTime;
    /// <summary>
    /// Volatile because AudioCallback reads it on the PortAudio thread while caller threads set and
    /// clear it. Once it is clear, the next callback returns Complete.
    /// </summary>
    private volatile bool _isRecording;
    private bool _disposed;
    private string? _selectedDeviceId;

    /// <summary>
    /// Raised when the audio level changes during recording (0.0 to 1.0).
    /// </summary>
    public event EventHandler<float>? AudioLevelChanged;

    /// <summary>
    /// Raised when recording is completed with the recorded audio data.
    /// </summary>
    public event EventHandler<AudioRecordingResult>? RecordingCompleted;

    /// <summary>
    /// Raised when recording fails due to an error.
    /// </summary>
    public event EventHandler<AudioRecordingError>? RecordingError;

    /// <summary>
    /// Raised when a chunk of raw PCM audio data is available (for streaming).
    /// </summary>
    public event EventHandler<AudioChunkEventArgs>? AudioChunkAvailable;

    /// <summary>
    /// Gets whether recording is currently in progress.
    /// </summary>
    public bool IsRecording => _isRecording;

    /// <summary>
    /// Gets the currently selected audio input device.
    /// </summary>
    public AudioDevice? SelectedDevice { get; private set; }

    /// <summary>
    /// Guards _audioBuffer between writes from AudioCallback and the copying or disposal done by
    /// StopRecordingAsync, CancelRecordingAsync, ReleaseAfterFailure and Dispose.
    /// </summary>
    private readonly object _lock = new();

    public PortAudioRecordingService(ILogger<PortAudioRecordingService>? logger = null, MicrophonePermissionHandler? permissionHandler = null)
    {
        _logger = logger;
        _permissionHandler = permissionHandler;
        // This Initialize is balanced by the Terminate call in Dispose.
        PortAudio.Initialize();
        _logger?.LogDebug("PortAudioRecordingService initialized, PortAudio version: {Version}", PortAudio.VersionInfo.versionText);
    }

    public async Task<bool> StartRecordingAsync(string? deviceId = null)
    {
        // A second start while recording is refused, leaving the open stream and buffer in place.
        if (_isRecording)
        {
            _logger?.LogWarning("StartRecordingAsync called while already recording");
            return false;
        }

        // If microphone permission has never been requested, surface the
        // prompt before attempting to record.
        if (_permissionHandler is not null
            && _permissionHandler.GetStatus() == MicrophoneAuthorizationStatus.NotDetermined)
        {
            _logger?.LogInformation("[Permissions] Mic status NotDetermined at record time — surfacing prompt");
            _permissionHandler.PromptIfNeeded();
        }

        // Device lookup and stream opening run on a thread-pool thread, after any prompt above,
        // without reading the permission status again. The task yields true only once the stream
        // has started.
        return await Task.Run(() =>
        {
            try
            {
                _selectedDeviceId = deviceId;

                // Initialize audio buffer
                lock (_lock)
                {
                    // A fresh buffer per recording, so bytes from an earlier recording never carry
                    // over.
                    _audioBuffer = new MemoryStream();
                }
                // The duration reported at stop is wall-clock time since this point, not a value
                // derived from the byte count.
                _recordingStartTime = DateTime.UtcNow;

                // Find the selected device or use default
                var deviceIndex = GetDeviceIndex(deviceId);
                // GetDeviceIndex falls back to PortAudio's default input, which is negative when
                // no input device exists. That case is reported as NoMicrophoneAvailable.
                if (deviceIndex < 0)
                {
                    _logger?.LogError("No microphone available, deviceId: {DeviceId}", deviceId ?? "default");
                    RecordingError?.Invoke(this, new AudioRecordingError("No microphone available", AudioRecordingErrorType.NoMicrophoneAvailable));
                    return false;
                }

                var deviceInfo = PortAudio.GetDeviceInfo(deviceIndex);
                _logger?.LogInformation("Starting recording on device {DeviceIndex}: {DeviceName}", deviceIndex, deviceInfo.name);

                // Create stream parameters
                var inputParameters = new StreamParameters
                {
                    device = deviceIndex,
                    channelCount = Channels,
                    sampleFormat = SampleFormat.Int16, // 16-bit PCM
                    suggestedLatency = deviceInfo.defaultLowInputLatency
                };

                // Open the stream
                _stream = new PortAudioSharp.Stream(
                    inputParameters,
                    null,
                    SampleRate,
                    FramesPerBuffer,
                    StreamFlags.ClipOff,
                    AudioCallback,
                    IntPtr.Zero);

                // Set before Start: the callback may run at once, and a callback that finds the flag
                // clear returns Complete, which ends the stream.
                _isRecording = true;
                _stream.Start();

                // Uses the same index-as-string id as GetAvailableDevicesAsync, so the id can be
                // passed back to StartRecordingAsync.
                SelectedDevice = new AudioDevice(
                    deviceIndex.ToString(),
                    deviceInfo.name,
                    deviceIndex == PortAudio.DefaultInputDevice);

                _logger?.LogDebug("Recording started successfully at {SampleRate}Hz, {Channels} channel(s)", SampleRate, Channels);
                return true;
            }
            catch (PortAudioException ex)
            {
                // Clearing the flag makes IsRecording false and makes any callback that still runs
                // return Complete.
                _isRecording = false;
                _logger?.LogError(ex, "PortAudio error starting recording: {Message}", ex.Message);
                ReleaseAfterFailure();
                RecordingError?.Invoke(this, new AudioRecordingError($"Failed to start recording: {ex.Message}", AudioRecordingErrorType.DriverError, ex));
                return false;
            }
        });
    }

    public async Task<AudioRecordingResult> StopRecordingAsync()
    {
        // With nothing to stop, an empty result of zero duration is returned and
        // RecordingCompleted is not raised.
        if (!_isRecording || _stream == null || _audioBuffer == null)
        {
            _logger?.LogWarning("StopRecordingAsync called but not recording");
            return new AudioRecordingResult(Array.Empty<byte>(), TimeSpan.Zero, SampleRate, Channels);
        }

        return await Task.Run(() =>
        {
            try
            {
                // Cleared before Stop so callbacks arriving during the stop return Complete
                // instead of writing more data.
                _isRecording = false;

                // Stop and close the stream
                _stream.Stop();
                _stream.Dispose();
                // Nulling the stream makes later stop or cancel calls see that nothing is open.
                _stream = null;

                // Get the recorded audio
                byte[] audioData;
                lock (_lock)
                {
                    // ToArray copies the bytes, so the result stays valid after the buffer is
                    // disposed. The lock keeps a late callback from writing during the copy.
                    audioData = _audioBuffer.ToArray();
                    _audioBuffer.Dispose();
                    _audioBuffer = null;
                }

                // Example: a start at 12.0 s and a stop at 15.5 s give 3.5 s, whatever amount of
                // audio reached the buffer.
                var duration = DateTime.UtcNow - _recordingStartTime;
                _logger?.LogInformation("Recording stopped: {Duration:F2}s, {AudioSize} bytes", duration.TotalSeconds, audioData.Length);

                var result = new AudioRecordingResult(audioData, duration, SampleRate, Channels);

                // Subscribers get the same result object the task returns, raised on the
                // thread-pool thread.
                RecordingCompleted?.Invoke(this, result);

                return result;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error stopping recording: {Message}", ex.Message);
                // The flag is already clear here, so this call is the remaining path that releases
                // the stream and buffer.
                ReleaseAfterFailure();
                RecordingError?.Invoke(this, new AudioRecordingError($"Error stopping recording: {ex.Message}", AudioRecordingErrorType.DriverError, ex));
                return new AudioRecordingResult(Array.Empty<byte>(), TimeSpan.Zero, SampleRate, Channels);
            }
        });
    }

    public async Task CancelRecordingAsync()
    {
        // Cancelling while idle does nothing.
        if (!_isRecording || _stream == null)
        {
            return;
        }

        _logger?.LogInformation("Cancelling recording");

        await Task.Run(() =>
        {
            try
            {
                // Unlike Stop, Abort does not wait for pending buffers. The captured bytes are
                // discarded and no RecordingCompleted event is raised.
                _isRecording = false;

                // Abort stream immediately without waiting
                _stream.Abort();
                _stream.Dispose();
                _stream = null;

                lock (_lock)
                {
                    _audioBuffer?.Dispose();
                    _audioBuffer = null;
                }

                _logger?.LogDebug("Recording cancelled successfully");
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Error during recording cancellation: {Message}", ex.Message);
                ReleaseAfterFailure();
            }
        });
    }

    /// <summary>
    /// Each id is the PortAudio index as a string, which GetDeviceIndex parses back. Exceptions
    /// from PortAudio are not caught here.
    /// </summary>
    public async Task<IReadOnlyList<AudioDevice>> GetAvailableDevicesAsync()
    {
        return await Task.Run(() =>
        {
            var devices = new List<AudioDevice>();
            var defaultDeviceIndex = PortAudio.DefaultInputDevice;

            _logger?.LogDebug("Enumerating audio devices, total count: {Count}", PortAudio.DeviceCount);

            for (int i = 0; i < PortAudio.DeviceCount; i++)
            {
                var info = PortAudio.GetDeviceInfo(i);

                // Only include devices that have input channels
                if (info.maxInputChannels > 0)
                {
                    devices.Add(new AudioDevice(
                        i.ToString(),
                        info.name,
                        i == defaultDeviceIndex));
                    _logger?.LogDebug("Found input device {Index}: {Name} (default: {IsDefault})", i, info.name, i == defaultDeviceIndex);
                }
            }

            _logger?.LogInformation("Found {Count} input device(s)", devices.Count);
            return devices;
        });
    }

    /// <summary>
    /// Example: null or "" gives the default input. "2" gives 2 when device 2 exists and has input
    /// channels. "abc", "-1", an index at or past DeviceCount, or an output-only device all fall
    /// back to the default.
    /// </summary>
    private int GetDeviceIndex(string? deviceId)
    {
        if (string.IsNullOrEmpty(deviceId))
        {
            return PortAudio.DefaultInputDevice;
        }

        if (int.TryParse(deviceId, out var index) &&
            index >= 0 &&
            index < PortAudio.DeviceCount)
        {
            var info = PortAudio.GetDeviceInfo(index);
            if (info.maxInputChannels > 0)
            {
                return index;
            }
        }

        return PortAudio.DefaultInputDevice;
    }

    /// <summary>
    /// Releases the stream and buffer after a failed start, stop or cancel: the flag is clear by
    /// then, so no later stop or cancel call would release them.
    /// </summary>
    private void ReleaseAfterFailure()
    {
        try { _stream?.Dispose(); } catch { /* ignore */ }
        _stream = null;
        lock (_lock)
        {
            _audioBuffer?.Dispose();
            _audioBuffer = null;
        }
    }

    /// <summary>
    /// Runs on PortAudio's audio thread for each captured buffer. Continue keeps the stream
    /// running, and Complete ends it.
    /// </summary>
    private StreamCallbackResult AudioCallback(
        IntPtr input,
        IntPtr output,
        uint frameCount,
        ref StreamCallbackTimeInfo timeInfo,
        StreamCallbackFlags statusFlags,
        IntPtr userData)
    {
        if (!_isRecording)
        {
            return StreamCallbackResult.Complete;
        }

        // Any exception, including one thrown by an event handler, is swallowed and the callback
        // still returns Continue. Handlers of both events run on this audio thread, so their
        // running time delays it.
        try
        {
            // Copy input data (16-bit PCM)
            var bytesPerSample = sizeof(short);
            // With the requested 1024 frames this is 1024 × 2 bytes × 1 channel = 2048 bytes
            // copied from the native input pointer.
            var totalBytes = (int)frameCount * bytesPerSample * Channels;
            var buffer = new byte[totalBytes];

            System.Runtime.InteropServices.Marshal.Copy(input, buffer, 0, totalBytes);

            // Write to audio buffer
            lock (_lock)
            {
                // Stop, cancel or a failure path can release the buffer while the stream still
                // delivers. Returning Complete ends the stream instead of writing to a null
                // buffer.
                if (_audioBuffer == null)
                {
                    return StreamCallbackResult.Complete;
                }
                _audioBuffer.Write(buffer, 0, totalBytes);
            }

            // Raise audio chunk event for streaming
            AudioChunkAvailable?.Invoke(this, new AudioChunkEventArgs(buffer, totalBytes));

            // Calculate audio level (RMS)
            var samples = new short[frameCount];
            // Reinterprets the bytes as shorts in platform byte order. With one channel,
            // frameCount samples fill exactly totalBytes.
            Buffer.BlockCopy(buffer, 0, samples, 0, totalBytes);

            double sum = 0;
            foreach (var sample in samples)
            {
                sum += sample * sample;
            }
            // Root mean square of the samples. For example, samples alternating between 1000 and
            // -1000 give 1000.
            var rms = Math.Sqrt(sum / samples.Length);

            // Normalize to 0-1 range (max value for 16-bit is 32767)
            // Apply some scaling for better visual representation
            var normalizedLevel = (float)Math.Min(1.0, (rms / 32768.0) * 10.0);

            // The level is rms / 32768 × 10, clamped to 1. An rms of 1638.4 gives 0.5, and any rms
            // of 3276.8 or more gives 1.0.
            AudioLevelChanged?.Invoke(this, normalizedLevel);
        }
        catch
        {
            // Ignore errors in callback
        }

        return StreamCallbackResult.Continue;
    }

    /// <summary>
    /// Repeat calls return at once. An active stream is aborted, so its data is neither drained nor
    /// reported, before the buffer is released and PortAudio terminated.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _logger?.LogDebug("Disposing PortAudioRecordingService");

        // Cleared first so a running callback returns Complete before the stream is aborted.
        _isRecording = false;

        if (_stream != null)
        {
            _logger?.LogWarning("Disposing while stream active, aborting");
            try
            {
                _stream.Abort();
            }
            catch
            {
                // Ignore errors
            }
            try
            {
                _stream.Dispose();
            }
            catch
            {
                // Ignore errors
            }
            _stream = null;
        }

        lock (_lock)
        {
            _audioBuffer?.Dispose();
            _audioBuffer = null;
        }

        // Terminate runs even if no recording ever happened. Failures are only logged.
        try
        {
            PortAudio.Terminate();
            _logger?.LogDebug("PortAudio terminated successfully");
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Error terminating PortAudio: {Message}", ex.Message);
        }
    }
}
