/*
 * Sends each AI and account request as a JSON POST through one private method, PostAsync. It
 * serializes the body, fetches the bearer token, posts through HttpResilience and unwraps the
 * response envelope into either a data element or an error text. Each public method then reads its
 * field from the data element and wraps the outcome in its result type. Callers therefore get
 * failures as Success false with an Error rather than as exceptions, except for a cancellation
 * requested through the passed token.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using LorviDex.Logging;
using LorviDex.Services.Resilience;
using LorviDex.Services.Tone;
using LorviDex.Services.Windowing;

namespace LorviDex.Services.Auth;

/// <summary>
/// Client of the LorviDex backend's AI and account endpoints. Every response is the envelope
/// <c>{success, data, error}</c>; requests carry the bearer token from the token source.
/// </summary>
public class LorviDexApiService
{
    /// <summary>
    /// Passed through BackendUrl.Resolve, which replaces it with LORVIDEX_API_URL when that
    /// variable is set.
    /// </summary>
    private const string ApiBaseUrl = "https://transcribe-api.example";

    /// <summary>
    /// Web defaults: camelCase property names when writing the anonymous bodies, and
    /// case-insensitive matching when reading SuggestedAction.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly Func<string?> _tokenSource;
    private readonly ILogger? _logger;
    private readonly HttpClient _httpClient;

    public LorviDexApiService(Func<string?> tokenSource, ILogger? logger)
    {
        _tokenSource = tokenSource ?? throw new ArgumentNullException(nameof(tokenSource));
        _logger = logger;
        // One client per instance; the one-minute timeout covers each send.
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(BackendUrl.Resolve(ApiBaseUrl)),
            Timeout = TimeSpan.FromMinutes(1)
        };
    }

    public async Task<ToneRewriteResult> ToneRewriteAsync(string text, string prompt, CancellationToken cancellationToken)
    {
        var (data, error) = await PostAsync("/api/tone/rewrite", new { text, tonePrompt = prompt }, cancellationToken);
        var rewritten = data is { } d ? ReadString(d, "rewrittenText") : null;
        // A success envelope with a blank rewrittenText still counts as a failure; without a
        // server error, the message is the fixed fallback.
        return string.IsNullOrWhiteSpace(rewritten)
            ? new ToneRewriteResult(false, null, error ?? "No rewritten text generated")
            : new ToneRewriteResult(true, rewritten, null);
    }

    public async Task<ExplainResult> ExplainTextAsync(string text)
    {
        var (data, error) = await PostAsync("/api/explain", new { text }, CancellationToken.None);
        // Success follows the envelope alone, so it can be true with a null Explanation when the
        // field is missing or not a string; the reply and transform results below behave the same
        // way.
        return new ExplainResult
        {
            Success = data != null,
            Explanation = data is { } d ? ReadString(d, "explanation") : null,
            Error = error
        };
    }

    public async Task<ActionSuggestionResult> SuggestActionsAsync(string text, WindowContext? windowContext = null, string? tonePrompt = null)
    {
        var (data, error) = await PostAsync("/api/actions/suggest", new
        {
            text,
            processName = windowContext?.ProcessName,
            windowTitle = windowContext?.WindowTitle,
            tonePrompt
        }, CancellationToken.None);
        if (data is not { } d)
        {
            return new ActionSuggestionResult { Success = false, Error = error };
        }
        // A missing or non-array actions field gives an empty list, still with Success true.
        var actions = d.TryGetProperty("actions", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.Deserialize<List<SuggestedAction>>(JsonOptions) ?? new()
            : new List<SuggestedAction>();
        return new ActionSuggestionResult { Success = true, Actions = actions };
    }

    public async Task<GeneratedReplyResult> GenerateReplyAsync(string originalText, string instruction, string contextType, WindowContext? windowContext)
    {
        var (data, error) = await PostAsync("/api/reply/generate", new
        {
            originalText,
            instruction,
            contextType,
            processName = windowContext?.ProcessName,
            windowTitle = windowContext?.WindowTitle
        }, CancellationToken.None);
        return new GeneratedReplyResult
        {
            Success = data != null,
            Reply = data is { } d ? ReadString(d, "reply") : null,
            Error = error
        };
    }

    public async Task<TransformTextResult> TransformTextAsync(string text, string action, string? instruction = null)
    {
        var (data, error) = await PostAsync("/api/transform", new { text, action, instruction }, CancellationToken.None);
        return new TransformTextResult
        {
            Success = data != null,
            Result = data is { } d ? ReadString(d, "result") : null,
            Error = error
        };
    }

    /// <summary>
    /// A short-lived token that signs the web account in as this user; null on any failure.
    /// </summary>
    public async Task<string?> RequestExchangeTokenAsync()
    {
        // The error text is dropped, so callers only ever see null on failure.
        var (data, _) = await PostAsync("/api/auth/exchange-token", new { }, CancellationToken.None);
        return data is { } d ? ReadString(d, "token") : null;
    }

    /// <summary>
    /// Posts JSON and unwraps the envelope: the data element on success, else the error text.
    /// Network and parse failures come back as an error, never as an exception.
    /// </summary>
    private async Task<(JsonElement? Data, string? Error)> PostAsync(string path, object body, CancellationToken cancellationToken)
    {
        try
        {
            var json = JsonSerializer.Serialize(body, JsonOptions);
            // Read once on a pool thread, so the same token and JSON serve any attempt the retry
            // helper makes.
            var token = await Task.Run(_tokenSource, cancellationToken);
            using var response = await HttpResilience.ExecuteWithRetryAsync(async ct =>
            {
                // A new request message for each attempt, since HttpClient does not send the same
                // message twice.
                var request = new HttpRequestMessage(HttpMethod.Post, path)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }
                return await _httpClient.SendAsync(request, ct);
            }, _logger, cancellationToken);

            var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
            // A non-JSON body throws here and comes back through the catch as an error.
            using var doc = JsonDocument.Parse(responseJson);
            var root = doc.RootElement;
            // Only a literal true success with a data field counts. For example,
            // {"success":false,"error":"x"} gives (null, "x"), and a 500 with no error string
            // gives "Request failed: 500".
            if (root.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.True
                && root.TryGetProperty("data", out var data))
            {
                // Cloned because the document, and every element read from it, is disposed when
                // the method returns.
                return (data.Clone(), null);
            }
            var error = ReadString(root, "error") ?? $"Request failed: {(int)response.StatusCode}";
            _logger?.Log($"[Api] {path} failed: {error}");
            return (null, error);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter lets a cancellation the caller requested propagate; any other exception,
            // including a timeout's cancellation, becomes an error here. Calls made with
            // CancellationToken.None never propagate one.
            _logger?.Log($"[Api] {path} error: {ex.Message}");
            return (null, ex.Message);
        }
    }

    /// <summary>
    /// Null when obj is not an object, or when the field is missing or not a string, such as
    /// "token": 5.
    /// </summary>
    private static string? ReadString(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
