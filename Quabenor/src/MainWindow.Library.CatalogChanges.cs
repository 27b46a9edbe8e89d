/*
 * Keeps each media library's in-memory catalogue and its RecentlyAdded list in step with the media
 * repository. A poll reads every library's updated-ticks revision and, when it differs from the
 * last published value, reloads the files and metadata, replaces the cached snapshots and
 * invalidates dependent caches. It then runs baseline tracking at Maintenance priority. Baseline
 * tracking is serialized per library by a semaphore: it compares the current files with a stored
 * baseline, relocates moved media, saves the baseline and appends new files to RecentlyAdded,
 * which is capped at 200. Repository change events are routed by Kind into cache invalidations and
 * queued paths, which end in a presentation refresh.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns false without doing any work when the library is null or startup is stopping. It
        /// also returns false when a run over the same file set is already active with a greater
        /// priority value. Otherwise it waits for the library's gate and delegates to the core
        /// method, so at most one tracking run per library executes at a time.
        /// </summary>
        private async Task<bool> TrackLibraryFileChangesAsync(MediaLibraryData library, IReadOnlyCollection<string> files, BackgroundWorkPriority priority = BackgroundWorkPriority.Visible, bool queueHomeRefresh = true)
        {
            if (library == null || IsStartupStopping)
            {
                return false;
            }

            // The skip check reads the active marker without holding the gate. Example: an active
            // run over ["a","B"] skips a lower-valued call with ["A","b"], because the counts
            // match and the sets are equal ignoring case. A call with an equal or greater value
            // waits on the gate instead.
            if (_libraryBaselineTrackingActive.TryGetValue(library, out var active) &&
                priority < active.Priority &&
                active.Files.Length == files.Count &&
                active.Files.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(files))
            {
                return false;
            }

            // The gate is created on first use for a library and reused by later calls; nothing
            // here removes it.
            if (!_libraryBaselineTrackingGates.TryGetValue(library, out var gate))
            {
                _libraryBaselineTrackingGates[library] = gate = new SemaphoreSlim(1, 1);
            }

            // If cancellation is raised, WaitAsync throws before the try block, so the finally
            // never releases a gate that was not acquired.
            await gate.WaitAsync(ApplicationStartup.Cancellation);
            try
            {
                // The state is checked again after waiting, because the library may have been
                // removed or shutdown begun while this call was queued.
                if (IsStartupStopping || !_mediaLibraries.Contains(library))
                {
                    return false;
                }

                // At Maintenance priority, the latest cached file list for the library replaces
                // the files passed in. This lets a delayed maintenance run analyse the newest
                // catalogue.
                var fileSnapshot = priority == BackgroundWorkPriority.Maintenance &&
                    _libraryFileCache.TryGetValue(library, out var cachedFiles)
                    ? cachedFiles
                    : files;
                // Records the running priority and file set so that concurrent callers can
                // evaluate the skip check above.
                _libraryBaselineTrackingActive[library] = (priority, fileSnapshot.ToArray());
                return await TrackLibraryFileChangesCoreAsync(library, fileSnapshot, priority, queueHomeRefresh);
            }
            finally
            {
                // Clears the marker and releases the gate even when the core run throws.
                _libraryBaselineTrackingActive.Remove(library);
                gate.Release();
            }
        }

        /// <summary>
        /// Loads or reuses the recency baseline, fills in missing added times from RecentlyAdded,
        /// and analyses the files on the Disk resource. It applies path moves, saves the baseline
        /// and records additions. It returns true only when RecentlyAdded, the initial-scan flag or
        /// the cap changed; a save that only changes the baseline returns false.
        /// </summary>
        private async Task<bool> TrackLibraryFileChangesCoreAsync(MediaLibraryData library, IReadOnlyCollection<string> files, BackgroundWorkPriority priority, bool queueHomeRefresh)
        {
            if (library == null)
            {
                return false;
            }
            // Enters a scheduler element scope tagged with the library key and name; it is held
            // until the method returns.
            using var elementScope = BackgroundTaskScheduler.EnterElementScope(
                BackgroundTaskElementResolver.Library(LibraryIndexStore.GetLibraryKey(library), library.Name));

            // Drops blank paths and duplicates that differ only in case. For example, ["C:\a.mkv",
            // "c:\A.MKV", " "] leaves one entry.
            var normalized = files
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // The in-memory cache is tried first. A baseline loaded from the repository is cached
            // only when the load succeeds, so a missing baseline is looked up again on the next
            // call.
            var hasPersistedBaseline = _libraryRecentBaselineCache.TryGetValue(library, out var baselineEntries);
            if (!hasPersistedBaseline)
            {
                (hasPersistedBaseline, baselineEntries) = await _backgroundTaskScheduler.Schedule(
                    "library.baseline-load",
                    priority,
                    BackgroundResource.Sql,
                    _ => (_mediaRepository.TryLoadRecentBaseline(library, out var entries), entries),
                    token: ApplicationStartup.Cancellation);
                if (hasPersistedBaseline)
                {
                    _libraryRecentBaselineCache[library] = baselineEntries;
                }
            }

            // A null result becomes an empty array so that the Select and the analysis below
            // always get a sequence.
            baselineEntries ??= Array.Empty<LibraryRecentBaselineEntry>();
            // Maps each path to its latest known added time in UTC ticks, ignoring case, blank
            // paths and DateTime.MinValue. Two items for one path with ticks 100 and 250 keep 250.
            var knownRecentAddedTicks = (library.RecentlyAdded ?? new List<LibraryRecentMediaData>())
                .Where(item => !string.IsNullOrWhiteSpace(item.Path) &&
                    item.AddedUtc > DateTime.MinValue)
                .GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.Max(item => item.AddedUtc.ToUniversalTime().Ticks),
                    StringComparer.OrdinalIgnoreCase);
            var baselineWasEnriched = false;
            // Copies a known added time only into baseline entries whose AddedUtcTicks is not
            // positive. ToArray runs the lambda at once, so baselineWasEnriched is already set
            // when the save decision reads it.
            if (knownRecentAddedTicks.Count > 0)
            {
                baselineEntries = baselineEntries.Select(entry =>
                {
                    if (entry.AddedUtcTicks > 0 ||
                        !knownRecentAddedTicks.TryGetValue(entry.FilePath, out var knownTicks))
                    {
                        return entry;
                    }

                    baselineWasEnriched = true;
                    return entry with { AddedUtcTicks = knownTicks };
                }).ToArray();
            }

            var changed = false;
            var analysisStarted = UiPerformanceTrace.Start();
            // The analysis receives the normalized files, the enriched baseline and whether a
            // stored baseline exists. Its result supplies Entries, Additions, PathMoves and
            // BaselineChanged for the steps below.
            var delta = await _backgroundTaskScheduler.Schedule(
                "library.baseline-analyze",
                priority,
                BackgroundResource.Disk,
                token => _mediaIdentityService.AnalyzeBaseline(
                    normalized,
                    baselineEntries,
                    hasPersistedBaseline,
                    token),
                token: ApplicationStartup.Cancellation);
            // Traces the analysis only when it exceeds the threshold argument 15, together with
            // file, addition and move counts.
            UiPerformanceTrace.EndIfSlow(
                "disk.recent-baseline",
                analysisStarted,
                15,
                detail: $"files={normalized.Length} additions={delta.Additions.Count} " +
                    $"moves={delta.PathMoves.Count}");
            // Returns without saving anything once the window is closing.
            if (_isClosing)
            {
                return false;
            }

            var currentEntries = delta.Entries;
            if (delta.PathMoves.Count > 0)
            {
                try
                {
                    // Each move takes its fingerprint from the analysed entry with the same
                    // MediaId. First throws if no such entry exists, and the catch below handles
                    // that like any other relocation failure.
                    var targets = delta.PathMoves.Select(move => new CatalogueFileTarget(
                        move.MediaId,
                        move.OldPath,
                        move.NewPath,
                        currentEntries.First(entry => entry.MediaId == move.MediaId).Fingerprint)).ToArray();
                    // Every new path must pass WithinLibrary for this library. One outside path
                    // aborts the whole relocation through the catch below.
                    if (targets.Any(t => !QuabenorHealthCenterService.WithinLibrary(t.NewPath, library)))
                    {
                        throw new InvalidOperationException("La relocalisation sort du périmètre de la médiathèque.");
                    }
                    await _backgroundTaskScheduler.Schedule(
                        "library.baseline-relocate",
                        priority,
                        BackgroundResource.Disk,
                        token => _mediaRepository.ChangeCatalogueFiles(targets, false, null, token: token),
                        null,
                        ApplicationStartup.Cancellation,
                        true);
                    UiPerformanceTrace.Event(
                        "MEDIA_ASSOCIATION_PRESERVED",
                        $"source=rescan moved={targets.Length} identity=physical-and-sampled-hash");
                }
                catch (Exception exception)
                {
                    UiPerformanceTrace.Event("MEDIA_RESCAN_RELOCATION_DEFERRED", exception.ToString());
                    return false;
                }
            }

            // Without a stored baseline, the current entries become the baseline, stamped with
            // known RecentlyAdded times. delta.Additions is not used on this branch, so files
            // found on a first scan are not appended to RecentlyAdded.
            if (!hasPersistedBaseline)
            {
                if (knownRecentAddedTicks.Count > 0)
                {
                    currentEntries = currentEntries.Select(entry =>
                        knownRecentAddedTicks.TryGetValue(entry.FilePath, out var knownTicks)
                            ? entry with { AddedUtcTicks = knownTicks }
                            : entry).ToList();
                }
                // The last argument is true except at Maintenance priority; the same rule applies
                // to the save in the other branch.
                await _backgroundTaskScheduler.Schedule(
                    "library.baseline-save",
                    priority,
                    BackgroundResource.Disk,
                    token => _mediaRepository.SaveRecentBaseline(
                        library,
                        currentEntries,
                        token,
                        true,
                        priority != BackgroundWorkPriority.Maintenance),
                    token: ApplicationStartup.Cancellation);
                // Caches the new baseline so that the next call skips the repository load.
                _libraryRecentBaselineCache[library] = currentEntries.ToArray();
                // Counts as a change only when the initial-scan flag actually flips from false to
                // true.
                if (!library.HasCompletedInitialScan)
                {
                    library.HasCompletedInitialScan = true;
                    changed = true;
                }
            }
            else
            {
                // Each addition gets its analysed time when it is positive, otherwise the current
                // UTC time. Every addition marks the run as changed.
                foreach (var entry in delta.Additions)
                {
                    library.RecentlyAdded ??= new List<LibraryRecentMediaData>();
                    library.RecentlyAdded.Add(new LibraryRecentMediaData
                    {
                        Path = entry.FilePath,
                        AddedUtc = entry.AddedUtcTicks > 0
                            ? new DateTime(entry.AddedUtcTicks, DateTimeKind.Utc)
                            : DateTime.UtcNow
                    });
                    changed = true;
                }

                // Saves when the analysis reports a change or when times were filled in. Only
                // delta.BaselineChanged is passed as the fourth argument, so a save caused only by
                // enrichment passes false there.
                if (delta.BaselineChanged || baselineWasEnriched)
                {
                    await _backgroundTaskScheduler.Schedule(
                        "library.baseline-save",
                        priority,
                        BackgroundResource.Disk,
                        token => _mediaRepository.SaveRecentBaseline(
                            library,
                            currentEntries,
                            token,
                            delta.BaselineChanged,
                            priority != BackgroundWorkPriority.Maintenance),
                        token: ApplicationStartup.Cancellation);
                }

                // The cache is refreshed on every run that had a stored baseline, saved or not.
                _libraryRecentBaselineCache[library] = currentEntries.ToArray();
            }

            // Keeps the 200 newest items by AddedUtc. With 205 items, the 5 oldest are dropped.
            if (library.RecentlyAdded is { Count: > 200 })
            {
                library.RecentlyAdded = library.RecentlyAdded
                    .OrderByDescending(item => item.AddedUtc)
                    .Take(200)
                    .ToList();
                changed = true;
            }

            // The session is persisted only when something changed and the window is not closing.
            // The home refresh is also skipped when the caller asked for that, as catalogue
            // publishing does.
            if (changed && !_isClosing)
            {
                PersistSession();
            }

            if (changed && queueHomeRefresh)
            {
                QueueLibraryHomeSectionsRefresh(source: "unspecified");
            }

            return changed;
        }

        /// <summary>
        /// Skips when a poll is already running, when the app is closing or busy with playback
        /// startup or a rename, or when there are no libraries. The in-progress flag is cleared in
        /// finally. IO, invalid-operation and SQLite errors are traced by type name and retried on
        /// a later poll; other exceptions propagate.
        /// </summary>
        private async Task PollPersistentLibraryCatalogAsync()
        {
            if (_libraryCatalogPollInProgress
                || _isClosing
                || _playbackStartupBusy
                || _mediaRenameBusy
                || _mediaRenameRecoveryPending
                || _mediaLibraries.Count == 0)
            {
                return;
            }

            _libraryCatalogPollInProgress = true;
            try
            {
                QueueDueOrganizationTracking();
                var pollStarted = UiPerformanceTrace.Start();
                await RunScheduled(() => _mediaRepository.PollExternalChanges());
                UiPerformanceTrace.EndIfSlow(
                    "LIBRARY_CATALOG_POLL_SLOW",
                    pollStarted,
                    50,
                    detail: $"playback={_mediaPlayer.State} media={_currentMedia?.Location ?? "?"}");
                // Works on an array copy, so changes to _mediaLibraries during the awaits do not
                // affect the loop.
                var libraries = _mediaLibraries.ToArray();
                var revisions = await RunScheduled(() => libraries.ToDictionary(
                    library => library,
                    library => _mediaRepository.ReadLibraryUpdatedTicks(library)));
                if (_isClosing)
                {
                    return;
                }

                foreach (var library in libraries)
                {
                    var current = revisions[library];
                    // A revision of zero or less means there is nothing to publish.
                    // GetValueOrDefault yields 0 for a library that has never been published, so
                    // its first positive revision always publishes.
                    if (current <= 0 ||
                        _libraryCatalogUpdatedTicks.GetValueOrDefault(library) == current)
                    {
                        continue;
                    }

                    // The revision is stored only after a successful publish, so a rejected or
                    // stale publish is tried again on the next poll.
                    if (await TryPublishLibraryCatalogRevisionAsync(library, current))
                    {
                        _libraryCatalogUpdatedTicks[library] = current;
                    }
                }
            }
            catch (Exception exception) when (
                exception is IOException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
            {
                UiPerformanceTrace.Event("LIBRARY_CATALOG_REFRESH_RETRY", exception.GetType().Name);
            }
            finally
            {
                _libraryCatalogPollInProgress = false;
            }
        }

        /// <summary>
        /// Builds a file-and-metadata snapshot for one revision, swaps it into the caches, and
        /// re-runs recency tracking. It then updates synchronization state, home sections and the
        /// visible views. It returns false whenever the snapshot is stale or the window state makes
        /// publishing unsuitable.
        /// </summary>
        private async Task<bool> TryPublishLibraryCatalogRevisionAsync(
            MediaLibraryData library,
            long revision)
        {
            if (_isClosing
                || _playbackStartupBusy
                || _mediaRenameBusy
                || _mediaRenameRecoveryPending
                || !_mediaLibraries.Contains(library))
            {
                return false;
            }

            // Series libraries with no stored metadata fall back to metadata built on the spot.
            // The revision is read again after loading. For example, if 500 was requested but the
            // ticks now read 510, null is returned and the next poll publishes 510.
            var snapshot = await RunScheduled(() =>
            {
                if (!_mediaRepository.TryLoadLibraryFast(library, out var files))
                {
                    return null;
                }

                var metadata = LoadLibraryMetadataForFiles(library, files);
                if (metadata.Count == 0 && IsSeriesLibrary(library.Type))
                {
                    metadata = BuildImmediateLibraryMetadata(library, files);
                }

                if (_mediaRepository.ReadLibraryUpdatedTicks(library) != revision)
                {
                    return null;
                }
                return new LibraryPreloadSnapshot(files, metadata, true);
            });
            // The busy and closing checks are repeated because they may have changed during the
            // scheduled load.
            if (snapshot is null || _isClosing ||
                _playbackStartupBusy || _mediaRenameBusy ||
                _mediaRenameRecoveryPending ||
                !_mediaLibraries.Contains(library))
            {
                return false;
            }

            // filesChanged compares the old and new lists ignoring case; it is used only in the
            // trace below.
            _libraryFileCache.TryGetValue(library, out var previous);
            var filesChanged = previous is null ||
                previous.Length != snapshot.Files.Length ||
                !previous
                    .ToHashSet(StringComparer.OrdinalIgnoreCase)
                    .SetEquals(snapshot.Files);
            // All caches are replaced or invalidated before tracking runs, so Maintenance tracking
            // reads the new file list from _libraryFileCache.
            InvalidateLibraryPresentationCache(library);
            _libraryFileCache[library] = snapshot.Files;
            _libraryPreloadSnapshots[library] = snapshot;
            _localSeriesProjections.RemoveAll(item => ReferenceEquals(item.Library, library));
            _homeLiveSourcesUsable = false;
            // Atomically bumps the home snapshot save generation.
            Interlocked.Increment(ref _libraryHomeSnapshotSaveGeneration);
            _smartPlaylistService.InvalidateCatalog();
            // queueHomeRefresh is false because this method queues its own home refresh below.
            var recencyChanged = await TrackLibraryFileChangesAsync(
                library,
                snapshot.Files,
                BackgroundWorkPriority.Maintenance,
                queueHomeRefresh: false);
            // Checked again after the tracking await, since the library may have been removed
            // meanwhile.
            if (_isClosing || !_mediaLibraries.Contains(library))
            {
                return false;
            }
            QueueOrganizationTracking(library);
            QueueMissingLibraryFilesForSynchronization(library, snapshot.Files);
            // Removes synchronized paths missing from the new file list, ignoring case. The count
            // is reset and the session persisted only when at least one path was removed.
            if (library.SynchronizedFiles is { Count: > 0 })
            {
                var available = snapshot.Files.ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (library.SynchronizedFiles.RemoveAll(path => !available.Contains(path)) > 0)
                {
                    library.SynchronizedElementCount = null;
                    PersistSession();
                }
            }

            if (IsLibraryIncludedOnHome(library))
            {
                // During active video playback, the home refresh is only flagged as deferred
                // instead of being queued.
                if (HasActiveVideoPlayback)
                {
                    _homeRefreshDeferredForPlayback = true;
                }
                else
                {
                    // The catalogue index is authoritative. A lightweight
                    // published file tick must be able to add the new media
                    // to Recently Added even when the older recency baseline
                    // path produced no local change.
                    QueueLibraryHomeSectionsRefresh(source: "catalog_index");
                }
            }
            UiPerformanceTrace.Event(
                "HOME_LIBRARY_INDEX_PUBLISHED",
                $"library={library.Name} files={snapshot.Files.Length} previous={previous?.Length ?? 0} " +
                $"changed={filesChanged} recency_changed={recencyChanged} revision={revision}");

            // The selected library reloads its files and keeps its scroll position; for any other
            // library, only the element counts are refreshed.
            if (ReferenceEquals(_selectedMediaLibrary, library))
            {
                await LoadSelectedLibraryFilesAsync(library, preserveScroll: true);
            }
            else
            {
                QueueLibraryElementCountRefresh();
            }

            // In the playlists view, a selected smart playlist refreshes its cards, no selection
            // refreshes the playlist list, and other playlist kinds are left alone.
            if (_isLibraryPlaylistsVisible)
            {
                if (_selectedCustomPlaylist?.Kind == "SmartPlaylist")
                {
                    RefreshCustomPlaylistMediaCards();
                }
                else if (_selectedCustomPlaylist is null)
                {
                    RefreshLibraryPlaylistsCards();
                }
            }

            // True tells the poll to record this revision as published.
            return true;
        }

        private void MediaRepository_OnDiagnostic(string name, string details) =>
            UiPerformanceTrace.Event(name, details);

        /// <summary>
        /// Handles repository change events. Progress and playlist changes only refresh card quick
        /// actions. user_state changes are posted to the dispatcher at Background priority from any
        /// thread. All other kinds run on the UI thread, invalidate caches according to their Kind,
        /// and queue affected paths for the repository presentation refresh.
        /// </summary>
        private void MediaRepository_OnChanged(
            object? sender,
            MediaRepositoryChange change)
        {
            if (_isClosing || Dispatcher.HasShutdownStarted)
            {
                return;
            }

            // Playlist changes pass null instead of a file path.
            if (change.Kind is "progress" or "playlist")
            {
                QueueCardQuickActionRefresh(change.Kind == "playlist" ? null : change.FilePath);
                return;
            }
            if (change.Kind.StartsWith("user_state:", StringComparison.Ordinal))
            {
                _ = Dispatcher.BeginInvoke(() =>
                {
                    if (!_isClosing)
                    {
                        _homeLiveSourcesUsable = false;
                        RefreshMediaUserStatePresentation(change);
                    }
                }, DispatcherPriority.Background);
                return;
            }

            if (!Dispatcher.CheckAccess())
            {
                // Everything else is re-posted to the UI thread. Catalogue file changes use
                // Send priority instead of Background.
                _ = Dispatcher.BeginInvoke(
                    () => MediaRepository_OnChanged(sender, change),
                    change.Kind.StartsWith("catalogue_file", StringComparison.Ordinal)
                        ? DispatcherPriority.Send
                        : DispatcherPriority.Background);
                return;
            }

            // From here on the handler runs on the UI thread.
            _homeLiveSourcesUsable = false;
            if (change.Kind is "external" or "metadata" or "episode" or "restore" or
                "episode_identity" or "metadata_removed" or "episode_details" or "path" or "rename" ||
                change.Kind.StartsWith("catalogue_file", StringComparison.Ordinal))
            {
                QueueOrganizationTracking();
            }
            // Projections are cleared before the change is applied. A failure while applying is
            // traced and does not stop the rest of the handler.
            if (change.Kind.StartsWith("catalogue_file", StringComparison.Ordinal))
            {
                _localSeriesProjections.Clear();
                try
                {
                    ApplyCatalogueFileChange(change);
                }
                catch (Exception exception)
                {
                    UiPerformanceTrace.Event("MEDIA_RELOCATION_PRESENTATION_FAILED", exception.ToString());
                }
            }
            if (change.Kind is "episode" or "metadata" or "metadata_removed" or "restore" or "external")
            {
                _localSeriesProjections.Clear();
                RefreshCurrentPlaybackContext(change);
            }
            // Navigation ids are cleared for every kind that reaches this point.
            _navigationMediaIds.Clear();

            QueueCardQuickActionRefresh(change.Kind == "external" ? null : change.FilePath);
            if (change.Kind is "external" or "rename" or "path")
            {
                _mediaRepository.InvalidateMovieVersionIndex();
            }
            // movie_versions returns here, so it queues no paths and does not start the repository
            // presentation refresh.
            if (change.Kind == "movie_versions")
            {
                RefreshCurrentPlaybackContext(change);
                _smartPlaylistService.InvalidateCatalog();
                if (_selectedMediaLibrary is not null)
                {
                    RenderFilteredLibraryItems(preserveScrollPosition: true);
                }
                if (_libraryDetailMediaPath is not null &&
                    LibraryMediaDetailsPanel?.Visibility == Visibility.Visible)
                {
                    RefreshLibraryMovieVersionSelector(
                        _libraryDetailMediaPath,
                        IsSeriesMedia(_libraryDetailMetadata, _selectedMediaLibrary),
                        selectExactPath: false);
                }
                if (_selectedCustomPlaylist is not null)
                {
                    RefreshCustomPlaylistMediaCards();
                }
                QueueLibraryHomeSectionsRefresh(source: "movie_versions");
                ScheduleGlobalSearchPresentation(true);
                return;
            }

            // External changes, or changes with neither a FilePath nor Paths, invalidate the whole
            // smart playlist catalogue. Otherwise each non-blank path is invalidated, with Paths
            // taking precedence over FilePath.
            if (change.Kind == "external" ||
                (string.IsNullOrWhiteSpace(change.FilePath) &&
                    (change.Paths is not { Count: > 0 })))
            {
                _smartPlaylistService.InvalidateCatalog();
            }
            else
            {
                foreach (var path in change.Paths is { Count: > 0 }
                    ? change.Paths
                    : [change.FilePath])
                {
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        _smartPlaylistService.InvalidateMedia(
                            path,
                            "All",
                            _mediaLibraries,
                            _customPlaylists);
                    }
                }
            }

            // Paths are queued when present. Without them, an empty FilePath requests a full
            // refresh and a non-empty one is queued by itself.
            if (change.Paths is { Count: > 0 })
            {
                foreach (var path in change.Paths)
                {
                    _pendingRepositoryPaths.Add(path);
                }
            }
            else if (string.IsNullOrWhiteSpace(change.FilePath))
            {
                _pendingRepositoryFullRefresh = true;
            }
            else
            {
                _pendingRepositoryPaths.Add(change.FilePath);
            }

            // Matches kinds with the "movie_version_" prefix, which excludes "movie_versions". If
            // the open detail item belongs to the same work as the changed file, its path is
            // queued as well.
            if (change.Kind.StartsWith("movie_version_", StringComparison.Ordinal) &&
                _libraryDetailMediaPath is { } detailPath)
            {
                var changedWork = _mediaRepository.GetMovieWork(change.FilePath);
                if (changedWork is not null &&
                    _mediaRepository.GetMovieWork(detailPath)?.WorkId == changedWork.WorkId)
                {
                    _pendingRepositoryPaths.Add(detailPath);
                }
            }

            // The previous path is queued too, so the old location's presentation is refreshed.
            if (!string.IsNullOrWhiteSpace(change.PreviousPath))
            {
                _pendingRepositoryPaths.Add(change.PreviousPath);
            }
            UiPerformanceTrace.Event(
                "MEDIA_REPOSITORY_CHANGE",
                $"kind={change.Kind} media_id={change.MediaId} path={change.FilePath}");
            // A refresh is started only when none is running; otherwise the queued paths remain in
            // the pending set.
            if (!_repositoryRefreshRunning)
            {
                _ = RefreshRepositoryPresentationsAsync();
            }
        }
    }
}
