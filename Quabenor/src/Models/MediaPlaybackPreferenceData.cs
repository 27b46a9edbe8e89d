namespace FusePlayer.Models;

/// <summary>
/// What the user chose for one media file and gets back when it plays again: tracks, delays and
/// framing.
/// </summary>
public sealed class MediaPlaybackPreferenceData
{
    /// <summary>mpv track id; -1 is "off".</summary>
    public int AudioTrack { get; set; } = -1;

    /// <summary>mpv track id; -1 is "off".</summary>
    public int SubtitleTrack { get; set; } = -1;

    public long VideoSyncMilliseconds { get; set; }

    public long AudioSyncMilliseconds { get; set; }

    public long SubtitleSyncMilliseconds { get; set; }

    /// <summary>mpv video-zoom (a power of two; 0 is 100 %).</summary>
    public double VideoZoom { get; set; }

    public double VideoPanX { get; set; }

    public double VideoPanY { get; set; }

    public DateTime SavedUtc { get; set; }
}
