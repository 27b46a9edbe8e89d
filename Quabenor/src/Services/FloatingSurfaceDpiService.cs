/*
 * Keeps floating WPF surfaces (context menus, tooltips, combo box drop-downs and popups) tied to
 * the window that owns them, and closes them when that window changes DPI scale, moves to another
 * monitor or closes. Initialize installs class handlers that pass each opened surface to Track.
 * Track finds the owning window, records a close action in Open and starts a WindowLifetime for
 * the owner through Watch. WindowLifetime's events call CloseFor, which closes every surface
 * recorded for that window. AnchorAtButton separately pins a context menu to an invisible adorner
 * at a button's center, and ReleaseAnchor removes that adorner when the menu closes.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace FusePlayer.Services;

internal static class FloatingSurfaceDpiService
{
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint window);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint window, uint flags);

    private static bool _initialized;
    /// <summary>
    /// Weak keys, so a watched window can still be collected; each value is created once per window
    /// by Watch and removed when the window closes.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, WindowLifetime> Windows = new();
    /// <summary>
    /// Marker entries for combo boxes and popups that already have their open/close handlers, so
    /// repeated Loaded events don't subscribe twice.
    /// </summary>
    private static readonly ConditionalWeakTable<DependencyObject, object> Attached = new();
    /// <summary>
    /// Surfaces now open, with their owner and a close action; these are strong references, so
    /// every entry must be removed by a Closed handler or by CloseFor.
    /// </summary>
    private static readonly Dictionary<DependencyObject, (Window Owner, Action Close)> Open = [];
    /// <summary>
    /// Adorner anchor that AnchorAtButton made for a menu, kept until ReleaseAnchor.
    /// </summary>
    private static readonly ConditionalWeakTable<ContextMenu, AnchorLifetime> Anchors = new();

    public static void Initialize()
    {
        // Repeat calls return here, so the class handlers are registered only once.
        if (_initialized) return;
        _initialized = true;
        // handledEventsToo is true, so surfaces are seen even when another handler has already
        // marked the event handled.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded), true);
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is ContextMenu menu) Track(menu, menu.PlacementTarget, menu, () => menu.SetCurrentValue(ContextMenu.IsOpenProperty, false));
        }), true);
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.ClosedEvent, new RoutedEventHandler((sender, _) =>
        {
            // A closed context menu also drops its button anchor, so each AnchorAtButton adorner
            // lasts for one opening.
            if (sender is ContextMenu menu) { Open.Remove(menu); ReleaseAnchor(menu); }
        }), true);
        EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.OpenedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is ToolTip tip) Track(tip, tip.PlacementTarget, tip, () => tip.SetCurrentValue(ToolTip.IsOpenProperty, false));
        }), true);
        EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.ClosedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is ToolTip tip) Open.Remove(tip);
        }), true);
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Elements owned by another UI thread are ignored, because the static tables here have no
        // locking.
        if (sender is DispatcherObject dispatcherObject && dispatcherObject.Dispatcher != Application.Current.Dispatcher) return;
        // Only the call where the sender is the element that raised Loaded goes on.
        if (!ReferenceEquals(sender, e.OriginalSource)) return;
        if (sender is Window window) Watch(window);
        if (sender is ComboBox combo && !Attached.TryGetValue(combo, out _))
        {
            Attached.Add(combo, new object());
            combo.DropDownOpened += (_, _) =>
            {
                // The drop-down popup is looked up when it opens; if the template has no
                // PART_Popup, the combo box itself is used as the content for DPI logging.
                var p = combo.Template?.FindName("PART_Popup", combo) as Popup;
                Track(combo, combo, p?.Child ?? (Visual)combo, () => combo.SetCurrentValue(ComboBox.IsDropDownOpenProperty, false));
            };
            combo.DropDownClosed += (_, _) => Open.Remove(combo);
        }
        // A popup is attached either when it loads itself or when its direct logical child loads.
        if ((sender as Popup ?? (sender as FrameworkElement)?.Parent as Popup) is { } popup) AttachPopup(popup);
    }

    private static void AttachPopup(Popup popup)
    {
        if (!Attached.TryGetValue(popup, out _))
        {
            Attached.Add(popup, new object());
            popup.Opened += (_, _) => TrackPopup(popup);
            popup.Closed += (_, _) => Open.Remove(popup);
        }
        // A popup that is already open when attached has missed its Opened event, so it is tracked
        // now.
        if (popup.IsOpen) TrackPopup(popup);
    }

    /// <summary>
    /// Popups without a child are not tracked; the owner is looked up from the placement target, or
    /// from the popup itself when it has none.
    /// </summary>
    private static void TrackPopup(Popup popup) { if (popup.Child is { } child) Track(popup, popup.PlacementTarget ?? (DependencyObject)popup, child, () => popup.SetCurrentValue(Popup.IsOpenProperty, false)); }

    private static void Track(DependencyObject surface, DependencyObject? target, Visual content, Action close)
    {
        var owner = target is null ? null : Window.GetWindow(target);
        // When the target isn't inside a window, as with a submenu hosted in another popup, climb
        // up: take the root of the target's presentation source and, if its logical parent is a
        // Popup, go on from that popup's PlacementTarget, for at most 8 hops.
        for (var hops = 0; owner is null && target is Visual targetVisual && hops < 8; hops++)
        {
            target = PresentationSource.FromVisual(targetVisual)?.RootVisual is { } root && LogicalTreeHelper.GetParent(root) is Popup parent
                ? parent.PlacementTarget : null;
            owner = target is null ? null : Window.GetWindow(target);
        }
        // Surfaces with no owning window stay untracked and are not closed on DPI or monitor
        // changes.
        if (owner is null) return;
        Watch(owner);
        // Reopening a surface that is already tracked refreshes its owner and close action but
        // skips the diagnostic log.
        var tracked = Open.ContainsKey(surface);
        Open[surface] = (owner, close);
        if (tracked) return;

        // Logs the owner's DPI, the content's DPI and the native HWND DPI side by side; the native
        // value is 0 when the content has no HwndSource yet.
        var visualDpi = VisualTreeHelper.GetDpi(content);
        var ownerDpi = VisualTreeHelper.GetDpi(owner);
        var source = PresentationSource.FromVisual(content) as HwndSource;
        var ownerHandle = new WindowInteropHelper(owner).Handle;
        var nativeDpi = source is null ? 0u : GetDpiForWindow(source.Handle);
        UiPerformanceTrace.Event("FLOATING_SURFACE_DPI",
            $"type={surface.GetType().Name} control={(surface as FrameworkElement)?.Name} owner={owner.GetType().Name} " +
            $"owner_hwnd={ownerHandle} popup_hwnd={source?.Handle} " +
            $"owner_dpi={ownerDpi.PixelsPerInchX:0.##}/{ownerDpi.PixelsPerInchY:0.##} " +
            $"visual_dpi={visualDpi.PixelsPerInchX:0.##}/{visualDpi.PixelsPerInchY:0.##} " +
            $"native_dpi={nativeDpi} " +
            $"pixels_per_dip={visualDpi.PixelsPerDip:0.###} size_dip={(content as UIElement)?.RenderSize}");
    }

    /// <summary>
    /// GetValue creates a WindowLifetime only on the first call for a window, so repeated calls add
    /// no extra subscriptions.
    /// </summary>
    private static void Watch(Window window) => Windows.GetValue(window, value => new WindowLifetime(value));

    /// <summary>
    /// True only for the owner's own DpiChanged, not one routed from a child, and only when the
    /// scale on either axis differs.
    /// </summary>
    internal static bool IsOwnerScaleChange(Window owner, DpiChangedEventArgs e) =>
        ReferenceEquals(e.OriginalSource, owner) &&
        (e.OldDpi.DpiScaleX != e.NewDpi.DpiScaleX || e.OldDpi.DpiScaleY != e.NewDpi.DpiScaleY);

    private static void CloseFor(Window owner, string reason)
    {
        // The matches are copied first, because each Close can raise a Closed handler that removes
        // from Open, which would break enumeration of the live dictionary; removing before Close
        // makes that later Remove do nothing.
        var matches = Open.Where(pair => ReferenceEquals(pair.Value.Owner, owner)).ToArray();
        foreach (var pair in matches)
        {
            Open.Remove(pair.Key);
            pair.Value.Close();
        }
        if (matches.Length > 0)
            UiPerformanceTrace.Event("FLOATING_SURFACES_EXPIRED", $"owner={owner.GetType().Name} reason={reason} count={matches.Length}");
    }

    public static void AnchorAtButton(ContextMenu menu, FrameworkElement button)
    {
        // Any earlier anchor for this menu is removed before a new one is made.
        ReleaseAnchor(menu);
        try
        {
            if (Window.GetWindow(button)?.Content is UIElement root && AdornerLayer.GetAdornerLayer(root) is { } layer)
            {
                // For a 100x30 button whose top-left is at (10,20) in root, center is (60,35) and
                // below is (10,50), so the offsets become (-50,15); with Relative placement the
                // menu's top-left lands at the button's bottom-left corner while the anchor sits
                // at its center.
                var center = button.TranslatePoint(new Point(button.ActualWidth / 2, button.ActualHeight / 2), root);
                var below = button.TranslatePoint(new Point(0, button.ActualHeight), root);
                var anchor = new SnapshotAnchor(root, center);
                layer.Add(anchor);
                Anchors.Add(menu, new AnchorLifetime(layer, anchor));
                // Layout runs now so the anchor already has its position when the menu uses it as
                // the placement target.
                anchor.Measure(root.RenderSize);
                anchor.Arrange(new Rect(root.RenderSize));
                menu.PlacementTarget = anchor.Anchor;
                menu.Placement = PlacementMode.Relative;
                menu.HorizontalOffset = below.X - center.X;
                menu.VerticalOffset = below.Y - center.Y;
                return;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // An adorner that was partly added is removed before falling back.
            ReleaseAnchor(menu);
            UiPerformanceTrace.Event("MENU_ANCHOR_FALLBACK", ex.ToString());
        }

        // Also reached when the window has no UIElement content or adorner layer: plain placement
        // below the button.
        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Bottom;
        menu.HorizontalOffset = menu.VerticalOffset = 0;
    }

    public static void ReleaseAnchor(ContextMenu menu)
    {
        if (!Anchors.TryGetValue(menu, out var lifetime)) return;
        lifetime.Layer.Remove(lifetime.Adorner);
        Anchors.Remove(menu);
    }

    private sealed class WindowLifetime
    {
        /// <summary>
        /// Monitor handle last seen for the window, or zero before the HWND exists.
        /// </summary>
        private nint _monitor;

        public WindowLifetime(Window window)
        {
            _monitor = Monitor(window);
            window.DpiChanged += OnDpiChanged;
            window.LocationChanged += OnLocationChanged;
            window.Closed += OnClosed;
        }

        private void OnDpiChanged(object sender, DpiChangedEventArgs e)
        {
            var window = (Window)sender;
            if (!IsOwnerScaleChange(window, e)) return;
            // The monitor is refreshed here, so a later LocationChanged compares against the new
            // monitor.
            _monitor = Monitor(window);
            CloseFor(window, "dpi_changed");
        }

        private void OnLocationChanged(object? sender, EventArgs e)
        {
            var window = (Window)sender!;
            var monitor = Monitor(window);
            // Both handles must be non-zero, so the first location after the HWND appears only
            // records the monitor.
            if (_monitor != nint.Zero && monitor != nint.Zero && monitor != _monitor) CloseFor(window, "monitor_changed");
            _monitor = monitor;
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            var window = (Window)sender!;
            // Surfaces are closed before the handlers are unsubscribed and the lifetime entry is
            // dropped.
            CloseFor(window, "owner_closed");
            window.DpiChanged -= OnDpiChanged;
            window.LocationChanged -= OnLocationChanged;
            window.Closed -= OnClosed;
            Windows.Remove(window);
        }

        private static nint Monitor(Window window)
        {
            var handle = new WindowInteropHelper(window).Handle;
            // Returns zero until the window has a handle.
            return handle == nint.Zero ? nint.Zero : MonitorFromWindow(handle, 2);
        }
    }

    private sealed record AnchorLifetime(AdornerLayer Layer, SnapshotAnchor Adorner);

    /// <summary>
    /// Adorner that hosts one invisible, non-focusable, non-hit-testable 1x1 Border at a point
    /// captured when it is created, so the anchor doesn't follow later moves of the button.
    /// </summary>
    private sealed class SnapshotAnchor : Adorner
    {
        private readonly VisualCollection _children;
        private readonly Point _point;

        public FrameworkElement Anchor { get; }

        public SnapshotAnchor(UIElement root, Point point) : base(root)
        {
            Anchor = new Border { Width = 1, Height = 1, Opacity = 0, IsHitTestVisible = false, Focusable = false };
            _point = point;
            _children = new VisualCollection(this) { Anchor };
            IsHitTestVisible = false;
        }

        protected override int VisualChildrenCount => _children?.Count ?? 0;

        protected override Visual GetVisualChild(int index)
        {
            if (_children is null || index < 0 || index >= _children.Count) throw new ArgumentOutOfRangeException(nameof(index));
            return _children[index];
        }

        protected override Size MeasureOverride(Size constraint)
        {
            Anchor.Measure(new Size(1, 1));
            // Reports a zero desired size so the adorner takes no layout room; arrange still gets
            // the root size that AnchorAtButton passes.
            return default;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Anchor.Arrange(new Rect(_point, new Size(1, 1)));
            return finalSize;
        }
    }
}
