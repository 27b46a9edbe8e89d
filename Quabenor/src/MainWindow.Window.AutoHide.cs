using System.Windows;
using System.Windows.Input;
using FusePlayer.Services;

namespace FusePlayer;

// Window: showing the playback bars and re-arming their auto-hide and the cursor's.
public partial class MainWindow
{
    private const int SwShowNoActivate = 4;

    /// <summary>Pixels above the bottom bar within which the pointer brings the bar back.</summary>
    private const double PlaybackBarProximityMargin = 48;

    private void RestartControlsHideTimer()
    {
        _controlsHideTimer.Stop();
        if (_isClosing || _isLibraryHomeVisible || _playbackControlsStartupStabilizing)
        {
            return;
        }

        _controlsHideTimer.Interval = TimeSpan.FromMilliseconds(_bottomBarAutoHideDelayMilliseconds);
        _controlsHideTimer.Start();
    }

    /// <summary>
    /// Starts the top bar's hide delay again. keepPlaybackControlsVisible re-arms the bottom bar
    /// too; announceReminder tells a pinned bar how to fold it.
    /// </summary>
    private void RestartToolBarHideTimer(string reason, bool keepPlaybackControlsVisible = true, bool announceReminder = false)
    {
        _toolBarHideTimer.Stop();
        if (_isClosing || _isLibraryHomeVisible || _topBarHiddenForDisplayChange)
        {
            return;
        }

        _toolBarHideTimer.Interval = TimeSpan.FromMilliseconds(_topBarAutoHideDelayMilliseconds);
        _toolBarHideTimer.Start();
        if (keepPlaybackControlsVisible)
        {
            RestartControlsHideTimer();
        }
        if (announceReminder && _toolBarPinnedOpen)
        {
            ShowToast(LocalizationService.Get("Barre des outils épinglée • ▼ pour la replier"));
        }

        UiPerformanceTrace.Event("PLAYER_TOPBAR_TIMER_RESTARTED", $"reason={reason} pinned={_toolBarPinnedOpen}");
    }

    /// <summary>
    /// Arms the cursor's hide delay if it is not running; a running delay keeps what remains of it.
    /// </summary>
    private void RestartCursorHideTimerWithRemaining()
    {
        if (_isClosing || _isLibraryHomeVisible || !_autoHideCursor || _currentMedia == null || _cursorIsHidden)
        {
            return;
        }

        if (!_cursorHideTimer.IsEnabled)
        {
            _cursorHideTimer.Start();
        }
    }

    /// <summary>After a modal dialog: the delays of whatever bar is showing run again.</summary>
    private void RearmPlaybackBarAutoHideTimers()
    {
        if (_isClosing || _isLibraryHomeVisible)
        {
            return;
        }

        if (ControlsPanel.IsHitTestVisible && ControlsPanel.Opacity > 0)
        {
            RestartControlsHideTimer();
        }
        if (ToolBarHost.Visibility == Visibility.Visible && ToolBarHost.IsHitTestVisible)
        {
            _toolBarHideTimer.Stop();
            _toolBarHideTimer.Start();
        }

        RestartCursorHideTimerWithRemaining();
    }

    /// <summary>Shows the bottom bar at once and starts its hide delay.</summary>
    private void RevealPlaybackControls(string reason)
    {
        if (_isClosing || _isLibraryHomeVisible || _playbackBarsHiddenForResize)
        {
            return;
        }

        ControlsPanel.BeginAnimation(OpacityProperty, null);
        ControlsPanel.Opacity = 1;
        ControlsPanel.Visibility = Visibility.Visible;
        ControlsPanel.IsHitTestVisible = true;
        RestartControlsHideTimer();
        UiPerformanceTrace.Event("PLAYBACK_CONTROLS_REVEALED", $"reason={reason}");
    }

    /// <summary>Hides the bottom bar, and the top bar unless it is pinned.</summary>
    private void HidePlaybackControls()
    {
        _controlsHideTimer.Stop();
        ControlsPanel.BeginAnimation(OpacityProperty, null);
        ControlsPanel.Opacity = 0;
        ControlsPanel.IsHitTestVisible = false;
        if (!_toolBarPinnedOpen)
        {
            CollapseToolBar();
        }
    }

    /// <summary>A pointer near the bottom of the video brings the bottom bar back.</summary>
    private void TrackPointerProximity(string reason)
    {
        if (_isClosing || _isLibraryHomeVisible || _currentMedia == null || !VideoOverlay.IsVisible)
        {
            return;
        }

        Point pointer = Mouse.GetPosition(VideoOverlay);
        double threshold = VideoOverlay.ActualHeight - ControlsPanel.ActualHeight - PlaybackBarProximityMargin;
        if (pointer.X < 0 || pointer.X > VideoOverlay.ActualWidth || pointer.Y < threshold || pointer.Y > VideoOverlay.ActualHeight)
        {
            return;
        }

        if (ControlsPanel.Opacity < 1 || !ControlsPanel.IsHitTestVisible)
        {
            RevealPlaybackControls(reason);
        }
        else
        {
            RestartControlsHideTimer();
        }
    }

    /// <summary>
    /// Gives back the top bar and overlay a display change hid, once its geometry is ready.
    /// False when nothing was held back or the geometry is not ready yet.
    /// </summary>
    private bool TryReleaseDeferredPlayerChromePresentation(string reason)
    {
        if (_isClosing || !IsDisplayGeometryReady || (!_topBarHiddenForDisplayChange && !_videoOverlayHiddenForDisplayChange))
        {
            return false;
        }

        if (_videoOverlayHiddenForDisplayChange)
        {
            _videoOverlayHiddenForDisplayChange = false;
            if (_videoOverlayHandle != IntPtr.Zero && !_isLibraryHomeVisible)
            {
                AlignVideoOverlayWindow();
                ShowWindow(_videoOverlayHandle, SwShowNoActivate);
            }
        }

        RestoreTopBarAfterDisplayChange();
        UiPerformanceTrace.Event("PLAYER_TOPBAR_TRANSITION_RELEASED",
            $"reason={reason} generation={_displayTransitionGeneration} visibility={ToolBarHost.Visibility}");
        return true;
    }
}
