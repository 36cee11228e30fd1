using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using LorviDex.Services;
using LorviDex.Services.Auth;
using LorviDex.ViewModels.Services;

namespace LorviDex.Platform.macOS.Services.Auth;

/// <summary>
/// Browser sign-in: opens the backend's sign-in page with a loopback redirect, waits for the
/// callback that carries the tokens, and stores them through <see cref="TokenRefreshService"/>.
/// </summary>
public class MacAuthService : IAuthService
{
    private const string ApiBaseUrl = "https://transcribe-api.example";

    private readonly TokenRefreshService _tokens;
    private readonly ILogger<MacAuthService>? _logger;

    public MacAuthService(TokenRefreshService tokens, ILogger<MacAuthService>? logger = null)
    {
        _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
        _logger = logger;
    }

    public async Task<AuthResult> LoginAsync(CancellationToken cancellationToken)
    {
        var port = FreeLoopbackPort();
        var redirect = $"http://127.0.0.1:{port}/callback/";
        var state = Guid.NewGuid().ToString("N");

        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        listener.Start();
        using var stop = cancellationToken.Register(listener.Stop);

        var signInUrl = $"{BackendUrl.Resolve(ApiBaseUrl)}/auth/desktop?redirect_uri={Uri.EscapeDataString(redirect)}&state={state}";
        _logger?.LogInformation("[Auth] Opening sign-in page {Url}", signInUrl);
        Process.Start(new ProcessStartInfo(signInUrl) { UseShellExecute = true });

        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }

            var query = context.Request.QueryString;
            if (query["state"] != state)
            {
                Respond(context, 400, "Unknown sign-in request.");
                continue;
            }

            var accessToken = query["access_token"];
            if (string.IsNullOrEmpty(accessToken))
            {
                var error = query["error"] ?? "Sign-in failed";
                Respond(context, 400, error);
                return new AuthResult { Success = false, Error = error };
            }

            var refreshToken = query["refresh_token"] ?? "";
            var email = query["email"];
            int.TryParse(query["expires_in"], out var expiresIn);
            await _tokens.StoreTokensAsync(accessToken, refreshToken, expiresIn > 0 ? expiresIn : 3600, email);
            Respond(context, 200, "Signed in to LorviDex. You can close this window.");

            return new AuthResult
            {
                Success = true,
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                Email = email,
                Name = query["name"]
            };
        }
    }

    private static void Respond(HttpListenerContext context, int status, string message)
    {
        var body = Encoding.UTF8.GetBytes($"<html><body><p>{WebUtility.HtmlEncode(message)}</p></body></html>");
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }

    private static int FreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
