/*
 * Handles the main window's top toolbar animations, playlist visibility, the fullscreen toggle,
 * the first reveal of the startup windows, and mouse input on the video surface. ExpandToolBar,
 * CollapseToolBar and CompleteToolBarCollapse share _toolBarAnimationVersion, so the completion
 * handler of an older animation does nothing once a newer transition has started. ToggleFullscreen
 * saves the window state and placement when entering and restores them when leaving. It then
 * defers layout refresh, overlay reveal, resumed playback and pending minimize work to a
 * Render-priority dispatcher callback, which clears the transition flag. Video clicks are split
 * into single and double clicks with a timer plus a time and position check, and pan mode turns
 * left-drag into viewport panning and the wheel into stepped zoom.
 */
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Threading;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;
using WpfVisibility = System.Windows.Visibility;
using WpfWindow = System.Windows.Window;
using GridLength = System.Windows.GridLength;
using UIElement = System.Windows.UIElement;
using DependencyObject = System.Windows.DependencyObject;
using ContextMenu = System.Windows.Controls.ContextMenu;
using System.Windows.Media.Animation;
using System.Runtime;
using System.ComponentModel;
using System.Dynamic;
using System.Runtime.ExceptionServices;
using System.Windows.Controls.Primitives;
using System.Text.Json;
using System.Net.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System.Threading.RateLimiting;
using System.Security.Principal;
using System.Windows.Interop;
using System.Windows.Input;
using WpfMouse = System.Windows.Input.Mouse;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseButtonState = System.Windows.Input.MouseButtonState;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfCursors = System.Windows.Input.Cursors;
using WpfMouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using WpfPoint = System.Windows.Point;
using WpfResizeMode = System.Windows.ResizeMode;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;

namespace FusePlayer;


public partial class MainWindow : WpfWindow
{
    /// <summary>
    /// Shows the toolbar and menu bar; `temporary` is stored so other code can tell a transient
    /// reveal from a pinned one. There are three shortcut paths (startup stabilization, reversing
    /// an active fade-out, already shown) before the animated path.
    /// </summary>
    private void ExpandToolBar(bool temporary)
    {
        _toolBarTemporarilyExpanded = temporary;
        // Sizes follow the interface scale: at 1.5 the button becomes 48 by 49.5 with a 13.5 font.
        ToolBarToggleButton.Width = 32 * _interfaceScale;
        ToolBarToggleButton.Height = 33 * _interfaceScale;
        ToolBarToggleButton.FontSize = 9 * _interfaceScale;
        ToolBarToggleButton.Content = _toolBarPinnedOpen ? "▼" : "▲";
        ToolBarToggleButton.ToolTip = LocalizationService.Get(_toolBarPinnedOpen
            ? "Replier la barre des outils"
            : "Garder la barre des outils ouverte");

        // While playback controls are stabilizing at startup nothing animates: the hide timer
        // stops, running animations are removed, final values are set directly, and the overlay
        // window is realigned to the new toolbar height.
        if (_playbackControlsStartupStabilizing)
        {
            _toolBarHideTimer.Stop();
            // Bumping the version makes any pending Completed handler from an earlier expand or
            // collapse return without touching the toolbar.
            _toolBarAnimationVersion++;
            _toolBarFadeOutInProgress = false;
            // Passing null removes the animation so the local values set below take effect; a held
            // animated value would otherwise keep overriding them.
            ToolBarHost.BeginAnimation(UIElement.OpacityProperty, null);
            ToolBarTranslate.BeginAnimation(TranslateTransform.YProperty, null);
            ToolBarHost.Visibility = WpfVisibility.Visible;
            ToolBarHost.Height = 33 * _interfaceScale;
            ToolBarHost.IsHitTestVisible = true;
            ToolBarHost.Background = ThemeService.Brush("SurfacePrimaryShade017");
            ToolBarHost.Opacity = 1;
            ToolBarTranslate.Y = 0;
            MenuBar.Visibility = WpfVisibility.Visible;
            MenuBar.IsHitTestVisible = true;
            AlignVideoOverlayWindow();
            return;
        }
        // A collapse is mid-fade, so jump straight back to fully visible instead of animating from
        // a partial state. Height is left alone because only CompleteToolBarCollapse sets it to
        // zero, and that has not run yet.
        if (_toolBarFadeOutInProgress)
        {
            _toolBarFadeOutInProgress = false;
            _toolBarAnimationVersion++;
            ToolBarHost.BeginAnimation(UIElement.OpacityProperty, null);
            ToolBarTranslate.BeginAnimation(TranslateTransform.YProperty, null);
            ToolBarHost.Visibility = WpfVisibility.Visible;
            ToolBarHost.IsHitTestVisible = true;
            ToolBarHost.Opacity = 1;
            ToolBarTranslate.Y = 0;
            MenuBar.Visibility = WpfVisibility.Visible;
            MenuBar.IsHitTestVisible = true;
            return;
        }
        // Already fully shown and interactive, so there is nothing to animate.
        if (ToolBarHost.Visibility == WpfVisibility.Visible && ToolBarHost.IsHitTestVisible)
        {
            return;
        }

        // Captured for the closure so its completion can tell whether it is still the latest
        // transition.
        int animationVersion = ++_toolBarAnimationVersion;
        // A host that is still visible keeps its current opacity and offset as the start; a
        // collapsed host fades in from 0 while sliding down from 7 units above.
        double startOpacity = ToolBarHost.Visibility == WpfVisibility.Visible ? ToolBarHost.Opacity : 0;
        double startOffset = ToolBarHost.Visibility == WpfVisibility.Visible ? ToolBarTranslate.Y : -7;
        ToolBarHost.Visibility = WpfVisibility.Visible;
        ToolBarHost.Height = 33 * _interfaceScale;
        ToolBarHost.IsHitTestVisible = true;
        ToolBarHost.Background = ThemeService.Brush("SurfacePrimaryShade017");
        MenuBar.Visibility = WpfVisibility.Visible;
        MenuBar.IsHitTestVisible = true;

        // The fade lasts 115 ms and the slide 135 ms, so the fade's Completed handler runs first,
        // removes both animations and sets Y to 0 directly.
        var fade = new DoubleAnimation
        {
            From = startOpacity,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(115),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        var slide = new DoubleAnimation
        {
            From = startOffset,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(135),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        fade.Completed += (_, _) =>
        {
            // A newer expand or collapse has started since this animation began, so its final
            // values must not be applied.
            if (animationVersion != _toolBarAnimationVersion)
            {
                return;
            }
            ToolBarHost.BeginAnimation(UIElement.OpacityProperty, null);
            ToolBarTranslate.BeginAnimation(TranslateTransform.YProperty, null);
            ToolBarHost.Opacity = 1;
            ToolBarTranslate.Y = 0;
        };
        ToolBarHost.BeginAnimation(UIElement.OpacityProperty, fade);
        ToolBarTranslate.BeginAnimation(TranslateTransform.YProperty, slide);
    }

    /// <summary>
    /// Hides the toolbar and menu bar. During startup stabilization it only stops the hide timer
    /// and leaves the bar shown. In fullscreen the collapse finishes at once; otherwise a 55 ms
    /// fade and a 65 ms slide to -5 run before CompleteToolBarCollapse.
    /// </summary>
    private void CollapseToolBar()
    {
        if (_playbackControlsStartupStabilizing)
        {
            _toolBarHideTimer.Stop();
            return;
        }
        _toolBarTemporarilyExpanded = false;
        ToolBarToggleButton.Content = _toolBarPinnedOpen ? "▼" : "▲";
        ToolBarToggleButton.ToolTip = LocalizationService.Get(_toolBarPinnedOpen
            ? "Replier la barre des outils"
            : "Garder la barre des outils ouverte");

        // Already hidden, so only the cursor hide timer needs restarting.
        if (ToolBarHost.Visibility != WpfVisibility.Visible)
        {
            RestartCursorHideTimerWithRemaining();
            return;
        }
        int animationVersion = ++_toolBarAnimationVersion;
        // Lets ExpandToolBar detect and reverse this collapse while it is still running.
        _toolBarFadeOutInProgress = true;
        // Hit testing is turned off at once so clicks pass through during the fade.
        // CompleteToolBarCollapse also reads it to check that no expand happened in between.
        ToolBarHost.IsHitTestVisible = false;
        MenuBar.IsHitTestVisible = false;
        if (_isFullscreen)
        {
            CompleteToolBarCollapse(animationVersion);
            return;
        }

        var fade = new DoubleAnimation
        {
            From = ToolBarHost.Opacity,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(55),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
        };
        var slide = new DoubleAnimation
        {
            From = ToolBarTranslate.Y,
            To = -5,
            Duration = TimeSpan.FromMilliseconds(65),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
        };
        fade.Completed += (_, _) => CompleteToolBarCollapse(animationVersion);
        ToolBarHost.BeginAnimation(UIElement.OpacityProperty, fade);
        ToolBarTranslate.BeginAnimation(TranslateTransform.YProperty, slide);
    }

    /// <summary>
    /// Finishes a collapse only if its version is still current and the host has not been made
    /// interactive again by ExpandToolBar.
    /// </summary>
    private void CompleteToolBarCollapse(int animationVersion)
    {
        if (animationVersion != _toolBarAnimationVersion || ToolBarHost.IsHitTestVisible)
        {
            return;
        }
        ToolBarHost.BeginAnimation(UIElement.OpacityProperty, null);
        ToolBarTranslate.BeginAnimation(TranslateTransform.YProperty, null);
        ToolBarHost.Opacity = 0;
        ToolBarTranslate.Y = -5;
        // Zero height and Collapsed let the layout reclaim the toolbar's space, and the
        // transparent background leaves no strip.
        ToolBarHost.Background = Brushes.Transparent;
        ToolBarHost.Height = 0;
        ToolBarHost.Visibility = WpfVisibility.Collapsed;
        MenuBar.Visibility = WpfVisibility.Collapsed;
        // Restored so the menu bar is interactive the next time it becomes visible.
        MenuBar.IsHitTestVisible = true;
        _toolBarFadeOutInProgress = false;
        RestartCursorHideTimerWithRemaining();
    }


    /// <summary>
    /// Flips the stored flag, then applies it; fullscreen transitions reapply the same flag.
    /// </summary>
    private void PlaylistToggleButton_OnClick(object sender, WpfRoutedEventArgs e)
    {
        _playlistVisible = !_playlistVisible;
        ApplyPlaylistVisibility();
    }

    private void ApplyPlaylistVisibility()
    {
        bool visible = _playlistVisible;
        PlaylistPanel.Visibility = visible
            ? WpfVisibility.Visible
            : WpfVisibility.Collapsed;
    }

    private void FullscreenButton_OnClick(object sender, WpfRoutedEventArgs e)
    {
        ToggleFullscreen();
    }

    /// <summary>
    /// Keeps the current monitor instead of moving to the preferred video display.
    /// </summary>
    private void ToggleFullscreen()
    {
        ToggleFullscreen(false);
    }

    /// <summary>
    /// Enters or leaves fullscreen and ignores the call while a transition is running or the window
    /// is closing. With usePreferredVideoDisplay set and a preferred monitor found, fullscreen
    /// targets that monitor. Otherwise it uses the fallback bounds, and if neither can be applied
    /// natively it uses a maximized, non-resizable WPF window.
    /// </summary>
    private void ToggleFullscreen(bool usePreferredVideoDisplay)
    {
        if (_fullscreenTransitionInProgress || _isClosing)
        {
            return;
        }
        BeginDisplayGeometryTransition("fullscreen-toggle");

        // Set before any state change so repeated calls, such as another double-click, are
        // rejected. It is cleared only in the deferred callback's finally block.
        _fullscreenTransitionInProgress = true;
        // Cancels pending click detection, mouse capture and seek or volume drags so no gesture
        // carries over the geometry change.
        _videoClickTimer.Stop();
        _lastVideoClickTick = -1L;
        WpfMouse.Capture(null);
        _isSeeking = false;
        _isAdjustingVolume = false;
        if (!_isFullscreen)
        {
            // Captured only on entry; leaving fullscreen must not overwrite the normal-window
            // placement.
            _normalWindowStateBeforeFullscreen = InitialWindowPlacement.Capture(this);
        }
        _isFullscreen = !_isFullscreen;
        ChromeClientArea.IsFullscreen = _isFullscreen;

        if (_isFullscreen)
        {
            // Conserve l'état exact avant le plein écran. Une fenêtre maximisée au démarrage
            // gardera ainsi la dimension de son écran de travail normal.
            _windowStateBeforeFullscreen = WindowState;
            // Counts as maximized if WPF reports Maximized or, when a handle exists, the native
            // window is zoomed.
            _windowWasMaximizedBeforeFullscreen = WindowState == System.Windows.WindowState.Maximized ||
                                                _windowHandle != IntPtr.Zero && IsZoomed(_windowHandle);
            _resizeModeBeforeFullscreen = ResizeMode;

            // Stays false without a handle or if GetWindowPlacement fails, and that skips the
            // placement restore on exit.
            _hasWindowPlacement = false;
            if (_windowHandle != IntPtr.Zero)
            {
                // The Win32 placement call needs Length set to the struct size before it is
                // called.
                _windowPlacementBeforeFullscreen = new WindowPlacement
                {
                    Length = (uint)Marshal.SizeOf<WindowPlacement>()
                };
                _hasWindowPlacement = GetWindowPlacement(_windowHandle, ref _windowPlacementBeforeFullscreen);
            }

            TitleRow.Height = new GridLength(0);
            TitleBar.Visibility = WpfVisibility.Collapsed;
            MenuRow.Height = new GridLength(0);

            // The toolbar follows the pinned setting unless the top bar is hidden for a display
            // change; the inner if/else is the body of this if.
            if (!_topBarHiddenForDisplayChange)
            if (_toolBarPinnedOpen)
            {
                ExpandToolBar(false);
            }
            else
            {
                CollapseToolBar();
            }

            ApplyPlaylistVisibility();

            VideoMonitorInfo? preferredVideoMonitor = usePreferredVideoDisplay
                ? GetPreferredVideoMonitor()
                : null;
            NativeRect? targetBounds = preferredVideoMonitor?.Monitor;
            // Topmost is requested only once startup is ready and no secondary windows are open.
            nint targetTopmost = _applicationStartupReady && !SecondaryWindowService.HasOpenWindows
                ? HwndTopmost
                : HwndNotTopmost;
            bool useNativeFullscreen = false;
            if (targetBounds.HasValue)
            {
                NativeRect bounds = targetBounds.Value;
                useNativeFullscreen = ApplyFullscreenNativeBounds(bounds, targetTopmost, updateOverlay: true, forceMove: false);
                // The audio device update is queued only when fullscreen moved to the preferred
                // video monitor.
                QueueAdaptiveAudioDeviceUpdate();
            }
            else if (TryGetFullscreenBounds(out NativeRect fallbackBounds))
            {
                useNativeFullscreen = ApplyFullscreenNativeBounds(fallbackBounds, targetTopmost, updateOverlay: true, forceMove: false);
            }

            // Native bounds could not be applied, so WPF maximization provides the fullscreen
            // area.
            if (!useNativeFullscreen)
            {
                ResizeMode = WpfResizeMode.NoResize;
                WindowState = System.Windows.WindowState.Maximized;
            }

            // Forces a synchronous layout pass so sizes are current before topmost protection
            // runs.
            AppShell.UpdateLayout();
            UpdateActiveTopmostProtection();
            ShowToast("Plein écran • Échap pour quitter");
        }
        else
        {
            // On exit, rows and resize mode are restored and the window goes through Normal before
            // the saved placement is reapplied.
            TitleRow.Height = GridLength.Auto;
            TitleBar.Visibility = WpfVisibility.Visible;
            MenuRow.Height = GridLength.Auto;
            ResizeMode = _resizeModeBeforeFullscreen;
            WindowState = System.Windows.WindowState.Normal;
            AppShell.UpdateLayout();

            if (_windowHandle != IntPtr.Zero && _hasWindowPlacement)
            {
                // Length is set again before the struct is passed by ref to SetWindowPlacement.
                _windowPlacementBeforeFullscreen.Length = (uint)Marshal.SizeOf<WindowPlacement>();
                SetWindowPlacement(_windowHandle, ref _windowPlacementBeforeFullscreen);
            }

            if (!_alwaysOnTop && _windowHandle != IntPtr.Zero)
            {
                // Important : sans ce retrait explicite, la fenêtre peut rester topmost
                // et se retrouver sous la barre bloquante lors de la restauration.
                SetWindowPos(_windowHandle, HwndNotTopmost, 0, 0, 0, 0, 563u);
            }

            // A window that was maximized before fullscreen returns to Maximized; otherwise it
            // gets its saved state back.
            WindowState = _windowWasMaximizedBeforeFullscreen
                ? System.Windows.WindowState.Maximized
                : _windowStateBeforeFullscreen;

            // Also maximizes at the Win32 level so the native state matches the WPF state.
            if (_windowWasMaximizedBeforeFullscreen && _windowHandle != IntPtr.Zero)
            {
                ShowWindow(_windowHandle, SwShowMaximized);
            }

            if (!_topBarHiddenForDisplayChange)
            if (_toolBarPinnedOpen)
            {
                ExpandToolBar(false);
            }
            else
            {
                CollapseToolBar();
            }

            ApplyPlaylistVisibility();
        }

        _displayRefreshService.SetFullscreen(_isFullscreen, _windowHandle);

        // Runs at Render priority so the window-state and layout changes above are processed
        // first; the maximize is applied again here for windows that were maximized.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_isClosing)
            {
                return;
            }

            try
            {
                if (!_isFullscreen && _windowWasMaximizedBeforeFullscreen)
                {
                    WindowState = System.Windows.WindowState.Maximized;
                    if (_windowHandle != IntPtr.Zero)
                    {
                        ShowWindow(_windowHandle, SwShowMaximized);
                    }
                }

                UpdateMaximizedWorkAreaInsets();
                UpdateResponsiveInterfaceScale();
                QueueResponsiveInterfaceScaleUpdate();
                RefreshVideoLayout();
                // The video output is attached again after the geometry change, and the overlay is
                // revealed only once the surface is ready.
                AttachVideoOutput();
                // Le viewport VO peut être ajusté asynchrone après les transitions mémoire/GPU.
                // Le recadrage de l'overlay suivra après son verdict anti-bandeau.
                if (_videoSurfaceReady)
                {
                    RevealOverlayAfterStartup();
                }
                BringFullscreenWindowsAboveTaskbar();
                // Playback that was held for the transition resumes here, at most once.
                if (_pendingPlaybackAfterWindowTransition)
                {
                    _pendingPlaybackAfterWindowTransition = false;
                    _mediaPlayer.SetPause(false);
                }
            }
            finally
            {
                // The finally block clears the transition flag even if a step throws; without it
                // every later toggle would be ignored.
                _fullscreenTransitionInProgress = false;
                QueuePlayerLayoutDiagnostics("fullscreen", detectBlankOverlay: true);
                SeedTopBarPointerPosition();
                // Pending minimize and desktop-toggle requests are queued at Input priority so
                // they run after this callback.
                if (_pendingWindowsMinimizeAfterFullscreenExit)
                {
                    Dispatcher.BeginInvoke(new Action(CompleteWindowsMinimizeAfterFullscreenExit),
                        DispatcherPriority.Input);
                }
                if (_pendingWindowsDesktopToggleAfterFullscreenExit)
                {
                    Dispatcher.BeginInvoke(new Action(CompleteWindowsDesktopToggleAfterFullscreenExit),
                        DispatcherPriority.Input);
                }
                TryStartPreparedPlayback();
                if (_videoSurfaceReady)
                {
                    RevealStartupWindowIfReady();
                }
                EndPlaybackControlsStartupStabilization();
                RecoverPlayerOverlayIfNeeded();
            }
        }), DispatcherPriority.Render);
    }

    /// <summary>
    /// Marks the overlay as no longer hidden for startup, updates its presentation, then tries the
    /// one-time window reveal and overlay recovery.
    /// </summary>
    private void RevealOverlayAfterStartup()
    {
        _videoOverlayHiddenForStartup = false;
        UpdateVideoOverlayPresentationState();
        RevealStartupWindowIfReady();
        RecoverPlayerOverlayIfNeeded();
    }

    /// <summary>
    /// Uncloaks the overlay and main window once. It waits if startup is in fullscreen but the
    /// fullscreen transition has not finished. A library count refresh deferred during cloaking is
    /// queued at Background priority.
    /// </summary>
    private void RevealStartupWindowIfReady()
    {
        if (!_startupWindowPresentationPending || _isClosing ||
            (_startVideoFullscreen && !_isFullscreen && _fullscreenTransitionInProgress))
        {
            return;
        }

        // La surface d'overlay reste invisible jusqu'au premier rendu réel mpv vérifié.
        SetWindowCloaked(_videoOverlayHandle, false);
        SetWindowCloaked(_windowHandle, false);
        _startupWindowsCloaked = false;
        _startupWindowPresentationPending = false;
        if (_deferredLibraryElementCountRefresh)
        {
            // The element count was deferred while the window was cloaked; refresh it once now that it is shown.
            _deferredLibraryElementCountRefresh = false;
            Dispatcher.BeginInvoke(new Action(QueueLibraryElementCountRefresh), DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Returns false for a null handle. Otherwise it returns true when the DWM call gives a
    /// non-negative result, passing 1 to cloak and 0 to uncloak.
    /// </summary>
    private static bool SetWindowCloaked(nint window, bool cloaked)
    {
        if (window == IntPtr.Zero)
        {
            return false;
        }

        int value = cloaked ? 1 : 0;
        return DwmSetWindowAttribute(window, 13, ref value, sizeof(int)) >= 0;
    }


    private void VideoView_OnMouseLeftButtonDown(object sender, WpfMouseButtonEventArgs e)
    {
        // Clicks on controls inside the video area reset the double-click state and are not
        // handled here.
        if (!IsFreeVideoArea(e.OriginalSource as DependencyObject))
        {
            _videoClickTimer.Stop();
            _lastVideoClickTick = -1L;
            return;
        }

        // Ignore the Left_Down of the same native click that just closed a WPF menu.
        // Without this, the click lands on the overlay and plays or pauses the media.
        if (_contextMenuLeftClickTimestamp == e.Timestamp ||
            _playbackOpenContextMenus.Any(static menu => menu.IsOpen))
        {
            _contextMenuLeftClickTimestamp = null;
            _videoClickTimer.Stop();
            _lastVideoClickTick = -1L;
            // Closes every open playback menu through a snapshot copy. The timestamp is cleared so
            // only this one click is swallowed.
            foreach (ContextMenu? playbackMenu in _playbackOpenContextMenus.ToArray())
            {
                if (playbackMenu.IsOpen)
                {
                    playbackMenu.IsOpen = false;
                }
            }
            e.Handled = true;
            return;
        }

        // Clicks are swallowed during a fullscreen transition.
        if (_fullscreenTransitionInProgress)
        {
            e.Handled = true;
            return;
        }
        // In pan mode a click never toggles playback; a drag starts only when a media item is
        // current.
        if (_videoPanModeEnabled)
        {
            if (_currentIndex >= 0)
            {
                BeginVideoPanDrag(e);
            }
            e.Handled = true;
            return;
        }

        long tick = Environment.TickCount64;
        WpfPoint position = e.GetPosition(VideoOverlay);
        int doubleClickDelay = GetVideoDoubleClickDelayMilliseconds();
        // A double click needs an earlier recorded click, the delay not yet passed, and at most 7
        // units of movement on each axis. With a first click at (100,100) at tick 1000 and a 250
        // ms delay, a click at (105,98) at tick 1200 qualifies; at tick 1300 it does not.
        bool isDoubleClick = _lastVideoClickTick >= 0L &&
                             tick - _lastVideoClickTick <= doubleClickDelay &&
                             Math.Abs(position.X - _lastVideoClickPosition.X) <= 7 &&
                             Math.Abs(position.Y - _lastVideoClickPosition.Y) <= 7;

        // Double-click fullscreen is off, so a single click can toggle playback at once without
        // waiting.
        if (!_toggleFullscreenOnDoubleClick)
        {
            _videoClickTimer.Stop();
            _lastVideoClickTick = -1L;
            if (_togglePlaybackOnSingleClick)
            {
                TogglePlayback();
            }

            e.Handled = true;
            return;
        }

        if (isDoubleClick)
        {
            _videoClickTimer.Stop();
            _lastVideoClickTick = -1L;
            ToggleFullscreen();
        }
        else
        {
            // A second click that fails the double-click test while the timer still runs toggles
            // playback here. This click then becomes the new first click.
            if (_togglePlaybackOnSingleClick && _lastVideoClickTick >= 0L && _videoClickTimer.IsEnabled &&
                _currentIndex >= 0)
            {
                TogglePlayback();
            }

            _lastVideoClickTick = tick;
            _lastVideoClickPosition = position;
            _videoClickTimer.Stop();
            // The timer interval equals the delay, so its expiry ends the double-click window.
            _videoClickTimer.Interval = TimeSpan.FromMilliseconds(doubleClickDelay);
            _videoClickTimer.Start();
        }

        e.Handled = true;
    }

    /// <summary>
    /// Takes the system value, capped at 280 ms and raised to at least 160 ms: 500 gives 280, 100
    /// gives 160, 200 stays 200.
    /// </summary>
    private static int GetVideoDoubleClickDelayMilliseconds()
    {
        // Respect the Windows-wide double-click interval, but keep video
        // playback/fullscreen responsive. Windows may advertise a longer delay.
        return Math.Clamp(Math.Min((int)GetDoubleClickTime(), 280), 160, 280);
    }

    /// <summary>
    /// Only a left-button release that ends a pan drag is handled; other releases pass through.
    /// </summary>
    private void VideoOverlay_OnMouseLeftButtonUp(object sender, WpfMouseButtonEventArgs e)
    {
        if (!_videoPanDragging)
        {
            return;
        }

        EndVideoPanDrag();
        e.Handled = true;
    }

    /// <summary>
    /// Pointer proximity is tracked on every move; panning happens only while dragging with the
    /// left button held.
    /// </summary>
    private void VideoOverlay_OnMouseMove(object sender, WpfMouseEventArgs e)
    {
        TrackPointerProximity("overlay-move");
        if (!_videoPanDragging || e.LeftButton != WpfMouseButtonState.Pressed)
        {
            return;
        }

        WpfPoint position = e.GetPosition(VideoOverlay);
        // Pan is the drag distance divided by the zoomed overlay size. At zoom 1 the scale is 2,
        // so an 800-wide overlay counts as 1600, and a 160-unit drag from pan 0 gives 0.1.
        double scale = Math.Clamp(Math.Pow(2, _videoZoom), 0.25, 10);
        double width = Math.Max(1, VideoOverlay.ActualWidth) * scale;
        double height = Math.Max(1, VideoOverlay.ActualHeight) * scale;

        // The rendered image moves with the mouse, so the mpv viewport moves against it.
        double nextPanX = _videoPanDragStartX + (position.X - _videoPanDragStart.X) / width;
        double nextPanY = _videoPanDragStartY + (position.Y - _videoPanDragStart.Y) / height;
        // Local state changes only if the player accepts the pan. It is stored clamped to -2..2
        // while the player gets the unclamped value.
        if (_mediaPlayer.SetVideoPan(nextPanX, nextPanY))
        {
            _videoPanX = Math.Clamp(nextPanX, -2.0, 2.0);
            _videoPanY = Math.Clamp(nextPanY, -2.0, 2.0);
            SaveCurrentMediaPlaybackPreferences();
        }

        e.Handled = true;
    }

    /// <summary>
    /// Cancels click detection and records the start point and start pan. Capturing the mouse keeps
    /// move and up events arriving when the pointer leaves the overlay.
    /// </summary>
    private void BeginVideoPanDrag(WpfMouseButtonEventArgs e)
    {
        _videoClickTimer.Stop();
        _lastVideoClickTick = -1L;
        _videoPanDragging = true;
        _videoPanDragStart = e.GetPosition(VideoOverlay);
        _videoPanDragStartX = _videoPanX;
        _videoPanDragStartY = _videoPanY;
        VideoOverlay.CaptureMouse();
    }

    /// <summary>
    /// Releases capture only if the overlay holds it, so capture held by another element is left
    /// alone.
    /// </summary>
    private void EndVideoPanDrag()
    {
        if (WpfMouse.Captured == VideoOverlay)
        {
            VideoOverlay.ReleaseMouseCapture();
        }

        _videoPanDragging = false;
    }

    /// <summary>
    /// Does nothing without current media or if the player rejects the pan. Local values reset only
    /// on success.
    /// </summary>
    private void ResetVideoPanPosition()
    {
        if (_currentIndex < 0 || !_mediaPlayer.SetVideoPan(0, 0))
        {
            return;
        }

        _videoPanX = 0;
        _videoPanY = 0;
        ShowToast(LocalizationService.GetKey("Playback.Pan.Recentered"));
    }

    /// <summary>
    /// Enabling pan mode first requires EnsureManualVideoFraming to succeed; disabling always
    /// proceeds. Handled is set only when the args carry a routed event.
    /// </summary>
    private void VideoPanButton_OnClick(object sender, WpfRoutedEventArgs e)
    {
        if (!_videoPanModeEnabled && !EnsureManualVideoFraming())
        {
            if (e.RoutedEvent is not null)
            {
                e.Handled = true;
            }
            return;
        }

        SetVideoPanMode(!_videoPanModeEnabled);
        if (!_videoPanModeEnabled)
        {
            ShowToast(LocalizationService.GetKey("Playback.Pan.Disabled"));
        }

        if (e.RoutedEvent is not null)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Setting the same mode again does nothing. Disabling ends any drag and enabling cancels
    /// pending click detection, and cursor, indicator, button color and labels follow the mode.
    /// </summary>
    private void SetVideoPanMode(bool enabled)
    {
        if (_videoPanModeEnabled == enabled)
        {
            return;
        }

        _videoPanModeEnabled = enabled;
        if (!enabled)
        {
            EndVideoPanDrag();
        }
        else
        {
            _videoClickTimer.Stop();
            _lastVideoClickTick = -1L;
        }

        VideoOverlay.Cursor = enabled ? WpfCursors.SizeAll : WpfCursors.Arrow;
        VideoPanModeIndicator.Visibility = enabled ? WpfVisibility.Visible : WpfVisibility.Collapsed;
        VideoPanButton.Foreground = enabled
            ? ThemeService.Brush("IconAccentBrush")
            : ThemeService.Brush("TextPrimaryShade009");
        UpdateVideoFramingLabels();
    }

    /// <summary>
    /// Moves to the next zoom step above or below the current percentage, 2 to the power of
    /// _videoZoom times 100. The 0.01 tolerance stops a step equal to the current value from being
    /// chosen.
    /// </summary>
    private void AdjustVideoPanModeZoom(int direction)
    {
        if (_currentIndex < 0 || direction == 0 || !EnsureManualVideoFraming())
        {
            return;
        }

        double currentPercent = Math.Pow(2, _videoZoom) * 100.0;
        int nextIndex = -1;
        if (direction > 0)
        {
            for (int i = 0; i < VideoPanZoomSteps.Length; i++)
            {
                if (VideoPanZoomSteps[i] > currentPercent + 0.01)
                {
                    nextIndex = i;
                    break;
                }
            }
        }
        else
        {
            for (int i = VideoPanZoomSteps.Length - 1; i >= 0; i--)
            {
                if (VideoPanZoomSteps[i] < currentPercent - 0.01)
                {
                    nextIndex = i;
                    break;
                }
            }
        }

        // With no step beyond the current value, the last step is used when zooming in and the
        // first when zooming out, so zoom stays at the end of the range.
        nextIndex = nextIndex < 0
            ? direction > 0 ? VideoPanZoomSteps.Length - 1 : 0
            : nextIndex;
        int roundedPercent = VideoPanZoomSteps[nextIndex];
        double mpvZoom = ZoomPercentToMpv(roundedPercent);
        // Nothing is stored or saved unless the player accepts the new zoom.
        if (!_mediaPlayer.SetVideoZoom(mpvZoom))
        {
            return;
        }

        _videoZoom = mpvZoom;
        SaveCurrentMediaPlaybackPreferences();
        PersistSession();
        ShowToast(LocalizationService.Format("Zoom vidéo • {0} %", roundedPercent));
    }

    /// <summary>
    /// The wheel is ignored if already handled, has zero delta, no media is current, or it is over
    /// controls. Pan mode uses it for stepped zoom.
    /// </summary>
    private void VideoOverlay_OnMouseWheel(object sender, WpfMouseWheelEventArgs e)
    {
        if (e.Handled || e.Delta == 0 || _currentIndex < 0 ||
            !IsFreeVideoArea(e.OriginalSource as DependencyObject))
        {
            return;
        }

        if (_videoPanModeEnabled)
        {
            AdjustVideoPanModeZoom(e.Delta > 0 ? 1 : -1);
            RestartControlsHideTimer();
            e.Handled = true;
            return;
        }

        // Volume changes by 5 per wheel event. Style 1 shows the indicator and style 2 the popup.
        if (_centerWheelVolumeEnabled)
        {
            ChangeVolume(e.Delta > 0 ? 5 : -5);
            if (_volumeControlStyle == 1)
            {
                ShowVolumeIndicator();
            }
            else if (_volumeControlStyle == 2)
            {
                ShowVolumePopup(true);
            }
        }
        else if (_centerWheelTimelineEnabled)
        {
            // Seeks forward or back by the configured seconds, converted to milliseconds.
            SeekRelative(e.Delta > 0
                ? _forwardSeconds * 1000
                : -_rewindSeconds * 1000);
            e.Handled = true;
            return;
        }
        else
        {
            // With no wheel action enabled, the event stays unhandled and keeps routing.
            return;
        }

        RestartControlsHideTimer();
        e.Handled = true;
    }
}
