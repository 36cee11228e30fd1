/*
 * Plain data classes describing subscription usage and quota, a session token with a socket
 * address, and recorded against remaining usage for that session, each with success and error
 * fields where present.
 */
using System;

namespace LorviDex.Avalonia.Services
{
    /// <summary>
    /// Subscription status response.
    /// </summary>
    public class SubscriptionStatusResponse
    {
        public string? Tier { get; set; }
        public int UsedSeconds { get; set; }
        public int LimitSeconds { get; set; }
        public int RemainingSeconds { get; set; }
        public string? TrialEndsAt { get; set; }
        /// <summary>
        /// Defaults to "waitlisted" when no value is assigned.
        /// </summary>
        public string InviteState { get; set; } = "waitlisted";
        public int InvitesRemaining { get; set; }

        /// <summary>
        /// Case-insensitive, so "Premium" counts; a null or other tier is false.
        /// </summary>
        public bool IsPremium => string.Equals(Tier, "premium", StringComparison.OrdinalIgnoreCase);
    }

    public class FluxSessionResponse
    {
        public bool Success { get; set; }
        public string? Token { get; set; }
        public string? WebsocketUrl { get; set; }
        public string? Error { get; set; }
    }

    public class FluxUsageResponse
    {
        public bool Success { get; set; }
        public double RecordedSeconds { get; set; }
        public double RemainingSeconds { get; set; }
        public string? Error { get; set; }
    }
}
