/*
 * Drives the custom-playlist part of the library view. It switches the playlist overview between
 * list, grid and row layouts and a playlist's media between list and grid. It picks, checks and
 * saves the overview sort order. It builds media cards, selection entries and titles for the
 * selected playlist's items, and starts their playback. A playlist item may be a file, a folder or
 * another location, and ResolveCustomPlaylistPlaybackPaths turns each one into concrete playable
 * paths; cards, selection entries, titles and playback all go through it. The handlers change
 * shared fields such as _playlistDisplayMode, _customPlaylistOverviewSortKey and the selection
 * sets, then rebuild cards and save or queue the presentation. The
 * _isUpdatingPlaylistOverviewSortControls and _isUpdatingLibrarySizeControl flags stop code-driven
 * control changes from re-entering the change handlers.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using FusePlayer.Services;
using FusePlayer.Models;
using Microsoft.Win32;
using WpfButton = System.Windows.Controls.Button;
using WpfComboBox = System.Windows.Controls.ComboBox;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Restyles the list and grid buttons from _customPlaylistMediaDisplayMode. A mode string other
    /// than "list" or "grid" leaves both buttons unselected but still shows the size panel, because
    /// only "list" hides it.
    /// </summary>
    private void UpdateCustomPlaylistMediaViewControls()
    {
        var selectedBrush = ThemeService.Brush("IconAccentBrush");
        var unselectedBrush = ThemeService.Brush("SurfaceHoverShade019");
        var selectedBackground = ThemeService.Brush("AccentPrimaryShade005");

        // Each button is paired with the mode string it stands for, so one loop styles both. A
        // null button is skipped and the other one is still styled.
        foreach (var item in new[]
        {
            (Control: (WpfButton?)LibraryListViewButton, Mode: "list"),
            (Control: (WpfButton?)LibraryGridViewButton, Mode: "grid")
        })
        {
            if (item.Control is null)
            {
                continue;
            }

            var selected = string.Equals(_customPlaylistMediaDisplayMode, item.Mode, StringComparison.Ordinal);
            item.Control.Background = selected ? selectedBackground : Brushes.Transparent;
            item.Control.Foreground = selected ? selectedBrush : unselectedBrush;
        }

        if (LibraryGridViewButton is not null)
        {
            LibraryGridViewButton.Margin = new Thickness(5, 0, 17, 0);
        }

        if (LibrarySizeControlsPanel is not null)
        {
            // The size panel is collapsed only for the exact ordinal "list" mode. Any other mode,
            // grid included, shows it.
            LibrarySizeControlsPanel.Visibility = string.Equals(_customPlaylistMediaDisplayMode, "list", StringComparison.Ordinal)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }

    private void LibraryPlaylistOverviewSortComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes made while the combos are being rebuilt are ignored, and so are items
        // without a string Tag. The Tag holds the displayed option key, not the internal sort key.
        if (_isUpdatingPlaylistOverviewSortControls || sender is not WpfComboBox { SelectedItem: ComboBoxItem { Tag: string optionKey } })
        {
            return;
        }

        // The stored internal key is mapped back to its option key for the comparison. When the
        // criterion changes, the direction resets to that criterion's default; choosing the same
        // criterion again keeps the user's current direction.
        if (!string.Equals(GetPlaylistOverviewSortOptionKey(_customPlaylistOverviewSortKey), optionKey, StringComparison.Ordinal))
        {
            _customPlaylistOverviewSortDescending = GetDefaultSortDescending(optionKey);
        }

        _customPlaylistOverviewSortKey = GetPlaylistOverviewSortImplementationKey(optionKey);
        UpdateSortDirectionControls();
        // Cards are rebuilt only while the playlist overview itself is on screen (playlists
        // visible and no playlist opened). Otherwise the new key is only stored and saved, and
        // takes effect on the next refresh.
        if (_isLibraryPlaylistsVisible && _selectedCustomPlaylist is null)
        {
            RefreshLibraryPlaylistsCards();
        }

        // The session is saved after every accepted change, even when no cards were rebuilt.
        PersistSession(true, false);
    }

    /// <summary>
    /// Maps a displayed option label to the internal sort key. Any label not listed, "Aucun tri"
    /// included, falls to "alpha"; for example "Nombre de médias" gives "count".
    /// </summary>
    private static string GetPlaylistOverviewSortImplementationKey(string optionKey)
        => optionKey switch
        {
            "Date d’ajout" => "date",
            "Nombre de médias" => "count",
            "Dernière modification" => "modified",
            "Médiathèque" => "library",
            _ => "alpha"
        };

    /// <summary>
    /// Inverse of GetPlaylistOverviewSortImplementationKey. "alpha" and any unknown key map to
    /// "Aucun tri", so the pair round-trips: "alpha" gives "Aucun tri", which gives "alpha" again.
    /// </summary>
    private static string GetPlaylistOverviewSortOptionKey(string implementationKey)
        => implementationKey switch
        {
            "date" => "Date d’ajout",
            "count" => "Nombre de médias",
            "modified" => "Dernière modification",
            "library" => "Médiathèque",
            _ => "Aucun tri"
        };

    /// <summary>
    /// Rebuilds both overview sort combos from the options currently allowed in the menu and
    /// selects the active one. It does nothing when neither combo exists.
    /// </summary>
    private void UpdatePlaylistOverviewSortControls()
    {
        if (LibraryPlaylistOverviewSortComboBox is null && LibraryPlaylistOverviewSortComboBoxLegacy is null)
        {
            return;
        }

        // Assigning ItemsSource and selecting an item raise SelectionChanged. The flag makes the
        // handler return early; the finally block clears it even if a step throws.
        _isUpdatingPlaylistOverviewSortControls = true;
        try
        {
            var visibleKeys = VisibleMenuOptions(_playlistSortOptions, PlaylistOverviewSortCriterionKeys);
            var selectedKey = GetPlaylistOverviewSortOptionKey(_customPlaylistOverviewSortKey);
            // If the stored criterion is no longer offered, the first visible option replaces it
            // and its default direction is applied. If no option is visible at all, the stored key
            // and direction are kept unchanged.
            if (!visibleKeys.Contains(selectedKey, StringComparer.Ordinal) && visibleKeys.Length > 0)
            {
                selectedKey = visibleKeys[0];
                _customPlaylistOverviewSortKey = GetPlaylistOverviewSortImplementationKey(selectedKey);
                _customPlaylistOverviewSortDescending = GetDefaultSortDescending(selectedKey);
            }

            // Each combo gets its own items, tagged with the option key the handler reads.
            if (LibraryPlaylistOverviewSortComboBox is not null)
                LibraryPlaylistOverviewSortComboBox.ItemsSource = CreateLocalizedComboBoxItems(visibleKeys);
            // The combos get separate item lists because the same ComboBoxItem can't sit in two
            // item controls at once.
            if (LibraryPlaylistOverviewSortComboBoxLegacy is not null)
                LibraryPlaylistOverviewSortComboBoxLegacy.ItemsSource = CreateLocalizedComboBoxItems(visibleKeys);
            SelectSortOption(LibraryPlaylistOverviewSortComboBox, selectedKey);
            SelectSortOption(LibraryPlaylistOverviewSortComboBoxLegacy, selectedKey);
            UpdateSortDirectionControls();
        }
        finally
        {
            _isUpdatingPlaylistOverviewSortControls = false;
        }
    }

    /// <summary>
    /// Only acts on the playlist overview. While a single playlist is open, or while playlists are
    /// hidden, the click is ignored.
    /// </summary>
    private void LibraryPlaylistListViewButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!_isLibraryPlaylistsVisible || _selectedCustomPlaylist is not null)
        {
            return;
        }

        // List mode clears the grid flag, so ApplyViewModeControls marks the list button as
        // selected and hides the size panel.
        _playlistDisplayMode = "list";
        _playlistUsesGridView = false;
        UpdatePlaylistDisplayControls(refresh: true);
        QueueLibraryPresentationPersistence();
    }

    /// <summary>
    /// Same guard as the list button. The chosen mode is saved through the queued
    /// library-presentation save, not through PersistSession.
    /// </summary>
    private void LibraryPlaylistGridViewButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!_isLibraryPlaylistsVisible || _selectedCustomPlaylist is not null)
        {
            return;
        }

        _playlistDisplayMode = "grid";
        _playlistUsesGridView = true;
        UpdatePlaylistDisplayControls(refresh: true);
        QueueLibraryPresentationPersistence();
    }

    /// <summary>
    /// Row mode also sets _playlistUsesGridView, so the header shows the grid button as selected
    /// for both grid and row; only _playlistDisplayMode tells the two apart.
    /// </summary>
    private void LibraryPlaylistRowViewButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!_isLibraryPlaylistsVisible || _selectedCustomPlaylist is not null)
        {
            return;
        }

        _playlistDisplayMode = "row";
        _playlistUsesGridView = true;
        UpdatePlaylistDisplayControls(refresh: true);
        QueueLibraryPresentationPersistence();
    }

    private void LibraryPlaylistCardSizeSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignored while the slider is being set from code, and whenever the overview is not the
        // view on screen.
        if (_isUpdatingLibrarySizeControl || !_isLibraryPlaylistsVisible || _selectedCustomPlaylist is not null)
        {
            return;
        }

        // Rounds to the nearest integer using .NET's default banker's rounding, then clamps to
        // between 4 and LibraryGridColumnsMaximum. For example, 3.4 becomes 3 and is clamped to 4;
        // 5.5 becomes 6.
        _playlistGridColumns = Math.Clamp((int)Math.Round(e.NewValue), 4, LibraryGridColumnsMaximum);
        if (LibraryPlaylistCardSizeText is not null)
        {
            LibraryPlaylistCardSizeText.Text = _playlistGridColumns.ToString(CultureInfo.InvariantCulture);
        }

        // List mode has no column count, so cards are rebuilt only in grid or row mode. The new
        // column count is still stored and saved in list mode.
        if (!string.Equals(_playlistDisplayMode, "list", StringComparison.Ordinal))
        {
            RefreshLibraryPlaylistsCards();
        }
        QueueLibraryPresentationPersistence();
    }

    private void UpdatePlaylistDisplayControls(bool refresh)
    {
        // Both header buttons must exist. Otherwise nothing is restyled and no refresh happens,
        // even when refresh is true.
        if (LibraryListViewButton is null || LibraryGridViewButton is null)
        {
            return;
        }

        // The list button counts as selected exactly when grid view is off, which covers list mode
        // only and not row mode.
        ApplyViewModeControls(!_playlistUsesGridView);

        if (refresh)
        {
            RefreshLibraryPlaylistsCards();
        }
    }

    /// <summary>
    /// Marks the list or grid button of the library header as selected and syncs the size controls.
    /// </summary>
    private void ApplyViewModeControls(bool showingList)
    {
        var selectedForeground = ThemeService.Brush("IconAccentBrush");
        var unselectedForeground = ThemeService.Brush("SurfaceHoverShade019");
        var selectedBackground = ThemeService.Brush("AccentPrimaryShade005");

        LibraryListViewButton.Background = showingList ? selectedBackground : Brushes.Transparent;
        LibraryListViewButton.Foreground = showingList ? selectedForeground : unselectedForeground;
        LibraryGridViewButton.Background = !showingList ? selectedBackground : Brushes.Transparent;
        LibraryGridViewButton.Foreground = !showingList ? selectedForeground : unselectedForeground;

        if (LibrarySizeControlsPanel is not null)
        {
            LibrarySizeControlsPanel.Visibility = showingList ? Visibility.Collapsed : Visibility.Visible;
        }

        // The size text shows the column count as an invariant-culture integer.
        if (LibraryCardSizeText is not null)
        {
            LibraryCardSizeText.Text = _libraryGridColumns.ToString(CultureInfo.InvariantCulture);
        }

        if (LibraryCardSizeSlider is not null)
        {
            // The slider value is set while the size-control flag is raised.
            // LibraryPlaylistCardSizeSlider_OnValueChanged checks the same flag, so setting the
            // value from code does not start another refresh or save.
            _isUpdatingLibrarySizeControl = true;
            try
            {
                LibraryCardSizeSlider.Value = _libraryGridColumns;
            }
            finally
            {
                _isUpdatingLibrarySizeControl = false;
            }
        }
    }

    /// <summary>
    /// Either patches the current panel in place for the changed paths, or clears both panels and
    /// rebuilds every card of the selected playlist. It does nothing without both panels and a
    /// selected playlist.
    /// </summary>
    private void RefreshCustomPlaylistMediaCards(IReadOnlyCollection<string>? changedPaths = null)
    {
        if (LibraryPlaylistMediaCardsPanel is null || LibraryPlaylistMediaListPanel is null || _selectedCustomPlaylist is null)
        {
            return;
        }

        UpdateCustomPlaylistMediaFilterControls();
        // The in-place path is taken only when paths are given and the current view still has
        // items. An empty view falls through to the full rebuild so the empty-state message is
        // shown.
        if (changedPaths is { Count: > 0 })
        {
            var changedListMode = string.Equals(_customPlaylistMediaDisplayMode, "list", StringComparison.Ordinal);
            var changedTextPanel = changedListMode ? (System.Windows.Controls.Panel)LibraryPlaylistMediaListPanel : LibraryPlaylistMediaCardsPanel;
            var changedTextItems = GetCustomPlaylistMediaItemsForCurrentView();
            if (changedTextItems.Count > 0)
            {
                ReconcileQuickActionPlaylistMedia(changedTextPanel, changedTextItems, changedPaths, changedListMode);
                return;
            }
        }

        // Both panels are cleared because the display mode may have changed since the last build.
        LibraryPlaylistMediaCardsPanel.Children.Clear();
        LibraryPlaylistMediaListPanel.Children.Clear();
        var listMode = string.Equals(_customPlaylistMediaDisplayMode, "list", StringComparison.Ordinal);
        if (LibraryPlaylistMediaGridScrollViewer is not null)
        {
            LibraryPlaylistMediaGridScrollViewer.Visibility = listMode ? Visibility.Collapsed : Visibility.Visible;
        }

        if (LibraryPlaylistMediaListScrollViewer is not null)
        {
            LibraryPlaylistMediaListScrollViewer.Visibility = listMode ? Visibility.Visible : Visibility.Collapsed;
        }

        var targetPanel = listMode ? (System.Windows.Controls.Panel)LibraryPlaylistMediaListPanel : LibraryPlaylistMediaCardsPanel;
        var items = GetCustomPlaylistMediaItemsForCurrentView();
        if (items.Count == 0)
        {
            // The empty-state message depends on two things. A smart playlist that is still being
            // computed shows a progress text. Otherwise the "Tous" status filter means the
            // playlist itself is empty, and any other filter means no item matched it.
            targetPanel.Children.Add(new TextBlock
            {
                Text = _selectedCustomPlaylist?.Kind == "SmartPlaylist" && _smartPlaylistService.IsPending(_selectedCustomPlaylist.Id)
                    ? "Calcul de la playlist intelligente…"
                    : LocalizationService.Get(string.Equals(_customPlaylistMediaStatusKey, "Tous", StringComparison.Ordinal)
                        ? "Cette playlist est vide."
                        : "Aucun média ne correspond aux filtres sélectionnés"),
                Foreground = ThemeService.Brush("TextSecondaryShade029"),
                FontSize = 12,
                Margin = new Thickness(0, 8, 0, 0)
            });
            // Selection presentation is updated on both exits so selection marks follow the
            // rebuilt cards.
            UpdateLibrarySelectionPresentation();
            return;
        }

        foreach (var item in items)
        {
            // Every card gets the total item count, which is passed on to CreateLibraryMediaItem.
            targetPanel.Children.Add(CreateCustomPlaylistMediaCard(item.Path, listMode, items.Count));
        }

        UpdateLibrarySelectionPresentation();
    }

    /// <summary>
    /// Builds one card for a playlist item. A folder uses its first resolved playback file as its
    /// representative. When no file resolves, or no library owns the file, a bare title TextBlock
    /// is returned instead of a card.
    /// </summary>
    private FrameworkElement CreateCustomPlaylistMediaCard(string path, bool isList = false, int itemCount = 0)
    {
        var playbackPath = Directory.Exists(path)
            ? ResolveCustomPlaylistPlaybackPaths(path).FirstOrDefault()
            : path;
        if (playbackPath is null)
        {
            return new TextBlock { Text = GetCustomPlaylistMediaTitle(path) };
        }

        // The owning library is first looked up with owner-less metadata. The metadata is then
        // loaded again for that owner, and the card uses that second result.
        var owner = FindOwningMediaLibrary(playbackPath, GetLibraryCardMetadata(playbackPath, null));
        if (owner is null)
        {
            return new TextBlock { Text = GetCustomPlaylistMediaTitle(path) };
        }

        var metadata = GetLibraryCardMetadata(playbackPath, owner);
        TmdbMediaMetadata cardMetadata = metadata;
        string? cardTitle = null;
        var selectionKind = LibrarySelectionKind.Media;
        var seriesTmdbId = GetSeriesTmdbId(metadata);
        int? seasonNumber = null;

        // A folder whose name parses as a season number, with metadata present, becomes a season
        // card. It gets cloned metadata overridden with series ids, the season's title, overview,
        // year and poster.
        if (Directory.Exists(path) &&
            TryParseSeriesSeasonDirectoryName(Path.GetFileName(path), out var directorySeasonNumber) &&
            metadata is not null)
        {
            var seriesTmdbIdForSeason = GetSeriesTmdbId(metadata);
            selectionKind = LibrarySelectionKind.Season;
            seriesTmdbId = seriesTmdbIdForSeason;
            seasonNumber = directorySeasonNumber;
            // Seasons are looked up only for a positive series id. Otherwise season is null and
            // the title, overview and year come from the season number and the file metadata.
            var season = seriesTmdbIdForSeason > 0 ? _mediaRepository.LoadSeriesSeasons(seriesTmdbIdForSeason, owner.Language).FirstOrDefault(candidate => candidate.SeasonNumber == directorySeasonNumber) : null;
            cardTitle = GetSeasonPresentationTitle(season, directorySeasonNumber, true);
            cardMetadata = CloneTmdbMetadataForPath(metadata, playbackPath, metadata.MatchedQuery, directorySeasonNumber, null, metadata.MatchedUtc);
            cardMetadata.MediaType = "tv";
            cardMetadata.TmdbId = seriesTmdbIdForSeason > 0 ? seriesTmdbIdForSeason : metadata.TmdbId;
            cardMetadata.SeriesTmdbId = seriesTmdbIdForSeason > 0 ? seriesTmdbIdForSeason : metadata.SeriesTmdbId;
            cardMetadata.DisplayTitle = cardTitle;
            cardMetadata.SortTitle = cardTitle;
            cardMetadata.Overview = season?.Overview ?? metadata.Overview;
            // The year is the first four characters of the season's AirDate when it has at least
            // four; otherwise the file metadata's ReleaseYear is kept.
            cardMetadata.ReleaseYear = season?.AirDate is { Length: >= 4 } ? season.AirDate[..4] : metadata.ReleaseYear;
            cardMetadata.SecondaryText = cardMetadata.ReleaseYear;
            // The season poster replaces the cloned one only when IsUsableLibraryImage accepts its
            // local path.
            if (season is not null && IsUsableLibraryImage(season.PosterLocalPath))
            {
                cardMetadata.PosterLocalPath = season.PosterLocalPath;
            }
        }
        else if (File.Exists(path) && metadata is not null && TryBuildEpisodePlaybackTitle(path, metadata, out var episodeTitle))
        {
            cardTitle = episodeTitle;
            selectionKind = LibrarySelectionKind.Episode;
            seasonNumber = metadata.SeasonNumber;
        }

        // The entry keeps the playlist item's own path (possibly a folder) next to the resolved
        // playback path, so actions can target either one.
        var entry = new LibraryHomeMediaEntry(
            owner,
            playbackPath,
            cardMetadata,
            DateTime.MinValue,
            path,
            selectionKind,
            seriesTmdbId,
            seasonNumber);

        // Progress is read from the resolved playback file. Grid cards are laid out against the
        // grid scroll viewer, and list cards get no layout host.
        return CreateLibraryMediaItem(path, cardMetadata, false, entry, gridViewOverride: !isList, titleOverride: cardTitle, progressPathOverride: playbackPath, layoutHost: isList ? null : LibraryPlaylistMediaGridScrollViewer, itemCountOverride: itemCount);
    }

    /// <summary>
    /// Builds the selection entries for the current view with the same season, episode and media
    /// classification as the cards. Items with no playback file or no owning library are dropped,
    /// so the result can be shorter than the item list.
    /// </summary>
    private IReadOnlyList<LibrarySelectionEntry> BuildCustomPlaylistMediaSelectionEntries()
    {
        if (_selectedCustomPlaylist is null)
        {
            return [];
        }

        return
        [
            .. GetCustomPlaylistMediaItemsForCurrentView()
                .Select(item =>
                {
                    var playbackPath = Directory.Exists(item.Path)
                        ? ResolveCustomPlaylistPlaybackPaths(item.Path).FirstOrDefault()
                        : item.Path;
                    if (playbackPath is null)
                    {
                        return null;
                    }

                    // Unlike card building, the owner is found here without metadata, and the
                    // metadata is loaded only once, for that owner.
                    var owner = FindOwningMediaLibrary(playbackPath, null);
                    if (owner is null)
                    {
                        return null;
                    }
                    var metadata = GetLibraryCardMetadata(playbackPath, owner);

                    var seriesTmdbId = GetSeriesTmdbId(metadata);
                    // Season entries need only a parsed season folder name here; metadata may be
                    // null.
                    if (Directory.Exists(item.Path) &&
                        TryParseSeriesSeasonDirectoryName(Path.GetFileName(item.Path), out var seasonNumber))
                    {
                        return new LibrarySelectionEntry(
                            item.Path,
                            owner,
                            metadata,
                            LibrarySelectionKind.Season,
                            seriesTmdbId,
                            seasonNumber);
                    }

                    if (File.Exists(item.Path) &&
                        TryBuildEpisodePlaybackTitle(item.Path, metadata, out _))
                    {
                        return new LibrarySelectionEntry(
                            item.Path,
                            owner,
                            metadata,
                            LibrarySelectionKind.Episode,
                            seriesTmdbId,
                            metadata?.SeasonNumber);
                    }

                    // Plain media entries carry series id 0 and no season number, whatever the
                    // metadata says.
                    return new LibrarySelectionEntry(
                        item.Path,
                        owner,
                        metadata,
                        LibrarySelectionKind.Media,
                        0,
                        null);
                })
                .Where(entry => entry is not null)
                .Cast<LibrarySelectionEntry>()
        ];
    }

    /// <summary>
    /// Finds a display title by trying sources in order: a movie-work title, then metadata in a
    /// library preload snapshot, then cached file metadata, then, for a folder, its first resolved
    /// file, and finally the file or folder name.
    /// </summary>
    private string GetCustomPlaylistMediaTitle(string path)
    {
        if (GetMovieWorkPlaybackTitle(path) is { } movieWorkTitle)
        {
            return movieWorkTitle;
        }

        // The first snapshot whose metadata holds this exact path supplies the title.
        foreach (var snapshot in _libraryPreloadSnapshots.Values)
        {
            if (snapshot.Metadata.TryGetValue(path, out var metadata))
            {
                return GetLibraryCardTitle(path, metadata, owner: null);
            }
        }

        if (_libraryMetadataByFile.TryGetValue(path, out var cachedMetadata))
        {
            return GetLibraryCardTitle(path, cachedMetadata, owner: null);
        }

        // For a folder, the title comes from its first resolved playback file when cached metadata
        // exists for it; otherwise it is the folder's own name.
        if (Directory.Exists(path))
        {
            var fallback = ResolveCustomPlaylistPlaybackPaths(path).FirstOrDefault();
            return fallback is not null && _libraryMetadataByFile.TryGetValue(fallback, out var fallbackMetadata)
                ? GetLibraryCardTitle(fallback, fallbackMetadata, owner: null)
                : new DirectoryInfo(path).Name;
        }

        // The last fallback is the file name without its extension.
        return Path.GetFileNameWithoutExtension(path);
    }

    private void CustomPlaylistMediaCard_OnClick(object sender, RoutedEventArgs e)
    {
        // The card's Tag holds the playlist item's path. Every path resolved from it is queued,
        // and playback starts at the first one from position 0.
        if (sender is not WpfButton { Tag: string path })
        {
            return;
        }

        var playbackPaths = ResolveCustomPlaylistPlaybackPaths(path);
        if (playbackPaths.Count == 0)
        {
            return;
        }

        OpenLocations(
            playbackPaths,
            PlaybackLaunchOrigin.LibraryHome,
            playbackPaths[0],
            explicitStartPosition: 0);
    }

    private void CustomPlaylistMediaPlayButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The event is marked handled so the click stops routing up to parent elements.
        e.Handled = true;
        if (sender is not WpfButton { Tag: string path })
        {
            return;
        }

        var playbackPaths = ResolveCustomPlaylistPlaybackPaths(path);
        if (playbackPaths.Count > 0)
        {
            OpenLocations(playbackPaths, PlaybackLaunchOrigin.LibraryHome, playbackPaths[0], explicitStartPosition: 0);
        }
    }

    private void CustomPlaylistPlayButton_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is WpfButton { Tag: CustomPlaylistData playlist })
        {
            PlayCustomPlaylist(playlist);
        }
    }

    /// <summary>
    /// async void, so exceptions are not returned to any caller. Smart playlists are computed
    /// asynchronously and their movie items collapsed; other playlists read their stored items.
    /// </summary>
    private async void PlayCustomPlaylist(CustomPlaylistData playlist)
    {
        var playlistItems = playlist.Kind == "SmartPlaylist"
            ? CollapseMoviePlaylistItems(await _smartPlaylistService.GetItemsAsync(playlist, _mediaLibraries, _customPlaylists))
            : GetCustomPlaylistMediaItems(playlist);
        // The window may have started closing during the await, so playback is not started in that
        // case.
        if (_isClosing)
        {
            return;
        }

        // Most recently added items come first. Each item expands into its playback files, and
        // duplicates are removed case-insensitively, keeping the first occurrence. For example, a
        // folder added after a file inside it puts the folder's files first, and the file is not
        // repeated.
        var playbackPaths = playlistItems
            .OrderByDescending(item => item.AddedUtc)
            .Select(item => item.Path)
            .SelectMany(ResolveCustomPlaylistPlaybackPaths)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (playbackPaths.Length == 0)
        {
            ShowToast(LocalizationService.Get("Cette playlist est vide."));
            return;
        }
        // Keys are compared case-insensitively; playbackPaths holds each path once (a folder and a
        // file inside it, or two versions of one film, resolve to the same path).
        var titles = playbackPaths.ToDictionary(path => path, GetCustomPlaylistMediaTitle, StringComparer.OrdinalIgnoreCase);
        OpenLocations(
            playbackPaths,
            PlaybackLaunchOrigin.LibraryHome,
            playbackPaths[0],
            titles,
            explicitStartPosition: 0);
    }

    /// <summary>
    /// A file resolves to its preferred movie version. A path that is neither a file nor a folder
    /// is kept only if IsUsableMediaLocation accepts it. A folder resolves to the library's known
    /// files under it, or else to a disk scan of it.
    /// </summary>
    private IReadOnlyList<string> ResolveCustomPlaylistPlaybackPaths(string path)
    {
        if (File.Exists(path))
        {
            return [_mediaRepository.ResolvePreferredMovieVersion(path)];
        }

        if (!Directory.Exists(path))
        {
            return IsUsableMediaLocation(path) ? [path] : [];
        }

        // The trailing separator is trimmed and then added back once, so a folder "Show" does not
        // match files under a sibling "Show 2".
        var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var prefix = fullPath + Path.DirectorySeparatorChar;
        var owner = FindOwningMediaLibrary(path, null);
        // A series-library folder that is not itself a season folder counts as a series root. For
        // a root, only files that IsMainSeriesPlaybackMember accepts are kept; season folders keep
        // every file.
        var seriesRoot = IsSeriesLibrary(owner?.Type) &&
                         !LocalEpisodeStructure.TrySeasonName(Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), out _);
        GetLibraryCardSnapshot(owner, out var libraryPaths, out var libraryMetadata);

        var itemCached = libraryPaths
            .Where(File.Exists)
            .Where(candidate => !seriesRoot || IsMainSeriesPlaybackMember(candidate, libraryMetadata.GetValueOrDefault(candidate), owner))
            .Where(candidate =>
            {
                // Candidates whose paths can't be normalised are left out instead of failing the
                // whole lookup.
                try
                {
                    return Path.GetFullPath(candidate).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception exception) when (exception is ArgumentException or IOException)
                {
                    return false;
                }
            })
            .OrderBy(candidate => libraryMetadata.TryGetValue(candidate, out var metadata) ? metadata.SeasonNumber ?? int.MaxValue : int.MaxValue)
            .ThenBy(candidate => libraryMetadata.TryGetValue(candidate, out var metadata) ? metadata.EpisodeNumber ?? int.MaxValue : int.MaxValue)
            .ToArray();

        if (itemCached.Length > 0)
        {
            return itemCached;
        }

        // Disk fallback used when the library knows no files under the folder. It scans all
        // subfolders in natural path order; any I/O or permission error returns an empty list
        // rather than a partial one.
        try
        {
            return Directory
                .EnumerateFiles(path, "*", SearchOption.AllDirectories)
                .Where(IsUsableMediaLocation)
                .Where(candidate => !seriesRoot || IsMainSeriesPlaybackMember(candidate, libraryMetadata.GetValueOrDefault(candidate), owner))
                .OrderBy(candidate => candidate, NaturalPathComparer.Instance)
                .ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private void CustomPlaylistSelectionButton_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is WpfButton { Tag: CustomPlaylistData playlist })
        {
            ToggleCustomPlaylistSelection(playlist);
        }
    }

    /// <summary>
    /// Shows a check mark only while selection mode is active with the playlist scope and this
    /// playlist's id is selected; otherwise it shows an empty circle.
    /// </summary>
    private string GetCustomPlaylistSelectionButtonContent(CustomPlaylistData playlist)
        => _librarySelectionModeActive &&
           string.Equals(_librarySelectionScope, "playlists", StringComparison.Ordinal) &&
           _librarySelectedPlaylists.Contains(playlist.Id)
            ? "✓"
            : "○";

    private void ConfigureCustomPlaylistSelectionButton(WpfButton button)
    {
        button.Uid = "LibraryPlaylistSelectionToggle";
        ToolTipService.SetToolTip(button, LocalizationService.Get("Sélection"));
        TrackLibrarySelectionButton(button);
    }

    private void ToggleCustomPlaylistSelection(CustomPlaylistData playlist)
    {
        // Playlists without an id can't be tracked in the selection set, so they are ignored.
        if (string.IsNullOrWhiteSpace(playlist.Id))
        {
            return;
        }

            // Entering playlist selection from another scope, or from no selection, first clears
            // any media selection. It also captures the current playlist display order.
            if (!_librarySelectionModeActive ||
                !string.Equals(_librarySelectionScope, "playlists", StringComparison.Ordinal))
            {
                ResetLibraryMediaSelection(deactivate: true);
                _librarySelectionModeActive = true;
                _librarySelectionScope = "playlists";
                _librarySelectablePlaylistsInDisplayOrder = GetOrderedCustomPlaylists().ToArray();
            }

        // Add returns false when the id is already selected, and in that case it is removed
        // instead, so each call toggles the playlist.
        if (!_librarySelectedPlaylists.Add(playlist.Id))
        {
            _librarySelectedPlaylists.Remove(playlist.Id);
        }

        // Removing the last selected playlist leaves selection mode and clears the scope.
        if (_librarySelectedPlaylists.Count == 0)
        {
            _librarySelectionModeActive = false;
            _librarySelectionScope = string.Empty;
        }

        UpdateLibrarySelectionPresentation();
    }
}
