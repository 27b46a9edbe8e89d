/*
 * Computes where each player bar command sits, from the bar width and each command's zone,
 * preferred and minimum width and height. Create first sanitizes the inputs. It then tries a
 * single row with the center strip centered and the left and right zones beside it, retrying at
 * smaller gaps, and stacks rows vertically if none fits. Fit grows or shrinks widths within a
 * budget, Wrap splits a group into rows, and the local Row appends to one shared placement list
 * that the returned plan carries.
 */
namespace FusePlayer.Services;

/// <summary>
/// Width is the preferred size, and only Flexible commands may shrink toward MinimumWidth.
/// FillAvailableWidth lets a flexible command take spare room where Fit is asked to fill, and
/// AnchorToCenter puts a side command against the center strip rather than the bar edge.
/// </summary>
public readonly record struct PlayerCommandMeasure(string Id, PlayerCommandZone Zone, double Width, double MinimumWidth, double Height = 34, bool Flexible = false, bool FillAvailableWidth = false, bool AnchorToCenter = false);

public static class PlayerBarLayoutPlanner
{
    public static PlayerBarLayoutPlan Create(double width, IReadOnlyList<PlayerCommandMeasure> commands, double requestedGap = 4)
    {
        width = double.IsFinite(width) ? Math.Max(0, width) : 0;
        // A zero, negative or non-finite width, or no commands at all, yields an empty plan with
        // no placements.
        if (width <= 0 || commands.Count == 0) return new(width, 0, "Empty", 0, width / 2, 0, []);
        // The gap is kept between 0 and 24, with 4 used when the request is not finite; compactGap
        // is the fallback and is at most 2.
        double gap = Math.Clamp(double.IsFinite(requestedGap) ? requestedGap : 4, 0, 24);
        double compactGap = Math.Min(gap, 2);
        // Each width is clamped into 0..width, and the minimum may not exceed the clamped
        // preferred width, so shrinking never widens a command; heights are floored at 0.
        var sized = commands.Select(command => command with { Width = Math.Clamp(double.IsFinite(command.Width) ? command.Width : 0, 0, width), MinimumWidth = Math.Clamp(double.IsFinite(command.MinimumWidth) ? command.MinimumWidth : 0, 0, Math.Min(width, double.IsFinite(command.Width) ? Math.Max(0, command.Width) : 0)), Height = Math.Max(0, double.IsFinite(command.Height) ? command.Height : 0) }).ToArray();
        var center = sized.Where(c => c.Zone == PlayerCommandZone.Center).ToArray();
        var left = sized.Where(c => c.Zone == PlayerCommandZone.Left).ToArray();
        var right = sized.Where(c => c.Zone == PlayerCommandZone.Right).ToArray();
        var nearLeft = left.Where(c => c.AnchorToCenter).ToArray();
        var nearRight = right.Where(c => c.AnchorToCenter).ToArray();
        var placements = new List<PlayerCommandPlacement>();

        bool Pinned(double candidateGap)
        {
            // The center strip must fit, and each side zone at its minimum width must fit in half
            // the leftover width less one gap; for example, width 400, center extent 100 and gap 4
            // give each side 146.
            var mid = Fit(center, width, candidateGap); double required = Extent(mid, candidateGap); double side = (width - required) / 2 - candidateGap;
            return required <= width && Minimum(left, candidateGap) <= side && Minimum(right, candidateGap) <= side;
        }
        void Place(PlayerCommandMeasure[] group, double[] widths, double innerEdge, bool rightSide, double height)
        {
            // Outer widgets sit at the bar's outer edge. Those marked for anchoring sit next to the center strip instead.
            var items = group.Zip(widths, (command, size) => (command, size)).ToArray();
            // Place reads the captured gap, so it must run only after gap has been settled below.
            var outer = items.Where(item => !item.command.AnchorToCenter).ToArray();
            var anchored = items.Where(item => item.command.AnchorToCenter).ToArray();
            double[] outerWidths = outer.Select(item=>item.size).ToArray(), anchoredWidths=anchored.Select(item=>item.size).ToArray();
            Row(outer.Select(item=>item.command).ToArray(), outerWidths, rightSide ? width - Extent(outerWidths, gap) : 0, 0, height, gap);
            Row(anchored.Select(item=>item.command).ToArray(), anchoredWidths, rightSide ? innerEdge : innerEdge - Extent(anchoredWidths, gap), 0, height, gap);
        }
        // Commands go left to right from x with the given spacing and are centered vertically in
        // the row; only the recorded x is clamped at zero, not the running position.
        void Row(PlayerCommandMeasure[] group, double[] widths, double x, double top, double height, double spacing)
        { for (int index = 0; index < group.Length; index++) { var command = group[index]; placements.Add(new(command.Id, command.Zone, Math.Max(0, x), top + (height - command.Height) / 2, widths[index], command.Height)); x += widths[index] + spacing; } }

        bool compactNormal = false;
        // The requested gap is tried first, then the compact gap, then no gap, and the first that
        // fits becomes gap.
        if (Pinned(gap)) compactNormal = true;
        else if (Pinned(compactGap)) { compactNormal = true; gap = compactGap; }
        else if (Pinned(0)) { compactNormal = true; gap = 0; }
        if (compactNormal)
        {
            var mid = Fit(center, width, gap); double midRequired = Extent(mid, gap);
            double side = Math.Max(0, (width - midRequired) / 2 - gap);
            // Side zones are fitted with fill enabled, so flexible fill commands grow into the
            // spare side width.
            double[] leftWidths = Fit(left, side, gap, true), rightWidths = Fit(right, side, gap, true);
            double rowHeight = RowHeight(sized);
            Place(left, leftWidths, (width - midRequired) / 2 - gap, false, rowHeight);
            Row(center, mid, (width - midRequired) / 2, 0, rowHeight, gap);
            Place(right, rightWidths, (width + midRequired) / 2 + gap, true, rowHeight);
            // The label compares with the raw requestedGap, so a clamped or replaced gap reports
            // Compact even on the first try.
            return new(width, rowHeight, gap == requestedGap ? "Normal" : "Compact", gap, width / 2, midRequired, placements);
        }

        // Normal mode has failed even at zero gap.
        gap = compactGap; double y = 0, requiredWidth = 0;
        // Stacked mode uses the compact gap and builds rows top down, with y advancing by each row
        // height plus 4.
        var centerOnly = Fit(center, width, gap);
        double centerOnlyWidth = Extent(centerOnly, gap);
        double sideBudget = Math.Max(0, (width - centerOnlyWidth) / 2 - gap);
        // Center and anchored side commands share one row when the center fits and both anchored
        // groups fit their budgets; the last clause avoids building an empty row.
        if (centerOnlyWidth <= width && Minimum(nearLeft, gap) <= sideBudget && Minimum(nearRight, gap) <= sideBudget && center.Length + nearLeft.Length + nearRight.Length > 0)
        {
            double[] leftWidths = Fit(nearLeft, sideBudget, gap), rightWidths = Fit(nearRight, sideBudget, gap);
            double mixed = RowHeight([.. nearLeft, .. center, .. nearRight]);
            Row(nearLeft, leftWidths, (width - centerOnlyWidth) / 2 - gap - Extent(leftWidths, gap), y, mixed, gap);
            Row(center, centerOnly, (width - centerOnlyWidth) / 2, y, mixed, gap);
            Row(nearRight, rightWidths, (width + centerOnlyWidth) / 2 + gap, y, mixed, gap);
            requiredWidth = centerOnlyWidth;
            y += mixed + 4;
        }
        else
        {
            // Otherwise the center commands wrap into centered rows, followed by the anchored side
            // commands wrapped together and also centered.
            foreach (var row in Wrap(center, width, gap))
            {
                var w = Fit(row, width, gap); var rowWidth = Extent(w, gap); requiredWidth = Math.Max(requiredWidth, rowWidth);
                double h = RowHeight(row); Row(row, w, (width - rowWidth) / 2, y, h, gap); y += h + 4;
            }
            foreach (var row in Wrap([.. nearLeft, .. nearRight], width, gap))
            { var w = Fit(row, width, gap); double h = RowHeight(row); Row(row, w, (width - Extent(w, gap)) / 2, y, h, gap); y += h + 4; }
        }

        // Only the outer side commands remain, because the anchored ones were placed above.
        left = left.Where(c => !c.AnchorToCenter).ToArray(); right = right.Where(c => !c.AnchorToCenter).ToArray();
        var paired = left.Concat(right).ToArray();
        if (paired.Length > 0 && Minimum(paired, gap) <= width)
        {
            // Widths are fitted as one group, so spare width is shared across both zones, then
            // split back by the left count; left starts at 0 and right ends at the bar edge.
            double[] pairedWidths = Fit(paired, width, gap, true); double[] l = pairedWidths[..left.Length], r = pairedWidths[left.Length..];
            double sideMixed = RowHeight(paired);
            Row(left, l, 0, y, sideMixed, gap); Row(right, r, width - Extent(r, gap), y, sideMixed, gap); y += sideMixed + 4;
        }
        else
        {
            // When the two zones do not fit together, each wraps on its own, and the first
            // command's zone decides whether a row sits flush left or right.
            foreach (var zone in new[] { left, right })
            foreach (var row in Wrap(zone, width, gap))
            { var w = Fit(row, width, gap, true); double h = RowHeight(row); double x = row[0].Zone == PlayerCommandZone.Right ? width - Extent(w, gap) : 0; Row(row, w, x, y, h, gap); y += h + 4; }
        }
        // The height drops the trailing 4 of row spacing, and requiredWidth is the widest center
        // row, or 0 when no center row was built.
        return new(width, Math.Max(0, y - 4), "Stacked", gap, width / 2, requiredWidth, placements);
    }

    /// <summary>
    /// Rows are at least 34 tall, and an empty row is 0.
    /// </summary>
    private static double RowHeight(PlayerCommandMeasure[] row) => row.Length == 0 ? 0 : Math.Max(34, row.Max(command => command.Height));
    private static double Extent(double[] widths, double gap) => widths.Sum() + Math.Max(0, widths.Length - 1) * gap;
    /// <summary>
    /// Flexible commands count at MinimumWidth and fixed ones at full Width, plus one gap between
    /// each pair.
    /// </summary>
    private static double Minimum(PlayerCommandMeasure[] items, double gap) => items.Sum(command => command.Flexible ? command.MinimumWidth : command.Width) + Math.Max(0, items.Length - 1) * gap;

    private static double[] Fit(PlayerCommandMeasure[] items, double budget, double gap, bool fillAvailable = false)
    {
        var result = items.Select(command => command.Width).ToArray();
        if (fillAvailable)
        {
            int[] eligible = Enumerable.Range(0, items.Length).Where(index => items[index] is { Flexible: true, FillAvailableWidth: true }).ToArray();
            double extra = Math.Max(0, budget - Extent(result, gap));
            // Spare budget is split evenly among the commands that are both Flexible and
            // FillAvailableWidth.
            if (eligible.Length > 0 && extra > 0) foreach (int index in eligible) result[index] += extra / eligible.Length;
        }
        double room = items.Select((command, index) => command.Flexible ? result[index] - command.MinimumWidth : 0).Sum(), overflow = Math.Max(0, Extent(result, gap) - budget);
        // Flexible commands shrink in proportion to their room above minimum. For example, two of
        // width 100, minimum 40, gap 4 and budget 150 give extent 204, overflow 54, room 120 and
        // factor 0.55, so each becomes 73 and the extent is 150. If the overflow exceeds the room,
        // they stop at their minimum and the result stays over budget, while fixed commands never
        // shrink.
        if (room > 0) for (int index = 0; index < items.Length; index++) if (items[index].Flexible) result[index] = items[index].MinimumWidth + (result[index] - items[index].MinimumWidth) * Math.Max(0, 1 - overflow / room);
        return result;
    }

    private static IEnumerable<PlayerCommandMeasure[]> Wrap(PlayerCommandMeasure[] items, double width, double gap)
    {
        var row = new List<PlayerCommandMeasure>();
        foreach (var command in items)
        {
            // A new row starts when adding the command would push the row's minimum width past the
            // limit, and a lone command always gets a row even when it is wider than the limit.
            if (row.Count > 0 && Minimum([.. row, command], gap) > width) { yield return row.ToArray(); row.Clear(); }
            row.Add(command);
        }
        if (row.Count > 0) yield return row.ToArray();
    }
}
