/*
 * Image that shows the logo as vector artwork built by FuseLogoArtwork.Create from the current
 * arrow brush. The artwork is built on Loaded and rebuilt when the brush changes afterwards; the
 * arrow opacity is applied to the drawing's third child group after every rebuild and on every
 * change of that property.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using FusePlayer.Services;

namespace FusePlayer.Controls;

/// <summary>Renders the Quabenor mark as a resolution-independent vector visual.</summary>
public sealed class FuseLogo : Image
{
    public static readonly DependencyProperty ArrowBrushProperty = DependencyProperty.Register(
        nameof(ArrowBrush),
        typeof(Brush),
        typeof(FuseLogo),
        new PropertyMetadata(null, static (owner, args) =>
        {
            // Before loading, the Loaded handler does the build, so earlier changes are skipped;
            // re-setting the same brush instance is ignored too.
            if (!ReferenceEquals(args.OldValue, args.NewValue) && ((FuseLogo)owner).IsLoaded)
            {
                ((FuseLogo)owner).UpdateSource();
            }
        }));

    /// <summary>
    /// Defaults to 1; values outside 0 to 1, NaN and infinities fail validation and are rejected by
    /// the property system.
    /// </summary>
    public static readonly DependencyProperty ArrowOpacityProperty = DependencyProperty.Register(
        nameof(ArrowOpacity),
        typeof(double),
        typeof(FuseLogo),
        new PropertyMetadata(1d, static (owner, _) => ((FuseLogo)owner).UpdateArrowOpacity()),
        static value => value is double opacity && double.IsFinite(opacity) && opacity >= 0 && opacity <= 1);

    public FuseLogo()
    {
        Stretch = Stretch.Uniform;
        // Clicks pass through the logo to whatever lies beneath it.
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
        // A resource reference, so a theme switch swaps the brush and the change callback rebuilds
        // the artwork.
        SetResourceReference(ArrowBrushProperty, "IconAccentBrush");
        Loaded += (_, _) => UpdateSource();
        AutomationProperties.SetName(this, "Quabenor");
    }

    public double ArrowOpacity
    {
        get => (double)GetValue(ArrowOpacityProperty);
        set => SetValue(ArrowOpacityProperty, value);
    }

    public Brush ArrowBrush
    {
        // Falls back to the themed accent brush while the property holds no value.
        get => (Brush)GetValue(ArrowBrushProperty) ?? ThemeService.Brush("IconAccentBrush");
        set => SetValue(ArrowBrushProperty, value);
    }

    private void UpdateSource()
    {
        Source = FuseLogoArtwork.Create(ArrowBrush);
        // A fresh drawing starts at full arrow opacity, so the current setting is reapplied.
        UpdateArrowOpacity();
    }

    private void UpdateArrowOpacity()
    {
        // Returns quietly until artwork exists, which covers opacity set before the control loads.
        if (Source is not DrawingImage image || image.Drawing is not DrawingGroup group || group.Children[2] is not DrawingGroup arrow)
        {
            return;
        }

        arrow.Opacity = ArrowOpacity;
    }
}
