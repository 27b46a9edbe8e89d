/*
 * Keeps the window's session state and in-memory library caches pointing at the right media after
 * files or folders are physically renamed, and builds the options menu for a library media card.
 * RemapSessionPaths and RemapInMemoryLibraryCaches pass each stored path through MapRenamedPath
 * with the same list of rename operations. RemapDictionaryKeys and RemapMetadataDictionary handle
 * path-keyed dictionaries, and the latter also rebuilds metadata whose file or asset paths moved.
 * OpenLibraryMediaFileOptions builds the menu with BuildLibraryMediaFileOptionsMenu and opens it
 * under the target element. The menu's Synchronize action runs SynchronizeLibraryMediaAsync, which
 * reindexes the library and then asks GetLibraryMediaSynchronizationFiles which files to query
 * again.
 */
using FusePlayer.Controls;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;

using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Drawing = System.Drawing;
using System.IO;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Net.Http.Headers;

namespace FusePlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rewrites every remembered path: recent media, the path-keyed dictionaries, the watched set,
    /// custom playlists, the play queue, any pending synchronization and two single paths. The
    /// identity clone is passed because only the dictionary keys move and the values stay as they
    /// are.
    /// </summary>
    private void RemapSessionPaths(IReadOnlyList<PhysicalRenameOperation> operations)
    {
        RemapStringList(_recentMedia, operations);
        RemapDictionaryKeys(_recentMediaLastOpenedUtc, operations, value => value);
        RemapDictionaryKeys(_mediaPlaybackPreferences, operations, value => value);
        RemapDictionaryKeys(_libraryMediaProgress, operations, value => value);
        // The remapped set compares case-insensitively, so two watched paths that map to the same
        // new path collapse into one entry. The field's own set is then cleared and refilled
        // rather than replaced.
        HashSet<string> watched = _libraryWatchedMedia.Select(path => MapRenamedPath(path, operations)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _libraryWatchedMedia.Clear();
        foreach (string path in watched) _libraryWatchedMedia.Add(path);
        foreach (var playlist in _customPlaylists)
        {
            RemapStringList(playlist.MediaPaths, operations);
            playlist.CustomImagePath = MapRenamedPath(playlist.CustomImagePath, operations);
            // A null MediaItems becomes an empty collection, so the loop simply does nothing.
            foreach (var item in playlist.MediaItems ?? []) item.Path = MapRenamedPath(item.Path, operations);
        }
        // Queue entries are copied into new PlaylistItem objects with only Location remapped. The
        // listed properties are copied across unchanged.
        var queuedItems = Playlist.Select(item => new PlaylistItem
            {
                Location = MapRenamedPath(item.Location, operations),
                Title = item.Title,
                IsNetwork = item.IsNetwork,
                DurationMilliseconds = item.DurationMilliseconds,
                IsEnhancedQueued = item.IsEnhancedQueued,
                IsEnhancedFolderStart = item.IsEnhancedFolderStart,
                EnhancedFolderTitle = item.EnhancedFolderTitle,
                IsManualQueueItem = item.IsManualQueueItem,
                DisplayFolderDepth = item.DisplayFolderDepth
            }).ToArray();
        // The same Playlist collection is refilled with the new items in their original order.
        Playlist.Clear();
        foreach (var item in queuedItems) Playlist.Add(item);
        if (_pendingLibrarySynchronization is not null)
        {
            RemapStringList(_pendingLibrarySynchronization.Folders, operations);
            RemapStringList(_pendingLibrarySynchronization.Files, operations);
        }
        // Blank or whitespace values are kept as they are rather than passed to MapRenamedPath.
        _lastMediaLocation = string.IsNullOrWhiteSpace(_lastMediaLocation) ? _lastMediaLocation : MapRenamedPath(_lastMediaLocation, operations);
        _playbackReturnDetailPath = string.IsNullOrWhiteSpace(_playbackReturnDetailPath) ? _playbackReturnDetailPath : MapRenamedPath(_playbackReturnDetailPath, operations);
    }

    /// <summary>
    /// Moves each entry whose key maps to a different path, passing its value through clone. Keys
    /// that differ from the new path only in letter case count as unchanged and are left alone.
    /// </summary>
    private static void RemapDictionaryKeys<T>(
        Dictionary<string, T> values,
        IReadOnlyList<PhysicalRenameOperation> operations,
        Func<T, T> clone)
    {
        // The changes are materialized with ToArray before the dictionary is touched, because
        // modifying a Dictionary while enumerating it throws.
        var changedKeys = values
            .Select(pair => (OldKey: pair.Key, NewKey: MapRenamedPath(pair.Key, operations), Value: clone(pair.Value)))
            .Where(pair => !string.Equals(pair.OldKey, pair.NewKey, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // All old keys are removed before any new key is written, so a swap works. If A becomes B
        // and B becomes A in one pass, writing B and then removing the old B would delete the
        // value just moved there. A new key equal to an untouched existing key overwrites that
        // entry.
        foreach (var pair in changedKeys) values.Remove(pair.OldKey);
        foreach (var pair in changedKeys) values[pair.NewKey] = pair.Value;
    }

    /// <summary>
    /// Remaps path data held for the library view. Derived caches are cleared instead of remapped
    /// so they are rebuilt from the remapped data.
    /// </summary>
    private void RemapInMemoryLibraryCaches(IReadOnlyList<PhysicalRenameOperation> operations)
    {
        _libraryAllFiles = _libraryAllFiles.Select(path => MapRenamedPath(path, operations)).ToArray();
        _libraryMetadataByFile = RemapMetadataDictionary(_libraryMetadataByFile, operations);
        // The full-metadata and stable-detail dictionaries are remapped into new dictionaries and
        // then copied back into the existing instances, which stay in use.
        var fullMetadata = RemapMetadataDictionary(_libraryFullMetadataByFile, operations);
        _libraryFullMetadataByFile.Clear();
        foreach (var pair in fullMetadata) _libraryFullMetadataByFile[pair.Key] = pair.Value;
        var stableDetails = RemapMetadataDictionary(_libraryStableDetailMetadataByPath, operations);
        _libraryStableDetailMetadataByPath.Clear();
        foreach (var pair in stableDetails) _libraryStableDetailMetadataByPath[pair.Key] = pair.Value;
        foreach (var library in _mediaLibraries)
        {
            // Each library's file list and recent baseline are replaced with remapped copies.
            // Baseline records are copied with 'with' and a new FilePath. Every library's
            // presentation cache is invalidated, whether or not anything in it changed.
            if (_libraryFileCache.TryGetValue(library, out var files)) _libraryFileCache[library] = files.Select(path => MapRenamedPath(path, operations)).ToArray();
            if (_libraryRecentBaselineCache.TryGetValue(library, out var baseline)) _libraryRecentBaselineCache[library] = [.. baseline.Select(entry => entry with { FilePath = MapRenamedPath(entry.FilePath, operations) })];
            InvalidateLibraryPresentationCache(library);
        }
        _libraryMetadataLoadTasks.Clear();
        _libraryPreloadSnapshots.Clear();
        _libraryRenderedSnapshots.Clear();
        _libraryRelatedMediaCache.Clear();
        if (_libraryDetailMetadata is not null)
        {
            // The current detail metadata is replaced by a remapped snapshot rather than edited in
            // place.
            var metadata = _libraryDetailMetadata.CreateSynchronizationSnapshot();
            metadata.FilePath = MapRenamedPath(metadata.FilePath, operations);
            RemapMetadataAssetPaths(metadata, operations);
            _libraryDetailMetadata = metadata;
        }
        _libraryDetailMediaPath = string.IsNullOrWhiteSpace(_libraryDetailMediaPath) ? _libraryDetailMediaPath : MapRenamedPath(_libraryDetailMediaPath, operations);
        _libraryMiniPlayerFrameMediaPath = string.IsNullOrWhiteSpace(_libraryMiniPlayerFrameMediaPath) ? _libraryMiniPlayerFrameMediaPath : MapRenamedPath(_libraryMiniPlayerFrameMediaPath, operations);
    }

    /// <summary>
    /// Returns a new case-insensitive dictionary keyed by remapped paths. Entries that need no
    /// change keep their original metadata object.
    /// </summary>
    private static IReadOnlyDictionary<string, TmdbMediaMetadata> RemapMetadataDictionary(
        IReadOnlyDictionary<string, TmdbMediaMetadata> values,
        IReadOnlyList<PhysicalRenameOperation> operations)
    {
        var result = new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in values)
        {
            string oldKey = pair.Key;
            string newKey = MapRenamedPath(oldKey, operations);
            // An entry is reused only if its key is unchanged and no directory rename affects its
            // poster, backdrop or episode still path. File renames are not checked against these
            // asset paths here.
            if (string.Equals(newKey, oldKey, StringComparison.OrdinalIgnoreCase) &&
                !operations.Any(move => move.IsDirectory &&
                    new[] { pair.Value.PosterLocalPath, pair.Value.BackdropLocalPath, pair.Value.EpisodeStillLocalPath }
                        .Any(path => path is not null && IsPathAffectedByPhysicalRename(path, move))))
            {
                result[newKey] = pair.Value;
                continue;
            }

            // Changed entries get a snapshot whose asset paths and FilePath are rewritten. The
            // original metadata object is never modified.
            var value = pair.Value.CreateSynchronizationSnapshot();
            RemapMetadataAssetPaths(value, operations);
            value.FilePath = newKey;
            // The last write time is read from the new path when that file exists. Otherwise the
            // previous value is kept.
            value.FileLastWriteTimeUtc = File.Exists(newKey) ? File.GetLastWriteTimeUtc(newKey) : value.FileLastWriteTimeUtc;
            result[newKey] = value;
        }
        return result;
    }

    /// <summary>
    /// A blank path opens nothing. The trace object travels on the menu's Tag, and the timing
    /// covering both build and open is recorded under "menu.media.open".
    /// </summary>
    private void OpenLibraryMediaFileOptions(string path, FrameworkElement target, MediaLibraryData libraryOverride = null, TmdbMediaMetadata metadataOverride = null, ThreeDotsMenuTrace trace = null, LibrarySelectionKind selectionKind = LibrarySelectionKind.Media)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        long start = UiPerformanceTrace.Start();
        var contextMenu = BuildLibraryMediaFileOptionsMenu(path, libraryOverride, metadataOverride, selectionKind);
        contextMenu.Tag = trace;
        OpenContextMenu(contextMenu, target, PlacementMode.Bottom);
        UiPerformanceTrace.End("menu.media.open", start);
    }

    private ContextMenu BuildLibraryMediaFileOptionsMenu(
        string path, MediaLibraryData libraryOverride, TmdbMediaMetadata metadataOverride, LibrarySelectionKind selectionKind)
    {
        var fileMetadata = metadataOverride ?? GetLibraryCardMetadata(path, libraryOverride);
        // Season and Episode selections fix the menu context. For a plain Media selection, the
        // metadata and the library (the override, else the selected one) decide between Series and
        // Film.
        var context = selectionKind switch
        {
            LibrarySelectionKind.Season => ContextMenuContext.Season,
            LibrarySelectionKind.Episode => ContextMenuContext.Episode,
            _ => IsSeriesMedia(fileMetadata, libraryOverride ?? _selectedMediaLibrary) ? ContextMenuContext.Series : ContextMenuContext.Film
        };
        var contextMenu = CreateQuabenorContextMenu(context);
        // A Media selection uses the primary open path, while seasons and episodes open or resume
        // playback.
        AddConfiguredContextAction(contextMenu, "Play", "Lire", () =>
        {
            if (selectionKind == LibrarySelectionKind.Media)
                OpenPrimaryLibraryMedia(path, libraryOverride, fileMetadata);
            else
                OpenOrResumeLibraryMedia(path, libraryOverride);
        });
        // A null watched state gives a neutral label. At click time the toggle reads the watched
        // state again instead of using this captured value.
        bool? watchedState = TryGetReadyLibraryMediaCardWatched(path, libraryOverride, fileMetadata);
        AddConfiguredContextAction(contextMenu, "WatchStateToggle",
            !watchedState.HasValue ? "Modifier l’état Vu" : watchedState.Value ? "Marquer comme non vu" : "Marquer comme vu",
            () => SetLibraryMediaWatchedState(path, !IsLibraryMediaCardWatched(path, libraryOverride), libraryOverride: libraryOverride), watchedState == true);
        AddMediaUserStateActions(contextMenu, path, libraryOverride ?? _selectedMediaLibrary, fileMetadata, selectionKind);
        AddConfiguredContextAction(contextMenu, "EditDetails", LocalizationService.Get("Modifier la fiche"), () => OpenLibraryMediaEdit(path, libraryOverride));
        if (context == ContextMenuContext.Series)
        {
            var organizationLibrary = libraryOverride ?? _selectedMediaLibrary;
            if (organizationLibrary is not null)
            {
                bool adapted = HasSeriesOrganization(path, fileMetadata, organizationLibrary);
                // Series adaptation and chapter-skip actions are queued on the dispatcher at
                // Background priority, after the click handling finishes. The adapted flag chooses
                // between adapting and undoing.
                AddConfiguredContextAction(contextMenu, "AdaptSeriesOrganization",
                    adapted ? "Annuler l’adaptation de la série" : "Adapter l’organisation de la série",
                    () => Dispatcher.BeginInvoke(new Action(() => AdaptSeriesOrganizationAsync(path, organizationLibrary, fileMetadata, adapted)), DispatcherPriority.Background));
                string chapterSkipSeriesId = ChapterSkipSeriesKey(path, fileMetadata, organizationLibrary);
                // Chapter skip is offered only when a series key can be derived.
                if (chapterSkipSeriesId is not null)
                {
                    AddConfiguredContextAction(contextMenu, "ChapterSkip",
                        LocalizationService.GetKey("Settings.ChapterSkip.Title"),
                        () => Dispatcher.BeginInvoke(new Action(() => OpenMediaChapterSkip(
                            chapterSkipSeriesId, GetLibraryCardTitle(path, fileMetadata, organizationLibrary))), DispatcherPriority.Background));
                }
            }
        }
        else if (context == ContextMenuContext.Film && MpvPlayer.TryGetLocalFilePath(path, out _))
        {
            // For films, chapter skip is offered only when the path resolves to a local file.
            AddConfiguredContextAction(contextMenu, "ChapterSkip",
                LocalizationService.GetKey("Settings.ChapterSkip.Title"),
                () => Dispatcher.BeginInvoke(new Action(() => OpenFilmChapterSkipAsync(
                    path, GetLibraryCardTitle(path, fileMetadata, libraryOverride ?? _selectedMediaLibrary))), DispatcherPriority.Background));
        }
        // The TMDB entry appears only when metadata exists and a page URL can be built from it.
        if (fileMetadata is not null && BuildTmdbPageUrl(fileMetadata) is { } tmdbUrl)
            AddConfiguredContextAction(contextMenu, "OpenTmdb", LocalizationService.Get("Voir la fiche sur TMDB"), () => OpenTmdbPage(tmdbUrl));
        AddConfiguredContextAction(contextMenu, "ChangeAssociation",
            "Modifier l’association du fichier", () => OpenLibraryMediaAssociationAsync(path, libraryOverride));
        // Synchronization runs fire-and-forget, and its task is discarded.
        AddConfiguredContextAction(contextMenu, "Synchronize",
            "Synchroniser le média", () => _ = SynchronizeLibraryMediaAsync(path, libraryOverride));
        var renameLibrary = libraryOverride ?? _selectedMediaLibrary;
        // The series ID and season are captured when the menu is built. The season is -1 when
        // there is no metadata.
        int renameSeriesId = GetSeriesTmdbId(fileMetadata);
        int renameSeasonNumber = fileMetadata?.SeasonNumber ?? -1;
        if (CanRenameLibraryMedia(path, renameLibrary, fileMetadata))
            AddConfiguredContextAction(contextMenu, "Rename", "Renommer", () => Dispatcher.BeginInvoke(() =>
            {
                // Episodes open the rename manager for one file and seasons open it for the
                // captured series and season. Anything else is renamed directly.
                if (selectionKind == LibrarySelectionKind.Episode) OpenRenameManagerForFile(path, renameLibrary);
                else if (selectionKind == LibrarySelectionKind.Season) OpenRenameManagerForSeason(renameSeriesId, renameSeasonNumber, renameLibrary);
                else RenameLibraryMedia(path, renameLibrary, fileMetadata);
            }, DispatcherPriority.Background));
        AddConfiguredContextAction(contextMenu, "OpenLocation",
            "Ouvrir l’emplacement", () => OpenLibraryMediaLocation(ResolveLibraryMediaRepresentedLocation(path, libraryOverride, fileMetadata)));

        // Because && binds tighter than ||, the information action appears for any episode, or for
        // Media selections that are not series.
        if (selectionKind == LibrarySelectionKind.Episode ||
            selectionKind == LibrarySelectionKind.Media &&
            !IsSeriesMedia(fileMetadata, libraryOverride ?? _selectedMediaLibrary))
        {
            // An episode with a number of zero or more gets an episode playback title. Otherwise
            // the card title is used.
            string informationTitle = selectionKind == LibrarySelectionKind.Episode && fileMetadata?.EpisodeNumber is >= 0
                ? BuildEpisodePlaybackTitle(fileMetadata.EpisodeNumber.Value, ResolveLibraryEpisodePlaybackName(path, fileMetadata))
                : GetLibraryCardTitle(path, fileMetadata, libraryOverride);
            AddLibraryMediaInformationContextAction(contextMenu, path, informationTitle);
        }

        return contextMenu;
    }

    /// <summary>
    /// Reindexes the library from disk while keeping existing metadata, then queries metadata again
    /// for the files chosen for this path and optional season.
    /// </summary>
    private async Task SynchronizeLibraryMediaAsync(string path, MediaLibraryData libraryOverride, int? seasonNumber = null)
    {
        var library = libraryOverride ?? _selectedMediaLibrary;
        if (library is null || string.IsNullOrWhiteSpace(path)) return;
        // The cached file list is dropped so the indexing call has to rebuild it.
        _libraryFileCache.Remove(library);
        var refreshedFiles = await GetIndexedLibraryFilesAsync(library, refresh: true, preserveMetadata: true);
        // The window's current file list and metadata are replaced only when the synchronized
        // library is the one on screen.
        if (ReferenceEquals(_selectedMediaLibrary, library))
        {
            _libraryAllFiles = refreshedFiles;
            _libraryMetadataByFile = LoadLibraryMetadataForFiles(library, refreshedFiles);
        }
        var filesToSynchronize = GetLibraryMediaSynchronizationFiles(path, library, seasonNumber);
        // An empty list starts no synchronisation; the listed files are queried again even when already synchronised.
        if (filesToSynchronize.Count > 0) await SynchronizeSingleMediaLibraryAsync(library, false, filesToSynchronize, replaceMetadata: true);
    }

    /// <summary>
    /// Chooses which existing files stand for a library card. For a series this can be every
    /// episode, or one season's episodes when seasonNumber is set.
    /// </summary>
    private IReadOnlyList<string> GetLibraryMediaSynchronizationFiles(string path, MediaLibraryData library, int? seasonNumber)
    {
        GetLibraryCardSnapshot(library, out var libraryFiles, out var metadataByFile);
        metadataByFile.TryGetValue(path, out var fileMetadata);
        // Outside series libraries, media that is not a series gives the path alone if the file
        // exists, and an empty list otherwise.
        if (!IsSeriesLibrary(library.Type) && !IsSeriesMedia(fileMetadata, library)) return File.Exists(path) ? [path] : [];

        // An organized series takes its local entries for the series ID, filtered by season and by
        // whether the file exists.
        if (HasSeriesOrganization(path, fileMetadata, library))
        {
            return GetLocalSeriesEntries(GetSeriesTmdbId(fileMetadata), path, library)
                .Where(item => !seasonNumber.HasValue || item.SeasonNumber == seasonNumber.Value)
                .Select(item => item.Path)
                .Where(File.Exists)
                .ToArray();
        }

        // A path that is not an existing file is replaced by the first resolved episode path,
        // falling back to the path itself. Its metadata is then looked up again.
        string representedPath = File.Exists(path) ? path : ResolveLibrarySeriesEpisodePaths(path, library).FirstOrDefault() ?? path;
        metadataByFile.TryGetValue(representedPath, out fileMetadata);
        string groupKey = GetSeriesFolderGroupKey(representedPath, library);
        int seriesId = GetSeriesTmdbId(fileMetadata);
        // Candidates must exist on disk. With a non-blank folder group key they must share it.
        // With no key and a positive series ID they must carry the same ID. For a season filter, a
        // season parsed from the folder wins over metadata: with seasonNumber 2, a file in a
        // season-2 folder is included even if its metadata says season 1.
        var result = libraryFiles
            .Where(candidate => File.Exists(candidate) &&
                (string.IsNullOrWhiteSpace(groupKey) || string.Equals(GetSeriesFolderGroupKey(candidate, library), groupKey, StringComparison.OrdinalIgnoreCase)) &&
                (!string.IsNullOrWhiteSpace(groupKey) || seriesId <= 0 || metadataByFile.TryGetValue(candidate, out var candidateMetadata) && GetSeriesTmdbId(candidateMetadata) == seriesId) &&
                (!seasonNumber.HasValue ||
                    (TryGetSeriesSeasonNumber(candidate, out int folderSeason) ? folderSeason == seasonNumber.Value :
                        metadataByFile.TryGetValue(candidate, out var seasonMetadata) && seasonMetadata.SeasonNumber == seasonNumber.Value)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // When no candidate matches, the path itself is returned if it exists as a file, and an
        // empty list otherwise.
        return result.Length == 0 ? (File.Exists(path) ? new[] { path } : []) : result;
    }
}
