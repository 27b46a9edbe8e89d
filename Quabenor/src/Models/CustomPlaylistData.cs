namespace FusePlayer.Models;

/// <summary>
/// A user playlist. Kind "SmartPlaylist" fills itself from SmartRules; the others keep their members
/// in MediaItems (with the time each was added) and MediaPaths.
/// </summary>
public sealed class CustomPlaylistData
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string? LibraryName { get; set; }
    public bool ShowInLibrary { get; set; }
    public string? CustomImagePath { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime ModifiedUtc { get; set; }
    public List<string> MediaPaths { get; set; } = [];
    public List<CustomPlaylistMediaData> MediaItems { get; set; } = [];
    public SmartPlaylistRuleGroup? SmartRules { get; set; }
    public string? SmartSortCriterion { get; set; }
    public bool SmartSortDescending { get; set; }
    public bool IsTemporaryTestPlaylist { get; set; }
}

public sealed class CustomPlaylistMediaData
{
    public string Path { get; set; } = string.Empty;
    public DateTime AddedUtc { get; set; }
}
