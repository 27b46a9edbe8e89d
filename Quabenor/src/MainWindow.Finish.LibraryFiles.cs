using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Returns a library's files through the catalogue (cache, index, snapshot, then disk scan).
    /// A refresh skips the cache and index; before startup is ready no disk scan runs unless a
    /// missing record is to be created; a library whose index read was deferred is scanned now
    /// unless reconciliation is held back.
    /// </summary>
    private async Task<string[]> GetIndexedLibraryFilesAsync(
        MediaLibraryData library,
        bool refresh = false,
        bool preserveMetadata = true,
        bool forceRefresh = false,
        bool refreshInBackground = false,
        bool rescan = false,
        bool createMissingRecord = false,
        bool applyDeferredReconciliation = true,
        bool applicationStartupReady = true)
    {
        var allowScan = applicationStartupReady || createMissingRecord;
        var force = refresh || forceRefresh || rescan
            || (applyDeferredReconciliation && allowScan && _deferredLibraryIndexRefreshes.Contains(library));
        var files = await CatalogLibraryFilesAsync(library, force, allowScan);
        // Without preserved metadata, the preload snapshot (files and their metadata) is dropped
        // so the next presentation reads the metadata again.
        if (!preserveMetadata)
            _libraryPreloadSnapshots.Remove(library);
        // The files returned now are checked against the disk afterwards, without waiting.
        if (refreshInBackground && !force)
            QueueLibraryIndexValidation(library, files);
        return files;
    }

    /// <summary>
    /// Loads the files and metadata of a library into the library page and renders it, when the
    /// library is still the selected one after the reads.
    /// </summary>
    private async Task LoadSelectedLibraryFilesAsync(
        MediaLibraryData library,
        bool forceRefresh = false,
        bool preserveScroll = false,
        bool restartWatcher = true)
    {
        var generation = ++_libraryRefreshGeneration;
        var files = await GetIndexedLibraryFilesAsync(library, forceRefresh: forceRefresh);
        var metadata = await LoadLibraryMetadataForFilesAsync(library, files);
        // A newer load, another selected library or a closing window makes this result stale.
        if (_isClosing || generation != _libraryRefreshGeneration
            || !ReferenceEquals(_selectedMediaLibrary, library))
            return;
        _libraryAllFiles = files;
        _libraryMetadataByFile = metadata;
        _libraryPreloadSnapshots[library] = new(files, metadata, true);
        // The status and sort choices depend on the library and its files, as on a snapshot restore.
        ApplyGlobalLibraryFilterControls();
        RenderFilteredLibraryItems(preserveScrollPosition: preserveScroll);
        QueueLibraryAvailabilitySummary(library, files);
        if (restartWatcher)
            RebuildLibraryFileWatchers();
    }
}
