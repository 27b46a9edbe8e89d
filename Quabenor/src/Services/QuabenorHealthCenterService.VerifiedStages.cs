/*
 * Keeps the stored health scan result current and computes the source hashes that describe what
 * each check stage read. Stage results, checkpoint restores and resolved issues are merged into
 * the last stored scan while holding _resultGate, then stored, and subscribers are notified after
 * the lock is released. StageSources, BuildFileSources and LibrarySource hash the repository
 * snapshot, library configuration and on-disk state, and Reusable decides from age and task
 * whether a verified result still counts. MigrateScan normalizes older stored issues, filling in a
 * stage name from the rule through LegacyIssueStage.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace FusePlayer.Services;

internal sealed partial class QuabenorHealthCenterService
{
    /// <summary>
    /// Drops every stored issue whose Id matches and stores the result; when no scan has been
    /// stored yet it returns without notifying anyone.
    /// </summary>
    internal void RecordResolvedIssue(QuabenorHealthIssue issue) { QuabenorHealthScanResult stored; lock (_resultGate) { var current = LoadLastScanLocked(); if (current == null) return; stored = StoreResultLocked(current with { Issues = current.Issues.Where(i => i.Id != issue.Id).ToArray() }, true); } NotifyResults(stored); }
    private void RestoreCheckpointFindings(AnalysisCheckpoint checkpoint)
    {
        QuabenorHealthScanResult? stored = null;
        lock (_resultGate)
        {
            var current = LoadLastScanLocked();
            // The timestamp is UpdatedUtc, or CreatedUtc when UpdatedUtc was never set.
            // MigrateScan runs here so that checkpoint issues without a stage or VerifiedUtc are
            // filled in before they are compared.
            var checkpointResult = MigrateScan(new QuabenorHealthScanResult(RuleVersion, checkpoint.UpdatedUtc == default ? checkpoint.CreatedUtc : checkpoint.UpdatedUtc, checkpoint.Deep, current?.MediaCount ?? 0, checkpoint.Issues, PresentationVersion));
            if (current == null)
            {
                stored = StoreResultLocked(checkpointResult, true);
            }
            else
            {
                // Only checkpoint issues verified after the stored scan time are added, and for
                // each Id the copy with the latest VerifiedUtc wins. Example: the stored scan is
                // at 10:00 and checkpoint issue A is verified at 10:05, so A replaces the stored
                // copy; at 09:55 it would be ignored.
                var issues = current.Issues.Concat(checkpointResult.Issues.Where(i => i.VerifiedUtc > current.ScannedUtc)).GroupBy(i => i.Id).Select(g => g.OrderByDescending(i => i.VerifiedUtc).First()).ToArray();
                // Storing and notifying happen only when the merged set differs in size or holds
                // an issue that is not equal to one already stored.
                if (issues.Length != current.Issues.Count || issues.Any(i => !current.Issues.Contains(i)))
                    stored = StoreResultLocked(current with { Issues = issues, Deep = current.Deep || checkpoint.Deep }, true);
            }
        }
        if (stored != null) NotifyResults(stored);
        // The trace is written even when the checkpoint changed nothing.
        UiPerformanceTrace.Event("HEALTH_STATE_RESTORED", $"task={checkpoint.TaskId} finished={checkpoint.Finished} completed={checkpoint.CompletedUnits} total={checkpoint.TotalUnits}");
    }

    /// <summary>
    /// Maps each stage name, matching the names returned by LegacyIssueStage, to a hash of the
    /// inputs that stage reads, so comparing two dictionaries shows which stages saw changed data.
    /// </summary>
    private Dictionary<string, string> StageSources(HealthRepositorySnapshot data, IReadOnlyList<FusePlayer.Models.MediaLibraryData> libraries, bool playlistsHidden, IReadOnlyDictionary<string, DuplicateDecision> decisions)
    {
        // Libraries are ordered by key so that reordering them does not change the hash.
        var configuration = SourceHash(libraries.Select(l => new { Key = LibraryIndexStore.GetLibraryKey(l), l.Name, l.Type, l.Folders, l.Files, l.Language }).OrderBy(l => l.Key));
        var library = SourceHash(new { data?.Entities, data?.LibraryFiles, data?.Baselines, data?.Aliases, data?.ConfirmedDeletedPaths });
        var metadata = SourceHash(data?.Metadata);
        var cast = SourceHash(new { data?.Cast, data?.People, data?.PersonSources, Policy = CacheProfileService.Current });
        // Roots are deduplicated case-insensitively and sorted, and each carries an existence
        // probe, so a source that appears or vanishes changes every stage hash that includes
        // sourceAvailability.
        var pathRoots = libraries.SelectMany(l => (l.Folders ?? []).Concat(l.Files ?? [])).Distinct(StringComparer.OrdinalIgnoreCase).Order().Select(path => new { path, Accessible = Directory.Exists(path) || File.Exists(path) }).ToArray();
        // Every stage hashed through S also hashes the configuration and schema number, so a
        // library configuration change alters all stages except "Maintenance SQL", which is hashed
        // on its own.
        string S(object value) => SourceHash(new { Schema = 2, Configuration = configuration, Value = value });
        return new()
        {
            ["Périmètre des médiathèques"] = S(new { identities = library, metadata, data?.Progress, data?.PlaylistMedia }),
            ["Sources des médiathèques"] = S(new { data?.ConfirmedDeletedPaths, sourceAvailability = pathRoots }),
            ["Maintenance SQL"] = SourceHash(SqlMaintenanceService.LoadSnapshot().Issues),
            ["Identités et fichiers"] = S(new { ActionableDiagnosticsVersion, identities = library, metadata, data?.Progress, sourceAvailability = pathRoots }),
            ["Progression et données orphelines"] = S(new { identities = library, data?.Progress }),
            ["Associations TMDB et épisodes"] = S(new { ActionableDiagnosticsVersion, identities = library, metadata, Assets = Volatile.Read(ref _assetRevision) }),
            ["Playlists et relations"] = S(new { identities = library, metadata, data?.Playlists, data?.PlaylistMedia, playlistsHidden }),
            ["Acteurs et relations"] = S(new { ActionableDiagnosticsVersion, metadata, people = cast, Assets = Volatile.Read(ref _assetRevision) }),
            ["Images et métadonnées détaillées"] = S(new { ActionableDiagnosticsVersion, identities = library, metadata, people = cast, Assets = Volatile.Read(ref _assetRevision) }),
            ["Doublons de photos d’acteurs"] = S(new { ActionableDiagnosticsVersion, people = cast, Assets = Volatile.Read(ref _assetRevision) }),
            ["Doublons et éditions"] = S(new { ActionableDiagnosticsVersion, identities = library, metadata, decisions })
        };
    }

    /// <summary>
    /// A result is reusable only if it has a timestamp that is not in the future, a forced run
    /// comes from the same task, it is younger than 5 minutes when it has issues or 6 hours when it
    /// has none, and it holds no "scan-stage-error". Example: verified 10 minutes ago with one
    /// issue is rejected; with no issues it is accepted.
    /// </summary>
    private static bool Reusable(DateTime verified, string recordedTask, string taskId, bool force, IReadOnlyList<QuabenorHealthIssue> issues)
        => verified != default && verified <= DateTime.UtcNow && !(force && recordedTask != taskId) && DateTime.UtcNow - verified < (issues.Count > 0 ? TimeSpan.FromMinutes(5) : TimeSpan.FromHours(6)) && !issues.Any(i => i.Rule == "scan-stage-error");

    private void PublishVerifiedStage(AnalysisJob job, string stage, VerifiedStage verified, HashSet<string>? units)
    {
        QuabenorHealthScanResult stored;
        lock (_resultGate)
        {
            // With no stored scan, the merge starts from an empty result stamped now.
            var current = LoadLastScanLocked() ?? new(RuleVersion, DateTime.UtcNow, job.Checkpoint.Deep, 0, [], PresentationVersion);
            // Issues without a stage are matched by file unit key, rebuilt from the issue's entity
            // and path. Staged issues are replaced only for this stage's covered units; a finished
            // stage passes no unit set and replaces all of its issues.
            var replaced = current.Issues.Where(i => string.IsNullOrEmpty(i.CheckStage) ? !(units?.Contains(FileUnitKey(new HealthMediaEntity(i.EntityId, i.Path))) ?? false) : !(i.CheckStage == stage && (units?.Contains(i.CheckUnit) ?? true))).Concat(verified.Issues);
            // DistinctBy keeps the first issue per Id, and the surviving stored issues come before
            // verified.Issues in the sequence.
            var merged = current with { Issues = replaced.DistinctBy(i => i.Id).ToArray(), PresentationVersion = PresentationVersion, MediaCount = job.MediaCount, Deep = current.Deep || job.Checkpoint.Deep };
            // Order matters: the context revalidates first, live corrections are applied next, and
            // FilterResolved runs last against the job's capture time.
            if (job.Context != null) merged = job.Context.Revalidate(merged);
            // The flag passed to StoreResultLocked is true only for a complete stage or when at
            // least 30 seconds have passed since _lastResultWrittenUtc.
            stored = StoreResultLocked(FilterResolved(ApplyLiveCorrections(merged, job), job.SourceCapturedUtc), verified.Complete || DateTime.UtcNow - _lastResultWrittenUtc >= TimeSpan.FromSeconds(30));
        }
        NotifyResults(stored);
        UiPerformanceTrace.Event("HEALTH_SCAN_CHECKPOINT_SAVED", $"task={job.Checkpoint.TaskId} stage={stage} completed={job.Checkpoint.CompletedUnits} total={job.Checkpoint.TotalUnits} final={verified.Complete}");
    }

    /// <summary>
    /// Applies only the corrections whose Generation is greater than the generation recorded on the
    /// job, handling actors, then media sync, then files.
    /// </summary>
    private QuabenorHealthScanResult ApplyLiveCorrections(QuabenorHealthScanResult result, AnalysisJob job)
    {
        foreach (var (personId, correction) in _actorCorrections.Where(p => p.Value.Generation > job.ActorGeneration))
            result = ApplyActorCorrection(result, personId, correction.Issues);
        foreach (var (key, correction) in _mediaSyncCorrections.Where(p => p.Value.Generation > job.MediaGeneration))
            result = ApplyMediaSyncCorrection(result, key, correction.Issues);
        // File corrections match issue EntityId case-insensitively, and every issue for a
        // corrected file is removed.
        var files = _fileCorrections.Where(p => p.Value > job.FileGeneration).Select(p => p.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return files.Count == 0 ? result : result with { Issues = result.Issues.Where(i => !files.Contains(i.EntityId)).ToArray() };
    }

    private void NotifyResults(QuabenorHealthScanResult result)
    {
        // Handler exceptions are traced rather than rethrown, so storing the result never fails
        // because of a subscriber. When WithStartupRecoveries returns null, the plain result is
        // sent.
        try { ScanCompleted?.Invoke(WithStartupRecoveries(result) ?? result); }
        catch (Exception ex) { UiPerformanceTrace.Event("HEALTH_RESULT_NOTIFICATION_FAILED", ex.ToString()); }
    }

    /// <summary>
    /// Exact rule names and prefixes map to stage names, and unknown rules get "". The
    /// "sql-maintenance-" prefix arm is checked before the exact actor and image rules.
    /// </summary>
    private static string LegacyIssueStage(string rule) => rule switch
    {
        "library-reference-orphan" => "Périmètre des médiathèques",
        "library-source-missing" => "Sources des médiathèques",
        _ when rule.StartsWith("sql-maintenance-", StringComparison.Ordinal) => "Maintenance SQL",
        "cast-media-orphan" or "cast-person-invalid" or "actor-local-state" => "Acteurs et relations",
        "tmdb-payload-conflict" or "media-payload-invalid" or "person-payload-conflict" or "person-payload-invalid" or "image-missing" or "image-corrupt" or "image-empty" or "image-unreadable" or "episode-scope-multiple-series" => "Images et métadonnées détaillées",
        "actor-cache-duplicate" => "Doublons de photos d’acteurs",
        "duplicate-group" => "Doublons et éditions",
        "tmdb-unassociated" or "identity-multiple-tmdb" or "episode-series-missing" or "episode-number-invalid" or "episode-title-missing" or "media-source-state" => "Associations TMDB et épisodes",
        "library-file-without-identity" or "media-file-missing" or "identity-multiple-files" or "duplicate-media-id" or "metadata-without-identity" or "media-identity-invalid" or "media-metadata-missing" or "media-relocation-possible" or "media-relocation-incomplete" or "path-multiple-identities" => "Identités et fichiers",
        _ when rule.StartsWith("progress-", StringComparison.Ordinal) => "Progression et données orphelines",
        _ when rule.StartsWith("playlist-", StringComparison.Ordinal) => "Playlists et relations",
        _ => ""
    };
    private static QuabenorHealthScanResult MigrateScan(QuabenorHealthScanResult scan)
    {
        // Drops issues with null fields, drops "playlist-media-missing" from scans older than
        // presentation version 2, and keeps actor-state or actor-integrity issues only when the
        // source was verified available. Duplicate-photo issues survive only when their detail
        // lines are the same logical variant. Survivors get the Libraries category when required,
        // a stage from LegacyIssueStage when empty, and the scan time as VerifiedUtc when unset.
        var usable = scan.Issues.Where(i => ValidStoredIssue(i) && (scan.PresentationVersion >= 2 || i.Rule != "playlist-media-missing") && ((i.Rule != "actor-local-state" && !(i.PersonId > 0 && IsActorIntegrityRule(i.Rule))) || i.SourceVerifiedAvailable) && (i.Rule != "actor-cache-duplicate" || ActorArtworkCacheDeduplicator.SameLogicalVariant(i.Details.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)))).Select(i => i with { Category = IsLibraryRule(i.Rule) || (i.Rule == "library-reference-orphan" && i.TechnicalDetails.Contains("Anciens index de médiathèque", StringComparison.Ordinal)) ? QuabenorHealthCategory.Libraries : i.Category, CheckStage = i.CheckStage.Length == 0 ? LegacyIssueStage(i.Rule) : i.CheckStage, VerifiedUtc = i.VerifiedUtc == default ? scan.ScannedUtc : i.VerifiedUtc }).ToArray();
        return scan with { Issues = usable, PresentationVersion = PresentationVersion };
    }

    /// <summary>
    /// Matches only exact names, including three specific SQL index rules, and no prefixes.
    /// </summary>
    private static bool IsLibraryRule(string rule) => rule is "library-source-missing" or "library-file-without-identity" or "sql-maintenance-index-missing:ix_library_files_order" or "sql-maintenance-index-missing:ix_library_recent_baseline_order" or "sql-maintenance-index-missing:ix_library_recent_baseline_media_id";
    /// <summary>
    /// Any null string field makes the issue unusable, which lets later code read these fields
    /// without null checks.
    /// </summary>
    private static bool ValidStoredIssue(QuabenorHealthIssue issue) => issue is not null && !string.IsNullOrEmpty(issue.Id) && issue.Rule != null && issue.Title != null && issue.Details != null && issue.EntityId != null && issue.Path != null && issue.PlaylistId != null && issue.ProposedPath != null && issue.RepairKind != null && issue.EntityLabel != null && issue.ProblemType != null && issue.ReferenceMediaId != null && issue.TechnicalDetails != null && issue.Association != null && issue.ActorName != null && issue.CacheState != null && issue.PersonLanguage != null && issue.CheckStage != null && issue.CheckUnit != null;

    /// <summary>
    /// Example: MediaId 42 with path "/m/a.mkv" gives "media:42:/m/a.mkv". The same key links
    /// per-file sources to unstaged issues in PublishVerifiedStage.
    /// </summary>
    private static string FileUnitKey(HealthMediaEntity entity) => "media:" + entity.MediaId + ":" + entity.Path;

    /// <summary>
    /// Hashes the whole library configuration together with each source's existence and last write
    /// time, so touching a source folder changes the hash.
    /// </summary>
    private static string LibrarySource(IReadOnlyList<FusePlayer.Models.MediaLibraryData> libraries, bool playlistsHidden)
    {
        return SourceHash(new
        {
            ActionableDiagnosticsVersion,
            playlistsHidden,
            Policy = CacheProfileService.Current,
            SqlIssues = SqlMaintenanceService.LoadSnapshot().Issues,
            Libraries = libraries.Select(l => new
            {
                Key = LibraryIndexStore.GetLibraryKey(l),
                l.Name,
                l.Type,
                l.Language,
                l.Folders,
                l.Files,
                Sources = (l.Folders ?? []).Concat(l.Files ?? []).Select(path =>
                {
                    try { return new { path, Accessible = Directory.Exists(path) || File.Exists(path), Changed = Directory.Exists(path) ? Directory.GetLastWriteTimeUtc(path) : File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue }; }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return new { path, Accessible = false, Changed = DateTime.MinValue }; }
                }).ToArray()
            }).OrderBy(l => l.Key).ToArray()
        });
    }

    private Dictionary<string, string> BuildFileSources(HealthRepositorySnapshot snapshot, IReadOnlyList<FusePlayer.Models.MediaLibraryData> libraries, CancellationToken token)
    {
        var scoped = HealthLibraryScope.Build(snapshot, libraries, token).Data;
        // When several metadata rows share a path, ignoring case, only the first is hashed, while
        // every baseline row for the path is included.
        var metadata = scoped.Metadata.GroupBy(r => r.Path, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var baselines = scoped.Baselines.ToLookup(r => r.Path, StringComparer.OrdinalIgnoreCase);
        var roots = libraries.SelectMany(l => (l.Folders ?? []).Concat(l.Files ?? [])).Order().ToArray();
        var unavailable = roots.Where(p => !Directory.Exists(p) && !File.Exists(p)).ToArray();
        // DistinctBy on the same key prevents ToDictionary from throwing when two entities produce
        // one unit key.
        return scoped.Entities.DistinctBy(FileUnitKey).ToDictionary(FileUnitKey, e =>
        {
            // Yields to playback before hashing each entity, and observes the token there.
            _scheduler.YieldToPlayback(token);
            // Roots and unavailable roots are part of every file hash, so a root going offline
            // changes all file sources.
            return SourceHash(new { ActionableDiagnosticsVersion, e, Metadata = metadata.GetValueOrDefault(e.Path), Baselines = baselines[e.Path].ToArray(), roots, unavailable });
        });
    }

    private static object AssetStamp(string? image, string kind)
    {
        // A blank image path stamps as "", and I/O or argument errors stamp as the exception type
        // name, so failures still hash consistently.
        if (string.IsNullOrWhiteSpace(image)) return "";
        try
        {
            var file = new FileInfo(image);
            var (ready, total, _) = LibraryThumbnailStore.CountPreparedVariants(image, kind, true, null);
            return new { image, Exists = file.Exists, Length = file.Exists ? file.Length : 0, Modified = file.Exists ? file.LastWriteTimeUtc.Ticks : 0L, Ready = ready, Total = total };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return ex.GetType().Name; }
    }
    private static object PersonAssetStamp(IEnumerable<HealthPerson> people)
    {
        // Stamps follow the input order, and a payload that is not valid JSON stamps as "invalid"
        // rather than aborting.
        return people.Select(p => { try { return AssetStamp(JsonSerializer.Deserialize<FusePlayer.Models.TmdbPersonMetadata>(p.Payload)?.ProfileLocalPath, "person"); } catch (JsonException) { return "invalid"; } }).ToArray();
    }

    /// <summary>
    /// Interlocked.Increment gives each concurrent caller a distinct, increasing value.
    /// </summary>
    private long NextInvalidation() => Interlocked.Increment(ref _invalidationSequence);
}
