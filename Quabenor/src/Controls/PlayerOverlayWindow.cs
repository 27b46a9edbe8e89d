/*
 * A Window subclass that opts out of SecondaryWindowService handling and takes the application's
 * Window style, with manual sizing and stretched content.
 */
using System.Windows;
using System.Windows.Controls;

namespace FusePlayer.Controls;

internal sealed class PlayerOverlayWindow : Window
{
    public PlayerOverlayWindow()
    {
        FusePlayer.Services.SecondaryWindowService.SetExempt(this, true);
        FusePlayer.Services.SecondaryWindowService.SetManaged(this, false);
        // Implicit styles match only the exact type, so the style keyed by Window is bound here as
        // a dynamic resource.
        SetResourceReference(FrameworkElement.StyleProperty, typeof(Window));
        SizeToContent = SizeToContent.Manual;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
    }
}
