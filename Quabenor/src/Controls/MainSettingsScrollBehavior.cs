/*
 * Lets a ScrollViewer take mouse-wheel input away from its children: setting the attached bool to
 * true on a ScrollViewer subscribes a preview handler, and setting it to false removes it. The
 * handler first gives ComboBoxScrollPriority a chance to act. Otherwise it swallows the preview
 * and raises a fresh bubbling MouseWheel event from the viewer itself. Setting the property on
 * anything other than a ScrollViewer has no effect.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FusePlayer.Controls;

public static class MainSettingsScrollBehavior
{
    public static readonly DependencyProperty OwnsMouseWheelProperty =
        DependencyProperty.RegisterAttached(
            "OwnsMouseWheel",
            typeof(bool),
            typeof(MainSettingsScrollBehavior),
            new PropertyMetadata(false, Changed));

    public static void SetOwnsMouseWheel(DependencyObject target, bool value)
        => target.SetValue(OwnsMouseWheelProperty, value);

    public static bool GetOwnsMouseWheel(DependencyObject target)
        => (bool)target.GetValue(OwnsMouseWheelProperty);

    private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        if (target is not ScrollViewer viewer)
            return;

        // Delegates built from the same static method compare equal, so this new instance removes
        // the handler added earlier.
        if ((bool)args.OldValue)
            viewer.RemoveHandler(
                UIElement.PreviewMouseWheelEvent,
                new MouseWheelEventHandler(Wheel));

        if ((bool)args.NewValue)
            viewer.AddHandler(
                UIElement.PreviewMouseWheelEvent,
                new MouseWheelEventHandler(Wheel),
                true);
    }

    private static void Wheel(object sender, MouseWheelEventArgs args)
    {
        if (sender is not ScrollViewer viewer)
            return;

        // Stops if the ComboBoxScrollPriority call reports it took the wheel, or if something
        // already handled the preview.
        if (ComboBoxScrollPriority.TryHandleMouseWheel(viewer, args) || args.Handled)
            return;

        // Marking the preview handled stops the normal MouseWheel from reaching the element under
        // the pointer.
        args.Handled = true;

        var forwarded = new MouseWheelEventArgs(
            args.MouseDevice,
            args.Timestamp,
            args.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = viewer
        };

        // The copy starts at the viewer, so only the viewer and its ancestors see it, never its
        // descendants.
        viewer.RaiseEvent(forwarded);
    }
}
