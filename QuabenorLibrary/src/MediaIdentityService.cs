using FusePlayer.Models;

namespace FusePlayer.Services;

// Durable per-file media identity tracking.
//
// CRITICAL LAYERING: the media scan's CORE output is the file-path list.
// Identity fingerprints are an OPTIONAL enhancement attached on top. A
// filesystem/access failure on a single path degrades to a plain-path entry
// instead of failing the whole scan.
public sealed class MediaIdentityService
{
    public static MediaIdentityService Shared { get; } = new();

    // Builds a baseline entry for a single path, attaching the cheap
    // identity fields (size, creation ticks) and a fingerprint captured
    // without a content hash.
    public LibraryRecentBaselineEntry CreateBaselineEntry(string path, CancellationToken cancellation = default)
    {
        try
        {
            // Cancellation throws OperationCanceledException, which the exception filter below
            // does not catch, so it propagates to the caller.
            cancellation.ThrowIfCancellationRequested();
            BackgroundTaskScheduler.Shared.YieldToPlayback(cancellation);
            var info = new FileInfo(path);
            if (info.Exists)
            {
                var fullPath = Path.GetFullPath(path);
                var size = info.Length;
                var creation = info.CreationTimeUtc.Ticks;
                // Added time stays 0 here; only AnalyzeBaseline stamps it, and only for paths it
                // picks as recent additions.
                const long added = 0;
                return new LibraryRecentBaselineEntry(
                    fullPath, size, creation, added, Guid.NewGuid().ToString("N"),
                    MediaFileFingerprint.Capture(path, withContentHash: false, cancellation: cancellation));
            }
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Filesystem/access failure on a single path must never poison
            // the whole enqueue — fall through to the plain-path entry.
        }

        // Fallback entry with size -1, creation 0 and no fingerprint keeps the path as given,
        // unnormalized, and gets a fresh MediaId on every call.
        return new LibraryRecentBaselineEntry(path, -1, 0, 0, Guid.NewGuid().ToString("N"), null);
    }

    public MediaIdentityScanResult AnalyzeBaseline(
        string[] files,
        LibraryRecentBaselineEntry[] previous,
        bool hasBaseline,
        CancellationToken cancellation = default)
    {
        var baseline = new List<LibraryRecentBaselineEntry>(files.Length);
        // The first scan reports no additions, leaves every added time at 0 and always reports a
        // change.
        if (!hasBaseline)
        {
            foreach (var path in files)
            {
                baseline.Add(CreateBaselineEntry(path, cancellation));
            }

            return new MediaIdentityScanResult(baseline, [], [], ChangedByFilesystem: true);
        }

        // Merge persisted fingerprints back into the previous list, keyed by
        // MediaId, before the same-path and move matching below.
        var persisted = MediaFileFingerprint.Load();
        // A persisted fingerprint replaces the entry's own; entries with no persisted fingerprint
        // keep theirs.
        previous = previous
            .Select(entry => entry with
            {
                Fingerprint = persisted.GetValueOrDefault(entry.MediaId) ?? entry.Fingerprint,
            })
            .ToArray();

        // Prefer an exact same-path match (the common ordinary rescan) and
        // avoid re-reading content hashes for unchanged files.
        var previousByPath = previous
            .GroupBy(entry => entry.FilePath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var newAdditions = new List<LibraryRecentBaselineEntry>();

        // Previous entries whose path is gone, grouped by physical id. Only
        // entries carrying both a physical id and a sample hash can be
        // matched as the source of a move.
        var currentPaths = files.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var previousByPhysicalId = previous
            .Where(entry => !currentPaths.Contains(entry.FilePath)
                && entry.Fingerprint?.PhysicalId?.Length > 0
                && entry.Fingerprint.SampleHash?.Length > 0)
            .GroupBy(entry => entry.Fingerprint!.PhysicalId)
            .ToDictionary(group => group.Key, group => group.ToArray());

        foreach (var path in files)
        {
            cancellation.ThrowIfCancellationRequested();
            BackgroundTaskScheduler.Shared.YieldToPlayback(cancellation);
            var existing = previous.FirstOrDefault(entry => entry.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase));
            // Known paths keep their MediaId and added time, and only capture a hash-less
            // fingerprint when they have none.
            var candidate = existing is null
                ? CreateBaselineEntry(path, cancellation)
                : existing with { Fingerprint = existing.Fingerprint ?? MediaFileFingerprint.Capture(path, withContentHash: false, cancellation: cancellation) };
            if (existing is null)
            {
                newAdditions.Add(candidate);
            }

            // Supplies an id for a known entry whose MediaId is blank.
            if (string.IsNullOrWhiteSpace(candidate.MediaId))
            {
                candidate = candidate with { MediaId = Guid.NewGuid().ToString("N") };
            }

            // The path is stored as it appears in files, not as the stored or full-path spelling.
            baseline.Add(candidate with { FilePath = path });
        }

        // A physical id observed at more than one current path (e.g. hard
        // links) is ambiguous, so a hash match must not merge identities.
        var allCurrentPhysicalIdCounts = baseline
            .Where(entry => entry.Fingerprint?.PhysicalId?.Length > 0)
            .GroupBy(entry => entry.Fingerprint!.PhysicalId)
            .ToDictionary(group => group.Key, group => group.Count());
        var changedByFilesystem = new List<MediaIdentityPathMove>();
        for (var fileIndex = 0; fileIndex < baseline.Count; fileIndex++)
        {
            cancellation.ThrowIfCancellationRequested();
            BackgroundTaskScheduler.Shared.YieldToPlayback(cancellation);
            var current = baseline[fileIndex];
            // A path that existed before is never treated as the target of a move.
            if (previousByPath.ContainsKey(current.FilePath))
            {
                continue;
            }

            var fingerprint = current.Fingerprint;
            // A move is accepted only when exactly one vanished entry and exactly one current
            // entry share the physical id.
            if (fingerprint is null
                || !previousByPhysicalId.TryGetValue(fingerprint.PhysicalId, out var previousCandidates)
                || previousCandidates.Length != 1
                || allCurrentPhysicalIdCounts.GetValueOrDefault(fingerprint.PhysicalId) != 1)
            {
                continue;
            }

            var previousEntry = previousCandidates[0];
            // Content is hashed only here, for move candidates, so ordinary rescans avoid the
            // read.
            var hashedFingerprint = MediaFileFingerprint.Capture(current.FilePath, withContentHash: true, cancellation: cancellation);
            if (hashedFingerprint is null || !previousEntry.Fingerprint.CertainMatch(hashedFingerprint))
            {
                continue;
            }

            // The moved file keeps its previous stable MediaId at the new path.
            baseline[fileIndex] = previousEntry with
            {
                FilePath = current.FilePath,
                Fingerprint = hashedFingerprint,
            };
            // A recognized move must not also be reported as a new addition.
            newAdditions.RemoveAll(entry => entry.FilePath.Equals(current.FilePath, StringComparison.OrdinalIgnoreCase));
            changedByFilesystem.Add(new MediaIdentityPathMove(previousEntry.PersistentMediaId, previousEntry.FilePath, current.FilePath));
        }

        // Only the newest unmatched paths, up to the growth in file count,
        // are stamped as recent additions.
        var newAdditionPaths = newAdditions
            .OrderByDescending(entry => entry.CreationUtcTicks)
            .ThenBy(entry => entry.FilePath, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(0, files.Length - previous.Length))
            .Select(entry => entry.FilePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // With 10 previous entries, 13 files and 5 unmatched paths, only the 3 newest by creation
        // time are stamped; if the file count did not grow, none are.
        if (newAdditionPaths.Count > 0)
        {
            // All additions from one scan share a single timestamp.
            var addedUtcTicks = DateTime.UtcNow.Ticks;
            for (var fileIndex = 0; fileIndex < baseline.Count; fileIndex++)
            {
                if (newAdditionPaths.Contains(baseline[fileIndex].FilePath))
                {
                    baseline[fileIndex] = baseline[fileIndex] with { AddedUtcTicks = addedUtcTicks };
                }
            }
        }

        // These are read after stamping, so they carry the new added time.
        var actualAdditions = baseline
            .Where(entry => newAdditionPaths.Contains(entry.FilePath))
            .ToArray();
        var currentPathSet = files.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A fingerprint merged in from storage alone does not count as a change.
        var changedByFilesystemDetected =
            previous.Length != baseline.Count
            || !previous.Select(entry => entry.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase)
                .SetEquals(currentPathSet)
            || previous.Any(entry => !entry.HasStableIdentity && currentPathSet.Contains(entry.FilePath))
            || baseline.Any(entry => previousByPath.TryGetValue(entry.FilePath, out var old) && old.AddedUtcTicks != entry.AddedUtcTicks);
        return new MediaIdentityScanResult(
            baseline,
            actualAdditions,
            changedByFilesystem,
            changedByFilesystemDetected);
    }
}
