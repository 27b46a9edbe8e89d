/*
 * Declares private nested data types that the MainWindow partial class uses for several features:
 * home-library entries and their rendered sections and cards, series cast sources, three-dots menu
 * tracing and lifetime tracking, chapter markers and video monitor descriptions. The file contains
 * no behaviour. Records here get value equality from the compiler. The two classes keep reference
 * identity and hold WPF elements or mutable flags.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using FusePlayer.Models;
using FusePlayer.Services;
using MessageBox = System.Windows.MessageBox;
using FusePlayer.Windows;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using ProgressBar = System.Windows.Controls.ProgressBar;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using Setter = System.Windows.Setter;
using TextBox = System.Windows.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;
using Application = System.Windows.Application;
using DataFormats = System.Windows.DataFormats;
using Color = System.Windows.Media.Color;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Image = System.Windows.Controls.Image;

namespace FusePlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Record equality compares every component, so entries with the same path still differ if any
    /// other field differs, including CardState. Callers that pass only the first four arguments
    /// get a Media entry with SeriesTmdbId 0 and a null SourcePath, SeasonNumber and CardState.
    /// </summary>
    private sealed record LibraryHomeMediaEntry(
        MediaLibraryData Library,
        string Path,
        TmdbMediaMetadata? Metadata,
        DateTime ActivityUtc,
        string SourcePath = null,
        LibrarySelectionKind SelectionKind = LibrarySelectionKind.Media,
        int SeriesTmdbId = 0,
        int? SeasonNumber = null,
        LibraryHomeCardState CardState = null);
    /// <summary>
    /// Groups the WPF elements built for one home section: the outer panel, its heading, the card
    /// container and the scroll viewer that wraps it.
    /// </summary>
    private sealed class LibraryHomeRenderedSection(
        StackPanel panel,
        TextBlock heading,
        StackPanel cards,
        ScrollViewer scrollViewer)
    {
        public StackPanel Panel { get; } = panel;
        public TextBlock Heading { get; } = heading;
        public StackPanel Cards { get; } = cards;
        public ScrollViewer ScrollViewer { get; } = scrollViewer;
        /// <summary>
        /// Created once per section and exposed only through a getter. Keys compare with
        /// OrdinalIgnoreCase, so "A.mkv" and "a.mkv" share one slot, and a later card with the same
        /// key replaces the earlier one.
        /// </summary>
        public Dictionary<string, LibraryHomeRenderedCard> RenderedCards { get; } =
            new(StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Pairs a fingerprint string with the button built for it, so two instances are equal only
    /// when both the string and the Button reference match.
    /// </summary>
    private sealed record LibraryHomeRenderedCard(
        string Fingerprint,
        Button Button);
    private sealed record LibrarySeriesCastSource(
        string Path,
        TmdbMediaMetadata Metadata,
        int SeasonNumber,
        int EpisodeNumber);
    private sealed record ThreeDotsMenuTrace(
        int Id,
        string Scope,
        long Started);
    private sealed record PendingThreeDotsMenu(
        ContextMenu Menu,
        FrameworkElement Target,
        PlacementMode Placement);
    /// <summary>
    /// Identity fields are fixed at construction. The flags and handler slots can be changed
    /// afterward, and this is a class rather than a record, so every holder sees those changes.
    /// </summary>
    private sealed class ThreeDotsMenuLifetime(
        int instanceId,
        ThreeDotsMenuTrace trace,
        FrameworkElement target)
    {
        public int InstanceId { get; } = instanceId;
        public ThreeDotsMenuTrace Trace { get; } = trace;
        public FrameworkElement Target { get; } = target;
        /// <summary>
        /// These three flags start false until set.
        /// </summary>
        public bool ActionSelected { get; set; }
        public bool TargetUnloaded { get; set; }
        public bool Replaced { get; set; }
        /// <summary>
        /// Null means no handler is stored in that slot.
        /// </summary>
        public NotifyCollectionChangedEventHandler? ItemsChangedHandler { get; set; }
        public RoutedEventHandler? TargetUnloadedHandler { get; set; }
    }

    /// <summary>
    /// Name is nullable, so a chapter can carry an index and offset without a name.
    /// </summary>
    private sealed record ChapterMarkerInfo(int Index, long TimeOffset, string? Name);
    private sealed record VideoMonitorInfo(
        string Id,
        NativeRect Monitor,
        NativeRect WorkArea,
        bool IsPrimary);
}
