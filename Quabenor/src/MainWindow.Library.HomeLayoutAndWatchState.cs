/*
 * Runs the library home page inside the main window. It orders entries within each home section,
 * sizes home cards to the scroll viewer width and keeps rendered sections in step with watch
 * progress. Watch-state events may arrive off the UI thread. They are moved onto the dispatcher
 * and recorded on the home view model. Only changes that cross a started or watched threshold
 * queue a background refresh. The incremental refresh relies on the arrays and path and group
 * indexes built by CaptureLibraryHomeLiveSources. It rebuilds sections whose contents depend on
 * watch state and patches card state in the others. Card resizing is coalesced into one queued
 * dispatcher callback that compares a layout key before re-rendering.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Navigation;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using FusePlayer.Models;
using FusePlayer.Services;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Path = System.IO.Path;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Most branches return deferred LINQ sequences, so sorting runs when the caller enumerates
    /// them. The source list is read only for the last-played criterion. The sort direction is
    /// ignored for the Random section and the Default order.
    /// </summary>
    private IEnumerable<LibraryHomeMediaEntry> SortHomeSectionEntries(
        IReadOnlyList<LibraryHomeMediaEntry> entries,
        HomeSectionSettings settings,
        IReadOnlyList<(MediaLibraryData Library, string Path, TmdbMediaMetadata Metadata, DateTime RootActivityUtc, string SourcePath, bool Navigable)> source)
    {
        var criterion = settings.SortCriterion;
        if (string.Equals(settings.Id, "Random", StringComparison.Ordinal))
        {
            // An entry without a stored random key sorts by its own path string. That string is
            // compared ordinally against the stored keys, which keeps the shuffled order stable
            // between renders.
            return entries.OrderBy(entry => _homeRandomOrderKeys.TryGetValue(entry.Path, out var order) ? order : entry.Path, StringComparer.Ordinal);
        }
        // Both of these keep the incoming order. Only playlist order honours the descending flag,
        // by reversing the list.
        if (criterion is "Default" or "Ordre de playlist")
        {
            if (string.Equals(criterion, "Ordre de playlist", StringComparison.Ordinal) && settings.SortDescending)
            {
                return entries.Reverse();
            }

            return entries;
        }
        if (criterion is "Note TMDB" or "Durée")
        {
            // Pairs each entry with its selected value once, so the selector runs a single time
            // per entry instead of once per comparison.
            static (LibraryHomeMediaEntry Entry, double? Value)[] Prepare(
                IReadOnlyList<LibraryHomeMediaEntry> source,
                Func<TmdbMediaMetadata, double?> selector) => source
                    .Select(entry => (entry, selector(entry.Metadata)))
                    .ToArray();

            var value = criterion == "Note TMDB"
                ? Prepare(entries, static metadata => metadata.TmdbRating)
                : Prepare(entries, static metadata => metadata.RuntimeMinutes);
            // Entries that have a value are sorted, and entries without one are appended
            // afterwards in their original order. Missing values therefore trail in both
            // directions. For example, ratings 7, none, 9 give 9, 7, none when descending and 7,
            // 9, none when ascending.
            return settings.SortDescending
                ? value.Where(static item => item.Value.HasValue).OrderByDescending(static item => item.Value)
                    .Concat(value.Where(static item => !item.Value.HasValue)).Select(static item => item.Entry)
                : value.Where(static item => item.Value.HasValue).OrderBy(static item => item.Value)
                    .Concat(value.Where(static item => !item.Value.HasValue)).Select(static item => item.Entry);
        }
        if (criterion is "Date d’ajout" or "Dernière lecture")
        {
            // For last played, each (Library, Path) pair takes the latest RootActivityUtc among
            // its source rows. Rows at 10:00 and 12:00 give 12:00. Date added leaves the
            // dictionary null, so only the entry's own ActivityUtc is used.
            var lastActivity = string.Equals(criterion, "Dernière lecture", StringComparison.Ordinal)
                ? source
                    .GroupBy(entry => (entry.Library, entry.Path))
                    .ToDictionary(group => group.Key, group => group.Max(entry => entry.RootActivityUtc))
                : null;

            return settings.SortDescending
                ? entries.OrderByDescending(entry => ResolveSortTimestamp(entry))
                : entries.OrderBy(entry => ResolveSortTimestamp(entry));

            // This local function is declared after the return but is captured by the lambdas
            // above. Entries missing from the dictionary fall back to ActivityUtc.
            DateTime ResolveSortTimestamp(LibraryHomeMediaEntry entry)
            {
                return lastActivity != null && lastActivity.TryGetValue((entry.Library, entry.Path), out var activity)
                    ? activity
                    : entry.ActivityUtc;
            }
        }

        // Any other criterion falls back to a natural-order comparison of display titles.
        return settings.SortDescending
            ? entries.OrderByDescending(entry => entry.Metadata.DisplayTitle, FusePlayer.Services.NaturalTextComparer.Instance)
            : entries.OrderBy(entry => entry.Metadata.DisplayTitle, FusePlayer.Services.NaturalTextComparer.Instance);
    }

    /// <summary>
    /// Layout work is allowed only after initialization, while the window is not closing and while
    /// the home page itself is showing.
    /// </summary>
    private bool CanApplyLibraryHomeCardLayout
        => _initialized && !_isClosing && IsLibraryHomePageVisible();

    /// <summary>
    /// The width is reported even on failure, as 0 when there is no scroll viewer. A width of 1 or
    /// less, or a non-finite one, counts as not yet laid out.
    /// </summary>
    private bool TryGetLibraryHomeViewportWidth(out double width)
    {
        var scrollViewer = LibraryHomeSectionsScrollViewer;
        width = scrollViewer?.ViewportWidth ?? 0;
        return scrollViewer is { IsLoaded: true, IsVisible: true }
            && double.IsFinite(width)
            && width > 1;
    }

    /// <summary>
    /// Columns are clamped to at least 4 and at most LibraryGridColumnsMaximum, and the width never
    /// drops below 24. For a 1200 viewport and 6 columns, the width is 200 minus the gap and the
    /// height is half of that width, rounded.
    /// </summary>
    private static (double Width, double Height) GetLibraryHomeCardDimensions(int columns, double viewportWidth)
    {
        var safeColumns = Math.Clamp(columns, 4, LibraryGridColumnsMaximum);
        var width = Math.Max(24, (viewportWidth / safeColumns) - LibraryPosterHorizontalGap);
        var height = Math.Round(width * 0.5);
        return (width, height);
    }

    /// <summary>
    /// Every input that affects card size goes into one key: the column count, the round-trip
    /// viewport width, both DPI scales and each section's id and card size. Invariant formatting
    /// keeps the string the same across cultures.
    /// </summary>
    private string GetLibraryHomeCardLayoutKey(double viewportWidth)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        var sectionSizes = string.Join("|", _homeSections.Select(section => section.Id + ":" + section.CardSize));
        return FormattableString.Invariant($"{_libraryGridColumns}|{viewportWidth:R}|{dpi.DpiScaleX:R}|{dpi.DpiScaleY:R}") + "|" + sectionSizes;
    }

    /// <summary>
    /// Each call overwrites the trace source, so the last caller before the callback runs is the
    /// one reported. The queued flag makes sure only one callback is pending at a time.
    /// </summary>
    private void QueueLibraryHomeCardResize(string source = "home_columns_changed")
    {
        if (!CanApplyLibraryHomeCardLayout || Dispatcher.HasShutdownStarted)
        {
            return;
        }
        _libraryHomeCardResizeSource = source;

        if (_libraryHomeCardResizeQueued)
        {
            return;
        }

        _libraryHomeCardResizeQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            // The flag is cleared first so that resize requests arriving during or after this
            // render can queue again.
            _libraryHomeCardResizeQueued = false;
            if (!CanApplyLibraryHomeCardLayout || !TryGetLibraryHomeViewportWidth(out var viewportWidth))
            {
                return;
            }
            // A pending layout forces a re-render even when the key matches the one last applied.
            var layoutChanged = _libraryHomeCardLayoutPending
                || !string.Equals(GetLibraryHomeCardLayoutKey(viewportWidth), _libraryHomeAppliedCardLayout, StringComparison.Ordinal);
            if (!layoutChanged)
            {
                return;
            }

            // Re-renders the last rendered sections. When there are none, nothing is drawn.
            var sections = _libraryHomeLastRenderedSections;
            if (sections is { Length: > 0 })
            {
                RenderLibraryHomeSections(sections, false);
            }
        }));
    }

    private void LibraryHomeSectionsScrollViewer_OnLoaded(object sender, RoutedEventArgs e)
        => QueueLibraryHomeCardResize("home_loaded");

    private void LibraryHomeSectionsScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Only width changes of this scroll viewer count. Vertical scrolling and events bubbling
        // up from nested scroll viewers do not trigger a resize.
        if (ReferenceEquals(e.OriginalSource, LibraryHomeSectionsScrollViewer) &&
            Math.Abs(e.ViewportWidthChange) > 0.01)
        {
            QueueLibraryHomeCardResize("home_viewport_width");
        }
    }

    /// <summary>
    /// Emits a trace only when the layout key differs from the one already applied, so repeated
    /// renders of the same layout stay quiet.
    /// </summary>
    private void TraceLibraryHomeCardLayout(double viewportWidth, string key)
    {
        if (string.Equals(key, _libraryHomeAppliedCardLayout, StringComparison.Ordinal))
        {
            return;
        }

        var dimensions = GetLibraryHomeCardDimensions(_libraryGridColumns, viewportWidth);
        UiPerformanceTrace.Event("HOME_CARD_SIZE", FormattableString.Invariant(
            $"source={_libraryHomeCardResizeSource} columns={_libraryGridColumns} control={LibraryCardSizeSlider?.Value} viewport={viewportWidth:0.##} width={dimensions.Width:0.##} gap={LibraryPosterHorizontalGap:0.##}"));
    }

    /// <summary>
    /// The home page counts as visible only when no library, playlist view, media, person or folder
    /// panel covers it, and the sections panel exists.
    /// </summary>
    private bool IsLibraryHomePageVisible()
        => _isLibraryHomeVisible &&
           LibraryHome?.Visibility == Visibility.Visible &&
           !_isLibraryPlaylistsVisible &&
           _selectedMediaLibrary == null &&
           LibraryMediaDetailsPanel?.Visibility != Visibility.Visible &&
           LibraryPersonDetailsPanel?.Visibility != Visibility.Visible &&
           LibraryFolderItemsPanel?.Visibility != Visibility.Visible &&
           LibraryHomeSectionsPanel != null;

    /// <summary>
    /// Calls from other threads re-enter this handler through the dispatcher at Background
    /// priority. The view model and snapshot generation are therefore touched only on the UI
    /// thread.
    /// </summary>
    private void WatchStateService_OnChanged(object? sender, WatchStateChange change)
    {
        if (_isClosing || Dispatcher.HasShutdownStarted)
        {
            return;
        }
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => WatchStateService_OnChanged(sender, change)));
            return;
        }
        _homeViewModel.InvalidateWatchState(change.Path);
        // The increment is atomic, and it happens for every change, including ones too small to
        // refresh the page.
        Interlocked.Increment(ref _libraryHomeSnapshotSaveGeneration);
        // Compares the previous and new positions against the started and next-episode-watched
        // thresholds. Small progress moves that cross neither threshold do not redraw the home
        // page.
        var heavyHomeStateChanged = HomeViewModel.IsRelevantProgressChange(change,
            HasReachedStartedThreshold(change.PreviousPosition, change.PreviousDuration),
            HasReachedStartedThreshold(change.Position, change.Duration),
            HasReachedNextEpisodeWatchedThreshold(change.PreviousPosition, change.PreviousDuration),
            HasReachedNextEpisodeWatchedThreshold(change.Position, change.Duration));

        if (!heavyHomeStateChanged)
        {
            return;
        }
        QueueLibraryHomeWatchStateRefresh();
    }

    private void QueueLibraryHomeWatchStateRefresh()
    {
        // Skips when the page is hidden, a refresh is already queued or the view model holds no
        // pending changes.
        if (_isClosing || !IsLibraryHomePageVisible() || _homeWatchRefreshQueued || !_homeViewModel.HasPendingWatchChanges)
        {
            return;
        }

        _homeWatchRefreshQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            _homeWatchRefreshQueued = false;
            // Visibility is checked again because the page may have been hidden between queuing
            // and running.
            if (!_isClosing && IsLibraryHomePageVisible())
            {
                RefreshLibraryHomeSections("watch_state");
            }
        }));
    }

    /// <summary>
    /// Copies the sources into an array and indexes positions in it by path and by library key plus
    /// source path. A path in several libraries maps to several positions. The configuration
    /// fingerprint lets the incremental refresh reject sources captured under another
    /// configuration.
    /// </summary>
    private void CaptureLibraryHomeLiveSources(IReadOnlyList<(MediaLibraryData Library, string Path, TmdbMediaMetadata Metadata, DateTime RootActivityUtc, string SourcePath, bool Navigable)> sources)
    {
        _homeLiveSources = sources.ToArray();
        _homeLiveSourcesUsable = true;
        _homeLiveSourceConfiguration = GetLibraryHomeConfigurationFingerprint(true);
        _homeLiveSourceIndices.Clear();
        _homeLiveSourceGroupIndices.Clear();
        for (var index = 0; index < _homeLiveSources.Length; index++)
        {
            var source = _homeLiveSources[index];
            if (!_homeLiveSourceIndices.TryGetValue(source.Path, out var indices))
            {
                _homeLiveSourceIndices[source.Path] = indices = new List<int>();
            }
            indices.Add(index);

            var groupKey = GetLibraryHomeKey(source.Library) + "|" + source.SourcePath;
            if (!_homeLiveSourceGroupIndices.TryGetValue(groupKey, out var groupIndices))
            {
                _homeLiveSourceGroupIndices[groupKey] = groupIndices = new List<int>();
            }
            groupIndices.Add(index);
        }
    }

    /// <summary>
    /// Returns false without changing anything when nothing is pending, the live sources are
    /// unusable, nothing has been rendered or the configuration changed since capture. With
    /// mobileOnly set, results go to the mobile snapshot and nothing is rendered or accepted.
    /// </summary>
    private bool TryRefreshLibraryHomeWatchState(bool mobileOnly = false)
    {
        using var scope = UiPerformanceTrace.EnterUiOperation("home.watch-state-projection");
        if (!_homeViewModel.HasPendingWatchChanges || !_homeLiveSourcesUsable)
        {
            return false;
        }

        var rendered = mobileOnly
            ? _mobileHomeSections ?? _libraryHomeLastRenderedSections
            : _libraryHomeLastRenderedSections;
        if (rendered == null ||
            !string.Equals(_homeLiveSourceConfiguration, GetLibraryHomeConfigurationFingerprint(true), StringComparison.Ordinal))
        {
            return false;
        }

        var changedPaths = _homeViewModel.PendingWatchPaths;
        var changedGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var affectedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in changedPaths)
        {
            if (!_homeLiveSourceIndices.TryGetValue(path, out var indices))
            {
                continue;
            }

            foreach (var sourceIndex in indices)
            {
                var source = _homeLiveSources[sourceIndex];
                // A removed progress record resets the activity to DateTime.MinValue. The tuple is
                // a copy, so it must be written back to the array.
                source.RootActivityUtc = _libraryMediaProgress.TryGetValue(path, out var progress)
                    ? progress.UpdatedUtc
                    : DateTime.MinValue;
                _homeLiveSources[sourceIndex] = source;
                var libraryKey = GetLibraryHomeKey(source.Library);
                affectedKeys.Add(libraryKey);
                changedGroups.Add(libraryKey + "|" + source.SourcePath);
            }
        }

        // None of the changed paths are in the live sources, so there is nothing to redraw. Only
        // the desktop path marks the changes as accepted.
        if (changedGroups.Count == 0)
        {
            if (!mobileOnly)
            {
                _homeViewModel.AcceptWatchState(changedPaths);
            }

            return true;
        }

        // Fingerprints are recomputed for every source in each changed group, not just the changed
        // paths.
        UpdateLibraryHomeProgressFingerprints(
            changedGroups.SelectMany(group => _homeLiveSourceGroupIndices[group]).Select(index => _homeLiveSources[index]),
            false);

        var refreshedSections = new List<FusePlayer.Services.LibraryHomeSnapshotSection>();

        foreach (var configuration in _homeSections.Where(item => item.Enabled))
        {
            var current = rendered.FirstOrDefault(item => item.Id == configuration.Id);
            // A section with no library keys covers all libraries, so any change affects it.
            var affected = configuration.LibraryKeys.Count == 0 || configuration.LibraryKeys.Any(affectedKeys.Contains);
            // For these sections, which entries appear or their order depends on watch state, so
            // affected ones are rebuilt from the live sources. The other sections keep their
            // entries and only get card state patched.
            var resortAffectedPinned = configuration.HideWatched || configuration.SortCriterion == "Dernière lecture" ||
                configuration.Id is "Continue" or "RecentlyWatched" or "SeriesStarted" or "NextEpisodes" or "Unwatched" or "Playlist";
            if (affected && resortAffectedPinned)
            {
                AddSnapshotSection(configuration.Id,
                    HomeSectionSettingsCatalog.Title(configuration.Id),
                    BuildConfiguredHomeSection(configuration, _homeLiveSources),
                    refreshedSections);
            }
            else if (current != null)
            {
                // Works on a clone so the previously rendered snapshot is not mutated.
                var preserved = CloneLibraryHomeSnapshotSections(new[] { current })[0];
                foreach (var entry in preserved.Entries)
                {
                    if (!_homeLiveSourceIndices.TryGetValue(entry.Path, out var groupIndices))
                    {
                        continue;
                    }
                    // Picks the live source in the entry's own library, or -1 when the path is
                    // known only in other libraries.
                    var source = groupIndices.FirstOrDefault(candidate =>
                        string.Equals(GetLibraryHomeKey(_homeLiveSources[candidate].Library), entry.LibraryKey, StringComparison.OrdinalIgnoreCase), -1);
                    if (source < 0)
                    {
                        continue;
                    }
                    var live = _homeLiveSources[source];
                    // Only entries whose library and source group changed get a new card state and
                    // fingerprint.
                    if (!changedGroups.Contains(entry.LibraryKey + "|" + live.SourcePath))
                    {
                        continue;
                    }
                    entry.CardState = GetLibraryHomeCardState(entry.Path, live.Library);
                    // A parse failure leaves the default selection kind.
                    Enum.TryParse<LibrarySelectionKind>(entry.SelectionKind, out var preservedKind);
                    entry.RenderFingerprint = GetLibraryHomeEntryFingerprint(new LibraryHomeMediaEntry(
                        live.Library, entry.Path, entry.Metadata, entry.ActivityUtc, entry.SourcePath,
                        preservedKind, entry.SeriesTmdbId, entry.SeasonNumber, null));
                }
                refreshedSections.Add(preserved);
            }
        }

        if (mobileOnly)
        {
            _mobileHomeSections = CloneLibraryHomeSnapshotSections(refreshedSections);
            return true;
        }

        // The scroll position is saved and restored around the re-render so the user keeps their
        // place.
        var localVerticalOffset = LibraryHomeSectionsScrollViewer?.VerticalOffset ?? 0;
        _homeConfiguredEmptyAllowed = refreshedSections.Count == 0;
        RenderLibraryHomeSections(refreshedSections, true);
        LibraryHomeSectionsScrollViewer?.ScrollToVerticalOffset(localVerticalOffset);
        _homeViewModel.AcceptWatchState(changedPaths);
        UiPerformanceTrace.Event("HOME_WATCH_STATE_APPLIED", $"paths={changedPaths.Length} groups={changedGroups.Count} sections={refreshedSections.Count}");
        return true;
    }

    /// <summary>
    /// Patches a card in place only when its stored entry has the same source, selection kind,
    /// series and season and its content is a StackPanel. It finds the grid holding the poster
    /// image host, replaces the viewed badge and progress overlays, and stores the new entry in
    /// Tag. Returning false leaves the card untouched.
    /// </summary>
    private bool TryUpdateLibraryHomeWatchCard(Button card, LibraryHomeMediaEntry entry)
    {
        if (card.Tag is not LibraryHomeMediaEntry previous ||
            !string.Equals(previous.SourcePath, entry.SourcePath, StringComparison.OrdinalIgnoreCase) ||
            previous.SelectionKind != entry.SelectionKind ||
            previous.SeriesTmdbId != entry.SeriesTmdbId ||
            previous.SeasonNumber != entry.SeasonNumber ||
            card.Content is not StackPanel root)
        {
            return false;
        }

        var grid = root.Children.OfType<Border>().Select(static border => border.Child)
            .OfType<Grid>()
            .FirstOrDefault(grid => grid.Children.OfType<Border>()
                .Any(border => string.Equals(border.Uid, "LibraryPosterImageHost",
                    StringComparison.Ordinal)));
        if (grid == null)
        {
            return false;
        }

        var obsoleteOverlays = grid.Children.OfType<FrameworkElement>()
            .Where(static child => child.Tag is "LibraryViewedBadge" or "LibraryProgressOverlay")
            .ToArray();
        foreach (var overlay in obsoleteOverlays)
        {
            grid.Children.Remove(overlay);
        }
        AddLibraryProgressOverlay(grid, entry.Path, card.Width, entry.Library, entry.CardState);
        card.Tag = entry;
        return true;
    }

    /// <summary>
    /// Reads the genre stored for the selected library, or null when no library or genre view
    /// exists. Setting it replaces the whole genre view through SetLibraryGenreState.
    /// </summary>
    private string? _navigationLocalGenre
    {
        get => _selectedMediaLibrary is { } library && _libraryGenreView is { } state
            ? state.ForLibrary(FusePlayer.Services.NavigationService.EnsureLibraryIdentity(library))
            : null;
        set => SetLibraryGenreState(_selectedMediaLibrary, value);
    }

    /// <summary>
    /// Blank text and the "all genres" label in raw, English or localized form all mean no filter
    /// and become null. Any other value is trimmed.
    /// </summary>
    private static string? NormalizeLibraryGenreChoice(string? value)
        => string.IsNullOrWhiteSpace(value) ||
           string.Equals(value, AllLibraryGenresLabel, StringComparison.OrdinalIgnoreCase) ||
           string.Equals(value, "All genres", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(value, FusePlayer.Services.LocalizationService.Get(AllLibraryGenresLabel), StringComparison.CurrentCultureIgnoreCase)
            ? null
            : value.Trim();

    private void SetLibraryGenreState(MediaLibraryData? library, string? genre)
    {
        // The generation increments on every call, including clears and repeats of the same genre.
        _libraryGenreRequestGeneration++;
        var normalized = NormalizeLibraryGenreChoice(genre);
        _libraryGenreView = library == null || normalized == null
            ? null
            : new FusePlayer.Services.LibraryGenreViewState(
                FusePlayer.Services.NavigationService.EnsureLibraryIdentity(library),
                normalized);
    }

    private static string? NavigationGenre(FusePlayer.Services.LibraryNavigationState state)
        => FusePlayer.Services.LibraryGenreViewState.FromNavigation(state);
}
