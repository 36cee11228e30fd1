/*
 * Derives premium status, remaining seconds and a minutes label from the tier and usage.
 */
using System;

namespace LorviDex.Services.Subscription;

public record SubscriptionInfo(string Tier, int UsedSeconds, int LimitSeconds, DateTime ResetTime)
{
    public bool IsPremium => string.Equals(Tier, "premium", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Clamped at zero, so 700 used of 600 gives 0.
    /// </summary>
    public int RemainingSeconds => Math.Max(0, LimitSeconds - UsedSeconds);

    /// <summary>
    /// Integer division floors, so 90 seconds shows as 1 min.
    /// </summary>
    public string UsageText => $"{UsedSeconds / 60} / {LimitSeconds / 60} min";
}
