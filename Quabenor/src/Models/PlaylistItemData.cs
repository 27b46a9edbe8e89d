namespace FusePlayer.Models;

/// <summary>
/// A queue entry as saved in the session.
/// </summary>
public sealed class PlaylistItemData
{
    public string? Location { get; set; }
    public string? Title { get; set; }
    public long DurationMilliseconds { get; set; }
    public bool IsNetwork { get; set; }
    public bool IsManualQueueItem { get; set; }
    public bool IsEnhancedQueued { get; set; }
    public bool IsEnhancedFolderStart { get; set; }
    public string? EnhancedFolderTitle { get; set; }
}
