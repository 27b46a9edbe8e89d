/*
 * Runs the library-wide search behind the library search box and shows its results in a popup.
 * QueueGlobalSearch trims the text, bumps a shared generation counter, cancels the previous search
 * and shows a pending message. If some included libraries have no captured source yet, it starts
 * EnsureGlobalSearchIndexAsync, which loads the missing snapshots and queues the same query again.
 * Otherwise BuildGlobalSearchResults runs on the background scheduler. It ranks file-name matches
 * with RankGlobalFileName, tests metadata with MatchesGlobalSearchFilter, and folds series
 * episodes and movie works into one entry each. RenderGlobalSearchResults then draws the buttons
 * on the UI thread, but only while the generation and the box text still match the query.
 */
using System.Collections.Concurrent;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Input;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using FusePlayer.Controls;
using FusePlayer.Models;
using FusePlayer.Services;
using FusePlayer.Windows;

namespace FusePlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Picks the title a result is shown and matched under. With UseOriginalTitles, the series
    /// directory name or the file stem wins unless it is blank. Otherwise the metadata DisplayTitle
    /// is used, and then the name fallbacks. Series titles also pass through
    /// StripSeriesEpisodeSuffix.
    /// </summary>
    private static string GetGlobalSearchTitle(
        GlobalSearchSource source,
        string path,
        TmdbMediaMetadata? metadata)
    {
        if (source.Library.UseOriginalTitles)
        {
            var fallbackTitle = IsSeriesLibrary(source.Library.Type)
                ? GetSeriesDirectoryTitle(path)
                : Path.GetFileNameWithoutExtension(path);
            if (!string.IsNullOrWhiteSpace(fallbackTitle))
                return fallbackTitle.Trim();
        }
        // ?? binds tighter than ?:, so the file-stem fallback applies only when DisplayTitle is
        // blank. A non-series library always reaches it, and a series library reaches it only when
        // GetSeriesDirectoryTitle returns null.
        var title = !string.IsNullOrWhiteSpace(metadata?.DisplayTitle)
            ? metadata.DisplayTitle.Trim()
            : (IsSeriesLibrary(source.Library.Type)
                    ? GetSeriesDirectoryTitle(path)
                    : null)
                ?? Path.GetFileNameWithoutExtension(path);
        if (!IsSeriesLibrary(source.Library.Type))
            return title;
        var seriesTitle = StripSeriesEpisodeSuffix(title);
        return seriesTitle;
    }

    /// <summary>
    /// Both sides go through NormalizeSearchText and are compared as an ordinal substring. An empty
    /// value or empty query after normalization never matches, so null metadata fields give false
    /// instead of matching everything.
    /// </summary>
    private static bool ContainsGlobalSearchValue(string? value, string query)
    {
        var normalizedValue = NormalizeSearchText(value);
        var normalizedQuery = NormalizeSearchText(query);
        return normalizedValue.Length > 0
            && normalizedQuery.Length > 0
            && normalizedValue.Contains(normalizedQuery, StringComparison.Ordinal);
    }

    /// <summary>
    /// Null candidates, such as missing metadata fields or the directory title outside series
    /// libraries, simply fail ContainsGlobalSearchValue. The named keys each test one field. Any
    /// other key, including the all filter, ORs the title candidates with every listed metadata
    /// field and the cast names. `== true` turns a null Cast or null metadata into false.
    /// </summary>
    private static bool MatchesGlobalSearchFilter(
        string filterKey,
        string query,
        GlobalSearchSource source,
        string path,
        TmdbMediaMetadata? metadata,
        string title)
    {
        var isSeries = IsSeriesLibrary(source.Library.Type);
        var titleCandidates = new[]
        {
            title,
            metadata?.DisplayTitle,
            metadata?.SortTitle,
            metadata?.MatchedQuery,
            isSeries ? GetSeriesDirectoryTitle(path) : null
        };

        return filterKey switch
        {
            "title" => titleCandidates.Any(value => ContainsGlobalSearchValue(value, query)),
            "actor" => metadata?.Cast?.Any(member => ContainsGlobalSearchValue(member.Name, query)) == true,
            "director" => ContainsGlobalSearchValue(metadata?.Directors, query),
            "genre" => ContainsGlobalSearchValue(metadata?.Genres, query),
            "year" => ContainsGlobalSearchValue(metadata?.ReleaseYear, query),
            _ => titleCandidates.Any(value => ContainsGlobalSearchValue(value, query))
                || ContainsGlobalSearchValue(metadata?.SecondaryText, query)
                || ContainsGlobalSearchValue(metadata?.Genres, query)
                || ContainsGlobalSearchValue(metadata?.Directors, query)
                || ContainsGlobalSearchValue(metadata?.Writers, query)
                || ContainsGlobalSearchValue(metadata?.Producers, query)
                || ContainsGlobalSearchValue(metadata?.Countries, query)
                || ContainsGlobalSearchValue(metadata?.Studios, query)
                || ContainsGlobalSearchValue(metadata?.CollectionName, query)
                || metadata?.Cast?.Any(member => ContainsGlobalSearchValue(member.Name, query)) == true
        };
    }

    /// <summary>
    /// Works per source in two passes. For series libraries, the first pass chooses one
    /// presentation file per group. The second pass emits file-name matches first, then metadata
    /// matches. Path and series-group dedup sets are reset for each source. seenMovieWorkIds spans
    /// all sources, so a movie work appears once overall.
    /// </summary>
    private IReadOnlyList<GlobalLibrarySearchResult> BuildGlobalSearchResults(
        string query,
        string filterKey,
        IReadOnlyList<GlobalSearchSource> sources,
        CancellationToken cancellationToken)
    {
        var results = new List<GlobalLibrarySearchResult>();
        var fileNameFilter = filterKey == "file";
        // Only the file, all and title filters look at file names. For other filters
        // fileSearchQuery stays empty, which turns the file-name branch off.
        var includeLocalFileMatches = fileNameFilter || filterKey == GlobalSearchFilterAll || filterKey == "title";
        // Tokens are joined with single spaces, the same way RankGlobalFileName builds its stems,
        // so the two strings can be compared directly.
        var fileSearchQuery = includeLocalFileMatches
            ? string.Join(' ', SearchTokens.From(query))
            : string.Empty;
        var seenMovieWorkIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            var isSeriesLibrary = IsSeriesLibrary(source.Library.Type);
            var seenResultPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenSeriesGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seriesPresentationByGroup = new Dictionary<string, (string Path, TmdbMediaMetadata? Metadata)>(
                StringComparer.OrdinalIgnoreCase);
            // The file filter never groups episodes, so this pass is skipped for it. Hidden files
            // are skipped so a hidden episode can never become a group's presentation.
            if (isSeriesLibrary && !fileNameFilter)
            {
                foreach (var filePath in source.Files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    source.Metadata.TryGetValue(filePath, out var episodeMetadata);
                    if (IsMediaHidden(filePath, source.Library, episodeMetadata))
                        continue;
                    var groupKey = GetHomeMediaGroupKey(source.Library, filePath, episodeMetadata);
                    // The comparison is strict, so on equal priority the first file seen in source
                    // order keeps the slot.
                    if (!seriesPresentationByGroup.TryGetValue(groupKey, out var currentGroup)
                        || GetSeriesPresentationPriority(episodeMetadata)
                            > GetSeriesPresentationPriority(currentGroup.Metadata))
                    {
                        seriesPresentationByGroup[groupKey] = (filePath, episodeMetadata);
                    }
                }
            }

            foreach (var filePath in source.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var resolvedFilePath = filePath;
                source.Metadata.TryGetValue(filePath, out var metadata);
                if (IsMediaHidden(filePath, source.Library, metadata))
                    continue;
                // A name match becomes a file result when the filter is file, or the stem matches
                // exactly (rank 0), or the computed title does not already contain the query.
                // Otherwise the file falls through to metadata matching. Example: query "alien"
                // against a file stemmed "alien covenant" gets rank 1. If its title contains
                // "alien", it is handled as a metadata result instead.
                if (includeLocalFileMatches && fileSearchQuery.Length > 0)
                {
                    var fileName = Path.GetFileNameWithoutExtension(filePath);
                    var rank = RankGlobalFileName(
                        fileName,
                        Path.GetExtension(filePath),
                        fileSearchQuery);
                    if (rank >= 0
                        && (fileNameFilter
                            || rank == 0
                            || !ContainsGlobalSearchValue(
                                GetGlobalSearchTitle(source, filePath, metadata),
                                query)))
                    {
                        // The continue also keeps a duplicate path out of the metadata branch
                        // below.
                        if (!seenResultPaths.Add(filePath))
                            continue;
                        var localSubtitle = FusePlayer.Services.LocalizationService.Format("Fichier local · {0}", source.Library.Name);
                        // A TMDB-matched entry whose display title differs from the file stem gets
                        // that title appended to the subtitle. This shows which record the file is
                        // currently linked to.
                        if (metadata is { TmdbId: > 0 }
                            && !string.IsNullOrWhiteSpace(metadata.DisplayTitle)
                            && !string.Equals(metadata.DisplayTitle.Trim(), fileName, StringComparison.OrdinalIgnoreCase))
                        {
                            localSubtitle += " · " + FusePlayer.Services.LocalizationService.Format("Fiche actuelle : {0}", metadata.DisplayTitle.Trim());
                        }
                        results.Add(new GlobalLibrarySearchResult(
                            source.Library,
                            filePath,
                            metadata,
                            fileName,
                            localSubtitle,
                            rank));
                        // A file result skips metadata matching here. Any metadata result with the
                        // same path in the same library is dropped later anyway.
                        continue;
                    }
                }
                // The file filter wants name matches only, so files whose names did not match end
                // here.
                if (fileNameFilter)
                    continue;

                // Metadata is resolved before the title is built, so matching and display both use
                // the resolved record.
                metadata = ResolveMovieWorkMetadata(filePath, metadata);
                var title = GetGlobalSearchTitle(source, filePath, metadata);
                if (!MatchesGlobalSearchFilter(filterKey, query, source, filePath, metadata, title))
                    continue;
                // Only the first matching episode of a group yields a result, and it is shown
                // through the presentation file from the first pass. If the group key has no entry
                // there, the matching episode itself falls through to the generic add below.
                if (isSeriesLibrary)
                {
                    var groupKey = GetHomeMediaGroupKey(source.Library, filePath, metadata);
                    if (!seenSeriesGroups.Add(groupKey))
                        continue;
                    if (seriesPresentationByGroup.TryGetValue(groupKey, out var presentation))
                    {
                        resolvedFilePath = presentation.Path;
                        metadata = presentation.Metadata;
                        title = GetGlobalSearchTitle(source, resolvedFilePath, metadata);
                        results.Add(new GlobalLibrarySearchResult(
                            source.Library,
                            resolvedFilePath,
                            metadata,
                            title,
                            source.Library.Name));
                        continue;
                    }
                }
                else
                {
                    // One result per movie work across every source. The presentation path
                    // replaces the matching file only when it belongs to this source. Its metadata
                    // is then re-read from the source dictionary, and a miss leaves metadata null.
                    var work = _mediaRepository.GetMovieWork(filePath);
                    if (work is not null)
                    {
                        if (!seenMovieWorkIds.Add(work.WorkId))
                            continue;
                        var presentationPath = _mediaRepository.GetMoviePresentationPath(filePath);
                        if (source.Files.Contains(presentationPath, StringComparer.OrdinalIgnoreCase))
                        {
                            resolvedFilePath = presentationPath;
                            source.Metadata.TryGetValue(resolvedFilePath, out metadata);
                            title = GetGlobalSearchTitle(source, resolvedFilePath, metadata);
                        }
                    }
                }
                // Series show just the library name. Movies show the year and the library joined
                // by " · ", with blank parts dropped. For example, year "1999" and library "Films"
                // give "1999 · Films", and a missing year gives "Films".
                var providerInfo = isSeriesLibrary
                    ? source.Library.Name
                    : string.Join(
                        " · ",
                        new[] { metadata?.ReleaseYear, source.Library.Name }
                            .Where(value => !string.IsNullOrWhiteSpace(value)));
                results.Add(new GlobalLibrarySearchResult(
                    source.Library,
                    resolvedFilePath,
                    metadata,
                    title,
                    providerInfo));
            }
        }

        // File results are recognised by a non-null FileMatchRank. For each library, a metadata
        // result pointing at a path that already has a file result is removed, so a file is never
        // listed twice.
        var normalizedQuery = NormalizeSearchText(query);
        var prioritizeTitlePrefix = filterKey == GlobalSearchFilterAll
            || filterKey == "title";
        var fileMatchesByLibrary = results
            .Where(result => result.FileMatchRank != null)
            .ToLookup(result => result.Library, result => result.Path);
        var localResultSets = fileMatchesByLibrary
            .ToDictionary(
                group => group.Key,
                group => group.ToHashSet(StringComparer.OrdinalIgnoreCase));
        // File results sort by rank 0–2. A metadata result sorts as 1 when, under the all or title
        // filter, its normalized title starts with the query, and as 2 otherwise. Metadata results
        // therefore interleave with file ranks 1 and 2. Ties fall back to natural order of title,
        // then library name, and the list is capped at 100.
        return results
            .Where(result => result.FileMatchRank != null
                || !localResultSets.TryGetValue(result.Library, out var filePaths)
                || !filePaths.Contains(result.Path))
            .OrderBy(result => result.FileMatchRank ?? (
                prioritizeTitlePrefix
                    && NormalizeSearchText(result.Title)
                        .StartsWith(normalizedQuery, StringComparison.Ordinal)
                    ? 1 : 2))
            .ThenBy(result => result.Title, NaturalTextComparer.Instance)
            .ThenBy(result => result.Library.Name, NaturalTextComparer.Instance)
            .Take(100)
            .ToArray();
    }

    /// <summary>
    /// Returns 0 for an exact match, 1 for a prefix and 2 for a substring of the tokenized stem,
    /// and -1 for no match. The caller must pass a query tokenized the same way. Only when the stem
    /// alone fails does the stem plus its extension tokens get tried. This lets a query that
    /// includes the extension still match.
    /// </summary>
    private static int RankGlobalFileName(
        string fileName,
        string extension,
        string normalizedQuery)
    {
        var stem = string.Join(' ', SearchTokens.From(fileName));
        if (stem.Length == 0)
            return -1;
        if (stem == normalizedQuery)
            return 0;
        if (stem.StartsWith(normalizedQuery, StringComparison.Ordinal))
            return 1;
        if (stem.Contains(normalizedQuery, StringComparison.Ordinal))
            return 2;
        if (extension.Length == 0)
            return -1;
        var extensionName = stem + " " + string.Join(' ', SearchTokens.From(extension));
        if (extensionName == normalizedQuery)
            return 0;
        if (extensionName.StartsWith(normalizedQuery, StringComparison.Ordinal))
            return 1;
        // The leading space limits this check to matches that start at a later token. A match at
        // the first token was already caught by the StartsWith above. For example, if the
        // extension tokens are "mkv", query "mkv" against "movie mkv" gives 2.
        return extensionName.Contains(" " + normalizedQuery, StringComparison.Ordinal) ? 2 : -1;
    }

    /// <summary>
    /// Builds a snapshot (file list plus metadata) for every included library that lacks one. It
    /// stops once the window closes or a newer search bumps the generation. The libraries are
    /// copied with ToArray so the loop is unaffected if the collection changes during the awaits.
    /// </summary>
    private async Task EnsureGlobalSearchIndexAsync(int generation)
    {
        var snapshotAdded = false;
        try
        {
            var libraries = _mediaLibraries.ToArray();
            foreach (var library in libraries)
            {
                if (_isClosing || generation != _globalSearchGeneration
                    || !IsLibraryIncludedInGlobalSearch(library)
                    || _libraryPreloadSnapshots.ContainsKey(library))
                {
                    continue;
                }

                var files = await GetIndexedLibraryFilesAsync(
                    library);
                // Re-checked after the await, because a newer query may have started while the
                // files were loading.
                if (_isClosing || generation != _globalSearchGeneration)
                    return;
                // An empty library skips the metadata load and gets an empty case-insensitive
                // dictionary.
                var metadata = files.Length == 0
                    ? new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase)
                    : await LoadLibraryMetadataForFilesAsync(library, files);
                _libraryPreloadSnapshots[library] = new LibraryPreloadSnapshot(
                    files,
                    metadata,
                    HasPersistedMetadata: true);
                snapshotAdded = true;
            }
        }
        catch (Exception ex)
            when (ex is IOException or JsonException or InvalidOperationException)
        {
        }
        finally
        {
            // Cleared so the next QueueGlobalSearch can start a new load. The task can finish
            // synchronously, for example when every library is skipped, before the caller stores
            // it. That is why the caller also treats a completed task as free.
            _globalSearchIndexTask = null;
        }

        if (!_isClosing && generation == _globalSearchGeneration
            && LibrarySearchTextBox != null
            && snapshotAdded
            && !string.IsNullOrWhiteSpace(LibrarySearchTextBox.Text))
        {
            var query = LibrarySearchTextBox.Text;
            // The box may change between here and the dispatcher callback, so generation and text
            // are checked again before the search is re-queued.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                if (!_isClosing && generation == _globalSearchGeneration
                    && LibrarySearchTextBox != null
                    && string.Equals(LibrarySearchTextBox.Text.Trim(), query.Trim(), StringComparison.Ordinal)
                    && !string.IsNullOrWhiteSpace(query))
                    QueueGlobalSearch(query);
            });
        }
    }

    private void QueueGlobalSearch(string text)
    {
        var query = text?.Trim() ?? string.Empty;
        // Bumping the generation makes any running index load and any pending render for older
        // text give up.
        var generation = ++_globalSearchGeneration;
        _globalSearchCancellation?.Cancel();
        _globalSearchCancellation = null;

        if (string.IsNullOrWhiteSpace(query))
        {
            CloseGlobalSearchResults();
            return;
        }
        ShowGlobalSearchPendingState();

        var sources = CaptureGlobalSearchSources();
        var includedLibraryCount = IncludedGlobalSearchLibraryCount();
        var filterKey = _globalSearchFilterKey;

        // Some libraries have no source yet, so no search runs and the pending message stays up.
        // EnsureGlobalSearchIndexAsync queues the query again once it adds snapshots. Neither load
        // starts while the startup preload is still running.
        if (sources.Count < includedLibraryCount)
        {
            var libraryPreloadInProgress = _libraryStartupPreloadTask is { IsCompleted: false };
            if (!libraryPreloadInProgress && (_globalSearchIndexTask is null
                || _globalSearchIndexTask.IsCompleted))
            {
                _globalSearchIndexTask = EnsureGlobalSearchIndexAsync(generation);
            }

            if (!libraryPreloadInProgress)
                QueueLibraryStartupPreload();

            return;
        }

        var cancellation = new CancellationTokenSource();
        _globalSearchCancellation = cancellation;
        // The actor filter first goes through HydrateGlobalSearchActorSources. Cancellation is
        // rethrown only when this search's own token fired. Any other failure yields an empty
        // list, which renders as the pending or no-result message.
        _backgroundTaskScheduler.Schedule(
            "search.query",
            BackgroundWorkPriority.Interaction,
            BackgroundResource.Cpu,
            _ =>
            {
                try
                {
                    var searchSources = string.Equals(filterKey, "actor", StringComparison.OrdinalIgnoreCase)
                        ? HydrateGlobalSearchActorSources(sources)
                        : sources;
                    return BuildGlobalSearchResults(query, filterKey, searchSources, cancellation.Token);
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception)
                {
                    return Array.Empty<GlobalLibrarySearchResult>();
                }
            },
            cancellationToken: cancellation.Token).ContinueWith(task =>
            {
                if (task.IsCanceled || task.IsFaulted || cancellation.IsCancellationRequested)
                    return;
                Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
                {
                    if (_isClosing || generation != _globalSearchGeneration
                        || LibrarySearchTextBox == null
                        || !string.Equals(LibrarySearchTextBox.Text.Trim(), query, StringComparison.Ordinal))
                        return;
                    RenderGlobalSearchResults(query, filterKey, task.Result);
                });
            }, TaskScheduler.Default);
    }

    /// <summary>
    /// Replaces the popup content with one button per result, tagged with the result for the click
    /// handler. An empty list shows the searching message while the index load or startup preload
    /// is still running, and the no-result message otherwise. The rendered query and filter are
    /// recorded only after a full render. Any exception clears the panel, closes the popup and
    /// resets them.
    /// </summary>
    private void RenderGlobalSearchResults(
        string query,
        string filterKey,
        IReadOnlyList<GlobalLibrarySearchResult> results)
    {
        if (GlobalSearchResultsPanel == null || GlobalSearchResultsPopup == null)
            return;
        try
        {
            GlobalSearchResultsPanel.Children.Clear();
            if (results.Count == 0)
            {
                GlobalSearchResultsPanel.Children.Add(new TextBlock
                {
                    Text = _globalSearchIndexTask is { IsCompleted: false }
                        || _libraryStartupPreloadTask is { IsCompleted: false }
                        ? FusePlayer.Services.LocalizationService.Get("Recherche en cours…")
                        : FusePlayer.Services.LocalizationService.Get("Aucun résultat"),
                    Foreground = ThemeService.Brush("TextSecondaryShade036"),
                    FontSize = 13,
                    Margin = new Thickness(12, 10, 12, 10)
                });
            }

            var itemStyle = LibraryHome.Resources.Contains("GlobalSearchResultButton")
                ? LibraryHome.Resources["GlobalSearchResultButton"] as Style
                : null;
            foreach (var result in results)
            {
                var content = new Grid();
                content.Margin = new Thickness(4, 2, 4, 2);
                content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                content.Children.Add(new TextBlock
                {
                    Text = result.Title,
                    Foreground = ThemeService.Brush("TextPrimaryShade010"),
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                var subtitle = new TextBlock
                {
                    Text = result.Subtitle,
                    Foreground = ThemeService.Brush("TextSecondaryShade029"),
                    FontSize = 11.5,
                    Margin = new Thickness(0, 3, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetRow(subtitle, 1);
                content.Children.Add(subtitle);

                var button = new Button
                {
                    Content = content,
                    Style = itemStyle,
                    Tag = result
                };
                // Only file-name results get the full path as a tooltip and a combined accessible
                // name.
                if (result.FileMatchRank.HasValue)
                {
                    button.ToolTip = result.Path;
                    AutomationProperties.SetName(
                        button,
                        result.Title + " — " + result.Subtitle);
                }
                button.Click += GlobalSearchResultButton_OnClick;
                GlobalSearchResultsPanel.Children.Add(button);
            }

            _globalSearchRenderedQuery = query.Trim();
            _globalSearchRenderedFilterKey = filterKey;
            if (!GlobalSearchResultsPopup.IsOpen)
                GlobalSearchResultsPopup.IsOpen = true;
        }
        catch (Exception)
        {
            GlobalSearchResultsPanel.Children.Clear();
            GlobalSearchResultsPopup.IsOpen = false;
            _globalSearchRenderedQuery = string.Empty;
            _globalSearchRenderedFilterKey = string.Empty;
        }
    }

    /// <summary>
    /// Resetting the rendered query and filter marks that nothing current is on screen while the
    /// new search runs.
    /// </summary>
    private void ShowGlobalSearchPendingState()
    {
        if (GlobalSearchResultsPanel == null || GlobalSearchResultsPopup == null)
            return;
        _globalSearchRenderedQuery = string.Empty;
        _globalSearchRenderedFilterKey = string.Empty;
        GlobalSearchResultsPanel.Children.Clear();
        GlobalSearchResultsPanel.Children.Add(new TextBlock
        {
            Text = FusePlayer.Services.LocalizationService.Get("Recherche en cours…"),
            Foreground = ThemeService.Brush("TextSecondaryShade036"),
            FontSize = 13,
            Margin = new Thickness(12, 10, 12, 10)
        });
        if (!GlobalSearchResultsPopup.IsOpen)
            GlobalSearchResultsPopup.IsOpen = true;
    }
}
