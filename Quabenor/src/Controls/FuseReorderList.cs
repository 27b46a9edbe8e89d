/*
 * ListBox styled from the FuseReorderListStyle resource that owns the attached IsDragHandle flag
 * and a lookup telling whether an element sits at or inside a flagged element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace FusePlayer.Controls;

/// <summary>
/// ListBox with ordinary drag-to-reorder semantics.
/// </summary>
public sealed class FuseReorderList : ListBox
{
    public static readonly DependencyProperty IsDragHandleProperty = DependencyProperty.RegisterAttached(
        "IsDragHandle",
        typeof(bool),
        typeof(FuseReorderList),
        new PropertyMetadata(false));

    public static void SetIsDragHandle(DependencyObject element, bool value) => element.SetValue(IsDragHandleProperty, value);
    public static bool GetIsDragHandle(DependencyObject element) => (bool)element.GetValue(IsDragHandleProperty);

    public FuseReorderList() => SetResourceReference(StyleProperty, "FuseReorderListStyle");

    internal static bool IsHandleSource(DependencyObject source)
    {
        // Walks up from the source itself, taking the visual parent for visuals and the logical
        // parent otherwise, such as for text runs; the first flagged element gives true, running
        // out of parents gives false.
        for (var current = source; current is not null; current = current is Visual or Visual3D
            ? VisualTreeHelper.GetParent(current)
            : LogicalTreeHelper.GetParent(current))
        {
            if (GetIsDragHandle(current))
            {
                return true;
            }
        }

        return false;
    }
}
