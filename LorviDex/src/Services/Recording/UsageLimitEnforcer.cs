using LorviDex.Services.Subscription;

namespace LorviDex.Services.Recording;

/// <summary>
/// Enforces usage limits by integrating with SubscriptionCacheService.
/// Provides a simpler interface for checking limits and reporting usage.
/// </summary>
public class UsageLimitEnforcer
{
    private readonly SubscriptionCacheService _subscriptionCache;

    /// <summary>
    /// Event raised when usage limit is approaching.
    /// </summary>
    public event EventHandler<UsageLimitWarningEventArgs>? LimitWarning;

    /// <summary>
    /// Event raised when usage limit is reached.
    /// </summary>
    public event EventHandler? LimitExceeded;

    /// <summary>
    /// Gets or sets the threshold percentage for warnings.
    /// </summary>
    public int WarningThresholdPercent { get; set; } = 80;

    /// <summary>
    /// Creates a new usage limit enforcer.
    /// </summary>
    public UsageLimitEnforcer(SubscriptionCacheService subscriptionCache)
    {
        _subscriptionCache = subscriptionCache ?? throw new ArgumentNullException(nameof(subscriptionCache));
    }

    /// <summary>
    /// Checks if recording is allowed based on current usage.
    /// </summary>
    public bool CanStartRecording()
    {
        // Exactly zero remaining seconds blocks recording, matching ReportUsage, where zero counts
        // as exceeded.
        return _subscriptionCache.GetRemainingSeconds() > 0;
    }

    /// <summary>
    /// Gets a message to display when recording is blocked.
    /// </summary>
    public string GetLimitExceededMessage()
    {
        var info = _subscriptionCache.CachedInfo;
        if (info == null)
        {
            return "Unable to verify usage. Please check your internet connection.";
        }

        // Goes negative once ResetTime has passed with stale cache data; F0 rounds, so 0.4 hours
        // reads as "0 hours".
        var hoursUntilReset = (info.ResetTime - DateTime.UtcNow).TotalHours;

        if (info.IsPremium)
        {
            // Integer division drops partial minutes, so a 90-second limit shows as 1 minute.
            return $"You've used all {info.LimitSeconds / 60} minutes of your premium daily quota. Resets in {hoursUntilReset:F0} hours.";
        }

        return $"You've used all {info.LimitSeconds / 60} minutes of your free daily quota. Upgrade to Premium for more time, or wait {hoursUntilReset:F0} hours for reset.";
    }

    /// <summary>
    /// Reports usage and checks for warnings/limits.
    /// </summary>
    /// <param name="durationSeconds">The recording duration in seconds.</param>
    public void ReportUsage(int durationSeconds)
    {
        // Update local cache
        _subscriptionCache.IncrementUsage(durationSeconds);

        // Check thresholds
        var usagePercent = _subscriptionCache.GetUsagePercentage();
        var remaining = _subscriptionCache.GetRemainingSeconds();

        // Exceeded and warning are mutually exclusive; crossing 100% raises only LimitExceeded.
        if (remaining <= 0)
        {
            LimitExceeded?.Invoke(this, EventArgs.Empty);
        }
        else if (usagePercent >= WarningThresholdPercent)
        {
            var info = _subscriptionCache.CachedInfo;
            // A missing cache counts as not premium.
            LimitWarning?.Invoke(this, new UsageLimitWarningEventArgs(usagePercent, remaining, info?.IsPremium == true));
        }
    }

    /// <summary>
    /// Gets formatted time remaining for display.
    /// </summary>
    public string GetRemainingTimeText()
    {
        var remaining = _subscriptionCache.GetRemainingSeconds();
        if (remaining <= 0)
        {
            return "No time remaining";
        }

        // For example, 125 s gives "2 min 5 sec remaining", and 45 s gives "45 seconds remaining".
        var minutes = remaining / 60;
        var seconds = remaining % 60;

        if (minutes > 0)
        {
            return $"{minutes} min {seconds} sec remaining";
        }

        return $"{seconds} seconds remaining";
    }
}
