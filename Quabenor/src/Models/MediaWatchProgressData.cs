namespace FusePlayer;

/// <summary>
/// Where the user stopped in a media, keyed by its location in PlayerSession.LibraryMediaProgress.
/// </summary>
public sealed class MediaWatchProgressData
{
    public long PositionMilliseconds { get; set; }
    public long DurationMilliseconds { get; set; }
    public bool IsWatched { get; set; }
    public DateTime UpdatedUtc { get; set; }
}
