/*
 * Keeps each media library's indexed file list current, feeds newly found media into metadata
 * synchronization, and derives the metadata and grouping keys used to count library items. File
 * watchers on library sources post refresh requests to the dispatcher, which hands them to the
 * background scheduler's debounce with the library as key; the refresh re-indexes the sources and,
 * only when the file set changed, saves it and polls the catalog. While playback startup or a
 * rename is busy, refreshes are parked in the deferred set, and an in-progress/pending pair of
 * sets turns overlapping refreshes into one follow-up. Incremental synchronization collects added
 * files per library and runs one library at a time, re-posting its dispatcher step while work
 * remains. Series grouping prefers custom roots and folder layout, then TMDb series ids, then
 * folder or file names.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Input;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Field-by-field equality over the metadata values listed; titles and series status compare
    /// case-sensitively, while the poster path ignores case because it is a file path.
    /// </summary>
    private static bool SameLibraryCardMetadata(TmdbMediaMetadata left, TmdbMediaMetadata right) =>
        left.TmdbId == right.TmdbId &&
        left.SeriesTmdbId == right.SeriesTmdbId &&
        left.SeasonNumber == right.SeasonNumber &&
        left.EpisodeNumber == right.EpisodeNumber &&
        left.MatchedUtc == right.MatchedUtc &&
        left.TmdbRating == right.TmdbRating &&
        left.RuntimeMinutes == right.RuntimeMinutes &&
        string.Equals(left.DisplayTitle, right.DisplayTitle, StringComparison.Ordinal) &&
        string.Equals(left.PosterLocalPath, right.PosterLocalPath, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.SeriesStatus, right.SeriesStatus, StringComparison.Ordinal);

    private void QueueLibraryIndexValidation(MediaLibraryData library, IReadOnlyCollection<string> previous)
    {
        // The set's Add returns false when a validation for this library is already queued, so at
        // most one runs per library; removed libraries and a closing window are skipped.
        if (_isClosing || !_mediaLibraries.Contains(library) || !_libraryIndexValidationsQueued.Add(library))
        {
            return;
        }

        // The task is discarded here; the queued mark is cleared by the validation itself in its
        // finally block.
        _ = ValidateLibraryIndexAsync(library, previous.ToArray());
    }

    /// <summary>
    /// Asks the repository, on the SQL resource, whether a stored index for the library can be
    /// loaded; a full re-index with the captured previous list runs only when it cannot.
    /// </summary>
    private async Task ValidateLibraryIndexAsync(MediaLibraryData library, IReadOnlyCollection<string> previous)
    {
        var indexed = false;
        try
        {
            indexed = await RunScheduled(
                () => _mediaRepository.TryLoadLibrary(library, out _),
                BackgroundResource.Sql,
                BackgroundWorkPriority.Visible).ConfigureAwait(true);
        }
        finally
        {
            // Cleared in finally so that a failing load still lets a later validation be queued.
            _libraryIndexValidationsQueued.Remove(library);
        }

        if (!indexed && !_isClosing && _mediaLibraries.Contains(library))
        {
            // A busy player or rename parks the library in the deferred set instead of indexing
            // now.
            if (_playbackStartupBusy || _mediaRenameBusy || _mediaRenameRecoveryPending)
            {
                _deferredLibraryIndexRefreshes.Add(library);
                return;
            }
            await RefreshLibraryIndexInBackgroundAsync(library, previous).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Disposes every watcher and cancels debounced work first, so no watcher from a removed or
    /// changed library keeps queuing refreshes; new watchers are created only while automatic
    /// analysis is enabled in safe mode.
    /// </summary>
    private void RebuildLibraryFileWatchers()
    {
        foreach (var group in _libraryFileWatchers.Values)
        {
            foreach (var watcher in group)
            {
                watcher.Dispose();
            }
        }

        _libraryFileWatchers.Clear();
        _backgroundTaskScheduler.CancelDebounced();
        if (_isClosing || !_safeMode.IsEnabled(SafeModeComponent.AutomaticAnalysis))
        {
            return;
        }

        foreach (var library in _mediaLibraries)
        {
            var watchers = new List<FileSystemWatcher>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in GetLibrarySources(library))
            {
                string directory;
                string filter;
                // A directory source is watched recursively for every name, a single file source
                // through its parent directory with the file name as filter, and a source that
                // exists as neither is skipped.
                var recursive = Directory.Exists(source);
                if (recursive)
                {
                    directory = source;
                    filter = "*";
                }
                else if (File.Exists(source))
                {
                    directory = Path.GetDirectoryName(source) ?? string.Empty;
                    filter = Path.GetFileName(source);
                }
                else
                {
                    continue;
                }
                if (string.IsNullOrWhiteSpace(directory))
                {
                    continue;
                }
                // Full directory, filter and recursion flag form the key, so two file sources in
                // one folder get two watchers (different filters) while a repeated source in the
                // same library is watched once.
                var identity = Path.GetFullPath(directory) + "|" + filter + "|" + recursive;
                if (!seen.Add(identity))
                {
                    continue;
                }
                try
                {
                    // Only name changes matter to the index, so size and write-time changes are
                    // not reported; the larger buffer makes overflow less likely during bulk
                    // copies.
                    var watcher = new FileSystemWatcher(directory, filter)
                    {
                        IncludeSubdirectories = recursive,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
                        InternalBufferSize = 64 * 1024
                    };
                    watcher.Created += (_, _) => QueueLibraryWatcherRefresh(library);
                    watcher.Deleted += (_, _) => QueueLibraryWatcherRefresh(library);
                    watcher.Renamed += (_, _) => QueueLibraryWatcherRefresh(library);
                    // The Error event also fires on buffer overflow, after which events may be
                    // missing, so it queues a refresh like any change.
                    watcher.Error += (_, _) => QueueLibraryWatcherRefresh(library);
                    watcher.EnableRaisingEvents = true;
                    watchers.Add(watcher);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    continue;
                }
            }

            // Libraries without any watchable source get no dictionary entry.
            if (watchers.Count > 0)
            {
                _libraryFileWatchers[library] = watchers;
            }
        }
    }

    /// <summary>
    /// Watcher events arrive on thread-pool threads; the dispatcher hop moves the checks of shared
    /// UI state onto the UI thread.
    /// </summary>
    private void QueueLibraryWatcherRefresh(MediaLibraryData library)
    {
        if (_isClosing || !_safeMode.IsEnabled(SafeModeComponent.AutomaticAnalysis)) return;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (_isClosing || !_mediaLibraries.Contains(library)) return;
            // During a rename the library is deferred rather than debounced, so no re-index races
            // the rename.
            if (_mediaRenameBusy || _mediaRenameRecoveryPending)
            {
                _deferredLibraryIndexRefreshes.Add(library);
                return;
            }
            // The library is the debounce key with an 850 ms delay, and the work runs at
            // maintenance priority.
            _backgroundTaskScheduler.Debounce(
                library,
                TimeSpan.FromMilliseconds(850),
                BackgroundWorkPriority.Maintenance,
                async token =>
                {
                    // InvokeAsync yields an operation whose result is the refresh task; the first
                    // await waits for the dispatcher to start it, the second for the refresh
                    // itself, so the debounced work ends only when the refresh ends.
                    await await Dispatcher.InvokeAsync(
                        () => RefreshLibraryAfterWatcherDelayAsync(library, token),
                        DispatcherPriority.Background);
                });
        });
    }

    private async Task RefreshLibraryAfterWatcherDelayAsync(MediaLibraryData library, CancellationToken cancellationToken)
    {
        // Re-checks after the delay, since the library may have been removed or cancellation
        // requested meanwhile.
        if (_isClosing || cancellationToken.IsCancellationRequested || !_mediaLibraries.Contains(library))
        {
            return;
        }
        if (_playbackStartupBusy || _mediaRenameBusy || _mediaRenameRecoveryPending)
        {
            _deferredLibraryIndexRefreshes.Add(library);
            return;
        }
        // With no cached list the previous set is empty, so any indexed files count as a change
        // and get saved.
        var previous = _libraryFileCache.TryGetValue(library, out var cached) ? cached : Array.Empty<string>();
        await RefreshLibraryIndexInBackgroundAsync(library, previous).ConfigureAwait(true);
    }

    private async Task RefreshLibraryIndexInBackgroundAsync(MediaLibraryData library, IReadOnlyCollection<string> previous)
    {
        // Returns without recording anything; the callers check these flags first and defer the
        // library themselves.
        if (_playbackStartupBusy || _mediaRenameBusy || _mediaRenameRecoveryPending)
        {
            return;
        }
        // A refresh already running for this library marks it pending; that run's finally block
        // then queues one more watcher refresh, so changes made during indexing are picked up
        // afterwards.
        if (!_libraryIndexRefreshesInProgress.Add(library))
        {
            _libraryIndexRefreshesPending.Add(library);
            return;
        }
        var indexStarted = UiPerformanceTrace.Start();
        UiPerformanceTrace.Event("LIBRARY_INDEX_START", $"library={library.Name} playback={_mediaPlayer.State}");
        try
        {
            var refreshed = await IndexLibraryFilesAsync(GetLibrarySources(library));
            // State may have changed during indexing: a rename defers the library, while closing
            // or playback startup just drop the result.
            if (_isClosing || _playbackStartupBusy || _mediaRenameBusy || _mediaRenameRecoveryPending)
            {
                if (_mediaRenameBusy || _mediaRenameRecoveryPending)
                {
                    _deferredLibraryIndexRefreshes.Add(library);
                }
                return;
            }
            // Unchanged sets skip the save; comparison ignores case, so previous {A.mkv, B.mkv}
            // and refreshed {a.mkv, B.mkv} count as equal.
            if (refreshed.Length == previous.Count &&
                refreshed.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(previous))
            {
                return;
            }
            // The save runs on the SQL resource, and the catalog is polled only after it
            // completes.
            await RunScheduled(() => _mediaRepository.SaveLibrary(library, refreshed), BackgroundResource.Sql, BackgroundWorkPriority.Maintenance).ConfigureAwait(true);
            await PollPersistentLibraryCatalogAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException)
        {
            return;
        }
        finally
        {
            UiPerformanceTrace.End("LIBRARY_INDEX_COMPLETE", indexStarted, $"library={library.Name} playback={_mediaPlayer.State}");
            _libraryIndexRefreshesInProgress.Remove(library);
            if (_libraryIndexRefreshesPending.Remove(library) && !_isClosing)
            {
                QueueLibraryWatcherRefresh(library);
            }
        }
    }

    /// <summary>
    /// Keeps only files that still exist, de-duplicated ignoring case, and merges them into the
    /// library's pending set; a dispatch is posted only when no TMDb synchronization runs and none
    /// is already posted.
    /// </summary>
    private void QueueIncrementalLibrarySynchronization(MediaLibraryData library, IEnumerable<string> addedFiles)
    {
        if (_isClosing || !_safeMode.IsEnabled(SafeModeComponent.Synchronization)) return;
        var files = addedFiles
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (files.Length == 0) return;

        if (!_pendingIncrementalLibraryFiles.TryGetValue(library, out var pending))
        {
            pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _pendingIncrementalLibraryFiles[library] = pending;
        }
        pending.UnionWith(files);
        if (!_tmdbSynchronizationInProgress && !_incrementalSynchronizationDispatchPending)
        {
            _incrementalSynchronizationDispatchPending = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, DispatchNextIncrementalLibrarySynchronization);
        }
    }

    /// <summary>
    /// Runs only for synchronized, auto-synchronizing libraries of a TMDb-supported type with a
    /// configured metadata service; the method is async void, so every failure is caught inside.
    /// </summary>
    private async void QueueMissingLibraryFilesForSynchronization(MediaLibraryData library, IReadOnlyCollection<string> indexedFiles)
    {
        if (IsStartupStopping || !_safeMode.IsEnabled(SafeModeComponent.Synchronization) ||
            library.IsSynchronized != true || !library.AutoSynchronize ||
            !SupportsTmdbLibraryType(library.Type) || !_tmdbMetadataService.IsConfigured)
        {
            return;
        }

        // Both lists are copied to arrays before the background work so it does not read the
        // library's collections later.
        var synchronizedFiles = (library.SynchronizedFiles ?? []).ToArray();
        var files = indexedFiles.ToArray();
        try
        {
            // Picks indexed files that are not yet synchronized, have a media extension and still
            // exist; it runs on the disk resource because of the per-file existence check.
            var missing = await RunScheduled(() =>
            {
                var synchronized = synchronizedFiles.ToHashSet(StringComparer.OrdinalIgnoreCase);
                return files.Where(path =>
                        !synchronized.Contains(path) &&
                        MediaExtensions.Contains(Path.GetExtension(path)) &&
                        File.Exists(path))
                    .ToArray();
            }, BackgroundResource.Disk, BackgroundWorkPriority.Offscreen);
            // The library may have been removed while the scan ran, so it is checked again before
            // queuing.
            if (!IsStartupStopping && _mediaLibraries.Contains(library) && missing.Length != 0)
            {
                QueueIncrementalLibrarySynchronization(library, missing);
            }
        }
        catch (OperationCanceledException) when (IsStartupStopping)
        {
        }
        catch (Exception exception)
        {
            // Cancellation while startup is stopping is ignored; any other failure is only traced.
            UiPerformanceTrace.Event("STARTUP_INCREMENTAL_DISCOVERY_FAILED", exception.ToString());
        }
    }

    private void DispatchNextIncrementalLibrarySynchronization()
    {
        // Cleared first so a queue call made during this step can post a new dispatch.
        _incrementalSynchronizationDispatchPending = false;
        // The running flag allows one library at a time; the next dispatch is posted from the
        // running task's finally block.
        if (_isClosing || _tmdbSynchronizationInProgress || _incrementalSynchronizationTaskRunning ||
            _pendingIncrementalLibraryFiles.Count == 0)
        {
            return;
        }
        // Takes whichever library enumeration yields first; an entry with an empty set is dropped
        // without running anything.
        var next = _pendingIncrementalLibraryFiles.FirstOrDefault();
        if (next.Key is null || next.Value.Count == 0)
        {
            if (next.Key is not null)
            {
                _pendingIncrementalLibraryFiles.Remove(next.Key);
            }
            return;
        }
        // Removed before the run, so files queued for the same library during it form a new entry
        // and a later run.
        _pendingIncrementalLibraryFiles.Remove(next.Key);
        _incrementalSynchronizationTaskRunning = true;
        _ = RunQueuedIncrementalLibrarySynchronizationAsync(next.Key, next.Value.ToArray());
    }

    private async Task RunQueuedIncrementalLibrarySynchronizationAsync(
        MediaLibraryData library,
        IReadOnlyCollection<string> files)
    {
        try
        {
            // Only the queued files are synchronized, without replacing existing metadata or
            // reporting a final state.
            await SynchronizeSingleMediaLibraryAsync(
                library,
                reportFinalState: false,
                filePaths: files,
                replaceMetadata: false).ConfigureAwait(true);
        }
        finally
        {
            _incrementalSynchronizationTaskRunning = false;
            // Re-posts the dispatch while libraries are still waiting, which keeps the queue
            // draining one library after another.
            if (!_isClosing && _pendingIncrementalLibraryFiles.Count > 0 && !_incrementalSynchronizationDispatchPending)
            {
                _incrementalSynchronizationDispatchPending = true;
                Dispatcher.BeginInvoke(DispatcherPriority.Background, DispatchNextIncrementalLibrarySynchronization);
            }
        }
    }

    /// <summary>
    /// Returns stored summaries only for files the library treats as synchronized: with a
    /// SynchronizedFiles list, files outside it are dropped; with an empty list and IsSynchronized
    /// true, every requested file with a summary is returned; with neither, the result is empty.
    /// </summary>
    private IReadOnlyDictionary<string, TmdbMediaMetadata> LoadLibraryMetadataForFiles(
        MediaLibraryData library,
        IReadOnlyCollection<string> files)
    {
        if (files.Count == 0)
        {
            return new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
        }

        var synchronizedFiles = library.SynchronizedFiles ?? [];
        var synchronizedSet = synchronizedFiles.Count > 0
            ? synchronizedFiles.ToHashSet(StringComparer.OrdinalIgnoreCase)
            : null;
        if (library.IsSynchronized != true && synchronizedFiles.Count == 0)
        {
            return new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
        }

        var startedTimestamp = UiPerformanceTrace.Start();
        UiPerformanceTrace.MetadataRequested();
        // Trace records requested and returned row counts and whether the load ran on the UI
        // thread.
        var metadataByFile = _mediaRepository.LoadSummariesForFiles(files, false);
        UiPerformanceTrace.End(
            "sql.metadata.summaries",
            startedTimestamp,
            $"requested={files.Count} rows={metadataByFile.Count} ui_thread={Dispatcher.CheckAccess()}");
        var result = new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            if (synchronizedSet is not null && !synchronizedSet.Contains(file))
            {
                continue;
            }

            if (metadataByFile.TryGetValue(file, out var metadata))
            {
                result[file] = metadata;
            }
        }

        // Audits media types against the filtered result before returning it.
        AuditLibraryMediaTypes(library, result);
        return result;
    }

    private Task<IReadOnlyDictionary<string, TmdbMediaMetadata>> LoadLibraryMetadataForFilesAsync(
        MediaLibraryData library,
        IReadOnlyCollection<string> files)
    {
        if (files.Count == 0)
        {
            return Task.FromResult<IReadOnlyDictionary<string, TmdbMediaMetadata>>(
                new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase));
        }
        // The cache is keyed by library only, so an existing task is returned as is and all
        // callers share one load for that library.
        if (_libraryMetadataLoadTasks.TryGetValue(library, out var existingTask))
        {
            UiPerformanceTrace.Event(
                "CACHE_HIT",
                $"scope=library_metadata library={library.Name} files={files.Count}");
            return (Task<IReadOnlyDictionary<string, TmdbMediaMetadata>>)existingTask;
        }
        // Copied so the scheduled lambda does not see later changes to the caller's collection.
        var requestedFiles = files.ToArray();

        var task = RunScheduled(
            () => LoadLibraryMetadataForFiles(library, requestedFiles),
            BackgroundResource.Sql,
            BackgroundWorkPriority.Visible);
        _libraryMetadataLoadTasks[library] = task;
        return task;
    }

    /// <summary>
    /// Only series libraries get local metadata, one entry per file built from the path (and file
    /// stamps when requested); other types get an empty dictionary.
    /// </summary>
    private Dictionary<string, TmdbMediaMetadata> BuildImmediateLibraryMetadata(
        MediaLibraryData library,
        IReadOnlyCollection<string> files,
        bool readFileStamps = true)
    {
        var result = new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
        if (!IsSeriesLibrary(library.Type))
        {
            return result;
        }

        foreach (var file in files)
        {
            result[file] = CreateLocalSeriesMetadata(file, library, readFileStamps);
        }

        return result;
    }

    /// <summary>
    /// For a series library, or when any file has a TMDb series key, each distinct group counts
    /// once plus each standalone file; otherwise every file counts. Example: ten episodes grouped
    /// under one folder key plus two non-series files give 1 + 2 = 3.
    /// </summary>
    private static int GetLibraryDisplayCount(
        MediaLibraryData library,
        IReadOnlyList<string> files,
        IReadOnlyDictionary<string, TmdbMediaMetadata> metadataByFile)
    {
        if (files.Count == 0)
        {
            return 0;
        }

        var seriesKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var standaloneCount = 0;
        var libraryHasSeriesMetadata = false;
        var seriesContext = IsSeriesLibrary(library.Type);

        foreach (var file in files)
        {
            metadataByFile.TryGetValue(file, out var metadata);
            var seriesKey = GetLibrarySeriesDisplayGroupKey(file, metadata, seriesContext, library);
            if (seriesKey?.StartsWith("series:", StringComparison.OrdinalIgnoreCase) == true)
            {
                libraryHasSeriesMetadata = true;
                seriesKeys.Add(seriesKey);
            }
            else if (seriesKey is not null)
            {
                seriesKeys.Add(seriesKey);
            }
            else
            {
                standaloneCount++;
            }
        }

        return seriesContext || libraryHasSeriesMetadata
            ? seriesKeys.Count + standaloneCount
            : files.Count;
    }

    private static string? GetLibrarySeriesDisplayGroupKey(
        string path,
        TmdbMediaMetadata? metadata,
        bool seriesContext,
        MediaLibraryData? library = null)
    {
        // Non-series media gets no key and is counted as standalone.
        if (!IsSeriesMedia(metadata, library)) return null;
        // In a series library the custom root and then the folder layout win over TMDb ids; the
        // prefixes keep key kinds apart, so a folder named 42 cannot merge with series id 42.
        if (seriesContext)
        {
            var customSeriesRoot = GetCustomSeriesRootGroup(path, library, metadata);
            if (customSeriesRoot is not null)
            {
                return $"folder:{customSeriesRoot}";
            }

            var folderKey = GetSeriesFolderGroupKey(path, library);
            if (!string.IsNullOrWhiteSpace(folderKey))
            {
                return $"folder:{folderKey}";
            }
        }

        // Metadata is keyed by TMDb id rather than inherited folder name, so
        // two visibly identical series cannot collapse into one display item.
        var metadataSeriesTmdbId = GetSeriesTmdbId(metadata);
        if (metadataSeriesTmdbId > 0 && IsSeriesMetadataCompatibleWithFile(path, metadata))
        {
            return $"series:{metadataSeriesTmdbId}";
        }
        // Outside a series library the TMDb id is used even when its title does not match the
        // folder.
        if (!seriesContext)
        {
            return metadataSeriesTmdbId > 0 ? $"series:{metadataSeriesTmdbId}" : null;
        }

        // When provider metadata is wrong or missing in a known series
        // context, use the series folder name.
        var directoryTitle = GetSeriesDirectoryTitle(path);
        // The series folder title is preferred; the file-name key is used only when no folder
        // title is found.
        var filenameKey = !string.IsNullOrWhiteSpace(directoryTitle)
            ? NormalizeLibraryDuplicateText(directoryTitle).ToLowerInvariant()
            : GetSeriesFilenameKey(path);
        return !string.IsNullOrWhiteSpace(filenameKey) ? $"name:{filenameKey}" : null;
    }

    /// <summary>
    /// Groups a file by the deepest configured library folder containing it, judged by the longest
    /// matching root; a root that is itself a season folder is replaced by its parent.
    /// </summary>
    private static string? GetSeriesFolderGroupKey(string path, MediaLibraryData? library)
    {
        if (library is null || !IsSeriesLibrary(library.Type) || library.Folders is not { Count: > 0 })
        {
            return null;
        }

        string fullPath;
        try { fullPath = Path.GetFullPath(path); }
        catch (ArgumentException) { return null; }

        var openRoot = library.Folders
            .Where(static folder => !string.IsNullOrWhiteSpace(folder))
            .Select(static folder =>
            {
                try { return Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
                catch (ArgumentException) { return string.Empty; }
            })
            .Where(folder => !string.IsNullOrWhiteSpace(folder))
            .Where(folder => fullPath.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(fullPath, folder, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(static folder => folder.Length)
            .FirstOrDefault();
        if (string.IsNullOrWhiteSpace(openRoot))
        {
            return null;
        }

        if (TryParseSeriesSeasonDirectoryName(Path.GetFileName(openRoot), out _) &&
            Directory.GetParent(openRoot) is { } parent)
        {
            openRoot = parent.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        var relativeDirectories = Path.GetRelativePath(openRoot, fullPath)
            .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
        // Only the directories between the root and the file are ancestors; the file name itself
        // is excluded.
        var ancestors = relativeDirectories.Length > 1 ? relativeDirectories[..^1] : [];
        var seasonDirectoryIndex = Array.FindIndex(
            ancestors,
            directory => TryParseSeriesSeasonDirectoryName(directory, out _));
        // A file directly under the root is grouped by the title before its SxxEyy tag. Example:
        // D:\TV\Show.Name.S01E02.mkv gives the title Show.Name, which is then normalized.
        if (seasonDirectoryIndex < 0 && ancestors.Length == 0)
        {
            var flatMatch = System.Text.RegularExpressions.Regex.Match(
                Path.GetFileNameWithoutExtension(fullPath),
                @"^(?<title>.+?)\s*[-._ ]*\bS\d{1,3}E\d{1,4}\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var title = flatMatch.Success
                ? flatMatch.Groups["title"].Value.Trim(' ', '.', '_', '-', '[', '(')
                : string.Empty;
            if (!string.IsNullOrWhiteSpace(title))
            {
                return NormalizeLibraryDuplicateText(title).ToLowerInvariant();
            }
        }

        // A season folder below the root groups by the folder above it, a season folder directly
        // under the root groups by the root's name, and with no season folder the first non-season
        // ancestor is used. Example: D:\TV\Show\Season 1\e.mkv gives Show when Season 1 parses as
        // a season folder.
        var groupDirectory = seasonDirectoryIndex switch
        {
            > 0 => ancestors[seasonDirectoryIndex - 1],
            0 => Path.GetFileName(openRoot),
            _ => ancestors.FirstOrDefault(directory => !TryParseSeriesSeasonDirectoryName(directory, out _))
        };
        if (string.IsNullOrWhiteSpace(groupDirectory) && ancestors.Length == 0)
        {
            // A direct child file is part of its parent series folder.
            groupDirectory = Path.GetFileName(openRoot);
        }
        // The non-null assertion holds because groupDirectory is null only when there are no
        // ancestors, and that case was just given the root name.
        var normalizedFolder = NormalizeLibraryDuplicateText(groupDirectory!).ToLowerInvariant();
        return string.IsNullOrWhiteSpace(normalizedFolder) ? null : normalizedFolder;
    }

    /// <summary>
    /// Walks up from the file's directory; the first season folder found makes its parent's full
    /// path the identity.
    /// </summary>
    private static string? GetSeriesFolderIdentityKey(string path, MediaLibraryData? library)
    {
        if (!IsSeriesLibrary(library?.Type))
        {
            return null;
        }
        try
        {
            for (var directory = Directory.GetParent(Path.GetFullPath(path));
                 directory is not null;
                 directory = directory.Parent)
            {
                if (TryParseSeriesSeasonDirectoryName(directory.Name, out _) && directory.Parent is { } parent)
                {
                    return parent.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
        }

        // Non-standard organization still needs a stable, bounded boxset key.
        var rootFolder = GetSeriesFolderGroupKey(path, library);
        return string.IsNullOrWhiteSpace(rootFolder) ? null : $"flat:{rootFolder}";
    }

    private static bool IsSeriesMetadataCompatibleWithFile(string path, TmdbMediaMetadata? metadata)
    {
        // Anything that cannot be compared counts as compatible: no metadata, no series id, no
        // folder title, or a title that normalizes to empty.
        if (metadata is null || GetSeriesTmdbId(metadata) <= 0) return true;
        var directoryTitle = GetSeriesDirectoryTitle(path);
        if (string.IsNullOrWhiteSpace(directoryTitle)) return true;

        var matchedTitle = !string.IsNullOrWhiteSpace(metadata.MatchedQuery)
            ? metadata.MatchedQuery
            : metadata.DisplayTitle ?? string.Empty;
        // Everything from the first " — S" onward is dropped before the titles are compared.
        var suffixIndex = matchedTitle.IndexOf(" — S", StringComparison.OrdinalIgnoreCase);
        if (suffixIndex > 0) matchedTitle = matchedTitle[..suffixIndex];

        var expected = NormalizeSeriesComparisonTitle(directoryTitle);
        var actual = NormalizeSeriesComparisonTitle(matchedTitle);
        if (string.IsNullOrWhiteSpace(expected) || string.IsNullOrWhiteSpace(actual))
        {
            return true;
        }
        // An exact match or the provider title containing the folder title is enough.
        if (string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase) ||
            actual.Contains(expected, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Only tokens of four or more characters count; a one-token folder title fails here unless
        // the checks above matched.
        var expectedTokens = expected.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(static token => token.Length >= 4)
            .ToArray();
        var actualTokens = actual.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(static token => token.Length >= 4)
            .ToArray();
        if (expectedTokens.Length <= 1 || actualTokens.Length == 0) return false;
        var matchedTokenCount = expectedTokens.Count(expectedToken => actualTokens.Any(actualToken =>
            string.Equals(expectedToken, actualToken, StringComparison.OrdinalIgnoreCase)));
        // Example: folder tokens [alpha, bravo, charlie] and provider tokens [alpha, bravo] give
        // two matches, which meets min(3, 2) = 2 and the floor of two, so they are compatible.
        return matchedTokenCount >= Math.Min(expectedTokens.Length, actualTokens.Length) && matchedTokenCount >= 2;
    }
}
