using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using FusePlayer.Services;

namespace FusePlayer;

// Window: the native window procedure, keyboard-reachable commands of the player and the
// volume, speed and track commands they share with the bars.
public partial class MainWindow
{
    // state
    private double _playbackSpeed = 1.0;

    private static readonly double[] PlaybackSpeedSteps = [0.25, 0.5, 0.75, 1.0, 1.25, 1.5, 1.75, 2.0];

    private const int WmDisplayChange = 0x007E;
    private const int WmSizing = 0x0214;
    private const int WmEnterSizeMove = 0x0231;
    private const int WmExitSizeMove = 0x0232;
    private const int WmHotKey = 0x0312;
    private const int VkShift = 0x10;

    /// <summary>Win+Shift: the Windows key together with Shift.</summary>
    private static bool IsWindowsShiftPressed() =>
        IsWindowsKeyPressed() && GetAsyncKeyState(VkShift) < 0;

    /// <summary>
    /// Hook of the main window: resize edges of the borderless window, the live-resize loop, the
    /// window-move hotkeys and display mode changes.
    /// </summary>
    private IntPtr WindowProcedure(IntPtr window, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        switch (message)
        {
            case WmNcHitTest when !_isClosing && !_isFullscreen && WindowState == WindowState.Normal:
            {
                int hit = HitTestResizeEdge(window);
                if (hit != 0)
                {
                    handled = true;
                    return new IntPtr(hit);
                }
                break;
            }
            case WmEnterSizeMove:
                // Also sent for a move; the bars are hidden only once sizing messages arrive.
                _isLiveWindowResize = true;
                CaptureLiveResizeMetrics();
                CaptureLiveResizeVideoWindows();
                GetWindowRect(window, out _lastNativeSizingBounds);
                break;
            case WmSizing when _isLiveWindowResize:
                HidePlaybackBarsForResize();
                PrepareLiveVideoForSizing(lParam);
                break;
            case WmExitSizeMove:
                _isLiveWindowResize = false;
                _liveResizeVideoWindows = [];
                RestorePlaybackBarsAfterResize();
                BeginDisplayGeometryTransition("live-resize");
                ScheduleVideoLayoutRefresh();
                break;
            case WmHotKey:
            {
                int index = wParam.ToInt32() - WindowMoveHotkeyBaseId;
                // Same order as the registration: left, up, right, down.
                Key[] directions = [Key.Left, Key.Up, Key.Right, Key.Down];
                // Like the keyboard hook, the hotkey moves Quabenor only while it is in front.
                if (index >= 0 && index < directions.Length && _registeredWindowMoveHotkeys.Contains(wParam.ToInt32()) &&
                    IsQuabenorForegroundWindow())
                {
                    handled = MoveWindowToAdjacentMonitor(directions[index]);
                }
                break;
            }
            case WmDisplayChange when IsNewDisplayModeNotification(window, wParam, lParam):
                BeginDisplayGeometryTransition("display-change");
                ScheduleVideoLayoutRefresh();
                QueueAdaptiveAudioDeviceUpdate();
                break;
        }

        return IntPtr.Zero;
    }

    /// <summary>The resize hit code (HTLEFT…HTBOTTOMRIGHT) under the cursor, or 0 inside the window.</summary>
    private static int HitTestResizeEdge(IntPtr window)
    {
        if (!GetCursorPos(out NativePoint cursor) || !GetWindowRect(window, out NativeRect bounds))
        {
            return 0;
        }

        int edge = GetPhysicalCornerSize(window, 7);
        bool left = cursor.X >= bounds.Left && cursor.X < bounds.Left + edge;
        bool right = cursor.X < bounds.Right && cursor.X >= bounds.Right - edge;
        bool top = cursor.Y >= bounds.Top && cursor.Y < bounds.Top + edge;
        bool bottom = cursor.Y < bounds.Bottom && cursor.Y >= bounds.Bottom - edge;
        return (top, bottom, left, right) switch
        {
            (true, _, true, _) => 13,  // HTTOPLEFT
            (true, _, _, true) => 14,  // HTTOPRIGHT
            (_, true, true, _) => 16,  // HTBOTTOMLEFT
            (_, true, _, true) => 17,  // HTBOTTOMRIGHT
            (true, _, _, _) => 12,     // HTTOP
            (_, true, _, _) => 15,     // HTBOTTOM
            (_, _, true, _) => 10,     // HTLEFT
            (_, _, _, true) => 11,     // HTRIGHT
            _ => 0
        };
    }

    /// <summary>Gives the bars back the state HidePlaybackBarsForResize saved.</summary>
    private void RestorePlaybackBarsAfterResize()
    {
        if (!_playbackBarsHiddenForResize)
        {
            return;
        }

        _playbackBarsHiddenForResize = false;
        ToolBarHost.Visibility = _topBarVisibilityBeforeResize;
        ControlsPanel.Visibility = _bottomBarVisibilityBeforeResize;
        ToolBarHost.IsHitTestVisible = _topBarHitTestBeforeResize;
        ControlsPanel.IsHitTestVisible = _bottomBarHitTestBeforeResize;
        RearmPlaybackBarAutoHideTimers();
    }

    private void VideoOverlayWindow_OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The overlay lives as long as the main window: closed by Alt+F4 or the system, it only hides.
        if (!_isClosing)
        {
            e.Cancel = true;
            _videoOverlayWindow?.Hide();
        }
    }

    /// <summary>Turns tooltips off for the whole window, or for the player controls only.</summary>
    private void ApplyToolTipVisibility(bool showToolTips, bool showPlayerToolTips)
    {
        RemoveHandler(ToolTipService.ToolTipOpeningEvent, new ToolTipEventHandler(SuppressToolTip));
        VideoOverlay.RemoveHandler(ToolTipService.ToolTipOpeningEvent, new ToolTipEventHandler(SuppressToolTip));
        if (!showToolTips)
        {
            AddHandler(ToolTipService.ToolTipOpeningEvent, new ToolTipEventHandler(SuppressToolTip), true);
        }
        if (!showToolTips || !showPlayerToolTips)
        {
            VideoOverlay.AddHandler(ToolTipService.ToolTipOpeningEvent, new ToolTipEventHandler(SuppressToolTip), true);
        }
    }

    private static void SuppressToolTip(object sender, ToolTipEventArgs e)
    {
        e.Handled = true;
    }

    private static void SetContextActionIcon(MenuItem item, string actionId, bool active)
    {
        ContextMenuIconService.Apply(item, actionId, active);
    }

    /// <summary>The menu of a right-click on the free video area.</summary>
    private void OpenVideoPlaybackMenu()
    {
        if (_currentMedia == null)
        {
            return;
        }

        var menu = CreateQuabenorContextMenu();
        AddContextAction(menu, _mediaPlayer.IsPaused ? "Lecture" : "Pause", TogglePlayback);
        AddContextAction(menu, _isFullscreen ? "Quitter le plein écran" : "Plein écran", ToggleFullscreen);
        AddContextAction(menu, "Piste audio suivante", () => CycleAudioTrack(1));
        AddContextAction(menu, "Sous-titres suivants", () => CycleSubtitleTrack(1));
        AddContextAction(menu, "Vitesse suivante", () => SpeedButton_OnClick(this, new RoutedEventArgs()));
        AddContextAction(menu, "Capture d’écran", TakeSnapshot);
        AddContextAction(menu, "Synchronisation des pistes", () => TrackSynchronizationMenuItem_OnClick(this, new RoutedEventArgs()));
        // While it is open, the press that closes it does not also reach the video (VideoView_OnMouseLeftButtonDown).
        _playbackOpenContextMenus.Add(menu);
        menu.Closed += (_, _) => _playbackOpenContextMenus.Remove(menu);
        OpenContextMenu(menu, VideoOverlay, PlacementMode.MousePoint);
    }

    private void OpenMultipleFilesButton_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = LocalizationService.Get("Ouvrir plusieurs fichiers"),
            Multiselect = true
        };
        if (dialog.ShowDialog(this) == true && dialog.FileNames.Length > 0)
        {
            OpenLocations(dialog.FileNames);
        }
    }

    private void SettingsMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        LibrarySettingsButton_OnClick(sender, e);
    }

    private void OptionsBarPinButton_OnClick(object sender, RoutedEventArgs e)
    {
        _toolBarPinnedOpen = !_toolBarPinnedOpen;
        if (_toolBarPinnedOpen)
        {
            ExpandToolBar(false);
        }
        else
        {
            CollapseToolBar();
        }

        PersistSession();
    }

    private void ShuffleButton_OnClick(object sender, RoutedEventArgs e)
    {
        _shufflePlayback = !_shufflePlayback;
        // A new shuffle round starts from the current item.
        _shufflePlayedIndices.Clear();
        ShuffleButton.Opacity = _shufflePlayback ? 1 : 0.55;
        ShowToast(LocalizationService.Get(_shufflePlayback ? "Lecture aléatoire activée" : "Lecture aléatoire désactivée"));
        PersistSession();
    }

    /// <summary>Cycles: no repeat → repeat the playlist → repeat the current media → no repeat.</summary>
    private void RepeatButton_OnClick(object sender, RoutedEventArgs e)
    {
        (_repeatPlaylist, _repeatPlayback) = (_repeatPlaylist, _repeatPlayback) switch
        {
            (false, false) => (true, false),
            (true, false) => (false, true),
            _ => (false, false)
        };
        RepeatButton.Content = _repeatPlayback ? "\u21BB1" : "\u21BB";
        RepeatButton.Opacity = _repeatPlaylist || _repeatPlayback ? 1 : 0.55;
        ShowToast(LocalizationService.Get(_repeatPlayback ? "Répéter le média en cours"
            : _repeatPlaylist ? "Répéter la liste de lecture" : "Répétition désactivée"));
        PersistSession();
    }

    /// <summary>Next speed step, back to the slowest after the fastest.</summary>
    private void SpeedButton_OnClick(object sender, RoutedEventArgs e)
    {
        int index = Array.FindIndex(PlaybackSpeedSteps, step => step > _playbackSpeed + 0.001);
        SetPlaybackSpeed(PlaybackSpeedSteps[index < 0 ? 0 : index]);
    }

    /// <summary>One speed step faster (direction &gt; 0) or slower, held at both ends.</summary>
    private void ChangeSpeed(int direction)
    {
        int current = Array.FindIndex(PlaybackSpeedSteps, step => Math.Abs(step - _playbackSpeed) < 0.001);
        if (current < 0)
        {
            current = Array.FindIndex(PlaybackSpeedSteps, step => step > _playbackSpeed);
            current = current < 0 ? PlaybackSpeedSteps.Length - 1 : direction > 0 ? current - 1 : current;
        }

        SetPlaybackSpeed(PlaybackSpeedSteps[Math.Clamp(current + Math.Sign(direction), 0, PlaybackSpeedSteps.Length - 1)]);
    }

    private void SetPlaybackSpeed(double speed)
    {
        if (!_mediaPlayer.SetSpeed(speed))
        {
            return;
        }

        _playbackSpeed = speed;
        string label = speed.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + "\u00D7";
        SpeedButton.Content = label;
        ShowToast(LocalizationService.Format("Vitesse • {0}", label));
    }

    /// <summary>Moves the volume by delta points; the slider applies it to the player.</summary>
    private void ChangeVolume(int delta)
    {
        VolumeSlider.Value = Math.Clamp(VolumeSlider.Value + delta, VolumeSlider.Minimum, VolumeSlider.Maximum);
    }

    private void ShowVolumeIndicator()
    {
        double ratio = VolumeSlider.Maximum > 0 ? VolumeSlider.Value / VolumeSlider.Maximum : 0;
        VolumeIndicatorFill.Height = Math.Clamp(ratio, 0, 1) * VolumeIndicatorTrack.Height;
        VolumeIndicatorText.Text = $"{Math.Round(VolumeSlider.Value)} %";
        VolumeIndicatorOverlay.Visibility = Visibility.Visible;
        _volumeIndicatorHideTimer.Stop();
        _volumeIndicatorHideTimer.Start();
    }

    /// <summary>Shows the volume popup; with autoHide it closes again after its delay.</summary>
    private void ShowVolumePopup(bool autoHide)
    {
        VolumePopupSlider.Value = VolumeSlider.Value;
        VolumePopupPercent.Text = $"{Math.Round(VolumeSlider.Value)} %";
        VolumePopup.Visibility = Visibility.Visible;
        _volumePopupHideTimer.Stop();
        if (autoHide)
        {
            _volumePopupHideTimer.Start();
        }
    }

    /// <summary>Next (direction &gt; 0) or previous audio track, wrapping; "off" is skipped.</summary>
    private void CycleAudioTrack(int direction)
    {
        var tracks = _mediaPlayer.AudioTrackDescription.Where(track => track.Id >= 0).ToArray();
        if (tracks.Length < 2)
        {
            ShowToast(LocalizationService.Get("Aucune autre piste audio"));
            return;
        }

        var next = NextTrack(tracks, _mediaPlayer.AudioTrack, direction);
        if (_mediaPlayer.SetAudioTrack(next.Id))
        {
            ShowToast(LocalizationService.Format("Audio • {0}", next.Name));
            SaveCurrentMediaPlaybackPreferences();
        }
    }

    /// <summary>Next or previous subtitle track, "off" included, wrapping.</summary>
    private void CycleSubtitleTrack(int direction)
    {
        var tracks = _mediaPlayer.SpuDescription;
        if (tracks.Length < 2)
        {
            ShowToast(LocalizationService.Get("Aucun sous-titre"));
            return;
        }

        var next = NextTrack(tracks, _mediaPlayer.Spu, direction);
        if (_mediaPlayer.SetSpu(next.Id))
        {
            ShowToast(LocalizationService.Format("Sous-titres • {0}", next.Name));
            SaveCurrentMediaPlaybackPreferences();
        }
    }

    private static Playback.TrackDescription NextTrack(Playback.TrackDescription[] tracks, int currentId, int direction)
    {
        int current = Array.FindIndex(tracks, track => track.Id == currentId);
        int step = direction < 0 ? -1 : 1;
        int next = current < 0 ? 0 : ((current + step) % tracks.Length + tracks.Length) % tracks.Length;
        return tracks[next];
    }

    /// <summary>
    /// Saves the current frame with the screenshot settings of the session: its folder in
    /// Pictures, PNG or JPG, the affix before or after the media name, the next free number or the
    /// time, and a copy on the clipboard when asked.
    /// </summary>
    private void TakeSnapshot()
    {
        if (_currentMedia == null || _mediaPlayer.VideoTrackCount == 0)
        {
            ShowToast(LocalizationService.Get("Aucune image à capturer"));
            return;
        }

        var session = _sessionStore.Load();
        string folder = Path.Combine(NormalizeScreenshotBaseDirectory(null), NormalizeScreenshotFolderName(session.ScreenshotFolderName));
        string extension = "." + NormalizeScreenshotFormat(session.ScreenshotFormat);
        string affix = string.Concat((session.ScreenshotAffixText ?? string.Empty).Trim().Where(c => !Path.GetInvalidFileNameChars().Contains(c)));
        string name = Path.GetFileNameWithoutExtension(GetPlayingFileLocation() ?? "Quabenor");
        if (affix.Length > 0)
        {
            name = NormalizeScreenshotAffixMode(session.ScreenshotAffixMode) == "suffix" ? $"{name} {affix}" : $"{affix} {name}";
        }

        string Candidate(int number) => Path.Combine(folder,
            (session.ScreenshotSequentialNumbering ? $"{name} {number:000}" : $"{name} {DateTime.Now:yyyy-MM-dd HH.mm.ss}") + extension);
        string path = Candidate(1);
        for (int number = 2; session.ScreenshotSequentialNumbering && File.Exists(path); number++)
        {
            path = Candidate(number);
        }

        try
        {
            Directory.CreateDirectory(folder);
            bool saved = _mediaPlayer.TakeScreenshot(path);
            if (saved && session.CopyScreenshotsToClipboard)
            {
                Clipboard.SetImage(BitmapFrame.Create(new Uri(path), BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
            }
            ShowToast(saved
                ? LocalizationService.Format("Capture enregistrée : {0}", Path.GetFileName(path))
                : LocalizationService.Get("La capture a échoué."));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ExternalException)
        {
            ShowToast(LocalizationService.Format("La capture a échoué : {0}", ex.Message));
        }
    }
}
