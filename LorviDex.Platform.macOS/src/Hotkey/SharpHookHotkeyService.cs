using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using SharpHook;
using LorviDex.Services.Hotkey;
using HookKey = SharpHook.Native.KeyCode;

namespace LorviDex.Platform.macOS.Services.Hotkey;

/// <summary>
/// Global hotkeys over a SharpHook keyboard hook. A registered chord fires HotkeyPressed when its
/// key goes down with exactly its modifiers held; a PushToTalk chord fires HotkeyReleased when its
/// key or one of its modifiers is let go.
/// </summary>
public class SharpHookHotkeyService : IHotkeyService, IDisposable
{
    private readonly ConcurrentDictionary<string, HotkeyConfiguration> _hotkeys = new();
    private readonly ConcurrentDictionary<string, byte> _held = new();
    private readonly ILogger<SharpHookHotkeyService>? _logger;
    private readonly object _sync = new();
    private ModifierKeys _modifiers;
    private SimpleGlobalHook? _hook;

    public event EventHandler<HotkeyEventArgs>? HotkeyPressed;
    public event EventHandler<HotkeyEventArgs>? HotkeyReleased;

    public SharpHookHotkeyService(ILogger<SharpHookHotkeyService>? logger = null)
    {
        _logger = logger;
    }

    public Task<bool> RegisterHotkeyAsync(HotkeyConfiguration configuration)
    {
        if (configuration.Key == KeyCode.Unknown) return Task.FromResult(false);
        _hotkeys[configuration.Id] = configuration;
        return Task.FromResult(true);
    }

    public Task UnregisterHotkeyAsync(string hotkeyId)
    {
        _hotkeys.TryRemove(hotkeyId, out _);
        _held.TryRemove(hotkeyId, out _);
        return Task.CompletedTask;
    }

    public async Task StartListeningAsync()
    {
        SimpleGlobalHook hook;
        lock (_sync)
        {
            if (_hook != null) return;
            hook = _hook = new SimpleGlobalHook();
        }
        hook.KeyPressed += OnKeyPressed;
        hook.KeyReleased += OnKeyReleased;
        try
        {
            await hook.RunAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[Hotkey] Global hook stopped");
        }
        finally
        {
            lock (_sync)
            {
                if (_hook == hook) _hook = null;
            }
        }
    }

    public Task StopListeningAsync()
    {
        lock (_sync)
        {
            _hook?.Dispose();
            _hook = null;
        }
        return Task.CompletedTask;
    }

    private void OnKeyPressed(object? sender, KeyboardHookEventArgs e)
    {
        var modifier = ToModifier(e.Data.KeyCode);
        if (modifier != ModifierKeys.None)
        {
            _modifiers |= modifier;
            return;
        }

        var key = ToKeyCode(e.Data.KeyCode);
        foreach (var hotkey in _hotkeys.Values)
        {
            if (hotkey.Key != key || hotkey.Modifiers != _modifiers) continue;
            if (hotkey.Mode == HotkeyMode.PushToTalk) _held[hotkey.Id] = 0;
            HotkeyPressed?.Invoke(this, new HotkeyEventArgs(hotkey.Id));
        }
    }

    private void OnKeyReleased(object? sender, KeyboardHookEventArgs e)
    {
        var modifier = ToModifier(e.Data.KeyCode);
        _modifiers &= ~modifier;
        var key = ToKeyCode(e.Data.KeyCode);

        foreach (var id in _held.Keys)
        {
            if (!_hotkeys.TryGetValue(id, out var hotkey)) continue;
            var released = modifier != ModifierKeys.None ? hotkey.Modifiers.HasFlag(modifier) : hotkey.Key == key;
            if (released && _held.TryRemove(id, out _))
            {
                HotkeyReleased?.Invoke(this, new HotkeyEventArgs(id));
            }
        }
    }

    private static ModifierKeys ToModifier(HookKey key) => key switch
    {
        HookKey.VcLeftShift or HookKey.VcRightShift => ModifierKeys.Shift,
        HookKey.VcLeftControl or HookKey.VcRightControl => ModifierKeys.Control,
        HookKey.VcLeftAlt or HookKey.VcRightAlt => ModifierKeys.Alt,
        HookKey.VcLeftMeta or HookKey.VcRightMeta => ModifierKeys.Meta,
        _ => ModifierKeys.None
    };

    private static KeyCode ToKeyCode(HookKey key) => key switch
    {
        >= HookKey.VcA and <= HookKey.VcZ => KeyCode.A + (key - HookKey.VcA),
        >= HookKey.VcF1 and <= HookKey.VcF12 => KeyCode.F1 + (key - HookKey.VcF1),
        HookKey.VcSpace => KeyCode.Space,
        HookKey.VcEscape => KeyCode.Escape,
        _ => KeyCode.Unknown
    };

    public void Dispose() => StopListeningAsync();
}
