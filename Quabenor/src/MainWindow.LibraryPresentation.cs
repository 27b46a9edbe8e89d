/*
 * Handles the library screens of the main window: opening global search hits, deferring the search
 * popup, mouse-wheel scrolling, list/grid toggles and the column slider, UI performance traces for
 * detail pages, and the paused TMDB synchronization record used by the task center. Many callbacks
 * are queued on the Dispatcher and capture a generation counter or a "queued" flag. When they run,
 * they compare that value with the current field and return if a newer request has replaced them.
 * The pending and active manual synchronization records live in fields and are written with
 * PersistSession. When a flush fails, those fields are set back to their previous values and an
 * IOException is thrown, so memory and the saved session stay in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Event handlers must return void, so this is async void. Everything after the awaited file
    /// load runs later, when the window state may have changed.
    /// </summary>
    private async void GlobalSearchResultButton_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not Button { Tag: GlobalLibrarySearchResult result })
            return;

        // Only hits that carry a file match rank are checked on disk. A missing file shows a toast
        // and forces a new search instead of reopening the cached popup.
        if (result.FileMatchRank.HasValue && !File.Exists(result.Path))
        {
            ShowToast("Ce fichier n’est plus accessible à cet emplacement.");
            ScheduleGlobalSearchPresentation(true);
            return;
        }

        // The navigation state is pushed before the popup closes and the library changes, so going
        // back returns to the view the search was started from.
        PushCurrentLibraryNavigationState();
        CloseGlobalSearchResults();
        if (LibrarySearchTextBox != null)
            LibrarySearchTextBox.Clear();
        if (!_isLibraryHomeVisible)
            EnterLibraryHome(false, false);

        // When switching libraries, the outgoing one is only snapshotted if no batch render is
        // running, so an unfinished item list is not saved as its snapshot.
        if (!ReferenceEquals(_selectedMediaLibrary, result.Library))
        {
            if (_selectedMediaLibrary != null && !_libraryItemBatchRenderInProgress)
                CaptureLibraryRenderedSnapshot(_selectedMediaLibrary);
            // Raising the render generation marks any batch render for the previous library as
            // stale. The in-progress flag is reset along with it.
            _libraryRenderGeneration++;
            _libraryItemBatchRenderInProgress = false;
            _selectedMediaLibrary = result.Library;
            UpdateLibraryNavigationActiveItem();
            SetLibraryViewModeButtonsVisible(true);
            UpdateLibrarySizeControlForCurrentView();
            // The files are loaded only when no saved snapshot of the target library can be
            // restored.
            if (!TryRestoreLibraryRenderedSnapshot(result.Library))
                await LoadSelectedLibraryFilesAsync(result.Library, false);
        }

        // After the await, the window may be closing or another library may have been selected. In
        // both cases the details are not shown.
        if (_isClosing || !ReferenceEquals(_selectedMediaLibrary, result.Library))
            return;

        // Metadata already cached for this path is used in preference to the copy carried by the
        // search result.
        var metadata = result.Metadata;
        if (_libraryMetadataByFile.TryGetValue(result.Path, out var cachedMetadata))
            metadata = cachedMetadata;
        ShowLibraryMediaDetails(result.Path, metadata);
        // The version selector is refreshed only for file hits, and only if the details panel
        // really shows this path. The paths are compared case-insensitively.
        if (result.FileMatchRank.HasValue &&
            string.Equals(_libraryDetailMediaPath, result.Path, StringComparison.OrdinalIgnoreCase))
            RefreshLibraryMovieVersionSelector(
                result.Path,
                IsSeriesMedia(_libraryDetailMetadata, result.Library),
                true);
        QueueLibraryPresentationPersistence();
    }

    /// <summary>
    /// Both generation counters are raised, so presentation callbacks queued earlier see a changed
    /// value and return. The running search token is then cancelled and the popup hidden.
    /// </summary>
    private void CloseGlobalSearchResults()
    {
        _globalSearchPresentationGeneration++;
        _globalSearchGeneration++;
        _globalSearchCancellation?.Cancel();
        if (GlobalSearchResultsPopup != null)
            GlobalSearchResultsPopup.IsOpen = false;
    }

    private void LibrarySearchTextBox_OnGotFocus(object sender, RoutedEventArgs e)
    {
        ScheduleGlobalSearchPresentation(false);
    }

    private void LibrarySearchTextBox_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ScheduleGlobalSearchPresentation(false);
    }

    /// <summary>
    /// Work is deferred to ContextIdle priority, after the focus or click that triggered it has
    /// been processed. The trimmed query and a new presentation generation are captured for the
    /// callback to check.
    /// </summary>
    private void ScheduleGlobalSearchPresentation(bool forceRequery)
    {
        if (LibrarySearchTextBox == null || string.IsNullOrWhiteSpace(LibrarySearchTextBox.Text))
            return;

        var query = LibrarySearchTextBox.Text.Trim();
        var presentationGeneration = ++_globalSearchPresentationGeneration;
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
        {
            // The callback gives up if the window is closing, a newer schedule or close happened,
            // or the text changed since scheduling. The text check is ordinal, so a change of case
            // alone also cancels.
            if (_isClosing ||
                presentationGeneration != _globalSearchPresentationGeneration ||
                LibrarySearchTextBox == null ||
                !string.Equals(LibrarySearchTextBox.Text.Trim(), query, StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(query))
                return;

            // The old popup is reopened without searching when both the rendered query and the
            // rendered filter key still match, unless forceRequery asks for a new search.
            if (!forceRequery &&
                GlobalSearchResultsPopup != null &&
                string.Equals(_globalSearchRenderedQuery, query, StringComparison.Ordinal) &&
                string.Equals(_globalSearchRenderedFilterKey, _globalSearchFilterKey, StringComparison.OrdinalIgnoreCase))
            {
                GlobalSearchResultsPopup.IsOpen = true;
                return;
            }

            QueueGlobalSearch(query);
        }));
    }

    /// <summary>
    /// Scrolls by the raw wheel delta in pixels, clamped to [0, ScrollableHeight]. For example, an
    /// offset of 50 with Delta 120 gives -70, which is clamped to 0. The event is marked handled so
    /// no other scrolling applies.
    /// </summary>
    private void LibraryHomeSectionsScrollViewer_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer || e.Delta == 0)
            return;

        var offset = Math.Clamp(scrollViewer.VerticalOffset - e.Delta, 0.0, scrollViewer.ScrollableHeight);
        scrollViewer.ScrollToVerticalOffset(offset);
        e.Handled = true;
    }

    /// <summary>
    /// Returns the screen name used in performance traces, checking the innermost overlay first:
    /// person, episodes, media detail, playlists, then the library name or "home". Returns null
    /// when the library home is hidden.
    /// </summary>
    private string GetNavigationPerformanceScreen()
    {
        if (!_isLibraryHomeVisible)
            return null;
        if (LibraryPersonDetailsPanel?.Visibility == Visibility.Visible)
            return "actor";
        if (_librarySeriesEpisodesPageVisible)
            return "episodes";
        if (LibraryMediaDetailsPanel?.Visibility == Visibility.Visible)
            return "media_detail";
        if (_isLibraryPlaylistsVisible)
            return _selectedCustomPlaylist != null ? "playlist_detail" : "playlists";
        return _selectedMediaLibrary?.Name ?? "home";
    }

    /// <summary>
    /// Does nothing unless tracing is enabled. It stores the start time, scope and both callbacks
    /// in fields, so later readiness checks report against the same detail opening.
    /// </summary>
    private void TraceLibraryDetailOpen(
        string scope,
        string identity,
        Func<bool> isCurrent,
        Func<bool> areThreeDotsReady)
    {
        if (!Services.UiPerformanceTrace.IsEnabled)
            return;

        // A later detail opening raises this generation again. Callbacks from this opening then
        // see a mismatch and log nothing.
        var generation = ++_detailOpenTraceGeneration;
        var started = Services.UiPerformanceTrace.Start();
        _detailOpenTraceStarted = started;
        _detailOpenTraceScope = scope;
        _detailOpenTraceIsCurrent = isCurrent;
        _detailOpenTraceReadyCheck = areThreeDotsReady;
        _detailOpenFirstRenderLogged = false;
        _detailThreeDotsReadyLogged = false;
        Services.UiPerformanceTrace.Event("DETAIL_OPEN_START", $"scope={scope} identity={identity}");
        Services.UiPerformanceTrace.Event("DETAIL_OPEN", $"scope={scope} identity={identity}");

        // Runs at Render priority to log the first render. It then queues a second check at the
        // lower Input priority, which runs after that render pass.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (generation != _detailOpenTraceGeneration || !isCurrent())
                return;
            _detailOpenFirstRenderLogged = true;
            Services.UiPerformanceTrace.Event(
                "DETAIL_FIRST_RENDER",
                $"scope={scope} elapsed_ms={Services.UiPerformanceTrace.Elapsed(started):F1}");
            Services.UiPerformanceTrace.Event(
                "THREE_DOTS_RENDERED",
                $"scope={scope} elapsed_ms={Services.UiPerformanceTrace.Elapsed(started):F1} " +
                $"visible={areThreeDotsReady()}");
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (generation != _detailOpenTraceGeneration || !isCurrent())
                    return;
                // If the menus are not ready yet, PENDING is logged. READY can still be logged
                // later by ScheduleDetailThreeDotsReadyCheck.
                if (!TraceDetailThreeDotsReady(generation))
                    Services.UiPerformanceTrace.Event(
                        "THREE_DOTS_PENDING",
                        $"scope={scope} elapsed_ms={Services.UiPerformanceTrace.Elapsed(started):F1}");
            }), DispatcherPriority.Input);
        }), DispatcherPriority.Render);
    }

    /// <summary>
    /// Returns true only when the first render was logged for this generation and both stored
    /// callbacks return true. THREE_DOTS_READY is logged at most once per opening.
    /// </summary>
    private bool TraceDetailThreeDotsReady(int generation)
    {
        if (generation != _detailOpenTraceGeneration ||
            !_detailOpenFirstRenderLogged ||
            _detailOpenTraceIsCurrent?.Invoke() != true ||
            _detailOpenTraceReadyCheck?.Invoke() != true)
            return false;

        if (!_detailThreeDotsReadyLogged)
        {
            _detailThreeDotsReadyLogged = true;
            Services.UiPerformanceTrace.Event(
                "THREE_DOTS_READY",
                $"scope={_detailOpenTraceScope} " +
                $"elapsed_ms={Services.UiPerformanceTrace.Elapsed(_detailOpenTraceStarted):F1}");
        }
        return true;
    }

    /// <summary>
    /// Captures the current generation, so a check queued before a newer detail opening does
    /// nothing once that opening has started.
    /// </summary>
    private void ScheduleDetailThreeDotsReadyCheck()
    {
        if (!Services.UiPerformanceTrace.IsEnabled || _detailThreeDotsReadyLogged)
            return;
        var generation = _detailOpenTraceGeneration;
        Dispatcher.BeginInvoke(new Action(() => TraceDetailThreeDotsReady(generation)),
                               DispatcherPriority.Input);
    }

    /// <summary>
    /// Each click gets the next sequence id, so the events logged later for the menu can be matched
    /// to this click.
    /// </summary>
    private ThreeDotsMenuTrace TraceThreeDotsClick(string scope)
    {
        var trace = new ThreeDotsMenuTrace(++_threeDotsClickSequence, scope,
                                           Services.UiPerformanceTrace.Start());
        Services.UiPerformanceTrace.Event("THREE_DOTS_CLICK", $"id={trace.Id} scope={scope}");
        return trace;
    }

    /// <summary>
    /// Only width changes larger than 0.01 queue a card resize. Changes in height alone are
    /// ignored.
    /// </summary>
    private void LibraryHomeSectionsScrollViewer_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < 0.01)
            return;
        QueueLibraryHomeCardResize("home_host_size");
    }

    /// <summary>
    /// Applies to one of three targets, in this order: custom playlist contents, the playlist
    /// overview, then library items. The custom playlist is always refreshed; the other two return
    /// early when list view is already active.
    /// </summary>
    private void LibraryListViewButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_isLibraryPlaylistsVisible && _selectedCustomPlaylist != null)
        {
            _customPlaylistMediaDisplayMode = "list";
            UpdateCustomPlaylistMediaViewControls();
            RefreshCustomPlaylistMediaCards();
            return;
        }

        if (_isLibraryPlaylistsVisible)
        {
            if (!_playlistUsesGridView)
                return;
            _playlistUsesGridView = false;
            _playlistDisplayMode = "list";
            UpdatePlaylistDisplayControls(refresh: true);
            QueueLibraryPresentationPersistence();
            return;
        }

        if (!_libraryUsesGridView)
            return;
        _libraryUsesGridView = false;
        UpdateLibraryViewModeControls();
        RefreshLibraryMediaItemsForView();
        QueueLibraryPresentationPersistence();
    }

    /// <summary>
    /// Mirrors the list handler: a custom playlist always refreshes, while the playlist overview
    /// and library items return early when grid view is already active.
    /// </summary>
    private void LibraryGridViewButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_isLibraryPlaylistsVisible && _selectedCustomPlaylist != null)
        {
            _customPlaylistMediaDisplayMode = "grid";
            UpdateCustomPlaylistMediaViewControls();
            RefreshCustomPlaylistMediaCards();
            return;
        }

        if (_isLibraryPlaylistsVisible)
        {
            if (_playlistUsesGridView)
                return;
            _playlistUsesGridView = true;
            _playlistDisplayMode = "grid";
            UpdatePlaylistDisplayControls(refresh: true);
            QueueLibraryPresentationPersistence();
            return;
        }

        if (_libraryUsesGridView)
            return;
        _libraryUsesGridView = true;
        UpdateLibraryViewModeControls();
        RefreshLibraryMediaItemsForView();
        QueueLibraryPresentationPersistence();
    }

    private void LibraryCardSizeSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Skipped while the size control is being set from code, so programmatic updates do not
        // feed back into it.
        if (_isUpdatingLibrarySizeControl)
            return;

        // The value is rounded and then clamped to at least 4 columns. For example, 3.6 gives 4
        // and 7.4 gives 7.
        var columns = Math.Clamp(
            (int)Math.Round(e.NewValue),
            4,
            LibraryGridColumnsMaximum);
        if (LibraryCardSizeText != null)
            LibraryCardSizeText.Text = columns.ToString(CultureInfo.InvariantCulture);

        // Custom playlists share _libraryGridColumns with the library. Their cards are only
        // redrawn when not in list mode.
        if (_isLibraryPlaylistsVisible && _selectedCustomPlaylist != null)
        {
            _libraryGridColumns = columns;
            if (_customPlaylistMediaDisplayMode != "list")
                RefreshCustomPlaylistMediaCards();
            QueueLibraryPresentationPersistence();
            return;
        }

        if (_isLibraryPlaylistsVisible)
        {
            // The playlist overview stores the count for playlists and also copies it to the
            // library setting.
            _playlistGridColumns = columns;
            _libraryGridColumns = columns;
            if (_playlistUsesGridView)
                RefreshLibraryPlaylistsCards();
            QueueLibraryPresentationPersistence();
            return;
        }

        if (_isLibraryHomeVisible && _selectedMediaLibrary == null)
        {
            _libraryGridColumns = columns;
            QueueLibraryHomeCardResize("home_columns_changed");
            QueueLibraryPresentationPersistence();
            return;
        }

        if (_libraryUsesGridView)
        {
            // The card paths from the current virtual rows are read before the column count
            // changes. They are then passed back to SetLibraryVirtualItems so the items are laid
            // out again with the new count.
            var sourcePaths = _libraryVirtualRows.SelectMany(row => row.Cards)
                                                 .Select(card => card.Path)
                                                 .ToArray();
            _libraryGridColumns = columns;
            if (sourcePaths.Length > 0)
            {
                // The duplicate context is on when the status filter resolves to the "Doublons"
                // key, compared case-insensitively.
                var duplicateFilter = string.Equals(
                    ResolveLibraryFilterKey(LibraryStatusFilterCombo?.SelectedItem as string,
                                            LibraryStatusFilterKeys),
                    "Doublons",
                    StringComparison.OrdinalIgnoreCase);
                SetLibraryVirtualItems(sourcePaths, duplicateContext: duplicateFilter);
            }
            else
            {
                ApplyLibraryPosterCardSize(_libraryGridColumns);
            }
        }
        else
        {
            // In list view the slider has no effect on size: the list always uses the fixed
            // percentage.
            _libraryListSizePercent = FixedLibraryListSizePercent;
            ApplyLibraryListItemSize(FixedLibraryListSizePercent);
        }

        QueueLibraryPresentationPersistence();
    }

    private void LibraryFolderItemsPanel_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only grid view with a positive width resizes the poster cards.
        if (!_libraryUsesGridView || e.NewSize.Width <= 0)
            return;
        ApplyLibraryPosterCardSize(_libraryGridColumns);
        ScheduleLibraryGridLayoutSynchronization();
    }

    /// <summary>
    /// The flag allows at most one queued sync at a time. It is cleared inside the callback before
    /// the rechecks, so later requests can queue again. Loaded priority lets layout finish first.
    /// </summary>
    private void ScheduleLibraryGridLayoutSynchronization()
    {
        if (!_libraryUsesGridView || LibraryFolderItemsPanel == null ||
            _isClosing || _libraryGridLayoutSynchronizationQueued)
            return;

        _libraryGridLayoutSynchronizationQueued = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _libraryGridLayoutSynchronizationQueued = false;
            if (!_libraryUsesGridView || LibraryFolderItemsPanel == null || _isClosing)
                return;
            UpdateLibrarySizeControlForCurrentView();
        }), DispatcherPriority.Loaded);
    }

    private void LibraryFolderItemsPanel_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!_libraryUsesGridView || sender is not DependencyObject source)
            return;

        var scrollViewer = FindScrollViewer(source);
        if (scrollViewer == null || scrollViewer.ScrollableHeight <= 0)
            return;

        // Grid view scrolls a fixed step per wheel event, whatever the Delta size. The step
        // shrinks as columns grow, with a floor of 28: 6 columns gives 64-12=52, while 20 columns
        // gives 24, raised to 28.
        var lineHeight = Math.Max(28, 64 - (_libraryGridColumns * 2.0));
        var direction = e.Delta > 0 ? -1.0 : 1.0;
        scrollViewer.ScrollToVerticalOffset(Math.Clamp(
            scrollViewer.VerticalOffset + (direction * lineHeight),
            0,
            scrollViewer.ScrollableHeight));
        e.Handled = true;
    }

    private void LibraryHorizontalScrollViewer_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Wheel input over the horizontal rows is passed to the detail page's vertical scroller.
        ScrollLibraryDetailsVertically(LibraryMediaDetailsScrollViewer, e);
    }

    private void LibraryPersonKnownForScrollViewer_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        ScrollLibraryDetailsVertically(LibraryPersonDetailsScrollViewer, e);
    }

    /// <summary>
    /// Scrolls 64 pixels per 120 units of delta, so a Delta of -240 moves down 128. With no
    /// scrollable range the event is left unhandled.
    /// </summary>
    private static void ScrollLibraryDetailsVertically(ScrollViewer scrollViewer, MouseWheelEventArgs e)
    {
        if (scrollViewer == null || scrollViewer.ScrollableHeight <= 0)
            return;

        var lineHeight = 64.0 * (Math.Abs(e.Delta) / 120.0);
        var direction = e.Delta > 0 ? -1.0 : 1.0;
        scrollViewer.ScrollToVerticalOffset(Math.Clamp(
            scrollViewer.VerticalOffset + (direction * lineHeight),
            0,
            scrollViewer.ScrollableHeight));
        e.Handled = true;
    }

    /// <summary>
    /// Copies the folder and file lists with ToList, so later edits to the library do not change
    /// the saved record. Null lists become empty lists.
    /// </summary>
    private static PendingLibrarySynchronizationData CreatePendingLibrarySynchronization(MediaLibraryData library)
    {
        return new PendingLibrarySynchronizationData
        {
            LibraryName = library.Name,
            Type = library.Type,
            Language = library.Language,
            Folders = (library.Folders ?? new List<string>()).ToList(),
            Files = (library.Files ?? new List<string>()).ToList(),
            StartedUtc = DateTime.UtcNow
        };
    }

    private PendingLibrarySynchronizationData CreatePendingAllLibrariesSynchronization()
    {
        // The record for all libraries has AllLibraries set and an empty name. FindPendingLibrary
        // is not used for it.
        return new PendingLibrarySynchronizationData
        {
            AllLibraries = true,
            LibraryName = string.Empty,
            StartedUtc = DateTime.UtcNow
        };
    }

    private static string SynchronizationTaskId(MediaLibraryData library) =>
        "tmdb-sync:" + LibraryIndexStore.GetLibraryKey(library);

    /// <summary>
    /// Task ids are "tmdb-sync:all" for all libraries, "tmdb-sync:missing" when the library cannot
    /// be found, and otherwise one id per library key. CancelSynchronizationFromTaskCenter matches
    /// against these same ids.
    /// </summary>
    private static string SynchronizationTaskId(
        PendingLibrarySynchronizationData pending,
        MediaLibraryData library) => pending.AllLibraries
            ? "tmdb-sync:all"
            : library == null
                ? "tmdb-sync:missing"
                : SynchronizationTaskId(library);

    /// <summary>
    /// The resume flag is set before the checkpoint is saved, so the saved copy includes it. If
    /// saving fails, both flags are reset and an IOException is thrown; otherwise the sync is
    /// cancelled without rollback.
    /// </summary>
    private void PauseSynchronizationFromTaskCenter()
    {
        if (!_tmdbSynchronizationInProgress)
            return;
        _taskCenterPauseRequested = true;
        if (_activeManualLibrarySynchronization != null)
            _activeManualLibrarySynchronization.ResumeAfterRestart = true;
        if (!PreserveActiveManualSynchronization())
        {
            _taskCenterPauseRequested = false;
            if (_activeManualLibrarySynchronization != null)
                _activeManualLibrarySynchronization.ResumeAfterRestart = false;
            throw new IOException("Le checkpoint de reprise ne peut pas être enregistré.");
        }
        RequestTmdbSynchronizationCancellation(rollback: false);
    }

    private static void ReportSynchronizationTaskProgress(
        BackgroundTaskScheduler.OperationHandle? task,
        string text,
        string libraryName = null) => task?.ReportSynchronization(text, libraryName);

    /// <summary>
    /// Copies the active record into the pending slot and flushes the session at once. If the flush
    /// fails, the previous pending value is put back. Returns false when no manual sync is active.
    /// </summary>
    private bool PreserveActiveManualSynchronization()
    {
        if (_activeManualLibrarySynchronization == null)
            return false;
        var previous = _pendingLibrarySynchronization;
        _pendingLibrarySynchronization = ClonePendingLibrarySynchronization(_activeManualLibrarySynchronization);
        if (PersistSession(flushImmediately: true))
            return true;
        _pendingLibrarySynchronization = previous;
        return false;
    }

    private void ClearActiveManualSynchronization()
    {
        // While closing, the records are left in place rather than cleared.
        if (_isClosing)
            return;
        _activeManualLibrarySynchronization = null;
        _pendingLibrarySynchronization = null;
        PersistSession();
    }

    /// <summary>
    /// An exact match requires the same name, type and language, plus the same folder and file
    /// lists in the same order; all comparisons ignore case. Otherwise a library is used only if it
    /// is the only one with that name. If several or none share the name, the result is null.
    /// </summary>
    private MediaLibraryData FindPendingLibrary(PendingLibrarySynchronizationData pending)
    {
        var exact = _mediaLibraries.FirstOrDefault(library =>
            string.Equals(library.Name, pending.LibraryName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(library.Type, pending.Type, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(library.Language, pending.Language, StringComparison.OrdinalIgnoreCase) &&
            (library.Folders ?? new List<string>()).SequenceEqual(
                pending.Folders ?? new List<string>(), StringComparer.OrdinalIgnoreCase) &&
            (library.Files ?? new List<string>()).SequenceEqual(
                pending.Files ?? new List<string>(), StringComparer.OrdinalIgnoreCase));
        if (exact != null)
            return exact;
        var candidates = _mediaLibraries.Where(library =>
            string.Equals(library.Name, pending.LibraryName, StringComparison.OrdinalIgnoreCase)).ToArray();
        return candidates.Length == 1 ? candidates[0] : null;
    }

    private void QueuePendingLibrarySynchronizationPrompt()
    {
        // The flag is set before queueing, so the prompt is queued at most once. It runs at
        // ApplicationIdle priority.
        if (_pendingSynchronizationPromptShown || _pendingLibrarySynchronization == null || _isClosing)
            return;
        _pendingSynchronizationPromptShown = true;
        _ = Dispatcher.BeginInvoke(new Action(ShowPendingLibrarySynchronizationPrompt), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Returns the first blocking reason in this fixed order, as text shown to the user. Null means
    /// the pending synchronization may run now.
    /// </summary>
    private string PendingSynchronizationBlockReason()
    {
        if (_isClosing) return "Fermeture de Quabenor";
        if (HasActiveVideoPlayback) return "Lecture en cours";
        if (_startupWindowPresentationPending) return "Initialisation de l’Accueil";
        if (!_safeMode.IsEnabled(SafeModeComponent.Synchronization))
            return "Synchronisation suspendue en mode sans échec";
        if (_tmdbSynchronizationInProgress || _incrementalSynchronizationTaskRunning ||
            _incrementalSynchronizationDispatchPending)
            return "Une synchronisation est déjà en cours";
        if (QuabenorBackupService.IsBusy || _preOperationBackupInProgress)
            return "Sauvegarde ou restauration en cours";
        if (_modalDialogDepth > 0 || _settingsDialogOpening) return "Une fenêtre de configuration est ouverte";
        if (!_tmdbMetadataService.IsConfigured) return "Configuration TMDB requise avant la reprise";
        return null;
    }

    private bool HasSynchronizationCheckpoint(MediaLibraryData library)
    {
        var key = LibraryIndexStore.GetLibraryKey(library);
        // Each checkpoint store is identified by the library key together with the library name.
        var store = new TmdbSyncCheckpointStore(key, library.Name);
        return store.HasPersistedCheckpoint();
    }

    /// <summary>
    /// Blocking conditions are checked when the queued callback runs, not when it is queued. A
    /// blocked task is deferred with its reason, and a task no longer pending is dropped.
    /// </summary>
    private void QueueSynchronizationTaskExecution(string id, Action action)
    {
        if (_isClosing || Dispatcher.HasShutdownStarted)
            return;
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_isClosing || !_backgroundTaskScheduler.IsOperationPending(id))
                return;
            var blockReason = PendingSynchronizationBlockReason();
            if (blockReason != null)
            {
                _backgroundTaskScheduler.DeferTaskExecution(id, blockReason);
                return;
            }
            action();
        }), DispatcherPriority.Background);
    }

    /// <summary>
    /// Runs on the background scheduler with the Sql resource. Any stops at the first library that
    /// has a checkpoint. Any exception is traced and treated as "no checkpoint".
    /// </summary>
    private async Task<bool> HasSynchronizationCheckpointAsync(MediaLibraryData[] libraries)
    {
        try
        {
            return await _backgroundTaskScheduler.Schedule(
                "tmdb.checkpoint-read", BackgroundWorkPriority.UserSynchronization,
                BackgroundResource.Sql, _ => libraries.Any(HasSynchronizationCheckpoint));
        }
        catch (Exception ex)
        {
            UiPerformanceTrace.Event("BACKGROUND_TASK_CHECKPOINT_UNAVAILABLE", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// If the id matches the running sync, that sync is cancelled without rollback and the method
    /// returns. Otherwise a matching pending record is cleared and flushed; if the flush fails,
    /// both fields are restored and an IOException is thrown.
    /// </summary>
    private void CancelSynchronizationFromTaskCenter(string taskId)
    {
        if (_tmdbSynchronizationInProgress && _activeSynchronizationTask?.Id == taskId)
        {
            RequestTmdbSynchronizationCancellation(rollback: false);
            return;
        }
        var pending = _pendingLibrarySynchronization;
        if (pending != null)
        {
            var library = pending.AllLibraries ? null : FindPendingLibrary(pending);
            if (SynchronizationTaskId(pending, library) == taskId)
            {
                var previousActive = _activeManualLibrarySynchronization;
                _activeManualLibrarySynchronization = null;
                _pendingLibrarySynchronization = null;
                if (!PersistSession(flushImmediately: true))
                {
                    _pendingLibrarySynchronization = pending;
                    _activeManualLibrarySynchronization = previousActive;
                    throw new IOException("L’annulation de la reprise ne peut pas être enregistrée.");
                }
            }
        }
        // Reached whether or not a pending record matched, so the task handle is always marked
        // cancelled here.
        new BackgroundTaskScheduler.OperationHandle(_backgroundTaskScheduler, taskId).Cancelled();
    }
}
