/*
 * Lays out a player bar's command controls. With adaptive layout on, MeasureOverride measures each
 * child without limits, turns it into a PlayerCommandMeasure from its attached properties, asks
 * PlayerBarLayoutPlanner for a plan, and re-measures children at their planned widths.
 * ArrangeOverride plans again for the final width and switches to a zero-gap plan when bounds,
 * overlaps or height fail. It then places each child by matching its CommandId to a planned
 * command. The measured array is state shared between the passes, so arrange works from whatever
 * the last measure pass collected. With adaptive layout off, both passes defer to Canvas.
 */
using System.Windows;
using System.Windows.Controls;

using FusePlayer.Services;

namespace FusePlayer.Controls;

/// <summary>
/// Measures live controls and arranges them with <see cref="PlayerBarLayoutPlanner"/>.
/// </summary>
public sealed class AdaptivePlayerCommandPanel : Canvas
{
    /// <summary>
    /// Off by default. While false, the panel behaves as a plain Canvas, and each measure pass
    /// clears CurrentPlan.
    /// </summary>
    public static readonly DependencyProperty UseAdaptiveLayoutProperty =
        DependencyProperty.Register(
            nameof(UseAdaptiveLayout), typeof(bool),
            typeof(AdaptivePlayerCommandPanel),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public bool UseAdaptiveLayout
    {
        get => (bool)GetValue(UseAdaptiveLayoutProperty);
        set => SetValue(UseAdaptiveLayoutProperty, value);
    }

    /// <summary>
    /// When true, collapsed children still take part in planning with a placeholder size instead of
    /// being skipped.
    /// </summary>
    public static readonly DependencyProperty ReserveCollapsedSlotsProperty =
        DependencyProperty.Register(
            nameof(ReserveCollapsedSlots), typeof(bool),
            typeof(AdaptivePlayerCommandPanel),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public bool ReserveCollapsedSlots
    {
        get => (bool)GetValue(ReserveCollapsedSlotsProperty);
        set => SetValue(ReserveCollapsedSlotsProperty, value);
    }

    /// <summary>
    /// Spacing passed to the planner, also used to sum the desired width when the available width
    /// is unbounded. Defaults to 4.
    /// </summary>
    public static readonly DependencyProperty CommandGapProperty =
        DependencyProperty.Register(
            nameof(CommandGap), typeof(double),
            typeof(AdaptivePlayerCommandPanel),
            new FrameworkPropertyMetadata(4d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double CommandGap
    {
        get => (double)GetValue(CommandGapProperty);
        set => SetValue(CommandGapProperty, value);
    }

    /// <summary>
    /// Key that joins a child to its planned command, compared ignoring case. Unlike the attached
    /// properties below, it has no AffectsParentMeasure flag, so changing it alone does not
    /// re-plan.
    /// </summary>
    public static readonly DependencyProperty CommandIdProperty =
        DependencyProperty.RegisterAttached(
            "CommandId", typeof(string), typeof(AdaptivePlayerCommandPanel),
            new FrameworkPropertyMetadata(string.Empty));
    /// <summary>
    /// This and the attached properties below feed the matching PlayerCommandMeasure fields, and
    /// each change invalidates the parent panel's measure.
    /// </summary>
    public static readonly DependencyProperty ZoneProperty =
        DependencyProperty.RegisterAttached(
            "Zone", typeof(PlayerCommandZone), typeof(AdaptivePlayerCommandPanel),
            new FrameworkPropertyMetadata(PlayerCommandZone.Left,
                FrameworkPropertyMetadataOptions.AffectsParentMeasure));
    public static readonly DependencyProperty FlexibleProperty =
        DependencyProperty.RegisterAttached(
            "Flexible", typeof(bool), typeof(AdaptivePlayerCommandPanel),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure));
    public static readonly DependencyProperty MeasureToContentProperty =
        DependencyProperty.RegisterAttached(
            "MeasureToContent", typeof(bool), typeof(AdaptivePlayerCommandPanel),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure));
    public static readonly DependencyProperty AnchorToCenterProperty =
        DependencyProperty.RegisterAttached(
            "AnchorToCenter", typeof(bool), typeof(AdaptivePlayerCommandPanel),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure));
    public static readonly DependencyProperty FillAvailableWidthProperty =
        DependencyProperty.RegisterAttached(
            "FillAvailableWidth", typeof(bool),
            typeof(AdaptivePlayerCommandPanel),
            new FrameworkPropertyMetadata(false,
                FrameworkPropertyMetadataOptions.AffectsParentMeasure));
    /// <summary>
    /// Raises the measured width of a non-flexible command. A flexible command only passes it to
    /// the planner as MinimumWidth.
    /// </summary>
    public static readonly DependencyProperty MinimumCommandWidthProperty =
        DependencyProperty.RegisterAttached(
            "MinimumCommandWidth", typeof(double),
            typeof(AdaptivePlayerCommandPanel),
            new FrameworkPropertyMetadata(0d,
                FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public static void SetCommandId(DependencyObject child, string value) =>
        child.SetValue(CommandIdProperty, value);
    public static string GetCommandId(DependencyObject child) =>
        (string)child.GetValue(CommandIdProperty);
    public static void SetZone(DependencyObject child, PlayerCommandZone value) =>
        child.SetValue(ZoneProperty, value);
    public static PlayerCommandZone GetZone(DependencyObject child) =>
        (PlayerCommandZone)child.GetValue(ZoneProperty);
    public static void SetFlexible(DependencyObject child, bool value) =>
        child.SetValue(FlexibleProperty, value);
    public static bool GetFlexible(DependencyObject child) =>
        (bool)child.GetValue(FlexibleProperty);
    public static void SetMeasureToContent(DependencyObject child, bool value) =>
        child.SetValue(MeasureToContentProperty, value);
    public static bool GetMeasureToContent(DependencyObject child) =>
        (bool)child.GetValue(MeasureToContentProperty);
    public static void SetAnchorToCenter(DependencyObject child, bool value) =>
        child.SetValue(AnchorToCenterProperty, value);
    public static bool GetAnchorToCenter(DependencyObject child) =>
        (bool)child.GetValue(AnchorToCenterProperty);
    public static void SetFillAvailableWidth(DependencyObject child, bool value) =>
        child.SetValue(FillAvailableWidthProperty, value);
    public static bool GetFillAvailableWidth(DependencyObject child) =>
        (bool)child.GetValue(FillAvailableWidthProperty);
    public static void SetMinimumCommandWidth(DependencyObject child, double value) =>
        child.SetValue(MinimumCommandWidthProperty, value);
    public static double GetMinimumCommandWidth(DependencyObject child) =>
        (double)child.GetValue(MinimumCommandWidthProperty);

    /// <summary>
    /// Width planned for in the last measure pass. Arrange compares it with the final width to
    /// decide whether slots need re-measuring.
    /// </summary>
    private double _measuredWidth;
    /// <summary>
    /// Fingerprint of the last committed arrangement, null before the first adaptive arrange.
    /// </summary>
    private string? _lastSignature;
    /// <summary>
    /// Commands collected by the last adaptive measure pass and reused by arrange; empty until
    /// then.
    /// </summary>
    private PlayerCommandMeasure[] _measured = [];

    /// <summary>
    /// Result of checking the gapped plan in the last arrange. It stays false after the zero-gap
    /// fallback is applied, and is true before any arrange.
    /// </summary>
    public bool ConstraintsSatisfied { get; private set; } = true;
    public PlayerBarLayoutPlan? CurrentPlan { get; private set; }

    /// <summary>
    /// Raised from arrange only when the layout signature differs from the previous one.
    /// </summary>
    public event EventHandler? LayoutCommitted;

    protected override Size MeasureOverride(Size availableSize)
    {
        if (!UseAdaptiveLayout)
        {
            CurrentPlan = null;
            return base.MeasureOverride(availableSize);
        }

        var measured = new List<PlayerCommandMeasure>();
        // Every child must be a FrameworkElement, because the foreach cast throws otherwise.
        foreach (FrameworkElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed && !ReserveCollapsedSlots)
                continue;

            // Measuring without limits gives the natural content size the planner starts from.
            child.Measure(new Size(double.PositiveInfinity,
                                   double.PositiveInfinity));
            double width = child.DesiredSize.Width;
            double height = child.DesiredSize.Height;
            double minWidth = GetMinimumCommandWidth(child);
            if (!GetFlexible(child)) width = Math.Max(width, minWidth);
            // A flexible command not sized to content asks for its full finite MaxWidth. For
            // example, desired 120 with MaxWidth 400 reports 400. With an infinite MaxWidth it
            // keeps its desired width.
            if (GetFlexible(child) && !GetMeasureToContent(child)
                && double.IsFinite(child.MaxWidth))
                width = child.MaxWidth;

            // A collapsed command keeps a reserved slot sized from its
            // explicit dimensions instead of its stale desired size.
            if (child.Visibility == Visibility.Collapsed)
            {
                // Without an explicit Width, the slot uses MinWidth but never less than 32, so
                // MinWidth 20 gives 32.
                width = double.IsFinite(child.Width)
                    ? child.Width
                    : Math.Max(child.MinWidth, 32d);
                height = double.IsFinite(child.Height) ? child.Height : 34d;
            }

            // FillAvailableWidth is forced false for collapsed placeholders, whatever the attached
            // value says.
            measured.Add(new PlayerCommandMeasure(
                GetCommandId(child), GetZone(child), width, Height: height,
                Flexible: GetFlexible(child), MinimumWidth: minWidth,
                AnchorToCenter: GetAnchorToCenter(child),
                FillAvailableWidth: child.Visibility != Visibility.Collapsed &&
                GetFillAvailableWidth(child)));
        }

        _measured = measured.ToArray();
        // With unbounded width, the panel asks for the sum of widths plus the gaps between them.
        // For example, 40, 40 and 200 with gap 4 give 280 + 2 × 4 = 288. Math.Max keeps the gap
        // term at 0 when there are no commands.
        double desired = double.IsFinite(availableSize.Width)
            ? availableSize.Width
            : _measured.Sum(command => command.Width) +
              Math.Max(0, _measured.Length - 1) * CommandGap;
        var plan = PlayerBarLayoutPlanner.Create(desired, _measured, CommandGap);

        // The second measure at planned widths makes each child's DesiredSize match its slot
        // before the panel reports its size.
        MeasureAllocatedSlots(plan);
        _measuredWidth = desired;
        // The reported height comes from the plan, not from the tallest child.
        return new Size(desired, plan.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (!UseAdaptiveLayout)
            return base.ArrangeOverride(finalSize);

        // Plans again because the final width can differ from the width planned during measure.
        var plan = PlayerBarLayoutPlanner.Create(finalSize.Width, _measured, CommandGap);
        // The height check allows 0.001 of rounding slack.
        ConstraintsSatisfied = plan.HasValidBounds && !plan.HasOverlaps &&
                               finalSize.Height + 0.001 >= plan.Height;
        // The fallback drops the gaps and is used as is, without being checked again.
        if (!ConstraintsSatisfied)
            plan = PlayerBarLayoutPlanner.Create(finalSize.Width, _measured, 0);

        // Children are re-measured only when the final width moved more than 0.001 from the
        // measured width, which keeps their desired sizes in step with the slots they are arranged
        // into.
        if (Math.Abs(_measuredWidth - finalSize.Width) > 0.001)
            MeasureAllocatedSlots(plan);

        // ToDictionary throws if two planned commands share an id ignoring case, so planned ids
        // must be distinct.
        var placements = plan.Commands
            .ToDictionary(command => command.Id, StringComparer.OrdinalIgnoreCase);
        // Centers the plan vertically: final height 48 and plan height 34 give top 7. The value is
        // clamped at 0 when the plan is taller.
        double top = Math.Max(0, (finalSize.Height - plan.Height) / 2);

        foreach (FrameworkElement child in InternalChildren)
        {
            string id = GetCommandId(child);
            // Children with no planned command, such as skipped collapsed ones, are arranged into
            // an empty rect at the origin.
            if (placements.TryGetValue(id, out var placement))
                child.Arrange(new Rect(placement.X, top + placement.Y,
                                       placement.Width, placement.Height));
            else
                child.Arrange(new Rect(0, 0, 0, 0));
        }

        CurrentPlan = plan;
        // The signature covers final size, density, center width and every command's position and
        // size, so any change in placement gives a new string.
        string signature = $"{finalSize}|{plan.Density}|{plan.CenterWidth}|" +
            string.Join(";", plan.Commands.Select(command =>
                $"{command.Id}:{command.X},{command.Y},{command.Width},{command.Height}"));
        // Comparing signatures stops repeated arranges with identical results from raising
        // LayoutCommitted again.
        if (_lastSignature != signature)
        {
            _lastSignature = signature;
            LayoutCommitted?.Invoke(this, EventArgs.Empty);
        }
        return finalSize;
    }

    /// <summary>
    /// Re-measures each child whose id is in the plan at its allocated width and unbounded height.
    /// Other children keep their previous measure, and duplicate planned ids make ToDictionary
    /// throw.
    /// </summary>
    private void MeasureAllocatedSlots(PlayerBarLayoutPlan plan)
    {
        var widths = plan.Commands.ToDictionary(
            command => command.Id, command => command.Width,
            StringComparer.OrdinalIgnoreCase);
        foreach (FrameworkElement child in InternalChildren)
        {
            if (widths.TryGetValue(GetCommandId(child), out double width))
                child.Measure(new Size(width, double.PositiveInfinity));
        }
    }
}
