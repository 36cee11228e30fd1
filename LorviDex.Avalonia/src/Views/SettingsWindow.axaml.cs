/*
 * Hosts the settings window: it ties a settings view model to three tab pages, a feature-lock
 * overlay, and buttons that close the window or open account pages. When the window opens, it
 * reuses a SettingsViewModel already in DataContext, or builds one from the injected settings
 * service. It then subscribes to that view model's events once and awaits its InitializeAsync with
 * the audio, token and API services before refreshing the overlay. Closing unsubscribes those
 * events and clears the flag, so a later open subscribes again. Tab radio buttons choose which
 * content panel is visible and set the page title, and IsWaitlisted changes re-evaluate the
 * overlay on the UI thread.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using LorviDex.Avalonia.Services;
using LorviDex.Core.Services;
using LorviDex.Services.Audio;
using LorviDex.Services.Auth;
using LorviDex.Services.Hotkey;
using LorviDex.ViewModels;
using LorviDex.ViewModels.Services;

namespace LorviDex.Avalonia.Views;

public partial class SettingsWindow : AppWindow
{
    /// <summary>
    /// Any injected service may be null, since the parameterless constructor passes null for all of
    /// them; without _settingsService, a view model exists only if DataContext already holds one.
    /// </summary>
    private readonly ISettingsService? _settingsService;
    private readonly IAudioRecordingService? _audioService;
    private readonly TokenRefreshService? _tokenService;
    private readonly LorviDexTranscriptionApiClient? _apiClient;
    private readonly ILogger<SettingsViewModel>? _viewModelLogger;
    private readonly IThemeService? _themeService;
    private readonly IStartupService? _startupService;
    private readonly AccountWebLauncher? _accountWebLauncher;
    private SettingsViewModel? _viewModel;
    /// <summary>
    /// Keeps OnOpened from subscribing the view model's events twice when the window opens again;
    /// it is set after subscribing and cleared in OnClosed.
    /// </summary>
    private bool _eventsSubscribed;

    /// <summary>
    /// Chains with null for every dependency, so a window built this way gets a view model only
    /// from an assigned DataContext.
    /// </summary>
    public SettingsWindow() : this(null, null, null, null, null, null, null, null)
    {
    }

    public SettingsWindow(
        ISettingsService? settingsService,
        IAudioRecordingService? audioService,
        TokenRefreshService? tokenService,
        LorviDexTranscriptionApiClient? apiClient,
        ILogger<SettingsViewModel>? viewModelLogger,
        IThemeService? themeService,
        IStartupService? startupService,
        AccountWebLauncher? accountWebLauncher)
    {
        // InitializeComponent runs first because it creates the tab buttons that are hooked below.
        InitializeComponent();

        _settingsService = settingsService;
        _audioService = audioService;
        _tokenService = tokenService;
        _apiClient = apiClient;
        _viewModelLogger = viewModelLogger;
        _themeService = themeService;
        _startupService = startupService;
        _accountWebLauncher = accountWebLauncher;

        // Setup tab navigation
        VoiceToTextTab.IsCheckedChanged += OnTabChanged;
        // All three tabs share one handler, which ignores the uncheck event and reacts only to the
        // newly checked button.
        GeneralTab.IsCheckedChanged += OnTabChanged;
        AccountTab.IsCheckedChanged += OnTabChanged;
    }

    /// <summary>
    /// base.OnOpened runs before the view model is chosen, and the window is already showing while
    /// InitializeAsync is awaited.
    /// </summary>
    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // Only create/initialize ViewModel if not already set as DataContext
        if (DataContext == null && _settingsService != null)
        {
            // Create ViewModel only if we don't have one
            _viewModel = new SettingsViewModel(_settingsService, _viewModelLogger!, _startupService, null, null, null, null, null, _themeService);
            // With DataContext set here, a later opening takes the else-if branch and reuses this
            // same instance instead of building another.
            DataContext = _viewModel;
        }
        else if (DataContext is SettingsViewModel vm)
        {
            // Use existing ViewModel from DataContext
            _viewModel = vm;
        }

        // Subscribe events only once
        if (_viewModel != null && !_eventsSubscribed)
        {
            _viewModel.CloseRequested += OnViewModelCloseRequested;
            _viewModel.SettingsSaved += OnSettingsSaved;
            _viewModel.ShowWhatsNewRequested += OnShowWhatsNewRequested;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            // This is a delegate property, so it is assigned rather than subscribed; it lets the
            // view model ask the window to show a hotkey capture dialog owned by this window.
            _viewModel.HotkeyCaptureProvider = CaptureRecordingHotkeyAsync;
            _eventsSubscribed = true;
        }

        // Always reinitialize when window opens
        if (_viewModel != null)
        {
            // This runs on every open, not just the first, so the view model reloads each time;
            // UpdateFeatureLock waits for it so that IsWaitlisted reflects the loaded state.
            await _viewModel.InitializeAsync(_audioService, _tokenService, _apiClient);
            UpdateFeatureLock();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Checking the flag makes the unsubscribe match the single subscribe in OnOpened.
        if (_viewModel != null && _eventsSubscribed)
        {
            _viewModel.CloseRequested -= OnViewModelCloseRequested;
            _viewModel.SettingsSaved -= OnSettingsSaved;
            _viewModel.ShowWhatsNewRequested -= OnShowWhatsNewRequested;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _eventsSubscribed = false;
        }

        base.OnClosed(e);
    }

    /// <summary>
    /// Both this handler and OnSettingsSaved close the window, and the close then runs the
    /// unsubscribe in OnClosed.
    /// </summary>
    private void OnViewModelCloseRequested(object? sender, EventArgs e)
    {
        Close();
    }

    private void OnSettingsSaved(object? sender, EventArgs e)
    {
        Close();
    }

    private void OnShowWhatsNewRequested(object? sender, EventArgs e)
    {
        var aboutWindow = new AboutWindow();
        aboutWindow.ShowDialog(this);
    }

    /// <summary>
    /// Returns the key and modifiers from the dialog's CaptureAsync, or null when the dialog yields
    /// none.
    /// </summary>
    private async Task<(KeyCode keyCode, ModifierKeys modifiers)?> CaptureRecordingHotkeyAsync()
    {
        var dialog = new HotkeyCaptureDialog();
        return await dialog.CaptureAsync(this);
    }

    private void OnTabChanged(object? sender, RoutedEventArgs e)
    {
        // A tab switch raises the event for both the unchecked and the checked button; returning
        // on the unchecked one resets the panels only once per switch.
        if (sender is not RadioButton button || button.IsChecked != true) return;

        // Hide all content panels
        VoiceToTextContent.IsVisible = false;
        // Every panel is hidden first, so the branch below leaves only the checked tab's panel
        // visible.
        GeneralContent.IsVisible = false;
        AccountContent.IsVisible = false;

        // Show and update based on selected tab
        if (button == VoiceToTextTab)
        {
            VoiceToTextContent.IsVisible = true;
            PageTitle.Text = "Voice to Text";
            PageSubtitle.Text = "Configure recording and transcription settings";
        }
        else if (button == GeneralTab)
        {
            GeneralContent.IsVisible = true;
            PageTitle.Text = "General";
            PageSubtitle.Text = "Application preferences and about";
        }
        else if (button == AccountTab)
        {
            AccountContent.IsVisible = true;
            PageTitle.Text = "Account";
            PageSubtitle.Text = "Manage your account and subscription";
        }

        // Update feature lock visibility for tabs that need it
        UpdateFeatureLock();
    }

    private void UpdateFeatureLock()
    {
        var isWaitlisted = _viewModel?.IsWaitlisted ?? false;
        // The lock covers only the Voice to Text page. Without a view model the user counts as not
        // waitlisted, so the overlay stays hidden.
        // The page's visibility, not its tab: a newly checked tab reports before the old one unchecks.
        FeatureLockOverlay.IsVisible = isWaitlisted && VoiceToTextContent.IsVisible;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SettingsViewModel.IsWaitlisted))
        {
            // Posting to the UI thread updates the overlay there, whichever thread raised the
            // change.
            Dispatcher.UIThread.Post(UpdateFeatureLock);
        }
    }

    private void OnCloseButtonClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Escape closes the window and is marked handled, so base handling is skipped; all other keys
    /// go to the base class.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Handle Escape key to close
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    private void OnUpgradeClick(object? sender, RoutedEventArgs e)
    {
        // Open the pricing page
        var url = "https://app.example/account/pricing";
        try
        {
            // UseShellExecute hands the address to the system's default handler; a failure is
            // swallowed and the window stays open.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Ignore errors opening browser
        }
    }

    private void OnManageAccountClick(object? sender, RoutedEventArgs e)
    {
        // Open the account page
        var url = "https://app.example/account/dashboard";
        try
        {
            // Same shell-execute launch as the pricing button, with a different page.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Ignore errors opening browser
        }
    }

    /// <summary>
    /// Does nothing when no launcher was injected; otherwise it awaits the launcher's
    /// OpenAccountAsync.
    /// </summary>
    private async void OnManageOnWebClick(object? sender, RoutedEventArgs e)
    {
        if (_accountWebLauncher == null)
        {
            return;
        }
        await _accountWebLauncher.OpenAccountAsync();
    }
}
