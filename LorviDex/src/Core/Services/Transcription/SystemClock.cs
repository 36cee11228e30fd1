namespace LorviDex.Core.Services.Transcription;

/// <summary>
/// Trivial <see cref="IClock"/> backed by <see cref="DateTimeOffset.UtcNow"/>.
/// </summary>
public sealed class SystemClock : IClock
{
    /// <summary>
    /// Token expiry checks compare ExpiresAt against this value.
    /// </summary>
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
