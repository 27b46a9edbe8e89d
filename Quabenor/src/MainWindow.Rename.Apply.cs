/*
 * Applies an approved rename plan to a media library by moving files and folders on disk and then
 * updating the catalogue. Each batch is recorded in an operation journal, so a failure ends either
 * as a verified rollback or as an entry that needs recovery. ApplyMediaRenamePlanAsync re-checks
 * the preview and orders the moves. It then requires a pre-operation backup and records each
 * file's identity in the journal. After that it runs a cancellable physical phase on the disk
 * scheduler, followed by a non-cancellable second pass that records identities. The busy and
 * recovery flags keep a second batch from starting, and _activeRenamePaths exposes the moves while
 * a batch runs. The helpers below rewrite stored artwork and episode paths through MapRenamedPath,
 * and season artwork refreshes are queued from a file watcher and a repository event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// True only while one batch is being applied, from just before the backup until the finally
    /// block, so a second plan cannot overlap it.
    /// </summary>
    private bool _mediaRenameBusy;
    /// <summary>
    /// Set when a failed batch could not be shown to have left the originals intact; every later
    /// apply returns at once while it is set. It is volatile because it is read outside the batch
    /// that sets it.
    /// </summary>
    private volatile bool _mediaRenameRecoveryPending;
    /// <summary>
    /// The moves of the batch in flight, or empty when no batch runs; the finally block always
    /// resets it.
    /// </summary>
    private IReadOnlyList<PhysicalRenameOperation> _activeRenamePaths = Array.Empty<PhysicalRenameOperation>();
    private FileSystemWatcher? _seasonArtworkWatcher;
    /// <summary>
    /// Episode lists held for the detail view; after a rename, their LocalFilePath and
    /// StillLocalPath values are remapped in place.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyList<TmdbSeriesEpisodeMetadata>> _libraryDetailEpisodesBySeason = [];
    private MediaRepository _mediaRepository;
    private readonly QuabenorOperationJournal _operationJournal = new();
    /// <summary>
    /// Read when the journal entry is created, after RequirePreOperationBackupAsync has succeeded
    /// for this batch.
    /// </summary>
    private string? _lastPreOperationBackupId;
    /// <summary>
    /// Libraries whose index validation waits for the current batch to end; the finally block
    /// drains it only when the batch completed, rolled back safely, or never reached the journal.
    /// </summary>
    private readonly HashSet<MediaLibraryData> _deferredLibraryIndexRefreshes = [];
    private BackgroundTaskScheduler _backgroundTaskScheduler = null!;
    private bool _isClosing;
    private bool _playbackStartupBusy;

    /// <summary>
    /// Runs one rename batch from start to end. It checks the preview and playback, takes a backup,
    /// records the journal, moves the files, and then makes a second pass with the journal id. If
    /// anything fails, the catch block decides whether the originals are known to be intact, which
    /// sets both the journal outcome and the message the user sees.
    /// </summary>
    private async Task ApplyMediaRenamePlanAsync(
        MediaLibraryData library,
        IReadOnlyList<MediaRenameRow> rows)
    {
        // A cheap guard before any work; an empty row list returns without a toast.
        if (_isClosing || _mediaRenameBusy || _mediaRenameRecoveryPending || rows.Count == 0)
        {
            return;
        }

        // From here on, the method works on the rows produced by CopyRow rather than on the
        // caller's list.
        var plan = rows.Select(MediaRenameService.CopyRow).ToArray();
        // The first check runs on the disk scheduler. Any included row that cannot be applied also
        // aborts the batch, unless its status is "Inchangé". For example, an included row with
        // CanApply false and that status passes, but the same row with any other status aborts.
        if (!await _backgroundTaskScheduler.ScheduleAsync(
                "rename.preflight",
                BackgroundWorkPriority.Interaction,
                BackgroundResource.Disk,
                _ => Task.FromResult(MediaRenameService.ApprovedPreviewStillMatches(plan))) ||
            plan.Any(row => row.Included && !row.CanApply && row.Status != "Inchangé"))
        {
            ShowToast("Les fichiers ou les destinations ont changé. Rouvrez le gestionnaire pour vérifier le nouvel aperçu.");
            return;
        }

        // Only included, applicable rows become moves; an included row with status "Inchangé" and
        // CanApply false is dropped here.
        var accepted = plan.Where(row => row.Included && row.CanApply).ToArray();
        if (accepted.Length == 0)
        {
            return;
        }
        // Paths are made absolute before ordering, so the same location written two ways gives the
        // same key to RenameDependencyOrder.Order.
        var moves = RenameDependencyOrder.Order(accepted.Select(row => new PhysicalRenameOperation(
                Path.GetFullPath(row.CurrentPath),
                Path.GetFullPath(row.ProposedPath),
                row.Source.IsDirectory)).ToArray(),
            move => move.OldPath,
            move => move.NewPath);
        // Refuses the batch if the media open in the preview lies under any move, whether it is
        // the file itself or a moved folder's contents.
        if (IsPlayingMediaAffected())
        {
            ShowToast("Fermez le média en cours de lecture avant de le renommer.");
            return;
        }

        // Checked again because the awaits above give another batch or window closing a chance to
        // change these flags.
        if (_isClosing || _mediaRenameBusy || _mediaRenameRecoveryPending)
        {
            return;
        }
        // Everything after this point must reach the finally block, which clears the flag and the
        // published paths.
        _mediaRenameBusy = true;
        using var cancellation = new CancellationTokenSource();
        BackgroundTaskHandle? task = null;
        QuabenorJournalEntry? journal = null;
        // These flags record how far the batch got, and the catch block combines them to choose
        // the journal state, the task state and the toast.
        var physicalPhaseCompleted = false;
        var physicalPhaseStarted = false;
        var catalogueRollbackVerified = false;
        var completed = false;
        var safelyRolledBack = false;
        try
        {
            // The backup must succeed before anything moves; if the window starts closing during
            // the backup, the batch ends quietly.
            if (!await RequirePreOperationBackupAsync($"Renommage de {accepted.Length} élément(s)") || _isClosing)
            {
                return;
            }

            // Checked a third time because playback may have started while the backup ran.
            if (IsPlayingMediaAffected())
            {
                ShowToast("Fermez le média en cours de lecture avant de le renommer.");
                return;
            }

            _activeRenamePaths = moves;
            // Captures each move's length, timestamps and media id on the disk scheduler before
            // any file is touched.
            var preflight = await _backgroundTaskScheduler.Schedule(
                "rename.preflight.final",
                BackgroundWorkPriority.Interaction,
                BackgroundResource.Disk,
                _ => CaptureRenamePreflightTexts());
            // When the catalogue snapshot reports displaced items, their non-null media ids are
            // attached to the first journal move only.
            var snapshot = await PrepareRenameCatalogueAsync(moves, plan);
            if (snapshot.Displaced.Count > 0)
            {
                preflight[0] = preflight[0] with
                {
                    DisplacedMediaIds = snapshot.Displaced.Where(item => item.MediaId is not null).Select(item => item.MediaId!).ToArray()
                };
            }
            // The journal entry is created as undoable, with a random batch id, before the files
            // move, so an interrupted batch still leaves a record.
            journal = _operationJournal.Create(
                "FileRename",
                $"Renommage de {moves.Length} élément(s)",
                "batch:" + Guid.NewGuid().ToString("N"),
                preflight.Select(move => move.OldPath).ToArray(),
                preflight.Select(move => move.NewPath).ToArray(),
                preflight,
                undoable: true,
                backupId: _lastPreOperationBackupId);
            _operationJournal.Start(journal.Id);
            // The operation's cancel callback is the token source that both phases observe.
            task = _backgroundTaskScheduler.BeginOperation(
                journal.Id,
                "rename.batch",
                "Renommage — " + library.Name,
                BackgroundWorkPriority.Interaction,
                cancel: cancellation.Cancel,
                library: BackgroundTaskElementResolver.Library(LibraryIndexStore.GetLibraryKey(library), library.Name));
            using (task.EnterScope())
            {
                // Validation on the SQL resource runs before physicalPhaseStarted is set, so a
                // throw here produces the "not applied" message.
                await _backgroundTaskScheduler.Schedule(
                    "rename.catalog.revalidate",
                    BackgroundWorkPriority.Interaction,
                    BackgroundResource.Sql,
                    _ => ValidateRenameCatalogueSnapshot(snapshot));
                UiPerformanceTrace.Event("RENAME_BATCH_START", $"operation={journal.Id} total={moves.Length}");
                task.Report("Déplacement des fichiers — annulation possible entre chaque élément", 0, moves.Length);
                // From here on, any failure is reported as either rolled back or interrupted,
                // never as not applied.
                physicalPhaseStarted = true;
                // cancelWhileRunning lets the cancel button stop the file moves mid-phase;
                // progress advances by one per move through Increment.
                await _backgroundTaskScheduler.ScheduleAsync(
                    "rename.batch.files",
                    BackgroundWorkPriority.Interaction,
                    BackgroundResource.Disk,
                    _ => ApplyPhysicalRenameOperationsAsync(
                        moves,
                        applyCatalogue: false,
                        snapshot,
                        approvedRows: plan,
                        reportProgress: Increment,
                        cancellationToken: cancellation.Token),
                    cancellationToken: cancellation.Token,
                    cancelWhileRunning: true);
                // Once the files are in place, cancelling is switched off so the final identity
                // pass cannot be interrupted.
                physicalPhaseCompleted = true;
                _backgroundTaskScheduler.SetOperationCancelable(journal.Id, false);
                task.Report("Enregistrement des identités — étape finale", moves.Length, moves.Length);
                // This second call omits applyCatalogue: false and passes the journal id; the
                // phase has no cancellation token.
                await ApplyPhysicalRenameOperationsAsync(moves, snapshot: snapshot, approvedRows: plan, reportProgress: Increment,
                    operationId: journal.Id);
                _operationJournal.Complete(journal.Id, undoable: true);
                task.Complete();
                completed = true;
                UiPerformanceTrace.Event("RENAME_BATCH_COMPLETE", $"operation={journal.Id} count={moves.Length}");
                // The views are refreshed only after the journal is complete, so they read the
                // renamed state.
                RefreshLibraryPlaylistsCards();
                RefreshLibraryAfterPlaylistChange();
                QueueLibraryHomeSectionsRefresh(force: true);
                ScheduleGlobalSearchPresentation(forceRequery: true);
                if (_selectedMediaLibrary is not null)
                {
                    RenderFilteredLibraryItems();
                }

                ShowLatestOperation(journal.Id);
            }
        }
        catch (Exception error)
        {
            // With physicalPhaseCompleted false, the result rests only on
            // CatalogueChangeMatchesAny over the plan. With it true, it also needs
            // catalogueRollbackVerified, and without that it stays false.
            try
            {
                safelyRolledBack = (!physicalPhaseCompleted || catalogueRollbackVerified) &&
                    await _backgroundTaskScheduler.Schedule("rename.failure.verify",
                        BackgroundWorkPriority.Interaction,
                        BackgroundResource.Disk,
                        _ => MediaRenameService.CatalogueChangeMatchesAny(plan,
                            MediaRenameService.RenameNeedsCatalogueChange(plan)));
            }
            catch (Exception verificationError)
            {
                // A failed check is treated as not rolled back, which leads to the recovery path
                // below.
                safelyRolledBack = false;
                UiPerformanceTrace.Event("RENAME_FAILURE_VERIFICATION_FAILED", $"operation={journal?.Id} error={verificationError}");
            }
            // A null journal means the failure came before the entry existed, so no journal state
            // is written.
            if (journal is not null)
            {
                if (safelyRolledBack) _operationJournal.Fail(journal.Id, error);
                else
                {
                    // This blocks every later rename until recovery clears the flag.
                    _mediaRenameRecoveryPending = true;
                    _operationJournal.RequireRecovery(journal.Id, error.ToString());
                }
            }
            // A cancellation counts as cancelled only when the originals are known to be intact;
            // otherwise the task is marked failed.
            if (error is OperationCanceledException && safelyRolledBack) task?.Cancelled();
            else task?.Fail(error.Message);
            UiPerformanceTrace.Event("RENAME_FILE_FAILED", $"operation={journal?.Id} error={error}");
            UiPerformanceTrace.Event("RENAME_FAILURE_STATE", $"operation={journal?.Id} physical_started={physicalPhaseStarted} physical_completed={physicalPhaseCompleted} rollback_verified={catalogueRollbackVerified} originals_intact={safelyRolledBack} recovery_required={journal is not null && !safelyRolledBack}");
            var detail = LocalizationService.Get(error.Message);
            // The message takes one of three forms: never started, rolled back (with no detail for
            // a plain cancellation), or interrupted.
            ShowToast(!physicalPhaseStarted
                ? LocalizationService.FormatKey("Library.Rename.NotApplied", detail)
                : safelyRolledBack
                    ? LocalizationService.GetKey("Library.Rename.RolledBack") + (error is OperationCanceledException ? "" : " " + detail)
                    : LocalizationService.FormatKey("Library.Rename.Interrupted", detail));
        }
        finally
        {
            _activeRenamePaths = Array.Empty<PhysicalRenameOperation>();
            _mediaRenameBusy = false;
            // Deferred index validation waits while playback is starting up or while a batch is
            // left needing recovery.
            if ((completed || safelyRolledBack || journal is null) && !_playbackStartupBusy)
            {
                var deferred = _deferredLibraryIndexRefreshes.ToArray();
                _deferredLibraryIndexRefreshes.Clear();
                foreach (var queued in deferred)
                {
                    // A library with no cached file list is dropped from the queue without
                    // validation.
                    if (_libraryFileCache.TryGetValue(queued, out var files))
                    {
                        QueueLibraryIndexValidation(queued, files);
                    }
                }
            }
        }

        // The journal keeps, for each move, what identifies the file before it moves: its length,
        // creation and write times, and its catalogue media id.
        QuabenorJournalPathMove[] CaptureRenamePreflightTexts() => moves.Select(move =>
        {
            // Directories get no FileInfo. Both directories and missing files record length -1 and
            // zero ticks, and directories also record a null media id.
            var info = move.IsDirectory ? null : new FileInfo(move.OldPath);
            bool exists = info?.Exists == true;
            return new QuabenorJournalPathMove(move.OldPath, move.NewPath, move.IsDirectory,
                exists ? info!.Length : -1, exists ? info!.CreationTimeUtc.Ticks : 0,
                move.IsDirectory ? null : _mediaRepository.FindMediaId(move.OldPath),
                exists ? info!.LastWriteTimeUtc.Ticks : 0);
        }).ToArray();

        // Compares the absolute path of the previewed media against every move; it returns false
        // when nothing is being previewed.
        bool IsPlayingMediaAffected()
        {
            if (!TryGetCurrentLibraryPreviewMedia(out var media) || media is null)
            {
                return false;
            }

            var mediaPath = Path.GetFullPath(media.FilePath);
            return moves.Any(move => IsPathAffectedByPhysicalRename(mediaPath, move));
        }

        // Used as the progress callback for both phases; it does nothing while task is still null.
        void Increment() => task?.Increment();
    }

    /// <summary>
    /// Synchronous file-move step. It re-checks the approved preview, traces media ids for
    /// recent-baseline entries under any move, and then passes each move with its expected length
    /// and write time to ApplyPhysical.
    /// </summary>
    private static void MovePhysicalRenameFiles(
        IReadOnlyList<PhysicalRenameOperation> operations,
        IReadOnlyDictionary<MediaLibraryData, LibraryRecentBaselineEntry[]> libraryRecentBaselineSnapshots,
        CancellationToken cancellationToken,
        Action<int, int>? progress = null,
        IReadOnlyList<MediaRenameRow>? approvedRows = null)
    {
        // The preview is checked again just before moving, with the caller's token, and a mismatch
        // throws an IOException.
        if (approvedRows is not null && !MediaRenameService.ApprovedPreviewStillMatches(approvedRows, cancellationToken))
        {
            throw new IOException("Les fichiers ou les destinations ont changé depuis l’aperçu.");
        }
        foreach (var entry in libraryRecentBaselineSnapshots.Values.SelectMany(entries => entries))
        {
            if (!string.IsNullOrWhiteSpace(entry.MediaId) &&
                operations.Any(move => IsPathAffectedByPhysicalRename(entry.FilePath, move)))
            {
                UiPerformanceTrace.Event("MEDIA_ID_BEFORE", "media_id=" + entry.MediaId + " path=" + entry.FilePath);
                // Logs each affected entry's path before and after mapping, keyed by media id;
                // only entries with a media id are logged.
                UiPerformanceTrace.Event("MEDIA_ID_AFTER", "media_id=" + entry.MediaId + " path=" + MapRenamedPath(entry.FilePath, operations));
            }
        }
        // The lookup is keyed by CurrentPath ignoring case; two rows whose paths differ only by
        // case would make ToDictionary throw.
        var stamps = approvedRows?.ToDictionary(row => row.CurrentPath, StringComparer.OrdinalIgnoreCase);
        MediaRenameService.ApplyPhysical(
            operations.Select(move =>
            {
                // A move with no matching row gets length -1 and zero ticks, the same values
                // recorded for a path with no known identity.
                var stamp = stamps?.GetValueOrDefault(move.OldPath);
                return new MediaRenameMove(
                    move.OldPath,
                    move.NewPath,
                    move.IsDirectory,
                    stamp?.ExpectedLength ?? -1,
                    stamp?.ExpectedWrittenTicks ?? 0);
            }).ToArray(),
            cancellationToken,
            progress);
    }

    /// <summary>
    /// Rewrites the local asset paths of one metadata record, including each cast member's profile
    /// image, through the same move list.
    /// </summary>
    private static void RemapMetadataAssetPaths(TmdbMediaMetadata metadata, IReadOnlyList<PhysicalRenameOperation> operations)
    {
        metadata.PosterLocalPath = MapRenamedPath(metadata.PosterLocalPath, operations);
        metadata.BackdropLocalPath = MapRenamedPath(metadata.BackdropLocalPath, operations);
        metadata.EpisodeStillLocalPath = MapRenamedPath(metadata.EpisodeStillLocalPath, operations);
        foreach (var member in metadata.Cast)
        {
            member.ProfileLocalPath = MapRenamedPath(member.ProfileLocalPath, operations);
        }
    }

    /// <summary>
    /// Remaps season and episode artwork paths after a batch. The stored series artwork snapshot is
    /// rewritten only when some move is a directory, while the in-memory season and episode lists
    /// are always remapped.
    /// </summary>
    private async Task RemapSeasonAssetPathsAsync(
        IReadOnlyList<PhysicalRenameOperation> operations,
        IReadOnlyList<PhysicalRenameOperation>? localPathMappings = null)
    {
        if (operations.Any(move => move.IsDirectory))
        {
            await _backgroundTaskScheduler.ScheduleAsync("rename.season.assets", BackgroundWorkPriority.Interaction, BackgroundResource.Sql, _ =>
            {
                foreach (var grouped in _mediaRepository.LoadSeriesArtworkSnapshot())
                {
                    // Keys are split at the first colon. For example, "42:abc" gives series id 42
                    // and the rest "abc", while a key with no colon or a non-numeric prefix is
                    // skipped.
                    var parts = grouped.Key.Split(':', 2);
                    if (parts.Length != 2 || !int.TryParse(parts[0], out var seriesId)) continue;
                    var changed = false;
                    var remapped = grouped.Value.Select(season =>
                    {
                        var item = season.CreateSnapshot();
                        var poster = string.IsNullOrWhiteSpace(item.PosterLocalPath)
                            ? item.PosterLocalPath : MapRenamedPath(item.PosterLocalPath, operations);
                        var current = string.IsNullOrWhiteSpace(item.SynchronizedPosterLocalPath)
                            ? item.SynchronizedPosterLocalPath : MapRenamedPath(item.SynchronizedPosterLocalPath, operations);
                        // A series is saved only if at least one poster path actually changed;
                        // blank paths are left as they are.
                        changed |= poster != item.PosterLocalPath || current != item.SynchronizedPosterLocalPath;
                        item.PosterLocalPath = poster;
                        item.SynchronizedPosterLocalPath = current;
                        return item;
                    }).ToArray();
                    if (changed) _mediaRepository.SaveSeriesSeasons(seriesId, parts[1], remapped);
                }
                return Task.CompletedTask;
            });
        }
        // The seasons held for the detail view are updated in place so the open view points at the
        // new locations.
        foreach (var season in _libraryDetailSeasons)
        {
            if (!string.IsNullOrWhiteSpace(season.PosterLocalPath))
            {
                season.PosterLocalPath = MapRenamedPath(season.PosterLocalPath, operations);
            }

            if (!string.IsNullOrWhiteSpace(season.SynchronizedPosterLocalPath))
            {
                season.SynchronizedPosterLocalPath = MapRenamedPath(season.SynchronizedPosterLocalPath, operations);
            }
        }

        foreach (var episode in _libraryDetailEpisodesBySeason.Values.SelectMany(episodes => episodes))
        {
            if (!string.IsNullOrWhiteSpace(episode.LocalFilePath))
            {
                // Episode files use localPathMappings when given, while stills always follow the
                // plain operations.
                episode.LocalFilePath = MapRenamedPath(episode.LocalFilePath, localPathMappings ?? operations);
            }

            if (!string.IsNullOrWhiteSpace(episode.StillLocalPath))
            {
                episode.StillLocalPath = MapRenamedPath(episode.StillLocalPath, operations);
            }
        }
    }
    /// <summary>
    /// Subscribes to repository series changes and watches the season artwork JSON file; both
    /// sources queue the same artwork update.
    /// </summary>
    private void InitializeSeasonArtworkUpdates()
    {
        _mediaRepository.SeriesChanged += SeasonArtwork_OnSeriesChanged;
        try
        {
            // If the watcher cannot be created, the failure is traced and the repository event
            // subscription stays active.
            _seasonArtworkWatcher = new FileSystemWatcher(StorageRootService.MetadataRoot, "tmdb-series-seasons.json")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            _seasonArtworkWatcher.Changed += (_, _) => QueueSeasonArtworkUpdate();
            _seasonArtworkWatcher.Created += (_, _) => QueueSeasonArtworkUpdate();
            _seasonArtworkWatcher.Renamed += (_, _) => QueueSeasonArtworkUpdate();
            // Watcher errors also queue an update, so a lost notification is followed by a reload.
            _seasonArtworkWatcher.Error += (_, _) => QueueSeasonArtworkUpdate();
            _seasonArtworkWatcher.EnableRaisingEvents = true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            UiPerformanceTrace.Event("SEASON_ARTWORK_WATCH_FAILED", error.ToString());
        }
        // When the window closes, the event handler is removed and the watcher is disposed, in
        // that order.
        Closed += (_, _) =>
        {
            _mediaRepository.SeriesChanged -= SeasonArtwork_OnSeriesChanged;
            _seasonArtworkWatcher?.Dispose();
        };
    }

    /// <summary>
    /// The series id is ignored; any change queues one general artwork update.
    /// </summary>
    private void SeasonArtwork_OnSeriesChanged(int seriesId) => QueueSeasonArtworkUpdate();
}
