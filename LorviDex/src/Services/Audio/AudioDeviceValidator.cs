/*
 * Asks the recording service for its device list and turns the outcome into an
 * AudioDeviceValidationResult. An empty list gives a NoDeviceAvailable failure, any exception
 * during the check is reported as PermissionDenied, and otherwise the result carries the full list
 * and a chosen default device. ValidateDeviceAsync reruns that whole check for a single id, and
 * the static GetErrorMessage maps error types to fixed user-facing text without touching any
 * instance state.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace LorviDex.Services.Audio;

/// <summary>
/// Service for validating audio device availability
/// </summary>
public class AudioDeviceValidator
{
    private readonly IAudioRecordingService _audioService;

    public AudioDeviceValidator(IAudioRecordingService audioService)
    {
        _audioService = audioService ?? throw new ArgumentNullException(nameof(audioService));
    }

    /// <summary>
    /// Validate that audio devices are available and the default device is accessible
    /// </summary>
    public async Task<AudioDeviceValidationResult> ValidateAsync()
    {
        try
        {
            var devices = await _audioService.GetAvailableDevicesAsync();

            // Returning early on an empty list is what keeps the devices[0] fallback below from
            // indexing into nothing.
            if (devices.Count == 0)
            {
                return new AudioDeviceValidationResult(
                    IsValid: false,
                    ErrorType: AudioValidationErrorType.NoDeviceAvailable,
                    ErrorMessage: "No microphone found. Please connect a microphone and try again.",
                    AvailableDevices: Array.Empty<AudioDevice>(),
                    DefaultDevice: null
                );
            }

            // Find default device
            var defaultDevice = devices.FirstOrDefault(d => d.IsDefault);

            // If no device marked as default, use the first one
            if (defaultDevice == null)
            {
                // No device is flagged as default, so list order decides: with devices A and B
                // both unflagged, A is chosen. If several are flagged, FirstOrDefault above picks
                // the earliest flagged one.
                defaultDevice = devices[0];
            }

            return new AudioDeviceValidationResult(
                IsValid: true,
                ErrorType: null,
                ErrorMessage: null,
                AvailableDevices: devices,
                DefaultDevice: defaultDevice
            );
        }
        catch (Exception ex)
        {
            // Every exception lands here as PermissionDenied, whatever its real cause; only the
            // appended exception message hints at what actually failed.
            return new AudioDeviceValidationResult(
                IsValid: false,
                ErrorType: AudioValidationErrorType.PermissionDenied,
                ErrorMessage: $"Cannot access audio devices: {ex.Message}",
                AvailableDevices: Array.Empty<AudioDevice>(),
                DefaultDevice: null
            );
        }
    }

    /// <summary>
    /// Check if the audio device with the given id is available
    /// </summary>
    public async Task<bool> ValidateDeviceAsync(string deviceId)
    {
        // Each call queries the device list again through ValidateAsync; nothing is cached between
        // calls.
        var result = await ValidateAsync();

        if (!result.IsValid)
        {
            // A failed validation also yields false, so callers cannot tell "no devices at all"
            // apart from "this id is missing".
            return false;
        }

        return result.AvailableDevices.Any(d => d.Id == deviceId);
    }

    /// <summary>
    /// Get human-readable error message for error type
    /// </summary>
    public static string GetErrorMessage(AudioValidationErrorType errorType)
    {
        // Any value without its own arm, including an integer cast to the enum outside its defined
        // members, gets the generic message.
        return errorType switch
        {
            AudioValidationErrorType.NoDeviceAvailable => "No microphone detected. Please connect a microphone to use LorviDex.",
            AudioValidationErrorType.DeviceNotFound => "The selected microphone is no longer available. Please select a different microphone in Settings.",
            AudioValidationErrorType.DeviceBusy => "The microphone is being used by another application. Please close other apps using the microphone and try again.",
            AudioValidationErrorType.PermissionDenied => "LorviDex doesn't have permission to access the microphone. Please grant microphone access in System Preferences.",
            _ => "An error occurred while accessing the microphone."
        };
    }
}
