using FusePlayer.Playback;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Periodic and endpoint-driven check: the output of the playing file is validated (and
    /// reinitialised when needed) through QueueAudioOutputValidation, which throttles itself.
    /// </summary>
    private void CheckAudioRecovery()
    {
        if (_isClosing || _currentMedia is null)
        {
            return;
        }

        QueueAudioOutputValidation();
    }

    /// <summary>
    /// Asks for a check of the audio output. Forced (after a return from the background, a
    /// display change), the backoff is lifted and the endpoint revision moves on, so the throttle
    /// cannot skip it.
    /// </summary>
    private void QueueAudioRecoveryCheck(bool force)
    {
        if (_isClosing)
        {
            return;
        }

        if (force)
        {
            Interlocked.Increment(ref _audioHealthRevision);
            _audioRecoveryNextAttemptTick = 0;
        }

        Dispatcher.BeginInvoke(CheckAudioRecovery, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Reads the engine's audio health off the UI thread. An output that stopped being ready
    /// while the same file and audio generation play counts as an endpoint change and starts a
    /// fresh check.
    /// </summary>
    private void QueueAudioHealthSample()
    {
        if (_isClosing || _currentMedia is null || _audioRecoveryInProgress || !_mediaPlayer.IsInitialized
            || !_mediaPlayer.IsPlaying || !_mediaPlayer.AudioExpectedForCurrentMedia)
        {
            return;
        }

        string location = _currentMedia.Location;
        long generation = _mediaPlayer.AudioPlaybackGeneration;
        _ = Task.Run(() =>
        {
            AudioOutputHealth health = _mediaPlayer.ReadAudioOutputHealth();
            if (health.Ready)
            {
                return;
            }

            UiPerformanceTrace.Event("AUDIO_HEALTH_SAMPLE", $"ready=false device={health.Device} driver={health.Driver}");
            Dispatcher.BeginInvoke(() =>
            {
                if (!_isClosing && MediaLocationsMatch(location, _currentMedia?.Location)
                    && generation == _mediaPlayer.AudioPlaybackGeneration)
                {
                    Interlocked.Increment(ref _audioHealthRevision);
                    CheckAudioRecovery();
                }
            });
        });
    }
}
