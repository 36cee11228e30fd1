// Stand-in for the SharpHook library: the members SharpHookHotkeyService and
// SharpHookInputSimulator call. The global hook polls the X server's key state (libX11,
// XQueryKeymap) and reports each key that goes down or up; simulation runs Debian's xdotool.
using System.Diagnostics;
using System.Runtime.InteropServices;
using SharpHook.Native;

namespace SharpHook.Native
{
    /// <summary>Virtual key codes the hook reports and the simulator sends.</summary>
    public enum KeyCode
    {
        VcUndefined = 0,
        VcA, VcB, VcC, VcD, VcE, VcF, VcG, VcH, VcI, VcJ, VcK, VcL, VcM,
        VcN, VcO, VcP, VcQ, VcR, VcS, VcT, VcU, VcV, VcW, VcX, VcY, VcZ,
        VcF1, VcF2, VcF3, VcF4, VcF5, VcF6, VcF7, VcF8, VcF9, VcF10, VcF11, VcF12,
        VcSpace, VcEscape,
        VcLeftShift, VcRightShift, VcLeftControl, VcRightControl,
        VcLeftAlt, VcRightAlt, VcLeftMeta, VcRightMeta
    }

    /// <summary>X keysym names of the key codes, shared by the hook and xdotool.</summary>
    internal static class KeySymbols
    {
        public static string? NameOf(KeyCode key) => key switch
        {
            >= KeyCode.VcA and <= KeyCode.VcZ => ((char)('a' + (key - KeyCode.VcA))).ToString(),
            >= KeyCode.VcF1 and <= KeyCode.VcF12 => $"F{key - KeyCode.VcF1 + 1}",
            KeyCode.VcSpace => "space",
            KeyCode.VcEscape => "Escape",
            KeyCode.VcLeftShift => "Shift_L",
            KeyCode.VcRightShift => "Shift_R",
            KeyCode.VcLeftControl => "Control_L",
            KeyCode.VcRightControl => "Control_R",
            KeyCode.VcLeftAlt => "Alt_L",
            KeyCode.VcRightAlt => "Alt_R",
            KeyCode.VcLeftMeta => "Super_L",
            KeyCode.VcRightMeta => "Super_R",
            _ => null
        };
    }
}

namespace SharpHook
{
    public sealed class KeyboardEventData
    {
        public KeyCode KeyCode { get; init; }
    }

    public sealed class KeyboardHookEventArgs : EventArgs
    {
        public KeyboardHookEventArgs(KeyCode keyCode) => Data = new KeyboardEventData { KeyCode = keyCode };

        public KeyboardEventData Data { get; }
    }

    /// <summary>
    /// A global keyboard hook: raises KeyPressed and KeyReleased for keys pressed anywhere on the
    /// X display named by DISPLAY, while <see cref="RunAsync"/> runs.
    /// </summary>
    public sealed class SimpleGlobalHook : IDisposable
    {
        private const int PollIntervalMs = 8;
        private volatile bool _stopRequested;

        public event EventHandler<KeyboardHookEventArgs>? KeyPressed;
        public event EventHandler<KeyboardHookEventArgs>? KeyReleased;

        /// <summary>Runs the hook on a thread of its own until disposed.</summary>
        public Task RunAsync() => Task.Factory.StartNew(Run, TaskCreationOptions.LongRunning);

        private void Run()
        {
            var display = X11.XOpenDisplay(Environment.GetEnvironmentVariable("DISPLAY"));
            if (display == IntPtr.Zero)
            {
                throw new HookException("Cannot open the X display: is DISPLAY set?");
            }
            try
            {
                // Modifiers first: they are reported before other keys go down, and (walking the
                // list backwards) after they come up, as a chord is pressed and let go.
                var keycodes = new List<(KeyCode Key, int XCode)>();
                foreach (var key in Enum.GetValues<KeyCode>().OrderBy(k => k >= KeyCode.VcLeftShift ? 0 : 1))
                {
                    var name = KeySymbols.NameOf(key);
                    var keysym = name == null ? 0 : X11.XStringToKeysym(name);
                    var xcode = keysym == 0 ? 0 : X11.XKeysymToKeycode(display, keysym);
                    if (xcode != 0) keycodes.Add((key, xcode));
                }

                var previous = new byte[32];
                var current = new byte[32];
                while (!_stopRequested)
                {
                    X11.XQueryKeymap(display, current);
                    foreach (var (key, xcode) in keycodes)
                    {
                        if (IsDown(current, xcode) && !IsDown(previous, xcode)) KeyPressed?.Invoke(this, new KeyboardHookEventArgs(key));
                    }
                    for (int i = keycodes.Count - 1; i >= 0; i--)
                    {
                        var (key, xcode) = keycodes[i];
                        if (IsDown(previous, xcode) && !IsDown(current, xcode)) KeyReleased?.Invoke(this, new KeyboardHookEventArgs(key));
                    }
                    (previous, current) = (current, previous);
                    Thread.Sleep(PollIntervalMs);
                }
            }
            finally
            {
                X11.XCloseDisplay(display);
            }
        }

        private static bool IsDown(byte[] keymap, int xcode) => (keymap[xcode / 8] & (1 << (xcode % 8))) != 0;

        public void Dispose() => _stopRequested = true;
    }

    public class HookException : Exception
    {
        public HookException(string message) : base(message) { }
    }

    /// <summary>
    /// Sends keys and text to the focused window through xdotool. Modifiers the user still holds
    /// are lifted while it sends, so a chord goes out exactly as given.
    /// </summary>
    public sealed class EventSimulator
    {
        /// <summary>Presses the keys together and lets them go, e.g. Control and C.</summary>
        public void SimulateKeyStroke(params KeyCode[] keys)
            => Xdotool("key", "--clearmodifiers", string.Join("+", keys.Select(k => KeySymbols.NameOf(k)!)));

        public void SimulateTextEntry(string text) => Xdotool("type", "--clearmodifiers", "--delay", "2", "--", text);

        private static void Xdotool(params string[] args)
        {
            var start = new ProcessStartInfo("xdotool") { UseShellExecute = false };
            foreach (var arg in args) start.ArgumentList.Add(arg);
            using var process = Process.Start(start)!;
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new HookException($"xdotool {args[0]} exited with {process.ExitCode}");
            }
        }
    }

    internal static class X11
    {
        private const string Lib = "libX11.so.6";

        [DllImport(Lib)] public static extern IntPtr XOpenDisplay(string? name);
        [DllImport(Lib)] public static extern int XCloseDisplay(IntPtr display);
        [DllImport(Lib)] public static extern int XQueryKeymap(IntPtr display, byte[] keys);
        [DllImport(Lib)] public static extern nuint XStringToKeysym(string name);
        [DllImport(Lib)] public static extern byte XKeysymToKeycode(IntPtr display, nuint keysym);
    }
}
