using System.Windows;

namespace FusePlayer.Services;

/// <summary>
/// Where and how the main window opens: Bounds is the area its restored (normal) bounds are
/// centred in, State the state it shows in. Resolve gives the start placement; Capture keeps a
/// window's current normal bounds and state (for example before fullscreen); Apply puts a
/// placement on a window.
/// </summary>
internal sealed record InitialWindowPlacement(Rect Bounds, WindowState State)
{
    /// <summary>
    /// The Windows work area, maximized.
    /// </summary>
    internal static InitialWindowPlacement Resolve()
    {
        var area = SystemParameters.WorkArea;
        if (area.IsEmpty || !(area.Width > 0) || !(area.Height > 0))
            throw new InvalidOperationException("Zone de travail Windows indisponible.");
        return new(area, WindowState.Maximized);
    }

    /// <summary>
    /// A minimized window is kept as Normal, so restoring it shows it.
    /// </summary>
    internal static InitialWindowPlacement Capture(Window window)
    {
        var bounds = window.WindowState == WindowState.Normal
            ? new Rect(window.Left, window.Top, window.ActualWidth > 0 ? window.ActualWidth : window.Width, window.ActualHeight > 0 ? window.ActualHeight : window.Height)
            : window.RestoreBounds;
        return new(bounds, window.WindowState == WindowState.Minimized ? WindowState.Normal : window.WindowState);
    }

    /// <summary>
    /// The window keeps its own size, reduced to fit Bounds, and is centred in Bounds. Bounds that
    /// are empty or not finite leave its geometry as it is.
    /// </summary>
    internal void Apply(Window window)
    {
        if (!Bounds.IsEmpty && double.IsFinite(Bounds.Left) && double.IsFinite(Bounds.Top)
            && Bounds.Width > 0 && Bounds.Height > 0 && double.IsFinite(Bounds.Width) && double.IsFinite(Bounds.Height))
        {
            var width = double.IsFinite(window.Width) && window.Width > 0 ? Math.Min(window.Width, Bounds.Width) : Bounds.Width;
            var height = double.IsFinite(window.Height) && window.Height > 0 ? Math.Min(window.Height, Bounds.Height) : Bounds.Height;
            window.Width = width;
            window.Height = height;
            window.Left = Bounds.Left + (Bounds.Width - width) / 2;
            window.Top = Bounds.Top + (Bounds.Height - height) / 2;
        }
        window.WindowState = State;
    }
}
