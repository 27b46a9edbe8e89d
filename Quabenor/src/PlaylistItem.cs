using FusePlayer.Models;

namespace FusePlayer;

/// <summary>
/// One entry of the player's queue.
/// </summary>
public sealed class PlaylistItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Location { get; set; } = string.Empty;
    public string? Title { get; set; }
    public long DurationMilliseconds { get; set; }
    public bool IsNetwork { get; set; }
    public bool IsManualQueueItem { get; set; }
    public bool IsEnhancedQueued { get; set; }
    public bool IsEnhancedFolderStart { get; set; }
    public string? EnhancedFolderTitle { get; set; }
    public int DisplayFolderDepth { get; set; }
    public PlaybackMediaContext? PlaybackContext { get; set; }

    /// <summary>
    /// An entry for a location: a URI other than a file is a network entry; a file is titled by its
    /// name without extension.
    /// </summary>
    public static PlaylistItem FromLocation(string location)
    {
        var network = Uri.TryCreate(location, UriKind.Absolute, out var uri) && !uri.IsFile;
        return new PlaylistItem
        {
            Location = location,
            IsNetwork = network,
            Title = network ? location : Path.GetFileNameWithoutExtension(location)
        };
    }
}
