using System.Windows.Threading;
using FusePlayer.Playback;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    // state
    private DispatcherTimer? _playbackPriorityTimer;
    private WatchSessionRecorder? _watchSessionRecorder;
    private DispatcherTimer? _watchSessionTimer;
    private string? _watchSessionLocation;
    private bool _watchSessionPlaying;
    private bool _watchSessionSeeking;

    /// <summary>
    /// Background work yields to playback: the scheduler's playback mode follows the engine
    /// (active while a file plays, paused, stopped once nothing is loaded).
    /// </summary>
    private void InitializePlaybackPriority()
    {
        EndSchedulerMediaSession();
        _playbackPriorityTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _playbackPriorityTimer.Tick += (_, _) =>
        {
            if (_isClosing)
            {
                _playbackPriorityTimer.Stop();
                return;
            }

            PlaybackState state = _mediaPlayer.State;
            if (_currentMedia is null || state is PlaybackState.Stopped or PlaybackState.Ended)
            {
                ResumeDeferredCollectionFilter();
                if (_schedulerMediaSessionActive)
                {
                    EndSchedulerMediaSession();
                }
                return;
            }

            _schedulerMediaSessionActive = true;
            ApplySchedulerPlaybackMode(state == PlaybackState.Paused ? PlaybackPriorityMode.Paused : PlaybackPriorityMode.Active);
        };
        _playbackPriorityTimer.Start();
    }

    /// <summary>
    /// Feeds the viewing-time recorder from the engine once a second: a new file begins a session,
    /// pauses and seeks interrupt the counted time, and a natural end closes it. The recorder
    /// finishes (and flushes its spool) when the window closes.
    /// </summary>
    private void InitializeWatchSessionRecording()
    {
        var recorder = new WatchSessionRecorder(_mediaRepository);
        _watchSessionRecorder = recorder;
        _watchSessionTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _watchSessionTimer.Tick += (_, _) => SampleWatchSession(recorder);
        _watchSessionTimer.Start();
        Closed += (_, _) =>
        {
            _watchSessionTimer.Stop();
            _ = recorder.FinishAsync();
        };
    }

    private void SampleWatchSession(WatchSessionRecorder recorder)
    {
        var media = _currentMedia;
        PlaybackState state = _mediaPlayer.State;
        bool loaded = media is not null && MediaLocationsMatch(media.Location, _mediaPlayer.LoadedLocation);
        if (!loaded)
        {
            if (_watchSessionLocation is not null && state == PlaybackState.Ended)
            {
                recorder.EndOfFile();
            }
            else if (_watchSessionPlaying)
            {
                recorder.SetPlaying(false);
            }

            _watchSessionLocation = null;
            _watchSessionPlaying = false;
            return;
        }

        bool playing = state is PlaybackState.Playing or PlaybackState.SeekingProvisional;
        if (!string.Equals(_watchSessionLocation, media!.Location, StringComparison.OrdinalIgnoreCase))
        {
            _watchSessionLocation = media.Location;
            _watchSessionPlaying = playing;
            _watchSessionSeeking = false;
            recorder.Begin(media.Location, playing);
        }
        else if (playing != _watchSessionPlaying)
        {
            _watchSessionPlaying = playing;
            recorder.SetPlaying(playing);
        }

        // A seek is navigation, not viewing: nothing is credited until it has landed.
        bool seeking = state == PlaybackState.SeekingProvisional;
        if (seeking && !_watchSessionSeeking)
        {
            recorder.Discontinuity();
        }
        else if (!seeking && _watchSessionSeeking)
        {
            recorder.ResumeAfterDiscontinuity();
        }
        _watchSessionSeeking = seeking;

        if (playing)
        {
            recorder.Sample(_mediaPlayer.Time, _mediaPlayer.Length, 1f);
        }
    }
}
