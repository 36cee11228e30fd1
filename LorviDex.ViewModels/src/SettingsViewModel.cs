/*
 * Backs the settings window. InitializeAsync must run first: it loads the stored SettingsModel
 * into _settings, copies each value into an observable property the view binds to, fills the
 * microphone list, and shows the cached account figures before replacing them with the backend's
 * answer. Edits stay in the properties until Save copies them back into the same _settings
 * instance and writes it. Close writes nothing; it only restores the saved theme, since
 * OnSelectedThemeChanged applies each theme live as the user picks it. Failures of the audio,
 * startup and subscription services are logged and leave the window usable.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using LorviDex.Core.Services;
using LorviDex.Services.Audio;
using LorviDex.Services.Auth;
using LorviDex.Services.Hotkey;
using LorviDex.Services.Notifications;
using LorviDex.Services.Tone;
using LorviDex.ViewModels.Services;

namespace LorviDex.ViewModels;

/// <summary>
/// The settings window: edits the persisted settings, which Save writes and Close discards, and
/// shows the account's subscription, usage and invite state.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly ISettingsService _settingsService;
    private readonly ILogger<SettingsViewModel>? _logger;
    private readonly IStartupService? _startupService;
    private readonly IThemeService? _themeService;
    /// <summary>
    /// Not readonly: InitializeAsync may replace these three with the services it is given, and a
    /// null argument there keeps the constructor's one.
    /// </summary>
    private IAudioRecordingService? _audioService;
    private TokenRefreshService? _tokenService;
    private ISubscriptionApiClient? _subscriptionClient;
    /// <summary>
    /// The loaded model. Save mutates and writes this same instance, and Close reads its ThemeMode
    /// as the saved theme; before InitializeAsync it is a default model.
    /// </summary>
    private SettingsModel _settings = new();

    /// <summary>
    /// The settings window passes null for <paramref name="notifications"/> and
    /// <paramref name="hotkeyService"/>; nothing here uses them.
    /// </summary>
    public SettingsViewModel(
        ISettingsService settingsService,
        ILogger<SettingsViewModel>? logger,
        IStartupService? startupService = null,
        IAudioRecordingService? audioService = null,
        TokenRefreshService? tokenService = null,
        ISubscriptionApiClient? subscriptionClient = null,
        INotificationService? notifications = null,
        IHotkeyService? hotkeyService = null,
        IThemeService? themeService = null)
    {
        // Only the settings service is required; every other dependency may be null, and each use
        // of one checks for it.
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _logger = logger;
        _startupService = startupService;
        _audioService = audioService;
        _tokenService = tokenService;
        _subscriptionClient = subscriptionClient;
        _themeService = themeService;
    }

    /// <summary>Shows the capture dialog; null when the user cancels.</summary>
    public Func<Task<(KeyCode keyCode, ModifierKeys modifiers)?>>? HotkeyCaptureProvider { get; set; }

    public event EventHandler? CloseRequested;
    public event EventHandler? SettingsSaved;
    public event EventHandler? ShowWhatsNewRequested;

    public ObservableCollection<string> Microphones { get; } = new();
    public IReadOnlyList<TonePreset> TonePresets { get; } = LorviDex.Services.Tone.TonePresets.All;
    public IReadOnlyList<ThemeMode> Themes { get; } = Enum.GetValues<ThemeMode>();

    // --- Voice to Text ---------------------------------------------------
    [ObservableProperty] private int _selectedMicrophoneIndex;
    /// <summary>
    /// IsToggleMode is derived from this flag, so a change here also notifies IsToggleMode and the
    /// two never disagree.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsToggleMode))] private bool _isPushToTalk = true;
    [ObservableProperty] private HotkeyDescriptor _recordingHotkey = new(KeyCode.Space, ModifierKeys.Control | ModifierKeys.Alt);
    [ObservableProperty] private bool _isTextCleaningEnabled = true;
    [ObservableProperty] private bool _useFluxAutoStop;
    [ObservableProperty] private string _wordsListText = "";
    /// <summary>
    /// SelectedTonePresetName is computed from the prompt, so a new prompt also refreshes that
    /// name.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SelectedTonePresetName))] private string _tonePrompt = "";
    [ObservableProperty] private HotkeyDescriptor? _toneHotkey;
    [ObservableProperty] private HotkeyDescriptor? _explainerHotkey;

    // --- General ---------------------------------------------------------
    [ObservableProperty] private ThemeMode _selectedTheme;
    [ObservableProperty] private bool _launchAtLogin;

    // --- Account ---------------------------------------------------------
    [ObservableProperty] private string _email = "Not signed in";
    /// <summary>
    /// IsPremium is computed from Tier, hence the extra notification.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsPremium))] private string _tier = "free";
    [ObservableProperty] private string _usageText = "";
    [ObservableProperty] private double _usagePercent;
    [ObservableProperty] private string _trialEndsText = "";
    [ObservableProperty] private int _invitesRemaining;
    [ObservableProperty] private bool _isWaitlisted;

    public bool IsToggleMode
    {
        // Toggle mode is stored as the negation of push-to-talk: setting IsToggleMode true sets
        // IsPushToTalk false.
        get => !IsPushToTalk;
        set => IsPushToTalk = !value;
    }

    /// <summary>
    /// Case-insensitive, so "Premium" counts; a null or any other tier does not.
    /// </summary>
    public bool IsPremium => string.Equals(Tier, "premium", StringComparison.OrdinalIgnoreCase);

    /// <summary>The preset whose prompt the tone prompt is, else "Custom" (or "Friendly" when blank, as the feature uses).</summary>
    public string SelectedTonePresetName => string.IsNullOrWhiteSpace(TonePrompt)
        ? LorviDex.Services.Tone.TonePresets.Friendly.Name
        : LorviDex.Services.Tone.TonePresets.Match(TonePrompt)?.Name ?? "Custom";

    /// <summary>
    /// Loads the settings into the editor, lists the microphones and refreshes the account from
    /// the backend (showing the cached values until it answers). Services given here replace
    /// those given to the constructor.
    /// </summary>
    public async Task InitializeAsync(IAudioRecordingService? audioService, TokenRefreshService? tokenService, ISubscriptionApiClient? subscriptionClient)
    {
        // A null argument keeps the service the constructor received.
        _audioService = audioService ?? _audioService;
        _tokenService = tokenService ?? _tokenService;
        _subscriptionClient = subscriptionClient ?? _subscriptionClient;

        _settings = _settingsService.LoadSettings();
        IsPushToTalk = _settings.IsPushToTalk;
        RecordingHotkey = new HotkeyDescriptor(_settings.RecordingHotkeyKey, _settings.RecordingHotkeyModifiers);
        IsTextCleaningEnabled = _settings.IsTextCleaningEnabled;
        UseFluxAutoStop = _settings.UseFluxAutoStop;
        WordsListText = string.Join(Environment.NewLine, _settings.WordsList ?? new List<string>());
        TonePrompt = _settings.TonePrompt ?? "";
        ToneHotkey = _settings.ToneHotkey;
        ExplainerHotkey = _settings.ExplainerHotkey;
        SelectedTheme = _settings.ThemeMode;
        // The startup service reports the system's actual state, which wins over the stored flag;
        // without that service the stored value is shown.
        LaunchAtLogin = _startupService?.IsLaunchAtLoginEnabled ?? _settings.LaunchAtLogin;
        // Cached values go in first, so the account section is filled even when the backend call
        // below fails or is slow.
        ApplyAccount(_settings.CachedTier, _settings.CachedUsedSeconds, _settings.CachedLimitSeconds,
            _settings.CachedInviteState, ParseDate(_settings.CachedTrialEndsAt), _settings.CachedInvitesRemaining);

        await LoadMicrophonesAsync();

        if (_tokenService != null)
        {
            // Falls back from the token service's email to the stored one, then to the
            // placeholder.
            Email = await _tokenService.GetUserEmailAsync() ?? _settings.UserEmail ?? "Not signed in";
        }

        if (_subscriptionClient != null)
        {
            try
            {
                var status = await _subscriptionClient.GetSubscriptionStatusAsync();
                // A null status leaves the cached figures on screen.
                if (status != null)
                {
                    ApplyAccount(status.Tier, status.UsedSeconds, status.LimitSeconds, status.InviteState, status.TrialEndsAt, status.InvitesRemaining);
                }
            }
            catch (Exception ex)
            {
                // A failed refresh is only logged; the window keeps the cached figures.
                _logger?.LogWarning(ex, "Subscription status refresh failed");
            }
        }
    }

    private async Task LoadMicrophonesAsync()
    {
        // Cleared first, so a second call does not duplicate names.
        Microphones.Clear();
        if (_audioService != null)
        {
            try
            {
                foreach (var device in await _audioService.GetAvailableDevicesAsync())
                {
                    Microphones.Add(device.Name);
                }
            }
            catch (Exception ex)
            {
                // A listing failure leaves the list empty, but the selection below is still reset.
                _logger?.LogWarning(ex, "Listing microphones failed");
            }
        }
        // Refilling the list clears a bound selection, even when the index itself is unchanged.
        SelectedMicrophoneIndex = -1;
        // A stored index past the end of the list falls back to 0: with two microphones, a stored
        // 3 selects index 0. An empty list also yields 0.
        SelectedMicrophoneIndex = _settings.AudioDeviceIndex < Microphones.Count ? _settings.AudioDeviceIndex : 0;
    }

    private void ApplyAccount(string? tier, int? usedSeconds, int? limitSeconds, string? inviteState, DateTime? trialEndsAt, int? invitesRemaining)
    {
        // Null fields fall back to the free tier, zero usage and zero invites.
        Tier = tier ?? "free";
        var used = usedSeconds ?? 0;
        var limit = limitSeconds ?? 0;
        // Whole minutes by integer division, and no text when the limit is 0 or unknown. For
        // example, 1,830 of 3,600 seconds reads "30 of 60 minutes used", with 50.8 percent below.
        UsageText = limit > 0 ? $"{used / 60} of {limit / 60} minutes used" : "";
        // Capped at 100: 4,000 used of 3,600 shows 100 while the text reads 66 of 60 minutes.
        UsagePercent = limit > 0 ? Math.Min(100, used * 100.0 / limit) : 0;
        // The UTC trial end is converted to local time before formatting; no date gives an empty
        // text.
        TrialEndsText = trialEndsAt is { } end ? $"Trial ends {end.ToLocalTime():d MMM yyyy}" : "";
        InvitesRemaining = invitesRemaining ?? 0;
        // Only a known state other than "accepted" locks dictation, as the app's gate does.
        IsWaitlisted = inviteState != null && !string.Equals(inviteState, "accepted", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads text without an offset as UTC and returns the result as UTC, which ApplyAccount
    /// converts to local time. Null or unreadable text gives null.
    /// </summary>
    private static DateTime? ParseDate(string? value)
        => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date) ? date : null;

    /// <summary>
    /// Applies each theme as soon as it is picked, before Save. It also runs when InitializeAsync
    /// sets a saved theme that differs from the current one.
    /// </summary>
    partial void OnSelectedThemeChanged(ThemeMode value) => _themeService?.SetTheme(value);

    [RelayCommand]
    private Task CaptureRecordingHotkeyAsync() => CaptureAsync(h => RecordingHotkey = h);

    [RelayCommand]
    private Task CaptureToneHotkeyAsync() => CaptureAsync(h => ToneHotkey = h);

    [RelayCommand]
    private Task CaptureExplainerHotkeyAsync() => CaptureAsync(h => ExplainerHotkey = h);

    /// <summary>
    /// Does nothing when there is no capture provider or when the dialog is cancelled, so the
    /// current hotkey is kept. Otherwise the chord goes to the setter passed in by one of the three
    /// capture commands.
    /// </summary>
    private async Task CaptureAsync(Action<HotkeyDescriptor> apply)
    {
        if (HotkeyCaptureProvider == null) return;
        var captured = await HotkeyCaptureProvider();
        if (captured is { } chord)
        {
            apply(new HotkeyDescriptor(chord.keyCode, chord.modifiers));
        }
    }

    [RelayCommand]
    private void SelectTonePreset(TonePreset preset) => TonePrompt = preset.Prompt;

    [RelayCommand]
    private void Save()
    {
        // A -1 selection (none) is stored as 0.
        _settings.AudioDeviceIndex = Math.Max(0, SelectedMicrophoneIndex);
        _settings.IsPushToTalk = IsPushToTalk;
        _settings.RecordingHotkeyKey = RecordingHotkey.Key;
        _settings.RecordingHotkeyModifiers = RecordingHotkey.Modifiers;
        _settings.IsTextCleaningEnabled = IsTextCleaningEnabled;
        _settings.UseFluxAutoStop = UseFluxAutoStop;
        // One word or phrase per line or comma, trimmed, with blanks dropped and duplicates
        // removed ignoring case, keeping the first spelling. For example, "alpha, Beta" then a
        // line "beta" saves [alpha, Beta].
        _settings.WordsList = WordsListText
            .Split(new[] { '\n', '\r', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A blank prompt is stored as null, which InitializeAsync reads back as an empty prompt.
        _settings.TonePrompt = string.IsNullOrWhiteSpace(TonePrompt) ? null : TonePrompt.Trim();
        _settings.ToneHotkey = ToneHotkey;
        _settings.ExplainerHotkey = ExplainerHotkey;
        _settings.ThemeMode = SelectedTheme;
        _settings.LaunchAtLogin = LaunchAtLogin;

        try
        {
            // Applied to the system before the settings are written; a failure is logged and the
            // save still goes on.
            _startupService?.SetLaunchAtLogin(LaunchAtLogin);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Launch at login could not be changed");
        }

        // SettingsSaved is raised only when the write succeeded; Save never raises CloseRequested
        // itself.
        if (!_settingsService.SaveSettings(_settings)) return;
        SettingsSaved?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Closes without saving; a theme tried out here goes back to the saved one.</summary>
    [RelayCommand]
    private void Close()
    {
        // Undoes a theme previewed through OnSelectedThemeChanged. Other unsaved edits need no
        // undo because they never left this object.
        if (SelectedTheme != _settings.ThemeMode) _themeService?.SetTheme(_settings.ThemeMode);
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void ShowWhatsNew() => ShowWhatsNewRequested?.Invoke(this, EventArgs.Empty);
}
