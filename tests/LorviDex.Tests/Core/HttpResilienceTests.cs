/*
 * Tests the retry helper by feeding it a scripted list of outcomes, where each outcome is a status
 * code to return or an exception to throw. Run counts the calls and returns the final response,
 * which is used to check retries, stopping at a client error, and behaviour after the last
 * attempt.
 */
using System.Net;
using LorviDex.Services.Resilience;

namespace LorviDex.Tests.Core;

public class HttpResilienceTests
{
    private static async Task<(HttpResponseMessage Response, int Calls)> Run(params object[] outcomes)
    {
        int calls = 0;
        var response = await HttpResilience.ExecuteWithRetryAsync(_ =>
        {
            // Calls past the end of the list repeat the last outcome.
            var outcome = outcomes[Math.Min(calls++, outcomes.Length - 1)];
            if (outcome is Exception ex) throw ex;
            return Task.FromResult(new HttpResponseMessage((HttpStatusCode)outcome));
        }, null, CancellationToken.None);
        return (response, calls);
    }

    [Fact]
    public async Task TransientFailuresAreRetriedUntilASuccess()
    {
        var (response, calls) = await Run(new HttpRequestException("down"), 503, 200);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(3, calls);
    }

    [Fact]
    public async Task ClientErrorsAreNotRetried()
    {
        var (response, calls) = await Run(400, 200);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(1, calls);
    }

    [Fact]
    public async Task AfterTheLastAttemptTheLastResponseIsReturnedOrTheErrorThrown()
    {
        // 429, 500 and 502 are each retried. The call count equals MaxAttempts, and the 502
        // returned is the third outcome, so the 200 is never reached.
        var (response, calls) = await Run(429, 500, 502, 200);
        Assert.Equal(HttpStatusCode.BadGateway, response.StatusCode);
        Assert.Equal(HttpResilience.MaxAttempts, calls);

        // A failure that repeats on every attempt is rethrown after the last one.
        await Assert.ThrowsAsync<HttpRequestException>(() => Run(new HttpRequestException("down")));
    }
}
