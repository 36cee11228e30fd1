/*
 * Integration tests that run the macOS platform services against the Desktop fixture: its X
 * display, file-fed ALSA microphone, keychain folder, browser program and backend. The recording
 * test queues synthetic speech, records it and finds it byte for byte in the captured PCM. The
 * no-microphone test hides the ALSA device by swapping the native HOME and re-initializing
 * PortAudio. The keychain tests clear their tokens at the end because the keychain folder is
 * shared by the whole run.
 */
using System.Runtime.InteropServices;
using LorviDex.Platform.macOS.Services.Audio;
using LorviDex.Platform.macOS.Services.Hotkey;
using LorviDex.Platform.macOS.Services.Security;
using LorviDex.Services.Audio;
using LorviDex.Services.Auth;
using LorviDex.Services.Hotkey;
using LorviDex.Tests.Support;

namespace LorviDex.Tests.Platform;

/// <summary>
/// Joining the collection shares one Desktop, built once, with every class in it, and xUnit runs
/// the tests of a collection one at a time.
/// </summary>
[Collection(DesktopCollection.Name)]
public class PlatformServicesTests
{
    private readonly Desktop _desktop;

    public PlatformServicesTests(Desktop desktop) => _desktop = desktop;

    [Fact]
    public async Task Recording_ReturnsWhatTheMicrophonePlayed()
    {
        // 16 kHz mono 16-bit PCM, so one sample is two bytes.
        var speech = _desktop.Speech("hello from the microphone");
        using var audio = new PortAudioRecordingService();
        var device = Assert.Single(await audio.GetAvailableDevicesAsync(), d => d.Name == "lorvidex_mic");
        int chunks = 0; float level = 0;
        audio.AudioChunkAvailable += (_, _) => chunks++;
        audio.AudioLevelChanged += (_, l) => level = Math.Max(level, l);

        _desktop.SpeakIntoMic(speech);
        Assert.True(await audio.StartRecordingAsync(device.Id));
        // An empty queue folder is taken as the speech having been played. The extra 300 ms lets
        // the last samples reach the recording before it stops.
        Desktop.WaitUntil(() => Directory.GetFiles(_desktop.MicFifo + ".queue").Length == 0, "the microphone to play the speech");
        await Task.Delay(300);
        var result = await audio.StopRecordingAsync();

        Assert.True(chunks > 10, $"chunks {chunks} level {level} bytes {result.AudioData.Length}");
        Assert.True(level > 0.1);
        Assert.Equal(16000, result.SampleRate);
        // The 64 bytes at offset 4000 of the speech serve as a marker. For example, if the marker
        // is found at 10,000, the speech began at 6,000, and from there the recording must match
        // all of the speech except its last 100 bytes (50 samples).
        var start = IndexOf(result.AudioData, speech.AsSpan(4000, 64).ToArray());
        Assert.True(start >= 4000, "the spoken audio is in the recording");
        Assert.True(result.AudioData.AsSpan(start - 4000).StartsWith(speech[..^100]));
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int setenv(string name, string value, int overwrite);

    [DllImport("libc")]
    private static extern IntPtr getenv(string name);

    [Fact]
    public async Task Recording_WithoutAMicrophoneRaisesNoMicrophoneAvailable()
    {
        // ALSA reads ~/.asoundrc from the native HOME: point it at an empty folder for this instance.
        // PortAudio lists devices when its first user initializes it: let every other user go
        // first (the app's own recording service may hold it), and take them back after.
        int users = 0;
        // Each successful Terminate undoes one outstanding Initialize. The loop counts them until
        // PortAudio refuses, so the finally block can re-initialize exactly that many times.
        while (true)
        {
            try { PortAudioSharp.PortAudio.Terminate(); users++; }
            catch (PortAudioSharp.PortAudioException) { break; }
        }
        // libc getenv and setenv change the native environment that ALSA reads. The Work folder
        // has no .asoundrc at its top (the fixture's copy is under Work/home), so no microphone
        // device is defined.
        var home = Marshal.PtrToStringUTF8(getenv("HOME"))!;
        setenv("HOME", _desktop.Work, 1);
        try
        {
            using var audio = new PortAudioRecordingService();
            AudioRecordingError? error = null;
            audio.RecordingError += (_, e) => error = e;

            Assert.False(await audio.StartRecordingAsync());
            Assert.Equal(AudioRecordingErrorType.NoMicrophoneAvailable, error?.ErrorType);
        }
        finally
        {
            // HOME is restored before re-initializing, so the restored instances list the
            // microphone again.
            setenv("HOME", home, 1);
            for (int i = 0; i < users; i++) PortAudioSharp.PortAudio.Initialize();
        }
    }

    [Fact]
    public async Task Keychain_KeepsTokensAcrossInstances()
    {
        // One instance writes and fresh instances read, so the tokens must come back from the
        // keychain store rather than from memory.
        await new TokenRefreshService(new KeychainCredentialService()).StoreTokensAsync("a.b.c", "refresh", 3600, "me@example.com");

        var later = new TokenRefreshService(new KeychainCredentialService());
        Assert.Equal("a.b.c", await later.GetAccessTokenAsync());
        Assert.Equal("me@example.com", await later.GetUserEmailAsync());

        await later.ClearTokensAsync();
        // Reads the raw access-token key on a new credential service, to show that clearing
        // reached the store itself.
        Assert.Null(await new KeychainCredentialService().RetrieveAsync("lorvidex_access_token"));
    }

    [Fact]
    public async Task SignIn_CompletesThroughTheBrowserAndStoresTheTokens()
    {
        var tokens = new TokenRefreshService(new KeychainCredentialService());
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        // Sign-in goes through the browser program on PATH and the backend, and the 20-second
        // token bounds the whole wait.
        var result = await new LorviDex.Platform.macOS.Services.Auth.MacAuthService(tokens).LoginAsync(timeout.Token);

        Assert.True(result.Success, result.Error);
        Assert.Equal("tester@lorvidex.test", result.Email);
        Assert.Equal(result.AccessToken, await tokens.GetAccessTokenAsync());
        Assert.Contains("/auth/desktop?redirect_uri=", _desktop.Log("browser.log"));
        await tokens.ClearTokensAsync();
    }

    [Fact]
    public async Task Hotkey_PressAndPushToTalkRelease()
    {
        using var hotkeys = new SharpHookHotkeyService();
        var events = new List<string>();
        hotkeys.HotkeyPressed += (_, e) => { lock (events) events.Add("+" + e.HotkeyId); };
        hotkeys.HotkeyReleased += (_, e) => { lock (events) events.Add("-" + e.HotkeyId); };
        // Push-to-talk, press and toggle hotkeys are registered. The toggle one is removed before
        // listening starts, so ctrl+shift+r must raise nothing.
        await hotkeys.RegisterHotkeyAsync(new HotkeyConfiguration("ptt", KeyCode.Space, ModifierKeys.Control | ModifierKeys.Alt, HotkeyMode.PushToTalk));
        await hotkeys.RegisterHotkeyAsync(new HotkeyConfiguration("explain", KeyCode.E, ModifierKeys.Control | ModifierKeys.Shift, HotkeyMode.Press));
        await hotkeys.RegisterHotkeyAsync(new HotkeyConfiguration("gone", KeyCode.R, ModifierKeys.Control | ModifierKeys.Shift, HotkeyMode.Toggle));
        await hotkeys.UnregisterHotkeyAsync("gone");
        // Listening runs on a pool thread, and the 300 ms pause lets the hook start before any key
        // is sent.
        _ = Task.Run(hotkeys.StartListeningAsync);
        await Task.Delay(300);

        // The push-to-talk release is split into alt first and ctrl+space after, and exactly one
        // -ptt is expected over both.
        Desktop.Run("xdotool", "keydown", "ctrl+alt+space");
        await Task.Delay(150);
        Desktop.Run("xdotool", "keyup", "alt");
        await Task.Delay(150);
        Desktop.Run("xdotool", "keyup", "ctrl+space");
        Desktop.Chord("ctrl+shift+r");
        Desktop.Chord("ctrl+shift+e");
        // shift+e lacks ctrl, so it gives no second +explain. The expected list also holds no
        // -explain for the press hotkey.
        Desktop.Chord("shift+e");

        // Handlers add from the hook's thread, so the list is read under the same lock.
        lock (events) Assert.Equal(new[] { "+ptt", "-ptt", "+explain" }, events);
    }

    /// <summary>
    /// Steps by 2 so a match starts on a 16-bit sample boundary, and returns -1 when there is none,
    /// which then fails the start &gt;= 4000 check.
    /// </summary>
    private static int IndexOf(byte[] haystack, byte[] needle)
    {
        for (int i = 0; i + needle.Length <= haystack.Length; i += 2)
            if (haystack.AsSpan(i, needle.Length).SequenceEqual(needle)) return i;
        return -1;
    }
}
