using System.IO;
using System.Windows;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;

namespace FusePlayer;

// Window: starting an item of the play queue, what may follow it, and the preparation of the
// next file.
public partial class MainWindow
{
    // state
    private string? _scheduledEpisodeStopLocation;

    /// <summary>Bytes read ahead from the next file so its start comes from the disk cache.</summary>
    private const int EnhancedPreloadBytes = 16 * 1024 * 1024;

    /// <summary>True when the user asked playback to stop once the playing episode ends.</summary>
    private bool StopAfterCurrentEpisode =>
        _scheduledEpisodeStopLocation is { } location && _currentMedia is { } media &&
        string.Equals(location, media.Location, StringComparison.OrdinalIgnoreCase);

    private void ClearScheduledEpisodeStop()
    {
        _scheduledEpisodeStopLocation = null;
    }

    /// <summary>
    /// The next file cannot be prepared when nothing predictable follows: a stop after this
    /// episode, a repeat of it, or a shuffle.
    /// </summary>
    private bool BlocksPreparedPlayerAdvance =>
        StopAfterCurrentEpisode || RepeatCurrentMediaActive || _shufflePlayback && CanShuffleCurrentQueue;

    /// <summary>Only a file that is there, or a network stream, can be moved to without the user.</summary>
    private bool CanAutomaticallyAdvanceTo(string location) => IsUsableMediaLocation(location);

    /// <summary>
    /// The next (or previous) queue entry playable under the series policy, in queue order;
    /// -1 at the end unless the list repeats. Without forceAdvance a repeated item is its own next.
    /// </summary>
    private int NextAllowedSeriesQueueIndex(bool previous = false, bool forceAdvance = true)
    {
        if (Playlist.Count == 0)
        {
            return -1;
        }

        if (!forceAdvance && RepeatCurrentMediaActive)
        {
            return _currentIndex;
        }

        int step = previous ? -1 : 1;
        for (int offset = 1; offset < Playlist.Count || offset == 1 && Playlist.Count == 1; offset++)
        {
            int index = _currentIndex + step * offset;
            if (index < 0 || index >= Playlist.Count)
            {
                if (!_repeatPlaylist || previous)
                {
                    return -1;
                }

                index = ((index % Playlist.Count) + Playlist.Count) % Playlist.Count;
            }

            if (index != _currentIndex && CanAutomaticallyAdvanceTo(Playlist[index].Location))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Plays the queue entry at index. The start is the explicit position when given, else the
    /// saved progress when resumeFromLastPosition allows it, else the beginning.
    /// </summary>
    private void PlayAt(int index, bool startPlayback, bool resumeFromLastPosition = true,
        long? explicitResumePositionMs = null, string configuredStartSource = "manual")
    {
        if (_isClosing || index < 0 || index >= Playlist.Count)
        {
            return;
        }

        var item = Playlist[index];
        // The progress of the media being left is kept before it is replaced.
        if (_currentMedia is { } previous && _mediaPlayer.Length > 0 && _mediaPlayer.Time > 0)
        {
            RecordLibraryMediaProgress(previous.Location, _mediaPlayer.Time, _mediaPlayer.Length);
        }

        long start = explicitResumePositionMs is { } explicitStart ? Math.Max(0, explicitStart)
            : resumeFromLastPosition && _resumePlayback && TryGetSavedMediaResumePosition(item.Location, out long saved) ? saved
            : 0;

        ClearSeekContinuity();
        ResetChapterMarkers();
        ClearScheduledEpisodeStop();
        _currentIndex = index;
        if (_shufflePlayback)
        {
            _shufflePlayedIndices.Add(index);
        }

        var media = new MpvMedia(item.Location, Path.GetDirectoryName(item.Location));
        _currentMedia = media;
        ResolvePlaylistPlaybackContext(item, configuredStartSource);
        ApplyPlayerPlaybackContext(item, configuredStartSource);
        ResetSkipperPlayback();
        _playbackRestartedForCurrentMedia = false;
        _preferredAudioAppliedForCurrentMedia = _preferredSubtitleAppliedForCurrentMedia = false;
        _playbackChapterSkipSeries = ChapterSkipSettings.PlaybackKey(item.PlaybackContext, ResolvePlaybackChapterSkipSeries);
        UiPerformanceTrace.Event("PLAYER_PLAY_AT",
            $"index={index} source={configuredStartSource} start_ms={start} play={startPlayback}");
        try
        {
            _mediaPlayer.Play(media, !startPlayback, start);
        }
        catch (MpvException ex)
        {
            PlayerDiagnosticLog.Enqueue(false, $"PLAYER_OPEN_FAILED source={configuredStartSource} error={ex.Message}");
            SetPlayPauseVisual(false);
            SetEngineState("ERREUR", "#FFE05A5A");
            ShowToast(LocalizationService.Format("Lecture impossible : {0}", NowPlayingTitle.Text));
            return;
        }

        _displayRefreshService.BeginMedia(item.Location, _windowHandle, _isFullscreen);
        if (!item.IsNetwork)
        {
            _recentMedia.RemoveAll(path => string.Equals(path, item.Location, StringComparison.OrdinalIgnoreCase));
            _recentMedia.Insert(0, item.Location);
            _recentMediaLastOpenedUtc[item.Location] = DateTime.UtcNow;
            RefreshRecentMediaMenu();
        }
        SetPlayPauseVisual(startPlayback);
        SetEngineState(startPlayback ? "EN LECTURE" : "EN PAUSE", "#FFFFFFFF");
        UpdateSystemPlaybackAwakeState(startPlayback);
        UpdateTimelineText(start, Math.Max(0, item.DurationMilliseconds));
        ResetEnhancedPlaybackStateForCurrentMedia();
    }

    /// <summary>
    /// Playback held back during a window transition (fullscreen) starts once the transition is
    /// over.
    /// </summary>
    private void TryStartPreparedPlayback()
    {
        if (_isClosing || _fullscreenTransitionInProgress || !_pendingPlaybackAfterWindowTransition || _currentMedia is null)
        {
            return;
        }

        _pendingPlaybackAfterWindowTransition = false;
        _mediaPlayer.SetPause(false);
        SetPlayPauseVisual(true);
        UpdateSystemPlaybackAwakeState(true);
    }

    /// <summary>
    /// At the end of a file, moves to target without the resume question when target is the file
    /// prepared for it; false leaves the ordinary advance to the caller.
    /// </summary>
    private bool TryBeginPreparedAutoAdvance(int target)
    {
        if (target < 0 || target >= Playlist.Count || !_enhancedPreloadStarted || BlocksPreparedPlayerAdvance
            || _enhancedNextLocation is not { } prepared
            || !string.Equals(Playlist[target].Location, prepared, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        _enhancedPendingAutoAdvanceIndex = target;
        PlayAt(target, true, false, null, "prepared_auto_next");
        _enhancedPendingAutoAdvanceIndex = -1;
        return true;
    }

    /// <summary>
    /// Reads the start of the next file in the background once, so the advance does not wait on
    /// a sleeping or slow disk.
    /// </summary>
    private void StartEnhancedPreload()
    {
        if (_enhancedPreloadStarted || BlocksPreparedPlayerAdvance || !CanUseEnhancedCurrentMedia()
            || _enhancedNextLocation is not { } next || !File.Exists(next))
        {
            return;
        }

        _enhancedPreloadStarted = true;
        _enhancedQueuedInMpvLocation = next;
        int generation = _enhancedPlaybackGeneration;
        _ = RunScheduled(() =>
        {
            try
            {
                using var stream = new FileStream(next, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16, FileOptions.SequentialScan);
                var buffer = new byte[1 << 16];
                for (int total = 0; total < EnhancedPreloadBytes && generation == _enhancedPlaybackGeneration;)
                {
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                    {
                        break;
                    }
                    total += read;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A preload is only a help: the advance opens the file normally.
            }
        }, BackgroundResource.Disk, BackgroundWorkPriority.ProbableNavigation, "player.enhanced-preload");
    }

    /// <summary>
    /// At the end of the current folder, puts the first video of the next sibling folder in the
    /// queue, after the current item.
    /// </summary>
    private void EnsureEnhancedFolderNextQueued()
    {
        if (!CanUseEnhancedCurrentMedia() || ResolveEnhancedFolderNextLocation() is not { } next)
        {
            return;
        }

        if (Playlist.Any(item => string.Equals(item.Location, next, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        var entry = PlaylistItem.FromLocation(next);
        entry.DisplayFolderDepth = _playlistFolderDepth;
        entry.IsEnhancedQueued = true;
        Playlist.Insert(_currentIndex + 1, entry);
        _enhancedNextLocation ??= next;
        RefreshPlaylistCount();
    }
}
