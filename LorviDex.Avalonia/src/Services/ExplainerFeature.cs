using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using LorviDex.Services.Auth;
using LorviDex.Services.Clipboard;
using LorviDex.Services.Controller;
using LorviDex.Services.Hotkey;
using LorviDex.Services.Input;
using LorviDex.Services.Notifications;
using LorviDex.Services.Tone;
using LorviDex.ViewModels.Explainer;
using LorviDex.ViewModels.Services;

namespace LorviDex.Avalonia.Services;

/// <summary>
/// Wires the AI Explainer + Action Runner feature:
/// global hotkey ⌃⇧E → capture selection → show sticky popup with explanation
/// and suggested actions → click a chip to write its output to clipboard.
/// </summary>
/// <remarks>
/// Selection capture mirrors PushToTalkFeature: read the
/// existing clipboard, simulate Cmd+C, read the new value, restore the previous
/// clipboard.
///
/// The popup itself is rendered by the App via a window factory closure, so this
/// feature stays platform-light. Calls into LorviDexApiService run on the thread
/// pool; UI updates are posted to the Avalonia dispatcher.
/// </remarks>
public sealed class ExplainerFeature : IDisposable
{
    public const string HotkeyId = "explainer";

    /// <summary>Refuse selections larger than this — pasted log files / huge docs
    /// aren't what this tool is for.</summary>
    private const int MaxSelectionChars = 2000;

    /// <summary>
    /// Default hotkey if user hasn't configured one — ⌃⇧E (Control + Shift + E).
    /// Independent of Cmd so it doesn't collide with Cmd-chord macOS shortcuts users
    /// commonly use.
    /// </summary>
    private static readonly HotkeyDescriptor DefaultHotkey =
        new(KeyCode.E, ModifierKeys.Control | ModifierKeys.Shift);

    /// <summary>Delay between simulating Cmd+C and reading the clipboard. Mirrors PushToTalkFeature.</summary>
    private const int ClipboardSettleMs = 100;

    private readonly IHotkeyService _hotkeyService;
    private readonly IClipboardService _clipboard;
    private readonly IInputSimulatorService _input;
    private readonly INotificationService _notifications;
    private readonly LorviDexApiService _apiService;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<ExplainerFeature>? _logger;
    private readonly Func<ExplainerPopupViewModel, Window> _popupFactory;

    /// <summary>
    /// Holds 0 or 1 and is shared by the hotkey and controller paths, so only one explain runs at a
    /// time. Only the finally of the task that set it to 1 resets it to 0.
    /// </summary>
    private int _inFlight;
    private bool _started;
    private bool _disposed;

    public ExplainerFeature(
        IHotkeyService hotkeyService,
        IClipboardService clipboard,
        IInputSimulatorService input,
        INotificationService notifications,
        LorviDexApiService apiService,
        ISettingsService settingsService,
        Func<ExplainerPopupViewModel, Window>? popupFactory = null,
        ILogger<ExplainerFeature>? logger = null)
    {
        _hotkeyService = hotkeyService;
        _clipboard = clipboard;
        _input = input;
        _notifications = notifications;
        _apiService = apiService;
        _settingsService = settingsService;
        _popupFactory = popupFactory!;  // null-checked at popup-create time
        _logger = logger;
    }

    public async Task StartAsync()
    {
        if (_started || _disposed) return;
        _started = true;

        // The hotkey is read only here, so a changed setting takes effect only after StopAsync and
        // StartAsync.
        var hk = GetConfiguredHotkey();
        await _hotkeyService.RegisterHotkeyAsync(new HotkeyConfiguration(
            HotkeyId, hk.Key, hk.Modifiers, HotkeyMode.Press));
        _hotkeyService.HotkeyPressed += OnHotkeyPressed;
        _logger?.LogInformation("Explainer listening on {Key} + {Mods}", hk.Key, hk.Modifiers);
    }

    public async Task StopAsync()
    {
        if (!_started) return;
        _started = false;
        _hotkeyService.HotkeyPressed -= OnHotkeyPressed;
        await _hotkeyService.UnregisterHotkeyAsync(HotkeyId);
    }

    /// <summary>
    /// Triggered by the catalog action `explain_text`. Same flow as the hotkey
    /// path. Idempotency-guarded so repeated triggers don't launch
    /// multiple popups.
    /// </summary>
    public Task<ControllerActionResult> InvokeFromControllerAsync()
    {
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0)
            return Task.FromResult(ControllerActionResult.Fail("busy", "Explainer already in flight"));

        // This runs in the background and returns at once, so the result means "started", not
        // "finished". Failures on this path are only logged, without the notification the hotkey
        // path shows.
        _ = Task.Run(async () =>
        {
            try { await ExplainSelectedTextAsync(); }
            catch (Exception ex) { _logger?.LogError(ex, "Explainer failed"); }
            finally { Interlocked.Exchange(ref _inFlight, 0); }
        });

        return Task.FromResult(ControllerActionResult.Ok("processing", "Explaining selected text..."));
    }

    private void OnHotkeyPressed(object? sender, HotkeyEventArgs e)
    {
        // HotkeyPressed is raised for every registered hotkey, so events for other ids are
        // ignored.
        if (e.HotkeyId != HotkeyId) return;
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0) return;

        _ = Task.Run(async () =>
        {
            try
            {
                await ExplainSelectedTextAsync();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Explainer failed");
                await _notifications.ShowNotificationAsync("Explain — error", "Something went wrong. Check the log for details.");
            }
            finally
            {
                Interlocked.Exchange(ref _inFlight, 0);
            }
        });
    }

    private async Task ExplainSelectedTextAsync()
    {
        // 1. Capture selection (same approach as PTT)
        var originalClipboard = await _clipboard.GetTextAsync();
        // Clearing first means a failed copy leaves the clipboard empty, so the previous contents
        // are not mistaken for the selection.
        await _clipboard.SetTextAsync(string.Empty);
        await _input.SimulateCopySelectionAsync();
        // This gives the foreground app time to put the copied text on the clipboard before it is
        // read.
        await Task.Delay(ClipboardSettleMs);
        var selected = await _clipboard.GetTextAsync();
        // The clipboard is restored only when it held text before; otherwise the copied selection
        // stays on it.
        if (originalClipboard != null) await _clipboard.SetTextAsync(originalClipboard);

        if (string.IsNullOrWhiteSpace(selected))
        {
            await _notifications.ShowNotificationAsync("Explain", "Select text first, then press the hotkey.");
            return;
        }

        // Length counts UTF-16 code units, not visible characters.
        if (selected.Length > MaxSelectionChars)
        {
            await _notifications.ShowNotificationAsync("Explain",
                $"Selection too long — keep it under {MaxSelectionChars} characters.");
            return;
        }

        // 2. Create popup view model and open the popup
        var vm = new ExplainerPopupViewModel();

        // Wire chip clicks → clipboard write
        vm.ChipClicked += OnChipClicked;

        // Wire custom instruction → call transform API on this popup's selection, even after a
        // later press opened another popup
        vm.CustomInstructionSubmitted += (s, instruction) => OnCustomInstructionSubmitted(s, instruction, selected);

        // Wire dismiss → close window
        Window? window = null;
        vm.DismissRequested += (_, _) =>
        {
            // This closes this popup's own window, even after a later press opened another.
            Dispatcher.UIThread.Post(() =>
            {
                window?.Close();
            });
        };

        // The window is created on the UI thread. Awaiting it means the popup is shown, or skipped
        // when there is no factory, before the API calls start.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (_popupFactory is null)
            {
                _logger?.LogWarning("ExplainerFeature has no popup factory — no UI will be shown");
                return;
            }
            window = _popupFactory(vm);
            window.Show();
        });

        // 3. Kick off parallel API calls (don't await one before starting the other)
        var explainTask = _apiService.ExplainTextAsync(selected);
        // The two calls run concurrently and each posts its own result, so the popup fills in
        // whichever arrives first.
        var actionsTask = _apiService.SuggestActionsAsync(selected, tonePrompt: GetTonePromptOrNull());

        // 4. Post explain result to UI as soon as it lands. Run the prose through
        //    AiMarkerStripper too, in case the response is wrapped in AI markers.
        _ = explainTask.ContinueWith(t =>
        {
            string display;
            // Fault and cancel are checked before t.Result, because reading Result on such a task
            // rethrows its exception.
            if (t.IsFaulted || t.IsCanceled || !t.Result.Success || string.IsNullOrWhiteSpace(t.Result.Explanation))
                display = "(Could not analyze)";
            else
                display = AiMarkerStripper.TryStrip(t.Result.Explanation);

            Dispatcher.UIThread.Post(() => vm.SetExplanation(display));
        });

        // 5. Post actions result + strip AI marker wrappers from each chip output before
        //    display. Clipboard via OnChipClicked uses displayed Output, so paste is clean.
        _ = actionsTask.ContinueWith(t =>
        {
            // Any failure or an empty list shows no chips rather than an error, and the
            // explanation still appears on its own.
            if (t.IsFaulted || t.IsCanceled || !t.Result.Success || t.Result.Actions == null || t.Result.Actions.Count == 0)
            {
                Dispatcher.UIThread.Post(() => vm.SetChips(Enumerable.Empty<ChipViewModel>()));
                return;
            }

            var chips = t.Result.Actions.Select(a =>
            {
                var chip = ChipViewModel.FromSuggestedAction(a);
                chip.Output = AiMarkerStripper.TryStrip(chip.Output);
                return chip;
            });
            Dispatcher.UIThread.Post(() => vm.SetChips(chips));
        });
    }

    private async void OnChipClicked(object? sender, ChipViewModel chip)
    {
        if (string.IsNullOrEmpty(chip.Output)) return;
        await _clipboard.SetTextAsync(chip.Output);
        // The chip is marked by Id in the popup it was clicked in, on the UI thread, only after the
        // clipboard write has completed.
        Dispatcher.UIThread.Post(() => (sender as ExplainerPopupViewModel)?.MarkChipCopied(chip.Id));
    }

    private async void OnCustomInstructionSubmitted(object? sender, string instruction, string selectedText)
    {
        if (string.IsNullOrEmpty(selectedText)) return;
        try
        {
            var result = await _apiService.TransformTextAsync(selectedText, "custom", instruction: instruction);
            // A failed or empty transform changes nothing, so the clipboard and popup keep their
            // contents. Exceptions are only logged.
            if (result.Success && !string.IsNullOrEmpty(result.Result))
            {
                // Strip any stray AI markers from the transform output
                var cleaned = AiMarkerStripper.TryStrip(result.Result);
                await _clipboard.SetTextAsync(cleaned);
                Dispatcher.UIThread.Post(() => (sender as ExplainerPopupViewModel)?.SetCustomInstructionResult(cleaned));
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Custom instruction failed");
        }
    }

    private HotkeyDescriptor GetConfiguredHotkey()
    {
        var settings = _settingsService.LoadSettings();
        return settings.ExplainerHotkey ?? DefaultHotkey;
    }

    private string? GetTonePromptOrNull()
    {
        var settings = _settingsService.LoadSettings();
        return string.IsNullOrWhiteSpace(settings.TonePrompt) ? null : settings.TonePrompt;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _hotkeyService.HotkeyPressed -= OnHotkeyPressed; } catch { }
        // Disposing without StopAsync also gives up the global hotkey.
        _ = StopAsync();
    }
}
