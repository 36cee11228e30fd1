/*
 * Lists PortAudio input devices on a thread-pool thread and picks a default among them. PortAudio
 * is initialized lazily on the first enumeration and is not terminated here.
 */
using LorviDex.Services.Audio;

namespace LorviDex.Platform.macOS.Services.Audio;

/// <summary>
/// macOS implementation of audio input device enumeration using PortAudio.
/// </summary>
public class MacAudioDeviceEnumerator : IAudioDeviceEnumerator
{
    /// <summary>
    /// Set only after Initialize returns, so a failed initialization is tried again on the next
    /// enumeration.
    /// </summary>
    private bool _initialized;

    public async Task<IReadOnlyList<AudioDevice>> GetInputDevicesAsync()
    {
        return await Task.Run(() =>
        {
            var devices = new List<AudioDevice>();
            // Any failure, including one during initialization, yields the devices collected so
            // far instead of an exception. That is often an empty list.
            try
            {
                EnsureInitialized();

                var deviceCount = PortAudioSharp.PortAudio.DeviceCount;
                for (int i = 0; i < deviceCount; i++)
                {
                    var info = PortAudioSharp.PortAudio.GetDeviceInfo(i);
                    if (info.maxInputChannels > 0)
                    {
                        // The id is the PortAudio device index as a string.
                        devices.Add(new AudioDevice(
                            i.ToString(),
                            info.name,
                            i == PortAudioSharp.PortAudio.DefaultInputDevice));
                    }
                }
            }
            catch (Exception)
            {
                // Error enumerating devices - return empty list
            }
            return devices;
        });
    }

    public async Task<AudioDevice?> GetDefaultInputDeviceAsync()
    {
        var devices = await GetInputDevicesAsync();
        // Prefers the device PortAudio marks as default, then the first input device, and returns
        // null when the list is empty.
        return devices.FirstOrDefault(d => d.IsDefault) ?? devices.FirstOrDefault();
    }

    private void EnsureInitialized()
    {
        if (!_initialized)
        {
            PortAudioSharp.PortAudio.Initialize();
            _initialized = true;
        }
    }
}
