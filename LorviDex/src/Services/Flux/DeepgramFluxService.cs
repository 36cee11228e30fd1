/*
 * Streams microphone audio to a Flux speech-to-text WebSocket and turns its replies into events.
 * ConnectWithTokenAsync builds the query from the model settings and keyterms, subscribes to
 * messages and disconnections, then starts the socket. SendAudioChunkAsync forwards PCM only while
 * connected. OnMessage raises TranscriptReceived for each update and end of turn, plus
 * EndOfTurnDetected with averaged confidence and duration. The _closing flag, shared by the socket
 * callbacks and Dispose, makes a failed connect, a drop or a close end the session exactly once
 * and silences later disconnections.
 */
using System.Net.WebSockets;
using System.Text.Json;
using Websocket.Client;

namespace LorviDex.Services.Flux;

/// <summary>
/// Client of the Flux v2 listen protocol: linear16 16 kHz audio frames go out as binary
/// messages; TurnInfo messages come back, whose Update and EndOfTurn events carry the turn's
/// transcript, its words with confidences and its audio window. Keyterms ride as query
/// parameters; CloseStream ends the session.
/// </summary>
public sealed class DeepgramFluxService : IDeepgramFluxService
{
    private readonly Action<string> _log;
    private WebsocketClient? _client;
    private readonly List<IDisposable> _subscriptions = new();
    /// <summary>
    /// Set when the session ends by a failed connect, a drop or Dispose, and not cleared
    /// afterwards, so IsConnected stays false. It is volatile because socket callbacks read it on
    /// other threads.
    /// </summary>
    private volatile bool _closing;

    public event EventHandler<FluxTranscriptEventArgs>? TranscriptReceived;
    public event EventHandler<FluxEndOfTurnEventArgs>? EndOfTurnDetected;
    public event EventHandler<FluxConnectionEventArgs>? ConnectionStateChanged;

    public DeepgramFluxService(Action<string> log)
    {
        // A null logger becomes a no-op.
        _log = log ?? (_ => { });
    }

    public bool IsConnected => _client?.IsRunning == true && !_closing;

    public async Task<bool> ConnectWithTokenAsync(string token, string websocketUrl, IReadOnlyList<string>? keyterms)
    {
        // Keyterms are escaped one by one: ["Lorvi Dex", "API"] appends
        // "&keyterm=Lorvi%20Dex&keyterm=API".
        var query = "model=flux-general-en&encoding=linear16&sample_rate=16000"
            + string.Concat((keyterms ?? Array.Empty<string>()).Select(k => "&keyterm=" + Uri.EscapeDataString(k)));
        // Joins with & when the given URL already has a query.
        var url = new Uri(websocketUrl + (websocketUrl.Contains('?') ? "&" : "?") + query);

        ConnectionStateChanged?.Invoke(this, new FluxConnectionEventArgs(FluxConnectionState.Connecting));
        var client = new WebsocketClient(url, () =>
        {
            // The token goes in as a header on each socket the factory builds, not in the URL.
            var socket = new ClientWebSocket();
            socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
            return socket;
        })
        {
            // No automatic reconnect: a drop ends the session and is reported once as Error.
            IsReconnectionEnabled = false,
            ReconnectTimeout = null
        };
        // Subscribed before starting, so no early message or disconnection is missed.
        _subscriptions.Add(client.MessageReceived.Subscribe(OnMessage));
        _subscriptions.Add(client.DisconnectionHappened.Subscribe(OnDisconnected));
        _client = client;

        try
        {
            await client.StartOrFail();
            _log($"Connected to {url.GetLeftPart(UriPartial.Path)} with {keyterms?.Count ?? 0} keyterm(s)");
            ConnectionStateChanged?.Invoke(this, new FluxConnectionEventArgs(FluxConnectionState.Connected));
            return true;
        }
        catch (Exception ex)
        {
            _log($"Connection failed: {ex.Message}");
            // Marks the session closed, so any disconnection callback after the failed start
            // raises no second Error.
            _closing = true;
            ConnectionStateChanged?.Invoke(this, new FluxConnectionEventArgs(FluxConnectionState.Error, ex.Message));
            return false;
        }
    }

    public Task SendAudioChunkAsync(byte[] data, int count)
    {
        // Chunks outside a live session are dropped. Only the first count bytes are copied into a
        // fresh array, so the caller may reuse its buffer.
        if (IsConnected)
        {
            // Dispose on another thread may clear the client after the check.
            _client?.Send(data.AsSpan(0, count).ToArray());
        }
        return Task.CompletedTask;
    }

    private void OnMessage(ResponseMessage message)
    {
        // Binary and empty frames are ignored; only TurnInfo text messages with an Update or
        // EndOfTurn event raise anything.
        if (message.MessageType != WebSocketMessageType.Text || message.Text is null) return;
        try
        {
            using var doc = JsonDocument.Parse(message.Text);
            var root = doc.RootElement;
            if (Text(root, "type") != "TurnInfo") return;

            var transcript = Text(root, "transcript") ?? "";
            switch (Text(root, "event"))
            {
                case "Update":
                    TranscriptReceived?.Invoke(this, new FluxTranscriptEventArgs(transcript, false));
                    break;
                case "EndOfTurn":
                    // Averages only numeric confidences: words with 0.9, 0.7 and none average 0.8,
                    // and no numeric confidence gives 0.
                    var confidences = root.TryGetProperty("words", out var words) && words.ValueKind == JsonValueKind.Array
                        ? words.EnumerateArray()
                            .Where(w => w.TryGetProperty("confidence", out var c) && c.ValueKind == JsonValueKind.Number)
                            .Select(w => w.GetProperty("confidence").GetDouble()).ToList()
                        : new List<double>();
                    // Missing fields read as 0 and a negative span is clamped to 0; a window from
                    // 1.2 to 3.7 gives 2.5 seconds.
                    var duration = Number(root, "audio_window_end") - Number(root, "audio_window_start");
                    // The final transcript is raised before EndOfTurnDetected, so listeners see it
                    // marked final first.
                    TranscriptReceived?.Invoke(this, new FluxTranscriptEventArgs(transcript, true));
                    EndOfTurnDetected?.Invoke(this, new FluxEndOfTurnEventArgs(
                        transcript,
                        confidences.Count > 0 ? confidences.Average() : 0,
                        TimeSpan.FromSeconds(Math.Max(0, duration))));
                    break;
            }
        }
        catch (JsonException ex)
        {
            // A malformed message is logged and skipped.
            _log($"Unreadable message: {ex.Message}");
        }
    }

    private void OnDisconnected(DisconnectionInfo info)
    {
        // Reports at most once per session; after a failed connect or Dispose, a drop is not
        // reported.
        if (_closing) return;
        _closing = true;
        // Prefers the exception's message, then the close description, then the disconnection
        // type.
        var reason = info.Exception?.Message ?? info.CloseStatusDescription ?? info.Type.ToString();
        _log($"Socket dropped: {reason}");
        ConnectionStateChanged?.Invoke(this, new FluxConnectionEventArgs(FluxConnectionState.Error, reason));
    }

    private static string? Text(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static double Number(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    public void Dispose()
    {
        // The client is taken and cleared first, so a second Dispose returns at once and later
        // sends find no client.
        var client = _client;
        if (client == null) return;
        _client = null;
        // Read before _closing is set, so only a live session gets CloseStream and a normal close,
        // waited for at most one and two seconds.
        var wasOpen = client.IsRunning && !_closing;
        _closing = true;
        try
        {
            if (wasOpen)
            {
                client.SendInstant("{\"type\":\"CloseStream\"}").Wait(TimeSpan.FromSeconds(1));
                client.Stop(WebSocketCloseStatus.NormalClosure, "CloseStream").Wait(TimeSpan.FromSeconds(2));
            }
        }
        catch (Exception ex)
        {
            _log($"Close failed: {ex.Message}");
        }
        // Subscriptions are released before the client is disposed.
        foreach (var subscription in _subscriptions) subscription.Dispose();
        client.Dispose();
    }
}
