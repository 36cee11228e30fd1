/*
 * Turns a failure category into a fixed user-facing message, a retry flag and an optional help
 * link, and carries the caller's optional detail text unchanged into the separate log-only field.
 * ForKind is the factory: each call switches on the kind and builds a new record, so throw sites
 * supply only a kind and, optionally, a detail string. Because the type is a positional record,
 * two errors with the same five field values compare equal, and a caller can adjust one field with
 * a `with` expression. Kinds without a dedicated arm fall back to the generic Unknown shape.
 */
namespace LorviDex.Core.Services.Transcription;

/// <summary>
/// Structured error surfaced via <see cref="ITranscriptionService.Failed"/>.
/// Carries both a human <see cref="UserMessage"/> (for the tray tooltip and
/// chip label) and a <see cref="DetailForLog"/> (for local diagnostics). The
/// two are intentionally separate so the chip never leaks raw exception text
/// while the log has full context.
/// </summary>
public sealed record TranscriptionError(
    TranscriptionErrorKind Kind,
    string UserMessage,
    string? DetailForLog,
    bool IsRetryable,
    Uri? HelpUrl)
{
    /// <summary>
    /// Build a fully-populated <see cref="TranscriptionError"/> for the given
    /// <paramref name="kind"/>. Optional <paramref name="detail"/> is folded
    /// into <see cref="DetailForLog"/> so callers don't have to thread it
    /// through every throw site.
    /// </summary>
    public static TranscriptionError ForKind(TranscriptionErrorKind kind, string? detail = null)
    {
        // Each named arm passes the incoming kind through unchanged. Only the discard arm replaces
        // it with Unknown, so an enum value with no arm here comes back reporting Kind Unknown
        // rather than its own value. Retryable kinds are MicOpenFailed, MicDisconnected,
        // NoNetwork, TokenUnavailable, ConnectTimeout, StreamDropped and Unknown; all others are
        // not retryable. Only MicPermissionDenied and ConnectRejected carry a help link. For
        // example, ForKind(NoNetwork, "socket reset") yields IsRetryable true, HelpUrl null and
        // DetailForLog "socket reset". A null detail stays null.
        return kind switch
        {
            TranscriptionErrorKind.NoMicrophone => new TranscriptionError(
                kind,
                UserMessage: "No microphone found. Plug one in or check Sound settings.",
                DetailForLog: detail,
                IsRetryable: false,
                HelpUrl: null),

            TranscriptionErrorKind.MicPermissionDenied => new TranscriptionError(
                kind,
                UserMessage: "LorviDex can't access your microphone. Grant permission in System Settings and retry.",
                DetailForLog: detail,
                IsRetryable: false,
                HelpUrl: new Uri("https://lorvidex.example/help/mic-permission")),

            TranscriptionErrorKind.MicOpenFailed => new TranscriptionError(
                kind,
                UserMessage: "Your microphone won't open. Another app may be using it.",
                DetailForLog: detail,
                IsRetryable: true,
                HelpUrl: null),

            TranscriptionErrorKind.MicDisconnected => new TranscriptionError(
                kind,
                UserMessage: "Microphone disconnected mid-recording. Reconnect it to continue.",
                DetailForLog: detail,
                IsRetryable: true,
                HelpUrl: null),

            TranscriptionErrorKind.NoNetwork => new TranscriptionError(
                kind,
                UserMessage: "No internet connection. Reconnect and retry.",
                DetailForLog: detail,
                IsRetryable: true,
                HelpUrl: null),

            TranscriptionErrorKind.TokenUnavailable => new TranscriptionError(
                kind,
                UserMessage: "Couldn't reach the LorviDex service. Retry in a moment.",
                DetailForLog: detail,
                IsRetryable: true,
                HelpUrl: null),

            TranscriptionErrorKind.ConnectTimeout => new TranscriptionError(
                kind,
                UserMessage: "Connection to transcription service timed out. Retry.",
                DetailForLog: detail,
                IsRetryable: true,
                HelpUrl: null),

            TranscriptionErrorKind.ConnectRejected => new TranscriptionError(
                kind,
                UserMessage: "Transcription service refused the connection. Check service status.",
                DetailForLog: detail,
                IsRetryable: false,
                HelpUrl: new Uri("https://lorvidex.example/help/service-status")),

            TranscriptionErrorKind.StreamDropped => new TranscriptionError(
                kind,
                UserMessage: "Connection dropped during recording. Start again.",
                DetailForLog: detail,
                IsRetryable: true,
                HelpUrl: null),

            TranscriptionErrorKind.FinalizeTimeout => new TranscriptionError(
                kind,
                UserMessage: "Used the best partial transcript we received.",
                DetailForLog: detail,
                IsRetryable: false,
                HelpUrl: null),

            TranscriptionErrorKind.NoSpeechDetected => new TranscriptionError(
                kind,
                UserMessage: "Didn't hear anything — check your mic or speak louder.",
                DetailForLog: detail,
                IsRetryable: false,
                HelpUrl: null),

            TranscriptionErrorKind.Cancelled => new TranscriptionError(
                kind,
                UserMessage: "Cancelled.",
                DetailForLog: detail,
                IsRetryable: false,
                HelpUrl: null),

            TranscriptionErrorKind.Unknown => new TranscriptionError(
                kind,
                UserMessage: "Something went wrong. Retry.",
                DetailForLog: detail,
                IsRetryable: true,
                HelpUrl: null),

            // Future-proof against new enum cases: unknown -> Unknown shape.
            _ => new TranscriptionError(
                TranscriptionErrorKind.Unknown,
                UserMessage: "Something went wrong. Retry.",
                DetailForLog: detail,
                IsRetryable: true,
                HelpUrl: null),
        };
    }
}
