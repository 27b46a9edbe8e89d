/*
 * Records and replays the library browser's navigation history. The page-showing wrappers call
 * their core renderers and then queue a capture. A capture snapshots the displayed page into a
 * LibraryNavigationState and hands it to the navigation service. The snapshot holds the page kind,
 * library, media, season and episode, scroll offsets, sort and filter, selection and focused card.
 * Back, forward and history-menu clicks run NavigateHistoryAsync, which saves the current page,
 * asks the service for a target, rebuilds it with RestoreLibraryNavigationStateAsync and then
 * commits or rejects the restore. No capture runs while the service reports IsRestoring, so the
 * replay itself adds no entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Win32;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Shows the library home and queues a history capture; prepareInitialLayout is only forwarded
    /// to the core renderer.
    /// </summary>
    private void ShowLibraryHomeContent(bool prepareInitialLayout = false)
    {
        ShowLibraryHomeContentCore(prepareInitialLayout);
        // The local genre is cleared before the presentation update because the Library title
        // appends " — genre" whenever it is set.
        _navigationLocalGenre = null; UpdateLibraryGenrePresentation();
        QueueDisplayedNavigationCapture();
    }

    private void ShowLibraryPlaylistsContent()
    {
        // Snapshots the open library only when one is selected and no item batch render is
        // running, before the playlists view replaces it.
        if (_selectedMediaLibrary != null && !_libraryItemBatchRenderInProgress)
        {
            CaptureLibraryRenderedSnapshot(_selectedMediaLibrary);
        }
        ShowLibraryPlaylistsContentCore();
        _navigationLocalGenre = null; UpdateLibraryGenrePresentation();
        QueueDisplayedNavigationCapture();
    }

    private void ShowLibraryMediaDetails(string path, TmdbMediaMetadata metadata)
    {
        ShowLibraryMediaDetailsCore(path, metadata);
        // Bumps the genre request generation before refreshing the genre presentation for the
        // newly shown media.
        _libraryGenreRequestGeneration++;
        UpdateLibraryGenrePresentation();
        QueueDisplayedNavigationCapture();
    }

    /// <summary>
    /// Returns null for a null or blank path, and also for a path whose id has not been cached yet;
    /// CaptureCurrentLibraryNavigationState fills that cache from the repository.
    /// </summary>
    private string? NavigationMediaId(string? path)
        => string.IsNullOrWhiteSpace(path) ? null : _navigationMediaIds.GetValueOrDefault(path);

    /// <summary>
    /// Builds the snapshot of whatever is on screen. Panel visibility decides the page in a fixed
    /// order: person, then media details, then playlists, then home or library.
    /// </summary>
    private LibraryNavigationState CaptureCurrentLibraryNavigationState()
    {
        var person = LibraryPersonDetailsPanel is { Visibility: Visibility.Visible };
        var details = LibraryMediaDetailsPanel is { Visibility: Visibility.Visible } && !string.IsNullOrWhiteSpace(_libraryDetailMediaPath);
        // Example: with both the person panel and the media details panel visible, the page is
        // Person. Details count only when a detail media path is set.
        var page = person ? NavigationPage.Person
            : details ? (_librarySeriesEpisodesPageVisible ? NavigationPage.Season : NavigationPage.Media)
            : _isLibraryPlaylistsVisible ? (_selectedCustomPlaylist is null ? NavigationPage.Playlists : NavigationPage.Playlist)
            : _selectedMediaLibrary is null ? NavigationPage.Home : NavigationPage.Library;
        // On a person page the detail path is the media the person was opened from, so a restore
        // can rebuild that media's details first.
        var detailPath = person ? _libraryPersonSourceMediaPath : details ? _libraryDetailMediaPath : null;
        var sourceLibrary = person ? _libraryPersonSourceLibrary : _selectedMediaLibrary;
        // The series id is read only on detail and person pages; elsewhere it is stored as 0.
        var seriesTmdbId = details || person ? GetSeriesTmdbId(_libraryDetailMetadata) : 0;
        // A Media page whose metadata has an episode number of 0 or more, and which IsSeriesMedia
        // does not treat as series media, is recorded as Episode. For example, EpisodeNumber 3 on
        // a non-series item gives Episode.
        if (page == NavigationPage.Media && _libraryDetailMetadata?.EpisodeNumber is int episode && episode >= 0 && !IsSeriesMedia(_libraryDetailMetadata, sourceLibrary))
            page = NavigationPage.Episode;
        // Stored title per page; Library falls back to the home label when no library is selected
        // and adds " — genre" when a local genre is active.
        var title = page switch
        {
            NavigationPage.Home => LocalizationService.Get("Accueil"),
            NavigationPage.Library => $"{sourceLibrary?.Name ?? LocalizationService.Get("Accueil")}{(string.IsNullOrEmpty(_navigationLocalGenre) ? "" : $" — {_navigationLocalGenre}")}",
            NavigationPage.Playlists => LocalizationService.Get("Playlists"),
            NavigationPage.Playlist => $"{_selectedCustomPlaylist?.Name ?? "Playlist"} — Playlist",
            NavigationPage.Person => $"{LibraryPersonNameText.Text} — Acteur",
            NavigationPage.Season => $"Saison {_librarySelectedSeasonNumber} — {LibraryDetailTitleText.Text}",
            NavigationPage.Episode => $"Épisode {_libraryDetailMetadata?.EpisodeNumber} — {LibraryDetailTitleText.Text}",
            _ => LibraryDetailTitleText.Text
        };
        // The offsets stored below come from this viewer; they are 0 when the page has none.
        ScrollViewer? viewer = NavigationScrollViewer(page);
        string? focusedMediaPath = null;
        // Walks up from the keyboard focus to the nearest card button whose Tag resolves to a
        // media path. The walk stops at anything that is not a Visual, since
        // VisualTreeHelper.GetParent works only on visuals.
        for (DependencyObject? current = Keyboard.FocusedElement as DependencyObject; current is not null; current = current is Visual ? VisualTreeHelper.GetParent(current) : null)
            if (current is Button { Tag: { } tag } && TryResolveLibraryCardAction(tag, out var path, out _, out _))
            {
                focusedMediaPath = path;
                break;
            }
        // Gathers selected, detail and focused paths that have no cached id, de-duplicated
        // case-insensitively, and resolves them in one repository call. Empty results are not
        // cached, so those paths are looked up again on the next capture.
        var missingPaths = _librarySelectedMedia.Keys.Concat(new[] { detailPath, focusedMediaPath }.OfType<string>())
            .Where(candidate => !_navigationMediaIds.ContainsKey(candidate)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (missingPaths.Length > 0)
            foreach (var item in _mediaRepository.ReadNavigationMediaIds(missingPaths))
                if (!string.IsNullOrEmpty(item.Value)) _navigationMediaIds[item.Key] = item.Value;
        // Sort, filter and view fields are chosen per page: Playlist uses the custom playlist
        // keys, Playlists uses the overview sort, and every other page uses the library filter and
        // sort. FilterValue is null on a Library page sorted by Genre.
        return new LibraryNavigationState
        {
            Page = page,
            LibraryKey = sourceLibrary is null ? null : _navigationService.GetLibraryIdentity(sourceLibrary),
            DetailPath = detailPath,
            MediaId = NavigationMediaId(detailPath),
            SeasonNumber = page switch { NavigationPage.Episode => _libraryDetailMetadata?.SeasonNumber, NavigationPage.Season => _librarySelectedSeasonNumber, _ => null },
            EpisodeNumber = page == NavigationPage.Episode ? _libraryDetailMetadata?.EpisodeNumber : null,
            SeriesId = seriesTmdbId, PersonId = person ? _libraryPersonTmdbId : 0,
            PlaylistId = page == NavigationPage.Playlist ? _selectedCustomPlaylist?.Id : null,
            Title = title,
            VerticalOffset = viewer?.VerticalOffset ?? 0, HorizontalOffset = viewer?.HorizontalOffset ?? 0,
            Filter = page == NavigationPage.Playlist ? _customPlaylistMediaStatusKey : CurrentLibraryStatusFilterKey(),
            Sort = page == NavigationPage.Playlist ? _customPlaylistSortKey : page == NavigationPage.Playlists ? _customPlaylistOverviewSortKey : CurrentLibrarySortKey(),
            Descending = page == NavigationPage.Playlist ? _customPlaylistSortDescending : page == NavigationPage.Playlists ? _customPlaylistOverviewSortDescending : _librarySortDescending,
            FilterValue = page == NavigationPage.Playlist ? _customPlaylistMediaFilterValue
                : page == NavigationPage.Library && CurrentLibrarySortKey() == "Genre" ? null
                : LibraryFilterValueCombo?.SelectedItem as string,
            LocalGenre = page is NavigationPage.Library or NavigationPage.Season or NavigationPage.Episode or NavigationPage.Media or NavigationPage.Person ? _libraryGenreView?.ForLibrary(sourceLibrary is null ? null : NavigationService.EnsureLibraryIdentity(sourceLibrary)) : null,
            GridView = _libraryUsesGridView, Columns = _libraryGridColumns,
            PlaylistView = page == NavigationPage.Playlist ? _customPlaylistMediaDisplayMode : _playlistDisplayMode,
            PersonFilter = (LibraryPersonKnownForFilter?.SelectedItem as ComboBoxItem)?.Tag as string ?? GlobalSearchFilterAll,
            BiographyExpanded = person && _biographyDisclosure.Expanded,
            SynopsisExpanded = !person && _synopsisDisclosure.Expanded,
            SelectionScope = _librarySelectionScope,
            Selection = _librarySelectedMedia.Values.Select(entry => new NavigationSelection(NavigationMediaId(entry.Path), entry.Path, _navigationService.GetLibraryIdentity(entry.Library), (int)entry.Kind, entry.SeriesTmdbId, entry.SeasonNumber)).ToArray(),
            SelectedPlaylists = _librarySelectedPlaylists.ToArray(),
            FocusedMediaPath = focusedMediaPath, FocusedMediaId = NavigationMediaId(focusedMediaPath)
        };
    }

    /// <summary>
    /// Maps a page to the scroll viewer whose offsets are saved and restored. Playlist and
    /// Playlists depend on their display modes ("list", "row", or cards otherwise), and Library
    /// searches the folder items panel, which may yield null.
    /// </summary>
    private ScrollViewer? NavigationScrollViewer(NavigationPage page) => page switch
    {
        NavigationPage.Home => LibraryHomeSectionsScrollViewer,
        NavigationPage.Person => LibraryPersonDetailsScrollViewer,
        NavigationPage.Media or NavigationPage.Season or NavigationPage.Episode => LibraryMediaDetailsScrollViewer,
        NavigationPage.Playlist => _customPlaylistMediaDisplayMode == "list" ? LibraryPlaylistMediaListScrollViewer : LibraryPlaylistMediaGridScrollViewer,
        NavigationPage.Playlists => _playlistDisplayMode == "list" ? LibraryPlaylistsListScrollViewer : _playlistDisplayMode == "row" ? LibraryPlaylistsRowScrollViewer : LibraryPlaylistsCardsScrollViewer,
        _ => FindScrollViewer(LibraryFolderItemsPanel)
    };

    /// <summary>
    /// Saves the current page synchronously, before leaving it. A pending offset restoration is
    /// cancelled first so it cannot scroll the page after the user has moved on. Nothing is
    /// recorded during a restore or while the library home is hidden.
    /// </summary>
    private void PushCurrentLibraryNavigationState()
    {
        CancelNavigationScrollRestoration();
        if (_navigationService.IsRestoring || !_isLibraryHomeVisible) return;
        CaptureDisplayedNavigation();
    }

    /// <summary>
    /// Coalesces repeated requests into a single capture at Render priority; the flag allows only
    /// one pending callback. Closing, visibility and restoring are checked again when the callback
    /// runs, because they may have changed in the meantime.
    /// </summary>
    private void QueueDisplayedNavigationCapture()
    {
        if (_navigationService.IsRestoring || _navigationCaptureQueued || _isClosing) return;
        _navigationCaptureQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => { _navigationCaptureQueued = false; if (!_isClosing && _isLibraryHomeVisible && !_navigationService.IsRestoring) CaptureDisplayedNavigation(); }));
    }

    /// <summary>
    /// A failing capture is logged, not thrown, so showing a page never fails because of history.
    /// The navigation buttons are updated either way.
    /// </summary>
    private void CaptureDisplayedNavigation()
    {
        try
        {
            var state = CaptureCurrentLibraryNavigationState();
            _navigationService.CaptureDisplayed(state);
            UiPerformanceTrace.Event(
                "NAV_STATE_CAPTURED",
                $"entry={_navigationService.Current?.Id} page={state.Page} media_id={state.MediaId} scroll={state.VerticalOffset:0.0}");
        }
        catch (Exception error) { UiPerformanceTrace.Event("NAV_RESTORE_FAILED", $"phase=capture error={error}"); }
        UpdateLibraryNavigationBackButton();
    }

    /// <summary>
    /// Returns early while any of the three buttons is unset. Back and forward are both disabled
    /// while a restore runs.
    /// </summary>
    private void UpdateLibraryNavigationBackButton()
    {
        if (LibraryDetailBackButton is null || LibraryDetailForwardButton is null || LibraryNavigationHistoryButton is null) return;
        LibraryDetailBackButton.Visibility = Visibility.Visible;
        LibraryDetailBackButton.IsEnabled = !_navigationService.IsRestoring && _navigationService.CanGoBack;
        LibraryDetailForwardButton.IsEnabled = !_navigationService.IsRestoring && _navigationService.CanGoForward;
        UpdateNavigationHistoryAvailability();
        SynchronizeNavigationHistoryMenu();
        UpdateLibraryNavigationActiveItem();
    }

    /// <summary>
    /// Marking the events handled keeps the clicks from bubbling further; the async void handlers
    /// await the shared history navigation.
    /// </summary>
    private async void LibraryDetailBackButton_OnClick(object sender, RoutedEventArgs e) { e.Handled = true; await NavigateHistoryAsync(-1); }
    private async void LibraryDetailForwardButton_OnClick(object sender, RoutedEventArgs e) { e.Handled = true; await NavigateHistoryAsync(1); }
    private void LibraryNavigationHistoryButton_OnClick(object sender, RoutedEventArgs e) { e.Handled = true; OpenNavigationHistoryMenu(); }

    /// <summary>
    /// direction moves back (-1) or forward (1). id picks a specific entry, and recentIdentity
    /// selects a recent destination through BeginRestoreRecent instead. Re-entry is ignored while
    /// closing or already restoring.
    /// </summary>
    private async Task NavigateHistoryAsync(int direction, Guid? id = null, NavigationDestinationKey? recentIdentity = null)
    {
        if (_isClosing || _navigationService.IsRestoring) return;
        // The page being left is saved first so its scroll offsets and selection are kept in its
        // entry.
        PushCurrentLibraryNavigationState();
        var target = recentIdentity is null ? _navigationService.BeginRestore(direction, id) : _navigationService.BeginRestoreRecent(recentIdentity);
        // A null target means the service has nothing to restore, for example no entry in that
        // direction.
        if (target is null) return;
        var interaction = UiPerformanceTrace.BeginInteraction("navigation.history", GetNavigationPerformanceScreen() ?? "unknown", $"entry={target.Id}");
        UpdateLibraryNavigationBackButton();
        try
        {
            var restored = await RestoreLibraryNavigationStateAsync(target.State);
            // The page actually shown after the replay is captured. It is rejected when the replay
            // returned false or the service refuses to commit it.
            var current = CaptureCurrentLibraryNavigationState();
            if (!restored || !_navigationService.CommitRestore(current)) _navigationService.RejectRestore(current);
            UiPerformanceTrace.Event("NAV_STATE_RESTORED", $"entry={_navigationService.Current?.Id} page={current.Page} valid={restored}");
        }
        catch (Exception error)
        {
            // On any exception the app falls back to the home page; if that throws as well, a
            // minimal home with an explanatory empty state is set up by hand.
            UiPerformanceTrace.Event("NAV_RESTORE_FAILED", $"entry={target.Id} error={error}");
            CancelNavigationScrollRestoration();
            try { ShowLibraryHomeContent(); }
            catch (Exception fallbackError)
            {
                UiPerformanceTrace.Event("NAV_RESTORE_FAILED", $"phase=home_fallback error={fallbackError}");
                _selectedMediaLibrary = null; _isLibraryPlaylistsVisible = false;
                LibraryMediaDetailsPanel.Visibility = LibraryPersonDetailsPanel.Visibility = LibraryPlaylistsPanel.Visibility = LibraryFolderItemsPanel.Visibility = Visibility.Collapsed;
                LibraryHomeSectionsScrollViewer.Visibility = LibraryContentEmptyState.Visibility = Visibility.Visible;
                LibraryContentTitleText.Text = LocalizationService.Get("Accueil"); LibraryNoMediaText.Text = LocalizationService.Get("Cette page n’a pas pu être restaurée."); LibraryNoMediaDescription.Text = LocalizationService.Get("Vous pouvez ouvrir une autre page depuis la Bibliothèque.");
            }
            // The failed restore is rejected with a plain Home state, matching what is now shown.
            _navigationService.RejectRestore(new LibraryNavigationState { Page = NavigationPage.Home });
            ShowToast("Cette page n’est plus disponible. Retour à l’Accueil.");
        }
        finally
        {
            // Runs in every outcome so the buttons reflect the end of the restore and the
            // performance interaction is closed.
            UpdateLibraryNavigationBackButton();
            UiPerformanceTrace.Reaction(interaction);
            UiPerformanceTrace.RenderAndInteractive(interaction, Dispatcher);
        }
    }

    private MediaLibraryData? NavigationLibrary(string key) => _navigationService.ResolveLibrary(key, _mediaLibraries);

    /// <summary>
    /// Rebuilds a saved page. It returns false when the target can no longer be shown: missing or
    /// invalid media, no person id, no unique playlist, an unknown library or a failed episode
    /// lookup. Each branch sets _boundScrollRestorationPoint to identify the page the scroll
    /// restore belongs to.
    /// </summary>
    private async Task<bool> RestoreLibraryNavigationStateAsync(LibraryNavigationState state)
    {
        switch (state.Page)
        {
            case NavigationPage.Person:
            {
                // Falls back to NavigationPath(state) when no detail path was stored; a null path
                // is looked up as an empty string.
                var path = state.DetailPath ?? NavigationPath(state);
                var metadata = _mediaRepository.LoadForFiles([path ?? ""]).GetValueOrDefault(path ?? "");
                // Person ids must be positive; 0 is what the capture stores for non-person pages.
                if (!IsValidNavigationMedia(path, metadata) || state.PersonId <= 0) return false;
                var personLibrary = path is null ? null : ResolveLibraryAncestor(path, _mediaLibraries);
                // The source media's details are shown first and the person panel is loaded over
                // them without being awaited.
                ShowLibraryMediaDetails(path ?? "", metadata);
                _ = ShowLibraryPersonDetailsAsync(RestorePersonTmdbId(state.PersonId), state.DetailPath ?? path ?? "", personLibrary);
                _boundScrollRestorationPoint = (NavigationPage.Person, state.DetailPath ?? path, null, null, null, null);
                break;
            }
            case NavigationPage.Home:
                ShowLibraryHomeContent();
                _boundScrollRestorationPoint = (NavigationPage.Home, null, null, null, null, null);
                break;
            case NavigationPage.Playlists:
                await ShowLibraryPlaylistsContentAsync();
                break;
            case NavigationPage.Playlist:
                // Exactly one playlist must match the id; none or duplicates make the restore
                // fail.
                if (_customPlaylists.Where(item => item.Id == state.PlaylistId).ToArray() is not [var playlist])
                    return false;
                // The media status filter goes back to its default rather than the saved one,
                // while sort key and direction come from the state.
                _customPlaylistMediaStatusKey = _customPlaylistMediaDefaultStatus;
                _customPlaylistSortKey = state.Sort ?? _customPlaylistSortKey;
                _customPlaylistSortDescending = state.Descending;
                _ = ShowFavoritesContent(playlist);
                if (LibraryFilterValueCombo is not null && state.FilterValue is not null)
                    LibraryFilterValueCombo.SelectedItem = state.FilterValue;
                _boundScrollRestorationPoint = (NavigationPage.Playlist, null, playlist.Id, null, null, null);
                break;
            // Applies only when the library key still resolves; otherwise the next case returns
            // false.
            case NavigationPage.Library when NavigationLibrary(state.LibraryKey) is { } library:
                _mediaLibraryLocalResultFilter = null;
                // A saved local genre replaces the result filter, so the combo's filter is removed
                // before the library opens.
                if (state.LocalGenre is not null && LibraryFilterValueCombo is not null) RemoveResultFilter(LibraryFilterValueCombo);
                // These fields are set before LibraryCard_OnClickAsync so the library renders with
                // the saved filter, sort and view; a missing filter becomes "all".
                _navigationLocalGenre = state.LocalGenre; _libraryDisplayFilterKey = state.Filter ?? "all"; _librarySortCriterionKey = state.Sort ?? CurrentLibrarySortKey(); _librarySortDescending = state.Descending; _libraryUsesGridView = state.GridView; _libraryGridColumns = state.Columns;
                _playlistDisplayMode = state.PlaylistView ?? _playlistDisplayMode;
                await LibraryCard_OnClickAsync(library);
                // The combo value is put back after the library has loaded, and only when no local
                // genre took its place.
                if (LibraryFilterValueCombo is not null && state.FilterValue is not null && state.LocalGenre is null) LibraryFilterValueCombo.SelectedItem = state.FilterValue;
                _boundScrollRestorationPoint = (NavigationPage.Library, null, library.FolderPath, null, null, null);
                break;
            case NavigationPage.Library: return false;
            // Season and Episode are restorable with a series id or a detail path, and Media needs
            // a detail path; everything else reaches default and fails.
            case NavigationPage.Season when state.SeriesId > 0:
            case NavigationPage.Episode when state.SeriesId > 0:
            case NavigationPage.Season or NavigationPage.Episode when state.DetailPath is not null:
            case NavigationPage.Media when state.DetailPath is not null:
            {
                var path = state.DetailPath ?? NavigationPath(state);
                var metadata = _mediaRepository.LoadForFiles([path ?? ""]).GetValueOrDefault(path ?? "");
                if (!IsValidNavigationMedia(path, metadata)) return false;
                var episodeLibrary = path is null ? null : ResolveLibraryAncestor(path, _mediaLibraries);
                // When ShowLibraryEpisodePage returns null, the plain detail page is shown the
                // same way as ShowLibraryMediaDetails, without queueing a capture.
                if (ShowLibraryEpisodePage(path ?? "", ref metadata, episodeLibrary) is null)
                {
                    _libraryDetailMetadata = metadata;
                    ShowLibraryMediaDetailsCore(path ?? "", metadata);
                    _libraryGenreRequestGeneration++;
                    UpdateLibraryGenrePresentation();
                }
                // The season defaults to 1 when neither state nor metadata has one. If the season
                // page cannot be restored, a Season target falls through to the Media binding
                // below, because the page is not Episode.
                if (state.Page == NavigationPage.Season && TryRestoreLibrarySeasonPage(state.SeasonNumber ?? metadata?.SeasonNumber ?? 1))
                {
                    _boundScrollRestorationPoint = (NavigationPage.Season, null, path, state.SeasonNumber ?? metadata.SeasonNumber, null, null);
                    break;
                }
                if (state.Page == NavigationPage.Episode)
                {
                    var seasonNumber = state.SeasonNumber ?? metadata?.SeasonNumber;
                    // An in-place episode restore is tried first and an async navigation second;
                    // only when both fail is the restore rejected.
                    if (!TryRestoreLibraryEpisodePage(seasonNumber, state.EpisodeNumber, state.SeriesId)
                        && !(await NavigateToEpisodeAsync(seasonNumber, state.EpisodeNumber, state.SeriesId, path)))
                        return false;
                    _boundScrollRestorationPoint = (NavigationPage.Episode, null, path, metadata?.SeasonNumber, state.EpisodeNumber, null);
                }
                else _boundScrollRestorationPoint = (NavigationPage.Media, null, path, null, null, null);
                break;
            }
            default:
                return false;
        }
        // Offsets are scheduled now and applied later against the bound restoration point.
        var scrollViewer = NavigationScrollViewer(state.Page);
        if (scrollViewer is not null)
        {
            ScheduleNavigationOffsetRestoration(scrollViewer, state.VerticalOffset, state.HorizontalOffset);
        }
        // Selection, the person filter and the text disclosures go back once the page has laid
        // out its cards.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
        // Reports failure if the window started closing during the layout wait.
        if (_isClosing) return false;
        if (state.Page == NavigationPage.Person) RestoreNavigationPersonPresentation(state);
        else if (state.Page is NavigationPage.Media or NavigationPage.Season or NavigationPage.Episode) _synopsisDisclosure.RestoreExpanded(state.SynopsisExpanded);
        // Selection is restored on every page kind, after the page-specific presentation.
        RestoreNavigationSelection(state);
        return true;
    }
}
