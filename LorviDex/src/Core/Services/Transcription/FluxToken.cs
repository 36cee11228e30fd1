namespace LorviDex.Core.Services.Transcription;

/// <summary>
/// WebSocket token issued by the LorviDex API gateway. Pass it when opening
/// the connection.
/// </summary>
/// <param name="Token">Bearer string. Opaque to the client.</param>
/// <param name="WebsocketUrl">
/// Fully-qualified <c>wss://…</c> URL the client must dial.
/// </param>
/// <param name="ExpiresAt">UTC timestamp after which the token is no longer valid.</param>
public sealed record FluxToken(string Token, string WebsocketUrl, DateTimeOffset ExpiresAt);
