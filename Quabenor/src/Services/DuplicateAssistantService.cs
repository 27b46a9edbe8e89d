/*
 * Finds duplicate-media candidates in a catalog snapshot and lets the user record decisions about
 * them. ScanAsync runs three scheduled steps in order: it captures the snapshot, loads saved
 * decisions, then runs Analyze. It then marks multi-item groups whose paths all resolve to one
 * movie work as "version". Analyze turns the snapshot into per-path lookups and one item per
 * entity, then runs several detection passes. Each pass feeds the local Add, which gives every
 * group a stable id and a content signature and restores a saved decision only when both still
 * match. MarkAsync and Reconsider write or clear decisions through the repository, and the preview
 * methods only schedule repository calls.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using FusePlayer.Models;

namespace FusePlayer.Services;

/// <summary>
/// Produces explainable duplicate findings from immutable catalog
/// snapshots. Analysis never mutates rows, database records, or files.
/// </summary>
internal sealed class DuplicateAssistantService
{
    private readonly MediaRepository _repository;
    private readonly BackgroundTaskScheduler _scheduler;

    public DuplicateAssistantService(
        MediaRepository repository,
        BackgroundTaskScheduler scheduler)
    {
        _repository = repository;
        _scheduler = scheduler;
    }

    /// <summary>
    /// Deep scan performs size-prefiltered, cancellable SHA-256 hashing.
    /// No physical identity is inferred from title or file size alone.
    /// </summary>
    public async Task<IReadOnlyList<DuplicateGroup>> ScanAsync(
        IReadOnlyList<MediaLibraryData> libraries,
        bool deep,
        CancellationToken cancellationToken)
    {
        UiPerformanceTrace.Event("DUPLICATE_SCAN_START", $"deep={deep} libraries={libraries.Count}");
        // The snapshot must exist before Analyze runs, so each schedule call is awaited before the
        // next one starts.
        var snapshot = await _scheduler.Schedule(
            "duplicate.catalog-snapshot",
            BackgroundWorkPriority.Maintenance,
            BackgroundResource.Sql,
            token => _repository.CaptureHealthSnapshot(false, token),
            cancellationToken: cancellationToken);
        // Decisions are loaded before classification so that Add can match them against freshly
        // computed group ids and signatures.
        var decisions = await _scheduler.Schedule(
            "duplicate.decisions",
            BackgroundWorkPriority.Maintenance,
            BackgroundResource.Sql,
            _ => _repository.LoadDuplicateDecisions(),
            cancellationToken: cancellationToken);
        // Analyze runs under the Disk resource because it probes File.Exists and may hash whole
        // files; the Select that follows runs after the await, outside the scheduler.
        var groups = (await _scheduler.Schedule(
            "duplicate.classify",
            BackgroundWorkPriority.Maintenance,
            BackgroundResource.Disk,
            token => Analyze(snapshot, libraries, decisions, deep, token),
            cancellationToken: cancellationToken)).Select(group =>
        {
            // Single-item groups, such as every LibraryOverlap group, cannot form a version set
            // and pass through unchanged.
            if (group.Items.Count < 2)
            {
                return group;
            }

            // Items without a known work yield null, and Distinct treats all nulls as one value,
            // so one unknown item plus one item in work "W1" gives two entries.
            var works = group.Items
                .Select(item => _repository.GetMovieWork(item.Path)?.WorkId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // Only one shared non-null work id marks the group as "version": two items both in
            // "W1" qualify, while "W1" with null does not. The replacement ignores whatever
            // decision Add restored.
            return works.Length == 1 && works[0] is not null
                ? group with { Decision = "version" }
                : group;
        }).ToArray();
        UiPerformanceTrace.Event("DUPLICATE_SCAN_COMPLETE", $"groups={groups.Length} deep={deep}");
        return groups;
    }

    /// <summary>
    /// Applies a decision whose scope is limited to one group and its member
    /// paths. Files are never deleted or moved.
    /// </summary>
    public async Task<bool> MarkAsync(DuplicateGroup group, string decision)
    {
        // Only SameWork and Probable groups accept a decision, and only "version" or "edition";
        // anything else returns false without touching storage.
        if (group.Kind is not (DuplicateKind.SameWork
                or DuplicateKind.Probable)
            || decision is not ("version" or "edition"))
        {
            return false;
        }

        if (decision == "version")
        {
            // A pre-operation backup is created first, and its id is passed to the grouping so the
            // regrouping is tied to that backup; the call is given no cancellation token.
            var (_, backup) = await new QuabenorBackupService().CreateAsync(
                QuabenorBackupKind.PreOperation,
                $"Regroupement de versions : {group.Title}", default);
            _repository.GroupMovieVersions(group, backup.Id);
            return true;
        }

        // The previous decisions are read before saving so the trace can report what the group
        // held before; the reported value is empty when there was none.
        var previous = _repository.LoadDuplicateDecisions();

        // The decision is stored under both the group id and the signature, so it is shown again
        // only while the members' paths, sizes, TMDB ids and existence stay the same.
        if (!_repository.SaveDuplicateDecision(
                group.Id,
                group.Signature,
                decision))
        {
            return false;
        }

        UiPerformanceTrace.Event(
            decision == "version" ? "DUPLICATE_MARKED_AS_VERSION" : "DUPLICATE_MARKED_AS_EDITION",
            $"group={group.Id} previous={previous.GetValueOrDefault(group.Id)?.Decision}");
        return true;
    }

    public bool Reconsider(DuplicateGroup group)
    {
        // Only an "edition" decision can be reconsidered here; groups showing "version" or no
        // decision return false.
        if (group.Decision != "edition"
            || !_repository.ClearDuplicateDecision(group.Id, group.Signature))
        {
            return false;
        }

        UiPerformanceTrace.Event("DUPLICATE_DECISION_RECONSIDERED", $"group={group.Id}");
        return true;
    }

    /// <summary>
    /// Previews run at Visible priority, and the task name carries the group id so each group's
    /// preview is a separate named task.
    /// </summary>
    public Task<string> BuildMergePreviewAsync(DuplicateGroup group, CancellationToken cancellationToken = default) =>
        _scheduler.Schedule(
            $"duplicate.merge-preview:{group.Id}",
            BackgroundWorkPriority.Visible,
            BackgroundResource.Sql,
            _ => _repository.BuildDuplicateMergePreview(group),
            cancellationToken: cancellationToken);

    public Task<string> BuildVersionGroupingPreviewAsync(DuplicateGroup group, CancellationToken cancellationToken = default) =>
        _scheduler.Schedule(
            $"duplicate.version-preview:{group.Id}",
            BackgroundWorkPriority.Visible,
            BackgroundResource.Sql,
            _ => _repository.BuildMovieVersionGroupingPreview(group),
            cancellationToken: cancellationToken);

    /// <summary>
    /// Maps every library key to a display name. Configured libraries come first, and when two
    /// share a key, the first one in the list supplies the name.
    /// </summary>
    internal static Dictionary<string, string> ResolveLibraryNames(
        HealthRepositorySnapshot snapshot,
        IReadOnlyList<MediaLibraryData> libraries)
    {
        var configured = libraries
            .GroupBy(LibraryIndexStore.GetLibraryKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.First().Name,
                StringComparer.OrdinalIgnoreCase);
        var orphanNumber = 0;

        // Keys present only in the snapshot are visited in case-insensitive sorted order, so the
        // same set of orphan keys gets the same numbers on every run. For example, unconfigured
        // keys "b" and "A" receive 1 and 2 respectively.
        foreach (var key in snapshot.LibraryFiles
                     .Select(item => item.LibraryKey)
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .Order(StringComparer.OrdinalIgnoreCase))
        {
            if (!configured.ContainsKey(key))
            {
                // The pre-increment makes the first orphan label number 1 rather than 0.
                configured[key] = LocalizationService.FormatKey(
                    "Library.Duplicates.Group.UnconfiguredLibrary",
                    ++orphanNumber);
            }
        }

        return configured;
    }

    /// <summary>
    /// Builds immutable groups.
    /// </summary>
    internal static IReadOnlyList<DuplicateGroup> Analyze(
        HealthRepositorySnapshot snapshot,
        IReadOnlyList<MediaLibraryData> libraries,
        IReadOnlyDictionary<string, DuplicateDecision> decisions,
        bool deep,
        CancellationToken cancellationToken,
        Action? playbackCheckpoint = null)
    {
        // Each loop below calls this, so a scan stops promptly on cancellation and the optional
        // playback hook gets a chance to run between items.
        void Checkpoint()
        {
            cancellationToken.ThrowIfCancellationRequested();
            playbackCheckpoint?.Invoke();
        }

        Checkpoint();

        var libraryNames = ResolveLibraryNames(snapshot, libraries);

        // The indexer cannot miss, because ResolveLibraryNames adds a name for every LibraryKey in
        // the snapshot.
        string[] LibrariesFor(IGrouping<string, HealthLibraryFile> group) =>
            group.Select(item => libraryNames[item.LibraryKey])
                 .Distinct(StringComparer.OrdinalIgnoreCase)
                 .ToArray();

        // Membership maps a path to the distinct library names that contain it; two names mean the
        // same file is in two libraries.
        var membership = snapshot.LibraryFiles
            .GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, LibrariesFor, StringComparer.OrdinalIgnoreCase);
        // When several metadata or baseline rows share a path, only the first is kept for these
        // per-path lookups.
        var metadata = snapshot.Metadata
            .GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var baseline = snapshot.Baselines
            .GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // catalogEntries keeps all baseline rows per non-blank MediaId, so one id can list several
        // paths, both current and old.
        var catalogEntries = snapshot.Baselines
            .Where(item => !string.IsNullOrWhiteSpace(item.MediaId))
            .GroupBy(item => item.MediaId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);
        // The longest recorded duration wins when a path has several progress rows.
        var durations = snapshot.Progress
            .GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Max(item => item.DurationMilliseconds), StringComparer.OrdinalIgnoreCase);
        var items = snapshot.Entities.Select(entity =>
        {
            Checkpoint();
            metadata.TryGetValue(entity.Path, out var meta);
            baseline.TryGetValue(entity.Path, out var file);
            // Exists means a file, while isSource also accepts a directory, so a folder entity is
            // a source but never a hashing or SameWork candidate.
            var exists = File.Exists(entity.Path);
            var isSource = exists || Directory.Exists(entity.Path);
            // Size falls back to the baseline's recorded length, or to -1 when there is no
            // baseline, and a live file overrides it.
            var size = file?.FileLength ?? -1;
            if (exists)
            {
                try
                {
                    size = new FileInfo(entity.Path).Length;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Initial catalog proof may still be valid offline.
                }
            }

            // A blank metadata title falls back to the file name without extension; TmdbId 0 and
            // an empty year mean unknown.
            return new DuplicateMediaItem(entity.MediaId, entity.Path, string.IsNullOrWhiteSpace(meta?.Title) ? Path.GetFileNameWithoutExtension(entity.Path) : meta.Title, meta?.ReleaseYear ?? string.Empty, meta?.TmdbId ?? 0, meta?.MediaType ?? string.Empty, size, isSource, membership.GetValueOrDefault(entity.Path) ?? [], durations.GetValueOrDefault(entity.Path), ExtractEditionHint(entity.Path));
        }).ToArray();
        // Entity paths must be unique ignoring case, since ToDictionary throws on a repeated key.
        var byPath = items.ToDictionary(item => item.Path, StringComparer.OrdinalIgnoreCase);
        var groups = new List<DuplicateGroup>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // A known path reuses its live item but takes the baseline's MediaId, so historical ids
        // show up in conflict groups. An unknown path is built from metadata and the baseline's
        // recorded length.
        DuplicateMediaItem FromBaseline(HealthBaseline source)
        {
            if (byPath.TryGetValue(source.Path, out var known))
            {
                return known with { MediaId = source.MediaId };
            }

            metadata.TryGetValue(source.Path, out var meta);
            return new DuplicateMediaItem(
                source.MediaId,
                source.Path,
                string.IsNullOrWhiteSpace(meta?.Title)
                    ? Path.GetFileNameWithoutExtension(source.Path)
                    : meta.Title,
                meta?.ReleaseYear ?? string.Empty,
                meta?.TmdbId ?? 0,
                meta?.MediaType ?? string.Empty,
                source.FileLength,
                File.Exists(source.Path)
                    || Directory.Exists(source.Path),
                membership.GetValueOrDefault(source.Path) ?? [],
                durations.GetValueOrDefault(source.Path),
                ExtractEditionHint(source.Path));
        }

        // This is the single sink for all passes: it normalizes the members, skips empty or
        // already-seen groups, and restores any matching saved decision.
        void Add(DuplicateKind kind, DuplicateConfidence confidence, string title, string evidence, string recommendation, IEnumerable<DuplicateMediaItem> members)
        {
            Checkpoint();
            // IdentityConflict keeps one path under several ids by keying on id and path; other
            // kinds keep one entry per path. Sorting by path makes the ids independent of input
            // order.
            var values = members.DistinctBy(item => kind == DuplicateKind.IdentityConflict ? $"{item.MediaId}|{item.Path}" : item.Path, StringComparer.OrdinalIgnoreCase)
                .OrderBy(item => item.Path, StringComparer.OrdinalIgnoreCase).ToArray();
            if (values.Length == 0)
            {
                return;
            }

            // The logical id covers the kind, ids and uppercased paths only, so the same members
            // found again in the same kind produce the same id and are dropped by seen.
            var logicalId = Fingerprint(kind + "|" + string.Join('|', values.Select(item => $"{item.MediaId}|{item.Path.ToUpperInvariant()}")));
            if (!seen.Add(logicalId))
            {
                return;
            }

            // The signature adds size, TMDB id and existence, so resizing or deleting a member
            // makes a saved decision stop matching and come back empty.
            var signature = Fingerprint(string.Join('|', values.Select(item => $"{item.MediaId}|{item.Path.ToUpperInvariant()}|{item.Size}|{item.TmdbId}|{item.Exists}")));
            // A saved decision applies only when both the logical id and the signature match;
            // otherwise the group starts with an empty decision.
            var decision = decisions.TryGetValue(logicalId, out var previous)
                && previous.Signature == signature ? previous.Decision : string.Empty;
            var group = new DuplicateGroup(logicalId, signature, kind, confidence, title, evidence, recommendation, values, decision);
            groups.Add(group);
            UiPerformanceTrace.Event("DUPLICATE_GROUP_FOUND", $"id={logicalId} kind={kind} count={values.Length}");
            UiPerformanceTrace.Event("DUPLICATE_CONFIDENCE", $"id={logicalId} confidence={confidence}");
        }

        // Each path listed in more than one library becomes its own one-item overlap group.
        foreach (var pair in membership.Where(pair => pair.Value.Length > 1))
        {
            if (byPath.TryGetValue(pair.Key, out var item))
            {
                Add(DuplicateKind.LibraryOverlap, DuplicateConfidence.Certain, LocalizationService.GetKey("Library.Duplicates.Group.Overlap.Title"), LocalizationService.FormatKey("Library.Duplicates.Group.Overlap.Evidence", string.Join(", ", pair.Value)), LocalizationService.GetKey("Library.Duplicates.Group.Overlap.Recommendation"), [item]);
            }
        }

        foreach (var paths in catalogEntries.Values)
        {
            Checkpoint();
            // Only baseline paths still present on disk count, so one id mapped to two live paths
            // is a certain conflict.
            var sameId = paths
                .Where(item => File.Exists(item.Path) || Directory.Exists(item.Path))
                .Select(FromBaseline)
                .DistinctBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (sameId.Length > 1)
            {
                Add(DuplicateKind.IdentityConflict, DuplicateConfidence.Certain, LocalizationService.GetKey("Library.Duplicates.Group.ActiveMediaId.Title"), LocalizationService.GetKey("Library.Duplicates.Group.ActiveMediaId.Evidence"), LocalizationService.GetKey("Library.Duplicates.Group.ActiveMediaId.Recommendation"), sameId);
            }

            // Distinct positive TMDB ids across one MediaId's paths mean the id is linked to
            // different works; all paths are included, even missing ones.
            var tmdb = paths.Select(item => metadata.GetValueOrDefault(item.Path)?.TmdbId ?? 0).Where(id => id > 0).Distinct().ToArray();
            if (tmdb.Length > 1)
            {
                Add(DuplicateKind.AssociationConflict, DuplicateConfidence.Certain, LocalizationService.GetKey("Library.Duplicates.Group.TmdbConflict.Title"), LocalizationService.FormatKey("Library.Duplicates.Group.TmdbConflict.Evidence", string.Join(", ", tmdb)), LocalizationService.GetKey("Library.Duplicates.Group.TmdbConflict.Recommendation"), paths.Select(FromBaseline));
            }
        }

        foreach (var history in snapshot.Baselines.GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase))
        {
            // Skip(1).Any() is true once a path has carried at least two distinct non-empty ids in
            // its history.
            if (history.Select(item => item.MediaId).Where(id => id != "").Distinct(StringComparer.OrdinalIgnoreCase).Skip(1).Any())
            {
                Add(
                    DuplicateKind.IdentityConflict,
                    DuplicateConfidence.Certain,
                    LocalizationService.GetKey("Library.Duplicates.Group.HistoricalMediaId.Title"),
                    LocalizationService.GetKey("Library.Duplicates.Group.HistoricalMediaId.Evidence"),
                    LocalizationService.GetKey("Library.Duplicates.Group.HistoricalMediaId.Recommendation"),
                    history.Select(FromBaseline));
            }
        }

        // A missing item is reported as moved only when its id has exactly one other live path;
        // zero or several candidates add nothing.
        foreach (var old in items.Where(item => !item.Exists))
        {
            Checkpoint();
            if (catalogEntries.TryGetValue(old.MediaId, out var entries))
            {
                var moved = entries
                    .Where(item => !item.Path
                        .Equals(old.Path, StringComparison.OrdinalIgnoreCase)
                        && (File.Exists(item.Path)
                            || Directory.Exists(item.Path)))
                    .Select(FromBaseline)
                    .ToArray();
                if (moved.Length == 1)
                {
                    Add(DuplicateKind.Ghost, DuplicateConfidence.VeryLikely, LocalizationService.GetKey("Library.Duplicates.Group.Moved.Title"), LocalizationService.GetKey("Library.Duplicates.Group.Moved.Evidence"), LocalizationService.GetKey("Library.Duplicates.Group.Moved.Recommendation"), [old, moved[0]]);
                }
            }
        }

        // Sources are existing files only, re-checked here, so directories and vanished files
        // never enter the SameWork, Probable or hashing passes.
        var sources = items.Where(item =>
        {
            Checkpoint();
            return File.Exists(item.Path);
        }).ToArray();
        // Movies sharing one positive TMDB id at two or more distinct paths are the same work with
        // certainty.
        foreach (var group in sources.Where(item => item.TmdbId > 0 && item.MediaType.Equals("movie", StringComparison.OrdinalIgnoreCase)).GroupBy(item => item.TmdbId).Where(group => group.Select(item => item.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1))
        {
            Add(DuplicateKind.SameWork, DuplicateConfidence.Certain, LocalizationService.FormatKey("Library.Duplicates.Group.SameWork.Title", group.First().Title), LocalizationService.FormatKey("Library.Duplicates.Group.SameWork.Evidence", group.Key), LocalizationService.GetKey("Library.Duplicates.Group.SameWork.Recommendation"), group);
        }

        // Untagged files are grouped by normalized title and year. The length test drops the bare
        // "|" key left when both are empty, so "Movie.1080p" and "movie remux" with equal years
        // fall into one group.
        foreach (var group in sources.Where(item => item.TmdbId == 0).GroupBy(item => $"{NormalizeTitle(item.Title)}|{item.Year}").Where(group => group.Key.Length > 1 && group.Count() > 1))
        {
            // Sizes match within 5%: 1000 and 1050 pass, 1051 fails. Durations match within 2%:
            // 100000 and 102000 pass. Any unknown size (-1) or zero duration forces Low
            // confidence.
            var sizesMatch = group.All(item => item.Size > 0) && group.Max(item => item.Size) <= group.Min(item => item.Size) * 1.05;
            var durationsMatch = group.All(item => item.DurationMilliseconds > 0) && group.Max(item => item.DurationMilliseconds) <= group.Min(item => item.DurationMilliseconds) * 1.02;
            Add(
                DuplicateKind.Probable,
                sizesMatch && durationsMatch
                    ? DuplicateConfidence.VeryLikely
                    : DuplicateConfidence.Low,
                LocalizationService.FormatKey("Library.Duplicates.Group.Probable.Title", group.First().Title),
                LocalizationService.FormatKey(
                    "Library.Duplicates.Group.Probable.Evidence",
                    sizesMatch
                        ? LocalizationService.GetKey("Library.Duplicates.Group.Probable.SimilarSizes")
                        : LocalizationService.GetKey("Library.Duplicates.Group.Probable.OtherSizes"),
                    durationsMatch
                        ? LocalizationService.GetKey("Library.Duplicates.Group.Probable.SimilarDurations")
                        : LocalizationService.GetKey("Library.Duplicates.Group.Probable.OtherDurations")),
                LocalizationService.GetKey("Library.Duplicates.Group.Probable.Recommendation"),
                group);
        }

        if (deep)
        {
            // Deep mode hashes the existing, non-empty members of SameWork and Probable groups.
            var hashable = groups
                .Where(group => group.Kind is DuplicateKind.SameWork
                    or DuplicateKind.Probable)
                .SelectMany(group => group.Items)
                .Where(item => item.Exists && item.Size > 0);
            // It also hashes files that share an exact size and a normalized file name, even when
            // no earlier pass grouped them.
            var adjacent = sources
                .Where(item => item.Size > 0)
                .GroupBy(item => item.Size)
                .Where(group => group.Count() > 1)
                .SelectMany(group => group
                    .GroupBy(item => NormalizeTitle(
                        Path.GetFileNameWithoutExtension(item.Path)))
                    .Where(named => named.Key.Length > 0
                        && named.Count() > 1)
                    .SelectMany(named => named));

            // Only files sharing an exact byte size are hashed, since files of different sizes
            // cannot be identical. GroupBy reads the whole sequence when the loop starts, so
            // groups added inside the loop do not feed back into hashable.
            foreach (var sizeGroup in hashable.Concat(adjacent)
                         .DistinctBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
                         .GroupBy(item => item.Size)
                         .Where(group => group.Count() > 1))
            {
                var fingerprints = new Dictionary<string, List<DuplicateMediaItem>>(StringComparer.Ordinal);
                foreach (var item in sizeGroup)
                {
                    Checkpoint();
                    var fingerprint = HashStableFile(
                        item.Path,
                        cancellationToken);
                    // A null fingerprint means the read failed or the file changed, so that file
                    // is simply left out of the comparison.
                    if (fingerprint is null)
                    {
                        continue;
                    }

                    if (!fingerprints.TryGetValue(fingerprint, out var values))
                    {
                        fingerprints[fingerprint] = values = [];
                    }

                    values.Add(item);
                }

                // Every hash bucket with two or more files becomes one exact-copy group.
                foreach (var same in fingerprints.Values.Where(value => value.Count > 1))
                {
                    Add(DuplicateKind.PhysicalExact, DuplicateConfidence.Certain, LocalizationService.GetKey("Library.Duplicates.Group.Identical.Title"), LocalizationService.GetKey("Library.Duplicates.Group.Identical.Evidence"), LocalizationService.GetKey("Library.Duplicates.Group.Identical.Recommendation"), same);
                }
            }
        }

        // Unmarked groups come first, because false sorts before true, then groups follow the
        // kind's enum order, then the title ignoring case.
        return groups.OrderBy(group => group.IsMarked).ThenBy(group => group.Kind).ThenBy(group => group.Title, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    /// <summary>
    /// Lowercases the title, replaces quality tags and runs of non-letter, non-digit characters
    /// with spaces, then trims; "The.Matrix.1080p" becomes "the matrix".
    /// </summary>
    private static string NormalizeTitle(string title) => Regex.Replace(title.ToLowerInvariant(), @"\b(?:2160p|1080p|720p|4k|remux|bluray|bdrip|webrip|director.?s cut|extended)\b|[^\p{L}\p{N}]+", " ").Trim();

    /// <summary>
    /// Returns the distinct tags found in the file name, joined with ", ", or an empty string when
    /// none match. The list adds final cut and theatrical but omits bdrip and webrip compared with
    /// NormalizeTitle.
    /// </summary>
    private static string ExtractEditionHint(string path)
    {
        return string.Join(", ",
            Regex.Matches(
                Path.GetFileNameWithoutExtension(path),
                @"(?i)\b(?:2160p|1080p|720p|4k|remux|bluray|director.?s cut|extended|final cut|theatrical)\b")
            .Select(match => match.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the SHA-256 of the UTF-8 text as 64 uppercase hex characters, used for group ids and
    /// signatures.
    /// </summary>
    private static string Fingerprint(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Hashes a file only if its length and last-write time are the same before and after reading;
    /// otherwise, or on an IO or permission error, it returns null. Cancellation is not caught and
    /// propagates to the caller.
    /// </summary>
    private static string? HashStableFile(
        string path,
        CancellationToken cancellationToken)
    {
        try
        {
            var before = new FileInfo(path);
            var length = before.Length;
            var modified = before.LastWriteTimeUtc;
            // ReadWrite sharing lets other processes keep the file open for writing, which is why
            // the before and after comparison is needed.
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite,
                4 * 1024 * 1024,
                FileOptions.SequentialScan);
            using var sha256 = IncrementalHash.CreateHash(
                HashAlgorithmName.SHA256);
            var buffer = new byte[4 * 1024 * 1024];
            int read;
            // The file is read in 4 MiB chunks and the token is checked after each read, so a
            // large file can be abandoned partway through.
            while ((read = stream.Read(buffer)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                sha256.AppendData(buffer, 0, read);
            }

            // A fresh FileInfo is created because the first one may return values it already read,
            // which would hide a change made during hashing.
            var after = new FileInfo(path);
            return length == after.Length
                && modified == after.LastWriteTimeUtc
                ? Convert.ToHexString(sha256.GetHashAndReset()) : null;
        }
        catch (Exception ex) when (ex is IOException
                                       or UnauthorizedAccessException)
        {
            UiPerformanceTrace.Event(
                "DUPLICATE_HASH_FAILED",
                $"path={path} error={ex.Message}");
            return null;
        }
    }
}
