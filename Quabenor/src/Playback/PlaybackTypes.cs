namespace FusePlayer.Playback;

public enum PlaybackState
{
    Opening,
    Buffering,
    Playing,
    Paused,
    Stopped,
    Ended,
    /// <summary>A seek was sent and its PLAYBACK_RESTART has not arrived yet.</summary>
    SeekingProvisional
}

/// <summary>An audio or subtitle track; Id -1 is the entry that turns the kind off.</summary>
public sealed record TrackDescription(int Id, string Name);

/// <summary>An audio output from mpv's audio-device-list: its mpv name and readable description.</summary>
public sealed record AudioDeviceDescription(string Name, string Description);

/// <summary>Chapter start and length in milliseconds.</summary>
public sealed record ChapterDescription(long TimeOffset, long Duration, string? Name);

/// <summary>Delays in milliseconds for video, audio and subtitles.</summary>
public sealed record TrackSynchronization(long VideoMilliseconds, long AudioMilliseconds, long SubtitleMilliseconds);

/// <summary>
/// The latest PLAYBACK_RESTART: its sequence number, the file it belongs to and the position
/// read at that moment in milliseconds, when mpv had one.
/// </summary>
public sealed record SeekRestart(long Sequence, string? Location, long? Position);
