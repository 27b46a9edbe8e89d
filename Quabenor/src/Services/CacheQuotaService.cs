/*
 * Decides whether a new cache write fits within the active policy's size limit. It uses a byte
 * count of the images and thumbnails directories, held under one lock. The count is rescanned when
 * the cache root changes, when it is more than 30 seconds old, or after Invalidate. RecordWrite
 * adds known writes to the count between rescans.
 */
using System.IO;

namespace FusePlayer.Services;

internal static class CacheQuotaService
{
    private static readonly object Gate = new();
    private static string _measuredRoot = string.Empty;
    private static DateTime _measuredUtc;
    private static long _cachedBytes;

    internal static bool CanWrite(long estimatedBytes, bool protectedOwnedArtwork = false)
    {
        var limit = CacheProfileService.Current.MaxCacheBytes;
        // A write is always allowed without measuring when there is no limit, or when it is owned
        // artwork that the policy protects. It is also allowed when the scheduler's current
        // priority is not at or below Offscreen.
        if (limit is null || protectedOwnedArtwork && CacheProfileService.Current.ProtectOwnedMediaData
            || !BackgroundTaskScheduler.IsAtOrBelowPriority(BackgroundTaskScheduler.CurrentPriority, BackgroundWorkPriority.Offscreen)) return true;
        lock (Gate)
        {
            var root = QuabenorStoragePaths.CacheRoot;
            if (!string.Equals(root, _measuredRoot, StringComparison.OrdinalIgnoreCase)
                || DateTime.UtcNow - _measuredUtc > TimeSpan.FromSeconds(30))
            {
                _cachedBytes = Count(QuabenorStoragePaths.ImagesDirectory) + Count(QuabenorStoragePaths.ThumbnailsDirectory);
                _measuredRoot = root;
                _measuredUtc = DateTime.UtcNow;
            }
            // Requests count as at least one byte. With a 5 GiB limit and 100 bytes free, a
            // zero-byte request passes, but a 200-byte request is refused and traced.
            var allowed = _cachedBytes + Math.Max(estimatedBytes, 1) <= limit.Value;
            if (!allowed) BackgroundSchedulerTrace.Event("CACHE_QUOTA_DEFERRED", $"used={_cachedBytes} limit={limit} requested={estimatedBytes}");
            return allowed;
        }
    }

    internal static void RecordWrite(long bytes)
    {
        lock (Gate)
        {
            // Writes made after the root changed are ignored; the next CanWrite rescans the new
            // root anyway.
            if (string.Equals(_measuredRoot, QuabenorStoragePaths.CacheRoot, StringComparison.OrdinalIgnoreCase))
                _cachedBytes += Math.Max(0, bytes);
        }
    }

    internal static void Invalidate()
    {
        // MinValue makes the elapsed time exceed 30 seconds, which forces a rescan on the next
        // check.
        lock (Gate) _measuredUtc = DateTime.MinValue;
    }

    private static long Count(string directory)
    {
        if (!Directory.Exists(directory)) return 0;
        long total = 0;
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            // A file that vanishes or cannot be read is skipped, so the total can undercount.
            try { total += new FileInfo(file).Length; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return total;
    }
}
