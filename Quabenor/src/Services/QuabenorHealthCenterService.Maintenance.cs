/*
 * Maintains the Health Center's stored results and runs its quick and deep background analyses.
 * Actor photo cache duplicate rechecks and series episode-count diagnostics are merged into the
 * last stored scan, under _resultGate, and then broadcast. StartBackgroundAnalysesAsync restores
 * cached results and on-disk checkpoints, re-registers unfinished jobs and then asks for an
 * automatic quick analysis. RequestAnalysis writes a checkpoint and registers a resumable
 * operation. The scheduler then calls ExecuteAnalysis, which admits one run at a time through the
 * _analysisExecuting flag. _analysisGate guards _analyses and each job's Cancellation and
 * Execution, and _analysisStopping makes every entry point return early.
 */
using FusePlayer.Models;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

namespace FusePlayer.Services;

internal sealed partial class QuabenorHealthCenterService
{
    /// <summary>
    /// Matches a listed file exactly, or any path under a listed folder, comparing normalized full
    /// paths without regard to case; null lists count as empty. The folder is trimmed and given one
    /// platform separator, so on Windows "D:\Films" matches "D:\Films\a.mkv" but not
    /// "D:\FilmsOld\a.mkv".
    /// </summary>
    internal static bool WithinLibrary(string path, MediaLibraryData library)
    {
        // A path that Path.GetFullPath rejects with these exception types counts as outside the
        // library rather than failing the caller.
        try
        {
            string full = Path.GetFullPath(path);
            return (library.Files ?? []).Any(p => full.Equals(Path.GetFullPath(p), StringComparison.OrdinalIgnoreCase)) ||
                   (library.Folders ?? []).Any(p => full.StartsWith(Path.GetFullPath(p).TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return false; }
    }

    /// <summary>
    /// Re-verifies actor photo duplicates only for the given person ids and swaps their issues in
    /// the stored scan; an empty set schedules nothing.
    /// </summary>
    private async Task RefreshReportedCacheDuplicatesAsync(IReadOnlySet<int> people, CancellationToken token)
    {
        if (people.Count == 0) return;
        await _scheduler.Schedule("health.cache-duplicates-recheck", BackgroundWorkPriority.Maintenance, BackgroundResource.Disk,
            ct =>
            {
                string cacheDirectory = new TmdbMetadataStore().ImagesDirectory;
                // The fingerprint joins the paths after sorting them without regard to case, so
                // discovery order does not change it; the issue text keeps the original order.
                var confirmed = ActorArtworkCacheDeduplicator.FindConfirmedDuplicates(cacheDirectory, ct, people)
                    .Select(duplicate => IntegrityIssue("actor-cache-duplicate", QuabenorHealthCategory.Cache, "Doublon réel du cache d’acteur",
                        string.Join("\n", duplicate.Paths), duplicate.PersonId, duplicate.Paths[0],
                        string.Join('|', duplicate.Paths.Order(StringComparer.OrdinalIgnoreCase))) with
                    {
                        Severity = QuabenorHealthSeverity.Information,
                        PersonId = int.Parse(duplicate.PersonId),
                        VerifiedUtc = DateTime.UtcNow,
                        CheckStage = "Doublons de photos d’acteurs"
                    })
                    .ToArray();
                // Checked before the lock, so a cancelled recheck never overwrites the stored
                // result.
                ct.ThrowIfCancellationRequested();
                QuabenorHealthScanResult? scan = null;
                lock (_resultGate)
                {
                    QuabenorHealthScanResult? existing = LoadLastScanLocked();
                    // With no stored scan there is nothing to merge into, and the confirmed
                    // duplicates are dropped.
                    if (existing is null) return;
                    // The first existing issue for each person supplies the display fields, such
                    // as actor name and libraries, that the new duplicate issues lack.
                    var actorLabels = existing.Issues
                        .Where(issue => issue.PersonId is > 0)
                        .GroupBy(issue => issue.PersonId!.Value)
                        .ToDictionary(group => group.Key, group => group.First());
                    // Only duplicate issues whose EntityId parses to a rechecked person are
                    // replaced; issues for other people, and non-numeric ids, are kept.
                    scan = existing with
                    {
                        Issues = existing.Issues
                            .Where(issue => issue.Rule != "actor-cache-duplicate" ||
                                            !int.TryParse(issue.EntityId, out int personId) ||
                                            !people.Contains(personId))
                            .Concat(confirmed.Select(issue =>
                                actorLabels.TryGetValue(issue.PersonId!.Value, out QuabenorHealthIssue? label)
                                    ? issue with
                                    {
                                        ActorName = label.ActorName,
                                        EntityLabel = label.EntityLabel,
                                        LibraryNames = label.LibraryNames,
                                        Association = label.Association,
                                        TechnicalDetails = label.TechnicalDetails
                                    }
                                    : issue))
                            .ToArray()
                    };
                    scan = StoreResultLocked(scan, true);
                }
                // Listeners are notified after the lock is released, and only if storing returned
                // a result.
                if (scan is not null) NotifyResults(scan);
            }, cancellationToken: token, userInitiated: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Overlays the in-memory series-count corrections: stored series-count issues for a corrected
    /// series are dropped and that series' correction issues are appended.
    /// </summary>
    private QuabenorHealthScanResult? WithSeriesCountCorrections(QuabenorHealthScanResult? scan)
    {
        if (_seriesCountCorrections.IsEmpty) return scan;
        // With no stored scan, a blank result is built so the corrections can still be shown.
        scan ??= new QuabenorHealthScanResult(
            1, DateTime.UtcNow, false, 0, Array.Empty<QuabenorHealthIssue>(), 7);
        // Taking a snapshot of the concurrent dictionary lets the filter and the append see the
        // same set of series.
        var corrected = _seriesCountCorrections.ToArray();
        var ids = corrected.Select(pair => pair.Key.ToString()).ToHashSet(StringComparer.Ordinal);
        return scan with
        {
            Issues = scan.Issues
                .Where(issue => issue.Rule != SeriesCountRule || !ids.Contains(issue.EntityId))
                .Concat(corrected.SelectMany(pair => pair.Value))
                .ToArray()
        };
    }

    internal async Task UpdateSeriesCountDiagnosticAsync(
        SeriesOfficialCountSummary summary, string path, string title,
        IReadOnlyList<MediaLibraryData> libraries, BackgroundWorkPriority priority)
    {
        if (Volatile.Read(ref _analysisStopping) != 0)
            return;
        // A default ObservedUtc means the summary was never observed, so there is nothing to
        // report.
        if (summary.ObservedUtc == default) return;
        var token = _completenessCancellation.Token;
        string[] names = libraries.Where(library => WithinLibrary(path, library))
            .Select(library => library.Name).Distinct().ToArray();
        // An issue is raised only when the summary flags a source mismatch and the path lies in at
        // least one library.
        bool actionable = summary.SourceMismatch && names.Length > 0;
        // The fingerprint is a hash of the series members read through a SQL-resource job; it
        // stays empty when no issue is raised.
        string fingerprint = actionable
            ? await _scheduler.Schedule("health.series-count-identity", priority,
                BackgroundResource.Sql, _ => SourceHash(new TmdbMetadataStore().LoadSeriesMembers(summary.SeriesId)), cancellationToken: token)
            : "";
        // The id hashes the rule and series id, so every update for one series yields the same
        // issue id.
        var issues = actionable
            ? new[]
            {
                new QuabenorHealthIssue(LocalDataValidationStore.Hash(
                        SeriesCountRule + "|" + summary.SeriesId), SeriesCountRule,
                    QuabenorHealthCategory.Metadata, QuabenorHealthSeverity.Warning,
                    "Métadonnées série incohérentes",
                    "Les compteurs TMDB et la structure détaillée ne concordent pas. Synchronisez cette série depuis sa fiche pour vérifier la structure complète.",
                    summary.SeriesId.ToString(), path,
                    "", "", "",
                    title, "Total officiel d’épisodes contradictoire", fingerprint,
                    summary.Details, names, VerifiedUtc: summary.ObservedUtc,
                    Association: summary.Source, CheckStage: "Structure officielle TMDB")
            }
            : Array.Empty<QuabenorHealthIssue>();
        await _scheduler.Schedule("health.series-count-result", priority, BackgroundResource.Disk,
            ct =>
            {
                // The dictionary holds only non-empty arrays, so a series with no issue loses its
                // entry and is no longer overlaid.
                if (issues.Length == 0) _seriesCountCorrections.TryRemove(summary.SeriesId, out _);
                else _seriesCountCorrections[summary.SeriesId] = issues;
                QuabenorHealthScanResult? snapshot;
                lock (_resultGate)
                {
                    // All current corrections, not just this series, are reapplied to the stored
                    // scan before it is saved.
                    QuabenorHealthScanResult? scan = WithSeriesCountCorrections(LoadLastScanLocked());
                    snapshot = scan is null ? null : StoreResultLocked(scan, true);
                }
                if (snapshot is not null) NotifyResults(snapshot);
            }, cancellationToken: token);
        NotifyHealthCorrection();
    }

    /// <summary>
    /// Checkpoint state for one actor synchronization; MetadataSaved defaults to false.
    /// </summary>
    private sealed record ActorSyncCheckpoint(
        int Version, int PersonId, string Name, string Language, string TaskId,
        bool MetadataSaved = false);

    private static readonly string StateDirectory = StorageRootService.HealthRoot;
    private static readonly string LastScanPath = Path.Combine(StateDirectory, "last-scan.json");
    private static readonly string IgnoredPath = Path.Combine(StateDirectory, "ignored.json");
    /// <summary>
    /// Case-insensitive, so ".MKV" and ".mkv" match alike.
    /// </summary>
    private static readonly HashSet<string> RelocationExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mkv", ".mp4", ".avi", ".mov", ".webm", ".wmv", ".m4v", ".ts", ".m2ts", ".mpg",
        ".mpeg", ".flv", ".vob", ".ogm", ".mp3", ".flac", ".wav", ".aac", ".ogg", ".opus", ".m4a"
    };

    internal BackgroundTaskScheduler Scheduler => _scheduler;

    internal event Action<QuabenorHealthScanResult>? ScanCompleted;

    /// <summary>
    /// These kind strings must match those passed to GetOperationsSnapshot in GetAnalyses.
    /// </summary>
    private static string AnalysisKind(bool deep) => deep ? "health.scan.deep" : "health.scan.quick";
    private static string AnalysisName(bool deep) => deep ? "Analyse approfondie du Centre de santé" : "Analyse rapide du Centre de santé";
    /// <summary>
    /// There is one checkpoint file per depth, so at most one quick and one deep analysis persist.
    /// </summary>
    private static string CheckpointPath(bool deep) => Path.Combine(StateDirectory, deep ? "analysis-deep.json" : "analysis-quick.json");
    internal IReadOnlyList<BackgroundTaskView> GetAnalyses() => _scheduler.GetOperationsSnapshot(["health.scan.quick", "health.scan.deep"]);

    /// <summary>
    /// Library scope is refreshed on every call, but the restore and startup steps run once per
    /// instance thanks to the exchange on _startupAnalysesRegistered.
    /// </summary>
    internal async Task StartBackgroundAnalysesAsync(IReadOnlyList<MediaLibraryData> libraries, bool playlistsHidden)
    {
        SetCompletenessLibraries(libraries);
        if (Interlocked.Exchange(ref _startupAnalysesRegistered, 1) != 0) return;
        try
        {
            // The cached scan is restored first, so earlier results are visible before any
            // analysis runs.
            await _scheduler.Schedule("health.restore-visible-cache", BackgroundWorkPriority.Maintenance, BackgroundResource.Disk, _ => LoadLastScan()).ConfigureAwait(false);
            foreach (AnalysisCheckpoint checkpoint in await _scheduler.Schedule("health.restore-analysis", BackgroundWorkPriority.Maintenance, BackgroundResource.Disk,
                static _ => ReadCheckpoints()).ConfigureAwait(false))
            {
                if (Volatile.Read(ref _analysisStopping) != 0) return;
                RestoreCheckpointFindings(checkpoint);
                // A finished checkpoint is not rerun; a finished quick one is kept so the next
                // automatic quick analysis can reuse its findings.
                if (checkpoint.Finished)
                {
                    if (!checkpoint.Deep) _lastQuickCheckpoint = checkpoint;
                    continue;
                }
                var job = new AnalysisJob(checkpoint, libraries, playlistsHidden);
                lock (_analysisGate)
                    if (!_analyses.TryAdd(checkpoint.Deep, job)) continue;
                RegisterAnalysis(job);
                UiPerformanceTrace.Event("HEALTH_SCAN_CHECKPOINT_RESTORED", $"task={checkpoint.TaskId} stages={checkpoint.CompletedStages.Length} auto_resume=true");
            }
            // The stopping flag is checked again between steps, because each await can span a
            // shutdown request.
            if (Volatile.Read(ref _analysisStopping) == 0)
                await RestoreActorSynchronizationsAsync(libraries).ConfigureAwait(false);
            if (Volatile.Read(ref _analysisStopping) == 0)
                RequestAnalysis(libraries, playlistsHidden, false, userRequested: false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { UiPerformanceTrace.Event("HEALTH_STARTUP_ANALYSIS_FAILED", ex.ToString()); }
    }

    internal void RequestAnalysis(IReadOnlyList<MediaLibraryData> libraries, bool playlistsHidden, bool deep, bool userRequested = true)
    {
        if (Volatile.Read(ref _analysisStopping) != 0)
            return;
        // If a non-final analysis of this depth already exists, a user request nudges it (resume
        // first, then retry, then force start) and an automatic request does nothing.
        var existing = GetAnalyses().LastOrDefault(task => task.Kind == AnalysisKind(deep) && !task.IsFinal);
        if (existing is not null)
        {
            if (userRequested)
            {
                if (existing.CanResume) _scheduler.RequestTaskResume(existing.Id);
                else if (existing.CanRetry) _scheduler.RequestTaskRetry(existing.Id);
                else if (existing.CanForceStart) _scheduler.RequestTaskForceStart(existing.Id);
            }
            return;
        }
        AnalysisJob job;
        lock (_analysisGate)
        {
            // The pattern is also true when Execution is null, so a registered job that has not
            // started blocks a duplicate.
            if (_analyses.TryGetValue(deep, out AnalysisJob? current) &&
                current.Execution is not { IsCompleted: true }) return;
            job = new AnalysisJob(new AnalysisCheckpoint(
                2, $"health-scan:{Guid.NewGuid():N}", deep, DateTime.UtcNow, "", [], [],
                new Dictionary<string, string>(), null, false), libraries, playlistsHidden) { ForceRefresh = userRequested };
            // An automatic quick analysis starts from the last finished quick checkpoint's stages,
            // issues and revisions instead of from nothing.
            if (!userRequested && !deep && _lastQuickCheckpoint is { } reusable)
                job.Checkpoint = job.Checkpoint with
                {
                    Stages = reusable.Stages,
                    Issues = reusable.Issues,
                    PlaylistLabels = reusable.PlaylistLabels,
                    CompletedStages = reusable.CompletedStages,
                    CompletedUnits = reusable.CompletedUnits,
                    TotalUnits = reusable.TotalUnits,
                    ActiveStage = "Actualisation des résultats",
                    SourceRevision = reusable.SourceRevision,
                    LibrarySource = reusable.LibrarySource,
                    AssetRevision = reusable.AssetRevision
                };
            // The checkpoint is written before registration, so a restart can restore the job.
            WriteAnalysisCheckpoint(job.Checkpoint);
            _analyses[deep] = job;
        }
        RegisterAnalysis(job);
        if (userRequested) _scheduler.RequestTaskForceStart(job.Checkpoint.TaskId);
    }

    /// <summary>
    /// Returns null when an analysis may start; otherwise returns the reason shown while the task
    /// is deferred.
    /// </summary>
    private string? AnalysisResumeBlockReason()
    {
        if (Volatile.Read(ref _analysisStopping) != 0)
            return "Fermeture de Quabenor — checkpoint conservé";
        return Volatile.Read(ref _analysisExecuting) == 0
            ? null
            : "Une autre analyse du Centre de santé est en cours";
    }

    private void RegisterAnalysis(AnalysisJob job)
    {
        // The same delegate serves start and resume. The status shows the active stage, else the
        // last completed stage, else preparation, and the total is never below the completed
        // units.
        _scheduler.RegisterResumableOperation(
            job.Checkpoint.TaskId, AnalysisKind(job.Checkpoint.Deep), AnalysisName(job.Checkpoint.Deep),
            BackgroundWorkPriority.Maintenance, () => ExecuteAnalysis(job),
            job.Checkpoint.ActiveStage.Length > 0 ? "Reprise — " + job.Checkpoint.ActiveStage
                : job.Checkpoint.CompletedStages.LastOrDefault() ?? "Préparation de l’analyse",
            true, AnalysisResumeBlockReason, true, () => ExecuteAnalysis(job), () => InterruptAnalysis(job),
            job.Checkpoint.CreatedUtc, job.Checkpoint.CompletedUnits, Math.Max(job.Checkpoint.CompletedUnits, job.Checkpoint.TotalUnits),
            BackgroundTaskElementResolver.Health);
    }

    /// <summary>
    /// A running job is only signalled through its token; a job that never started is cancelled
    /// here.
    /// </summary>
    private void InterruptAnalysis(AnalysisJob job)
    {
        CancellationTokenSource? source;
        lock (_analysisGate) source = job.Cancellation;
        if (source is not null)
        {
            // A source that is already disposed means the run has ended, so the exception is
            // ignored.
            try { source.Cancel(); } catch (ObjectDisposedException) { }
            return;
        }
        DeleteCheckpoint(job);
        new BackgroundTaskScheduler.OperationHandle(_scheduler, job.Checkpoint.TaskId).Cancelled();
        lock (_analysisGate)
            if (ReferenceEquals(_analyses.GetValueOrDefault(job.Checkpoint.Deep), job)) _analyses.Remove(job.Checkpoint.Deep);
    }

    private void ExecuteAnalysis(AnalysisJob job)
    {
        string taskId = job.Checkpoint.TaskId;
        // Returns without running unless the scheduler still lists the operation as pending.
        if (!_scheduler.IsOperationPending(taskId)) return;
        string? block = AnalysisResumeBlockReason();
        if (block is not null)
        {
            _scheduler.DeferTaskExecution(taskId, block);
            return;
        }
        // The compare-exchange closes the gap between the block check above and claiming the run,
        // so only one analysis executes at a time.
        if (Interlocked.CompareExchange(ref _analysisExecuting, 1, 0) != 0)
        {
            _scheduler.DeferTaskExecution(taskId, "Une autre analyse du Centre de santé est en cours");
            return;
        }
        lock (_analysisGate)
        {
            // A shutdown may begin between the claim and the lock, so the flag is released and
            // nothing starts.
            if (Volatile.Read(ref _analysisStopping) != 0)
            {
                Volatile.Write(ref _analysisExecuting, 0);
                return;
            }
            var source = new CancellationTokenSource();
            // Cancellation and Execution are set under the lock, so InterruptAnalysis and
            // RequestAnalysis see a consistent job.
            job.Cancellation = source;
            job.Execution = Task.Run(() => RunAnalysisAsync(job, source));
        }
    }

    private static void CompleteCancellation(AnalysisJob job, BackgroundTaskScheduler.OperationHandle? operation)
    {
        try
        {
            // If deleting the checkpoint throws, the operation is reported as failed instead of
            // cancelled.
            DeleteCheckpoint(job);
            operation?.Cancelled();
        }
        catch (Exception ex)
        {
            operation?.Fail("L’annulation n’a pas pu retirer le checkpoint : " + ex.Message);
            UiPerformanceTrace.Event("HEALTH_SCAN_CANCEL_FAILED", ex.ToString());
        }
    }

    private void PrepareCheckpoint(AnalysisJob job, string sourceFingerprint)
    {
        // The checkpoint is written only when the source fingerprint changes, and it is saved to
        // disk before the in-memory copy is replaced.
        if (job.Checkpoint.SourceFingerprint == sourceFingerprint) return;
        var next = job.Checkpoint with { SourceFingerprint = sourceFingerprint, Version = 2 };
        WriteAnalysisCheckpoint(next);
        job.Checkpoint = next;
    }

    private static void DeleteCheckpoint(AnalysisJob job)
    {
        string path = CheckpointPath(job.Checkpoint.Deep);
        if (File.Exists(path)) File.Delete(path);
        // The ".bak" companion is removed too.
        if (File.Exists(path + ".bak")) File.Delete(path + ".bak");
    }
}
