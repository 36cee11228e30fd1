/*
 * Dictation runs end to end: the fixture plays prepared speech into the microphone, the controller
 * from App's container starts and stops recording, and the pipeline's events are captured to check
 * the transcript, the preview and the typed text. The constructor stores a signed-in token before
 * any test runs. Tests that change pipeline flags, the fixture account or the program's settings
 * restore them in finally blocks. Other tests build their own pipeline against an unreachable
 * backend, set widget states directly, or start the program and drive it with key chords and its
 * local status endpoint.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using LorviDex.Avalonia.Services;
using LorviDex.Avalonia.Views;
using LorviDex.Platform.macOS.Services.Audio;
using LorviDex.Platform.macOS.Services.Platform;
using LorviDex.Platform.macOS.Services.Security;
using LorviDex.Services.Auth;
using LorviDex.Services.Controller;
using LorviDex.Services.Input;
using LorviDex.Services.Recording;
using LorviDex.Tests.Support;
using LorviDex.ViewModels.Services;
using AppHost = LorviDex.Avalonia.App;

namespace LorviDex.Tests.App;

/// <summary>
/// Dictation through the controller and pipeline of App's container, and through the running
/// program for the App's own gate and modes.
/// </summary>
[Collection(DesktopCollection.Name)]
public class DictationTests
{
    private readonly Desktop _desktop;
    /// <summary>
    /// Resolved from App's container each time a test instance is constructed.
    /// </summary>
    private readonly TranscriptionPipeline _pipeline = AppHost.Services!.GetRequiredService<TranscriptionPipeline>();
    private readonly ILorviDexController _controller = AppHost.Services!.GetRequiredService<ILorviDexController>();
    private readonly RecordingStateMachine _state = AppHost.Services!.GetRequiredService<RecordingStateMachine>();

    public DictationTests(Desktop desktop)
    {
        _desktop = desktop;
        // Off the UI thread that an [AvaloniaFact] constructs this on.
        Task.Run(() => new TokenRefreshService(new KeychainCredentialService()).StoreTokensAsync(desktop.SignIn(), "r", 3600, "tester@lorvidex.test")).Wait();
    }

    /// <summary>
    /// Returns the last completion and preview events raised while it ran; either stays null if it
    /// never came. With stopByItself the pipeline must end the recording on its own.
    /// </summary>
    private async Task<(TranscriptionCompletedEventArgs? Done, ShowPreviewEventArgs? Preview)> DictateAsync(byte[]? speech, bool stopByItself = false)
    {
        TranscriptionCompletedEventArgs? done = null;
        ShowPreviewEventArgs? preview = null;
        EventHandler<TranscriptionCompletedEventArgs> onDone = (_, e) => done = e;
        EventHandler<ShowPreviewEventArgs> onPreview = (_, e) => preview = e;
        _pipeline.TranscriptionCompleted += onDone;
        _pipeline.ShowPreviewRequested += onPreview;
        try
        {
            // Appends 64,000 zero bytes after the speech; by the same 32 bytes per millisecond the
            // wait below uses, that is two seconds of zeros.
            if (speech != null) _desktop.SpeakIntoMic(speech.Concat(new byte[32000 * 2]).ToArray());
            Assert.True((await _controller.StartTranscriptionAsync()).Success);
            if (!stopByItself)
            {
                // The wait counts only the speech itself, not the appended zeros: 64,000 bytes of
                // speech give 2000 + 800 = 2800 ms before the stop, and a silent run waits 1000
                // ms.
                await Task.Delay(speech == null ? 1000 : speech.Length / 32 + 800);
                // A stop that hands the recording on for transcription reports "processing".
                Assert.Equal("processing", (await _controller.StopTranscriptionAsync()).Status);
            }
            // A silent run waits only for Idle, since no completion event is expected; otherwise
            // the completion must also have arrived.
            Desktop.WaitUntil(() => _state.CurrentState == RecordingState.Idle && (speech == null || done != null), "the dictation to finish", 30);
            // The pause gives events raised just after Idle, such as the preview, time to arrive
            // before the handlers come off.
            await Task.Delay(300);
            return (done, preview);
        }
        finally
        {
            // Unsubscribed so that later runs do not write into this call's finished locals.
            _pipeline.TranscriptionCompleted -= onDone;
            _pipeline.ShowPreviewRequested -= onPreview;
        }
    }

    [Fact]
    public async Task Speech_IsTranscribedCleanedAndTyped_WithAPreviewWhenNoAppCanBeRestored()
    {
        // The returned function is called later to read what has been typed into the target so
        // far.
        var typed = _desktop.TypingTarget();
        var (done, preview) = await DictateAsync(_desktop.Speech("well this is a test"));

        Assert.NotNull(done);
        Assert.False(string.IsNullOrWhiteSpace(done!.RawText));
        // The cleaned text must end with a full stop and begin with a capital letter.
        Assert.EndsWith(".", done.FinalText);
        Assert.Equal(char.ToUpperInvariant(done.FinalText[0]), done.FinalText[0]);
        Desktop.WaitUntil(() => typed().Contains(done.FinalText), "the typed transcript", 10);
        // No app can be restored here, so the preview must carry the same final text.
        Assert.Equal(done.FinalText, preview?.TranscribedText);
    }

    [Fact]
    public async Task SilentRecording_TypesNothing()
    {
        var typed = _desktop.TypingTarget();
        // With no speech nothing is played, so no completion comes and nothing is typed.
        var (done, _) = await DictateAsync(null);
        Assert.Null(done);
        Assert.Equal("", typed());
    }

    [Fact]
    public async Task Premium_UsesTheLiveTurnStopsByItselfAndReportsUsage()
    {
        _desktop.Account(new { tier = "premium" });
        _pipeline.IsPremiumUser = true;
        // With auto stop on, the pipeline ends the turn itself, which is why the call below skips
        // the manual stop.
        _pipeline.UseFluxAutoStop = true;
        _pipeline.FluxKeyterms = new[] { "LorviDex" };
        try
        {
            var (done, _) = await DictateAsync(_desktop.Speech("well this is a test"), stopByItself: true);

            // A confidence above zero is taken as the sign that the live transcript was used.
            Assert.True(done!.Confidence > 0, "the live transcript was used");
            Desktop.WaitUntil(() => (double)_desktop.Account()["fluxSecondsReported"]! > 1, "the usage report");
            Assert.Equal("LorviDex", (string)_desktop.Account()["lastKeyterms"]![0]!);
        }
        finally
        {
            // Restores the flags and the account, with the used seconds reset to zero.
            _pipeline.IsPremiumUser = false;
            _pipeline.UseFluxAutoStop = false;
            _desktop.Account(new { tier = "free", usedSeconds = 0 });
        }
    }

    [Fact]
    public async Task BackendDown_RaisesAnError()
    {
        // Only the client built inside the try sees the unreachable URL; the variable is put back
        // straight afterwards for everything else.
        Environment.SetEnvironmentVariable("LORVIDEX_API_URL", $"http://127.0.0.1:{Desktop.FreePort()}");
        LorviDexTranscriptionApiClient client;
        try { client = ActivatorUtilities.CreateInstance<LorviDexTranscriptionApiClient>(AppHost.Services!); }
        finally { Environment.SetEnvironmentVariable("LORVIDEX_API_URL", _desktop.ApiUrl); }
        using var audio = new PortAudioRecordingService();
        var state = new RecordingStateMachine();
        // A separate pipeline and state machine, so the failure leaves the container's ones
        // untouched; the client fills both service arguments.
        var pipeline = new TranscriptionPipeline(audio, AppHost.Services!.GetRequiredService<IInputSimulatorService>(), state, client, client);
        TranscriptionErrorEventArgs? error = null;
        pipeline.ErrorOccurred += (_, e) => error = e;

        _desktop.SpeakIntoMic(_desktop.Speech("hello"));
        Assert.True(await pipeline.StartRecordingAsync());
        await Task.Delay(1500);
        await pipeline.StopRecordingAsync();

        Desktop.WaitUntil(() => error != null, "the error");
        // After the error, this pipeline's own state machine must be back at Idle.
        Assert.Equal(RecordingState.Idle, state.CurrentState);
    }

    [AvaloniaFact]
    public void Widget_ShowsTheErrorAfterTheStateMachinesResetToIdle()
    {
        // The order App hands them on after a failed transcription: OnError's Error and Idle, then
        // the pipeline's ErrorOccurred.
        var widget = new FloatingWidget();
        // Ends with Error after Idle, the order App passes on after a failed transcription; the
        // widget must still show the error.
        foreach (var state in new[] { RecordingState.Processing, RecordingState.Error, RecordingState.Idle, RecordingState.Error })
            widget.SetState(state);
        // Runs the queued UI work so the border shows the last state set.
        Dispatcher.UIThread.RunJobs();
        // The colour the widget is expected to show for the error.
        Assert.Equal(Color.Parse("#B91C1C"), ((ISolidColorBrush)widget.FindControl<Border>("MainContainer")!.BorderBrush!).Color);
    }

    private async Task<JsonObject> RemoteStatusAsync(HttpClient remote)
        => (await remote.GetFromJsonAsync<JsonObject>("/status"))!;

    [Fact]
    public async Task Program_WaitlistedHotkeyOpensTheAccountAndToggleModeStartsAndStops()
    {
        using var remote = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:38450") };
        var settings = new JsonSettingsService(new MacPlatformPaths());
        // Toggle mode: one chord starts a recording and the next one stops it.
        settings.SaveSettings(new SettingsModel { IsPushToTalk = false });
        var app = _desktop.StartApp();
        try
        {
            await Desktop.WaitForSignedInProgramAsync(remote);
            await Task.Delay(1000);
            Desktop.Chord("ctrl+alt+space");
            // While the account is waitlisted, the chord opens the account page in the browser
            // instead of recording, so the status stays idle.
            Desktop.WaitUntil(() => _desktop.Log("browser.log").Contains("https://account.example/account?t="), "the account page");
            Assert.Equal("idle", (string)(await RemoteStatusAsync(remote))["status"]!);
            Desktop.StopApp(app);

            // The program is restarted after the invite is accepted.
            _desktop.Account(new { inviteState = "accepted" });
            app = _desktop.StartApp();
            await Desktop.WaitForSignedInProgramAsync(remote);
            await Task.Delay(1000);
            Desktop.Chord("ctrl+alt+space");
            // The first chord starts a recording, which the endpoint reports as recording.
            await Desktop.WaitUntilAsync(async () => (bool)(await RemoteStatusAsync(remote))["recording"]!, "the toggled recording");
            Desktop.Chord("ctrl+alt+space");
            // The second chord stops it, and the status returns to idle.
            await Desktop.WaitUntilAsync(async () => (string)(await RemoteStatusAsync(remote))["status"]! == "idle", "the toggled stop");
        }
        finally
        {
            Desktop.StopApp(app);
            // Puts back the waitlisted account and default settings for the other tests.
            _desktop.Account(new { inviteState = "waitlisted" });
            settings.SaveSettings(new SettingsModel());
        }
    }
}
