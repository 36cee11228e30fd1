using Microsoft.Extensions.Logging;

namespace LorviDex.Core.Services.Transcription;

/// <summary>
/// Default <see cref="IFluxConnectionManager"/>: caches one <see cref="FluxToken"/>
/// until it expires, refetches transparently on demand.
/// </summary>
public sealed class FluxConnectionManager : IFluxConnectionManager, IAsyncDisposable, IDisposable
{
    private readonly IFluxTokenSource _source;
    private readonly IClock _clock;
    private readonly ILogger<FluxConnectionManager>? _logger;
    /// <summary>
    /// SemaphoreSlim rather than lock, because the token fetch is awaited while the gate is held.
    /// It also serializes the GetTokenAsync slow path with RefreshAsync.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Written only while _lock is held, but read without it on the fast paths. Readers see either
    /// the old token or the new one.
    /// </summary>
    private FluxToken? _cached;

    public FluxConnectionManager(
        IFluxTokenSource source,
        IClock clock,
        ILogger<FluxConnectionManager>? logger = null)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _logger = logger;
    }

    /// <inheritdoc />
    public bool IsTokenAvailable
    {
        get
        {
            var t = _cached;
            // Copying the field to a local first means the null check and the ExpiresAt read use
            // the same token, even if a refresh swaps _cached in between.
            return t is not null && t.ExpiresAt > _clock.UtcNow;
        }
    }

    /// <inheritdoc />
    public async Task<FluxToken> GetTokenAsync(CancellationToken cancellationToken)
    {
        // Fast path — already cached and still valid.
        var current = _cached;
        // The comparison is strict, so a token whose ExpiresAt equals the current time already
        // counts as expired.
        if (current is not null && current.ExpiresAt > _clock.UtcNow)
        {
            return current;
        }

        // Slow path — fetch under lock so concurrent callers share one fetch.
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Re-check in case another caller refreshed while we waited.
            current = _cached;
            if (current is not null && current.ExpiresAt > _clock.UtcNow)
            {
                return current;
            }

            // If the fetch throws or is cancelled, _cached keeps its previous value and the
            // finally still releases the gate.
            var fresh = await _source.GetSessionAsync(cancellationToken).ConfigureAwait(false);
            _cached = fresh;
            _logger?.LogInformation("Flux token cached, expires at {ExpiresAt}", fresh.ExpiresAt);
            return fresh;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Always fetches, even while the cached token is still valid. There is no re-check
            // here, unlike GetTokenAsync.
            var fresh = await _source.GetSessionAsync(cancellationToken).ConfigureAwait(false);
            _cached = fresh;
            _logger?.LogInformation("Flux token refreshed, expires at {ExpiresAt}", fresh.ExpiresAt);
        }
        finally
        {
            _lock.Release();
        }
    }

    public void Dispose()
    {
        // After this, WaitAsync throws ObjectDisposedException. The fast path in GetTokenAsync can
        // still return a cached, unexpired token.
        _lock.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// Payload for <see cref="ITranscriptionService.Final"/>. Empty <see cref="Transcript"/>
/// means the service observed speaker release but no final landed (Flux
/// finalization timeout in v1). The caller decides whether to inject empty
/// text or treat it as a "skipped" outcome.
/// </summary>
public sealed class FluxFinalEventArgs : EventArgs
{
    public string Transcript { get; }

    public FluxFinalEventArgs(string transcript) => Transcript = transcript;
}
