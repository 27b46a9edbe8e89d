/*
 * Lets a ComboBox, once its attached Enabled property is set, take over wheel input in its window
 * while its drop-down is open, and swallow touch moves and flicks outside the drop-down. Setting
 * Enabled creates a Registration on the combo. The Registration follows the drop-down, load and
 * popup events and joins a WindowScope that is stored on the window itself, so every enabled combo
 * in a window shares one set of window handlers. The scope marks wheel events handled and sends
 * wheel events from inside a popup to that popup's ScrollViewer. It also publishes HasOpenDropDown
 * and ActiveDropDownOwner on the window. When the last registration leaves a scope, the scope
 * removes its handlers and clears itself from the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace FusePlayer.Controls;

/// <summary>
/// While a combobox drop-down is open, wheel input in its window is consumed, and wheel
/// input over the drop-down is forwarded to the drop-down's scroll viewer.
/// </summary>
public static class ComboBoxScrollPriority
{
    /// <summary>
    /// Takes effect only on ComboBox targets, because EnabledChanged ignores any other type;
    /// setting it back to false disposes the combo's Registration.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled",
        typeof(bool),
        typeof(ComboBoxScrollPriority),
        new PropertyMetadata(false, EnabledChanged));

    /// <summary>
    /// Holds the Registration owned by a combo so that a later change of Enabled can dispose it.
    /// </summary>
    private static readonly DependencyProperty RegistrationProperty = DependencyProperty.RegisterAttached(
        "Registration",
        typeof(Registration),
        typeof(ComboBoxScrollPriority));

    /// <summary>
    /// Set on a Window by the WindowScope constructor and cleared by WindowScope.Remove when the
    /// scope empties; Registration.Open reuses it instead of building a second scope.
    /// </summary>
    private static readonly DependencyProperty ScopeProperty = DependencyProperty.RegisterAttached(
        "Scope",
        typeof(WindowScope),
        typeof(ComboBoxScrollPriority));

    /// <summary>
    /// Written only by WindowScope.Publish on the window; true while the scope's set of
    /// registrations is non-empty.
    /// </summary>
    private static readonly DependencyPropertyKey HasOpenDropDownPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "HasOpenDropDown",
            typeof(bool),
            typeof(ComboBoxScrollPriority),
            new PropertyMetadata(false));

    public static readonly DependencyProperty HasOpenDropDownProperty = HasOpenDropDownPropertyKey.DependencyProperty;

    /// <summary>
    /// Publish takes the first element of a HashSet, so with several open drop-downs this is
    /// whichever the set enumerates first, not necessarily the latest one opened.
    /// </summary>
    private static readonly DependencyPropertyKey ActiveDropDownOwnerPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "ActiveDropDownOwner",
            typeof(ComboBox),
            typeof(ComboBoxScrollPriority),
            new PropertyMetadata(null));

    public static readonly DependencyProperty ActiveDropDownOwnerProperty = ActiveDropDownOwnerPropertyKey.DependencyProperty;

    /// <summary>Nesting depth while a wheel event is being forwarded to a popup's scroll viewer.</summary>
    [ThreadStatic]
    private static int _nativePopupWheelDepth;

    /// <summary>
    /// Set on the combo to the window whose scope it joined, and reset to null by
    /// Registration.Close.
    /// </summary>
    private static readonly DependencyPropertyKey PopupOwnerWindowPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "PopupOwnerWindow",
            typeof(Window),
            typeof(ComboBoxScrollPriority),
            new PropertyMetadata(null));

    public static readonly DependencyProperty PopupOwnerWindowProperty = PopupOwnerWindowPropertyKey.DependencyProperty;

    public static void SetEnabled(DependencyObject target, bool value)
    {
        target.SetValue(EnabledProperty, value);
    }

    public static bool GetEnabled(DependencyObject target)
    {
        return (bool)target.GetValue(EnabledProperty);
    }

    public static bool GetHasOpenDropDown(DependencyObject target)
    {
        return (bool)target.GetValue(HasOpenDropDownProperty);
    }

    public static ComboBox? GetActiveDropDownOwner(DependencyObject target)
    {
        return (ComboBox?)target.GetValue(ActiveDropDownOwnerProperty);
    }

    public static Window? GetPopupOwnerWindow(DependencyObject target)
    {
        return (Window?)target.GetValue(PopupOwnerWindowProperty);
    }

    private static void EnabledChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        if (target is not ComboBox combo)
            return;

        // Any earlier Registration is disposed before a new one is made, so a combo never carries
        // two sets of event subscriptions.
        if (combo.GetValue(RegistrationProperty) is Registration previous)
        {
            previous.Dispose();
            combo.ClearValue(RegistrationProperty);
        }

        if ((bool)args.NewValue)
            combo.SetValue(RegistrationProperty, new Registration(combo));
    }

    /// <summary>
    /// Passes a wheel event to the open drop-down scope of the page's window.
    /// Returns true when the event was consumed.
    /// </summary>
    public static bool TryHandleMouseWheel(DependencyObject page, MouseWheelEventArgs args)
    {
        // The page may be a Window or any element hosted in one. The call returns false when there
        // is no window or no scope, that is, when no enabled drop-down in that window has joined a
        // scope.
        return (page as Window ?? Window.GetWindow(page))?.GetValue(ScopeProperty) is WindowScope scope
            && scope.HandleWheel(args);
    }

    /// <summary>
    /// Walks up from the source through visual parents, content element parents and
    /// logical parents until the root is found.
    /// </summary>
    private static bool IsWithin(DependencyObject source, DependencyObject root)
    {
        for (var current = source; current is not null;)
        {
            if (current == root)
                return true;

            // VisualTreeHelper.GetParent accepts only Visual or Visual3D. Content elements such as
            // text runs climb through their Parent, and anything else falls back to the logical
            // parent. The loop returns false once a parent comes back null, and also at once for a
            // null source.
            if (current is Visual or Visual3D)
            {
                current = VisualTreeHelper.GetParent(current);
                continue;
            }

            if (current is FrameworkContentElement content)
            {
                current = content.Parent;
                continue;
            }

            current = LogicalTreeHelper.GetParent(current);
        }

        return false;
    }

    /// <summary>
    /// Depth-first, pre-order search that returns the first ScrollViewer found, the root itself
    /// included. It returns null for a null or non-visual root, or when no ScrollViewer is found.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject? root)
    {
        if (root is ScrollViewer viewer)
            return viewer;
        if (root is not (Visual or Visual3D))
            return null;

        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            if (FindScrollViewer(VisualTreeHelper.GetChild(root, i)) is { } nested)
                return nested;
        }

        return null;
    }

    /// <summary>Tracks one enabled ComboBox and the popup of its drop-down.</summary>
    private sealed class Registration : IDisposable
    {
        internal ComboBox Combo { get; }
        internal WindowScope? Scope { get; private set; }
        /// <summary>
        /// _popup is the template's PART_Popup, _popupRoot is its Child and carries the wheel
        /// handlers, and _popupViewer is the first ScrollViewer under that child, which is the
        /// target of ForwardToPopup.
        /// </summary>
        private Popup? _popup;
        private UIElement? _popupRoot;
        private ScrollViewer? _popupViewer;

        internal Registration(ComboBox combo)
        {
            Combo = combo;
            combo.DropDownOpened += Opened;
            combo.DropDownClosed += Closed;
            combo.Loaded += Loaded;
            combo.Unloaded += Unloaded;
            // Covers Enabled being set while the drop-down is already open, when no DropDownOpened
            // event will arrive.
            if (combo.IsLoaded && combo.IsDropDownOpen)
                Open();
        }

        private void Loaded(object sender, RoutedEventArgs args)
        {
            if (Combo.IsDropDownOpen)
                Open();
        }

        /// <summary>
        /// Unloaded, DropDownClosed and the popup's Closed all leave the scope through Close.
        /// </summary>
        private void Unloaded(object sender, RoutedEventArgs args) => Close();
        private void Opened(object? sender, EventArgs args) => Open();
        private void Closed(object? sender, EventArgs args) => Close();
        /// <summary>
        /// The popup child may only exist, or may be replaced, once the popup actually opens, so
        /// the root is bound again here.
        /// </summary>
        private void PopupOpened(object? sender, EventArgs args) => BindPopupRoot();
        private void PopupClosed(object? sender, EventArgs args) => Close();

        private void Open()
        {
            if (!Combo.IsDropDownOpen || !Combo.IsLoaded || Window.GetWindow(Combo) is not { } window)
                return;

            // Covers the first open and a combo moved to another window: it leaves any old scope,
            // then joins the window's existing scope or creates one.
            if (!ReferenceEquals(Scope?.Window, window))
            {
                Close();
                Scope = window.GetValue(ScopeProperty) as WindowScope ?? new WindowScope(window);
                Scope.Add(this);
                Combo.SetValue(PopupOwnerWindowPropertyKey, window);
            }

            // The popup and its child are looked up again on every open.
            Combo.ApplyTemplate();
            var popup = Combo.Template?.FindName("PART_Popup", Combo) as Popup;
            // A different popup, for example after a template change, loses the handlers of the
            // old one before the new one gets them.
            if (!ReferenceEquals(_popup, popup))
            {
                UnbindPopup();
                _popup = popup;
                if (_popup is not null)
                {
                    _popup.Opened += PopupOpened;
                    _popup.Closed += PopupClosed;
                }
            }

            BindPopupRoot();
        }

        private void BindPopupRoot()
        {
            var root = _popup?.Child;
            // Returning when the child is unchanged keeps AddHandler from attaching the wheel
            // handlers twice.
            if (ReferenceEquals(_popupRoot, root))
                return;

            UnbindPopupRoot();
            _popupRoot = root;
            if (_popupRoot is null)
                return;

            // This preview handler runs the scope's HandleWheel for wheel input that starts inside
            // the popup, even if something has already handled it. HandleWheel then marks the
            // event handled and forwards it to the popup's viewer.
            _popupRoot.AddHandler(
                UIElement.PreviewMouseWheelEvent,
                new MouseWheelEventHandler(PopupWheel),
                handledEventsToo: true);

            // While active, a wheel event bubbling out of the popup is marked handled.
            _popupRoot.AddHandler(
                UIElement.MouseWheelEvent,
                new MouseWheelEventHandler(ConsumePopupBubble),
                handledEventsToo: true);
            _popupViewer = FindScrollViewer(_popupRoot);
        }

        /// <summary>
        /// False once the combo is unloaded, closed, without a scope, or hosted by a window other
        /// than its scope's. Active() closes registrations in that state.
        /// </summary>
        internal bool IsActive =>
            Combo.IsLoaded
            && Combo.IsDropDownOpen
            && Scope is { } scope
            && ReferenceEquals(Window.GetWindow(Combo), scope.Window);

        internal bool OwnsSource(DependencyObject? source) =>
            _popupRoot is not null && IsWithin(source!, _popupRoot);

        private void PopupWheel(object sender, MouseWheelEventArgs args)
        {
            Scope?.HandleWheel(args);
        }

        private void ConsumePopupBubble(object sender, MouseWheelEventArgs args)
        {
            if (IsActive)
                args.Handled = true;
        }

        /// <summary>
        /// Raises a fresh bubbling MouseWheel event directly on the viewer, copying device,
        /// timestamp and delta, so the viewer's own wheel handling scrolls it. A zero delta or a
        /// missing viewer does nothing.
        /// </summary>
        internal void ForwardToPopup(MouseWheelEventArgs args)
        {
            if (_popupViewer is null || args.Delta == 0)
                return;

            // While the depth is above zero, any HandleWheel call made as this event routes
            // returns false at once instead of consuming or forwarding it again. The finally block
            // restores the count even if a handler throws.
            _nativePopupWheelDepth++;
            try
            {
                _popupViewer.RaiseEvent(new MouseWheelEventArgs(args.MouseDevice, args.Timestamp, args.Delta)
                {
                    RoutedEvent = UIElement.MouseWheelEvent,
                    Source = _popupViewer
                });
            }
            finally
            {
                _nativePopupWheelDepth--;
            }
        }

        private void UnbindPopupRoot()
        {
            if (_popupRoot is not null)
            {
                // RemoveHandler matches by target and method, so a new delegate for the same
                // method removes the one added in BindPopupRoot.
                _popupRoot.RemoveHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(PopupWheel));
                _popupRoot.RemoveHandler(UIElement.MouseWheelEvent, new MouseWheelEventHandler(ConsumePopupBubble));
            }

            _popupRoot = null;
            _popupViewer = null;
        }

        private void UnbindPopup()
        {
            UnbindPopupRoot();
            if (_popup is not null)
            {
                _popup.Opened -= PopupOpened;
                _popup.Closed -= PopupClosed;
            }

            _popup = null;
        }

        internal void Close()
        {
            UnbindPopup();
            // Scope is read and cleared before Remove, so IsActive is already false for this
            // registration. A second call finds nothing bound and no scope, and only resets
            // PopupOwnerWindow.
            var scope = Scope;
            Scope = null;
            Combo.SetValue(PopupOwnerWindowPropertyKey, null);
            scope?.Remove(this);
        }

        public void Dispose()
        {
            // Leaves the scope before unsubscribing, so no combo event can re-open the
            // registration halfway through disposal.
            Close();
            Combo.DropDownOpened -= Opened;
            Combo.DropDownClosed -= Closed;
            Combo.Loaded -= Loaded;
            Combo.Unloaded -= Unloaded;
        }
    }

    /// <summary>
    /// One per window. Its handlers stay attached while at least one registration is in _open.
    /// </summary>
    private sealed class WindowScope
    {
        internal Window Window { get; }
        /// <summary>
        /// May hold stale registrations, such as a combo that was closed without its events being
        /// seen, until Active() prunes them.
        /// </summary>
        private readonly HashSet<Registration> _open = new();

        internal WindowScope(Window window)
        {
            Window = window;
            window.SetValue(ScopeProperty, this);

            // Wheel events anywhere in the window are seen, handled or not.
            window.AddHandler(
                UIElement.PreviewMouseWheelEvent,
                new MouseWheelEventHandler(WindowWheel),
                handledEventsToo: true);
            // Because both the preview and the bubbling handler accept handled events, one wheel
            // event reaches HandleWheel twice. The second call sees Handled already true and
            // returns without forwarding again.
            window.AddHandler(
                UIElement.MouseWheelEvent,
                new MouseWheelEventHandler(WindowWheel),
                handledEventsToo: true);

            // Touch moves and flicks outside the open popups are swallowed.
            window.AddHandler(
                UIElement.PreviewTouchMoveEvent,
                new EventHandler<TouchEventArgs>(BackgroundTouchMove),
                handledEventsToo: true);
            window.AddHandler(
                UIElement.PreviewStylusSystemGestureEvent,
                new StylusSystemGestureEventHandler(BackgroundStylusGesture),
                handledEventsToo: true);

            window.Closed += WindowClosed;
        }

        internal void Add(Registration registration)
        {
            _open.Add(registration);
            Publish();
        }

        internal void Remove(Registration registration)
        {
            _open.Remove(registration);
            Publish();
            // Once the last registration leaves, every handler and the Closed subscription are
            // removed and the attached Scope is cleared, so the next Open builds a fresh scope.
            if (_open.Count != 0)
                return;

            Window.RemoveHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(WindowWheel));
            Window.RemoveHandler(UIElement.MouseWheelEvent, new MouseWheelEventHandler(WindowWheel));
            Window.RemoveHandler(UIElement.PreviewTouchMoveEvent, new EventHandler<TouchEventArgs>(BackgroundTouchMove));
            Window.RemoveHandler(UIElement.PreviewStylusSystemGestureEvent, new StylusSystemGestureEventHandler(BackgroundStylusGesture));
            Window.Closed -= WindowClosed;
            Window.ClearValue(ScopeProperty);
        }

        private Registration[] Active()
        {
            // The loop iterates over a copy because Close calls Remove, which changes _open. The
            // array returned holds the registrations still active after pruning.
            foreach (var registration in _open.ToArray())
            {
                if (!registration.IsActive)
                    registration.Close();
            }

            return _open.ToArray();
        }

        private void Publish()
        {
            Window.SetValue(HasOpenDropDownPropertyKey, _open.Count != 0);
            Window.SetValue(ActiveDropDownOwnerPropertyKey, _open.FirstOrDefault()?.Combo);
        }

        private void WindowWheel(object sender, MouseWheelEventArgs args)
        {
            HandleWheel(args);
        }

        internal bool HandleWheel(MouseWheelEventArgs args)
        {
            // Events raised while forwarding to a popup's scroll viewer are left alone.
            if (_nativePopupWheelDepth != 0)
                return false;

            // With one open drop-down, a wheel event over the page background is marked handled
            // and matches no popup, so nothing scrolls. A wheel event inside the popup is marked
            // handled and passed to that popup's viewer.
            var active = Active();
            if (active.Length == 0)
                return false;

            // Reports the event as consumed but does not forward it a second time.
            if (args.Handled)
                return true;

            args.Handled = true;
            // Only the first registration whose popup contains the original source receives the
            // event.
            active.FirstOrDefault(registration => registration.OwnsSource(args.OriginalSource as DependencyObject))
                ?.ForwardToPopup(args);
            return true;
        }

        private bool IsBackground(DependencyObject? source)
        {
            var active = Active();
            // True only when some drop-down is active and the source lies outside every open
            // popup; with none active, touch input passes through.
            return active.Length != 0 && !active.Any(registration => registration.OwnsSource(source));
        }

        private void BackgroundTouchMove(object sender, TouchEventArgs args)
        {
            if (IsBackground(args.OriginalSource as DependencyObject))
                args.Handled = true;
        }

        private void BackgroundStylusGesture(object sender, StylusSystemGestureEventArgs args)
        {
            // Only flicks are swallowed; taps and other system gestures pass through.
            if (args.SystemGesture == SystemGesture.Flick && IsBackground(args.OriginalSource as DependencyObject))
                args.Handled = true;
        }

        private void WindowClosed(object? sender, EventArgs args)
        {
            // Iterates over a copy because each Close removes itself from _open; the last Remove
            // also detaches this Closed handler.
            foreach (var registration in _open.ToArray())
                registration.Close();
        }
    }
}
