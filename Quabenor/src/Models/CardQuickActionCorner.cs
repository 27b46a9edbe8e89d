namespace FusePlayer.Models;

/// <summary>
/// The numeric value is the corner's index in CardQuickActionSettings.Actions.
/// </summary>
public enum CardQuickActionCorner
{
    TopLeft = 0,
    TopRight = 1,
    BottomLeft = 2,
    BottomRight = 3
}
