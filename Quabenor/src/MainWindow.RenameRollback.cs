/*
 * Applies a rename plan's catalogue changes and, if the catalogue commit fails before finishing,
 * tries to put the files back. On success it carries the new paths into library caches, baselines,
 * navigation and the saved session. Disk and SQL steps all run through _backgroundTaskScheduler at
 * Interaction priority on the matching resource. A separate startup helper waits until a rendered
 * frame has been composed.
 */
using FusePlayer.Models;
using FusePlayer.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace FusePlayer
{
    public partial class MainWindow
    {
        /// <summary>
        /// The snapshot's Index keys are the affected movies. A prepared snapshot skips
        /// preparation, and physicalMovesAlreadyDone skips the file step when the caller has
        /// already moved the files.
        /// </summary>
        private async Task ApplyRenameCatalogueWithRollbackAsync(IReadOnlyList<PhysicalRenameOperation> operations, string renameOperationId, IReadOnlyList<MediaRenameRow> approvedRows, RenameCataloguePlan? preparedCatalogue = null, string? restoreOperationId = null, bool physicalMovesAlreadyDone = false, Action? onRollbackVerified = null)
        {
            var snapshot = preparedCatalogue ?? await PrepareRenameCatalogueAsync(operations, approvedRows, restoreOperationId);
            var affectedMovies = snapshot.Index.Keys.ToArray();
            if (!physicalMovesAlreadyDone) await _backgroundTaskScheduler.ScheduleAsync("rename.undo.files", BackgroundWorkPriority.Interaction, BackgroundResource.Disk, _ => Task.Run(() => MediaRenameService.Undo(operations), _backgroundTaskScheduler.Token));
            var catalogueCommitted = false;
            try
            {
                // catalogueCommitted is set only after RestoreMetadataSnapshotsAsync returns. The
                // catch can then tell a failed commit from a later failure inside the scheduled
                // work.
                await _backgroundTaskScheduler.ScheduleAsync("rename.catalog.commit", BackgroundWorkPriority.Interaction, BackgroundResource.Sql, async _ =>
                {
                    await _mediaRepository.RestoreMetadataSnapshotsAsync(snapshot.Entries);
                    catalogueCommitted = true;
                });
            }
            catch (Exception error)
            {
                // Once the catalogue holds the new values, the files must stay where they are, so
                // the error propagates with no rollback.
                if (catalogueCommitted) throw;
                // Files are restored only if the catalogue still shows the planned values. If
                // anything else changed it, the error propagates and nothing is moved back.
                var catalogueHasRenameIntent = await _backgroundTaskScheduler.Schedule("rename.rollback.catalogue-check", BackgroundWorkPriority.Interaction, BackgroundResource.Sql, _ => _mediaRepository.PlannedCatalogValuesMatchCurrent(snapshot.Entries), preemptible: false);
                if (!catalogueHasRenameIntent) throw;
                // Stays null when approvedRows is null. Keys ignore case, so rows whose
                // CurrentPath differs only by case would clash here.
                var approvedStamps = approvedRows?.ToDictionary(row => row.CurrentPath, StringComparer.OrdinalIgnoreCase);
                await _backgroundTaskScheduler.ScheduleAsync("rename.rollback.files", BackgroundWorkPriority.Interaction, BackgroundResource.Disk, _ => Task.Run(() => MediaRenameService.RestorePlanned(operations, approvedStamps), _backgroundTaskScheduler.Token));
                // File verification runs only with approved rows. Catalogue verification runs only
                // after the files verify, through the short-circuit &&.
                var visualFilesVerified = approvedRows is not null && await _backgroundTaskScheduler.Schedule("rename.rollback.verify", BackgroundWorkPriority.Interaction, BackgroundResource.Disk, _ => MediaRenameService.VerifyTargetsAbsentAndSourcesPresent(operations));
                var verifiedCatalogue = visualFilesVerified && await _backgroundTaskScheduler.Schedule("rename.rollback.catalogue-verify", BackgroundWorkPriority.Interaction, BackgroundResource.Sql, _ => _mediaRepository.CatalogValuesMatch(snapshot.Entries));
                UiPerformanceTrace.Event("RENAME_CATALOGUE_ROLLBACK_COMPLETE", $"files_verified={visualFilesVerified} catalogue_at_source={verifiedCatalogue} error={error.GetType().Name}");
                // The callback fires only when both checks pass. The original exception is
                // rethrown either way.
                if (visualFilesVerified && verifiedCatalogue) onRollbackVerified?.Invoke();
                throw;
            }

            _mediaRepository.InvalidateMovieVersionIndex();
            // Each displaced entry maps OriginalPath→ArchivePath and each restored entry maps
            // ArchivePath→OriginalPath. Placing these before the operations means FirstOrDefault
            // lookups over sessionMappings match them first.
            var displaced = snapshot.Displaced.Select(item => new PhysicalRenameOperation(item.OriginalPath, item.ArchivePath, false)).Concat(snapshot.Restored.Select(item => new PhysicalRenameOperation(item.ArchivePath, item.OriginalPath, false))).ToArray();
            var sessionMappings = displaced.Concat(operations).ToArray();
            RemapInMemoryLibraryCaches(sessionMappings);
            await RemapSeasonAssetPathsAsync(operations, sessionMappings);
            foreach (var movie in affectedMovies)
            {
                // Skips a movie unless one of its indexed paths, files or folders is an old path
                // in sessionMappings.
                if (!snapshot.Index[movie].Concat(movie.Files).Concat(movie.Folders).Any(path => sessionMappings.Any(item => string.Equals(item.OldPath, path, StringComparison.OrdinalIgnoreCase)))) continue;
                RemapMediaLibraryPaths(movie, operations);
                // Indexed paths are mapped only through operations, taking the first match and
                // otherwise keeping the path. Duplicates that differ only by case then collapse.
                var indexed = snapshot.Index[movie].Select(path => operations.FirstOrDefault(item => string.Equals(item.OldPath, path, StringComparison.OrdinalIgnoreCase))?.NewPath ?? path).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // If the snapshot indexed nothing, the movie's current files become the index.
                if (indexed.Length == 0 && movie.Files.Count > 0) indexed = movie.Files.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // Only absolute UNC paths are added back to movie.Files, and only when not already
                // present.
                foreach (var indexedFile in indexed.Where(path => !string.IsNullOrWhiteSpace(path) && Uri.TryCreate(path, UriKind.Absolute, out var uri) && uri.IsAbsoluteUri && uri.IsUnc))
                    if (!movie.Files.Contains(indexedFile, StringComparer.OrdinalIgnoreCase)) movie.Files.Add(indexedFile);
                RefreshMobileLibraryConfiguration();
                var stalePaths = snapshot.Displaced.Select(item => item.OriginalPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Prior baseline items are kept only if available and not at a displaced original
                // path. The first item per path wins.
                var prior = snapshot.Baselines[movie].Where(item => item.IsAvailable && !stalePaths.Contains(item.Path)).GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
                var baseline = await _backgroundTaskScheduler.Schedule("rename.library.commit", BackgroundWorkPriority.Interaction, BackgroundResource.Sql, _ => MediaRepository.BuildBaseline(indexed, prior));
                _libraryRecentBaselineCache[movie] = baseline;
                _libraryFileCache[movie] = indexed;
                QueueOrganizationTracking(movie);
            }
            _smartPlaylistService.InvalidateCatalog();
            RemapSessionPaths(sessionMappings);
            // Resolves each navigation path to the first mapping with that OldPath, ignoring case.
            // Unmatched paths are left unchanged.
            _navigationService.RemapPaths(path => sessionMappings.FirstOrDefault(item => string.Equals(item.OldPath, path, StringComparison.OrdinalIgnoreCase))?.NewPath ?? path);
            RefreshLibraryDriveKeepAwake();
            // The session is flushed immediately. A failed save throws after every in-memory remap
            // has already been applied.
            if (!PersistSession(flushImmediately: true)) throw new IOException("Les nouveaux chemins n’ont pas pu être enregistrés dans la session.");
            UiPerformanceTrace.Event("RENAME_DATABASE_UPDATED", $"identities={snapshot.AtomicMoves.Length} metadata={snapshot.MetadataCount}");
        }

        /// <summary>
        /// Invalidates the startup root at Render priority. It then waits for the dispatcher to
        /// reach ContextIdle, so layout and rendering queued ahead have run.
        /// </summary>
        private async Task WaitForWindowsReadyFrameAsync(CancellationToken cancellation)
        {
            await Dispatcher.InvokeAsync(StartupRoot.InvalidateVisual, System.Windows.Threading.DispatcherPriority.Render, cancellation);
            await Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.ContextIdle, cancellation);
            // DwmFlush runs on the thread pool and waits for the next desktop composition.
            // WaitAsync lets cancellation release the caller even if that call has not returned.
            // The result is logged as an 8-digit hex HRESULT.
            var result = await Task.Run(DwmFlush, cancellation).WaitAsync(cancellation);
            ApplicationStartup.Diagnostic("STARTUP_ACTIVATED_FRAME_COMMITTED", $"dwm_hresult=0x{result:X8}");
        }
    }
}
