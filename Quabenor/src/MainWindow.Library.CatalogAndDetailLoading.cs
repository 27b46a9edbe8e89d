using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
namespace FusePlayer;

public partial class MainWindow
{
    async Task<string[]> CatalogLibraryFilesAsync(Models.MediaLibraryData library, bool forceRefresh, bool allowFileSystemScan)
    {
        // The scope object is disposed when the method returns, so every scheduled call below runs
        // inside this library's element scope.
        using var _ = Services.BackgroundTaskScheduler.EnterElementScope(Services.BackgroundTaskElementResolver.Library(Services.LibraryIndexStore.GetLibraryKey(library), library.Name));
        // The in-memory list is used only when no refresh is forced. The order after this is the
        // fresh index, then the stale snapshot, then the manifest when scanning is not allowed,
        // and last a full scan.
        if (!forceRefresh && _libraryFileCache.TryGetValue(library, out var cachedFiles))
            return cachedFiles;
        // A forced refresh yields (false, empty) without touching SQL, so both index branches
        // below are skipped.
        var index = forceRefresh
            ? (false, Array.Empty<string>())
            : await RunScheduled(() => (_libraryIndexStore.TryLoad(library, out var indexed), indexed), Services.BackgroundResource.Sql, Services.BackgroundWorkPriority.Visible);
        if (index.Item1)
        {
            var indexedFiles = index.Item2;
            _libraryFileCache[library] = indexedFiles;
            // A fresh index now covers this library, so it no longer needs a deferred refresh.
            _deferredLibraryIndexRefreshes.Remove(library);
            // The catalog timestamp is read after the cache is filled, from the same store the
            // files came from.
            _libraryCatalogUpdatedTicks[library] = await RunScheduled(() => _libraryIndexStore.ReadUpdatedTicks(library), Services.BackgroundResource.Sql, Services.BackgroundWorkPriority.Visible);
            return indexedFiles;
        }
        if (!forceRefresh)
        {
            // A stale snapshot is still preferred over scanning the file system. The cached files
            // are returned as they are.
            var snapshot = await RunScheduled(() => (_libraryIndexStore.TryLoadStale(library, out var stale), stale), Services.BackgroundResource.Sql, Services.BackgroundWorkPriority.Visible);
            if (snapshot.Item1)
            {
                var snapshotFiles = snapshot.Item2;
                _libraryFileCache[library] = snapshotFiles;
                _libraryCatalogUpdatedTicks[library] = await RunScheduled(() => _libraryIndexStore.ReadUpdatedTicks(library), Services.BackgroundResource.Sql, Services.BackgroundWorkPriority.Visible);
                return snapshotFiles;
            }
        }
        if (!allowFileSystemScan)
        {
            // With scanning disallowed, the library's synchronized list stands in. A null list
            // becomes empty, blank paths are dropped, and duplicates are removed ignoring case.
            // For example, ["a.mkv", "A.MKV", " "] becomes ["a.mkv"].
            var manifestFiles = (library.SynchronizedFiles ?? [])
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            _libraryFileCache[library] = manifestFiles;
            // Nothing is saved to the index here. Marking the library lets a later refresh do the
            // real scan.
            _deferredLibraryIndexRefreshes.Add(library);
            ApplicationStartup.Diagnostic("STARTUP_LIBRARY_INDEX_DEFERRED", $"library={library.Name} manifest_files={manifestFiles.Length}");
            return manifestFiles;
        }
        var files = await IndexLibraryFilesAsync(GetLibrarySources(library));
        _libraryFileCache[library] = files;
        // The index is saved before smart playlists are invalidated and before the timestamp is
        // read, so both see the new file list.
        await RunScheduled(() => _libraryIndexStore.Save(library, files), Services.BackgroundResource.Sql, Services.BackgroundWorkPriority.Visible);
        _smartPlaylistService.InvalidateCatalog();
        _libraryCatalogUpdatedTicks[library] = await RunScheduled(() => _libraryIndexStore.ReadUpdatedTicks(library), Services.BackgroundResource.Sql, Services.BackgroundWorkPriority.Visible);
        _deferredLibraryIndexRefreshes.Remove(library);
        return files;
    }
    /// <summary>
    /// The set entry stops a second hydration of the same source path while one is running. The
    /// finally block frees it, even on early return, so a later call can retry.
    /// </summary>
    async Task EnsureCastMetadataForSourcePathAsync(string sourcePath, string? detailPath)
    {
        if (!_libraryCastSourceHydrationPaths.Add(sourcePath))
            return;
        try
        {
            var cache = await RunScheduled(() => _metadataStore.Load(), Services.BackgroundResource.Sql, Services.BackgroundWorkPriority.Visible);
            if (!cache.TryGetValue(sourcePath, out var sourceMetadata)
                || sourceMetadata.Cast is not { Count: > 0 }
                || _isClosing)
                return;
            // The full metadata is kept even when the detail view has moved on. Only the rebuild
            // below depends on the current view.
            _libraryFullMetadataByFile[sourcePath] = sourceMetadata;
            if (!string.Equals(_libraryDetailMediaPath, detailPath, StringComparison.OrdinalIgnoreCase)
                || LibraryMediaDetailsPanel?.Visibility != Visibility.Visible)
                return;
            // Metadata already prepared for the detail path is preferred. Otherwise the metadata
            // currently shown is used.
            var baseMetadata = _libraryMetadataByFile.TryGetValue(detailPath, out var readyMetadata)
                ? readyMetadata
                : _libraryDetailMetadata;
            _libraryDetailMetadata = PrepareLibraryDetailMetadata(detailPath, baseMetadata);
            BuildLibraryCast(_libraryDetailMetadata);
            // Additional media sections are rebuilt only when the series episodes page is not
            // showing. The loader gets the generation value read at this moment.
            if (!_librarySeriesEpisodesPageVisible)
            {
                BuildLibraryAdditionalMediaSections(_libraryDetailMetadata);
                if (_libraryDetailMetadata != null)
                {
                    var generation = _libraryAdditionalMediaGeneration;
                    LoadLibraryAdditionalMediaSectionsAsync(detailPath, _libraryDetailMetadata, generation);
                }
            }
        }
        finally
        {
            _libraryCastSourceHydrationPaths.Remove(sourcePath);
        }
    }
    async Task EnsureLoadedDetailMetadataForPathAsync(string path)
    {
        // Same guard as the cast method: one load per path at a time, released in finally.
        if (!_libraryDetailMetadataHydrationPaths.Add(path))
            return;
        try
        {
        var cache = await RunScheduled(() => _metadataStore.Load(), Services.BackgroundResource.Sql, Services.BackgroundWorkPriority.Visible);
        if (!cache.TryGetValue(path, out var loadedMetadata) || _isClosing)
            return;

        _libraryFullMetadataByFile[path] = loadedMetadata;
        if (!string.Equals(_libraryDetailMediaPath, path, StringComparison.OrdinalIgnoreCase)
            || LibraryMediaDetailsPanel?.Visibility != Visibility.Visible)
            return;
        // Metadata that does not match what is already displayed is dropped from the full-metadata
        // map instead of being shown.
        if (_libraryDetailMetadata != null && !AreLibraryDetailMetadataCompatible(_libraryDetailMetadata, loadedMetadata))
        {
            _libraryFullMetadataByFile.Remove(path);
            return;
        }
        // While a menu or version picker is open, the path and metadata are parked in the deferred
        // fields instead of rebuilding the content.
        if (HasOpenMenuOrVersionPicker)
        {
            _deferredDetailRefreshPath = path;
            _deferredDetailRefreshMetadata = loadedMetadata;
            return;
        }

        _libraryDetailMetadata = PrepareLibraryDetailMetadata(path, loadedMetadata);
        UpdateLibraryMediaDetailContent(path, _libraryDetailMetadata, true);
        }
        finally
        {
            _libraryDetailMetadataHydrationPaths.Remove(path);
        }
    }
    async Task PopulateOwnedMediaForPeopleAsync(int[] movieIds, int[] seriesIds, int generation, int personGeneration)
    {
        IReadOnlyDictionary<string, Models.TmdbMediaMetadata> cached;
        try
        {
            var traceStart = Services.UiPerformanceTrace.Start();
            cached = await RunScheduled(() => _metadataStore.LoadSummariesForTmdbIds(movieIds, seriesIds), Services.BackgroundResource.Sql, Services.BackgroundWorkPriority.Visible);
            // These are ceiling divisions by 400 with a floor of 1. For example, 850 movie ids
            // give (850+399)/400 = 3, and 0 ids give 1. The trace reports the product of the two
            // counts.
            var movieQueries = Math.Max(1, (movieIds.Length + 399) / 400);
            var seriesQueries = Math.Max(1, (seriesIds.Length + 399) / 400);
            Services.UiPerformanceTrace.End(
                "sql.actor-owned.targeted",
                traceStart,
                $"ids={movieIds.Length + seriesIds.Length}; found={cached.Count}; queries={movieQueries * seriesQueries}");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Storage failures of these kinds leave the owned-media map unchanged, with no error
            // surfaced.
            return;
        }
        // The results are discarded if either generation counter has moved on, the person panel is
        // hidden, or the window is closing.
        if (_isClosing
            || generation != _libraryPersonOwnedMediaGeneration
            || personGeneration != _libraryPersonViewGeneration
            || LibraryPersonDetailsPanel?.Visibility != Visibility.Visible)
            return;

        // A library with no cached file list contributes an empty array.
        var sources = _mediaLibraries
            .Select(library => (Library: library, Files: _libraryFileCache.TryGetValue(library, out var files) ? files : []))
            .ToArray();
        var ownedMedia = BuildOwnedTmdbMediaMap(sources, cached);
        var changed = false;
        // TryAdd keeps entries that are already present. The list is rendered again only when at
        // least one new key was added.
        foreach (var item in ownedMedia)
            if (_libraryPersonOwnedMediaByTmdbKey.TryAdd(item.Key, item.Value))
                changed = true;
        if (changed)
            RenderLibraryPersonKnownFor();
    }
}
