/*
 * Runs manual TMDB metadata synchronization from the main window. It offers or resumes a
 * synchronization that was interrupted at close, runs a global pass over every media library,
 * builds the summary text, requires a safety backup first, and lets a running pass be stopped.
 * LibrarySyncButton_OnClick is the central path. It checks configuration, takes a backup through
 * RequirePreOperationBackupAsync, persists a pending-synchronization record, then synchronizes
 * each library under one parent scheduler operation with a child operation per library. The resume
 * and retry callbacks registered by ShowPendingLibrarySynchronizationPrompt re-enter that handler
 * or the single-library method. Shared fields such as _tmdbSynchronizationInProgress,
 * _tmdbSynchronizationCancellation and _tmdbSynchronizationRollbackRequested connect the running
 * pass to the context menu and to RequestTmdbSynchronizationCancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Offers or resumes a manual synchronization that Quabenor closed before finishing. The task is
    /// registered with the scheduler in every path that gets that far, even when the user declines.
    /// </summary>
    private async void ShowPendingLibrarySynchronizationPrompt()
    {
        if (_isClosing || _pendingLibrarySynchronization == null)
        {
            return;
        }
        // Playback takes priority over the modal, and the pending record itself is left in place
        // for a later attempt.
        if (HasActiveVideoPlayback)
        {
            // Ne pas consommer le drapeau quand la modale est reportée à l’ouverture
            // d’une vidéo : elle pourra s’afficher au prochain retour dans Quabenor.
            _pendingSynchronizationPromptShown = false;
            UiPerformanceTrace.Event("PLAYBACK_AUTOMATIC_PROMPT_DEFERRED", "synchronization");
            return;
        }

        // The rest of the method, including the callbacks registered below, works on the value
        // returned by ClonePendingLibrarySynchronization rather than on the field, and a null
        // result ends the prompt.
        var pending = ClonePendingLibrarySynchronization(_pendingLibrarySynchronization);
        if (pending == null)
        {
            return;
        }
        var library = pending.AllLibraries ? null : FindPendingLibrary(pending);
        // A single-library record whose library FindPendingLibrary no longer finds is dropped and
        // the session saved, so the prompt is not offered again for it.
        if (!pending.AllLibraries && library == null)
        {
            _pendingLibrarySynchronization = null;
            PersistSession();
            return;
        }

        var label = pending.AllLibraries
            ? LocalizationService.Get("toutes les médiathèques")
            : library!.Name;
        // The same id is used for registration below and for the final RequestTaskResume or
        // RequestTaskRetry call, so both must refer to one task.
        var taskId = SynchronizationTaskId(pending, library);
        // The scheduled delegate enumerates this array rather than the live library collection.
        var libraries = _mediaLibraries.ToArray();
        bool hasCheckpoint;
        try
        {
            // The checkpoint read goes through the scheduler under the SQL resource; for an
            // all-libraries record, one library with a checkpoint is enough to make hasCheckpoint
            // true.
            hasCheckpoint = await _backgroundTaskScheduler.Schedule(
                "tmdb.checkpoint-read",
                BackgroundWorkPriority.UserSynchronization,
                BackgroundResource.Sql,
                _ => pending.AllLibraries
                    ? libraries.Any(HasSynchronizationCheckpoint)
                    : library != null && HasSynchronizationCheckpoint(library));
        }
        catch (OperationCanceledException)
        {
            // A cancelled read ends the method without registering any task.
            return;
        }
        catch (Exception exception)
        {
            // Other read failures are treated as "no checkpoint": the task is still registered,
            // but as not retryable, and the dialog offers "Relancer" instead of "Continuer".
            UiPerformanceTrace.Event("BACKGROUND_TASK_CHECKPOINT_UNAVAILABLE", exception.Message);
            hasCheckpoint = false;
        }
        // The await above may have overlapped window closing, so nothing is registered or shown
        // once closing has started.
        if (_isClosing)
        {
            return;
        }
        // Automatic resume needs all three conditions; for example ResumeAfterRestart true with no
        // checkpoint gives false, so the dialog is shown instead.
        var shouldResume = pending.ResumeAfterRestart && hasCheckpoint && !_safeMode.IsSafeMode;
        _backgroundTaskScheduler.RegisterResumableOperation(
            taskId,
            "tmdb.synchronization",
            pending.AllLibraries ? "Synchronisation — toutes les médiathèques" : $"Synchronisation — {label}",
            BackgroundWorkPriority.Visible,
            () => QueueSynchronizationTaskExecution(taskId, () =>
            {
                if (pending.AllLibraries)
                {
                    // Set immediately before the click handler, which reads and clears it at entry
                    // and passes it on as resume: true.
                    _resumePendingAllLibrariesSynchronization = true;
                    LibrarySyncButton_OnClick(this, new RoutedEventArgs());
                }
                else if (library != null)
                {
                    _ = SynchronizeSingleMediaLibraryAsync(library, true, null, false, true);
                }
            }),
            hasCheckpoint ? "Checkpoint enregistré" : "Checkpoint à examiner avant reprise",
            shouldResume,
            PendingSynchronizationBlockReason,
            retryable: hasCheckpoint,
            retry: () => QueueSynchronizationTaskExecution(taskId, () =>
            {
                if (pending.AllLibraries)
                {
                    LibrarySyncButton_OnClick(this, new RoutedEventArgs());
                }
                else if (library != null)
                {
                    _ = SynchronizeSingleMediaLibraryAsync(library, true, null, false, false);
                }
            }),
            cancel: () => CancelSynchronizationFromTaskCenter(taskId),
            element: pending.AllLibraries
                ? BackgroundTaskElementResolver.AllLibraries
                : SynchronizationDisplayElement(library, pending.TargetFiles));
        // When automatic resume applies, the shouldResume value given at registration replaces the
        // dialog.
        if (shouldResume)
        {
            return;
        }
        // In safe mode the task stays registered in the task center, but no dialog is shown.
        if (_safeMode.IsSafeMode)
        {
            return;
        }
        var dialog = new ConfirmCloseDialog(
            "Reprendre la synchronisation",
            LocalizationService.Format("Continuer la synchronisation de « {0} » ?", label),
            "Une synchronisation manuelle a été interrompue lors de la fermeture de Quabenor. " +
                "Les éléments déjà traités sont conservés.",
            hasCheckpoint ? "Continuer" : "Relancer");
        // Both Loaded and Activated reassert the dialog above the video window, so it stays
        // visible when reactivated.
        dialog.Loaded += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
        dialog.Activated += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
        var resumeConsent = ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this));
        // A null dialog result, a false result or an unconfirmed dialog all count as declining;
        // the registered task remains available.
        if (!(resumeConsent ?? false) || !dialog.Confirmed)
        {
            return;
        }
        ShowLibrarySyncStatus(LocalizationService.Format("Préparation de {0}…", label));
        // The synchronous Render-priority invoke lets the status text paint before the scheduler
        // request starts work.
        Dispatcher.Invoke(() => { }, DispatcherPriority.Render);

        // With a checkpoint the task is resumed; without one it is retried through the retry
        // callback, which starts over rather than resuming.
        if (hasCheckpoint)
        {
            _backgroundTaskScheduler.RequestTaskResume(taskId);
        }
        else
        {
            _backgroundTaskScheduler.RequestTaskRetry(taskId);
        }
    }

    private void ShowLibrarySyncStatus(string text)
    {
        // The null check lets this run even when the status text element does not exist;
        // UpdateLayout then lays out the new text at once.
        if (LibrarySyncStatusText == null)
        {
            return;
        }
        LibrarySyncStatusText.Visibility = Visibility.Visible;
        LibrarySyncStatusText.Opacity = 1;
        LibrarySyncStatusText.Text = text;
        LibrarySyncStatusText.UpdateLayout();
    }

    /// <summary>
    /// Builds the status summary from non-zero counters, in a fixed order and joined by " • ". The
    /// Unmatched and Failed counts appear only inside the inspected fallback.
    /// </summary>
    private static string BuildSynchronizationSummary(
        TmdbSynchronizationReport report,
        int newProblemCount,
        int? newFilesOverride = null)
    {
        // When the report has no Inspected count, the six counters are summed; for example Matched
        // 2, Cached 3 and the rest 0 give "5 fichiers inspectés".
        var inspected = report.Inspected > 0
            ? report.Inspected
            : report.Matched + report.Cached + report.Unmatched + report.Skipped + report.Failed + report.Modified;
        // An explicit override replaces report.NewFiles; the global pass passes none and relies on
        // the NewFiles it accumulated itself.
        var newFiles = newFilesOverride ?? report.NewFiles;
        var parts = new List<string>();
        if (inspected > 0)
        {
            parts.Add(FormatSynchronizationBlock(inspected, "fichier inspecté", "fichiers inspectés"));
        }
        if (report.Cached > 0)
        {
            // “Déjà à jour” is itself a plural label in French.
            parts.Add(FormatSynchronizationBlock(report.Cached, "déjà à jour", "déjà à jour"));
        }
        if (report.Modified > 0)
        {
            parts.Add(FormatSynchronizationBlock(report.Modified, "modifié", "modifiés"));
        }
        if (report.Matched > 0)
        {
            parts.Add(FormatSynchronizationBlock(report.Matched, "correspondance", "correspondances"));
        }
        if (newFiles > 0)
        {
            parts.Add(FormatSynchronizationBlock(newFiles.Value, "nouveau fichier", "nouveaux fichiers"));
        }
        if (newProblemCount > 0)
        {
            parts.Add(FormatSynchronizationBlock(newProblemCount, "problème", "problèmes"));
        }
        if (report.Skipped > 0)
        {
            parts.Add(FormatSynchronizationBlock(report.Skipped, "ignoré", "ignorés"));
        }

        // With every counter at zero the generic completion text is returned; otherwise a result
        // looks like "5 fichiers inspectés • 1 correspondance".
        return parts.Count == 0
            ? "Synchronisation terminée."
            : string.Join(" • ", parts);
    }

    // Keep numbers and nouns together in French with non-breaking spaces, and
    // apply the plural agreement here so no display can show “1 problèmes”.
    private static string FormatSynchronizationBlock(int count, string singular, string plural)
    {
        // For example, count 1 with "nouveau fichier" yields "1", a non-breaking space, "nouveau",
        // a non-breaking space and "fichier"; every count other than 1 takes the plural.
        var unit = (count == 1 ? singular : plural).Replace(' ', '\u00A0');
        return $"{count}\u00A0{unit}";
    }

    private async void LibrarySyncButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Only one global pass runs at a time, so a click during a run is ignored, including a
        // resume or retry triggered from the task center.
        if (_tmdbSynchronizationInProgress)
        {
            return;
        }
        // The resume flag is consumed once here, so a later plain click never resumes by accident.
        var resumeRequested = _resumePendingAllLibrariesSynchronization;
        _resumePendingAllLibrariesSynchronization = false;
        // If a scheduler operation for "tmdb-sync:all" is already pending, this run was launched
        // from the task center; it aborts when that operation stops being pending during an await.
        var taskCenterLaunch = _backgroundTaskScheduler.IsOperationPending("tmdb-sync:all");

        ShowLibrarySyncStatus(LocalizationService.Format("Préparation de {0}…", LocalizationService.Get("toutes les médiathèques")));
        // Laisser WPF peindre le feedback avant les vérifications TMDB et la
        // première interrogation SQL.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
        if (taskCenterLaunch && !_backgroundTaskScheduler.IsOperationPending("tmdb-sync:all"))
        {
            return;
        }

        if (_mediaLibraries.Count == 0)
        {
            // Resume availability is restored on each early exit, so a declined precondition does
            // not lose the checkpoint offer in the task center.
            if (resumeRequested)
            {
                _backgroundTaskScheduler.ResetResumeAvailable("tmdb-sync:all", "Checkpoint enregistré");
            }
            LibrarySyncStatusText.Text = LocalizationService.Get("Ajoutez d’abord une médiathèque à synchroniser.");
            LibrarySyncStatusText.Visibility = Visibility.Visible;
            return;
        }

        // When TMDB is not configured, the settings dialog is shown, and the run continues only if
        // it left a configuration in place.
        if (!_tmdbMetadataService.IsConfigured)
        {
            var dialog = new TmdbSettingsDialog(false);
            dialog.Loaded += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
            dialog.Activated += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
            ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this));
            if (!_tmdbMetadataService.IsConfigured)
            {
                if (resumeRequested)
                {
                    _backgroundTaskScheduler.ResetResumeAvailable("tmdb-sync:all", "Checkpoint enregistré");
                }
                LibrarySyncStatusText.Text = LocalizationService.Get("Ajoutez votre jeton TMDB avant de synchroniser la médiathèque.");
                LibrarySyncStatusText.Visibility = Visibility.Visible;
                return;
            }
        }

        // The safety backup is mandatory; if it fails, the whole pass is abandoned before any
        // metadata is touched.
        if (!await RequirePreOperationBackupAsync("Synchronisation globale"))
        {
            if (resumeRequested)
            {
                _backgroundTaskScheduler.ResetResumeAvailable("tmdb-sync:all", "Checkpoint enregistré");
            }
            return;
        }
        // Rechecked because the backup await leaves time for the task-center operation to be
        // cancelled.
        if (taskCenterLaunch && !_backgroundTaskScheduler.IsOperationPending("tmdb-sync:all"))
        {
            return;
        }

        // The repository snapshot and its stamp are taken before any change and are used only by
        // the rollback branch of the cancellation handler.
        var synchronizationSnapshot = _mediaRepository.Load();
        var synchronizationSnapshotStamp = _mediaRepository.GetMetadataFileStamp();
        var synchronizationRollbackPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The pending record is persisted before work starts, so an interruption at close leaves
        // something for ShowPendingLibrarySynchronizationPrompt to offer at the next start.
        _activeManualLibrarySynchronization = CreatePendingAllLibrariesSynchronization();
        _pendingLibrarySynchronization = ClonePendingLibrarySynchronization(_activeManualLibrarySynchronization);
        PersistSession();
        using var synchronizationCancellation = new CancellationTokenSource();
        // The cancellation source is published for the context menu; there is no cancellation file
        // for a global pass, and the rollback and pause flags start cleared.
        _tmdbSynchronizationCancellation = synchronizationCancellation;
        _tmdbSynchronizationCancellationFile = null;
        _tmdbSynchronizationRollbackRequested = false;
        _tmdbSynchronizationInProgress = true;
        _taskCenterPauseRequested = false;
        // The parent operation gets pause, cancel, resume and retry callbacks; resume sets the
        // resume flag before re-entering this handler, while retry does not.
        var task = _backgroundTaskScheduler.BeginOperation(
            "tmdb-sync:all",
            "tmdb.synchronization",
            "Synchronisation — toutes les médiathèques",
            BackgroundWorkPriority.Visible,
            PauseSynchronizationFromTaskCenter,
            () => CancelSynchronizationFromTaskCenter("tmdb-sync:all"),
            () => QueueSynchronizationTaskExecution("tmdb-sync:all", () =>
            {
                _resumePendingAllLibrariesSynchronization = true;
                LibrarySyncButton_OnClick(this, new RoutedEventArgs());
            }),
            () => QueueSynchronizationTaskExecution("tmdb-sync:all", () =>
            {
                LibrarySyncButton_OnClick(this, new RoutedEventArgs());
            }),
            retryable: false,
            blockReason: PendingSynchronizationBlockReason,
            element: BackgroundTaskElementResolver.AllLibraries);
        _activeSynchronizationTask = task;
        using var taskScope = task.EnterScope();
        var completed = false;
        string? failure = null;
        // The problem keys active before the run let the final count include only problems that
        // this run introduced.
        var previouslyActiveProblemKeys = new HashSet<string>(
            _synchronizationProblems.Keys,
            StringComparer.OrdinalIgnoreCase);
        var problemsReportedByThisRun = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // These two locals record where the loop stopped, for the cancellation handler and the
        // finally block.
        MediaLibraryData? currentlySynchronizingLibrary = null;
        BackgroundTaskScheduler.OperationHandle? activeLibraryTask = null;
        try
        {
            var libraries = _mediaLibraries.ToArray();
            var total = new TmdbSynchronizationReport(0, 0, 0, 0, 0, 0, 0, 0, null);

            foreach (var library in libraries)
            {
                currentlySynchronizingLibrary = library;
                task.Report($"Médiathèque — {library.Name}");
                // Each child operation id combines the parent id with the library key, so each
                // library appears as its own entry under the global task.
                var libraryTask = _backgroundTaskScheduler.BeginOperation(
                    $"{task.Id}:{LibraryIndexStore.GetLibraryKey(library)}",
                    "tmdb.library-synchronization",
                    $"Synchronisation — {library.Name}",
                    BackgroundWorkPriority.Visible,
                    element: BackgroundTaskElementResolver.Library(
                        LibraryIndexStore.GetLibraryKey(library), library.Name));
                activeLibraryTask = libraryTask;
                using var libraryScope = libraryTask.EnterScope();
                // The files marked synchronized before this run, used later to count new files.
                var previouslySynchronized = new HashSet<string>(
                    library.SynchronizedFiles ?? [],
                    StringComparer.OrdinalIgnoreCase);
                LibrarySyncStatusText.Text = LocalizationService.Format("Préparation de {0}…", library.Name);
                LibrarySyncStatusText.Visibility = Visibility.Visible;
                var files = await GetIndexedLibraryFilesAsync(library, true, true);
                // Paths are added to the rollback set before syncing, so a rollback also covers
                // the library interrupted mid-way.
                synchronizationRollbackPaths.UnionWith(files);
                await TrackLibraryFileChangesAsync(library, files, BackgroundWorkPriority.Visible, true);
                var filesToSynchronize = files;
                // An indexed library with no files is marked synchronized with an empty list,
                // reported as 0 of 0, and skipped.
                if (filesToSynchronize.Length == 0)
                {
                    library.SynchronizedFiles = files
                        .Where(File.Exists)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    library.IsSynchronized = true;
                    InvalidateLibraryPresentationCache(library);
                    libraryTask.Report("Vérification", 0, 0);
                    libraryTask.Complete();
                    activeLibraryTask = null;
                    continue;
                }
                // Progress<T> created here posts each file name back to the UI thread, which
                // updates both the status text and the child task.
                var progress = new Progress<string>(fileName =>
                {
                    LibrarySyncStatusText.Text = LocalizationService.Format("{0}", fileName);
                    ReportSynchronizationTaskProgress(libraryTask, fileName);
                });
                var report = await _tmdbMetadataService.SynchronizeLibraryAsync(
                    library,
                    filesToSynchronize,
                    progress,
                    synchronizationCancellation.Token,
                    forceRefresh: true,
                    resume: resumeRequested);
                // Stops here even when the service returned normally after a cancellation request,
                // so no post-processing runs for a cancelled library.
                synchronizationCancellation.Token.ThrowIfCancellationRequested();
                // Never wait for network-backed poster/logo requests here.
                QueueOpportunisticLocalDataCompletion(library, filesToSynchronize);
                // Global synchronization inspects the whole indexed library, so its
                // absence set is authoritative for resolved problems.
                var createdProblems = ReplaceSynchronizationProblemsForFiles(library, filesToSynchronize, report.Problems);
                // Only the keys created by this run are collected;
                // RemoveResolvedSynchronizationProblems then clears problems for files of this
                // library that the run no longer reports.
                problemsReportedByThisRun.UnionWith(createdProblems);
                RemoveResolvedSynchronizationProblems(library, files, null);
                // New files are the indexed paths that were absent from the previous list; for
                // example previous {a, b} and indexed {a, b, c} give 1.
                var newFilesInReport = filesToSynchronize
                    .Count(path => !previouslySynchronized.Contains(path));
                library.IsSynchronized = true;
                // Only paths still on disk are kept, with duplicates removed regardless of case.
                library.SynchronizedFiles = files
                    .Where(File.Exists)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                InvalidateLibraryPresentationCache(library);
                // The running total adds each report, but NewFiles comes from the local count
                // rather than from report.NewFiles.
                total = new TmdbSynchronizationReport(
                    total.Matched + report.Matched,
                    total.Cached + report.Cached,
                    total.Unmatched + report.Unmatched,
                    total.Skipped + report.Skipped,
                    total.Failed + report.Failed,
                    total.Inspected + report.Inspected,
                    total.NewFiles + newFilesInReport,
                    total.Modified + report.Modified,
                    null);
                // Failed items produce a warning, but the library still completes and the loop
                // continues.
                if (report.Failed > 0)
                {
                    libraryTask.Warn($"{report.Failed} élément(s) nécessitent une nouvelle tentative.");
                }
                libraryTask.Report("Finalisation", 1, 1);
                libraryTask.Complete();
                activeLibraryTask = null;
            }
            PersistSession();
            foreach (var changedLibrary in libraries)
            {
                // Cached element counts are dropped for every library in the pass, so
                // RefreshLibraryFolders recomputes them.
                _libraryElementCounts.Remove(changedLibrary);
            }
            RefreshLibraryFolders();
            // A problem counts as new when this run reported it, it was not active before, and it
            // is still active; for example a key that was already known and reported again is not
            // counted.
            var newProblemCount = problemsReportedByThisRun.Count(key =>
                !previouslyActiveProblemKeys.Contains(key) &&
                _synchronizationProblems.ContainsKey(key));
            var synchronizationSummary = BuildSynchronizationSummary(total, newProblemCount);
            LibrarySyncStatusText.Text = synchronizationSummary;
            if (_selectedMediaLibrary != null)
            {
                // The summary is reasserted after the reload completes so the load
                // placeholder cannot overwrite the TMDB feedback.
                LibrarySyncStatusText.Text = LocalizationService.Get("Chargement des affiches et des informations…");
                // The Render yield paints the loading text before the reload starts.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
                await LoadSelectedLibraryFilesAsync(_selectedMediaLibrary, true);
                // A cancellation during the reload still leads to the cancellation handler instead
                // of the completed state.
                synchronizationCancellation.Token.ThrowIfCancellationRequested();
                LibrarySyncStatusText.Text = synchronizationSummary;
            }
            completed = true;
        }
        catch (TmdbNotConfiguredException)
        {
            failure = "Jeton TMDB absent ou invalide.";
            LibrarySyncStatusText.Text = LocalizationService.Get("Ajoutez votre jeton TMDB avant de synchroniser la médiathèque.");
        }
        catch (HttpRequestException)
        {
            failure = "TMDB inaccessible ou connexion refusée.";
            LibrarySyncStatusText.Text = LocalizationService.Get("TMDB est inaccessible ou le jeton a été refusé. Vérifiez la connexion et le jeton.");
        }
        catch (OperationCanceledException) when (synchronizationCancellation.IsCancellationRequested)
        {
            // The checkpoint of the interrupted library is marked as paused by the UI; SQLite, IO
            // and access errors are traced without stopping the cleanup.
            if (currentlySynchronizingLibrary != null)
            {
                try
                {
                    new TmdbSyncCheckpointStore(
                        LibraryIndexStore.GetLibraryKey(currentlySynchronizingLibrary),
                        currentlySynchronizingLibrary.Name)
                        .Pause("ui_canceled");
                }
                catch (Exception exception) when (exception is Microsoft.Data.Sqlite.SqliteException or IOException or UnauthorizedAccessException)
                {
                    UiPerformanceTrace.Event("SYNC_CHECKPOINT", "pause_failed=" + exception.Message);
                }
            }
            // Rollback restores cached metadata for every collected path from the snapshot; a
            // changed repository stamp is only traced, and the restore still goes ahead.
            if (_tmdbSynchronizationRollbackRequested)
            {
                var currentMetadataStamp = _mediaRepository.GetMetadataFileStamp();
                if (currentMetadataStamp != synchronizationSnapshotStamp)
                {
                    UiPerformanceTrace.Event(
                        "CACHE_STATE_OLDER_THAN_DB",
                        $"source=global_sync_rollback snapshot_revision={synchronizationSnapshotStamp} " +
                        $"current_revision={currentMetadataStamp} action=scoped_restore");
                }
                _tmdbMetadataService.RestoreCachedMetadataForFiles(synchronizationRollbackPaths, synchronizationSnapshot);
                LibrarySyncStatusText.Text = LocalizationService.Get("Synchronisation TMDB annulée.");
                if (_selectedMediaLibrary != null)
                {
                    await LoadSelectedLibraryFilesAsync(_selectedMediaLibrary, true);
                }
            }
            else
            {
                LibrarySyncStatusText.Text = LocalizationService.Get("Synchronisation TMDB arrêtée.");
            }
            LibrarySyncStatusText.Visibility = Visibility.Visible;
        }
        catch (Exception exception)
        {
            failure = exception.Message;
            WriteDiagnosticLog($"Synchronisation globale : {exception}");
            LibrarySyncStatusText.Text = LocalizationService.Get("La synchronisation a échoué.");
        }
        finally
        {
            // A child operation is still open only when the loop was interrupted inside a library;
            // it is marked as paused, cancelled or failed to match the outcome.
            if (activeLibraryTask != null)
            {
                if (_taskCenterPauseRequested)
                {
                    activeLibraryTask.Paused();
                }
                else
                {
                    if (synchronizationCancellation.IsCancellationRequested)
                    {
                        activeLibraryTask.Cancelled();
                    }
                    else
                    {
                        activeLibraryTask.Fail(failure ?? "Synchronisation interrompue.");
                    }
                }
            }
            // A pause is kept only when some library has a valid checkpoint; otherwise the parent
            // fails with a message saying a restart is possible.
            if (_taskCenterPauseRequested)
            {
                var hasCheckpoint = await HasSynchronizationCheckpointAsync(_mediaLibraries.ToArray());
                task.SetCheckpointAvailable(hasCheckpoint);
                if (hasCheckpoint) task.Paused();
                else task.Fail("Pause interrompue : aucun checkpoint valide n’est disponible. Relancer est possible.");
            }
            else if (synchronizationCancellation.IsCancellationRequested)
            {
                task.Cancelled();
            }
            else if (completed)
            {
                task.Complete();
            }
            else
            {
                // On failure, checkpoint availability is recorded before failing, so the task
                // center can offer a retry.
                task.SetCheckpointAvailable(await HasSynchronizationCheckpointAsync(_mediaLibraries.ToArray()));
                task.Fail(failure ?? "Synchronisation interrompue.");
            }
            LibrarySyncStatusText.Visibility = Visibility.Visible;
            _tmdbSynchronizationInProgress = false;
            _tmdbSynchronizationRollbackRequested = false;
            // Shared cancellation state is cleared only if it still belongs to this run.
            if (ReferenceEquals(_tmdbSynchronizationCancellation, synchronizationCancellation))
            {
                _tmdbSynchronizationCancellation = null;
                _tmdbSynchronizationCancellationFile = null;
            }
            // The pending record is kept while paused so the pass can be resumed; every other
            // outcome clears it.
            if (!_taskCenterPauseRequested)
            {
                ClearActiveManualSynchronization();
            }
            if (ReferenceEquals(_activeSynchronizationTask, task))
            {
                _activeSynchronizationTask = null;
            }
            _taskCenterPauseRequested = false;
            // Incremental synchronizations queued during the run are dispatched at Background
            // priority once nothing else is running; the pending flag prevents a second dispatch.
            if (!_isClosing &&
                !_tmdbSynchronizationInProgress &&
                !_incrementalSynchronizationTaskRunning &&
                !_incrementalSynchronizationDispatchPending &&
                _pendingIncrementalLibraryFiles.Count > 0)
            {
                _incrementalSynchronizationDispatchPending = true;
                _ = Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(DispatchNextIncrementalLibrarySynchronization));
            }
        }
        LibrarySyncStatusText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Creates and validates a pre-operation backup and returns whether the caller may proceed. A
    /// backup already in progress returns false at once, without a message.
    /// </summary>
    private async Task<bool> RequirePreOperationBackupAsync(string reason)
    {
        // Cleared first, so a failed or skipped backup never leaves an earlier backup id behind.
        _lastPreOperationBackupId = null;
        if (_preOperationBackupInProgress)
        {
            return false;
        }

        _preOperationBackupInProgress = true;
        var task = _backgroundTaskScheduler.BeginOperation(
            $"backup:pre-operation:{Guid.NewGuid():N}",
            "backup.pre-operation",
            $"Sauvegarde de sécurité — {reason}",
            BackgroundWorkPriority.UserSynchronization);
        try
        {
            task.Report("Création et validation du snapshot");
            // The session is flushed before the snapshot unless the app is in safe mode without
            // approved settings; a failed flush aborts the backup.
            if (!_safeMode.IsSafeMode || _safeModeSettingsApproved)
            {
                if (!PersistSession(flushImmediately: true))
                {
                    throw new IOException("La session courante n’a pas pu être enregistrée.");
                }
            }
            var result = await new QuabenorBackupService().CreateAsync(QuabenorBackupKind.PreOperation, reason);
            _lastPreOperationBackupId = result.Manifest.Id;
            task.Complete();
            return true;
        }
        catch (Exception exception)
        {
            task.Fail(exception.Message);
            UiPerformanceTrace.Event("BACKUP_VALIDATION_FAILED", $"reason={reason} error={exception}");
            QuabenorMessageBox.Show(
                DialogOwnerWindow,
                "La sauvegarde de sécurité a échoué. L’opération a été annulée.\n\n" + exception.Message,
                "Sauvegarde obligatoire",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }
        finally
        {
            // Always released, so a later operation can request a backup again.
            _preOperationBackupInProgress = false;
        }
    }

    private void LibrarySyncButton_OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The menu exists only while a pass is running with a published cancellation source.
        if (!_tmdbSynchronizationInProgress ||
            _tmdbSynchronizationCancellation == null ||
            sender is not FrameworkElement anchor)
        {
            return;
        }

        e.Handled = true;
        var menu = CreateQuabenorContextMenu();
        // "Annuler" cancels with a rollback of cached metadata; "Arrêter" stops and keeps what has
        // already been processed.
        AddContextAction(
            menu,
            LocalizationService.Get("Annuler la synchronisation"),
            () => RequestTmdbSynchronizationCancellation(rollback: true));
        AddContextAction(
            menu,
            LocalizationService.Get("Arrêter la synchronisation"),
            () => RequestTmdbSynchronizationCancellation(rollback: false));
        OpenContextMenu(menu, anchor, System.Windows.Controls.Primitives.PlacementMode.Bottom);
    }

    private void RequestTmdbSynchronizationCancellation(bool rollback)
    {
        if (!_tmdbSynchronizationInProgress || _tmdbSynchronizationCancellation == null)
        {
            return;
        }

        // The rollback flag must be set before Cancel, because the cancellation handler reads it
        // to choose between restore and stop.
        _tmdbSynchronizationRollbackRequested = rollback;
        // When a cancellation file path is set, "cancel" is written to it and IO errors are
        // ignored; the token is cancelled in every case.
        if (!string.IsNullOrWhiteSpace(_tmdbSynchronizationCancellationFile))
        {
            try { File.WriteAllText(_tmdbSynchronizationCancellationFile, "cancel"); }
            catch (IOException) { }
        }
        _tmdbSynchronizationCancellation.Cancel();
    }
}
