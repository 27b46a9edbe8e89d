/*
 * Builds the ordered list of cards shown for the selected media library from the current status,
 * genre, sort criterion and filter value, then renders it. RenderFilteredLibraryItems takes paths
 * from _libraryAllFiles, drops missing and hidden files, applies the status and value filters, and
 * sorts the result. It then folds collection or series members into one card per group and adds
 * playlist names. When pathsToRefresh is given, it hands off to
 * RefreshRenderedLibraryMediaItemsInPlace while a batch render is running, or to
 * ReconcileLibraryMediaItemsIncrementally otherwise. Without it, it resets the render counters and
 * pending refresh state and replaces the virtual items; the full and incremental paths then
 * capture a snapshot of the selected library.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Recomputes the card order for the selected library; a non-empty pathsToRefresh makes this a
    /// partial update, and preserveScrollPosition is only read on those partial paths.
    /// </summary>
    private void RenderFilteredLibraryItems(
        IReadOnlyCollection<string>? pathsToRefresh = null,
        bool preserveScrollPosition = false)
    {
        // Without the panel nothing is rendered, and no cache is touched either.
        if (LibraryFolderItemsPanel == null) return;
        long renderStarted = UiPerformanceTrace.Start();
        InvalidateSeriesCollectionPaths(pathsToRefresh);
        // Changed paths also drop the selected library's episode index and the additional lookup
        // cache, so both are rebuilt from the new data.
        if (pathsToRefresh != null && pathsToRefresh.Count > 0 &&
            _selectedMediaLibrary != null)
        {
            _librarySeriesEpisodeIndexes.Remove(_selectedMediaLibrary);
            _libraryAdditionalLookupCache = null;
        }

        // In search mode the list is still computed, but the items panel and empty state are kept
        // collapsed below.
        bool isSearchMode = LibraryMediaDetailsPanel?.Visibility == Visibility.Visible;
        UpdateLibraryGenrePresentation();
        var genre = _navigationLocalGenre;
        var status = CurrentLibraryStatusFilterKey();
        var criterion = ResolveLibraryFilterKey((LibrarySortCriterionCombo?.SelectedItem as string), LibrarySortCriterionKeys);
        bool criterionSortDescending = CurrentLibrarySortDescending();
        var selectedValue = LibraryFilterValueCombo?.SelectedItem as string;
        var seriesLibraryContext = IsSeriesLibrary(_selectedMediaLibrary?.Type);
        // Maps each path to its added time in UTC ticks: baseline entries go in first, then a
        // RecentlyAdded entry replaces a value only when it is later. Example: baseline 100 and
        // recent 150 give 150, while recent 80 leaves 100. Paths with no entry sort as 0.
        var addedUtcTicksByPath = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        if (_selectedMediaLibrary != null)
        {
            if (_libraryRecentBaselineCache.TryGetValue(_selectedMediaLibrary,
                    out LibraryRecentBaselineEntry[]? baselineEntries))
            {
                foreach (var entry in baselineEntries)
                {
                    if (entry.AddedUtcTicks > 0)
                        addedUtcTicksByPath[entry.FilePath] = entry.AddedUtcTicks;
                }
            }
            foreach (var entry in _selectedMediaLibrary.RecentlyAdded ??
                new List<LibraryRecentMediaData>())
            {
                if (string.IsNullOrWhiteSpace(entry.Path) || entry.AddedUtc <= DateTime.MinValue)
                    continue;
                long ticks = entry.AddedUtc.ToUniversalTime().Ticks;
                if (!addedUtcTicksByPath.TryGetValue(entry.Path, out long existing) || ticks > existing)
                    addedUtcTicksByPath[entry.Path] = ticks;
            }
        }
        // Group keys are only computed in a series library or for a series-only status; otherwise
        // this stays null and so do the series lookups that depend on it.
        var seriesGroupKeyByPath = seriesLibraryContext ||
            LibraryDisplayFilterCatalog.IsSeriesOnly(status)
            ? _libraryAllFiles.ToDictionary(path => path, BuildCollectionGroupKey, StringComparer.OrdinalIgnoreCase)
            : null;
        // For "Vus" a group counts as watched only when every path in it is watched, so one
        // unwatched episode keeps the whole group out. Blank group keys are skipped.
        var seriesGroupWatched = status == "Vus"
            ? seriesGroupKeyByPath?
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
                .GroupBy(pair => pair.Value, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.All(pair => IsMovieWorkWatched(pair.Key)),
                    StringComparer.OrdinalIgnoreCase)
            : null;
        // A group counts as unmatched only when none of its paths has a TMDB identity.
        var seriesGroupUnmatched = status == "Sans correspondance"
            ? seriesGroupKeyByPath?
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
                .GroupBy(pair => pair.Value, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.All(pair => !HasTmdbIdentity(pair.Key)),
                    StringComparer.OrdinalIgnoreCase)
            : null;
        // For a series status filter, a group key is kept when at least one of its paths matches
        // that status.
        bool matchesSeriesStatus = LibrarySeriesStatusFilterKeys.Contains(
            status,
            StringComparer.Ordinal);
        var matchingSeriesStatusGroups = matchesSeriesStatus && seriesGroupKeyByPath != null
            ? seriesGroupKeyByPath
                .Where(pair => MatchesSeriesStatusForCollection(pair.Key, status))
                .Select(pair => pair.Value)
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
            : null;

        // Only paths that are their own group key and have a TmdbId above 0 are grouped by media
        // type and TMDB id. Every path in a group with more than one member is kept. Example: two
        // files resolving to the same movie id both enter the set, while a file with id 0 never
        // does.
        var duplicateTitles = status == "Doublons"
            ? _libraryAllFiles
                .Where(path => BuildCollectionGroupKey(path) == path)
                .Select(path => (Path: path, Metadata: _mediaDetailsService.GetCachedMetadata(path)))
                .Where(item => item.Metadata.TmdbId > 0)
                .GroupBy(item => $"{item.Metadata.MediaType}:{item.Metadata.TmdbId}",
                    StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Count() > 1)
                .SelectMany(group => group
                    .OrderBy(item => item.Path, NaturalPathComparer.Instance)
                    .Select(item => item.Path))
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Files missing on disk are dropped here, so no filter branch or card below can point at
        // them. "Masqués" keeps only hidden items, "À regarder" the watch list, and every other
        // filter leaves hidden items out.
        var files = _libraryAllFiles.Where(p => File.Exists(p) && MatchesDisplayUserState(
            GetPresentationUserState(p, _selectedMediaLibrary, _libraryMetadataByFile.GetValueOrDefault(p)), status)).ToArray();
        // Incomplete groups can only be computed when group keys exist; otherwise the incomplete
        // filter matches nothing.
        var incompleteGroups = status == IncompleteCollectionFilter && seriesGroupKeyByPath != null
            ? GetIncompleteCollectionGroups(seriesGroupKeyByPath)
            : null;
        // "Playlists" yields no media because playlist names are added after sorting; an
        // unrecognised status keeps every remaining file.
        var filtered = status switch
        {
            "Playlists" => Enumerable.Empty<string>(),
            IncompleteCollectionFilter => files.Where(p =>
            {
                // A path passes when its group is incomplete and it either has no collection
                // metadata or its series has no owned episodes beyond those TMDB knows.
                var group = BuildCollectionGroupKey(p);
                var isIncomplete = incompleteGroups?.Contains(group) == true;
                if (!isIncomplete) return false;
                var collection = TryGetCollectionMetadata(p);
                return collection == null ||
                    !SeriesHasOwnedEpisodesBeyondTmdb(p, collection);
            }),
            "Non vus" => files.Where(IsMovieWorkToWatch),
            "En cours" => files.Where(IsMovieWorkInProgress),
            "Vus" => seriesLibraryContext
                ? files.Where(p =>
                {
                    // In a series library the group's verdict decides, so all episodes of a fully
                    // watched series pass or fail together.
                    var group = BuildCollectionGroupKey(p);
                    return seriesGroupWatched?.TryGetValue(group, out bool watched) == true &&
                        watched;
                })
                : files.Where(IsMovieWorkWatched),
            "Statut : En cours" or
                "Statut : Terminée" or
                "Statut : Annulée" => files.Where(p =>
            {
                // The path must be in the group-key map under the same key computed now, and that
                // group must be among the groups matching the status.
                var group = BuildCollectionGroupKey(p);
                return seriesGroupKeyByPath?.TryGetValue(p, out string? actualGroup) == true &&
                    string.Equals(actualGroup, group, StringComparison.OrdinalIgnoreCase) &&
                    matchingSeriesStatusGroups?.Contains(group) == true;
            }),
            "Sans correspondance" => seriesLibraryContext
                ? files.Where(p => BuildCollectionGroupKey(p) == p &&
                    seriesGroupUnmatched?.TryGetValue(
                        BuildCollectionGroupKey(p), out bool unmatched) == true && unmatched)
                : files.Where(p => !HasTmdbIdentity(p)),
            "Doublons" => files.Where(duplicateTitles.Contains),
            _ => files
        };
        // A genre chosen from a detail page or the genre values shows only that genre's media.
        if (genre != null)
            filtered = filtered.Where(path => GetLibraryMetadataValues(path, "Genre").Contains(genre, StringComparer.CurrentCultureIgnoreCase));

        // A value under the "Playlists" criterion empties the media list. "Genre" is skipped here
        // because the genre filter above already covers it.
        if (!string.IsNullOrWhiteSpace(selectedValue) &&
            string.Equals(criterion, "Playlists",
                StringComparison.OrdinalIgnoreCase))
        {
            filtered = Enumerable.Empty<string>();
        }
        else if (criterion != "Genre" &&
            !string.IsNullOrWhiteSpace(selectedValue))
        {
            // A path passes when any of its values matches; a path with no value is dropped.
            filtered = filtered.Where(path => GetLibraryMetadataValues(path, criterion)
                .Any(value => string.Equals(value, selectedValue, StringComparison.OrdinalIgnoreCase)));
        }

        // Saga order keeps the filtered order for OrderLibraryPathsBySaga further down. Date added
        // sorts ascending only when not descending, with ties broken by rendered title, then path.
        // Note TMDB and Durée go to the numeric helper, and any other criterion sorts by its
        // cached facet text, treating a missing value as an empty string.
        string[] ordered;
        if (criterion == "Ordre de saga")
            ordered = filtered.ToArray();
        else if (criterion == "Date d’ajout")
            ordered = (criterion == "Date d’ajout" && !criterionSortDescending
                    ? filtered.OrderBy(path => addedUtcTicksByPath.TryGetValue(path, out long tick) ? tick : 0)
                    : filtered.OrderByDescending(path => addedUtcTicksByPath.TryGetValue(path, out long tick) ? tick : 0))
                .ThenBy(GetLibraryRenderedTitle, NaturalTextComparer.Instance)
                .ThenBy(path => path, NaturalPathComparer.Instance)
                .ToArray();
        else if (criterion is "Note TMDB" or "Durée")
            ordered = OrderLibraryPathsByNumericCriterion(
                filtered,
                criterion,
                criterionSortDescending,
                null);
        else if (criterionSortDescending)
            ordered = filtered
                .OrderByDescending(path => facetValueCache.TryGetValue(criterion, out var values) && values.TryGetValue(path, out string value) ? value : "",
                    NaturalTextComparer.Instance)
                .ThenBy(path => path, NaturalPathComparer.Instance)
                .ToArray();
        else
            ordered = filtered
                .OrderBy(path => facetValueCache.TryGetValue(criterion, out var values) && values.TryGetValue(path, out string value) ? value : "",
                    NaturalTextComparer.Instance)
                .ThenBy(path => path, NaturalPathComparer.Instance)
                .ToArray();

        // Grouping into cards is needed when a path belongs to another group key, has series
        // collection metadata, or appears in the group-key map.
        bool hasCollectionMembers = ordered.Any(path =>
            !string.Equals(BuildCollectionGroupKey(path), path, StringComparison.OrdinalIgnoreCase));
        bool hasSeriesCollectionMembers = seriesLibraryContext &&
            ordered.Any(path => TryGetCollectionMetadata(path) != null);
        bool hasGroupedPaths = ordered.Any(path =>
            seriesGroupKeyByPath?.ContainsKey(path) == true);
        // Duplicates are never folded, so each duplicate file keeps its own card.
        if ((seriesLibraryContext | hasCollectionMembers | hasSeriesCollectionMembers | hasGroupedPaths) &&
            !string.Equals(status, "Doublons", StringComparison.OrdinalIgnoreCase))
        {
            // The card source for each group is picked from all visible files, not only the
            // filtered ones. That way a group's card always shows its naturally first path: with
            // E01 and E02 and only E02 passing the filter, the card still uses E01.
            var canonicalSeriesCardSources = files
                .GroupBy(path => BuildCollectionGroupKey(path), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group =>
                    {
                        string canonicalPath = group
                            .OrderBy(path => path, NaturalPathComparer.Instance)
                            .First();
                        return (Path: canonicalPath,
                            Metadata: _mediaDetailsService.GetCachedMetadata(canonicalPath));
                    },
                    StringComparer.OrdinalIgnoreCase);
            // GroupBy keeps groups in the order of their first member, so one card per group still
            // follows the earlier sort.
            var collectionCards = ordered
                .GroupBy(path => BuildCollectionGroupKey(path), StringComparer.OrdinalIgnoreCase)
                .Select(group =>
                {
                    string cardPath = canonicalSeriesCardSources.TryGetValue(group.Key, out var source)
                        ? source.Path
                        : group.First();
                    return (Path: cardPath, Title: GetLibraryRenderedTitle(cardPath));
                })
                .ToArray();
            // Numeric criteria are sorted again on the card paths, and each card's rendered title
            // is passed to the helper as a fallback key.
            if (criterion is "Note TMDB" or "Durée")
            {
                var titleByPath = collectionCards.ToDictionary(
                    item => item.Path,
                    item => item.Title,
                    StringComparer.OrdinalIgnoreCase);
                ordered = OrderLibraryPathsByNumericCriterion(
                    collectionCards.Select(item => item.Path),
                    criterion,
                    criterionSortDescending,
                    path => titleByPath.TryGetValue(path, out string? title) ? title : path);
            }
            else
            {
                IEnumerable<(string Path, string Title)> orderedCards;
                // "Aucun tri" and "Playlists" sort cards by title, reversed when descending; other
                // criteria keep the group order built above.
                if (criterion is "Aucun tri" or "Playlists")
                {
                    orderedCards = criterionSortDescending
                        ? collectionCards
                            .OrderByDescending(item => item.Title, NaturalTextComparer.Instance)
                            .ThenBy(item => item.Path, NaturalPathComparer.Instance)
                        : collectionCards
                            .OrderBy(item => item.Title, NaturalTextComparer.Instance)
                            .ThenBy(item => item.Path, NaturalPathComparer.Instance);
                }
                else
                {
                    orderedCards = collectionCards;
                }
                ordered = orderedCards.Select(item => item.Path).ToArray();
            }
        }
        // Saga order is applied after grouping so it works on card paths; any other criterion
        // cancels a pending saga recovery.
        if (criterion == "Ordre de saga")
            ordered = OrderLibraryPathsBySaga(ordered, criterionSortDescending);
        else
            CancelMovieSagaRecovery();
        // Playlists are refreshed on every render. "Playlists" shows only their sorted names,
        // "Tous" puts them before the media, and an active genre suppresses both.
        int playlistCount = RefreshAssociatedLibraryPlaylists();
        var realPlaylists = _libraryEmbeddedPlaylists.Keys
            .OrderBy(name => name, NaturalTextComparer.Instance)
            .ToArray();
        if (genre == null && status == "Playlists")
            ordered = realPlaylists;
        else if (genre == null && status == "Tous" && realPlaylists.Length > 0)
            ordered = realPlaylists.Concat(ordered).ToArray();
        // The selectable media order is updated before any rendering, so it matches the list even
        // on the partial path.
        UpdateLibrarySelectableMediaOrder(ordered);
        HideLibraryHomeSectionsView();

        // While a batch render runs, changed paths are queued for it and the scroll flag is ORed
        // in. Rows are then rebuilt in place without bumping the render generation, so the running
        // batch carries on.
        if (pathsToRefresh is { Count: > 0 } && _libraryItemBatchRenderInProgress)
        {
            foreach (string pendingPath in pathsToRefresh)
                _pendingLibraryMediaRefreshPaths.Add(pendingPath);
            _pendingLibraryMediaRefreshPreservesScroll |= preserveScrollPosition;
            RefreshRenderedLibraryMediaItemsInPlace(pathsToRefresh);
            UiPerformanceTrace.End("library.render.partial", renderStarted,
                $"files={_libraryAllFiles.Length}");
            return;
        }

        // Une ancienne construction différée devient obsolète dès qu’un
        // nouveau filtre ou qu’un refresh partiel démarre.
        _libraryRenderGeneration++;

        // The panel shows only outside search mode with at least one card. The empty state shows
        // when nothing is listed and either a genre is set or there are no playlists.
        LibraryFolderItemsPanel.Visibility = !isSearchMode && ordered.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (LibraryContentEmptyState != null)
        {
            LibraryContentEmptyState.Visibility = !isSearchMode && ordered.Length == 0 && (genre != null || playlistCount <= 0)
                ? Visibility.Visible : Visibility.Collapsed;
            if (ordered.Length == 0 && LibraryNoMediaText != null)
            {
                LibraryNoMediaText.Text = LocalizationService.Get("Aucun média ne correspond aux filtres sélectionnés");
                LibraryNoMediaDescription.Text = LocalizationService.Get("Modifiez le statut, le critère ou la valeur de tri.");
            }
        }

        // A partial update reconciles the existing rows and returns before the full reset below.
        if (pathsToRefresh is { Count: > 0 })
        {
            ReconcileLibraryMediaItemsIncrementally(
                ordered,
                pathsToRefresh,
                preserveScrollPosition);
            UiPerformanceTrace.End("library.render.incremental", renderStarted,
                $"files={_libraryAllFiles.Length}; cards={ordered.Length}");
            return;
        }

        // A full render bumps the image load generation and clears queued refreshes and the batch
        // flag before replacing the virtual items; duplicate mode is passed along.
        _libraryImageLoadGeneration++;
        _pendingLibraryMediaRefreshPaths.Clear();
        _pendingLibraryMediaRefreshPreservesScroll = false;
        _libraryItemBatchRenderInProgress = false;
        SetLibraryVirtualItems(ordered,
            string.Equals(status, "Doublons",
                StringComparison.OrdinalIgnoreCase));
        if (_selectedMediaLibrary != null)
            CaptureLibraryRenderedSnapshot(_selectedMediaLibrary);
        UiPerformanceTrace.End("library.render.full", renderStarted,
            $"files={_libraryAllFiles.Length}; cards={ordered.Length}");
    }


    /// <summary>
    /// Rebuilds each virtual row that contains a target path from the same paths it already holds.
    /// Rows are neither moved, added nor removed, so changes in order are left to the queued batch
    /// refresh.
    /// </summary>
    private void RefreshRenderedLibraryMediaItemsInPlace(
        IReadOnlyCollection<string> pathsToRefresh)
    {
        if (LibraryFolderItemsPanel == null ||
            pathsToRefresh.Count == 0)
            return;
        var targets = new HashSet<string>(pathsToRefresh, StringComparer.OrdinalIgnoreCase);
        // Duplicate mode is read again from the status combo, because only the paths are passed
        // in.
        bool duplicateFilter = string.Equals(
            ResolveLibraryFilterKey(
                LibraryStatusFilterCombo?.SelectedItem as string,
                LibraryStatusFilterKeys),
            "Doublons", StringComparison.OrdinalIgnoreCase);
        // Scans every row; a row without a target path is left untouched.
        for (int i = 0; i < _libraryVirtualRows.Count; i++)
        {
            var existing = _libraryVirtualRows[i];
            if (!existing.Cards.Any(card => targets.Contains(card.Path))) continue;
            _libraryVirtualRows[i] = CreateLibraryVirtualRow(
                existing.Cards.Select(card => card.Path),
                duplicateFilter);
        }
    }

    /// <summary>
    /// Reconciles the virtual rows with the new order for the changed paths. When
    /// preserveScrollPosition is set, it restores the previous vertical offset after layout.
    /// </summary>
    private void ReconcileLibraryMediaItemsIncrementally(
        IReadOnlyList<string> ordered,
        IReadOnlyCollection<string> pathsToRefresh,
        bool preserveScrollPosition)
    {
        if (LibraryFolderItemsPanel == null || pathsToRefresh.Count == 0)
            return;
        // The scroll viewer is only looked up when the offset has to be restored; otherwise the
        // offset stays 0 and is not used.
        var scrollViewer = preserveScrollPosition
            ? FindScrollViewer(LibraryFolderItemsPanel)
            : null;
        double scrollOffset = scrollViewer?.VerticalOffset ?? 0;
        bool duplicateFilter = string.Equals(
            ResolveLibraryFilterKey(
                LibraryStatusFilterCombo?.SelectedItem as string,
                LibraryStatusFilterKeys),
            "Doublons", StringComparison.OrdinalIgnoreCase);

        ReconcileLibraryVirtualRows(ordered, pathsToRefresh, duplicateFilter);
        if (scrollViewer != null)
        {
            // The restore is queued at Render priority so it runs after the rows are laid out. It
            // is skipped if the window is closing or the scroll viewer was replaced. The offset is
            // clamped to the new scrollable height, so 900 with a ScrollableHeight of 600 becomes
            // 600.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
            {
                if (_isClosing || !ReferenceEquals(scrollViewer, FindScrollViewer(LibraryFolderItemsPanel)))
                    return;
                scrollViewer.ScrollToVerticalOffset(
                    Math.Clamp(scrollOffset, 0, scrollViewer.ScrollableHeight));
            });
        }
        if (_selectedMediaLibrary != null)
            CaptureLibraryRenderedSnapshot(_selectedMediaLibrary);
    }

}
