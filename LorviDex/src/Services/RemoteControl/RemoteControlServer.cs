/*
 * Start creates one HttpListener under _sync and launches an accept loop that hands each request
 * to its own thread-pool task; Stop closes that listener, which makes the loop return. A request
 * passes from HandleAsync, which builds a "METHOD /path" route string, to DispatchAsync, which
 * calls the matching controller member and reads a body through ReadAsync where the route needs
 * one. The result goes back to HandleAsync, which picks the status code and writes the object as
 * JSON. Start and Stop can be called repeatedly: a second Start while running does nothing, and
 * Start after Stop opens a fresh listener.
 */
using System.Net;
using System.Text.Json;
using LorviDex.Logging;
using LorviDex.Services.Controller;
using LorviDex.Services.Windowing;

namespace LorviDex.Services.RemoteControl;

/// <summary>
/// Local remote control: listens on 127.0.0.1:port.
/// </summary>
public interface IRemoteControlServer : IDisposable
{
    void Start();
    void Stop();
}

/// <summary>
/// JSON over HTTP on 127.0.0.1, one route per <see cref="ILorviDexController"/> member. Request
/// bodies are read into the classes of Requests.cs; results are written back as JSON. Unknown
/// routes answer 404 and unreadable bodies 400.
/// </summary>
public sealed class RemoteControlServer : IRemoteControlServer
{
    /// <summary>
    /// Web defaults read property names case-insensitively and write camelCase, so a body such as
    /// {"index":1} binds to Index.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly ILorviDexController _controller;
    private readonly int _port;
    private readonly ILogger? _logger;
    /// <summary>
    /// Guards _listener so concurrent Start and Stop calls never leave two listeners open.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Null while stopped; Start sets it and Stop clears it.
    /// </summary>
    private HttpListener? _listener;

    public RemoteControlServer(ILorviDexController controller, int port, ILogger? logger)
    {
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        _port = port;
        _logger = logger;
    }

    public void Start()
    {
        lock (_sync)
        {
            if (_listener != null) return;
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            // If the port is taken, Start throws before _listener is assigned, so it stays null
            // and a later Start can try again.
            listener.Start();
            _listener = listener;
            // The loop is not awaited and captures this listener rather than reading _listener, so
            // it ends with this listener alone.
            _ = AcceptLoopAsync(listener);
        }
        _logger?.Log($"[RemoteControl] Listening on 127.0.0.1:{_port}");
    }

    public void Stop()
    {
        lock (_sync)
        {
            // Closing sets IsListening to false and makes the pending GetContextAsync throw, which
            // the first catch in AcceptLoopAsync turns into a quiet return.
            _listener?.Close();
            _listener = null;
        }
    }

    public void Dispose() => Stop();

    private async Task AcceptLoopAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }
            catch (HttpListenerException)
            {
                // A listener error while still listening also ends the loop; since _listener stays
                // set, Start alone does nothing until Stop has run.
                return;
            }
            // Each request runs on its own task so a slow controller call does not hold up the
            // next accept; HandleAsync catches its own errors.
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        // Trailing slashes are trimmed, so "GET /status/" becomes "GET /status"; the root path
        // becomes "GET " and gets 404, and query strings are not part of AbsolutePath.
        var route = $"{request.HttpMethod} {request.Url?.AbsolutePath.TrimEnd('/')}";
        int status = 200;
        object? result;
        try
        {
            result = await DispatchAsync(route, request);
            if (result is null)
            {
                status = 404;
                result = new { success = false, message = $"No route {route}" };
            }
        }
        catch (JsonException ex)
        {
            // Covers unreadable bodies, a JSON null body and the missing-shortcuts check, all
            // answered 400.
            status = 400;
            result = new { success = false, message = $"Bad request body: {ex.Message}" };
        }
        catch (Exception ex)
        {
            _logger?.LogError($"[RemoteControl] {route} failed: {ex.Message}", ex);
            status = 500;
            result = new { success = false, message = ex.Message };
        }

        try
        {
            // result is non-null here because every branch above assigns it.
            var body = JsonSerializer.SerializeToUtf8Bytes(result, result.GetType(), JsonOptions);
            // Status and content type are set before the body is written, because the headers are
            // sent with the first write.
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
        catch (Exception ex)
        {
            // For example, a client that disconnected before the answer; the failure is only
            // logged.
            _logger?.LogWarning($"[RemoteControl] Could not answer {route}: {ex.Message}");
        }
    }

    /// <summary>Runs the controller member a route names; null for an unknown route.</summary>
    private async Task<object?> DispatchAsync(string route, HttpListenerRequest request)
    {
        switch (route)
        {
            case "GET /status": return await _controller.GetStatusAsync();
            case "GET /capabilities": return _controller.GetCapabilities();
            case "POST /start": return await _controller.StartTranscriptionAsync();
            case "POST /stop": return await _controller.StopTranscriptionAsync();
            case "POST /cancel": return await _controller.CancelTranscriptionAsync();
            case "POST /explain": return await _controller.ExplainSelectedTextAsync();
            case "GET /microphones": return _controller.GetMicrophones();
            case "POST /microphone":
                return _controller.SetMicrophone((await ReadAsync<MicrophoneRequest>(request)).Index);
            case "GET /shortcuts": return _controller.GetShortcuts();
            case "POST /shortcuts":
                // A body without shortcuts deserialises with Shortcuts null, which becomes a 400
                // through the JsonException.
                var shortcuts = (await ReadAsync<ShortcutsRequest>(request)).Shortcuts
                    ?? throw new JsonException("shortcuts is required");
                return _controller.SetShortcuts(shortcuts);
            case "POST /suggest-actions":
                var suggest = await ReadAsync<SuggestActionsRequest>(request);
                // Missing text becomes an empty string; the window fields are passed on as given,
                // null included.
                return await _controller.GetSuggestedActionsAsync(suggest.Text ?? "",
                    new WindowContext(suggest.ProcessName, suggest.WindowTitle));
            case "POST /generate-reply":
                var reply = await ReadAsync<GenerateReplyRequest>(request);
                return await _controller.GenerateReplyAsync(reply.OriginalText ?? "", reply.Instruction ?? "",
                    reply.ContextType ?? "", new WindowContext(reply.ProcessName, reply.WindowTitle));
            case "POST /settings/open": return _controller.OpenSettings();
            case "POST /remote-transcription/start": return await _controller.StartRemoteTranscriptionAsync();
            case "POST /remote-transcription/stop":
                var stop = await ReadAsync<RemoteTranscriptionStopRequest>(request);
                return await _controller.StopRemoteTranscriptionAsync(stop.SessionId ?? "", stop.Cancel);
            default: return null;
        }
    }

    private static async Task<T> ReadAsync<T>(HttpListenerRequest request)
    {
        // Decodes with the request's declared encoding; disposing the reader also disposes the
        // request's input stream.
        using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
        var json = await reader.ReadToEndAsync();
        // A body of JSON null deserialises to null and is turned into a 400; an empty body makes
        // Deserialize itself throw JsonException.
        return JsonSerializer.Deserialize<T>(json, JsonOptions) ?? throw new JsonException("A JSON object is required");
    }
}
