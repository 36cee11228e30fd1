// Stand-in for the LorviDex backend, which can't be reached from here. It serves every route the
// app calls, on loopback (default http://127.0.0.1:5080; --urls to change):
//  - transcription: /api/whisper runs Debian's pocketsphinx on the uploaded WAV; /api/clean drops
//    filler words and tidies spacing and capitals; subscription status; Flux session and usage;
//  - the Flux v2 listen socket (/v2/listen): linear16 16 kHz frames in, a turn ends after 0.8 s of
//    silence that follows speech (or on CloseStream), is transcribed with pocketsphinx and answered
//    with TurnInfo Update and EndOfTurn messages;
//  - the AI routes of LorviDexApiService, answering plain results computed from the request;
//  - the sign-in page (/auth/desktop), which redirects to the caller's loopback callback with
//    tokens it issues for a test account; the exchange token; the update feed (/updates/latest).
// Every /api call without a token it issued gets 401. The account answers tier "free" and invite
// state "waitlisted" until a test or a try sets it through the stand-in-only route /stub/account.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
var app = builder.Build();
app.UseWebSockets();

var state = new Account();
var accessTokens = new ConcurrentDictionary<string, bool>();
var fluxTokens = new ConcurrentDictionary<string, bool>();

string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
IResult Ok(object data) => Results.Json(new { success = true, data });
IResult Fail(int status, string error) => Results.Json(new { success = false, error }, statusCode: status);
string? Bearer(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") ? header["Bearer ".Length..] : null;
}

// Only the tokens this stand-in issued open the /api routes.
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/api") && !accessTokens.ContainsKey(Bearer(context.Request) ?? ""))
    {
        await Fail(401, "Unauthorized").ExecuteAsync(context);
        return;
    }
    await next();
});

app.MapGet("/auth/desktop", (string redirect_uri, string? state, HttpRequest request) =>
{
    if (!Uri.TryCreate(redirect_uri, UriKind.Absolute, out var redirect) || !redirect.IsLoopback)
        return Results.BadRequest("redirect_uri must point at this machine");
    var access = NewToken();
    accessTokens[access] = true;
    var query = $"access_token={access}&refresh_token={NewToken()}&expires_in=3600"
        + $"&email={Uri.EscapeDataString(Account.Email)}&name={Uri.EscapeDataString(Account.Name)}&state={Uri.EscapeDataString(state ?? "")}";
    return Results.Redirect($"{redirect_uri}{(redirect_uri.Contains('?') ? "&" : "?")}{query}");
});

app.MapPost("/api/whisper", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var file = form.Files.GetFile("file") ?? form.Files.FirstOrDefault();
    if (file == null) return Fail(400, "No audio file");
    var wav = Path.GetTempFileName();
    await using (var stream = File.Create(wav)) await file.CopyToAsync(stream);
    try
    {
        return Ok(new { text = string.Join(" ", Recognizer.Words(wav).Select(w => w.Word)) });
    }
    finally
    {
        File.Delete(wav);
    }
});

app.MapPost("/api/clean", async (HttpRequest request) =>
{
    var text = (await Body(request))["text"]?.GetValue<string>() ?? "";
    return Ok(new { cleaned_text = TextRules.Clean(text) });
});

app.MapGet("/api/subscription/status", () =>
{
    var usage = new { usedSeconds = state.UsedSeconds, limitSeconds = state.LimitSeconds, remainingSeconds = state.Remaining };
    return state.FlatUsage
        ? Ok(new { tier = state.Tier, used_seconds = state.UsedSeconds, limit_seconds = state.LimitSeconds, remaining_seconds = state.Remaining, inviteState = state.InviteState, trialEndsAt = state.TrialEndsAt, invitesRemaining = state.InvitesRemaining, email = Account.Email })
        : Ok(new { tier = state.Tier, usage, inviteState = state.InviteState, trialEndsAt = state.TrialEndsAt, invitesRemaining = state.InvitesRemaining, email = Account.Email });
});

app.MapPost("/api/flux/session", (HttpRequest request) =>
{
    var token = NewToken();
    fluxTokens[token] = true;
    var scheme = request.Scheme == "https" ? "wss" : "ws";
    return Ok(new { token, websocketUrl = $"{scheme}://{request.Host}/v2/listen", expiresIn = 600 });
});

app.MapPost("/api/flux/usage", async (HttpRequest request) =>
{
    var seconds = (await Body(request))["durationSeconds"]?.GetValue<double>() ?? 0;
    lock (state)
    {
        state.UsedSeconds += (int)Math.Ceiling(seconds);
        state.FluxSecondsReported += seconds;
    }
    return Ok(new { recorded_seconds = seconds, remaining_seconds = (double)state.Remaining });
});

app.MapPost("/api/tone/rewrite", async (HttpRequest request) =>
{
    var body = await Body(request);
    return Ok(new { rewrittenText = TextRules.Rewrite(Str(body, "text"), Str(body, "tonePrompt")) });
});

app.MapPost("/api/explain", async (HttpRequest request) =>
{
    var text = Str(await Body(request), "text");
    var words = TextRules.Words(text);
    return Ok(new { explanation = $"A passage of {words.Length} words that begins \"{string.Join(' ', words.Take(6))}\"." });
});

app.MapPost("/api/actions/suggest", async (HttpRequest request) =>
{
    var body = await Body(request);
    var text = Str(body, "text");
    var actions = new List<object>
    {
        new { id = "reply", label = "Reply", output = $"Thanks for your note about {string.Join(' ', TextRules.Words(text).Take(4))}." },
        new { id = "uppercase", label = "Uppercase", output = text.ToUpperInvariant() }
    };
    if (Str(body, "tonePrompt") is { Length: > 0 } tone)
        actions.Add(new { id = "tone", label = "Rewrite in tone", output = TextRules.Rewrite(text, tone) });
    return Ok(new { actions });
});

app.MapPost("/api/reply/generate", async (HttpRequest request) =>
{
    var body = await Body(request);
    return Ok(new { reply = $"{TextRules.Clean(Str(body, "instruction"))} (re: {string.Join(' ', TextRules.Words(Str(body, "originalText")).Take(5))})" });
});

app.MapPost("/api/transform", async (HttpRequest request) =>
{
    var body = await Body(request);
    return Ok(new { result = TextRules.Transform(Str(body, "text"), Str(body, "action"), Str(body, "instruction")) });
});

app.MapPost("/api/auth/exchange-token", () => Ok(new { token = NewToken() }));

app.MapGet("/updates/latest", () => Ok(new { latestVersion = state.LatestVersion, downloadUrl = state.DownloadUrl }));

app.Map("/v2/listen", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest) return Results.BadRequest();
    if (!fluxTokens.ContainsKey(Bearer(context.Request) ?? "")) return Results.Unauthorized();
    state.LastKeyterms = context.Request.Query["keyterm"].Select(k => k ?? "").ToArray();
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    await FluxSession.RunAsync(socket);
    return Results.Empty;
});

// Stand-in only: what tests and tries set and read.
app.MapPost("/stub/account", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (state)
    {
        if (body["tier"] is { } tier) state.Tier = tier.GetValue<string>();
        if (body["inviteState"] is { } invite) state.InviteState = invite.GetValue<string>();
        if (body["usedSeconds"] is { } used) state.UsedSeconds = used.GetValue<int>();
        if (body["limitSeconds"] is { } limit) state.LimitSeconds = limit.GetValue<int>();
        if (body["trialEndsAt"] is { } trial) state.TrialEndsAt = trial.GetValue<string>();
        if (body["invitesRemaining"] is { } invites) state.InvitesRemaining = invites.GetValue<int>();
        if (body["flatUsage"] is { } flat) state.FlatUsage = flat.GetValue<bool>();
        if (body["latestVersion"] is { } version) state.LatestVersion = version.GetValue<string>();
    }
    return Results.Json(state);
});
app.MapGet("/stub/account", () => Results.Json(state));

app.Run();

static async Task<JsonObject> Body(HttpRequest request)
{
    try { return await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject(); }
    catch (JsonException) { return new JsonObject(); }
}

static string Str(JsonObject body, string name) => body[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

class Account
{
    public const string Email = "tester@lorvidex.test";
    public const string Name = "Test User";
    public string Tier { get; set; } = "free";
    public string InviteState { get; set; } = "waitlisted";
    public int UsedSeconds { get; set; }
    public int LimitSeconds { get; set; } = 600;
    public int Remaining => Math.Max(0, LimitSeconds - UsedSeconds);
    public string? TrialEndsAt { get; set; }
    public int InvitesRemaining { get; set; }
    public bool FlatUsage { get; set; }
    public double FluxSecondsReported { get; set; }
    public string[] LastKeyterms { get; set; } = Array.Empty<string>();
    public string LatestVersion { get; set; } = "1.0.0";
    public string DownloadUrl => $"https://updates.example/LorviDex-{LatestVersion}.dmg";
}

static class TextRules
{
    private static readonly Regex Fillers = new(@"\b(um+|uh+|erm?|ah+|hmm+|you know|i mean)\b[,]?\s*", RegexOptions.IgnoreCase);
    private static readonly Regex Hedges = new(@"\b(just|maybe|i think|really|basically)\b\s*", RegexOptions.IgnoreCase);

    public static string[] Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Fillers out, single spaces, "i" capitalised, each sentence capitalised and ended.</summary>
    public static string Clean(string text)
    {
        var cleaned = Regex.Replace(Fillers.Replace(text, ""), @"\s+", " ").Trim();
        cleaned = Regex.Replace(cleaned, @"\bi\b", "I");
        cleaned = Regex.Replace(cleaned, @"(^|[.!?]\s+)([a-z])", m => m.Groups[1].Value + char.ToUpperInvariant(m.Groups[2].Value[0]));
        return cleaned.Length == 0 || ".!?".Contains(cleaned[^1]) ? cleaned : cleaned + ".";
    }

    /// <summary>The tone is the word after "sound" in the prompt (else its first word).</summary>
    public static string Rewrite(string text, string prompt)
    {
        var match = Regex.Match(prompt, @"sound\s+(\w+)", RegexOptions.IgnoreCase);
        var tone = (match.Success ? match.Groups[1].Value : Words(prompt).FirstOrDefault() ?? "neutral").ToLowerInvariant();
        var body = Clean(Hedges.Replace(text, ""));
        return tone switch
        {
            "friendly" => $"Hey! {body} Thanks so much!",
            "polite" => $"If you don't mind: {body}",
            "confident" => body.TrimEnd('.') + "!",
            _ => $"({tone}) {body}"
        };
    }

    public static string Transform(string text, string action, string instruction) => instruction.ToLowerInvariant() switch
    {
        var i when i.Contains("upper") => text.ToUpperInvariant(),
        var i when i.Contains("lower") => text.ToLowerInvariant(),
        var i when i.Contains("short") || i.Contains("summar") => Clean(string.Join(' ', Words(text).Take(8))),
        _ => $"{Clean(text)} [{action}: {instruction}]"
    };
}

static class Recognizer
{
    public record RecognizedWord(string Word, double Confidence);

    /// <summary>Runs pocketsphinx_continuous on a 16 kHz mono WAV and reads its timed word list.</summary>
    public static List<RecognizedWord> Words(string wavPath)
    {
        var start = new ProcessStartInfo("pocketsphinx_continuous")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var arg in new[] { "-infile", wavPath, "-time", "yes", "-logfn", "/dev/null" }) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        _ = process.StandardError.ReadToEndAsync();
        var words = new List<RecognizedWord>();
        string? line;
        while ((line = process.StandardOutput.ReadLine()) != null)
        {
            // Timed lines are "word start end confidence"; the plain hypothesis line is skipped.
            var parts = line.Split(' ');
            if (parts.Length != 4 || parts[0].StartsWith('<') || parts[0].StartsWith('[')
                || !double.TryParse(parts[3], System.Globalization.CultureInfo.InvariantCulture, out var confidence)
                || !double.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out _)) continue;
            words.Add(new RecognizedWord(Regex.Replace(parts[0], @"\(\d+\)$", ""), confidence));
        }
        process.WaitForExit();
        return words;
    }

    public static string WriteWav(byte[] pcm)
    {
        var path = Path.GetTempFileName();
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + pcm.Length);
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
        writer.Write(16000); writer.Write(32000); writer.Write((short)2); writer.Write((short)16);
        writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(pcm.Length); writer.Write(pcm);
        return path;
    }
}

static class FluxSession
{
    private const int BytesPerSecond = 32000;
    private const double SpeechRms = 200;

    public static async Task RunAsync(WebSocket socket)
    {
        var turn = new MemoryStream();
        double received = 0, turnStart = 0, silence = 0;
        bool speaking = false;
        int turnIndex = 0;
        var buffer = new byte[64 * 1024];

        async Task EndTurnAsync()
        {
            var wav = Recognizer.WriteWav(turn.ToArray());
            try
            {
                var words = Recognizer.Words(wav);
                var transcript = string.Join(" ", words.Select(w => w.Word));
                // end_of_turn_confidence is always 0.9 here, whereas Deepgram Flux reports a value
                // that its turn model computes for each turn.
                var info = new
                {
                    turn_index = turnIndex,
                    audio_window_start = turnStart,
                    audio_window_end = received,
                    transcript,
                    words = words.Select(w => new { word = w.Word, confidence = w.Confidence }),
                    end_of_turn_confidence = 0.9
                };
                // Only one Update is sent per turn, at its end, with the finished transcript;
                // Deepgram Flux sends Update messages repeatedly while a turn is still going.
                await Send(socket, new { type = "TurnInfo", @event = "Update", info.turn_index, info.audio_window_start, info.audio_window_end, info.transcript, info.words });
                await Send(socket, new { type = "TurnInfo", @event = "EndOfTurn", info.turn_index, info.audio_window_start, info.audio_window_end, info.transcript, info.words, info.end_of_turn_confidence });
            }
            finally
            {
                File.Delete(wav);
            }
            turnIndex++;
            turn.SetLength(0);
            speaking = false;
        }

        await Send(socket, new { type = "Connected", request_id = Guid.NewGuid() });
        while (socket.State == WebSocketState.Open)
        {
            WebSocketReceiveResult result;
            try { result = await socket.ReceiveAsync(buffer, CancellationToken.None); }
            catch (WebSocketException) { break; }
            if (result.MessageType == WebSocketMessageType.Close) break;
            if (result.MessageType == WebSocketMessageType.Text)
            {
                if (Encoding.UTF8.GetString(buffer, 0, result.Count).Contains("CloseStream"))
                {
                    if (speaking) await EndTurnAsync();
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "CloseStream", CancellationToken.None);
                    break;
                }
                continue;
            }

            var seconds = result.Count / (double)BytesPerSecond;
            var loud = Rms(buffer, result.Count) >= SpeechRms;
            if (!speaking && loud)
            {
                speaking = true;
                turnStart = received;
                silence = 0;
                await Send(socket, new { type = "TurnInfo", @event = "StartOfTurn", turn_index = turnIndex, audio_window_start = turnStart, audio_window_end = received, transcript = "", words = Array.Empty<object>() });
            }
            received += seconds;
            if (!speaking) continue;
            turn.Write(buffer, 0, result.Count);
            silence = loud ? 0 : silence + seconds;
            // The turn ends on a fixed quiet time, unlike Deepgram Flux, which judges the end of a
            // turn with a model.
            if (silence >= 0.8) await EndTurnAsync();
        }
    }

    private static double Rms(byte[] pcm, int count)
    {
        double sum = 0;
        for (int i = 0; i + 1 < count; i += 2) { double s = BitConverter.ToInt16(pcm, i); sum += s * s; }
        return count < 2 ? 0 : Math.Sqrt(sum / (count / 2));
    }

    private static Task Send(WebSocket socket, object message)
        => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
}
