/*
 * Carries the error message text as event data when saving settings fails.
 */
namespace LorviDex.Services.Settings;

public class SettingsSaveErrorEventArgs : EventArgs
{
    public string ErrorMessage { get; }

    public SettingsSaveErrorEventArgs(string errorMessage)
    {
        ErrorMessage = errorMessage;
    }
}
