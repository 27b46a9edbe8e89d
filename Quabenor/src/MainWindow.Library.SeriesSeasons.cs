/*
 * Drives the season and episode area of a series detail view in the library. Season lists live in
 * an in-memory cache keyed by series id and trimmed lower-case language. The repository fills that
 * cache, falling back to other languages when needed, and a background TMDB refresh saves its
 * download to the repository and reads it back into the cache. BuildLibrarySeriesSeasonCards
 * merges official seasons with local state into poster cards, reusing existing buttons when the
 * set is unchanged, or goes straight to an episode list when only one season exists. Episode loads
 * show a persisted checkpoint first, then the official TMDB list. Generation counters let late
 * async results be dropped after the view is cleared or rebuilt.
 */
using FusePlayer.Models;
using FusePlayer.Services;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Image = System.Windows.Controls.Image;
using RadioButton = System.Windows.Controls.RadioButton;
using Grid = System.Windows.Controls.Grid;
using GridLength = System.Windows.GridLength;
using Point = System.Windows.Point;
using RowDefinition = System.Windows.Controls.RowDefinition;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using Window = System.Windows.Window;
using WindowState = System.Windows.WindowState;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using Separator = System.Windows.Controls.Separator;
using System.Collections.Generic;

namespace FusePlayer;

public partial class MainWindow
{
    private async Task RefreshSeriesSeasonPostersAsync(
        string path,
        int seriesId,
        string? language,
        int generation)
    {
        // Background work started inside this method is attributed to the file's display element
        // until the scope is disposed when the method returns.
        using var elementScope = BackgroundTaskScheduler.EnterElementScope(
            TmdbMetadataService.DisplayElement(
                _libraryMetadataByFile.GetValueOrDefault(path),
                path));
        // Example: series 1399 with language " FR-fr " gives "1399:fr-fr", and a null language
        // gives "1399:". GetLibrarySeriesSeasonsAsync and BuildLibrarySeriesSeasons build the same
        // key, so all three share cache entries.
        var cacheKey = $"{seriesId}:{language?.Trim().ToLowerInvariant() ?? string.Empty}";
        // Adding the path means the same series and language opened from two paths can refresh at
        // the same time, while repeat requests for one path are merged.
        var refreshKey = $"{cacheKey}:{path}";
        // Add returns false when a refresh for this key is already running. This return sits
        // outside the try, so the finally cannot remove the key that the running refresh still
        // owns.
        if (!_librarySeriesSeasonPosterRefreshes.Add(refreshKey))
        {
            return;
        }

        // The finally releases the key on every exit, including early returns and swallowed
        // errors, so a later call can refresh again.
        try
        {
            IReadOnlyList<TmdbSeriesSeasonMetadata> refreshed;
            SeriesCollectionFacts collectionFacts;
            try
            {
                refreshed = await _tmdbMetadataService.LoadSeriesSeasonsAsync(
                    seriesId,
                    language);

                // An empty download leaves the repository and the cache as they were.
                if (refreshed.Count == 0)
                {
                    return;
                }

                IReadOnlyList<TmdbSeriesSeasonMetadata> downloaded = refreshed;
                // The download is saved and then read back, so the cache holds the repository's
                // form of the seasons rather than the raw download.
                refreshed = await RunScheduled(
                    () =>
                    {
                        _mediaRepository.SaveSeriesSeasons(seriesId, language, downloaded);
                        return _mediaRepository.LoadSeriesSeasons(seriesId, language);
                    },
                    BackgroundResource.Sql);
                collectionFacts = await RunScheduled(
                    () => SeriesCollectionStore.Load(seriesId),
                    BackgroundResource.Disk);
                // The cache is updated before the staleness check, so even when the view has moved
                // on, the next open of this series uses the fresh data.
                _librarySeriesSeasonCache[cacheKey] = refreshed;
                // Results are dropped if the window is closing, if ClearLibrarySeriesSeasons
                // bumped the detail generation after this refresh started, or if the detail view
                // now shows another path (compared case-insensitively).
                if (_isClosing || generation != _librarySeriesDetailGeneration
                    || !string.Equals(
                        _libraryDetailMediaPath,
                        path,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // The official cards and count labels are set first, so the card build reads the
                // refreshed seasons.
                SetOfficialSeasonCards(seriesId, refreshed, collectionFacts);
                SetLibrarySeriesEpisodeCountLabels(seriesId, true);
                BuildLibrarySeriesSeasonCards();
            }
            catch (Exception ex) when (ex is HttpRequestException
                or JsonException
                or TaskCanceledException
                or IOException)
            {
                // Network, JSON, cancellation and IO failures end the refresh silently, and the
                // cards already on screen stay as they are.
                return;
            }
        }
        finally
        {
            _librarySeriesSeasonPosterRefreshes.Remove(refreshKey);
        }
    }

    /// <summary>
    /// Resolves in three steps: the memory cache as a completed task, then a load already in flight
    /// for the same key, and only then a new load.
    /// </summary>
    private Task<IReadOnlyList<TmdbSeriesSeasonMetadata>> GetLibrarySeriesSeasonsAsync(
        int seriesId,
        string? language)
    {
        var cacheKey = $"{seriesId}:{language?.Trim().ToLowerInvariant() ?? string.Empty}";
        if (_librarySeriesSeasonCache.TryGetValue(cacheKey, out var cached))
        {
            return Task.FromResult(cached);
        }

        if (_librarySeriesSeasonLoadTasks.TryGetValue(cacheKey, out var existing))
        {
            return existing;
        }

        var load = LoadLibrarySeriesSeasonsFromCacheOrTmdbAsync(
            seriesId,
            language,
            cacheKey);
        // The load's finally removes this key when the load ends. A task that has already
        // completed has run that removal, so storing it would leave an entry that nothing clears.
        if (!load.IsCompleted)
        {
            _librarySeriesSeasonLoadTasks[cacheKey] = load;
        }

        return load;
    }

    /// <summary>
    /// Reads only the repository. The single await is on an already completed task, so the returned
    /// task has normally finished by the time the caller gets it.
    /// </summary>
    private async Task<IReadOnlyList<TmdbSeriesSeasonMetadata>> LoadLibrarySeriesSeasonsFromCacheOrTmdbAsync(
        int seriesId,
        string? language,
        string cacheKey)
    {
        try
        {
            var cachedSeasons = _mediaRepository.LoadSeriesSeasons(seriesId, language);
            if (cachedSeasons.Count == 0)
            {
                // Fallback order example: a request for "en-US" that finds nothing tries "fr-FR",
                // then "en-GB", then "system", then null, and stops at the first language that has
                // seasons.
                foreach (var fallbackLanguage in new[] { "fr-FR", "en-US", "en-GB", "system", null })
                {
                    // The requested language was already tried, so it is skipped. When the request
                    // is null, the null entry is skipped for the same reason.
                    if (string.Equals(fallbackLanguage, language, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    cachedSeasons = _mediaRepository.LoadSeriesSeasons(seriesId, fallbackLanguage);
                    if (cachedSeasons.Count > 0)
                    {
                        break;
                    }
                }
            }

            if (cachedSeasons.Count > 0)
            {
                // The result is stored under the requested key even when it came from a fallback
                // language. Later calls for the requested language get that data until a refresh
                // replaces it.
                _librarySeriesSeasonCache[cacheKey] = cachedSeasons;
                return cachedSeasons;
            }

            // An empty result is not cached, so each later call reads the repository again.
            await Task.CompletedTask;
            return Array.Empty<TmdbSeriesSeasonMetadata>();
        }
        catch (Exception ex) when (ex is HttpRequestException
            or JsonException
            or TaskCanceledException
            or IOException)
        {
            // On these failures the caller gets an empty list, and nothing is cached.
            return Array.Empty<TmdbSeriesSeasonMetadata>();
        }
        finally
        {
            // Clears the in-flight entry on every exit so the next cache miss starts a new load.
            _librarySeriesSeasonLoadTasks.Remove(cacheKey);
        }
    }

    private async Task LoadLibrarySeriesEpisodesAsync(
        int seriesId,
        int seasonNumber,
        bool localCardsAlreadyBuilt = false)
    {
        using var elementScope = BackgroundTaskScheduler.EnterElementScope(
            BackgroundTaskElementResolver.Media(
                $"series:{seriesId}:season:{seasonNumber}",
                _libraryDetailMetadata?.DisplayTitle,
                _libraryDetailMediaPath,
                seasonNumber));
        // Each call takes a new generation. After each await, the captured value is passed to
        // IsCurrentSeriesEpisodeLoad, so results from an older call are not shown over newer ones.
        var generation = ++_librarySeriesEpisodeGeneration;
        _librarySelectedSeasonNumber = seasonNumber;
        var key = OfficialEpisodeCacheKey(seriesId, seasonNumber);
        var language = _selectedMediaLibrary?.Language;
        // This cache is filled only with official TMDB lists. When localCardsAlreadyBuilt is true,
        // the caller has already drawn the cards, so nothing is redrawn.
        if (_librarySeriesEpisodeCache.TryGetValue(key, out var cached))
        {
            if (!localCardsAlreadyBuilt)
            {
                ShowSeriesEpisodeList(cached);
            }

            return;
        }

        var persisted = await RunScheduled(
            () => _mediaRepository.LoadSeriesEpisodes(seriesId, seasonNumber, language),
            BackgroundResource.Disk);
        if (!IsCurrentSeriesEpisodeLoad(seriesId, seasonNumber, generation))
        {
            return;
        }

        // A persisted list is recorded as a checkpoint and shown right away while the official
        // list loads. An empty one shows nothing yet.
        if (persisted.Count > 0)
        {
            _officialEpisodeCheckpoints[key] = persisted;
            ShowSeriesEpisodeList(persisted);
        }

        // Without a configured TMDB service or with a non-positive series id, the view keeps the
        // persisted list or stays empty.
        if (!_tmdbMetadataService.IsConfigured || seriesId <= 0)
        {
            return;
        }

        try
        {
            // While series organization is active, no local paths are passed. Otherwise the
            // playable file paths of this series' local entries are passed as protected paths.
            var protectedPaths = CurrentSeriesOrganizationActive
                ? Array.Empty<string>()
                : GetLocalSeriesEntries(seriesId)
                .Where(item => SeriesOfficialMetadataService.IsPlayableMediaPath(item.Path))
                .Select(item => item.Path)
                .ToArray();
            var episodes = await _tmdbMetadataService.LoadSeriesEpisodesAsync(
                seriesId,
                seasonNumber,
                language,
                ApplicationStartup.Cancellation,
                protectedPaths,
                requireOfficialList: true);
            // A stale load or an empty official list leaves whatever is already shown.
            if (!IsCurrentSeriesEpisodeLoad(seriesId, seasonNumber, generation) || episodes.Count == 0)
            {
                return;
            }

            // The official list replaces the checkpoint, and later calls are answered from memory
            // without touching disk or TMDB.
            _librarySeriesEpisodeCache[key] = episodes;
            _officialEpisodeCheckpoints.Remove(key);
            ShowSeriesEpisodeList(episodes);
        }
        catch (Exception ex) when (ex is HttpRequestException
            or JsonException
            or OperationCanceledException
            or IOException)
        {
            // Failures are only traced with the exception type name, so any checkpoint list stays
            // visible.
            UiPerformanceTrace.Event(
                "SERIES_OFFICIAL_EPISODES_UNAVAILABLE",
                $"series={seriesId} season={seasonNumber} reason={ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Shows the episodes page in place of the detail body and cast, or the other way round, and
    /// then reapplies the detail visibility settings.
    /// </summary>
    private void SetLibrarySeriesEpisodesPage(bool visible)
    {
        _librarySeriesEpisodesPageVisible = visible;
        if (LibrarySeriesEpisodesPage != null)
        {
            LibrarySeriesEpisodesPage.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        if (LibraryDetailMainContent != null)
        {
            LibraryDetailMainContent.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
        }

        if (LibraryDetailCastSection != null)
        {
            LibraryDetailCastSection.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
        }

        // The seasons section is only hidden when the page opens. Closing the page leaves it
        // unchanged, and BuildLibrarySeriesSeasonCards later sets it from the season count.
        if (visible && LibraryDetailSeasonsSection != null)
        {
            LibraryDetailSeasonsSection.Visibility = Visibility.Collapsed;
        }

        ApplyLibraryDetailVisibilitySettings(false);
    }

    private void ClearLibrarySeriesSeasons()
    {
        // Bumping both generations makes poster refreshes and episode loads that are still running
        // treat their results as stale.
        _librarySeriesDetailGeneration++;
        ++_librarySeriesEpisodeGeneration;
        _libraryDetailSeasons = Array.Empty<TmdbSeriesSeasonMetadata>();
        _libraryDetailTotalSeasons = Array.Empty<TmdbSeriesSeasonMetadata>();
        _librarySeriesSeasonTotalsLoaded = false;
        _libraryDetailEpisodesBySeason.Clear();
        _librarySelectedSeasonNumber = null;
        _librarySeriesEpisodesSeriesId = 0;
        SetLibrarySeriesEpisodesPage(false);
        if (LibraryDetailSeasonsSection != null)
        {
            LibraryDetailSeasonsSection.Visibility = Visibility.Collapsed;
        }

        LibraryDetailSeasonItemsPanel?.Children.Clear();
        LibraryDetailEpisodeItemsPanel?.Children.Clear();
        if (LibraryDetailEpisodesSection != null)
        {
            LibraryDetailEpisodesSection.Visibility = Visibility.Collapsed;
        }

        // Series id 0 with false resets the episode count labels along with the cleared panels.
        SetLibrarySeriesEpisodeCountLabels(0, false);
    }

    /// <summary>
    /// Resets episode selection and the episode panel, then draws season cards from whatever the
    /// memory cache holds for the current library language.
    /// </summary>
    private void BuildLibrarySeriesSeasons(
        string path,
        int seriesId,
        TmdbMediaMetadata? metadata)
    {
        _libraryDetailEpisodesBySeason.Clear();
        ++_librarySeriesEpisodeGeneration;
        _librarySelectedSeasonNumber = null;
        LibraryDetailEpisodeItemsPanel?.Children.Clear();
        if (LibraryDetailEpisodesSection != null)
        {
            LibraryDetailEpisodesSection.Visibility = Visibility.Collapsed;
        }

        var language = _selectedMediaLibrary?.Language?.Trim().ToLowerInvariant() ?? string.Empty;
        var cacheKey = $"{seriesId}:{language}";
        _librarySeriesSeasonCache.TryGetValue(cacheKey, out var cachedSeasons);
        // On a cache miss, the season cards are built from an empty list.
        SetOfficialSeasonCards(seriesId, cachedSeasons ?? Array.Empty<TmdbSeriesSeasonMetadata>());
        BuildLibrarySeriesSeasonCards();
    }

    private void BuildLibrarySeriesSeasonCards()
    {
        if (LibraryDetailSeasonsSection == null || LibraryDetailSeasonItemsPanel == null)
        {
            return;
        }

        // Rebuilding while a context menu is open would replace the cards under it. The refresh is
        // flagged as deferred instead.
        if (_openContextMenuCount > 0)
        {
            _deferredSeasonCardRefresh = true;
            return;
        }

        // A season is dropped when unowned seasons are hidden and it is not owned, or when its
        // represented folder exists and is marked hidden in the user state. Locations that are not
        // existing directories are never filtered by the hidden flag.
        var visibleSeasons = GetOfficialSeasonCardsWithLocalState()
            .Where(state =>
            {
                if (_hideUnownedSeasons && !state.IsOwned)
                {
                    return false;
                }

                var representedLocation = ResolveSeasonRepresentedLocation(
                    state.Season.SeriesTmdbId,
                    state.Season.SeasonNumber);
                return !Directory.Exists(representedLocation)
                    || !_mediaRepository.GetUserState(representedLocation).Hidden;
            }).ToArray();
        if (LibraryDetailSeasonsScrollViewer != null)
        {
            // From five visible cards on, the horizontal scrollbar is always shown. Below that, it
            // appears only when needed.
            LibraryDetailSeasonsScrollViewer.HorizontalScrollBarVisibility =
                visibleSeasons.Length >= 5
                    ? ScrollBarVisibility.Visible
                    : ScrollBarVisibility.Auto;
        }

        // Single-season mode needs loaded totals, the library's HideSingleSeason option, exactly
        // one visible season and one season in total, and a closed episodes page. Example: a
        // series with seasons 1 and 2 where only season 1 is visible still shows cards, because
        // the totals count is 2.
        var singleSeasonMode = _librarySeriesSeasonTotalsLoaded
            && (_selectedMediaLibrary?.HideSingleSeason ?? false)
            && visibleSeasons.Length == 1
            && _libraryDetailTotalSeasons.Count == 1
            && !_librarySeriesEpisodesPageVisible;
        if (LibraryDetailSeasonsHeading != null)
        {
            LibraryDetailSeasonsHeading.Visibility = singleSeasonMode
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        if (LibraryDetailSeasonsScrollViewer != null)
        {
            LibraryDetailSeasonsScrollViewer.Visibility = singleSeasonMode
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        if (singleSeasonMode)
        {
            LibraryDetailSeasonItemsPanel.Children.Clear();
            LibraryDetailSeasonsSection.Visibility = Visibility.Visible;
            if (LibraryDetailEpisodesSection != null)
            {
                LibraryDetailEpisodesSection.Visibility = Visibility.Visible;
            }

            var singleSeason = visibleSeasons[0].Season;
            _librarySelectedSeasonNumber = singleSeason.SeasonNumber;
            _librarySeriesEpisodesSeriesId = singleSeason.SeriesTmdbId;
            // The check runs before the entry is overwritten, so the official episode load starts
            // only the first time this season is shown in single-season mode.
            var episodesAlreadyLoaded = _libraryDetailEpisodesBySeason.ContainsKey(singleSeason.SeasonNumber);
            // The episode cards are rebuilt from cached official episodes on every pass, and the
            // load is told the cards already exist so it does not redraw them from its memory
            // cache.
            _libraryDetailEpisodesBySeason[singleSeason.SeasonNumber] = BuildCachedOfficialEpisodeCards(
                singleSeason.SeriesTmdbId,
                singleSeason.SeasonNumber);
            BuildLibrarySeriesEpisodeCards(
                singleSeason.SeriesTmdbId,
                singleSeason.SeasonNumber);
            if (!episodesAlreadyLoaded)
            {
                _ = LoadLibrarySeriesEpisodesAsync(
                    singleSeason.SeriesTmdbId,
                    singleSeason.SeasonNumber,
                    localCardsAlreadyBuilt: true);
            }

            return;
        }

        if (LibraryDetailEpisodesSection != null)
        {
            LibraryDetailEpisodesSection.Visibility = Visibility.Collapsed;
        }

        LibraryDetailSeasonsSection.Visibility = visibleSeasons.Length > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // When the existing buttons match the visible seasons, they are updated in place and
        // nothing is recreated.
        if (TryRefreshLibrarySeriesSeasonCards(visibleSeasons))
        {
            return;
        }

        LibraryDetailSeasonItemsPanel.Children.Clear();
        if (visibleSeasons.Length == 0)
        {
            return;
        }

        // Selection entries come from the first visible season's series id. Each card takes the
        // first entry with its season number, and a card with no match gets no select button.
        var libraryEntries = BuildLibrarySeasonSelectionEntries(visibleSeasons[0].Season.SeriesTmdbId);
        foreach (var state in visibleSeasons)
        {
            var season = state.Season;
            var selectionEntry = libraryEntries.FirstOrDefault(entry =>
                entry.SeasonNumber == season.SeasonNumber);
            // The card is 148 by 262: a 222-high poster row and a 40-high title row.
            var card = new Grid
            {
                Width = 148,
                Height = 262,
                Margin = new Thickness(0),
                ClipToBounds = false
            };
            card.RowDefinitions.Add(new RowDefinition { Height = new GridLength(222) });
            card.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });

            var poster = new Border
            {
                Width = 148,
                Height = 222,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                ClipToBounds = true,
                Child = CreateSeasonPosterSurface(season, 148, 222)
            };
            Grid.SetRow(poster, 0);
            card.Children.Add(poster);

            var badge = FormatOfficialSeasonBadge(state);
            if (badge != null)
            {
                AddLibraryViewedBadge(card, badge);
            }

            var optionsButton = CreateLibraryOverlayButton(
                "⋮",
                season,
                LibrarySeriesSeasonOptionsButton_OnClick,
                28,
                0,
                5,
                HorizontalAlignment.Right,
                VerticalAlignment.Top);
            // The options button carries the all-watched flag, which
            // TryRefreshLibrarySeriesSeasonCards updates later without rebuilding the card.
            optionsButton.DataContext = state.AllLocalEpisodesWatched;
            optionsButton.Margin = new Thickness(0, 5, 5, 0);
            Grid.SetRow(optionsButton, 0);
            card.Children.Add(optionsButton);

            Button? selectButton = null;
            if (selectionEntry != null)
            {
                selectButton = CreateLibraryOverlayButton(
                    GetLibrarySelectionButtonContent(selectionEntry.Path, selectionEntry.Library),
                    selectionEntry,
                    LibraryStructuredSelectionButton_OnClick,
                    28,
                    5,
                    5,
                    HorizontalAlignment.Left,
                    VerticalAlignment.Top);
                ConfigureLibrarySelectionButton(selectButton);
                Grid.SetRow(selectButton, 0);
                card.Children.Add(selectButton);
            }

            var title = new TextBlock
            {
                Text = GetSeasonPresentationTitle(
                    season,
                    season.SeasonNumber,
                    true),
                Foreground = ThemeService.Brush("TextPrimaryShade023"),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(3, 0, 3, 0)
            };
            Grid.SetRow(title, 1);
            card.Children.Add(title);
            // The overlay buttons show only while the card is hovered. The select button is
            // included only when one was created.
            SetLibraryOverlayVisibilityOnHover(
                card,
                selectButton == null ? new[] { optionsButton } : new[] { selectButton, optionsButton });

            // The button's Tag holds the season and its DataContext holds ownership.
            // TryRefreshLibrarySeriesSeasonCards compares both to decide whether the card can be
            // reused.
            var button = new Button
            {
                Style = LibraryHome?.FindResource("LibraryNavigationButton") as Style
                    ?? TryFindResource("LibraryNavigationButton") as Style,
                Width = 148,
                Height = 262,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 12, 0),
                Tag = season,
                DataContext = state.IsOwned,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Content = card
            };
            ThemeService.SetIsCard(button, true);
            button.Click += LibrarySeriesSeasonButton_OnClick;
            LibraryDetailSeasonItemsPanel.Children.Add(button);
        }
    }

    /// <summary>
    /// Updates existing season buttons in place when the panel holds exactly one button per visible
    /// season, in the same order and with the same ownership. It returns false so the caller
    /// rebuilds the panel.
    /// </summary>
    private bool TryRefreshLibrarySeriesSeasonCards(
        IReadOnlyList<OfficialSeasonCard> visibleSeasons)
    {
        // The null-forgiving operator relies on BuildLibrarySeriesSeasonCards having returned
        // early when the panel is null.
        if (LibraryDetailSeasonItemsPanel!.Children.Count != visibleSeasons.Count
            || visibleSeasons.Count == 0)
        {
            return false;
        }

        var buttons = LibraryDetailSeasonItemsPanel.Children.OfType<Button>().ToArray();
        if (buttons.Length != visibleSeasons.Count)
        {
            return false;
        }

        for (var index = 0; index < buttons.Length; index++)
        {
            // Any mismatch rejects reuse. A change in ownership counts as one, so cards whose
            // ownership changed are always rebuilt.
            if (buttons[index].Tag is not TmdbSeriesSeasonMetadata currentSeason
                || buttons[index].Content is not Grid
                || !Equals(buttons[index].DataContext, visibleSeasons[index].IsOwned)
                || currentSeason.SeriesTmdbId != visibleSeasons[index].Season.SeriesTmdbId
                || currentSeason.SeasonNumber != visibleSeasons[index].Season.SeasonNumber)
            {
                return false;
            }
        }

        // Updates start only after every button has matched, so the panel is never left half
        // updated.
        for (var index = 0; index < buttons.Length; index++)
        {
            var button = buttons[index];
            var state = visibleSeasons[index];
            var season = state.Season;
            var card = (Grid)button.Content;
            button.Tag = season;
            // Only overlay buttons tagged with a season are retagged. The select button, tagged
            // with its selection entry, is left as it is.
            foreach (var overlayButton in GetCardOverlayButtons(card)
                .Where(button => button.Tag is TmdbSeriesSeasonMetadata))
            {
                overlayButton.Tag = season;
            }

            if (card.Children.OfType<TextBlock>().FirstOrDefault() is { } titleText)
            {
                titleText.Text = GetSeasonPresentationTitle(
                    season,
                    season.SeasonNumber,
                    true);
            }

            if (card.Children.OfType<Border>().FirstOrDefault()?.Child is Grid posterSurface)
            {
                // The poster surface is refreshed for the current library language at the size the
                // card was built with.
                RefreshSeasonPosterSurface(posterSurface, season, _selectedMediaLibrary?.Language, 148, 222);
            }

            // Existing viewed badges are removed before the badge is re-added, so a card never
            // ends up with two badges or with a stale one.
            foreach (var existingBadge in card.Children.OfType<Grid>()
                .Where(child => Equals(child.Tag, "LibraryViewedBadge"))
                .ToArray())
            {
                card.Children.Remove(existingBadge);
            }

            var badge = FormatOfficialSeasonBadge(state);
            if (badge != null)
            {
                AddLibraryViewedBadge(card, badge);
            }

            foreach (var overlayButton in GetCardOverlayButtons(card)
                .Where(button => button.Tag is TmdbSeriesSeasonMetadata))
            {
                overlayButton.DataContext = state.AllLocalEpisodesWatched;
            }
        }

        // Reuse is traced with the number of cards kept.
        UiPerformanceTrace.Event(
            "detail.seasons.reused",
            $"count={buttons.Length}");
        return true;
    }

    /// <summary>
    /// The fallback text is added before the image load is queued, so it shows until an image
    /// arrives. Font size is at least 0.23 of the shorter side; at 148 by 222 that is 34.04, unless
    /// 18 is larger.
    /// </summary>
    private FrameworkElement CreateSeriesImage(
        string path,
        double width,
        double height,
        string fallbackText,
        bool allowSeriesFallback = true)
    {
        var root = new Grid
        {
            Width = width,
            Height = height,
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true
        };
        root.Children.Add(new TextBlock
        {
            Text = fallbackText,
            Foreground = ThemeService.Brush("IconAccentBrush"),
            FontFamily = new FontFamily("Segoe UI Symbol"),
            FontSize = Math.Max(18, Math.Min(width, height) * 0.23),
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        });

        // While a series detail is open, that series' available poster path is passed along with
        // the image path to the image loader. When allowSeriesFallback is false, none is passed.
        string? seriesPosterPath = null;
        if (allowSeriesFallback && _libraryDetailMetadata != null)
        {
            seriesPosterPath = GetAvailableSeriesPosterPath(GetSeriesTmdbId(_libraryDetailMetadata));
        }

        QueueLibraryImageLoad(root, path, seriesPosterPath, width, height);

        return root;
    }
}
