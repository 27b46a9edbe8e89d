/*
 * Runs a TMDB metadata synchronization for one media library by launching an external worker
 * process and applying its result to the library's state and UI. It first decides which files need
 * work: explicit targets, a resumed checkpoint's targets, every indexed file, or only files not
 * yet marked synchronized. It returns early, with a status message, when the synchronization
 * component is disabled, another run is active, the TMDB or backup checks fail, or nothing is left
 * to do. A run registers a scheduler task, sets the shared _tmdbSynchronization* fields that the
 * pause, cancel and rollback handlers read, and streams the worker's standard output. The exit
 * code and report then choose between stop or rollback, missing token, failure and success;
 * success updates the synchronized list, problems, presentation caches and session. The finally
 * block settles the task state, clears the shared fields and queues the next pending incremental
 * synchronization.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.RateLimiting;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using Control = System.Windows.Controls.Control;
using ControlTemplate = System.Windows.Controls.ControlTemplate;
using CornerRadius = System.Windows.CornerRadius;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridCell = System.Windows.Controls.DataGridCell;
using DataGridCheckBoxColumn = System.Windows.Controls.DataGridCheckBoxColumn;
using DataGridRow = System.Windows.Controls.DataGridRow;
using DataGridTextColumn = System.Windows.Controls.DataGridTextColumn;
using FontFamily = System.Windows.Media.FontFamily;
using GridLength = System.Windows.GridLength;
using Image = System.Windows.Controls.Image;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using Thickness = System.Windows.Thickness;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using Path = System.IO.Path;
namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// manual marks a user-started run: it refreshes the index, passes --force-refresh, requires a
    /// backup, enables pause and resume, and records a resumable pending entry. filesOverride
    /// restricts the run to the listed paths, and forceFilesOverride keeps those targets even when
    /// already synchronized and also forces a refresh. resumeRequested reuses the pending
    /// checkpoint's targets when none are given.
    /// </summary>
    internal async Task SynchronizeLibraryCoreAsync(
        MediaLibraryData library,
        bool manual,
        IReadOnlyCollection<string>? filesOverride = null,
        bool forceFilesOverride = false,
        bool resumeRequested = false)
    {
        // When resuming without explicit targets, the saved pending synchronization supplies both
        // the target list and its force flag, so a resumed targeted run covers the same files it
        // covered before the pause.
        if (resumeRequested && filesOverride == null && _pendingLibrarySynchronization?.TargetFiles is { } checkpointTargets)
        {
            filesOverride = checkpointTargets; forceFilesOverride = _pendingLibrarySynchronization.ForceTargetFiles;
        }
        var requestedTaskId = SynchronizationTaskId(library);
        // Captured before any await. If an operation with this id was pending at entry and is no
        // longer pending after a later await, the request is treated as withdrawn and the method
        // returns silently.
        bool requestedTaskPending = _backgroundTaskScheduler.IsOperationPending(requestedTaskId);
        if (!_safeMode.IsEnabled(SafeModeComponent.Synchronization))
        {
            // Each early exit on a resume request clears the scheduler's resume-available flag for
            // this library's task, so the task center stops offering a resume that was not
            // performed.
            if (resumeRequested) _backgroundTaskScheduler.ResetResumeAvailable(SynchronizationTaskId(library));
            if (manual) ShowToast("Réactivez la synchronisation dans le mode sans échec.");
            return;
        }
        if (_tmdbSynchronizationInProgress)
        {
            if (resumeRequested) _backgroundTaskScheduler.ResetResumeAvailable(SynchronizationTaskId(library));
            return;
        }
        // The visible UI state is captured up front so the same view (selected media, open season
        // page) can be restored after a successful run.
        bool selectedLibraryVisible = ReferenceEquals(_selectedMediaLibrary, library);
        bool seriesDetailsVisible = selectedLibraryVisible && _librarySeriesEpisodesPageVisible;
        int? selectedSeasonNumber = seriesDetailsVisible ? _librarySelectedSeasonNumber : null;
        string? selectedMediaPath = selectedLibraryVisible ? _libraryDetailMediaPath : null;
        bool wasSynchronized = library.IsSynchronized == true;
        // Case-insensitive set of already synchronized paths; a null SynchronizedFiles yields an
        // empty set, which makes an automatic run fall back to the full file list.
        var synchronizedPaths = library.SynchronizedFiles?.ToHashSet(StringComparer.OrdinalIgnoreCase)
            ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Manual runs without explicit targets request a forced index refresh; runs with targets
        // use the index as it is.
        string[] libraryFiles = filesOverride != null
            ? await GetIndexedLibraryFilesAsync(library).ConfigureAwait(true)
            : await GetIndexedLibraryFilesAsync(library, forceRefresh: manual).ConfigureAwait(true);
        if (requestedTaskPending && !_backgroundTaskScheduler.IsOperationPending(requestedTaskId)) return;
        await TrackLibraryFileChangesAsync(library, libraryFiles, BackgroundWorkPriority.Visible, true).ConfigureAwait(true);
        // Example: indexed [A, B, C] with {A} synchronized. Automatic run gives [B, C]; manual run
        // gives [A, B, C]; unforced targets [B, b, D] with D gone from disk give [B] after the
        // existence filter and case-insensitive Distinct; forced targets [A] give [A].
        var filesToSynchronize = filesOverride != null
            ? filesOverride.Where(File.Exists).Where(path => forceFilesOverride || !synchronizedPaths.Contains(path))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
            : manual ? libraryFiles
            : wasSynchronized && synchronizedPaths.Count > 0
                ? libraryFiles.Where(path => !synchronizedPaths.Contains(path)).ToArray()
                : libraryFiles;
        // Nothing to do: a pending resume is closed as completed with zero totals, and the stored
        // synchronized list is pruned to files still indexed.
        if (filesToSynchronize.Length == 0)
        {
            if (resumeRequested)
            {
                var completion = new BackgroundTaskScheduler.OperationHandle(_backgroundTaskScheduler, requestedTaskId);
                completion.Report("Finalisation", completed: 0, total: 0);
                completion.Complete();
                ClearActiveManualSynchronization();
            }
            if (wasSynchronized && synchronizedPaths.Count > 0)
            {
                var validatedPaths = libraryFiles.Where(synchronizedPaths.Contains)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // If pruning changed the stored list, the cached element count is cleared so it is
                // recomputed rather than shown stale.
                if (!validatedPaths.SequenceEqual(library.SynchronizedFiles ?? [], StringComparer.OrdinalIgnoreCase))
                    library.SynchronizedElementCount = null;
                library.SynchronizedFiles = validatedPaths;
                InvalidateLibraryPresentationCache(library);
                PersistSession();
            }
            RemoveResolvedSynchronizationProblems(library, libraryFiles);
            ShowLibrarySyncStatus(LocalizationService.Get("Médiathèque déjà à jour."));
            if (selectedLibraryVisible) await LoadSelectedLibraryFilesAsync(library, true).ConfigureAwait(true);
            return;
        }
        // Counts only files new to the synchronized set; a manual run over [A, B, C] with {A}
        // synchronized sends 3 files but gives 2 to the summary.
        int manualTotal = filesToSynchronize.Count(path => !synchronizedPaths.Contains(path));
        ShowLibrarySyncStatus(LocalizationService.Format("Préparation de {0}…", library.Name));
        // Awaiting an empty dispatcher callback at Render priority lets the preparation status
        // paint before the configuration and backup checks run.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
        if (!EnsureTmdbConfiguredForLibrarySync())
        {
            if (resumeRequested) _backgroundTaskScheduler.ResetResumeAvailable(SynchronizationTaskId(library));
            return;
        }
        if (manual && !await RequirePreOperationBackupAsync($"Synchronisation de {library.Name}").ConfigureAwait(true))
        {
            if (resumeRequested) _backgroundTaskScheduler.ResetResumeAvailable(SynchronizationTaskId(library));
            return;
        }
        // Repeated because the TMDB configuration and backup checks above could await for a while.
        if (requestedTaskPending && !_backgroundTaskScheduler.IsOperationPending(requestedTaskId)) return;
        // Another run may have started during the awaits above.
        if (_tmdbSynchronizationInProgress)
        {
            if (resumeRequested) _backgroundTaskScheduler.ResetResumeAvailable(SynchronizationTaskId(library));
            return;
        }

        // Problem keys before the run, compared later with the updated keys to count only newly
        // raised problems.
        var previouslyActiveProblemKeys = _synchronizationProblems.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Metadata held for the targets before the worker touches them; a rollback after
        // cancellation writes it back, and it also feeds the task's display element.
        var existingMetadata = _mediaRepository.LoadForFiles(filesToSynchronize);
        if (manual)
        {
            // Manual runs record what they are doing and persist a clone as the pending
            // synchronization, so a later resume can recover the targets and force flag;
            // TargetFiles stays null for full-library runs.
            _activeManualLibrarySynchronization = CreatePendingLibrarySynchronization(library);
            _activeManualLibrarySynchronization.TargetFiles = filesOverride == null ? null : filesToSynchronize.ToList();
            _activeManualLibrarySynchronization.ForceTargetFiles = forceFilesOverride;
            _pendingLibrarySynchronization = ClonePendingLibrarySynchronization(_activeManualLibrarySynchronization);
            PersistSession();
        }
        // The cancel file path is unique per run and handed to the worker through --cancel-file;
        // the finally block deletes it. The CancellationTokenSource is disposed when the method
        // returns.
        string cancelFile = Path.Combine(Path.GetTempPath(), $"quabenor-tmdb-{Guid.NewGuid():N}.cancel"); using var operationCancellation = new CancellationTokenSource();
        // Set before the task is registered so pause, cancel and rollback handlers called from the
        // task center find this run's token and file; the in-progress flag is what blocks
        // concurrent runs in the checks above.
        _tmdbSynchronizationCancellation = operationCancellation;
        _tmdbSynchronizationCancellationFile = cancelFile;
        _tmdbSynchronizationRollbackRequested = false;
        _tmdbSynchronizationInProgress = true;
        _taskCenterPauseRequested = false;
        var taskElement = SynchronizationDisplayElement(library, filesOverride, existingMetadata);
        // Pause and resume handlers are attached only for manual runs; cancel just signals the
        // token, and retry starts a new run without awaiting it.
        var syncTask = _backgroundTaskScheduler.BeginOperation(SynchronizationTaskId(library), "tmdb.synchronization",
            $"Synchronisation — {library.Name}", BackgroundWorkPriority.Visible,
            onPause: manual ? PauseSynchronizationFromTaskCenter : null, onCancel: () => operationCancellation.Cancel(),
            onResume: manual ? ResumeSynchronizationFromTaskCenter : null,
            onRetry: () => _ = RetryLibrarySynchronizationAsync(library),
            blockReason: PendingSynchronizationBlockReason, initialElement: taskElement);
        _activeSynchronizationTask = syncTask; using var synchronizationScope = syncTask.EnterScope();
        syncTask.Report("Préparation", completed: 0, total: filesToSynchronize.Length);
        bool completed = false;
        string? failureMessage = null;
        try
        {
            ShowLibrarySyncStatus(LocalizationService.Format("Préparation de {0}…", library.Name));
            // A return inside this try leaves completed false, so the finally block fails the task
            // with the failureMessage set just before it.
            string metadataWorker = FindQuabenorLibraryWorker();
            if (string.IsNullOrWhiteSpace(metadataWorker))
            {
                failureMessage = "Moteur de synchronisation introuvable.";
                ShowToast(LocalizationService.Get("Quabenor Library est introuvable. La synchronisation n’a pas été lancée."));
                return;
            }
            // Both output streams are redirected and decoded as UTF-8; the worker runs from its
            // own directory when the path has one.
            var metadataInfo = new ProcessStartInfo
            {
                FileName = metadataWorker,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Path.GetDirectoryName(metadataWorker) ?? AppContext.BaseDirectory
            };
            metadataInfo.ArgumentList.Add("--sync-tmdb");
            // The task parent id and element values let the worker's own task lines attach under
            // this scheduler task.
            metadataInfo.ArgumentList.Add("--task-parent-id"); metadataInfo.ArgumentList.Add(syncTask.Id);
            metadataInfo.ArgumentList.Add("--task-element-name"); metadataInfo.ArgumentList.Add(taskElement.Label);
            metadataInfo.ArgumentList.Add("--task-element-type"); metadataInfo.ArgumentList.Add(taskElement.Type);
            metadataInfo.ArgumentList.Add("--task-element-id"); metadataInfo.ArgumentList.Add(taskElement.Identity);
            metadataInfo.ArgumentList.Add("--cancel-file"); metadataInfo.ArgumentList.Add(cancelFile);
            metadataInfo.ArgumentList.Add("--type");
            // Missing library settings fall back to other-video, the system language, US
            // certification and the library artwork preference.
            metadataInfo.ArgumentList.Add(library.Type ?? "other-video");
            metadataInfo.ArgumentList.Add("--language");
            metadataInfo.ArgumentList.Add(library.Language ?? "system");
            metadataInfo.ArgumentList.Add("--certification-country");
            metadataInfo.ArgumentList.Add(library.CertificationCountry ?? "US");
            metadataInfo.ArgumentList.Add("--artwork-language");
            metadataInfo.ArgumentList.Add(library.ArtworkLanguagePreference ?? "library");
            metadataInfo.ArgumentList.Add("--sync-key");
            metadataInfo.ArgumentList.Add(LibraryIndexStore.GetLibraryKey(library));
            if (resumeRequested) metadataInfo.ArgumentList.Add("--resume");
            // L’actualisation explicite d’une médiathèque doit refaire TMDB même si les
            // chemins, tailles et dates
            // n’ont pas changé. Les synchronisations progressives et programmées
            // continuent d’utiliser leur cache intelligent.
            if (forceFilesOverride || manual)
                metadataInfo.ArgumentList.Add("--force-refresh");
            // Explicit targets and automatic incremental runs pass each selected file; otherwise
            // the worker gets the library's folders and loose files, skipping any that no longer
            // exist.
            if (filesOverride != null || (!manual && wasSynchronized && synchronizedPaths.Count > 0))
            {
                foreach (string path in filesToSynchronize)
                {
                    metadataInfo.ArgumentList.Add("--file");
                    metadataInfo.ArgumentList.Add(path);
                }
            }
            else
            {
                foreach (string folder in library.Folders ?? [])
                {
                    if (!Directory.Exists(folder)) continue;
                    metadataInfo.ArgumentList.Add("--folder");
                    metadataInfo.ArgumentList.Add(folder);
                }
                foreach (string file in library.Files ?? [])
                {
                    if (!File.Exists(file)) continue;
                    metadataInfo.ArgumentList.Add("--file");
                    metadataInfo.ArgumentList.Add(file);
                }
            }
            using var process = Process.Start(metadataInfo);
            if (process == null)
            {
                failureMessage = "Le moteur de synchronisation n’a pas démarré.";
                ShowToast(LocalizationService.Get("Quabenor Library n’a pas pu démarrer la synchronisation."));
                return;
            }
            TmdbSynchronizationReport? report = null;
            // Standard error is read concurrently with standard output so a full error pipe cannot
            // stall the worker while output is being drained.
            var standardErrorTask = process.StandardError.ReadToEndAsync();
            string? line;
            // Worker protocol, one line at a time: task-import lines are consumed first,
            // "PROGRESS\t" lines update the status and task progress, "RESULT\t" lines carry a
            // JSON report, and anything else is ignored.
            while ((line = await process.StandardOutput.ReadLineAsync().ConfigureAwait(true)) != null)
            {
                if (TryImportSynchronizationTasks(syncTask, line)) continue;
                if (line.StartsWith("PROGRESS\t", StringComparison.Ordinal))
                {
                    string status = line["PROGRESS\t".Length..];
                    LibrarySyncStatusText.Text = LocalizationService.Format("{0}", status);
                    ReportSynchronizationTaskProgress(syncTask, status);
                    continue;
                }
                if (!line.StartsWith("RESULT\t", StringComparison.Ordinal)) continue;
                try
                {
                    // A later RESULT line replaces an earlier one; a malformed one resets the
                    // report to null, which sends even a zero exit code down the failure branch.
                    report = JsonSerializer.Deserialize<TmdbSynchronizationReport>(line["RESULT\t".Length..]);
                }
                catch (JsonException)
                {
                    report = null;
                }
            }

            string? standardError = await standardErrorTask.ConfigureAwait(true);
            string? errorDetails = standardError;
            await process.WaitForExitAsync().ConfigureAwait(true);
            // Exit code 5 counts as a stop only when this run's token was cancelled; with a
            // rollback request the snapshot taken before the run is restored and a visible library
            // reloaded. Exit 5 without cancellation falls to the failure branch.
            if (process.ExitCode == 5 && operationCancellation.IsCancellationRequested)
            {
                if (_tmdbSynchronizationRollbackRequested)
                {
                    _tmdbMetadataService.RestoreCachedMetadataForFiles(filesToSynchronize, existingMetadata);
                    LibrarySyncStatusText.Text = LocalizationService.Get("Synchronisation TMDB annulée.");
                    if (selectedLibraryVisible) await LoadSelectedLibraryFilesAsync(library, true).ConfigureAwait(true);
                }
                else LibrarySyncStatusText.Text = LocalizationService.Get("Synchronisation TMDB arrêtée.");
                LibrarySyncStatusText.Visibility = Visibility.Visible;
            }
            else if (process.ExitCode == 3)
            {
                // Exit code 3 is reported like TmdbNotConfiguredException, as a missing or invalid
                // token.
                failureMessage = "Jeton TMDB absent ou invalide.";
                ShowToast(LocalizationService.Get("Ajoutez votre jeton TMDB avant de synchroniser la médiathèque."));
            }
            else if (process.ExitCode != 0 || report == null)
            {
                // The worker's trimmed standard error becomes the task failure message when
                // present; otherwise a message carrying the exit code is used.
                string detail = string.IsNullOrWhiteSpace(errorDetails) ? $"Le moteur de synchronisation a échoué (code {process.ExitCode})." : errorDetails.Trim();
                failureMessage = detail;
                WriteDiagnosticLog(string.IsNullOrWhiteSpace(errorDetails)
                    ? "Quabenor Library a échoué pendant la synchronisation TMDB."
                    : $"Quabenor Library — synchronisation TMDB : {errorDetails.Trim()}");
                ShowToast(LocalizationService.Get("La synchronisation de cette médiathèque a échoué."));
            }
            else
            {
                // Manual and forced runs queue local-data completion for the targets and report a
                // final validation step.
                if (manual || forceFilesOverride)
                {
                    QueueOpportunisticLocalDataCompletion(library, filesToSynchronize);
                    syncTask.Report("Validation finale", completed: 1, total: 1);
                }
                // Problems for the targets are replaced from the report, then resolved problems
                // across the indexed files are removed.
                var updatedProblemKeys = ReplaceSynchronizationProblemsForFiles(library, filesToSynchronize, report.Problems);
                RemoveResolvedSynchronizationProblems(library, libraryFiles); library.IsSynchronized = true;
                // The synchronized list is the whole indexed library still on disk, or with explicit
                // targets, the previously synchronized files plus this run's targets.
                var synchronizedNow = filesOverride == null ? null : filesToSynchronize.Concat(synchronizedPaths).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Example: indexed [A, B, C], prior {A}, targets [B] give synchronizedNow {A, B}
                // and the list [A, B] if both exist; without targets every indexed file still on
                // disk is listed.
                library.SynchronizedFiles = libraryFiles.Where(path => synchronizedNow == null || synchronizedNow.Contains(path))
                    .Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Only keys absent before the run count as new problems in the summary.
                int newProblems = updatedProblemKeys.Count(key => !previouslyActiveProblemKeys.Contains(key));
                string summary = BuildSynchronizationSummary(report, newProblems, manualTotal);
                LibrarySyncStatusText.Text = summary;
                // Forced targeted runs patch the current card data in place instead of reloading
                // the whole library; in series libraries every card sharing an episode grouping
                // key with a target is reloaded too.
                if (forceFilesOverride)
                {
                    GetLibraryCardSnapshot(library, out var metadataOrder, out var metadataByFile);
                    var mergedMetadata = new Dictionary<string, TmdbMediaMetadata>(metadataByFile, StringComparer.OrdinalIgnoreCase);
                    // Falls back to index order when the card snapshot has no order.
                    string[] cardOrder = metadataOrder.Length != 0 ? metadataOrder : libraryFiles.ToArray();
                    var affectedScopes = IsSeriesLibrary(library.Type)
                        ? filesToSynchronize.Select(BuildEpisodeGroupingKey).Where(scope => !string.IsNullOrWhiteSpace(scope)).ToHashSet(StringComparer.OrdinalIgnoreCase)
                        : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Affected-group cards in display order, followed by the targets, without
                    // duplicates.
                    string[] scanOrder = cardOrder.Where(path => affectedScopes.Contains(BuildEpisodeGroupingKey(path)))
                        .Concat(filesToSynchronize).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    foreach (var item in _mediaRepository.LoadForFiles(scanOrder))
                    {
                        mergedMetadata[item.Key] = item.Value;
                        // Dropping the full-metadata entry makes a later detail view load the
                        // updated record instead of a cached one.
                        _libraryFullMetadataByFile.Remove(item.Key);
                    }
                    UpdateLibraryPresentationCache(library, cardOrder, mergedMetadata);
                    // Restores the captured view: the detail pane for the previously shown media
                    // and, in series mode, the open season page when a positive series id is
                    // found.
                    if (selectedLibraryVisible)
                    {
                        _libraryMetadataByFile = mergedMetadata;
                        UpdateLibraryFilterValueChoices();
                        RenderFilteredLibraryItems(scanOrder, true);
                        if (!string.IsNullOrWhiteSpace(selectedMediaPath) &&
                            mergedMetadata.TryGetValue(selectedMediaPath, out var selectedMetadata))
                            ShowLibraryMediaDetails(selectedMediaPath, selectedMetadata);
                        if (seriesDetailsVisible && selectedSeasonNumber is { } selectedSeason)
                        {
                            int seriesTmdbId = GetSeriesTmdbId(_libraryDetailMetadata);
                            if (seriesTmdbId > 0)
                                OpenLibrarySeriesEpisodesPage(seriesTmdbId, selectedSeason);
                        }
                    }
                    PersistSession(true);
                    QueueLibraryHomeSectionsRefresh();
                    LibrarySyncStatusText.Text = summary;
                    ShowToast(LocalizationService.Get("Synchronisation du média terminée."));
                    completed = true;
                }
                else
                {
                    // Non-forced success invalidates the presentation cache; a visible library is
                    // fully reloaded, otherwise only its element count and label are recomputed.
                    InvalidateLibraryPresentationCache(library);
                    PersistSession();
                    if (selectedLibraryVisible)
                    {
                        // Recharge les fiches de la médiathèque affichée pour refléter les
                        // logos/poster/backdrop/crew/cast nouvellement téléchargés.
                        LibrarySyncStatusText.Text = LocalizationService.Get("Chargement des affiches et des informations…");
                        // Yields at Render priority so the loading message paints before the
                        // reload.
                        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
                        await LoadSelectedLibraryFilesAsync(library, true).ConfigureAwait(true);
                        LibrarySyncStatusText.Text = summary;
                    }
                    else
                    {
                        string[] importedFiles = await GetIndexedLibraryFilesAsync(library).ConfigureAwait(true);
                        var metadataByFile = LoadLibraryMetadataForFiles(library, importedFiles);
                        // The count is kept both in the in-memory map and on the library, so
                        // PersistSession saves it.
                        _libraryElementCounts[library] = GetLibraryDisplayCount(library, importedFiles, metadataByFile);
                        library.SynchronizedElementCount = _libraryElementCounts[library];
                        PersistSession(true);
                        if (_libraryElementCountLabels.TryGetValue(library, out var label))
                            label.Text = LocalizationService.Format("{0} éléments", _libraryElementCounts[library]);
                        ShowToast(LocalizationService.Format("{0} : {1} correspondance(s) TMDB.", library.Name, report.Matched));
                        RefreshLibraryFolders();
                    }
                    // Runs after either the reload or the count update.
                    RefreshLibraryPersonOwnedMediaMap();
                    completed = true;
                }
            }
        }
        catch (TmdbNotConfiguredException)
        {
            failureMessage = "Jeton TMDB absent ou invalide.";
            ShowToast(LocalizationService.Get("Ajoutez votre jeton TMDB avant de synchroniser la médiathèque."));
        }
        catch (HttpRequestException)
        {
            failureMessage = "TMDB inaccessible ou connexion refusée.";
            ShowToast(LocalizationService.Get("TMDB est inaccessible ou le jeton a été refusé."));
        }
        catch (Win32Exception ex)
        {
            failureMessage = ex.Message;
            WriteDiagnosticLog($"Quabenor Library — lancement impossible : {ex.Message}");
            ShowToast(LocalizationService.Get("Quabenor Library n’a pas pu démarrer la synchronisation."));
        }
        catch (Exception ex)
        {
            failureMessage = ex.Message;
            WriteDiagnosticLog($"Quabenor Library — synchronisation TMDB : {ex}");
            ShowToast(LocalizationService.Get("La synchronisation de cette médiathèque a échoué."));
        }
        finally
        {
            // Final state order: a pause request wins over cancellation, which wins over
            // completion. A pause without a valid checkpoint becomes a failure so the user can
            // relaunch, and failures also record whether a checkpoint exists.
            if (_taskCenterPauseRequested)
            {
                bool hasCheckpoint = await HasSynchronizationCheckpointAsync([library]).ConfigureAwait(true);
                syncTask.SetCheckpointAvailable(hasCheckpoint);
                if (hasCheckpoint) syncTask.Paused();
                else syncTask.Fail("Pause interrompue : aucun checkpoint valide n’est disponible. Relancer est possible.");
            }
            else if (operationCancellation.IsCancellationRequested) syncTask.Cancelled();
            else if (completed) syncTask.Complete();
            else { syncTask.SetCheckpointAvailable(await HasSynchronizationCheckpointAsync([library]).ConfigureAwait(true)); syncTask.Fail(failureMessage ?? "Synchronisation interrompue."); }
            // Deleting the cancel file is best effort; an IOException is ignored.
            try { if (File.Exists(cancelFile)) File.Delete(cancelFile); } catch (IOException) { }
            _tmdbSynchronizationInProgress = false; _tmdbSynchronizationRollbackRequested = false;
            // The shared cancellation fields are cleared only while they still point at this run's
            // objects.
            if (ReferenceEquals(_tmdbSynchronizationCancellation, operationCancellation))
            { _tmdbSynchronizationCancellation = null; _tmdbSynchronizationCancellationFile = null; }
            // Must run before the pause flag is reset on the next line: a paused manual run keeps
            // its active record so it can be resumed.
            if (manual && !_taskCenterPauseRequested) ClearActiveManualSynchronization();
            if (ReferenceEquals(_activeSynchronizationTask, syncTask)) _activeSynchronizationTask = null; _taskCenterPauseRequested = false;
            // With this run finished, queued incremental file synchronizations are dispatched at
            // Background priority unless the window is closing.
            if (!_isClosing && !_tmdbSynchronizationInProgress && _pendingIncrementalLibraryFiles.Count > 0)
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(DispatchNextIncrementalLibrarySynchronization));
        }
    }
}
