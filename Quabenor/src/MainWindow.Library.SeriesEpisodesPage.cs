/*
 * Drives the season level of a series' library detail view. It preloads episode posters, fills
 * image surfaces without letting stale loads overwrite newer ones, counts watched episodes per
 * season, swaps between the series detail sections and a dedicated episodes page, and builds a
 * season card's context menu. A season click either toggles a structured selection or pushes
 * navigation state and opens the episodes page, which hides the detail sections and builds cards
 * from cached metadata before starting the async loader. Restoring undoes that and rebuilds only
 * missing sections. Shared fields such as _libraryDetailMediaPath,
 * _librarySeriesEpisodesPageVisible and several generation counters let deferred work detect that
 * the view has moved on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Starts background loads for up to 24 distinct episode poster files of one series and
        /// does not wait for them. Sorting by season, then episode, with missing numbers mapped to
        /// int.MaxValue, means files for S1E1, S1E2 and an unnumbered episode are requested in that
        /// order.
        /// </summary>
        private void PreloadLibrarySeriesEpisodeImages(string detailPath, int seriesId)
        {
            // Bails out when the window is closing, or when the detail page now shows another path
            // or another series id, so a late call does not preload for a page that is no longer
            // displayed.
            if (_isClosing
                || !string.Equals(_libraryDetailMediaPath, detailPath, StringComparison.OrdinalIgnoreCase)
                || GetSeriesTmdbId(_libraryDetailMetadata) != seriesId)
            {
                return;
            }

            // A null group key puts no folder restriction on the query. Otherwise only files whose
            // own group key matches case-insensitively are kept, so separate folders holding the
            // same series stay apart.
            string? groupKey = GetSeriesFolderGroupKey(detailPath, _selectedMediaLibrary);
            // Files qualify only if they have metadata typed "episode" (any case) for this series
            // id and a non-blank local poster path. Two episodes sharing one poster file yield a
            // single entry because of the case-insensitive Distinct.
            string[] posterPaths = _libraryAllFiles
                .Where(path =>
                    _libraryMetadataByFile.TryGetValue(path, out TmdbMediaMetadata? metadata)
                    && string.Equals(metadata.MediaType, "episode", StringComparison.OrdinalIgnoreCase)
                    && GetSeriesTmdbId(metadata) == seriesId
                    && (groupKey == null || string.Equals(
                        GetSeriesFolderGroupKey(path, _selectedMediaLibrary),
                        groupKey,
                        StringComparison.OrdinalIgnoreCase)))
                .Select(path => _libraryMetadataByFile[path])
                .Where(metadata => !string.IsNullOrWhiteSpace(metadata.PosterLocalPath))
                .OrderBy(metadata => metadata.SeasonNumber ?? int.MaxValue)
                .ThenBy(metadata => metadata.EpisodeNumber ?? int.MaxValue)
                .Select(metadata => metadata.PosterLocalPath!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(24)
                .ToArray();

            // The decode width comes from a 168-unit width. The cache lookup in
            // QueueLibraryImageLoad also takes a pixel width, so these preloads line up only with
            // requests that compute the same value.
            int pixelWidth = GetLibraryDecodePixelWidth(168);

            foreach (string posterPath in posterPaths)
            {
                // The returned task is discarded, so its failures are not observed here. No
                // fallback path is given because each poster path already exists in metadata.
                _ = LoadLibraryImageOnBackgroundAsync(
                    posterPath,
                    fallbackPath: null,
                    pixelWidth);
            }
        }

        /// <summary>
        /// Puts one stretched image into the given grid from path, or fallbackPath, at a decode
        /// width derived from width. It takes a synchronous path on a cache hit and otherwise uses
        /// a background load whose result is applied on the dispatcher only if the surface still
        /// expects it.
        /// </summary>
        private void QueueLibraryImageLoad(
            Grid surface,
            string? path,
            string? fallbackPath,
            double width,
            double height)
        {
            Guid requestId = Guid.NewGuid();
            // The new request id goes into Tag before any early return. A pending load for this
            // surface then sees a different tag and is dropped, even when this call ends up
            // showing nothing.
            surface.Tag = requestId;

            // When neither file exists, the method returns without clearing the surface, so
            // whatever it already shows stays.
            if ((string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                && (string.IsNullOrWhiteSpace(fallbackPath) || !File.Exists(fallbackPath)))
            {
                return;
            }

            int pixelWidth = GetLibraryDecodePixelWidth(width);
            // A cache hit builds the image right away on the calling thread, with no dispatcher
            // round trip.
            BitmapImage? cachedImage = TryGetCachedLibraryImageWithFallback(path, fallbackPath, pixelWidth);
            if (cachedImage != null)
            {
                var image = new Image
                {
                    Width = width,
                    Height = height,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                    Stretch = Stretch.UniformToFill,
                    Source = cachedImage
                };
                RenderOptions.SetBitmapScalingMode(
                    image,
                    BitmapScalingMode.HighQuality);
                // Clearing before adding keeps exactly one image child on the surface.
                surface.Children.Clear();
                surface.Children.Add(image);
                return;
            }
            // The generation is captured now so the continuation can tell whether library image
            // loads were invalidated while the file was decoding.
            int generation = _libraryImageLoadGeneration;

            // The continuation runs on TaskScheduler.Default, a pool thread, so any change to the
            // surface is marshalled back through Dispatcher.BeginInvoke.
            _ = LoadLibraryImageOnBackgroundAsync(
                    path,
                    fallbackPath,
                    pixelWidth)
                .ContinueWith(
                    task =>
                    {
                        // task.Result is read only after the cancelled and faulted checks, so
                        // reading it cannot rethrow the load's exception. A null result leaves the
                        // surface untouched.
                        if (task.IsCanceled || task.IsFaulted || task.Result == null || _isClosing)
                        {
                            return;
                        }

                        // An InvalidOperationException raised while scheduling the UI update is
                        // swallowed, and the load then has no visible effect.
                        try
                        {
                            _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                            {
                                // A generation change discards the result only for surfaces with
                                // no local RenderedSeasonPosterKeyProperty value, so season poster
                                // surfaces keep accepting late images. A Tag that differs from
                                // requestId means a newer request owns the surface.
                                if (_isClosing
                                    || (generation != _libraryImageLoadGeneration
                                        && surface.ReadLocalValue(RenderedSeasonPosterKeyProperty) == DependencyProperty.UnsetValue)
                                    || surface.Dispatcher.HasShutdownStarted
                                    || !object.Equals(surface.Tag, requestId))
                                {
                                    return;
                                }

                                var image = new Image
                                {
                                    Width = width,
                                    Height = height,
                                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                    VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                                    Stretch = Stretch.UniformToFill,
                                    Source = task.Result
                                };
                                RenderOptions.SetBitmapScalingMode(
                                    image,
                                    BitmapScalingMode.HighQuality);
                                surface.Children.Clear();
                                surface.Children.Add(image);
                            }));
                        }
                        catch (InvalidOperationException)
                        {
                        }
                    },
                    TaskScheduler.Default);
        }


        /// <summary>
        /// Counts local episode files for one season and how many of them are watched. It returns
        /// false with both counts at zero when the series has no local entry for that season
        /// number.
        /// </summary>
        private bool TryGetLibrarySeriesSeasonEpisodeWatchCounts(
            int seriesId,
            int seasonNumber,
            out int watchedEpisodeCount,
            out int totalEpisodeCount)
        {
            watchedEpisodeCount = 0;
            totalEpisodeCount = 0;

            string? currentGroupKey = string.IsNullOrWhiteSpace(_libraryDetailMediaPath)
                ? null
                : GetSeriesFolderGroupKey(_libraryDetailMediaPath, _selectedMediaLibrary);
            // Each local entry with a matching season number contributes its path once to the
            // total.
            string[] episodePaths = GetLocalSeriesEntries(seriesId)
                .Where(item => item.SeasonNumber == seasonNumber)
                .Select(item => item.Path)
                .ToArray();

            if (episodePaths.Length == 0)
            {
                return false;
            }

            totalEpisodeCount = episodePaths.Length;
            // Each path is tested with IsLibraryMediaWatched. With 5 paths of which 3 are watched,
            // the result is watched 3 and total 5.
            watchedEpisodeCount = episodePaths.Count(IsLibraryMediaWatched);
            return true;
        }

        /// <summary>
        /// A season counts as watched only if it has at least one local episode and every one is
        /// watched. For example, 3 of 3 gives true, 2 of 3 gives false, and no local episodes gives
        /// false.
        /// </summary>
        private bool IsLibrarySeriesSeasonWatched(int seriesId, int seasonNumber)
        {
            return TryGetLibrarySeriesSeasonEpisodeWatchCounts(
                       seriesId,
                       seasonNumber,
                       out int watchedEpisodeCount,
                       out int totalEpisodeCount)
                   && watchedEpisodeCount >= totalEpisodeCount;
        }

        private void LibrarySeriesSeasonButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Handled is set before the sender check, so the click stops routing even when the tag
            // is not season metadata.
            e.Handled = true;
            if (!(sender is Button { Tag: TmdbSeriesSeasonMetadata season }))
            {
                return;
            }

            // In selection mode, the click toggles the season's selection entry instead of
            // navigating. If no entry matches the season number, nothing happens.
            if (_librarySelectionModeActive)
            {
                IReadOnlyList<LibrarySelectionEntry> seasonEntries =
                    BuildLibrarySeasonSelectionEntries(season.SeriesTmdbId);

                LibrarySelectionEntry? entry = seasonEntries.FirstOrDefault(
                    candidate => candidate.SeasonNumber == season.SeasonNumber);

                if (entry != null)
                {
                    ToggleLibraryStructuredSelection(
                        entry,
                        seasonEntries,
                        BuildLibrarySelectionScope(entry));
                }

                return;
            }

            // The current state is pushed before the page changes, so the back action can return
            // to the series detail.
            PushCurrentLibraryNavigationState();
            OpenLibrarySeriesEpisodesPage(
                season.SeriesTmdbId,
                season.SeasonNumber);
        }

        /// <summary>
        /// Switches the detail area to the episodes page for one season. It records the series and
        /// season, hides the detail sections, builds cards from locally cached episode data, then
        /// starts the async loader, with performance trace spans around each stage.
        /// </summary>
        private void OpenLibrarySeriesEpisodesPage(int seriesId, int seasonNumber)
        {
            var navigationInteraction = FusePlayer.Services.UiPerformanceTrace.BeginInteraction(
                "season.open",
                "media_detail",
                $"series={seriesId} season={seasonNumber}");
            long navigationStarted = FusePlayer.Services.UiPerformanceTrace.Start();
            // The trace lambdas read _librarySeriesEpisodesPageVisible and the panel's child count
            // later, so the fields set just below are what they observe.
            TraceLibraryDetailOpen(
                "season",
                $"{seriesId}:{seasonNumber}",
                () => _librarySeriesEpisodesPageVisible,
                () => (LibrarySeriesEpisodesItemsPanel?.Children.Count ?? 0) > 0);
            ResetLibraryMediaSelection(true);
            _librarySeriesEpisodesSeriesId = seriesId;
            _librarySelectedSeasonNumber = seasonNumber;
            _librarySeriesEpisodesPageVisible = true;

            if (LibraryDetailMainContent != null)
            {
                LibraryDetailMainContent.Visibility = Visibility.Collapsed;
            }

            if (LibraryDetailSeasonsSection != null)
            {
                LibraryDetailSeasonsSection.Visibility = Visibility.Collapsed;
            }

            if (LibraryDetailCastSection != null)
            {
                LibraryDetailCastSection.Visibility = Visibility.Collapsed;
            }

            if (LibraryDetailEpisodesSection != null)
            {
                LibraryDetailEpisodesSection.Visibility = Visibility.Collapsed;
            }

            if (LibrarySeriesEpisodesPage != null)
            {
                LibrarySeriesEpisodesPage.Visibility = Visibility.Visible;
            }

            // Visibility settings are applied after the sections above are collapsed, with the
            // same false argument the restore path uses.
            ApplyLibraryDetailVisibilitySettings(false);
            UpdateLibraryNavigationBackButton();

            if (LibrarySeriesEpisodesTitle != null)
            {
                LibrarySeriesEpisodesTitle.Text = LibraryDetailTitleText?.Text ?? string.Empty;
            }

            if (LibrarySeriesEpisodesHeading != null)
            {
                // The heading is the season's display name, an em dash, then the localized
                // episodes label.
                LibrarySeriesEpisodesHeading.Text =
                    GetLocalSeasonDisplayName(seasonNumber) + " — " + LocalizationService.Get("ÉPISODES");
            }

            LibrarySeriesEpisodesItemsPanel?.Children.Clear();

            long localEpisodesStarted = FusePlayer.Services.UiPerformanceTrace.Start();
            IReadOnlyList<TmdbSeriesEpisodeMetadata> localEpisodes =
                BuildCachedOfficialEpisodeCards(seriesId, seasonNumber);
            FusePlayer.Services.UiPerformanceTrace.End(
                "season.episodes.local",
                localEpisodesStarted,
                $"series={seriesId} season={seasonNumber} count={localEpisodes.Count}");
            // The local list is stored per season before any card is built.
            // BuildLibrarySeriesEpisodeCards receives only the ids.
            _libraryDetailEpisodesBySeason[seasonNumber] = localEpisodes;
            // With no cached episodes the panel stays empty here, and only the async loader below
            // can fill it.
            if (localEpisodes.Count > 0)
            {
                long localCardsStarted = FusePlayer.Services.UiPerformanceTrace.Start();
                BuildLibrarySeriesEpisodeCards(seriesId, seasonNumber);
                FusePlayer.Services.UiPerformanceTrace.End(
                    "season.episodes.cards",
                    localCardsStarted,
                    $"count={localEpisodes.Count}");
            }

            // The navigation capture is queued at Background priority, so it runs after the
            // dispatcher has handled the layout work queued by the card build.
            _ = Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(CaptureDisplayedNavigation));
            LoadLibrarySeriesEpisodesAsync(seriesId, seasonNumber, localCardsAlreadyBuilt: true);
            FusePlayer.Services.UiPerformanceTrace.End(
                "season.initial",
                navigationStarted,
                $"series={seriesId}; season={seasonNumber}; episodes={localEpisodes.Count}");
            QueueDisplayedNavigationCapture();
            FusePlayer.Services.UiPerformanceTrace.Reaction(navigationInteraction);
            FusePlayer.Services.UiPerformanceTrace.RenderAndInteractive(navigationInteraction, Dispatcher);
        }

        private void LibrarySeriesEpisodesBackButton_OnClick(object sender, RoutedEventArgs e)
        {
            LibraryDetailBackButton_OnClick(sender, e);
        }

        /// <summary>
        /// Leaves the episodes page and shows the series detail again. It rebuilds cast, seasons
        /// and additional media only when they are missing or belong to another path.
        /// </summary>
        private void RestoreLibrarySeriesDetailFromEpisodesPage()
        {
            ResetLibraryMediaSelection(true);
            // The episode generation is bumped on leaving, so anything that captured the previous
            // value no longer matches it.
            _librarySeriesEpisodeGeneration++;
            _librarySeriesEpisodesPageVisible = false;
            _librarySeriesEpisodesSeriesId = 0;
            _librarySelectedSeasonNumber = null;

            if (LibrarySeriesEpisodesPage != null)
            {
                LibrarySeriesEpisodesPage.Visibility = Visibility.Collapsed;
            }

            UpdateLibraryNavigationBackButton();

            if (LibrarySeriesEpisodesItemsPanel != null)
            {
                LibrarySeriesEpisodesItemsPanel.Children.Clear();
            }

            if (LibraryDetailMainContent != null)
            {
                LibraryDetailMainContent.Visibility = Visibility.Visible;
            }

            if (LibraryDetailCastSection != null)
            {
                LibraryDetailCastSection.Visibility = Visibility.Visible;
            }

            ApplyLibraryDetailVisibilitySettings(false);

            // Cast is rebuilt when the panel is empty or the last completed cast belongs to a
            // different detail path, compared case-insensitively.
            if (LibraryDetailCastItemsPanel.Children.Count == 0
                || !string.Equals(
                    _libraryCompletedMainCastMediaPath,
                    _libraryDetailMediaPath,
                    StringComparison.OrdinalIgnoreCase))
            {
                BuildLibraryCast(_libraryDetailMetadata);
            }

            // Existing season cards are reused by making their section visible again. An empty
            // panel triggers a full rebuild instead.
            if (LibraryDetailSeasonItemsPanel.Children.Count > 0)
            {
                LibraryDetailSeasonsSection.Visibility = Visibility.Visible;
                LibraryDetailSeasonsHeading.Visibility = Visibility.Visible;
                LibraryDetailSeasonsScrollViewer.Visibility = Visibility.Visible;
            }
            else
            {
                BuildLibrarySeriesSeasonCards();
            }

            // A null panel makes the null-conditional comparison false, so the additional-media
            // rebuild is skipped entirely in that case.
            if (LibraryDetailOwnedActorMediaPanel?.Children.Count == 0
                && !string.IsNullOrWhiteSpace(_libraryDetailMediaPath))
            {
                string detailPath = _libraryDetailMediaPath;
                _ = Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() =>
                    {
                        // The deferred work checks again, because the episodes page may have been
                        // reopened, or another item opened, before this Background-priority
                        // callback runs.
                        if (_isClosing
                            || _librarySeriesEpisodesPageVisible
                            || !string.Equals(
                                _libraryDetailMediaPath,
                                detailPath,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }

                        BuildLibraryAdditionalMediaSections(
                            _libraryDetailMetadata,
                            null,
                            null);
                        if (_libraryDetailMetadata != null)
                        {
                            // The generation is read just after the synchronous build and passed
                            // along, so the async loader has a value to compare against.
                            int generation = _libraryAdditionalMediaGeneration;
                            _ = LoadLibraryAdditionalMediaSectionsAsync(
                                detailPath,
                                _libraryDetailMetadata,
                                generation);
                        }
                    }));
            }

            // The inline episodes section is emptied and hidden, so it does not reappear beside
            // the restored detail.
            LibraryDetailEpisodeItemsPanel?.Children.Clear();
            if (LibraryDetailEpisodesSection != null)
            {
                LibraryDetailEpisodesSection.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Builds and opens the context menu for a season card. Each entry is added through
        /// AddConfiguredContextAction under a fixed action key.
        /// </summary>
        private void LibrarySeriesSeasonOptionsButton_OnClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // The trace starts before the sender check, so clicks rejected by that check are
            // traced too.
            ThreeDotsMenuTrace trace = TraceThreeDotsClick("season_card");
            if (!(sender is Button { Tag: TmdbSeriesSeasonMetadata season }
                                    && sender is FrameworkElement senderElement))
            {
                return;
            }

            ContextMenu menu = CreateQuabenorContextMenu(ContextMenuContext.Season);
            menu.Tag = trace;
            // The watched flag comes from the button's DataContext. Any value other than a boolean
            // true is treated as not watched.
            bool isWatched = senderElement.DataContext is bool seasonWatched && seasonWatched;
            AddConfiguredContextAction(
                menu,
                "WatchStateToggle",
                isWatched ? "Marquer la saison comme non vue" : "Marquer la saison comme vue",
                () => SetLibrarySeriesSeasonWatched(season.SeriesTmdbId, season.SeasonNumber, true, default, true),
                isWatched);
            string seasonMediaPath = ResolveSeasonRepresentedLocation(season.SeriesTmdbId, season.SeasonNumber);

            // The library, series id and season number are copied into locals, so the deferred
            // rename uses the values from menu-build time and not a later _selectedMediaLibrary.
            MediaLibraryData? renameLibrary = _selectedMediaLibrary;
            int renameSeriesId = season.SeriesTmdbId;
            int renameSeasonNumber = season.SeasonNumber;
            // Season number 0 is accepted, while a negative number, a non-positive series id or no
            // selected library leaves out the rename entry.
            if (renameSeriesId > 0 && renameSeasonNumber >= 0 && renameLibrary != null)
            {
                AddConfiguredContextAction(
                    menu,
                    "Rename",
                    "Renommer",
                    () => _ = Dispatcher.BeginInvoke(
                        DispatcherPriority.Background,
                    new Action(() => OpenRenameManagerForSeason(renameSeriesId, renameSeasonNumber, renameLibrary))),
                    isDisabled: false);
            }

            // User-state actions are offered only when the season's represented location is an
            // existing directory.
            if (Directory.Exists(seasonMediaPath))
            {
                AddMediaUserStateActions(
                    menu,
                    seasonMediaPath,
                    _selectedMediaLibrary,
                    null, LibrarySelectionKind.Season);
            }
            AddConfiguredContextAction(
                menu,
                "EditDetails",
                LocalizationService.Get("Modifier la fiche"),
                () => OpenLibrarySeasonEdit(season));

            // Custom local seasons get no TMDB entry, and neither does a season for which
            // BuildTmdbPageUrl returns null.
            if (!season.IsLocalCustomSeason)
            {
                string? tmdbUrl = BuildTmdbPageUrl(season);
                if (tmdbUrl != null)
                {
                    AddConfiguredContextAction(
                        menu,
                    "OpenTmdb",
                    LocalizationService.Get("Voir la fiche sur TMDB"),
                        () => OpenTmdbPage(tmdbUrl));
                }
            }

            if (!string.IsNullOrWhiteSpace(_libraryDetailMediaPath))
            {
                // The synchronize action reads _libraryDetailMediaPath and _selectedMediaLibrary
                // when clicked, not when the menu was built.
                AddConfiguredContextAction(
                    menu,
                    "Synchronize",
                    "Synchroniser le média",
                    () => SynchronizeLibraryMediaAsync(
                        _libraryDetailMediaPath,
                        _selectedMediaLibrary,
                        season.SeasonNumber));

                AddConfiguredContextAction(
                    menu,
                    "OpenLocation",
                    "Ouvrir l’emplacement",
                    () => OpenLibraryMediaLocation(ResolveSeasonRepresentedLocation(
                        season.SeriesTmdbId,
                        season.SeasonNumber)));
            }

            // Opening the episodes page is offered for every season. Unlike the card click, this
            // path does not push navigation state first.
            AddConfiguredContextAction(
                menu,
                "OpenEpisodes",
                "Afficher les épisodes",
                () => OpenLibrarySeriesEpisodesPage(season.SeriesTmdbId, season.SeasonNumber));

            // The menu opens below the clicked button.
            OpenContextMenu(menu, (FrameworkElement)sender, PlacementMode.Bottom);
        }
    }
}
