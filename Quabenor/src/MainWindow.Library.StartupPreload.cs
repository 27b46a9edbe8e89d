/*
 * Lets the user add a media library and starts its synchronization, rebuilds the sidebar list of
 * libraries, and prepares library data during startup. The startup preload reads each library's
 * file index and metadata into preload snapshots, refreshing the home sections after each step,
 * and once startup is released it warms the image caches. Work that would compete with playback
 * startup is not run while _playbackStartupBusy is set: it records a deferred flag or queue
 * instead, and ReleasePlaybackStartupContention runs that work again once playback startup ends.
 * Catalog preparation runs an external library host, reads its tab-prefixed output lines, and
 * restarts the preload when it reports a published catalog. Generation counters let late
 * completions tell whether a newer run has replaced them.
 */
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using QRCoder;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

#nullable disable

namespace FusePlayer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shows the library dialog modally, remembers its last folder even when cancelled, and on
        /// success adds a copy of the result, selects it, rebuilds the sidebar, saves the session
        /// and then loads and synchronizes the library, updating the status text at each stage.
        /// </summary>
        private async void AddLibraryFolderButton_OnClick(object sender, RoutedEventArgs e)
        {
            var dialog = new MediaLibraryDialog(_lastLibraryFolderPickerPath, _mediaLibraries);
            // Both events raise the dialog above the video, so it comes back on top each time it
            // is activated again, not only when it first loads.
            dialog.Loaded += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
            dialog.Activated += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
            bool? card = ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this));
            // Runs before the result check, so a folder browsed in a cancelled dialog is still
            // offered next time.
            if (!string.IsNullOrWhiteSpace(dialog.LastFolderPath))
            {
                _lastLibraryFolderPickerPath = dialog.LastFolderPath;
            }

            // ShowModalDialog returns a nullable bool; only an explicit true with a non-null
            // Result goes on. A cancel still saves the session so the remembered picker path is
            // kept.
            if (card != true || dialog.Result == null)
            {
                PersistSession(false, false);
                return;
            }

            LibrarySyncStatusText.Text = LocalizationService.Format("Préparation de {0}…", dialog.Result.Name);
            LibrarySyncStatusText.Visibility = Visibility.Visible;
            // Awaiting an empty operation at Render priority lets the "Préparation" status text be
            // drawn before the synchronous work below holds the UI thread.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);

            // The library list keeps a copy rather than the dialog's own object.
            MediaLibraryData library = CloneMediaLibrary(dialog.Result);
            _mediaLibraries.Add(library);
            // The new library's page replaces the current one, as when it is opened from the
            // sidebar (LibraryDefinition_OnClick); a later click on it then finds its page shown.
            _isLibraryPlaylistsVisible = false;
            HideLibraryMediaDetails();
            _selectedMediaLibrary = library;
            SetLibraryViewModeButtonsVisible(true);
            LibraryFilterBar.Visibility = Visibility.Visible;
            LibraryPlaylistsPanel.Visibility = LibraryHomeSectionsScrollViewer.Visibility = LibraryContentSubtitleText.Visibility = Visibility.Collapsed;
            RefreshLibraryDriveKeepAwake();
            LibrarySyncStatusText.Text = LocalizationService.Format("Vérification des fichiers de {0}…", library.Name);
            RefreshLibraryFolders();

            PersistSession(false, false);
            LibrarySyncStatusText.Text = LocalizationService.Format("Synchronisation de {0} en cours…", library.Name);
            await LoadAndSynchronizeMediaLibraryAsync(library);
        }

        /// <summary>
        /// Merges the folders of every library with _libraryFolders, keeps only folders that exist
        /// on disk, and rebuilds the sidebar navigation items and their element counts; the mobile
        /// configuration is refreshed first, even when the panels are not available yet.
        /// </summary>
        private void RefreshLibraryFolders()
        {
            RefreshMobileLibraryConfiguration();

            // When the panels are missing, the method stops here, so _libraryFolders is not pruned
            // and no navigation items are built.
            if (LibraryFoldersPanel == null || LibraryLibrariesPanel == null)
            {
                return;
            }

            // Distinct keeps the first spelling met, so library folders win over older entries.
            // Example: "D:\Films" and "d:\films" in libraries plus a missing "E:\Old" leave only
            // "D:\Films".
            string[] knownFolders = _mediaLibraries
                .SelectMany(library => library.Folders ?? new List<string>())
                .Concat(_libraryFolders)
                .Where(Directory.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            _libraryFolders.Clear();
            _libraryFolders.AddRange(knownFolders);

            LibraryLibrariesPanel.Items.Clear();
            // Only counts for libraries still in the list are removed; the loop below then seeds
            // counts again.
            foreach (MediaLibraryData library in _mediaLibraries)
            {
                _libraryElementCounts.Remove(library);
            }
            _libraryElementCountLabels.Clear();
            _libraryNavigationNameLabels.Clear();
            foreach (MediaLibraryData library in _mediaLibraries)
            {
                // Only a synchronized library gets its stored count at once, so its navigation
                // item shows a number before the asynchronous refresh; others get null.
                int? elementCount = library.IsSynchronized == true ? library.SynchronizedElementCount : null;
                if (elementCount != null)
                {
                    _libraryElementCounts[library] = elementCount.Value;
                }

                Grid navigationItem = CreateLibraryNavigationItem(library, elementCount);
                LibraryLibrariesPanel.Items.Add(navigationItem);
            }
            UpdateLibraryNavigationActiveItem();
            // While the startup window is still being presented, the count refresh is only
            // flagged; ReleasePlaybackStartupContention checks the same flag and queues the
            // refresh at Background priority.
            if (_startupWindowPresentationPending)
                _deferredLibraryElementCountRefresh = true;
            else
                QueueLibraryElementCountRefresh();

            bool hasLibraries = _mediaLibraries.Count > 0;
            // The "no libraries" text and its description are shown only when there are no
            // libraries and the sidebar is expanded.
            LibraryNoFoldersText.Visibility = hasLibraries || _isLibrarySidebarCollapsed
                ? Visibility.Collapsed
                : Visibility.Visible;
            LibraryNoFoldersDescription.Visibility = hasLibraries || _isLibrarySidebarCollapsed
                ? Visibility.Collapsed
                : Visibility.Visible;

            // A selected library that was removed from the list sends the view back to the library
            // home.
            if (_selectedMediaLibrary != null && !_mediaLibraries.Contains(_selectedMediaLibrary))
            {
                ShowLibraryHomeContent(false);
            }
        }

        /// <summary>
        /// Starts a fire-and-forget count refresh, or only flags it while playback startup is busy;
        /// each started refresh receives a new generation number, so any two refreshes can be told
        /// apart.
        /// </summary>
        private void QueueLibraryElementCountRefresh()
        {
            if (_playbackStartupBusy)
            {
                _deferredLibraryElementCountRefresh = true;
                return;
            }
            int generation = ++_libraryElementCountRefreshGeneration;
            _ = RefreshLibraryElementCountsAsync(generation);
        }

        /// <summary>
        /// Starts the startup preload at most once until _libraryStartupPreloadStarted is reset,
        /// which catalog preparation and the busy-playback exits of PreloadLibraryInformationAsync
        /// do. It does nothing when startup is stopping, preloading is disabled in safe mode, or
        /// there are no libraries.
        /// </summary>
        private void QueueLibraryStartupPreload()
        {
            if (IsStartupStopping) return;
            if (!_safeMode.IsEnabled(SafeModeComponent.Preloading)) return;
            if (_libraryStartupPreloadStarted || _mediaLibraries.Count == 0)
            {
                return;
            }
            if (_playbackStartupBusy)
            {
                // The deferred flag makes ReleasePlaybackStartupContention post this method again
                // at Background priority.
                _libraryStartupPreloadDeferred = true;
                return;
            }

            _libraryStartupPreloadStarted = true;
            _libraryStartupPreloadInProgress = true;
            // The generation is captured before the task starts so the observer can later tell
            // whether a newer preload has replaced this one.
            int generation = ++_libraryStartupPreloadGeneration;
            _libraryStartupPreloadTask = PreloadLibraryInformationAsync();
            _ = ObserveLibraryStartupPreloadCompletionAsync(_libraryStartupPreloadTask, generation);
        }

        /// <summary>
        /// Waits for a preload task and then, on the dispatcher, clears
        /// _libraryStartupPreloadInProgress and queues a home refresh. ConfigureAwait(false) may
        /// resume off the UI thread, which is why the field and UI updates go through
        /// Dispatcher.InvokeAsync.
        /// </summary>
        private async Task ObserveLibraryStartupPreloadCompletionAsync(
            Task preloadTask,
            int generation)
        {
            try
            {
                await preloadTask.ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                UiPerformanceTrace.Event(
                    "HOME_PRELOAD_COMPLETE",
                    $"generation={generation} error={exception}");
                // Before application startup is ready, a preload failure is only traced, not
                // recorded as a recovery.
                if (_applicationStartupReady)
                    await ApplicationStartup.RecordRecoveryAsync(
                        StartupPhaseCatalog.Get(nameof(StartupPhaseId.SecondaryStartup)),
                        exception,
                        "Préchargement opportuniste arrêté ; catalogue et lecture conservés.")
                        .ConfigureAwait(false);
            }
            // Does not post to a dispatcher that is shutting down or when closing was requested
            // during startup.
            if (_startupCloseRequested ||
                Dispatcher.HasShutdownStarted)
                return;
            try
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    // If a newer preload was queued (for example after CATALOG_READY), the
                    // generation differs and this stale completion must not clear the in-progress
                    // flag that belongs to the newer run.
                    if (IsStartupStopping ||
                        generation != _libraryStartupPreloadGeneration)
                        return;
                    _libraryStartupPreloadInProgress = false;
                    UiPerformanceTrace.Event(
                        "HOME_PRELOAD_COMPLETE",
                        $"generation={generation} " +
                        $"authoritative={AreLibraryHomeSnapshotsAuthoritative()}");
                    if (!_isClosing)
                        QueueLibraryHomeSectionsRefresh(
                            true,
                            "startup_preload_complete");
                },
                DispatcherPriority.Background);
            }
            catch (OperationCanceledException)
                when (_startupCloseRequested || Dispatcher.HasShutdownStarted)
            {
            }
            catch (Exception exception)
            {
                // Any other failure of the dispatcher update is recorded as a recovery instead of
                // being thrown from this unobserved task.
                await ApplicationStartup.RecordRecoveryAsync(
                    StartupPhaseCatalog.Get(nameof(StartupPhaseId.SecondaryStartup)),
                    exception,
                    "Actualisation de préchargement interrompue ; interface conservée.")
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Keeps at most one catalog preparation in flight; a new call starts one only after the
        /// previous task has completed.
        /// </summary>
        private void QueueQuabenorLibraryCatalogPreparation()
        {
            if (IsStartupStopping) return;
            Task execution = _catalogPreparationExecution;
            if (execution != null && !execution.IsCompleted) return;
            _catalogPreparationExecution = PrepareLibraryCatalogAsync();
        }

        /// <summary>
        /// Reads catalog and thumbnail readiness through the SQL scheduler, then runs the library
        /// host with "--prepare-thumbnails" when the catalog is ready but thumbnails are not, or
        /// "--prepare-catalog" otherwise. Example: catalogReady true and thumbnailsReady false
        /// selects "--prepare-thumbnails".
        /// </summary>
        private async Task PrepareLibraryCatalogAsync()
        {
            if (!_safeMode.IsEnabled(SafeModeComponent.TmdbAutomation) ||
                _libraryCatalogPreparationStarted ||
                _isClosing)
                return;
            try
            {
                (bool catalogReady, bool thumbnailsReady) =
                    await this.RunScheduled(
                        () => (_tmdbMetadataService.IsCatalogReady,
                               _tmdbMetadataService.AreCatalogThumbnailsReady),
                        BackgroundResource.Sql,
                        BackgroundWorkPriority.Maintenance);
                if (_isClosing || (catalogReady && thumbnailsReady))
                    return;
                // When the host cannot be started, the method returns before the started flag is
                // set, so a later call can try again.
                if (!await LibraryHostStartupClient.EnsureAsync(
                    _audioRecoveryCancellation.Token))
                    return;
                // Stays set after a normal run, so later calls return at the first check; the
                // failure handler below resets it so preparation can be retried.
                _libraryCatalogPreparationStarted = true;
                ShowLibrarySyncStatus(LocalizationService.Get(
                    catalogReady
                        ? "Catalogue — optimisation des images en arrière-plan…"
                        : "Catalogue — préparation des médiathèques…"));
                bool catalogPublished = false;
                await foreach (string line in LibraryHostStartupClient.RunAsync(
                    new[]
                    {
                        catalogReady
                            ? "--prepare-thumbnails"
                            : "--prepare-catalog"
                    },
                    _audioRecoveryCancellation.Token))
                {
                    if (_isClosing)
                        return;
                    // Host lines start with a tab-separated tag. "PROGRESS\tImages 3/10" shows
                    // "Images 3/10"; RESULT READY only updates the status; unknown lines are
                    // ignored.
                    if (line.StartsWith(
                        "PROGRESS\t",
                        StringComparison.Ordinal))
                        ShowLibrarySyncStatus(
                            line["PROGRESS\t".Length..]);
                    else if (line.StartsWith(
                        "RESULT\tREADY\t",
                        StringComparison.Ordinal))
                        ShowLibrarySyncStatus(LocalizationService.Get(
                            "Catalogue — médiathèques prêtes."));
                    else if (line.StartsWith(
                        "CATALOG_READY\t",
                        StringComparison.Ordinal))
                    {
                        // A published catalog makes the cached snapshots and metadata load tasks
                        // stale, so they are cleared and the started flag reset, letting
                        // QueueLibraryStartupPreload run a new preload; the selected library's
                        // files are then loaded again.
                        catalogPublished = true;
                        _libraryPreloadSnapshots.Clear();
                        _libraryMetadataLoadTasks.Clear();
                        _libraryStartupPreloadStarted = false;
                        QueueLibraryStartupPreload();
                        if (_selectedMediaLibrary != null)
                            await LoadSelectedLibraryFilesAsync(
                                _selectedMediaLibrary,
                                true);
                        ShowLibrarySyncStatus(LocalizationService.Get(
                            "Catalogue — médiathèques prêtes."));
                    }
                }
                // If the host finished without publishing a catalog, the preload is still reset
                // and queued once more so the home reads the current data.
                if (!catalogPublished && !_isClosing)
                {
                    _libraryPreloadSnapshots.Clear();
                    _libraryMetadataLoadTasks.Clear();
                    _libraryStartupPreloadStarted = false;
                    QueueLibraryStartupPreload();
                }
            }
            catch (OperationCanceledException)
                when (_isClosing)
            {
            }
            catch (Exception exception)
            {
                // Resetting the flag lets a later queue attempt run preparation again after this
                // failure.
                _libraryCatalogPreparationStarted = false;
                UiPerformanceTrace.Event(
                    "STARTUP_CATALOG_PREPARATION_FAILED",
                    exception.ToString());
                WriteDiagnosticLog(
                    "Préparation du catalogue impossible : " +
                    exception.Message);
                if (!_isClosing)
                    ShowLibrarySyncStatus(LocalizationService.Get(
                        "Catalogue — préparation différée."));
            }
        }

        /// <summary>
        /// Ends the playback-startup contention and replays the work deferred during it; it does
        /// nothing if playback startup was not marked busy.
        /// </summary>
        private void ReleasePlaybackStartupContention()
        {
            if (!_playbackStartupBusy) return;
            _playbackStartupBusy = false;
            // Deferred index validations stay queued while a rename is busy or awaiting recovery.
            if (!_mediaRenameBusy && !_mediaRenameRecoveryPending && _deferredLibraryIndexRefreshes.Count > 0)
            {
                // The queue is copied and then cleared; libraries without a cached file list are
                // dropped from it without being validated.
                var queued = _deferredLibraryIndexRefreshes.ToArray();
                _deferredLibraryIndexRefreshes.Clear();
                foreach (MediaLibraryData library in queued)
                    if (_libraryFileCache.TryGetValue(library, out string[] files)) QueueLibraryIndexValidation(library, files);
            }
            if (_libraryStartupPreloadDeferred)
            {
                _libraryStartupPreloadDeferred = false;
                // Posting at Background priority lets pending higher-priority dispatcher work run
                // before the preload and count refresh restart.
                Dispatcher.BeginInvoke(QueueLibraryStartupPreload, DispatcherPriority.Background);
            }
            if (_deferredLibraryElementCountRefresh)
            {
                _deferredLibraryElementCountRefresh = false;
                Dispatcher.BeginInvoke(QueueLibraryElementCountRefresh, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// For each library in turn: read the file index, publish a snapshot built from the index,
        /// load or track the recent-files baseline, read the metadata summaries, publish a second
        /// snapshot marked as persisted, and cache series seasons. After the loop it signals that
        /// the structured home data is ready, waits for startup release, warms the image caches and
        /// refreshes the home and search.
        /// </summary>
        private async Task PreloadLibraryInformationAsync()
        {
            if (IsStartupStopping) return;
            // Each busy-playback exit resets the started flag and sets the deferred flag, so
            // ReleasePlaybackStartupContention can start the whole preload again from the first
            // library.
            if (_playbackStartupBusy)
            {
                _libraryStartupPreloadStarted = false;
                _libraryStartupPreloadDeferred = true;
                return;
            }
            var imageWarmups = new List<(
                IReadOnlyCollection<TmdbMediaMetadata> Metadata,
                IReadOnlyCollection<TmdbSeriesSeasonMetadata> Seasons)>();
            // Iterates a copy so libraries added while this method awaits do not change the
            // enumeration.
            foreach (MediaLibraryData library in _mediaLibraries.ToArray())
            {
                if (IsStartupStopping) return;
                if (_playbackStartupBusy)
                {
                    _libraryStartupPreloadStarted = false;
                    _libraryStartupPreloadDeferred = true;
                    return;
                }
                try
                {
                    ApplicationStartup.Diagnostic(
                        "STARTUP_LIBRARY_PREPARING",
                        "library=" + library.Name);
                    string[] files = await TraceStartupLibraryOperationAsync(
                        library,
                        "read-index",
                        () => GetIndexedLibraryFilesAsync(
                            library,
                            applyDeferredReconciliation: false,
                            applicationStartupReady: _applicationStartupReady));
                    if (IsStartupStopping) return;
                    // An empty index for a library whose previous snapshot had files is treated as
                    // a lost read: the old snapshot is kept and a home reload queued. Example: 120
                    // previous files and 0 now skips this library.
                    if (files.Length == 0 &&
                        _libraryPreloadSnapshots.TryGetValue(
                            library,
                            out LibraryPreloadSnapshot previousPreload) &&
                        previousPreload.Files.Length != 0)
                    {
                        UiPerformanceTrace.Event(
                            "HOME_INVALID_EMPTY_STATE",
                            $"library={library.Name} preload_empty_ignored=true " +
                            $"previous_files={previousPreload.Files.Length}");
                        QueueLibraryHomeReload("preload_lost_library_files");
                        continue;
                    }
                    // Only series libraries get immediate metadata, computed on the CPU scheduler
                    // from the files; other libraries start with an empty case-insensitive
                    // dictionary.
                    Dictionary<string, TmdbMediaMetadata> immediateMetadata = IsSeriesLibrary(library.Type)
                        ? await this.RunScheduled(
                            () => BuildImmediateLibraryMetadata(
                                library,
                                files,
                                _applicationStartupReady),
                            BackgroundResource.Cpu,
                            BackgroundWorkPriority.Visible)
                        : new(StringComparer.OrdinalIgnoreCase);
                    if (IsStartupStopping) return;

                    // The first snapshot is marked HasPersistedMetadata false so the home can show
                    // the indexed files before the stored metadata has been read.
                    _libraryPreloadSnapshots[library] = new LibraryPreloadSnapshot(
                        files.ToArray(),
                        immediateMetadata,
                        HasPersistedMetadata: false);
                    QueueLibraryHomeSectionsRefresh(
                        true,
                        "preload_index:" + library.Name);
                    // Before application startup is ready, only the recent baseline is loaded and
                    // the library is added to _startupBaselineTrackingPending; after it is ready,
                    // file changes are tracked directly and missing files are queued for
                    // synchronization.
                    if (!_applicationStartupReady)
                    {
                        await TraceStartupLibraryOperationAsync(
                            library,
                            "read-recent-baseline",
                            () => EnsureLibraryRecentBaselineLoadedAsync(library),
                            files.Length);
                        _startupBaselineTrackingPending.Add(library);
                    }
                    else
                    {
                        await TrackLibraryFileChangesAsync(
                            library,
                            files,
                            BackgroundWorkPriority.Visible,
                            true);
                    }
                    if (IsStartupStopping) return;
                    if (_applicationStartupReady)
                        QueueMissingLibraryFilesForSynchronization(
                            library,
                            files);
                    QueueLibraryHomeSectionsRefresh(
                        true,
                        "preload_file_tracking:" + library.Name);
                    if (_playbackStartupBusy)
                    {
                        _libraryStartupPreloadStarted = false;
                        _libraryStartupPreloadDeferred = true;
                        return;
                    }

                    // A library with no files skips the metadata read and gets an empty
                    // dictionary.
                    IReadOnlyDictionary<string, TmdbMediaMetadata> metadata =
                        files.Length == 0
                            ? new Dictionary<string, TmdbMediaMetadata>(
                                StringComparer.OrdinalIgnoreCase)
                            : await TraceStartupLibraryOperationAsync(
                                library,
                                "read-metadata-summaries",
                                () => LoadLibraryMetadataForFilesAsync(library, files),
                                files.Length);
                    if (IsStartupStopping) return;

                    // When the stored metadata is empty but immediate metadata was built, the
                    // immediate metadata is kept so the second snapshot does not lose it.
                    if (metadata.Count == 0 && immediateMetadata.Count > 0)
                    {
                        metadata = immediateMetadata;
                    }

                    _libraryPreloadSnapshots[library] = new LibraryPreloadSnapshot(
                        files.ToArray(),
                        metadata,
                        HasPersistedMetadata: true);
                    RemoveResolvedSynchronizationProblems(library, files, metadata, true);
                    QueueLibraryHomeSectionsRefresh(
                        true,
                        "preload_metadata:" + library.Name);
                    // Non-series libraries and series libraries without files add their metadata
                    // images to the warmup without seasons.
                    if (!IsSeriesLibrary(library.Type) || files.Length == 0)
                    {
                        imageWarmups.Add((metadata.Values.ToArray(),
                            Array.Empty<TmdbSeriesSeasonMetadata>()));
                        continue;
                    }

                    // Collects distinct positive series identifiers; an identifier of zero or
                    // below is skipped.
                    int[] seriesIds = metadata.Values
                        .Select(GetSeriesTmdbId)
                        .Where(id => id > 0)
                        .Distinct()
                        .ToArray();
                    var cachedSeasonsForPreload =
                        new List<TmdbSeriesSeasonMetadata>();
                    foreach (int seriesId in seriesIds)
                    {
                        if (IsStartupStopping) return;
                        if (_playbackStartupBusy)
                        {
                            _libraryStartupPreloadStarted = false;
                            _libraryStartupPreloadDeferred = true;
                            return;
                        }
                        IReadOnlyList<TmdbSeriesSeasonMetadata> seasons =
                            await TraceStartupLibraryOperationAsync(
                                library,
                                $"read-seasons:{seriesId}",
                                () => this.RunScheduled(
                                    () => _mediaRepository.LoadSeriesSeasons(
                                        seriesId,
                                        library.Language),
                                    BackgroundResource.Sql,
                                    BackgroundWorkPriority.Visible),
                                files.Length);
                        if (IsStartupStopping) return;
                        // Empty season lists are not cached and add nothing to the warmup.
                        if (seasons.Count == 0)
                        {
                            continue;
                        }
                        // The key is the series identifier plus the trimmed lower-case language:
                        // 1399 with " FR " gives "1399:fr", and a null language gives "1399:".
                        _librarySeriesSeasonCache[
                            $"{seriesId}:{library.Language?.Trim().ToLowerInvariant() ?? string.Empty}"] =
                            seasons;
                        cachedSeasonsForPreload.AddRange(seasons);
                    }
                    imageWarmups.Add((metadata.Values.ToArray(),
                        cachedSeasonsForPreload.ToArray()));
                }
                catch (Exception exception)
                    when (exception is IOException or JsonException or
                        HttpRequestException or TaskCanceledException)
                {
                    if (!_applicationStartupReady)
                        throw;
                }
            }
            if (IsStartupStopping) return;
            ApplicationStartup.SetContext(
                "home.operation",
                "structured-data-ready");
            // TrySetResult does not throw when a later preload run reaches this point again.
            _criticalHomeData.TrySetResult();
            // Image warming waits for startup release so it does not compete with the rest of
            // startup.
            if (!_applicationStartupReady)
                await ApplicationStartup.Released;
            if (IsStartupStopping) return;

            // The warmups of all libraries run concurrently and are awaited together.
            await Task.WhenAll(imageWarmups.Select(warmup =>
                WarmLibraryImageCacheAsync(warmup.Metadata, warmup.Seasons)));
            if (IsStartupStopping) return;
            QueueLibraryHomeSectionsRefresh(
                true,
                "preload_image_warmup_complete");
            // If the home is visible with no library or playlists selected and still has no
            // sections after preloading, the empty state is checked and a home reload queued when
            // needed.
            if (!_isClosing &&
                _isLibraryHomeVisible &&
                !_isLibraryPlaylistsVisible &&
                _selectedMediaLibrary == null)
            {
                if (LibraryHomeSectionsPanel?.Children.Count == 0 &&
                    ShouldVerifyLibraryHomeEmptyState())
                    QueueLibraryHomeReload("preload_completed_without_sections");
            }
            if (LibrarySearchTextBox != null &&
                !string.IsNullOrWhiteSpace(LibrarySearchTextBox.Text))
            {
                string query = LibrarySearchTextBox.Text;
                // A search typed during the preload is run again at Background priority, but only
                // if the trimmed text is still the same at that time.
                _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    if (!_isClosing && LibrarySearchTextBox != null &&
                        string.Equals(
                            LibrarySearchTextBox.Text.Trim(),
                            query.Trim(),
                            StringComparison.Ordinal) &&
                        !string.IsNullOrWhiteSpace(query))
                        QueueGlobalSearch(query);
                }));
            }
        }

        /// <summary>
        /// Gathers the image paths of the given metadata and seasons on the Disk scheduler, then
        /// warms them one by one on the thread pool under StartupArtworkWarmupGate.
        /// </summary>
        private async Task WarmLibraryImageCacheAsync(
            IEnumerable<TmdbMediaMetadata> metadata,
            IEnumerable<TmdbSeriesSeasonMetadata> seasons)
        {
            int posterWidth = GetLibraryDecodePixelWidth(
                GetLibraryPosterCardDimensions(_libraryGridColumns).Width);
            var requests = new List<(string Uri, int DecodePixelWidth)>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Skips blank paths and repeats case-insensitively, so a path met twice keeps the
            // width of its first use.
            void add(string uri, int width)
            {
                if (!string.IsNullOrWhiteSpace(uri) && seen.Add(uri))
                    requests.Add((uri, width));
            }
            // Only the first ActorPreloadDepth cast members of each item have their profile images
            // warmed, at width 92; backdrops use 1280.
            int actorPreloadDepth = CacheProfileService.Current.ActorPreloadDepth;
            await RunScheduled(
                () =>
                {
                    foreach (TmdbMediaMetadata item in metadata)
                    {
                        add(item.PosterLocalPath, posterWidth);
                        add(item.BackdropLocalPath, 1280);
                        foreach (TmdbCastMemberMetadata actor in (item.Cast ?? new List<TmdbCastMemberMetadata>())
                            .Take(actorPreloadDepth))
                            add(actor.ProfileLocalPath, 92);
                    }
                    foreach (TmdbSeriesSeasonMetadata season in seasons)
                        add(season.PosterLocalPath, posterWidth);
                    RestoreTrackerImages();
                    HeroCarouselService.ObserveArtwork(
                        requests.Select(request => request.Uri));
                },
                BackgroundResource.Disk,
                BackgroundWorkPriority.Offscreen);
            // With no requests, the gate is never called.
            if (requests.Count == 0) return;

            await Task.Run(async () =>
            {
                var posterWarmupCachePath = TmdbCacheService.GetUnifiedWarmupCachePath();
                _ = TrimProjectedArtworkSupport(
                    BackdropCachePolicy.BootstrapRecentItemCount,
                    initialWorker: true);

                // Startup warming is opportunistic and must yield to the user
                // at every queue level. Drain a bounded batch only while the
                // shell is truly idle, then resume from the next visible item.
                StartupArtworkWarmupGate.RequestSync(requests.Count, requests.Count);
                // The result of the wait is not checked, so the loop below runs when the wait ends
                // either way.
                await StartupArtworkWarmupGate.WaitForStartAsync(
                    TimeSpan.FromSeconds(8)).ConfigureAwait(false);
                // The loop stops at the first index the gate says to yield to; requests from that
                // index on are not warmed by this call.
                for (int index = 0;
                     index < requests.Count && !StartupArtworkWarmupGate.ShouldYieldTo(index);
                     index++)
                {
                    (string uri, int width) = requests[index];
                    // A non-positive width goes to PosterArtworkLoader; a positive width goes to
                    // the thumbnail service with that decode width and the shared warmup cache
                    // path.
                    if (width <= 0)
                        await PosterArtworkLoader.WarmupAsync(uri);
                    else
                        await LibraryImageThumbnailService.WarmupAsync(
                            uri,
                            width,
                            posterWarmupCachePath);
                    // Progress is reported after every eighth item and just before a yield; with
                    // 20 requests and no yield, reports are sent after items 8 and 16, and after
                    // 20 only if the gate yields there.
                    if (((index + 1) % 8) == 0 ||
                        StartupArtworkWarmupGate.ShouldYieldTo(index + 1))
                        StartupArtworkWarmupGate.ReportCompleted(index + 1);
                }
            });
        }
    }
}
