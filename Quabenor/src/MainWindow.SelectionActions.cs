/*
 * Runs the library multi-selection toolbar actions in the main window: marking media watched or
 * unwatched, adding media to existing or new playlists, deleting playlists, select-all and
 * toggle-all, playing the selection, and renaming. The selection lives in shared fields:
 * _librarySelectionScope ("playlists" or a media scope), _librarySelectedPlaylists holding
 * playlist ids, _librarySelectedMedia keyed by path, the display-order arrays, and
 * _librarySelectionContextLibrary. Most actions read the selection in display order and apply the
 * change through a journaled or persisted operation. They then refresh the affected card views and
 * call ResetLibraryMediaSelection(true). Playlist additions snapshot the target playlists and roll
 * back if saving fails. Playback builds a path queue, deduplicated without regard to case, and
 * passes it to OpenLocations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Win32;
using Ellipse = System.Windows.Shapes.Ellipse;
using Path = System.Windows.Shapes.Path;

namespace FusePlayer;

public partial class MainWindow
{
    // WPF lookless templates leave code-behind free to select the variant without reconstructing that visual state.
    private static void ApplyLibrarySelectionToggleState(Button button, bool selected)
    {
        // A selected button is expected to hold a Path and an unselected one an Ellipse, so the
        // glyph is rebuilt only when the content type does not match the requested state; repeated
        // calls with the same state keep the existing element.
        if ((selected && button.Content is not Path) || (!selected && button.Content is not Ellipse))
        {
            // Keep lookless variants stable; FontFamily glyph swaps are unreliable in WPF.
            button.Content = CreateLibraryOverlaySelectionGlyph(selected ? "✓" : "○", button.Width);
        }

        var background = selected ? SelectionActiveBackground : SelectionInactiveBackground;
        var foreground = selected ? SelectionActiveForeground : SelectionInactiveForeground;
        // Brushes are assigned only when the instance differs, so refreshing many buttons with an
        // unchanged state performs no property writes.
        if (!ReferenceEquals(button.Background, background))
            button.Background = background;
        if (!ReferenceEquals(button.Foreground, foreground))
            button.Foreground = foreground;
        // Unselected toggles are hidden (opacity 0) unless the pointer is over them at the moment
        // of the call; selected toggles stay fully opaque.
        var opacity = selected || button.IsMouseOver ? 1d : 0d;
        if (button.Opacity != opacity)
            button.Opacity = opacity;
    }

    private void LibrarySelectionMarkWatchedButton_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyWatchedStateToLibrarySelection(true);
    }

    private void LibrarySelectionMarkUnwatchedButton_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyWatchedStateToLibrarySelection(false);
    }

    private void LibrarySelectionAddToExistingPlaylistButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Marking the click handled stops it from bubbling to ancestor elements once the toolbar
        // has acted on it.
        e.Handled = true;
        var selectedMediaLocations = GetSelectedPlaylistLocations();
        AddMediaLocationsToExistingPlaylists(selectedMediaLocations, true);
    }

    /// <summary>
    /// With clearSelection true the whole library and playlist views are refreshed and selection
    /// mode ends; with false only the chosen playlists' quick-action cards are refreshed and the
    /// selection is kept.
    /// </summary>
    private void AddMediaLocationsToExistingPlaylists(IReadOnlyList<string> locations, bool clearSelection)
    {
        // Without locations or custom playlists there is nothing to offer, so no dialog is shown.
        if (locations.Count == 0 || _customPlaylists.Count == 0)
            return;

        var dialog = new PlaylistSelectionDialog(_customPlaylists);
        dialog.Loaded += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
        dialog.Activated += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
        // A cancelled dialog, or one confirmed with no playlist ticked, leaves every playlist
        // untouched.
        if (ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this)) != true ||
            dialog.SelectedPlaylists.Count == 0)
            return;

        // Snapshot every playlist in this operation before mutating to restore changes from other playlists as well.
        var snapshots = dialog.SelectedPlaylists.Select(playlist =>
            (playlist, playlist.MediaItems.ToList(), playlist.MediaPaths.ToList(), playlist.ModifiedUtc)).ToArray();
        // addedCount sums the growth of each playlist's item list rather than the number of
        // locations passed. For example, adding 3 locations to two playlists whose lists grow by 3
        // and 2 reports 5.
        var addedCount = 0;
        foreach (var playlist in dialog.SelectedPlaylists)
        {
            var before = GetCustomPlaylistMediaItems(playlist).Count;
            AddLocationsToCustomPlaylist(playlist, locations);
            addedCount += GetCustomPlaylistMediaItems(playlist).Count - before;
        }

        // If saving fails, each snapshot restores its playlist's items, paths and ModifiedUtc, and
        // the session is saved again so the stored data matches the restored lists.
        if (!PersistSession(false))
        {
            foreach (var (playlist, items, paths, modifiedUtc) in snapshots)
            {
                playlist.MediaItems = items;
                playlist.MediaPaths = paths;
                playlist.ModifiedUtc = modifiedUtc;
            }

            // The smart-playlist catalog is invalidated so it is rebuilt from the restored lists
            // and not from the reverted additions.
            _smartPlaylistService.InvalidateCatalog();
            if (PersistSession(false))
                ShowToast("Les ajouts aux playlists n’ont pas pu être enregistrés. Les données précédentes sont conservées.");
            else
            {
                // If the rollback save also fails, the in-memory and stored states may disagree,
                // so a trace event is written and the toast asks the user to check diagnostics.
                UiPerformanceTrace.Event("CARD_QUICK_ACTION_PLAYLIST_RECOVERY_REQUIRED", "persistence rollback failed");
                ShowToast(
                    "Échec de l’enregistrement des playlists et du retour arrière. Vérifiez les diagnostics avant de recommencer.");
            }

            return;
        }

        if (clearSelection)
        {
            RefreshLibraryPlaylistsCards();
            RefreshLibraryAfterPlaylistChange();
        }
        else
        {
            _smartPlaylistService.InvalidateCatalog();
            RefreshQuickActionPlaylistCards(dialog.SelectedPlaylists);
        }

        // An open custom playlist is refreshed when the selection is cleared, or when it was one
        // of the targets. The non-clearing path passes a copy of the added locations, and the
        // clearing path passes null.
        if (_selectedCustomPlaylist != null && (clearSelection ||
                                                dialog.SelectedPlaylists.Contains(_selectedCustomPlaylist)))
            RefreshCustomPlaylistMediaCards(clearSelection ? null : [.. locations]);

        if (clearSelection)
            ResetLibraryMediaSelection(true);
        ShowToast(LocalizationService.Format("{0} élément(s) ajouté(s) aux playlists.", addedCount));
    }

    private async void LibrarySelectionDeletePlaylistButton_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Returns an empty list unless selection mode is active in the playlists scope, so the
        // handler does nothing outside that scope.
        var selected = GetOrderedSelectedCustomPlaylists();
        if (selected.Count == 0)
            return;

        var title = selected.Count == 1 ? "Supprimer la playlist" : "Supprimer les playlists";
        var message = selected.Count == 1
            ? "Êtes-vous sûr de vouloir supprimer cette playlist ?"
            : $"Êtes-vous sûr de vouloir supprimer ces {selected.Count} playlists ?";
        var confirmation = new ConfirmCloseDialog(
            title,
            message,
            CustomPlaylistDeletionWarning,
            "Supprimer",
            false,
            true, true, false);
        confirmation.Loaded += (_, _) => BringAuxiliaryDialogAboveVideo(confirmation);
        confirmation.Activated += (_, _) => BringAuxiliaryDialogAboveVideo(confirmation);
        if (ShowModalDialog(() => SecondaryWindowService.ShowDialog(confirmation, this)) != true)
            return;

        // Blank ids are dropped and matching ignores case. wasOpen is computed before deletion
        // because the open playlist may be among those removed.
        var deletedIds = selected.Select(playlist => playlist.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var wasOpen = _selectedCustomPlaylist != null && deletedIds.Contains(_selectedCustomPlaylist.Id);
        // When the journaled deletion fails, the selection and views are left as they were.
        if (!await DeletePlaylistsWithJournalAsync(selected))
            return;
        if (wasOpen)
        {
            RestoreNormalPlaylistSortIfSmart();
            _selectedCustomPlaylist = null;
        }

        ResetLibraryMediaSelection(true);
        RefreshLibraryPlaylistsCards();
        RefreshLibraryAfterPlaylistChange();
        // If the open details view belonged to a deleted playlist and the playlists page is
        // showing, the page switches back to the overview with its header controls and title.
        if (wasOpen && _isLibraryPlaylistsVisible)
        {
            SetLibraryPlaylistsHeaderControlsVisible(true);
            if (LibraryPlaylistsOverviewPanel != null)
                LibraryPlaylistsOverviewPanel.Visibility = Visibility.Visible;
            if (LibraryPlaylistDetailsPanel != null)
                LibraryPlaylistDetailsPanel.Visibility = Visibility.Collapsed;
            if (LibraryContentTitleText != null)
                LibraryContentTitleText.Text = LocalizationService.Get("Playlists");
        }

        ShowToast(selected.Count == 1 ? "Playlist supprimée." : $"{selected.Count} playlists supprimées.");
    }

    /// <summary>
    /// Target paths are resolved per entry kind and deduplicated ignoring case, then handed to
    /// RunJournaledWatchChange with a mutation callback and a refresh callback. The selection is
    /// reset only when that call returns true.
    /// </summary>
    private void ApplyWatchedStateToLibrarySelection(bool watched)
    {
        var selected = GetOrderedLibrarySelection();
        if (selected.Count == 0)
            return;

        // A season entry expands to its season's watched paths, an episode to its own path, and
        // anything else to the paths resolved for its library. Overlapping entries collapse to one
        // path each.
        var targetPaths = selected.SelectMany(entry => entry.Kind switch
        {
            LibrarySelectionKind.Season when entry.SeasonNumber is { } seasonNumberValue =>
                (IEnumerable<string>)ResolveLibrarySeriesSeasonWatchedPaths(entry.SeriesTmdbId, seasonNumberValue),
            LibrarySelectionKind.Episode => [entry.Path],
            _ => ResolveLibraryWatchedTargetPaths(entry.Path, entry.Library)
        }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (!RunJournaledWatchChange(targetPaths, watched, () =>
            {
                // The mutation repeats the same per-kind dispatch as the path resolution above, so
                // each entry is written through the setter that matches the paths recorded for it.
                foreach (var entry in selected)
                {
                    switch (entry.Kind)
                    {
                        case LibrarySelectionKind.Season when entry.SeasonNumber is { } seasonNumberValue:
                            SetLibrarySeriesSeasonWatched(entry.SeriesTmdbId, seasonNumberValue, false, watched);
                            break;
                        case LibrarySelectionKind.Episode:
                            SetLibrarySeriesEpisodeWatched(entry.Path, watched, false);
                            break;
                        default:
                            SetLibraryMediaWatchedState(entry.Path, watched, libraryOverride: entry.Library);
                            break;
                    }
                }
            }, () =>
            {
                RefreshLibraryWatchStatePresentation(selected);
                QueueLibraryHomeSectionsRefresh();
            }))
            return;

        ResetLibraryMediaSelection(true);
    }

    /// <summary>
    /// When the home page is hidden, the refresh is deferred by setting
    /// _libraryWatchPresentationDirty and invalidating the whole smart catalog. Otherwise the flag
    /// is cleared and each visible surface is rebuilt.
    /// </summary>
    private void RefreshLibraryWatchStatePresentation(IReadOnlyList<LibrarySelectionEntry> changedEntries)
    {
        // Media-grid card buttons only exist for the active home page; preserve visual refresh debt for hidden surfaces.
        if (!_isLibraryHomeVisible)
        {
            _libraryWatchPresentationDirty = true;
            _smartPlaylistService.InvalidateCatalog();
            return;
        }

        _libraryWatchPresentationDirty = false;
        // An empty list means the changed items are unknown, so all quick actions and the whole
        // catalog are refreshed; otherwise only each changed path is.
        if (changedEntries.Count == 0)
            QueueCardQuickActionRefresh();
        else
            foreach (var entry in changedEntries)
                QueueCardQuickActionRefresh(entry.Path);
        if (changedEntries.Count == 0)
            _smartPlaylistService.InvalidateCatalog();
        else
            foreach (var entry in changedEntries)
                _smartPlaylistService.InvalidateMedia(entry.Path, "WatchState", _mediaLibraries, _customPlaylists);

        // The open details panel rebuilds its season cards, and episode counts when the metadata
        // is a series.
        if (LibraryMediaDetailsPanel?.Visibility == Visibility.Visible)
        {
            BuildLibrarySeriesSeasonCards();
            var metadata = _libraryDetailMetadata;
            if (metadata != null && IsSeriesMedia(metadata, _selectedMediaLibrary))
                SetLibrarySeriesEpisodeCountLabels(GetSeriesTmdbId(metadata), true);

            // Episode cards are rebuilt only when a season is selected and the stored series id is
            // positive.
            if (_librarySelectedSeasonNumber is { } selectedSeasonNumber &&
                _librarySeriesEpisodesSeriesId > 0)
                BuildLibrarySeriesEpisodeCards(_librarySeriesEpisodesSeriesId, selectedSeasonNumber);
        }

        if (_selectedMediaLibrary != null && _libraryAllFiles.Length > 0)
        {
            // Reorder the currently rendered sequence incrementally; recreate/scroll only when item order changes.
            _libraryVirtualColumns = -1;
            RenderFilteredLibraryItems();
        }

        // Playlists view: the overview cards are refreshed when no playlist is open, otherwise the
        // open playlist's media cards.
        if (_isLibraryPlaylistsVisible)
        {
            if (_selectedCustomPlaylist == null)
                RefreshLibraryPlaylistsCards();
            else
                RefreshCustomPlaylistMediaCards();
        }

        RefreshAssociatedLibraryPlaylists();
        QueueLibraryHomeWatchStateRefresh();
    }

    private void LibrarySelectionSelectAllButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Select-all does nothing outside selection mode.
        if (!_librarySelectionModeActive) return;

        if (string.Equals(_librarySelectionScope, "playlists", StringComparison.Ordinal))
        {
            // Every playlist in display order is added by id, whether or not it was already
            // selected.
            foreach (var playlist in _librarySelectablePlaylistsInDisplayOrder)
                _librarySelectedPlaylists.Add(playlist.Id);
            UpdateLibrarySelectionPresentation();
            return;
        }

        if (_librarySelectionContextLibrary == null) return;
        // When a custom playlist is open, every displayed entry qualifies. Otherwise only entries
        // whose Library is the same instance as the context library qualify. Entries are stored by
        // path, so selecting one again overwrites it.
        foreach (var entry in _librarySelectableMediaInDisplayOrder)
            if (_selectedCustomPlaylist != null || ReferenceEquals(entry.Library, _librarySelectionContextLibrary))
                _librarySelectedMedia[entry.Path] = entry;
        UpdateLibrarySelectionPresentation();
    }

    private void LibrarySelectionClearButton_OnClick(object sender, RoutedEventArgs e)
    {
        ResetLibraryMediaSelection(true);
    }

    private void LibrarySelectionToggleAllButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!_librarySelectionModeActive)
            return;

        if (string.Equals(_librarySelectionScope, "playlists", StringComparison.Ordinal))
        {
            var playlistTotal = _librarySelectablePlaylistsInDisplayOrder.Length;
            // The toggle clears only when the selected count reaches the total. For example, with
            // 4 playlists shown, 4 selected clears and 3 selected selects all. With none shown, it
            // falls through to select-all.
            if (playlistTotal > 0 && _librarySelectedPlaylists.Count >= playlistTotal)
                LibrarySelectionClearButton_OnClick(sender, e);
            else
                LibrarySelectionSelectAllButton_OnClick(sender, e);
            return;
        }

        if (_librarySelectionContextLibrary == null)
            return;

        // The counts use the same scope filter as select-all, so selections made in another
        // library do not count toward "all selected".
        var total = _librarySelectableMediaInDisplayOrder.Count(e => _selectedCustomPlaylist != null ||
            ReferenceEquals(e.Library, _librarySelectionContextLibrary));
        var selectedInScope = _librarySelectedMedia.Values.Count(e => _selectedCustomPlaylist != null ||
            ReferenceEquals(e.Library, _librarySelectionContextLibrary));
        if (total > 0 && selectedInScope >= total)
            LibrarySelectionClearButton_OnClick(sender, e);
        else
            LibrarySelectionSelectAllButton_OnClick(sender, e);
    }

    /// <summary>
    /// Updates the check mark, the partial mark and the tooltip. With 5 items and 2 selected only
    /// the partial mark shows; with 5 selected the check shows; with 0 items neither shows.
    /// </summary>
    private void UpdateLibrarySelectionToggleAllButton()
    {
        if (LibrarySelectionToggleAllButton == null)
            return;

        int total;
        int selected;
        if (string.Equals(_librarySelectionScope, "playlists", StringComparison.Ordinal))
        {
            total = _librarySelectablePlaylistsInDisplayOrder.Length;
            selected = _librarySelectedPlaylists.Count;
        }
        else
        {
            var library = _librarySelectionContextLibrary;
            total = library == null ? 0 : _librarySelectableMediaInDisplayOrder
                .Count(e => _selectedCustomPlaylist != null || ReferenceEquals(e.Library, library));
            selected = library == null ? 0 : _librarySelectedMedia.Values
                .Count(e => _selectedCustomPlaylist != null || ReferenceEquals(e.Library, library));
        }
        var allSelected = total > 0 && selected >= total;
        var partiallySelected = selected > 0 && !allSelected;

        if (LibrarySelectionToggleAllCheckMark != null)
            LibrarySelectionToggleAllCheckMark.Visibility = allSelected ? Visibility.Visible : Visibility.Collapsed;
        if (LibrarySelectionToggleAllPartialMark != null)
            LibrarySelectionToggleAllPartialMark.Visibility = partiallySelected ? Visibility.Visible : Visibility.Collapsed;
        LibrarySelectionToggleAllButton.ToolTip = LocalizationService.Get(allSelected ? "Tout désélectionner" : "Tout sélectionner");
    }

    private void LibrarySelectionAddToQueueButton_OnClick(object sender, RoutedEventArgs e)
    {
        ShowToast(LocalizationService.Get("L’ajout à la file d’attente sera disponible prochainement."));
    }

    private void LibrarySelectionPlayButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Playlist scope: the queue is deduplicated ignoring case, so the title dictionary with
        // the same comparer gets no duplicate keys. The selection is reset before playback opens.
        if (string.Equals(_librarySelectionScope, "playlists", StringComparison.Ordinal))
        {
            var playlistQueue = BuildSelectedPlaylistPlaybackQueue();
            if (playlistQueue.Count == 0) return;
            var playlistTitles = playlistQueue.ToDictionary(
                path => path,
                GetCustomPlaylistMediaTitle,
                StringComparer.OrdinalIgnoreCase);
            ResetLibraryMediaSelection(true);
            OpenLocations(playlistQueue, PlaybackLaunchOrigin.LibraryHome, playlistQueue[0], playlistTitles,
                playlistQueue.Count > 1);
            return;
        }

        var selected = GetOrderedLibrarySelection();
        if (selected.Count == 0) return;

        // Media scope needs a context library. It becomes the playback return target, and the
        // detail, episodes and season return state is cleared. The final argument is true when any
        // selected entry is series media.
        var library = _librarySelectionContextLibrary;
        var playbackQueue = BuildLibrarySelectionPlaybackQueue(selected);
        if (library == null || playbackQueue.Count == 0) return;
        var playbackTitles = BuildLibraryPlaybackTitles(playbackQueue, library);
        _playbackReturnLibrary = library;
        _playbackReturnDetailPath = null;
        _playbackReturnEpisodesPage = false;
        _playbackReturnSeasonNumber = null;
        ResetLibraryMediaSelection(true);
        OpenLocations(playbackQueue, PlaybackLaunchOrigin.FuseLibrary, playbackQueue[0], playbackTitles,
            playbackQueue.Count > 1, selected.Any(entry => IsSeriesMedia(entry.Metadata, entry.Library)));
    }

    private IReadOnlyList<CustomPlaylistData> GetOrderedSelectedCustomPlaylists()
    {
        if (!_librarySelectionModeActive ||
            !string.Equals(_librarySelectionScope, "playlists", StringComparison.Ordinal) ||
            _librarySelectedPlaylists.Count == 0)
            return Array.Empty<CustomPlaylistData>();

        // Playlists are returned in display order, not in the order they were selected.
        return _librarySelectablePlaylistsInDisplayOrder
            .Where(playlist => _librarySelectedPlaylists.Contains(playlist.Id))
            .ToArray();
    }

    /// <summary>
    /// Playlists are taken in display order and their items newest first by AddedUtc, each expanded
    /// to its playback paths. Only the first occurrence of a path is kept, so a file in playlists A
    /// and B plays at A's position.
    /// </summary>
    private IReadOnlyList<string> BuildSelectedPlaylistPlaybackQueue()
    {
        var paths = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var playlist in GetOrderedSelectedCustomPlaylists())
            foreach (var item in GetCustomPlaylistMediaItems(playlist).OrderByDescending(item => item.AddedUtc))
                foreach (var path in ResolveCustomPlaylistPlaybackPaths(item.Path))
                    if (seen.Add(path))
                        paths.Add(path);

        return paths;
    }

    /// <summary>
    /// Episodes contribute their own file and seasons their episodes. Any other entry contributes
    /// its series queue from the resolved start path onward. Files missing on disk and repeated
    /// paths are skipped.
    /// </summary>
    private IReadOnlyList<string> BuildLibrarySelectionPlaybackQueue(IReadOnlyList<LibrarySelectionEntry> selected)
    {
        var paths = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in selected)
        {
            if (entry.Kind == LibrarySelectionKind.Episode)
            {
                if (File.Exists(entry.Path) && seen.Add(entry.Path))
                    paths.Add(entry.Path);
                continue;
            }

            if (entry.Kind == LibrarySelectionKind.Season && entry.SeasonNumber is { } selectedSeasonNumber)
            {
                foreach (var episodePath in GetLibrarySeasonEpisodePaths(
                    entry.Library, entry.Path, entry.SeriesTmdbId, selectedSeasonNumber))
                    if (File.Exists(episodePath) && seen.Add(episodePath))
                        paths.Add(episodePath);
                continue;
            }

            var startPath = ResolveSeriesPlaybackPath(entry.Path, entry.Metadata, entry.Library);
            // An entry with no resolvable start path adds nothing.
            if (startPath == null) continue;
            var queue = GetLibrarySeriesPlaybackQueue(entry.Path, entry.Library, true);
            var startIndex = queue.ToList().FindIndex(path =>
                string.Equals(path, startPath, StringComparison.OrdinalIgnoreCase));
            // If the start path is not in the queue, the whole queue is used from its beginning.
            if (startIndex < 0) startIndex = 0;
            foreach (var path in queue.Skip(startIndex))
                if (File.Exists(path) && seen.Add(path))
                    paths.Add(path);
        }

        return paths;
    }

    /// <summary>
    /// Keeps local series entries of the requested season whose files exist, in the order
    /// GetLocalSeriesEntries yields them.
    /// </summary>
    private IReadOnlyList<string> GetLibrarySeasonEpisodePaths(
        MediaLibraryData? library, string seasonPath, int seriesId, int seasonNumber) =>
        GetLocalSeriesEntries(seriesId, seasonPath, library)
            .Where(item => item.SeasonNumber == seasonNumber)
            .Select(item => item.Path)
            .Where(File.Exists)
            .ToArray();

    /// <summary>
    /// Each step can abort: an empty selection, a cancelled dialog, a failed accessibility check,
    /// or a failed journaled creation. Views refresh and the selection resets only after creation
    /// succeeds.
    /// </summary>
    private void LibrarySelectionCreatePlaylistButton_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var selectedMediaLocations = GetSelectedPlaylistLocations();
        if (selectedMediaLocations.Count == 0) return;
        var dialog = ShowPlaylistCreationDialog();
        if (dialog == null) return;

        var playlist = CreateCustomPlaylistData(dialog, selectedMediaLocations);
        if (!EnsurePlaylistAccessibleWhenMainNavigationIsHidden(playlist)) return;
        if (!CreatePlaylistWithJournal(playlist)) return;
        RefreshLibraryPlaylistsCards();
        RefreshLibraryAfterPlaylistChange();
        ResetLibraryMediaSelection(true);
        ShowToast(LocalizationService.Get("Playlist créée avec la sélection."));
    }

    private void LibrarySelectionRenameButton_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var selected = GetOrderedLibrarySelection();
        // Renaming proceeds only when every selected entry passes CanRenameLibraryMedia; a single
        // failing entry blocks the whole action.
        if (selected.Count == 0 || !selected.All(CanRenameLibraryMedia)) return;
        RenameLibraryMediaEntries(selected);
    }
}
