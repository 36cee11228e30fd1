/*
 * Tests the remote-control HTTP routes on a local port, served by a server that wraps the
 * controller from the app's container. Each test goes through the Call helper, which sends the
 * request, asserts the status code and parses the JSON reply. It covers recording start, stop and
 * cancel, microphones, shortcuts, remote transcription and error replies. One test starts the full
 * program and talks to its own remote-control address instead. Dispose stops the server and the
 * client.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using LorviDex.Platform.macOS.Services.Security;
using LorviDex.Services.Auth;
using LorviDex.Services.Controller;
using LorviDex.Services.RemoteControl;
using LorviDex.Tests.Support;
using AppHost = LorviDex.Avalonia.App;

namespace LorviDex.Tests.App;

/// <summary>
/// The remote-control routes over HTTP, driving the LorviDexController that App's container builds.
/// </summary>
[Collection(DesktopCollection.Name)]
public sealed class RemoteControlTests : IDisposable
{
    private readonly Desktop _desktop;
    private readonly RemoteControlServer _server;
    private readonly HttpClient _http;

    public RemoteControlTests(Desktop desktop)
    {
        _desktop = desktop;
        // A free port per test instance avoids clashing with the running program or another
        // server.
        var port = Desktop.FreePort();
        _server = new RemoteControlServer(AppHost.Services!.GetRequiredService<ILorviDexController>(), port, null);
        _server.Start();
        // Start is called on a server already started; if that second call threw, every test in
        // the class would fail in its constructor.
        _server.Start();
        _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
    }

    /// <summary>
    /// A string body is sent as is, so malformed JSON can be posted, and any other object is
    /// serialized as JSON. The reply is parsed for every status, so error replies must also carry a
    /// JSON body.
    /// </summary>
    private async Task<JsonNode> Call(string method, string path, object? body = null, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), path);
        if (body is string raw) request.Content = new StringContent(raw);
        else if (body != null) request.Content = JsonContent.Create(body);
        var response = await _http.SendAsync(request);
        Assert.Equal(expected, response.StatusCode);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    [AvaloniaFact]
    public async Task StartStopAndCancel_DriveARecording()
    {
        // Cancelling while idle is not an error, only a message.
        Assert.Equal("Nothing to cancel", (string)(await Call("POST", "/cancel"))["message"]!);
        Assert.Equal("recording", (string)(await Call("POST", "/start"))["status"]!);
        Assert.True((bool)(await Call("GET", "/status"))["recording"]!);
        // A second start while recording answers busy instead of starting again.
        Assert.Equal("busy", (string)(await Call("POST", "/start"))["status"]!);
        Assert.Equal("idle", (string)(await Call("POST", "/cancel"))["status"]!);

        Assert.True((bool)(await Call("POST", "/start"))["success"]!);
        // Records for a short while so the stop has audio to process.
        await Task.Delay(300);
        Assert.Equal("processing", (string)(await Call("POST", "/stop"))["status"]!);
        // The recording is silent, so processing ends on its own and the status returns to idle.
        await Desktop.WaitUntilAsync(async () => (string)(await Call("GET", "/status"))["status"]! == "idle", "the silent recording to finish");
        // With nothing recording, a second stop reports failure.
        Assert.False((bool)(await Call("POST", "/stop"))["success"]!);
    }

    [AvaloniaFact]
    public async Task MicrophonesAndSetMicrophone()
    {
        var microphones = (await Call("GET", "/microphones")).AsArray();
        // Exactly one device named lorvidex_mic must be listed; its reported index is what the set
        // call takes.
        var mic = Assert.Single(microphones, m => (string)m!["name"]! == "lorvidex_mic")!;
        var set = await Call("POST", "/microphone", new { index = (int)mic["index"]! });
        Assert.Equal("Microphone set to lorvidex_mic", (string)set["message"]!);
        // An index with no matching device is refused.
        Assert.False((bool)(await Call("POST", "/microphone", new { index = 42 }))["success"]!);
    }

    [AvaloniaFact]
    public async Task Shortcuts()
    {
        // The record shortcut reads back as text, while changing it over HTTP answers unsupported.
        Assert.Equal("Control, Alt+Space", (string)(await Call("GET", "/shortcuts"))["record"]!);
        var set = await Call("POST", "/shortcuts", new { shortcuts = new { record = "Control+R" } });
        Assert.Equal("unsupported", (string)set["status"]!);
    }

    [Fact]
    public async Task Program_OpenSettingsShowsOneSettingsWindow()
    {
        await new TokenRefreshService(new KeychainCredentialService()).StoreTokensAsync(_desktop.SignIn(), "r", 3600, null);
        using var remote = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:38450") };
        var app = _desktop.StartApp();
        try
        {
            // Waits until the started program answers as signed in, so the open requests are not
            // sent too early.
            await Desktop.WaitForSignedInProgramAsync(remote);
            for (int i = 0; i < 2; i++)
            {
                var opened = JsonNode.Parse(await (await remote.PostAsync("/settings/open", new StringContent(""))).Content.ReadAsStringAsync())!;
                Assert.True((bool)opened["success"]!);
                Desktop.WaitForWindow("LorviDex Settings");
            }
            // The anchored pattern matches only the exact title, so exactly one line of output
            // means one settings window.
            Assert.Single(Desktop.Run("xdotool", "search", "--name", "^LorviDex Settings$").Output.Trim().Split('\n'));
        }
        finally
        {
            Desktop.StopApp(app);
        }
    }

    [AvaloniaFact]
    public async Task RemoteTranscription_AnswersAsTheControllerSays()
    {
        Assert.False((bool)(await Call("POST", "/remote-transcription/start"))["success"]!);
        var stop = await Call("POST", "/remote-transcription/stop", new { sessionId = "s1", cancel = true });
        // The stop reply echoes the session id and the cancel flag sent in the body.
        Assert.Equal(("s1", true), ((string)stop["sessionId"]!, (bool)stop["cancelled"]!));
    }

    [AvaloniaFact]
    public async Task UnknownRoutesBadBodiesAndEmptyText()
    {
        await Call("GET", "/nope", expected: HttpStatusCode.NotFound);
        // A known path with the wrong method is also not found.
        await Call("GET", "/start", expected: HttpStatusCode.NotFound);
        await Call("POST", "/microphone", "{not json", HttpStatusCode.BadRequest);
        // Valid JSON without a shortcuts object is a bad request.
        await Call("POST", "/shortcuts", "{}", HttpStatusCode.BadRequest);
        // Whitespace-only text still answers 200, with the error in the body.
        Assert.Equal("Text is empty", (string)(await Call("POST", "/suggest-actions", new { text = " " }))["error"]!);
    }

    public void Dispose()
    {
        _server.Dispose();
        _http.Dispose();
    }
}
