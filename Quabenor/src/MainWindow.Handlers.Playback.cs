using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;
using Microsoft.Win32;

namespace FusePlayer;

/// <summary>
/// Handlers of the player's menu entries and bottom-bar buttons. Each one hands the gesture to the
/// window's playback, volume, track and dialog code.
/// </summary>
public partial class MainWindow
{
    // state
    private bool _audioPassthrough;
    // state
    private string _videoAspectRatio = "no";

    private void PlayButton_OnClick(object sender, RoutedEventArgs e)
    {
        // With nothing open the button offers files to open instead of toggling nothing.
        if (_currentIndex < 0)
        {
            OpenFilesButton_OnClick(sender, e);
            return;
        }

        TogglePlayback();
        RestartControlsHideTimer();
    }

    private void RewindButton_OnClick(object sender, RoutedEventArgs e)
    {
        SeekRelative(-_rewindSeconds * 1000L);
        RestartControlsHideTimer();
    }

    private void ForwardButton_OnClick(object sender, RoutedEventArgs e)
    {
        SeekRelative(_forwardSeconds * 1000L);
        RestartControlsHideTimer();
    }

    private void QuitCurrentMediaButton_OnClick(object sender, RoutedEventArgs e)
    {
        CloseCurrentMediaButton_OnClick(sender, e);
    }

    private void SnapshotButton_OnClick(object sender, RoutedEventArgs e)
    {
        TakeSnapshot();
    }

    private void VolumeUpMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        ChangeVolume(5);
    }

    private void VolumeDownMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        ChangeVolume(-5);
    }

    /// <summary>
    /// Mute keeps the slider where it is; only the engine goes silent, so unmuting returns to the
    /// same level.
    /// </summary>
    private void MuteButton_OnClick(object sender, RoutedEventArgs e)
    {
        _isMuted = !_isMuted;
        _mediaPlayer.Volume = _isMuted ? 0 : GetEngineVolume((int)Math.Round(VolumeSlider.Value));
        UpdateVolumePresentation();
        ShowToast(_isMuted ? "Son coupé" : LocalizationService.Format("Volume {0} %", (int)Math.Round(VolumeSlider.Value)));
        PersistSession();
    }

    private void MuteButton_OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A right click on the speaker offers the output devices.
        var menu = new ContextMenu();
        FillAudioDevicesMenu(menu.Items);
        OpenContextMenu(menu, MuteButton, PlacementMode.Top);
        e.Handled = true;
    }

    private void MuteButton_OnMouseEnter(object sender, MouseEventArgs e)
    {
        if (_volumeControlStyle == 2)
        {
            _volumePopupHideTimer.Stop();
            ShowVolumePopup(false);
        }
    }

    private void MuteButton_OnMouseLeave(object sender, MouseEventArgs e)
    {
        // The popup stays while the pointer crosses from the button onto it; the timer hides it
        // only if the pointer is on neither.
        if (_volumeControlStyle == 2 && VolumePopup.Visibility == Visibility.Visible)
        {
            _volumePopupHideTimer.Stop();
            _volumePopupHideTimer.Start();
        }
    }

    private void VolumePopup_OnMouseEnter(object sender, MouseEventArgs e)
    {
        _volumePopupHideTimer.Stop();
    }

    private void VolumePopup_OnMouseLeave(object sender, MouseEventArgs e)
    {
        _volumePopupHideTimer.Stop();
        _volumePopupHideTimer.Start();
    }

    private void VolumeSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Moving the level while muted brings the sound back at the new level.
        if (_isMuted && e.NewValue > 0 && Math.Abs(e.NewValue - e.OldValue) > 0.001)
        {
            _isMuted = false;
        }

        if (_mediaPlayer is not null)
        {
            _mediaPlayer.Volume = _isMuted ? 0 : GetEngineVolume((int)Math.Round(e.NewValue));
        }

        UpdateVolumePresentation();
    }

    private void VolumeControl_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not IInputElement element)
        {
            return;
        }

        _isAdjustingVolume = true;
        element.CaptureMouse();
        SetVolumeFromPointer(e);
        RevealPlaybackControls("control-action");
        e.Handled = true;
    }

    private void VolumeControl_OnMouseMove(object sender, MouseEventArgs e)
    {
        TrackPointerProximity("volume-move");
        if (_isAdjustingVolume && e.LeftButton == MouseButtonState.Pressed)
        {
            SetVolumeFromPointer(e);
            e.Handled = true;
        }
    }

    private void VolumeControl_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isAdjustingVolume)
        {
            return;
        }

        SetVolumeFromPointer(e);
        _isAdjustingVolume = false;
        (sender as IInputElement)?.ReleaseMouseCapture();
        PersistSession();
        RestartControlsHideTimer();
        e.Handled = true;
    }

    private void VolumeControl_OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Delta == 0)
        {
            return;
        }

        ChangeVolume(e.Delta > 0 ? 5 : -5);
        RestartControlsHideTimer();
        e.Handled = true;
    }

    private void VolumeControl_OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        MuteButton_OnClick(sender, e);
        e.Handled = true;
    }

    /// <summary>
    /// The triangle is filled from the left: a press at x over a width w sets x / w of the
    /// slider's range.
    /// </summary>
    private void SetVolumeFromPointer(MouseEventArgs e)
    {
        var width = VolumeTriangleCanvas.ActualWidth > 0 ? VolumeTriangleCanvas.ActualWidth : VolumeHitArea.ActualWidth;
        if (width <= 0)
        {
            return;
        }

        var ratio = Math.Clamp(e.GetPosition(VolumeTriangleCanvas).X / width, 0d, 1d);
        VolumeSlider.Value = Math.Round(VolumeSlider.Minimum + ratio * (VolumeSlider.Maximum - VolumeSlider.Minimum));
    }

    /// <summary>
    /// Brings every volume view in line with the main slider and the mute state.
    /// </summary>
    private void UpdateVolumePresentation()
    {
        var value = VolumeSlider.Value;
        var percent = (int)Math.Round(value);
        var range = Math.Max(1d, VolumeSlider.Maximum - VolumeSlider.Minimum);
        var ratio = _isMuted ? 0d : Math.Clamp((value - VolumeSlider.Minimum) / range, 0d, 1d);
        var text = _isMuted ? LocalizationService.Get("Muet") : $"{percent} %";

        MuteButton.Content = _isMuted ? "\uD83D\uDD07" : "\uD83D\uDD0A";
        // The bar shows the control of the volume style: the triangle (0) or the inline bar (3).
        // Styles 1 and 2 show the volume on demand (indicator, popup).
        VolumeControlHost.Visibility = _volumeControlStyle == 0 ? Visibility.Visible : Visibility.Collapsed;
        VolumeInlineBarHost.Visibility = _volumeControlStyle == 3 ? Visibility.Visible : Visibility.Collapsed;
        VolumeText.Text = text;
        VolumeInlineBarText.Text = text;
        VolumePopupPercent.Text = text;
        if (VolumeTriangleCanvas.ActualWidth > 0)
        {
            VolumeFillClip.Rect = new Rect(0, 0, VolumeTriangleCanvas.ActualWidth * ratio, Math.Max(0, VolumeTriangleCanvas.ActualHeight));
        }

        foreach (var slider in new[] { CompactVolumeSlider, InlineVolumeSlider, VolumePopupSlider })
        {
            if (!ReferenceEquals(slider, VolumeSlider) && Math.Abs(slider.Value - value) > 0.001)
            {
                slider.Value = value;
            }
        }

        LibraryMiniPlayerVolumeWaveGlyph.Visibility = _isMuted ? Visibility.Collapsed : Visibility.Visible;
        LibraryMiniPlayerMutedGlyph.Visibility = _isMuted ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AudioTracksButton_OnCycleClick(object sender, RoutedEventArgs e)
    {
        CycleAudioTrack(1);
        RestartControlsHideTimer();
    }

    private void AudioTracksButton_OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Delta == 0)
        {
            return;
        }

        CycleAudioTrack(e.Delta > 0 ? -1 : 1);
        e.Handled = true;
    }

    private void AudioTracksButton_OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        var menu = new ContextMenu();
        FillAudioTracksMenu(menu.Items);
        OpenContextMenu(menu, AudioTracksButton, PlacementMode.Top);
        e.Handled = true;
    }

    private void SubtitleTracksButton_OnCycleClick(object sender, RoutedEventArgs e)
    {
        CycleSubtitleTrack(1);
        RestartControlsHideTimer();
    }

    private void SubtitleTracksButton_OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Delta == 0)
        {
            return;
        }

        CycleSubtitleTrack(e.Delta > 0 ? -1 : 1);
        e.Handled = true;
    }

    private void SubtitleTracksButton_OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        var menu = new ContextMenu();
        FillSubtitleTracksMenu(menu.Items);
        OpenContextMenu(menu, SubtitleTracksButton, PlacementMode.Top);
        e.Handled = true;
    }

    private void AudioTracksMenuItem_OnSubmenuOpened(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, AudioTracksMenuItem)) return;
        AudioTracksMenuItem.Items.Clear();
        FillAudioTracksMenu(AudioTracksMenuItem.Items);
    }

    private void SubtitleTracksMenuItem_OnSubmenuOpened(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, SubtitleTracksMenuItem)) return;
        SubtitleTracksMenuItem.Items.Clear();
        FillSubtitleTracksMenu(SubtitleTracksMenuItem.Items);
    }

    private void VideoTracksMenuItem_OnSubmenuOpened(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, VideoTracksMenuItem)) return;
        VideoTracksMenuItem.Items.Clear();
        var tracks = _currentIndex < 0 ? [] : _mediaPlayer.VideoTrackDescription;
        if (tracks.Length == 0)
        {
            VideoTracksMenuItem.Items.Add(DisabledMenuItem("Aucun média ouvert"));
            return;
        }

        var selected = _mediaPlayer.VideoTrack;
        foreach (var track in tracks)
        {
            var item = new MenuItem { Header = track.Name, IsCheckable = true, IsChecked = track.Id == selected };
            item.Click += (_, _) =>
            {
                if (_mediaPlayer.SetVideoTrack(track.Id))
                {
                    ShowToast(LocalizationService.Format("Vidéo • {0}", track.Name));
                }
            };
            VideoTracksMenuItem.Items.Add(item);
        }
    }

    private void FillAudioTracksMenu(ItemCollection items)
    {
        var tracks = _currentIndex < 0 ? [] : _mediaPlayer.AudioTrackDescription;
        if (tracks.Length == 0)
        {
            items.Add(DisabledMenuItem(_currentIndex < 0 ? "Aucun média ouvert" : "Aucune piste audio"));
            return;
        }

        var selected = _mediaPlayer.AudioTrack;
        foreach (var track in tracks)
        {
            var item = new MenuItem { Header = track.Name, IsCheckable = true, IsChecked = track.Id == selected, Tag = track.Id };
            item.Click += (_, _) => RequestAudioTrack(track.Id);
            items.Add(item);
        }
    }

    private void FillSubtitleTracksMenu(ItemCollection items)
    {
        if (_currentIndex < 0)
        {
            items.Add(DisabledMenuItem("Aucun média ouvert"));
            return;
        }

        var tracks = _mediaPlayer.SpuDescription;

        var selected = _mediaPlayer.Spu;
        foreach (var track in tracks)
        {
            var item = new MenuItem { Header = track.Name, IsCheckable = true, IsChecked = track.Id == selected, Tag = track.Id };
            item.Click += (_, _) => RequestSubtitleTrack(track.Id);
            items.Add(item);
        }
    }

    private void AudioDevicesMenuItem_OnSubmenuOpened(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, AudioDevicesMenuItem)) return;
        AudioDevicesMenuItem.Items.Clear();
        FillAudioDevicesMenu(AudioDevicesMenuItem.Items);
    }

    private void FillAudioDevicesMenu(ItemCollection items)
    {
        var selected = string.IsNullOrWhiteSpace(_selectedAudioDevice) ? "auto" : _selectedAudioDevice;
        var devices = GetAvailableAudioDevices().ToList();
        if (devices.Count == 0)
        {
            items.Add(DisabledMenuItem("Aucun périphérique audio"));
            return;
        }

        foreach (var device in devices)
        {
            var name = device.Name;
            var item = new MenuItem
            {
                Header = string.IsNullOrWhiteSpace(device.Description) ? name : device.Description,
                IsCheckable = true,
                IsChecked = string.Equals(name, selected, StringComparison.OrdinalIgnoreCase)
            };
            item.Click += (_, _) => SelectAudioDevice(name, item.Header?.ToString() ?? name);
            items.Add(item);
        }
    }

    private void SelectAudioDevice(string name, string label)
    {
        if (!_mediaPlayer.SetAudioDevice(name))
        {
            ShowToast("Périphérique audio indisponible");
            return;
        }

        _selectedAudioDevice = name;
        // A manual choice on this display becomes its adaptive mapping when that mode is on.
        UpdateAdaptiveAudioMappingForCurrentDisplay(name);
        QueueAudioRecoveryCheck(true);
        PersistSession();
        ShowToast(LocalizationService.Format("Sortie audio • {0}", label));
    }

    private void AudioModesMenuItem_OnSubmenuOpened(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, AudioModesMenuItem)) return;
        AudioModesMenuItem.Items.Clear();
        var exclusive = new MenuItem { Header = LocalizationService.Get("Mode exclusif"), IsCheckable = true, IsChecked = _mediaPlayer.AudioExclusive };
        exclusive.Click += (_, _) =>
        {
            _mediaPlayer.SetAudioExclusive(!_mediaPlayer.AudioExclusive);
            QueueAudioRecoveryCheck(true);
            PersistSession();
            ShowToast(_mediaPlayer.AudioExclusive ? "Audio exclusif activé" : "Audio exclusif désactivé");
        };
        var passthrough = new MenuItem { Header = LocalizationService.Get("Passthrough (S/PDIF, HDMI)"), IsCheckable = true, IsChecked = _audioPassthrough };
        passthrough.Click += (_, _) =>
        {
            _audioPassthrough = !_audioPassthrough;
            _mediaPlayer.SetAudioPassthrough(_audioPassthrough);
            QueueAudioRecoveryCheck(true);
            PersistSession();
            ShowToast(_audioPassthrough ? "Passthrough activé" : "Passthrough désactivé");
        };
        AudioModesMenuItem.Items.Add(exclusive);
        AudioModesMenuItem.Items.Add(passthrough);
    }

    private void AudioProcessingMenuItem_OnSubmenuOpened(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, AudioProcessingMenuItem)) return;
        AudioProcessingMenuItem.Items.Clear();
        // Automatic alignment of the audio against the subtitles is the processing the player
        // offers; it runs from the track synchronization window.
        var alignment = new MenuItem { Header = LocalizationService.Get("Alignement automatique de l’audio"), IsCheckable = true, IsChecked = _audioAutoAlignmentEnabled };
        alignment.Click += (_, _) =>
        {
            _audioAutoAlignmentEnabled = !_audioAutoAlignmentEnabled;
            PersistSession();
        };
        var subtitles = new MenuItem { Header = LocalizationService.Get("Alignement automatique des sous-titres"), IsCheckable = true, IsChecked = _subtitleAutoAlignmentEnabled };
        subtitles.Click += (_, _) =>
        {
            _subtitleAutoAlignmentEnabled = !_subtitleAutoAlignmentEnabled;
            PersistSession();
        };
        AudioProcessingMenuItem.Items.Add(alignment);
        AudioProcessingMenuItem.Items.Add(subtitles);
    }

    private void PlaybackSpeedMenuItem_OnSubmenuOpened(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, PlaybackSpeedMenuItem)) return;
        PlaybackSpeedMenuItem.Items.Clear();
        var slower = new MenuItem { Header = LocalizationService.Get("Ralentir") };
        slower.Click += (_, _) => ChangeSpeed(-1);
        var faster = new MenuItem { Header = LocalizationService.Get("Accélérer") };
        faster.Click += (_, _) => ChangeSpeed(1);
        PlaybackSpeedMenuItem.Items.Add(slower);
        PlaybackSpeedMenuItem.Items.Add(faster);
    }

    private void VideoZoomMenuItem_OnSubmenuOpened(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, VideoZoomMenuItem)) return;
        VideoZoomMenuItem.Items.Clear();
        if (_currentIndex < 0)
        {
            VideoZoomMenuItem.Items.Add(DisabledMenuItem("Aucun média ouvert"));
            return;
        }

        // The zoom is kept as a power of two, so 150 % is log2(1.5).
        var currentPercent = Math.Pow(2, _videoZoom) * 100.0;
        foreach (var percent in VideoPanZoomSteps)
        {
            var item = new MenuItem
            {
                Header = $"{percent} %",
                IsCheckable = true,
                IsChecked = Math.Abs(percent - currentPercent) < 0.5
            };
            item.Click += (_, _) => SetVideoZoomPercent(percent);
            VideoZoomMenuItem.Items.Add(item);
        }
    }

    private void SetVideoZoomPercent(int percent)
    {
        var mpvZoom = ZoomPercentToMpv(percent);
        if (!EnsureManualVideoFraming() || !_mediaPlayer.SetVideoZoom(mpvZoom))
        {
            return;
        }

        _videoZoom = mpvZoom;
        UpdateVideoFramingLabels();
        SaveCurrentMediaPlaybackPreferences();
        PersistSession();
        ShowToast(LocalizationService.Format("Zoom vidéo • {0} %", percent));
    }

    private void VideoAspectMenuItem_OnSubmenuOpened(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, VideoAspectMenuItem)) return;
        VideoAspectMenuItem.Items.Clear();
        if (_currentIndex < 0)
        {
            VideoAspectMenuItem.Items.Add(DisabledMenuItem("Aucun média ouvert"));
            return;
        }

        foreach (var option in VideoAspectOptions)
        {
            var value = option.Value;
            var item = new MenuItem
            {
                Header = LocalizationService.Get(option.Label),
                IsCheckable = true,
                IsChecked = string.Equals(value, _videoAspectRatio, StringComparison.OrdinalIgnoreCase)
            };
            item.Click += (_, _) => SetVideoAspectRatio(value, option.Label);
            VideoAspectMenuItem.Items.Add(item);
        }
    }

    private void SetVideoAspectRatio(string value, string label)
    {
        var aspect = NormalizeVideoAspectRatio(value);
        if (!_mediaPlayer.SetVideoAspect(aspect))
        {
            return;
        }

        _videoAspectRatio = aspect;
        SaveCurrentMediaPlaybackPreferences();
        PersistSession();
        ShowToast(LocalizationService.Format("Format d’image • {0}", LocalizationService.Get(label)));
    }

    private static MenuItem DisabledMenuItem(string text) =>
        new() { Header = LocalizationService.Get(text), IsEnabled = false };

    private void AudioSynchronizationMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        OpenTrackSynchronizationDialog();
    }

    private void VideoSynchronizationMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        OpenTrackSynchronizationDialog();
    }

    private void SubtitleSynchronizationMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        OpenTrackSynchronizationDialog();
    }

    private void TrackSynchronizationMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        OpenTrackSynchronizationDialog();
    }

    private void ResetTrackSynchronizationMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyTrackSynchronization(new TrackSynchronization(0, 0, 0));
        _trackSyncDialog?.SetSynchronization(new TrackSynchronization(0, 0, 0));
        ShowToast("Synchronisation réinitialisée");
    }

    private void ApplyTrackSynchronization(TrackSynchronization synchronization)
    {
        if (!_mediaPlayer.SetTrackSynchronization(synchronization.VideoMilliseconds, synchronization.AudioMilliseconds, synchronization.SubtitleMilliseconds))
        {
            return;
        }

        _videoSyncMilliseconds = synchronization.VideoMilliseconds;
        _audioSyncMilliseconds = synchronization.AudioMilliseconds;
        _subtitleSyncMilliseconds = synchronization.SubtitleMilliseconds;
        SaveCurrentMediaPlaybackPreferences();
    }

    /// <summary>
    /// One track synchronization window at a time. A second request brings the open one forward.
    /// </summary>
    private void OpenTrackSynchronizationDialog()
    {
        if (_currentIndex < 0)
        {
            ShowToast("Aucun média ouvert");
            return;
        }

        if (_trackSyncDialog is { IsVisible: true } open)
        {
            open.Activate();
            return;
        }

        var dialog = new TrackSyncDialog(new TrackSynchronization(_videoSyncMilliseconds, _audioSyncMilliseconds, _subtitleSyncMilliseconds));
        dialog.SynchronizationChanged += (_, synchronization) => ApplyTrackSynchronization(synchronization);
        dialog.AudioAlignmentRequested += (_, _) => StartAudioAlignment(dialog);
        dialog.AudioAlignmentKeepRequested += (_, _) => KeepAudioAlignment(dialog);
        dialog.AudioAlignmentRestoreRequested += (_, _) => RestoreAudioAlignment(dialog);
        dialog.SubtitleAlignmentRequested += (_, _) => StartSubtitleAlignment(dialog);
        dialog.SubtitleAlignmentRestoreRequested += (_, _) => RestoreSubtitleAlignment(dialog);
        dialog.SubtitleAlignmentSaveRequested += (_, _) => SaveSubtitleAlignmentCopy(dialog);
        // A preview still pending when the window closes is put back, as Restore would.
        dialog.Closed += (_, _) =>
        {
            if (!ReferenceEquals(_trackSyncDialog, dialog)) return;
            _trackSyncDialog = null;
            ClearAudioAlignment(true);
            ClearSubtitleAlignment(true);
        };
        _trackSyncDialog = dialog;
        dialog.Owner = this;
        dialog.Show();
    }

    private void StartSubtitleAlignment(TrackSyncDialog dialog)
    {
        // As with the audio, the same command cancels a running analysis.
        if (_subtitleAlignmentCancellation is not null)
        {
            _subtitleAlignmentCancellation.Cancel();
            return;
        }

        // Both alignments change the same pair of delays, so one waits for the other.
        if (_audioAlignmentCancellation is not null || _audioAlignmentPreview is not null)
        {
            dialog.SetSubtitleAlignmentState(false, false, LocalizationService.GetKey("Playback.SubtitleAlignment.FinishAudio"));
            return;
        }

        if (!_subtitleAutoAlignmentEnabled
            || _subtitleAlignmentPreview is not null
            || _currentMedia is not { } media
            || !TryGetTrackAlignmentSource(media, out SubtitleAlignmentInput input, out int audioId, out int subtitleId))
        {
            dialog.SetSubtitleAlignmentState(false, false, LocalizationService.GetKey("Playback.SubtitleAlignment.Unsupported"));
            return;
        }

        _ = AnalyzeSubtitleAsync(dialog, media, input, audioId, subtitleId);
    }

    private void AddSubtitleButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_currentIndex < 0)
        {
            ShowToast("Aucun média ouvert");
            return;
        }

        var playing = GetPlayingFileLocation();
        var dialog = new OpenFileDialog
        {
            Title = LocalizationService.Get("Ajouter des sous-titres"),
            Filter = $"{LocalizationService.Get("Sous-titres")}|*.srt;*.ass;*.ssa;*.vtt;*.sub;*.sup;*.idx|{LocalizationService.Get("Tous les fichiers")}|*.*",
            CheckFileExists = true,
            InitialDirectory = playing is not null && Directory.Exists(Path.GetDirectoryName(playing)) ? Path.GetDirectoryName(playing) : string.Empty
        };
        if (ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this)) != true)
        {
            return;
        }

        if (!_mediaPlayer.AddSubtitle(dialog.FileName, select: true))
        {
            ShowToast("Sous-titres illisibles");
            return;
        }

        UpdateTrackIndicators();
        ShowToast(LocalizationService.Format("Sous-titres • {0}", Path.GetFileName(dialog.FileName)));
    }
}
