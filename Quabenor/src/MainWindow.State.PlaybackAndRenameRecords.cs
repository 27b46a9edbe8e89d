/*
 * Declares private nested state holders for MainWindow: one mutable class that tracks playback-bar
 * interaction, and four positional records that bundle values for renames, season artwork, seeks
 * and collection files. The records' properties are init-only, so their values are set at
 * construction, and they compare by value.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using System.Windows;
using System.Windows.Automation;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Automation;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows;
using System.Windows.Automation;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;
using Sqlite = Microsoft.Data.Sqlite;

namespace FusePlayer;

public partial class MainWindow
{
    private sealed class PlaybackBarActivity
    {
        /// <summary>
        /// Starts at Environment.TickCount64, the milliseconds since system start, so a new
        /// instance carries a current timestamp rather than zero.
        /// </summary>
        public long LastInteractionTick = Environment.TickCount64;
        /// <summary>
        /// Holds the enum member with value zero until assigned.
        /// </summary>
        public PlaybackBarInteractionType LastInteractionType;
        public string? HoldReason;
        /// <summary>
        /// Defaults to zero, unlike LastInteractionTick.
        /// </summary>
        public long LastTraceTick;
        public DependencyObject? HoveredControl;
    }

    /// <summary>
    /// Keeps references to the dictionaries and arrays it is given rather than copying them, so
    /// later changes to those instances show through the record.
    /// </summary>
    private sealed record RenameCataloguePlan(
        Dictionary<MediaLibraryData, string[]> Index,
        Dictionary<MediaLibraryData, LibraryRecentBaselineEntry[]> Baselines,
        TmdbMetadataPathMove[] AtomicMoves,
        int MetadataCount,
        IReadOnlyDictionary<string, string> Identities,
        IReadOnlyList<RenameDisplacedMedia> Displaced,
        IReadOnlyList<RenameDisplacedMedia> Restored,
        string RestoreOperationId);

    /// <summary>
    /// Holds the host through a WeakReference, so this record alone does not keep that element
    /// alive; Metadata may be omitted and is then null.
    /// </summary>
    private sealed record SeasonArtworkSurface(
        WeakReference<FrameworkElement> Host,
        TmdbSeriesSeasonMetadata Initial,
        string Language,
        double Width,
        double Height,
        TmdbMediaMetadata? Metadata = null);

    /// <summary>
    /// Value equality needs all four values to match, with Media compared by its own Equals.
    /// </summary>
    private sealed record InFlightSeek(
        MpvMedia Media,
        long Target,
        long NativeSequence,
        long SentAt);

    /// <summary>
    /// Season and Episode are nullable while SeriesId and EpisodeId are plain ints, so a file can
    /// lack season or episode numbers but always has both ids.
    /// </summary>
    private sealed record CollectionLocalFile(
        string Path,
        string Group,
        int SeriesId,
        int? Season,
        int? Episode,
        int EpisodeId,
        int AssociationVersion,
        string MediaType);
}
