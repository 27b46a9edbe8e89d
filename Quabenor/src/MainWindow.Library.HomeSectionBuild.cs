/*
 * Keeps the main window's library and home-screen state in step with the media catalogue. When the
 * repository reports relocated or removed files, the code remaps or prunes those paths in session
 * lists, library caches and metadata maps. The repository then reloads its file session state, the
 * per-library caches are dropped, and the active library is re-rendered and the session saved.
 * Home sections draw on one shared list of library entries: each section filters by library keys
 * and content type, picks a builder by its id, can drop watched cards, then sorts and trims to its
 * item limit. A legacy snapshot can be regrouped into the current section ids when the library
 * configuration matches.
 */
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;
using System.IO.Compression;
using System.Buffers;
using System.Media;

namespace FusePlayer;

public partial class MainWindow : Window
{
    private readonly List<string> _recentMedia = [];
    private readonly List<MediaLibraryData> _mediaLibraries = [];
    /// <summary>
    /// Starts from the normalized default set; TryMigrateLegacyHomeSnapshot compares against this
    /// same default to tell whether the user has changed any sections.
    /// </summary>
    private List<HomeSectionSettings> _homeSections = HomeSectionSettingsCatalog.Normalize(null);
    private SmartPlaylistService _smartPlaylistService;
    /// <summary>
    /// Both per-library caches are cleared for every library after a catalogue change, so later
    /// reads rebuild them from the remapped or pruned file data.
    /// </summary>
    private readonly Dictionary<MediaLibraryData, string[]> _libraryFileCache = new();
    private readonly Dictionary<MediaLibraryData, LibraryRecentBaselineEntry[]> _libraryRecentBaselineCache = new();

    private void ApplyCatalogueFileChange(MediaRepositoryChange change)
    {
        // The selected playlist is remembered by id and looked up again in _customPlaylists after
        // the repository reload, so the selection is taken from the list as it stands after that
        // reload.
        var selectedPlaylistId = _selectedCustomPlaylist?.Id;
        if (change.Kind == "catalogue_files_relocated" && change.PathMoves is { Count: > 0 } renamedFiles)
        {
            // Each reported move becomes one rename operation, which is applied to session paths,
            // in-memory caches and every library's stored paths.
            var operations = renamedFiles
                .Select(move => new PhysicalRenameOperation(move.OldPath, move.NewPath, false))
                .ToArray();
            RemapSessionPaths(operations);
            RemapInMemoryLibraryCaches(operations);
            foreach (var library in _mediaLibraries)
            {
                RemapMediaLibraryPaths(library, operations);
            }
            RefreshMobileLibraryConfiguration();
        }
        if (change.Kind == "catalogue_files_removed")
        {
            // A null path list yields an empty set; the case-insensitive comparer means "A.mkv"
            // and "a.mkv" count as the same removed file.
            var removed = (change.Paths ?? Array.Empty<string>())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            _libraryAllFiles = _libraryAllFiles.Where(path => !removed.Contains(path)).ToArray();
            foreach (var path in removed)
            {
                _libraryFullMetadataByFile.Remove(path);
                _libraryStableDetailMetadataByPath.Remove(path);
            }
            // The set's Contains uses its case-insensitive comparer, so recent media and
            // synchronized files are pruned with the same rule as the library arrays.
            _recentMedia.RemoveAll(removed.Contains);
            foreach (var library in _mediaLibraries)
            {
                library.SynchronizedFiles?.RemoveAll(removed.Contains);
                library.RecentlyAdded?.RemoveAll(path => removed.Contains(path.Path));
            }
        }
        // The removed set is rebuilt here because the earlier one exists only inside the removal
        // block; relocations pass null for removals, while PathMoves is passed for either kind.
        _mediaRepository!.ReloadFileSessionState(
            change.Kind == "catalogue_files_removed"
                ? (change.Paths ?? Array.Empty<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase)
                : null,
            change.PathMoves);
        _selectedCustomPlaylist = _customPlaylists.FirstOrDefault(playlist => playlist.Id == selectedPlaylistId);
        // Watched state is rebuilt from scratch from the progress entries marked as watched, so
        // paths that no longer have a watched progress entry drop out.
        _libraryWatchedMedia.Clear();
        foreach (var progress in _libraryMediaProgress.Where(entry => entry.Value.IsWatched))
        {
            _libraryWatchedMedia.Add(progress.Key);
        }
        foreach (var library in _mediaLibraries)
        {
            _libraryFileCache.Remove(library);
            _libraryRecentBaselineCache.Remove(library);
            InvalidateLibraryPresentationCache(library);
        }
        _smartPlaylistService.InvalidateCatalog();
        // The file array is replaced only when the fast load succeeds; otherwise the array pruned
        // above stays in use.
        if (_selectedMediaLibrary is { } activeLibrary && _mediaRepository.TryLoadLibraryFast(activeLibrary, out var refreshedFiles))
        {
            _libraryAllFiles = refreshedFiles;
        }
        if (_selectedMediaLibrary is not null)
        {
            RenderFilteredLibraryItems(null, true);
        }
        PersistSession();
    }

    /// <summary>
    /// Drops section library keys that no longer match any library, compared case-insensitively. A
    /// section left with no keys then matches every library, because BuildConfiguredHomeSection
    /// treats an empty key list as all libraries.
    /// </summary>
    private void PruneDeletedHomeLibraries()
    {
        var available = _mediaLibraries
            .Select(GetLibraryHomeKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var section in _homeSections)
        {
            section.LibraryKeys.RemoveAll(key => !available.Contains(key));
        }
    }

    private bool TryMigrateLegacyHomeSnapshot(LibraryHomeSnapshotDocument snapshot)
    {
        // Migration needs both a fingerprint match without sections and unchanged default
        // sections, checked by comparing the JSON of the current and default settings.
        if (!string.Equals(snapshot.LibraryConfigurationFingerprint, GetLibraryHomeConfigurationFingerprint(includeSections: false), StringComparison.Ordinal)
            || !string.Equals(
                JsonSerializer.Serialize(_homeSections),
                JsonSerializer.Serialize(HomeSectionSettingsCatalog.Normalize(null)),
                StringComparison.Ordinal))
        {
            return false;
        }

        var groups = new Dictionary<string, List<LibraryHomeSnapshotEntry>>(StringComparer.Ordinal);
        foreach (var section in snapshot.Sections)
        {
            // Favourites sections are discarded; other titles map to section ids, and any title
            // not listed falls back to "Recent".
            if (section.Title is "Favoris" or "Favorites")
            {
                continue;
            }
            var key = section.Title switch
            {
                "À regarder" => "Watchlist",
                "Continuer à regarder" => "Continue",
                "Récemment vus" => "RecentlyWatched",
                _ => "Recent"
            };
            if (!groups.TryGetValue(key, out var entries))
            {
                groups[key] = entries = new List<LibraryHomeSnapshotEntry>();
            }
            entries.AddRange(section.Entries);
        }

        // Only enabled sections that received entries are kept. Entries are deduplicated by
        // library key plus path, ignoring case and keeping the first; they are then ordered newest
        // first and cut to MaxItems.
        snapshot.Sections = _homeSections
            .Where(section => section.Enabled && groups.ContainsKey(section.Id))
            .Select(section => new LibraryHomeSnapshotSection
            {
                Id = section.Id,
                Title = HomeSectionSettingsCatalog.Title(section.Id),
                Entries = groups[section.Id]
                    .GroupBy(entry => entry.LibraryKey + "|" + entry.Path, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .OrderByDescending(entry => entry.ActivityUtc)
                    .Take(section.MaxItems)
                    .ToList()
            })
            .ToList();
        // The stored fingerprint now includes sections, so the migrated snapshot is tied to the
        // current section setup.
        snapshot.LibraryConfigurationFingerprint = GetLibraryHomeConfigurationFingerprint(includeSections: true);
        UiPerformanceTrace.Event("HOME_CACHE_STATE", "legacy_sections_migrated=true");
        return true;
    }

    private IReadOnlyList<LibraryHomeMediaEntry> BuildConfiguredHomeSection(HomeSectionSettings settings, IReadOnlyList<(MediaLibraryData Library, string FilePath, TmdbMediaMetadata? Metadata, DateTime ActivityUtc, string Title, bool IsSeries)> allEntries)
    {
        // An empty key list keeps every library. ContentType "Films" keeps only non-series
        // entries, "Séries" keeps only series, and any other value keeps both.
        var entries = allEntries
            .Where(entry => settings.LibraryKeys.Count == 0 || settings.LibraryKeys.Contains(GetLibraryHomeKey(entry.Library), StringComparer.OrdinalIgnoreCase))
            .Where(entry => settings.ContentType switch { "Films" => !entry.IsSeries, "Séries" => entry.IsSeries, _ => true })
            .ToArray();

        // Unknown ids yield an empty section. "ThisWeek" keeps recent entries whose activity is
        // within seven days of the current UTC time.
        var sectionEntries = settings.Id switch
        {
            "Continue" => BuildHomeContinueEntries(entries),
            "RecentlyWatched" => BuildHomeWatchedEntries(entries),
            "Recent" => BuildHomeRecentEntries(entries).Values.SelectMany(value => value).ToArray(),
            "Watchlist" => BuildHomePersonalEntries(entries, MediaUserStateField.Watchlist),
            "SeriesStarted" => BuildHomeContinueEntries(entries.Where(item => item.IsSeries)),
            "NextEpisodes" => BuildHomeNextEpisodeEntries(entries),
            "Unwatched" => BuildHomeGroupedEntries(entries, group => group.All(item => !GetProgressWatched(item.FilePath))),
            "TopRated" => BuildHomeGroupedEntries(entries, group => group.Any(item => (item.Metadata?.TmdbRating ?? 0) > 0)),
            "Playlist" => BuildHomePlaylistEntries(settings, entries),
            "Random" => BuildHomeGroupedEntries(entries, _ => true),
            "ThisWeek" => BuildHomeRecentEntries(entries).Values.SelectMany(value => value).Where(entry => entry.ActivityUtc >= DateTime.UtcNow.AddDays(-7)).ToArray(),
            _ => Array.Empty<LibraryHomeMediaEntry>()
        };

        // Watched cards are removed before trimming, so they never use up MaxItems slots.
        if (settings.HideWatched)
        {
            sectionEntries = sectionEntries.Where(entry => !IsHomeCardWatched(entry, entries)).ToArray();
        }

        return SortHomeSectionEntries(sectionEntries, settings, entries)
            .Take(settings.MaxItems)
            .ToArray();
    }

    /// <summary>
    /// Produces one card per (library, title) group, so all files sharing a title in a library
    /// collapse into a single card. The predicate judges the whole group, the first file decides
    /// whether the card is resolved as a series or a movie, and the card's activity time is the
    /// latest of the group.
    /// </summary>
    private IReadOnlyList<LibraryHomeMediaEntry> BuildHomeGroupedEntries(
        IEnumerable<(MediaLibraryData Library, string FilePath, TmdbMediaMetadata? Metadata, DateTime ActivityUtc, string Title, bool IsSeries)> source,
        Func<IReadOnlyList<(MediaLibraryData Library, string FilePath, TmdbMediaMetadata? Metadata, DateTime ActivityUtc, string Title, bool IsSeries)>, bool> predicate)
    {
        var result = new List<LibraryHomeMediaEntry>();
        foreach (var group in source.GroupBy(item => (item.Library, item.Title)))
        {
            var files = group.ToArray();
            if (!predicate(files))
            {
                continue;
            }
            var representative = files[0];
            var cardSource = representative.IsSeries
                ? ResolveHomeSeriesCardSource(files.Select(item => (item.FilePath, item.Metadata)))
                : ResolveHomeMovieCardSource(files.Select(item => (item.FilePath, item.Metadata)));
            result.Add(new LibraryHomeMediaEntry(representative.Library, cardSource.Item1, cardSource.Item2, files.Max(item => item.ActivityUtc)));
        }
        return result;
    }
}
