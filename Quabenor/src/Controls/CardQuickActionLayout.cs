/*
 * Anchors card quick-action buttons to one of a card's four corners and holds a flag for whether a
 * card has a leading action column. Anchor sets alignment from the corner and a uniform edge
 * margin.
 */
using System.Windows;
using System.Windows.Controls;
using FusePlayer.Models;
using Grid = System.Windows.Controls.Grid;

namespace FusePlayer.Controls;

public static class CardQuickActionLayout
{
    /// <summary>
    /// Anchor uses this as the margin on all four sides.
    /// </summary>
    public const double EdgeInset = 5;
    public const double ButtonSize = 28;

    /// <summary>
    /// This is a plain boolean flag that defaults to false and has no change callback.
    /// </summary>
    public static readonly DependencyProperty HasLeadingActionColumnProperty =
        DependencyProperty.RegisterAttached(
            "HasLeadingActionColumn",
            typeof(bool),
            typeof(CardQuickActionLayout),
            new PropertyMetadata(false));

    public static bool GetHasLeadingActionColumn(DependencyObject target)
        => (bool)target.GetValue(HasLeadingActionColumnProperty);

    public static void SetHasLeadingActionColumn(DependencyObject target, bool value)
        => target.SetValue(HasLeadingActionColumnProperty, value);

    /// <summary>
    /// Left and Top are matched explicitly, so any other corner value anchors right and bottom. For
    /// example, BottomRight gives Right, Bottom and a margin of 5 all round.
    /// </summary>
    public static void Anchor(FrameworkElement element, CardQuickActionCorner corner)
    {
        element.HorizontalAlignment = corner is CardQuickActionCorner.TopLeft or CardQuickActionCorner.BottomLeft
            ? System.Windows.HorizontalAlignment.Left
            : System.Windows.HorizontalAlignment.Right;
        element.VerticalAlignment = corner is CardQuickActionCorner.TopLeft or CardQuickActionCorner.TopRight
            ? VerticalAlignment.Top
            : VerticalAlignment.Bottom;
        element.Margin = new Thickness(EdgeInset);
    }
}
