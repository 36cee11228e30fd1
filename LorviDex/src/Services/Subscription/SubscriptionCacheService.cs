/*
 * Caches subscription info in memory with a time-to-live (five minutes by default) and mirrors it
 * to subscription-cache.json together with its fetch time. UpdateAsync stamps the current UTC
 * time, writes the file, then raises SubscriptionUpdated. LoadFromDiskAsync restores both the info
 * and its original fetch time, so older data loaded from disk reads as expired. Usage increments
 * change only the in-memory copy.
 */
using System.Text.Json;

namespace LorviDex.Services.Subscription;

public class SubscriptionCacheService
{
    private readonly string _cacheFilePath;
    private readonly TimeSpan _cacheTtl;
    private SubscriptionInfo? _cachedInfo;
    /// <summary>
    /// MinValue makes any info without a recorded fetch time count as expired.
    /// </summary>
    private DateTime _lastFetchTime = DateTime.MinValue;

    public event EventHandler<SubscriptionInfo>? SubscriptionUpdated;

    public SubscriptionCacheService(
        string appDataDirectory,
        TimeSpan? cacheTtl = null)
    {
        _cacheFilePath = Path.Combine(appDataDirectory, "subscription-cache.json");
        _cacheTtl = cacheTtl ?? TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// After the TTL passes this returns null, although the info is still held for
    /// IsUsingCachedData and the usage methods.
    /// </summary>
    public SubscriptionInfo? CachedInfo => IsCacheValid() ? _cachedInfo : null;

    public bool IsCacheValid()
    {
        if (_cachedInfo == null)
            return false;

        // With the default TTL, info fetched 4 minutes ago is valid and info fetched 6 minutes ago
        // is not.
        var elapsed = DateTime.UtcNow - _lastFetchTime;
        return elapsed < _cacheTtl;
    }

    /// <summary>
    /// True when info is held but expired, for example after loading an old cache file.
    /// </summary>
    public bool IsUsingCachedData => _cachedInfo != null && !IsCacheValid();

    public async Task UpdateAsync(SubscriptionInfo info)
    {
        _cachedInfo = info;
        _lastFetchTime = DateTime.UtcNow;

        await SaveToDiskAsync();

        // The event fires after the save is awaited, and it fires even when writing failed,
        // because save errors are swallowed.
        SubscriptionUpdated?.Invoke(this, info);
    }

    public async Task LoadFromDiskAsync()
    {
        try
        {
            if (File.Exists(_cacheFilePath))
            {
                var json = await File.ReadAllTextAsync(_cacheFilePath);
                var cached = JsonSerializer.Deserialize<SubscriptionCache>(json);

                if (cached != null)
                {
                    _cachedInfo = cached.Info;
                    // Keeping the stored fetch time makes the TTL count from the original fetch,
                    // not from the load.
                    _lastFetchTime = cached.FetchTime;
                }
            }
        }
        catch
        {
            // Ignore errors loading cache
        }
    }

    public void IncrementUsage(int seconds)
    {
        if (_cachedInfo != null)
        {
            // The record copy is neither saved nor restamped, so the file keeps the old usage.
            _cachedInfo = _cachedInfo with
            {
                UsedSeconds = _cachedInfo.UsedSeconds + seconds
            };
        }
    }

    public int GetRemainingSeconds()
    {
        if (_cachedInfo == null)
            return 0;

        // With a limit of 3600 and 4000 used, this returns 0 instead of -400.
        return Math.Max(0, _cachedInfo.LimitSeconds - _cachedInfo.UsedSeconds);
    }

    public double GetUsagePercentage()
    {
        if (_cachedInfo == null || _cachedInfo.LimitSeconds <= 0)
            return 0;

        // With 900 used of 3600, this gives 25; overuse is capped at 100.
        return Math.Min(100, (_cachedInfo.UsedSeconds / (double)_cachedInfo.LimitSeconds) * 100);
    }

    private async Task SaveToDiskAsync()
    {
        try
        {
            var directory = Path.GetDirectoryName(_cacheFilePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var cache = new SubscriptionCache
            {
                Info = _cachedInfo,
                FetchTime = _lastFetchTime
            };

            var json = JsonSerializer.Serialize(cache, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            await File.WriteAllTextAsync(_cacheFilePath, json);
        }
        catch
        {
            // Ignore save errors - cache is best effort
        }
    }

    private class SubscriptionCache
    {
        public SubscriptionInfo? Info { get; set; }
        public DateTime FetchTime { get; set; }
    }
}
