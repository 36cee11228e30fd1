/*
 * Keeps a widget's position in memory and stores it as indented JSON in widget-position.json under
 * the given app data directory. Until a load succeeds, the position is 100,100. Load and save
 * swallow every exception, so callers never see file or JSON errors.
 */
using System.Text.Json;

namespace LorviDex.Services.Settings;

public class WidgetPositionSettings
{
    private readonly string _settingsPath;
    private WidgetPosition _position = new(X: 100, Y: 100);

    public WidgetPositionSettings(string appDataDirectory)
    {
        _settingsPath = Path.Combine(appDataDirectory, "widget-position.json");
    }

    public WidgetPosition Position => _position;

    public async Task LoadAsync()
    {
        try
        {
            if (File.Exists(_settingsPath))
            {
                var json = await File.ReadAllTextAsync(_settingsPath);
                // A file holding the JSON literal null deserializes to null, which leaves the
                // current position unchanged.
                var loaded = JsonSerializer.Deserialize<WidgetPosition>(json);
                if (loaded != null)
                {
                    _position = loaded;
                }
            }
        }
        catch
        {
            // Ignore errors - use default position
        }
    }

    public async Task SaveAsync(double x, double y)
    {
        // The in-memory position is updated before the write, so Position returns the new
        // coordinates even if saving fails.
        _position = new WidgetPosition(x, y);

        try
        {
            var directory = Path.GetDirectoryName(_settingsPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(_position, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            await File.WriteAllTextAsync(_settingsPath, json);
        }
        catch
        {
            // Ignore save errors
        }
    }
}
