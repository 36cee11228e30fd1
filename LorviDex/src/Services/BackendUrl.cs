namespace LorviDex.Services;

/// <summary>
/// The one setting that points every backend call (transcription, AI, sign-in, updates) at
/// another server: the environment variable LORVIDEX_API_URL. Unset, each caller's own URL
/// stands.
/// </summary>
public static class BackendUrl
{
    public const string EnvironmentVariable = "LORVIDEX_API_URL";

    public static string Resolve(string namedUrl)
    {
        var overridden = Environment.GetEnvironmentVariable(EnvironmentVariable);
        return string.IsNullOrWhiteSpace(overridden) ? namedUrl : overridden.TrimEnd('/');
    }
}
