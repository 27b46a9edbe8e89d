using System.IO;
using System.Text.Json;

namespace FusePlayer.Services;

/// <summary>
/// Moves of the cache folder. A move is journalled in the data root before it starts and the
/// journal is removed when it ends, so a journal left behind marks an interrupted move that can
/// be resumed: the files still missing at the target are copied, the cache preference points
/// at the target, the catalogue's artwork paths name the target's copies, and the source copies
/// are removed.
/// </summary>
internal sealed class QuabenorStorageManagerService(BackgroundTaskScheduler scheduler, MediaRepository repository)
{
    internal sealed record PendingCacheMove(string Source, string Target);

    private static string JournalPath => Path.Combine(StorageRootService.Root, "cache-move.json");

    /// <summary>
    /// "source → target" of an interrupted cache move, or null when none is pending or the
    /// journal cannot be read.
    /// </summary>
    internal static string? PendingMoveDescription =>
        ReadPending() is { } move ? $"{move.Source} → {move.Target}" : null;

    private static PendingCacheMove? ReadPending()
    {
        try
        {
            return File.Exists(JournalPath) ? JsonSerializer.Deserialize<PendingCacheMove>(File.ReadAllText(JournalPath)) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Moves the cache folder to target as the background task "storage.cache-move". The journal
    /// is written first, so an interrupted move is resumed by RecoverPendingMoveAsync.
    /// </summary>
    internal Task MoveCacheAsync(string target)
    {
        var move = new PendingCacheMove(QuabenorStoragePaths.CacheRoot, Path.GetFullPath(target));
        File.WriteAllText(JournalPath, JsonSerializer.Serialize(move));
        return scheduler.ScheduleAsync("storage.cache-move", BackgroundWorkPriority.UserSynchronization,
            BackgroundResource.Disk, CompletePendingMoveAsync, "storage:cache-move", userInitiated: true);
    }

    private static readonly string[] CacheEntries = ["images", "thumbnails", "warmed-artwork.json"];

    internal Task RecoverPendingMoveAsync() =>
        scheduler.ScheduleAsync("storage.cache-move-recovery", BackgroundWorkPriority.Maintenance, BackgroundResource.Disk,
            CompletePendingMoveAsync, "storage:cache-move-recovery");

    private async Task CompletePendingMoveAsync(CancellationToken token)
            {
                if (ReadPending() is not { } move) return;
                // The cache is its images, thumbnails and warm-up list: by default it shares the
                // metadata folder with the catalogue, which stays where it is.
                var entries = CacheEntries.Select(entry => Path.Combine(move.Source, entry)).ToArray();
                if (Directory.Exists(move.Source))
                {
                    foreach (var file in entries.SelectMany(entry => Directory.Exists(entry)
                                 ? Directory.EnumerateFiles(entry, "*", SearchOption.AllDirectories)
                                 : File.Exists(entry) ? [entry] : Array.Empty<string>()))
                    {
                        token.ThrowIfCancellationRequested();
                        var target = Path.Combine(move.Target, Path.GetRelativePath(move.Source, file));
                        // A target file of the same length was copied before the interruption.
                        if (File.Exists(target) && new FileInfo(target).Length == new FileInfo(file).Length) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        var partial = target + ".partial";
                        await using (var input = File.OpenRead(file))
                        await using (var output = File.Create(partial))
                        {
                            await input.CopyToAsync(output, token).ConfigureAwait(false);
                        }
                        File.Move(partial, target, true);
                    }
                }
                var preferences = QuabenorStoragePaths.Current;
                preferences.CacheRoot = StorageRootService.PersistCachePreference(move.Target);
                QuabenorStoragePaths.Save(preferences);
                // The catalogue and the seasons file (which stays in the data root) name their artwork
                // by absolute path: those under the source's images now name the target's copies,
                // before the source's cache is removed.
                var images = Path.Combine(move.Source, "images") + Path.DirectorySeparatorChar;
                Func<string, string?> replace = path => path.StartsWith(images, StringComparison.OrdinalIgnoreCase)
                    ? Path.Combine(move.Target, "images", path[images.Length..]) : null;
                QuabenorBackupService.RewriteArtworkPaths(replace);
                foreach (var (key, seasons) in repository.LoadSeriesArtworkSnapshot())
                {
                    var changed = false;
                    foreach (var season in seasons)
                    {
                        var poster = replace(season.PosterLocalPath ?? "");
                        var synchronized = replace(season.SynchronizedPosterLocalPath ?? "");
                        changed |= poster is not null || synchronized is not null;
                        season.PosterLocalPath = poster ?? season.PosterLocalPath;
                        season.SynchronizedPosterLocalPath = synchronized ?? season.SynchronizedPosterLocalPath;
                    }
                    // Saved through the repository, so the open window reloads its season posters.
                    if (changed && key.Split(':', 2) is [var id, var language] && int.TryParse(id, out var seriesId))
                        repository.SaveSeriesSeasons(seriesId, language, seasons);
                }
                // The source's cache is removed only once the target holds everything and is in use.
                foreach (var entry in entries)
                {
                    if (Directory.Exists(entry)) Directory.Delete(entry, true);
                    else if (File.Exists(entry)) File.Delete(entry);
                }
                File.Delete(JournalPath);
                repository.NotifyArtworkCacheRelocated();
            }
}
