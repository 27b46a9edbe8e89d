/*
 * Records the geometry of a bottom-bar drag: each element's center before the drag and now, the
 * bar width, the group being moved, and an optional locked center. The edge helpers turn a center
 * into left and right edges. The side tests decide which untouched elements sit beside the moving
 * group on the side it travels toward.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace FusePlayer;

public partial class MainWindow
{
    private sealed class BottomBarDragScope
    {
        public MainWindow owner;
        public Dictionary<string, double> startCenters;
        public double width;
        public Dictionary<string, double> currentCenters;
        public double? lockedCenter;
        public string lockedId;
        public double movingCenter;
        public double delta;
        public HashSet<string> moving;
        public double movingStartRight;
        public double movingStartLeft;

        internal bool IsElementVisible(string id)
        {
            return owner._bottomBarLayoutElements.TryGetValue(id, out var element) && element.IsVisible;
        }

        /// <summary>
        /// Half the element's width, capped at the bar width, is subtracted from the center. For
        /// example, center 100, an element 80 wide and a bar 1000 wide give 60. An element wider
        /// than the bar uses half the bar.
        /// </summary>
        internal double StartLeft(string id)
        {
            return startCenters[id] - Math.Min(width, owner.GetBottomBarLayoutElementWidth(id)) / 2;
        }

        internal double StartRight(string id)
        {
            return startCenters[id] + Math.Min(width, owner.GetBottomBarLayoutElementWidth(id)) / 2;
        }

        internal double CurrentLeft(string id)
        {
            return currentCenters[id] - Math.Min(width, owner.GetBottomBarLayoutElementWidth(id)) / 2;
        }

        internal double CurrentRight(string id)
        {
            return currentCenters[id] + Math.Min(width, owner.GetBottomBarLayoutElementWidth(id)) / 2;
        }

        internal bool IsOnMovingSide(string id)
        {
            // With no lock, or for the locked element itself, only the locked id is treated as off
            // the moving side.
            if (lockedCenter is not { } locked
                || string.Equals(id, lockedId, StringComparison.OrdinalIgnoreCase))
                return !string.Equals(id, lockedId, StringComparison.OrdinalIgnoreCase);
            if (movingCenter < locked - .01) return startCenters[id] < locked;
            if (movingCenter > locked + .01) return startCenters[id] > locked;
            // When the moving center is within 0.01 of the lock, the drag direction decides: a
            // positive delta picks the elements right of the lock.
            return delta > 0
                ? startCenters[id] > locked
                : startCenters[id] < locked;
        }

        internal bool IsRightOfMoving(string id)
        {
            return !moving.Contains(id) && startCenters[id] > movingStartRight && IsOnMovingSide(id);
        }

        internal double RightStartCenter(string id)
        {
            return startCenters[id];
        }

        internal bool IsLeftOfMoving(string id)
        {
            return !moving.Contains(id) && startCenters[id] < movingStartLeft && IsOnMovingSide(id);
        }

        internal double LeftStartCenter(string id)
        {
            return startCenters[id];
        }
    }
}
