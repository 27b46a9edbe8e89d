using System.Windows.Media;
using FusePlayer.Services;

namespace FusePlayer.Controls;

/// <summary>
/// Filled glyphs on FuseActionIcon's 20-unit grid for the actions that CardActionIconCatalog has
/// no font glyph for. Outlines are drawn as even-odd rings (F0). Icons built elsewhere in
/// FuseActionIcon, and those with a catalog glyph, resolve to null.
/// </summary>
internal static class FuseActionGeometries
{
    private const string SelectionBox = "M3,3 H17 V17 H3 Z M4.6,4.6 V15.4 H15.4 V4.6 Z";

    internal static Geometry? Resolve(CardActionIcon icon)
    {
        string? data = icon switch
        {
            CardActionIcon.Information =>
                "F0 M10,1 A9,9 0 1 1 9.99,1 Z M10,2.8 A7.2,7.2 0 1 0 10.01,2.8 Z M9,5 H11 V7 H9 Z M9,8.5 H11 V15 H9 Z",
            CardActionIcon.AddFile =>
                "F0 M4,1 H12 L16,5 V19 H4 Z M5.6,2.6 V17.4 H14.4 V6 H11 V2.6 Z "
                + "M9.2,8 H10.8 V10.2 H13 V11.8 H10.8 V14 H9.2 V11.8 H7 V10.2 H9.2 Z",
            CardActionIcon.Reassociate =>
                "M2,6 H13 V3 L18,7 L13,11 V8 H2 Z M18,14 H7 V17 L2,13 L7,9 V12 H18 Z",
            CardActionIcon.EditDetails => "M13.5,2.5 L17.5,6.5 L7,17 H3 V13 Z",
            CardActionIcon.EditLibrary =>
                "M3,3 H6 V17 H3 Z M7.5,3 H10.5 V17 H7.5 Z M12,4 L14.8,3.3 L17.8,16.2 L15,16.9 Z",
            CardActionIcon.EditPlaylist =>
                "M2,4 H12 V5.6 H2 Z M2,8.2 H12 V9.8 H2 Z M2,12.4 H8 V14 H2 Z M16,8 L18,10 L12,16 H10 V14 Z",
            CardActionIcon.Reorder =>
                "M6,2 L10,7 H7 V18 H5 V7 H2 Z M14,18 L18,13 H15 V2 H13 V13 H10 Z",
            CardActionIcon.Episodes => "M2,3 H18 V7 H2 Z M2,8.5 H18 V12.5 H2 Z M2,14 H18 V18 H2 Z",
            CardActionIcon.OpenExternal =>
                "M3,5 H9 V6.6 H4.6 V15.4 H13.4 V11 H15 V17 H3 Z M11,3 H17 V9 L15,7 L10,12 L8,10 L13,5 Z",
            // Adding to the watch list shows the empty bookmark, removing it the filled one.
            CardActionIcon.WatchlistOn =>
                "F0 M5,2 H15 V18 L10,14 L5,18 Z M6.6,3.6 V14.8 L10,12 L13.4,14.8 V3.6 Z",
            CardActionIcon.WatchlistOff => "M5,2 H15 V18 L10,14 L5,18 Z",
            CardActionIcon.SelectionModeOn =>
                "F0 " + SelectionBox + " M6,10 L7.2,8.8 L9,10.6 L13,6.6 L14.2,7.8 L9,13 Z",
            CardActionIcon.SelectionModeOff => "F0 " + SelectionBox,
            _ => null
        };
        if (data is null) return null;
        Geometry geometry = Geometry.Parse(data);
        geometry.Freeze();
        return geometry;
    }
}
