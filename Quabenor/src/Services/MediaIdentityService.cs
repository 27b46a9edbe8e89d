/*
 * Builds and reconciles a baseline of media files, with one entry per path holding a generated
 * media id, size, creation time, added time and fingerprint. AnalyzeBaseline compares the current
 * file list with the previous baseline. Known paths keep their entries, and unknown paths get
 * fresh entries from CreateBaselineEntry. A new path whose fingerprint matches exactly one
 * vanished old entry is treated as a move that keeps the old identity. It then stamps the newest
 * additions with an added time and reports whether the baseline must be stored again.
 */
using System.Collections.Concurrent;

namespace FusePlayer.Services;

public sealed record MediaIdentityPathMove(
    string MediaId,
    string OldPath,
    string NewPath);

public sealed record MediaIdentityScanResult(
    IReadOnlyList<LibraryRecentBaselineEntry> Entries,
    IReadOnlyList<LibraryRecentBaselineEntry> Additions,
    IReadOnlyList<MediaIdentityPathMove> PathMoves,
    bool BaselineChanged);

public sealed class MediaIdentityService
{
    /// <summary>
    /// Process-wide instance; the class has no fields, so sharing it shares no state.
    /// </summary>
    public static MediaIdentityService Shared { get; } = new();

    /// <summary>
    /// Makes an entry for one path with a fresh random media id and AddedUtcTicks left at zero,
    /// meaning not yet stamped. Cancellation surfaces as an exception; only path, I/O, access and
    /// unsupported-format errors are swallowed.
    /// </summary>
    public LibraryRecentBaselineEntry CreateBaselineEntry(
        string path,
        CancellationToken cancellation = default)
    {
        try
        {
            cancellation.ThrowIfCancellationRequested();
            BackgroundTaskScheduler.Shared.YieldToPlayback(cancellation);
            var info = new FileInfo(path);
            if (info.Exists)
            {
                return new(
                    Path.GetFullPath(path),
                    info.Length,
                    info.CreationTimeUtc.Ticks,
                    AddedUtcTicks: 0,
                    Guid.NewGuid().ToString("N"),
                    MediaFileFingerprint.Capture(path, cancellation: cancellation));
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or
            UnauthorizedAccessException or NotSupportedException)
        {
        }

        // Missing or unreadable files still get an entry, keeping the raw path, a length of -1 and
        // no fingerprint, so the caller receives one entry per path.
        return new(path, -1, 0, 0, Guid.NewGuid().ToString("N"), null);
    }

    public MediaIdentityScanResult AnalyzeBaseline(
        string[] files,
        LibraryRecentBaselineEntry[] previous,
        bool hasBaseline,
        CancellationToken cancellation = default)
    {
        // With no earlier baseline every file is taken as-is and nothing counts as an addition or
        // move; the result is flagged as changed so it gets stored.
        if (!hasBaseline)
        {
            var initial = new List<LibraryRecentBaselineEntry>(files.Length);
            foreach (var file in files)
            {
                initial.Add(CreateBaselineEntry(file, cancellation));
            }
            return new(initial, [], [], true);
        }

        // Stored fingerprints, keyed by media id, override the ones carried on previous entries
        // when present.
        var persisted = MediaFileFingerprint.Load();
        previous = previous.Select(entry => entry with
        {
            Fingerprint = persisted.GetValueOrDefault(entry.MediaId) ??
                entry.Fingerprint
        }).ToArray();
        // Path lookups ignore case; if the previous baseline lists one path twice, the first entry
        // wins.
        var previousByPath = previous.GroupBy(
                entry => entry.FilePath,
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.First(),
                StringComparer.OrdinalIgnoreCase);
        var entries = new List<LibraryRecentBaselineEntry>(files.Length);
        var additions = new List<LibraryRecentBaselineEntry>();
        var currentPaths = files.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Move candidates are old entries whose path is gone and whose fingerprint has both a
        // physical id and a sample hash, grouped by physical id.
        var oldMissingByPhysicalId = previous
            .Where(entry => !currentPaths.Contains(entry.FilePath) &&
                entry.Fingerprint is
                { PhysicalId.Length: > 0, SampleHash.Length: > 0 })
            .GroupBy(entry => entry.Fingerprint!.PhysicalId!)
            .ToDictionary(group => group.Key, group => group.ToArray());

        foreach (var file in files)
        {
            cancellation.ThrowIfCancellationRequested();
            BackgroundTaskScheduler.Shared.YieldToPlayback(cancellation);
            LibraryRecentBaselineEntry current;
            if (!previousByPath.TryGetValue(file, out var existing))
            {
                current = CreateBaselineEntry(file, cancellation);
            }
            else
            {
                // Known paths keep their identity; a fingerprint is captured only if the old entry
                // had none.
                current = existing with
                {
                    Fingerprint = existing.Fingerprint ??
                        MediaFileFingerprint.Capture(file, cancellation: cancellation)
                };
            }
            if (existing is null)
            {
                additions.Add(current);
            }
            // Ensures the entry has a media id even if the stored one was blank.
            if (string.IsNullOrWhiteSpace(current.MediaId))
            {
                current = current with
                {
                    MediaId = Guid.NewGuid().ToString("N")
                };
            }
            // Keeps the path spelling from the file list, so a case-only rename updates the stored
            // spelling.
            entries.Add(current with { FilePath = file });
        }

        // Counts current files per physical id, so a move is accepted only when the id is unique
        // on the new side too.
        var currentPhysicalIdentityCounts = entries
            .Where(entry => entry.Fingerprint is { PhysicalId.Length: > 0 })
            .GroupBy(entry => entry.Fingerprint!.PhysicalId!)
            .ToDictionary(group => group.Key, group => group.Count());
        var moves = new List<MediaIdentityPathMove>();
        for (var index = 0; index < entries.Count; index++)
        {
            cancellation.ThrowIfCancellationRequested();
            BackgroundTaskScheduler.Shared.YieldToPlayback(cancellation);
            var current = entries[index];
            // Only paths new to this scan qualify, and only when exactly one vanished entry and
            // exactly one current file share the physical id.
            if (previousByPath.ContainsKey(current.FilePath) ||
                current.Fingerprint is null ||
                !oldMissingByPhysicalId.TryGetValue(
                    current.Fingerprint.PhysicalId!,
                    out var oldMatches) ||
                oldMatches.Length != 1 ||
                currentPhysicalIdentityCounts.GetValueOrDefault(
                    current.Fingerprint.PhysicalId!) != 1)
            {
                continue;
            }
            var old = oldMatches[0];
            // The physical-id match is confirmed by a fresh capture that includes the sample hash
            // before the old identity is reused.
            var confirmed = MediaFileFingerprint.Capture(
                current.FilePath, includeSampleHash: true, cancellation);
            if (confirmed is null || !old.Fingerprint!.CertainMatch(confirmed))
            {
                continue;
            }
            // The old entry, with its media id and added time, replaces the fresh one, and the
            // path leaves additions so a moved file isn't reported as new.
            entries[index] = old with
            {
                FilePath = current.FilePath,
                Fingerprint = confirmed
            };
            additions.RemoveAll(entry => entry.FilePath.Equals(
                current.FilePath, StringComparison.OrdinalIgnoreCase));
            moves.Add(new(
                old.PersistentMediaId,
                old.FilePath,
                current.FilePath));
        }

        // Only the net growth in file count is stamped as newly added. For example, 10 previous
        // entries and 12 files stamp the 2 additions with the latest creation times, with ties
        // ordered by path. If the count did not grow, nothing is stamped.
        var missingCount = Math.Max(0, files.Length - previous.Length);
        var newAdditionPaths = additions
            .OrderByDescending(entry => entry.CreationUtcTicks)
            .ThenBy(entry => entry.FilePath, StringComparer.OrdinalIgnoreCase)
            .Take(missingCount).Select(entry => entry.FilePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (newAdditionPaths.Count > 0)
        {
            // One timestamp is shared by every entry stamped in this scan.
            var newAddedUtcTicks = DateTime.UtcNow.Ticks;
            for (var index = 0; index < entries.Count; index++)
            {
                if (newAdditionPaths.Contains(entries[index].FilePath))
                {
                    entries[index] = entries[index] with
                    {
                        AddedUtcTicks = newAddedUtcTicks
                    };
                }
            }
        }
        var recentlyAdded = entries.Where(entry =>
            newAdditionPaths.Contains(entry.FilePath)).ToArray();
        var currentPathSet = files.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A store is needed when the count or path set changed, when a previous entry still
        // present lacked a stable identity, or when a kept path's added time differs from before.
        var baselineChanged = previous.Length != entries.Count ||
            !previous.Select(entry => entry.FilePath).ToHashSet(
                StringComparer.OrdinalIgnoreCase).SetEquals(currentPathSet) ||
            previous.Any(entry => !entry.HasStableIdentity &&
                currentPathSet.Contains(entry.FilePath)) ||
            entries.Any(entry => previousByPath.TryGetValue(
                entry.FilePath, out var old) && old.AddedUtcTicks != entry.AddedUtcTicks);
        return new(entries, recentlyAdded, moves, baselineChanged);
    }
}
