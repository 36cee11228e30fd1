namespace LorviDex.Services.Tone
{
    /// <summary>
    /// Rewrites text in the tone a prompt describes.
    /// </summary>
    public interface IToneRewriterService
    {
        Task<ToneRewriteResult> RewriteAsync(string text, string tonePrompt, CancellationToken cancellationToken = default);
    }
}
