namespace LorviDex.Core.Services.Transcription;

/// <summary>
/// Time source used anywhere the transcription pipeline needs UTC, so tests can
/// substitute a fixed clock instead of going through DateTimeOffset.UtcNow.
/// </summary>
public interface IClock
{
    /// <summary>
    /// The value should carry a zero offset, since callers treat it as UTC.
    /// </summary>
    DateTimeOffset UtcNow { get; }
}
