/*
 * Lays out the player's bottom bar. A Grid measures its children normally, then finds the tallest
 * command content among the visible children. It then reserves extra height for a progress area
 * and padding. PlayerBarDimensions supplies fixed row, column and inset sizes, and each getter
 * returns a new value. The three dependency properties re-run measure when they change.
 * RequiredContentHeight and CommandHeight hold the figures from the latest measure pass.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace FusePlayer.Controls;

public static class PlayerBarDimensions
{
    public static GridLength ProgressRowHeight => new(16);
    public static GridLength VolumePercentColumn => GridLength.Auto;
    public static GridLength VolumeLabelGapColumn => new(4);
    public static Thickness HorizontalInset => new(8, 0, 8, 0);
}

/// <summary>
/// Owns an independently centered progress area and lets the command group
/// grow vertically only when its own adaptive layout requests extra height.
/// </summary>
public sealed class PlayerBottomBarLayoutPanel : Grid
{
    /// <summary>
    /// CenterOffset only has to be finite. The other two properties must also be non-negative.
    /// Setting an invalid value throws instead of reaching measure.
    /// </summary>
    public static readonly DependencyProperty CenterOffsetProperty =
        DependencyProperty.Register(
            nameof(CenterOffset),
            typeof(double),
            typeof(PlayerBottomBarLayoutPanel),
            new FrameworkPropertyMetadata(
                0.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure),
            static value => double.IsFinite((double)value));

    public static readonly DependencyProperty ProgressAreaHeightProperty =
        DependencyProperty.Register(
            nameof(ProgressAreaHeight),
            typeof(double),
            typeof(PlayerBottomBarLayoutPanel),
            new FrameworkPropertyMetadata(
                16.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure),
            static value => double.IsFinite((double)value) && (double)value >= 0.0);

    public static readonly DependencyProperty VerticalContentPaddingProperty =
        DependencyProperty.Register(
            nameof(VerticalContentPadding),
            typeof(double),
            typeof(PlayerBottomBarLayoutPanel),
            new FrameworkPropertyMetadata(
                4.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure),
            static value => double.IsFinite((double)value) && (double)value >= 0.0);

    public double CenterOffset
    {
        get => (double)GetValue(CenterOffsetProperty);
        set => SetValue(CenterOffsetProperty, value);
    }

    public double ProgressAreaHeight
    {
        get => (double)GetValue(ProgressAreaHeightProperty);
        set => SetValue(ProgressAreaHeightProperty, value);
    }

    public double VerticalContentPadding
    {
        get => (double)GetValue(VerticalContentPaddingProperty);
        set => SetValue(VerticalContentPaddingProperty, value);
    }

    /// <summary>
    /// Set only in MeasureOverride, so these read 0 until the panel has been measured once.
    /// </summary>
    internal double RequiredContentHeight { get; private set; }
    internal double CommandHeight { get; private set; }

    protected override Size MeasureOverride(Size constraint)
    {
        Size measured = base.MeasureOverride(constraint);
        double commandHeight = 0.0;

        foreach (UIElement child in Children)
        {
            if (child.Visibility == Visibility.Collapsed)
                continue;

            // An adaptive command panel counts with its own desired height, and its children are
            // not inspected.
            if (child is AdaptivePlayerCommandPanel adaptive && adaptive.UseAdaptiveLayout)
            {
                commandHeight = Math.Max(commandHeight, adaptive.DesiredSize.Height);
                continue;
            }

            // A Canvas reports no desired size of its own, so its visible children are measured
            // one by one.
            if (child is Canvas canvas)
            {
                foreach (UIElement command in canvas.Children)
                {
                    if (command.Visibility != Visibility.Collapsed)
                        commandHeight = Math.Max(commandHeight, command.DesiredSize.Height);
                }

                continue;
            }

            commandHeight = Math.Max(commandHeight, child.DesiredSize.Height);
        }

        CommandHeight = commandHeight;
        // Adds twice the padding plus the larger of CenterOffset and ProgressAreaHeight minus
        // CenterOffset. With commands 32 high and the defaults (padding 4, height 16, offset 0)
        // this gives 32 + 2 × (4 + 16) = 72. With offset 8 it gives 32 + 2 × (4 + 8) = 56.
        RequiredContentHeight = commandHeight
            + 2.0 * (VerticalContentPadding + Math.Max(
                CenterOffset,
                ProgressAreaHeight - CenterOffset));

        // Width follows the Grid's own measure; height grows only when the reserved content needs
        // more.
        return new Size(
            measured.Width,
            Math.Max(measured.Height, RequiredContentHeight));
    }
}
