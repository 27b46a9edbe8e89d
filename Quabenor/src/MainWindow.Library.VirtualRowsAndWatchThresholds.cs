/*
 * Lays out library items as virtual rows of lazily built cards, and tracks watch progress against
 * configurable thresholds. Virtual rows group the ordered paths by the current column count, and
 * each card's element is built only when its factory delegate runs, with tracing of creation,
 * unload and reuse. A separate batch path fills the items panel with shells in groups of 32 and
 * then fills them in groups of 8 at idle dispatcher priority. That path stops when the render
 * generation changes and waits while a context menu or association dialog is open. The watch-state
 * helpers normalize threshold settings and hand threshold checks and progress records to the watch
 * state service; they also invalidate smart playlists and refresh card presentation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FusePlayer.Models;
using FusePlayer.Services;
using FusePlayer.Playback;

namespace FusePlayer;

public partial class MainWindow : Window
{
    private void ReconcileLibraryVirtualRows(IReadOnlyList<string> ordered, IReadOnlyCollection<string> pathsToRefresh, bool duplicateContext)
    {
        // Grid view clamps the column count to between 4 and LibraryGridColumnsMaximum, and list
        // view always puts one path in each row.
        var columns = _libraryUsesGridView ? Math.Clamp(_libraryGridColumns, 4, LibraryGridColumnsMaximum) : 1;
        // A change in column count or duplicate context changes every row's makeup, so rows are
        // not patched one by one; the full rebuild path runs instead.
        if (_libraryVirtualColumns != columns || _libraryVirtualDuplicateContext != duplicateContext)
        {
            SetLibraryVirtualItems(ordered, duplicateContext);
            return;
        }

        // Paths are compared ignoring case, as everywhere else in this reconcile.
        var refresh = new HashSet<string>(pathsToRefresh, StringComparer.OrdinalIgnoreCase);
        // Ceiling division: 10 paths in 4 columns give (10 + 3) / 4 = 3 rows, and the last row
        // holds 2 paths.
        var rowCount = ordered.Count == 0 ? 0 : (ordered.Count + columns - 1) / columns;
        for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
        {
            var paths = ordered.Skip(rowIndex * columns).Take(columns).ToArray();
            // Rows past the current count are appended when the ordered list has grown.
            if (rowIndex >= _libraryVirtualRows.Count)
            {
                _libraryVirtualRows.Add(CreateLibraryVirtualRow(paths, duplicateContext));
            }
            else if (!_libraryVirtualRows[rowIndex].Cards.Select(card => card.Path).SequenceEqual(paths, StringComparer.OrdinalIgnoreCase)
                || paths.Any(refresh.Contains))
            {
                // An existing row is replaced only when its card paths differ in order or
                // identity, or when one of its paths was asked to refresh. Unchanged rows keep
                // their existing source objects.
                _libraryVirtualRows[rowIndex] = CreateLibraryVirtualRow(paths, duplicateContext);
            }
        }
        // Trailing rows are dropped when the list has shrunk, so the row count equals rowCount.
        while (_libraryVirtualRows.Count > rowCount)
        {
            _libraryVirtualRows.RemoveAt(_libraryVirtualRows.Count - 1);
        }
        // The layout state is recorded so that the next call can tell whether an in-place
        // reconcile is possible.
        _libraryVirtualColumns = columns;
        _libraryVirtualDuplicateContext = duplicateContext;
    }

    private void SetLibraryVirtualItems(IReadOnlyList<string> ordered, bool duplicateContext)
    {
        var columns = _libraryUsesGridView ? Math.Clamp(_libraryGridColumns, 4, LibraryGridColumnsMaximum) : 1;
        // Nothing happens when the columns, the duplicate context and the flattened card path
        // sequence all match what is already shown.
        if (_libraryVirtualColumns == columns
            && _libraryVirtualDuplicateContext == duplicateContext
            && _libraryVirtualRows.SelectMany(row => row.Cards).Select(card => card.Path).SequenceEqual(ordered, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        List<LibraryMediaRowSource> rows = new(ordered.Count == 0 ? 0 : (ordered.Count + columns - 1) / columns);
        for (var start = 0; start < ordered.Count; start += columns)
        {
            rows.Add(CreateLibraryVirtualRow(ordered.Skip(start).Take(columns), duplicateContext));
        }

        _libraryVirtualColumns = columns;
        _libraryVirtualDuplicateContext = duplicateContext;
        // Rebuild statistics are traced only for 50 or more paths. The before count is read here,
        // before ReplaceAll overwrites the rows.
        if (ordered.Count >= 50)
        {
            UiPerformanceTrace.Event("CARD_REBUILD_STATS", $"scope=library source_rows_before={_libraryVirtualRows.Count} " +
                $"source_rows_after={rows.Count} card_sources={ordered.Count}");
        }
        // The whole row set is swapped in one call rather than by clearing and adding.
        _libraryVirtualRows.ReplaceAll(rows);
    }

    private LibraryMediaRowSource CreateLibraryVirtualRow(IEnumerable<string> paths, bool duplicateContext)
    {
        // Each card source wraps a factory, so the element is built only when the factory is
        // invoked. Embedded playlists take precedence over media items, and grid or list view is
        // read when the factory runs, not when the row is built.
        return new LibraryMediaRowSource(paths.Select(path => new LibraryMediaCardSource(path, () =>
        {
            var started = UiPerformanceTrace.Start();
            FrameworkElement element;
            if (_libraryEmbeddedPlaylists.TryGetValue(path, out var playlist))
            {
                element = _libraryUsesGridView
                    ? CreateCustomPlaylistCard(playlist)
                    : CreateCustomPlaylistListCard(playlist);
            }
            else
            {
                _libraryMetadataByFile.TryGetValue(path, out var metadata);
                element = CreateLibraryMediaItem(path, metadata, duplicateContext);
            }
            // The creation time is reported only when EndIfSlow judges it over the threshold of 8;
            // the card counter increments every time.
            UiPerformanceTrace.EndIfSlow("card.create", started, 8, "file=" + Path.GetFileName(path) +
                " view=" + (_libraryUsesGridView ? "grid" : "list"));
            UiPerformanceTrace.CardCreated();
            // These flags belong to a single element. Load, unload, load again counts one recycle,
            // and repeated Unloaded events without a Loaded in between count only one unload.
            var loadedOnce = false;
            var unloaded = false;
            element.Loaded += delegate
            {
                if (loadedOnce && unloaded)
                {
                    UiPerformanceTrace.CardRecycled();
                }
                loadedOnce = true;
                unloaded = false;
            };
            element.Unloaded += delegate
            {
                if (!unloaded)
                {
                    unloaded = true;
                    UiPerformanceTrace.CardUnloaded();
                }
            };
            return element;
        })).ToArray(), GetLibraryVirtualRowHeight());
    }

    private double GetLibraryVirtualRowHeight()
    {
        if (_libraryUsesGridView)
        {
            var (_, cardHeight) = GetLibraryPosterCardDimensions(_libraryGridColumns);
            // Grid row height is the poster card height plus the title and year heights, plus 4
            // and 24, rounded up so that rows get whole-pixel heights.
            return Math.Ceiling(cardHeight + LibraryPosterTitleHeight + LibraryPosterYearHeight + 4 + (24D));
        }

        var dimensions = GetLibraryListItemDimensions(_libraryListSizePercent);
        // List rows use the list item height computed with both of its boolean options set.
        return GetLibraryListItemHeight(dimensions, true, true);
    }

    /// <summary>
    /// Updates the height of existing rows in place, without rebuilding their cards.
    /// </summary>
    private void UpdateLibraryVirtualRowHeights()
    {
        var rowHeight = GetLibraryVirtualRowHeight();
        foreach (var row in _libraryVirtualRows)
        {
            row.RowHeight = rowHeight;
        }
    }

    /// <summary>
    /// Walks the panel's visual tree depth first with an explicit stack and yields buttons whose
    /// Uid names one of the three card kinds. The walk runs lazily as the caller enumerates, yields
    /// nothing when the panel is null, and also descends into matched buttons.
    /// </summary>
    private IEnumerable<Button> EnumerateRealizedLibraryMediaButtons()
    {
        if (LibraryFolderItemsPanel == null)
        {
            yield break;
        }
        var pending = new Stack<DependencyObject>();
        pending.Push(LibraryFolderItemsPanel);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            var children = VisualTreeHelper.GetChildrenCount(current);
            for (var index = 0; index < children; index++)
            {
                var child = VisualTreeHelper.GetChild(current, index);
                if (child is Button button && (button.Uid == "LibraryPosterCard" || button.Uid == "LibraryEmbeddedPlaylistCard" || button.Uid == "LibraryListMediaItem"))
                {
                    yield return button;
                }
                pending.Push(child);
            }
        }
    }

    private void RenderLibraryItemsBatch(IReadOnlyList<string> ordered, int renderGeneration, int startIndex)
    {
        // A newer render bumps the generation, so stale batches stop quietly here, as they do when
        // the window is closing.
        if (LibraryFolderItemsPanel == null || renderGeneration != _libraryRenderGeneration || _isClosing)
        {
            return;
        }

        // While a context menu or association dialog is open, adding items is put off and retried
        // after a short delay on a background path.
        if (_openContextMenuCount > 0 || _activeLibraryAssociationDialogs.Any(dialog => dialog.IsVisible))
        {
            _ = ResumeLibraryItemsBatchWhenInteractionEndsAsync(ordered, renderGeneration, startIndex);
            return;
        }

        // Up to 32 shells are added per pass. For 70 paths the passes cover 0–31, 32–63 and 64–69,
        // and then hydration begins.
        var endIndex = Math.Min(startIndex + 32, ordered.Count);
        // The duplicate context is read again in each batch from the status filter, matching its
        // resolved key "Doublons".
        var isDuplicateContext = string.Equals(ResolveLibraryFilterKey((LibraryStatusFilterCombo?.SelectedItem as string), LibraryStatusFilterKeys), "Doublons", StringComparison.OrdinalIgnoreCase);
        for (var i = startIndex; i < endIndex; i++)
        {
            var path = ordered[i];
            _libraryMetadataByFile.TryGetValue(path, out var metadata);
            LibraryFolderItemsPanel.Items.Add(CreateLibraryMediaItemShell(path, metadata, isDuplicateContext));
        }

        if (endIndex < ordered.Count)
        {
            // Each next batch is posted at ContextIdle, so input and rendering can run between
            // batches.
            _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
                RenderLibraryItemsBatch(ordered, renderGeneration, endIndex)));
            return;
        }

        // Once every shell exists, hydration starts again from index 0 over the same ordered list.
        _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
            HydrateLibraryItemsBatch(ordered, renderGeneration, 0)));
    }

    private void HydrateLibraryItemsBatch(IReadOnlyList<string> ordered, int renderGeneration, int startIndex)
    {
        if (LibraryFolderItemsPanel == null || renderGeneration != _libraryRenderGeneration || _isClosing)
        {
            return;
        }

        // Unlike shell rendering, hydration waits by reposting itself at ContextIdle instead of
        // using a timed delay.
        if (_openContextMenuCount > 0 || _activeLibraryAssociationDialogs.Any(dialog => dialog.IsVisible))
        {
            _ = Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.ContextIdle,
                new Action(() => HydrateLibraryItemsBatch(ordered, renderGeneration, startIndex)));
            return;
        }

        // Hydration builds full items, so it handles only 8 per pass.
        var endIndex = Math.Min(startIndex + 8, ordered.Count);
        var isDuplicateContext = string.Equals(ResolveLibraryFilterKey((LibraryStatusFilterCombo?.SelectedItem as string), LibraryStatusFilterKeys), "Doublons", StringComparison.OrdinalIgnoreCase);
        for (var i = startIndex; i < endIndex; i++)
        {
            // Indexes with no item or with a non-Button item are skipped, so a panel changed in
            // the meantime does not throw.
            if (i >= LibraryFolderItemsPanel.Items.Count || LibraryFolderItemsPanel.Items[i] is not Button shell)
            {
                continue;
            }

            // The shell's Tag must still equal the path at this index; otherwise the slot is left
            // alone.
            if (shell.Tag is not string tag || !string.Equals(tag, ordered[i], StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            _libraryMetadataByFile.TryGetValue(tag, out var metadata);
            var hydrated = CreateLibraryMediaItem(tag, metadata, isDuplicateContext);
            // The full item is built separately and its visual properties are copied onto the
            // shell, so the shell keeps its place in the panel.
            shell.Content = hydrated.Content;
            shell.Style = hydrated.Style;
            shell.Uid = hydrated.Uid;
            shell.Width = hydrated.Width;
            shell.Height = hydrated.Height;
            shell.Margin = hydrated.Margin;
            shell.Padding = hydrated.Padding;
            shell.HorizontalContentAlignment = hydrated.HorizontalContentAlignment;
            shell.VerticalContentAlignment = hydrated.VerticalContentAlignment;
        }

        if (endIndex < ordered.Count)
        {
            _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
                HydrateLibraryItemsBatch(ordered, renderGeneration, endIndex)));
            return;
        }

        // Batch rendering ends here, and after that the rendered snapshot is captured for the
        // selected library.
        _libraryItemBatchRenderInProgress = false;
        if (_selectedMediaLibrary != null)
        {
            CaptureLibraryRenderedSnapshot(_selectedMediaLibrary);
        }
        // Refresh requests that queued up during the batch render are replayed once. The queue is
        // cleared before dispatch so that new requests collect again.
        if (_pendingLibraryMediaRefreshPaths.Count > 0)
        {
            var pendingPaths = _pendingLibraryMediaRefreshPaths.ToArray();
            var preserveScroll = _pendingLibraryMediaRefreshPreservesScroll;
            _pendingLibraryMediaRefreshPaths.Clear();
            _pendingLibraryMediaRefreshPreservesScroll = false;
            _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
                RenderFilteredLibraryItems(pendingPaths, preserveScroll)));
        }
        if (!_libraryUsesGridView)
        {
            return;
        }
        // In grid view, poster sizing runs after a forced layout pass, at idle, and checks the
        // state again first.
        _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
        {
            if (LibraryFolderItemsPanel == null || _isClosing || !_libraryUsesGridView)
            {
                return;
            }
            LibraryFolderItemsPanel.UpdateLayout();
            ApplyLibraryPosterCardSize(_libraryGridColumns);
        }));
    }

    private async Task ResumeLibraryItemsBatchWhenInteractionEndsAsync(
        IReadOnlyList<string> ordered,
        int renderGeneration,
        int startIndex)
    {
        // ConfigureAwait(false) lets the delay finish off the UI thread, and InvokeAsync then
        // brings the batch back to the dispatcher at Background priority.
        await Task.Delay(75).ConfigureAwait(false);
        if (_isClosing)
        {
            return;
        }

        await Dispatcher.InvokeAsync(
            () => RenderLibraryItemsBatch(ordered, renderGeneration, startIndex),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// A title is in progress only when its state can be updated from the current media, it is not
    /// watched, and its position has passed the started threshold.
    /// </summary>
    private Boolean IsLibraryMediaInProgress(String path)
    {
        var progress = GetLibraryMediaProgressState(path);
        return progress.CanUpdateFromCurrentMedia &&
               !progress.IsWatched &&
               HasReachedStartedThreshold(
                   progress.PositionMilliseconds,
                   progress.DurationMilliseconds);
    }

    private Boolean IsLibraryMediaToWatch(String path)
    {
        // "To watch" is the remainder: neither watched nor in progress.
        return !IsLibraryMediaWatched(path) && !IsLibraryMediaInProgress(path);
    }

    private Boolean IsLibraryMediaWatched(String path)
    {
        return GetLibraryMediaProgressState(path).IsWatched;
    }

    /// <summary>
    /// Matching trims and ignores case. "percent" is an alias for percentage mode, and any unknown
    /// or null mode falls back to percentage.
    /// </summary>
    private static String NormalizeWatchedThresholdMode(String mode)
    {
        if (String.Equals(mode?.Trim(), WatchedThresholdPercentageMode, StringComparison.OrdinalIgnoreCase) || String.Equals(mode?.Trim(), "percent", StringComparison.OrdinalIgnoreCase))
        {
            return WatchedThresholdPercentageMode;
        }

        return String.Equals(mode?.Trim(), WatchedThresholdTimeMode, StringComparison.OrdinalIgnoreCase)
            ? WatchedThresholdTimeMode
            : WatchedThresholdPercentageMode;
    }

    private static Double NormalizeWatchedThresholdValue(String mode, Double value)
    {
        // NaN or infinite values become 5 before clamping. Percentage mode clamps to 1–100 and any
        // other mode to 1–1440, so a time value of 2000 becomes 1440.
        if (Double.IsNaN(value) || Double.IsInfinity(value))
        {
            value = 5D;
        }

        // Only a mode that equals the percentage constant gets the 1–100 range; an un-normalized
        // alias falls into the wider range.
        return String.Equals(mode, WatchedThresholdPercentageMode, StringComparison.OrdinalIgnoreCase)
            ? Math.Clamp(value, 1D, 100D)
            : Math.Clamp(value, 1D, 1440D);
    }

    /// <summary>
    /// Started thresholds follow exactly the same mode and value rules as watched thresholds.
    /// </summary>
    private static String NormalizeStartedThresholdMode(String mode)
    {
        return NormalizeWatchedThresholdMode(mode);
    }

    private static Double NormalizeStartedThresholdValue(String mode, Double value)
    {
        return NormalizeWatchedThresholdValue(mode, value);
    }

    private Boolean HasReachedNextEpisodeWatchedThreshold(Int64 positionMilliseconds, Int64 durationMilliseconds)
    {
        return WatchStateService.ReachedNextEpisode(
            positionMilliseconds,
            durationMilliseconds,
            _nextEpisodeWatchedThresholdMode,
            _nextEpisodeWatchedThresholdValue);
    }

    private void MaybeMarkCurrentEpisodeWatchedOnNextEpisode(String nextPath)
    {
        // Only an episode change within the same series, with the option turned on, can mark the
        // current episode as watched.
        if (!_markEpisodeWatchedOnNextEpisode ||
            _currentMedia == null ||
            !IsEpisodeTransitionWithinOneSeries(_currentMedia.Location, nextPath))
        {
            return;
        }

        // A pending seek target takes precedence over the player's time, because it is where
        // playback is headed; a negative time is clamped to 0.
        var currentPosition = _pendingSeekTarget ?? Math.Max(0, _mediaPlayer.Time);
        var currentDuration = Math.Max(0, _mediaPlayer.Length);
        if (!HasReachedNextEpisodeWatchedThreshold(currentPosition, currentDuration))
        {
            return;
        }

        MarkCurrentMediaAsWatched();
        // The session is persisted right away so that the watched mark survives the change of
        // media.
        PersistSession();
    }

    private Boolean IsEpisodeTransitionWithinOneSeries(String currentPath, String nextPath)
    {
        // Blank paths, or the same path compared with itself, are never treated as an episode
        // transition.
        if (String.IsNullOrWhiteSpace(currentPath) ||
            String.IsNullOrWhiteSpace(nextPath) ||
            String.Equals(currentPath, nextPath, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!TryGetEpisodeWatchIdentity(currentPath, out var currentSeriesId, out var currentSeason, out var currentEpisode) ||
            !TryGetEpisodeWatchIdentity(nextPath, out var nextSeriesId, out var nextSeason, out var nextEpisode))
        {
            return false;
        }

        // Both must be the same series and differ in season or in episode.
        return currentSeriesId == nextSeriesId && (currentSeason != nextSeason || currentEpisode != nextEpisode);
    }

    private Boolean TryGetEpisodeWatchIdentity(String path, out Int32 seriesId, out Int32 season, out Int32 episode)
    {
        // The filtered metadata map is tried first, then the full map.
        if (!_libraryMetadataByFile.TryGetValue(path, out var metadata)
            && !_libraryFullMetadataByFile.TryGetValue(path, out metadata))
        {
            seriesId = season = episode = 0;
            return false;
        }

        seriesId = GetSeriesTmdbId(metadata);
        season = metadata.SeasonNumber ?? 0;
        episode = metadata.EpisodeNumber ?? 0;

        // When metadata has no season, a season parsed from the path is used; the parsed episode
        // is ignored.
        if (!metadata.SeasonNumber.HasValue && TryGetSeriesSeasonEpisode(path, out var parsedSeason, out _))
        {
            season = parsedSeason;
        }

        // An identity needs a positive series id and an episode number of zero or more; the season
        // may stay 0.
        return seriesId > 0 && metadata.EpisodeNumber is >= 0;
    }

    private Boolean HasReachedStartedThreshold(Int64 positionMilliseconds, Int64 durationMilliseconds)
    {
        return WatchStateService.ReachedStarted(positionMilliseconds, durationMilliseconds, _startedThresholdMode, _startedThresholdValue);
    }

    private Boolean HasReachedWatchedThreshold(Int64 positionMilliseconds, Int64 durationMilliseconds)
    {
        return WatchStateService.ReachedWatched(positionMilliseconds, durationMilliseconds, _watchedThresholdMode, _watchedThresholdValue);
    }

    private void ApplyWatchedThresholdToLoadedProgress()
    {
        _watchStateService.ApplyWatchedThreshold(_watchedThresholdMode, _watchedThresholdValue);
    }

    private (Boolean CanUpdateFromCurrentMedia, Boolean IsWatched, Double ProgressPercent, Int64 PositionMilliseconds, Int64 DurationMilliseconds) GetLibraryMediaProgressState(String path)
    {
        // Live player time and length are used only for the current or last media location, and
        // only while the player reports a positive length.
        var isCurrent = String.Equals(_currentMedia?.Location ?? _lastMediaLocation, path, StringComparison.OrdinalIgnoreCase) && _mediaPlayer.Length > 0;
        // Metadata runtime is converted to milliseconds, so 45 minutes becomes 2,700,000.
        Int64? metadataDuration = _libraryMetadataByFile.TryGetValue(path, out var metadata) && metadata.RuntimeMinutes is > 0
            ? metadata.RuntimeMinutes.Value * 60000L
            : null;
        return _watchStateService.GetProgressState(
            path,
            isCurrent ? _mediaPlayer.Time : null,
            isCurrent ? _mediaPlayer.Length : null,
            metadataDuration);
    }

    private void RecordLibraryMediaProgress(String location, Int64 positionMilliseconds, Int64 durationMilliseconds, Boolean forceWatched = false)
    {
        // Blank locations or non-positive durations are ignored, since no progress ratio exists
        // for them.
        if (String.IsNullOrWhiteSpace(location) || durationMilliseconds <= 0)
        {
            return;
        }

        var becameWatched = _watchStateService.RecordProgress(
            location,
            positionMilliseconds,
            durationMilliseconds,
            _watchedThresholdMode,
            _watchedThresholdValue,
            forceWatched);
        // On the library home view only this media's watch-state entry is invalidated; elsewhere
        // the whole smart playlist catalog is.
        if (_isLibraryHomeVisible)
        {
            _smartPlaylistService.InvalidateMedia(location, "WatchState", _mediaLibraries, _customPlaylists);
        }
        else
        {
            _smartPlaylistService.InvalidateCatalog();
        }
        // Card actions and watch-state presentation refresh only when this record moved the title
        // to watched.
        if (becameWatched)
        {
            QueueCardQuickActionRefresh(location);
            RefreshLibraryWatchStatePresentation([]);
        }
    }

    private void MarkCurrentMediaAsWatched()
    {
        if (_currentMedia == null || _mediaPlayer.Length <= 0)
        {
            return;
        }

        // Records the position as the full length and forces the watched flag.
        RecordLibraryMediaProgress(_currentMedia.Location, _mediaPlayer.Length, _mediaPlayer.Length, true);
    }

    private IEnumerable<String> GetLibraryMetadataValues(
        String path,
        String criterion,
        TmdbMediaMetadata metadataOverride = null)
    {
        // When a canonical movie work exists and has metadata, that metadata replaces even an
        // explicit override.
        var metadata = metadataOverride ?? _libraryMetadataByFile.GetValueOrDefault(path);
        var canonical = _mediaRepository.GetMovieWork(path)?.Canonical;
        if (canonical is not null && _libraryMetadataByFile.TryGetValue(canonical.Path, out var canonicalMetadata))
        {
            metadata = canonicalMetadata;
        }

        if (metadata == null)
        {
            return [];
        }

        // Criteria are matched by their French keys. Year takes only four-digit tokens, and reads
        // SecondaryText when ReleaseYear is blank.
        return criterion switch
        {
            "Aucun tri" => [],
            "Genre" => SplitLibraryValues(metadata.Genres),
            "Année" => SplitLibraryValues(String.IsNullOrWhiteSpace(metadata.ReleaseYear) ? metadata.SecondaryText : metadata.ReleaseYear)
                .Where(value => value.Length == 4 && value.All(Char.IsDigit)),
            "Classification" => SplitLibraryValues(metadata.ContentRating),
            "Réalisateur" => SplitLibraryValues(metadata.Directors),
            "Acteur" => metadata.Cast.Select(member => member.Name).Where(name => !String.IsNullOrWhiteSpace(name)),
            "Scénariste" => SplitLibraryValues(metadata.Writers),
            "Producteur" => SplitLibraryValues(metadata.Producers),
            "Pays" => SplitLibraryValues(metadata.Countries),
            "Studio" => SplitLibraryValues(metadata.Studios),
            "Emplacement du dossier" => [Path.GetDirectoryName(path) ?? String.Empty],
            _ => []
        };
    }

    /// <summary>
    /// Keys are chosen in order of precedence: series folder identity first, then episode fields,
    /// then the generic type, id, title and year key.
    /// </summary>
    private static String GetLibraryDuplicateKey(String path, TmdbMediaMetadata metadata, MediaLibraryData library = null)
    {
        // Pulls a code such as "S01E02" from "Show.S01E02"; the value is empty when there is no
        // match.
        var fileEpisodeCode = Regex.Match(Path.GetFileNameWithoutExtension(path), @"(?i)\bS\d{1,3}E\d{1,4}\b").Value;
        var mediaType = metadata.MediaType?.Trim().ToLowerInvariant() ?? String.Empty;
        var displayTitle = NormalizeLibraryDuplicateText(metadata.DisplayTitle);
        var secondaryText = NormalizeLibraryDuplicateText(metadata.SecondaryText);
        var releaseYear = metadata.ReleaseYear?.Trim() ?? String.Empty;
        var seriesId = metadata.SeriesTmdbId ?? 0;
        var season = metadata.SeasonNumber ?? 0;
        var episode = metadata.EpisodeNumber ?? 0;
        // The folder group key is the fallback only when the library type is a series library.
        var seriesFolderKey = GetSeriesFolderIdentityKey(path, library)
            ?? (IsSeriesLibrary(library?.Type) ? GetSeriesFolderGroupKey(path, library) : null);
        if (!String.IsNullOrWhiteSpace(seriesFolderKey))
        {
            return $"series-file|{seriesFolderKey}|{mediaType}|{seriesId}|{season}|{episode}|{fileEpisodeCode}|{displayTitle}|{secondaryText}|{releaseYear}";
        }

        // Episode type, a positive season or episode number, or a code in the file name each marks
        // the item as an episode.
        if (String.Equals(metadata.MediaType, "episode", StringComparison.OrdinalIgnoreCase) || season > 0 || episode > 0 || !String.IsNullOrWhiteSpace(fileEpisodeCode))
        {
            return $"episode|{seriesId}|{season}|{episode}|{fileEpisodeCode}|{displayTitle}|{secondaryText}";
        }

        return $"{mediaType}|{metadata.TmdbId}|{displayTitle}|{releaseYear}|{secondaryText}";
    }

    private static String NormalizeLibraryDuplicateText(String value)
    {
        // Trims and collapses runs of whitespace, so "  The   Film " becomes "The Film".
        return String.Join(' ', (value ?? String.Empty).Trim().Split(default(Char[]), StringSplitOptions.RemoveEmptyEntries));
    }

    private static String ResolveLibraryFilterKey(String displayedValue, IReadOnlyList<String> sourceKeys)
    {
        if (String.IsNullOrWhiteSpace(displayedValue))
        {
            // Sort key lists are recognized by reference and default to "Aucun tri"; other lists
            // default to their first key, or to "Tous" when empty.
            return sourceKeys == LibrarySortCriterionKeys || sourceKeys == CustomPlaylistSortCriterionKeys
                ? "Aucun tri"
                : sourceKeys.Count > 0 ? sourceKeys[0] : "Tous";
        }

        // A key matches either its raw value or its localized text, ignoring case in the current
        // culture. Unmatched display text comes back unchanged.
        return sourceKeys.FirstOrDefault(source =>
            String.Equals(source, displayedValue, StringComparison.CurrentCultureIgnoreCase) ||
            String.Equals(LocalizationService.Get(source), displayedValue, StringComparison.CurrentCultureIgnoreCase)) ?? displayedValue;
    }

    private String GetLibrarySortKey(String path, String criterion)
    {
        // The first metadata value for the criterion is the sort key, and it is empty when there
        // are none.
        return GetLibraryMetadataValues(path, criterion).FirstOrDefault() ?? String.Empty;
    }

    private static bool IsLibraryMovieMedia(
        string path,
        TmdbMediaMetadata metadata,
        MediaLibraryData library)
    {
        // A title counts as a movie when the type policy says Movie, or when the policy says
        // Unknown and the file extension is a known media extension.
        var contract = LibraryMediaTypePolicy.Resolve(library?.Type, metadata);
        return contract.Kind == LibraryMediaKind.Movie
            || (contract.Kind == LibraryMediaKind.Unknown
                && MediaExtensions.Contains(Path.GetExtension(path)));
    }
}
