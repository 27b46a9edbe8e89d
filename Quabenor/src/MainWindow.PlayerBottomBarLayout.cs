/*
 * Computes where the player's bottom-bar items sit horizontally. Each item's preferred center is
 * stored as a 0..1 fraction of the bar width in a preset's HorizontalPositions, and those
 * fractions are turned into pixel centers. Seeding fills missing fractions from measured on-screen
 * positions or an even spread. Packing converts the fractions into non-overlapping centers and
 * writes them back. It first tries a left/middle/right region layout and otherwise pushes
 * neighbours apart from an anchor or from the edges; an optional center-locked item is pinned to
 * the guide center afterwards. All routines read item widths through
 * GetBottomBarLayoutElementWidth and keep centers inside the bar with ClampBottomBarLayoutCenter,
 * and their behaviour changes while the layout editor or preview is active.
 */
using FusePlayer.Controls;
using FusePlayer.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace FusePlayer
{
    public partial class MainWindow
    {
        /// <summary>
        /// Fills in a fraction for every id that has none and leaves existing entries untouched. By
        /// default it then packs all positions so the new and old entries do not overlap.
        /// </summary>
        private void SeedContinuousBottomBarPositions(BottomBarLayoutPresetData preset, bool packPositions = true)
        {
            var ids = EnumerateBottomBarLayoutIds(preset).ToArray();
            // Prefers the layout grid's width and falls back to the controls grid when the layout
            // grid has not been measured; the floor of 1 keeps the later division finite.
            double width = Math.Max(1, BottomBarCustomLayoutGrid.ActualWidth > 0
                ? BottomBarCustomLayoutGrid.ActualWidth
                : ControlsContentGrid.ActualWidth);
            for (int i = 0; i < ids.Length; i++)
            {
                string id = ids[i];
                if (preset.HorizontalPositions.ContainsKey(id)) continue;
                // Even spread used when an item cannot be measured: with three ids, indexes 0, 1
                // and 2 get 0.25, 0.5 and 0.75.
                double fallback = (i + 1d) / (ids.Length + 1d);
                if (_bottomBarLayoutElements.TryGetValue(id, out var element)
                    && element.IsVisible
                    && element.ActualWidth > 0)
                {
                    // A visible, measured item keeps where it currently appears: its left edge in
                    // grid coordinates plus half its width, divided by the bar width. For example,
                    // left 300 and width 40 in a 1000-wide bar gives 0.32. TranslatePoint throws
                    // InvalidOperationException when the two elements share no visual ancestor,
                    // which drops the item to the fallback.
                    try
                    {
                        double left = element.TranslatePoint(
                            new Point(0, 0),
                            BottomBarCustomLayoutGrid).X;
                        preset.HorizontalPositions[id] = Math.Clamp(
                            (left + element.ActualWidth / 2d) / width,
                            0,
                            1);
                        continue;
                    }
                    catch (InvalidOperationException)
                    {
                        // Fall through to the stable order-based seed.
                    }
                }
                preset.HorizontalPositions[id] = fallback;
            }
            // Packing rewrites every stored fraction, not just the newly seeded ones, so passing
            // false leaves existing entries exactly as they were.
            if (packPositions)
            {
                PackAndPersistBottomBarPositions(preset, width);
            }
        }

        /// <summary>
        /// Converts the preset into packed pixel centers, pins the center-locked item, and stores
        /// each result back as a fraction of the width clamped to 0..1. anchorId is passed through
        /// so a dragged item stays in place.
        /// </summary>
        private void PackAndPersistBottomBarPositions(
            BottomBarLayoutPresetData preset,
            double width,
            string? anchorId = null)
        {
            var centers = CalculatePackedBottomBarCenters(preset, width, anchorId);
            // Locking runs after packing, so the pinned item and its pushed neighbours are what
            // gets persisted.
            ApplyCenterLockedBottomBarItem(centers, preset, width);
            foreach (var (id, center) in centers)
            {
                preset.HorizontalPositions[id] = Math.Clamp(
                    center / Math.Max(1, width),
                    0,
                    1);
            }
        }

        /// <summary>
        /// Returns the pixel center for a center-locked item. This is the middle of the vertical
        /// guides mapped into the free-layout canvas when the guides are measured, otherwise half
        /// the width, then clamped so the item stays within the bar.
        /// </summary>
        private double GetCenterLockedBottomBarTarget(string id, double width)
        {
            width = Math.Max(1, width);
            double target = width / 2d;
            try
            {
                double guideWidth = BottomBarLayoutVerticalGuides.ActualWidth;
                if (guideWidth > 0)
                {
                    // Only a finite mapped value replaces the default, so a NaN or infinite
                    // translation leaves width / 2.
                    double guideCenter = BottomBarLayoutVerticalGuides
                        .TranslatePoint(
                            new Point(guideWidth / 2d, 0),
                            BottomBarFreeLayoutCanvas)
                        .X;
                    if (double.IsFinite(guideCenter))
                    {
                        target = guideCenter;
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // Keep the mathematical center if the template is not fully measured.
            }

            return ClampBottomBarLayoutCenter(id, target, width);
        }

        /// <summary>
        /// Moves only the locked item onto its target without pushing its neighbours. Ids are
        /// matched ignoring case, and a blank lock or a missing id leaves the list unchanged.
        /// </summary>
        private void KeepCenterLockedBottomBarItemFixed(
            List<(string Id, double Center)> positions,
            BottomBarLayoutPresetData preset,
            double width)
        {
            var lockedId = preset.CenterLockedItemId;
            if (string.IsNullOrWhiteSpace(lockedId)) return;
            int lockedIndex = positions.FindIndex(item =>
                string.Equals(item.Id, lockedId, StringComparison.OrdinalIgnoreCase));
            if (lockedIndex >= 0)
            {
                positions[lockedIndex] = (
                    positions[lockedIndex].Id,
                    GetCenterLockedBottomBarTarget(lockedId, width));
            }
        }

        /// <summary>
        /// Pins the locked item to its target and pushes the items on each side outward so none
        /// overlaps it, then replaces the list's contents with the result sorted by center. Nothing
        /// changes when no lock is set, the list is empty, or the locked id is absent.
        /// </summary>
        private void ApplyCenterLockedBottomBarItem(
            List<(string Id, double Center)> positions,
            BottomBarLayoutPresetData preset,
            double width)
        {
            var lockedId = preset.CenterLockedItemId;
            if (string.IsNullOrWhiteSpace(lockedId) || positions.Count == 0) return;

            var ordered = positions.OrderBy(item => item.Center).ToList();
            int lockedIndex = ordered.FindIndex(item =>
                string.Equals(item.Id, lockedId, StringComparison.OrdinalIgnoreCase));
            if (lockedIndex < 0) return;

            width = Math.Max(1, width);
            // Widths are capped at the bar width so a single oversized item cannot dominate the
            // sums.
            var widths = ordered.Select(item => Math.Min(width, GetBottomBarLayoutElementWidth(item.Id))).ToArray();
            int itemSpacing = Math.Clamp(preset.Spacing, 0, 24);
            // The gap is the preset spacing, clamped to 0..24, unless the bar is too narrow. With
            // width 1000, three items 100 wide and spacing 8, the leftover space per gap is 350,
            // so the gap stays 8; at width 310 it falls to 5.
            double availableSpacing = ordered.Count > 1
                ? Math.Max(0, (width - widths.Sum()) / (ordered.Count - 1d))
                : itemSpacing;
            double gap = Math.Min(itemSpacing, availableSpacing);
            var packed = ordered.Select(item => item.Center).ToArray();
            packed[lockedIndex] = GetCenterLockedBottomBarTarget(lockedId, width);

            // Walking left from the lock, each item may move left but never right. With the lock
            // at 500, widths 100 and gap 8, the left neighbour's center is at most 392.
            for (int i = lockedIndex - 1; i >= 0; i--)
            {
                double maximum = packed[i + 1] - widths[i + 1] / 2d - gap - widths[i] / 2d;
                packed[i] = Math.Min(packed[i], maximum);
            }

            // The mirror pass to the right only raises centers, keeping each item at least one gap
            // clear of its left neighbour.
            for (int i = lockedIndex + 1; i < packed.Length; i++)
            {
                double minimum = packed[i - 1] + widths[i - 1] / 2d + gap + widths[i] / 2d;
                packed[i] = Math.Max(packed[i], minimum);
            }

            // If the left side was pushed past the bar's left edge, the whole left side slides
            // right as one block by the overshoot; the locked item and the right side do not move.
            if (lockedIndex > 0 && packed[0] < widths[0] / 2d)
            {
                double shift = widths[0] / 2d - packed[0];
                for (int i = 0; i < lockedIndex; i++)
                {
                    packed[i] += shift;
                }
            }

            // The same applies on the right: the block right of the lock slides left by however
            // far its last item passes the right edge.
            if (lockedIndex < packed.Length - 1 && packed[^1] > width - widths[^1] / 2d)
            {
                double shift = width - widths[^1] / 2d - packed[^1];
                for (int i = lockedIndex + 1; i < packed.Length; i++)
                {
                    packed[i] += shift;
                }
            }

            // The list is rebuilt in center order, so callers can see a different item order when
            // the pin changed relative positions.
            positions.Clear();
            for (int i = 0; i < ordered.Count; i++)
            {
                positions.Add((ordered[i].Id, packed[i]));
            }
        }

        /// <summary>
        /// Separates overlapping items at runtime, outside the editor. Items are pushed apart from
        /// an anchor using the full preset spacing, never compressed, and each result is then
        /// clamped into the bar. Skipped while editing or when there are fewer than two items.
        /// </summary>
        private void ResolveRuntimeBottomBarOverlaps(
            List<(string Id, double Center)> positions,
            BottomBarLayoutPresetData preset,
            double width)
        {
            if (IsBottomBarLayoutEditing || positions.Count < 2) return;

            width = Math.Max(1, width);
            var ordered = positions.OrderBy(item => item.Center).ToArray();
            var centers = ordered.Select(item => item.Center).ToArray();
            var widths = ordered
                .Select(item => Math.Min(width, GetBottomBarLayoutElementWidth(item.Id)))
                .ToArray();
            int preferredSpacing = Math.Clamp(preset.Spacing, 0, 24);

            // The anchor is the center-locked item when it is in the list, otherwise the item
            // whose center is closest to the bar's middle. Ties go to the earlier item in center
            // order, since OrderBy is stable.
            int anchorIndex = !string.IsNullOrWhiteSpace(preset.CenterLockedItemId)
                ? Array.FindIndex(ordered, item => string.Equals(
                    item.Id,
                    preset.CenterLockedItemId,
                    StringComparison.OrdinalIgnoreCase))
                : -1;
            if (anchorIndex < 0)
            {
                anchorIndex = Enumerable.Range(0, ordered.Length)
                    .OrderBy(index => Math.Abs(centers[index] - width / 2d))
                    .First();
            }

            // The anchor stays put; items left of it only move left and items right of it only
            // move right, until each is one spacing clear of its neighbour.
            for (int i = anchorIndex - 1; i >= 0; i--)
            {
                double maximum = centers[i + 1]
                    - widths[i + 1] / 2d
                    - preferredSpacing
                    - widths[i] / 2d;
                centers[i] = Math.Min(centers[i], maximum);
            }
            for (int i = anchorIndex + 1; i < centers.Length; i++)
            {
                double minimum = centers[i - 1]
                    + widths[i - 1] / 2d
                    + preferredSpacing
                    + widths[i] / 2d;
                centers[i] = Math.Max(centers[i], minimum);
            }

            // Clamping is applied last, so at the bar's edges it takes precedence over the spacing
            // set by the passes above.
            positions.Clear();
            for (int i = 0; i < ordered.Length; i++)
            {
                positions.Add((
                    ordered[i].Id,
                    ClampBottomBarLayoutCenter(ordered[i].Id, centers[i], width)));
            }
        }

        /// <summary>
        /// Returns the width used for layout maths, avoiding a collapsed live element where a
        /// configured size exists. Volume depends on the control style and the title uses its
        /// effective configured width. Other ids use the measured width, then an explicit Width,
        /// then a default of 34.
        /// </summary>
        private double GetBottomBarLayoutElementWidth(string id)
        {
            if (string.Equals(id, "volume", StringComparison.OrdinalIgnoreCase))
            {
                // In preview, volume always reserves space (150 for style 3, otherwise 100), so it
                // can be placed even when the live style gives it zero width.
                if (_bottomBarLayoutPreviewActive)
                {
                    return _volumeControlStyle == 3 ? 150 : 100;
                }
                // Outside preview, styles other than 0 and 3 give volume zero width, so it takes
                // no room in packing.
                return _volumeControlStyle switch
                {
                    0 => 100,
                    3 => 150,
                    _ => 0
                };
            }
            // Measure the title against its real configured size. The editor can
            // temporarily collapse the hidden live title element, and packing or
            // tooltip creation must not make the player title briefly disappear.
            if (string.Equals(id, "title", StringComparison.OrdinalIgnoreCase)
                && double.IsFinite(_effectiveBottomBarTitleWidth))
            {
                return _effectiveBottomBarTitleWidth;
            }
            // Ids with no registered element are treated as 34 wide.
            if (!_bottomBarLayoutElements.TryGetValue(id, out var element)) return 34;
            // Values of 1 or less are treated as unmeasured rather than as real widths.
            if (element.ActualWidth > 1) return element.ActualWidth;
            if (!double.IsNaN(element.Width) && element.Width > 1) return element.Width;
            // Last resort for the title: the applied layout's TitleWidth, or 230 when there is
            // none, held to 80..800.
            return string.Equals(id, "title", StringComparison.OrdinalIgnoreCase)
                ? System.Math.Clamp(_appliedBottomBarLayout?.TitleWidth ?? 230, 80, 800)
                : 34;
        }

        /// <summary>
        /// Keeps an item's center far enough from both edges that the whole item stays inside
        /// availableWidth; width 400 and an item 100 wide allow centers from 50 to 350. An item as
        /// wide as the bar or wider is pinned to the middle.
        /// </summary>
        private double ClampBottomBarLayoutCenter(
            string id,
            double requestedCenter,
            double availableWidth)
        {
            availableWidth = Math.Max(1, availableWidth);
            double halfWidth = Math.Min(
                availableWidth,
                GetBottomBarLayoutElementWidth(id)) / 2d;
            return Math.Clamp(
                requestedCenter,
                halfWidth,
                availableWidth - halfWidth);
        }

        /// <summary>
        /// Turns stored fractions into non-overlapping pixel centers for the visible items,
        /// returned in left-to-right order. When anchorId is found among them, the anchor is kept
        /// near its desired center and the others are pushed. Otherwise region packing is used,
        /// with edge-bounded push passes as a fallback when the regions cannot fit.
        /// </summary>
        private List<(string Id, double Center)> CalculatePackedBottomBarCenters(
            BottomBarLayoutPresetData preset,
            double width,
            string? anchorId = null)
        {
            width = Math.Max(1, width);
            // During a non-free drag with an anchor, items are ordered by their drag-start X, so
            // the dragged item's changing fraction does not reorder its neighbours mid-drag.
            bool keepDragOrder = !string.IsNullOrWhiteSpace(anchorId)
                && _bottomBarLayoutPreviewActive
                && _bottomBarLayoutDragActive
                && !_bottomBarLayoutFreeDragMode;
            // Only elements that exist and are Visible take part; missing fractions sort as 0.5.
            var ids = EnumerateBottomBarLayoutIds(preset)
                .Where(id => _bottomBarLayoutElements.TryGetValue(id, out var element)
                             && element.Visibility == Visibility.Visible)
                .OrderBy(id => keepDragOrder
                               && _bottomBarLayoutDragStartPositions.TryGetValue(id, out var dragStart)
                               ? dragStart.X
                               : preset.HorizontalPositions.TryGetValue(id, out var p) ? p : 0.5)
                .ToArray();
            // No visible items yields an empty list, which callers iterate without effect.
            if (ids.Length == 0) return new();

            var widths = ids.Select(id => Math.Min(width, GetBottomBarLayoutElementWidth(id))).ToArray();
            int preferredSpacing = Math.Clamp(preset.Spacing, 0, 24);
            // Horizontal position is merely a preferred order. It must never move
            // an item over its neighbours: an along-order compression keeps the
            // player buttons visually grouped on a narrow window.
            double naturalSpacing = ids.Length > 1
                ? Math.Max(0, (width - widths.Sum()) / (ids.Length - 1d))
                : preferredSpacing;
            // The preset spacing is reduced only when the items would not otherwise fit; three
            // items 100 wide in a 300-wide bar get zero spacing.
            double spacing = Math.Min(preferredSpacing, naturalSpacing);
            // Desired centers are the fraction times the width, already clamped per item. Missing
            // fractions use the same even spread as seeding, based on the filtered count.
            var desired = ids.Select((id, index) =>
                ClampBottomBarLayoutCenter(
                    id,
                    (preset.HorizontalPositions.TryGetValue(id, out var p)
                        ? p
                        : (index + 1d) / (ids.Length + 1d)) * width,
                    width)).ToArray();
            var centers = new double[ids.Length];
            int anchorIndex = string.IsNullOrWhiteSpace(anchorId)
                ? -1
                : Array.FindIndex(
                    ids,
                    id => string.Equals(id, anchorId, StringComparison.OrdinalIgnoreCase));
            // Anchored packing pushes outward from the anchor, then runs a left-to-right pass from
            // the left edge and a right-to-left pass from the right edge. The right-to-left pass
            // runs last, so when the items cannot all fit, the right edge holds and items may pass
            // the left edge. The anchor itself can move in those last two passes.
            if (anchorIndex >= 0)
            {
                Array.Copy(desired, centers, desired.Length);
                // Keep the grabbed item stable. Only neighbouring items move.
                for (int i = anchorIndex - 1; i >= 0; i--)
                {
                    double maximum = centers[i + 1]
                        - widths[i + 1] / 2d
                        - spacing
                        - widths[i] / 2d;
                    centers[i] = Math.Min(centers[i], maximum);
                }
                for (int i = anchorIndex + 1; i < centers.Length; i++)
                {
                    double minimum = centers[i - 1]
                        + widths[i - 1] / 2d
                        + spacing
                        + widths[i] / 2d;
                    centers[i] = Math.Max(centers[i], minimum);
                }
                centers[0] = Math.Max(centers[0], widths[0] / 2d);
                for (int i = 1; i < centers.Length; i++)
                {
                    double minimum = centers[i - 1]
                        + widths[i - 1] / 2d
                        + spacing
                        + widths[i] / 2d;
                    centers[i] = Math.Max(centers[i], minimum);
                }
                centers[^1] = Math.Min(centers[^1], width - widths[^1] / 2d);
                for (int i = centers.Length - 2; i >= 0; i--)
                {
                    double maximum = centers[i + 1]
                        - widths[i + 1] / 2d
                        - spacing
                        - widths[i] / 2d;
                    centers[i] = Math.Min(centers[i], maximum);
                }
                return ids.Select((id, index) => (id, centers[index])).ToList();
            }

            // Region packing is tried whenever there is no usable anchor; it returns null when the
            // groups do not fit.
            var regionCenters = CalculateRegionPackedBottomBarCenters(
                preset,
                width,
                ids,
                widths,
                spacing);
            if (regionCenters is not null) return regionCenters;

            // Defensive fallback only.
            for (int i = 0; i < ids.Length; i++)
            {
                // Fallback: a forward pass places each item at its desired center or just right of
                // the previous item, whichever is further right.
                double minimum = i == 0
                    ? widths[i] / 2d
                    : centers[i - 1] + widths[i - 1] / 2d + spacing + widths[i] / 2d;
                centers[i] = Math.Max(desired[i], minimum);
            }
            // Two rounds of backward-then-forward passes pull items in from the right edge and
            // re-push them from the left. Each round ends on the forward pass, so the left edge
            // wins when the items cannot fit.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = centers.Length - 1; i >= 0; i--)
                {
                    double maximum = i == centers.Length - 1
                        ? width - widths[i] / 2d
                        : centers[i + 1] - widths[i + 1] / 2d - spacing - widths[i] / 2d;
                    centers[i] = Math.Min(centers[i], maximum);
                }
                for (int i = 0; i < centers.Length; i++)
                {
                    double minimum = i == 0
                        ? widths[i] / 2d
                        : centers[i - 1] + widths[i - 1] / 2d + spacing + widths[i] / 2d;
                    centers[i] = Math.Max(centers[i], minimum);
                }
            }
            return ids.Select((id, index) => (id, centers[index])).ToList();
        }

        /// <summary>
        /// Splits items by fraction into left, middle and right thirds. The left group is packed
        /// against the left edge, the right group against the right edge, and the middle group is
        /// centered between them, each laid out with fixed spacing. Returns null when the groups
        /// cannot fit side by side.
        /// </summary>
        private List<(string Id, double Center)>? CalculateRegionPackedBottomBarCenters(
            BottomBarLayoutPresetData preset,
            double width,
            string[] ids,
            double[] widths,
            double spacing)
        {
            // Left, Middle, Right by horizontal position. The middle group is
            // centered, the side groups are packed against their edges.
            var regions = new List<(int Index, double Position)>[]
            {
                new(), new(), new()
            };
            for (int i = 0; i < ids.Length; i++)
            {
                double position = preset.HorizontalPositions.TryGetValue(ids[i], out var value)
                    ? value
                    : (i + 1d) / (ids.Length + 1d);
                // Boundary values belong to the middle: a fraction of exactly 1/3 or exactly 2/3
                // is a middle item.
                int region = position < 1d / 3d ? 0 : position <= 2d / 3d ? 1 : 2;
                regions[region].Add((i, position));
            }

            // Within a group, lower fractions go first and equal fractions keep their index order.
            var groups = regions
                .Select(group => group.OrderBy(item => item.Position).ThenBy(item => item.Index).ToArray())
                .ToArray();
            // Each group's span is its widths plus one spacing between adjacent members; an empty
            // group has span 0.
            var widthSums = groups
                .Select(group => group.Sum(item => widths[item.Index]) + spacing * Math.Max(0, group.Length - 1))
                .ToArray();
            // Only the group spans are compared with the width, with a 0.01 tolerance for
            // rounding; no spacing is reserved between groups.
            if (widthSums.Sum() > width + 0.01) return null;

            var starts = new double[3];
            starts[0] = 0;
            // The right group ends exactly at the bar's right edge; when it is empty its start
            // equals the width, so it does not constrain the middle.
            starts[2] = width - widthSums[2];
            double leftRight = groups[0].Length > 0 ? widthSums[0] : 0;
            double rightLeft = groups[2].Length > 0 ? starts[2] : width;
            // The middle group is centered unless that would overlap a side group. With width
            // 1000, a middle span of 200 and a left span of 450, its start moves from 400 to 450.
            if (groups[1].Length > 0)
            {
                double centered = (width - widthSums[1]) / 2d;
                double minimum = leftRight;
                double maximum = rightLeft - widthSums[1];
                if (minimum > maximum + 0.01) return null;
                starts[1] = Math.Clamp(centered, minimum, maximum);
            }

            var centers = new double[ids.Length];
            for (int region = 0; region < groups.Length; region++)
            {
                double left = starts[region];
                foreach (var item in groups[region])
                {
                    // Each center is half an item past the running left edge, which then advances
                    // by the item's width and one spacing.
                    centers[item.Index] = left + widths[item.Index] / 2d;
                    left += widths[item.Index] + spacing;
                }
            }
            return ids.Select((id, index) => (id, centers[index])).ToList();
        }

        /// <summary>
        /// True when any id in the preset has no registered element or its element is not Visible.
        /// </summary>
        private bool HasHiddenBottomBarLayoutItems(BottomBarLayoutPresetData preset)
            => EnumerateBottomBarLayoutIds(preset).Any(id =>
                !_bottomBarLayoutElements.TryGetValue(id, out var element)
                || element.Visibility != Visibility.Visible);

        /// <summary>
        /// Editing counts as either preview mode or a visible editor window.
        /// </summary>
        private bool IsBottomBarLayoutEditing =>
            _bottomBarLayoutPreviewActive || _bottomBarLayoutEditorWindow?.IsVisible == true;

        /// <summary>
        /// Runtime layout that closes the holes left by hidden items. Every id, hidden or not,
        /// keeps its place in fraction order. Visible items in each third slide toward the left
        /// edge, the right edge or the middle anchor across hidden items. Items with no hidden item
        /// before them carry the shift already applied. While editing, it defers to the packed
        /// layout instead.
        /// </summary>
        private List<(string Id, double Center)> CalculateCompactedBottomBarCenters(
            BottomBarLayoutPresetData preset,
            double width)
        {
            if (IsBottomBarLayoutEditing)
            {
                // While editing, use the packed layout.
                return CalculatePackedBottomBarCenters(preset, width);
            }
            width = Math.Max(1, width);
            // Unlike packing, hidden ids are kept here so their slots can be detected as gaps.
            var visible = EnumerateBottomBarLayoutIds(preset).ToArray();
            int count = Math.Max(1, visible.Length);
            int itemSpacing = Math.Clamp(preset.Spacing, 0, 24);
            // Missing fractions use the even spread (index + 1) / (count + 1) over all ids, hidden
            // ones included.
            var ordered = visible.Select((id, index) =>
            {
                double position = preset.HorizontalPositions.TryGetValue(id, out var p)
                    ? p
                    : (index + 1d) / (count + 1d);
                return new
                {
                    id,
                    index,
                    position,
                    width = GetBottomBarLayoutElementWidth(id),
                    center = ClampBottomBarLayoutCenter(id, position * width, width),
                    visible = _bottomBarLayoutElements.TryGetValue(id, out var e)
                              && e.Visibility == Visibility.Visible
                };
            }).OrderBy(item => item.position).ThenBy(item => item.index).ToArray();
            // Visible items start at their clamped desired centers. Ids must be unique ignoring
            // case, since ToDictionary throws on a duplicate key.
            var centers = ordered.Where(item => item.visible)
                .ToDictionary(item => item.id, item => item.center,
                              StringComparer.OrdinalIgnoreCase);

            // offset carries each snap forward, so the items that follow keep their original
            // spacing relative to the snapped item.
            double offset = 0;
            bool hasLeft = false, emptyLeft = false, gapLeft = false;
            double leftCenter = 0, leftWidth = 0;
            foreach (var item in ordered.Where(item => item.position < 1d / 3d))
            {
                // A hidden item before the first visible one marks the left edge as empty; one
                // between visible items marks a gap before the next visible item.
                if (!item.visible) { if (hasLeft) gapLeft = true; else emptyLeft = true; continue; }
                double target = item.center + offset;
                // Example at width 1000: hidden A at 0.05, then B at 0.15 and C at 0.25, both 40
                // wide. B snaps from 150 to 20 and offset becomes -130, so C moves from 250 to
                // 120. After an inner gap, the next visible item is instead placed one spacing
                // right of the previous visible item.
                if (!hasLeft && emptyLeft)
                {
                    double desired = item.width / 2d;
                    offset += desired - target;
                    target = desired;
                }
                else if (hasLeft && gapLeft)
                {
                    double desired = leftCenter + leftWidth / 2d + itemSpacing + item.width / 2d;
                    offset += desired - target;
                    target = desired;
                }
                // The clamp does not feed back into offset, so clamping one item does not change
                // where later items go.
                target = ClampBottomBarLayoutCenter(item.id, target, width);
                centers[item.id] = target;
                leftCenter = target; leftWidth = item.width; hasLeft = true; gapLeft = false;
            }

            // The right third is processed from the right edge inward, mirroring the left. Leading
            // hidden items snap the first visible item against the right edge, and inner gaps
            // place the next item one spacing left of its neighbour.
            offset = 0;
            bool hasRight = false, emptyRight = false, gapRight = false;
            double rightCenter = 0, rightWidth = 0;
            foreach (var item in ordered.Where(item => item.position > 2d / 3d).Reverse())
            {
                if (!item.visible) { if (hasRight) gapRight = true; else emptyRight = true; continue; }
                double target = item.center + offset;
                if (!hasRight && emptyRight)
                {
                    double desired = width - item.width / 2d;
                    offset += desired - target;
                    target = desired;
                }
                else if (hasRight && gapRight)
                {
                    double desired = rightCenter - rightWidth / 2d - itemSpacing - item.width / 2d;
                    offset += desired - target;
                    target = desired;
                }
                target = ClampBottomBarLayoutCenter(item.id, target, width);
                centers[item.id] = target;
                rightCenter = target; rightWidth = item.width; hasRight = true; gapRight = false;
            }

            var middle = ordered
                .Where(item => item.position >= 1d / 3d && item.position <= 2d / 3d)
                .ToArray();
            // The anchor is the lowest-fraction visible middle item and stays at its desired
            // center; when no middle item is visible, nothing in the middle moves.
            var anchor = middle.FirstOrDefault(item => centers.ContainsKey(item.id))
                         ?? middle.Where(item => item.visible)
                             .OrderBy(item => Math.Abs(item.position - 0.5d))
                             .FirstOrDefault();
            if (anchor is not null)
            {
                offset = 0;
                double anchorCenter = centers[anchor.id];
                double anchorWidth = anchor.width;
                bool gap = false;
                // Items left of the anchor are visited nearest first. One that follows a hidden
                // item is placed one spacing left of the last placed item, and offset carries that
                // shift to items further out.
                foreach (var item in middle.Where(item => item.position < anchor.position).Reverse())
                {
                    if (!item.visible) { gap = true; continue; }
                    double target = item.center + offset;
                    if (gap)
                    {
                        double desired = anchorCenter - anchorWidth / 2d
                                         - itemSpacing - item.width / 2d;
                        offset += desired - target;
                        target = desired;
                    }
                    target = ClampBottomBarLayoutCenter(item.id, target, width);
                    centers[item.id] = target;
                    anchorCenter = target;
                    anchorWidth = item.width;
                    gap = false;
                }

                offset = 0;
                anchorCenter = centers[anchor.id];
                anchorWidth = anchor.width;
                gap = false;
                // Items right of the anchor are handled the same way moving rightward, starting
                // again from the anchor's own center and width.
                foreach (var item in middle.Where(item => item.position > anchor.position))
                {
                    if (!item.visible) { gap = true; continue; }
                    double target = item.center + offset;
                    if (gap)
                    {
                        double desired = anchorCenter + anchorWidth / 2d
                                         + itemSpacing + item.width / 2d;
                        offset += desired - target;
                        target = desired;
                    }
                    target = ClampBottomBarLayoutCenter(item.id, target, width);
                    centers[item.id] = target;
                    anchorCenter = target;
                    anchorWidth = item.width;
                    gap = false;
                }
            }

            // Output includes only visible items, in fraction order; each has an entry because the
            // dictionary was seeded with all visible items.
            return ordered.Where(item => item.visible)
                .Select(item => (item.id, centers[item.id]))
                .ToList();
        }
    }
}
