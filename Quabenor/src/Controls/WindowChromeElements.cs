using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FusePlayer;

/// <summary>
/// The strip at the top of a borderless window: it holds the title and caption buttons, and the
/// window moves when it is dragged (the window wires MouseLeftButtonDown).
/// </summary>
internal sealed class WindowTopBar : Grid
{
    public WindowTopBar()
    {
        Height = 32;
        // A transparent background still takes mouse input, so the whole strip can be dragged.
        Background = Brushes.Transparent;
        VerticalAlignment = VerticalAlignment.Top;
    }
}

/// <summary>
/// The client area of a borderless window. Windows sizes a maximized window beyond the monitor by
/// its resize frame, so while maximized (and not full screen) the child is inset by that frame to
/// stay wholly on screen.
/// </summary>
internal sealed class WindowClientArea : Decorator
{
    private Window? _window;
    private bool _fullscreen;

    public WindowClientArea()
    {
        Loaded += (_, _) => Attach(Window.GetWindow(this));
        Unloaded += (_, _) => Attach(null);
    }

    public bool IsFullscreen
    {
        get => _fullscreen;
        set
        {
            if (_fullscreen == value) return;
            _fullscreen = value;
            InvalidateMeasure();
        }
    }

    private Thickness Inset =>
        _window is { WindowState: WindowState.Maximized } && !_fullscreen
            ? new Thickness(
                SystemParameters.WindowResizeBorderThickness.Left + SystemParameters.FixedFrameVerticalBorderWidth,
                SystemParameters.WindowResizeBorderThickness.Top + SystemParameters.FixedFrameHorizontalBorderHeight,
                SystemParameters.WindowResizeBorderThickness.Right + SystemParameters.FixedFrameVerticalBorderWidth,
                SystemParameters.WindowResizeBorderThickness.Bottom + SystemParameters.FixedFrameHorizontalBorderHeight)
            : new Thickness(0);

    protected override Size MeasureOverride(Size constraint)
    {
        var inset = Inset;
        var width = inset.Left + inset.Right;
        var height = inset.Top + inset.Bottom;
        if (Child is null)
            return new Size(width, height);
        Child.Measure(new Size(Math.Max(0, constraint.Width - width), Math.Max(0, constraint.Height - height)));
        return new Size(Child.DesiredSize.Width + width, Child.DesiredSize.Height + height);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        var inset = Inset;
        Child?.Arrange(new Rect(inset.Left, inset.Top,
            Math.Max(0, arrangeSize.Width - inset.Left - inset.Right),
            Math.Max(0, arrangeSize.Height - inset.Top - inset.Bottom)));
        return arrangeSize;
    }

    /// <summary>
    /// The element's bounds in screen pixels (hit), the part of them inside visibleArea and every
    /// clipping ancestor (visible), and the names of the ancestors that cut it (clips). True when
    /// nothing is cut.
    /// </summary>
    internal static bool IsFullyVisible(FrameworkElement element, Rect visibleArea, out Rect hit, out Rect visible, out string clips)
    {
        hit = ScreenBounds(element, new Rect(0, 0, element.ActualWidth, element.ActualHeight));
        visible = Rect.Intersect(hit, visibleArea);
        var cuts = new StringBuilder();
        if (visible != hit)
            cuts.Append("area;");
        for (var parent = VisualTreeHelper.GetParent(element) as Visual; parent is not null; parent = VisualTreeHelper.GetParent(parent) as Visual)
        {
            if (parent is not FrameworkElement ancestor)
                continue;
            var bounds = ancestor.ClipToBounds || VisualTreeHelper.GetClip(ancestor) is not null
                ? ScreenBounds(ancestor, VisualTreeHelper.GetClip(ancestor)?.Bounds ?? new Rect(0, 0, ancestor.ActualWidth, ancestor.ActualHeight))
                : Rect.Empty;
            if (bounds.IsEmpty)
                continue;
            var before = visible;
            visible = Rect.Intersect(visible, bounds);
            if (visible != before)
                cuts.Append(string.IsNullOrEmpty(ancestor.Name) ? ancestor.GetType().Name : ancestor.Name).Append(';');
        }
        clips = cuts.ToString();
        return !hit.IsEmpty && visible == hit;
    }

    /// <summary>
    /// A rectangle in the visual's own coordinates, in screen pixels; empty when the visual is not
    /// on screen.
    /// </summary>
    internal static Rect ScreenBounds(Visual visual, Rect local)
    {
        if (local.IsEmpty || PresentationSource.FromVisual(visual) is null)
            return Rect.Empty;
        return new Rect(visual.PointToScreen(local.TopLeft), visual.PointToScreen(local.BottomRight));
    }

    private void Attach(Window? window)
    {
        if (_window is not null)
            _window.StateChanged -= Window_OnStateChanged;
        _window = window;
        if (_window is not null)
            _window.StateChanged += Window_OnStateChanged;
        InvalidateMeasure();
    }

    private void Window_OnStateChanged(object? sender, EventArgs e) => InvalidateMeasure();
}
