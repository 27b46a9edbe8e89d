namespace FusePlayer;

/// <summary>
/// A file a library lists as recently added, with when it was added.
/// </summary>
public sealed class LibraryRecentMediaData
{
    public string Path { get; set; } = string.Empty;
    public DateTime AddedUtc { get; set; }
}
