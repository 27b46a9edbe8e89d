using System.Windows.Media;
using FusePlayer.Services;

namespace FusePlayer.Controls;

/// <summary>
/// Authored vector drawings of card action icons, on the 20-unit grid FuseActionIcon paints. An
/// icon listed here replaces its drawn shape or font glyph. The authored drawings are art that is
/// not in the repository: the table is empty, like a blank placeholder image, so every icon keeps
/// its drawn shape or its glyph until drawings are added to it.
/// </summary>
internal static class FuseActionGeometries
{
    private static readonly Dictionary<CardActionIcon, string> Paths = new();
    private static readonly Dictionary<CardActionIcon, Geometry> Parsed = new();

    internal static Geometry? Resolve(CardActionIcon icon)
    {
        if (Parsed.TryGetValue(icon, out var geometry)) return geometry;
        if (!Paths.TryGetValue(icon, out var data)) return null;
        geometry = Geometry.Parse(data);
        geometry.Freeze();
        Parsed[icon] = geometry;
        return geometry;
    }
}
