/*
 * Checks actor records and their local images for integrity, merges refreshed per-actor results
 * into the stored scan, and queues bulk synchronization jobs for selected issues.
 * BuildActorIntegrityDiagnostics walks a repository snapshot and skips units that an analysis
 * journal reports as cached. Its issue IDs are content hashes, so repeated findings collapse into
 * one. RefreshActorDiagnosticAsync runs three scheduled steps in order: a SQL snapshot, a
 * disk-side diagnosis, and result storage under _resultGate, followed by a debounced notification.
 * QueueSynchronization matches targets against unfinished jobs under _analysisGate, then persists,
 * registers and force-starts a new job for the remaining targets.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using FusePlayer.Models;

namespace FusePlayer.Services;

internal sealed partial class QuabenorHealthCenterService
{
    /// <summary>
    /// Holds 0 or 1 and is swapped atomically, so at most one delayed notification is pending at a
    /// time.
    /// </summary>
    private int _healthNotificationQueued;
    private const int SyncBatchSize = 25;
    private readonly SemaphoreSlim _bulkExecutionGate = new(1, 1);
    /// <summary>
    /// Active bulk synchronization jobs keyed by task ID; QueueSynchronization reads and adds to it
    /// only while holding _analysisGate.
    /// </summary>
    private readonly Dictionary<string, BulkSyncJob> _syncJobs = [];

    /// <summary>
    /// Issues with this rule are synchronized by library key and local-data targets rather than by
    /// person or media ID.
    /// </summary>
    private const string CompletenessRule = "local-data-completeness";
    private IReadOnlyDictionary<string, (string Name, string Language)> _completenessLibraries =
        new Dictionary<string, (string, string)>(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (LocalDataValidationView View, QuabenorHealthIssue[] Issues)>
        _completenessProjection = new(StringComparer.Ordinal);
    private readonly LocalDataCompletionService _completenessRepair;
    private readonly CancellationTokenSource _completenessCancellation = new();
    private MediaRepository _repository;
    private BackgroundTaskScheduler _scheduler;
    private TmdbMetadataService _tmdb;
    private const int RuleVersion = 1;
    private const int PresentationVersion = 7;
    private const int ActionableDiagnosticsVersion = 5;
    private readonly object _ignoredGate = new();
    private readonly object _resultGate = new();
    private QuabenorHealthScanResult? _latestScan;
    private long _actorRefreshGeneration;
    /// <summary>
    /// Latest refreshed issues per person ID, each tagged with a number from
    /// _actorRefreshGeneration; written under _resultGate.
    /// </summary>
    private readonly Dictionary<int, (long Generation, QuabenorHealthIssue[] Issues)> _actorCorrections = [];
    private HashSet<string> _ignored;
    private long _mediaSyncGeneration;
    private readonly Dictionary<string, (long Generation, QuabenorHealthIssue[] Issues)> _mediaSyncCorrections = [];
    private Dictionary<string, DateTime> _resolved;
    private DateTime _lastResultWrittenUtc;
    private bool _resultsDirty;
    private bool _resolvedDirty;
    private Action? _enqueueRefresh;
    private System.Threading.Timer? _refreshTimer;
    private int _refreshDirty;
    private long _assetRevision;
    private DateTime _lastAutomaticRefreshUtc;
    private long _invalidationSequence;
    private readonly ConcurrentDictionary<int, long> _pendingPeople = new();
    private readonly ConcurrentDictionary<string, long> _pendingMedia = new();
    private readonly ConcurrentDictionary<string, long> _pendingPaths = new();
    private int _fileRefreshGeneration;
    private readonly Dictionary<string, int> _fileCorrections = [];
    private const string SeriesCountRule = "series-official-count-mismatch";
    private readonly ConcurrentDictionary<int, QuabenorHealthIssue[]> _seriesCountCorrections = new();
    private readonly object _analysisGate = new();
    private readonly Dictionary<bool, AnalysisJob> _analyses = [];
    private int _startupAnalysesRegistered;
    private int _analysisExecuting;
    private int _analysisStopping;
    private const int CheckpointVersion = 2;
    private AnalysisCheckpoint? _lastQuickCheckpoint;

    /// <summary>
    /// The ID is the uppercase hex SHA-256 of RuleVersion, rule, owner, path, an empty slot and the
    /// evidence (or the details when no evidence is given), joined by '|'. The same finding on the
    /// same owner and path therefore gets the same ID on every scan, and raising RuleVersion
    /// changes every ID. Severity is always Warning.
    /// </summary>
    private static QuabenorHealthIssue IntegrityIssue(
        string rule,
        QuabenorHealthCategory category,
        string title,
        string details,
        string owner,
        string path = "",
        string? evidence = null,
        string language = "") =>
        new(
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                string.Join('|', RuleVersion, rule, owner, path, "", evidence ?? details)))),
            rule,
            category,
            QuabenorHealthSeverity.Warning,
            title,
            details,
            owner,
            path,
            PersonLanguage: language);

    /// <summary>
    /// Checks in order: a blank path means there is no reference and yields null; a missing file, a
    /// zero-length file and an undecodable file each yield their own rule. Those three pass owner +
    /// label + path as evidence, so their IDs do not depend on the message text.
    /// </summary>
    private static QuabenorHealthIssue? InspectHealthImage(string path, string label, string owner)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        if (!File.Exists(path))
            return IntegrityIssue("image-missing", QuabenorHealthCategory.Images, $"{label} manquant(e)",
                "La référence locale existe, mais le fichier image est absent.", owner, path, owner + label + path);
        try
        {
            if (new FileInfo(path).Length == 0)
                return IntegrityIssue("image-empty", QuabenorHealthCategory.Images, $"{label} vide",
                    "Le fichier image fait 0 octet.", owner, path, owner + label + path);
            if (!LibraryThumbnailStore.IsImageReadable(path))
                return IntegrityIssue("image-corrupt", QuabenorHealthCategory.Images, $"{label} illisible",
                    "Le décodeur d’images de Quabenor n’a pas pu lire le fichier.", owner, path, owner + label + path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No evidence is passed here, so the exception message feeds the hash and different
            // messages give different IDs.
            return IntegrityIssue("image-unreadable", QuabenorHealthCategory.Images, $"{label} inaccessible",
                ex.Message, owner, path);
        }
        return null;
    }

    /// <summary>
    /// Each person row is judged only against evidence narrowed to that person and language.
    /// Findings are collected into one list, which is also handed to journal units.
    /// </summary>
    private static IReadOnlyList<QuabenorHealthIssue> BuildActorIntegrityDiagnostics(
        HealthRepositorySnapshot data, CancellationToken token,
        IProgress<QuabenorHealthScanProgress>? progress = null, AnalysisJournal? journal = null,
        Action? playbackCheckpoint = null)
    {
        List<QuabenorHealthIssue> issues = [];
        // Counting starts at the metadata count, so progress continues past an earlier metadata
        // phase. Example: 40 metadata rows and 260 people give total 300.
        int completed = data.Metadata.Count, total = completed + data.People.Count;
        // Group people and their sources once instead of filtering the whole snapshot for every actor.
        var peopleById = data.People.ToLookup(row => row.PersonId);
        // A null source list becomes an empty lookup, so a person without sources gets an empty
        // array rather than an exception.
        var sourcesByPerson = (data.PersonSources ?? []).ToLookup(row => row.PersonId);
        foreach (HealthPerson stored in data.People)
        {
            token.ThrowIfCancellationRequested();
            playbackCheckpoint?.Invoke();
            // The snapshot is narrowed to this person's rows and sources, and the language is
            // passed so each language variant is evaluated on its own.
            var sources = PersonEvidence(data with
                {
                    People = peopleById[stored.PersonId].ToArray(),
                    PersonSources = sourcesByPerson[stored.PersonId].ToArray()
                }, stored.PersonId, stored.Language);
            // The unit is keyed by person ID and language and receives the diagnostics version,
            // the stored row, the evidence and the asset stamp, together with the shared issues
            // list and the total.
            AnalysisJournal.UnitScope? unit = journal?.Unit(
                $"portrait:{stored.PersonId}:{stored.Language}",
                new { ActionableDiagnosticsVersion, person = stored, Evidence = sources, Asset = PersonAssetStamp([stored]) },
                issues, total);
            try
            {
                // A cached unit skips the person; the finally block still disposes the unit.
                if (unit?.IsCached == true) continue;
                // Counts only without a journal, because the && short-circuits. Reports every 100
                // people and at the end; with the numbers above, reports fire at 100, 200 and 300.
                if (journal is null && (++completed % 100 == 0 || completed == total) && progress is not null)
                    progress.Report(new QuabenorHealthScanProgress("Images et métadonnées détaillées", completed, total));
                // A profile source known to be unavailable means no check is made for this row,
                // and nothing is reported.
                if (SourceData.IsUnavailable(sources, "Profile"))
                    continue;
                try
                {
                    TmdbPersonMetadata? metadata = JsonSerializer.Deserialize<TmdbPersonMetadata>(stored.Payload);
                    // A null payload, or one whose ID differs from the stored key, is reported
                    // only when the profile source is confirmed available. In both cases the image
                    // check is skipped, because the payload does not describe this person.
                    if (metadata is null || metadata.TmdbId != stored.PersonId)
                    {
                        if (SourceData.IsAvailable(sources, "Profile"))
                            issues.Add(IntegrityIssue("person-payload-conflict", QuabenorHealthCategory.Actors, "Fiche acteur incohérente",
                                "Le Person ID de la fiche ne correspond pas à sa clé persistante.", $"{stored.PersonId}",
                                language: stored.Language) with { SourceVerifiedAvailable = true });
                        continue;
                    }
                    // The portrait file is inspected only when the portrait source is confirmed
                    // available, and the issue is tagged with this row's language.
                    if (SourceData.IsAvailable(sources, "Portrait") &&
                        InspectHealthImage(metadata.ProfileLocalPath, "photo d’acteur", $"{stored.PersonId}") is { } motif)
                        issues.Add(motif with { PersonLanguage = stored.Language, SourceVerifiedAvailable = true });
                }
                catch (Exception ex) when (ex is JsonException or NotSupportedException)
                {
                    if (SourceData.IsAvailable(sources, "Profile"))
                        issues.Add(IntegrityIssue("person-payload-invalid", QuabenorHealthCategory.Actors, "Fiche acteur illisible",
                            ex.Message, $"{stored.PersonId}", language: stored.Language) with { SourceVerifiedAvailable = true });
                }
            }
            finally { unit?.Dispose(); }
        }
        // Because IDs are content hashes, the same finding produced twice keeps one entry.
        return issues.DistinctBy(issue => issue.Id).ToArray();
    }

    /// <summary>
    /// The rules that per-actor refreshes replace in deep scans and that actor synchronization
    /// accepts.
    /// </summary>
    private static bool IsActorIntegrityRule(string rule) => rule is
        "person-payload-conflict" or "person-payload-invalid" or "image-missing" or
        "image-empty" or "image-corrupt" or "image-unreadable";

    /// <summary>
    /// Issues of other people are kept unchanged. For this person, actor-local-state issues are
    /// always replaced. Integrity-rule issues are replaced only when the scan is deep; otherwise
    /// the old ones stay and refreshed ones are not added. Other rules for this person are kept as
    /// they are.
    /// </summary>
    private static QuabenorHealthScanResult ApplyActorCorrection(
        QuabenorHealthScanResult result, int personId, IReadOnlyList<QuabenorHealthIssue> refreshed) =>
        result with
        {
            Issues = result.Issues
                .Where(issue => issue.PersonId != personId ||
                    (issue.Rule != "actor-local-state" &&
                     !(result.Deep && IsActorIntegrityRule(issue.Rule))))
                .Concat(refreshed.Where(issue =>
                    result.Deep || issue.Rule == "actor-local-state"))
                .DistinctBy(issue => issue.Id)
                .ToArray()
        };

    /// <summary>
    /// A single actor issue goes through the same selection path, including the CanSynchronize
    /// checks.
    /// </summary>
    internal void SynchronizeActor(QuabenorHealthIssue issue, IReadOnlyList<MediaLibraryData> libraries) =>
        SynchronizeSelection([issue], libraries);

    /// <summary>
    /// Runs a SQL snapshot, then diagnosis, then storage, each as a separate scheduled item with
    /// the same priority and token. The stamped issues are returned even when no stored scan
    /// exists.
    /// </summary>
    private async Task<QuabenorHealthIssue[]> RefreshActorDiagnosticAsync(
        int personId, IReadOnlyList<MediaLibraryData> libraries, CancellationToken token,
        BackgroundWorkPriority priority = BackgroundWorkPriority.UserSynchronization)
    {
        // The snapshot is limited to this person.
        HealthRepositorySnapshot data = await _scheduler.Schedule(
            "health.actor-context",
            priority,
            BackgroundResource.Sql,
            ct => _repository.CaptureHealthSnapshot(true, ct, personId: personId),
            cancellationToken: token, enforceBudget: true);
        QuabenorHealthIssue[] issues = await _scheduler.Schedule(
            "health.actor-diagnostic",
            priority,
            BackgroundResource.Disk,
            ct =>
            {
                // Build and validate the actor context inside the scheduled work item.
                HealthRepositorySnapshot actorContext = HealthLibraryScope.Build(data, libraries, ct).Data;
                // The enrichment context is built from the same scoped data that the diagnostics
                // read.
                var diagnosticContext = new DiagnosticContext(actorContext, libraries);
                // Local-state and integrity findings are merged and deduplicated by ID before
                // enrichment.
                return BuildActorDiagnostics(actorContext, libraries, ct)
                        .Concat(BuildActorIntegrityDiagnostics(actorContext, ct))
                        .DistinctBy(issue => issue.Id)
                        .Select(diagnosticContext.Enrich)
                        .ToArray();
            }, cancellationToken: token, enforceBudget: true);
        // The integrity unit key matches the journal key portrait:{id}:{language};
        // actor-local-state issues use person:{id} instead.
        issues = issues.Select(issue => issue with {
            VerifiedUtc = DateTime.UtcNow,
            CheckStage = LegacyIssueStage(issue.Rule),
            CheckUnit = issue.Rule == "actor-local-state"
                ? $"person:{personId}" : $"portrait:{personId}:{issue.PersonLanguage}"
        }).ToArray();
        await _scheduler.Schedule(
            "health.actor-result",
            priority,
            BackgroundResource.Disk,
            ct =>
            {
                // Cancellation is checked before the lock is taken, so a cancelled refresh does
                // not touch stored results.
                ct.ThrowIfCancellationRequested();
                lock (_resultGate)
                {
                    // The correction is recorded before the scan is loaded, so it is kept even
                    // when there is no scan to update.
                    long generation = Interlocked.Increment(ref _actorRefreshGeneration);
                    _actorCorrections[personId] = (generation, issues);
                    QuabenorHealthScanResult? current = LoadLastScanLocked();
                    if (current is null) return;
                    QuabenorHealthScanResult refreshed = ApplyActorCorrection(current, personId, issues);
                    // Issues for this person that are absent after the correction are traced as
                    // resolved.
                    foreach (QuabenorHealthIssue resolved in current.Issues.Where(issue => issue.PersonId == personId &&
                        refreshed.Issues.All(item => item.Id != issue.Id)))
                        UiPerformanceTrace.Event("HEALTH_ISSUE_RESOLVED", $"person={personId} issue={resolved.Id}");
                    // The flag passed is true only when at least two seconds have passed since
                    // _lastResultWrittenUtc.
                    StoreResultLocked(refreshed, DateTime.UtcNow - _lastResultWrittenUtc >= TimeSpan.FromSeconds(2));
                }
            }, cancellationToken: token, enforceBudget: true);
        // The notification follows storage, so LatestScan is read after this correction is stored.
        NotifyHealthCorrection();
        return issues;
    }

    private void NotifyHealthCorrection()
    {
        // Post at most one notification per batch of corrections.
        if (Interlocked.Exchange(ref _healthNotificationQueued, 1) != 0) return;
        _ = NotifyHealthCorrectionBatchAsync();
    }

    private async Task NotifyHealthCorrectionBatchAsync()
    {
        // Corrections arriving within the 400 ms window share one notification. The flag is
        // cleared before LatestScan is read, so a later correction queues a new notification.
        await Task.Delay(400).ConfigureAwait(false);
        Interlocked.Exchange(ref _healthNotificationQueued, 0);
        if (LatestScan is not { } scan) return;
        // This runs as a discarded task, so handler exceptions are traced here instead of being
        // lost.
        try { ScanCompleted?.Invoke(scan); }
        catch (Exception ex) { UiPerformanceTrace.Event("HEALTH_RESULT_NOTIFICATION_FAILED", ex.ToString()); }
    }

    /// <summary>
    /// Colons in task IDs become hyphens in the file name, e.g. health-bulk-sync:ab12 becomes
    /// health-bulk-sync-ab12.json.
    /// </summary>
    private static string BulkCheckpointPath(string id) =>
        Path.Combine(StateDirectory, id.Replace(':', '-') + ".json");

    /// <summary>
    /// Completeness issues need a library key, plus explicit targets unless the category is not
    /// Actors. Other issues with a positive person ID need a source verified available and an actor
    /// rule. Every remaining issue needs a reference media ID and either media-source-state or an
    /// image rule.
    /// </summary>
    internal static bool CanSynchronize(QuabenorHealthIssue issue) => issue.Rule == CompletenessRule
        ? issue.LocalDataLibraryKey.Length > 0 &&
          ((issue.LocalDataTargets is { Count: > 0 }) || issue.Category != QuabenorHealthCategory.Actors)
        : issue.PersonId is > 0
            ? issue.SourceVerifiedAvailable &&
                (issue.Rule == "actor-local-state" || IsActorIntegrityRule(issue.Rule))
            : issue.ReferenceMediaId.Length > 0 &&
              (issue.Rule == "media-source-state" || issue.Rule is
                  "image-missing" or "image-empty" or "image-corrupt" or "image-unreadable");

    internal void SynchronizeSelection(IReadOnlyList<QuabenorHealthIssue> issues, IReadOnlyList<MediaLibraryData>? libraries) =>
        SynchronizeTargets(issues, libraries, false);

    /// <summary>
    /// Unlike SynchronizeSelection, this filters first, so issues that cannot be synchronized are
    /// dropped instead of blocking the whole call.
    /// </summary>
    internal void SynchronizeAll(IReadOnlyList<QuabenorHealthIssue> issues, IReadOnlyList<MediaLibraryData>? libraries) =>
        SynchronizeTargets(issues.Where(CanSynchronize).ToArray(), libraries, true);

    /// <summary>
    /// Completeness issues count each target object key, or one library key when they have no
    /// targets. Other issues count person:{id} or media:{id}. Example: two issues for one person
    /// plus one media issue give 2.
    /// </summary>
    internal static int SynchronizationTargetCount(IEnumerable<QuabenorHealthIssue> issues) =>
        issues.Where(CanSynchronize)
            .SelectMany(issue => issue.Rule == CompletenessRule
                ? issue.LocalDataTargets is { Count: > 0 } targets
                    ? targets.Select(target => target.ObjectKey)
                    : [$"library:{issue.LocalDataLibraryKey}"]
                : [issue.PersonId is > 0 ? $"person:{issue.PersonId}" : $"media:{issue.ReferenceMediaId}"])
            .Distinct()
            .Count();

    private void SynchronizeTargets(
        IReadOnlyList<QuabenorHealthIssue> issues, IReadOnlyList<MediaLibraryData>? libraries,
        bool wholeView)
    {
        // Nothing is queued when the list is empty, when any issue fails CanSynchronize, or while
        // analysis is stopping.
        if (issues.Count == 0 || !issues.All(CanSynchronize) ||
            Volatile.Read(ref _analysisStopping) != 0) return;
        // Person ID 0 marks a media target. Targets are deduplicated by Key, so several issues
        // about one entity produce one target.
        SyncTarget[] targets = issues.Select(issue => new SyncTarget(issue.PersonId ?? 0,
                issue.ReferenceMediaId, issue.PersonId is > 0 ? issue.ActorName : issue.DisplayEntity,
                TmdbMetadataService.ResolveLanguage(issue.PersonLanguage)))
            .DistinctBy(target => target.Key).ToArray();
        UiPerformanceTrace.Event("HEALTH_BULK_ACTION_RESOLVED",
            $"selected={issues.Count} unique={targets.Length} action=Synchroniser");
        QueueSynchronization(targets, libraries, wholeView);
    }

    private void QueueSynchronization(
        SyncTarget[] targets, IReadOnlyList<MediaLibraryData>? libraries, bool wholeView = false)
    {
        BulkSyncJob? job = null;
        string[] resumable;
        lock (_analysisGate)
        {
            // Maps each target key to the IDs of jobs whose checkpoint still holds that key with
            // an empty outcome.
            var owners = _syncJobs.Values.SelectMany(active => active.Checkpoint.Targets
                .Where(target => target.Outcome.Length == 0)
                .Select(target => (target.Key, active.Id))).ToLookup(pair => pair.Key, pair => pair.Id, StringComparer.Ordinal);
            resumable = targets.SelectMany(target => owners[target.Key]).Distinct().ToArray();
            // Keys already pending in another job are not queued again; that job is resumed
            // instead.
            targets = targets.Where(target => !owners.Contains(target.Key)).ToArray();
            if (targets.Length != 0)
            {
                BulkSyncCheckpoint checkpoint = new(CheckpointVersion, "health-bulk-sync:" + Guid.NewGuid().ToString("N"),
                    targets, DateTime.UtcNow, wholeView);
                // The checkpoint is written to disk before the job is added to _syncJobs and
                // started.
                WriteAtomically(BulkCheckpointPath(checkpoint.TaskId),
                    JsonSerializer.Serialize(checkpoint));
                job = new BulkSyncJob(checkpoint, libraries);
                _syncJobs.Add(job.Id, job);
            }
        }
        foreach (string id in resumable)
        {
            // A task is resumed when it can be; otherwise it is force-started when that is
            // allowed. Nothing happens when the task is not found.
            BackgroundTaskView? task = _scheduler.GetOperationsSnapshot(["health.bulk-sync"])
                .FirstOrDefault(task => task.Id == id);
            if (task?.CanResume == true) _scheduler.RequestTaskResume(id);
            else if (task?.CanForceStart == true) _scheduler.RequestTaskForceStart(id);
        }
        // When every target was already owned by another job, only those jobs are resumed.
        if (job is null) return;
        RegisterBulkSynchronization(job);
        _scheduler.RequestTaskForceStart(job.Id);
    }

    private static string BulkName(BulkSyncJob job)
    {
        SyncTarget[] targets = job.Checkpoint.Targets;
        // A whole-view job is titled by its item count. A single target is titled by its name.
        // Otherwise the title depends on whether all targets are actors, all are media, or both
        // kinds are present.
        if (job.Checkpoint.WholeView) return $"Synchronisation Centre de santé — {targets.Length:N0} éléments";
        if (targets.Length == 1) return (targets[0].PersonId > 0
            ? "Synchronisation fiche acteur — " : "Synchronisation fiche média — ") + targets[0].Name;
        return targets.All(target => target.PersonId > 0) ? $"Synchronisation de {targets.Length} fiches acteurs"
            : targets.All(target => target.PersonId == 0) ? $"Synchronisation de {targets.Length} fiches médias"
            : $"Synchronisation de {targets.Length} fiches";
    }
}
