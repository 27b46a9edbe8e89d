using System.Windows;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// The track buttons show how many audio and subtitle tracks the playing file has, and the
    /// selected one in their tooltip; without tracks they are dimmed.
    /// </summary>
    private void UpdateTrackIndicators()
    {
        if (AudioTrackCountText is null || SubtitleTrackCountText is null)
        {
            return;
        }

        bool loaded = _currentMedia is not null && MediaLocationsMatch(_currentMedia.Location, _mediaPlayer.LoadedLocation);
        var audio = loaded ? _mediaPlayer.AudioTrackDescription.Where(track => track.Id >= 0).ToArray() : [];
        var subtitles = loaded ? _mediaPlayer.SpuDescription.Where(track => track.Id >= 0).ToArray() : [];
        int audioId = loaded ? _mediaPlayer.AudioTrack : -1;
        int subtitleId = loaded ? _mediaPlayer.Spu : -1;

        AudioTrackCountText.Text = audio.Length.ToString(LocalizationService.CurrentCulture);
        SubtitleTrackCountText.Text = subtitles.Length.ToString(LocalizationService.CurrentCulture);
        AudioTracksButton.Opacity = audio.Length > 0 ? 1.0 : 0.45;
        SubtitleTracksButton.Opacity = subtitles.Length > 0 ? 1.0 : 0.45;
        AudioTracksButton.ToolTip = audio.FirstOrDefault(track => track.Id == audioId)?.Name
                                    ?? LocalizationService.Get("Aucune piste audio");
        SubtitleTracksButton.ToolTip = subtitles.FirstOrDefault(track => track.Id == subtitleId)?.Name
                                       ?? LocalizationService.Get("Sous-titres désactivés");
    }

    /// <summary>The interface language changed: texts set from code are rebuilt.</summary>
    private void LocalizationService_OnLanguageChanged(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_isClosing)
            {
                return;
            }

            LocalizationService.ApplyToWindow(this);
            UpdateNavigationToolTips();
            RefreshPlaylistCount();
            UpdateTrackIndicators();
        });
    }

    /// <summary>
    /// A secondary window opened or closed: the player's topmost protection is reconsidered so it
    /// never covers the window (the event can come from any thread).
    /// </summary>
    private void SecondaryWindows_OnChanged(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_isClosing)
            {
                return;
            }

            UpdateActiveTopmostProtection();
            UpdateVideoOverlayPresentationState();
        });
    }

    /// <summary>Startup playback steps go to the trace while a startup playback is being traced.</summary>
    private void TraceStartupPlayback(string message)
    {
        if (!_startupPlaybackTraceActive)
        {
            return;
        }

        UiPerformanceTrace.Event("STARTUP_PLAYBACK", message);
    }

    /// <summary>
    /// The local file the engine plays, or null for a stream or when nothing is loaded.
    /// </summary>
    private string? GetPlayingFileLocation()
        => _mediaPlayer.LoadedLocation is { } location && MpvPlayer.TryGetLocalFilePath(location, out var path)
            ? path
            : null;

    /// <summary>
    /// What the audio-to-subtitle alignment reads for the playing file: its path, the selected
    /// embedded audio stream, the selected subtitle (an embedded stream, or an external file)
    /// and the length. mpv numbers the tracks of each kind from 1 in file order, so stream
    /// indexes are one lower. False without a local file, an embedded audio track or a subtitle.
    /// </summary>
    private bool TryGetTrackAlignmentSource(MpvMedia media, out SubtitleAlignmentInput input, out int audioId, out int subtitleId)
    {
        input = null!;
        audioId = -1;
        subtitleId = -1;
        if (!MediaLocationsMatch(media.Location, _mediaPlayer.LoadedLocation)
            || !MpvPlayer.TryGetLocalFilePath(media.Location, out var path)
            || _mediaPlayer.Length <= 0)
        {
            return false;
        }

        var (audio, audioSource) = _mediaPlayer.SelectedTrackSource(false);
        var (subtitle, subtitleSource) = _mediaPlayer.SelectedTrackSource(true);
        if (audio < 1 || audioSource is not null || subtitle < 1)
        {
            return false;
        }

        audioId = audio;
        subtitleId = subtitle;
        input = new SubtitleAlignmentInput(path, audio - 1, subtitleSource is null ? subtitle - 1 : 0, subtitleSource ?? string.Empty, _mediaPlayer.Length);
        return true;
    }

    /// <summary>
    /// The media the player holds, as a playback context (its resolved context when it describes
    /// the loaded file, else one carrying only the local path). False when nothing local is loaded.
    /// </summary>
    private bool TryGetCurrentLibraryPreviewMedia(out PlaybackMediaContext? media)
    {
        media = null;
        if (_currentMedia is null || !MpvPlayer.TryGetLocalFilePath(_currentMedia.Location, out var path))
        {
            return false;
        }

        media = _currentPlaybackContext is { FilePath: { } contextPath } context && MediaLocationsMatch(contextPath, path)
            ? context
            : new PlaybackMediaContext(null, null, null, null, null, null, null, path, null, false);
        return true;
    }
}
