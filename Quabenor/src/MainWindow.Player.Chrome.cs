using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    // state
    private DispatcherTimer? _topBarPointerTimer;
    private bool _topBarPointerInside;

    /// <summary>
    /// The video and its overlay are separate native windows, so the main window sees no mouse
    /// move over them: the pointer's arrival at the top edge is found by polling the cursor.
    /// </summary>
    private void InitializeTopBarPointerDetection()
    {
        _topBarPointerTimer = new DispatcherTimer(DispatcherPriority.Input)
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        _topBarPointerTimer.Tick += (_, _) =>
        {
            bool inside = IsCursorInTopBarZone();
            // Only an arrival reveals the bar; a pointer resting there does not reveal it again.
            if (inside && !_topBarPointerInside && !_isLibraryHomeVisible && !_toolBarPinnedOpen)
            {
                ExpandToolBar(temporary: true);
                RestartToolBarHideTimer("top-bar-pointer", keepPlaybackControlsVisible: false);
            }
            _topBarPointerInside = inside;
        };
        UpdateTopBarPointerDetection();
    }

    /// <summary>Detection runs only while the player view is shown.</summary>
    private void UpdateTopBarPointerDetection()
    {
        if (_topBarPointerTimer is null)
        {
            return;
        }

        if (_isClosing || _isLibraryHomeVisible)
        {
            _topBarPointerTimer.Stop();
            _topBarPointerInside = false;
        }
        else if (!_topBarPointerTimer.IsEnabled)
        {
            _topBarPointerTimer.Start();
        }
    }

    /// <summary>
    /// Takes the pointer's current place as already known, so a pointer that is at the top when
    /// the view switches is not taken for an arrival.
    /// </summary>
    private void SeedTopBarPointerPosition() => _topBarPointerInside = IsCursorInTopBarZone();

    /// <summary>The band of the window's width and the top bar's height (at least 48).</summary>
    private bool IsCursorInTopBarZone()
    {
        if (!IsLoaded || WindowState == WindowState.Minimized || PresentationSource.FromVisual(this) == null
            || !GetCursorPos(out NativePoint cursor))
        {
            return false;
        }

        var position = PointFromScreen(new Point(cursor.X, cursor.Y));
        double height = Math.Max(48, ToolBarHost.ActualHeight);
        return position.X >= 0 && position.X <= ActualWidth && position.Y >= 0 && position.Y <= height;
    }

    /// <summary>
    /// Scales the playback bar down with the window below its reference width (never under the
    /// minimum width's ratio), so every control stays in a narrow window.
    /// </summary>
    private void UpdateResponsiveInterfaceScale()
    {
        if (ControlsLayoutRoot is null || ActualWidth <= 0)
        {
            return;
        }

        double reference = _bottomBarResponsiveWindowReferenceWidth > 0
            ? _bottomBarResponsiveWindowReferenceWidth
            : BottomBarResponsiveReferenceWidth;
        double scale = Math.Clamp(ActualWidth / reference, BottomBarResponsiveMinimumWidth / reference, 1.0);
        if (ControlsLayoutRoot.LayoutTransform is ScaleTransform current && Math.Abs(current.ScaleX - scale) < 0.001)
        {
            return;
        }

        ControlsLayoutRoot.LayoutTransform = scale >= 1.0 ? Transform.Identity : new ScaleTransform(scale, scale);
    }

    /// <summary>
    /// Follows the pointer over the whole window: every real move is kept for the seek preview
    /// and counts as playback activity (cursor shown, auto-hide re-armed).
    /// </summary>
    private void InitializePlaybackBarInputTracking()
    {
        PreviewMouseMove += (_, e) =>
        {
            var position = e.GetPosition(this);
            // WPF repeats MouseMove without movement (for example when an element moves under a
            // still pointer); only a real move counts.
            if (_hasLastCursorPosition && position == _lastCursorPosition)
            {
                return;
            }

            _lastCursorPosition = position;
            _hasLastCursorPosition = true;
            _seekPreviewPointerMoved = true;
            if (_isLibraryHomeVisible || _isClosing)
            {
                return;
            }

            if (_cursorIsHidden)
            {
                _cursorIsHidden = false;
                SetPlaybackCursorVisibility(true);
            }

            _cursorHideTimer.Stop();
            if (_autoHideCursor && _currentMedia is not null)
            {
                _cursorHideTimer.Start();
            }
        };
        MouseLeave += (_, _) => _hasLastCursorPosition = false;
    }

    /// <summary>
    /// Takes the pointer's place before the player view shows, so the first move after the switch
    /// is not taken for a new one.
    /// </summary>
    private void SeedPlaybackPointerPosition()
    {
        if (!IsLoaded || PresentationSource.FromVisual(this) == null)
        {
            _hasLastCursorPosition = false;
            return;
        }

        _lastCursorPosition = Mouse.GetPosition(this);
        _hasLastCursorPosition = true;
        _seekPreviewPointerMoved = false;
    }

    /// <summary>
    /// Called on each timeline tick with the last pointer position. While the pointer stays over
    /// the seek surface the preview follows the playing time; outside it the preview is hidden
    /// unless a drag holds it.
    /// </summary>
    private void TrackSeekPreview(Point windowPosition, bool pointerMoved)
    {
        if (SeekSurface is null || SeekPreviewPopup is null || _isSeeking)
        {
            return;
        }

        if (!SeekSurface.IsVisible || SeekSurface.ActualWidth <= 0 || _mediaPlayer.Length <= 0)
        {
            SeekPreviewPopup.Visibility = Visibility.Hidden;
            return;
        }

        var position = TranslatePoint(windowPosition, SeekSurface);
        bool inside = position.X >= 0 && position.Y >= 0 && position.X <= SeekSurface.ActualWidth && position.Y <= SeekSurface.ActualHeight;
        if (!inside)
        {
            SeekPreviewPopup.Visibility = Visibility.Hidden;
            return;
        }

        // A still pointer over a visible preview needs nothing; a move or a hidden preview is
        // redrawn at the pointer.
        if (pointerMoved || SeekPreviewPopup.Visibility != Visibility.Visible)
        {
            ShowSeekPreview(Math.Clamp(position.X, 0, SeekSurface.ActualWidth));
        }
    }

    /// <summary>Shows or hides the cursor over the window and the video overlay.</summary>
    private void SetPlaybackCursorVisibility(bool visible)
    {
        var cursor = visible ? null : Cursors.None;
        Cursor = cursor;
        if (VideoOverlay is not null)
        {
            VideoOverlay.Cursor = cursor;
        }
    }

    /// <summary>
    /// True while the user works with the pointer (a drag, a capture, an open menu or popup, or the
    /// pointer on a bar): the cursor must not vanish then.
    /// </summary>
    private bool IsPlaybackCursorInteractionActive()
        => _isSeeking
           || _videoPanDragging
           || Mouse.Captured is not null
           || Mouse.LeftButton == MouseButtonState.Pressed
           || IsTopBarMenuOpen()
           || _activeThreeDotsMenu?.IsOpen == true
           || VolumePopup.Visibility == Visibility.Visible
           || IsPointerInsideElement(ControlsPanel)
           || IsPointerInsideElement(ToolBarHost);

    private void HideVolumePopup()
    {
        _volumePopupHideTimer.Stop();
        VolumePopup.Visibility = Visibility.Collapsed;
    }

    private bool IsTopBarMenuOpen()
        => MenuBar is not null && MenuBar.Items.OfType<MenuItem>().Any(item => item.IsSubmenuOpen);

    /// <summary>An open menu of the top bar keeps the bar up.</summary>
    private void TopBarMenu_OnSubmenuOpened(object sender, RoutedEventArgs e)
    {
        _toolBarHideTimer.Stop();
        _cursorHideTimer.Stop();
    }

    /// <summary>Once the last menu closes, the bar's auto-hide runs again from the start.</summary>
    private void TopBarMenu_OnSubmenuClosed(object sender, RoutedEventArgs e)
    {
        if (_isClosing || _isLibraryHomeVisible || IsTopBarMenuOpen())
        {
            return;
        }

        RestartToolBarHideTimer("menu-closed", keepPlaybackControlsVisible: false);
    }

    /// <summary>A tooltip over the player keeps the bars and the cursor while it is open.</summary>
    private void VideoToolTip_OnOpening(object sender, ToolTipEventArgs e)
    {
        _controlsHideTimer.Stop();
        _cursorHideTimer.Stop();
    }

    private void VideoToolTip_OnClosing(object sender, ToolTipEventArgs e)
    {
        if (_isClosing || _isLibraryHomeVisible)
        {
            return;
        }

        RestartControlsHideTimer();
        if (_autoHideCursor && _currentMedia is not null)
        {
            _cursorHideTimer.Start();
        }
    }

    /// <summary>
    /// Auto-hide decision for one bar (top bar when topBar, else the playback bar). A bar under
    /// the pointer, given as keepVisible, pinned, or with an open menu stays; otherwise it hides.
    /// </summary>
    private void RefreshPlaybackBarAutoHide(bool topBar, FrameworkElement? keepVisible, PlaybackBarInteractionType interaction)
    {
        if (_isClosing || _isLibraryHomeVisible)
        {
            return;
        }

        FrameworkElement bar = topBar ? ToolBarHost : ControlsPanel;
        bool keep = IsPointerInsideElement(bar)
                    || (keepVisible is not null && IsPointerInsideElement(keepVisible))
                    || (topBar ? _toolBarPinnedOpen || IsTopBarMenuOpen() : _isSeeking || VolumePopup.Visibility == Visibility.Visible)
                    || _activeThreeDotsMenu?.IsOpen == true;
        UiPerformanceTrace.Event("PLAYBACK_BAR_AUTO_HIDE", $"bar={(topBar ? "top" : "bottom")} keep={keep} interaction={interaction}");
        if (keep)
        {
            if (topBar)
            {
                _toolBarHideTimer.Start();
            }
            else
            {
                _controlsHideTimer.Start();
            }
            return;
        }

        if (topBar)
        {
            CollapseToolBar();
        }
        else
        {
            ControlsPanel.BeginAnimation(OpacityProperty, null);
            ControlsPanel.Opacity = 0;
            ControlsPanel.IsHitTestVisible = false;
        }
    }

    /// <summary>Both bars vanish at once, without animation (the library home covers the player).</summary>
    private void HidePlaybackControlsImmediately()
    {
        _toolBarAnimationVersion++;
        ToolBarHost.BeginAnimation(OpacityProperty, null);
        ToolBarTranslate.BeginAnimation(TranslateTransform.YProperty, null);
        ControlsPanel.BeginAnimation(OpacityProperty, null);
        ControlsTranslate.BeginAnimation(TranslateTransform.YProperty, null);
        ControlsPanel.Opacity = 0;
        ControlsPanel.IsHitTestVisible = false;
        if (!_toolBarPinnedOpen)
        {
            // The bar goes straight to its collapsed state, the end of CollapseToolBar's fade.
            ToolBarHost.IsHitTestVisible = false;
            CompleteToolBarCollapse(_toolBarAnimationVersion);
        }
        _toolBarTemporarilyExpanded = false;
        HideVolumePopup();
    }

    /// <summary>
    /// The top bar as the player view starts it, without animation: open when pinned, otherwise
    /// collapsed until the pointer reveals it.
    /// </summary>
    private void ResetTopBarForPlaybackView()
    {
        _toolBarHideTimer.Stop();
        _toolBarAnimationVersion++;
        _toolBarTemporarilyExpanded = false;
        _toolBarFadeOutInProgress = false;
        if (_toolBarPinnedOpen)
        {
            ExpandToolBar(temporary: false);
            return;
        }

        ToolBarHost.IsHitTestVisible = false;
        CompleteToolBarCollapse(_toolBarAnimationVersion);
    }

    /// <summary>
    /// While the playback bars settle at startup they are kept as they are; ending (or cancelling)
    /// the phase lets the auto-hide work again.
    /// </summary>
    private void EndPlaybackControlsStartupStabilization()
    {
        if (!_playbackControlsStartupStabilizing)
        {
            return;
        }

        _playbackControlsStartupStabilizing = false;
        if (!_isClosing && !_isLibraryHomeVisible)
        {
            RestartControlsHideTimer();
        }
    }

    private void CancelPlaybackControlsStartupStabilization()
    {
        _playbackControlsStartupStabilizing = false;
    }

    /// <summary>
    /// The external application the player stepped aside for has started and the window is
    /// active again: the handoff ends and the topmost protection applies again.
    /// </summary>
    private void CompleteExternalApplicationForegroundHandoff()
    {
        _externalApplicationForegroundPending = false;
        _externalApplicationLaunchStarted = false;
        UpdateActiveTopmostProtection();
    }

    /// <summary>
    /// A press outside the element that holds the mouse: the library's open popup (search
    /// results) closes unless the press is on it or on its search box, and the capture ends.
    /// </summary>
    private void LibraryFilterPopup_OnPreviewMouseDownOutsideCapturedElement(object sender, MouseButtonEventArgs e)
    {
        if (GlobalSearchResultsPopup.IsOpen && !IsPointerInsideElement(GlobalSearchResultsPopup.Child as FrameworkElement)
            && !LibrarySearchTextBox.IsMouseOver)
        {
            CloseGlobalSearchResults();
        }

        if (Mouse.Captured is UIElement captured && !captured.IsMouseOver)
        {
            captured.ReleaseMouseCapture();
        }
    }
}
