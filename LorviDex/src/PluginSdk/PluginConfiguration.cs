using System.Collections.Generic;

namespace LorviDex.PluginSdk;

/// <summary>
/// Configuration for a trigger within a plugin
/// </summary>
public class TriggerConfiguration
{
    /// <summary>
    /// Initializers keep strings and collections non-null when a value is never set.
    /// </summary>
    public string TriggerId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// New triggers start enabled with ToggleRecording, unlike the enum default Disabled.
    /// </summary>
    public RecordingTriggerAction Action { get; set; } = RecordingTriggerAction.ToggleRecording;
    public string? KeyboardShortcut { get; set; }
    /// <summary>
    /// Values are untyped, so readers must check each entry's type before use.
    /// </summary>
    public Dictionary<string, object?> Settings { get; set; } = new();
}

/// <summary>
/// Configuration for a plugin instance
/// </summary>
public class TriggerPluginConfiguration
{
    public string PluginId { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public List<TriggerConfiguration> Triggers { get; set; } = new();
    public Dictionary<string, object?> Settings { get; set; } = new();
}

/// <summary>
/// Information about a trigger from a plugin
/// </summary>
public class TriggerInfo
{
    public string TriggerId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public bool SupportsPushToTalk { get; set; }
    public bool SupportsKeyboardShortcut { get; set; }
}
