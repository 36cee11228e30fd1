/*
 * Tests the settings view model against the JSON settings file, one group of settings per test.
 * Each test instance writes default settings first. OpenAsync builds a view model with a real
 * startup service and an optional theme service and subscription client, then initializes it.
 * Tests change properties or run commands, save, and read the file back. The account test points
 * the backend account at chosen values and restores them afterwards.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Microsoft.Extensions.DependencyInjection;
using LorviDex.Avalonia.Services;
using LorviDex.Core.Services;
using LorviDex.Platform.macOS.Services.Platform;
using LorviDex.Platform.macOS.Services.Security;
using LorviDex.Platform.macOS.Services.Startup;
using LorviDex.Services.Auth;
using LorviDex.Services.Hotkey;
using LorviDex.Services.Tone;
using LorviDex.Tests.Support;
using LorviDex.ViewModels;
using LorviDex.ViewModels.Services;
using AppHost = LorviDex.Avalonia.App;

namespace LorviDex.Tests.App;

/// <summary>
/// The settings window's view model over the app's JSON settings file, one group at a time.
/// </summary>
[Collection(DesktopCollection.Name)]
public class SettingsTests
{
    private readonly Desktop _desktop;
    /// <summary>
    /// Reads and writes the same settings file as the app, under the macOS platform paths.
    /// </summary>
    private readonly JsonSettingsService _settings = new(new MacPlatformPaths());

    public SettingsTests(Desktop desktop)
    {
        _desktop = desktop;
        // xUnit makes a new instance for every test, so every test starts from default settings.
        _settings.SaveSettings(new SettingsModel());
    }

    private async Task<SettingsViewModel> OpenAsync(IThemeService? theme = null, ISubscriptionApiClient? subscriptions = null)
    {
        // Only the settings service, startup service and optional theme are given; the other
        // dependencies are left null for these tests.
        var vm = new SettingsViewModel(_settings, null, new MacStartupService(), null, null, null, null, null, theme);
        await vm.InitializeAsync(null, null, subscriptions);
        return vm;
    }

    [Fact]
    public async Task VoiceToText_SavedAndCaptured()
    {
        var vm = await OpenAsync();
        var saved = false;
        vm.SettingsSaved += (_, _) => saved = true;
        // The capture command asks this provider for a chord instead of waiting for real key
        // presses.
        vm.HotkeyCaptureProvider = () => Task.FromResult<(KeyCode, ModifierKeys)?>((KeyCode.R, ModifierKeys.Control | ModifierKeys.Shift));
        await vm.CaptureRecordingHotkeyCommand.ExecuteAsync(null);
        // A capture that yields null must keep the chord captured before, as the assertion on the
        // saved hotkey shows.
        vm.HotkeyCaptureProvider = () => Task.FromResult<(KeyCode, ModifierKeys)?>(null);
        await vm.CaptureRecordingHotkeyCommand.ExecuteAsync(null);
        // Toggle mode is saved as push-to-talk being off.
        vm.IsToggleMode = true;
        vm.IsTextCleaningEnabled = false;
        vm.UseFluxAutoStop = true;
        // The list is split on new lines and commas and trimmed; blank entries and
        // case-insensitive duplicates are dropped. Here "lorvidex" is dropped as a repeat of
        // "LorviDex", leaving two words.
        vm.WordsListText = "LorviDex\nKubernetes, lorvidex\n";

        vm.SaveCommand.Execute(null);

        var model = _settings.LoadSettings();
        Assert.True(saved);
        Assert.Equal((KeyCode.R, ModifierKeys.Control | ModifierKeys.Shift), (model.RecordingHotkeyKey, model.RecordingHotkeyModifiers));
        Assert.Equal((false, false, true), (model.IsPushToTalk, model.IsTextCleaningEnabled, model.UseFluxAutoStop));
        Assert.Equal(new[] { "LorviDex", "Kubernetes" }, model.WordsList);
    }

    [Fact]
    public async Task Tone_PresetPromptAndHotkeys()
    {
        var vm = await OpenAsync();
        // With default settings the prompt matches the Friendly preset.
        Assert.Equal("Friendly", vm.SelectedTonePresetName);
        vm.SelectTonePresetCommand.Execute(TonePresets.Confident);
        Assert.Equal("Confident", vm.SelectedTonePresetName);
        vm.HotkeyCaptureProvider = () => Task.FromResult<(KeyCode, ModifierKeys)?>((KeyCode.T, ModifierKeys.Alt));
        // The provider set once answers both captures, so tone and explain get the same Alt+T
        // chord, and saving keeps both.
        await vm.CaptureToneHotkeyCommand.ExecuteAsync(null);
        await vm.CaptureExplainerHotkeyCommand.ExecuteAsync(null);
        vm.SaveCommand.Execute(null);

        var model = _settings.LoadSettings();
        Assert.Equal(TonePresets.Confident.Prompt, model.TonePrompt);
        Assert.Equal(new HotkeyDescriptor(KeyCode.T, ModifierKeys.Alt), model.ToneHotkey);
        Assert.Equal(model.ToneHotkey, model.ExplainerHotkey);

        // A prompt that matches no preset is shown as Custom.
        vm.TonePrompt = "Rewrite it to sound pirate";
        Assert.Equal("Custom", vm.SelectedTonePresetName);
    }

    /// <summary>
    /// Checks that a theme is applied as soon as it is picked and reverted by Close without saving.
    /// It also checks that launch at login writes the startup property list on save and removes it
    /// when turned off.
    /// </summary>
    [AvaloniaFact]
    public async Task General_ThemeAppliesAtOnceAndLaunchAtLoginWritesTheAgent()
    {
        var theme = AppHost.Services!.GetRequiredService<IThemeService>();
        var vm = await OpenAsync(theme);
        vm.SelectedTheme = ThemeMode.Dark;
        Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);
        // Closing without saving puts the app back on the default theme variant and leaves System
        // in the file.
        vm.CloseCommand.Execute(null);
        Assert.Equal(ThemeVariant.Default, Application.Current!.RequestedThemeVariant);
        Assert.Equal(ThemeMode.System, _settings.LoadSettings().ThemeMode);

        vm = await OpenAsync(theme);
        vm.SelectedTheme = ThemeMode.Light;
        vm.LaunchAtLogin = true;
        vm.SaveCommand.Execute(null);
        Assert.Equal(ThemeMode.Light, _settings.LoadSettings().ThemeMode);
        // Saving with launch at login on writes a property list that asks to run at load.
        Assert.Contains("<key>RunAtLoad</key>", File.ReadAllText(MacStartupService.PlistPath));

        vm = await OpenAsync(theme);
        Assert.True(vm.LaunchAtLogin);
        vm.LaunchAtLogin = false;
        // Puts the saved theme back to System for the tests that follow.
        vm.SelectedTheme = ThemeMode.System;
        vm.SaveCommand.Execute(null);
        Assert.False(File.Exists(MacStartupService.PlistPath));
    }

    /// <summary>
    /// Checks that usage and waitlist state come from the backend account. With 150 of 600 seconds
    /// used, the text reads 2 of 10 minutes and the bar shows 25 percent: 150 / 600 = 0.25, and 2.5
    /// minutes is shown as 2.
    /// </summary>
    [Fact]
    public async Task Account_ShowsUsageAndTheWaitlist()
    {
        var tokens = new TokenRefreshService(new KeychainCredentialService());
        // The email stored with the tokens is what the view model later shows.
        await tokens.StoreTokensAsync(_desktop.SignIn(), "refresh", 3600, "tester@lorvidex.test");
        var client = new LorviDexTranscriptionApiClient(tokens);
        _desktop.Account(new { usedSeconds = 150 });
        try
        {
            var vm = await OpenAsync(subscriptions: client);
            Assert.True(vm.IsWaitlisted);
            Assert.Equal(("2 of 10 minutes used", 25.0), (vm.UsageText, vm.UsagePercent));

            _desktop.Account(new { inviteState = "accepted", tier = "premium" });
            var changed = new List<string?>();
            vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
            // A second initialize with the token service reloads the account, and must raise
            // change notice for the waitlist flag so bound views update.
            await vm.InitializeAsync(null, tokens, null);
            Assert.False(vm.IsWaitlisted);
            Assert.Contains(nameof(vm.IsWaitlisted), changed);
            Assert.Equal(("premium", "tester@lorvidex.test"), (vm.Tier, vm.Email));
        }
        finally
        {
            // Returns the account to free, waitlisted and unused for other tests.
            _desktop.Account(new { usedSeconds = 0, inviteState = "waitlisted", tier = "free" });
        }
    }
}
