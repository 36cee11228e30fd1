namespace LorviDex.Services.Audio;

/// <summary>
/// Why audio device validation failed.
/// </summary>
public enum AudioValidationErrorType
{
    NoDeviceAvailable,
    DeviceNotFound,
    DeviceBusy,
    PermissionDenied
}
