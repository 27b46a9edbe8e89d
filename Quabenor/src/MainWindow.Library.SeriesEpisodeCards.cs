/*
 * Builds and refreshes the clickable episode cards for one season of a library series, either on
 * the dedicated episodes page or in the series detail panel, and handles the play, selection,
 * watched and options actions those cards offer. BuildLibrarySeriesEpisodeCards drops hidden
 * episodes, then tries TryRefreshLibrarySeriesEpisodeCards to update the existing cards in place,
 * and clears and rebuilds the panel only when that reuse is refused. Every action turns an episode
 * into a local file through ResolveLocalSeriesEpisodePath, which prefers the episode's own file
 * path and otherwise searches the library metadata by series ID, season and episode. Card and
 * overlay buttons carry the episode metadata in Tag, and the click handlers read it back from
 * there. Watched changes go through SetLibrarySeriesEpisodeWatched, which wraps a single change in
 * a journaled operation that then calls it again without refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Fills the active episode panel for one season. It collapses the detail section when nothing
    /// is left to show, reuses the current cards when their episodes match, and otherwise rebuilds
    /// every card from scratch.
    /// </summary>
    private void BuildLibrarySeriesEpisodeCards(int seriesId, int seasonNumber)
    {
        // The episodes page takes priority over the detail panel. Either panel may be null, and in
        // that case nothing is built.
        var targetPanel = _librarySeriesEpisodesPageVisible ? LibrarySeriesEpisodesItemsPanel : LibraryDetailEpisodeItemsPanel;
        if (targetPanel == null)
        {
            return;
        }

        // Rebuilding while a context menu is open would replace the cards under that menu, so the
        // refresh is only recorded in _deferredEpisodeCardRefresh and the method stops.
        if (_openContextMenuCount > 0)
        {
            _deferredEpisodeCardRefresh = true;
            return;
        }

        // A season with no entry, or an empty entry, clears the cards. The section is only
        // collapsed in detail mode, because the episodes page has no such section.
        if (!_libraryDetailEpisodesBySeason.TryGetValue(seasonNumber, out var allEpisodes) || allEpisodes.Count == 0)
        {
            targetPanel.Children.Clear();
            if (!_librarySeriesEpisodesPageVisible && LibraryDetailEpisodesSection != null)
            {
                LibraryDetailEpisodesSection.Visibility = Visibility.Collapsed;
            }

            return;
        }

        // The hidden flag is read with requireExistingFile false, so a file that is recorded but
        // deleted still honours its hidden state. Episodes with no path at all are kept, so they
        // can appear as missing media.
        var episodes = allEpisodes
            .Where(episode =>
            {
                var path = ResolveLocalSeriesEpisodePath(episode, requireExistingFile: false);
                return string.IsNullOrWhiteSpace(path) || !_mediaRepository.GetUserState(path).Hidden;
            })
            .ToArray();
        // Every episode of the season may be hidden, and that case is treated like an empty
        // season.
        if (episodes.Length == 0)
        {
            targetPanel.Children.Clear();
            if (!_librarySeriesEpisodesPageVisible && LibraryDetailEpisodesSection != null)
            {
                LibraryDetailEpisodesSection.Visibility = Visibility.Collapsed;
            }

            return;
        }

        // Shows the section again and rewrites the heading, because an earlier call may have
        // collapsed it.
        if (!_librarySeriesEpisodesPageVisible && LibraryDetailEpisodesSection != null)
        {
            LibraryDetailEpisodesSection.Visibility = Visibility.Visible;
            LibraryDetailEpisodesHeading.Text = LocalizationService.Get("ÉPISODES") + " — " + GetLocalSeasonDisplayName(seasonNumber);
        }

        // In-place reuse keeps the existing visuals and only swaps in fresh metadata. The
        // three-dots readiness check is still scheduled on this path, as it is at the end of a
        // full rebuild.
        if (TryRefreshLibrarySeriesEpisodeCards(targetPanel, episodes))
        {
            ScheduleDetailThreeDotsReadyCheck();
            return;
        }

        targetPanel.Children.Clear();
        // Selection entries are built once for the season and then matched to each card by path,
        // instead of being rebuilt for every card.
        var selectionEntries = BuildLibraryEpisodeSelectionEntries(seriesId, seasonNumber);

        foreach (var episode in episodes)
        {
            // Une carte d'épisode est une surface unique. Les sous-boutons restent des
            // rectangles superposés au centre pour éviter les marges irrégulières et les
            // microdébordements produits par le template transparent des boutons.
            var localAnchor = new Grid
            {
                Width = 168,
                Height = 148,
                Margin = new Thickness(0),
                ClipToBounds = false
            };
            // The rows are 94 px for the thumbnail and 54 px for the text, which adds up to the
            // 148 px card height.
            localAnchor.RowDefinitions.Add(new RowDefinition { Height = new GridLength(94) });
            localAnchor.RowDefinitions.Add(new RowDefinition { Height = new GridLength(54) });

            var thumbnailSurface = new Border
            {
                Width = 168,
                Height = 94,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                ClipToBounds = true,
                Child = CreateSeriesImage(episode.StillLocalPath, 168, 94, $"E{episode.EpisodeNumber}", false)
            };
            Grid.SetRow(thumbnailSurface, 0);
            localAnchor.Children.Add(thumbnailSurface);

            // Unlike the hidden filter above, this lookup requires the file to exist on disk. A
            // recorded but deleted file therefore gets no play button, no watched badge and the
            // missing-media tooltip.
            var resolvedLocalPath = ResolveLocalSeriesEpisodePath(episode, requireExistingFile: true);
            bool hasLocalFile = !string.IsNullOrWhiteSpace(resolvedLocalPath);
            if (hasLocalFile && IsLibraryMediaWatched(resolvedLocalPath!))
            {
                AddLibraryViewedBadge(localAnchor, LocalizationService.Get("Vu"));
            }

            // Les épisodes d'une theme card se sélectionnent dans la même surface de
            // carte, comme les cartes d'épisodes d'un bloc de franchise. On règle donc
            // leur sélection sur une assise de l'anchor local. Les options restent
            // superposées au centre : elles ne participent plus à la mesure de la carte.
            LibrarySelectionEntry? selectionEntry = selectionEntries.FirstOrDefault(entry =>
                string.Equals(entry.Path, resolvedLocalPath, StringComparison.OrdinalIgnoreCase));
            // A selection button is added only when a selection entry has the same path as the
            // resolved file, compared case-insensitively.
            Button? selectionButton = null;
            if (selectionEntry != null)
            {
                selectionButton = CreateLibraryOverlayButton(
                    GetLibrarySelectionButtonContent(selectionEntry.Path, selectionEntry.Library),
                    selectionEntry,
                    LibraryStructuredSelectionButton_OnClick,
                    26,
                    5,
                    5,
                    HorizontalAlignment.Left,
                    VerticalAlignment.Top);
                ConfigureLibrarySelectionButton(selectionButton);
                Grid.SetRow(selectionButton, 0);
                localAnchor.Children.Add(selectionButton);
            }

            // Les actions ne s’affichent qu’au survol. Elles sont empilées verticalement
            // au centre des 94 px de l’image, centre visuel unique de l’épisode.
            var optionsButton = CreateLibraryOverlayButton("⋮", episode, LibrarySeriesEpisodeOptionsButton_OnClick, 28, 0, 5, HorizontalAlignment.Right, VerticalAlignment.Top);
            // This margin replaces the one set by the factory call, pinning the options button 5
            // px from the top and right edges of the image.
            optionsButton.Margin = new Thickness(0, 5, 5, 0);
            Grid.SetRow(optionsButton, 0);
            localAnchor.Children.Add(optionsButton);

            Button? playButton = null;
            // Only episodes with an existing file get a centred play button.
            if (!string.IsNullOrWhiteSpace(resolvedLocalPath))
            {
                playButton = CreateLibraryOverlayButton("▶", episode, LibrarySeriesEpisodePlayButton_OnClick, 36, 0, 0, HorizontalAlignment.Center, VerticalAlignment.Center);
                Grid.SetRow(playButton, 0);
                localAnchor.Children.Add(playButton);
                // The hover overlay list always contains the options button, plus the play and
                // selection buttons when they were created, so all of them appear together on
                // hover.
                var cardOverlays = selectionButton == null ? new[] { playButton, optionsButton } : new[] { selectionButton, playButton, optionsButton };
                SetLibraryOverlayVisibilityOnHover(localAnchor, cardOverlays);
            }
            else
            {
                var cardOverlays = selectionButton == null ? new[] { optionsButton } : new[] { selectionButton, optionsButton };
                SetLibraryOverlayVisibilityOnHover(localAnchor, cardOverlays);
            }

            var textStack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(6, 0, 6, 0)
            };
            // The first line shows the episode number and the second shows its name.
            // TryRefreshLibrarySeriesEpisodeCards updates only the second line, because a reused
            // card always keeps the same number.
            textStack.Children.Add(new TextBlock
            {
                Text = LocalizationService.Format("Épisode {0}", EpisodeTitleResolver.NumberLabel(episode.EpisodeNumber)),
                Foreground = ThemeService.Brush("TextPrimaryShade023"),
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            textStack.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(episode.Name) ? LocalizationService.Get("Titre indisponible") : episode.Name,
                Foreground = ThemeService.Brush("TextSecondaryShade035"),
                FontSize = 11.5,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            Grid.SetRow(textStack, 1);
            localAnchor.Children.Add(textStack);

            // The style is looked up on LibraryHome first and then on the window. The 8 px right
            // margin and 12 px bottom margin set the gaps in the panel, and the tooltip is set
            // only when no local file exists.
            var card = new Button
            {
                Style = LibraryHome?.FindResource("LibraryNavigationButton") as Style ?? TryFindResource("LibraryNavigationButton") as Style,
                Width = 168,
                Height = 148,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 8, 12),
                Tag = episode,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch,
                Content = localAnchor,
                ToolTip = string.IsNullOrWhiteSpace(resolvedLocalPath) ? LocalizationService.Get("Vous n’avez pas ce média dans cette médiathèque.") : null
            };
            ThemeService.SetIsCard(card, true);
            // The card is added to the panel after it is fully assembled, so the panel never holds
            // a half-built card.
            card.Click += LibrarySeriesEpisodeButton_OnClick;
            targetPanel.Children.Add(card);
        }

        ScheduleDetailThreeDotsReadyCheck();
    }

    /// <summary>
    /// Reuses the existing cards only when the panel holds exactly one Button per episode, in the
    /// same order, for the same series, season, episode number and local file path. For example, if
    /// a season showed 10 cards and one episode becomes hidden, 9 episodes meet 10 children, so
    /// this returns false and the caller rebuilds everything.
    /// </summary>
    private bool TryRefreshLibrarySeriesEpisodeCards(Panel targetPanel, IReadOnlyList<TmdbSeriesEpisodeMetadata> episodes)
    {
        if (targetPanel.Children.Count != episodes.Count || episodes.Count == 0)
        {
            return false;
        }

        // Both counts must agree, so a panel that holds any child that is not a Button is never
        // reused.
        var cards = targetPanel.Children
            .OfType<Button>()
            .ToArray();
        if (cards.Length != episodes.Count)
        {
            return false;
        }

        for (var index = 0; index < cards.Length; index++)
        {
            // A card counts as matching only if it still holds episode metadata and a Grid anchor.
            // The file paths are compared case-insensitively.
            if (cards[index].Tag is not TmdbSeriesEpisodeMetadata currentMetadata ||
                cards[index].Content is not Grid ||
                currentMetadata.SeriesTmdbId != episodes[index].SeriesTmdbId ||
                currentMetadata.SeasonNumber != episodes[index].SeasonNumber ||
                currentMetadata.EpisodeNumber != episodes[index].EpisodeNumber ||
                !string.Equals(currentMetadata.LocalFilePath, episodes[index].LocalFilePath, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // This loop runs only after every card has passed the check, so a refused reuse never
        // leaves the cards half updated.
        for (var index = 0; index < cards.Length; index++)
        {
            var card = cards[index];
            var previousMetadata = (TmdbSeriesEpisodeMetadata)card.Tag;
            var episode = episodes[index];
            var anchor = (Grid)card.Content;

            // Les occurrences réutilisées d'un même épisode doivent toujours recevoir
            // la version la plus récente de ses métadonnées et droits de sélection.
            card.Tag = episode;
            // Only overlay buttons tagged with episode metadata (play and options) are retagged.
            // Buttons tagged with other objects keep their Tag.
            foreach (var button in GetCardOverlayButtons(anchor)
                .Where(button => button.Tag is TmdbSeriesEpisodeMetadata))
            {
                button.Tag = episode;
            }

            // Only the title line is rewritten. The watched badge, play button and selection state
            // keep what the last full build gave them.
            var textStack = anchor.Children.OfType<StackPanel>().FirstOrDefault();
            if (textStack != null)
            {
                var texts = textStack.Children.OfType<TextBlock>().ToArray();
                if (texts.Length > 1)
                {
                    texts[1].Text = string.IsNullOrWhiteSpace(episode.Name)
                        ? LocalizationService.Get("Titre indisponible")
                        : episode.Name;
                }
            }

            // The thumbnail is touched only when the still image path changed. An empty path swaps
            // in a fresh placeholder, while any other path is loaded asynchronously into the
            // existing image host.
            if (!string.Equals(previousMetadata.StillLocalPath, episode.StillLocalPath, StringComparison.OrdinalIgnoreCase))
            {
                var thumbnailSurface = anchor.Children.OfType<Border>().FirstOrDefault();
                // This relies on the thumbnail Border being the first Border in the anchor and on
                // its child being a Grid. If either is not true, the old image stays.
                if (thumbnailSurface?.Child is Grid imageHost)
                {
                    if (string.IsNullOrWhiteSpace(episode.StillLocalPath))
                    {
                        thumbnailSurface.Child = CreateSeriesImage(null, 168, 94, $"E{episode.EpisodeNumber}", false);
                    }
                    else
                    {
                        QueueLibraryImageLoad(imageHost, episode.StillLocalPath, null, 168, 94);
                    }
                }
            }
        }

        UiPerformanceTrace.Event("detail.episodes.reused", $"count={cards.Length}");
        return true;
    }

    /// <summary>
    /// Marking the event handled stops the bubbling Click here, so the card's own click handler
    /// does not also run for the same press.
    /// </summary>
    private void LibrarySeriesEpisodePlayButton_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is Button { Tag: TmdbSeriesEpisodeMetadata episode })
        {
            PlayLibrarySeriesEpisode(episode);
        }
    }

    /// <summary>
    /// When selection mode is active, a card click toggles the episode's selection instead of
    /// playing it. Otherwise the click plays the episode, the same as the play button.
    /// </summary>
    private void LibrarySeriesEpisodeButton_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not Button { Tag: TmdbSeriesEpisodeMetadata episode })
        {
            return;
        }

        // En sélection active, la carte complète sert encore de surface de clic principale.
        // Les actions hors sélection restent ouvertes via l'option dédiée et le bouton ▶.
        if (_librarySelectionModeActive)
        {
            // Entries are rebuilt for the episode's series and season and then matched by existing
            // file path. An episode with no file on disk has no entry, so the click does nothing.
            var selectionEntries = BuildLibraryEpisodeSelectionEntries(episode.SeriesTmdbId, episode.SeasonNumber);
            var localSelectionPath = ResolveLocalSeriesEpisodePath(episode, requireExistingFile: true);
            LibrarySelectionEntry? entry = selectionEntries
                .FirstOrDefault(candidate => string.Equals(candidate.Path, localSelectionPath, StringComparison.OrdinalIgnoreCase));
            if (entry != null)
            {
                ToggleLibraryStructuredSelection(entry, selectionEntries, BuildLibrarySelectionScope(entry));
            }

            return;
        }

        PlayLibrarySeriesEpisode(episode);
    }

    /// <summary>
    /// Plays the file that matches the episode's own season and episode numbers, or shows a toast
    /// when no existing local file is found. The path resolution time is recorded in the startup
    /// playback trace.
    /// </summary>
    private void PlayLibrarySeriesEpisode(TmdbSeriesEpisodeMetadata episode)
    {
        BeginStartupPlaybackTrace("clic Play sur une carte d’épisode", console: true, contextLabel: episode.Name);

        // Les cartes d'épisode peuvent provenir d'une série normale ou d'une
        // organisation active. Dans les deux cas, l'épisode ne doit pas ouvrir le
        // premier média venu de sa saison, mais le fichier associé à SxxEyy.
        var resolveEpisodeTimestamp = Stopwatch.GetTimestamp();
        string? localPath = ResolveLocalSeriesEpisodePath(episode, requireExistingFile: true);
        TraceStartupPlaybackDuration("Résolution du chemin de l’épisode", resolveEpisodeTimestamp, string.IsNullOrWhiteSpace(localPath) ? "aucun fichier local" : Path.GetFileName(localPath));
        if (!string.IsNullOrWhiteSpace(localPath))
        {
            var playbackTitle = BuildEpisodePlaybackTitleOverride(episode);

            // L'ouverture est différée sur le dispatcher pour laisser le rendu en
            // cours se terminer avant le démarrage lourd du lecteur.
            Dispatcher.BeginInvoke(
                DispatcherPriority.Input,
                new Action(() => OpenOrResumeLibraryMedia(localPath, playbackTitleOverride: playbackTitle)));
            return;
        }

        ShowToast(LocalizationService.Get("Vous n’avez pas ce média dans cette médiathèque."));
    }

    /// <summary>
    /// Flips the watched state of the episode's existing file, using a journaled change with
    /// refresh. Nothing happens when no file is found on disk.
    /// </summary>
    private void LibrarySeriesEpisodeSeenButton_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not Button { Tag: TmdbSeriesEpisodeMetadata episode })
        {
            return;
        }

        var localPath = ResolveLocalSeriesEpisodePath(episode, true);
        if (string.IsNullOrWhiteSpace(localPath))
        {
            return;
        }

        SetLibrarySeriesEpisodeWatched(localPath, !IsLibraryMediaWatched(localPath), refresh: true);
    }

    /// <summary>
    /// Builds the episode's context menu. Path resolution here does not require the file to exist,
    /// so file-based actions are still offered for a path that is recorded but deleted.
    /// </summary>
    private void LibrarySeriesEpisodeOptionsButton_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var menuTrace = TraceThreeDotsClick("episode_card");
        if (sender is not Button { Tag: TmdbSeriesEpisodeMetadata episode })
        {
            return;
        }

        var menu = CreateQuabenorContextMenu(ContextMenuContext.Episode);
        // The click trace is attached to the menu through its Tag.
        menu.Tag = menuTrace;

        // Les options de lecture, fichier, visionnage et renommage ne dépendent que
        // du chemin résolu par ResolveLocalSeriesEpisodePath. Cette logique est donc
        // commune aux séries normales et aux organisations.
        var localPath = ResolveLocalSeriesEpisodePath(episode, false);
        var hasLocalFile = !string.IsNullOrWhiteSpace(localPath);
        if (hasLocalFile)
        {
            var playbackTitle = BuildEpisodePlaybackTitleOverride(episode);
            AddConfiguredContextAction(
                menu,
                "Play",
                "Lire",
                () => OpenOrResumeLibraryMedia(localPath, playbackTitleOverride: playbackTitle));

            // The label is fixed when the menu is built, but the action reads the watched state
            // again when clicked, so the toggle always inverts the current state.
            var watched = IsLibraryMediaWatched(localPath);
            AddConfiguredContextAction(
                menu,
                "WatchStateToggle",
                watched ? "Marquer comme non vu" : "Marquer comme vu",
                () => SetLibrarySeriesEpisodeWatched(localPath, !IsLibraryMediaWatched(localPath)),
                watched);

            AddMediaUserStateActions(
                menu,
                localPath,
                _selectedMediaLibrary,
                _libraryMetadataByFile.GetValueOrDefault(localPath),
                LibrarySelectionKind.Episode);
        }

        // Dans une série normale, l'action TMDB reste la page globale de la série :
        // elle doit permettre de choisir, consulter ou modifier une organisation. Une
        // fois l'organisation affichée, on peut approfondir avec la fiche de l'épisode
        // si SxxEyy correspond au catalogue TMDB sélectionné. Si le TMDB ID diffère,
        // l'organisation gagne : l'action pointe vers son ID et ses saisons officielles.
        var originalMetadata = localPath == null ? null : _libraryMetadataByFile.GetValueOrDefault(localPath);
        // With an organization active, the link comes from the file's original metadata and is
        // null when that metadata is missing. Otherwise the link comes from the episode itself. An
        // organization that lists this season and episode then overrides the link with its own
        // series ID.
        var tmdbUrl = CurrentSeriesOrganizationActive ? (originalMetadata == null ? null : BuildTmdbPageUrl(originalMetadata)) : BuildTmdbPageUrl(episode);
        var organizationKey = localPath == null ? null : SeriesOrganizationKey(localPath, originalMetadata, _selectedMediaLibrary);
        if (organizationKey != null &&
            SeriesOrganizationStore.Get(organizationKey)?.Reference is { } organization &&
            organization.Episodes.Any(item => item.Season == episode.SeasonNumber && item.Episode == episode.EpisodeNumber))
        {
            tmdbUrl = BuildTmdbEpisodePageUrl(organization.SeriesId, episode.SeasonNumber, episode.EpisodeNumber);
        }

        if (tmdbUrl != null)
        {
            AddConfiguredContextAction(menu, "OpenTmdb", LocalizationService.Get("Voir la fiche sur TMDB"), () => OpenTmdbPage(tmdbUrl));
        }

        if (hasLocalFile)
        {
            var episodeLibrary = _selectedMediaLibrary;
            // Rename and sync need a selected library. The library is captured now, so changing
            // the selection later does not redirect these actions.
            if (episodeLibrary != null)
            {
                AddConfiguredContextAction(menu, "Rename", "Renommer", () => Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => OpenRenameManagerForFile(localPath, episodeLibrary))));
                AddConfiguredContextAction(menu, "Synchronize", "Synchroniser le média", () =>
                {
                    // The organization check runs again at click time. A file that is still
                    // organized gets an organization details sync, and any other file is
                    // synchronized alone with its metadata replaced, without waiting for the
                    // result.
                    if (organizationKey != null && SeriesOrganizationStore.Get(organizationKey) != null)
                    {
                        QueueOrganizationDetailsSync(
                            organizationKey,
                            localPath,
                            episodeLibrary,
                            GetSeriesTmdbId(originalMetadata));
                    }
                    else
                    {
                        _ = SynchronizeSingleMediaLibraryAsync(episodeLibrary, filePaths: new[] { localPath! }, replaceMetadata: true);
                    }
                });
            }

            AddConfiguredContextAction(menu, "OpenLocation", "Ouvrir l’emplacement", () => OpenLibraryMediaLocation(localPath));
            // The information action uses the plain episode title, not the override title used for
            // playback.
            var playbackTitle = BuildEpisodePlaybackTitle(episode.EpisodeNumber, episode.Name);
            AddLibraryMediaInformationContextAction(menu, localPath, playbackTitle);
        }
        else
        {
            // A disabled item tells the user that the file is missing instead of leaving the menu
            // without file actions.
            var missingItem = new MenuItem { Header = LocalizationService.Get("Vous n’avez pas ce média dans cette médiathèque."), IsEnabled = false };
            menu.Items.Add(missingItem);
        }

        // The menu opens below the button that was clicked.
        OpenContextMenu(menu, (FrameworkElement)sender, PlacementMode.Bottom);
    }

    /// <summary>
    /// Resolves an episode to a file in a fixed order. The episode's own LocalFilePath comes first,
    /// with an optional existence check. If that fails, official list entries and local-only
    /// entries under an active organization give null. Every other episode falls back to the first
    /// library file whose metadata has the same series ID, season and episode.
    /// </summary>
    private string? ResolveLocalSeriesEpisodePath(TmdbSeriesEpisodeMetadata episode, bool requireExistingFile = true)
    {
        // Les épisodes d'un bloc de franchise portent leur fichier local source mais doivent
        // être joués par leur métadonnée TMDB, y compris pour les deux éditions d'un épisode long.
        if (!string.IsNullOrWhiteSpace(episode.LocalFilePath))
        {
            // A recorded file that is missing on disk, when existence is required, does not return
            // null here. The method falls through to the rules and metadata search below.
            if (!requireExistingFile || File.Exists(episode.LocalFilePath))
            {
                return episode.LocalFilePath;
            }
        }

        if (episode.IsOfficialListEntry)
        {
            return null;
        }

        // Une entrée TMDB sans média local n'appartient pas à la série normale.
        // Ne pas la résoudre par métadonnée : sinon, un épisode d'une autre série
        // partageant l'ID et le numéro serait repris à sa place.
        if (episode.IsLocalOnly && CurrentSeriesOrganizationActive)
        {
            return null;
        }

        // For example, an episode of series 100, season 2, episode 5 with no own path returns the
        // first path yielded by _libraryMetadataByFile with series 100, season 2, episode 5 that
        // passes the existence check when one is required.
        var resolvedPath = _libraryMetadataByFile
            .Where(pair => GetSeriesTmdbId(pair.Value) == episode.SeriesTmdbId)
            .Where(pair => pair.Value.SeasonNumber == episode.SeasonNumber)
            .Where(pair => pair.Value.EpisodeNumber == episode.EpisodeNumber)
            .Select(pair => pair.Key)
            .Where(path => !requireExistingFile || File.Exists(path))
            .FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(resolvedPath))
        {
            return resolvedPath;
        }

        return null;
    }

    /// <summary>
    /// Applies a watched or unwatched change to one file. With refresh and journalOperation both
    /// true, the change only goes through RunJournaledWatchChange. Any other combination writes the
    /// state directly.
    /// </summary>
    private void SetLibrarySeriesEpisodeWatched(
        string path,
        bool watched,
        bool refresh = true,
        bool journalOperation = true,
        Action? refreshOverride = null)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Un coche isolé doit passer par le journal partagé pour s'afficher dans
        // «En attente…». Les actions en masse sur plusieurs épisodes passent déjà par
        // une opération de lot avec refresh=false ; elles conservent leur propre journal.
        if (refresh && journalOperation)
        {
            // The journaled callback calls this method again with both flags false, so the state
            // change itself is applied exactly once without being journaled twice. The default
            // refresh redraws the watch-state presentation.
            RunJournaledWatchChange(
                new[] { path },
                watched,
                () => SetLibrarySeriesEpisodeWatched(path, watched, refresh: false, journalOperation: false),
                refreshOverride ?? (() => RefreshLibraryWatchStatePresentation([])));
            return;
        }

        if (watched)
        {
            _libraryWatchedMedia.Add(path);
            // A watched file's position is set to its known duration, so it resumes at the end. If
            // no duration is stored, the metadata runtime is used, for example 42 minutes gives 42
            // × 60,000 = 2,520,000 ms. With neither, both values stay 0.
            var resumablePositionMilliseconds = _libraryMediaProgress.TryGetValue(path, out var existing)
                ? existing.DurationMilliseconds
                : 0;
            if (resumablePositionMilliseconds <= 0 &&
                _libraryMetadataByFile.TryGetValue(path, out var metadata) &&
                metadata.RuntimeMinutes is > 0)
            {
                resumablePositionMilliseconds = metadata.RuntimeMinutes.Value * 60_000L;
            }

            _libraryMediaProgress[path] = new MediaWatchProgressData
            {
                PositionMilliseconds = resumablePositionMilliseconds,
                DurationMilliseconds = resumablePositionMilliseconds,
                IsWatched = true,
                UpdatedUtc = DateTime.UtcNow
            };
        }
        else
        {
            // Unwatching keeps any stored position and only clears the flag and the timestamp. A
            // file with no progress gets a new unwatched record.
            _libraryWatchedMedia.Remove(path);
            if (_libraryMediaProgress.TryGetValue(path, out var progress))
            {
                progress.IsWatched = false;
                progress.UpdatedUtc = DateTime.UtcNow;
            }
            else
            {
                _libraryMediaProgress[path] = new MediaWatchProgressData { IsWatched = false, UpdatedUtc = DateTime.UtcNow };
            }
        }

        // Listeners are notified even when refresh is false, so batch callers still report every
        // changed path.
        _watchStateService.NotifyChanged(new[] { path });
        // Batch callers pass refresh false and do their own saving. A direct call with refresh
        // true saves the session and redraws the watch state.
        if (!refresh)
        {
            return;
        }

        PersistSession();

        RefreshLibraryWatchStatePresentation([]);
    }
}
