/*
 * Contract for a disposable provider that hands out FluxToken values, refreshes them and reports
 * availability.
 */
namespace LorviDex.Core.Services.Transcription;

public interface IFluxConnectionManager : IAsyncDisposable
{
    Task<FluxToken> GetTokenAsync(CancellationToken cancellationToken);
    Task RefreshAsync(CancellationToken cancellationToken);
    bool IsTokenAvailable { get; }
}
