/*
 * Sets up the main window's shell once a saved session is available. It builds services and
 * scheduler state, subscribes to service, input and window events, and creates and configures the
 * playback engine from the session's audio and video settings. It also builds the dispatcher
 * timers that drive timeline refresh, auto-hide, audio checks, resume checkpoints, startup video
 * reveal and maintenance. InitializeStartupContent may run once per window, and session
 * restoration comes only after every handler and timer exists. The safe-mode recovery dialog
 * re-enables components, and re-enabling a component restarts the timers or queued work it
 * governs.
 */
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Buffers;
using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Net.Http;
using System.Text.Json;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;
using Point = System.Windows.Point;

namespace FusePlayer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Every handler and timer is created before RestoreSession runs, and _initialized is set
        /// only after it returns. restoredSession is read from the start, so it must not be null.
        /// Only the UI, resume-checkpoint and z-order timers are started here; the others are
        /// started or stopped by other code.
        /// </summary>
        internal void InitializeStartupContent(PlayerSession restoredSession)
        {
            // The guard flag is set only after the cancellation check below, so a startup
            // cancelled before that point leaves the flag false.
            if (_startupContentStarted)
            {
                throw new InvalidOperationException("Le contenu du shell est déjà en cours d’initialisation.");
            }
            // Leaves through an exception before any field is touched when application startup has
            // been cancelled.
            ApplicationStartup.Cancellation.ThrowIfCancellationRequested();
            _startupContentStarted = true;
            BackgroundTaskScheduler.Trace = UiPerformanceTrace.Event;
            // The scheduler mirrors the current safe-mode state and begins with playback marked
            // inactive, since nothing has been loaded yet.
            _backgroundTaskScheduler.SetSafeMode(_safeMode.IsSafeMode);
            _backgroundTaskScheduler.SetPlaybackActive(false);
            _artworkCache = ArtworkCacheService.Shared;
            // The health center receives the same repository, scheduler and TMDB service instances
            // the window uses, so both observe the same state.
            _healthCenterService = new QuabenorHealthCenterService(
                _mediaRepository,
                _backgroundTaskScheduler,
                _tmdbMetadataService);
            ApplicationStartup.SetContext("scheduler.state", "constructed; secondary work not released");
            TextDisclosureService.Apply(_textDisclosureSettings);
            _contextMenus.Load(restoredSession.ContextMenus);
            // Quick actions from the session pass through the catalog's normalization rather than
            // being used as stored.
            _cardQuickActions = CardQuickActionCatalog.Normalize(restoredSession.CardQuickActions);
            InitializeTextDisclosure();
            InitializeNavigationHistoryRetention();

            // The service event is static, so the handler is removed on Closed; otherwise the
            // static event would keep a reference to the closed window.
            SecondaryWindowService.OpenWindowsChanged += SecondaryWindows_OnChanged;
            Closed += (_, _) => SecondaryWindowService.OpenWindowsChanged -= SecondaryWindows_OnChanged;
            _smartPlaylistService.Trace = UiPerformanceTrace.Event;
            // Watched items always count as started; for the rest, position and duration are
            // compared against the threshold. The mode and value fields are captured by the lambda
            // and read on each call, so later changes to them take effect.
            _smartPlaylistService.IsStarted = progress =>
                progress.IsWatched || WatchStateService.ReachedStarted(
                    progress.PositionMilliseconds,
                    progress.DurationMilliseconds,
                    _startedThresholdMode,
                    _startedThresholdValue);
            // The refresh is queued on the dispatcher at Background priority. The closing check
            // runs before queuing and again inside the queued action, because the window can begin
            // closing between the two.
            _smartPlaylistService.Updated += () =>
            {
                if (_isClosing || Dispatcher.HasShutdownStarted)
                {
                    return;
                }
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    if (_isClosing || !_isLibraryPlaylistsVisible)
                    {
                        return;
                    }
                    // A selected smart playlist gets its own cards refreshed, and with no
                    // selection the playlist overview is refreshed. A selected playlist of any
                    // other kind is left untouched.
                    if (_selectedCustomPlaylist?.Kind == "SmartPlaylist")
                    {
                        RefreshCustomPlaylistMediaCards(null);
                    }
                    else if (_selectedCustomPlaylist == null)
                    {
                        RefreshLibraryPlaylistsCards();
                    }
                }));
            };
            // Each tick does nothing unless the playlists view is visible and at least one custom
            // playlist has relative date rules. It then refreshes the same views as the Updated
            // handler, but directly, since the tick already runs on the dispatcher.
            _smartPlaylistDateTimer.Tick += (_, _) =>
            {
                if (_isClosing || !_isLibraryPlaylistsVisible || !_customPlaylists.Any(SmartPlaylistService.HasRelativeDateRules))
                {
                    return;
                }
                if (_selectedCustomPlaylist?.Kind == "SmartPlaylist")
                {
                    RefreshCustomPlaylistMediaCards(null);
                }
                else if (_selectedCustomPlaylist == null)
                {
                    RefreshLibraryPlaylistsCards();
                }
            };
            // The timer starts now and is stopped on Closed, so it never ticks against a closed
            // window.
            _smartPlaylistDateTimer.Start();
            Closed += (_, _) => _smartPlaylistDateTimer.Stop();
            InitializeLocalAvailability();
            // Déplacement de cache interrompu : une reprise est proposée.
            string? interruptedStorageMove = QuabenorStorageManagerService.PendingMoveDescription;
            // The recovery is only registered here. A new storage manager is built inside the
            // lambda, so nothing is constructed unless the scheduler runs the operation. The
            // pending description is passed along with it.
            if (interruptedStorageMove is not null)
            {
                _backgroundTaskScheduler.RegisterResumableOperation(
                    "storage:cache-move-recovery", "storage.cache-move-recovery",
                    "Déplacement du cache — récupération disponible",
                    BackgroundWorkPriority.Maintenance, () =>
                        new QuabenorStorageManagerService(_backgroundTaskScheduler, _mediaRepository)
                            .RecoverPendingMoveAsync(),
                    interruptedStorageMove);
            }
            _sqlMaintenanceService = new SqlMaintenanceService(_mediaRepository, _backgroundTaskScheduler);
            // This one-minute timer is not started in this method. ReenableSafeModeComponent
            // starts it when maintenance is re-enabled.
            _sqlMaintenanceTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMinutes(1)
            };
            _sqlMaintenanceTimer.Tick += (_, _) =>
            {
                // A due scheduled backup starts first, so the idle flag below sees it busy.
                _ = CreateScheduledBackupIfDueAsync();
                // The flag is true only when the window is not closing, maintenance is enabled,
                // and no sync, catalog poll, index refresh, modal dialog, settings opening, open
                // menu, search popup or backup is active. Any one of these makes it false for this
                // tick.
                _sqlMaintenanceService.TryRunIfIdleAsync(
                    !_isClosing
                    && _safeMode.IsEnabled(SafeModeComponent.Maintenance)
                    && !_tmdbSynchronizationInProgress
                    && !_incrementalSynchronizationTaskRunning
                    && !_libraryCatalogPollInProgress
                    && _libraryIndexRefreshesInProgress.Count == 0
                    && _modalDialogDepth == 0
                    && !_settingsDialogOpening
                    && !IsTopBarMenuOpen()
                    && _activeThreeDotsMenu?.IsOpen != true
                    && !GlobalSearchResultsPopup.IsOpen
                    && !QuabenorBackupService.IsBusy);
            };
            // L'item de récupération n'est visible qu'en mode sans échec.
            SafeModeRecoveryMenuItem.Visibility = _safeMode.IsSafeMode ? Visibility.Visible : Visibility.Collapsed;
            // One-shot: the tick stops the timer and collapses the banner. Its interval is set
            // elsewhere.
            _operationBannerTimer.Tick += (_, _) =>
            {
                _operationBannerTimer.Stop();
                OperationBanner.Visibility = Visibility.Collapsed;
            };
            // L'interaction se signale avant même le routage aux contrôles : un clic qui
            // déclenche un modal ne peut plus démarrer d'exploitation sous ses fenêtres.
            AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler(
                (_, _) => _backgroundTaskScheduler.NotifyInteraction()), handledEventsToo: true);
            // Wheel input counts as interaction even when a scrolling control has already handled
            // it.
            AddHandler(Mouse.PreviewMouseWheelEvent, new MouseWheelEventHandler(
                (_, _) => _backgroundTaskScheduler.NotifyInteraction()), handledEventsToo: true);
            // Les mouvements de souris font partie de l'état « en interaction » et
            // remettent le repos à zéro ; limités en fréquence pour ne pas saturer le
            // dispatcher de maintenance.
            AddHandler(Mouse.PreviewMouseMoveEvent, new MouseEventHandler(
                (_, _) => {
                    // With the last signal at 10 000 ms, a move at 10 400 gives 400 < 1000 and is
                    // ignored. A move at 11 000 gives exactly 1000, notifies, and becomes the new
                    // reference.
                    long now = Environment.TickCount64;
                    if (now - _lastMouseMaintenanceSignalTick < 1000)
                    {
                        return;
                    }
                    _lastMouseMaintenanceSignalTick = now;
                    _backgroundTaskScheduler.NotifyInteraction();
                }), handledEventsToo: true);
            // handledEventsToo makes keys consumed by focused controls still reset the idle state.
            AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(
                (_, _) => _backgroundTaskScheduler.NotifyInteraction()), handledEventsToo: true);
            // From here the repository and watch-state services can call back into the window, so
            // their handlers may run during the restoration that follows.
            _mediaRepository.Changed += MediaRepository_OnChanged;
            _mediaRepository.Diagnostic += MediaRepository_OnDiagnostic;
            InitializeSeasonArtworkUpdates();
            InitializeSeriesCollectionFilter();
            _watchStateService.Changed += WatchStateService_OnChanged;
            UiPerformanceTrace.Event(
                "HEADER_CREATED",
                "scope=media instance=LibraryDetailOptionsButton source=xaml");
            UiPerformanceTrace.Event(
                "HEADER_CREATED",
                "scope=actor instance=LibraryPersonOptionsButton source=xaml");
            // The monitor gets the window and a callback that reports the current navigation
            // screen.
            _navigationPerformanceMonitor = new NavigationPerformanceMonitor(
                this,
                GetNavigationPerformanceScreen);
            // The startup trace records the assembly version and the path of the trace log.
            UiPerformanceTrace.Event(
                "APP_START",
                $"version={GetType().Assembly.GetName().Version} log={UiPerformanceTrace.FilePath}");
            // Submenu open and close are bubbling routed events, so handlers on MenuBar catch them
            // from any nested MenuItem.
            MenuBar.AddHandler(MenuItem.SubmenuOpenedEvent, new RoutedEventHandler(TopBarMenu_OnSubmenuOpened));
            MenuBar.AddHandler(MenuItem.SubmenuClosedEvent, new RoutedEventHandler(TopBarMenu_OnSubmenuClosed));
            // The stored synchronization problem lists are loaded only outside reduced safe mode.
            // The indicator below is updated in both cases, so it reflects whatever was loaded.
            if (!_safeMode.IsReducedSafeMode)
            {
                LoadIgnoredSynchronizationProblems();
                LoadSynchronizationProblems();
            }
            UpdateSynchronizationProblemsIndicator();
            // The folder panel is bound to the shared virtual-row collection, so rows are changed
            // by editing that collection rather than by resetting ItemsSource.
            LibraryFolderItemsPanel.ItemsSource = _libraryVirtualRows;
            // Clicks outside the element that holds mouse capture are routed to the library filter
            // popup's handler.
            Mouse.AddPreviewMouseDownOutsideCapturedElementHandler(
                this,
                LibraryFilterPopup_OnPreviewMouseDownOutsideCapturedElement);
            InitializeBottomBarLayoutHosts();
            // Clearing this flag lets the deferred work in the ContentRendered handler go ahead.
            // That work returns early while the flag is true.
            _startupWindowPresentationPending = false;
            // Tooltip opening and closing over the video are observed even when a child control
            // has already handled them.
            VideoOverlay.AddHandler(
                ToolTipService.ToolTipOpeningEvent,
                new ToolTipEventHandler(VideoToolTip_OnOpening),
                handledEventsToo: true);
            VideoOverlay.AddHandler(
                ToolTipService.ToolTipClosingEvent,
                new ToolTipEventHandler(VideoToolTip_OnClosing),
                handledEventsToo: true);
            // Binds the list to the queue itself; a search shows a filtered copy of it.
            ApplyPlaylistSearch();
            // DragEnter and DragOver share one handler. handledEventsToo keeps a child control
            // that marks a drag handled from blocking the window's drop handling.
            VideoOverlay.AddHandler(DragDrop.DragEnterEvent, new DragEventHandler(Window_OnDragOver), handledEventsToo: true);
            VideoOverlay.AddHandler(DragDrop.DragOverEvent, new DragEventHandler(Window_OnDragOver), handledEventsToo: true);
            VideoOverlay.AddHandler(DragDrop.DropEvent, new DragEventHandler(Window_OnDrop), handledEventsToo: true);
            // The session picks the device only when auto-switching is off and a device name is
            // set. For example, auto-switch on with a saved device still gives "auto".
            _mediaPlayer = new MpvPlayer();
            _mediaPlayer.SetAudioDevice(
                !restoredSession.AutoSwitchAudioDevice
                && !string.IsNullOrWhiteSpace(restoredSession.AudioDevice)
                    ? restoredSession.AudioDevice
                    : "auto");
            _mediaPlayer.SetAudioExclusive(restoredSession.AudioExclusive);
            _mediaPlayer.SetAudioPassthrough(restoredSession.AudioPassthrough);
            if (restoredSession.DisableAudioByDefault)
            {
                // When the session disables audio by default, the engine is given track -1.
                _mediaPlayer.SetAudioTrack(-1);
            }
            _mediaPlayer.ConfigureVideoOutput(restoredSession.VideoOutput);
            // Both video hosts report handle creation through events. AttachVideoOutput is also
            // called now, which covers hosts whose handles already exist.
            VideoView.HandleCreated += VideoView_OnHandleCreated;
            LibraryMiniPlayerVideoView.HandleCreated += LibraryMiniPlayerVideoView_OnHandleCreated;
            AttachVideoOutput();
            InitializePlaybackPriority();
            WirePlayerEvents();
            InitializeWatchSessionRecording();
            _uiTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(40)
            };
            // The tick runs every 40 ms at Background priority and does nothing while the home
            // page shows without loaded media.
            _uiTimer.Tick += (_, _) =>
            {
                if (_isLibraryHomeVisible && _currentMedia == null)
                {
                    return;
                }
                RefreshTimeline();
                if (!_isLibraryHomeVisible && _hasLastCursorPosition)
                {
                    // The moved flag is read and cleared on each tick, so pointer movement is
                    // reported to the seek preview only once per tick.
                    bool pointerMoved = _seekPreviewPointerMoved;
                    _seekPreviewPointerMoved = false;
                    TrackSeekPreview(_lastCursorPosition, pointerMoved);
                }
            };
            _audioRecoveryTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            // Every 3 s the tick runs an audio recovery check and queues a health sample, in that
            // order.
            _audioRecoveryTimer.Tick += (_, _) =>
            {
                CheckAudioRecovery();
                QueueAudioHealthSample();
            };
            _resumeCheckpointTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(10)
            };
            // Every 10 s the tick saves a resume checkpoint, which limits the playback position
            // lost to a crash to about that interval.
            _resumeCheckpointTimer.Tick += (_, _) => PersistResumeCheckpoint();
            // This 0.5 s poll is not started here. ReenableSafeModeComponent starts it when
            // automatic analysis is re-enabled.
            _libraryCatalogPollTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(0.5)
            };
            _libraryCatalogPollTimer.Tick += async (_, _) => await PollPersistentLibraryCatalogAsync();
            _playlistAutoScrollTimer = new DispatcherTimer(DispatcherPriority.Input)
            {
                Interval = TimeSpan.FromMilliseconds(40)
            };
            // While a playlist drag is active, each tick scrolls and re-applies the last pointer
            // position, so the list keeps scrolling with a still mouse. Once the drag ends, the
            // timer stops itself.
            _playlistAutoScrollTimer.Tick += (_, _) =>
            {
                if (_playlistDragging)
                {
                    ScrollPlaylistForDrag();
                    MovePlaylistItemWithMouse(_playlistDragLastPoint);
                }
                else
                {
                    _playlistAutoScrollTimer.Stop();
                }
            };
            _activeZOrderTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            // Every 250 ms the tick re-evaluates the topmost protection, on top of the checks
            // triggered by activation changes.
            _activeZOrderTimer.Tick += (_, _) => UpdateActiveTopmostProtection();
            _toastTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.7)
            };
            // After 1.7 s the toast fades to zero opacity over 180 ms. The animation holds its end
            // value, so the toast stays invisible.
            _toastTimer.Tick += (_, _) =>
            {
                _toastTimer.Stop();
                Toast.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0, TimeSpan.FromMilliseconds(180)));
            };
            // One-shot timer for the bottom bar; the auto-hide refresh is passed false. Its
            // interval is copied from the delay field when the timer is built.
            _controlsHideTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(_bottomBarAutoHideDelayMilliseconds)
            };
            _controlsHideTimer.Tick += (_, _) =>
            {
                _controlsHideTimer.Stop();
                RefreshPlaybackBarAutoHide(false, null, PlaybackBarInteractionType.Normal);
            };
            // Same pattern for the top bar, passing true to the auto-hide refresh, with the
            // top-bar delay.
            _toolBarHideTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(_topBarAutoHideDelayMilliseconds)
            };
            _toolBarHideTimer.Tick += (_, _) =>
            {
                _toolBarHideTimer.Stop();
                RefreshPlaybackBarAutoHide(true, null, PlaybackBarInteractionType.Normal);
            };
            InitializeTopBarPointerDetection();
            InitializePlaybackBarInputTracking();
            // One-shot: each start gives a single RefreshVideoLayout about 16 ms later, at Render
            // priority.
            _videoLayoutTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(16)
            };
            _videoLayoutTimer.Tick += (_, _) =>
            {
                _videoLayoutTimer.Stop();
                RefreshVideoLayout();
            };
            // The 1 ms Render-priority interval defers the reveal to a following dispatcher pass
            // rather than running it synchronously.
            _videoSurfaceRevealTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(1)
            };
            _videoSurfaceRevealTimer.Tick += (_, _) =>
            {
                _videoSurfaceRevealTimer.Stop();
                // If the window is closing or media has been unloaded since the timer was
                // scheduled, the reveal is dropped.
                if (_isClosing || _currentMedia == null)
                {
                    return;
                }

                // The surface is marked ready before the watchdog is stopped. A watchdog tick
                // already queued then sees the ready flag and returns without forcing a second
                // reveal.
                _videoSurfaceReady = true;
                _startupPlaybackWatchdogTimer?.Stop();
                // The resume request is taken and cleared at once, so each request drives only one
                // reveal.
                bool resumePlaybackAfterReveal = _resumePlaybackAfterSurfaceReveal;
                _resumePlaybackAfterSurfaceReveal = false;

                _startupPlaybackPendingMedia = null;
                VideoView.Visibility = Visibility.Visible;
                // The native child window is shown only when its handle has been created.
                if (VideoView.NativeHandle != IntPtr.Zero)
                {
                    ShowWindow(VideoView.NativeHandle, 4);
                }
                AttachVideoOutput();
                _mediaPlayer.TracePlaybackUi(
                    _mediaPlayer.PlaybackDiagnosticGeneration,
                    "surface_reveal_applied",
                    _currentMedia.Location,
                    $"ready={_videoSurfaceReady}; visible={VideoView.Visibility}; hwnd={VideoView.NativeHandle}; " +
                    $"restart={_playbackRestartedForCurrentMedia}; watchdog={_startupPlaybackWatchdogTriggered}");
                // The trace text follows the path that led here: the watchdog forced the reveal; a
                // playback restart was confirmed; or neither.
                TraceStartupPlayback(
                    _startupPlaybackWatchdogTriggered
                        ? "surface vidéo révélée par le garde-fou; première image non confirmée"
                        : _playbackRestartedForCurrentMedia
                            ? "surface vidéo révélée après PLAYBACK_RESTART"
                            : "surface vidéo révélée sans confirmation PLAYBACK_RESTART");
                _startupPlaybackTraceActive = false;

                if (resumePlaybackAfterReveal)
                {
                    // With fullscreen-on-start set, a windowed window and no preserved
                    // presentation, the value is true: playback waits for the window transition
                    // through the pending flag, and the overlay is not revealed here. If the
                    // window is already fullscreen with no transition running, the value is false,
                    // and the overlay appears and playback unpauses at once.
                    bool immediateWindowPresentation = !_preserveWindowPresentationForCurrentMedia
                        && _startVideoFullscreen
                        && (!_isFullscreen || _fullscreenTransitionInProgress);
                    _pendingPlaybackAfterWindowTransition = immediateWindowPresentation;
                    ApplyVideoStartupPresentation();
                    if (!immediateWindowPresentation)
                    {
                        // La fenêtre est déjà à sa forme normale : les boutons peuvent
                        // être restaurés immédiatement au démarrage de la lecture.
                        RevealOverlayAfterStartup();
                        _mediaPlayer.SetPause(false);
                    }
                }
                else
                {
                    // Session en pause : l'interface est révélée sans lancer la lecture.
                    RevealOverlayAfterStartup();
                    RevealStartupWindowIfReady();
                }
                // Stabilization ends on both the resume and the paused path.
                EndPlaybackControlsStartupStabilization();
            };
            // This is the 8 s fallback for a first frame that never arrives. The reveal timer
            // stops it once the surface is ready.
            _startupPlaybackWatchdogTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(8)
            };
            _startupPlaybackWatchdogTimer.Tick += (_, _) =>
            {
                _startupPlaybackWatchdogTimer.Stop();
                // The reveal is forced only when media is still loaded and the surface never
                // became ready.
                if (_isClosing || _currentMedia == null || _videoSurfaceReady)
                {
                    return;
                }

                _startupPlaybackWatchdogTriggered = true;
                TraceStartupPlayback("garde-fou de 8 s déclenché; surface révélée sans première image confirmée");
                // Clearing the gate and asking for a resume makes the forced reveal take the
                // playback-start branch of the reveal handler.
                _startupPlaybackGatePending = false;
                _resumePlaybackAfterSurfaceReveal = true;
                ScheduleVideoSurfaceReveal(true);
            };
            _seekCommitTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(70)
            };
            // Each 70 ms tick calls CommitPendingSeek. The handler itself does not stop the timer.
            _seekCommitTimer.Tick += (_, _) => CommitPendingSeek();
            _videoClickTimer = new DispatcherTimer(DispatcherPriority.Input)
            {
                Interval = TimeSpan.FromMilliseconds(280)
            };
            // When the 280 ms single-click window expires, the click tick is reset to -1. Playback
            // is toggled only if single-click toggling is on, a playlist item is current and no
            // fullscreen transition is running.
            _videoClickTimer.Tick += (_, _) =>
            {
                _videoClickTimer.Stop();
                _lastVideoClickTick = -1;
                if (_togglePlaybackOnSingleClick && _currentIndex >= 0 && !_fullscreenTransitionInProgress)
                {
                    TogglePlayback();
                }
            };
            // No interval is set here. A DispatcherTimer defaults to zero, so the delay must be
            // assigned before the timer is started.
            _startupTitleTimer = new DispatcherTimer(DispatcherPriority.Background);
            _startupTitleTimer.Tick += (_, _) =>
            {
                _startupTitleTimer.Stop();
                ShowStartupTitleOverlay();
            };
            _volumePopupHideTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(_volumePopupHideDelayMilliseconds)
            };
            // After the delay, the popup is hidden only if the pointer has left it; otherwise it
            // stays open.
            _volumePopupHideTimer.Tick += (_, _) =>
            {
                _volumePopupHideTimer.Stop();
                if (!IsPointerInsideElement(VolumePopup))
                {
                    HideVolumePopup();
                }
            };
            _volumeIndicatorHideTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(_volumeIndicatorHideDelayMilliseconds)
            };
            _volumeIndicatorHideTimer.Tick += (_, _) =>
            {
                _volumeIndicatorHideTimer.Stop();
                VolumeIndicatorOverlay.Visibility = Visibility.Collapsed;
            };
            _cursorHideTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(_cursorAutoHideDelayMilliseconds)
            };
            _cursorHideTimer.Tick += (_, _) =>
            {
                _cursorHideTimer.Stop();
                // The cursor is hidden only during playback views with auto-hide on, no modal
                // dialog open and no active cursor interaction. In any other case the tick just
                // stops.
                if (_isLibraryHomeVisible
                    || !_autoHideCursor
                    || _isClosing
                    || _modalDialogDepth > 0
                    || IsPlaybackCursorInteractionActive())
                {
                    return;
                }

                SetPlaybackCursorVisibility(false);
                _cursorIsHidden = true;
            };

            SourceInitialized += Window_OnSourceInitialized;
            // Suppose playback was deactivated at 100 000 ms and the window is reactivated at 106
            // 000 ms. The 6 000 ms away is at least 5 000, so an audio check is queued if media is
            // still playing. The tick is reset on every activation, so each absence causes at most
            // one check.
            Activated += (_, _) =>
            {
                // Retour après au moins 5 s en arrière-plan pendant la lecture : la
                // sortie audio est vérifiée et redémarrée si nécessaire.
                if (_audioDeactivatedTick > 0)
                {
                    long awayMs = Environment.TickCount64 - _audioDeactivatedTick;
                    _audioDeactivatedTick = 0;
                    if (awayMs >= 5000 && _currentMedia != null && _mediaPlayer.IsPlaying)
                    {
                        QueueAudioRecoveryCheck(true);
                    }
                }

                // While a handoff to an external application is pending, topmost protection is not
                // updated. Before that application has been launched the handler returns;
                // afterwards it completes the handoff instead.
                if (_externalApplicationForegroundPending)
                {
                    if (!_externalApplicationLaunchStarted)
                    {
                        return;
                    }
                    CompleteExternalApplicationForegroundHandoff();
                    return;
                }
                UpdateActiveTopmostProtection();
            };
            Deactivated += (_, _) =>
            {
                // The deactivation time is recorded only during playback, so the Activated handler
                // checks audio only for absences that began while playing.
                if (_currentMedia != null && _mediaPlayer.IsPlaying)
                {
                    _audioDeactivatedTick = Environment.TickCount64;
                }
                // The z-order update is queued at Background priority rather than run inside the
                // Deactivated event.
                Dispatcher.BeginInvoke(
                    new Action(UpdateActiveTopmostProtection),
                    DispatcherPriority.Background);
            };
            InputManager.Current.PreProcessInput += InputManager_OnPreProcessInput;

            try
            {
                // Interrupted renames are recovered only outside safe mode, and the pending flag
                // records whether unresolved ones remain afterwards.
                if (!_safeMode.IsSafeMode)
                {
                    _operationJournal.RecoverInterruptedRenames();
                    _mediaRenameRecoveryPending = _operationJournal.HasUnresolvedRenames();
                }
                else
                {
                    UiPerformanceTrace.Event("SAFE_MODE_COMPONENT_SUSPENDED", "operation-recovery");
                }
            }
            catch (Exception exception)
            {
                // Any recovery failure is traced and startup continues. The rename pending flag
                // keeps the value it had before the failure.
                UiPerformanceTrace.Event("OPERATION_RECOVERY_REQUIRED", exception.ToString());
            }
            // The session's playlist is loaded, but its preferences are not applied in this call.
            RestoreSession(restoredSession, loadPlaylist: true, applyPreferences: false);
            try
            {
                // Any failure while reading the process start time or writing the log is
                // swallowed, so this timing line cannot stop startup.
                TimeSpan elapsed = DateTime.Now - Process.GetCurrentProcess().StartTime;
                WriteDiagnosticLog(LocalizationService.Format(
                    "Démarrage application +{0:0} ms • interface initialisée",
                    elapsed.TotalMilliseconds));
            }
            catch
            {
            }
            // _initialized becomes true only after restoration, so it stays false for anything
            // that runs during RestoreSession.
            _initialized = true;

            LocalizationService.LanguageChanged += LocalizationService_OnLanguageChanged;
            // This is a static event, so the handler is detached on Closed to release the window.
            Closed += (_, _) => LocalizationService.LanguageChanged -= LocalizationService_OnLanguageChanged;

            // The slider value is rounded before conversion. For example, 42.6 becomes 43 and is
            // then mapped through GetEngineVolume.
            _mediaPlayer.Volume = GetEngineVolume((int)Math.Round(VolumeSlider.Value));
            // Only these three timers start unconditionally; the others start on demand.
            _uiTimer.Start();
            _resumeCheckpointTimer.Start();
            _activeZOrderTimer.Start();
            // Loaded can be raised more than once, so TrySetResult is used; it completes the
            // startup task on the first call and does nothing afterwards.
            Loaded += (_, _) =>
            {
                UiPerformanceTrace.Event(
                    "MAIN_WINDOW_SHELL_LOADED",
                    $"libraries={_mediaLibraries.Count}");
                UpdateResponsiveInterfaceScale();
                _startupShellLoaded.TrySetResult();
            };
            ContentRendered += (_, _) =>
            {
                // Completing the first-frame task does not wait for the deferred work below, which
                // runs later at ContextIdle priority.
                _firstContentFrame.TrySetResult();
                ApplicationStartup.Diagnostic(
                    "STARTUP_MAIN_CONTENT_RENDERED",
                    $"main_visual_painted=true state={WindowState} " +
                    $"width={ActualWidth} height={ActualHeight} ready_to_show={MainWindowReady}");
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The deferred work does nothing until the application has signalled startup
                    // readiness, or while a window presentation, playback gate or surface-reveal
                    // resume is still pending.
                    if (!_applicationStartupReady)
                    {
                        return;
                    }
                    if (_startupWindowPresentationPending
                        || _startupPlaybackGatePending
                        || _resumePlaybackAfterSurfaceReveal)
                    {
                        return;
                    }
                    EnsurePlaybackViewVisible();
                    if (_isLibraryHomeVisible)
                    {
                        RefreshVideoLayout();
                        ScheduleLibraryGridLayoutSynchronization();
                        // The retry fires only for an empty home screen with no media, playlist
                        // view or selected library. It also needs at least one enabled section and
                        // one library, and no preload still running.
                        if (_currentMedia == null && !_isLibraryPlaylistsVisible
                            && _selectedMediaLibrary == null)
                        {
                            // Accueil resté vide au démarrage : le chargement est relancé
                            // une fois le préchargement terminé.
                            if (LibraryHomeSectionsPanel?.Children.Count == 0
                                && _homeSections.Any(section => section.Enabled) && _mediaLibraries.Count > 0
                                    && (_libraryStartupPreloadTask == null
                                        || _libraryStartupPreloadTask.IsCompleted))
                            {
                                UiPerformanceTrace.Event(
                                    "HOME_STARTUP_LOAD_RETRY",
                                    $"libraries={_mediaLibraries.Count} " +
                                    $"known_media={GetKnownLibraryHomeMediaCount()}");
                                ActivateLibraryHomePage();
                            }
                        }
                        return;
                    }
                    // Outside the home page, the window is fitted to the video's aspect ratio
                    // before the layout is refreshed.
                    FitNormalWindowToVideoAspect();
                    RefreshVideoLayout();
                }), DispatcherPriority.ContextIdle);
            };
            // If the window already has a handle, SourceInitialized has already fired and will not
            // fire again, so its handler is called directly.
            if (new WindowInteropHelper(this).Handle != IntPtr.Zero)
            {
                Window_OnSourceInitialized(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The queue is exposed as a get-only collection that starts empty; changes are made by
        /// editing its contents.
        /// </summary>
        public ObservableCollection<PlaylistItem> Playlist { get; } = [];

        /// <summary>
        /// Opens the recovery dialog only in safe mode, only when no dialog is visible, and never
        /// while the window is closing. The dialog's callbacks send the user to the health view, to
        /// the backup settings (by setting a flag read on the next settings open), to the settings,
        /// or to a normal restart. The field is cleared on Closed, so a later call can open a fresh
        /// dialog.
        /// </summary>
        private void ShowSafeModeRecoveryPrompt()
        {
            if (!_safeMode.IsSafeMode || (_safeModeRecoveryDialog?.IsVisible ?? false) || _isClosing)
            {
                return;
            }

            var dialog = new SafeModeRecoveryDialog(
                _safeMode,
                ReenableSafeModeComponent,
                () => LibraryHealthButton_OnClick(this, new RoutedEventArgs()),
                () =>
                {
                    _openBackupSettingsOnNextOpen = true;
                    LibrarySettingsButton_OnClick(this, new RoutedEventArgs());
                },
                () => LibrarySettingsButton_OnClick(this, new RoutedEventArgs()),
                () => ((App)Application.Current).RestartNormally());
            dialog.Loaded += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
            dialog.Closed += (_, _) => _safeModeRecoveryDialog = null;
            _safeModeRecoveryDialog = dialog;
            SecondaryWindowService.Show(dialog, this);
        }

        private void SafeModeRecoveryMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            ShowSafeModeRecoveryPrompt();
        }

        /// <summary>
        /// The component is re-enabled in the safe-mode state before its work restarts. The
        /// maintenance timer's tick, for instance, checks that state and would stay idle otherwise.
        /// Components without a case below get only the two re-enable calls.
        /// </summary>
        private void ReenableSafeModeComponent(SafeModeComponent component)
        {
            _safeMode.Reenable(component);
            _backgroundTaskScheduler.ReenableSafeModeComponent(component);
            switch (component)
            {
                case SafeModeComponent.AutomaticAnalysis:
                    // Re-enabling automatic analysis restarts the catalog poll and rebuilds the
                    // file watchers.
                    _libraryCatalogPollTimer.Start();
                    RebuildLibraryFileWatchers();
                    break;
                case SafeModeComponent.Preloading:
                    QueueLibraryStartupPreload();
                    break;
                case SafeModeComponent.TmdbAutomation:
                    QueueQuabenorLibraryCatalogPreparation();
                    break;
                case SafeModeComponent.Synchronization:
                    QueuePendingLibrarySynchronizationPrompt();
                    break;
                case SafeModeComponent.Maintenance:
                    _sqlMaintenanceTimer.Start();
                    break;
            }
        }
    }
}
