/*
 * Holds small private classes nested in the window, each carrying the state one callback needs:
 * the owning window, a library, path arrays, settings, snapshots. Their instance methods serve as
 * delegate targets instead of lambdas that capture variables. Callers fill the public fields
 * before handing a method out, and no class checks for fields left unset. Several scopes cache a
 * delegate in a field through ??=, so repeated calls pass the same delegate instance. Some scopes
 * chain to others: file synchronization to library synchronization, affected scopes to files,
 * metadata migration to refresh, rename catalogue to rename session, and rename validation to
 * catalogue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FusePlayer.Services;
using FusePlayer.Models;

namespace FusePlayer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Decides which library filter keys may be shown and resolves a playlist item's media kind
        /// through the owning window.
        /// </summary>
        private sealed class LibraryFilterKeyScope
        {
            public MainWindow owner;

            /// <summary>
            /// When false, every key in LibrarySeriesStatusFilterKeys is hidden; when true, those
            /// keys follow the other rules.
            /// </summary>
            public bool containsSeries;

            internal string GetMediaKind(CustomPlaylistMediaData item)
            {
                return owner.GetCustomPlaylistMediaKind(item.Path);
            }

            /// <summary>
            /// Returns false for "Tous", "Playlists" and IncompleteCollectionFilter, and for
            /// series-status keys unless containsSeries is set. All comparisons are ordinal and
            /// case-sensitive. Example: with containsSeries false, a key listed in
            /// LibrarySeriesStatusFilterKeys gives false, while any other key not excluded above
            /// gives true.
            /// </summary>
            internal bool IsFilterKeyVisible(string key)
            {
                return key != "Tous" &&
                    key != "Playlists" &&
                    key != IncompleteCollectionFilter &&
                    (containsSeries ||
                     !LibrarySeriesStatusFilterKeys.Contains(key, StringComparer.Ordinal));
            }
        }

        /// <summary>
        /// Gives sort key selectors for custom playlist items under one sort criterion.
        /// </summary>
        private sealed class CustomPlaylistSortScope
        {
            public MainWindow owner;

            public string criterion;

            /// <summary>
            /// The numeric value is computed once per item and carried in the tuple, so later key
            /// selectors read it instead of asking the owner again. A null value means the owner
            /// returned no number for this criterion.
            /// </summary>
            internal (CustomPlaylistMediaData item, double? numericValue) ToSortEntry(
                    CustomPlaylistMediaData item)
            {
                return (item, owner.GetCustomPlaylistNumericSortValue(item.Path, criterion));
            }

            /// <summary>
            /// Looks the title up again by path; the tuple's numeric value is not read here.
            /// </summary>
            internal string GetPrimaryTitle(
                    (CustomPlaylistMediaData item, double? numericValue) entry)
            {
                return owner.GetCustomPlaylistMediaTitle(entry.item.Path);
            }

            /// <summary>
            /// Returns the same title lookup as GetPrimaryTitle, so both keys give the same string
            /// for a given entry.
            /// </summary>
            internal string GetSecondaryTitle(
                    (CustomPlaylistMediaData item, double? numericValue) entry)
            {
                return owner.GetCustomPlaylistMediaTitle(entry.item.Path);
            }
        }

        private sealed class SeriesStatusFilterScope
        {
            public string[] visibleKeys;

            public string selectedKey;

            /// <summary>
            /// A null combo box makes this a no-op. The items are rebuilt from visibleKeys, then
            /// the item whose Tag equals selectedKey ordinally is selected. When no Tag matches,
            /// FirstOrDefault yields null and the selection is cleared.
            /// </summary>
            internal void PopulateComboBox(ComboBox? comboBox)
            {
                if (comboBox == null)
                {
                    return;
                }
                comboBox.ItemsSource = CreateLibrarySeriesStatusFilterItems(visibleKeys);
                // The search runs over Items, which only reflects the new ItemsSource because that
                // assignment comes first.
                comboBox.SelectedItem = comboBox.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(item => string.Equals(
                        item.Tag as string,
                        selectedKey,
                        StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// Builds an ordered, deduplicated list of (path, decode width) image requests and passes
        /// it to the artwork cache warmup. The caller must supply seen and requests, and the list
        /// order is the warmup priority.
        /// </summary>
        private sealed class StartupImagePreloadScope
        {
            public HashSet<string> seen;

            public List<(string Path, int Width)> requests;

            public IEnumerable<TmdbMediaMetadata> metadata;

            public int posterDecodeWidth;

            public IEnumerable<TmdbSeriesSeasonMetadata> seasons;

            public int actorPreloadDepth;

            public MainWindow owner;

            public Func<bool> shouldStop;

            /// <summary>
            /// Three passes run in priority order: media posters, then season posters, then cast
            /// profile images. The limits compare against requests.Count, which counts every
            /// request in the list, including any the caller added before.
            /// </summary>
            internal void CollectRequests()
            {
                // Priorité aux posters des médias.
                foreach (var item in metadata)
                {
                    // Each poster is requested at posterDecodeWidth; blank, missing or duplicate
                    // paths add nothing and do not advance the count.
                    AddRequest(item.PosterLocalPath, posterDecodeWidth);
                    // The check follows the add, so the pass stops as soon as the total reaches
                    // LibraryStartupPosterPreloadLimit.
                    if (requests.Count >= LibraryStartupPosterPreloadLimit)
                    {
                        break;
                    }
                }
                // Posters de saisons seulement après les affiches médias.
                if (requests.Count < LibraryStartupImagePreloadCapacity)
                {
                    // Runs only while the total is under LibraryStartupImagePreloadCapacity.
                    // Seasons are decoded at width 296, and the loop stops once the whole list
                    // reaches 1216 entries, not 1216 seasons.
                    foreach (var season in seasons)
                    {
                        AddRequest(season.PosterLocalPath, 296);
                        if (requests.Count >= 1216)
                        {
                            break;
                        }
                    }
                }
                // Only the sign of actorPreloadDepth is tested: any positive value enables the
                // cast pass, and zero or less skips it.
                if (actorPreloadDepth > 0 &&
                    requests.Count < LibraryStartupImagePreloadCapacity)
                {
                    foreach (var item in metadata)
                    {
                        // A null Cast counts as an empty list, so items without cast data are
                        // passed over.
                        foreach (var member in item.Cast ?? [])
                        {
                            AddRequest(member.ProfileLocalPath, 220);
                            if (requests.Count >= LibraryStartupImagePreloadCapacity)
                            {
                                break;
                            }
                        }
                        // The inner break only leaves the cast loop, so this second check is what
                        // stops the walk over the remaining media.
                        if (requests.Count >= LibraryStartupImagePreloadCapacity)
                        {
                            break;
                        }
                    }
                }
            }

            /// <summary>
            /// Skips null, blank or nonexistent paths, and each call checks the disk. The key
            /// combines path and width, so one file asked for at two widths gives two requests.
            /// Example: a poster at posterDecodeWidth and the same file at 296 gives two keys.
            /// HashSet.Add returns false for a repeat, which keeps the first request's position.
            /// </summary>
            internal void AddRequest(string? path, int width)
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return;
                }
                // Whether two paths differing only in case count as one depends on the comparer
                // the caller gave seen.
                string key = $"{path}|{width}";
                if (seen.Add(key))
                {
                    requests.Add((path, width));
                }
            }

            internal Task WarmupAsync()
            {
                // If no stop predicate was given, IsWarmupCancelled is stored in shouldStop and
                // reused on later calls.
                return owner._artworkCache.WarmupAsync(requests, shouldStop ??= IsWarmupCancelled);
            }

            /// <summary>
            /// Warmup halts once the window starts closing or while playback startup is busy.
            /// </summary>
            internal bool IsWarmupCancelled()
            {
                return owner._isClosing || owner._playbackStartupBusy;
            }
        }

        /// <summary>
        /// Keeps the advanced settings dialog above the video surface and shows it as a modal child
        /// of the window.
        /// </summary>
        private sealed class AdvancedSettingsDialogScope
        {
            public MainWindow owner;

            public MediaLibraryAdvancedSettingsDialog dialog;

            /// <summary>
            /// Routed and plain event signatures both lead to the same reordering, so one scope
            /// serves either kind of event.
            /// </summary>
            internal void OnDialogRoutedEvent(object sender, RoutedEventArgs e)
            {
                BringAuxiliaryDialogAboveVideo(dialog);
            }

            internal void OnDialogEvent(object sender, EventArgs e)
            {
                BringAuxiliaryDialogAboveVideo(dialog);
            }

            /// <summary>
            /// Returns the dialog result as given by SecondaryWindowService, with the main window
            /// as owner.
            /// </summary>
            internal bool? ShowDialog()
            {
                return SecondaryWindowService.ShowDialog(dialog, owner);
            }
        }

        /// <summary>
        /// Holds one library's synchronization context and the actions that cancel or restart it
        /// from the task center.
        /// </summary>
        private sealed class LibrarySynchronizationScope
        {
            /// <summary>
            /// Read by SynchronizationFilesScope.ShouldSynchronize, where true makes every file
            /// eligible.
            /// </summary>
            public bool forceFilesOverride;

            public MainWindow owner;

            public MediaLibraryData library;

            /// <summary>
            /// Filled lazily by SynchronizationFilesScope.QueueForcedRestart so the same Action
            /// instance is queued each time.
            /// </summary>
            public Action forcedRestart;

            /// <summary>
            /// Filled lazily by SynchronizationFilesScope.QueueRestart, like forcedRestart.
            /// </summary>
            public Action restart;

            /// <summary>
            /// The task id is derived from the library, so it cancels that library's
            /// synchronization entry.
            /// </summary>
            internal void CancelSynchronization()
            {
                owner.CancelSynchronizationFromTaskCenter(SynchronizationTaskId(library));
            }

            /// <summary>
            /// Differs from Restart only in the last argument, true here; the returned task is not
            /// awaited.
            /// </summary>
            internal void RestartWithForce()
            {
                owner.SynchronizeSingleMediaLibraryAsync(
                    library,
                    true,
                    null,
                    false,
                    true);
            }

            internal void Restart()
            {
                owner.SynchronizeSingleMediaLibraryAsync(
                    library,
                    true,
                    null,
                    false,
                    false);
            }

            /// <summary>
            /// Can return null when the owner finds no series folder group for the file.
            /// </summary>
            internal string? GetGroupKey(string file)
            {
                return GetSeriesFolderGroupKey(file, library);
            }
        }

        /// <summary>
        /// Decides which files of a synchronization pass need work and queues restarts of that
        /// pass.
        /// </summary>
        private sealed class SynchronizationFilesScope
        {
            public bool wasSynchronized;

            public HashSet<string> synchronizedPaths;

            public string? requestedTaskId;

            public HashSet<string> previouslyActiveProblemKeys;

            public string[] filesToSynchronize;

            public LibrarySynchronizationScope synchronization;

            /// <summary>
            /// True when forced, when the library was never synchronized before, or when the path
            /// is not yet in synchronizedPaths. Example: with wasSynchronized true, no force and
            /// the path already present, the result is false and the file is skipped.
            /// </summary>
            internal bool ShouldSynchronize(string path)
            {
                return synchronization.forceFilesOverride
                    || !wasSynchronized
                    || !synchronizedPaths.Contains(path);
            }

            /// <summary>
            /// Case sensitivity follows the comparer of synchronizedPaths.
            /// </summary>
            internal bool IsUnsynchronized(string path)
            {
                return !synchronizedPaths.Contains(path);
            }

            /// <summary>
            /// Also needs the file on disk, so a synchronized path that has since been deleted
            /// gives false.
            /// </summary>
            internal bool IsSynchronizedAndPresent(string path)
            {
                return synchronizedPaths.Contains(path) && File.Exists(path);
            }

            /// <summary>
            /// Same test as IsUnsynchronized; the two names serve different call sites.
            /// </summary>
            internal bool IsNewPath(string path)
            {
                return !synchronizedPaths.Contains(path);
            }

            /// <summary>
            /// requestedTaskId must be set before this runs. The forced restart delegate is cached
            /// on the shared synchronization scope, so later calls queue the same delegate.
            /// </summary>
            internal void QueueForcedRestart()
            {
                synchronization.owner.QueueSynchronizationTaskExecution(
                    requestedTaskId!,
                    synchronization.forcedRestart ??= synchronization.RestartWithForce);
            }

            /// <summary>
            /// Same as QueueForcedRestart, but caches and queues the unforced restart.
            /// </summary>
            internal void QueueRestart()
            {
                synchronization.owner.QueueSynchronizationTaskExecution(
                    requestedTaskId!,
                    synchronization.restart ??= synchronization.Restart);
            }

            /// <summary>
            /// A key is new when the owner holds it as a problem now but it was absent from the
            /// snapshot taken before the pass.
            /// </summary>
            internal bool IsNewProblem(string key)
            {
                return !previouslyActiveProblemKeys.Contains(key) &&
                    synchronization.owner._synchronizationProblems.ContainsKey(key);
            }
        }

        /// <summary>
        /// Tells whether a file falls within the current synchronization, either by name or by its
        /// series folder group.
        /// </summary>
        private sealed class AffectedScopesScope
        {
            public HashSet<string> affectedScopes;

            public SynchronizationFilesScope files;

            internal bool IsAffected(string file)
            {
                // The array lookup is a linear, case-insensitive scan. A null group key is
                // replaced with string.Empty before the set lookup.
                return files.filesToSynchronize.Contains(
                           file,
                           StringComparer.OrdinalIgnoreCase) ||
                    affectedScopes.Contains(
                        GetSeriesFolderGroupKey(file, files.synchronization.library) ?? string.Empty);
            }
        }

        /// <summary>
        /// Carries one library refresh: its file list, the detail path to restore and the refresh
        /// generation at start.
        /// </summary>
        private sealed class LibraryRefreshScope
        {
            public MainWindow owner;

            public MediaLibraryData library;

            public string[] files;

            public string? detailPathToRestore;

            /// <summary>
            /// Compared with owner._libraryRefreshGeneration to notice that a newer refresh has
            /// begun.
            /// </summary>
            public int generation;

            /// <summary>
            /// Not read inside this class.
            /// </summary>
            public Func<IReadOnlyDictionary<string, TmdbMediaMetadata>> loadMetadata;

            internal IReadOnlyDictionary<string, TmdbMediaMetadata> LoadMetadata()
            {
                return owner.LoadLibraryMetadataForFiles(library, files);
            }

            /// <summary>
            /// Loads metadata for the single detail path, which must be set before this runs.
            /// </summary>
            internal IReadOnlyDictionary<string, TmdbMediaMetadata> LoadDetailMetadata()
            {
                return owner._mediaRepository.LoadForFiles(
                    new[] { detailPathToRestore! });
            }

            internal void RepairSeriesMetadata()
            {
                owner.RepairSeriesMetadataDeferred(library);
            }

            /// <summary>
            /// Starts tracking only if the window is not closing, no newer refresh has begun and
            /// the same library object is still selected; otherwise the call does nothing. Example:
            /// a refresh with generation 4, after the owner has moved to 5, tracks nothing.
            /// </summary>
            internal void TrackFileChanges()
            {
                if (!owner._isClosing &&
                    generation == owner._libraryRefreshGeneration &&
                    ReferenceEquals(owner._selectedMediaLibrary, library))
                {
                    owner.TrackLibraryFileChangesAsync(
                        library,
                        files,
                        BackgroundWorkPriority.Visible,
                        true);
                }
            }
        }

        /// <summary>
        /// Saves migrated metadata through the owner of the related refresh scope.
        /// </summary>
        private sealed class MetadataMigrationScope
        {
            public IReadOnlyList<TmdbMediaMetadata> migratedMetadata;

            public LibraryRefreshScope refresh;

            internal void SaveMigratedMetadata()
            {
                refresh.owner._tmdbMetadataService.SaveMetadataRange(migratedMetadata);
            }
        }

        /// <summary>
        /// Wraps repository cache calls for one library, turning out parameters into tuple results
        /// so each call can be used as a plain Func.
        /// </summary>
        private sealed class LibraryCacheScope
        {
            public MainWindow owner;

            public MediaLibraryData library;

            public string[] files;

            internal (bool success, string[] paths) TryLoadFast()
            {
                // insertedFiles is returned even when the load fails; its content in that case is
                // whatever the repository sets.
                return (owner._mediaRepository.TryLoadLibraryFast(library, out var insertedFiles), insertedFiles);
            }

            /// <summary>
            /// This call and the two other tick readers are identical; their names only mark the
            /// stage at which the caller reads the timestamp.
            /// </summary>
            internal long ReadUpdatedTicks()
            {
                return owner._mediaRepository.ReadLibraryUpdatedTicks(library);
            }

            internal (bool success, string[] paths) TryLoadStale()
            {
                return (owner._mediaRepository.TryLoadLibraryStale(library, out var insertedFiles), insertedFiles);
            }

            internal long ReadUpdatedTicksAfterStaleLoad()
            {
                return owner._mediaRepository.ReadLibraryUpdatedTicks(library);
            }

            /// <summary>
            /// Persists the library together with this scope's files array.
            /// </summary>
            internal void SaveLibrary()
            {
                owner._mediaRepository.SaveLibrary(library, files);
            }

            internal long ReadUpdatedTicksAfterSave()
            {
                return owner._mediaRepository.ReadLibraryUpdatedTicks(library);
            }
        }

        /// <summary>
        /// Forwards a repository change to the window and refreshes the user-state display.
        /// </summary>
        private sealed class RepositoryChangeScope
        {
            public MainWindow owner;

            public MediaRepositoryChange change;

            public object? sender;

            /// <summary>
            /// Does nothing once the window is closing. Otherwise it marks home live sources as not
            /// usable before refreshing the display for the change.
            /// </summary>
            internal void RefreshUserState()
            {
                if (!owner._isClosing)
                {
                    owner._homeLiveSourcesUsable = false;
                    owner.RefreshMediaUserStatePresentation(change);
                }
            }

            /// <summary>
            /// Passes the stored sender, not the scope, to the handler.
            /// </summary>
            internal void ForwardChange()
            {
                owner.MediaRepository_OnChanged(sender, change);
            }
        }

        private sealed class LibrarySummaryLoadScope
        {
            public string[] paths;

            public string? requestedDetail;

            public MainWindow owner;

            /// <summary>
            /// Loads summaries for every path, passing false as the flag. Full details load only
            /// for a non-blank requestedDetail; otherwise an empty case-insensitive dictionary is
            /// returned, so callers always get two dictionaries.
            /// </summary>
            internal (
            IReadOnlyDictionary<string, TmdbMediaMetadata> Summaries,
            IReadOnlyDictionary<string, TmdbMediaMetadata> Details)
                LoadSummaries()
            {
                var repository = owner._mediaRepository;
                var summaries = repository.LoadSummariesForFiles(paths, false);
                var details = string.IsNullOrWhiteSpace(requestedDetail)
                    ? new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase)
                    : repository.LoadForFiles(new[] { requestedDetail! });
                return (summaries, details);
            }
        }

        /// <summary>
        /// Shows the library header buttons on hover and hides them again, apart from the buttons
        /// that must stay visible.
        /// </summary>
        private sealed class HeaderButtonVisibilityScope
        {
            public MainWindow owner;

            public List<Button> observed;

            /// <summary>
            /// Opacity is 1 for the button anchoring an open three-dots menu, for the selection
            /// toggle whose content is a Path shape, and for a playlist toggle whose Tag playlist
            /// Id is selected. Every other case gives 0. Example: a playlist toggle whose Tag is
            /// not CustomPlaylistData falls through to 0.
            /// </summary>
            internal void UpdateOpacity(Button button)
            {
                // Bouton ancrant le menu ouvert : toujours visible.
                if (ReferenceEquals(owner._activeThreeDotsTarget, button))
                {
                    if (owner._activeThreeDotsMenu?.IsOpen == true)
                    {
                        button.Opacity = 1;
                        return;
                    }
                }
                if (button.Uid == "LibrarySelectionToggle" &&
                    button.Content is System.Windows.Shapes.Path)
                {
                    button.Opacity = 1;
                    return;
                }
                if (button.Uid == "LibraryPlaylistSelectionToggle")
                {
                    var playlistToggle =
                        button.Tag as CustomPlaylistData;
                    // Playlist sélectionnée : toujours visible.
                    if (playlistToggle != null &&
                        owner._librarySelectedPlaylists.Contains(
                            playlistToggle.Id))
                    {
                        button.Opacity = 1;
                        return;
                    }
                }
                button.Opacity = 0;
            }

            /// <summary>
            /// Hovering reveals every observed button at once, whatever its state.
            /// </summary>
            internal void OnMouseEnter(object sender, MouseEventArgs e)
            {
                foreach (var button in observed)
                {
                    button.Opacity = 1;
                }
            }

            /// <summary>
            /// Leaving reapplies the per-button rules, so anchored or selected buttons stay
            /// visible.
            /// </summary>
            internal void OnMouseLeave(object sender, MouseEventArgs e)
            {
                foreach (var button in observed)
                {
                    UpdateOpacity(button);
                }
            }
        }

        /// <summary>
        /// Runs background local-data completion for one library and never lets an exception
        /// escape.
        /// </summary>
        private sealed class LibraryCompletionScope
        {
            public MainWindow owner;

            public MediaLibraryData library;

            public IReadOnlyCollection<string> files;

            internal async Task CompleteAsync()
            {
                try
                {
                    // Passes CancellationToken.None and discards the result. ConfigureAwait(false)
                    // lets the continuation run off the UI thread.
                    _ = await owner.LocalDataCompletion.CompleteLibraryAsync(
                            LibraryIndexStore.GetLibraryKey(library),
                            library.Name,
                            library.Language,
                            files,
                            CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception exception)
                {
                    // Cancellation is swallowed silently, while any other failure is only traced,
                    // so the returned task completes normally in both cases.
                    BackgroundSchedulerTrace.Event(
                        "LOCAL_DATA_BACKGROUND_COMPLETION_FAILED",
                        exception.ToString());
                }
            }
        }

        /// <summary>
        /// Completes local data after an association and, if that fails, revalidates availability
        /// path by path.
        /// </summary>
        private sealed class AssociationCompletionScope
        {
            public LocalDataCompletionService completion;

            public string libraryKey;

            public string name;

            public string language;

            public IReadOnlyCollection<string> files;

            public IReadOnlyCollection<TmdbMediaMetadata> persisted;

            public MainWindow owner;

            internal async Task CompleteAsync()
            {
                try
                {
                    // Uses the application startup cancellation, so shutdown ends here in the
                    // OperationCanceledException branch.
                    var result = await completion.CompleteAssociationAsync(
                            libraryKey,
                            name,
                            language,
                            files,
                            persisted,
                            owner.ApplicationStartup.Cancellation)
                        .ConfigureAwait(false);
                    // Summary may be null, in which case the incomplete field is written empty in
                    // the trace.
                    BackgroundSchedulerTrace.Event(
                        "ASSOCIATION_LOCAL_DATA_FINISHED",
                        $"library={libraryKey} failed={result.Failed} incomplete={result.Summary?.Incomplete} message={result.Message}");
                }
                catch (OperationCanceledException)
                {
                    BackgroundSchedulerTrace.Event(
                        "ASSOCIATION_LOCAL_DATA_CANCELLED",
                        "library=" + libraryKey);
                }
                catch (Exception exception)
                {
                    BackgroundSchedulerTrace.Event(
                        "ASSOCIATION_LOCAL_DATA_FAILED",
                        $"library={libraryKey} error={exception}");
                    try
                    {
                        // Groups persisted items by series: SeriesTmdbId when positive, else
                        // TmdbId for media type "tv", else one group per file, and keeps one path
                        // from each group. Example: three episodes sharing SeriesTmdbId 12 plus
                        // one movie give two paths.
                        var prioritySeriesPaths = persisted
                            .GroupBy(item => item.SeriesTmdbId is > 0
                                ? "series:" + item.SeriesTmdbId
                                : item.MediaType == "tv"
                                    ? "series:" + item.TmdbId
                                    : "file:" + item.FilePath)
                            .Select(group => group.First().FilePath);
                        // Each evaluation is awaited in turn and limited to one path. Any
                        // exception stops the remaining paths and is traced below.
                        foreach (var path in prioritySeriesPaths)
                        {
                            _ = await owner._localAvailability
                                .EvaluateLibraryAsync(
                                    files,
                                    language,
                                    owner._backgroundTaskScheduler,
                                    BackgroundWorkPriority.UserSynchronization,
                                    owner.ApplicationStartup.Cancellation,
                                    null,
                                    libraryKey,
                                    false,
                                    name,
                                    new[] { path },
                                    path,
                                    null)
                                .ConfigureAwait(false);
                        }
                    }
                    catch (Exception revalidationException)
                    {
                        BackgroundSchedulerTrace.Event(
                            "ASSOCIATION_LOCAL_DATA_REVALIDATION_FAILED",
                            revalidationException.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Carries one rename session's operations and approved rows, and adapts the static rename
        /// helpers to delegate shapes.
        /// </summary>
        private sealed class RenameSessionScope
        {
            public IReadOnlyList<PhysicalRenameOperation> operations;

            public MainWindow owner;

            public string? renameOperationId;

            public IReadOnlyList<MediaRenameRow> approvedRows;

            /// <summary>
            /// Filled lazily by RenameCatalogueScope.CommitCatalogueAsync with RemapAssets.
            /// </summary>
            public Action<TmdbMediaMetadata>? remapAssets;

            public Func<string?, string?>? mapPath;

            public Func<LibraryRecentBaselineEntry, string?> mapBaselinePath;

            /// <summary>
            /// Rewrites the asset paths inside the metadata using this session's operations.
            /// </summary>
            internal void RemapAssets(TmdbMediaMetadata metadata)
            {
                RemapMetadataAssetPaths(
                    metadata,
                    operations);
            }

            /// <summary>
            /// The token is ignored; it is there so the method fits a delegate that takes a
            /// CancellationToken.
            /// </summary>
            internal bool OriginalPathsIntact(CancellationToken _)
            {
                return MediaRenameService.OriginalPathsIntact(approvedRows);
            }

            internal string? MapPath(string? path)
            {
                return MapRenamedPath(path, operations);
            }

            /// <summary>
            /// Maps the entry's FilePath through the same operations as MapPath.
            /// </summary>
            internal string? MapBaselinePath(LibraryRecentBaselineEntry entry)
            {
                return MapRenamedPath(entry.FilePath, operations);
            }
        }

        private sealed partial class RenameCatalogueScope
        {
            /// <summary>
            /// Plan data read by the move, commit and identity checks below.
            /// </summary>
            public MainWindow.RenameCataloguePlan snapshot;

            /// <summary>
            /// Set only by MarkCommitted, which the metadata service gets as a callback during the
            /// commit.
            /// </summary>
            public bool catalogueCommitted;

            public PhysicalRenameOperation[] sessionMappings;

            public RenameSessionScope session;

            public Action? markCommitted;

            public Func<string, bool>? isAffectedPath;

            /// <summary>
            /// The token goes both to Task.Run and to the move, so cancellation before the work
            /// starts yields a canceled task.
            /// </summary>
            internal Task MoveFilesAsync(CancellationToken token)
            {
                return Task.Run(
                        () => MovePhysicalRenameFiles(
                            session.operations,
                            snapshot.Baselines,
                            token,
                            null,
                            null),
                        token);
            }

            /// <summary>
            /// Works synchronously and returns a completed task. The catalogue is validated first,
            /// then metadata paths are moved in one call that gets the asset remapper and the
            /// commit marker. A false result becomes an IOException, so callers see failure as an
            /// exception.
            /// </summary>
            internal Task CommitCatalogueAsync(CancellationToken _)
            {
                session.owner._mediaRepository.ValidateRenameCatalogue(
                    snapshot.AtomicMoves,
                    snapshot.Identities,
                    default,
                    "commit",
                    snapshot.Displaced,
                    snapshot.RestoreOperationId == null,
                    snapshot.Restored);
                // The restore flag passed above is true when snapshot.RestoreOperationId is null.
                if (!session.owner._tmdbMetadataService.TryMoveMetadataPaths(
                        snapshot.AtomicMoves,
                        out int _,
                        snapshot.Identities,
                        snapshot.MetadataCount,
                        session.remapAssets ??= session.RemapAssets,
                        markCommitted ??= MarkCommitted,
                        snapshot.Displaced,
                        session.renameOperationId,
                        snapshot.Restored,
                        snapshot.RestoreOperationId))
                {
                    throw new IOException("La transaction des associations et identités a échoué.");
                }
                return Task.CompletedTask;
            }

            internal void MarkCommitted()
            {
                catalogueCommitted = true;
            }

            /// <summary>
            /// Same query as SourceIdentitiesMatch; the two names mark whether the caller checks
            /// before or after the commit.
            /// </summary>
            internal bool SourceIdentitiesMatchAfterCommit(CancellationToken _)
            {
                return session.owner._mediaRepository.RenameSourceIdentitiesMatch(snapshot.Identities);
            }

            internal bool SourceIdentitiesMatch(CancellationToken _)
            {
                return session.owner._mediaRepository.RenameSourceIdentitiesMatch(snapshot.Identities);
            }

            /// <summary>
            /// True when any session mapping affects the path; with no mappings it is false.
            /// </summary>
            internal bool IsAffectedPath(string path)
            {
                return sessionMappings.Any(
                    move => MainWindow.IsPathAffectedByPhysicalRename(
                        path,
                        move));
            }

            /// <summary>
            /// Uses sessionMappings, not the session's operations.
            /// </summary>
            internal string? MapSessionPath(string path)
            {
                return MapRenamedPath(path, sessionMappings);
            }
        }

        private sealed partial class RenameValidationScope
        {
            /// <summary>
            /// Approved rows stored for the validation run.
            /// </summary>
            public Dictionary<string, MediaRenameRow> approvedStamps;

            public RenameCatalogueScope catalogue;

            public Func<PhysicalRenameOperation, MediaRenameMove>? toRenameMove;

            public Action? execute;

            /// <summary>
            /// Caches the execute delegate and runs it on the thread pool. The token is not passed
            /// on, so it cannot cancel the run.
            /// </summary>
            internal Task RunAsync(CancellationToken _)
            {
                return Task.Run(execute ??= ExecuteRenames);
            }
        }
    }
}
