using System.IO;

namespace FusePlayer.Services;

// Startup warming of library artwork: which images are decoded ahead of the first scroll, how
// the work yields to the user, and the cache it fills.

/// <summary>How much projected artwork the startup trim keeps.</summary>
internal static class BackdropCachePolicy
{
    /// <summary>The most recently used items whose artwork the startup trim never removes.</summary>
    internal const int BootstrapRecentItemCount = 24;
}

internal static class TmdbCacheService
{
    /// <summary>
    /// The one folder warmed thumbnails are prepared in: the library thumbnail store, shared by
    /// posters, backdrops and portraits.
    /// </summary>
    internal static string GetUnifiedWarmupCachePath() => LibraryThumbnailStore.DirectoryPath;
}

internal static class PosterArtworkLoader
{
    /// <summary>Decodes a local image at its own size into the artwork cache, off screen.</summary>
    internal static async Task WarmupAsync(string path)
    {
        if (File.Exists(path))
        {
            await ArtworkCacheService.Shared.LoadThumbnailAsync(path, 0, BackgroundWorkPriority.Offscreen, CancellationToken.None)
                .ConfigureAwait(false);
        }
    }
}

internal static class LibraryImageThumbnailService
{
    /// <summary>
    /// Decodes a local image at the given width into the artwork cache. A copy already prepared in
    /// cachePath at that width is read instead of the full-size original.
    /// </summary>
    internal static async Task WarmupAsync(string path, int decodePixelWidth, string cachePath)
    {
        if (!File.Exists(path))
        {
            return;
        }

        var prepared = LibraryThumbnailStore.GetExistingThumbnailPath(path, decodePixelWidth);
        var source = prepared is not null && File.Exists(prepared)
                     && prepared.StartsWith(cachePath, StringComparison.OrdinalIgnoreCase)
            ? prepared
            : path;
        await ArtworkCacheService.Shared.LoadThumbnailAsync(source, decodePixelWidth, BackgroundWorkPriority.Offscreen, CancellationToken.None)
            .ConfigureAwait(false);
    }
}

/// <summary>
/// Lets startup warming run only while the user leaves the shell alone: it starts once the
/// scheduler grants an idle window, and every item asks whether it must yield.
/// </summary>
internal static class StartupArtworkWarmupGate
{
    private static readonly TimeSpan QuietPeriod = TimeSpan.FromMilliseconds(1500);
    private static int _budget;
    private static int _total;
    // Cancelled until an idle window is granted, and again at the next user input.
    private static CancellationToken _idle = new(true);

    /// <summary>Announces a batch: at most requested of total items may be warmed in one go.</summary>
    internal static void RequestSync(int requested, int total)
    {
        _total = Math.Max(0, total);
        _budget = Math.Clamp(requested, 0, _total);
        _idle = new CancellationToken(true);
    }

    /// <summary>
    /// Waits for an idle window, polling the scheduler. Past the timeout without one, the batch
    /// stays closed: every item yields.
    /// </summary>
    internal static async Task WaitForStartAsync(TimeSpan timeout)
    {
        var deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        while (true)
        {
            if (BackgroundTaskScheduler.Shared.TryAcquireIdleMaintenance(QuietPeriod, out var idle))
            {
                _idle = idle;
                return;
            }

            if (Environment.TickCount64 >= deadline)
            {
                _idle = new CancellationToken(true);
                UiPerformanceTrace.Event("STARTUP_ARTWORK_WARMUP_DEFERRED", $"items={_total}");
                return;
            }

            await Task.Delay(200).ConfigureAwait(false);
        }
    }

    /// <summary>True when item index is beyond the batch or the user has interacted since the start.</summary>
    internal static bool ShouldYieldTo(int index) => index >= _budget || _idle.IsCancellationRequested;

    internal static void ReportCompleted(int completed)
    {
        UiPerformanceTrace.Event("STARTUP_ARTWORK_WARMUP_PROGRESS", $"completed={completed} budget={_budget} total={_total}");
    }
}

/// <summary>
/// Tracks the artwork the library has warmed, most recent first and kept across runs, for the
/// home's featured rotation to pick images that show without waiting.
/// </summary>
internal static class HeroCarouselService
{
    private const int Capacity = 256;
    private static readonly object Gate = new();
    private static readonly LinkedList<string> Recent = new();
    private static readonly Dictionary<string, LinkedListNode<string>> Nodes = new(StringComparer.OrdinalIgnoreCase);

    private static bool _restored;

    private static string StorePath => Path.Combine(QuabenorStoragePaths.CacheRoot, "warmed-artwork.json");

    internal static void ObserveArtwork(IEnumerable<string> paths)
    {
        string[] snapshot;
        lock (Gate)
        {
            Add(paths.Reverse());
            snapshot = Recent.ToArray();
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            File.WriteAllText(StorePath, System.Text.Json.JsonSerializer.Serialize(snapshot));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Reads back, once per run, the artwork warmed in earlier runs whose files still exist, so the
    /// tracker does not start empty.
    /// </summary>
    internal static void Restore()
    {
        lock (Gate)
        {
            if (_restored)
            {
                return;
            }

            _restored = true;
        }

        string[] saved;
        try
        {
            saved = File.Exists(StorePath)
                ? System.Text.Json.JsonSerializer.Deserialize<string[]>(File.ReadAllText(StorePath)) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            saved = [];
        }

        var existing = saved.Where(File.Exists).ToArray();
        lock (Gate)
        {
            // Oldest first, so the saved order (most recent first) is kept; artwork observed in
            // this run stays ahead of it.
            var current = Recent.ToArray();
            Recent.Clear();
            Nodes.Clear();
            Add(existing.Reverse());
            Add(current.Reverse());
        }
    }

    // Callers hold Gate. Each path becomes the most recent.
    private static void Add(IEnumerable<string> paths)
    {
        foreach (var path in paths.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            if (Nodes.Remove(path, out var node))
            {
                Recent.Remove(node);
            }

            Nodes[path] = Recent.AddFirst(path);
            if (Recent.Count > Capacity && Recent.Last is { } oldest)
            {
                Nodes.Remove(oldest.Value);
                Recent.RemoveLast();
            }
        }
    }

    internal static bool IsWarm(string path)
    {
        lock (Gate)
        {
            return Nodes.ContainsKey(path);
        }
    }
}
