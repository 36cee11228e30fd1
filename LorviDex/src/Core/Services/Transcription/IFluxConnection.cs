/*
 * Contract for a streaming transcription link: callers open it with a FluxToken and push audio
 * byte ranges, and results come back through events for partial text, final transcripts, closure
 * with a message, and faults.
 */
namespace LorviDex.Core.Services.Transcription;

/// <summary>
/// Abstraction over the live /v2/listen WebSocket.
/// </summary>
public interface IFluxConnection : IAsyncDisposable
{
    event EventHandler<string>? PartialTranscriptReceived;
    event EventHandler<FluxFinalEventArgs>? FinalTranscriptReceived;
    event EventHandler<string>? Closed;
    event EventHandler<Exception>? FaultedAsync;

    Task OpenAsync(FluxToken token, CancellationToken cancellationToken);
    Task SendAudioAsync(byte[] data, int offset, int count, CancellationToken cancellationToken);
    Task CloseAsync(CancellationToken cancellationToken);
}
