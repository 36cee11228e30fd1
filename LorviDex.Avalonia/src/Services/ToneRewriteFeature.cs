using Microsoft.Extensions.Logging;
using LorviDex.Services.Clipboard;
using LorviDex.Services.Hotkey;
using LorviDex.Services.Input;
using LorviDex.Services.Notifications;
using LorviDex.Services.Tone;
using LorviDex.ViewModels.Services;

namespace LorviDex.Avalonia.Services;

/// <summary>
/// Catch-anything tone / vocabulary rewriter. Triggered by a global hotkey:
///   1. Synthesises Cmd+C / Ctrl+C to copy the user's current selection.
///   2. Calls the LLM rewrite service with the configured prompt (default: Friendly).
///   3. Synthesises Cmd+V / Ctrl+V to paste the corrected text back.
///   4. Leaves the rewritten text on the clipboard.
///
/// Single in-flight (a re-entrancy guard). If clipboard text exceeds the
/// ceiling we notify and bail rather than burning tokens on a runaway paste.
/// </summary>
public sealed class ToneRewriteFeature : IDisposable
{
    /// <summary>Default hotkey id — kept fixed so settings migrations don't strand a configured binding.</summary>
    public const string HotkeyId = "tone-rewrite";
    /// <summary>
    /// Used when settings hold no tone hotkey. The hotkey is read once in StartAsync, so a changed
    /// binding needs a Stop/Start to apply.
    /// </summary>
    private static readonly HotkeyDescriptor DefaultHotkey = new(
        KeyCode.R,
        ModifierKeys.Control | ModifierKeys.Shift);

    /// <summary>
    /// Selections longer than this are never sent to the rewrite service. The clipboard is restored
    /// and the user is notified instead.
    /// </summary>
    private const int DefaultMaxSelectionChars = 4000;

    // Give the system clipboard a moment to settle after a simulated Cmd+C / Cmd+V.
    private const int ClipboardSettleMs = 100;
    /// <summary>
    /// The target app may read the clipboard some time after the simulated paste. Overwriting the
    /// clipboard before this delay could paste the wrong text.
    /// </summary>
    private const int PasteSettleMs = 150;

    private readonly IHotkeyService _hotkeyService;
    private readonly IClipboardService _clipboard;
    private readonly IInputSimulatorService _input;
    private readonly INotificationService _notifications;
    private readonly IToneRewriterService _toneService;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<ToneRewriteFeature>? _logger;

    /// <summary>
    /// This is an int so Interlocked can swap it: 0 means idle and 1 means a rewrite is running.
    /// The finally in OnHotkeyPressed always puts it back to 0.
    /// </summary>
    private int _inFlight;
    private bool _started;
    private bool _disposed;

    public ToneRewriteFeature(
        IHotkeyService hotkeyService,
        IClipboardService clipboard,
        IInputSimulatorService input,
        INotificationService notifications,
        IToneRewriterService toneService,
        ISettingsService settingsService,
        ILogger<ToneRewriteFeature>? logger = null)
    {
        _hotkeyService = hotkeyService ?? throw new ArgumentNullException(nameof(hotkeyService));
        _clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
        _input = input ?? throw new ArgumentNullException(nameof(input));
        _notifications = notifications ?? throw new ArgumentNullException(nameof(notifications));
        _toneService = toneService ?? throw new ArgumentNullException(nameof(toneService));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _logger = logger;
    }

    public async Task StartAsync()
    {
        // Repeated starts are no-ops, and after Dispose the hotkey is never registered again.
        if (_started || _disposed) return;
        _started = true;

        var hk = GetConfiguredHotkey();
        await _hotkeyService.RegisterHotkeyAsync(new HotkeyConfiguration(
            HotkeyId,
            hk.Key,
            hk.Modifiers,
            HotkeyMode.Toggle));

        _hotkeyService.HotkeyPressed += OnHotkeyPressed;

        _logger?.LogInformation(
            "Tone Rewriter listening on {Key} + {Mods}",
            hk.Key, hk.Modifiers);
    }

    public async Task StopAsync()
    {
        if (!_started) return;
        _started = false;

        _hotkeyService.HotkeyPressed -= OnHotkeyPressed;
        await _hotkeyService.UnregisterHotkeyAsync(HotkeyId);
    }

    private void OnHotkeyPressed(object? sender, HotkeyEventArgs e)
    {
        // HotkeyPressed is raised for every registered hotkey, so only presses with this id
        // continue.
        if (e.HotkeyId != HotkeyId) return;

        // Re-entrancy guard — a second hotkey press while a rewrite is in flight is
        // almost always a user double-tap; ignore it rather than queue a stale paste.
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0)
        {
            _logger?.LogDebug("Rewrite already in flight, ignoring hotkey");
            return;
        }

        // Fire-and-forget, so the work runs off the hotkey callback. Every exception is caught
        // inside, so none goes unobserved.
        _ = Task.Run(async () =>
        {
            try
            {
                await RewriteSelectedTextAsync();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Tone rewrite failed");
                await _notifications.ShowNotificationAsync(
                    "Tone Rewriter — error",
                    "Something went wrong. Check the log for details.");
            }
            finally
            {
                Interlocked.Exchange(ref _inFlight, 0);
            }
        });
    }

    private async Task RewriteSelectedTextAsync()
    {
        // 1. Snapshot whatever the user had in the clipboard, then copy the selection.
        //    The snapshot is put back on every early-exit path.
        var originalClipboard = await _clipboard.GetTextAsync();

        // The clipboard is cleared before copying, so a blank read afterwards means nothing was
        // selected, not stale text.
        await _clipboard.SetTextAsync(string.Empty);
        await _input.SimulateCopySelectionAsync();
        await Task.Delay(ClipboardSettleMs);

        var selected = await _clipboard.GetTextAsync();
        if (string.IsNullOrWhiteSpace(selected))
        {
            // Restore the user's clipboard even on the no-selection path.
            if (originalClipboard != null) await _clipboard.SetTextAsync(originalClipboard);
            await _notifications.ShowNotificationAsync(
                "Tone Rewriter",
                "Select text first, then press the hotkey.");
            return;
        }

        // Length counts UTF-16 code units, not visible characters.
        if (selected.Length > DefaultMaxSelectionChars)
        {
            if (originalClipboard != null) await _clipboard.SetTextAsync(originalClipboard);
            await _notifications.ShowNotificationAsync(
                "Tone Rewriter",
                $"Selection too long — keep it under {DefaultMaxSelectionChars} characters.");
            return;
        }

        // 2. Pull the configured tone prompt and send to the LLM.
        var prompt = GetConfiguredTonePrompt();
        _logger?.LogDebug("Calling rewrite service ({Length} chars)", selected.Length);

        var result = await _toneService.RewriteAsync(selected, prompt);
        // A success flag with blank text is treated as a failure, so an empty result never
        // replaces the selection.
        if (!result.Success || string.IsNullOrWhiteSpace(result.RewrittenText))
        {
            if (originalClipboard != null) await _clipboard.SetTextAsync(originalClipboard);
            await _notifications.ShowNotificationAsync(
                "Tone Rewriter — failed",
                result.Error ?? "The model returned no text.");
            return;
        }

        // Strip any markers the model may have copied from the source text. We do
        // NOT judge whether the text was AI-generated. The strip is purely cosmetic
        // hygiene for when the marker leaks through into the model's output.
        string cleaned = AiMarkerStripper.TryStrip(result.RewrittenText);

        // 3. Paste the rewritten text wherever the cursor is, then leave it on
        //    the clipboard.
        await _clipboard.SetTextAsync(cleaned);
        await _input.SimulatePasteAsync();
        await Task.Delay(PasteSettleMs);
        if (originalClipboard != null) await _clipboard.SetTextAsync(originalClipboard);
        // Whatever happened before, the clipboard ends holding the rewritten text.
        await _clipboard.SetTextAsync(cleaned);
    }

    private HotkeyDescriptor GetConfiguredHotkey()
        => _settingsService.LoadSettings().ToneHotkey ?? DefaultHotkey;

    /// <summary>
    /// The prompt is read on every press, so an edited prompt applies to the next press without a
    /// restart. A blank saved prompt falls back to Friendly.
    /// </summary>
    private string GetConfiguredTonePrompt()
    {
        var saved = _settingsService.LoadSettings().TonePrompt;
        return string.IsNullOrWhiteSpace(saved)
            ? TonePresets.Friendly.Prompt
            : saved;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Setting this flag also makes any later StartAsync a no-op.
        _disposed = true;

        try { _hotkeyService.HotkeyPressed -= OnHotkeyPressed; } catch { /* ignore */ }
        // Disposing without StopAsync also gives up the global hotkey.
        _ = StopAsync();
    }
}
