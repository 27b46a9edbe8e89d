using FusePlayer.Models;

namespace FusePlayer.Services;

/// <summary>
/// The analysis itself: one snapshot of the catalogue is taken, missing files are reconciled, then
/// the stages run over that snapshot, each through the journal so a checkpointed stage or unit is
/// reused instead of checked again.
/// </summary>
internal sealed partial class QuabenorHealthCenterService
{
    /// <summary>Stage order; the two deep-only stages are skipped by a quick scan.</summary>
    private static readonly string[] AnalysisStages =
    [
        "Périmètre des médiathèques", "Sources des médiathèques", "Maintenance SQL",
        "Identités et fichiers", "Progression et données orphelines", "Associations TMDB et épisodes",
        "Playlists et relations", "Acteurs et relations", "Images et métadonnées détaillées",
        "Doublons de photos d’acteurs", "Doublons et éditions"
    ];

    private async Task<QuabenorHealthScanResult> ScanAsync(IReadOnlyList<MediaLibraryData> libraries, bool playlistsHidden,
        bool deep, IProgress<QuabenorHealthScanProgress> progress, CancellationToken token, AnalysisJob job)
    {
        var scope = new AnalysisScope
        {
            owner = this, libraries = libraries, playlistsHidden = playlistsHidden, job = job, deep = deep,
            progress = progress, relocations = new(StringComparer.OrdinalIgnoreCase),
            duplicateDecisions = new Dictionary<string, DuplicateDecision>(),
            // Corrections recorded after these generations are laid over the result when it is stored.
            actorGeneration = Interlocked.Read(ref _actorRefreshGeneration),
            mediaSyncGeneration = Interlocked.Read(ref _mediaSyncGeneration),
            fileGeneration = Volatile.Read(ref _fileRefreshGeneration)
        };
        job.ActorGeneration = scope.actorGeneration;
        job.MediaGeneration = scope.mediaSyncGeneration;
        job.FileGeneration = scope.fileGeneration;
        job.SourceCapturedUtc = DateTime.UtcNow;
        job.Journal = null;
        var sourceRevision = await _scheduler.Schedule("health.source-revision", BackgroundWorkPriority.Maintenance,
            BackgroundResource.Sql, scope.ReadSourceRevision, cancellationToken: token).ConfigureAwait(false);
        var librarySource = await _scheduler.Schedule("health.library-source", BackgroundWorkPriority.Maintenance,
            BackgroundResource.Disk, scope.ReadLibrarySource, cancellationToken: token).ConfigureAwait(false);
        // Stages stored under another catalogue revision or library configuration are not reused.
        if (job.Checkpoint.SourceRevision != sourceRevision || job.Checkpoint.LibrarySource != librarySource)
            job.Checkpoint = job.Checkpoint with
            {
                SourceRevision = sourceRevision, LibrarySource = librarySource,
                Stages = job.Checkpoint.Stages?.Where(pair => scope.IsReusableStage(pair.Value))
                    .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal)
            };
        try
        {
            scope.snapshot = await _scheduler.Schedule("health.snapshot", BackgroundWorkPriority.Maintenance,
                BackgroundResource.Sql, scope.CaptureSnapshot, cancellationToken: token).ConfigureAwait(false);
            // A catalogue written during the capture is read once more, so the stages see one state.
            if (scope.snapshot.ChangedDuringCapture)
                scope.snapshot = await _scheduler.Schedule("health.snapshot", BackgroundWorkPriority.Maintenance,
                    BackgroundResource.Sql, scope.RecaptureSnapshot, cancellationToken: token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            scope.snapshotError = ex;
            UiPerformanceTrace.Event("HEALTH_SNAPSHOT_FAILED", ex.ToString());
        }
        if (scope.snapshot is not null)
        {
            job.MediaCount = scope.snapshot.Entities.Count;
            scope.duplicateDecisions = await _scheduler.Schedule("health.duplicate-decisions", BackgroundWorkPriority.Maintenance,
                BackgroundResource.Sql, scope.LoadDuplicateDecisions, cancellationToken: token).ConfigureAwait(false);
            job.FileSources = await _scheduler.Schedule("health.file-sources", BackgroundWorkPriority.Maintenance,
                BackgroundResource.Disk, scope.BuildFileSources, cancellationToken: token).ConfigureAwait(false);
            // Only files whose verified unit cannot be reused are probed for a relocation.
            var files = new FileReconcileScope
            {
                analysis = scope,
                fileUnits = job.Checkpoint.Stages?.GetValueOrDefault("Identités et fichiers")?.Units
            };
            files.probes = job.FileSources.Where(files.NeedsReverification).Select(pair => pair.Key)
                .ToHashSet(StringComparer.Ordinal);
            if (files.probes.Count > 0)
                scope.relocations = await _scheduler.Schedule("health.file-reconcile", BackgroundWorkPriority.Maintenance,
                    BackgroundResource.Disk, files.ReconcileFiles, cancellationToken: token).ConfigureAwait(false);
        }
        PrepareCheckpoint(job, await _scheduler.Schedule("health.input-hash", BackgroundWorkPriority.Maintenance,
            BackgroundResource.Disk, scope.ComputeInputHash, cancellationToken: token).ConfigureAwait(false));
        scope.result = await _scheduler.Schedule("health.analysis", BackgroundWorkPriority.Maintenance,
            BackgroundResource.Disk, scope.RunAnalysis, cancellationToken: token).ConfigureAwait(false);
        await _scheduler.Schedule("health.store-result", BackgroundWorkPriority.Maintenance,
            BackgroundResource.Disk, scope.StoreAnalysisResult, cancellationToken: token).ConfigureAwait(false);
        // The caller announces the stored result once the checkpoint is marked finished.
        return scope.result!;
    }

    /// <summary>
    /// Runs the stages over one snapshot. Without a snapshot the catalogue could not be read: the
    /// result then holds only that finding, and storing it keeps the previous issues.
    /// </summary>
    private QuabenorHealthScanResult Analyze(HealthRepositorySnapshot? snapshot, Exception? snapshotError,
        IReadOnlyList<MediaLibraryData> libraries, bool playlistsHidden, bool deep,
        IReadOnlyDictionary<string, DuplicateDecision> duplicateDecisions, IProgress<QuabenorHealthScanProgress>? progress,
        CancellationToken token, AnalysisJob job, Dictionary<string, FileRelocationResult> relocations)
    {
        if (snapshot is null)
            return new(RuleVersion, DateTime.UtcNow, deep, 0,
                [IntegrityIssue("catalog-unreadable", QuabenorHealthCategory.Database, "Catalogue illisible",
                    snapshotError?.Message ?? "Le catalogue n’a pas pu être lu.", "catalog") with
                { Severity = QuabenorHealthSeverity.Critical }], PresentationVersion);
        var scope = HealthLibraryScope.Build(snapshot, libraries, token);
        var data = scope.Data;
        job.Context = new DiagnosticContext(data, libraries);
        var context = new ScanContext
        {
            deep = deep, data = data, issues = [], cancellationToken = token, service = this, job = job,
            journal = job.Journal = new AnalysisJournal(this, job, progress, token),
            sources = StageSources(data, libraries, playlistsHidden, duplicateDecisions),
            playlistLabels = new(job.Checkpoint.PlaylistLabels ?? [], StringComparer.OrdinalIgnoreCase),
            scope = scope, libraries = libraries, playlistsHidden = playlistsHidden, progress = progress!,
            relocations = relocations, duplicateDecisions = duplicateDecisions,
            diagnosticContext = job.Context,
            entitiesById = data.Entities.GroupBy(entity => entity.MediaId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.DistinctBy(entity => entity.Path, StringComparer.OrdinalIgnoreCase).ToArray(), StringComparer.OrdinalIgnoreCase),
            entitiesByPath = data.Entities.GroupBy(entity => entity.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase),
            // A repeated old id keeps its first target, so an alias table with duplicates still loads.
            aliases = data.Aliases.GroupBy(alias => alias.OldMediaId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().MediaId, StringComparer.OrdinalIgnoreCase),
            unavailableRoots = libraries.SelectMany(library => (library.Folders ?? []).Concat(library.Files ?? []))
                .Where(root => !string.IsNullOrWhiteSpace(root) && !Directory.Exists(root) && !File.Exists(root))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            metadataByPath = data.Metadata.GroupBy(row => row.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase),
            baselineById = data.Baselines.Where(row => !string.IsNullOrWhiteSpace(row.MediaId))
                .GroupBy(row => row.MediaId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => ExistingFirst(group), StringComparer.OrdinalIgnoreCase),
            baselinesByPath = data.Baselines.GroupBy(row => row.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase),
            memberships = data.LibraryFiles.GroupBy(row => row.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Select(row => row.LibraryKey).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), StringComparer.OrdinalIgnoreCase),
            libraryLabels = DuplicateAssistantService.ResolveLibraryNames(data, libraries),
            personLabels = new(job.Context.Names)
        };
        var stages = AnalysisStages.Where(context.ShouldRunStage).ToArray();
        job.StageTotals = stages.ToDictionary(stage => stage, context.StageWeight);
        foreach (var stage in stages)
            context.RunStage(stage, stage switch
            {
                "Périmètre des médiathèques" => context.AddScopeOrphans,
                "Sources des médiathèques" => context.CheckLibrarySources,
                "Maintenance SQL" => context.CheckSqlMaintenance,
                "Identités et fichiers" => context.CheckIdentitiesAndFiles,
                "Progression et données orphelines" => context.CheckProgress,
                "Associations TMDB et épisodes" => context.AnalyzeAssociations,
                "Playlists et relations" => context.AnalyzePlaylists,
                "Acteurs et relations" => context.AnalyzeCast,
                "Images et métadonnées détaillées" => context.AnalyzeMetadataAndImages,
                "Doublons de photos d’acteurs" => context.AnalyzeActorCache,
                _ => context.AnalyzeDuplicates
            });
        context.journal.Flush();
        var issues = context.issues.Select(context.Enrich).DistinctBy(issue => issue.Id).ToArray();
        // A damaged catalogue is reported beside the stage findings.
        if (!string.Equals(data.IntegrityResult, "ok", StringComparison.OrdinalIgnoreCase))
            issues = [.. issues, IntegrityIssue("catalog-integrity", QuabenorHealthCategory.Integrity,
                "Contrôle SQLite en échec", data.IntegrityResult, "catalog") with { Severity = QuabenorHealthSeverity.Critical }];
        return new(RuleVersion, DateTime.UtcNow, deep, data.Entities.Count, issues, PresentationVersion);

        // Paths that still exist come first, so "one id, several existing files" looks at the
        // head of the list and a missing file still finds its last known size.
        static HealthBaseline[] ExistingFirst(IEnumerable<HealthBaseline> rows)
        {
            var distinct = rows.DistinctBy(row => row.Path, StringComparer.OrdinalIgnoreCase).ToArray();
            var existing = distinct.Where(row => File.Exists(row.Path) || Directory.Exists(row.Path)).ToArray();
            return existing.Length > 0 ? existing : distinct;
        }
    }

    /// <summary>
    /// A change of the scheduler's incident only changes the live notices laid over the stored
    /// result on every read, so listeners get that result again. With forceRefresh the last
    /// automatic quick analysis runs once more over its libraries.
    /// </summary>
    private async Task AnalyzeAsync(bool forceRefresh)
    {
        AnalysisJob? last;
        lock (_analysisGate) last = _analyses.GetValueOrDefault(false);
        if (forceRefresh && last is not null)
        {
            RequestAnalysis(last.Libraries, last.PlaylistsHidden, false, userRequested: false);
            return;
        }
        var scan = await _scheduler.Schedule("health.refresh-notices", BackgroundWorkPriority.Maintenance,
            BackgroundResource.Disk, _ => LoadLastScan()).ConfigureAwait(false);
        if (scan is not null) NotifyResults(scan);
    }

    /// <summary>
    /// The quick and deep analysis checkpoints left on disk, with their stages kept in the
    /// database loaded back. A checkpoint of another version or kind is ignored.
    /// </summary>
    private static IReadOnlyList<AnalysisCheckpoint> ReadCheckpoints() =>
        new[] { false, true }
            .Select(deep => ReadState<AnalysisCheckpoint>(CheckpointPath(deep)) is { } checkpoint
                && checkpoint.Version == CheckpointVersion && checkpoint.Deep == deep && checkpoint.TaskId.Length > 0
                    ? HydrateCheckpoint(checkpoint) : null)
            .OfType<AnalysisCheckpoint>().ToArray();

    /// <summary>
    /// Bulk synchronisations an earlier session left unfinished are registered again from their
    /// checkpoint files and batches, so the task centre offers to resume them.
    /// </summary>
    private async Task RestoreActorSynchronizationsAsync(IReadOnlyList<MediaLibraryData> libraries)
    {
        var checkpoints = await _scheduler.Schedule("health.restore-bulk-sync", BackgroundWorkPriority.Maintenance,
            BackgroundResource.Disk, _ => Directory.Exists(StateDirectory)
                ? Directory.EnumerateFiles(StateDirectory, "health-bulk-sync-*.json")
                    .Select(ReadState<BulkSyncCheckpoint>).OfType<BulkSyncCheckpoint>()
                    .Where(checkpoint => checkpoint.Targets is { Length: > 0 }).ToArray()
                : []).ConfigureAwait(false);
        foreach (var checkpoint in checkpoints)
        {
            RestoreSyncBatches(checkpoint);
            if (checkpoint.Targets.All(target => target.Outcome.Length > 0)) continue;
            BulkSyncJob job;
            lock (_analysisGate)
            {
                if (_syncJobs.ContainsKey(checkpoint.TaskId)) continue;
                job = new BulkSyncJob(checkpoint, libraries);
                _syncJobs.Add(job.Id, job);
            }
            RegisterBulkSynchronization(job);
            UiPerformanceTrace.Event("HEALTH_BULK_SYNC_RESTORED", $"task={checkpoint.TaskId} targets={checkpoint.Targets.Length}");
        }
    }

    /// <summary>
    /// One actor of the local reconciliation: the portrait is looked up and its thumbnails
    /// prepared. The causes of what stays missing and the counts of portraits found, thumbnails
    /// added and data unavailable at the source come back for the report.
    /// </summary>
    private Task<(Dictionary<string, int> Causes, int Portraits, int Thumbnails, int Unavailable)> ReconcilePersonAsync(
        QuabenorHealthIssue actor, CancellationToken token)
    {
        var refresh = new ActorRefreshScope
        {
            _service = this, causes = [], actors = [actor],
            operation = new BackgroundTaskScheduler.OperationHandle(_scheduler, "actor-local-reconciliation-267")
        };
        new ActorReadinessScope { actor = actor, scope = new ActorContextScope { refresh = refresh } }.RefreshActor(token);
        return Task.FromResult((refresh.causes, refresh.portraits, refresh.thumbs, refresh.unavailable));
    }

    /// <summary>A rooted path with a drive or share and no character a file name cannot hold.</summary>
    private static bool IsValidAbsolutePath(string? path) =>
        !string.IsNullOrWhiteSpace(path) && path.IndexOfAny(Path.GetInvalidPathChars()) < 0 && Path.IsPathFullyQualified(path);

    private sealed partial class ScanContext
    {
        /// <summary>A URL other than file:// (a stream, a web page) is not a catalogue file.</summary>
        internal static bool IsRemoteLocation(string path) =>
            Uri.TryCreate(path, UriKind.Absolute, out var uri) && !uri.IsFile;

        /// <summary>A path under none of the configured libraries is outside what the scan covers.</summary>
        internal bool IsPathOutsideScope(string path) => !libraries.Any(library => WithinLibrary(path, library));

        /// <summary>
        /// The entity the id resolves to through its aliases; an id shared by several entities gives
        /// the first of them by path.
        /// </summary>
        internal HealthMediaEntity? PrimaryLocationFor(string id) =>
            ResolveEntity(id) ?? (string.IsNullOrWhiteSpace(id) ? null
                : entitiesById.GetValueOrDefault(id)?.OrderBy(entity => entity.Path, StringComparer.OrdinalIgnoreCase).FirstOrDefault());
    }
}
