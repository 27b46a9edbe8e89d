using FusePlayer.Controls;
using FusePlayer.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace FusePlayer
{
    /// <summary>
    /// Fuse Player's main window.
    /// Contains title bar, video viewport, toolbar, and controls.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Completes a display change by realigning and repainting the video overlay and then
        /// releasing any chrome that was hidden for the change. The generation argument is compared
        /// with _displayTransitionGeneration, so a callback queued for an earlier transition does
        /// nothing once a newer transition has started.
        /// </summary>
        private void FinishDisplayGeometryTransition(int generation)
        {
            // An early return here leaves the hide-for-display-change flags set, so a later call
            // can still finish the transition.
            if (_isClosing || generation != _displayTransitionGeneration || !IsDisplayGeometryReady)
                return;

            // On the library home the player is not presented, so the flags are simply cleared and
            // nothing is realigned or repainted.
            if (_isLibraryHomeVisible)
            {
                _topBarHiddenForDisplayChange = false;
                _toolBarHideTimerBeforeDisplayChange = false;
                _videoOverlayHiddenForDisplayChange = false;
                UiPerformanceTrace.Event(
                    "PLAYER_TOPBAR_TRANSITION_RELEASED",
                    $"reason=library-home generation={generation} visibility={ToolBarHost.Visibility}");
                return;
            }

            // The hide flags stay set while a dialog is open;
            // ResumeDisplayGeometryTransitionAfterDialog calls back into this method once the last
            // modal dialog has closed.
            if (_modalDialogDepth > 0 || _settingsDialogOpening ||
                _auxiliaryDialogs.Any(dialog => dialog.IsVisible))
            {
                UiPerformanceTrace.Event(
                    "PLAYER_DISPLAY_PRESENTATION_DEFERRED",
                    $"generation={generation} reason=dialog");
                return;
            }

            // The startup hide takes precedence, and the display-change flags are kept for a later
            // call.
            if (_videoOverlayHiddenForStartup)
            {
                UiPerformanceTrace.Event(
                    "PLAYER_DISPLAY_PRESENTATION_DEFERRED",
                    $"generation={generation} reason=startup");
                return;
            }

            // The overlay window's own layout is flushed before its native rectangle is
            // recalculated and set.
            _videoOverlayWindow?.UpdateLayout();
            AlignVideoOverlayWindow();
            RequestVideoSurfaceRedraw();
            // If chrome was hidden for the change, the deferred release path restores it.
            // Otherwise only the overlay recovery check runs.
            if (_topBarHiddenForDisplayChange || _videoOverlayHiddenForDisplayChange)
            {
                TryReleaseDeferredPlayerChromePresentation("geometry-finished");
            }
            else
            {
                RecoverPlayerOverlayIfNeeded();
            }
            // Fullscreen ordering and the seeded top-bar pointer position are refreshed on both
            // paths, after the overlay has been moved.
            BringFullscreenWindowsAboveTaskbar();
            SeedTopBarPointerPosition();
        }

        /// <summary>
        /// Re-enters the transition after a dialog closes. It acts only when a transition still has
        /// hidden chrome and no modal, settings or visible auxiliary dialog remains.
        /// </summary>
        private void ResumeDisplayGeometryTransitionAfterDialog()
        {
            if (_isClosing || (!_videoOverlayHiddenForDisplayChange &&
                !_topBarHiddenForDisplayChange) ||
                _modalDialogDepth > 0 || _settingsDialogOpening ||
                _auxiliaryDialogs.Any(dialog => dialog.IsVisible))
            {
                return;
            }

            // Close animations can outlive the modal handler. Let WPF confirm
            // that no dialog window remains visible before promoting the player.
            Dispatcher.BeginInvoke(
                new Action(() => FinishDisplayGeometryTransition(
                    _displayTransitionGeneration)),
                DispatcherPriority.Render);
        }

        /// <summary>
        /// Invalidates the video host window and then follows the first-child chain under it. This
        /// covers the host plus at most three nested levels, giving four RedrawWindow calls at
        /// most.
        /// </summary>
        private void RequestVideoSurfaceRedraw()
        {
            const uint getWindowChild = 5; // GW_CHILD
            const uint redrawFlags = 0x0001u | 0x0080u | 0x0400u; // RDW_INVALIDATE | RDW_ALLCHILDREN | RDW_FRAME

            IntPtr window = VideoView.NativeHandle;
            // If the video view has no native window yet, there is nothing to repaint.
            if (window == IntPtr.Zero)
                return;

            // Redraw the host window and its nested child windows after a
            // display change. This is a paint-only operation: it never resizes,
            // recreates or touches the playback engine.
            for (int depth = 0;
                 window != IntPtr.Zero && depth < 4;
                 window = GetRelatedWindow(
                     window,
                     getWindowChild),
                 depth++)
            {
                // With a host that has one child, which in turn has one child, three windows are
                // invalidated and the loop stops when GetRelatedWindow returns zero.
                RedrawWindow(
                    window,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    redrawFlags);
            }
        }

        /// <summary>
        /// Runs a dialog call inside a nesting counter so that only the outermost dialog snapshots
        /// and restores the overlay state. For example, if an outer dialog opens an inner one, the
        /// depth goes 0 to 1 (snapshot taken), 1 to 2, back to 1 (nothing happens), then 0
        /// (restore).
        /// </summary>
        private T ShowModalDialog<T>(Func<T> showDialog)
        {
            // The post-increment compares the old depth, so the overlay visibility is recorded
            // only on the transition from zero to one.
            if (_modalDialogDepth++ == 0)
            {
                _restoreVideoOverlayAfterModalDialog =
                    _videoOverlayWindow?.IsVisible ?? false;
                UpdateVideoOverlayPresentationState();
            }

            try
            {
                return showDialog();
            }
            finally
            {
                // Because this runs in finally, the depth is decremented even when showDialog
                // throws. Math.Max keeps the counter from going negative.
                _modalDialogDepth = Math.Max(0, _modalDialogDepth - 1);
                if (_modalDialogDepth == 0)
                {
                    bool restoreVideoOverlay =
                        _restoreVideoOverlayAfterModalDialog;
                    // The snapshot is cleared before it is used, so the next outermost dialog
                    // starts from false.
                    _restoreVideoOverlayAfterModalDialog = false;

                    if (restoreVideoOverlay && !_isClosing)
                        UpdateVideoOverlayPresentationState();

                    if (!_isClosing)
                    {
                        // The topmost policy is queued at Background priority instead of running
                        // inline, so it runs after higher-priority dispatcher work left over from
                        // closing the dialog.
                        Dispatcher.BeginInvoke(
                            UpdateActiveTopmostProtection,
                            DispatcherPriority.Background);
                        ResumeDisplayGeometryTransitionAfterDialog();
                        // A modal dialog can interrupt the restart callback or
                        // native geometry transition. Re-arm the existing hover
                        // timers once the dialog has closed.
                        RearmPlaybackBarAutoHideTimers();
                    }
                }
            }
        }

        /// <summary>
        /// Places the overlay window exactly over VideoViewport's on-screen rectangle in physical
        /// pixels. It skips the work during a live resize, where ResizeLiveVideoWindows moves the
        /// native video windows directly.
        /// </summary>
        private void AlignVideoOverlayWindow()
        {
            if (_videoOverlayWindow == null || _isClosing || _isLiveWindowResize ||
                !IsLoaded || WindowState == WindowState.Minimized ||
                VideoViewport.ActualWidth < 1 ||
                VideoViewport.ActualHeight < 1)
            {
                return;
            }

            // PointToScreen throws if the visual is not connected to a presentation source, so the
            // method returns until the viewport is attached.
            if (PresentationSource.FromVisual(VideoViewport) == null)
                return;

            // ActualWidth/ActualHeight are logical units. Native windows need
            // physical pixels; using the logical size on a scaled monitor
            // produces a black frame inset by the display scale.
            Point viewportTopLeft = VideoViewport.PointToScreen(new Point(0, 0));
            Point viewportBottomRight = VideoViewport.PointToScreen(new Point(
                VideoViewport.ActualWidth,
                VideoViewport.ActualHeight));
            // Math.Min and Math.Abs keep the rectangle valid if the transformed corners come back
            // in reversed order. For example, an 800x450 viewport at 150% scale becomes 1200x675
            // physical pixels.
            int left = (int)Math.Round(Math.Min(
                viewportTopLeft.X,
                viewportBottomRight.X));
            int top = (int)Math.Round(Math.Min(
                viewportTopLeft.Y,
                viewportBottomRight.Y));
            int width = Math.Max(1, (int)Math.Round(Math.Abs(
                viewportBottomRight.X - viewportTopLeft.X)));
            int height = Math.Max(1, (int)Math.Round(Math.Abs(
                viewportBottomRight.Y - viewportTopLeft.Y)));

            // WPF's Topmost flag on the overlay is cleared unless a menu or version picker
            // currently needs it; topmost order is otherwise managed natively.
            if (_videoOverlayWindow.Topmost && !HasOpenMenuOrVersionPicker)
                _videoOverlayWindow.Topmost = false;

            // The native handle is cached on first use and reused for every later alignment.
            if (_videoOverlayHandle == IntPtr.Zero)
                _videoOverlayHandle = new WindowInteropHelper(_videoOverlayWindow).Handle;

            if (_videoOverlayHandle != IntPtr.Zero)
            {
                // When z-order is not suppressed, the zero insert-after handle means HWND_TOP, so
                // the move also raises the overlay within its band.
                uint flags = SwpNoActivate |
                    SwpNoOwnerZOrder;
                // Leave the Z-order untouched while the player is inactive or
                // while a menu, version picker or secondary window is open.
                if (!IsActive || HasOpenMenuOrVersionPicker ||
                    SecondaryWindowService.HasOpenWindows)
                {
                    flags |= SwpNoZOrder;
                }

                // An unchanged geometry request can still make the video child
                // briefly disappear during window ownership/Z-order changes.
                // Only move or size the overlay when its physical rectangle
                // actually changes.
                NativeRect currentBounds;
                // If GetWindowRect fails, the current bounds are unknown and the window is
                // repositioned anyway.
                bool hasCurrentBounds =
                    GetWindowRect(_videoOverlayHandle, out currentBounds);
                if (!hasCurrentBounds ||
                    currentBounds.Left != left ||
                    currentBounds.Top != top ||
                    currentBounds.Right - currentBounds.Left != width ||
                    currentBounds.Bottom - currentBounds.Top != height)
                {
                    SetWindowPos(
                        _videoOverlayHandle,
                        IntPtr.Zero,
                        left,
                        top,
                        width,
                        height,
                        flags);
                }

                // Diagnostics are queued whenever a handle exists, even if the rectangle already
                // matched and SetWindowPos was skipped.
                QueuePlayerLayoutDiagnostics("overlay-aligned");
            }
        }

        /// <summary>
        /// Message hook on the overlay window. It handles Win+M in fullscreen, Win+Shift+arrow
        /// monitor moves, and resize hit-testing for the borderless parent. Any message not handled
        /// here returns zero with handled unchanged, so normal processing continues.
        /// </summary>
        private IntPtr VideoOverlayWindowProcedure(
            IntPtr window,
            int message,
            IntPtr wParam,
            IntPtr lParam,
            ref bool handled)
        {
            const int hitBottomLeft = 16;   // HTBOTTOMLEFT
            const int hitBottomRight = 17;  // HTBOTTOMRIGHT

            // This branch does not set handled, so the key message still reaches its normal
            // handler after the delayed minimise is scheduled.
            if ((message == WmKeyDown || message == WmSysKeyDown) &&
                wParam.ToInt32() == VkM && _isFullscreen && IsWindowsKeyPressed() &&
                !IsWindowsShiftPressed() && !IsControlOrAltPressed())
            {
                // The overlay can receive Win+M before the restored parent
                // window. The delayed restore protects the minimise command
                // without moving it if the user cancels before release.
                ScheduleWindowsMinimizeAfterFullscreenExit();
            }

            // Bit 30 of lParam is the previous-key-state flag. Requiring it to be zero means only
            // the initial press moves the window, not auto-repeats while the keys are held. The
            // message is consumed only when MoveWindowToAdjacentMonitor reports that it moved the
            // window.
            if (!handled && (message == WmKeyDown || message == WmSysKeyDown) &&
                (lParam.ToInt64() & 0x40000000L) == 0 &&
                IsWindowsShiftPressed() &&
                TryGetVirtualKeyDirection(wParam.ToInt32(), out Key direction) &&
                MoveWindowToAdjacentMonitor(direction))
            {
                handled = true;
                return IntPtr.Zero;
            }

            // The video overlay is a transparent child window layered above the
            // parent HWND. It must participate in resize hit-testing by
            // delegating borderless-window edge zones back to the parent.
            if (message == WmNcHitTest && (_isLibraryHomeVisible || _modalDialogDepth > 0 || SecondaryWindowService.IsModalOpen))
            {
                handled = true;
                return new IntPtr(HitTransparent);
            }

            // Corner handling applies only to a normal, windowed, non-fullscreen player, and only
            // when the cursor position can be read.
            if (message == WmNcHitTest && !_isClosing && !_isFullscreen &&
                WindowState == WindowState.Normal &&
                GetCursorPos(out NativePoint cursor))
            {
                if (GetWindowRect(
                    _windowHandle != IntPtr.Zero ? _windowHandle : window,
                    out NativeRect bounds))
                {
                    // The corner zone is 7 logical pixels scaled to the window's DPI. The tests
                    // are half-open, so with a bottom edge at 1000 and an 11-pixel zone, rows 989
                    // through 999 count as bottom.
                    int corner = GetPhysicalCornerSize(
                        _windowHandle != IntPtr.Zero ? _windowHandle : window,
                        7);
                    bool atBottom = cursor.Y >= bounds.Bottom - corner &&
                        cursor.Y < bounds.Bottom;
                    bool atLeft = cursor.X >= bounds.Left &&
                        cursor.X < bounds.Left + corner;
                    bool atRight = cursor.X >= bounds.Right - corner &&
                        cursor.X < bounds.Right;
                    // Only the two bottom corners fall through to the parent. Top corners and
                    // plain edges are left to the overlay.
                    if (atBottom && (atLeft || atRight))
                    {
                        handled = true;
                        return new IntPtr(HitTransparent);
                    }
                }
            }

            // If a non-client button press still arrives with a bottom-corner hit code, the
            // parent's sizing loop is started by hand. Capture is released first, and the WMSZ
            // corner value is combined with ScSize so sizing starts from that corner.
            if (message == WmNcLeftButtonDown && _windowHandle != IntPtr.Zero &&
                (wParam.ToInt32() == hitBottomLeft ||
                 wParam.ToInt32() == hitBottomRight))
            {
                ReleaseCapture();
                int edge = wParam.ToInt32() == hitBottomLeft
                    ? WmsizingBottomleft
                    : WmsizingBottomright;
                SendMessage(_windowHandle, WmSysCommand,
                    new IntPtr(ScSize | edge), IntPtr.Zero);
                handled = true;
                return IntPtr.Zero;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Converts a logical pixel count to physical pixels for the window's DPI, rounding up.
        /// Without a handle, or if GetDpiForWindow returns 0, 96 DPI is assumed. Math.Max never
        /// lets the result fall below the logical count, so at 120 DPI 7 becomes ceil(8.75) = 9,
        /// and below 96 DPI it stays 7.
        /// </summary>
        private static int GetPhysicalCornerSize(IntPtr window, int logicalPixels)
        {
            uint dpi = window == IntPtr.Zero ? 96u : GetDpiForWindow(window);
            if (dpi == 0)
                dpi = 96u;
            return Math.Max(
                logicalPixels,
                (int)Math.Ceiling(logicalPixels * dpi / 96.0));
        }

        /// <summary>
        /// Applies active topmost targeting. The player stays top-most whilst
        /// automatic or forced mode is active, with dialog, transient input,
        /// taskbar and external application-exit exceptions.
        /// </summary>
        private void UpdateActiveTopmostProtection()
        {
            // Do nothing until the application has finished starting up.
            if (!_applicationStartupReady)
                return;

            // _alwaysOnTop is recomputed on every call and is also read by the WinEvent callback,
            // which ignores overlay events while it is false.
            _alwaysOnTop = ShouldKeepWindowTopmostNow();

            // After a Windows command suspends topmost, it stays released until the resume tick
            // has passed and the player is visible, not minimised and the foreground process. In
            // addition, either a restore must be pending or the player must have been seen
            // inactive in the meantime.
            if (_windowsCommandTopmostSuspended)
            {
                long now = Environment.TickCount64;
                // This is true whenever the player is minimised or iconic.
                bool systemMenuActive =
                    WindowState == WindowState.Minimized ||
                    (_windowHandle != IntPtr.Zero && IsIconic(_windowHandle));
                bool playerVisible = _windowHandle != IntPtr.Zero &&
                    IsWindowVisible(_windowHandle);
                // Foreground ownership is decided by comparing process IDs, so any window of this
                // process counts as the player being in the foreground.
                GetWindowThreadProcessId(GetForegroundWindow(),
                    out uint foregroundProcess);
                bool playerForeground = (int)foregroundProcess ==
                    Environment.ProcessId;

                // Once set, this latch stays set until the suspension ends, so a single inactive
                // observation is enough for the second resume path.
                if (systemMenuActive || !playerVisible || !playerForeground)
                    _windowsCommandObservedInactive = true;

                bool commandHandoffComplete =
                    _windowsCommandRestorePending &&
                    now >= _windowsCommandResumeNotBeforeTick &&
                    playerVisible && !systemMenuActive && playerForeground;

                bool restoredAfterSystemMenu =
                    _windowsCommandObservedInactive &&
                    now >= _windowsCommandResumeNotBeforeTick &&
                    playerVisible && !systemMenuActive && playerForeground;

                // Clearing all three flags together ends the suspension completely; execution then
                // falls through to the normal policy in the same call.
                if (commandHandoffComplete || restoredAfterSystemMenu)
                {
                    _windowsCommandTopmostSuspended = false;
                    _windowsCommandObservedInactive = false;
                    _windowsCommandRestorePending = false;
                    // Continue through the ordinary policy below.
                }
                else
                {
                    ReleaseActiveTopmost();
                    return;
                }
            }

            // Selective mode lets screen-capture tools and other foreground
            // applications come to the front. Forced mode leaves this false.
            bool allowScreenCapture =
                _topmostBehavior == "selective";

            // In selective mode, a pending request from an external application to take the
            // foreground releases topmost before the screen-capture check runs.
            if (allowScreenCapture && _externalApplicationForegroundPending)
            {
                ReleaseActiveTopmost();
                return;
            }

            if (allowScreenCapture && IsWindowsScreenCaptureForeground())
            {
                ReleaseActiveTopmost();
                return;
            }

            // Any open secondary window releases topmost, in both selective and forced modes.
            if (SecondaryWindowService.HasOpenWindows)
            {
                ReleaseActiveTopmost();
                return;
            }

            // Dialogs own the user's attention. Freeze the existing Z-order
            // and do not call SetWindowPos while a modal dialog is open.
            if (_modalDialogDepth > 0 || _settingsDialogOpening ||
                _auxiliaryDialogs.Any(dialog => dialog.IsVisible))
            {
                return;
            }

            // Audio/subtitle menus and version pickers have their own owner and
            // topmost roots. Do not rapidly toggle either root while one is
            // open; player movement/resizing closes it independently.
            if (HasOpenMenuOrVersionPicker)
                return;

            // With topmost wanted, matching overlays are hidden before MaintainActiveTopmost
            // raises the player, so the player is not left beneath them.
            if (_alwaysOnTop && _modalDialogDepth == 0)
            {
                if (ShouldProtectAgainstDiscordOverlay())
                    HideDiscordOverlayWindows();

                MaintainActiveTopmost();
            }
            else
            {
                ReleaseActiveTopmost();
            }
        }

        /// <summary>
        /// Reports whether the foreground window belongs to another process and looks like a
        /// screen-capture tool. It tries the process name, then the window title, then the class
        /// name, and the first match wins. Zero, either player handle, or a window from this
        /// process returns false.
        /// </summary>
        private bool IsWindowsScreenCaptureForeground()
        {
            IntPtr foreground = GetForegroundWindow();
            if (foreground == IntPtr.Zero ||
                foreground == _windowHandle ||
                foreground == _videoOverlayHandle)
            {
                return false;
            }

            GetWindowThreadProcessId(foreground, out uint processId);
            if ((int)processId == Environment.ProcessId)
                return false;

            // If the process lookup fails, processName stays empty, the name test cannot match,
            // and the title and class tests still run.
            string processName = string.Empty;
            try
            {
                using Process process = Process.GetProcessById((int)processId);
                processName = process.ProcessName;
            }
            catch (ArgumentException)
            {
                // The process can legitimately exit between foreground query and
                // lookup; classic title/class detection still applies below.
            }
            catch (InvalidOperationException)
            {
            }

            if (processName.Equals("SnippingTool", StringComparison.OrdinalIgnoreCase) ||
                processName.Equals("ScreenClippingHost", StringComparison.OrdinalIgnoreCase) ||
                processName.Equals("ScreenSketch", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Titles and class names longer than the 256-character buffers are truncated before
            // the substring checks.
            var title = new System.Text.StringBuilder(256);
            GetWindowText(foreground, title, title.Capacity);
            string foregroundTitle = title.ToString();
            if (foregroundTitle.Contains("Snipping Tool", StringComparison.OrdinalIgnoreCase) ||
                foregroundTitle.Contains("Screen snip", StringComparison.OrdinalIgnoreCase) ||
                foregroundTitle.Contains("Capture d’écran", StringComparison.OrdinalIgnoreCase) ||
                foregroundTitle.Contains("Outil Capture", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var className = new System.Text.StringBuilder(256);
            GetClassName(foreground, className, className.Capacity);
            string foregroundClass = className.ToString();
            return foregroundClass.Contains("ScreenClipping", StringComparison.OrdinalIgnoreCase) ||
                foregroundClass.Contains("SnippingTool", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Windows lets even topmost owned Fuse windows appear behind another
        /// application. When that application is Discord's transparent overlay,
        /// demote only the overlay covering the player; never interfere with
        /// arbitrary applications.
        /// </summary>
        private bool ShouldProtectAgainstDiscordOverlay()
        {
            if (_isClosing || _modalDialogDepth > 0 ||
                SecondaryWindowService.HasOpenWindows || _windowHandle == IntPtr.Zero)
            {
                return false;
            }

            IntPtr foreground = GetForegroundWindow();
            if (foreground == IntPtr.Zero)
                return false;

            // Ask whether one of our own windows holds the foreground.
            GetWindowThreadProcessId(foreground, out uint foregroundProcess);
            // When this process is in the foreground, the timestamp is refreshed. The result is
            // true only if the main window or video overlay itself is the foreground; other
            // windows of this process, such as menus, give false.
            if ((int)foregroundProcess == Environment.ProcessId)
            {
                _lastFuseForegroundTick = Environment.TickCount64;
                return foreground == _windowHandle ||
                    foreground == _videoOverlayHandle;
            }

            if (!IsDiscordOverlayWindow(foreground))
                return false;

            // Only act on an overlay that covers the player.
            if (!IsDiscordOverlayAssociatedWithFuse(foreground))
                return false;

            // Only act while Fuse held the foreground within the last
            // 1.2 seconds.
            return Environment.TickCount64 - _lastFuseForegroundTick <= 1200;
        }

        /// <summary>
        /// Raises the main window, the video overlay and the active tooltip to HWND_TOPMOST without
        /// moving, sizing, activating or redrawing them.
        /// </summary>
        private void MaintainActiveTopmost()
        {
            if (!_applicationStartupReady)
                return;

            if (_isClosing || _windowHandle == IntPtr.Zero ||
                HasOpenMenuOrVersionPicker || SecondaryWindowService.HasOpenWindows)
            {
                return;
            }

            // The topmost state is applied once until it is released again.
            if (_activeTopmostApplied)
                return;

            const uint activeTopmostFlags =
                SwpNoMove |
                SwpNoSize |
                SwpNoActivate |
                0x0008u; // SWP_NOREDRAW

            // Matching overlays are demoted to non-topmost first, so raising the player puts it
            // above them.
            DemoteDiscordOverlayWindows(activeTopmostFlags);
            SetWindowPos(_windowHandle, HwndTopmost, 0, 0, 0, 0, activeTopmostFlags);
            if (_videoOverlayHandle != IntPtr.Zero)
            {
                SetWindowPos(
                    _videoOverlayHandle,
                    HwndTopmost,
                    0,
                    0,
                    0,
                    0,
                    activeTopmostFlags);
            }
            if (_activeToolTipHandle != IntPtr.Zero)
            {
                SetWindowPos(
                    _activeToolTipHandle,
                    HwndTopmost,
                    0,
                    0,
                    0,
                    0,
                    activeTopmostFlags);
            }
            // Only ReleaseActiveTopmost clears this flag, so further calls do nothing until the
            // next release.
            _activeTopmostApplied = true;
        }

        /// <summary>
        /// Drops every player-related window back to non-topmost. The early return happens only
        /// when nothing was applied and no handle exists. With any handle present, the demotion
        /// calls run even if topmost was never applied.
        /// </summary>
        private void ReleaseActiveTopmost()
        {
            if (!_activeTopmostApplied && _windowHandle == IntPtr.Zero &&
                _videoOverlayHandle == IntPtr.Zero && _activeToolTipHandle == IntPtr.Zero)
            {
                return;
            }

            // Unlike the raise flags, these add SwpNoOwnerZOrder so demoting a window does not
            // also reorder its owner.
            const uint targetWindowReleaseFlags =
                SwpNoMove |
                SwpNoSize |
                SwpNoActivate |
                SwpNoOwnerZOrder |
                0x0008u; // SWP_NOREDRAW

            // Secondary dialogs release themselves before the main window yields
            // the spatial overlay.
            foreach (Window dialog in _auxiliaryDialogs.Where(dialog => dialog.IsVisible))
            {
                IntPtr handle = new WindowInteropHelper(dialog).Handle;
                if (handle != IntPtr.Zero)
                {
                    SetWindowPos(
                        handle,
                        HwndNotTopmost,
                        0,
                        0,
                        0,
                        0,
                        targetWindowReleaseFlags);
                }
            }

            // Demote the tooltip host before the player windows so a restored
            // transient cannot briefly sit above the player.
            if (_activeToolTipHandle != IntPtr.Zero)
            {
                SetWindowPos(
                    _activeToolTipHandle,
                    HwndNotTopmost,
                    0,
                    0,
                    0,
                    0,
                    targetWindowReleaseFlags);
            }

            if (_videoOverlayHandle != IntPtr.Zero)
            {
                SetWindowPos(
                    _videoOverlayHandle,
                    HwndNotTopmost,
                    0,
                    0,
                    0,
                    0,
                    targetWindowReleaseFlags);
            }

            // The main window is demoted last, after dialogs, the tooltip and the overlay.
            if (_windowHandle != IntPtr.Zero)
            {
                SetWindowPos(
                    _windowHandle,
                    HwndNotTopmost,
                    0,
                    0,
                    0,
                    0,
                    targetWindowReleaseFlags);
            }

            _activeTopmostApplied = false;
        }

        /// <summary>
        /// Enumerates every top-level window and sets each visible matched overlay that covers the
        /// player to non-topmost. The callback returns true so enumeration continues past matches.
        /// Nothing is enumerated while no matching process ID is known.
        /// </summary>
        private void DemoteDiscordOverlayWindows(uint flags)
        {
            RefreshDiscordProcessIds();
            if (_discordProcessIds.Count == 0)
                return;

            EnumWindows((window, _) =>
            {
                if (IsWindowVisible(window) && IsDiscordOverlayWindow(window) &&
                    IsDiscordOverlayAssociatedWithFuse(window))
                {
                    SetWindowPos(window, HwndNotTopmost, 0, 0, 0, 0, flags);
                }
                return true;
            }, IntPtr.Zero);
        }

        /// <summary>
        /// Installs one out-of-context WinEvent hook for object-show events from other processes.
        /// The guard makes repeated calls harmless, and nothing is installed once closing has
        /// begun.
        /// </summary>
        private void InstallDiscordOverlayProtection()
        {
            if (_discordOverlayShowHook != IntPtr.Zero || _isClosing)
                return;

            // The delegate is stored in a field and held by a GCHandle so it stays alive while
            // native code holds a pointer to it.
            _discordOverlayEventCallback = DiscordOverlayWindowShown;
            _discordOverlayCallbackHandle = GCHandle.Alloc(_discordOverlayEventCallback);
            _discordOverlayShowHook = SetWinEventHook(
                EventObjectShow,
                EventObjectShow,
                IntPtr.Zero,
                _discordOverlayEventCallback,
                0,
                0,
                WinEventOutOfContext | WinEventSkipOwnProcess);

            // If the hook could not be set, the handle is freed and the delegate dropped. The hook
            // field stays zero, so a later call can try again.
            if (_discordOverlayShowHook == IntPtr.Zero)
            {
                _discordOverlayCallbackHandle.Free();
                _discordOverlayEventCallback = null;
            }
        }

        /// <summary>
        /// WinEvent callback run whenever another process shows a window. It hides the window if it
        /// is a matched overlay covering the player while topmost is wanted.
        /// </summary>
        private void DiscordOverlayWindowShown(
            IntPtr hook,
            uint eventType,
            IntPtr window,
            int objectId,
            int childId,
            uint eventThread,
            uint eventTime)
        {
            // An object ID of zero means the event concerns the window itself rather than a child
            // object within it.
            if (!_alwaysOnTop || _isClosing || eventType != EventObjectShow ||
                objectId != 0 || window == IntPtr.Zero)
            {
                return;
            }

            if (!IsDiscordOverlayWindow(window) ||
                !IsDiscordOverlayAssociatedWithFuse(window))
            {
                return;
            }

            // Only hide the overlay while Fuse holds, or very recently held,
            // the foreground.
            GetWindowThreadProcessId(GetForegroundWindow(), out uint foregroundProcess);
            // This mirrors the 1200 ms window in ShouldProtectAgainstDiscordOverlay: the event is
            // ignored if another process is in the foreground and the player has not held it
            // recently.
            if ((int)foregroundProcess != Environment.ProcessId &&
                Environment.TickCount64 - _lastFuseForegroundTick > 1200)
            {
                return;
            }

            // ShowWindowAsync posts the hide to the overlay's own thread, so this callback does
            // not wait on the other process.
            ShowWindowAsync(window, SwHide);
        }

        /// <summary>
        /// Same enumeration as DemoteDiscordOverlayWindows, but matching windows are hidden instead
        /// of demoted. The process-set count is read under the lock here.
        /// </summary>
        private void HideDiscordOverlayWindows()
        {
            RefreshDiscordProcessIds();
            lock (_discordProcessLock)
            {
                if (_discordProcessIds.Count == 0)
                    return;
            }

            EnumWindows((window, _) =>
            {
                if (IsWindowVisible(window) && IsDiscordOverlayWindow(window) &&
                    IsDiscordOverlayAssociatedWithFuse(window))
                {
                    // Hiding the overlay makes Windows reveal the HWND_TOPMOST
                    // Fuse surfaces beneath it.
                    ShowWindowAsync(window, SwHide);
                }
                return true;
            }, IntPtr.Zero);
        }

        /// <summary>
        /// Decides whether an overlay covers the player. It compares the overlay against the video
        /// overlay while that is visible, otherwise against the main window.
        /// </summary>
        private bool IsDiscordOverlayAssociatedWithFuse(IntPtr window)
        {
            IntPtr target = _videoOverlayHandle != IntPtr.Zero &&
                IsWindowVisible(_videoOverlayHandle)
                    ? _videoOverlayHandle
                    : _windowHandle;
            if (target == IntPtr.Zero || !GetWindowRect(window, out NativeRect discordRect) ||
                !GetWindowRect(target, out NativeRect targetRect))
            {
                return false;
            }

            // The overlap is clamped at zero, so rectangles that do not intersect give an area of
            // zero.
            int overlapWidth = Math.Max(0,
                Math.Min(discordRect.Right, targetRect.Right) -
                Math.Max(discordRect.Left, targetRect.Left));
            int overlapHeight = Math.Max(0,
                Math.Min(discordRect.Bottom, targetRect.Bottom) -
                Math.Max(discordRect.Top, targetRect.Top));
            // Areas are computed in long so that multiplying large screen rectangles cannot
            // overflow int.
            long discordArea = Math.Max(0L,
                (long)(discordRect.Right - discordRect.Left) *
                (discordRect.Bottom - discordRect.Top));
            long targetArea = Math.Max(0L,
                (long)(targetRect.Right - targetRect.Left) *
                (targetRect.Bottom - targetRect.Top));
            if (discordArea == 0 || targetArea == 0)
                return false;

            // The 65% threshold of the smaller area keeps the protection
            // targeted at overlays covering the player rather than unrelated
            // topmost windows.
            return (long)overlapWidth * overlapHeight >= Math.Min(discordArea, targetArea) * 0.65;
        }

        /// <summary>
        /// A window matches only if its process ID is in the cached set. It must then have the
        /// overlay title prefix together with the expected class name, or the input-trap class name
        /// on its own.
        /// </summary>
        private bool IsDiscordOverlayWindow(IntPtr window)
        {
            if (window == IntPtr.Zero)
                return false;

            // The cache refresh runs before the ID lookup, so a newly started process can be
            // recognised within the refresh interval.
            RefreshDiscordProcessIds();
            GetWindowThreadProcessId(window, out uint processId);
            lock (_discordProcessLock)
            {
                if (!_discordProcessIds.Contains(processId))
                    return false;
            }

            var title = new System.Text.StringBuilder(128);
            GetWindowText(window, title, title.Capacity);
            var className = new System.Text.StringBuilder(128);
            GetClassName(window, className, className.Capacity);

            return (title.ToString().StartsWith("Discord Overlay", StringComparison.OrdinalIgnoreCase) &&
                    className.ToString() == "Chrome_WidgetWin_1") ||
                   className.ToString() == "DiscordDesktopOverlayInputTrap";
        }

        /// <summary>
        /// Rebuilds the cached process-ID set at most every 2000 ms while it is non-empty. While
        /// the set is empty, every call enumerates processes again.
        /// </summary>
        private void RefreshDiscordProcessIds()
        {
            long tick = Environment.TickCount64;
            lock (_discordProcessLock)
            {
                if (tick < _nextDiscordProcessRefresh && _discordProcessIds.Count > 0)
                    return;
            }

            // The next-refresh time is written outside the lock, and the process enumeration also
            // runs outside it. Only the swap of the shared set is done under the lock.
            _nextDiscordProcessRefresh = tick + 2000;
            var discordProcessIds = new HashSet<uint>();

            foreach (Process discordProcess in Process.GetProcessesByName("Discord"))
            {
                try
                {
                    discordProcessIds.Add((uint)discordProcess.Id);
                }
                finally
                {
                    // Each Process object is disposed as soon as its ID has been copied.
                    discordProcess.Dispose();
                }
            }

            lock (_discordProcessLock)
            {
                // The set is cleared and refilled under the lock, so readers never see a partly
                // built set.
                _discordProcessIds.Clear();
                _discordProcessIds.UnionWith(discordProcessIds);
            }
        }

        /// <summary>
        /// Captures the physical insets at the start of a live resize. ConstrainSizingRectangle
        /// then reuses these values instead of measuring WPF layout while the native loop is
        /// running.
        /// </summary>
        private void CaptureLiveResizeMetrics()
        {
            GetVideoWindowInsets(out _liveResizeHorizontalInsets, out _liveResizeVerticalInsets);
        }

        /// <summary>
        /// Records the video host window and up to two nested first-child windows, three at most,
        /// to be resized directly during the live resize.
        /// </summary>
        private void CaptureLiveResizeVideoWindows()
        {
            const uint getWindowChild = 5; // GW_CHILD

            var windows = new List<IntPtr>(3);
            IntPtr current = VideoView.NativeHandle;
            for (int depth = 0; current != IntPtr.Zero && depth < 3;
                 current = GetRelatedWindow(current, getWindowChild), depth++)
            {
                windows.Add(current);
            }
            _liveResizeVideoWindows = windows.ToArray();
        }

        /// <summary>
        /// Sizes each captured video window to the proposed frame minus the captured insets. Only
        /// the outermost window is offset down by the vertical inset; nested windows sit at 0,0
        /// inside their parent. For example, a 1280x760 frame with insets of 0 and 40 gives
        /// 1280x720 windows, the first placed at y=40.
        /// </summary>
        private void ResizeLiveVideoWindows(NativeRect windowBounds)
        {
            if (_liveResizeVideoWindows.Length == 0)
                return;

            int width = Math.Max(
                1,
                windowBounds.Right - windowBounds.Left -
                (int)Math.Round(_liveResizeHorizontalInsets));
            int height = Math.Max(
                1,
                windowBounds.Bottom - windowBounds.Top -
                (int)Math.Round(_liveResizeVerticalInsets));
            int topForTitleRow = Math.Max(
                0,
                (int)Math.Round(_liveResizeVerticalInsets));

            for (int index = 0; index < _liveResizeVideoWindows.Length; index++)
            {
                // 0x0400: SWP_NOSENDCHANGING
                SetWindowPos(
                    _liveResizeVideoWindows[index],
                    IntPtr.Zero,
                    0,
                    index == 0 ? topForTitleRow : 0,
                    width,
                    height,
                    SwpNoZOrder | SwpNoActivate | SwpNoOwnerZOrder | 0x0400u);
            }
        }

        /// <summary>
        /// Reads the proposed sizing rectangle from the pointer and grows the video windows to
        /// match it; shrinking proposals are not applied.
        /// </summary>
        private void PrepareLiveVideoForSizing(IntPtr rectanglePointer)
        {
            if (rectanglePointer == IntPtr.Zero)
                return;

            NativeRect target = Marshal.PtrToStructure<NativeRect>(rectanglePointer);

            // Resize the video windows to the proposed rectangle only when it
            // is at least as wide as the previous one.
            //
            // Do not do this for downward resizes. This method is also called
            // while the user is shrinking the window: filling that smaller
            // proposed rectangle with the still-larger video texture would draw
            // outside the title bar and lower controls.
            int previousWidth = Math.Max(
                1,
                _lastNativeSizingBounds.Right - _lastNativeSizingBounds.Left);
            int proposedWidth = Math.Max(1, target.Right - target.Left);
            // For example, with a previous width of 1000, a 1100 proposal resizes the video but a
            // 900 proposal does not. The 900 is still recorded, so a following 950 proposal counts
            // as growth and resizes.
            if (proposedWidth >= previousWidth)
                ResizeLiveVideoWindows(target);

            // Keep the last observed proposal as the previous rectangle without
            // writing back into the pointer supplied by user32.
            _lastNativeSizingBounds = target;
        }

        /// <summary>
        /// Resizes the normal window to the current video aspect ratio within
        /// its monitor's work area.
        /// </summary>
        private void FitNormalWindowToVideoAspect()
        {
            if (_isClosing || _isFullscreen || WindowState != WindowState.Normal ||
                _windowHandle == IntPtr.Zero || !GetWindowRect(_windowHandle, out NativeRect rect))
            {
                return;
            }

            GetVideoWindowInsets(out double horizontalInsets, out double verticalInsets);

            // For example, a 1296-pixel-wide window with insets of 16 and 90 at 16:9 gives 1280 of
            // video width and a height of 720 + 90 = 810.
            double width = Math.Max(1, rect.Right - rect.Left);
            double videoWidth = Math.Max(1, width - horizontalInsets);
            width = videoWidth + horizontalInsets;
            double height = videoWidth / VideoAspectRatio + verticalInsets;

            IntPtr monitor = MonitorFromWindow(_windowHandle, MonitorDefaultToNearest);
            var monitorInfo = new MonitorInfo { Size = (uint)Marshal.SizeOf<MonitorInfo>() };
            if (monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref monitorInfo))
            {
                double workAreaWidth = Math.Max(1, monitorInfo.WorkArea.Right - monitorInfo.WorkArea.Left);
                double workAreaHeight = Math.Max(1, monitorInfo.WorkArea.Bottom - monitorInfo.WorkArea.Top);
                // When the window is too tall, the full work-area height is used; videoWidth
                // temporarily holds the video height here, and the width is derived from it.
                if (height > workAreaHeight)
                {
                    videoWidth = Math.Max(1, workAreaHeight - verticalInsets);
                    height = videoWidth + verticalInsets;
                    width = videoWidth * VideoAspectRatio + horizontalInsets;
                }

                // The width check runs after the height check. If the derived width is still too
                // wide, the height is recomputed from the narrower video width.
                if (width > workAreaWidth)
                {
                    videoWidth = Math.Max(1, workAreaWidth - horizontalInsets);
                    width = videoWidth + horizontalInsets;
                    height = videoWidth / VideoAspectRatio + verticalInsets;
                }
            }

            int finalWidth = Math.Max(1, (int)Math.Round(width));
            int finalHeight = Math.Max(1, (int)Math.Round(height));

            // Preserve the centre of the current window rectangle.
            int centerX = (rect.Left + rect.Right) / 2;
            int centerY = (rect.Top + rect.Bottom) / 2;
            int left = centerX - finalWidth / 2;
            int top = centerY - finalHeight / 2;

            // Keep the complete frame inside the monitor's work area.
            if (monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref monitorInfo))
            {
                left = Math.Clamp(left,
                    monitorInfo.WorkArea.Left,
                    Math.Max(monitorInfo.WorkArea.Left, monitorInfo.WorkArea.Right - finalWidth));
                top = Math.Clamp(top,
                    monitorInfo.WorkArea.Top,
                    Math.Max(monitorInfo.WorkArea.Top, monitorInfo.WorkArea.Bottom - finalHeight));
            }

            // Only position and size change; z-order and activation are left alone.
            SetWindowPos(
                _windowHandle,
                IntPtr.Zero,
                left,
                top,
                finalWidth,
                finalHeight,
                SwpNoZOrder | SwpNoActivate | SwpNoOwnerZOrder);
        }

        /// <summary>
        /// Returns, in physical pixels, how much of the window lies outside VideoViewport on each
        /// axis, by multiplying the logical difference by the DPI scale. For example, at 125% a
        /// 1000x600 window with a 1000x560 viewport gives 0 and 50.
        /// </summary>
        private void GetVideoWindowInsets(out double horizontalInsets, out double verticalInsets)
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            horizontalInsets = 0;
            // Until layout has produced sizes, the fallback counts only the title row, or nothing
            // in fullscreen.
            verticalInsets = (_isFullscreen ? 0 : TitleRow.ActualHeight) * dpi.DpiScaleY;

            if (ActualWidth < 1 || ActualHeight < 1 ||
                VideoViewport.ActualWidth < 1 || VideoViewport.ActualHeight < 1)
            {
                return;
            }

            // Measure against VideoViewport itself rather than its parent, whose
            // spacing would otherwise be counted on top of the title row.
            horizontalInsets = Math.Max(0, ActualWidth - VideoViewport.ActualWidth) *
                               dpi.DpiScaleX;
            verticalInsets = Math.Max(0, ActualHeight - VideoViewport.ActualHeight) *
                             dpi.DpiScaleY;
        }

        /// <summary>
        /// Adjusts a pending WM_SIZING rectangle to the current video aspect ratio.
        /// </summary>
        /// <remarks>
        /// Windows supplies a proposed rectangle for the entire HWND. Preserving
        /// the opposite side or axis here keeps the edge under the cursor stable
        /// during a native resize loop and prevents the compensating jump often
        /// seen when only SizeChanged receives the enlarged rectangle.
        /// </remarks>
        private bool ConstrainSizingRectangle(IntPtr sizingEdge, IntPtr rectanglePointer)
        {
            if (_isFullscreen || WindowState != WindowState.Normal ||
                rectanglePointer == IntPtr.Zero || _windowHandle == IntPtr.Zero)
            {
                return false;
            }

            int edge = sizingEdge.ToInt32();
            // The WMSZ edge values form a contiguous range, so one bounds check rejects anything
            // that is not a sizing edge or corner.
            if (edge < WmsizingLeft || edge > WmsizingBottomright)
                return false;

            NativeRect rectangle = Marshal.PtrToStructure<NativeRect>(rectanglePointer);
            // During a live resize, the insets captured at the start are used. Otherwise they are
            // measured from the current layout.
            double horizontalInsets = _isLiveWindowResize ? _liveResizeHorizontalInsets : 0;
            double verticalInsets = _isLiveWindowResize ? _liveResizeVerticalInsets : 0;
            if (!_isLiveWindowResize)
                GetVideoWindowInsets(out horizontalInsets, out verticalInsets);

            double requestedWidth = Math.Max(1, rectangle.Right - rectangle.Left);
            double requestedHeight = Math.Max(1, rectangle.Bottom - rectangle.Top);
            double requestedVideoWidth = Math.Max(1, requestedWidth - horizontalInsets);
            double requestedVideoHeight = Math.Max(1, requestedHeight - verticalInsets);

            // The side opposite the dragged edge is anchored, so the dragged edge moves and the
            // opposite edge stays still.
            bool anchorRight = edge is WmsizingLeft or WmsizingTopleft or WmsizingBottomleft;
            bool anchorLeft = edge is WmsizingRight or WmsizingTopright or WmsizingBottomright;
            bool anchorBottom = edge is WmsizingTop or WmsizingTopleft or WmsizingTopright;
            bool anchorTop = edge is WmsizingBottom or WmsizingBottomleft or WmsizingBottomright;
            // Dragging the top or bottom edge lets the height drive the width. Side and corner
            // drags let the width drive the height.
            bool horizontalEdge = edge is WmsizingTop or WmsizingBottom;

            double finalWidth;
            double finalHeight;
            if (horizontalEdge)
            {
                finalHeight = requestedVideoHeight + verticalInsets;
                finalWidth = requestedVideoHeight * VideoAspectRatio + horizontalInsets;
            }
            else
            {
                finalWidth = requestedVideoWidth + horizontalInsets;
                finalHeight = requestedVideoWidth / VideoAspectRatio + verticalInsets;
            }

            // For example, a bottom-right drag to 1296x900 with insets of 16 and 90 at 16:9 gives
            // 1280 of video width and 720 of video height, so the final size is 1296x810 with the
            // left and top edges fixed.
            int width = Math.Max(1, (int)Math.Round(finalWidth));
            int height = Math.Max(1, (int)Math.Round(finalHeight));

            if (anchorRight)
                rectangle.Left = rectangle.Right - width;
            else if (anchorLeft)
                rectangle.Right = rectangle.Left + width;
            else
            {
                // Top and bottom drags anchor neither side, so the new width is centred on the old
                // horizontal midpoint.
                int centerX = (rectangle.Left + rectangle.Right) / 2;
                rectangle.Left = centerX - width / 2;
                rectangle.Right = rectangle.Left + width;
            }

            if (anchorBottom)
                rectangle.Top = rectangle.Bottom - height;
            else if (anchorTop)
                rectangle.Bottom = rectangle.Top + height;
            else
            {
                int centerY = (rectangle.Top + rectangle.Bottom) / 2;
                rectangle.Top = centerY - height / 2;
                rectangle.Bottom = rectangle.Top + height;
            }

            // The adjusted rectangle is written back into the memory behind lParam, which is what
            // the system uses for the resize.
            Marshal.StructureToPtr(rectangle, rectanglePointer, false);
            return true;
        }

        /// <summary>
        /// Hides the top and bottom playback bars for an interactive resize. It does this once per
        /// resize, saving their visibility and hit-test state first.
        /// </summary>
        private void HidePlaybackBarsForResize()
        {
            if (_playbackBarsHiddenForResize)
                return;

            _playbackBarsHiddenForResize = true;
            _topBarVisibilityBeforeResize = ToolBarHost.Visibility;
            _bottomBarVisibilityBeforeResize = ControlsPanel.Visibility;
            _topBarHitTestBeforeResize = ToolBarHost.IsHitTestVisible;
            _bottomBarHitTestBeforeResize = ControlsPanel.IsHitTestVisible;

            // Stop the auto-hide timers so they cannot change the bars during
            // the interactive resize.
            _controlsHideTimer.Stop();
            _toolBarHideTimer.Stop();

            // Hidden rather than Collapsed keeps the bars' layout space, so hiding them does not
            // change the viewport size.
            if (ToolBarHost.Visibility == Visibility.Visible)
                ToolBarHost.Visibility = Visibility.Hidden;
            if (ControlsPanel.Visibility == Visibility.Visible)
                ControlsPanel.Visibility = Visibility.Hidden;

            // Hit-testing is switched off even for bars that were not visible, so neither bar can
            // take input during the resize.
            ToolBarHost.IsHitTestVisible = false;
            ControlsPanel.IsHitTestVisible = false;
        }
    }
}
