/*
 * Builds the extra rows on a library detail page (related media, other media for up to two cast
 * members, and media of the same genre), listing only local files that exist on disk and are not
 * hidden. LoadLibraryAdditionalMediaSectionsAsync loads actor media from SQL and renders once with
 * cached or empty related data; on a cache miss it fetches related data from TMDB and renders
 * again. Each render clears and refills LibraryDetailOwnedActorMediaPanel and raises
 * _libraryAdditionalMediaGeneration, which async steps and card batches compare against to drop
 * work from an earlier selection. While any context menu is open, renders and card batches are
 * queued instead of touching the tree, and cards are added ten at a time at Background priority.
 */
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace FusePlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Produces at most three kinds of section, in this order: related media, one row for each of
    /// the first two cast members with a TMDB id and a name, then one genre row. Sections switched
    /// off in settings are still added, only collapsed, and the panel stays collapsed unless at
    /// least one section is visible.
    /// </summary>
    private void BuildLibraryAdditionalMediaSections(
        TmdbMediaMetadata metadata,
        IReadOnlyList<TmdbRelatedMediaMetadata>? related = null,
        IReadOnlyDictionary<int, IReadOnlyList<TmdbMediaMetadata>>? actorMedia = null)
    {
        // Keep the visible detail view fully stable while native/WPF context menus are open. This
        // object is shared across file switches, so each update targets the captured detail path.
        if (_openContextMenuCount > 0 && LibraryMediaDetailsPanel?.Visibility == Visibility.Visible)
        {
            // The path is captured so the deferred build is dropped if another file is shown by
            // the time it runs. The field holds a single action, so a later deferral replaces an
            // earlier one.
            var detailPath = _libraryDetailMediaPath;
            _deferredAdditionalMediaBuild = () =>
            {
                if (string.Equals(_libraryDetailMediaPath, detailPath, StringComparison.OrdinalIgnoreCase) &&
                    LibraryMediaDetailsPanel?.Visibility == Visibility.Visible)
                    BuildLibraryAdditionalMediaSections(metadata, related, actorMedia);
            };
            FusePlayer.Services.UiPerformanceTrace.Event("MENU_UPDATE_DEFERRED", "reason=additional_media_sections");
            return;
        }

        var buildStarted = FusePlayer.Services.UiPerformanceTrace.Start();
        if (LibraryDetailOwnedActorMediaPanel is null) return;
        var generation = ++_libraryAdditionalMediaGeneration;
        // Re-entering the same file must only reuse content that is still attached to the window.
        // The generation is incremented first so an active asynchronous/deferred construction from
        // the previous selection cannot append its stale section after this empty render exits.
        if (string.Equals(_libraryRenderedAdditionalMediaPath, _libraryDetailMediaPath, StringComparison.OrdinalIgnoreCase) &&
            related is null &&
            actorMedia is null &&
            LibraryDetailOwnedActorMediaPanel.Children.Count > 0)
        {
            // Reuse applies only to a plain re-render where both related and actorMedia are null;
            // any call that brings new data falls through and rebuilds.
            LibraryDetailOwnedActorMediaPanel.Visibility = Visibility.Visible;
            if (!_librarySeriesEpisodesPageVisible) LibraryDetailCastSection.Visibility = Visibility.Visible;
            ApplyLibraryDetailVisibilitySettings(false);
            return;
        }

        // The rendered path is recorded before the early exit below, so a later re-entry finds the
        // panel empty and rebuilds instead of reusing nothing.
        LibraryDetailOwnedActorMediaPanel.Children.Clear();
        LibraryDetailOwnedActorMediaPanel.Visibility = Visibility.Collapsed;
        _libraryRenderedAdditionalMediaPath = _libraryDetailMediaPath;
        // The series episodes page shows no additional sections, so the panel is left empty and
        // collapsed there.
        if (metadata is null || _selectedMediaLibrary is null || _librarySeriesEpisodesPageVisible)
        {
            ApplyLibraryDetailVisibilitySettings(rebuildAdditionalMedia: false);
            return;
        }

        // currentKey identifies the title being viewed; every section compares against it so the
        // page never recommends itself.
        var currentKey = GetLibraryAdditionalMediaKey(_libraryDetailMediaPath ?? metadata.FilePath, metadata);
        var localLookup = BuildLibraryAdditionalMediaLookup();
        var sections = new List<FrameworkElement>();

        if (related is { Count: > 0 })
        {
            // TMDB related items are kept only when the local lookup has a card with the same key,
            // so related titles missing from the library are dropped silently.
            var relatedCards = related
                .Where(item => item.TmdbId > 0)
                .Select(item => localLookup.TryGetValue(GetRelatedMediaKey(item), out var localCard) ? localCard : null)
                .Where(card => card is not null)
                .Cast<LibraryAdditionalMediaCard>()
                .Where(card => !string.Equals(GetLibraryAdditionalMediaKey(card.LocalPath ?? string.Empty, card.Metadata), currentKey, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (relatedCards.Length > 0)
                sections.Add(CreateLibraryAdditionalMediaSection(LocalizationService.Get("Médias associés"), relatedCards, "related"));
        }

        // Only the first two qualifying cast members get a row; a member with no entry in
        // actorMedia, or whose media gives no playable card, adds no section.
        foreach (var actor in (metadata.Cast ?? new List<TmdbCastMemberMetadata>()).Where(member => member.TmdbId > 0 && !string.IsNullOrWhiteSpace(member.Name)).Take(2))
        {
            var cards = actorMedia is not null && actorMedia.TryGetValue(actor.TmdbId, out var tmdbCards)
                ? BuildLibraryAdditionalMediaCards(tmdbCards, currentKey)
                : Array.Empty<LibraryAdditionalMediaCard>();
            if (cards.Count > 0)
                sections.Add(CreateLibraryAdditionalMediaSection(LocalizationService.Format("Autres médias de {0}", actor.Name), cards, "other"));
        }

        // Genres are split and de-duplicated case-insensitively; the heading lists them all, and a
        // candidate joins the row when it shares any one genre.
        var genres = SplitLibraryValues(metadata.Genres).Distinct(StringComparer.CurrentCultureIgnoreCase).ToArray();
        if (genres.Length > 0)
        {
            var genreSet = genres.ToHashSet(StringComparer.CurrentCultureIgnoreCase);
            var genreCards = BuildLibraryAdditionalMediaCards(candidate => SplitLibraryValues(candidate.Genres).Any(genreSet.Contains), currentKey, localLookup);
            if (genreCards.Count > 0)
                sections.Add(CreateLibraryAdditionalMediaSection(LocalizationService.Format("Autres médias du même genre : {0}", string.Join(", ", genres)), genreCards, "genre"));
        }

        foreach (var section in sections)
            LibraryDetailOwnedActorMediaPanel.Children.Add(section);
        // The panel is shown only if a section survives the per-category settings, so an
        // all-hidden set of sections leaves it collapsed.
        LibraryDetailOwnedActorMediaPanel.Visibility = sections.Any(section => section.Visibility == Visibility.Visible) ? Visibility.Visible : Visibility.Collapsed;
        ApplyLibraryDetailVisibilitySettings(rebuildAdditionalMedia: false);
        FusePlayer.Services.UiPerformanceTrace.End("detail.related.render", buildStarted, $"sections={sections.Count}; files={_libraryAllFiles.Length}");
    }

    /// <summary>
    /// Two-phase load: actor media first for a quick render, then TMDB related media for a second
    /// render. The generation and path checks after each await drop results once the user has moved
    /// on.
    /// </summary>
    private async Task LoadLibraryAdditionalMediaSectionsAsync(string path, TmdbMediaMetadata metadata, int generation)
    {
        // For an episode the series id is used and the type forced to "tv", so related lookups and
        // the cache key refer to the show, not the single episode.
        var tmdbId = GetSeriesTmdbId(metadata) > 0 ? GetSeriesTmdbId(metadata) : metadata.TmdbId;
        if (tmdbId <= 0) return;
        var mediaType = GetSeriesTmdbId(metadata) > 0 ? "tv" : metadata.MediaType;
        var cacheKey = GetRelatedMediaCacheKey(tmdbId, mediaType, _selectedMediaLibrary?.Language);
        var principalActorIds = (metadata.Cast ?? new List<TmdbCastMemberMetadata>())
            .Where(member => member.TmdbId > 0)
            .Select(member => member.TmdbId)
            .Distinct()
            .Take(2)
            .ToArray();
        // The SQL query is scheduled before the cache check and awaited afterwards, so the cache
        // lookup runs while the query is in progress.
        var actorMappings = RunScheduled(() =>
        {
            var started = FusePlayer.Services.UiPerformanceTrace.Start();
            var result = _mediaRepository.LoadSummariesForCastMembers(principalActorIds);
            FusePlayer.Services.UiPerformanceTrace.End("sql.cast-media", started, $"actors={principalActorIds.Length}; queries=1");
            return result;
        }, BackgroundResource.Sql, BackgroundWorkPriority.Visible);
        var hasCachedRelated = _libraryRelatedMediaCache.TryGetValue(cacheKey, out IReadOnlyList<TmdbRelatedMediaMetadata>? related);
        var actorMedia = await actorMappings;
        // Stale if the window is closing, a newer render started, or another file is now shown;
        // the current _libraryDetailMetadata is used rather than the parameter.
        if (_isClosing || generation != _libraryAdditionalMediaGeneration || !string.Equals(_libraryDetailMediaPath, path, StringComparison.OrdinalIgnoreCase) || _libraryDetailMetadata is null) return;
        // Keep the actor row responsive and deterministic even when related/genre TMDB calls are slow or unavailable.
        BuildLibraryAdditionalMediaSections(_libraryDetailMetadata, hasCachedRelated ? related : Array.Empty<TmdbRelatedMediaMetadata>(), actorMedia);
        if (hasCachedRelated) return;
        // Captured after the first render because that render itself increments the generation;
        // comparing against the original generation parameter would always treat the second render
        // as stale.
        var relationshipGeneration = _libraryAdditionalMediaGeneration;
        try
        {
            // No cancellation token is passed, so the request runs to completion even after the
            // user leaves the page; the result is still cached below.
            related = await _tmdbMetadataService.LoadRelatedMediaAsync(tmdbId, mediaType, _selectedMediaLibrary?.Language, CancellationToken.None);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or IOException or TaskCanceledException)
        {
            related = Array.Empty<TmdbRelatedMediaMetadata>();
        }
        // The result, empty on failure, is cached before the staleness check, so returning to this
        // title later skips the network call and a failed fetch is not retried under the same key.
        _libraryRelatedMediaCache[cacheKey] = related ?? Array.Empty<TmdbRelatedMediaMetadata>();
        // A late TMDB relationship response must never overwrite the new file after actor cards are already fast.
        if (_isClosing || relationshipGeneration != _libraryAdditionalMediaGeneration || !string.Equals(_libraryDetailMediaPath, path, StringComparison.OrdinalIgnoreCase) || _libraryDetailMetadata is null) return;
        BuildLibraryAdditionalMediaSections(_libraryDetailMetadata, related, actorMedia);
    }

    /// <summary>
    /// Maps each additional-media key to one card built from the first visible, existing file in
    /// _libraryAllFiles with that key. The cache is reused only while the library, the file array
    /// and the metadata dictionary are the same object references, so replacing any of them forces
    /// a rebuild.
    /// </summary>
    private Dictionary<string, LibraryAdditionalMediaCard> BuildLibraryAdditionalMediaLookup()
    {
        var started = FusePlayer.Services.UiPerformanceTrace.Start();
        // Related/genre sections need local files, but rebuilding one lookup per candidate multiplies
        // the File.Exists calls. Cache it while the selected library, enumerated files and loaded
        // metadata objects are unchanged.
        var cachedLookup = _libraryAdditionalLookupCache;
        if (cachedLookup is not null &&
            ReferenceEquals(_libraryAdditionalLookupLibrary, _selectedMediaLibrary) &&
            ReferenceEquals(_libraryAdditionalLookupFiles, _libraryAllFiles) &&
            ReferenceEquals(_libraryAdditionalLookupMetadata, _libraryMetadataByFile))
        {
            FusePlayer.Services.UiPerformanceTrace.End("detail.related.lookup.cached", started, $"unique={cachedLookup.Count}");
            return cachedLookup;
        }

        var lookup = new Dictionary<string, LibraryAdditionalMediaCard>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in _libraryAllFiles)
        {
            if (!_libraryMetadataByFile.TryGetValue(file, out var metadata) ||
                IsMediaHidden(file, _selectedMediaLibrary, metadata, LibrarySelectionKind.Media)) continue;
            var key = GetLibraryAdditionalMediaKey(file, metadata);
            // The duplicate check comes before File.Exists, so later files sharing a key cost no
            // disk access.
            if (lookup.ContainsKey(key) || !File.Exists(file)) continue;
            // Series presentation metadata, when available, lets an episode file appear as its
            // series for title, subtitle and poster.
            var seriesMetadata = BuildSeriesPresentationMetadata(file, metadata) ?? metadata;
            lookup[key] = new LibraryAdditionalMediaCard(
                GetLibraryCardTitle(file, seriesMetadata),
                GetLibraryCardSecondaryText(seriesMetadata) ?? string.Empty,
                seriesMetadata.PosterLocalPath,
                file,
                seriesMetadata,
                _selectedMediaLibrary);
        }
        FusePlayer.Services.UiPerformanceTrace.End("detail.related.lookup", started, $"files={_libraryAllFiles.Length}; unique={lookup.Count}");
        _libraryAdditionalLookupLibrary = _selectedMediaLibrary;
        _libraryAdditionalLookupFiles = _libraryAllFiles;
        _libraryAdditionalLookupMetadata = _libraryMetadataByFile;
        _libraryAdditionalLookupCache = lookup;
        return lookup;
    }

    // Recommendations shown on a movie/series detail page are limited to local files already
    // present in the lookup; each card keeps the library it was loaded from.
    private IReadOnlyList<LibraryAdditionalMediaCard> BuildLibraryAdditionalMediaCards(Func<TmdbMediaMetadata, bool> predicate, string currentKey, IReadOnlyDictionary<string, LibraryAdditionalMediaCard> lookup)
    {
        // Filters the cached lookup with the predicate, checks hidden state again against each
        // card's own library, excludes the current title, and returns the cards sorted by title
        // with NaturalTextComparer.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var cards = new List<LibraryAdditionalMediaCard>();
        foreach (var localCandidate in lookup)
        {
            var existingCard = localCandidate.Value;
            var candidate = existingCard.Metadata;
            var existingFile = existingCard.LocalPath;
            if (candidate is null || !predicate(candidate) ||
                (existingFile is not null && IsMediaHidden(existingFile, existingCard.Library, candidate, LibrarySelectionKind.Media))) continue;
            // The key set keeps one card per key; with a lookup that is already keyed it only adds
            // protection against comparer differences.
            if (!string.Equals(localCandidate.Key, currentKey, StringComparison.OrdinalIgnoreCase) && keys.Add(localCandidate.Key))
                cards.Add(existingCard);
        }

        return cards.OrderBy(card => card.Title, NaturalTextComparer.Instance).ToArray();
    }

    private IReadOnlyList<LibraryAdditionalMediaCard> BuildLibraryAdditionalMediaCards(IEnumerable<TmdbMediaMetadata> candidates, string currentKey)
    {
        // Unlike the lookup overload, candidates here come straight from repository metadata, so
        // each one needs its own file check and owning library before it can become a card.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var cards = new List<LibraryAdditionalMediaCard>();
        foreach (var candidate in candidates)
        {
            var file = candidate.FilePath;
            if (string.IsNullOrWhiteSpace(file) || !File.Exists(file)) continue;
            var owningLibrary = FindOwningMediaLibrary(file, candidate);
            if (IsMediaHidden(file, owningLibrary, candidate, LibrarySelectionKind.Media)) continue;
            var key = GetLibraryAdditionalMediaKey(file, candidate);
            // Keys equal to the current title or already seen are skipped, so repeated rows from
            // the repository give one card.
            if (string.Equals(key, currentKey, StringComparison.OrdinalIgnoreCase) || !keys.Add(key)) continue;
            cards.Add(new LibraryAdditionalMediaCard(
                GetLibraryCardTitle(file, candidate),
                GetLibraryCardSecondaryText(candidate) ?? string.Empty,
                candidate.PosterLocalPath, file, candidate, owningLibrary));
        }
        return cards.OrderBy(card => card.Title, NaturalTextComparer.Instance).ToArray();
    }

    // Relationship play cards are local physical files that may belong to a different library. Do not
    // use the currently selected library to address them: the file's own metadata decides whether
    // it is a movie or series, and the library containing the file is preferred.
    private MediaLibraryData? FindOwningMediaLibrary(string path, TmdbMediaMetadata? metadata)
    {
        // A blank path matches no library and returns null, which IsMediaHidden then receives as
        // the library.
        if (string.IsNullOrWhiteSpace(path)) return null;
        // The type counts as known for "movie", "tv" or "episode", or when a series id is present;
        // "movie" is known but not a series.
        var mediaTypeKnown = string.Equals(metadata?.MediaType, "movie", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(metadata?.MediaType, "tv", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(metadata?.MediaType, "episode", StringComparison.OrdinalIgnoreCase) ||
            metadata?.SeriesTmdbId > 0;
        var mediaIsSeries = string.Equals(metadata?.MediaType, "tv", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(metadata?.MediaType, "episode", StringComparison.OrdinalIgnoreCase) ||
            metadata?.SeriesTmdbId > 0;
        // Libraries that neither list the file nor hold it in a folder are dropped; the rest rank
        // by type match, then explicit file listing, then longest matching folder. For example,
        // for a movie, a series library listing the file loses to a movie library whose folder
        // contains it, because type match is compared first.
        return _mediaLibraries
            .Select(library =>
            {
                var exactFile = (library.Files ?? new List<string>())
                    .Contains(path, StringComparer.OrdinalIgnoreCase);
                var matchingFolderLength = (library.Folders ?? new List<string>())
                    .Where(folder => IsPathInsideFolder(path, folder))
                    .Select(folder => folder.Length)
                    .DefaultIfEmpty(-1)
                    .Max();
                // A library whose movie/series type matches the metadata is preferred, but a
                // library that holds the file is still returned when no type matches.
                var typeMatches = !mediaTypeKnown || IsSeriesLibrary(library.Type) == mediaIsSeries;
                return new { Library = library, ExactFile = exactFile, MatchingFolderLength = matchingFolderLength, TypeMatches = typeMatches };
            })
            .Where(candidate => candidate.ExactFile || candidate.MatchingFolderLength >= 0)
            .OrderByDescending(candidate => candidate.TypeMatches)
            .ThenByDescending(candidate => candidate.ExactFile)
            .ThenByDescending(candidate => candidate.MatchingFolderLength)
            .Select(candidate => candidate.Library)
            .FirstOrDefault();
    }

    private FrameworkElement CreateLibraryAdditionalMediaSection(string heading, IReadOnlyList<LibraryAdditionalMediaCard> cards, string visibilityCategory)
    {
        // The category string is kept in Tag, and the initial visibility comes from the matching
        // setting; an unknown category is always visible.
        var section = new StackPanel { Tag = visibilityCategory, Margin = new Thickness(0, 22, 0, 0) };
        section.Visibility = visibilityCategory switch { "related" => _showRelatedMedia ? Visibility.Visible : Visibility.Collapsed, "other" => _showOtherMedia ? Visibility.Visible : Visibility.Collapsed, "genre" => _showOtherMediaSameGenre ? Visibility.Visible : Visibility.Collapsed, _ => Visibility.Visible };
        section.Children.Add(new TextBlock { Text = heading, Foreground = ThemeService.Brush("IconAccentBrush"), FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });

        // With five or more cards the scroll bar is always shown, otherwise only when needed;
        // height is fixed so the row does not resize as batches arrive.
        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = cards.Count >= 5 ? ScrollBarVisibility.Visible : ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            CanContentScroll = false,
            PanningMode = System.Windows.Controls.PanningMode.HorizontalOnly,
            Height = 305.5,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
        };
        // The derived style applies the large scroll bar look only inside this scroller and is
        // skipped when the resource is not found.
        if (TryFindResource("QuabenorLargeHorizontalScrollBar") is Style largeScrollBarStyle)
            scroller.Resources.Add(typeof(ScrollBar), new Style(typeof(ScrollBar), largeScrollBarStyle));
        scroller.PreviewMouseWheel += LibraryHorizontalScrollViewer_OnPreviewMouseWheel;
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // Actor/genre rows can contain many cards. Constructing all cards
        // synchronously would stall the tab/details transition. Build a small first
        // batch immediately, then continue at Background priority. A
        // generation check discards work abruptly from another title.
        AppendLibraryAdditionalMediaCards(row, cards, _libraryAdditionalMediaGeneration, 0);
        scroller.Content = row;
        section.Children.Add(scroller);
        return section;
    }

    /// <summary>
    /// Adds cards from startIndex in batches of ten, rescheduling itself at Background priority
    /// until all are added. It stops as soon as the window is closing or the generation it was
    /// started with is outdated.
    /// </summary>
    private void AppendLibraryAdditionalMediaCards(StackPanel row, IReadOnlyList<LibraryAdditionalMediaCard> cards, int generation, int startIndex)
    {
        if (_isClosing || generation != _libraryAdditionalMediaGeneration) return;
        // While a context menu is open, the batch is queued unchanged and resumes from the same
        // startIndex later, so no card is skipped or added twice.
        if (_openContextMenuCount > 0)
        {
            _deferredAdditionalMediaCardBatches.Add(() => AppendLibraryAdditionalMediaCards(row, cards, generation, startIndex));
            return;
        }
        // With a batch of 10 and 30 cards, cards 0–9 are added now, 10–19 and 20–29 in later
        // Background callbacks that run after input and rendering.
        var batchSize = 10;
        var endIndex = Math.Min(startIndex + batchSize, cards.Count);
        for (var index = startIndex; index < endIndex; index++)
            row.Children.Add(CreateLibraryAdditionalMediaCard(cards[index]));
        // Rescheduling at Background priority lets input and rendering run between batches, and
        // the generation check at the top ends the chain when another title replaces this one.
        if (endIndex < cards.Count)
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () => AppendLibraryAdditionalMediaCards(row, cards, generation, endIndex));
    }
}
