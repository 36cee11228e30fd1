namespace LorviDex.Services.Flux;

public enum FluxConnectionState
{
    Connecting,
    Connected,
    Error
}

public class FluxTranscriptEventArgs : EventArgs
{
    public FluxTranscriptEventArgs(string transcript, bool isFinal)
    {
        Transcript = transcript;
        IsFinal = isFinal;
    }

    public string Transcript { get; }

    /// <summary>True for the transcript of a finished turn, false for an update.</summary>
    public bool IsFinal { get; }
}

public class FluxEndOfTurnEventArgs : EventArgs
{
    public FluxEndOfTurnEventArgs(string fullTranscript, double averageConfidence, TimeSpan turnDuration)
    {
        FullTranscript = fullTranscript;
        AverageConfidence = averageConfidence;
        TurnDuration = turnDuration;
    }

    public string FullTranscript { get; }

    /// <summary>Mean of the words' confidences (0 to 1); 0 for a turn without words.</summary>
    public double AverageConfidence { get; }

    public TimeSpan TurnDuration { get; }
}

public class FluxConnectionEventArgs : EventArgs
{
    public FluxConnectionEventArgs(FluxConnectionState state, string? errorMessage = null)
    {
        State = state;
        ErrorMessage = errorMessage;
    }

    public FluxConnectionState State { get; }
    public string? ErrorMessage { get; }
}

/// <summary>
/// A live transcription session over the Flux listen socket.
/// </summary>
public interface IDeepgramFluxService : IDisposable
{
    event EventHandler<FluxTranscriptEventArgs>? TranscriptReceived;
    event EventHandler<FluxEndOfTurnEventArgs>? EndOfTurnDetected;
    event EventHandler<FluxConnectionEventArgs>? ConnectionStateChanged;

    bool IsConnected { get; }

    /// <summary>Opens the socket with a session token; false (and an Error state) when it fails.</summary>
    Task<bool> ConnectWithTokenAsync(string token, string websocketUrl, IReadOnlyList<string>? keyterms);

    /// <summary>Sends the first <paramref name="count"/> bytes of 16 kHz mono linear16 audio.</summary>
    Task SendAudioChunkAsync(byte[] data, int count);
}
