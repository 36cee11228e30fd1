using Microsoft.Extensions.Logging;
using LorviDex.Services.Audio;
using LorviDex.Services.Flux;
using LorviDex.Services.Input;
using LorviDex.Services.Platform;
using LorviDex.Services.Recording;

namespace LorviDex.Avalonia.Services;

/// <summary>
/// Records audio and optionally streams it to Flux. It takes the Flux transcript when one arrived,
/// otherwise sends the full recording to Whisper. Then it optionally cleans the text, re-activates
/// the captured app and types the result.
/// </summary>
public class TranscriptionPipeline
{
    private readonly IAudioRecordingService _audioService;
    private readonly IInputSimulatorService _inputSimulator;
    private readonly RecordingStateMachine _stateMachine;
    private readonly ITranscriptionApiClient _apiClient;
    private readonly LorviDexTranscriptionApiClient _lorviDexClient;
    private readonly IForegroundAppService _foregroundApp;
    private readonly ILogger<TranscriptionPipeline>? _logger;
    private bool _enableTextCleaning = true;
    /// <summary>
    /// This is captured at recording start. It is cleared on every exit: cancel, silence, an empty
    /// transcript, or after a single restore.
    /// </summary>
    private ForegroundAppToken? _pasteTarget;

    // Flux streaming fields
    private IDeepgramFluxService? _fluxService;
    /// <summary>
    /// This is true only after a Flux connection succeeded. Processing needs both this and a
    /// non-blank EndOfTurn transcript before it skips Whisper.
    /// </summary>
    private bool _fluxModeActive;
    private bool _fluxUsageReportingEnabled;
    /// <summary>
    /// The billing clock starts at a successful connection, not when recording starts.
    /// </summary>
    private DateTime _fluxRecordingStartTime;

    /// <summary>
    /// Flux transcript received during recording (used when auto-stop enabled)
    /// </summary>
    private string? _fluxTranscript;
    /// <summary>
    /// Stays 0 when the text came from Whisper.
    /// </summary>
    private double _fluxConfidence;

    public event EventHandler<ShowPreviewEventArgs>? ShowPreviewRequested;
    public event EventHandler<TranscriptionCompletedEventArgs>? TranscriptionCompleted;
    public event EventHandler<TranscriptionErrorEventArgs>? ErrorOccurred;
    public event EventHandler<float>? AudioLevelChanged;
    public event EventHandler<FluxStatusEventArgs>? FluxStatusChanged;

    /// <summary>
    /// Whether to show preview popup for manual paste (default: true)
    /// </summary>
    public bool ShowPreviewPopup { get; set; } = true;

    public bool EnableTextCleaning
    {
        get => _enableTextCleaning;
        set => _enableTextCleaning = value;
    }

    /// <summary>
    /// Whether to use automatic recording stop via Flux EndOfTurn detection.
    /// When true: recording stops automatically on silence.
    /// When false: user stops with hotkey (manual mode, still uses Flux if premium).
    /// Default: false
    /// </summary>
    public bool UseFluxAutoStop { get; set; }

    /// <summary>
    /// Whether the current user has premium. Flux streaming is a premium/trial feature:
    /// when false no Flux session is opened and the recording goes straight to Whisper.
    /// </summary>
    public bool IsPremiumUser { get; set; }

    /// <summary>
    /// Custom recognition terms (corporate jargon, names, brands) boosted via
    /// Flux's keyterm prompting for better accuracy on domain vocabulary.
    /// </summary>
    public IReadOnlyList<string>? FluxKeyterms { get; set; }

    public TranscriptionPipeline(
        IAudioRecordingService audioService,
        IInputSimulatorService inputSimulator,
        RecordingStateMachine stateMachine,
        ITranscriptionApiClient apiClient,
        LorviDexTranscriptionApiClient lorviDexClient,
        IForegroundAppService? foregroundApp = null,
        bool enableTextCleaning = true,
        ILogger<TranscriptionPipeline>? logger = null)
    {
        _audioService = audioService ?? throw new ArgumentNullException(nameof(audioService));
        _inputSimulator = inputSimulator ?? throw new ArgumentNullException(nameof(inputSimulator));
        _stateMachine = stateMachine ?? throw new ArgumentNullException(nameof(stateMachine));
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _lorviDexClient = lorviDexClient ?? throw new ArgumentNullException(nameof(lorviDexClient));
        _foregroundApp = foregroundApp ?? new NullForegroundAppService();
        _enableTextCleaning = enableTextCleaning;
        _logger = logger;

        _logger?.LogDebug("TranscriptionPipeline initialized, text cleaning: {TextCleaning}", enableTextCleaning);

        _audioService.AudioLevelChanged += OnAudioLevelChanged;
        _audioService.RecordingCompleted += OnRecordingCompleted;
        _audioService.RecordingError += OnRecordingError;
    }

    public async Task<bool> StartRecordingAsync(string? deviceId = null)
    {
        // A start while recording or processing is refused and returns false.
        if (_stateMachine.IsRecording || _stateMachine.IsProcessing)
            return false;

        // Snapshot the foreground app (bundle id / process id) BEFORE
        // recording starts, so the paste can be sent back to it afterwards.
        _pasteTarget = _foregroundApp.Capture();
        if (_pasteTarget is not null)
        {
            _logger?.LogDebug("[ForegroundApp] Captured pid={Pid} bundle={Bundle} name={Name}",
                _pasteTarget.ProcessId, _pasteTarget.BundleIdentifier, _pasteTarget.Name);
        }

        // Reset Flux state for new recording
        _fluxModeActive = false;
        _fluxTranscript = null;
        _fluxConfidence = 0;

        // Flux streaming is a premium/trial feature. Non-premium users record as an
        // ordinary clip and go straight to Whisper - no Flux session is ever opened.
        if (IsPremiumUser)
        {
            // Start Flux streaming in parallel (non-blocking)
            // Recording starts immediately while Flux connects
            _ = StartFluxStreamingAsync();
        }

        // Recording starts without awaiting Flux. Chunks captured before the connection completes
        // are not streamed, but the full recording is still available for Whisper.
        var result = await _audioService.StartRecordingAsync(deviceId);
        // The state machine only moves to recording when the audio device really started.
        if (result)
            _stateMachine.OnRecordingStarted();

        return result;
    }

    /// <summary>
    /// Start Flux streaming session and subscribe to transcripts
    /// Runs in background while recording continues
    /// </summary>
    private async Task StartFluxStreamingAsync()
    {
        try
        {
            // Create Flux service with logging
            _fluxService = new DeepgramFluxService(msg => _logger?.LogInformation("[Flux] {Message}", msg));

            // Subscribe to events BEFORE connecting so we don't miss messages
            _fluxService.TranscriptReceived += OnFluxTranscriptReceived;
            _fluxService.EndOfTurnDetected += OnFluxEndOfTurnDetected;
            _fluxService.ConnectionStateChanged += OnFluxConnectionStateChanged;

            // Connect to Flux via LorviDex backend (not directly to Deepgram)
            // The backend provides a per-user token and tracks usage for billing
            bool connected = false;
            // This is false until a connection succeeds. Cleanup after a failed session therefore
            // reports no usage.
            _fluxUsageReportingEnabled = false;

            // Get Flux session from LorviDex backend
            var session = await _lorviDexClient.GetFluxSessionAsync();
            _logger?.LogInformation("Flux session result: Success={Success}, HasToken={HasToken}, HasUrl={HasUrl}, Error={Error}",
                session.Success, !string.IsNullOrEmpty(session.Token), !string.IsNullOrEmpty(session.WebsocketUrl), session.Error ?? "none");
            // The session, token and URL are all required. If any is missing, connected stays
            // false and recording continues without Flux.
            if (session.Success && !string.IsNullOrEmpty(session.Token) && !string.IsNullOrEmpty(session.WebsocketUrl))
            {
                _logger?.LogInformation("Got Flux session from LorviDex backend, connecting to WebSocket...");
                connected = await _fluxService.ConnectWithTokenAsync(session.Token, session.WebsocketUrl, FluxKeyterms);
                if (connected)
                {
                    _fluxUsageReportingEnabled = true;
                    _fluxRecordingStartTime = DateTime.UtcNow;
                }
            }

            if (connected)
            {
                // Chunks are only forwarded once connected. The local recording keeps running so
                // Whisper can still be used.
                _fluxModeActive = true;

                // Subscribe to raw audio chunks for streaming - keep recording as backup
                _audioService.AudioChunkAvailable += OnAudioChunkAvailable;

                var mode = UseFluxAutoStop ? "hands-free auto-stop" : "manual stop";
                _logger?.LogInformation("Flux streaming mode activated - {Mode} (usage reporting: {UsageReporting})", mode, _fluxUsageReportingEnabled);
                
                // Show status update
                var message = UseFluxAutoStop ? "Speak now - auto-stop" : "Recording...";
                FluxStatusChanged?.Invoke(this, new FluxStatusEventArgs(true, message));
            }
            else
            {
                _logger?.LogWarning("Flux connection failed - falling back to manual stop mode");
                // With the reporting flag still false, this cleanup bills nothing.
                CleanupFluxService();
                // Recording continues normally - just no auto-stop
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Flux setup failed: {Message} - falling back to manual stop mode", ex.Message);
            CleanupFluxService();
            // Recording continues normally - just no auto-stop
        }
    }

    /// <summary>
    /// Called when audio chunk is available during recording (for Flux streaming)
    /// </summary>
    private async void OnAudioChunkAvailable(object? sender, AudioChunkEventArgs e)
    {
        // Chunks that arrive after cleanup find no connected service and are dropped. The field is
        // read once, since cleanup on another thread may clear it between the check and the send.
        var fluxService = _fluxService;
        if (fluxService?.IsConnected == true)
        {
            await fluxService.SendAudioChunkAsync(e.Data, e.ByteCount);
        }
    }

    /// <summary>
    /// Called when Flux transcript is received
    /// </summary>
    private void OnFluxTranscriptReceived(object? sender, FluxTranscriptEventArgs e)
    {
        // This only logs. The transcript that is actually used comes from EndOfTurn.
        if (e.IsFinal)
        {
            _logger?.LogDebug("Flux final transcript: {Transcript}", e.Transcript);
        }
    }

    /// <summary>
    /// Called when Flux detects end of turn - triggers auto-stop ONLY if hands-free mode is enabled
    /// </summary>
    private async void OnFluxEndOfTurnDetected(object? sender, FluxEndOfTurnEventArgs e)
    {
        _logger?.LogInformation("Flux EndOfTurn detected - transcript: {Length} chars, confidence: {Confidence:P0}, duration: {Duration:F2}s",
            e.FullTranscript.Length, e.AverageConfidence, e.TurnDuration.TotalSeconds);

        // Save transcript for potential use
        _fluxTranscript = e.FullTranscript;
        // This is saved even in manual-stop mode, so a later manual stop can still skip Whisper.
        // Each EndOfTurn replaces the previous transcript, so only the latest turn is kept.
        _fluxConfidence = e.AverageConfidence;

        // Stop recording ONLY if hands-free auto-stop is enabled
        // Otherwise, user must stop manually with their hotkey
        if (UseFluxAutoStop && _stateMachine.IsRecording)
        {
            _logger?.LogDebug("Auto-stopping recording due to Flux EndOfTurn (hands-free mode)");
            // Stopping goes through the audio service, which raises RecordingCompleted and so
            // reaches ProcessRecordingAsync.
            await _audioService.StopRecordingAsync();
        }
        else if (_stateMachine.IsRecording)
        {
            _logger?.LogDebug("Flux EndOfTurn received but hands-free mode is off - waiting for manual stop");
        }
    }

    /// <summary>
    /// Called when Flux connection state changes
    /// </summary>
    private void OnFluxConnectionStateChanged(object? sender, FluxConnectionEventArgs e)
    {
        if (e.State == FluxConnectionState.Error)
        {
            _logger?.LogWarning("Flux connection failed: {ErrorMessage}", e.ErrorMessage);
            // After cleanup, _fluxModeActive is false, so this recording falls back to Whisper.
            FluxStatusChanged?.Invoke(this, new FluxStatusEventArgs(false, "Auto-stop unavailable"));
            CleanupFluxService();
        }
    }

    /// <summary>
    /// Clean up Flux resources and report usage if needed
    /// </summary>
    private void CleanupFluxService()
    {
        // Repeated calls are harmless: a second call finds the service null and only clears
        // _fluxModeActive.
        if (_fluxService != null)
        {
            // Report Flux usage if we were using it
            if (_fluxUsageReportingEnabled)
            {
                // The duration runs from connection to cleanup. For example, connecting 12.5 s
                // before cleanup reports 12.5. This includes cancel and error paths.
                var duration = (DateTime.UtcNow - _fluxRecordingStartTime).TotalSeconds;
                if (duration > 0)
                {
                    _ = ReportFluxUsageAsync(duration);
                }
                // Cleared straight away so one session is reported at most once.
                _fluxUsageReportingEnabled = false;
            }

            // Handlers are unhooked before Dispose so no event reaches this pipeline from a
            // disposed service.
            _audioService.AudioChunkAvailable -= OnAudioChunkAvailable;
            _fluxService.TranscriptReceived -= OnFluxTranscriptReceived;
            _fluxService.EndOfTurnDetected -= OnFluxEndOfTurnDetected;
            _fluxService.ConnectionStateChanged -= OnFluxConnectionStateChanged;

            _fluxService.Dispose();
            _fluxService = null;
        }
        _fluxModeActive = false;
    }

    /// <summary>
    /// Report Flux usage to LorviDex backend for billing
    /// </summary>
    private async Task ReportFluxUsageAsync(double durationSeconds)
    {
        try
        {
            _logger?.LogDebug("Reporting Flux usage: {Duration:F2} seconds", durationSeconds);
            // A failure here is only logged. It never reaches the user or the recording flow.
            var response = await _lorviDexClient.ReportFluxUsageAsync(durationSeconds);
            if (response.Success)
            {
                _logger?.LogInformation("Flux usage reported: {RecordedSeconds}s used, {RemainingSeconds}s remaining",
                    response.RecordedSeconds, response.RemainingSeconds);
            }
            else
            {
                _logger?.LogWarning("Failed to report Flux usage: {Error}", response.Error);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error reporting Flux usage: {Message}", ex.Message);
        }
    }

    public async Task StopRecordingAsync()
    {
        if (!_stateMachine.IsRecording)
            return;

        // This does not change state. OnRecordingCompleted moves to Processing once the audio
        // service delivers the clip.
        await _audioService.StopRecordingAsync();
        // State transition to Processing will happen in OnRecordingCompleted
    }

    /// <summary>
    /// Cancel current recording without transcription
    /// </summary>
    public async Task CancelRecordingAsync()
    {
        // Cancelling still runs Flux cleanup, so any connected streaming time is reported.
        if (!_stateMachine.IsRecording)
            return;

        // Clean up Flux first
        CleanupFluxService();

        // Drop the captured foreground token. We do not call any restore
        // because recording was aborted before the paste step.
        _pasteTarget = null;

        await _audioService.CancelRecordingAsync();
        _stateMachine.OnRecordingCancelled();
    }

    private void OnAudioLevelChanged(object? sender, float level)
    {
        AudioLevelChanged?.Invoke(this, level);
    }

    /// <summary>
    /// An async void handler. ProcessRecordingAsync catches its own exceptions, so nothing escapes
    /// here.
    /// </summary>
    private async void OnRecordingCompleted(object? sender, AudioRecordingResult result)
    {
        await ProcessRecordingAsync(result);
    }

    private void OnRecordingError(object? sender, AudioRecordingError error)
    {
        // Clean up Flux on recording error
        CleanupFluxService();

        _stateMachine.OnError(error.Message, error.InnerException);
        ErrorOccurred?.Invoke(this, new TranscriptionErrorEventArgs(error.Message, error.InnerException));
    }

    private async Task ProcessRecordingAsync(AudioRecordingResult recording)
    {
        try
        {
            _stateMachine.TryTransitionTo(RecordingState.Processing);

            // Prevent Whisper from hallucinating filler words ("Um.", "Okay.",
            // "Huh.") on a silent recording. If the captured audio never rose
            // above the noise floor - i.e. no real speech reached the microphone
            // (a bare button press, an accidental tap, ambient desk noise) - skip
            // the Whisper round-trip entirely. See AudioSilenceDetector for the
            // threshold rationale.
            if (recording.AudioData.Length == 0
                || AudioSilenceDetector.IsSilent(recording.AudioData))
            {
                // RMS is only logged for non-empty audio. An empty clip skips quietly.
                if (recording.AudioData.Length > 0)
                {
                    _logger?.LogInformation(
                        "[Silence] Skipping transcription: audio below speech threshold (rms={Rms:F1})",
                        AudioSilenceDetector.ComputeRms(recording.AudioData));
                }

                // Every early exit releases Flux, drops the paste target and completes processing,
                // so the guard in StartRecordingAsync lets the next recording begin.
                CleanupFluxService();
                _pasteTarget = null;
                _stateMachine.OnProcessingCompleted();
                return;
            }

            double confidence = 0;
            string? rawText;

            // Check if we have a Flux transcript (from streaming during recording)
            if (_fluxModeActive && !string.IsNullOrWhiteSpace(_fluxTranscript))
            {
                // Use Flux transcript - instant, no Whisper needed!
                _logger?.LogInformation("Using Flux transcript ({Length} chars) - skipping Whisper",
                    _fluxTranscript.Length);
                // The Flux text replaces Whisper only when the connection held and an EndOfTurn
                // delivered non-blank text.
                rawText = _fluxTranscript;
                confidence = _fluxConfidence;
            }
            else
            {
                // Fallback to Whisper API
                rawText = await _apiClient.TranscribeAsync(recording.AudioData, recording.SampleRate);
                // A blank Whisper result ends processing without typing anything or raising
                // TranscriptionCompleted.
                if (string.IsNullOrWhiteSpace(rawText))
                {
                    CleanupFluxService();
                    _pasteTarget = null;
                    _stateMachine.OnProcessingCompleted();
                    return;
                }
            }

            // Clean up Flux service
            CleanupFluxService();

            var finalText = rawText;

            if (_enableTextCleaning)
            {
                // Always route through text-cleaning AI so rewrite instructions are honored.
                var cleaned = await _apiClient.CleanTextAsync(rawText);
                // A null cleaning result falls back to the raw transcript, so typing never
                // receives null from this step.
                finalText = cleaned ?? rawText;
            }

            // Hand control back to the app the user was dictating into,
            // by re-activating the captured bundle id / process id, BEFORE any
            // simulated input. If the restore fails or returns false we still
            // proceed with the simulated paste: the user might be in a
            // non-text-field window and the simulated Cmd+V will be a no-op,
            // which is the correct outcome there.
            bool pasteDelivered = false;
            if (_pasteTarget is not null)
            {
                pasteDelivered = await _foregroundApp.RestoreAsync(_pasteTarget);
                _logger?.LogDebug("[ForegroundApp] Restore pid={Pid} bundle={Bundle} success={Success}",
                    _pasteTarget.ProcessId, _pasteTarget.BundleIdentifier, pasteDelivered);
                // The token is used once and then cleared, whether or not the restore worked.
                _pasteTarget = null;
            }

            // Text is typed even when restore failed or no target was captured.
            await _inputSimulator.TypeTextAsync(finalText);

            // Processing is completed before the events are raised, so handlers see the pipeline
            // ready for another recording.
            _stateMachine.OnProcessingCompleted();
            TranscriptionCompleted?.Invoke(this, new TranscriptionCompletedEventArgs(
                rawText,
                finalText,
                recording.Duration,
                confidence));

            // Only show preview if the target app could not be restored. When the
            // restore succeeds, the simulated paste has already delivered the text,
            // so a popup would be redundant noise.
            if (ShowPreviewPopup && !pasteDelivered)
            {
                ShowPreviewRequested?.Invoke(this, new ShowPreviewEventArgs(finalText, confidence));
            }
        }
        catch (Exception ex)
        {
            // Any failure in processing releases Flux and moves the state machine to error before
            // ErrorOccurred is raised.
            CleanupFluxService();
            _stateMachine.OnError($"Transcription failed: {ex.Message}", ex);
            ErrorOccurred?.Invoke(this, new TranscriptionErrorEventArgs(ex.Message, ex));
        }
    }
}
