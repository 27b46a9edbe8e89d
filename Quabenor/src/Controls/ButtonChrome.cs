/*
 * Draws a button's background, border, text colour and outline from the live state of the button
 * set as Owner. Setting Owner binds private one-way input properties to the owner's brushes,
 * hover, press, focus, enabled and check state, variant and card flag. A change to any input, a
 * ThemeService change or an InputFocusService change runs Refresh. Refresh resolves the variant,
 * picks theme brushes, sets this Border's brushes, and can publish the final foreground back onto
 * the owner through ButtonAppearance. The outline is drawn into an extra DrawingVisual child
 * during OnRender. Theme and focus subscriptions are held only between Loaded and Unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using FusePlayer.Services;
using Visual = System.Windows.Media.Visual;

namespace FusePlayer.Controls;

public sealed class ButtonChrome : Border
{
    private static Brush Resource(string key) => ThemeService.Brush(key);

    public static readonly DependencyProperty OwnerProperty =
        DependencyProperty.Register("Owner", typeof(ButtonBase), typeof(ButtonChrome), new PropertyMetadata(null, OwnerChanged));
    /// <summary>
    /// When false, Refresh still colours this chrome but leaves the owner's ButtonAppearance
    /// brushes untouched.
    /// </summary>
    public static readonly DependencyProperty PublishForegroundProperty =
        DependencyProperty.Register("PublishForeground", typeof(bool), typeof(ButtonChrome), new PropertyMetadata(true, StateChanged));

    public ButtonBase? Owner { get => (ButtonBase?)GetValue(OwnerProperty); set => SetValue(OwnerProperty, value); }
    public bool PublishForeground { get => (bool)GetValue(PublishForegroundProperty); set => SetValue(PublishForegroundProperty, value); }
    public Brush? VisualForeground => (Brush?)GetValue(VisualForegroundProperty);

    /// <summary>
    /// Every input shares the StateChanged callback, so changing any bound owner value triggers a
    /// refresh.
    /// </summary>
    private static DependencyProperty Input(string name, Type type, object? value)
        => DependencyProperty.Register(name, type, typeof(ButtonChrome), new PropertyMetadata(value, StateChanged));
    private static readonly DependencyProperty InputBackgroundProperty = Input("InputBackground", typeof(Brush), null),
        InputForegroundProperty = Input("InputForeground", typeof(Brush), null), InputBorderProperty = Input("InputBorder", typeof(Brush), null),
        HoveredProperty = Input("Hovered", typeof(bool), false), PressedProperty = Input("Pressed", typeof(bool), false),
        FocusedProperty = Input("Focused", typeof(bool), false), EnabledProperty = Input("Enabled", typeof(bool), true),
        CheckedProperty = Input("Checked", typeof(bool?), false), CardProperty = Input("Card", typeof(bool), false),
        VariantProperty = Input("Variant", typeof(FuseButtonVariant), FuseButtonVariant.Auto);
    private static readonly DependencyPropertyKey VisualForegroundPropertyKey = DependencyProperty.RegisterReadOnly("VisualForeground", typeof(Brush), typeof(ButtonChrome), new PropertyMetadata(null));
    public static readonly DependencyProperty VisualForegroundProperty = VisualForegroundPropertyKey.DependencyProperty;

    private static void StateChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var chrome = (ButtonChrome)sender;
        if (ThemeService.IsApplyingPalette)
        {
            return;
        }
        // A brush that is both the old and the new value is the same instance changing in place.
        // Those repeated notifications are merged into one queued refresh instead of a full
        // refresh per change.
        if (args.NewValue is Brush && ReferenceEquals(args.OldValue, args.NewValue))
        {
            chrome.QueueBrushRefresh();
            return;
        }
        chrome.Refresh();
    }

    private bool _brushRefreshQueued;
    private void QueueBrushRefresh()
    {
        // A chrome that is not loaded skips the queue, because the Loaded handler runs Refresh
        // anyway.
        if (_brushRefreshQueued || !IsLoaded || Dispatcher.HasShutdownStarted)
        {
            return;
        }
        _brushRefreshQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
        {
            // The flag is cleared before refreshing, so a change made during this refresh can
            // queue another one. IsLoaded is checked again because the element may unload before
            // the dispatcher runs this.
            _brushRefreshQueued = false;
            if (IsLoaded)
            {
                Refresh();
            }
        }));
    }

    private Brush? _outline;
    private double _outlineWidth;
    /// <summary>
    /// Loaded can fire more than once, and this flag stops double subscription. Unsubscribing on
    /// Unloaded keeps the static ThemeService event from holding the chrome alive.
    /// </summary>
    private bool _subscribed;
    /// <summary>
    /// Refresh writes Background and attached properties on the owner, which can feed back through
    /// the bindings into StateChanged. This guard stops that feedback from re-entering Refresh.
    /// </summary>
    private bool _updating;
    private readonly DrawingVisual _outlineVisual = new();

    public ButtonChrome()
    {
        // The outline visual must be added as a visual child here to pair with the
        // VisualChildrenCount and GetVisualChild overrides below.
        AddVisualChild(_outlineVisual);
        Loaded += (_, _) =>
        {
            if (!_subscribed)
            {
                ThemeService.Changed += Refresh;
                InputFocusService.Current.Changed += Refresh;
                _subscribed = true;
            }
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            if (_subscribed)
            {
                ThemeService.Changed -= Refresh;
                InputFocusService.Current.Changed -= Refresh;
                _subscribed = false;
            }
        };
    }

    private static void OwnerChanged(DependencyObject sender, DependencyPropertyChangedEventArgs a)
    {
        var chrome = (ButtonChrome)sender;
        var owner = chrome.Owner;
        if (owner == null) return;
        // Each binding replaces any earlier binding on the same target, so reassigning Owner
        // retargets every input.
        void Bind(DependencyProperty target, DependencyProperty source) => BindingOperations.SetBinding(chrome, target, new Binding
        {
            Source = owner,
            Path = new PropertyPath(source),
            Mode = BindingMode.OneWay
        });
        Bind(InputBackgroundProperty, Control.BackgroundProperty);
        Bind(InputForegroundProperty, Control.ForegroundProperty);
        Bind(InputBorderProperty, Control.BorderBrushProperty);
        // IsMouseOverProperty, IsKeyboardFocusWithinProperty and IsEnabledProperty are UIElement
        // properties reached through the Border base, so they read the owner's state. Using
        // focus-within means focus on an element inside the button still counts.
        Bind(HoveredProperty, IsMouseOverProperty);
        Bind(PressedProperty, ButtonBase.IsPressedProperty);
        Bind(FocusedProperty, IsKeyboardFocusWithinProperty);
        Bind(EnabledProperty, IsEnabledProperty);
        Bind(VariantProperty, ButtonAppearance.VariantProperty);
        Bind(CardProperty, ThemeService.IsCardProperty);
        // Only toggle buttons bind a check state; other buttons keep the default of false.
        if (owner is ToggleButton) Bind(CheckedProperty, ToggleButton.IsCheckedProperty);
        chrome.Refresh();
    }

    private void Refresh()
    {
        // Refresh does nothing without an owner, during palette application, or with no running
        // Application, because the theme brush lookups would fail.
        if (_updating || ThemeService.IsApplyingPalette || Owner is not { } owner || Application.Current == null) return;
        _updating = true;
        try
        {
            var normalBackground = (Brush?)GetValue(InputBackgroundProperty) ?? Brushes.Transparent;
            var foreground = (Brush?)GetValue(InputForegroundProperty) ?? Resource("TextPrimary");
            var variant = (FuseButtonVariant)GetValue(VariantProperty);
            // The card flag overrides any declared variant.
            if (((bool)GetValue(CardProperty))) variant = FuseButtonVariant.Card;
            if (variant == FuseButtonVariant.Auto)
            {
                // Auto picks a variant from the background's theme role. An AccentPrimary brush
                // gives Accent and an Error brush gives Danger. Only a SolidColorBrush with zero
                // alpha gives Text, so a gradient or translucent brush falls through to Secondary.
                variant = ThemeService.BrushRole(normalBackground) switch
                {
                    "AccentPrimary" => FuseButtonVariant.Accent,
                    "Error" => FuseButtonVariant.Danger,
                    _ when normalBackground is SolidColorBrush { Color.A: 0 } => FuseButtonVariant.Text,
                    _ => FuseButtonVariant.Secondary
                };
            }
            var enabled = (bool)GetValue(EnabledProperty);
            var hovered = (bool)GetValue(HoveredProperty);
            var pressed = (bool)GetValue(PressedProperty);
            // Focus styling counts only while the user is navigating by keyboard, so a button
            // focused by a mouse click shows no focus outline.
            var focused = (bool)GetValue(FocusedProperty) && InputFocusService.Current.IsKeyboardNavigation;
            var isChecked = GetValue(CheckedProperty) is true && variant != FuseButtonVariant.Disclosure;
            var background = normalBackground;
            // This first pass sets the resting fill. Disclosure wins, then checked, then Accent or
            // Danger buttons whose own background is fully transparent.
            if (variant == FuseButtonVariant.Disclosure)
            {
                background = Resource("ExpandButtonBackground");
                foreground = Resource("ExpandButtonForeground");
            }
            else if (isChecked)
            {
                background = Resource("ButtonAccentBackground");
            }
            else if (variant == FuseButtonVariant.Accent && background is SolidColorBrush { Color.A: 0 })
            {
                background = Resource("ButtonAccentBackground");
            }
            else if (variant == FuseButtonVariant.Danger && background is SolidColorBrush { Color.A: 0 })
            {
                background = Resource("ButtonDangerBackground");
            }
            // The second pass applies state in priority order. Navigation is always transparent,
            // then disabled, Close on hover or press, Card on hover, press or focus, and finally
            // press and hover shades for unchecked Secondary, Icon and Disclosure.
            if (variant == FuseButtonVariant.Navigation)
            {
                background = Brushes.Transparent;
            }
            else if (!enabled) background = Resource("ButtonDisabledBackground");
            else if (variant == FuseButtonVariant.Close && (hovered || pressed)) background = Resource("ButtonDangerBackground");
            else if (variant == FuseButtonVariant.Card && (hovered || pressed || focused)) background = Resource("CardHover");
            else if (!isChecked && variant is FuseButtonVariant.Secondary or FuseButtonVariant.Icon or FuseButtonVariant.Disclosure)
            {
                if (pressed) background = Resource("ButtonSecondaryPressedBackground");
                else if (hovered) background = Resource("ButtonSecondaryHoverBackground");
            }
            if (variant == FuseButtonVariant.Navigation)
                foreground = Resource(enabled ? ThemeService.IconAccentKey(true, hovered, pressed, false) : "IconAccentMutedBrush");
            // A foreground with a theme accent-icon role is swapped for the state-specific accent
            // key, and a muted role stays muted.
            var useContextIcon = ThemeService.IsAccentIconBrush(foreground);
            if (variant != FuseButtonVariant.Navigation && useContextIcon)
                foreground = Resource(ThemeService.IconAccentKey(enabled, hovered, pressed, ThemeService.BrushRole(foreground) == "IconAccentMuted"));
            else if (!enabled && variant != FuseButtonVariant.Navigation) foreground = Resource("ButtonDisabledForeground");
            else if (isChecked) foreground = Resource("ButtonAccentForeground");
            // A background with alpha of at least 230 out of 255 and an accent or error role
            // counts as an active toggle. Such a button always takes the ButtonForeground path
            // below.
            var legacyToggleActive = background is SolidColorBrush { Color.A: >= 230 } &&
                                     ThemeService.BrushRole(background) is "AccentPrimary" or "Error";
            // Context icons, and enabled cards that are not active toggles, keep their foreground.
            // Everything else is passed to ThemeService.ButtonForeground with the final background
            // and a threshold of 3 for Navigation or 4.5 otherwise.
            var visualForeground = !legacyToggleActive && (useContextIcon || (variant == FuseButtonVariant.Card && enabled))
                ? foreground
                : ThemeService.ButtonForeground(foreground, background, owner, variant == FuseButtonVariant.Navigation ? 3 : 4.5, variant == FuseButtonVariant.Navigation);

            Background = background;
            // Caption minimize and maximize buttons never show a border. Disabled buttons and
            // disclosure buttons use theme borders, and the rest use the owner's BorderBrush.
            BorderBrush = variant is FuseButtonVariant.CaptionMinimize
                or FuseButtonVariant.CaptionMaximize
                ? Brushes.Transparent
                : !enabled
                ? Resource("ButtonDisabledBorder")
                : variant == FuseButtonVariant.Disclosure ? Resource("ExpandButtonBorder") : (Brush?)GetValue(InputBorderProperty);
            // The result is exposed as VisualForeground and set as the inherited TextElement
            // foreground for the chrome's content.
            SetValue(VisualForegroundPropertyKey, visualForeground);
            TextElement.SetForeground(this, visualForeground);
            if (PublishForeground)
            {
                ButtonAppearance.SetForeground(owner, visualForeground);
                // AccentForeground matches the visual foreground for context icons and active
                // toggles. Otherwise it is the state-based accent icon brush.
                ButtonAppearance.SetAccentForeground(owner, useContextIcon || legacyToggleActive
                    ? visualForeground
                    : Resource(ThemeService.IconAccentKey(enabled, hovered, pressed, false)));
            }
            // Outline width: 0 when disabled or for Card, 2 when pressed, or 1.5 for pressed
            // Navigation, and 1 when focused, hovered or checked. For example, a hovered enabled
            // Secondary button gets 1.
            _outlineWidth = !enabled || variant == FuseButtonVariant.Card ? 0 : pressed
                ? variant == FuseButtonVariant.Navigation ? 1.5 : 2
                : focused || hovered || isChecked ? 1 : 0;
            // Brush priority is pressed, then focused, then accent-style, then secondary hover.
            // Non-Navigation outlines also go through ButtonForeground against the background with
            // a threshold of 3.
            var outline = pressed ? Resource("ButtonPressedBorder") : focused ? Resource("ButtonFocusBorder") :
                variant == FuseButtonVariant.Accent || variant == FuseButtonVariant.Danger || isChecked ? Resource("ButtonAccentHoverBorder") : Resource("ButtonSecondaryHoverBorder");
            _outline = variant == FuseButtonVariant.Navigation
                ? visualForeground
                : ThemeService.ButtonForeground(outline, background, owner, 3, false);
            // InvalidateVisual makes OnRender redraw the outline with the new width and brush.
            InvalidateVisual();
        }
        finally
        {
            // The guard is reset even if a theme lookup throws, so later refreshes are not
            // blocked.
            _updating = false;
        }
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // RenderOpen runs before the early return, so a zero width or a too-small size leaves the
        // visual empty and clears the old outline.
        using var context = _outlineVisual.RenderOpen();
        if (_outlineWidth == 0 || _outline == null || ActualWidth <= _outlineWidth || ActualHeight <= _outlineWidth) return;
        // Insetting by half the pen width keeps the stroke inside the bounds. A 2-wide outline on
        // a 40×28 chrome strokes the rect (1,1,38,26).
        var inset = _outlineWidth / 2;
        var rect = new Rect(inset, inset, ActualWidth - _outlineWidth, ActualHeight - _outlineWidth);
        // Each corner radius is reduced by the inset and clamped between 0 and half the shorter
        // side. A 6 radius with a 1 inset gives 5, capped at 13 for that 38×26 rect.
        double Radius(double value) => Math.Max(0, Math.Min(value - inset, Math.Min(rect.Width, rect.Height) / 2));
        var topLeft = Radius(CornerRadius.TopLeft);
        var topRight = Radius(CornerRadius.TopRight);
        var bottomRight = Radius(CornerRadius.BottomRight);
        var bottomLeft = Radius(CornerRadius.BottomLeft);
        var geometry = new StreamGeometry();
        using (var outline = geometry.Open())
        {
            // A zero-radius corner becomes a straight segment instead of a degenerate arc.
            void Arc(Point end, double radius)
            {
                if (radius == 0) outline.LineTo(end, true, false);
                else outline.ArcTo(end, new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
            }
            // The figure starts just after the top-left corner and runs clockwise. It is closed
            // but not filled, so DrawGeometry below strokes only the pen.
            outline.BeginFigure(new Point(rect.Left + topLeft, rect.Top), false, true);
            outline.LineTo(new Point(rect.Right - topRight, rect.Top), true, false);
            Arc(new Point(rect.Right, rect.Top + topRight), topRight);
            outline.LineTo(new Point(rect.Right, rect.Bottom - bottomRight), true, false);
            Arc(new Point(rect.Right - bottomRight, rect.Bottom), bottomRight);
            outline.LineTo(new Point(rect.Left + bottomLeft, rect.Bottom), true, false);
            Arc(new Point(rect.Left, rect.Bottom - bottomLeft), bottomLeft);
            outline.LineTo(new Point(rect.Left, rect.Top + topLeft), true, false);
            Arc(new Point(rect.Left + topLeft, rect.Top), topLeft);
        }
        geometry.Freeze();
        var pen = new Pen(_outline, _outlineWidth);
        context.DrawGeometry(null, pen, geometry);
    }

    /// <summary>
    /// The outline visual takes the last index, so it renders above the Border's own child.
    /// </summary>
    protected override int VisualChildrenCount => base.VisualChildrenCount + 1;
    protected override Visual GetVisualChild(int index)
        => index == base.VisualChildrenCount ? _outlineVisual : base.GetVisualChild(index);
}
