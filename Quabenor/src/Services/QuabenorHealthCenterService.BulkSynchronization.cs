/*
 * Runs a user-requested synchronization of a list of health targets, each a person or a media, as
 * a resumable scheduler operation whose per-target outcomes are checkpointed on disk, so a paused,
 * interrupted or shut-down run continues from the first target without an outcome.
 * RegisterBulkSynchronization hands the job to the scheduler, ExecuteBulkSynchronization starts
 * RunBulkSynchronizationAsync on the thread pool, and InterruptBulkSynchronization either cancels
 * that run or discards a job with no run. For each pending target the loop diagnoses it, fetches
 * it again from TMDB with retries, checks the stored record, prepares its images, diagnoses it
 * again and records the outcome through SaveSyncTarget. The job's Cancellation, Execution and
 * Checkpoint fields and the _syncJobs map are read and changed under _analysisGate, and a run
 * waits on _bulkExecutionGate before touching any target.
 */
using System.Text.Json;
using FusePlayer.Models;

namespace FusePlayer.Services;

internal sealed partial class QuabenorHealthCenterService
{
    /// <summary>
    /// An empty Outcome marks a pending target, so totalItems is the count already finished by an
    /// earlier pass while totalBytes carries the full target count. Both the run delegate and
    /// autoStart go through ExecuteBulkSynchronization, and the shutdown reason is given only while
    /// _analysisStopping is set.
    /// </summary>
    private void RegisterBulkSynchronization(BulkSyncJob job)
    {
        _scheduler!.RegisterResumableOperation(
            job.Id,
            "health.bulk-sync",
            BulkName(job),
            BackgroundWorkPriority.UserSynchronization,
            () => ExecuteBulkSynchronization(job),
            resumeDisplayState: "Checkpoint enregistré",
            allowPresentedResume: true,
            shutdownReasonProvider: () => Volatile.Read(ref _analysisStopping) != 0 ? "Fermeture de Quabenor" : null,
            ownsRecovery: true,
            autoStart: () => ExecuteBulkSynchronization(job),
            interruptAction: () => InterruptBulkSynchronization(job),
            createdUtc: job.Checkpoint.CreatedUtc,
            totalItems: job.Checkpoint.Targets.Count(target => target.Outcome.Length > 0),
            totalBytes: job.Checkpoint.Targets.Length,
            elementResolver: BackgroundTaskElementResolver.Health);
    }

    private void ExecuteBulkSynchronization(BulkSyncJob job)
    {
        // Nothing starts unless the scheduler still holds this operation as pending.
        if (!_scheduler!.IsOperationPending(job.Id)) return;
        var deferExecution = false;
        lock (_analysisGate)
        {
            // Testing and setting Execution inside the same lock keeps two concurrent calls from
            // both seeing no running pass and starting two loops over one checkpoint; a call
            // during shutdown or while a pass runs is deferred instead.
            if (Volatile.Read(ref _analysisStopping) != 0 || (job.Execution is { IsCompleted: false }))
            {
                deferExecution = true;
            }
            else
            {
                // Each pass gets its own token source; RunBulkSynchronizationAsync disposes it and
                // clears job.Cancellation in its finally block.
                var cancellation = new CancellationTokenSource();
                job.Cancellation = cancellation;
                job.Execution = Task.Run(() => RunBulkSynchronizationAsync(job, cancellation));
            }
        }
        if (deferExecution)
        {
            // The deferral request is made after the lock is released.
            _scheduler.DeferTaskExecution(job.Id, "Attente de la fin de l’unité de synchronisation en cours");
            return;
        }
    }

    private void InterruptBulkSynchronization(BulkSyncJob job)
    {
        CancellationTokenSource? cancellation;
        lock (_analysisGate) cancellation = job.Cancellation;
        // With a pass running, cancelling its token is enough: the run's cancellation handler
        // reads the requested state and settles the operation and checkpoint itself.
        // ObjectDisposedException is ignored because the run may dispose the source between the
        // read above and this call.
        if (cancellation is not null)
        {
            try { cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
            return;
        }
        // No pass is running, so the checkpoint files, the operation and the job entry are all
        // discarded here.
        DeleteBulkCheckpoint(job);
        new BackgroundTaskScheduler.OperationHandle(_scheduler!, job.Id).Cancelled();
        lock (_analysisGate) _syncJobs.Remove(job.Id);
    }

    private void SaveSyncTarget(BulkSyncJob job, int index, SyncTarget target)
    {
        // Version 2 and later checkpoints keep targets in batch files of SyncBatchSize entries,
        // and only the batch holding index is rewritten. With a batch size of 50, index 123 gives
        // start 100, and the new target goes into slot 23 of the 50 copied items.
        if (job.Checkpoint.Version >= 2)
        {
            var start = index / SyncBatchSize * SyncBatchSize;
            var items = job.Checkpoint.Targets.Skip(start).Take(SyncBatchSize).ToArray();
            items[index - start] = target;
            // The file is written before memory is updated, so memory never records an outcome
            // that did not reach disk.
            WriteAtomically(SyncBatchPath(job.Id, start), JsonSerializer.Serialize(new SyncBatchCheckpoint(start, items)));
            lock (_analysisGate) job.Checkpoint.Targets[index] = target;
            return;
        }
        // Version 1 rewrites the whole checkpoint from a copied array, then swaps in the new
        // record under the lock.
        var targets = job.Checkpoint.Targets.ToArray();
        targets[index] = target;
        var checkpoint = job.Checkpoint with { Targets = targets };
        WriteAtomically(BulkCheckpointPath(job.Id), JsonSerializer.Serialize(checkpoint));
        lock (_analysisGate) job.Checkpoint = checkpoint;
    }
    private static string SyncBatchPath(string id, int start)
    {
        // The start is padded to eight digits, so start 100 gives batch-00000100.json in the
        // ".items" directory beside the main checkpoint file.
        return Path.Combine(BulkCheckpointPath(id) + ".items", $"batch-{start:D8}.json");
    }

    /// <summary>
    /// Batch files are overlaid in place onto the targets of the main checkpoint; a missing batch
    /// leaves those targets as the main file has them.
    /// </summary>
    private static void RestoreSyncBatches(BulkSyncCheckpoint checkpoint)
    {
        if (checkpoint.Version < 2) return;
        for (var start = 0; start < checkpoint.Targets.Length; start += SyncBatchSize)
        {
            var batch = ReadState<SyncBatchCheckpoint>(SyncBatchPath(checkpoint.TaskId, start));
            if (batch is null) continue;
            // A batch is rejected whole when its start or length differs, or when any entry has
            // another key or language, a null name or error, or an outcome other than the five
            // known values. The last batch may be shorter: with 120 targets and a batch size of
            // 50, the batch at 100 must hold 20.
            if (batch.Start != start || batch.Targets is null
                || batch.Targets.Length != Math.Min(SyncBatchSize, checkpoint.Targets.Length - start)
                || batch.Targets.Where((target, offset) => target is null || target.Key != checkpoint.Targets[start + offset].Key
                    || target.Name is null || target.Error is null || target.Language != checkpoint.Targets[start + offset].Language
                    || target.Outcome is not ("" or "Success" or "Unavailable" or "NotApplicable" or "Failed")).Any())
            {
                // A rejected batch is logged and skipped, so its targets keep the state of the
                // main checkpoint.
                UiPerformanceTrace.Event("HEALTH_ACTOR_CHECKPOINT_INVALID", $"task={checkpoint.TaskId} batch={start}");
                continue;
            }
            Array.Copy(batch.Targets, 0, checkpoint.Targets, start, batch.Targets.Length);
        }
    }
    private static void DeleteBulkCheckpoint(BulkSyncJob job)
    {
        File.Delete(BulkCheckpointPath(job.Id));
        File.Delete(BulkCheckpointPath(job.Id) + ".bak");
        var batchDirectory = BulkCheckpointPath(job.Id) + ".items";
        if (Directory.Exists(batchDirectory))
        {
            // Batch file names come from the current target count, so this loop removes only the
            // batches that count implies.
            for (var start = 0; start < job.Checkpoint.Targets.Length; start += SyncBatchSize)
            {
                File.Delete(SyncBatchPath(job.Id, start));
                File.Delete(SyncBatchPath(job.Id, start) + ".bak");
            }
        }
        // The directory is removed only once it is empty, which leaves any file this loop did not
        // name in place.
        if (Directory.Exists(batchDirectory) && !Directory.EnumerateFileSystemEntries(batchDirectory).Any()) Directory.Delete(batchDirectory);
    }

    private async Task RunBulkSynchronizationAsync(BulkSyncJob job, CancellationTokenSource source)
    {
        BackgroundTaskScheduler.OperationHandle? parent = null;
        var token = source.Token;
        // finished is set only when the job ends for good, by completion or a requested cancel, so
        // the finally block drops it from _syncJobs; a paused or interrupted job stays for resume.
        var finished = false;
        var gateEntered = false;
        try
        {
            // Pause, cancel and interrupt all cancel the same token; which of them happened is
            // read back from the scheduler state in the cancellation handler.
            parent = _scheduler!.BeginOperation(job.Id, "health.bulk-sync", BulkName(job),
                BackgroundWorkPriority.UserSynchronization,
                onPause: () => { try { source.Cancel(); } catch (ObjectDisposedException) { } },
                onCancel: () => { try { source.Cancel(); } catch (ObjectDisposedException) { } },
                onInterrupt: () => { try { source.Cancel(); } catch (ObjectDisposedException) { } },
                onResume: () => { if (Volatile.Read(ref _analysisStopping) == 0) ExecuteBulkSynchronization(job); },
                hasCheckpoint: false, checkpointJson: null, startedUtc: job.Checkpoint.CreatedUtc,
                canResumeAfterShutdown: true, isLifecycleAction: false,
                elementResolver: BackgroundTaskElementResolver.Health);
            parent.SetCheckpointAvailable(true);
            using var parentScope = parent.EnterScope();
            var completed = job.Checkpoint.Targets.Count(item => item.Outcome.Length > 0);
            parent.Report("Attente des ressources de synchronisation", completed, job.Checkpoint.Targets.Length);
            // Waiting with the token lets a pause or cancel end the wait, and gateEntered makes
            // the finally block release only a gate that was actually taken.
            await _bulkExecutionGate.WaitAsync(token).ConfigureAwait(false);
            gateEntered = true;
            using var _ = _tmdb!.BeginTargetedSynchronizationScope();
            UiPerformanceTrace.Event("HEALTH_BULK_SYNC_STARTED", $"task={job.Id} targets={job.Checkpoint.Targets.Length}");
            BackgroundTaskScheduler.OperationHandle? activeBatch = null;
            var activeBatchStart = -1;
            for (var index = 0; index < job.Checkpoint.Targets.Length; index++)
            {
                token.ThrowIfCancellationRequested();
                var target = job.Checkpoint.Targets[index];
                // Targets finished in an earlier pass, including failed ones, are skipped on
                // resume.
                if (target.Outcome.Length > 0) continue;
                ReportBulkProgress(parent, job, "Synchronisation — " + target.Name);
                var batchStart = index / SyncBatchSize * SyncBatchSize;
                var batchCount = Math.Min(SyncBatchSize, job.Checkpoint.Targets.Length - batchStart);
                // A child operation is opened each time the loop crosses into a new batch, and the
                // previous one is completed first; its label is 1-based, so start 100 with 20
                // items reads "Lot 3 — fiches 101 à 120" for a batch size of 50.
                if (batchStart != activeBatchStart)
                {
                    activeBatch?.Complete();
                    activeBatchStart = batchStart;
                    activeBatch = _scheduler.BeginOperation(job.Id + ":batch:" + batchStart, "health.sync-batch",
                        $"Lot {batchStart / SyncBatchSize + 1} — fiches {batchStart + 1} à {batchStart + batchCount}",
                        BackgroundWorkPriority.UserSynchronization);
                }
                var child = activeBatch;
                child!.SetElement(target.PersonId > 0
                    ? BackgroundTaskElementResolver.Person(target.PersonId, target.Name)
                    : BackgroundTaskElementResolver.Media(target.MediaId, target.Name));
                using var scope = child.EnterScope();
                // Each target takes three progress steps within its batch.
                void TargetStep(string stage, int step) =>
                    child.Report(target.Name + " — " + stage, (index - batchStart) * 3 + step, batchCount * 3);
                try
                {
                    TargetStep("Vérification des données locales", 0);
                    var issues = target.PersonId > 0
                        ? await RefreshActorDiagnosticAsync(target.PersonId, job.Libraries, token, BackgroundWorkPriority.UserSynchronization).ConfigureAwait(false)
                        : await RefreshMediaDiagnosticAsync(target.MediaId, job.Libraries, token, BackgroundWorkPriority.UserSynchronization).ConfigureAwait(false);
                    // When the diagnosis finds nothing that can be synchronized, no TMDB request
                    // is made: the outcome is Unavailable if stored source data marks something
                    // unavailable, otherwise NotApplicable.
                    if (!issues.Any(CanSynchronize))
                    {
                        var unavailable = await _scheduler.Schedule("health.sync-source-result", BackgroundWorkPriority.UserSynchronization, BackgroundResource.Sql,
                            ct => HasUnavailableData(target), cancellationToken: token).ConfigureAwait(false);
                        SaveSyncTarget(job, index, target with { Outcome = unavailable ? "Unavailable" : "NotApplicable" });
                        TargetStep("Données déjà prêtes ou non disponibles à la source", 3);
                        ReportBulkProgress(parent, job, "Synchronisation");
                        UiPerformanceTrace.Event("HEALTH_ISSUE_NOT_APPLICABLE", $"target={target.Key} remote_request=false");
                        continue;
                    }
                    // This exception is caught below, so without TMDB each remaining target is
                    // marked Failed in turn rather than stopping the run.
                    if (!_tmdb!.IsConfigured) throw new InvalidOperationException("Configurez TMDB pour synchroniser ces fiches.");
                    // Saved means an earlier pass already stored this target; the stored record is
                    // checked first, and when it is gone Saved is cleared and persisted so the
                    // data is fetched again.
                    if (target.Saved)
                    {
                        var verified = await _scheduler.Schedule("health.sync-checkpoint-verify", BackgroundWorkPriority.UserSynchronization, BackgroundResource.Sql,
                            ct => target.PersonId > 0
                                ? _repository!.LoadPerson(target.PersonId, target.Language) is not null
                                : _repository!.LoadForFiles([_repository.FindPath(target.MediaId) ?? ""]).Count == 1,
                            cancellationToken: token).ConfigureAwait(false);
                        if (!verified)
                        {
                            target = target with { Saved = false };
                            SaveSyncTarget(job, index, target);
                        }
                    }
                    if (!target.Saved)
                    {
                        TargetStep("Récupération et enregistrement des données disponibles", 1);
                        await SynchronizeWithRetryAsync(target, job.Libraries, token).ConfigureAwait(false);
                        target = target with { Saved = true };
                        // Saved is persisted straight after the fetch, so a resume after an
                        // interruption skips the network request but still prepares images and
                        // runs the diagnosis again.
                        SaveSyncTarget(job, index, target);
                    }
                    await PrepareSyncImagesAsync(target, token).ConfigureAwait(false);
                    TargetStep("Vérification du résultat et actualisation du diagnostic", 2);
                    var remainingIssues = target.PersonId > 0
                        ? await RefreshActorDiagnosticAsync(target.PersonId, job.Libraries, token, BackgroundWorkPriority.UserSynchronization).ConfigureAwait(false)
                        : await RefreshMediaDiagnosticAsync(target.MediaId, job.Libraries, token, BackgroundWorkPriority.UserSynchronization).ConfigureAwait(false);
                    // Issues that are still synchronizable after the fetch make this target Failed
                    // through the general handler.
                    if (remainingIssues.Any(CanSynchronize))
                        throw new IOException("Des données récupérables restent manquantes ou n’ont pas pu être téléchargées.");
                    var sourceUnavailable = await _scheduler.Schedule("health.sync-source-result", BackgroundWorkPriority.UserSynchronization, BackgroundResource.Sql,
                        ct => HasUnavailableData(target), cancellationToken: token).ConfigureAwait(false);
                    SaveSyncTarget(job, index, target with { Outcome = sourceUnavailable ? "Unavailable" : "Success" });
                    TargetStep(sourceUnavailable ? "Fiche prête — certaines données ne sont pas fournies par TMDB" : "Fiche synchronisée", 3);
                    ReportBulkProgress(parent, job, "Synchronisation");
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    child.Cancelled();
                    throw;
                }
                catch (Exception ex)
                {
                    SaveSyncTarget(job, index, target with { Outcome = "Failed", Error = ex.Message });
                    child.Warn(target.Name + " : " + ex.Message);
                    TargetStep("Échec de cette fiche — poursuite du lot", 3);
                    ReportBulkProgress(parent, job, "Synchronisation");
                    UiPerformanceTrace.Event(target.PersonId > 0 ? "PERSON_SYNC_FAILED" : "HEALTH_MEDIA_SYNC_FAILED", $"target={target.Key} error={ex}");
                }
            }
            activeBatch?.Complete();
            var failures = job.Checkpoint.Targets.Count(target => target.Outcome == "Failed");
            var unavailableCount = job.Checkpoint.Targets.Count(target => target.Outcome == "Unavailable");
            var success = job.Checkpoint.Targets.Count(target => target.Outcome == "Success");
            var notApplicable = job.Checkpoint.Targets.Count(target => target.Outcome == "NotApplicable");
            if (failures > 0)
                parent.Warn($"Terminée avec {failures} erreur(s) et {unavailableCount} fiche(s) sans donnée supplémentaire disponible.");
            parent.Report($"Terminée — {success:N0} synchronisées · {notApplicable:N0} déjà prêtes · {unavailableCount:N0} indisponibles à la source · {failures:N0} erreurs",
                job.Checkpoint.Targets.Length, job.Checkpoint.Targets.Length);
            // Checked after the final report so a cancellation arriving at the very end keeps the
            // checkpoint instead of deleting it.
            token.ThrowIfCancellationRequested();
            DeleteBulkCheckpoint(job);
            parent.Complete();
            finished = true;
            UiPerformanceTrace.Event("HEALTH_BULK_SYNC_COMPLETED", $"task={job.Id} success={success} ready={notApplicable} errors={failures} unavailable={unavailableCount}");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            var scheduler = parent ?? new BackgroundTaskScheduler.OperationHandle(_scheduler!, job.Id);
            var requestedState = _scheduler!.GetOperationsSnapshot("health.bulk-sync").FirstOrDefault(item => item.Id == job.Id)?.State;
            if (requestedState == "CancelRequested")
            {
                DeleteBulkCheckpoint(job);
                scheduler.Cancelled();
                finished = true;
            }
            else if (Volatile.Read(ref _analysisStopping) != 0) scheduler.Interrupted();
            else if (requestedState == "PauseRequested") scheduler.Paused();
            else scheduler.Interrupted();
        }
        catch (OperationCanceledException) when (parent is null)
        {
        }
        catch (Exception ex)
        {
            parent?.Fail(ex.Message);
            UiPerformanceTrace.Event("HEALTH_BULK_SYNC_FAILED", ex.ToString());
        }
        finally
        {
            FlushHealthResults();
            if (gateEntered) _bulkExecutionGate.Release();
            lock (_analysisGate)
            {
                // Clearing Cancellation makes a later InterruptBulkSynchronization take its
                // discard path instead of cancelling a disposed source.
                job.Cancellation = null;
                if (finished) _syncJobs.Remove(job.Id);
            }
            source.Dispose();
        }
    }

    /// <summary>
    /// Finished counts every non-empty outcome, so with 10 targets, 4 successes and 1 failure, 5
    /// are finished and 5 remain.
    /// </summary>
    private static void ReportBulkProgress(BackgroundTaskScheduler.OperationHandle parent, BulkSyncJob job, string stage)
    {
        var items = job.Checkpoint.Targets;
        var completed = items.Count(target => target.Outcome.Length > 0);
        parent.Report($"{stage} · {items.Count(t => t.Outcome == "Success"):N0} réussies · {items.Count(t => t.Outcome == "Unavailable"):N0} indisponibles à la source · {items.Count(t => t.Outcome == "Failed"):N0} erreurs · {items.Length - completed:N0} restantes",
            completed, items.Length);
    }

    /// <summary>
    /// A person or a media is fetched again from TMDB. A network failure or a rate limit is tried
    /// again up to three times, after 2 then 4 seconds; any other failure ends the target at once.
    /// </summary>
    private async Task SynchronizeWithRetryAsync(SyncTarget target, IReadOnlyList<MediaLibraryData> libraries, CancellationToken token)
    {
        // Attempt 1 failing waits 1 << 1 = 2 seconds, attempt 2 waits 4 seconds, and a network
        // failure or timeout on attempt 3 no longer matches the filter and propagates. A
        // cancellation during the delay throws from Task.Delay.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                if (target.PersonId > 0) await SynchronizePersonDataAsync(target, token).ConfigureAwait(false);
                else await SynchronizeMediaDataAsync(target, libraries, token).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (attempt < 3 && !token.IsCancellationRequested
                                       && ex is HttpRequestException or TimeoutException)
            {
                UiPerformanceTrace.Event("HEALTH_SYNC_RETRY", $"target={target.Key} attempt={attempt} error={ex.Message}");
                await Task.Delay(TimeSpan.FromSeconds(1 << attempt), token).ConfigureAwait(false);
            }
        }
    }

    private async Task SynchronizePersonDataAsync(SyncTarget target, CancellationToken token)
    {
        UiPerformanceTrace.Event("PERSON_SYNC_STARTED", $"person={target.PersonId} language={target.Language}");
        var started = DateTime.UtcNow;
        // forceRefresh makes the fetch bypass the cached person, and the time taken before it is
        // compared with CachedAtUtc to prove the stored record was written by this fetch.
        await _tmdb!.LoadPersonAsync(target.PersonId, target.Language, token, includeCredits: true, includeMovies: false, forceRefresh: true)
            .ConfigureAwait(false);
        var result = await _scheduler!.Schedule("health.actor-verify", BackgroundWorkPriority.UserSynchronization, BackgroundResource.Sql,
            _ => _repository!.LoadPerson(target.PersonId, target.Language), cancellationToken: token).ConfigureAwait(false);
        var evidence = _repository!.LoadPersonSourceEvidence(target.PersonId, "Profile", target.Language);
        // A verified Unavailable profile ends without checking the record, because the source
        // gives nothing more to store.
        if (SourceData.IsVerified(evidence) && evidence!.Availability == SourceDataAvailability.Unavailable) return;
        if (result is null || result.Value.Metadata.TmdbId != target.PersonId || result.Value.CachedAtUtc < started)
            throw new IOException("La source n’a pas actualisé la fiche. Les anciennes données et le diagnostic ont été conservés.");
    }

    /// <summary>
    /// True when a person's verified Profile or Portrait evidence is Unavailable, or when any
    /// source-data key of the stored record except Birthday is marked unavailable; a media record
    /// is looked up through its file path.
    /// </summary>
    private bool HasUnavailableData(SyncTarget target)
    {
        var evidence = target.PersonId > 0
            ? _repository!.LoadPerson(target.PersonId, target.Language)?.Metadata.SourceData
            : _repository!.LoadForFiles([_repository.FindPath(target.MediaId) ?? ""]).Values.FirstOrDefault()?.SourceData;
        if (target.PersonId > 0)
        {
            foreach (var item in new[] { "Profile", "Portrait" })
            {
                var entityEvidence = _repository!.LoadPersonSourceEvidence(target.PersonId, item, target.Language);
                if (entityEvidence is not null && SourceData.IsVerified(entityEvidence)
                    && entityEvidence.Availability == SourceDataAvailability.Unavailable) return true;
            }
        }
        return evidence?.Any(pair => pair.Key != "Birthday" && SourceData.IsUnavailable(evidence, pair.Key)) == true;
    }

    private async Task PrepareSyncImagesAsync(SyncTarget target, CancellationToken token)
    {
        // A person whose profile is verified unavailable at the source has no image to prepare.
        if (target.PersonId > 0)
        {
            var profileEvidence = await _scheduler!.Schedule("health.sync-image-source", BackgroundWorkPriority.UserSynchronization, BackgroundResource.Sql,
                _ => _repository!.LoadPersonSourceEvidence(target.PersonId, "Profile", target.Language), cancellationToken: token).ConfigureAwait(false);
            if (SourceData.IsVerified(profileEvidence) && profileEvidence!.Availability == SourceDataAvailability.Unavailable)
                return;
        }
        // For a person, the local profile path is wrapped in a TmdbMediaMetadata with a single
        // cast entry so the same thumbnail routine used for media can prepare it, with
        // includeProfiles set. Reads run on the Sql resource and thumbnail work on the Disk
        // resource.
        var images = await _scheduler!.Schedule("health.sync-local-images", BackgroundWorkPriority.UserSynchronization, BackgroundResource.Sql,
            _ => target.PersonId <= 0
                ? _repository!.LoadForFiles([_repository.FindPath(target.MediaId) ?? ""]).Values.FirstOrDefault()
                : new TmdbMediaMetadata { Cast = [new TmdbCastMemberMetadata { TmdbId = target.PersonId, ProfileLocalPath = _repository!.LoadPerson(target.PersonId, target.Language)?.Metadata.ProfileLocalPath }] },
            cancellationToken: token).ConfigureAwait(false);
        if (images is null) return;
        await _scheduler.Schedule("health.sync-thumbnails", BackgroundWorkPriority.UserSynchronization, BackgroundResource.Disk, ct =>
            LibraryThumbnailStore.PrepareMetadata([images], cancellationToken: ct, includeProfiles: target.PersonId > 0), cancellationToken: token)
            .ConfigureAwait(false);
    }
}
