/*
 * Implements the controller interface for a remote client by translating its requests into calls
 * on the transcription pipeline, the audio device service, the settings store and the API service.
 * The recording state machine is read to refuse requests that don't fit the current state, such as
 * starting while busy or stopping while idle, before the pipeline is touched. The stored
 * microphone index is turned into a device id at start time. The explainer path stays unsupported
 * until a host supplies an invoker through SetExplainerInvoker. Failures are mostly returned as
 * result objects rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using LorviDex.Services.Audio;
using LorviDex.Services.Auth;
using LorviDex.Services.Controller;
using LorviDex.Services.Recording;
using LorviDex.Services.Windowing;
using LorviDex.ViewModels.Services;

namespace LorviDex.Avalonia.Services
{
    /// <summary>
    /// Avalonia/macOS implementation of ILorviDexController.
    /// Exposes a single headless API surface for the remote controller.
    /// </summary>
    public sealed class LorviDexController : ILorviDexController
    {
        private const string Version = "1.0.0";

        private readonly TranscriptionPipeline _pipeline;
        private readonly RecordingStateMachine _stateMachine;
        private readonly IAudioRecordingService _audioService;
        private readonly ISettingsService _settingsService;
        private readonly LorviDexApiService _apiService;
        private readonly TokenRefreshService _tokenService;
        /// <summary>
        /// Logger and settings callback are optional, so every use goes through a null check.
        /// </summary>
        private readonly ILogger<LorviDexController>? _logger;
        private readonly Action? _openSettingsCallback;
        /// <summary>
        /// Not readonly because it is assigned after construction by SetExplainerInvoker; it stays
        /// null until then.
        /// </summary>
        private Func<Task<ControllerActionResult>>? _explainerInvoker;

        public LorviDexController(
            TranscriptionPipeline pipeline,
            RecordingStateMachine stateMachine,
            IAudioRecordingService audioService,
            ISettingsService settingsService,
            LorviDexApiService apiService,
            TokenRefreshService tokenService,
            ILogger<LorviDexController>? logger = null,
            Action? openSettingsCallback = null)
        {
            // Only the logger and the settings callback may be null; each service argument is
            // checked here so later calls can use it without a check.
            _pipeline = pipeline ?? throw new ArgumentNullException(nameof(pipeline));
            _stateMachine = stateMachine ?? throw new ArgumentNullException(nameof(stateMachine));
            _audioService = audioService ?? throw new ArgumentNullException(nameof(audioService));
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            _apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            _tokenService = tokenService ?? throw new ArgumentNullException(nameof(tokenService));
            _logger = logger;
            _openSettingsCallback = openSettingsCallback;
        }

        /// <summary>
        /// Wire up the explainer invocation path.
        /// </summary>
        public void SetExplainerInvoker(Func<Task<ControllerActionResult>> invoker)
        {
            // Call this before GetCapabilities is queried, or the explain capability is reported
            // with an empty action list.
            _explainerInvoker = invoker;
        }

        public async Task<LorviDexStatus> GetStatusAsync()
        {
            // Authentication is the only awaited part; the rest is read synchronously from the
            // state machine.
            var authenticated = await _tokenService.IsTokenValidAsync();
            return new LorviDexStatus
            {
                Success = true,
                Status = _stateMachine.IsRecording ? "recording"
                       : _stateMachine.IsProcessing ? "processing"
                       : "idle",
                Recording = _stateMachine.IsRecording,
                Processing = _stateMachine.IsProcessing,
                Version = Version,
                Authenticated = authenticated
            };
        }

        public LorviDexCapabilities GetCapabilities()
        {
            return new LorviDexCapabilities
            {
                Name = "LorviDex",
                Version = Version,
                Capabilities = new List<Capability>
                {
                    new Capability
                    {
                        Id = "transcription",
                        Name = "Voice Transcription",
                        Description = "Record audio and transcribe to text",
                        Actions = new List<string> { "start", "stop", "cancel" }
                    },
                    new Capability
                    {
                        Id = "explain",
                        Name = "Explain Selection",
                        Description = "Explain selected text with action chips",
                        Actions = _explainerInvoker != null
                            ? new List<string> { "explain" }
                            : new List<string>()
                    },
                    new Capability
                    {
                        Id = "suggest-actions",
                        Name = "Suggest Actions",
                        Description = "Get suggested replies and actions for a snippet of text",
                        Actions = new List<string> { "suggest" }
                    },
                    new Capability
                    {
                        Id = "generate-reply",
                        Name = "Generate Reply",
                        Description = "Generate a reply from an instruction and the original message",
                        Actions = new List<string> { "generate" }
                    }
                }
            };
        }

        public async Task<ControllerActionResult> StartTranscriptionAsync()
        {
            // Both states count as busy, so a new recording can't start while the previous audio
            // is still being processed.
            if (_stateMachine.IsRecording || _stateMachine.IsProcessing)
            {
                return ControllerActionResult.Fail(
                    "busy",
                    "Recording or processing already in progress");
            }

            // Resolve the capture device id from the AudioDeviceIndex setting. We pass the
            // device's platform-specific Id, not the enumeration index.
            var settings = _settingsService.LoadSettings();
            var deviceId = await ResolveDeviceIdAsync(settings.AudioDeviceIndex).ConfigureAwait(false);

            // The id may be null when no device resolves; the pipeline's result alone decides
            // between the "recording" and "idle" replies.
            var started = await _pipeline.StartRecordingAsync(deviceId).ConfigureAwait(false);
            return started
                ? ControllerActionResult.Ok("recording", "Recording started")
                : ControllerActionResult.Fail("idle", "Failed to start recording");
        }

        /// <summary>
        /// Map a microphone index to the audio service's platform-specific device id.
        /// Index 0 selects the smart default; returns null when no devices exist
        /// or the index is out of range.
        /// </summary>
        private async Task<string?> ResolveDeviceIdAsync(int index)
        {
            try
            {
                var devices = await _audioService.GetAvailableDevicesAsync().ConfigureAwait(false);
                // With no devices, every index resolves to null.
                if (devices.Count == 0) return null;

                // Smart Default (0): first real microphone (skip iOS Continuity)
                if (index == 0)
                {
                    // Example: devices "iPhone Microphone" and "MacBook Microphone" with index 0
                    // give the second device's id; if every name matches iPhone or iPad,
                    // devices[0] is used anyway.
                    var smart = devices.FirstOrDefault(d => !IsContinuityDevice(d.Name)) ?? devices[0];
                    _logger?.LogDebug("[Audio] Smart default → {Name} (id={Id})", smart.Name, smart.Id);
                    return smart.Id;
                }

                // Explicit index
                if (index > 0 && index < devices.Count) return devices[index].Id;
            }
            catch (Exception ex)
            {
                // Enumeration errors are logged and swallowed, so a recording start never throws
                // from device lookup and receives null instead.
                _logger?.LogWarning(ex, "Failed to resolve device id for index {Index}", index);
            }
            return null;
        }

        /// <summary>
        /// Check if a device is an iOS Continuity device (iPhone or iPad microphone)
        /// </summary>
        private static bool IsContinuityDevice(string name)
        {
            // Matching is a case-insensitive substring test, so "IPHONE mic" and "My iPad" both
            // count.
            return name.Contains("iPhone", StringComparison.OrdinalIgnoreCase) ||
                   name.Contains("iPad", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<ControllerActionResult> StopTranscriptionAsync()
        {
            if (!_stateMachine.IsRecording)
            {
                return ControllerActionResult.Fail(
                    "idle",
                    "Not currently recording");
            }

            // The pipeline's own outcome isn't inspected; the reply always says processing once
            // the stop call completes.
            await _pipeline.StopRecordingAsync();
            return ControllerActionResult.Ok("processing", "Stopped recording, processing audio");
        }

        public async Task<ControllerActionResult> CancelTranscriptionAsync()
        {
            // Cancel is accepted in either active state, unlike stop, which needs an active
            // recording.
            if (!_stateMachine.IsRecording && !_stateMachine.IsProcessing)
            {
                return ControllerActionResult.Fail(
                    "idle",
                    "Nothing to cancel");
            }

            await _pipeline.CancelRecordingAsync();
            return ControllerActionResult.Ok("idle", "Recording cancelled");
        }

        public Task<ControllerActionResult> ExplainSelectedTextAsync()
        {
            if (_explainerInvoker == null)
            {
                return Task.FromResult(ControllerActionResult.NotSupported("explain"));
            }
            // The invoker's task is returned directly, so its result and any exception reach the
            // caller unchanged.
            return _explainerInvoker();
        }

        public List<MicrophoneInfo> GetMicrophones()
        {
            try
            {
                // This synchronous method runs the async enumeration on the thread pool and blocks
                // until it finishes.
                var devices = Task.Run(() => _audioService.GetAvailableDevicesAsync()).GetAwaiter().GetResult();
                var settings = _settingsService.LoadSettings();
                var result = new List<MicrophoneInfo>();
                // The list position doubles as the index that SetMicrophone accepts and that the
                // settings store.
                for (int i = 0; i < devices.Count; i++)
                {
                    result.Add(new MicrophoneInfo
                    {
                        Index = i,
                        Name = devices[i].Name,
                        Current = i == settings.AudioDeviceIndex
                    });
                }
                return result;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to enumerate microphones");
                // Any failure yields an empty list, the same as having no devices.
                return new List<MicrophoneInfo>();
            }
        }

        public ControllerActionResult SetMicrophone(int index)
        {
            try
            {
                var devices = Task.Run(() => _audioService.GetAvailableDevicesAsync()).GetAwaiter().GetResult();
                // The range is checked against a fresh enumeration, e.g. with three devices only
                // 0, 1 and 2 are accepted.
                if (index < 0 || index >= devices.Count)
                {
                    return ControllerActionResult.Fail("idle", $"Microphone index {index} out of range");
                }

                var settings = _settingsService.LoadSettings();
                // Only the index is stored, so it refers to whatever device sits at that position
                // at the next start.
                settings.AudioDeviceIndex = index;
                _settingsService.SaveSettings(settings);

                return ControllerActionResult.Ok("idle", $"Microphone set to {devices[index].Name}");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to set microphone");
                // The exception message is passed back to the remote caller as the failure text.
                return ControllerActionResult.Fail("idle", ex.Message);
            }
        }

        public Dictionary<string, string> GetShortcuts()
        {
            var settings = _settingsService.LoadSettings();
            return new Dictionary<string, string>
            {
                ["record"] = $"{settings.RecordingHotkeyModifiers}+{settings.RecordingHotkeyKey}"
            };
        }

        public ControllerActionResult SetShortcuts(Dictionary<string, string> shortcuts)
        {
            return ControllerActionResult.NotSupported("set-shortcuts");
        }

        public async Task<ActionSuggestionResult> GetSuggestedActionsAsync(string text, WindowContext? windowContext = null)
        {
            // Null, empty and whitespace-only text such as "   " are rejected without calling the
            // API.
            if (string.IsNullOrWhiteSpace(text))
                return new ActionSuggestionResult { Success = false, Error = "Text is empty" };

            return await _apiService.SuggestActionsAsync(text, windowContext);
        }

        public async Task<GeneratedReplyResult> GenerateReplyAsync(string originalText, string instruction, string contextType, WindowContext? windowContext = null)
        {
            // Both the message and the instruction must have visible text; contextType and
            // windowContext are passed on without checks.
            if (string.IsNullOrWhiteSpace(originalText) || string.IsNullOrWhiteSpace(instruction))
                return new GeneratedReplyResult { Success = false, Error = "Text or instruction is empty" };

            return await _apiService.GenerateReplyAsync(originalText, instruction, contextType, windowContext);
        }

        public ControllerActionResult OpenSettings()
        {
            // Hosts that give no callback report the action as unsupported instead of failing.
            if (_openSettingsCallback == null)
                return ControllerActionResult.NotSupported("open-settings");

            try
            {
                _openSettingsCallback();
                return ControllerActionResult.Ok("idle", "Settings opened");
            }
            catch (Exception ex)
            {
                // Exceptions from the callback become a failed result carrying their message.
                return ControllerActionResult.Fail("idle", ex.Message);
            }
        }

        public Task<RemoteTranscriptionStartResult> StartRemoteTranscriptionAsync()
        {
            return Task.FromResult(new RemoteTranscriptionStartResult
            {
                Success = false,
                Message = "Remote transcription not yet wired on macOS"
            });
        }

        public Task<RemoteTranscriptionStopResult> StopRemoteTranscriptionAsync(string sessionId, bool cancel)
        {
            return Task.FromResult(new RemoteTranscriptionStopResult
            {
                Success = false,
                SessionId = sessionId,
                Cancelled = cancel,
                Message = "Remote transcription not yet wired on macOS"
            });
        }
    }
}
