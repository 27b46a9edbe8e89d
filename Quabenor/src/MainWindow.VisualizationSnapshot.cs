/*
 * Tells whether a series candidate path is one of the targets or belongs to the target group in
 * the selected library.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using FusePlayer.Models;
using FusePlayer.Playback;

namespace FusePlayer;

public partial class MainWindow
{
    private sealed class SeriesTargetScope
    {
        public IReadOnlyList<string> targets;
        public MainWindow owner;
        public string group;

        internal bool IsTarget(string candidate)
        {
            // Both checks ignore case. && binds before ||, so the group check runs only when group
            // is set.
            return targets.Contains(candidate, StringComparer.OrdinalIgnoreCase)
                || group != null
                && string.Equals(GetSeriesFolderGroupKey(candidate, owner._selectedMediaLibrary), group, StringComparison.OrdinalIgnoreCase);
        }
    }
}
