namespace LorviDex.ViewModels.Services;

/// <summary>
/// The account's subscription, usage and invite state as the backend reports it.
/// </summary>
public record SubscriptionStatus(string Tier, int UsedSeconds, int LimitSeconds)
{
    public string? InviteState { get; init; }
    public DateTime? TrialEndsAt { get; init; }
    public int InvitesRemaining { get; init; }
}

public interface ISubscriptionApiClient
{
    /// <summary>Null when the backend can't be reached or answers no status.</summary>
    Task<SubscriptionStatus?> GetSubscriptionStatusAsync();
}
