namespace LorviDex.Services.Tone
{
    /// <summary>
    /// Result of a tone-rewrite request.
    /// </summary>
    public sealed record ToneRewriteResult(bool Success, string? RewrittenText, string? Error);
}
