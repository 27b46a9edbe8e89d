/*
 * Declares the small private records and classes MainWindow uses to hold intermediate state:
 * cached collection groups tagged with a DateOnly day, a snapshot of organization library paths,
 * ids, metadata and groups, per-season local and watched episode counts, a cancellable
 * organization-details job, startup window geometry, and a subtitle alignment preview that keeps
 * the original track and delay.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Quic;
using System.Net.Security;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Drawing.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;
using Microsoft.Win32;

namespace FusePlayer;

public partial class MainWindow : Window
{
    private sealed record CollectionGroupCache(
        CollectionLocalFile[] Files,
        DateOnly Day,
        SeriesCollectionResult Result);

    private sealed record OrganizationLibrarySnapshot(
        string[] Paths,
        IReadOnlyDictionary<string, string> Ids,
        IReadOnlyDictionary<string, TmdbMediaMetadata> Metadata,
        Dictionary<string, string> Groups);

    private readonly record struct OfficialSeasonCard(TmdbSeriesSeasonMetadata Season, int LocalEpisodes, int WatchedEpisodes)
    {
        public TmdbSeriesSeasonMetadata Season { get; init; } = Season;
        public int LocalEpisodes { get; init; } = LocalEpisodes;
        public int WatchedEpisodes { get; init; } = WatchedEpisodes;
        public bool IsOwned => LocalEpisodes > 0;
        /// <summary>
        /// A season counts as fully watched only when it is owned: with LocalEpisodes 8 and
        /// WatchedEpisodes 9 this is true, but with 0 and 0 it is false because IsOwned fails
        /// first.
        /// </summary>
        public bool AllLocalEpisodesWatched => IsOwned && WatchedEpisodes >= LocalEpisodes;
    }

    private sealed class OrganizationDetailsJob(CancellationTokenSource cancellation)
    {
        internal CancellationTokenSource Cancellation { get; } = cancellation;
        /// <summary>
        /// Starts as a completed task, so awaiting Work before any task is assigned finishes
        /// immediately.
        /// </summary>
        internal Task Work { get; set; } = Task.CompletedTask;
    }

    private sealed record StartupHomeGeometry(
        Rect Client,
        uint Dpi,
        Size Size,
        Thickness Insets,
        double Viewport,
        string Cards,
        object RestoreGlyph,
        WindowState State);
    private sealed partial record SubtitleAlignmentPreview(
        MpvMedia Media,
        string Path,
        int Track,
        int OriginalTrack,
        long OriginalDelay);
}
