/*
 * Turns raw scan findings into readable labels and merged technical details, keeps small scope
 * objects whose fields carry state into per-episode, per-actor and issue-filter callbacks, and
 * drives one analysis run and the service shutdown. RunAnalysisAsync registers a scheduler
 * operation, awaits ScanAsync, marks the checkpoint finished and notifies subscribers. On
 * cancellation it chooses how to close the operation from the recorded task state and the stopping
 * flag. ShutdownAsync raises that flag before cancelling jobs, so runs stopped by shutdown end as
 * interrupted instead of cancelled.
 */
using FusePlayer.Models;

namespace FusePlayer.Services;

internal sealed partial class QuabenorHealthCenterService
{
    private sealed partial class ScanContext
    {
        /// <summary>
        /// Falls back to an empty index list when the path has no membership entry, so the last
        /// line is never missing.
        /// </summary>
        internal string Location(DuplicateMediaItem item) => $"Media ID : {item.MediaId}\nChemin : {item.Path}\n" + "Index de médiathèque : " + string.Join(", ", memberships.GetValueOrDefault(item.Path) ?? Array.Empty<string>());

        /// <summary>
        /// Runs the diagnostic context's enrichment first; if that already set EntityLabel, the
        /// issue is returned untouched, so the label and details below are added only once.
        /// Example: category Actors, EntityId "42", no label for 42 gives "Acteur : Fiche locale
        /// incomplète".
        /// </summary>
        internal QuabenorHealthIssue Enrich(QuabenorHealthIssue issue)
        {
            issue = diagnosticContext.Enrich(issue);
            if (!string.IsNullOrWhiteSpace(issue.EntityLabel)) return issue;
            var name = "";
            if (!string.IsNullOrWhiteSpace(issue.PlaylistId))
            {
                name = "Playlist : " + playlistLabels.GetValueOrDefault(issue.PlaylistId!, "Playlist non disponible");
                // The primary location of the entity wins over the issue's own path when one is
                // found.
                var mediaPath = PrimaryLocationFor(issue.EntityId)?.Path ?? issue.Path;
                var title = metadataByPath.GetValueOrDefault(mediaPath)?.Title;
                if (!string.IsNullOrEmpty(title)) name += " — " + title;
            }
            else if (issue.Category is QuabenorHealthCategory.Actors or QuabenorHealthCategory.Cache && int.TryParse(issue.EntityId, out var personId))
            {
                name = "Acteur : " + personLabels.GetValueOrDefault(personId, "Fiche locale incomplète");
            }
            else
            {
                var mediaPath = PrimaryLocationFor(issue.EntityId)?.Path ?? issue.Path;
                // Title first, then the file name, then the problem label when no path is known at
                // all.
                name = metadataByPath.GetValueOrDefault(mediaPath)?.Title ?? (string.IsNullOrWhiteSpace(mediaPath) ? issue.ProblemLabel : Path.GetFileName(mediaPath));
                // Membership keys are looked up with the libraryLabels indexer, so each key is
                // expected to have a label there.
                if (memberships.TryGetValue(mediaPath, out var indexNames)) name += " — " + string.Join(", ", indexNames.Select(key => libraryLabels[key]));
            }
            var details = issue.TechnicalDetails;
            // Unlike the label, this uses issue.Path and the raw membership names rather than the
            // resolved media path and library labels.
            if (memberships.TryGetValue(issue.Path, out var membershipNames)) details += "\nIndex de médiathèque : " + string.Join(", ", membershipNames);
            // For these two rules the original Details move into TechnicalDetails and a fixed
            // caution replaces them.
            if (issue.Rule is "path-multiple-identities" or "identity-multiple-tmdb")
                return issue with { EntityLabel = name, Details = "Plusieurs identités ou associations ont été détectées pour cet élément. Consultez les détails techniques avant toute résolution.", TechnicalDetails = details + "\n" + issue.Details };
            return issue with { EntityLabel = name, TechnicalDetails = details };
        }
    }

    private sealed class EpisodeMatchScope
    {
        public HealthMediaMetadata container;
        public HealthMediaEntity entity;

        internal bool MatchesEpisode(HealthMediaMetadata m)
        {
            // The series id is the container's SeriesTmdbId, or its own TmdbId when the container
            // is the series itself. Example: container with SeriesTmdbId null and TmdbId 100
            // matches episodes whose SeriesTmdbId is 100, but only if their file exists.
            if (m.EpisodeNumber.HasValue && m.SeriesTmdbId == (container.SeriesTmdbId ?? container.TmdbId))
            {
                return File.Exists(m.Path);
            }
            return false;
        }

        internal bool MatchesEntity(HealthProgress p)
        {
            return p.MediaId == entity.MediaId;
        }
    }

    /// <summary>
    /// Counters and cause tallies shared by every actor of one refresh; actors.Length is the
    /// progress total.
    /// </summary>
    private sealed class ActorRefreshScope
    {
        public QuabenorHealthCenterService _service;
        public int portraits;
        public int thumbs;
        public int unavailable;
        public Dictionary<string, int> causes;
        public BackgroundTaskScheduler.OperationHandle operation;
        public QuabenorHealthIssue[] actors;

        internal HealthRepositorySnapshot CaptureSnapshot(CancellationToken token)
        {
            return _service._repository.CaptureHealthSnapshot(false, token);
        }
    }

    private sealed class ActorContextScope
    {
        public DiagnosticContext context;
        public ActorRefreshScope refresh;
    }

    private sealed class ActorReadinessScope
    {
        public QuabenorHealthIssue actor;
        public ActorContextScope scope;

        /// <summary>
        /// Requires actor.PersonId to have a value, since .Value is read directly.
        /// </summary>
        internal void RefreshActor(CancellationToken token)
        {
            var refresh = scope.refresh;
            var repository = refresh._service._repository;
            var personId = actor.PersonId.Value;
            // A blank actor language defaults to "fr-FR" before normalization.
            var metadataLanguage = TmdbPersonStore.NormalizeLanguage(string.IsNullOrWhiteSpace(actor.PersonLanguage) ? "fr-FR" : actor.PersonLanguage);
            var personMetadata = repository.LoadPerson(personId, metadataLanguage)?.Item1;
            var portrait = repository.ResolvePersonPortrait(personId, metadataLanguage, null, LocalAvailabilityService.Shared.ImageValid);
            if (portrait.Path is not null)
            {
                refresh.portraits++;
                repository.SavePersonProfileImagePath(personId, metadataLanguage, portrait.Path);
                // Thumbnail variants are prepared only when the cache profile asks for several
                // sizes and the resolved portrait is not itself a thumbnail.
                if (CacheProfileService.Current.PrepareMultipleThumbnailSizes && !portrait.IsThumbnail)
                {
                    var before = LibraryThumbnailStore.CountPreparedVariants(portrait.Path, "person", true, LocalAvailabilityService.Shared.ImageValid);
                    // Work happens only when variants are missing. Example: 1 of 3 before and 3
                    // after adds 2 to thumbs; Math.Max keeps a drop from lowering the count.
                    if (before.Available < before.Expected)
                    {
                        LibraryThumbnailStore.PrepareImageVariants(portrait.Path, "person", token, LocalAvailabilityService.Shared.ImageValid);
                        var after = LibraryThumbnailStore.CountPreparedVariants(portrait.Path, "person", true, LocalAvailabilityService.Shared.ImageValid);
                        refresh.thumbs += Math.Max(0, after.Available - before.Available);
                    }
                }
            }
            var localAvailability = LocalAvailabilityService.Shared.EvaluatePerson(personId, personMetadata, true, metadataLanguage, null, null);
            // All is true on an empty sequence, so with no portrait items the stale failure flag
            // is cleared too.
            if (localAvailability.Items.Where(item => item.Target?.Field.StartsWith("Portrait", StringComparison.Ordinal) ?? false).All(item => item.Ready))
            {
                var evidence = repository.LoadPersonSourceEvidence(personId, "Portrait", metadataLanguage);
                if (evidence?.SynchronizationFailed == true)
                {
                    // Clears only the failure fields and keeps the rest of the stored evidence.
                    repository.SavePersonSourceEvidence(personId, "Portrait", metadataLanguage, evidence with { SynchronizationFailed = false, FailureKind = SourceFailureKind.None, FailureMessage = "", HttpStatus = null });
                }
            }
            refresh.unavailable += localAvailability.UnavailableCount;
            foreach (var item in localAvailability.Items.Where(item => !item.Ready))
            {
                // The key is the failure kind name, or "name:status" when no failure kind is
                // recorded.
                var cause = item.FailureKind == SourceFailureKind.None ? $"{item.Name}:{item.StatusLabel}" : item.FailureKind.ToString();
                refresh.causes[cause] = refresh.causes.GetValueOrDefault(cause) + 1;
            }
            // Progress counts portraits found, not actors processed, against the actor total.
            refresh.operation.Report("Vérification locale et miniatures", refresh.portraits, refresh.actors.Length);
        }
    }

    private sealed class ActorIssueScope
    {
        public QuabenorHealthIssue actor;
        public ActorContextScope scope;

        internal QuabenorHealthIssue ActorIssue(CancellationToken cancellationToken)
        {
            return scope.context.ActorIssueFor(actor.PersonId.Value);
        }
    }

    private sealed class ActorIssueFilterScope
    {
        public HashSet<int?> ids;

        internal bool KeepIssue(QuabenorHealthIssue issue)
        {
            // Only "actor-local-state" issues for listed person ids are dropped; every other rule
            // is kept.
            return issue.Rule != "actor-local-state" || !ids.Contains(issue.PersonId);
        }
    }

    private async Task RunAnalysisAsync(AnalysisJob job, CancellationTokenSource source)
    {
        var scope = new AnalysisRunScope { _service = this, job = job };
        // Makes the rest of the method run asynchronously, so the caller gets the task back before
        // any scheduler work.
        await Task.Yield();
        // Stays null until BeginOperation returns, which lets the catch clauses tell an admission
        // cancellation from a cancelled run.
        scope.operation = null;
        try
        {
            scope.operation = _scheduler.BeginOperation(scope.job.Checkpoint.TaskId, AnalysisKind(scope.job.Checkpoint.Deep), AnalysisName(scope.job.Checkpoint.Deep), BackgroundWorkPriority.Maintenance, scope.Pause, scope.Resume, scope.Cancel, scope.Retry, false, AnalysisResumeBlockReason, scope.job.Checkpoint.CreatedUtc, true, true, BackgroundTaskElementResolver.Health);
            scope.operation.SetCheckpointAvailable(true);
            // A resumed run shows its active stage; the total is clamped so completed never
            // exceeds it.
            scope.operation.Report(scope.job.Checkpoint.ActiveStage.Length > 0 ? "Reprise — " + scope.job.Checkpoint.ActiveStage : "Préparation", scope.job.Checkpoint.CompletedUnits, Math.Max(scope.job.Checkpoint.TotalUnits, scope.job.Checkpoint.CompletedUnits));
            using (scope.operation.EnterScope())
            {
                var progress = new AnalysisProgress(scope.ReportProgress);
                var result = await ScanAsync(scope.job.Libraries, scope.job.PlaylistsHidden, scope.job.Checkpoint.Deep, progress, source.Token, scope.job).ConfigureAwait(false);
                // A cancellation arriving after ScanAsync returns still keeps the checkpoint from
                // being marked finished.
                source.Token.ThrowIfCancellationRequested();
                var checkpoint = scope.job.Checkpoint with { Finished = true, UpdatedUtc = DateTime.UtcNow };
                WriteAnalysisCheckpoint(checkpoint);
                scope.job.Checkpoint = checkpoint;
                if (!checkpoint.Deep) _lastQuickCheckpoint = checkpoint;
                if (result.Issues.Any(i => i.Rule is "catalog-unreadable" or "scan-stage-error"))
                    scope.operation.Warn("Certains contrôles n’ont pas pu être confirmés; les derniers résultats valides sont conservés.");
                scope.operation.Complete();
                // Subscriber exceptions are only logged, so a failing handler cannot turn a
                // completed operation into a failed one.
                try
                {
                    ScanCompleted?.Invoke(result);
                }
                catch (Exception ex)
                {
                    UiPerformanceTrace.Event("HEALTH_RESULT_NOTIFICATION_FAILED", ex.ToString());
                }
            }
        }
        catch (OperationCanceledException) when (source.IsCancellationRequested)
        {
            // Order matters: an explicit cancel request wins, then shutdown, then pause; any other
            // cancellation completes as cancelled. A handle is rebuilt from the task id when
            // BeginOperation never returned.
            var state = GetAnalyses().FirstOrDefault(scope.IsCurrentTask)?.State;
            var operation = scope.operation ?? new BackgroundTaskScheduler.OperationHandle(_scheduler, scope.job.Checkpoint.TaskId);
            if (state == "CancelRequested")
            {
                CompleteCancellation(scope.job, operation);
            }
            else if (Volatile.Read(ref _analysisStopping) != 0)
            {
                operation.Interrupted();
                UiPerformanceTrace.Event("HEALTH_SCAN_SHUTDOWN_CHECKPOINT", "task=" + scope.job.Checkpoint.TaskId);
            }
            else if (state == "PauseRequested")
            {
                operation.Paused();
                UiPerformanceTrace.Event("HEALTH_SCAN_PAUSED", $"task={scope.job.Checkpoint.TaskId} stages={scope.job.Checkpoint.CompletedStages.Length}");
            }
            else
            {
                CompleteCancellation(scope.job, operation);
            }
        }
        catch (OperationCanceledException) when (scope.operation == null)
        {
            // Reached only when the token source is not cancelled and no operation was registered.
            UiPerformanceTrace.Event("HEALTH_SCAN_ADMISSION_CANCELLED", "task=" + scope.job.Checkpoint.TaskId);
        }
        catch (Exception ex)
        {
            // Without a registered operation the failure is only logged.
            scope.operation?.Fail(ex.Message);
            UiPerformanceTrace.Event("HEALTH_SCAN_FAILED", ex.ToString());
        }
        finally
        {
            try
            {
                // Runs whatever the outcome so journal progress is saved; a write failure is
                // logged instead of masking the original exception.
                scope.job.Journal?.Flush();
            }
            catch (Exception ex)
            {
                UiPerformanceTrace.Event("HEALTH_SCAN_CHECKPOINT_WRITE_FAILED", ex.ToString());
            }
            lock (_analysisGate)
            {
                // Cleared under the gate before the source is disposed; ShutdownAsync may still
                // race with disposal and ignores ObjectDisposedException for that reason.
                scope.job.Cancellation = null;
            }
            source.Dispose();
            // Reset last, after cleanup, so a new run can only start once this one has fully
            // released its resources.
            Volatile.Write(ref _analysisExecuting, 0);
        }
    }

    internal async Task ShutdownAsync(bool waitForWorkers)
    {
        // Set before cancelling jobs so RunAnalysisAsync's cancellation handler reports them as
        // interrupted.
        Volatile.Write(ref _analysisStopping, 1);
        StopAutomaticRefresh();
        _completenessCancellation.Cancel();
        _completenessRepair.Stop();
        var repairStopped = _completenessRepair.StopAsync();
        AnalysisJob[] analyses;
        BulkSyncJob[] syncJobs;
        // Job lists are copied under the gate, then cancelled outside it.
        lock (_analysisGate)
        {
            analyses = _analyses.Values.ToArray();
            syncJobs = _syncJobs.Values.ToArray();
        }
        foreach (var job in analyses)
        {
            try
            {
                // A run may have disposed its source already, so ObjectDisposedException is
                // ignored.
                job.Cancellation?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
        foreach (var job in syncJobs)
        {
            try
            {
                job.Cancellation?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
        if (waitForWorkers)
        {
            try
            {
                // Waits for every job execution and the repair stop, at most ten seconds; a
                // timeout or job failure is logged and shutdown continues.
                await Task.WhenAll(analyses.Select(job => job.Execution ?? Task.CompletedTask).Concat(syncJobs.Select(job => job.Execution ?? Task.CompletedTask)).Append(repairStopped)).WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                UiPerformanceTrace.Event("HEALTH_SCAN_SHUTDOWN_WAIT", ex.ToString());
            }
        }
        // Results are flushed whether or not workers were awaited.
        FlushHealthResults();
    }
}
