namespace LorviDex.Platform.macOS.Services.Permissions;

/// <summary>
/// Microphone authorization through AVCaptureDevice. Where that lookup can't be made (another OS,
/// a host without AVFoundation) the status is Unknown.
/// </summary>
public class MicrophonePermissionHandler
{
    public MicrophoneAuthorizationStatus GetStatus()
    {
        if (!OperatingSystem.IsMacOS()) return MicrophoneAuthorizationStatus.Unknown;
        try
        {
            var device = MacFrameworks.objc_getClass("AVCaptureDevice");
            var selector = MacFrameworks.sel_registerName("authorizationStatusForMediaType:");
            var audio = MacFrameworks.ReadExport(MacFrameworks.AVFoundation, "AVMediaTypeAudio");
            // AVAuthorizationStatus runs NotDetermined = 0 … Authorized = 3, one below ours.
            return (MicrophoneAuthorizationStatus)(MacFrameworks.SendLong(device, selector, audio) + 1);
        }
        catch (Exception)
        {
            return MicrophoneAuthorizationStatus.Unknown;
        }
    }

    /// <summary>
    /// Returns the status. While it is NotDetermined, macOS shows its prompt the first time the
    /// microphone is opened, which the recording service does next.
    /// </summary>
    public MicrophoneAuthorizationStatus PromptIfNeeded() => GetStatus();
}
