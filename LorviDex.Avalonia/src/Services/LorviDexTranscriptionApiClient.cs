/*
 * Sends recorded audio, text and account queries to the LorviDex backend over one HttpClient, and
 * turns the JSON replies into strings or response objects. Each public call builds a request, adds
 * a bearer token through SetAuthHeaderAsync, sends it, and reads a JSON envelope whose "success"
 * flag and "data" object decide the outcome. TranscribeAsync first wraps raw PCM in an in-memory
 * WAV header and uploads it as multipart form data; it is the only call that rethrows errors. The
 * other calls fall back to the original text, null or a Success = false response. Subscription
 * data goes through the static ParseSubscriptionStatus and is then mapped to the interface's
 * SubscriptionStatus contract.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using LorviDex.Services.Auth;
using LorviDex.ViewModels.Services;

namespace LorviDex.Avalonia.Services;

/// <summary>
/// API client for LorviDex backend.
/// Implements the cloud transcription endpoints via Whisper AI.
/// </summary>
public class LorviDexTranscriptionApiClient : ITranscriptionApiClient, ISubscriptionApiClient, IDisposable
{
    /// <summary>
    /// The constructor passes this through BackendUrl.Resolve before using it as the base address,
    /// but the debug log there prints this constant, not the resolved value.
    /// </summary>
    private const string ApiBaseUrl = "https://transcribe-api.example";

    /// <summary>
    /// Owned by this instance and shared by every request; relative paths such as "/api/whisper"
    /// resolve against its BaseAddress, and Dispose releases it.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Supplies the access token for every request; when it yields null or empty, the request goes
    /// out with no Authorization header.
    /// </summary>
    private readonly TokenRefreshService _tokenService;
    private readonly ILogger<LorviDexTranscriptionApiClient>? _logger;

    /// <summary>
    /// Lets Dispose run its work only once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Constructs a new API client using the shared TokenRefreshService.
    /// </summary>
    public LorviDexTranscriptionApiClient(
        TokenRefreshService tokenService,
        ILogger<LorviDexTranscriptionApiClient>? logger = null)
    {
        // A missing token service is rejected here, so every later call can rely on it.
        _tokenService = tokenService ?? throw new ArgumentNullException(nameof(tokenService));
        _logger = logger;

        // The two-minute timeout covers every call, including large audio uploads; exceeding it
        // makes SendAsync throw TaskCanceledException, which each method's catch handles in its
        // own way.
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(LorviDex.Services.BackendUrl.Resolve(ApiBaseUrl)),
            Timeout = TimeSpan.FromMinutes(2)
        };

        _logger?.LogDebug("LorviDexTranscriptionApiClient initialized with base URL: {BaseUrl}", ApiBaseUrl);
    }

    /// <summary>
    /// Transcribes audio data using the LorviDex backend.
    /// </summary>
    /// <param name="audioData">Raw 16-bit PCM audio data</param>
    /// <param name="sampleRate">Sample rate in Hz</param>
    /// <returns>Transcribed text</returns>
    public async Task<string> TranscribeAsync(byte[] audioData, int sampleRate)
    {
        // Every failure (network, JSON parsing or a backend-reported error) is logged and then
        // rethrown unchanged, so callers must handle exceptions from this method.
        try
        {
            // A null audioData fails here with NullReferenceException, which the catch logs and
            // rethrows.
            _logger?.LogInformation("Starting transcription: {AudioSize} bytes at {SampleRate}Hz", audioData.Length, sampleRate);

            // Convert PCM to WAV for API
            var wavData = ConvertToWav(audioData, sampleRate);
            _logger?.LogDebug("Converted to WAV: {WavSize} bytes", wavData.Length);

            using var content = new MultipartFormDataContent();
            var byteContent = new ByteArrayContent(wavData);
            byteContent.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
            // Name and FileName carry embedded quotes so the header sends the quoted values for
            // the "file" field and the "recording.wav" filename.
            byteContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
            {
                Name = "\"file\"",
                FileName = "\"recording.wav\""
            };
            content.Add(byteContent);

            var request = new HttpRequestMessage(HttpMethod.Post, "/api/whisper")
            {
                Content = content
            };

            // Add auth header
            await SetAuthHeaderAsync(request);

            _logger?.LogDebug("Sending request to /api/whisper");

            // The HTTP status is not checked; the body is parsed whatever the status, so a
            // non-JSON error page makes JsonDocument.Parse throw.
            var response = await _httpClient.SendAsync(request);
            var responseJson = await response.Content.ReadAsStringAsync();
            _logger?.LogDebug("Response status: {StatusCode}", response.StatusCode);

            using var json = JsonDocument.Parse(responseJson);
            var root = json.RootElement;

            // GetBoolean throws InvalidOperationException if "success" is not a JSON boolean,
            // which ends in the catch.
            if (root.TryGetProperty("success", out var success) && success.GetBoolean() &&
                root.TryGetProperty("data", out var data))
            {
                // A missing or null "text" gives an empty string, so a successful reply without
                // text returns "" rather than failing.
                var text = data.TryGetProperty("text", out var textElem) ? textElem.GetString() ?? "" : "";
                _logger?.LogInformation("Transcription successful: {TextLength} chars", text.Length);
                return text;
            }
            else
            {
                // If "error" is present but JSON null, the thrown Exception gets a null message
                // and shows the framework's default text.
                var error = root.TryGetProperty("error", out var errElem) ? errElem.GetString() : "Transcription failed";
                _logger?.LogError("Transcription API error: {Error}", error);
                throw new Exception(error);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Transcription error: {Message}", ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Cleans text using AI filler removal and grammar fixing.
    /// </summary>
    public async Task<string> CleanTextAsync(string text)
    {
        // Best effort: every failure path returns the input text unchanged, so this method never
        // throws to its caller.
        try
        {
            _logger?.LogDebug("Cleaning text: {TextLength} chars", text.Length);

            // Serializes to a JSON object with a single "text" property holding the input.
            var content = new StringContent(
                JsonSerializer.Serialize(new { text }),
                Encoding.UTF8,
                "application/json");

            var request = new HttpRequestMessage(HttpMethod.Post, "/api/clean")
            {
                Content = content
            };

            await SetAuthHeaderAsync(request);

            var response = await _httpClient.SendAsync(request);
            var responseJson = await response.Content.ReadAsStringAsync();
            using var json = JsonDocument.Parse(responseJson);
            var root = json.RootElement;

            if (root.TryGetProperty("success", out var success) && success.GetBoolean() &&
                root.TryGetProperty("data", out var data))
            {
                // A reply without "cleaned_text" returns the original text; a cleaned_text holding
                // JSON null gives null here.
                var cleanedText = data.TryGetProperty("cleaned_text", out var cleaned) ? cleaned.GetString() : text;
                _logger?.LogDebug("Text cleaned: {OriginalLength} -> {CleanedLength} chars", text.Length, cleanedText?.Length ?? 0);
                return cleanedText!;
            }

            _logger?.LogWarning("Text cleaning returned no data, using original");
            return text;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Text cleaning failed, using original: {Message}", ex.Message);
            return text; // Return original on error
        }
    }

    /// <summary>
    /// Gets subscription status from the API.
    /// </summary>
    public async Task<SubscriptionStatusResponse?> GetSubscriptionStatusAsync()
    {
        // Returns null on a non-success status, a missing envelope or any exception, so callers
        // cannot tell these cases apart.
        try
        {
            _logger?.LogDebug("Fetching subscription status");

            var request = new HttpRequestMessage(HttpMethod.Get, "/api/subscription/status");
            await SetAuthHeaderAsync(request);

            var response = await _httpClient.SendAsync(request);

            // Unlike the other calls, this one checks the HTTP status before reading the body.
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning("Subscription status request failed: {StatusCode}", response.StatusCode);
                return null;
            }

            var subscriptionJson = await response.Content.ReadAsStringAsync();
            using var json = JsonDocument.Parse(subscriptionJson);
            var root = json.RootElement;

            if (!root.TryGetProperty("success", out var success) || !success.GetBoolean() ||
                !root.TryGetProperty("data", out var data))
            {
                _logger?.LogWarning("Subscription status response missing data");
                return null;
            }

            // The whole data payload is written to the log at information level.
            _logger?.LogInformation("Subscription data: {Data}", data.GetRawText());
            return ParseSubscriptionStatus(data);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Subscription status error: {Message}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Maps the backend's `data` payload to the subscription-status response.
    /// Snake-case property names are accepted as a reading fallback for usage values.
    /// </summary>
    public static SubscriptionStatusResponse? ParseSubscriptionStatus(JsonElement data)
    {
        // Tries the camelCase name, then the snake_case name; values that are not JSON numbers
        // count as absent. GetInt32 throws for numbers that are not whole or do not fit an int,
        // and that exception leaves this method.
        int ReadInt(JsonElement obj, string camel, string snake, int fallback)
        {
            if (obj.TryGetProperty(camel, out var v) && v.ValueKind == JsonValueKind.Number) return v.GetInt32();
            if (obj.TryGetProperty(snake, out v) && v.ValueKind == JsonValueKind.Number) return v.GetInt32();
            return fallback;
        }

        // Only JSON strings are read; null, numbers or other kinds count as absent and give null.
        string? ReadString(JsonElement obj, string name)
        {
            if (!obj.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return null;
            return v.GetString();
        }

        // Prefer the nested usage block, then fall back to the root object.
        var usageObj = data.TryGetProperty("usage", out var usage) ? usage : data;

        // Only the three usage numbers use the usage block and the snake_case fallback; tier,
        // inviteState, trialEndsAt and invitesRemaining are read from the root in camelCase only.
        // Example: {"tier":"pro","used_seconds":120} with no usage block gives Tier "pro",
        // UsedSeconds 120, LimitSeconds 600, RemainingSeconds 600, InviteState "waitlisted",
        // TrialEndsAt null and InvitesRemaining 0. The remaining default is not worked out as
        // limit minus used.
        return new SubscriptionStatusResponse
        {
            Tier = ReadString(data, "tier") ?? "free",
            UsedSeconds = ReadInt(usageObj, "usedSeconds", "used_seconds", 0),
            LimitSeconds = ReadInt(usageObj, "limitSeconds", "limit_seconds", 600),
            RemainingSeconds = ReadInt(usageObj, "remainingSeconds", "remaining_seconds", 600),
            InviteState = ReadString(data, "inviteState") ?? "waitlisted",
            TrialEndsAt = ReadString(data, "trialEndsAt"),
            InvitesRemaining = data.TryGetProperty("invitesRemaining", out var ic)
                && ic.ValueKind == JsonValueKind.Number ? ic.GetInt32() : 0
        };
    }

    /// <summary>
    /// ISubscriptionApiClient: converts the wire response to the canonical client contract.
    /// </summary>
    async Task<SubscriptionStatus?> ISubscriptionApiClient.GetSubscriptionStatusAsync()
    {
        // Reuses the public call, so its null-on-failure passes straight through.
        var wire = await GetSubscriptionStatusAsync();
        if (wire == null) return null;
        // With a null provider the current culture's formats apply; a null or unparsable value
        // gives null. A string with no offset is taken as UTC, one with an offset is converted to
        // UTC.
        DateTime? trialEndsAt = DateTime.TryParse(wire.TrialEndsAt, null,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
        // RemainingSeconds from the wire response is not carried into SubscriptionStatus; only
        // tier, used and limit go to the constructor.
        return new SubscriptionStatus(wire.Tier ?? "free", wire.UsedSeconds, wire.LimitSeconds)
        {
            InviteState = wire.InviteState,
            TrialEndsAt = trialEndsAt,
            InvitesRemaining = wire.InvitesRemaining
        };
    }

    /// <summary>
    /// Gets a Flux WebSocket session token and URL for real-time transcription.
    /// </summary>
    public async Task<FluxSessionResponse> GetFluxSessionAsync()
    {
        // Failures come back as Success = false with an Error message and are never thrown.
        try
        {
            _logger?.LogDebug("Requesting Flux session");

            var request = new HttpRequestMessage(HttpMethod.Post, "/api/flux/session");
            await SetAuthHeaderAsync(request);

            var response = await _httpClient.SendAsync(request);
            var responseJson = await response.Content.ReadAsStringAsync();
            _logger?.LogDebug("Flux session response received: {Length} chars", responseJson.Length);

            using var json = JsonDocument.Parse(responseJson);
            var root = json.RootElement;

            if (root.TryGetProperty("success", out var success) && success.GetBoolean() &&
                root.TryGetProperty("data", out var data))
            {
                // The token is read only as "token". The URL tries "websocketUrl" first; if that
                // key exists but holds JSON null, the result is null and "websocket_url" is not
                // tried. A non-string value makes GetString throw, and the catch turns that into a
                // failure response.
                var token = data.TryGetProperty("token", out var t) ? t.GetString() : null;
                var websocketUrl = data.TryGetProperty("websocketUrl", out var u) ? u.GetString() :
                                   data.TryGetProperty("websocket_url", out u) ? u.GetString() : null;

                _logger?.LogInformation("Flux session acquired: HasToken={HasToken}, HasUrl={HasUrl}",
                    !string.IsNullOrEmpty(token), !string.IsNullOrEmpty(websocketUrl));

                // Success is true even when the token or URL came back missing or null.
                return new FluxSessionResponse
                {
                    Success = true,
                    Token = token,
                    WebsocketUrl = websocketUrl
                };
            }

            var error = root.TryGetProperty("error", out var err) ? err.GetString() : "Failed to get Flux session";
            _logger?.LogWarning("Flux session request failed: {Error}", error);
            return new FluxSessionResponse { Success = false, Error = error };
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Flux session error: {Message}", ex.Message);
            return new FluxSessionResponse { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Reports Flux transcription usage to the server.
    /// </summary>
    public async Task<FluxUsageResponse> ReportFluxUsageAsync(double durationSeconds)
    {
        try
        {
            _logger?.LogDebug("Reporting Flux usage: {Duration}s", durationSeconds);

            // The request body uses camelCase "durationSeconds", while the reply fields below are
            // read in snake_case.
            var content = new StringContent(
                JsonSerializer.Serialize(new { durationSeconds }),
                Encoding.UTF8,
                "application/json");

            var request = new HttpRequestMessage(HttpMethod.Post, "/api/flux/usage")
            {
                Content = content
            };

            await SetAuthHeaderAsync(request);

            var response = await _httpClient.SendAsync(request);
            var responseJson = await response.Content.ReadAsStringAsync();
            using var json = JsonDocument.Parse(responseJson);
            var root = json.RootElement;

            if (root.TryGetProperty("success", out var success) && success.GetBoolean() &&
                root.TryGetProperty("data", out var data))
            {
                // Missing fields become 0; a value that is not a JSON number makes GetDouble
                // throw, and the catch turns that into a Success = false response.
                var result = new FluxUsageResponse
                {
                    Success = true,
                    RecordedSeconds = data.TryGetProperty("recorded_seconds", out var rs) ? rs.GetDouble() : 0,
                    RemainingSeconds = data.TryGetProperty("remaining_seconds", out var rem) ? rem.GetDouble() : 0
                };
                _logger?.LogInformation("Flux usage reported: {Recorded}s used, {Remaining}s remaining",
                    result.RecordedSeconds, result.RemainingSeconds);
                return result;
            }

            var error = root.TryGetProperty("error", out var err) ? err.GetString() : "Failed to report usage";
            _logger?.LogWarning("Flux usage report failed: {Error}", error);
            return new FluxUsageResponse { Success = false, Error = error };
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Flux usage report error: {Message}", ex.Message);
            return new FluxUsageResponse { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Must run before SendAsync because it sets the header on the request message itself; with an
    /// empty token the request is sent with no Authorization header.
    /// </summary>
    private async Task SetAuthHeaderAsync(HttpRequestMessage request)
    {
        // Delegate to TokenRefreshService for the current access token
        var token = await _tokenService.GetAccessTokenAsync();
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
    }

    /// <summary>
    /// Writes a 44-byte header for mono 16-bit PCM (BinaryWriter writes little-endian) followed by
    /// the samples. Example: one second at 16000 Hz is 32000 bytes of data, giving a RIFF size of
    /// 32036, a ByteRate of 32000 and a 32044-byte result.
    /// </summary>
    private static byte[] ConvertToWav(byte[] pcmData, int sampleRate)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);

        // WAV header
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        // RIFF chunk size is the total length minus the 8 bytes of "RIFF" and this field: 36
        // header bytes plus the data.
        writer.Write(36 + pcmData.Length);
        writer.Write(Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(Encoding.ASCII.GetBytes("fmt "));
        writer.Write(16); // Subchunk1Size
        writer.Write((short)1); // AudioFormat (PCM)
        writer.Write((short)1); // NumChannels (mono)
        writer.Write(sampleRate);
        // ByteRate = sampleRate × 1 channel × 2 bytes per sample.
        writer.Write(sampleRate * 2); // ByteRate
        writer.Write((short)2); // BlockAlign
        writer.Write((short)16); // BitsPerSample
        writer.Write(Encoding.ASCII.GetBytes("data"));
        // The data chunk size is the raw PCM length; the bytes are copied as given, with no check
        // of the sample format.
        writer.Write(pcmData.Length);
        writer.Write(pcmData);

        return stream.ToArray();
    }

    /// <summary>
    /// Only the HttpClient is released here; the token service is passed in and left alone, and
    /// later calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _httpClient?.Dispose();
    }
}
