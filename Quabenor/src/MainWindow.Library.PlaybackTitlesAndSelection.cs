/*
 * Builds playback titles for library files and keeps the multi-select state shared by library
 * cards, playlist cards, seasons and episodes. That state lives in fields read and written by
 * every method here: whether the mode is on, the context library, a scope string, the selected
 * entries keyed by path, and a display-order list that fixes the order selections are read back
 * in. The toggle methods either start a fresh selection (reset, then set context, scope and order)
 * or add or remove one path, turn the mode off when the last item goes, and then call
 * UpdateLibrarySelectionPresentation to repaint the action bar and every loaded toggle button.
 * GetOrderedLibrarySelection and GetSelectedPlaylistLocations read the result back in display
 * order.
 */
using FusePlayer.Models;
using FusePlayer.Services;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Paths with no loaded context, or whose context is neither an episode nor a catalog movie
    /// title, get no key, so callers must supply their own fallback title. Keys compare
    /// case-insensitively, so a lookup that differs from the path only in letter case still finds
    /// its entry.
    /// </summary>
    private IReadOnlyDictionary<string, string> BuildLibraryPlaybackTitles(IReadOnlyList<string> paths, MediaLibraryData? libraryOverride)
    {
        var contexts = LoadLocalEpisodePageContexts(paths);
        var titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var path in paths)
        {
            if (!contexts.TryGetValue(path, out var context))
            {
                continue;
            }

            if (context.IsEpisode)
            {
                titles[path] = ApplyOrganizationPlaybackTitle(context).DisplayTitle;
            }
            else if (context.HasCatalogMovieTitle)
            {
                titles[path] = context.DisplayTitle;
            }
        }

        return titles;
    }
    /// <summary>
    /// Numbers from metadata win; the season and episode parsed from the file name only fill in
    /// values the metadata lacks. For example, metadata with no episode number plus a file parsed
    /// as season 1, episode 3 gives episode 3.
    /// </summary>
    private bool TryBuildEpisodePlaybackTitle(string path, TmdbMediaMetadata? metadata, out string title)
    {
        title = string.Empty;

        int? episodeNumber = metadata?.EpisodeNumber;
        int? seasonNumber = metadata?.SeasonNumber;

        if (TryGetSeriesSeasonEpisode(path, out var fileSeasonNumber, out var fileEpisodeNumber))
        {
            seasonNumber ??= fileSeasonNumber;
            episodeNumber ??= fileEpisodeNumber;
        }

        // Fails when no usable episode number exists, or when nothing marks the item as an
        // episode: no "episode" media type, no positive series id, no metadata episode number, and
        // no episode number on series media. With null metadata the file-name number alone is
        // enough only if IsSeriesMedia accepts the selected library.
        if ((!string.Equals(metadata?.MediaType, "episode", StringComparison.OrdinalIgnoreCase)
            && metadata?.SeriesTmdbId is not > 0
            && metadata?.EpisodeNumber is not >= 0
            && !(episodeNumber is >= 0 && IsSeriesMedia(metadata, _selectedMediaLibrary)))
            || episodeNumber is not >= 0)
        {
            return false;
        }

        var episodeName = ResolveLibraryEpisodePlaybackName(path, metadata, episodeNumber, seasonNumber);
        // Value is safe here: a null episode number is "not >= 0" and has already returned false.
        title = BuildEpisodePlaybackTitle(episodeNumber.Value, episodeName);
        return true;
    }
    private static string BuildEpisodePlaybackTitle(int episodeNumber, string? episodeName)
    {
        return EpisodeTitleResolver.Format(episodeNumber, episodeName, EpisodeDisplayFormat);
    }
    /// <summary>
    /// Returns null when the provider name is only the generic placeholder or NormalizeName rejects
    /// it, so callers can keep their default title.
    /// </summary>
    private static string? BuildEpisodePlaybackTitleOverride(TmdbSeriesEpisodeMetadata episode)
    {
        var french = LocalizationService.Format("Épisode {0}", episode.EpisodeNumber);
        var english = $"Episode {episode.EpisodeNumber}";

        if (!IsUsableEpisodeName(episode.Name, french, english))
        {
            return null;
        }

        return BuildEpisodePlaybackTitle(episode.EpisodeNumber, episode.Name);
    }
    private string? ResolveLibraryEpisodePlaybackName(
        string path,
        TmdbMediaMetadata? metadata,
        int? episodeNumberOverride = null,
        int? seasonNumberOverride = null)
    {
        var episodeNumber = episodeNumberOverride ?? metadata?.EpisodeNumber;
        if (episodeNumber is not >= 0)
        {
            return null;
        }

        return EpisodeTitleResolver.ResolveName(metadata, episodeNumber.Value);
    }
    /// <summary>
    /// The comparison with the localized placeholder uses the trimmed value and current-culture
    /// case folding. The episode number is then read back from the trailing digits of the English
    /// placeholder, so "Episode 12" yields 12. If that string had no trailing digits, the match
    /// would be empty, TryParse would fail, and the name would be refused.
    /// </summary>
    private static bool IsUsableEpisodeName(string? value, string french, string english)
    {
        var trimmed = value?.Trim();
        var englishValueMatch = System.Text.RegularExpressions.Regex.Match(english, @"\d+$").Value;
        return !string.Equals(trimmed, french, StringComparison.CurrentCultureIgnoreCase)
            && int.TryParse(englishValueMatch, out var englishValueNumber)
            && EpisodeTitleResolver.NormalizeName(value, englishValueNumber) is not null;
    }
    /// <summary>
    /// Marking the event handled stops the click from bubbling to handlers on the card's parents.
    /// </summary>
    private void LibrarySeenOverlayButton_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not Button button
            || !TryResolveLibraryCardAction(button.Tag, out var path, out var library, out var metadata))
        {
            return;
        }

        // Inside a custom playlist the card is matched by its SourcePath against the playlist
        // entries, so selection order follows the playlist. If no entry matches, it falls through
        // to the library toggle, which uses the selected library when the card carries none.
        if (_selectedCustomPlaylist is not null
            && button.Tag is LibraryHomeMediaEntry homeEntry
            && homeEntry.SourcePath is not null)
        {
            var entries = BuildCustomPlaylistMediaSelectionEntries();
            var entry = entries.FirstOrDefault(candidate =>
                string.Equals(candidate.Path, homeEntry.SourcePath, StringComparison.OrdinalIgnoreCase));
            if (entry is not null)
            {
                ToggleLibraryPlaylistMediaSelection(entry, entries);
                return;
            }
        }

        ToggleLibraryMediaSelection(path, library ?? _selectedMediaLibrary!, metadata);
    }
    /// <summary>
    /// A new media-scope selection begins only when the mode is off or another scope is active. An
    /// existing media selection is kept whatever library the entry belongs to, so one playlist
    /// selection can span several libraries.
    /// </summary>
    private void ToggleLibraryPlaylistMediaSelection(LibrarySelectionEntry entry, IReadOnlyList<LibrarySelectionEntry> orderedEntries)
    {
        if (orderedEntries.Count == 0)
        {
            return;
        }

        if (!_librarySelectionModeActive
            || !string.Equals(_librarySelectionScope, "media", StringComparison.Ordinal))
        {
            ResetLibraryMediaSelection();
            _librarySelectionModeActive = true;
            _librarySelectionContextLibrary = entry.Library;
            _librarySelectionScope = "media";
            _librarySelectableMediaInDisplayOrder = orderedEntries;
        }

        // Remove returns false when the path was absent, so the same call both adds and removes.
        // Removing the last item ends the mode and clears context and scope.
        if (!_librarySelectedMedia.Remove(entry.Path))
        {
            _librarySelectedMedia[entry.Path] = entry;
        }
        else if (_librarySelectedMedia.Count == 0)
        {
            _librarySelectionModeActive = false;
            _librarySelectionContextLibrary = null;
            _librarySelectionScope = string.Empty;
        }

        UpdateLibrarySelectionPresentation();
    }
    /// <summary>
    /// Same routing as the overlay click: playlist entries first, by SourcePath, then the plain
    /// library toggle with the entry's own path.
    /// </summary>
    private void ToggleLibraryHomeEntrySelection(LibraryHomeMediaEntry homeEntry)
    {
        if (_selectedCustomPlaylist is not null
            && !string.IsNullOrWhiteSpace(homeEntry.SourcePath))
        {
            var playlistEntries = BuildCustomPlaylistMediaSelectionEntries();
            var playlistEntry = playlistEntries.FirstOrDefault(candidate =>
                string.Equals(candidate.Path, homeEntry.SourcePath, StringComparison.OrdinalIgnoreCase));
            if (playlistEntry is not null)
            {
                ToggleLibraryPlaylistMediaSelection(playlistEntry, playlistEntries);
                return;
            }
        }

        ToggleLibraryMediaSelection(homeEntry.Path, homeEntry.Library, homeEntry.Metadata);
    }
    /// <summary>
    /// Shows "✓" only when the mode is on, the path is selected, and either a custom playlist is
    /// open or the card's library is the selection's context library. Otherwise it shows "○".
    /// </summary>
    private string GetLibrarySelectionButtonContent(string path, MediaLibraryData? library)
    {
        return !_librarySelectionModeActive
            || ((_selectedCustomPlaylist is null && !ReferenceEquals(_librarySelectionContextLibrary, library))
            || !_librarySelectedMedia.ContainsKey(path))
            ? "○"
            : "✓";
    }
    private void ConfigureLibrarySelectionButton(Button button)
    {
        button.Uid = "LibrarySelectionToggle";
        button.ToolTip = LocalizationService.Get("Sélection");
        TrackLibrarySelectionButton(button);
    }

    /// <summary>
    /// Keeps the toggle in _loadedLibrarySelectionButtons while it is loaded, so
    /// UpdateLibrarySelectionPresentation repaints it.
    /// </summary>
    private void TrackLibrarySelectionButton(Button button)
    {
        // Loaded can fire again when a control re-enters the visual tree, so the Contains check
        // keeps each button listed once.
        button.Loaded += (_, _) =>
        {
            if (!_loadedLibrarySelectionButtons.Contains(button))
                _loadedLibrarySelectionButtons.Add(button);
        };
        button.Unloaded += (_, _) => _loadedLibrarySelectionButtons.Remove(button);
    }
    /// <summary>
    /// The interaction trace begins before validation, so an early return leaves it without its
    /// reaction and render marks.
    /// </summary>
    private void ToggleLibraryMediaSelection(string path, MediaLibraryData? library, TmdbMediaMetadata? metadata = null)
    {
        var interaction = UiPerformanceTrace.BeginInteraction(
            "selection.toggle",
            GetNavigationPerformanceScreen() ?? "library",
            "file=" + Path.GetFileName(path));

        // Only existing files are selectable here. Directories are handled by the structured
        // selection path.
        if (library is null
            || string.IsNullOrWhiteSpace(path)
            || !File.Exists(path))
        {
            return;
        }

        // A fresh selection starts when the mode is off, the scope is not "media", or, outside a
        // custom playlist, a card from another library is clicked. That click discards the earlier
        // library's picks.
        if (!_librarySelectionModeActive
            || ((_selectedCustomPlaylist is null && !ReferenceEquals(_librarySelectionContextLibrary, library))
            || !string.Equals(_librarySelectionScope, "media", StringComparison.Ordinal)))
        {
            ResetLibraryMediaSelection();
            _librarySelectionModeActive = true;
            _librarySelectionContextLibrary = library;
            _librarySelectionScope = "media";
            // Display order is chosen in this order: the playlist entries if they contain the
            // path, else home-screen entries of the same library if they contain it, else a
            // single-entry list when the library is not the one on screen. Otherwise the order
            // last set by UpdateLibrarySelectableMediaOrder is left as it is, because the reset
            // above does not clear it.
            var playlistEntries = _selectedCustomPlaylist is null
                ? Array.Empty<LibrarySelectionEntry>()
                : BuildCustomPlaylistMediaSelectionEntries();
            if (playlistEntries.Any(entry => string.Equals(entry.Path, path, StringComparison.OrdinalIgnoreCase)))
            {
                _librarySelectableMediaInDisplayOrder = playlistEntries;
            }
            else
            {
                var homeEntries = _libraryHomeSelectableMediaInDisplayOrder
                    .Where(entry => ReferenceEquals(entry.Library, library))
                    .ToArray();
                if (homeEntries.Any(entry => string.Equals(entry.Path, path, StringComparison.OrdinalIgnoreCase)))
                {
                    _librarySelectableMediaInDisplayOrder = homeEntries;
                }
                else if (!ReferenceEquals(_selectedMediaLibrary, library))
                {
                    _librarySelectableMediaInDisplayOrder = [
                        new LibrarySelectionEntry(
                            path,
                            library,
                            metadata)
                    ];
                }
            }
        }

        if (!_librarySelectedMedia.Remove(path))
        {
            // Metadata is looked up only when an item is added and the caller passed none.
            metadata ??= GetLibraryCardMetadata(path, library);
            _librarySelectedMedia[path] = new LibrarySelectionEntry(path, library, metadata);
        }
        else if (_librarySelectedMedia.Count == 0)
        {
            _librarySelectionModeActive = false;
            _librarySelectionContextLibrary = null;
        }

        UpdateLibrarySelectionPresentation();
        UiPerformanceTrace.Reaction(interaction);
        UiPerformanceTrace.RenderAndInteractive(interaction, Dispatcher);
    }
    /// <summary>
    /// Season and episode locations may be folders, so either an existing file or an existing
    /// directory passes. The library and scope checks ignore any open custom playlist.
    /// </summary>
    private void ToggleLibraryStructuredSelection(
        LibrarySelectionEntry entry,
        IReadOnlyList<LibrarySelectionEntry> orderedEntries,
        string scope)
    {
        var interaction = UiPerformanceTrace.BeginInteraction(
            "selection.structured",
            GetNavigationPerformanceScreen() ?? "detail",
            $"kind={entry.Kind}");
        if (string.IsNullOrWhiteSpace(entry.Path)
            || ((!File.Exists(entry.Path) && !Directory.Exists(entry.Path))
            || orderedEntries.Count == 0))
        {
            return;
        }

        // A different scope string, such as another series or season, starts a new selection
        // instead of mixing levels.
        if (!_librarySelectionModeActive
            || !ReferenceEquals(_librarySelectionContextLibrary, entry.Library)
            || !string.Equals(_librarySelectionScope, scope, StringComparison.Ordinal))
        {
            ResetLibraryMediaSelection();
            _librarySelectionModeActive = true;
            _librarySelectionContextLibrary = entry.Library;
            _librarySelectionScope = scope;
            _librarySelectableMediaInDisplayOrder = orderedEntries;
        }

        if (!_librarySelectedMedia.Remove(entry.Path))
        {
            _librarySelectedMedia[entry.Path] = entry;
        }
        else if (_librarySelectedMedia.Count == 0)
        {
            _librarySelectionModeActive = false;
            _librarySelectionContextLibrary = null;
            _librarySelectionScope = string.Empty;
        }

        UpdateLibrarySelectionPresentation();
        UiPerformanceTrace.Reaction(interaction);
        UiPerformanceTrace.RenderAndInteractive(interaction, Dispatcher);
    }
    private void LibraryStructuredSelectionButton_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not Button { Tag: LibrarySelectionEntry entry })
        {
            return;
        }

        // Seasons list the whole series. Episodes need a known season number. Any other kind
        // yields an empty list, and the click is ignored.
        var orderedEntries = entry.Kind switch
        {
            LibrarySelectionKind.Season => BuildLibrarySeasonSelectionEntries(entry.SeriesTmdbId),
            LibrarySelectionKind.Episode when entry.SeasonNumber is { } seasonNumber
                => BuildLibraryEpisodeSelectionEntries(entry.SeriesTmdbId, seasonNumber),
            _ => Array.Empty<LibrarySelectionEntry>()
        };

        if (orderedEntries.Count == 0)
        {
            return;
        }

        ToggleLibraryStructuredSelection(entry, orderedEntries, BuildLibrarySelectionScope(entry));
    }
    /// <summary>
    /// The scope includes the detail page's media path, the series id and, for episodes, the
    /// season. For example, path "X", series 5, season 2 gives "episode:X:5:2", so picks made in
    /// season 3 start a new selection.
    /// </summary>
    private string BuildLibrarySelectionScope(LibrarySelectionEntry entry)
    {
        var mediaPath = _libraryDetailMediaPath ?? string.Empty;
        return entry.Kind switch
        {
            LibrarySelectionKind.Season => $"season:{mediaPath}:{entry.SeriesTmdbId}",
            LibrarySelectionKind.Episode => $"episode:{mediaPath}:{entry.SeriesTmdbId}:{entry.SeasonNumber}",
            _ => "media"
        };
    }
    private IReadOnlyList<LibrarySelectionEntry> BuildLibrarySeasonSelectionEntries(int seriesId)
    {
        var library = _selectedMediaLibrary;
        if (library is null || _libraryDetailSeasons.Count == 0)
        {
            return [];
        }

        // When unowned seasons are hidden, only seasons with at least one local episode stay. The
        // null set means every season is kept.
        HashSet<int>? ownedSeasons = _hideUnownedSeasons
            ? GetLocalSeriesEntries(seriesId).Select(episode => episode.SeasonNumber).ToHashSet()
            : null;
        // Seasons whose represented location is missing on disk are dropped, so every returned
        // entry points at something that exists.
        return _libraryDetailSeasons
            .Where(season => ownedSeasons is null || ownedSeasons.Contains(season.SeasonNumber))
            .Select(season => new LibrarySelectionEntry(
                ResolveSeasonRepresentedLocation(seriesId, season.SeasonNumber),
                library,
                null,
                LibrarySelectionKind.Season,
                seriesId,
                season.SeasonNumber))
            .Where(entry => File.Exists(entry.Path) || Directory.Exists(entry.Path))
            .ToArray();
    }
    private IReadOnlyList<LibrarySelectionEntry> BuildLibraryEpisodeSelectionEntries(int seriesId, int seasonNumber)
    {
        var library = _selectedMediaLibrary;
        // Returns nothing when no library is selected or the season's episodes are not loaded.
        // Episodes without a local path are left out.
        if (library is null || !_libraryDetailEpisodesBySeason.TryGetValue(seasonNumber, out var episodes))
        {
            return [];
        }

        return episodes
            .Select(episode =>
            {
                var path = ResolveLocalSeriesEpisodePath(episode, true);
                return path is null
                    ? null
                    : new LibrarySelectionEntry(path, library, null, LibrarySelectionKind.Episode, seriesId, seasonNumber);
            })
            .Where(entry => entry is not null)
            .Cast<LibrarySelectionEntry>()
            .ToArray();
    }
    private void UpdateLibrarySelectableMediaOrder(IReadOnlyList<string> ordered)
    {
        var library = _selectedMediaLibrary;
        if (library is null)
        {
            _librarySelectableMediaInDisplayOrder = [];
            return;
        }

        // The display order is rebuilt from the visible paths, skipping files that no longer exist
        // and attaching cached metadata where available.
        _librarySelectableMediaInDisplayOrder = ordered
            .Where(File.Exists)
            .Select(path => new LibrarySelectionEntry(
                path,
                library,
                _libraryMetadataByFile.TryGetValue(path, out var metadata) ? metadata : null))
            .ToArray();

        // The pruning below runs only for a selection in this library. Other selections are kept
        // without a repaint.
        if (!_librarySelectionModeActive
            || !ReferenceEquals(_librarySelectionContextLibrary, library))
        {
            return;
        }

        var visiblePaths = _librarySelectableMediaInDisplayOrder
            .Select(entry => entry.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The keys are copied with ToArray first, because removing from the dictionary while
        // enumerating its keys would throw. Selected items that are no longer visible are dropped,
        // and the mode ends if none remain.
        foreach (var path in _librarySelectedMedia.Keys.Where(path => !visiblePaths.Contains(path)).ToArray())
        {
            _librarySelectedMedia.Remove(path);
        }

        if (_librarySelectedMedia.Count == 0)
        {
            _librarySelectionModeActive = false;
            _librarySelectionContextLibrary = null;
            _librarySelectionScope = string.Empty;
        }

        UpdateLibrarySelectionPresentation();
    }
    /// <summary>
    /// Output follows the display-order list, not the click order. Selected paths missing from that
    /// list are not returned.
    /// </summary>
    private IReadOnlyList<LibrarySelectionEntry> GetOrderedLibrarySelection()
    {
        if (!_librarySelectionModeActive || _librarySelectionContextLibrary is null || _librarySelectedMedia.Count == 0)
        {
            return Array.Empty<LibrarySelectionEntry>();
        }

        return _librarySelectableMediaInDisplayOrder
            .Where(entry => _librarySelectedMedia.ContainsKey(entry.Path)
                && (_selectedCustomPlaylist is not null || ReferenceEquals(entry.Library, _librarySelectionContextLibrary)))
            .ToArray();
    }
    private IReadOnlyList<string> GetSelectedPlaylistLocations()
    {
        // In playlist scope, the selected playlists are expanded into their item paths. Otherwise,
        // series media is replaced by the series' represented location while seasons and episodes
        // keep their own paths.
        var paths = string.Equals(_librarySelectionScope, "playlists", StringComparison.Ordinal)
            ? GetOrderedSelectedCustomPlaylists()
                .SelectMany(GetCustomPlaylistMediaItems)
                .Select(item => item.Path)
            : GetOrderedLibrarySelection()
                .Select(entry => entry.Kind == LibrarySelectionKind.Media && IsSeriesMedia(entry.Metadata, entry.Library)
                    ? ResolveSeriesRepresentedLocation(entry.Path, entry.Library)
                    : entry.Path);
        // After normalizing and filtering, duplicates are removed case-insensitively, and the
        // first occurrence keeps its place.
        return paths
            .Select(NormalizeMediaLocationArgument)
            .Where(IsUsablePlaylistLocation)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
    /// <summary>
    /// With deactivate false, the picks are cleared but the mode, context and scope stay as they
    /// were.
    /// </summary>
    private void ResetLibraryMediaSelection(bool deactivate = true)
    {
        _librarySelectedMedia.Clear();
        _librarySelectedPlaylists.Clear();
        if (deactivate)
        {
            _librarySelectionModeActive = false;
            _librarySelectionContextLibrary = null;
            _librarySelectionScope = string.Empty;
        }

        UpdateLibrarySelectionPresentation();
    }
    private void UpdateLibrarySelectionPresentation()
    {
        var startTime = UiPerformanceTrace.Start();
        var playlistSelectionActive = _librarySelectionModeActive && string.Equals(_librarySelectionScope, "playlists", StringComparison.Ordinal);
        // In playlist scope the count is the number of selected playlists, otherwise the number of
        // selected media paths. The bar shows only when it is above zero.
        var selectedCount = playlistSelectionActive ? _librarySelectedPlaylists.Count : _librarySelectedMedia.Count;

        if (LibrarySelectionActionBar is not null)
        {
            LibrarySelectionActionBar.Visibility = selectedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // Watched, unwatched and add-to-playlist actions apply only to media, and deleting only to
        // playlists, so each set shows in one scope.
        if (LibrarySelectionMarkWatchedButton is not null)
        {
            LibrarySelectionMarkWatchedButton.Visibility = playlistSelectionActive ? Visibility.Collapsed : Visibility.Visible;
        }

        if (LibrarySelectionMarkUnwatchedButton is not null)
        {
            LibrarySelectionMarkUnwatchedButton.Visibility = playlistSelectionActive ? Visibility.Collapsed : Visibility.Visible;
        }

        if (LibrarySelectionAddToExistingPlaylistButton is not null)
        {
            LibrarySelectionAddToExistingPlaylistButton.Visibility = playlistSelectionActive ? Visibility.Collapsed : Visibility.Visible;
        }

        if (LibrarySelectionDeletePlaylistButton is not null)
        {
            LibrarySelectionDeletePlaylistButton.Visibility = playlistSelectionActive ? Visibility.Visible : Visibility.Collapsed;
        }

        if (LibrarySelectionRenameButton is not null)
        {
            // Rename is offered only when every item in the ordered selection can be renamed.
            var selectedMedia = GetOrderedLibrarySelection();
            var renameable = _librarySelectionModeActive && selectedMedia.Count > 0
                && selectedMedia.All(CanRenameLibraryMedia);
            LibrarySelectionRenameButton.Visibility = renameable ? Visibility.Visible : Visibility.Collapsed;
        }

        if (LibrarySelectionCountText is not null)
        {
            LibrarySelectionCountText.Text = selectedCount == 1
                ? LocalizationService.Get("1 item sélectionné")
                : LocalizationService.Format("{0} items sélectionnés", selectedCount);
        }

        UpdateLibrarySelectionToggleAllButton();

        // The loop walks a snapshot, so changes to the tracked list during repainting do not break
        // enumeration.
        foreach (var button in _loadedLibrarySelectionButtons.ToArray())
        {
            // A playlist toggle whose Tag is not a playlist falls through to the card handling
            // below.
            if (button.Uid == "LibraryPlaylistSelectionToggle")
            {
                if (button.Tag is CustomPlaylistData playlist)
                {
                    var playlistSelected = playlistSelectionActive && _librarySelectedPlaylists.Contains(playlist.Id);
                    ApplyLibrarySelectionToggleState(button, playlistSelected);
                    continue;
                }
            }

            if (!TryResolveLibraryCardAction(button.Tag, out var path, out var cardLibrary, out _))
            {
                continue;
            }

            // In a custom playlist the state is read under SourcePath, the same key the playlist
            // toggles store.
            if (_selectedCustomPlaylist is not null
                && button.Tag is LibraryHomeMediaEntry playlistCardEntry
                && playlistCardEntry.SourcePath is not null)
            {
                path = playlistCardEntry.SourcePath;
            }

            cardLibrary ??= _selectedMediaLibrary;
            var selected = _librarySelectionModeActive
                && (_selectedCustomPlaylist is not null || ReferenceEquals(_librarySelectionContextLibrary, cardLibrary))
                && _librarySelectedMedia.ContainsKey(path);
            ApplyLibrarySelectionToggleState(button, selected);
        }

        // Logs only when the repaint took longer than the given threshold, with the button and
        // selection counts.
        UiPerformanceTrace.EndIfSlow(
            "selection.render",
            startTime,
            8,
            $"buttons={_loadedLibrarySelectionButtons.Count} selected={selectedCount}");
    }
}
