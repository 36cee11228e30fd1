/*
 * Contract for asynchronously obtaining a FluxToken session, cancellable through the supplied
 * token.
 */
namespace LorviDex.Core.Services.Transcription;

public interface IFluxTokenSource
{
    Task<FluxToken> GetSessionAsync(CancellationToken cancellationToken);
}
