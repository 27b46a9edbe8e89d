/*
 * Binds one file path to a rename check so that the path can be tested against physical rename
 * operations one at a time. The matching rule itself is MainWindow's static
 * IsPathAffectedByPhysicalRename, and this type adds no state beyond the path.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;
using static FusePlayer.Services.LocalAccounts;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using DataGridRow = System.Windows.Controls.DataGridRow;
using DragEventArgs = System.Windows.DragEventArgs;
using Geometry = System.Windows.Media.Geometry;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using Matrix = System.Windows.Media.Matrix;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using ProgressBar = System.Windows.Controls.ProgressBar;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using Size = System.Windows.Size;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Captures one path so it can be tested against each rename operation in turn.
    /// </summary>
    private sealed class RenamedPathScope
    {
        /// <summary>
        /// IsAffectedBy reads this field on every call rather than copying it, so it must be
        /// assigned before the first test, and reassigning it changes what later tests compare.
        /// </summary>
        public string path;

        /// <summary>
        /// The matching rule lives in IsPathAffectedByPhysicalRename; this only binds the captured
        /// path to it.
        /// </summary>
        internal bool IsAffectedBy(PhysicalRenameOperation move)
        {
            // Returns the static helper's answer unchanged, passing the stored path as the first
            // argument and the operation as the second.
            return IsPathAffectedByPhysicalRename(path, move);
        }
    }
}
