/*
 * Provides MainWindow helpers for several jobs: title-bar diagnostics, watch-state projection,
 * navigation selections, scheduler playback mode, routing of series data file changes, startup
 * completion signals and resolving a library's file list. CardQuickActionBinding rearranges a
 * single card. Apply takes the card's selection and menu buttons out of their panels and puts
 * them, along with newly created action buttons, into a toolbar grid at the corners set in the
 * owner's quick-action settings. Restore puts every displaced button and column back. Apply always
 * calls Restore first, so a card never carries two toolbars. The binding shares the caller's
 * observed button list and the owner's set of loaded bindings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using FusePlayer.Controls;
using System.Drawing;
using System.Threading.RateLimiting;
using System.Xml.Linq;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;
using static FusePlayer.Services.LocalAccounts;
using Image = System.Windows.Controls.Image;
using JsonException = System.Text.Json.JsonException;

namespace FusePlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a diagnostic string from the button's name and size. The hit-test and visibility
    /// checks are added only when the title bar is shown, its bounds are non-empty and native
    /// metrics are known. The contained flag is only ever narrowed with &amp;=, so the caller
    /// should pass it in as true and read it after checking each button.
    /// </summary>
    private string DescribeTitleBarButton(Button button, Rect titleBounds, Rect titleVisible, bool nativeKnown, ref bool contained)
    {
        ButtonChrome? chrome = FindChrome(button);
        string description = $"{button.Name}:{button.ActualWidth:0.##}x{button.ActualHeight:0.##}";
        if (TitleBar.IsVisible && !titleBounds.IsEmpty && nativeKnown)
        {
            contained &= WindowClientArea.IsFullyVisible(button, titleVisible, out Rect hit, out Rect visible, out string clips);
            description += $",hit_px={hit},visible_px={visible},clips=[{clips}]";
            if (chrome is not null)
            {
                contained &= WindowClientArea.IsFullyVisible(chrome, titleVisible, out Rect visualHit, out Rect visualVisible, out string visualClips);
                Rect ink = WindowClientArea.ScreenBounds(chrome, VisualTreeHelper.GetDescendantBounds(chrome));
                Rect tolerance = hit;
                // Grows the hit rectangle by a tiny amount, so ink bounds that equal it apart from
                // floating-point rounding still count as contained.
                tolerance.Inflate(1e-06, 1e-06);
                // A chrome with no drawn content has empty ink bounds, and that counts as
                // contained.
                contained &= ink.IsEmpty || tolerance.Contains(ink);
                description += $",visual_px={visualHit},visual_visible_px={visualVisible},ink_px={ink},visual_clips=[{visualClips}]";
            }
        }
        return description;
    }

    private static void AddDeletionField(string label, string value, ICollection<MediaDeletionField> fields)
    {
        // Blank values are skipped, so only fields that have a value are listed.
        if (!string.IsNullOrWhiteSpace(value)) { fields.Add(new MediaDeletionField(label, value)); }
    }

    private MobileWatchItem WithLibraryWatchState(MobileWatchItem item)
    {
        // Returns a copy of the item that carries the library's current watch state. Example: with
        // no progress entry and the path in _libraryWatchedMedia, it gives HasProgress false,
        // Position 0, Duration 0, Watched true and Version 0.
        _libraryMediaProgress.TryGetValue(item.Path, out MediaWatchProgressData? progress);
        return item with
        {
            HasProgress = progress is not null,
            Position = progress?.PositionMilliseconds ?? 0L,
            Duration = progress?.DurationMilliseconds ?? 0L,
            Watched = _libraryWatchedMedia.Contains(item.Path) || (progress?.IsWatched ?? false),
            Version = progress is not null ? progress.UpdatedUtc.Ticks : 0L
        };
    }

    private bool IsSelectedMovieVersion(MovieVersionData item)
    {
        return item.VersionId == _selectedMovieVersionId;
    }

    private bool IsFreeNavigationMediaId(string candidate)
    {
        // A candidate id is free when _navigationMediaIds does not already map it.
        return !_navigationMediaIds.ContainsKey(candidate);
    }

    private NavigationSelection CreateNavigationSelection(LibrarySelectionEntry entry)
    {
        return new NavigationSelection(NavigationMediaId(entry.Path), entry.Path, _navigationService.GetLibraryIdentity(entry.Library), (int)entry.Kind, entry.SeriesTmdbId, entry.SeasonNumber);
    }

    private void ApplySchedulerPlaybackMode(PlaybackPriorityMode mode)
    {
        // Outside an active media session, the requested mode is ignored and the enum's default
        // value is sent instead.
        _backgroundTaskScheduler.SetPlaybackMode(_schedulerMediaSessionActive ? mode : default);
    }

    private void EndSchedulerMediaSession()
    {
        // The flag is cleared first, so later ApplySchedulerPlaybackMode calls fall back to the
        // default until a session sets it again.
        _schedulerMediaSessionActive = false;
        _backgroundTaskScheduler.SetPlaybackMode(PlaybackPriorityMode.Stopped);
    }

    private static string MapRenamedPathIfPresent(string path, IReadOnlyList<PhysicalRenameOperation> operations)
    {
        // Null or blank paths are returned unchanged and never reach MapRenamedPath.
        return string.IsNullOrWhiteSpace(path) ? path : MapRenamedPath(path, operations);
    }

    private void OnSeriesDataFileChanged(string path)
    {
        // The two checks are independent: a change to the seasons file refreshes the known
        // collection definitions.
        if (string.Equals(System.IO.Path.GetFileName(path), "tmdb-series-seasons.json", StringComparison.OrdinalIgnoreCase))
        {
            QueueKnownCollectionDefinitionsChanged();
        }
        // Files directly in the collection store folder are named by collection id. For example,
        // "42.json" parses to 42 and queues a facts refresh for collection 42. Names that are not
        // integers are ignored.
        if (string.Equals(System.IO.Path.GetDirectoryName(path), SeriesCollectionStore.DirectoryPath, StringComparison.OrdinalIgnoreCase)
            && int.TryParse(System.IO.Path.GetFileNameWithoutExtension(path), out int collectionId))
        {
            QueueCollectionFactsChanged(collectionId);
        }
    }

    private void OnWindowSourceInitialized(object? sender, EventArgs e)
    {
        // The native handle exists only once the window source is initialized, and the native
        // appearance call runs after it is captured.
        _windowHandle = new WindowInteropHelper(this).Handle;
        ApplyNativeWindowAppearance();
        ApplicationStartup.Diagnostic("STARTUP_FIRST_WINDOW_CREATED", $"hwnd={_windowHandle} instances=1 close_connected=true");
    }

    private void OnStartupShellLoaded(object sender, RoutedEventArgs e)
    {
        // TrySetResult makes repeated Loaded events harmless to the awaiting startup code.
        _startupShellLoaded.TrySetResult();
    }

    private void OnFirstContentRendered(object? sender, EventArgs e)
    {
        // TrySetResult means the completion source is set on the first render and later renders
        // change nothing.
        _firstContentFrame.TrySetResult();
        ApplicationStartup.Diagnostic("STARTUP_SPLASH_CONTENT_RENDERED", $"hwnd={_windowHandle} same_window=true opaque=true legacy_loader=false");
    }

    private void RefreshMaximizedClientArea()
    {
        // The work-area insets are updated before the forced layout pass, so the layout uses the
        // new values.
        UpdateMaximizedWorkAreaInsets();
        ChromeClientArea.UpdateLayout();
    }

    internal static ComboBoxItem[] CreateLocalizedComboBoxItems(IEnumerable<string> keys)
    {
        // Tag keeps the untranslated key, so a selection can be mapped back whatever the displayed
        // text is.
        return keys.Select(key => new ComboBoxItem { Content = LocalizationService.Get(key), Tag = key }).ToArray();
    }

    private (MediaLibraryData Library, string[] Files) ResolveLibraryFiles(MediaLibraryData library)
    {
        // The selected library uses the live _libraryAllFiles, then a preload snapshot is tried,
        // and otherwise Files and SynchronizedFiles are merged with null lists treated as empty.
        // Example: Files ["A.mkv"] and SynchronizedFiles ["a.MKV", ""] give ["A.mkv"], because
        // blanks are dropped and duplicates ignore case.
        string[] files = ReferenceEquals(library, _selectedMediaLibrary)
            ? _libraryAllFiles
            : _libraryPreloadSnapshots.TryGetValue(library, out LibraryPreloadSnapshot? snapshot)
                ? snapshot.Files
                : (library.Files ?? new List<string>())
                    .Concat(library.SynchronizedFiles ?? new List<string>())
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
        return (library, files);
    }

    private void RefreshPlaybackBarAutoHideNormal()
    {
        RefreshPlaybackBarAutoHide(false, null, PlaybackBarInteractionType.Normal);
    }

    private sealed record AudioAlignmentPreview(FusePlayer.Playback.MpvMedia Media, long OriginalDelay);

    private sealed partial class CardQuickActionBinding
    {
        private readonly MainWindow _owner;
        private readonly FrameworkElement _host;
        private readonly Button _selection;
        private readonly Button _menu;
        /// <summary>
        /// Buttons the observed list holds before customization; Restore refills _observed from
        /// these.
        /// </summary>
        private readonly Button[] _original;
        /// <summary>
        /// Caller-owned list: Apply appends the extra action buttons and Restore resets it to
        /// _original.
        /// </summary>
        private readonly List<Button> _observed;
        /// <summary>
        /// Action buttons created by Apply, keyed by action id; cleared on Restore.
        /// </summary>
        private readonly Dictionary<string, Button> _extra = new();
        /// <summary>
        /// Saved parent, index, layout and size of the selection and menu buttons, used by Restore.
        /// </summary>
        private readonly List<Placement> _placements = new();
        /// <summary>
        /// Layout transforms saved per element and written back on Restore.
        /// </summary>
        private readonly Dictionary<FrameworkElement, Transform> _centerTransforms = new();
        private readonly Dictionary<CardQuickActionCorner, Button> _ordered = new();
        /// <summary>
        /// Original grid columns of surface children, shifted while list mode adds a leading
        /// column.
        /// </summary>
        private readonly Dictionary<FrameworkElement, int> _listOriginalColumns = new();
        private Grid? _surface, _toolbar;
        private ColumnDefinition? _listLeadingColumn, _listTrailingColumn;
        /// <summary>
        /// _list marks row layout with extra columns; _custom marks that a toolbar is currently
        /// installed.
        /// </summary>
        private bool _list, _custom;
        /// <summary>
        /// Joined action ids from the last Apply, used to skip rebuilding when nothing changed.
        /// </summary>
        private string _plan = "";
        private readonly ContextMenuContext _context;
        private readonly string? _path, _representedPath;
        private readonly MediaLibraryData? _library;
        private readonly TmdbMediaMetadata? _metadata;
        private readonly LibrarySelectionKind _kind;

        public CardQuickActionBinding(MainWindow owner, FrameworkElement host, Button selection, Button menu, Button[] original, List<Button> observed)
        {
            _owner = owner; _host = host; _selection = selection; _menu = menu; _original = original; _observed = observed;
            // Playlist cards leave _path null, so Available then admits only mandatory actions and
            // Play.
            if (selection.Tag is CustomPlaylistData) { _context = ContextMenuContext.Playlist; }
            else
            {
                // A library entry on the menu button takes precedence over the selection button's
                // tag.
                object? routed = menu.Tag is LibrarySelectionEntry or LibraryHomeMediaEntry ? menu.Tag : selection.Tag;
                if (TryResolveLibraryCardAction(routed, out string? path, out MediaLibraryData? library, out TmdbMediaMetadata? metadata))
                {
                    // A missing library or missing metadata falls back to the owner's selected
                    // library and its per-file metadata lookup.
                    _path = path; _library = library ?? owner._selectedMediaLibrary; _metadata = metadata ?? owner._libraryMetadataByFile.GetValueOrDefault(path);
                    // Home entries represent their SourcePath when it is set and otherwise the
                    // resolved path.
                    _representedPath = routed is LibraryHomeMediaEntry home ? home.SourcePath ?? path : path;
                }
                _kind = routed is LibrarySelectionEntry selection2 ? selection2.Kind : routed is LibraryHomeMediaEntry homeItem ? homeItem.SelectionKind : LibrarySelectionKind.Media;
                // Seasons and episodes map directly, and every other kind becomes Series or Movie
                // depending on IsSeriesMedia.
                _context = _kind switch { LibrarySelectionKind.Season => ContextMenuContext.Season, LibrarySelectionKind.Episode => ContextMenuContext.Episode, _ => MainWindow.IsSeriesMedia(_metadata, _library) ? ContextMenuContext.Series : ContextMenuContext.Movie };
            }
            // Apply runs on every load. The fingerprint check inside it avoids rebuilding when the
            // plan is unchanged.
            host.Loaded += delegate { owner._loadedCardQuickActions.Add(this); Apply(); };
            host.Unloaded += delegate { owner._loadedCardQuickActions.Remove(this); };
            host.MouseEnter += delegate { Refresh(); };
            // Resizes reposition the toolbar only while a custom toolbar is installed.
            host.SizeChanged += delegate { if (_custom) { Layout(); } };
        }

        public bool DependsOn(string path)
        {
            if (_path is null) { return false; }
            // Either path may be the ancestor. Example: with _path "D:\Movies\A", a change to
            // "D:\Movies\A\a.mkv" counts as dependent, and so does one to "D:\Movies".
            bool dependent = SameOrChild(_path, path) || SameOrChild(path, _path);
            if (!dependent && _context is ContextMenuContext.Series or ContextMenuContext.Season)
            {
                string? changed = MainWindow.GetSeriesFolderGroupKey(path, _library);
                dependent = changed is not null && string.Equals(changed, MainWindow.GetSeriesFolderGroupKey(_path, _library), StringComparison.OrdinalIgnoreCase);
            }
            // For movies, two paths also count as dependent when they resolve to the same work id;
            // a null work id never matches.
            return dependent || (_context == ContextMenuContext.Movie && _owner._mediaRepository.GetMovieWork(_path)?.WorkId is { } work && work == _owner._mediaRepository.GetMovieWork(path)?.WorkId);
        }

        public static bool SameOrChild(string path, string root)
        {
            // Trailing separators on root are trimmed and one separator is appended. So
            // "C:\Media\" matches "C:\Media\x.mkv" but not "C:\MediaX\x.mkv".
            return string.Equals(path, root, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(root.TrimEnd('\\','/') + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private bool Available(string id)
        {
            // Because && binds tighter than ||, the rule reads: mandatory ids, then Play on
            // playlists, then path-backed cards where the catalog supports the id. On those cards
            // AddToPlaylist also needs at least one non-smart playlist.
            return CardQuickActionCatalog.IsMandatory(id) || _context == ContextMenuContext.Playlist && id == "Play" || _path is not null && CardQuickActionCatalog.Supports(id, _context) && (id != "AddToPlaylist" || _owner._customPlaylists.Any(p => p.Kind != "SmartPlaylist"));
        }

        public void Apply()
        {
            CardQuickActionSettings settings = _owner._cardQuickActions;
            // Holds one entry per corner in catalog order; unassigned or unavailable actions
            // become "". Later lookups index it by (int)corner.
            string[] plan = CardQuickActionCatalog.Corners.Select(settings.ActionAt).Select(id => id.Length > 0 && Available(id) ? id : "").ToArray();
            string fingerprint = string.Join('|', plan);
            // An identical plan only refreshes button state, keeping the existing toolbar.
            if (_custom && _plan == fingerprint) { Refresh(); return; }
            // Undoes any previous customization so the buttons are back in their original panels
            // before they are measured again.
            Restore();
            _surface = (_host as Button)?.Content as Grid ?? _host as Grid;
            // When there is no grid surface or the buttons are not in panels, the card keeps its
            // restored original layout.
            if (_surface is null || _selection.Parent is not Panel || _menu.Parent is not Panel) { return; }
            _list = _host is Button && _surface.ColumnDefinitions.Count >= 2;
            _placements.Clear();
            foreach (var button in new[]{_selection,_menu})
            {
                var parent=button.Parent as Panel;
                // All indices are recorded before any removal, so each one refers to the original
                // child order.
                _placements.Add(new Placement(button,parent!,parent!.Children.IndexOf(button),button.Margin,button.HorizontalAlignment,button.VerticalAlignment,Grid.GetRow(button),Grid.GetColumn(button),Grid.GetRowSpan(button),Grid.GetColumnSpan(button),button.LayoutTransform,button.Width,button.Height));
            }
            foreach (var placement in _placements) { placement.Parent.Children.Remove(placement.Button); }
            _toolbar = new Grid { Uid = "CardQuickActionToolbar", VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch };
            if (_list)
            {
                // Every child moves right by one column to make room for the new leading action
                // column, and its original column is saved for Restore.
                foreach (var child in _surface.Children.OfType<FrameworkElement>()) { _listOriginalColumns[child] = Grid.GetColumn(child); Grid.SetColumn(child, Grid.GetColumn(child)+1); }
                _listLeadingColumn = new ColumnDefinition(); _listTrailingColumn = new ColumnDefinition();
                _surface.ColumnDefinitions.Insert(0, _listLeadingColumn); _surface.ColumnDefinitions.Add(_listTrailingColumn);
                global::FusePlayer.Controls.CardQuickActionLayout.SetHasLeadingActionColumn(_surface,true);
                // The toolbar overlays every column, the new ones included, and at least one row.
                Grid.SetColumnSpan(_toolbar, _surface.ColumnDefinitions.Count);
                Grid.SetRowSpan(_toolbar, Math.Max(1,_surface.RowDefinitions.Count));
            }
            else
            {
                // In card mode the toolbar takes the selection button's original row.
                Grid.SetRow(_toolbar, _placements[0].Row);
                Grid.SetColumnSpan(_toolbar, Math.Max(1,_surface.ColumnDefinitions.Count));
            }
            _ordered.Clear();
            foreach (var corner in CardQuickActionCatalog.Corners)
            {
                string id = plan[(int)corner]; if (id.Length == 0) { continue; }
                Button button;
                // The selection and menu buttons are reused. Any other action gets a new overlay
                // button that invokes OnClick.
                if (id == "SelectionMode") { button = _selection; }
                else if (id == "ContextMenu") { button = _menu; }
                else
                {
                    button = _owner.CreateLibraryOverlayButton("", id, OnClick, 28, 0, 0, HorizontalAlignment.Center, VerticalAlignment.Top);
                    button.Uid = "CardQuickAction:" + id;
                    _extra.Add(id, button);
                }
                button.Width = button.Height = 28;
                if (id == "SelectionMode") { button.Content = FuseActionIcon.CreateSelectionGlyph(button.Content is System.Windows.Shapes.Path, button.Width); }
                else if (id == "ContextMenu") { button.Content = new FuseActionIcon { Icon = CardActionIconCatalog.Resolve(id, false) }; }
                button.LayoutTransform = Transform.Identity;
                global::FusePlayer.Controls.CardQuickActionLayout.Anchor(button, corner);
                // Grid positions are reset to a single cell because the corner anchor, not the
                // grid cell, places the button.
                Grid.SetRow(button,0); Grid.SetColumn(button,0); Grid.SetRowSpan(button,1); Grid.SetColumnSpan(button,1);
                _toolbar.Children.Add(button); _ordered.Add(corner, button);
            }
            // A z-index of 20 keeps the toolbar above the card's other content.
            Panel.SetZIndex(_toolbar, 20); _surface.Children.Add(_toolbar);
            _observed.AddRange(_extra.Values); _custom = true; _plan = fingerprint;
            // Each Apply creates a new toolbar grid, so the handler is attached to that instance
            // only.
            _toolbar.SizeChanged += delegate { Layout(); };
            Layout(); Refresh();
        }

        private void Restore()
        {
            // Does nothing unless Apply installed a toolbar.
            if (!_custom) { return; }
            foreach (var button in _ordered.Values) { _toolbar!.Children.Remove(button); }
            _surface!.Children.Remove(_toolbar);
            // The added columns are removed first, and then the children return to their saved
            // columns.
            if (_listLeadingColumn is not null) { _surface.ColumnDefinitions.Remove(_listLeadingColumn); }
            if (_listTrailingColumn is not null) { _surface.ColumnDefinitions.Remove(_listTrailingColumn); }
            foreach (var original in _listOriginalColumns) { Grid.SetColumn(original.Key, original.Value); }
            _listOriginalColumns.Clear();
            global::FusePlayer.Controls.CardQuickActionLayout.SetHasLeadingActionColumn(_surface,false);
            // Buttons are reinserted in ascending original index so earlier inserts don't shift
            // later ones. Math.Min clamps the index if the panel now has fewer children.
            foreach (var placement in _placements.OrderBy(p => p.Index))
            {
                var button = placement.Button;
                button.Margin = placement.Margin; button.HorizontalAlignment = placement.Horizontal; button.VerticalAlignment = placement.Vertical;
                // Restore every pre-custom arrangement property, including
                // the icon transform and measured dimensions.
                button.LayoutTransform = placement.Transform;
                button.Width = placement.Width; button.Height = placement.Height;
                Grid.SetRow(button, placement.Row); Grid.SetColumn(button, placement.Column);
                Grid.SetRowSpan(button, placement.RowSpan); Grid.SetColumnSpan(button, placement.ColumnSpan);
                placement.Parent.Children.Insert(Math.Min(placement.Index, placement.Parent.Children.Count), button);
            }
            foreach (var transformed in _centerTransforms) { transformed.Key.LayoutTransform = transformed.Value; }
            _centerTransforms.Clear();
            // Extra buttons leave the observed list, which again holds only the original buttons.
            _observed.Clear(); _observed.AddRange(_original); _extra.Clear(); _ordered.Clear();
            _toolbar = null; _listLeadingColumn = null; _listTrailingColumn = null; _custom = false;
        }
    }
}
