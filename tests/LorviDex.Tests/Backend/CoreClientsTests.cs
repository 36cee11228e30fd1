/*
 * Tests the backend API client and the live transcription socket service against the desktop's
 * backend. The API test sends each kind of request once and checks the answer built from its
 * input. The socket tests get a session token from the backend through FluxSessionAsync, then
 * stream speech followed by silence, or connect with a bad token.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using LorviDex.Services.Auth;
using LorviDex.Services.Flux;
using LorviDex.Services.Windowing;
using LorviDex.Tests.Support;

namespace LorviDex.Tests.Backend;

[Collection(DesktopCollection.Name)]
public class CoreClientsTests
{
    private readonly Desktop _desktop;

    public CoreClientsTests(Desktop desktop) => _desktop = desktop;

    [Fact]
    public async Task ApiService_AnswersFromTheRequest()
    {
        var token = _desktop.SignIn();
        // The client reads its access token through this delegate on each call.
        var api = new LorviDexApiService(() => token, null);

        var rewrite = await api.ToneRewriteAsync("um i think this is wrong", "Rewrite the text to sound friendly", default);
        Assert.Equal("Hey! This is wrong. Thanks so much!", rewrite.RewrittenText);

        var explain = await api.ExplainTextAsync("Ship the release on Friday");
        Assert.True(explain.Success);
        Assert.Contains("5 words", explain.Explanation);

        // The window context and tone prompt travel with the text; the second of the three actions
        // returns the text in upper case.
        var actions = await api.SuggestActionsAsync("can you send the report", new WindowContext("mail", "Inbox"), tonePrompt: "sound confident");
        Assert.Equal(new[] { "reply", "uppercase", "tone" }, actions.Actions.Select(a => a.Id));
        Assert.Equal("CAN YOU SEND THE REPORT", actions.Actions[1].Output);

        var reply = await api.GenerateReplyAsync("Lunch tomorrow?", "say yes", "email", null);
        Assert.Equal("Say yes. (re: Lunch tomorrow?)", reply.Reply);

        var transform = await api.TransformTextAsync("Make Me Loud", "custom", instruction: "uppercase it");
        Assert.Equal("MAKE ME LOUD", transform.Result);

        // The exchange token only has to be non-empty.
        Assert.False(string.IsNullOrEmpty(await api.RequestExchangeTokenAsync()));
    }

    [Fact]
    public async Task Flux_ReportsTheEndOfASpokenTurn()
    {
        var session = await FluxSessionAsync(_desktop.SignIn());
        using var flux = new DeepgramFluxService(_ => { });
        var ended = new TaskCompletionSource<FluxEndOfTurnEventArgs>();
        var finals = new List<string>();
        flux.EndOfTurnDetected += (_, e) => ended.TrySetResult(e);
        flux.TranscriptReceived += (_, e) => { if (e.IsFinal) finals.Add(e.Transcript); };

        // The key terms are sent when connecting; the backend records them, and the test reads
        // them back from the account at the end.
        Assert.True(await flux.ConnectWithTokenAsync(session.Token, session.Url, new[] { "LorviDex", "Kubernetes" }));
        Assert.True(flux.IsConnected);
        var speech = _desktop.Speech("well this is a test");
        // Speech is 16-bit audio at 32000 bytes per second, so the 64000 zero bytes appended are
        // two seconds of silence that let the turn end.
        var audio = speech.Concat(new byte[32000 * 2]).ToArray();
        // Sends 2048-byte chunks; the last one is shorter, for example 368 bytes when the audio is
        // 70000 bytes long.
        for (int i = 0; i < audio.Length; i += 2048)
            await flux.SendAudioChunkAsync(audio[i..Math.Min(audio.Length, i + 2048)], Math.Min(2048, audio.Length - i));

        var turn = await ended.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.False(string.IsNullOrWhiteSpace(turn.FullTranscript));
        // One turn gives exactly one final transcript, equal to the turn's full text.
        Assert.Equal(turn.FullTranscript, Assert.Single(finals));
        Assert.InRange(turn.AverageConfidence, 0.01, 1);
        // For two seconds of speech, the turn must last between 1 and 3 seconds.
        Assert.InRange(turn.TurnDuration.TotalSeconds, speech.Length / 32000.0 * 0.5, speech.Length / 32000.0 + 1);
        Assert.Equal(new[] { "LorviDex", "Kubernetes" }, _desktop.Account()["lastKeyterms"]!.AsArray().Select(k => (string)k!));
    }

    [Fact]
    public async Task Flux_RefusedConnectionReportsAnError()
    {
        var session = await FluxSessionAsync(_desktop.SignIn());
        using var flux = new DeepgramFluxService(_ => { });
        FluxConnectionEventArgs? last = null;
        flux.ConnectionStateChanged += (_, e) => last = e;

        // A token the backend does not accept makes the connect return false and raises an error
        // state.
        Assert.False(await flux.ConnectWithTokenAsync("not-a-session", session.Url, null));
        Assert.Equal(FluxConnectionState.Error, last?.State);
        Assert.False(flux.IsConnected);
    }

    /// <summary>
    /// Asks the backend for a session with a bearer token and returns the token and socket URL
    /// found under its data object.
    /// </summary>
    private async Task<(string Token, string Url)> FluxSessionAsync(string accessToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/flux/session");
        request.Headers.Authorization = new("Bearer", accessToken);
        var data = (await (await _desktop.Api.SendAsync(request)).Content.ReadFromJsonAsync<JsonObject>())!["data"]!;
        return ((string)data["token"]!, (string)data["websocketUrl"]!);
    }
}
