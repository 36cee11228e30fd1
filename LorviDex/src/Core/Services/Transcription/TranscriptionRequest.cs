namespace LorviDex.Core.Services.Transcription;

/// <summary>
/// Per-utterance metadata supplied by the caller to
/// <see cref="ITranscriptionService.BeginAsync"/>. All fields may be null; null
/// signals "user has not configured this — server should apply its defaults."
/// Never carries the Flux token (which is client-internal) or the PCM.
/// </summary>
public sealed record TranscriptionRequest(
    string? DeviceId = null,
    IReadOnlyList<string>? Keyterms = null);

/// <summary>
/// Fires on every state-machine transition the service performs. Subscribers
/// receive both endpoints so they can drive UI without re-querying
/// <see cref="ITranscriptionService.State"/>.
/// </summary>
public sealed class TranscriptionStateChangedEventArgs : EventArgs
{
    /// <summary>State the service is leaving.</summary>
    public TranscriptionState From { get; }

    /// <summary>State the service is now in.</summary>
    public TranscriptionState To { get; }

    /// <summary>Construct transition event args.</summary>
    public TranscriptionStateChangedEventArgs(TranscriptionState from, TranscriptionState to)
    {
        // Both endpoints are stored as given. Nothing checks that From differs from To.
        From = from;
        To = to;
    }
}

/// <summary>
/// Fires when a Flux <c>Update</c> (partial) frame arrives during a session.
/// Useful for driving the on-screen transcript chip.
/// </summary>
public sealed class PartialTranscriptEventArgs : EventArgs
{
    /// <summary>Best-current partial transcript (replaces previous, doesn't append).</summary>
    public string PartialText { get; }

    /// <summary>Construct partial-transcript event args.</summary>
    public PartialTranscriptEventArgs(string partialText) => PartialText = partialText;
}

/// <summary>
/// Continuous mic input level fired by the service during capture.
/// Subscribed by the chip so the equalizer bars react to actual voice input.
/// </summary>
public sealed class AudioLevelEventArgs : EventArgs
{
    /// <summary>Current input level.</summary>
    public float Level { get; }

    /// <summary>Construct audio level event args.</summary>
    public AudioLevelEventArgs(float level) => Level = level;
}

/// <summary>
/// Fires when the utterance has been injected (or intentionally skipped due to
/// silence). Terminal — service is back in <see cref="TranscriptionState.Idle"/>.
/// </summary>
public sealed class TranscriptionCompletedEventArgs : EventArgs
{
    /// <summary>Final transcript that was injected. May be empty if the user spoke nothing.</summary>
    public string FinalTranscript { get; }

    /// <summary>Wall-clock duration of the recording session.</summary>
    public TimeSpan SessionDuration { get; }

    /// <summary>Construct completion event args.</summary>
    public TranscriptionCompletedEventArgs(string finalTranscript, TimeSpan sessionDuration)
    {
        // Not null-checked. An empty string is a valid value and means nothing was spoken or the
        // injection was skipped.
        FinalTranscript = finalTranscript;
        // Not validated. Zero or negative durations pass through unchanged.
        SessionDuration = sessionDuration;
    }
}
