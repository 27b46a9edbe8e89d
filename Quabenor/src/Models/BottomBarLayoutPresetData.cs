namespace FusePlayer.Models;

/// <summary>
/// A named layout of the player's bottom bar: the item ids of its three zones and their positions.
/// </summary>
public sealed class BottomBarLayoutPresetData
{
    public string Name { get; set; } = string.Empty;
    public bool IsBuiltIn { get; set; }
    public List<string> LeftItems { get; set; } = [];
    public List<string> CenterItems { get; set; } = [];
    public List<string> RightItems { get; set; } = [];
    public Dictionary<string, double> HorizontalPositions { get; set; } = new(StringComparer.Ordinal);
    public string? CenterLockedItemId { get; set; }
    public int CenterBarOffset { get; set; }
    public int Spacing { get; set; }
    public int TitleWidth { get; set; }
    public bool HideVerticalGuides { get; set; }
    public bool HideHorizontalCenterGuide { get; set; }
}
