/*
 * Polls the media player after an audio change to confirm that output works for the same media and
 * audio choice.
 */
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    private sealed partial class AudioOutputCheck
    {
        internal async Task<bool> VerifyAudioOutputAsync(bool? expectFallback)
        {
            // Up to five checks 400 ms apart, about two seconds in all. Cancelling token makes
            // Task.Delay throw, and after the first await the loop no longer resumes on the UI
            // thread.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                await Task.Delay(400, token).ConfigureAwait(false);
                // A change of loaded media, audio generation or audio choice, or media with no
                // expected audio, ends the check at once as false.
                if (!MediaLocationsMatch(scope.location, scope.owner._mediaPlayer.LoadedLocation)
                    || scope.generation != scope.owner._mediaPlayer.AudioPlaybackGeneration
                    || choice != scope.owner._mediaPlayer.AudioChoiceRevision
                    || !scope.owner._mediaPlayer.AudioExpectedForCurrentMedia)
                {
                    return false;
                }

                health = scope.owner._mediaPlayer.ReadAudioOutputHealth();
                // A null expectFallback accepts either output; otherwise the fallback state must
                // match. The last health, windows and reason are left in the fields.
                if (health.Ready
                    && (!expectFallback.HasValue || health.UsingDefaultFallback == expectFallback.Value))
                {
                    windows = scope.owner._audioEndpointMonitor.Capture(true);
                    if (scope.owner.AudioOutputIsReady(health, windows, out reason))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
