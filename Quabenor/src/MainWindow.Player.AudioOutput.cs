using FusePlayer.Playback;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    // state
    private readonly AudioEndpointMonitor _audioEndpointMonitor = new();
    private AudioOutputHealthProbe _audioOutputHealth => new(_audioEndpointMonitor);
    private readonly SubtitleAlignmentService _subtitleAlignmentService = new();

    /// <summary>
    /// What one audio output check captured when it started (see VerifyAudioOutputAsync): the
    /// media location and audio generation it checks.
    /// </summary>
    private sealed class AudioOutputCheckScope
    {
        // state
        internal MainWindow owner = null!;
        internal string location = string.Empty;
        internal long generation;
    }

    private sealed partial class AudioOutputCheck
    {
        // state
        internal AudioOutputCheckScope scope = null!;
        internal CancellationToken token;
        internal long choice;
        internal AudioOutputHealth health = null!;
        internal WindowsAudioSnapshot windows = null!;
        internal string reason = string.Empty;
    }
}
