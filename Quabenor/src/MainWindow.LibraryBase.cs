/*
 * Restores a library page from saved navigation state and runs the recent-pages history popup. A
 * library restore uses the cached files when possible and otherwise reads them in the background,
 * then resets UI state and re-renders through the saved filters. Selection, person filters and
 * scroll offset are restored by separate methods. Scroll restoration stays pending on one viewer
 * and is retried as its content grows, until the target fits or the user scrolls. The history menu
 * is built once; its rows are rebuilt only while it is closed, except when pages expire while it
 * is open. A one-shot timer armed for the next expiry deadline, plus window activation, prunes
 * expired pages and re-arms itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Restores a library page from saved state. After the snapshot arrives, this switches
    /// `_selectedMediaLibrary`, the file caches and the panel visibility to the folder view, then
    /// re-renders through the restored filters.
    /// </summary>
    private async Task RestoreNavigationLibraryAsync(
        Models.MediaLibraryData library,
        Services.LibraryNavigationState state)
    {
        // Reuses the live file list and metadata only when this library is already selected and
        // cached. Otherwise the snapshot is read as scheduled SQL work at interaction priority.
        var snapshot = ReferenceEquals(_selectedMediaLibrary, library) &&
            _libraryFileCache.ContainsKey(library)
                ? (_libraryAllFiles, _libraryMetadataByFile)
                : await RunScheduled(
                    () => ReadLibraryNavigationSnapshot(library),
                    Services.BackgroundResource.Sql,
                    Services.BackgroundWorkPriority.Interaction);
        // The await can span a window close, so nothing is touched afterwards if closing began.
        if (_isClosing)
            return;
        // The library may have been removed while its snapshot was being read; the home content is
        // shown instead.
        if (!_mediaLibraries.Contains(library))
        {
            ShowLibraryHomeContent(false);
            return;
        }

        // Keeps the outgoing library's rendered state, except mid-batch, when its rendering is
        // only partial.
        if (_selectedMediaLibrary is not null &&
            !_libraryItemBatchRenderInProgress)
            CaptureLibraryRenderedSnapshot(_selectedMediaLibrary);
        ResetLibraryMediaSelection(true);
        HideLibraryMediaDetails();
        _selectedMediaLibrary = library;
        SetLibraryGenreState(library, NavigationGenre(state));
        _isLibraryPlaylistsVisible = false;
        // Bumps both generation counters and clears the batch flag before the new file set is
        // installed and rendered.
        _libraryRefreshGeneration++;
        _libraryRenderGeneration++;
        _libraryItemBatchRenderInProgress = false;
        // The same file list goes into the live field, the per-library cache and the preload
        // snapshot, so a later restore of this library takes the cached branch above.
        _libraryAllFiles = snapshot.Item1;
        _libraryFileCache[library] = snapshot.Item1;
        _libraryMetadataByFile = snapshot.Item2;
        _libraryPreloadSnapshots[library] = new(
            snapshot.Item1,
            snapshot.Item2,
            true);
        UpdateLibraryGenrePresentation();
        LibraryContentSubtitleText.Visibility = Visibility.Collapsed;
        LibraryPlaylistsPanel.Visibility = Visibility.Collapsed;
        LibraryHomeSectionsScrollViewer.Visibility = Visibility.Collapsed;
        LibraryFilterBar.Visibility = Visibility.Visible;
        LibraryFolderItemsPanel.Visibility = Visibility.Visible;
        SetLibraryPlaylistsHeaderControlsVisible(false);
        UpdateLibraryViewModeControls();
        UpdateLibraryNavigationActiveItem();
        RefreshAssociatedLibraryPlaylists();
        // Runs last, after the files and metadata of the new library have been assigned and the
        // folder panels made visible.
        RestoreNavigationLibraryFilters(state);
        // The availability summary is queued for the file list that was just installed.
        QueueLibraryAvailabilitySummary(library, snapshot.Item1);
    }

    /// <summary>
    /// Filter controls are set from the state before rendering, so the render sees the restored
    /// filters.
    /// </summary>
    private void RestoreNavigationLibraryFilters(
        Services.LibraryNavigationState state)
    {
        ApplyGlobalLibraryFilterControls(state);
        RenderFilteredLibraryItems();
    }

    private void RestoreNavigationPersonPresentation(
        Services.LibraryNavigationState state)
    {
        // Picks the combo item whose Tag equals the saved filter. It falls back to the first item,
        // or null when the combo is empty.
        LibraryPersonKnownForFilter.SelectedItem =
            LibraryPersonKnownForFilter.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(item => Equals(item.Tag, state.PersonFilter)) ??
            LibraryPersonKnownForFilter.Items.OfType<ComboBoxItem>()
                .FirstOrDefault();
        _biographyDisclosure.RestoreExpanded(state.BiographyExpanded);
    }

    /// <summary>
    /// Rebuilds the multi-selection from saved state. Only entries that still exist in the list
    /// chosen for the page come back.
    /// </summary>
    private void RestoreNavigationSelection(Services.LibraryNavigationState state)
    {
        ResetLibraryMediaSelection(true);
        // Playlist ids whose playlist no longer exists are dropped silently.
        foreach (var id in state.SelectedPlaylists.Where(id =>
                     _customPlaylists.Any(playlist => playlist.Id == id)))
            _librarySelectedPlaylists.Add(id);
        // Chooses the entries to match against. Playlist page uses the playlist's media. A Season
        // page with a number uses that season's episodes. Any saved folder-row selection uses the
        // series' seasons. Home uses the home list. Any other page uses the current display list.
        IReadOnlyList<LibrarySelectionEntry> visible =
            state.Page == Services.NavigationPage.Playlist
                ? BuildCustomPlaylistMediaSelectionEntries()
                : state.Page == Services.NavigationPage.Season &&
                  state.SeasonNumber is { } season
                    ? BuildLibraryEpisodeSelectionEntries(
                        state.SeriesId,
                        season)
                    : state.Selection.Any(item =>
                          item.Kind ==
                              Services.NavigationSelectionKind
                                  .LibraryFolderRow)
                        ? BuildLibrarySeasonSelectionEntries(state.SeriesId)
                        : state.Page == Services.NavigationPage.Home
                            ? _libraryHomeSelectableMediaInDisplayOrder
                            : _librarySelectableMediaInDisplayOrder;
        // Matches by path, ignoring case, and requires the same library identity. Unmatched
        // entries are skipped, and duplicate paths collapse into one key.
        foreach (var selected in state.Selection)
        {
            var item = visible.FirstOrDefault(value =>
                string.Equals(
                    value.Path,
                    selected.Path,
                    StringComparison.OrdinalIgnoreCase));
            if (item is not null &&
                _navigationService.GetLibraryIdentity(item.Library) ==
                    selected.LibraryKey)
                _librarySelectedMedia[item.Path] = item;
        }
        // Selection mode is on only if at least one media item or playlist survived the filtering.
        _librarySelectionModeActive =
            _librarySelectedMedia.Count > 0 ||
            _librarySelectedPlaylists.Count > 0;
        // The saved scope is kept only with an active selection; otherwise it is reset to empty.
        _librarySelectionScope = _librarySelectionModeActive
            ? state.SelectionScope
            : "";
        // Null when only playlists were restored.
        _librarySelectionContextLibrary = _librarySelectedMedia.Values
            .FirstOrDefault()?.Library;
        // Replaces the selectable list with the one used for matching, so later selection work
        // uses the same entries.
        _librarySelectableMediaInDisplayOrder = visible;
        UpdateLibrarySelectionPresentation();
        // Focuses the first visible card button whose tag resolves to the saved focused path.
        // Nothing happens if none matches.
        if (!string.IsNullOrEmpty(state.FocusedMediaPath))
            _loadedLibrarySelectionButtons
                .FirstOrDefault(button => button.IsVisible &&
                    TryResolveLibraryCardAction(
                        button.Tag,
                        out var path,
                        out _,
                        out _) &&
                    string.Equals(
                        path,
                        state.FocusedMediaPath,
                        StringComparison.OrdinalIgnoreCase))
                ?.Focus();
    }

    /// <summary>
    /// Cancels any earlier restoration first, so handlers are attached to at most one viewer. A
    /// page with no viewer leaves nothing pending.
    /// </summary>
    private void RestoreNavigationScroll(Services.LibraryNavigationState state)
    {
        CancelNavigationScrollRestoration();
        var viewer = NavigationScrollViewer(state.Page);
        if (viewer is null) return;
        _navigationPendingScroll = state;
        _navigationPendingScrollViewer = viewer;
        viewer.ScrollChanged += NavigationRestoreScroll_OnChanged;
        viewer.PreviewMouseWheel += NavigationRestoreScroll_OnUserWheel;
        viewer.PreviewMouseDown += NavigationRestoreScroll_OnUserInput;
        ApplyPendingNavigationScroll();
    }

    private void NavigationRestoreScroll_OnChanged(
        object sender,
        ScrollChangedEventArgs e)
    {
        // Re-applies only when the extent or viewport size changed. Offset-only changes, including
        // those caused by the scroll calls here, do not retrigger it.
        if (e.ExtentHeightChange != 0 || e.ExtentWidthChange != 0 ||
            e.ViewportHeightChange != 0 || e.ViewportWidthChange != 0)
            ApplyPendingNavigationScroll();
    }

    /// <summary>
    /// A wheel or mouse press by the user ends restoration so it never fights manual scrolling.
    /// </summary>
    private void NavigationRestoreScroll_OnUserWheel(object sender, MouseWheelEventArgs e) =>
        CancelNavigationScrollRestoration();

    private void NavigationRestoreScroll_OnUserInput(object sender, MouseButtonEventArgs e) =>
        CancelNavigationScrollRestoration();

    private void ApplyPendingNavigationScroll()
    {
        if (_navigationPendingScroll is not { } state ||
            _navigationPendingScrollViewer is not { } viewer)
            return;
        // Non-finite offsets become 0 and negative ones are raised to 0.
        var vertical = double.IsFinite(state.VerticalOffset)
            ? Math.Max(0d, state.VerticalOffset)
            : 0d;
        var horizontal = double.IsFinite(state.HorizontalOffset)
            ? Math.Max(0d, state.HorizontalOffset)
            : 0d;
        // Scrolls as far as the current content allows. Example: requested 1500 with
        // ScrollableHeight 900 scrolls to 900 and stays pending; when more items grow
        // ScrollableHeight to 1600, ScrollChanged re-applies 1500 and then cancels.
        viewer.ScrollToVerticalOffset(Math.Min(
            vertical,
            viewer.ScrollableHeight));
        viewer.ScrollToHorizontalOffset(Math.Min(
            horizontal,
            viewer.ScrollableWidth));
        Services.UiPerformanceTrace.Event(
            "NAV_SCROLL_RESTORED",
            $"page={state.Page} requested={vertical:0.0} available={viewer.ScrollableHeight:0.0}");
        // Restoration finishes only once both requested offsets fit within the scrollable range.
        if (viewer.ScrollableHeight >= vertical &&
            viewer.ScrollableWidth >= horizontal)
            CancelNavigationScrollRestoration();
    }

    /// <summary>
    /// With nothing pending, this only clears fields that are already null.
    /// </summary>
    private void CancelNavigationScrollRestoration()
    {
        if (_navigationPendingScrollViewer is { } viewer)
        {
            viewer.ScrollChanged -= NavigationRestoreScroll_OnChanged;
            viewer.PreviewMouseWheel -= NavigationRestoreScroll_OnUserWheel;
            viewer.PreviewMouseDown -= NavigationRestoreScroll_OnUserInput;
        }
        _navigationPendingScrollViewer = null;
        _navigationPendingScroll = null;
    }

    /// <summary>
    /// Ignored while closing or during a navigation restore. If pruning leaves no pages, the button
    /// state is refreshed instead of opening.
    /// </summary>
    private void OpenNavigationHistoryMenu()
    {
        if (_isClosing || _navigationService.IsRestoring) return;
        _navigationService.PruneExpiredRecentPages();
        if (_navigationService.Recent.Count == 0)
        {
            UpdateNavigationHistoryAvailability();
            return;
        }
        // A second click while the popup is in use closes it rather than reopening it.
        if (_navigationHistoryMenuInUse)
        {
            if (_navigationHistoryMenu is { IsOpen: true } openMenu)
                openMenu.IsOpen = false;
            return;
        }
        // The current page is pushed first so it appears among the recent entries.
        PushCurrentLibraryNavigationState();
        var menu = EnsureNavigationHistoryMenu();
        menu.MinWidth = 280d;
        // Width is capped at the window width minus 32, between 280 and 560. Example: ActualWidth
        // 500 gives 468, and 250 gives 280. Height works the same way: ActualHeight 600 gives 480.
        menu.MaxWidth = Math.Max(
            280d,
            Math.Min(560d, ActualWidth - 32d));
        menu.MaxHeight = Math.Max(
            200d,
            Math.Min(560d, ActualHeight - 120d));
        AutomationProperties.SetName(
            menu,
            Services.LocalizationService.Get("Historique"));
        // Runs before the in-use flag is set, so rows can still be rebuilt if the content version
        // changed.
        SynchronizeNavigationHistoryMenu();
        _navigationHistoryMenuInUse = true;
        // Registered with handledEventsToo so wheel input reaches the popup handler even when
        // something else handled it.
        AddHandler(PreviewMouseWheelEvent, new MouseWheelEventHandler(NavigationHistory_OnMouseWheel), true);
        LibraryNavigationHistoryButton.Unloaded += NavigationHistoryTarget_OnUnloaded;
        try
        {
            OpenContextMenu(menu, LibraryNavigationHistoryButton, PlacementMode.Bottom);
            // If the popup did not actually open, the close handler is run by hand to undo the
            // subscriptions above.
            if (!menu.IsOpen)
            {
                NavigationHistory_OnClosed(menu, new RoutedEventArgs());
            }
        }
        catch
        {
            // On failure the same cleanup runs before the exception is rethrown.
            if (menu.IsOpen) menu.IsOpen = false;
            NavigationHistory_OnClosed(menu, new RoutedEventArgs());
            throw;
        }
    }

    /// <summary>
    /// Created once and reused. The Opened handler scrolls back to the offset saved at the last
    /// close.
    /// </summary>
    private ContextMenu EnsureNavigationHistoryMenu()
    {
        if (_navigationHistoryMenu is not null) return _navigationHistoryMenu;
        var menu = CreateQuabenorContextMenu();
        menu.Style = (Style)FindResource("QuabenorHistoryMenuStyle");
        menu.AddHandler(PreviewMouseWheelEvent, new MouseWheelEventHandler(NavigationHistory_OnMouseWheel), true);
        menu.Opened += (_, _) => HistoryScrollViewer(menu)?.ScrollToVerticalOffset(_navigationHistoryVerticalOffset);
        menu.Closed += NavigationHistory_OnClosed;
        _navigationHistoryMenu = menu;
        return menu;
    }

    /// <summary>
    /// Null when the template is not applied or has no part with that name.
    /// </summary>
    private static ScrollViewer? HistoryScrollViewer(ContextMenu menu) =>
        menu.Template?.FindName("PART_HistoryScrollViewer", menu) as ScrollViewer;

    /// <summary>
    /// Rows are rebuilt only while the menu is not in use and the content version changed.
    /// Afterwards, the checked mark moves to the row of the active page.
    /// </summary>
    private void SynchronizeNavigationHistoryMenu()
    {
        var menu = _navigationHistoryMenu;
        if (menu is null) return;
        var recent = _navigationService.Recent;
        if (!_navigationHistoryMenuInUse &&
            _navigationHistoryContentVersion != _navigationService.RecentContentVersion)
        {
            SynchronizeNavigationHistoryRows(menu, recent);
            _navigationHistoryContentVersion = _navigationService.RecentContentVersion;
        }
        // Null when there is no active identity or it has no row.
        var active = _navigationService.ActiveRecentIdentity is { } identity
            ? _navigationHistoryItems.GetValueOrDefault(identity)
            : null;
        // Returns early when the active row is unchanged, so the trace event fires only on a real
        // change.
        if (ReferenceEquals(active, _navigationHistoryActiveItem)) return;
        if (_navigationHistoryActiveItem is { } previous)
        {
            previous.IsChecked = false;
            AutomationProperties.SetItemStatus(previous, "");
        }
        _navigationHistoryActiveItem = active;
        if (active is not null)
        {
            active.IsChecked = true;
            AutomationProperties.SetItemStatus(
                active,
                Services.LocalizationService.Get("Page active"));
        }
        Services.UiPerformanceTrace.Event(
            "NAV_HISTORY_ACTIVE_CHANGED",
            $"content_version={_navigationHistoryContentVersion}");
    }

    /// <summary>
    /// Home and Playlists use fixed localized names. Person titles lose the " — Acteur" suffix, and
    /// Season or Episode titles lose their number prefix, before being passed to localized formats.
    /// Example: Season 2 with title "Saison 2 — X" becomes FormatKey("Library.History.Season", 2,
    /// "X"). Any other title is returned unchanged.
    /// </summary>
    private static string GetNavigationHistoryDisplayTitle(
        Services.LibraryNavigationState state)
    {
        var title = state.Title;
        if (state.Page == Services.NavigationPage.Home)
            return Services.LocalizationService.Get("Accueil");
        if (state.Page == Services.NavigationPage.Playlists)
            return Services.LocalizationService.Get("Playlists");
        if (state.Page == Services.NavigationPage.Person &&
            title.EndsWith(" — Acteur", StringComparison.Ordinal))
            return Services.LocalizationService.FormatKey(
                "Library.History.Person",
                title[..^" — Acteur".Length]);
        if (state.Page == Services.NavigationPage.Season)
        {
            string prefix = $"Saison {state.SeasonNumber} — ";
            if (title.StartsWith(prefix, StringComparison.Ordinal))
                return Services.LocalizationService.FormatKey(
                    "Library.History.Season",
                    state.SeasonNumber,
                    title[prefix.Length..]);
        }
        if (state.Page == Services.NavigationPage.Episode)
        {
            string prefix = $"Épisode {state.EpisodeNumber} — ";
            if (title.StartsWith(prefix, StringComparison.Ordinal))
                return Services.LocalizationService.FormatKey(
                    "Library.History.Episode",
                    state.EpisodeNumber,
                    title[prefix.Length..]);
        }
        return title;
    }

    /// <summary>
    /// The destination identity comes from the clicked row's Tag; rows with another tag do nothing.
    /// </summary>
    private async void NavigationHistoryItem_OnClick(object sender, RoutedEventArgs args)
    {
        if (sender is not MenuItem item ||
            item.Tag is not Services.NavigationDestinationKey identity) return;
        await NavigateHistoryAsync(0, default, identity);
    }

    private void NavigationHistory_OnMouseWheel(object sender, MouseWheelEventArgs args)
    {
        // Both the window and the menu route wheel events here; the Handled check makes one notch
        // scroll once.
        if (args.Handled || _navigationHistoryMenu is not { IsOpen: true } menu) return;
        // Marked handled even when the list cannot scroll, so the wheel never reaches the page
        // behind the popup.
        args.Handled = true;
        if (HistoryScrollViewer(menu) is not { ScrollableHeight: > 0 } viewer ||
            SystemParameters.WheelScrollLines == 0) return;
        double itemHeight = menu.Items.OfType<MenuItem>().FirstOrDefault()?.ActualHeight ?? 0d;
        // A negative WheelScrollLines means page-wise scrolling, so one viewport per notch.
        // Otherwise the step is lines × the first row's height, with a minimum of 1. Example: 3
        // lines and 32-px rows give 96; Delta 120 moves up 96, clamped to the scrollable range.
        double step = SystemParameters.WheelScrollLines < 0
            ? viewer.ViewportHeight
            : SystemParameters.WheelScrollLines * Math.Max(1d, itemHeight);
        viewer.ScrollToVerticalOffset(Math.Clamp(
            viewer.VerticalOffset - (args.Delta / 120d * step), 0d, viewer.ScrollableHeight));
    }

    /// <summary>
    /// If the anchor button unloads while the popup is open, closing it lets the Closed handler
    /// clean up.
    /// </summary>
    private void NavigationHistoryTarget_OnUnloaded(object sender, RoutedEventArgs args)
    {
        if (_navigationHistoryMenu is { IsOpen: true } menu)
            menu.IsOpen = false;
    }

    private void NavigationHistory_OnClosed(object sender, RoutedEventArgs args)
    {
        // Ignores other menus and repeated closes after the in-use flag was cleared.
        if (sender is not ContextMenu closed ||
            !ReferenceEquals(_navigationHistoryMenu, closed) ||
            !_navigationHistoryMenuInUse) return;
        // Preserve the user's last position, release the event subscriptions
        // used only while this transient popup is open, and apply the row
        // changes deferred while it was in use.
        if (HistoryScrollViewer(closed) is { } viewer)
            _navigationHistoryVerticalOffset = viewer.VerticalOffset;
        // A new delegate instance removes the earlier one because delegates compare by target and
        // method.
        RemoveHandler(PreviewMouseWheelEvent, new MouseWheelEventHandler(NavigationHistory_OnMouseWheel));
        LibraryNavigationHistoryButton.Unloaded -= NavigationHistoryTarget_OnUnloaded;
        _navigationHistoryMenuInUse = false;
        // The deferred sync runs at ContextIdle, after the close completes, and is skipped if the
        // window is closing.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            if (!_isClosing)
                SynchronizeNavigationHistoryMenu();
        });
    }

    private void InitializeNavigationHistoryRetention()
    {
        // A single bounded timer observes the next deadline. App state remains
        // authoritative; the timer never constructs menu rows or starts polling.
        _navigationHistoryExpiryTimer = new(DispatcherPriority.Background, Dispatcher);
        // The tick, the service's change event and window activation all lead back to pruning and
        // rescheduling; Closed detaches them.
        _navigationHistoryExpiryTimer.Tick += NavigationHistoryExpiry_OnTick;
        _navigationService.RecentPagesChanged += NavigationRecentPages_OnChanged;
        Activated += NavigationHistory_OnActivated;
        Closed += (_, _) =>
        {
            _navigationHistoryExpiryTimer.Stop();
            _navigationService.RecentPagesChanged -= NavigationRecentPages_OnChanged;
            Activated -= NavigationHistory_OnActivated;
        };
        UpdateNavigationHistoryAvailability();
        ScheduleNavigationHistoryExpiry();
    }

    /// <summary>
    /// Works as a one-shot timer: it stops, prunes, then re-arms for the next deadline.
    /// </summary>
    private void NavigationHistoryExpiry_OnTick(object? sender, EventArgs args)
    {
        _navigationHistoryExpiryTimer?.Stop();
        if (_isClosing || _startupCloseRequested) return;
        _navigationService.PruneExpiredRecentPages();
        ScheduleNavigationHistoryExpiry();
    }

    private void NavigationHistory_OnActivated(object? sender, EventArgs args)
    {
        // The application may have been inactive for a long period without
        // the timer observing the deadline. Normalize lazily as soon as the
        // window is activated.
        if (_isClosing || _startupCloseRequested) return;
        _navigationService.PruneExpiredRecentPages();
        ScheduleNavigationHistoryExpiry();
    }

    /// <summary>
    /// The timer stays stopped when closing or when no page has a deadline.
    /// </summary>
    private void ScheduleNavigationHistoryExpiry()
    {
        var timer = _navigationHistoryExpiryTimer;
        if (timer is null) return;
        timer.Stop();
        if (_isClosing || _startupCloseRequested ||
            _navigationService.NextRecentExpirationUtc is not { } deadline)
            return;
        // Round up by a millisecond so equality with the deadline cannot
        // cause a zero-length wake immediately after an early tick.
        var delay = deadline - DateTime.UtcNow + TimeSpan.FromMilliseconds(1);
        // Clamped to 1 ms–1 day. A past deadline fires after 1 ms; a deadline 3 days away fires
        // after 1 day, and the tick then only reschedules.
        timer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(
            delay.TotalMilliseconds,
            1d,
            TimeSpan.FromDays(1).TotalMilliseconds));
        timer.Start();
    }

    /// <summary>
    /// `VerifyAccess` throws if this is raised off the UI thread.
    /// </summary>
    private void NavigationRecentPages_OnChanged(
        IReadOnlyList<Services.NavigationDestinationKey> expired)
    {
        if (_isClosing || _startupCloseRequested) return;
        VerifyAccess();
        UpdateNavigationHistoryAvailability();
        // While the popup is open, expired pages are removed from it in place. The existing row
        // order is kept and newer pages are not added until the menu closes.
        if (expired.Count > 0 &&
            _navigationHistoryMenuInUse &&
            _navigationHistoryMenu is { IsOpen: true } menu)
        {
            var remaining = _navigationService.Recent.ToDictionary(
                page => page.Identity);
            var rows = menu.Items.OfType<MenuItem>()
                .Select(item => item.Tag is
                    Services.NavigationDestinationKey identity
                        ? remaining.GetValueOrDefault(identity)
                        : null)
                .OfType<Services.RecentNavigationPage>()
                .ToArray();
            SynchronizeNavigationHistoryRows(menu, rows);
        }

        // Then updates the active mark and re-arms the timer for the new earliest deadline.
        SynchronizeNavigationHistoryMenu();
        ScheduleNavigationHistoryExpiry();
    }

    private void UpdateNavigationHistoryAvailability()
    {
        var button = LibraryNavigationHistoryButton;
        if (button is null) return;
        bool has = _navigationService.Recent.Count > 0;
        // The button is enabled only with pages present and no restore running. The tooltip
        // depends only on whether pages exist.
        bool canOpenNow = has && !_navigationService.IsRestoring;
        // SIGNATURE VISUELLE ACTIVE : l'historique est actif lorsqu'il
        // contient réellement des pages. Son activation visuelle repose sur
        // l'accent global de l'en-tête; il ne représente donc pas la page
        // affichée ni un bouton pressé.
        // Intentionally NOT a pressed state: normal hover/pointer feedback must
        // remain available, consistent with the neighbouring navigation buttons.
        button.IsEnabled = canOpenNow;
        button.SetResourceReference(
            Control.ForegroundProperty,
            canOpenNow ? "IconAccentBrush" : "ButtonDisabledForeground");
        button.ToolTip = Services.LocalizationService.Get(
            has ? "Historique" : "Aucun historique récent");
        // An open popup is closed once the history becomes empty.
        if (!has &&
            _navigationHistoryMenu is { IsOpen: true } menu)
            menu.IsOpen = false;
    }

    /// <summary>
    /// A missing value shows as "?". The same detail line goes to both the UI trace and the player
    /// diagnostic log.
    /// </summary>
    private void TracePlayerMediaIdentity(string reason, string nativePath)
    {
        string detail =
            $"reason={reason} native={nativePath ?? "?"} " +
            $"model={_currentMedia?.Location ?? "?"} " +
            $"context={_currentPlaybackContext?.FilePath ?? "?"} " +
            $"title={NowPlayingTitle.Text} pending_index={_enhancedPendingAutoAdvanceIndex} " +
            $"queued={_enhancedQueuedInMpvLocation ?? "?"} " +
            $"season={_currentPlaybackContext?.SeasonNumber} episode={_currentPlaybackContext?.EpisodeNumber}";
        Services.UiPerformanceTrace.Event("MPV_PLAYER_IDENTITY", detail);
        Services.PlayerDiagnosticLog.Enqueue(false, "MPV_PLAYER_IDENTITY " + detail);
    }

}
