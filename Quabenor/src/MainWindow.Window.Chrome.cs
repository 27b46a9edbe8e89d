using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FusePlayer.Controls;
using FusePlayer.Services;

namespace FusePlayer;

// Window: title bar and caption buttons, window events, fullscreen bounds and layout passes.
public partial class MainWindow
{
    private const uint SwpShowWindow = 0x0040;

    /// <summary>True once the geometry of the current display transition has been rendered.</summary>
    private bool IsDisplayGeometryReady => _displayGeometryReadyGeneration == _displayTransitionGeneration;

    private void TitleBar_OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateMaximizeCaption();
        QueuePlayerLayoutDiagnostics("title-bar-loaded");
    }

    private void TitleBar_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only a width change can push the caption buttons out of the visible frame.
        if (e.WidthChanged)
        {
            QueuePlayerLayoutDiagnostics("title-bar-resized");
        }
    }

    private void TitleBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks on the caption buttons stay with the buttons.
        if (_isFullscreen || e.OriginalSource is DependencyObject source && FindAncestor<Button>(source) != null)
        {
            return;
        }

        if (e.ClickCount == 2)
        {
            ToggleMaximized();
        }
        else if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }

        e.Handled = true;
    }

    private void MinimizeButton_OnClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeButton_OnClick(object sender, RoutedEventArgs e)
    {
        ToggleMaximized();
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ToggleMaximized()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void UpdateMaximizeCaption()
    {
        MaximizeButton.Content = WindowState == WindowState.Maximized ? "\u2750" : "\u2610";
    }

    private static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        for (; element != null; element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element))
        {
            if (element is T match)
            {
                return match;
            }
        }

        return null;
    }

    private void Window_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_isClosing)
        {
            return;
        }

        QueueResponsiveInterfaceScaleUpdate();
        ScheduleVideoLayoutRefresh();
        AlignVideoOverlayWindow();
        if (_applicationStartupReady && !_isLiveWindowResize)
        {
            BeginDisplayGeometryTransition("window-size");
        }
    }

    private void Window_OnLocationChanged(object? sender, EventArgs e)
    {
        if (_isClosing)
        {
            return;
        }

        // The overlay is a separate top-level window: it follows the player on every move.
        AlignVideoOverlayWindow();
        QueueAdaptiveAudioDeviceUpdate();
    }

    private void Window_OnStateChanged(object? sender, EventArgs e)
    {
        if (_isClosing)
        {
            return;
        }

        UpdateMaximizeCaption();
        RefreshMaximizedClientArea();
        if (WindowState == WindowState.Minimized)
        {
            _videoOverlayWindow?.Hide();
            return;
        }

        ShowVideoOverlayWindow();
        BeginDisplayGeometryTransition("window-state");
        ScheduleVideoLayoutRefresh();
        QueuePlayerLayoutDiagnostics("window-state");
    }

    private void Window_OnDpiChanged(object sender, DpiChangedEventArgs e)
    {
        QueuePlayerDpiLayoutDiagnostics("window", e);
        QueueResponsiveInterfaceScaleUpdate();
        BeginDisplayGeometryTransition("window-dpi");
        ScheduleVideoLayoutRefresh();
        QueueAdaptiveAudioDeviceUpdate();
    }

    /// <summary>
    /// The first Close is held back: the session is saved and the display refresh rate restored,
    /// then the window closes for good. A close during a TMDB synchronization asks first, unless
    /// the phone asked for it.
    /// </summary>
    private async void Window_OnClosing(object? sender, CancelEventArgs e)
    {
        if (_isClosing)
        {
            return;
        }

        if (_displayRefreshCloseInProgress)
        {
            e.Cancel = true;
            return;
        }

        if (_applicationStartupReady && !_mobileCloseConfirmed && !_restartForInterfaceLanguage
            && _tmdbSynchronizationInProgress && !AskToConfirmCloseDuringSynchronization())
        {
            e.Cancel = true;
            return;
        }

        if (!_applicationStartupReady)
        {
            // Startup work still running sees this and stops.
            _startupCloseRequested = true;
        }

        e.Cancel = true;
        _displayRefreshCloseInProgress = true;
        try
        {
            SaveCurrentMediaPlaybackPreferences();
            // The progress goes to the catalogue now: nothing waits for a queued write before exit.
            PersistSession(flushImmediately: true);
        }
        catch (Exception ex)
        {
            UiPerformanceTrace.Event("MAIN_WINDOW_CLOSE_SAVE_FAILED", ex.Message);
        }

        try
        {
            await _displayRefreshService.ShutdownAsync();
        }
        catch (Exception ex)
        {
            UiPerformanceTrace.Event("MAIN_WINDOW_CLOSE_DISPLAY_RESTORE_FAILED", ex.Message);
        }

        await QuabenorMobileApi.ShutdownAsync();

        _isClosing = true;
        _toastTimer?.Stop();
        _controlsHideTimer?.Stop();
        _toolBarHideTimer?.Stop();
        _cursorHideTimer?.Stop();
        _videoLayoutTimer?.Stop();
        _seekCommitTimer?.Stop();
        UpdateSystemPlaybackAwakeState(false);
        foreach (int id in _registeredWindowMoveHotkeys)
        {
            UnregisterHotKey(_windowHandle, id);
        }
        _registeredWindowMoveHotkeys.Clear();
        if (_windowMoveKeyboardHook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(_windowMoveKeyboardHook);
            _windowMoveKeyboardHook = IntPtr.Zero;
        }
        StopAudioEndpointMonitoring();
        _videoOverlayWindow?.Close();
        _mediaPlayer?.Dispose();
        _displayRefreshCloseInProgress = false;
        UiPerformanceTrace.Event("MAIN_WINDOW_CLOSING", $"restart_language={_restartForInterfaceLanguage}");
        if (_restartForInterfaceLanguage && Application.Current is App app)
        {
            // Starts Quabenor again, in the new language, once this instance has exited.
            app.RestartStartup(false);
        }

        // Queued: when the restore finished at once, this handler is still inside the first Close.
        Dispatcher.BeginInvoke(new Action(Close));
    }

    /// <summary>The full bounds, in pixels, of the monitor that holds most of the window.</summary>
    private bool TryGetFullscreenBounds(out NativeRect bounds)
    {
        bounds = default;
        if (_windowHandle == IntPtr.Zero)
        {
            return false;
        }

        IntPtr monitor = MonitorFromWindow(_windowHandle, MonitorDefaultToNearest);
        var info = new MonitorInfo { Size = (uint)Marshal.SizeOf<MonitorInfo>() };
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info))
        {
            return false;
        }

        bounds = info.Monitor;
        return bounds.Right > bounds.Left && bounds.Bottom > bounds.Top;
    }

    /// <summary>
    /// Places the window natively over the given monitor bounds. IntPtr.Zero as insertAfter keeps
    /// the z-order. Returns false when the window has no handle or Windows refuses the move.
    /// </summary>
    private bool ApplyFullscreenNativeBounds(NativeRect bounds, IntPtr insertAfter, bool updateOverlay = true,
        bool forceMove = false, bool updateVisibility = true, bool presentImmediately = false)
    {
        if (_windowHandle == IntPtr.Zero || bounds.Right <= bounds.Left || bounds.Bottom <= bounds.Top)
        {
            return false;
        }

        // A zoomed window would apply the move to its restore bounds only.
        if (IsZoomed(_windowHandle))
        {
            ShowWindow(_windowHandle, SwRestore);
        }

        uint flags = SwpNoActivate | SwpNoOwnerZOrder;
        if (insertAfter == IntPtr.Zero)
        {
            flags |= SwpNoZOrder;
        }
        if (updateVisibility)
        {
            flags |= SwpShowWindow;
        }
        if (!forceMove && GetWindowRect(_windowHandle, out var current) && current.Equals(bounds))
        {
            flags |= SwpNoMove | SwpNoSize;
        }

        _fullscreenNativeBounds = bounds;
        bool applied;
        try
        {
            applied = SetWindowPos(_windowHandle, insertAfter, bounds.Left, bounds.Top,
                bounds.Right - bounds.Left, bounds.Bottom - bounds.Top, flags);
            if (applied && presentImmediately)
            {
                AppShell.UpdateLayout();
                ResizeNativeVideoSurfaceToView();
            }
            if (applied && updateOverlay)
            {
                _videoOverlayWindow?.UpdateLayout();
                AlignVideoOverlayWindow();
            }
        }
        finally
        {
            _fullscreenNativeBounds = null;
        }

        return applied;
    }

    /// <summary>The client area insets itself while maximized; this makes it measure again.</summary>
    private void UpdateMaximizedWorkAreaInsets()
    {
        ChromeClientArea.IsFullscreen = _isFullscreen;
        ChromeClientArea.InvalidateMeasure();
    }

    private void QueueResponsiveInterfaceScaleUpdate()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_isClosing)
            {
                UpdateResponsiveInterfaceScale();
            }
        }), DispatcherPriority.Loaded);
    }

    /// <summary>Requests within one frame collapse into one RefreshVideoLayout (see _videoLayoutTimer).</summary>
    private void ScheduleVideoLayoutRefresh()
    {
        if (_isClosing || _videoLayoutTimer == null || _videoLayoutTimer.IsEnabled)
        {
            return;
        }

        _videoLayoutTimer.Start();
    }

    /// <summary>Sizes the native video window to the pixels its WPF host now covers.</summary>
    private void ResizeNativeVideoSurfaceToView()
    {
        IntPtr surface = VideoView.NativeHandle;
        if (surface == IntPtr.Zero || PresentationSource.FromVisual(VideoView) == null)
        {
            return;
        }

        DpiScale dpi = VisualTreeHelper.GetDpi(VideoView);
        int width = Math.Max(1, (int)Math.Round(VideoView.ActualWidth * dpi.DpiScaleX));
        int height = Math.Max(1, (int)Math.Round(VideoView.ActualHeight * dpi.DpiScaleY));
        if (GetWindowRect(surface, out var current) &&
            current.Right - current.Left == width && current.Bottom - current.Top == height)
        {
            return;
        }

        SetWindowPos(surface, IntPtr.Zero, 0, 0, width, height, SwpNoMove | SwpNoZOrder | SwpNoActivate);
    }

    /// <summary>
    /// Logs, after the layout has settled, the sizes of the window, the video and its overlay and
    /// whether the caption buttons are wholly on screen.
    /// </summary>
    private void QueuePlayerLayoutDiagnostics(string reason, bool detectBlankOverlay = false)
    {
        if (!UiPerformanceTrace.IsEnabled || _isClosing)
        {
            return;
        }

        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_isClosing)
            {
                return;
            }

            NativeRect windowRect = default;
            bool nativeKnown = _windowHandle != IntPtr.Zero && GetWindowRect(_windowHandle, out windowRect);
            Rect frame = nativeKnown
                ? new Rect(windowRect.Left, windowRect.Top, windowRect.Right - windowRect.Left, windowRect.Bottom - windowRect.Top)
                : Rect.Empty;
            Rect titleBounds = WindowClientArea.ScreenBounds(TitleBar, new Rect(0, 0, TitleBar.ActualWidth, TitleBar.ActualHeight));
            Rect titleVisible = nativeKnown ? Rect.Intersect(titleBounds, frame) : titleBounds;
            bool contained = true;
            string buttons = string.Join(";",
                new[] { WindowMinimizeCaption, MaximizeButton, WindowCloseCaption }
                    .Select(button => DescribeTitleBarButton(button, titleBounds, titleVisible, nativeKnown, ref contained)));
            UiPerformanceTrace.Event("PLAYER_LAYOUT",
                $"reason={reason} state={WindowState} fullscreen={_isFullscreen} window_px={frame} " +
                $"video={VideoView.ActualWidth:0.##}x{VideoView.ActualHeight:0.##} " +
                $"overlay={VideoOverlay.ActualWidth:0.##}x{VideoOverlay.ActualHeight:0.##} " +
                $"title_contained={contained} buttons=[{buttons}]");

            // An overlay window that is shown but lays out to nothing leaves the player chrome blank.
            if (detectBlankOverlay && _videoOverlayWindow is { IsVisible: true } &&
                (VideoOverlay.ActualWidth < 1 || VideoOverlay.ActualHeight < 1))
            {
                UiPerformanceTrace.Event("PLAYER_OVERLAY_BLANK", $"reason={reason}");
            }
        }), DispatcherPriority.ApplicationIdle);
    }

    private void QueuePlayerDpiLayoutDiagnostics(string source, DpiChangedEventArgs e)
    {
        if (!UiPerformanceTrace.IsEnabled)
        {
            return;
        }

        UiPerformanceTrace.Event("PLAYER_DPI_CHANGED",
            $"source={source} old={e.OldDpi.PixelsPerInchX:0.##} new={e.NewDpi.PixelsPerInchX:0.##}");
        QueuePlayerLayoutDiagnostics("dpi-" + source);
    }
}
