/*
 * Maps each of four card corners to an action string, with per-corner properties overriding a
 * positional list.
 */
namespace FusePlayer.Models;

public sealed class CardQuickActionSettings
{
    public int Version { get; set; }

    public string? TopLeft { get; set; }

    public string? TopRight { get; set; }

    public string? BottomLeft { get; set; }

    public string? BottomRight { get; set; }

    /// <summary>
    /// The untouched card's layout: selection at the top left, the three dots at the top right.
    /// </summary>
    public List<string>? Actions { get; set; } = ["SelectionMode", "ContextMenu", "", ""];

    /// <summary>
    /// Only a null property falls back, so even "" wins; the fallback indexes Actions by the
    /// corner's integer value and gives "" when the list or index is missing.
    /// </summary>
    public string ActionAt(CardQuickActionCorner corner) => corner switch
    {
        CardQuickActionCorner.TopLeft => TopLeft,
        CardQuickActionCorner.TopRight => TopRight,
        CardQuickActionCorner.BottomLeft => BottomLeft,
        _ => BottomRight,
    } ?? (Actions?.ElementAtOrDefault((int)corner) ?? "");

    /// <summary>
    /// The copy gets its own Actions list, and a null list becomes an empty one.
    /// </summary>
    public CardQuickActionSettings Clone() => new()
    {
        Version = Version, TopLeft = TopLeft, TopRight = TopRight,
        BottomLeft = BottomLeft, BottomRight = BottomRight,
        Actions = (Actions ?? []).ToList(),
    };
}
