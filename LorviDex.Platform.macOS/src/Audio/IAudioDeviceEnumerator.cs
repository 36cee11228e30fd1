using LorviDex.Services.Audio;

namespace LorviDex.Platform.macOS.Services.Audio;

/// <summary>
/// Interface for enumerating audio input devices.
/// </summary>
public interface IAudioDeviceEnumerator
{
    /// <summary>
    /// Gets all available audio input devices.
    /// </summary>
    /// <returns>List of available audio input devices</returns>
    Task<IReadOnlyList<AudioDevice>> GetInputDevicesAsync();

    /// <summary>
    /// Gets the default audio input device.
    /// </summary>
    /// <returns>Default input device or null if unavailable</returns>
    Task<AudioDevice?> GetDefaultInputDeviceAsync();
}
