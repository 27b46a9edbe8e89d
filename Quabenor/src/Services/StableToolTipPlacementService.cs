using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace FusePlayer.Services;

/// <summary>
/// Places tooltips and click popups beside their element instead of under the moving mouse:
/// below it when the monitor's work area has room, above it otherwise, clamped to the work area,
/// with the surface capped to the space left.
/// </summary>
internal static class StableToolTipPlacementService
{
    private const double Gap = 4;
    private static readonly ConditionalWeakTable<FrameworkElement, object> Enabled = new();

    /// <summary>
    /// Prepare acts only on an enabled element.
    /// </summary>
    internal static void SetEnabled(FrameworkElement element, bool enabled)
    {
        if (enabled) Enabled.AddOrUpdate(element, true);
        else Enabled.Remove(element);
    }

    /// <summary>
    /// Anchors the element's ToolTip to the element and caps its size to the work area.
    /// </summary>
    internal static void Prepare(FrameworkElement element)
    {
        if (!Enabled.TryGetValue(element, out _) || element.ToolTip is not ToolTip toolTip)
            return;
        toolTip.PlacementTarget = element;
        toolTip.Placement = PlacementMode.Custom;
        toolTip.CustomPopupPlacementCallback = (popup, target, _) => Place(popup, target);
        var area = MonitorDisplayService.WorkAreaFor(element);
        toolTip.MaxWidth = Math.Min(toolTip.MaxWidth, Math.Max(0, area.Width - 2 * Gap));
        toolTip.MaxHeight = Math.Min(toolTip.MaxHeight, Math.Max(0, area.Height / 2 - 2 * Gap));
    }

    /// <summary>
    /// False when the anchor is not shown on screen; otherwise the popup is anchored to it and the
    /// surface's MaxHeight is set to the larger space above or below the anchor.
    /// </summary>
    internal static bool PrepareClickPopup(Popup popup, FrameworkElement anchor, FrameworkElement surface)
    {
        if (!anchor.IsLoaded || !anchor.IsVisible || anchor.ActualWidth <= 0 || anchor.ActualHeight <= 0 ||
            PresentationSource.FromVisual(anchor) is null)
            return false;
        // PointToScreen gives device pixels; the work area is in DIPs, so the anchor is
        // converted before both are compared.
        var fromDevice = PresentationSource.FromVisual(anchor)!.CompositionTarget.TransformFromDevice;
        var screenAnchor = new Rect(fromDevice.Transform(anchor.PointToScreen(new Point(0, 0))),
            fromDevice.Transform(anchor.PointToScreen(new Point(anchor.ActualWidth, anchor.ActualHeight))));
        var area = MonitorDisplayService.WorkAreaAt(anchor, screenAnchor.TopLeft);
        var room = Math.Max(area.Bottom - screenAnchor.Bottom, screenAnchor.Top - area.Top) - 2 * Gap;
        if (room <= 0)
            return false;
        surface.MaxHeight = room;
        surface.MaxWidth = Math.Max(0, area.Width - 2 * Gap);
        popup.PlacementTarget = anchor;
        popup.Placement = PlacementMode.Custom;
        popup.CustomPopupPlacementCallback = (size, targetSize, _) => Place(size, targetSize);
        return true;
    }

    /// <summary>
    /// Below the target, left edges aligned; above it as the fallback. WPF keeps a custom
    /// placement on screen by taking the first candidate that fits.
    /// </summary>
    private static CustomPopupPlacement[] Place(Size popup, Size target) =>
    [
        new(new Point(0, target.Height + Gap), PopupPrimaryAxis.Horizontal),
        new(new Point(0, -popup.Height - Gap), PopupPrimaryAxis.Horizontal)
    ];
}
