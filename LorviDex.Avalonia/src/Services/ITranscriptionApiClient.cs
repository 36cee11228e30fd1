namespace LorviDex.Avalonia.Services;

/// <summary>
/// Transcription and text cleaning, as the pipeline uses them.
/// </summary>
public interface ITranscriptionApiClient
{
    /// <summary>Transcribes 16-bit mono PCM; throws when the backend fails.</summary>
    Task<string> TranscribeAsync(byte[] audioData, int sampleRate);

    /// <summary>Removes filler words and fixes grammar; the input comes back on failure.</summary>
    Task<string> CleanTextAsync(string text);
}
