/*
 * Runs the tone-rewrite and explain features against a real desktop text field. The features are
 * pressed through their hotkey chords and checked through the clipboard, the field's text, the
 * popup view models and the notification log. The constructor stores sign-in tokens, resets the
 * settings file and starts the shared hotkey listener. Each test starts its feature and stops it
 * in a finally block. Dispose stops the listener again. The tone tests take the feature from the
 * app's container; the explain test builds its own so it can capture every popup.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LorviDex.Avalonia.Services;
using LorviDex.Avalonia.Views;
using LorviDex.Platform.macOS.Services.Platform;
using LorviDex.Platform.macOS.Services.Security;
using LorviDex.Services.Auth;
using LorviDex.Services.Clipboard;
using LorviDex.Services.Hotkey;
using LorviDex.Services.Input;
using LorviDex.Services.Notifications;
using LorviDex.Tests.Support;
using LorviDex.ViewModels.Explainer;
using LorviDex.ViewModels.Services;
using AppHost = LorviDex.Avalonia.App;

namespace LorviDex.Tests.App;

/// <summary>
/// Tone rewrite and Explain as App builds them, on their hotkeys, over a text field with a selection.
/// </summary>
[Collection(DesktopCollection.Name)]
public sealed class FeatureTests : IDisposable
{
    private readonly Desktop _desktop;
    /// <summary>
    /// The app's service container, shared with the other test classes in the desktop collection,
    /// so hotkey, clipboard and feature instances are the same objects across tests.
    /// </summary>
    private readonly IServiceProvider _services = AppHost.Services!;
    private readonly IHotkeyService _hotkeys;
    private readonly IClipboardService _clipboard;

    public FeatureTests(Desktop desktop)
    {
        _desktop = desktop;
        // Off the UI thread that an [AvaloniaFact] constructs this on.
        Task.Run(() => new TokenRefreshService(new KeychainCredentialService()).StoreTokensAsync(desktop.SignIn(), "r", 3600, null)).Wait();
        // Writes a default settings model so every test starts from the default chords and tone
        // prompt, whatever an earlier test saved.
        new JsonSettingsService(new MacPlatformPaths()).SaveSettings(new SettingsModel());
        _hotkeys = _services.GetRequiredService<IHotkeyService>();
        _clipboard = _services.GetRequiredService<IClipboardService>();
        // The listener runs in the background for the whole test instance and is stopped in
        // Dispose; its task is discarded on purpose.
        _ = Task.Run(_hotkeys.StartListeningAsync);
        // Gives the listener a moment to start before any test presses a chord.
        Thread.Sleep(300);
    }

    /// <summary>
    /// Selects the field's text, then taps the chord as a quick hand would; or, given
    /// <paramref name="reacted"/>, holds it until the feature has copied: the copy lifts held
    /// modifiers and puts them back, so a release during it would leave them down.
    /// </summary>
    private static void SelectAllAndPress(string chord, Func<bool>? reacted = null)
    {
        // Selects all of the focused field's text, so the feature works on the whole field.
        Desktop.Run("xdotool", "key", "ctrl+a");
        Thread.Sleep(200);
        // Without a predicate the chord is only tapped, which suits presses that are expected to
        // do nothing or whose effect is awaited elsewhere.
        if (reacted == null)
        {
            Desktop.Chord(chord, holdMs: 40);
            return;
        }
        Desktop.Run("xdotool", "keydown", chord);
        Desktop.WaitUntil(reacted, "the copy");
        Desktop.Run("xdotool", "keyup", chord);
    }

    /// <summary>
    /// The rewrite must replace the selection in place, while an empty or over-long selection must
    /// only raise a notice and leave the clipboard as it was.
    /// </summary>
    [Fact]
    public async Task Tone_ReplacesTheSelectionAndGuardsEmptyAndLongOnes()
    {
        var tone = _services.GetRequiredService<ToneRewriteFeature>();
        await tone.StartAsync();
        try
        {
            var field = _desktop.TextField("um this is wrong, you need to redo it");
            // The press is held until the clipboard holds exactly the field's text, which shows
            // the feature has copied the selection.
            SelectAllAndPress("ctrl+shift+r", () => _clipboard.GetTextAsync().Result == "um this is wrong, you need to redo it");
            // The feature then puts the rewrite on the clipboard before pasting it; the test waits
            // for that before reading the field.
            Desktop.WaitUntil(() => _clipboard.GetTextAsync().Result!.StartsWith("Hey!"), "the rewrite");
            Assert.Equal("Hey! This is wrong, you need to redo it. Thanks so much!", Desktop.FieldText(field));

            // The two refusals are an empty field and 4001 characters; each must produce its own
            // notice text.
            foreach (var (text, notice) in new[] { ("", "Select text first"), (new string('x', 4001), "Selection too long") })
            {
                // Seeds the clipboard so the later assertion can tell whether a refused selection
                // touched it.
                await _clipboard.SetTextAsync("kept");
                field = _desktop.TextField(text);
                // For these cases the press is held until the notice appears in the notification
                // log.
                SelectAllAndPress("ctrl+shift+r", () => _desktop.Log("notifications.log").Contains(notice));
                Assert.Equal("kept", await _clipboard.GetTextAsync());
                Desktop.FieldText(field);
            }
        }
        finally
        {
            await tone.StopAsync();
        }
    }

    /// <summary>
    /// Checks that a saved hotkey and prompt take effect once the feature is restarted. The old
    /// chord must stop working, and the new chord must rewrite with the saved preset.
    /// </summary>
    [Fact]
    public async Task Tone_FollowsHotkeyAndPromptChangedInSettings()
    {
        var settings = _services.GetRequiredService<ISettingsService>();
        var tone = _services.GetRequiredService<ToneRewriteFeature>();
        // Moves the tone hotkey to Ctrl+Alt+T and picks the Confident preset's prompt.
        settings.SaveSettings(new SettingsModel
        {
            ToneHotkey = new HotkeyDescriptor(KeyCode.T, ModifierKeys.Control | ModifierKeys.Alt),
            TonePrompt = LorviDex.Services.Tone.TonePresets.Confident.Prompt
        });
        // The feature is stopped and started again so it reads the settings just saved.
        await tone.StopAsync();
        await tone.StartAsync();
        try
        {
            var field = _desktop.TextField("i think we ship friday");
            // Presses the old default chord. If it still worked, the field would become a friendly
            // rewrite, and the next wait for the original text on the clipboard would never
            // succeed.
            SelectAllAndPress("ctrl+shift+r");
            // Leaves time for any reaction to the old chord before the new one is pressed.
            await Task.Delay(1500);
            SelectAllAndPress("ctrl+alt+t", () => _clipboard.GetTextAsync().Result == "i think we ship friday");
            // The Confident rewrite ends with an exclamation mark, which tells it apart from the
            // copied original.
            Desktop.WaitUntil(() => _clipboard.GetTextAsync().Result!.EndsWith("!"), "the rewrite");
            Assert.Equal("We ship friday!", Desktop.FieldText(field));
        }
        finally
        {
            await tone.StopAsync();
            // Restores default settings so later tests see the standard chords and prompt.
            settings.SaveSettings(new SettingsModel());
        }
    }

    /// <summary>
    /// Drives the explain popup end to end: the explanation and chips, copying a chip's output, a
    /// second independent popup, a custom instruction, dismissal, and the empty-selection notice.
    /// </summary>
    [AvaloniaFact]
    public async Task Explain_ShowsExplanationAndChips_AndCopiesTheirOutput()
    {
        // Every view model and window the popup factory creates is recorded here in order, so
        // index 0 is the first press and index 1 the second.
        var popups = new List<ExplainerPopupViewModel>();
        var windows = new List<ExplainerPopup>();
        // Built by hand rather than taken from the container so that the popup factory can be
        // replaced with one that records what it creates.
        var explainer = new ExplainerFeature(_hotkeys, _clipboard,
            _services.GetRequiredService<IInputSimulatorService>(),
            _services.GetRequiredService<INotificationService>(),
            _services.GetRequiredService<LorviDexApiService>(),
            _services.GetRequiredService<ISettingsService>(),
            vm => { popups.Add(vm); var w = new ExplainerPopup(vm); windows.Add(w); return w; },
            _services.GetRequiredService<ILogger<ExplainerFeature>>());
        await explainer.StartAsync();
        try
        {
            var field = _desktop.TextField("please send me the quarterly report");
            // The xdotool calls block with sleeps, so they run off the UI thread that this
            // Avalonia test runs on. Two presses over the same selection are sent in a row.
            await Task.Run(() => { SelectAllAndPress("ctrl+shift+e"); Desktop.Chord("ctrl+shift+e", holdMs: 40); });
            // The wait requires exactly one popup, at least one chip, and an explanation that no
            // longer ends with an ellipsis.
            await Desktop.WaitUntilAsync(() => Task.FromResult(popups.Count == 1 && popups[0].Chips.Count > 0 && !popups[0].Explanation.EndsWith("…")), "the popup");
            var vm = Assert.Single(popups);
            // The selection "please send me the quarterly report" has six words, so the
            // explanation must mention 6 words.
            Assert.Contains("6 words", vm.Explanation);

            var chip = vm.Chips.Single(c => c.Id == "uppercase");
            // Clicking a chip copies its output; IsCopied turning true is the signal that the copy
            // finished.
            vm.ClickChipCommand.Execute(chip);
            await Desktop.WaitUntilAsync(() => Task.FromResult(chip.IsCopied), "the copied chip");
            Assert.Equal("PLEASE SEND ME THE QUARTERLY REPORT", await _clipboard.GetTextAsync());
            Desktop.FieldText(field);

            // A later press opens a second popup; the first keeps its selection and its window.
            field = _desktop.TextField("thanks for the quick reply");
            await Task.Run(() => SelectAllAndPress("ctrl+shift+e"));
            // The second press must add a second popup rather than replace the first.
            await Desktop.WaitUntilAsync(() => Task.FromResult(popups.Count == 2 && popups[1].Chips.Count > 0), "the second popup");
            Desktop.FieldText(field);

            // The custom instruction is sent from the first popup, after the second one exists, so
            // it must still use the first popup's selection.
            vm.CustomInstruction = "shorten it";
            vm.SubmitCustomInstructionCommand.Execute(null);
            await Desktop.WaitUntilAsync(() => Task.FromResult(vm.CustomInstructionResult != null), "the custom result");
            Assert.Equal("Please send me the quarterly report.", vm.CustomInstructionResult);
            // The custom result is also placed on the clipboard.
            Assert.Equal(vm.CustomInstructionResult, await _clipboard.GetTextAsync());
            // The second popup must not receive the first popup's custom result.
            Assert.Null(popups[1].CustomInstructionResult);

            // Dismissing the first popup must hide only its own window.
            vm.DismissCommand.Execute(null);
            await Desktop.WaitUntilAsync(() => Task.FromResult(!windows[0].IsVisible), "the dismissed popup");
            Assert.True(windows[1].IsVisible);
            popups[1].DismissCommand.Execute(null);

            field = _desktop.TextField("");
            await Task.Run(() => SelectAllAndPress("ctrl+shift+e"));
            // With nothing selected, the notice is logged with the feature name and message
            // separated by a tab.
            await Desktop.WaitUntilAsync(() => Task.FromResult(_desktop.Log("notifications.log").Contains("Explain\tSelect text first")), "the notice");
            Desktop.FieldText(field);
        }
        finally
        {
            // Stopping in finally releases the explain hotkey even when an assertion fails.
            await explainer.StopAsync();
        }
    }

    /// <summary>
    /// Stops the listener started in the constructor. Dispose is synchronous, so it blocks on the
    /// task.
    /// </summary>
    public void Dispose() => _hotkeys.StopListeningAsync().Wait();
}
