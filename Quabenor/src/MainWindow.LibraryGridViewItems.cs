/*
 * Builds one layout slot per bottom-bar element from a saved preset and reports where each slot
 * lies relative to an anchor slot. A slot records the preset's fractional position, a center
 * clamped by ClampBottomBarLayoutCenter, a width capped at the bar width, and whether the element
 * is shown. The anchor and centers fields have to be set before the anchor tests and ToCenter are
 * used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;
using static FusePlayer.Services.LocalAccounts;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using DragEventArgs = System.Windows.DragEventArgs;
using Geometry = System.Windows.Media.Geometry;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using Matrix = System.Windows.Media.Matrix;
using MessageBox = System.Windows.MessageBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using ScrollEventArgs = System.Windows.Controls.Primitives.ScrollEventArgs;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;

namespace FusePlayer;

public partial class MainWindow
{
    private sealed record BottomBarLayoutSlot(
        string Id,
        int SourceIndex,
        double Position,
        double Center,
        double Width,
        bool Visible);

    private sealed class BottomBarPresetScope
    {
        public BottomBarLayoutPresetData preset;
        public int count;
        public MainWindow owner;
        public double width;
        public BottomBarLayoutSlot anchor;
        public Dictionary<string, double> centers;

        internal BottomBarLayoutSlot CreateSlot(string id, int index)
        {
            // A position missing from the preset falls back to even spacing: with count 3, index 0
            // gets 0.25 and index 2 gets 0.75. The center is that fraction times the bar width.
            var position = preset.HorizontalPositions.TryGetValue(id, out var value)
                ? value : (index + 1d) / (count + 1d);
            // Only the element's own Visibility is checked, so an element with a hidden ancestor
            // still counts as visible. An unregistered id counts as hidden.
            var visible = owner._bottomBarLayoutElements.TryGetValue(id, out var element) && element.Visibility == Visibility.Visible;
            return new BottomBarLayoutSlot(id, index, position, owner.ClampBottomBarLayoutCenter(id, position * width, width),
                Math.Min(width, owner.GetBottomBarLayoutElementWidth(id)), visible);
        }

        internal bool IsCenterLocked(BottomBarLayoutSlot item)
        {
            return item.Visible && string.Equals(item.Id, preset.CenterLockedItemId, StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsBeforeAnchor(BottomBarLayoutSlot item)
        {
            // The comparisons are strict, so a slot at exactly the anchor's position is neither
            // before nor after it.
            return item.Position < anchor.Position;
        }

        internal bool IsAfterAnchor(BottomBarLayoutSlot item)
        {
            return item.Position > anchor.Position;
        }

        internal (string, double) ToCenter(BottomBarLayoutSlot item)
        {
            // Throws KeyNotFoundException if centers has no entry for the slot's id.
            return (item.Id, centers[item.Id]);
        }
    }
}
