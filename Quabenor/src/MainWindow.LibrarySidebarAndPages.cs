/*
 * Drives the library window's sidebar, its Home and Playlists pages and the mini player's seek and
 * volume sliders. The sidebar buttons skip their work while navigation is being restored, push the
 * current navigation state, then switch pages through the Show…Core methods. Those methods reset
 * the shared selection, generation counters and panel visibility before rebuilding the page. Home
 * rebuilds from retained sections, the last rendered sections or a restored snapshot, and
 * otherwise queues a preload or reload. New playlists go through a journal entry that is started,
 * applied, saved and completed, or rolled back if any step throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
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
using DragEventArgs = System.Windows.DragEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace FusePlayer;

public partial class MainWindow : Window
{
        /// <summary>
        /// Repaints the custom seek surface on every value change, including programmatic ones. The
        /// time labels, though, only follow the slider while the user drags it.
        /// </summary>
        private void LibraryMiniPlayerSeekSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateLibraryMiniPlayerSeekSurface();

        // Skips value changes the code makes itself, changes made outside a user drag, and media
        // whose length is not yet known or is zero.
        if (_isUpdatingLibraryMiniPlayerSeek || !_isLibraryMiniPlayerSeeking || _mediaPlayer.Length <= 0)
            return;

        // Maps the slider position onto the media length. For example, a value of 250 with a
        // Maximum of 1000 and a length of 120000 gives a target of 30000.
        var target = (long)Math.Round(e.NewValue / LibraryMiniPlayerSeekSlider!.Maximum * _mediaPlayer.Length);
        LibraryMiniPlayerElapsedText!.Text = FormatTime(target, _showTimelineMilliseconds);
        // In total-duration mode the right label shows the whole length with no sign. Otherwise it
        // shows the time left, floored at zero and prefixed with "-": 120000 - 30000 gives "-"
        // followed by the formatted 90000.
        var remaining = _showTotalDuration ? _mediaPlayer.Length : Math.Max(0L, _mediaPlayer.Length - target);
        LibraryMiniPlayerRemainingText!.Text = (_showTotalDuration ? string.Empty : "-") + FormatTime(remaining, _showTimelineMilliseconds);
    }

    private void LibraryMiniPlayerSeekSurface_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateLibraryMiniPlayerSeekSurface();
    }

    /// <summary>
    /// Lays out the track, buffered fill, progress fill and thumb on the seek canvas from the
    /// slider value and the player's buffered time. It does nothing until every part exists and the
    /// surface has a positive width.
    /// </summary>
    private void UpdateLibraryMiniPlayerSeekSurface()
    {
        if (LibraryMiniPlayerSeekSurface is null ||
            LibraryMiniPlayerSeekTrackBackground is null ||
            LibraryMiniPlayerSeekBufferedFill is null ||
            LibraryMiniPlayerSeekProgressFill is null ||
            LibraryMiniPlayerSeekThumb is null ||
            LibraryMiniPlayerSeekSlider is null)
        {
            return;
        }

        var surfaceWidth = LibraryMiniPlayerSeekSurface.ActualWidth;
        if (surfaceWidth <= 0)
            return;

        // The fills span the surface width minus one thumb width, so the thumb never overhangs the
        // right edge at 100%.
        var fillWidth = Math.Max(0d, surfaceWidth - MiniPlayerSeekThumbSize);
        var length = Math.Max(0L, _mediaPlayer.Length);
        // A Maximum of zero or less gives zero progress instead of dividing by zero. Ratios
        // outside 0–1 are clamped.
        var progress = LibraryMiniPlayerSeekSlider.Maximum > 0
            ? Math.Clamp(LibraryMiniPlayerSeekSlider.Value / LibraryMiniPlayerSeekSlider.Maximum, 0d, 1d)
            : 0d;
        // The buffered ratio is clamped to at least the progress ratio, so the buffered fill is
        // never shorter than the played fill. For example, a length of 100000, a time of 20000 and
        // a buffered time of 50000 give a progress of 0.2 and a buffered ratio of 0.5.
        var maxTime = Math.Max(_mediaPlayer.Time, _mediaPlayer.BufferedTime);
        var buffered = length > 0
            ? Math.Clamp(maxTime / (double)length, progress, 1d)
            : progress;

        LibraryMiniPlayerSeekTrackBackground.Width = fillWidth;
        Canvas.SetLeft(LibraryMiniPlayerSeekTrackBackground, MiniPlayerSeekTrackHorizontalInset);
        Canvas.SetLeft(LibraryMiniPlayerSeekBufferedFill, MiniPlayerSeekTrackHorizontalInset);
        Canvas.SetLeft(LibraryMiniPlayerSeekProgressFill, MiniPlayerSeekTrackHorizontalInset);
        LibraryMiniPlayerSeekBufferedFill.Width = Math.Round(fillWidth * buffered);
        LibraryMiniPlayerSeekProgressFill.Width = Math.Round(fillWidth * progress);
        // The inset terms cancel, so the thumb's left edge sits at fillWidth × progress, clamped
        // between 0 and the surface width minus the thumb size, then rounded.
        Canvas.SetLeft(
            LibraryMiniPlayerSeekThumb,
            Math.Round(Math.Clamp(
                MiniPlayerSeekTrackHorizontalInset + (fillWidth * progress) - MiniPlayerSeekTrackHorizontalInset,
                0d,
                Math.Max(0d, surfaceWidth - MiniPlayerSeekThumbSize))));
    }

    private void LibraryMiniPlayerVolumeSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isUpdatingLibraryMiniPlayerVolume || VolumeSlider is null)
            return;

        // The mini volume slider, like the bar's compact, inline and popup sliders, drives the main
        // VolumeSlider, clamped to its range. The guard stops echoes while the mini slider is
        // being synced.
        VolumeSlider.Value = Math.Clamp(e.NewValue, VolumeSlider.Minimum, VolumeSlider.Maximum);
    }

    /// <summary>
    /// Highlights exactly one sidebar entry with the accent brush. Home is active only when no
    /// library is selected. Playlists is active whenever the playlists page shows. A library label
    /// is active only on the library view, matched by reference to the selected library instance.
    /// </summary>
    private void UpdateLibraryNavigationActiveItem()
    {
        var inactive = ThemeService.Brush("TextPrimaryShade023");
        var active = ThemeService.Brush("IconAccentBrush");
        var homeActive = _isLibraryHomeVisible && !_isLibraryPlaylistsVisible && _selectedMediaLibrary is null;
        var playlistsActive = _isLibraryHomeVisible && _isLibraryPlaylistsVisible;
        var activeLibrary = _isLibraryHomeVisible && !_isLibraryPlaylistsVisible ? _selectedMediaLibrary : null;

        if (LibraryHomeNavigationText is not null)
            LibraryHomeNavigationText.Foreground = homeActive ? active : inactive;

        if (LibraryPlaylistsNavigationText is not null)
            LibraryPlaylistsNavigationText.Foreground = playlistsActive ? active : inactive;

        foreach (var (library, label) in _libraryNavigationNameLabels)
            label.Foreground = ReferenceEquals(activeLibrary, library) ? active : inactive;
    }

    /// <summary>
    /// Does nothing while navigation history is being restored. Otherwise it saves the current
    /// state before switching, so Back returns to the page the user left.
    /// </summary>
    private void LibraryHomeButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_navigationService.IsRestoring)
            return;

        var operation = UiPerformanceTrace.BeginInteraction(
            "home.open",
            GetNavigationPerformanceScreen() ?? "unknown");
        PushCurrentLibraryNavigationState();
        ActivateLibraryHomePage(false);
        UiPerformanceTrace.Reaction(operation);
        UiPerformanceTrace.RenderAndInteractive(operation, Dispatcher);
    }

    /// <summary>
    /// With no current media the page is entered through EnterLibraryHome. When media is loaded
    /// only the home content is shown. In both cases the Back button is updated afterwards.
    /// </summary>
    private void ActivateLibraryHomePage(bool prepareInitialLayout = false)
    {
        UiPerformanceTrace.Event("HOME_INIT_START", $"hidden_navigation={_hideLibraryHomeNavigation} " +
            $"current_media={_currentMedia != null}");

        if (_currentMedia is null)
            EnterLibraryHome(false, prepareInitialLayout);
        else
            ShowLibraryHomeContent(prepareInitialLayout);

        UpdateLibraryNavigationBackButton();
    }

    /// <summary>
    /// Uses the same order as the Home button: the restore guard, then pushing the current state,
    /// then the switch. EnterLibraryHome is called only when no media is loaded, before the
    /// playlists content replaces the page.
    /// </summary>
    private void LibraryPlaylistsButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_navigationService.IsRestoring)
            return;

        var operation = UiPerformanceTrace.BeginInteraction(
            "playlists.open",
            GetNavigationPerformanceScreen() ?? "unknown");
        PushCurrentLibraryNavigationState();
        if (_currentMedia is null)
            EnterLibraryHome(false, false);

        ShowLibraryPlaylistsContent();
        UpdateLibraryNavigationBackButton();
        UiPerformanceTrace.Reaction(operation);
        UiPerformanceTrace.RenderAndInteractive(operation, Dispatcher);
    }

    /// <summary>
    /// Stops silently if the dialog is cancelled, if the playlist-access check refuses, or if the
    /// journalled creation fails. That last case has already shown its own message. The cards and
    /// library are refreshed only after a successful save.
    /// </summary>
    private void LibraryPlaylistsCreateButton_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = ShowPlaylistCreationDialog();
        if (dialog is null)
            return;

        var playlist = CreateCustomPlaylistData(dialog);
        if (!EnsurePlaylistAccessibleWhenMainNavigationIsHidden(playlist))
            return;

        if (!CreatePlaylistWithJournal(playlist))
            return;
        RefreshLibraryPlaylistsCards();
        RefreshLibraryAfterPlaylistChange();
        ShowToast(LocalizationService.Get("Playlist créée."));
    }

    /// <summary>
    /// Passing an existing playlist pre-fills the dialog. The dialog is raised above the video when
    /// it loads and every time it is activated. The method returns null unless the modal result is
    /// exactly true.
    /// </summary>
    private PlaylistCreationDialog? ShowPlaylistCreationDialog(CustomPlaylistData? playlist = null)
    {
        var dialog = new PlaylistCreationDialog(_mediaLibraries, playlist);
        dialog.Loaded += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
        dialog.Activated += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
        return ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this)) != true ? null : dialog;
    }

    /// <summary>
    /// Builds the playlist from the dialog's choices with a new 32-hex-digit id, the "N" GUID
    /// format. The creation and modification times are the same instant.
    /// </summary>
    private CustomPlaylistData CreateCustomPlaylistData(
        PlaylistCreationDialog dialog,
        IEnumerable<string>? initialLocations = null)
    {
        var createdUtc = DateTime.UtcNow;
        var playlist = new CustomPlaylistData
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = dialog.PlaylistName,
            LibraryName = dialog.SelectedLibraryName,
            ShowInLibrary = dialog.ShowInLibrary,
            CustomImagePath = dialog.CustomImagePath,
            Kind = dialog.PlaylistKind,
            SmartRules = dialog.SmartRules,
            CreatedUtc = createdUtc,
            ModifiedUtc = createdUtc,
        };

        // Smart playlists take their contents from rules, so they are never seeded with explicit
        // locations.
        if (playlist.Kind != "SmartPlaylist")
            AddLocationsToCustomPlaylist(playlist, initialLocations ?? Array.Empty<string>(), createdUtc);

        return playlist;
    }

    /// <summary>
    /// Follows a fixed order: record a journal entry holding a clone of the playlist, start it, add
    /// the playlist to the service, save the session, then complete the entry. A failed save is
    /// turned into an IOException so that it goes through the same rollback as any other exception.
    /// </summary>
    private bool CreatePlaylistWithJournal(CustomPlaylistData playlist)
    {
        QuabenorJournalEntry? operation = null;
        try
        {
            operation = _operationJournal.Create(
                "PlaylistCreate",
                $"Playlist « {playlist.Name} » créée",
                playlist.Id,
                null,
                CloneCustomPlaylist(playlist),
                null,
                true,
                null);
            _operationJournal.Start(operation.Id);
            _playlistService.Add(playlist);
            if (!PersistSession(false, false))
                throw new IOException("La nouvelle playlist n’a pas pu être enregistrée.");
            _operationJournal.Complete(operation.Id, true);
            if (playlist.Kind == "SmartPlaylist")
                UiPerformanceTrace.Event("SMART_PLAYLIST_CREATED",
                    $"id={playlist.Id} rules={playlist.SmartRules?.Rules.Count ?? 0}");
            ShowLatestOperation(operation.Id);
            return true;
        }
        catch (Exception ex)
        {
            // Rollback removes the playlist again and tries to save that state. If the save
            // succeeds the entry is marked failed. If it fails too, the entry is flagged as
            // needing recovery. When the journal entry itself could not be created, there is
            // nothing to mark.
            _playlistService.Remove(playlist);
            if (operation is not null)
            {
                if (PersistSession(false, false))
                    _operationJournal.Fail(operation.Id, ex);
                else
                    _operationJournal.RequireRecovery(operation.Id, ex.ToString());
            }
            QuabenorMessageBox.Show(DialogOwnerWindow, ex.Message, "Création de playlist", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Merges new locations into a non-smart playlist and rewrites both MediaItems and MediaPaths
    /// so the two stay in step. The smart-playlist catalog is invalidated because playlist contents
    /// feed it.
    /// </summary>
    private void AddLocationsToCustomPlaylist(CustomPlaylistData playlist, IEnumerable<string> locations, DateTime? timestamp = null)
    {
        if (playlist.Kind == "SmartPlaylist")
            return;

        _smartPlaylistService.InvalidateCatalog();
        // Existing items are re-normalized and unusable paths are dropped. Items with an unset
        // AddedUtc are stamped with the current time.
        var currentItems = GetCustomPlaylistMediaItems(playlist)
            .Where(item => IsUsablePlaylistLocation(item.Path))
            .Select(item => new CustomPlaylistMediaData
            {
                Path = NormalizeMediaLocationArgument(item.Path),
                AddedUtc = item.AddedUtc == default ? DateTime.UtcNow : item.AddedUtc,
            })
            .ToList();
        // Duplicates are detected ignoring case, both against existing items and among the
        // incoming locations. An incoming path already in the playlist is skipped.
        var existingPaths = currentItems.Select(item => item.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var addedUtc = timestamp ?? DateTime.UtcNow;
        foreach (var location in locations.Select(NormalizeMediaLocationArgument).Where(IsUsablePlaylistLocation).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!existingPaths.Add(location))
                continue;

            // Offsetting each new item by the current count in ticks gives it a distinct,
            // increasing time that keeps insertion order. With three existing items, two new ones
            // get the base time plus 3 and plus 4 ticks.
            currentItems.Add(new CustomPlaylistMediaData
            {
                Path = location,
                AddedUtc = addedUtc.AddTicks(currentItems.Count),
            });
        }

        playlist.MediaItems = currentItems;
        playlist.MediaPaths = currentItems.Select(item => item.Path).ToList();
        playlist.ModifiedUtc = DateTime.UtcNow;
    }

    private void LibrarySidebarToggleButton_OnClick(object sender, RoutedEventArgs e)
    {
        _isLibrarySidebarCollapsed = !_isLibrarySidebarCollapsed;
        ApplyLibrarySidebarState();
    }

    /// <summary>
    /// Applies the collapsed or expanded sidebar layout. The column is 64 or 236 wide, the header
    /// column 152 or 236, and the text labels are hidden when collapsed. The folder list is rebuilt
    /// at the end.
    /// </summary>
    private void ApplyLibrarySidebarState()
    {
        var collapsed = _isLibrarySidebarCollapsed;

        if (LibrarySidebarColumn is not null)
            LibrarySidebarColumn.Width = new GridLength(collapsed ? 64d : 236d);

        if (LibraryHeaderSidebarColumn is not null)
            LibraryHeaderSidebarColumn.Width = new GridLength(collapsed ? 152d : 236d);

        if (LibrarySidebarContentGrid is not null)
            LibrarySidebarContentGrid.Margin = collapsed
                ? new Thickness(12, 24, 12, 24)
                : new Thickness(16, 24, 16, 24);
        UpdateLibrarySidebarScrollbarVisibility();
        UpdateLibrarySidebarNavigationVisibility();

        if (LibraryBrandButton is not null)
        {
            LibraryBrandButton.Visibility = Visibility.Visible;
            LibraryBrandButton.Width = collapsed ? 54 : 120;
            LibraryBrandButton.FontSize = collapsed ? 20 : 24;
            LibraryBrandButton.HorizontalAlignment = collapsed ? HorizontalAlignment.Left : HorizontalAlignment.Center;
            LibraryBrandButton.Margin = collapsed ? new Thickness(53, 0, 0, 0) : new Thickness(0);
        }

        if (LibrarySidebarToggleButton is not null)
        {
            LibrarySidebarToggleButton.Width = 38;
            LibrarySidebarToggleButton.Height = 38;
            LibrarySidebarToggleButton.FontSize = collapsed ? 18 : 20;
            LibrarySidebarToggleButton.HorizontalAlignment = HorizontalAlignment.Left;
            LibrarySidebarToggleButton.Margin = collapsed
                ? new Thickness(12, 0, 0, 0)
                : new Thickness(16, 0, 0, 0);
            LibrarySidebarToggleButton.ToolTip = LocalizationService.Get(collapsed ? "Déployer la bibliothèque" : "Réduire la bibliothèque");
        }

        UpdateLibraryNavigationBackButton();

        var visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        if (LibrarySidebarHeadingText is not null)
            LibrarySidebarHeadingText.Visibility = visibility;

        if (LibraryHomeNavigationText is not null)
            LibraryHomeNavigationText.Visibility = visibility;

        if (LibraryPlaylistsNavigationText is not null)
            LibraryPlaylistsNavigationText.Visibility = visibility;

        if (AddLibraryFolderText is not null)
            AddLibraryFolderText.Visibility = visibility;

        // The empty-library hint appears only when the sidebar is expanded and no media library
        // exists.
        if (LibraryNoFoldersText is not null)
            LibraryNoFoldersText.Visibility = collapsed || _mediaLibraries.Count > 0 ? Visibility.Collapsed : Visibility.Visible;

        if (LibraryNoFoldersDescription is not null)
            LibraryNoFoldersDescription.Visibility = collapsed || _mediaLibraries.Count > 0 ? Visibility.Collapsed : Visibility.Visible;

        RefreshLibraryFolders();
    }

    /// <summary>
    /// The scroll bar is hidden when the sidebar is collapsed or the setting hides it, and is
    /// automatic otherwise. The attached property is set on the panel, and ApplyTemplate builds the
    /// template so the inner ScrollViewer can be found and set directly as well.
    /// </summary>
    private void UpdateLibrarySidebarScrollbarVisibility()
    {
        if (LibraryLibrariesPanel is null)
            return;

        ScrollViewer.SetVerticalScrollBarVisibility(
            LibraryLibrariesPanel,
            _isLibrarySidebarCollapsed || _hideLibrarySidebarScrollbar
                ? ScrollBarVisibility.Hidden
                : ScrollBarVisibility.Auto);

        LibraryLibrariesPanel.ApplyTemplate();
        var scrollViewer = FindScrollViewer(LibraryLibrariesPanel);
        if (scrollViewer is not null)
            scrollViewer.VerticalScrollBarVisibility = _isLibrarySidebarCollapsed || _hideLibrarySidebarScrollbar
                ? ScrollBarVisibility.Hidden
                : ScrollBarVisibility.Auto;
    }

    private void UpdateLibrarySidebarNavigationVisibility()
    {
        if (LibraryHomeNavigationButton is not null)
            LibraryHomeNavigationButton.Visibility = _hideLibraryHomeNavigation ? Visibility.Collapsed : Visibility.Visible;

        if (LibraryPlaylistsNavigationButton is not null)
            LibraryPlaylistsNavigationButton.Visibility = _hideLibraryPlaylistsNavigation ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// A degraded startup renders only the fallback home content and skips everything below.
    /// </summary>
    private void ShowLibraryHomeContentCore(bool prepareInitialLayout = false)
    {
        if (_startupHomeDegraded)
        {
            RenderDegradedHomeContent();
            return;
        }

        // Advances the home activation generation and resets the first-render flag and the
        // per-open state and reload counters.
        _libraryHomeActivationGeneration++;
        _libraryHomeFirstRenderReported = false;
        _libraryHomeValidStateCount = 0;
        _libraryHomeReloadAttemptsSinceHomeOpen = 0;
        UiPerformanceTrace.Event("HOME_OPEN", $"returning_from_player={_currentMedia != null} " +
            $"rendered_sections={LibraryHomeSectionsPanel?.Children.Count ?? 0}");

        _isLibraryPlaylistsVisible = false;
        RestoreNormalPlaylistSortIfSmart();
        _selectedCustomPlaylist = null;
        SetLibraryPlaylistsHeaderControlsVisible(false);
        if (LibraryViewModeControlsPanel is not null)
            LibraryViewModeControlsPanel.Visibility = Visibility.Visible;
        SetLibraryViewModeButtonsVisible(false);
        if (LibraryPlaylistsPanel is not null)
            LibraryPlaylistsPanel.Visibility = Visibility.Collapsed;

        // The selected library's rendered state is captured before the selection is cleared
        // further down. No capture is taken while an item batch is still rendering.
        if (_selectedMediaLibrary is not null && !_libraryItemBatchRenderInProgress)
            CaptureLibraryRenderedSnapshot(_selectedMediaLibrary);

        ResetLibraryMediaSelection(true);
        _libraryHomeSelectableMediaInDisplayOrder.Clear();
        HideLibraryMediaDetails();
        _selectedMediaLibrary = null;
        UpdateLibraryNavigationActiveItem();
        RefreshAssociatedLibraryPlaylists();
        _libraryRefreshGeneration++;
        _libraryRenderGeneration++;
        QueueLibraryPresentationPersistence();
        if (LibraryContentTitleText is not null)
            LibraryContentTitleText.Text = LocalizationService.Get("Accueil");
        if (LibraryContentSubtitleText is not null)
        {
            LibraryContentSubtitleText.Text = LocalizationService.Get("Sélectionnez une médiathèque à gauche pour afficher son contenu.");
            LibraryContentSubtitleText.Visibility = Visibility.Visible;
        }
        if (LibraryFilterBar is not null)
            LibraryFilterBar.Visibility = Visibility.Collapsed;

        // The file list and metadata map are replaced with empty ones. The new map keeps
        // case-insensitive keys.
        _libraryAllFiles = Array.Empty<string>();
        _libraryMetadataByFile = new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
        if (LibraryNoMediaText is not null)
        {
            LibraryNoMediaText.Text = LocalizationService.Get("Aucun média n’a été ajouté");
            LibraryNoMediaDescription.Text = LocalizationService.Get("Ajoutez une médiathèque à gauche pour retrouver ici vos films, séries et autres médias.");
        }

        if (LibraryFolderItemsPanel is not null)
        {
            _libraryVirtualRows.Clear();
            LibraryFolderItemsPanel.Visibility = Visibility.Collapsed;
        }

        UpdateLibrarySizeControlForCurrentView();
        if (LibraryHomeSectionsScrollViewer is not null)
            LibraryHomeSectionsScrollViewer.Visibility = Visibility.Visible;

        UiPerformanceTrace.Event("HOME_VIEWMODEL_CREATED", $"libraries={_mediaLibraries.Count} " +
            $"known_media={GetKnownLibraryHomeMediaCount()}");

        // Forces a layout pass so the section viewer has real sizes before anything is rendered
        // into it.
        if (prepareInitialLayout)
        {
            AppShell.UpdateLayout();
            LibraryHomeSectionsScrollViewer?.UpdateLayout();
        }

        // Records whether the home snapshots are still waiting for an authoritative preload.
        // During startup preparation the method stops here, before any sections are rendered or
        // refreshes queued.
        _libraryHomeSnapshotAwaitingAuthoritativePreload = !AreLibraryHomeSnapshotsAuthoritative();
        if (_applicationStartupPreparing && !_applicationStartupReady)
            return;

        // A full section refresh runs only when the targeted watch-state refresh reports false,
        // changes are still pending, and the snapshots are authoritative.
        if (!TryRefreshLibraryHomeWatchState(false) &&
            _homeViewModel.HasPendingWatchChanges &&
            AreLibraryHomeSnapshotsAuthoritative())
        {
            RefreshLibraryHomeSections("watch_state");
        }

        // Home content is kept from, in order: the sections already in the panel, the last
        // rendered sections, and then a restored snapshot. A pending card layout also counts as
        // having sections.
        var hasSections = LibraryHomeSectionsPanel?.Children.Count > 0;
        if (!hasSections)
        {
            var lastSections = _libraryHomeLastRenderedSections;
            if (lastSections is { Length: > 0 })
            {
                RenderLibraryHomeSections(lastSections, false);
                hasSections = LibraryHomeSectionsPanel?.Children.Count > 0 || _libraryHomeCardLayoutPending;
            }
        }

        if (!hasSections)
            hasSections = TryRestoreLibraryHomeSnapshot() &&
                (LibraryHomeSectionsPanel?.Children.Count > 0 || _libraryHomeCardLayoutPending);

        UiPerformanceTrace.Event("HOME_CACHE_STATE", $"retained={hasSections} known_media={GetKnownLibraryHomeMediaCount()} " +
            $"authoritative={!_libraryHomeSnapshotAwaitingAuthoritativePreload}");

        // With sections, the empty state is set for content. If emptiness must be verified, a
        // loading state is shown and a preload is queued. A reload is queued only when no preload
        // task is still running. Otherwise the empty state is shown.
        if (hasSections)
        {
            UpdateLibraryHomeEmptyState(true);
        }
        else if (ShouldVerifyLibraryHomeEmptyState())
        {
            ShowLibraryHomeLoadingState();
            QueueLibraryStartupPreload();
            if (_libraryStartupPreloadTask is null || _libraryStartupPreloadTask.IsCompleted)
                QueueLibraryHomeReload("home_open_without_sections");
            else
                UiPerformanceTrace.Event("HOME_CACHE_STATE", "waiting_for_local_preload=true retained=false");
        }
        else
        {
            UpdateLibraryHomeEmptyState(false);
        }

        // Every opening that gets past the startup check queues a section refresh and a card
        // resize, whichever branch ran above.
        QueueLibraryHomeSectionsRefresh(true, "home_open");
        QueueLibraryHomeCardResize("home_open");
    }

    /// <summary>
    /// Switches the library area to the playlist overview. It clears the library and playlist
    /// selection, copies the library grid column count to the playlist grid, and shows the overview
    /// panel while hiding the details, home sections and folder items.
    /// </summary>
    private void ShowLibraryPlaylistsContentCore()
    {
        _isLibraryPlaylistsVisible = true;
        SetLibraryViewModeButtonsVisible(true);
        RestoreNormalPlaylistSortIfSmart();
        _selectedCustomPlaylist = null;
        _playlistGridColumns = _libraryGridColumns;
        // Advancing the home refresh generation and clearing the queued flag detaches any home
        // refresh pending from the previous page.
        _libraryHomeRefreshGeneration++;
        _libraryHomeRefreshQueued = false;
        ResetLibraryMediaSelection(true);
        _libraryHomeSelectableMediaInDisplayOrder.Clear();
        HideLibraryMediaDetails();
        _selectedMediaLibrary = null;
        UpdateLibraryNavigationActiveItem();
        RefreshAssociatedLibraryPlaylists();
        _libraryRefreshGeneration++;
        _libraryRenderGeneration++;
        QueueLibraryPresentationPersistence();
        if (LibraryContentTitleText is not null)
            LibraryContentTitleText.Text = LocalizationService.Get("Playlists");
        if (LibraryContentSubtitleText is not null)
            LibraryContentSubtitleText.Visibility = Visibility.Collapsed;
        if (LibraryFilterBar is not null)
            LibraryFilterBar.Visibility = Visibility.Collapsed;
        if (LibraryViewModeControlsPanel is not null)
            LibraryViewModeControlsPanel.Visibility = Visibility.Visible;
        if (LibraryGridViewButton is not null)
            LibraryGridViewButton.Margin = new Thickness(5, 0, 17, 0);
        SetLibraryPlaylistsHeaderControlsVisible(true);
        if (LibraryPlaylistFilterBar is not null)
            LibraryPlaylistFilterBar.Visibility = Visibility.Visible;
        if (LibraryPlaylistOverviewFilterControls is not null)
            LibraryPlaylistOverviewFilterControls.Visibility = Visibility.Visible;
        if (LibraryPlaylistDetailsFilterControls is not null)
            LibraryPlaylistDetailsFilterControls.Visibility = Visibility.Collapsed;
        UpdatePlaylistOverviewSortControls();
        if (LibrarySelectionActionBar is not null)
            LibrarySelectionActionBar.Visibility = Visibility.Collapsed;
        if (LibraryFolderItemsPanel is not null)
        {
            _libraryVirtualRows.Clear();
            LibraryFolderItemsPanel.Visibility = Visibility.Collapsed;
        }

        if (LibraryHomeSectionsScrollViewer is not null)
            LibraryHomeSectionsScrollViewer.Visibility = Visibility.Collapsed;
        if (LibraryContentEmptyState is not null)
            LibraryContentEmptyState.Visibility = Visibility.Collapsed;
        if (LibraryPlaylistsPanel is not null)
            LibraryPlaylistsPanel.Visibility = Visibility.Visible;
        if (LibraryPlaylistsOverviewPanel is not null)
            LibraryPlaylistsOverviewPanel.Visibility = Visibility.Visible;
        if (LibraryPlaylistDetailsPanel is not null)
            LibraryPlaylistDetailsPanel.Visibility = Visibility.Collapsed;
        UpdatePlaylistDisplayControls(false);
        RefreshLibraryPlaylistsCards();

        // Runs a second pass once layout has loaded, to align the create button with the search
        // box and rebuild the cards at their final size. It does nothing if the window is closing,
        // the user has left the playlists page, or a playlist was opened in the meantime.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (_isClosing ||
                !_isLibraryPlaylistsVisible ||
                _selectedCustomPlaylist is not null)
            {
                return;
            }

            AlignPlaylistCreateButtonWithSearch();
            LibraryPlaylistsCardsScrollViewer?.UpdateLayout();
            RefreshLibraryPlaylistsCards();
        }));
        UpdateLibraryNavigationBackButton();
    }
}
