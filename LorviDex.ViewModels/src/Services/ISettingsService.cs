namespace LorviDex.ViewModels.Services;

/// <summary>
/// Loads and saves the persisted <see cref="SettingsModel"/>.
/// </summary>
public interface ISettingsService
{
    /// <summary>Never null: defaults when nothing is stored.</summary>
    SettingsModel LoadSettings();

    /// <summary>False when the settings could not be written.</summary>
    bool SaveSettings(SettingsModel settings);
}
