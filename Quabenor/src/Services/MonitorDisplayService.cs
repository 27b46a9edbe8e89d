using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace FusePlayer.Services;

/// <summary>
/// Monitor lookups through user32: the monitor nearest to a window or a screen point, its GDI
/// name, and its work area converted to the WPF units of the visual asking.
/// </summary>
internal static class MonitorDisplayService
{
    private const uint MonitorDefaultToNearest = 2;

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint window, uint flags);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(NativePoint point, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfoEx info);

    /// <summary>
    /// The GDI name (\\.\DISPLAYn) of the monitor that holds most of the window, or null when
    /// Windows cannot say.
    /// </summary>
    internal static string? GdiNameFor(nint window)
    {
        if (window == 0)
            return null;
        var info = Query(MonitorFromWindow(window, MonitorDefaultToNearest));
        return string.IsNullOrWhiteSpace(info?.Device) ? null : info.Value.Device.Trim();
    }

    /// <summary>
    /// The work area of the monitor nearest to the visual's window, in the visual's device
    /// independent units. Falls back to the primary work area when the visual has no window yet.
    /// </summary>
    internal static Rect WorkAreaFor(Visual visual)
    {
        if (PresentationSource.FromVisual(visual) is not HwndSource { CompositionTarget: { } target } source)
            return SystemParameters.WorkArea;
        return ToDips(Query(MonitorFromWindow(source.Handle, MonitorDefaultToNearest)), target.TransformFromDevice);
    }

    /// <summary>
    /// The work area of the monitor under a point given in the visual's units (screen
    /// coordinates), for surfaces placed beside an element rather than inside its window.
    /// </summary>
    internal static Rect WorkAreaAt(Visual visual, Point screenPoint)
    {
        if (PresentationSource.FromVisual(visual) is not HwndSource { CompositionTarget: { } target })
            return SystemParameters.WorkArea;
        var device = target.TransformToDevice.Transform(screenPoint);
        var monitor = MonitorFromPoint(new NativePoint { X = (int)device.X, Y = (int)device.Y }, MonitorDefaultToNearest);
        return ToDips(Query(monitor), target.TransformFromDevice);
    }

    private static MonitorInfoEx? Query(nint monitor)
    {
        if (monitor == 0)
            return null;
        var info = new MonitorInfoEx { Size = (uint)Marshal.SizeOf<MonitorInfoEx>(), Device = string.Empty };
        return GetMonitorInfo(monitor, ref info) ? info : null;
    }

    private static Rect ToDips(MonitorInfoEx? info, Matrix fromDevice)
    {
        if (info is not { } monitor)
            return SystemParameters.WorkArea;
        var area = monitor.WorkArea;
        var topLeft = fromDevice.Transform(new Point(area.Left, area.Top));
        var bottomRight = fromDevice.Transform(new Point(area.Right, area.Bottom));
        return new Rect(topLeft, bottomRight);
    }
}
