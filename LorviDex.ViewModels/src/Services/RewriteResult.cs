/*
 * Carries a rewrite outcome: a success flag, the rewritten text, and error text.
 */
namespace LorviDex.ViewModels.Services;

public class RewriteResult
{
    public bool Success { get; set; }
    public string? RewrittenText { get; set; }
    public string? Error { get; set; }
}
