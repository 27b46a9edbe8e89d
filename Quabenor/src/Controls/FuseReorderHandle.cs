/*
 * Fixed-size grip for a reorder list row; flagging itself with the attached IsDragHandle property
 * is what lets FuseReorderList.IsHandleSource recognise presses on it or on its glyph.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FusePlayer.Services;

namespace FusePlayer.Controls;

/// <summary>Ordinary drag affordance for a FuseReorderList row.</summary>
public sealed class FuseReorderHandle : Border
{
    public FuseReorderHandle()
    {
        Width = 28;
        Height = 34;
        VerticalAlignment = VerticalAlignment.Center;
        // A transparent background, unlike none, makes the whole box hit-testable rather than only
        // the glyph.
        Background = Brushes.Transparent;
        Cursor = Cursors.Arrow;
        ToolTip = LocalizationService.Get("Maintenir et déplacer");
        FuseReorderList.SetIsDragHandle(this, true);
        var glyph = new TextBlock
        {
            Text = "⋮⋮",
            FontSize = 18,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        glyph.SetResourceReference(TextBlock.ForegroundProperty, "IconAccentBrush");
        Child = glyph;
    }
}
