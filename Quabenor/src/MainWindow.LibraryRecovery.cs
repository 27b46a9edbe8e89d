/*
 * Reschedules the secondary sections of a library detail view, but only while that same view is
 * still showing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;
using static FusePlayer.Services.LocalAccounts;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridCell = System.Windows.Controls.DataGridCell;
using DataGridCheckBoxColumn = System.Windows.Controls.DataGridCheckBoxColumn;
using DataGridComboBoxColumn = System.Windows.Controls.DataGridComboBoxColumn;
using DataGridRow = System.Windows.Controls.DataGridRow;
using MessageBox = System.Windows.MessageBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Path = System.IO.Path;

namespace FusePlayer;

public partial class MainWindow
{
    private sealed class LibraryDetailSecondaryScope
    {
        public MainWindow owner;
        public string detailPath;

        internal void ScheduleSecondarySections()
        {
            // Each check guards a late call. The window may be closing, a different media path may
            // now be open (compared case-insensitively), or the panel may be hidden or null. In
            // any of those cases nothing is scheduled.
            if (!owner._isClosing
                && string.Equals(owner._libraryDetailMediaPath, detailPath, StringComparison.OrdinalIgnoreCase)
                && owner.LibraryMediaDetailsPanel is { Visibility: Visibility.Visible })
                owner.ScheduleLibraryDetailSecondarySections(detailPath);
        }
    }
}
