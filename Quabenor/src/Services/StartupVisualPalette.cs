/*
 * Snapshots the current theme and Windows settings into an immutable set of colors, sizes, corner
 * shape, a motion flag and a logo image for startup visuals. Capture reads everything from the
 * running application on its dispatcher thread. It tints the logo with the startup arrow color,
 * which also becomes Accent, and rasterizes the logo at 256.
 */
using System.Windows;
using System.Windows.Media;
using FusePlayer.Models;

namespace FusePlayer.Services;

internal sealed record StartupVisualPalette(
    Color Background,
    Color Foreground,
    Color Accent,
    Color Hover,
    Color HoverForeground,
    Color Danger,
    Color DangerForeground,
    double CaptionHeight,
    CornerRadius Corner,
    bool ReducedMotion,
    ImageSource Icon)
{
    internal static StartupVisualPalette Capture()
    {
        // VerifyAccess throws when Capture is called off the application's dispatcher thread,
        // before any brush or resource is read.
        Application.Current.Dispatcher.VerifyAccess();
        var arrow = ThemeService.StartupArrowColor();
        var icon = FuseLogoArtwork.Rasterize(
            FuseLogoArtwork.Create(new SolidColorBrush(arrow)),
            256);
        // Only Background and Foreground switch to system colors under Windows high contrast;
        // ReducedMotion instead reflects whether the app's own HighContrast theme is selected.
        var systemHighContrast = SystemParameters.HighContrast;
        return new StartupVisualPalette(
            systemHighContrast ? SystemColors.WindowColor : ThemeService.Brush("VideoSurface").Color,
            systemHighContrast ? SystemColors.WindowTextColor : ThemeService.Brush("TextOnImage").Color,
            arrow,
            ThemeService.Brush("MenuItemHoverBackground").Color,
            ThemeService.Brush("ButtonSecondaryForeground").Color,
            ThemeService.Brush("ButtonDangerBackground").Color,
            ThemeService.Brush("ButtonDangerForeground").Color,
            (double)Application.Current.FindResource("FuseWindowTitleBarMinHeight"),
            (CornerRadius)Application.Current.FindResource("CornerShape003"),
            ThemeService.Current.Selected == FuseTheme.HighContrast,
            icon);
    }
}
