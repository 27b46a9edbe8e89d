using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FusePlayer.Services;

/// <summary>
/// Masque la barre verticale quand le contenu ne dépasse la zone visible que
/// de moins de deux pixels physiques. Aucun défilement manuel ni valeur
/// clampée n’est appliqué ici : l’offset naturel du ScrollViewer reste la
/// source de vérité, ce comportement ne fait que masquer la trace.
/// </summary>
public static class ScrollOverflowToleranceService
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled",
            typeof(bool),
            typeof(ScrollOverflowToleranceService),
            new PropertyMetadata(false, Changed));

    public static bool GetEnabled(DependencyObject value) =>
        (bool)value.GetValue(EnabledProperty);

    public static void SetEnabled(DependencyObject value, bool enabled) =>
        value.SetValue(EnabledProperty, enabled);

    /// <summary>
    /// Only a ScrollViewer is affected. Unsubscribing first keeps the handler attached at most
    /// once, even if the property is set to true twice.
    /// </summary>
    private static void Changed(
        DependencyObject value,
        DependencyPropertyChangedEventArgs args)
    {
        if (value is not ScrollViewer viewer)
        {
            return;
        }
        viewer.ScrollChanged -= OnScrollChanged;
        if (args.NewValue is true)
        {
            viewer.ScrollChanged += OnScrollChanged;
        }
    }

    /// <summary>
    /// When CanContentScroll is true the extent is measured in logical units rather than pixels, so
    /// a pixel tolerance does not apply. ViewportHeight is zero before layout.
    /// </summary>
    private static void OnScrollChanged(
        object sender,
        ScrollChangedEventArgs args)
    {
        // Un événement venu d’un ScrollViewer imbriqué ne doit pas modifier
        // la barre du ScrollViewer qui porte ce comportement.
        if (sender is not ScrollViewer viewer
            || !ReferenceEquals(args.OriginalSource, viewer)
            || viewer.CanContentScroll
            || viewer.ViewportHeight <= 0)
        {
            return;
        }
        // Two physical pixels converted to DIPs. At 150% scaling (DpiScaleY 1.5) this gives about
        // 1.33.
        double maxOverflow = 2d / VisualTreeHelper.GetDpi(viewer).DpiScaleY;
        ScrollBarVisibility visibility =
            viewer.ExtentHeight - viewer.ViewportHeight <= maxOverflow
                ? ScrollBarVisibility.Hidden
                : ScrollBarVisibility.Auto;
        // Skipping an identical value avoids a layout pass that could raise another ScrollChanged.
        if (viewer.VerticalScrollBarVisibility != visibility)
        {
            // SetCurrentValue leaves an existing binding or style value in place instead of
            // replacing it with a local value.
            viewer.SetCurrentValue(
                ScrollViewer.VerticalScrollBarVisibilityProperty, visibility);
        }
    }
}
