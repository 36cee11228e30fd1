/*
 * Stores the settings model as indented JSON in the file path that the platform paths service
 * supplies. Loading reads the file fresh on every call. A missing file, an I/O error or malformed
 * JSON falls back to a new default model instead of throwing. Saving reports failure as false
 * instead of an exception.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using LorviDex.Services.Platform;
using LorviDex.ViewModels.Services;

namespace LorviDex.Avalonia.Services;

/// <summary>
/// JSON file-based settings service for Avalonia.
/// </summary>
public class JsonSettingsService : ISettingsService
{
    private readonly string _settingsPath;
    private readonly ILogger<JsonSettingsService>? _logger;
    /// <summary>
    /// One static options instance serves both load and save, so both use the same format. The
    /// string enum converter writes enum values by name.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public JsonSettingsService(IPlatformPaths platformPaths, ILogger<JsonSettingsService>? logger = null)
    {
        _logger = logger;
        platformPaths.EnsureDirectoriesExist();
        _settingsPath = platformPaths.SettingsFilePath;
        _logger?.LogDebug("JsonSettingsService initialized, settings path: {Path}", _settingsPath);
    }

    /// <inheritdoc />
    public SettingsModel LoadSettings()
    {
        _logger?.LogDebug("LoadSettings called");
        try
        {
            if (File.Exists(_settingsPath))
            {
                var json = File.ReadAllText(_settingsPath);
                _logger?.LogDebug("Settings file exists, size: {Length} bytes", json.Length);
                // Deserialize returns null when the file holds the JSON literal null, and the ??
                // turns that into defaults.
                var settings = JsonSerializer.Deserialize<SettingsModel>(json, _jsonOptions) ?? new SettingsModel();
                _logger?.LogDebug("Settings loaded: AudioDeviceIndex={AudioDevice}, UseFluxAutoStop={Flux}, ThemeMode={Theme}",
                    settings.AudioDeviceIndex, settings.UseFluxAutoStop, settings.ThemeMode);
                return settings;
            }
            _logger?.LogInformation("Settings file does not exist, using defaults");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error loading settings: {Message}", ex.Message);
        }
        // This line is reached when the file is absent or when any step above threw, for example
        // on unparsable JSON.
        return new SettingsModel();
    }

    /// <inheritdoc />
    public bool SaveSettings(SettingsModel settings)
    {
        _logger?.LogDebug("SaveSettings called: AudioDeviceIndex={AudioDevice}, UseFluxAutoStop={Flux}, ThemeMode={Theme}",
            settings.AudioDeviceIndex, settings.UseFluxAutoStop, settings.ThemeMode);
        try
        {
            var json = JsonSerializer.Serialize(settings, _jsonOptions);
            _logger?.LogDebug("Serialized settings: {Length} bytes", json.Length);
            // WriteAllText overwrites the whole file. Any exception here is logged and returned as
            // false.
            File.WriteAllText(_settingsPath, json);
            _logger?.LogInformation("Settings saved successfully to {Path}", _settingsPath);
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error saving settings: {Message}", ex.Message);
            return false;
        }
    }
}
