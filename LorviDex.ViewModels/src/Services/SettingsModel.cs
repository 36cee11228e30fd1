using System.Collections.Generic;
using LorviDex.Core.Services;
using LorviDex.Services.Hotkey;

namespace LorviDex.ViewModels.Services;

/// <summary>
/// Persisted settings model, shared by <c>SettingsManager</c> (in
/// <c>LorviDex</c>) and <c>SettingsViewModel</c> (here). One instance lives
/// in memory inside SettingsManager; SettingsViewModel reads from it on
/// initialization and writes back via explicit “Save” calls.
/// </summary>
public class SettingsModel
{
    // --- Auth / session -------------------------------------------------

    /// <summary>JWT access token. Short-lived; refreshed via RefreshToken when expired.</summary>
    public string? AccessToken { get; set; }

    /// <summary>Refresh token. Long-lived.</summary>
    public string? RefreshToken { get; set; }

    /// <summary>Email address of the signed-in user.</summary>
    public string? UserEmail { get; set; }

    /// <summary>Display name of the signed-in user.</summary>
    public string? UserName { get; set; }

    // --- Audio ---------------------------------------------------------

    /// <summary>Index into the recording-device list.</summary>
    public int AudioDeviceIndex { get; set; }

    // --- Experimental toggles ------------------------------------------

    /// <summary>Gates surfaces whose design hasn't been locked.</summary>
    public bool ExperimentalFeaturesEnabled { get; set; }

    /// <summary>When true, follow-up dictation suggestions are offered after a successful paste.</summary>
    public bool PostPasteSuggestionsEnabled { get; set; }

    // --- Cached usage & subscription state ----------------------------
    //
    // These live on disk so the user's last-known state can be shown on
    // launch before live fetches complete. Stored as plain primitives;
    // convert to enums / typed records at the call site.

    /// <summary>Last-known subscription tier name. Null until the first successful fetch.</summary>
    public string? CachedTier { get; set; }

    /// <summary>Last-known used seconds. Pairs with <see cref="CachedLimitSeconds"/>.</summary>
    public int? CachedUsedSeconds { get; set; }

    /// <summary>Last-known usage cap. Pairs with <see cref="CachedUsedSeconds"/>.</summary>
    public int? CachedLimitSeconds { get; set; }

    /// <summary>Timestamp of the last successful subscription refresh.</summary>
    public System.DateTime? SubscriptionCachedAt { get; set; }

    // --- Invite gate ----------------------------------------------------
    //
    // Persisting these gives a fallback on cold-start when the live fetch
    // is still in-flight.

    /// <summary>Last-known invite state.</summary>
    public string? CachedInviteState { get; set; }

    /// <summary>Last-known trial expiry (ISO-8601 string).</summary>
    public string? CachedTrialEndsAt { get; set; }

    /// <summary>Last-known invites-remaining count.</summary>
    public int? CachedInvitesRemaining { get; set; }

    // --- Theme / lifecycle ---------------------------------------------

    /// <summary>Theme mode persisted across launches.</summary>
    public ThemeMode ThemeMode { get; set; }

    /// <summary>If true, the app is registered to launch on Windows login.</summary>
    public bool LaunchAtLogin { get; set; }

    // --- Behavior toggles ----------------------------------------------

    /// <summary>Push-to-talk (hold combo, release to stop). Default true.</summary>
    public bool IsPushToTalk { get; set; } = true;

    /// <summary>Optional text polish after transcription. Default true.</summary>
    public bool IsTextCleaningEnabled { get; set; } = true;

    /// <summary>Hands-free: stop recording when the live transcription detects the end of a turn.</summary>
    public bool UseFluxAutoStop { get; set; }

    // --- Hotkeys -------------------------------------------------------

    /// <summary>Recording hotkey key. Default = Space.</summary>
    public KeyCode RecordingHotkeyKey { get; set; } = KeyCode.Space;

    /// <summary>Recording hotkey modifiers.</summary>
    public ModifierKeys RecordingHotkeyModifiers { get; set; } = ModifierKeys.Control | ModifierKeys.Alt;

    // --- Tone (slash mode) ---------------------------------------------

    /// <summary>User-defined tone editing instruction.</summary>
    public string? TonePrompt { get; set; }

    /// <summary>Hotkey that triggers tone mode. <c>null</c> = unbound.</summary>
    public HotkeyDescriptor? ToneHotkey { get; set; }

    /// <summary>When true, completed transcriptions are also processed by the tone prompt before pasting.</summary>
    public bool ToneApplyToTranscriptions { get; set; }

    // --- Explainer -----------------------------------------------------

    /// <summary>Hotkey that triggers explainer mode. <c>null</c> = unbound.</summary>
    public HotkeyDescriptor? ExplainerHotkey { get; set; }

    /// <summary>Seconds the explainer card stays on screen before auto-dismissing.</summary>
    public int ExplainerAutoDismissSeconds { get; set; } = 20;

    // --- Multi-monitor widget placement --------------------------------

    /// <summary>Last-known widget coordinates so the widget reappears on the same
    /// monitor + position the user dragged it to. <c>null</c> means no record yet.</summary>
    public WidgetPosition? WidgetPosition { get; set; }

    // --- Word list -----------------------------------------------------

    /// <summary>Custom word list.</summary>
    public List<string> WordsList { get; set; } = new();
}
