using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>Stopped on the current item with a kept point, so "play" resumes it.</summary>
    private bool CanResumeStoppedMobilePlayer() => HasMobilePlaybackContext() && CurrentStoppedPlaybackPoint is not null;

    /// <summary>
    /// The phone's view of the current item. With nothing the phone can drive, the path and
    /// playback id are empty, which no grant accepts. A newly loaded media gets a new playback id,
    /// so a command built for the previous one is refused.
    /// </summary>
    internal MobilePlaybackSnapshot CaptureMobilePlayback()
    {
        if (!HasMobilePlaybackContext())
            return new MobilePlaybackSnapshot(string.Empty, string.Empty, string.Empty, string.Empty, GetMobileLibraries(),
                false, string.Empty, Array.Empty<string>(), Array.Empty<string>(), MobileAccentColor());
        if (!ReferenceEquals(_mobilePlaybackMedia, _currentMedia) || string.IsNullOrEmpty(_mobilePlaybackId))
        {
            _mobilePlaybackMedia = _currentMedia;
            _mobilePlaybackId = Guid.NewGuid().ToString("N");
        }
        var item = Playlist[_currentIndex];
        var previousTargets = MobileNavigationTargets(true);
        var nextTargets = MobileNavigationTargets(false);
        return new MobilePlaybackSnapshot(
            _mobilePlaybackId,
            item.Location,
            previousTargets.FirstOrDefault() ?? string.Empty,
            nextTargets.FirstOrDefault() ?? string.Empty,
            GetMobileLibraries(),
            item.PlaybackContext?.IsEpisode == true,
            _playbackReturnLibrary is null ? string.Empty : LibraryIndexStore.GetLibraryKey(_playbackReturnLibrary),
            previousTargets,
            nextTargets,
            MobileAccentColor());
    }

    /// <summary>
    /// The full stored metadata of one file, read afresh rather than from the card cache, so an
    /// episode still fetched since the cards were built is found.
    /// </summary>
    internal TmdbMediaMetadata? FetchMobileEpisodeMetadata(MediaLibraryData library, string path)
        => _mediaRepository.LoadForFiles(new[] { path }).GetValueOrDefault(path) ?? GetLibraryCardMetadata(path, library);

    /// <summary>Stops playback and keeps the point reached, so the item can be resumed from it.</summary>
    private void StopMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        if (_currentMedia is null) return;
        var position = SeekAwarePlaybackPosition;
        var duration = Math.Max(0, _mediaPlayer.Length);
        if (duration > 0) RecordLibraryMediaProgress(_currentMedia.Location, position, duration);
        _stoppedPlaybackPoint = (_currentMedia, position, duration);
        _mediaPlayer.Stop();
        UiPerformanceTrace.Event("PLAYBACK_STOPPED", $"position_ms={position} duration_ms={duration}");
    }

    /// <summary>A seek or chapter move started by the user: a new jump interaction.</summary>
    private void NotifyPlaybackJumpInteraction(string source)
    {
        _playbackJumpInteractionVersion++;
        UiPerformanceTrace.Event("PLAYBACK_JUMP_INTERACTION", "source=" + source);
    }

    /// <summary>
    /// The last automatic chapter skip while Previous may still return to it, i.e. within
    /// ChapterSkipReturnWindowMs of the skip; otherwise null.
    /// </summary>
    private ChapterSkipPreviousAction? CurrentChapterSkipPreviousAction()
        => _chapterSkipPreviousAction is { } action && Environment.TickCount64 - action.SkippedAt <= ChapterSkipReturnWindowMs ? action : null;

    /// <summary>Selects an audio track; the choice is kept for the media when settings are remembered.</summary>
    private bool RequestAudioTrack(int id)
    {
        if (!_mediaPlayer.SetAudioTrack(id)) return false;
        _preferredAudioAppliedForCurrentMedia = true;
        if (_rememberMediaSettings) SaveCurrentMediaPlaybackPreferences();
        return true;
    }

    /// <summary>Selects a subtitle track (-1 turns subtitles off); kept like an audio choice.</summary>
    private bool RequestSubtitleTrack(int id)
    {
        if (!_mediaPlayer.SetSpu(id)) return false;
        _preferredSubtitleAppliedForCurrentMedia = true;
        if (_rememberMediaSettings) SaveCurrentMediaPlaybackPreferences();
        return true;
    }

    /// <summary>
    /// The key progress and revisions use for a file: its full path, case-folded, with one kind of
    /// separator, so "D:/Films/a.mkv" and "d:\films\A.mkv" give the same key.
    /// </summary>
    private static string NormaliseWatchProgressPath(string path)
    {
        try { path = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { }
        return path.Replace('/', '\\').TrimEnd('\\').ToUpperInvariant();
    }

    /// <summary>
    /// Order among versions of one episode, lower first: the highest resolution named in the file
    /// name wins, e.g. "2160p" gives 0, "1080p" 1, "720p" 2, anything else 3.
    /// </summary>
    private static int GetSeriesVersionPriority(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        if (name.Contains("2160p", StringComparison.OrdinalIgnoreCase) || name.Contains("4K", StringComparison.Ordinal)) return 0;
        if (name.Contains("1080p", StringComparison.OrdinalIgnoreCase)) return 1;
        if (name.Contains("720p", StringComparison.OrdinalIgnoreCase)) return 2;
        return 3;
    }

    private void TraceBackgroundTaskCenter(string eventName, string detail = "")
        => UiPerformanceTrace.Event(eventName, detail);

    /// <summary>Writes to the diagnostic log when the user turned diagnostic logging on.</summary>
    private void WriteDiagnosticLog(string message)
    {
        if (_diagnosticLoggingEnabled) PlayerDiagnosticLog.Enqueue(false, message);
    }

    /// <summary>Blocks until the desktop compositor has presented; returns an HRESULT.</summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmFlush();

    /// <summary>The home section ids of HomeSectionSettingsCatalog.Sections, for nameof.</summary>
    private enum HomeSectionId
    {
        Watchlist,
        Continue,
        RecentlyWatched,
        Recent,
        NextEpisodes,
        SeriesStarted,
        Unwatched,
        TopRated,
        Playlist,
        Random,
        ThisWeek
    }
}
