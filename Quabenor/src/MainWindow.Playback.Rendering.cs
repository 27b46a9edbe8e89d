/*
 * Defers a session save and drops it if the window has begun closing by the time the save runs.
 */
using System.Runtime;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;
using static FusePlayer.Services.LocalAccounts;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using FormatException = System.FormatException;
using Matrix = System.Windows.Media.Matrix;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using ScrollEventArgs = System.Windows.Controls.Primitives.ScrollEventArgs;
using Window = System.Windows.Window;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// The closing check happens when PersistUnlessClosing runs, not when this scope is filled, so
    /// a close that starts in between cancels the save.
    /// </summary>
    private sealed class PersistSessionScope
    {
        /// <summary>
        /// Must be set before PersistUnlessClosing runs, because it supplies both the closing flag
        /// and the save.
        /// </summary>
        public MainWindow owner;
        public long capturedSynchronousGeneration;
        public PlayerSession session;

        internal void PersistUnlessClosing()
        {
            // Skipped once _isClosing is set, so this deferred save does nothing during shutdown.
            if (!owner._isClosing) owner.PersistSession(true, false);
        }
    }
}
