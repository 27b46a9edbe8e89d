/*
 * Rescans the libraries shown on Home when Home looks empty, and turns cached per-library
 * snapshots into Home's configured sections. The reload checks each included library's sources on
 * the disk scheduler, indexes their files, loads metadata, stores a snapshot in
 * _libraryPreloadSnapshots and saves the file list; it then decides whether the empty state counts
 * as verified, queues a forced section refresh and may schedule a delayed retry. Section building
 * reads those snapshots, drops hidden media, feeds the remaining list to each enabled section and
 * adds the results through AddSnapshotSection. Both paths share the caches and the Home flags such
 * as _homeConfiguredEmptyAllowed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Runs one full rescan of the Home libraries and always clears _libraryHomeReloadInProgress on
    /// exit, whether it finishes, returns early or throws.
    /// </summary>
    private async Task ReloadLibraryHomeAfterInvalidEmptyAsync()
    {
        bool foundMedia = false;
        // Starts true and turns false when a source is missing or a library that had media before
        // now scans empty; either case stops the empty state from being recorded as verified.
        bool allSourcesAvailable = true;
        try
        {
            // Iterates a copy of the included libraries, so changes to _mediaLibraries during the
            // awaits below do not disturb the loop.
            foreach (MediaLibraryData library in _mediaLibraries.Where(IsLibraryIncludedOnHome).ToArray())
            {
                // Returning here still runs the finally block, which skips the refresh and retry
                // because _isClosing is set.
                if (_isClosing)
                {
                    return;
                }
                IReadOnlyList<string> sources = GetLibrarySources(library);
                // A library without sources is skipped and leaves both flags unchanged.
                if (sources.Count == 0)
                {
                    continue;
                }
                // A library counts as available only if every source exists as a file or a folder;
                // the check runs as scheduled disk work.
                bool available = await RunScheduled(
                    () => sources.All(source => File.Exists(source) || Directory.Exists(source)),
                    BackgroundResource.Disk,
                    BackgroundWorkPriority.Visible);
                if (!available)
                {
                    allSourcesAvailable = false;
                    continue;
                }
                string[] files = await IndexLibraryFilesAsync(sources);
                if (_isClosing)
                {
                    return;
                }
                if (files.Length == 0)
                {
                    // Any trace of earlier media counts: cached files, a previous snapshot with
                    // files, a positive synchronized count, or recently added or synchronized
                    // entries.
                    bool hadKnownMedia = (_libraryFileCache.TryGetValue(
                                              library,
                                              out string[]? cachedMedia)
                                          && cachedMedia.Length > 0)
                                         || (_libraryPreloadSnapshots.TryGetValue(
                                                 library,
                                                 out LibraryPreloadSnapshot? previousHomeSnapshot)
                                             && previousHomeSnapshot.Files.Length > 0)
                                         || library.SynchronizedElementCount is > 0
                                         || library.RecentlyAdded?.Count > 0
                                         || library.SynchronizedFiles?.Count > 0;
                    if (hadKnownMedia)
                    {
                        // Never erase Home while a mounted source may briefly scan as empty.
                        allSourcesAvailable = false;
                    }
                    else
                    {
                        // With no earlier media, the empty scan is stored as an empty cache entry
                        // and an empty snapshot marked persisted, so the library counts as
                        // authoritative.
                        _libraryFileCache[library] = Array.Empty<string>();
                        _libraryPreloadSnapshots[library] = new LibraryPreloadSnapshot(
                            Array.Empty<string>(),
                            new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase),
                            true);
                    }
                    continue;
                }
                _libraryFileCache[library] = files;
                // Drops any earlier metadata load task for this library before metadata is loaded
                // for the new file list.
                _libraryMetadataLoadTasks.Remove(library);
                IReadOnlyDictionary<string, TmdbMediaMetadata> metadata =
                    await LoadLibraryMetadataForFilesAsync(library, files);
                if (_isClosing)
                {
                    return;
                }
                // A series library whose metadata comes back empty falls back to metadata built at
                // once from the file list.
                if (metadata.Count == 0 && IsSeriesLibrary(library.Type))
                {
                    metadata = BuildImmediateLibraryMetadata(library, files, true);
                }
                // The true flag marks the snapshot as persisted, which TryBuildLibraryHomeSections
                // treats as authoritative.
                _libraryPreloadSnapshots[library] = new LibraryPreloadSnapshot(files, metadata, true);
                foundMedia = true;
                // The snapshot is stored before the save, and the smart playlist catalog is
                // invalidated after it.
                await RunScheduled(
                    () => _mediaRepository.SaveLibrary(library, files),
                    BackgroundResource.Sql,
                    BackgroundWorkPriority.Visible);
                _smartPlaylistService.InvalidateCatalog();
            }
            // The configuration fingerprint is recorded only when nothing was found, every source
            // was reachable and no known media remains; finding media clears it; in any other case
            // the previous value stays.
            if (!foundMedia && allSourcesAvailable && GetKnownLibraryHomeMediaCount() == 0)
            {
                _libraryHomeVerifiedEmptyConfigurationFingerprint = GetLibraryHomeConfigurationFingerprint(includeSections: true);
            }
            else if (foundMedia)
            {
                _libraryHomeVerifiedEmptyConfigurationFingerprint = null;
            }
            UiPerformanceTrace.Event(
                "HOME_RELOAD_COMPLETE",
                $"found_media={foundMedia} sources_available={allSourcesAvailable} " +
                $"known_media={GetKnownLibraryHomeMediaCount()}");
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or Win32Exception)
        {
            WriteDiagnosticLog("Accueil — rechargement impossible : " + exception.Message);
            UiPerformanceTrace.Event("HOME_RELOAD_COMPLETE", "error=" + exception.GetType().Name);
        }
        finally
        {
            _libraryHomeReloadInProgress = false;
            if (!_isClosing
                && _isLibraryHomeVisible
                && _selectedMediaLibrary is null
                && !_isLibraryPlaylistsVisible)
            {
                // Home keeps waiting for an authoritative preload while any included library still
                // lacks a persisted snapshot.
                _libraryHomeSnapshotAwaitingAuthoritativePreload = !AreLibraryHomeSnapshotsAuthoritative();
                QueueLibraryHomeSectionsRefresh(force: true, "invalid_empty_reload_complete");
                // Never permanently close verification after one delayed/failed
                // NAS traversal. Retry a limited number of times while Home is visible.
                if (!foundMedia
                    && ShouldVerifyLibraryHomeEmptyState()
                    && _libraryHomeReloadAttemptsSinceHomeOpen < 3)
                {
                    // The delay grows with the attempt count: after 1 attempt it is 2 s, after 2
                    // it is 4 s; with 0 attempts the timer fires on the next background tick.
                    DispatcherTimer retry = new(DispatcherPriority.Background)
                    {
                        Interval = TimeSpan.FromSeconds(2 * _libraryHomeReloadAttemptsSinceHomeOpen)
                    };
                    retry.Tick += (_, _) =>
                    {
                        // Stopping at the first tick makes the timer fire only once.
                        retry.Stop();
                        // Home may have been left or changed during the wait, so the visibility
                        // conditions are checked again before queuing the reload.
                        if (!_isClosing
                            && _isLibraryHomeVisible
                            && _selectedMediaLibrary is null
                            && !_isLibraryPlaylistsVisible)
                        {
                            QueueLibraryHomeReload("retry_after_empty_scan");
                        }
                    };
                    retry.Start();
                }
            }
        }
    }

    /// <summary>
    /// Builds Home sections from the stored snapshots. It returns false early when authoritative
    /// snapshots are required and an included library has none or a non-persisted one. Otherwise it
    /// returns true, unless authoritative snapshots are required and some snapshot is not
    /// authoritative.
    /// </summary>
    private bool TryBuildLibraryHomeSections(
        bool requireAuthoritativeSnapshots,
        out List<LibraryHomeSnapshotSection> sections,
        out bool authoritative)
    {
        sections = new List<LibraryHomeSnapshotSection>();
        authoritative = true;
        // Removes deleted libraries first, so their snapshots do not feed the sections.
        PruneDeletedHomeLibraries();
        List<(MediaLibraryData Library, string Path, TmdbMediaMetadata? Metadata, DateTime ActivityUtc,
            string GroupKey, bool SeriesContainer)> liveMedia = new();
        int knownMedia = 0;
        foreach (MediaLibraryData library in _mediaLibraries.ToArray())
        {
            if (!IsLibraryIncludedOnHome(library))
            {
                continue;
            }

            LibraryPreloadSnapshot? snapshot;
            // A library is authoritative only when its snapshot exists and HasPersistedMetadata is
            // set; one non-authoritative library makes the whole result non-authoritative.
            bool librarySnapshotAuthoritative = _libraryPreloadSnapshots.TryGetValue(
                                                    library,
                                                    out snapshot) &&
                                                snapshot.HasPersistedMetadata;
            if (!librarySnapshotAuthoritative)
            {
                authoritative = false;
            }
            if (!TryGetLibraryHomeSnapshot(
                    library,
                    out string[] files,
                    out IReadOnlyDictionary<string, TmdbMediaMetadata> metadata))
            {
                if (requireAuthoritativeSnapshots)
                {
                    return false;
                }
                continue;
            }
            if (requireAuthoritativeSnapshots && !librarySnapshotAuthoritative)
            {
                return false;
            }
            foreach (string path in files)
            {
                // Counts every file, hidden ones included, so an all-hidden library can be told
                // apart from an empty one.
                knownMedia++;
                metadata.TryGetValue(path, out TmdbMediaMetadata? element);
                if (IsMediaHidden(path, library, element, LibrarySelectionKind.Media))
                {
                    continue;
                }
                bool seriesContainer = IsSeriesLibrary(library.Type) || IsSeriesMedia(element, library);
                // Without recorded progress the activity time is DateTime.MinValue.
                DateTime activityUtc = _libraryMediaProgress.TryGetValue(path, out MediaWatchProgressData? progress) && progress is not null
                    ? progress.UpdatedUtc
                    : DateTime.MinValue;
                liveMedia.Add((library,
                    path,
                    element,
                    activityUtc,
                    GetHomeMediaGroupKey(library, path, element),
                    seriesContainer));
            }
        }
        // True only when media exists but every item is hidden, for example 5 known files and 0
        // live entries.
        _homeAllKnownMediaHidden = knownMedia > 0 && liveMedia.Count == 0;
        _homePreparedLiveSources = liveMedia.ToArray();
        UpdateLibraryHomeProgressFingerprints(liveMedia, replaceAll: true);

        // Each enabled section is built inside its own try, so one failing section is logged and
        // the others still appear; OutOfMemoryException is not caught.
        foreach (HomeSectionSettings section in _homeSections.Where(item => item.Enabled))
        {
            try
            {
                IReadOnlyList<LibraryHomeMediaEntry> entries =
                    BuildConfiguredHomeSection(section, liveMedia);
                AddSnapshotSection(
                    section.Id,
                    HomeSectionSettingsCatalog.Title(section.Id),
                    entries,
                    sections);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                UiPerformanceTrace.Event(
                    "HOME_SECTION_FAILED",
                    $"section={section.Id} error={exception}");
            }
        }

        // An empty Home is accepted when the snapshots are authoritative, when live media exists
        // but no section produced entries, or when no section is enabled; an empty,
        // non-authoritative build of enabled sections with no live media does not allow it.
        _homeConfiguredEmptyAllowed = sections.Count == 0 && (
            authoritative ||
            liveMedia.Count > 0 ||
            !_homeSections.Any(item => item.Enabled));
        return !requireAuthoritativeSnapshots || authoritative;
    }

    /// <summary>
    /// Appends a section built from the given entries, turning each entry into a snapshot entry
    /// with its library key, card state and render fingerprint.
    /// </summary>
    private void AddSnapshotSection(
        string id,
        string title,
        IReadOnlyList<LibraryHomeMediaEntry> entries,
        ICollection<LibraryHomeSnapshotSection> sections)
    {
        if (entries.Count == 0)
        {
            // An empty section is normally dropped. The Playlist section is the exception: it is
            // still added, with a title and no entries, when its configured playlist id matches no
            // custom playlist.
            if (id == "Playlist")
            {
                HomeSectionSettings? selection = _homeSections.FirstOrDefault(item => item.Id == id);
                if (selection is not null &&
                    !_customPlaylists.Any(playlist => playlist.Id == selection.PlaylistId))
                {
                    sections.Add(new LibraryHomeSnapshotSection { Id = id, Title = title });
                }
            }
            return;
        }
        sections.Add(new LibraryHomeSnapshotSection
        {
            Id = id,
            Title = title,
            Entries = entries.Select(entry => new LibraryHomeSnapshotEntry
            {
                LibraryKey = GetLibraryHomeKey(entry.Library),
                Path = entry.Path,
                Metadata = CreateLibraryHomeMetadataSnapshot(entry.Metadata),
                CardState = GetLibraryHomeCardState(entry.Path, entry.Library),
                RenderFingerprint = GetLibraryHomeEntryFingerprint(entry),
                ActivityUtc = entry.ActivityUtc,
                SourcePath = entry.SourcePath,
                SelectionKind = entry.SelectionKind.ToString(),
                SeriesTmdbId = entry.SeriesTmdbId,
                SeasonNumber = entry.SeasonNumber
            }).ToList()
        });
    }
}
