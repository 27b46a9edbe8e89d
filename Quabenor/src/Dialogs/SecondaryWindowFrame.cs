using System.Windows;
using System.Windows.Controls;

namespace FusePlayer.Dialogs;

/// <summary>
/// Dresses a secondary window built in code: the theme's dialog background and text colours, the
/// content given (often still empty, filled by the caller afterwards), centred on its owner and
/// kept out of the taskbar.
/// </summary>
internal static class SecondaryWindowFrame
{
    internal static void Attach(Window window, FrameworkElement content)
    {
        window.SetResourceReference(Control.BackgroundProperty, "BackgroundSecondary");
        window.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
        window.ShowInTaskbar = false;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        window.Content = content;
    }
}
