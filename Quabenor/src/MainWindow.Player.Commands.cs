using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FusePlayer.Playback;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Connects the engine's events to the window. The engine raises them on its own thread, so
    /// each one is passed to the dispatcher and ignored once the window is closing.
    /// </summary>
    private void WirePlayerEvents()
    {
        _mediaPlayer.EncounteredError += (_, error) => Dispatcher.BeginInvoke(() =>
        {
            if (_isClosing)
            {
                return;
            }

            UiPerformanceTrace.Event("PLAYER_ERROR", $"code={error.Error} message={error.Message}");
            _playbackStartupBusy = false;
            SetPlayPauseVisual(false);
            SetEngineState("ERREUR", "#FFE06C75");
            ShowToast(LocalizationService.Get("Impossible de lire ce média"));
        });
        _mediaPlayer.PlaybackRestarted += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (_isClosing || _currentMedia is null)
            {
                return;
            }

            // The first restart of a file is its first decoded frame: the surface can be shown,
            // and its tracks and frame rate are known.
            bool first = !_playbackRestartedForCurrentMedia && MediaLocationsMatch(_currentMedia.Location, _mediaPlayer.LoadedLocation);
            _playbackRestartedForCurrentMedia = true;
            if (!_videoSurfaceReady)
            {
                ScheduleVideoSurfaceReveal(false);
            }

            if (first)
            {
                TryApplyPreferredAudioTrack();
                TryApplyPreferredSubtitleTrack();
                // The media's remembered settings come after the preferred tracks, which they override.
                ApplyMediaPlaybackPreferences();
                UpdateTrackIndicators();
                // The video track is only known now: the display is kept awake from here.
                UpdateSystemPlaybackAwakeState(!_mediaPlayer.IsPaused);
                _ = _displayRefreshService.ReportPlayerCadenceAsync(_currentMedia.Location, _mediaPlayer.GetStringPropertyAsync);
            }
        });
        _mediaPlayer.EndReached += (_, length) => Dispatcher.BeginInvoke(() =>
        {
            if (!_isClosing && _currentMedia is not null)
            {
                HandlePlaybackEnded(length);
            }
        });
    }

    /// <summary>
    /// Gives the engine the main video surface. Skipped while the mini player holds the output or
    /// before the surface has a native handle; VideoView_OnHandleCreated retries it.
    /// </summary>
    private void AttachVideoOutput()
    {
        if (_isClosing || _isLibraryMiniPlayerVisible || VideoView.NativeHandle == IntPtr.Zero)
        {
            return;
        }

        _mediaPlayer.AttachWindow(VideoView.NativeHandle);
    }

    private void VideoView_OnHandleCreated(object? sender, EventArgs e) => AttachVideoOutput();

    /// <summary>
    /// Pauses a playing file and resumes a paused one. A stopped or finished file is loaded
    /// again at the current playlist item.
    /// </summary>
    private void TogglePlayback()
    {
        if (_currentMedia is null || _currentIndex < 0 || _currentIndex >= Playlist.Count)
        {
            return;
        }

        if (_mediaPlayer.State is PlaybackState.Stopped or PlaybackState.Ended
            || !MediaLocationsMatch(_currentMedia.Location, _mediaPlayer.LoadedLocation))
        {
            PlayAt(_currentIndex, startPlayback: true);
            return;
        }

        bool pause = !_mediaPlayer.IsPaused;
        _mediaPlayer.SetPause(pause);
        SetPlayPauseVisual(!pause);
        UpdateSystemPlaybackAwakeState(!pause);
        if (pause)
        {
            // A pause is a natural point to keep the position.
            PersistResumeCheckpoint();
        }
    }

    /// <summary>
    /// True when both locations name the same media: local files compare by full path without
    /// case, other locations (streams) by their text.
    /// </summary>
    private static bool MediaLocationsMatch(string? first, string? second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
        {
            return false;
        }

        if (MpvPlayer.TryGetLocalFilePath(first, out var firstPath) && MpvPlayer.TryGetLocalFilePath(second, out var secondPath))
        {
            return string.Equals(
                firstPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                secondPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(first.Trim(), second.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Slider volume (0-100) to engine volume. mpv takes the same 0-100 scale; the value is only
    /// kept within it.
    /// </summary>
    private static int GetEngineVolume(int sliderVolume) => Math.Clamp(sliderVolume, 0, 100);

    /// <summary>
    /// Stops the current media: its position is kept, the engine is stopped and the window goes
    /// back to where the playback was launched from.
    /// </summary>
    private void CloseCurrentMediaButton_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (_currentMedia is null)
        {
            return;
        }

        SaveCurrentMediaState();
        ClearSeekContinuity();
        _mediaPlayer.Stop();
        _currentMedia = null;
        _videoSurfaceReady = false;
        _playbackRestartedForCurrentMedia = false;
        UpdateSystemPlaybackAwakeState(false);
        FinishPlaybackAtOrigin("media_closed");
    }

    /// <summary>
    /// Saves the current media's position and its playback preferences, then the session.
    /// </summary>
    private void SaveCurrentMediaState()
    {
        if (_currentMedia is null)
        {
            return;
        }

        if (MediaLocationsMatch(_currentMedia.Location, _mediaPlayer.LoadedLocation))
        {
            RecordLibraryMediaProgress(_currentMedia.Location, SeekAwarePlaybackPosition, _mediaPlayer.Length);
        }

        SaveCurrentMediaPlaybackPreferences();
        PersistSession();
    }

    /// <summary>
    /// Timer checkpoint: while a file plays, its position is recorded so a crash loses at most
    /// one interval.
    /// </summary>
    private void PersistResumeCheckpoint()
    {
        if (_isClosing || _currentMedia is null || _mediaPlayer.Length <= 0
            || !MediaLocationsMatch(_currentMedia.Location, _mediaPlayer.LoadedLocation)
            || _mediaPlayer.State is not (PlaybackState.Playing or PlaybackState.Paused or PlaybackState.Buffering))
        {
            return;
        }

        RecordLibraryMediaProgress(_currentMedia.Location, SeekAwarePlaybackPosition, _mediaPlayer.Length);
    }

    /// <summary>
    /// Starts the one-shot reveal of the video surface. Without force, a surface already shown is
    /// left as it is.
    /// </summary>
    private void ScheduleVideoSurfaceReveal(bool force)
    {
        if (_isClosing || _currentMedia is null || (_videoSurfaceReady && !force))
        {
            return;
        }

        _videoSurfaceRevealTimer.Stop();
        _videoSurfaceRevealTimer.Start();
    }

    /// <summary>
    /// Lines the overlay window up with the video viewport again and gives the engine its surface.
    /// </summary>
    private void RefreshVideoLayout()
    {
        if (_isClosing)
        {
            return;
        }

        AlignVideoOverlayWindow();
        if (_isLibraryMiniPlayerVisible)
        {
            AttachLibraryMiniPlayerVideoOutput();
        }
        else
        {
            AttachVideoOutput();
        }

        RequestVideoSurfaceRedraw();
    }

    /// <summary>
    /// Shows the overlay window again when it should be on screen but Windows has hidden it
    /// (after a display change, a minimize or another application's fullscreen).
    /// </summary>
    private void RecoverPlayerOverlayIfNeeded()
    {
        if (_isClosing || !_applicationStartupReady || _isLibraryHomeVisible || _videoOverlayWindow == null
            || _videoOverlayHandle == IntPtr.Zero || _videoOverlayHiddenForDisplayChange
            || WindowState == WindowState.Minimized)
        {
            return;
        }

        if (!IsWindowVisible(_videoOverlayHandle))
        {
            ShowWindow(_videoOverlayHandle, SwShowNoActivate);
            AlignVideoOverlayWindow();
        }
    }

    /// <summary>
    /// Adds the menu item of a configurable action: the item carries the action id so the menu's
    /// profile can order or hide it. Active marks the action's current state (for example
    /// "watched") on its icon.
    /// </summary>
    private MenuItem AddConfiguredContextAction(ContextMenu menu, string actionId, string header, Action action, bool active = false, bool isDisabled = false)
    {
        var item = new MenuItem { Header = LocalizationService.Get(header), IsEnabled = !isDisabled };
        ContextMenuConfigurationService.Identify(item, actionId);
        ContextMenuIconService.Apply(item, actionId, active);
        item.Click += (_, e) =>
        {
            e.Handled = true;
            action();
        };
        menu.Items.Add(item);
        return item;
    }

    private static T? FindVisualAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element is not null)
        {
            if (element is T match)
            {
                return match;
            }

            element = element is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }

        return null;
    }

    /// <summary>True when the mouse is over the element (a closed popup counts as outside).</summary>
    private static bool IsPointerInsideElement(FrameworkElement? element)
    {
        if (element is null || !element.IsVisible || element.ActualWidth <= 0 || element.ActualHeight <= 0)
        {
            return false;
        }

        if (element is System.Windows.Controls.Primitives.Popup popup)
        {
            return popup.IsOpen && popup.Child is FrameworkElement child && IsPointerInsideElement(child);
        }

        var position = Mouse.GetPosition(element);
        return position.X >= 0 && position.Y >= 0 && position.X <= element.ActualWidth && position.Y <= element.ActualHeight;
    }
}
