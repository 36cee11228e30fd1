/*
 * Lists the operations through which the remote-control server drives the desktop app: status and
 * capability queries, local and remote transcription control, explaining selected text, microphone
 * and shortcut settings, suggested actions, reply generation and opening settings. Results use the
 * controller types or the API result types, so failures travel as data.
 */
using LorviDex.Services.Auth;
using LorviDex.Services.Windowing;

namespace LorviDex.Services.Controller;

/// <summary>
/// The one surface through which the remote-control server drives the desktop app.
/// </summary>
public interface ILorviDexController
{
    Task<LorviDexStatus> GetStatusAsync();
    LorviDexCapabilities GetCapabilities();
    Task<ControllerActionResult> StartTranscriptionAsync();
    Task<ControllerActionResult> StopTranscriptionAsync();
    Task<ControllerActionResult> CancelTranscriptionAsync();
    Task<ControllerActionResult> ExplainSelectedTextAsync();
    List<MicrophoneInfo> GetMicrophones();
    ControllerActionResult SetMicrophone(int index);
    Dictionary<string, string> GetShortcuts();
    ControllerActionResult SetShortcuts(Dictionary<string, string> shortcuts);
    Task<ActionSuggestionResult> GetSuggestedActionsAsync(string text, WindowContext? windowContext = null);
    Task<GeneratedReplyResult> GenerateReplyAsync(string originalText, string instruction, string contextType, WindowContext? windowContext = null);
    ControllerActionResult OpenSettings();
    Task<RemoteTranscriptionStartResult> StartRemoteTranscriptionAsync();
    Task<RemoteTranscriptionStopResult> StopRemoteTranscriptionAsync(string sessionId, bool cancel);
}
