using System.Net;
using System.Net.Http;
using LorviDex.Logging;

namespace LorviDex.Services.Resilience;

/// <summary>
/// Retries HTTP sends that fail for reasons that may clear on their own.
/// </summary>
public static class HttpResilience
{
    /// <summary>Attempts in all, the first included.</summary>
    public const int MaxAttempts = 3;

    /// <summary>Delay before the first retry; it doubles before each later one.</summary>
    private static readonly TimeSpan BaseDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Sends, and sends again after a network error, a 429 or a 5xx, up to
    /// <see cref="MaxAttempts"/> times with a growing delay. Returns the last response; a network
    /// error on the last attempt is thrown. Cancellation is never retried.
    /// </summary>
    public static async Task<HttpResponseMessage> ExecuteWithRetryAsync(
        Func<CancellationToken, Task<HttpResponseMessage>> send,
        ILogger? logger,
        CancellationToken cancellationToken)
    {
        var delay = BaseDelay;
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                var response = await send(cancellationToken).ConfigureAwait(false);
                if (attempt == MaxAttempts || !IsTransient(response.StatusCode))
                {
                    return response;
                }
                logger?.Log($"[Http] Attempt {attempt} got {(int)response.StatusCode}, retrying in {delay.TotalMilliseconds} ms");
                response.Dispose();
            }
            catch (HttpRequestException ex) when (attempt < MaxAttempts)
            {
                logger?.Log($"[Http] Attempt {attempt} failed: {ex.Message}, retrying in {delay.TotalMilliseconds} ms");
            }

            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            delay *= 2;
        }
    }

    private static bool IsTransient(HttpStatusCode status)
        => status == HttpStatusCode.TooManyRequests || (int)status >= 500;
}
