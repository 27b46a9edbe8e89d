/*
 * Resizes the library's realized cards, both poster cards and list rows, to the current column
 * count or zoom percent, builds fallback icon visuals, and starts or resumes playback from library
 * cards. Both sizing passes first refresh the virtual row heights, then walk realized buttons told
 * apart by their Uid and rewrite widths, heights, margins and font sizes; list row heights come
 * from GetLibraryListItemHeight. The play overlay handler resolves the file version and target
 * episode, then hands off to OpenOrResumeLibraryMedia. That method either resumes the already
 * loaded playlist item or builds a queue with GetLibrarySeriesPlaybackQueue and calls
 * OpenLocations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Rows without a description keep the plain RowHeight. Otherwise the height is estimated from
    /// font sizes at a 1.35 line factor. Example: title 14, secondary 12, scale 1, two description
    /// lines gives spacing 3, then 18.9 + 3 + 16.2 + 3 + 10.8·1.35·2 = 70.26, plus 8 padding =
    /// 78.26, rounded up to 79 if that beats RowHeight.
    /// </summary>
    private static double GetLibraryListItemHeight(LibraryListItemDimensions dimensions, bool hasSecondaryText, bool hasDescription)
    {
        if (!hasDescription)
            return dimensions.RowHeight;

        // Same formula as the top margin ApplyLibraryListItemSize gives every non-title text
        // block, so the estimate matches the real layout.
        var spacing = Math.Max(2, 3 * dimensions.Scale);
        var estimatedHeight = dimensions.TitleFontSize * 1.35;

        if (hasSecondaryText)
            estimatedHeight += spacing + dimensions.SecondaryFontSize * 1.35;

        // The description font mirrors the size set on texts past index 1 in
        // ApplyLibraryListItemSize: 90% of the secondary size, never below 8.
        estimatedHeight += spacing + Math.Max(8, dimensions.SecondaryFontSize * .9) * 1.35 * GetLibraryDescriptionMaximumLines(dimensions);

        // Never shorter than RowHeight, and rounded up to whole units.
        return Math.Ceiling(Math.Max(dimensions.RowHeight, estimatedHeight + 8));
    }

    /// <summary>
    /// Clamps to 50–200 percent and adds up to 6% extra growth above 150. Example: 175 gives ratio
    /// 0.5, so 1.75 · 1.03 = 1.8025; 200 gives 2.12; 100 stays 1.0.
    /// </summary>
    private static double GetLibraryVisualScale(double percent)
    {
        double clamped = Math.Clamp(percent, 50, 200);
        double largeZoomRatio = Math.Clamp((clamped - 150) / 50, 0, 1);
        return clamped / 100 * (1 + largeZoomRatio * 0.06);
    }


    /// <summary>
    /// Every column count gets the same LibraryPosterHorizontalGap right margin.
    /// </summary>
    private static double GetLibraryPosterCardRightMargin(int columns)
    {
        return LibraryPosterHorizontalGap;
    }

    /// <summary>
    /// Does nothing until the items panel exists. Only buttons that are already realized are
    /// resized here.
    /// </summary>
    private void ApplyLibraryPosterCardSize(int columns)
    {
        if (LibraryFolderItemsPanel == null)
            return;

        FusePlayer.Services.UiPerformanceTrace.LayoutPass();
        var dimensions = GetLibraryPosterCardDimensions(columns);
        double cardWidth = dimensions.Width;
        double posterHeight = dimensions.Height;

        // Virtual row heights are refreshed before any realized button is changed.
        UpdateLibraryVirtualRowHeights();

        foreach (var button in EnumerateRealizedLibraryMediaButtons()
            .Where(button => button.Uid is "LibraryPosterCard" or "LibraryEmbeddedPlaylistCard"))
        {
            // Embedded playlist cards are rebuilt, not just stretched, because their content
            // depends on the column count.
            if (button.Uid == "LibraryEmbeddedPlaylistCard")
            {
                var desiredMargin = new Thickness(0, 0, GetLibraryPosterCardRightMargin(columns), 24);

                // If the width already matches within half a unit, only the margin is updated and
                // the rebuild is skipped.
                if (Math.Abs(button.Width - cardWidth) < .5)
                {
                    button.Margin = desiredMargin;
                    continue;
                }

                // A fresh card is built for the new column count, and its size, layout, tooltip
                // and content are copied onto the existing button, so the button instance and its
                // Tag stay in place. Buttons whose Tag is not playlist data are left as they are.
                if (button.Tag is FusePlayer.Models.CustomPlaylistData smartPlaylist && CreateCustomPlaylistCard(smartPlaylist, true, columns) is Button bespokeSmartCard)
                {
                    button.Width = bespokeSmartCard.Width;
                    button.Height = bespokeSmartCard.Height;
                    button.Margin = desiredMargin;
                    button.Padding = bespokeSmartCard.Padding;
                    button.HorizontalContentAlignment = bespokeSmartCard.HorizontalContentAlignment;
                    button.VerticalContentAlignment = bespokeSmartCard.VerticalContentAlignment;
                    button.ToolTip = bespokeSmartCard.ToolTip;
                    button.Content = bespokeSmartCard.Content;
                }
                continue;
            }

            button.Width = cardWidth;
            // NaN lets the card's height follow its content, which is the poster plus the text
            // block.
            button.Height = double.NaN;
            button.Margin = new Thickness(0, 0, GetLibraryPosterCardRightMargin(columns), 24);

            // Expects a StackPanel with the poster Border first and the text element second. Any
            // other shape only gets the outer button resized.
            if (button.Content is not StackPanel panel || panel.Children.Count < 2)
                continue;

            panel.Width = cardWidth;
            if (panel.Children[0] is Border poster)
            {
                poster.Width = cardWidth;
                poster.Height = posterHeight;
            }

            if (panel.Children[1] is FrameworkElement texts)
                texts.Width = cardWidth;
        }
    }

    /// <summary>
    /// Does nothing until the items panel exists. Only realized list rows whose grid has at least
    /// two columns are resized.
    /// </summary>
    private void ApplyLibraryListItemSize(double percent)
    {
        if (LibraryFolderItemsPanel == null)
            return;

        var dimensions = GetLibraryListItemDimensions(percent);

        UpdateLibraryVirtualRowHeights();

        foreach (var button in EnumerateRealizedLibraryMediaButtons().Where(button => button.Uid == "LibraryListMediaItem"))
        {
            if (button.Content is not Grid grid || grid.ColumnDefinitions.Count < 2)
                continue;

            // A leading quick-action column moves the thumbnail column from 0 to 1.
            int thumbnailColumn = Controls.CardQuickActionLayout.GetHasLeadingActionColumn(grid) ? 1 : 0;
            grid.ColumnDefinitions[thumbnailColumn].Width = new GridLength(dimensions.IconColumnWidth);

            foreach (var rawChild in grid.Children)
            {
                switch (rawChild)
                {
                    // Matches the thumbnail-column surface but not the quick-action toolbar.
                    // button.Height may still be the old value here if the text panel comes later
                    // in child order; the fallbackSurface pass after the loop sizes it again with
                    // the final height.
                    case Grid separator when separator.Uid != "CardQuickActionToolbar" && Grid.GetColumn(separator) == thumbnailColumn:
                        var indicator = separator.Children.OfType<Border>().FirstOrDefault();
                        if (indicator != null)
                        {
                            indicator.Width = Math.Max(LibraryProgressOverlayHeight, dimensions.IconColumnWidth - 10);
                            indicator.Height = Math.Max(LibraryProgressOverlayHeight, button.Height - 10);
                        }
                        separator.Width = dimensions.IconColumnWidth;
                        separator.Height = button.Height;
                        break;
                    case Border thumbnail:
                        thumbnail.Width = dimensions.ThumbnailWidth;
                        thumbnail.Height = dimensions.ThumbnailHeight;
                        break;
                    case TextBlock icon:
                        icon.FontSize = dimensions.FallbackIconFontSize;
                        break;
                    // Matches only a text panel that holds a TextBlock or a
                    // MultilineEllipsisTextBlock; other StackPanels are ignored.
                    case StackPanel textPanel when textPanel.Children.OfType<TextBlock>().Any() ||
                                                   textPanel.Children.OfType<Controls.MultilineEllipsisTextBlock>().Any():
                        var description = textPanel.Children.OfType<Controls.MultilineEllipsisTextBlock>().FirstOrDefault();
                        // With a description, secondary text exists when the description sits past
                        // index 1; without one, it exists when there is more than one TextBlock.
                        // Example: title, subtitle, description puts the description at index 2,
                        // so the result is true.
                        bool hasSecondaryText = (description == null
                                                     ? textPanel.Children.OfType<TextBlock>().Skip(1).Any()
                                                     : textPanel.Children.IndexOf(description) > 1)
                                                 || (description == null && textPanel.Children.OfType<TextBlock>().Skip(1).Any());
                        // The row height comes from the dimension-based estimate, not from
                        // measuring the text, so it is set before the fonts change.
                        button.Height = GetLibraryListItemHeight(dimensions, hasSecondaryText, description != null);
                        var textBlocks = textPanel.Children.OfType<TextBlock>().ToArray();
                        foreach (var text in textBlocks)
                        {
                            // The role comes from the position in Children, not among TextBlocks:
                            // index 0 is the title, 1 the secondary line, and later texts get the
                            // smaller description size.
                            int index = textPanel.Children.IndexOf(text);
                            if (index == 0)
                            {
                                text.FontSize = dimensions.TitleFontSize;
                                continue;
                            }

                            text.FontSize = index == 1
                                ? dimensions.SecondaryFontSize
                                : Math.Max(8, dimensions.SecondaryFontSize * .9);
                            text.Margin = new Thickness(0, Math.Max(2, 3 * dimensions.Scale), 0, 0);
                            // The description control is itself a TextBlock here, so it gets the
                            // smaller font and also a line cap.
                            if (text is FusePlayer.Controls.MultilineEllipsisTextBlock multilineText)
                            {
                                multilineText.MaximumLines = GetLibraryDescriptionMaximumLines(dimensions);
                                // Ellipsis is recomputed because the font size and the line cap
                                // have just changed.
                                multilineText.RefreshEllipsis();
                            }
                        }
                        break;
                }
            }

            // Runs after every child has been handled, so the surface and its progress indicator
            // use the final row height.
            var fallbackSurface = grid.Children.OfType<Grid>()
                .FirstOrDefault(surface => surface.Uid != "CardQuickActionToolbar" && Grid.GetColumn(surface) == thumbnailColumn);
            if (fallbackSurface != null)
            {
                fallbackSurface.Height = button.Height;
                var fallbackIndicator = fallbackSurface.Children.OfType<Border>().FirstOrDefault();
                if (fallbackIndicator != null)
                {
                    fallbackIndicator.Width = Math.Max(LibraryProgressOverlayHeight, dimensions.IconColumnWidth - 10);
                    fallbackIndicator.Height = Math.Max(LibraryProgressOverlayHeight, button.Height - 10);
                }
            }
        }
    }

    /// <summary>
    /// Themed placeholder that fills the poster area and shows the file-type symbol at 32 points.
    /// </summary>
    private static Border CreateLibraryPosterFallback(string path)
    {
        Border fallback = new()
        {
            Background = FusePlayer.Services.ThemeService.Brush("SurfacePrimaryShade006"),
            BorderBrush = FusePlayer.Services.ThemeService.Brush("BorderDefaultShade042"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = new TextBlock
            {
                Text = GetLibraryFileIcon(path),
                FontFamily = new FontFamily("Segoe UI Symbol"),
                FontSize = 32,
                Foreground = FusePlayer.Services.ThemeService.Brush("IconAccentBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        return fallback;
    }

    /// <summary>
    /// Sizes the icon frame from the grid's own Width and Height minus 10, which the 5-unit margin
    /// on each side fills. The grid therefore needs explicit sizes before this is called.
    /// LibraryProgressOverlayHeight sets the minimum size.
    /// </summary>
    private static void AddLibraryFileIcon(Grid contentGrid, string path, double fontSize = 19)
    {
        contentGrid.Children.Add(new Border
        {
            Width = Math.Max(LibraryProgressOverlayHeight, contentGrid.Width - 10),
            Height = Math.Max(LibraryProgressOverlayHeight, contentGrid.Height - 10),
            Margin = new Thickness(5),
            Background = FusePlayer.Services.ThemeService.Brush("OverlayBackgroundShade005"),
            BorderBrush = FusePlayer.Services.ThemeService.Brush("BorderDefaultShade042"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = GetLibraryFileIcon(path),
                FontFamily = new FontFamily("Segoe UI Symbol"),
                FontSize = fontSize,
                Foreground = FusePlayer.Services.ThemeService.Brush("IconAccentBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });
    }

    /// <summary>
    /// Returns the library's custom cover when it is a real glyph. Otherwise returns a symbol for
    /// the library type.
    /// </summary>
    private static string GetLibraryCoverIcon(FusePlayer.Models.MediaLibraryData library)
    {
        string cover = library.Cover?.Trim();
        string type = library.Type?.Trim().ToLowerInvariant() ?? string.Empty;
        // For other-video libraries, the film-frames emoji, with or without the emoji variation
        // selector, is swapped for the camera symbol.
        if (type == "other-video" && (cover == "🎞" || cover == "🎞\uFE0F"))
            cover = "📹";

        // Covers that are blank, equal to the library's own type, or equal to a known type keyword
        // are not treated as custom, and fall through to the symbol table.
        if (!string.IsNullOrWhiteSpace(cover) &&
            !string.Equals(cover, library.Type, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(cover, "movie", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(cover, "tv", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(cover, "music", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(cover, "other-video", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(cover, "animated-movie", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(cover, "documentary", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(cover, "anime", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(cover, "series", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(cover, "other-series", StringComparison.OrdinalIgnoreCase))
        {
            return cover;
        }

        // Type was lowercased and trimmed above. Aliases such as film, films and television share
        // symbols, and unknown or empty types get the play triangle.
        return type switch
        {
            "movie" or "films" or "film" => "▣",
            "animated-movie" => "✹",
            "documentary" => "▥",
            "tv" or "television" => "▤",
            "series" or "other-series" => "◫",
            "music" => "♫",
            "anime" => "✦",
            "other-video" => "▶",
            _ => "▶"
        };
    }

    /// <summary>
    /// The card's Tag must be the path of an existing file; otherwise the click is ignored and no
    /// trace is started.
    /// </summary>
    private void LibraryMediaFile_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string path || !File.Exists(path))
            return;

        var navigation = Services.UiPerformanceTrace.BeginInteraction("media.card.click", GetNavigationPerformanceScreen() ?? "library", "path=" + Path.GetFileName(path));

        // In selection mode a click toggles the file's selection instead of opening details, using
        // cached metadata if there is any.
        if (_librarySelectionModeActive)
        {
            _libraryMetadataByFile.TryGetValue(path, out var selectionMetadata);
            ToggleLibraryMediaSelection(path, _selectedMediaLibrary, selectionMetadata);
            Services.UiPerformanceTrace.Reaction(navigation);
            Services.UiPerformanceTrace.RenderAndInteractive(navigation, Dispatcher);
            return;
        }

        var activeLibrary = _selectedMediaLibrary;
        _libraryMetadataByFile.TryGetValue(path, out var metadata);
        // Details open only while library home is visible. The current navigation state is pushed
        // before the details page replaces it.
        if (!ReferenceEquals(activeLibrary, _selectedMediaLibrary) || !_isLibraryHomeVisible)
            return;
        PushCurrentLibraryNavigationState();
        ShowLibraryMediaDetails(path, metadata);
        Services.UiPerformanceTrace.Reaction(navigation);
        Services.UiPerformanceTrace.RenderAndInteractive(navigation, Dispatcher);
    }

    /// <summary>
    /// Builds the real list or poster item for the path and copies its visual properties onto the
    /// placeholder shell, so the shell keeps its place in the panel. The shell's Tag is not
    /// replaced. The duplicates view is chosen when the status filter resolves to "Doublons".
    /// </summary>
    private void HydrateLibraryItemImmediately(Button shell, string path)
    {
        if (_selectedMediaLibrary == null)
            return;
        _libraryMetadataByFile.TryGetValue(path, out var metadata);
        bool duplicateView = string.Equals(ResolveLibraryFilterKey(LibraryStatusFilterCombo?.SelectedItem as string, LibraryStatusFilterKeys), "Doublons", StringComparison.OrdinalIgnoreCase);
        var actual = CreateLibraryMediaItem(path, metadata, duplicateView);
        shell.Content = actual.Content;
        shell.Style = actual.Style;
        shell.Uid = actual.Uid;
        shell.Width = actual.Width;
        shell.Height = actual.Height;
        shell.Margin = actual.Margin;
        shell.Padding = actual.Padding;
        shell.HorizontalContentAlignment = actual.HorizontalContentAlignment;
        shell.VerticalContentAlignment = actual.VerticalContentAlignment;
    }

    private void LibraryPlayOverlayButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Marks the routed click handled first so it does not bubble on to any enclosing card
        // button.
        e.Handled = true;

        if (sender is not Button playOverlayButton || !TryResolveLibraryCardAction(playOverlayButton.Tag, out string playableFilePath, out FusePlayer.Models.MediaLibraryData actionLibrary, out FusePlayer.Models.TmdbMediaMetadata actionMetadata))
            return;

        // The card path is swapped for the preferred version of a movie before any checks.
        playableFilePath = _mediaRepository.ResolvePreferredMovieVersion(playableFilePath);
        BeginStartupPlaybackTrace("clic Play sur une carte", trace: true, detail: Path.GetFileName(playableFilePath));

        long stageStartedAt = Stopwatch.GetTimestamp();
        bool localFileExists = File.Exists(playableFilePath);

        // A missing file is tolerated only for series media, which continue so an episode can
        // still be resolved. For anything else the stage is traced and the startup trace is ended
        // without playing.
        if (!localFileExists)
        {
            if (!IsSeriesMedia(actionMetadata, actionLibrary ?? _selectedMediaLibrary))
            {
                TraceStartupPlaybackDuration("Vérification du chemin de la carte", stageStartedAt, "fichier absent");
                _startupPlaybackTraceActive = false;
                return;
            }
        }

        TraceStartupPlaybackDuration("Vérification du chemin de la carte", stageStartedAt, "fichier présent");

        stageStartedAt = Stopwatch.GetTimestamp();
        GetLibraryCardSnapshot(actionLibrary, out _, out var libraryMetadataByFile);
        TraceStartupPlaybackDuration("Accès aux données média préchargées", stageStartedAt, $"{libraryMetadataByFile.Count} fiche(s)");
        libraryMetadataByFile.TryGetValue(playableFilePath, out var metadata);
        // Snapshot metadata wins, and the action's own metadata is the fallback.
        metadata ??= actionMetadata;

        stageStartedAt = Stopwatch.GetTimestamp();
        // Entries that name a specific episode play that exact file. Any other series card goes
        // through ResolveSeriesPlaybackPath, and a null result stops with NoRegularSeriesEpisode.
        bool exactEpisodeEntry = playOverlayButton.Tag is LibraryHomeMediaEntry { SelectionKind: LibrarySelectionKind.Episode }
            or LibrarySelectionEntry { Kind: LibrarySelectionKind.Episode };
        string playbackPath = exactEpisodeEntry
            ? playableFilePath
            : ResolveSeriesPlaybackPath(playableFilePath, metadata, actionLibrary);

        if (playbackPath == null)
        {
            NoRegularSeriesEpisode();
            return;
        }

        bool preserveMovieVersion = false;
        // A home entry whose SourcePath belongs to an existing movie work overrides the path.
        // preserveMovieVersion then stops OpenOrResumeLibraryMedia from re-resolving the preferred
        // version.
        if (playOverlayButton.Tag is LibraryHomeMediaEntry versionedCandidate &&
            versionedCandidate.SourcePath != null &&
            _mediaRepository.GetMovieWork(versionedCandidate.SourcePath) != null &&
            File.Exists(versionedCandidate.SourcePath))
        {
            playbackPath = versionedCandidate.SourcePath;
            preserveMovieVersion = true;
        }
        TraceStartupPlaybackDuration("Résolution de l’épisode cible", stageStartedAt, Path.GetFileName(playbackPath));

        // Home-screen entries count as Fuse library launches; any other tag counts as an
        // existing-library launch.
        var launchOrigin = playOverlayButton.Tag is LibraryHomeMediaEntry
            ? PlaybackLaunchOrigin.FuseLibrary
            : PlaybackLaunchOrigin.ExistingLibrary;
        OpenOrResumeLibraryMedia(playbackPath, actionLibrary, playbackOriginOverride: launchOrigin, versionSelectedExplicitly: preserveMovieVersion);
    }

    private void OpenOrResumeLibraryMedia(string path, FusePlayer.Models.MediaLibraryData libraryOverride = null, string playbackTitleOverride = null, PlaybackLaunchOrigin? playbackOriginOverride = null, bool versionSelectedExplicitly = false, bool resumeFromMobile = false, long? explicitStartPosition = null)
    {
        // Callers that picked a version explicitly skip preferred-version resolution.
        path = versionSelectedExplicitly ? path : _mediaRepository.ResolvePreferredMovieVersion(path);

        // A new startup trace begins only for media other than the loaded one, and only if the
        // play overlay has not already started one.
        if (!string.Equals(_currentMedia?.Location, path, StringComparison.OrdinalIgnoreCase) || _currentIndex < 0)
        {
            if (!_startupPlaybackTraceActive)
                BeginStartupPlaybackTrace("demande de lecture reçue • résolution du média", trace: true, detail: Path.GetFileName(path));
        }

        long stageStartedAt = Stopwatch.GetTimestamp();
        bool localFileExists = File.Exists(path);

        TraceStartupPlaybackDuration(
            "Vérification du chemin local",
            stageStartedAt,
            localFileExists ? "fichier présent" : "fichier absent");

        // A missing local file stops here, with only the trace stage recorded.
        if (!localFileExists)
            return;

        var launchOrigin = playbackOriginOverride ?? PlaybackLaunchOrigin.FuseLibrary;
        _playbackLaunchOrigin = launchOrigin;
        // Fuse library launches remember where to return after playback. With a library override,
        // the detail path and episodes page are not recorded. The season is kept only when the
        // episodes page is visible with a season of 0 or more.
        if (launchOrigin == PlaybackLaunchOrigin.FuseLibrary)
        {
            _playbackReturnLibrary = libraryOverride ?? _selectedMediaLibrary;
            _playbackReturnDetailPath = libraryOverride == null ? _libraryDetailMediaPath : null;
            _playbackReturnEpisodesPage = libraryOverride == null &&
                                               _librarySeriesEpisodesPageVisible &&
                                               _librarySelectedSeasonNumber is >= 0;
            _playbackReturnSeasonNumber = _playbackReturnEpisodesPage ? _librarySelectedSeasonNumber : null;
        }
        else
        {
            _playbackReturnLibrary = null;
            _playbackReturnDetailPath = null;
            _playbackReturnEpisodesPage = false;
            _playbackReturnSeasonNumber = null;
        }
        // Same file already loaded: the existing playlist item is retitled if asked and its
        // context reapplied, then the library is left before playback continues.
        if (string.Equals(_currentMedia?.Location, path, StringComparison.OrdinalIgnoreCase) && _currentIndex >= 0)
        {
            if (_currentIndex < Playlist.Count)
            {
                var existingItem = Playlist[_currentIndex];
                if (!string.IsNullOrWhiteSpace(playbackTitleOverride))
                    existingItem.Title = playbackTitleOverride.Trim();
                ResolvePlaylistPlaybackContext(existingItem, "resume");
                Services.UiPerformanceTrace.Event("PLAYER_OPEN", "mode=resume " + PlaybackContextLog(existingItem.PlaybackContext, "resume"));
                ApplyPlayerPlaybackContext(existingItem, "resume");
            }
            _playbackStartupBusy = true;
            ExitLibraryHome();
            ReleaseLibraryVisualResourcesForPlayback();
            // An explicit start position always restarts through PlayAt at that offset instead of
            // resuming.
            if (explicitStartPosition is long explicitStart)
            {
                PlayAt(_currentIndex, startPlayback: true, resumeFromLastPosition: false, explicitResumePositionMs: explicitStart, configuredStartSource: "mobile_explicit");
                return;
            }
            // Playback is toggled only when paused, stopped or ended, so an item that is already
            // playing is not paused by a second play request.
            bool resumeNeeded = _mediaPlayer.IsPaused || _mediaPlayer.State is FusePlayer.Playback.PlaybackState.Paused or FusePlayer.Playback.PlaybackState.Stopped or FusePlayer.Playback.PlaybackState.Ended;
            if (resumeNeeded)
                TogglePlayback();
            return;
        }

        // Otherwise a fresh queue is built. Titles use a case-insensitive map so the override can
        // replace the title for the requested path.
        stageStartedAt = Stopwatch.GetTimestamp();
        var queuePaths = GetLibrarySeriesPlaybackQueue(path, libraryOverride);

        TraceStartupPlaybackDuration(
            "Résolution de la file média",
            stageStartedAt,
            $"{queuePaths.Count} élément(s)");

        stageStartedAt = Stopwatch.GetTimestamp();
        var playbackTitles = new Dictionary<string, string>(
            BuildLibraryPlaybackTitles(queuePaths, libraryOverride),
            StringComparer.OrdinalIgnoreCase);

        TraceStartupPlaybackDuration(
            "Préparation des titres de lecture",
            stageStartedAt);
        if (!string.IsNullOrWhiteSpace(playbackTitleOverride))
            playbackTitles[path] = playbackTitleOverride.Trim();
        // Queue playback is enabled only when the queue holds more than one path.
        OpenLocations(
            queuePaths,
            launchOrigin,
            path,
            playbackTitles,
            queuePaths.Count > 1,
            IsSeriesMedia(GetLibraryCardMetadata(path, libraryOverride), libraryOverride ?? _selectedMediaLibrary),
            resumeFromMobile,
            explicitStartPosition);
    }
    /// <summary>
    /// Non-series media always return a one-item queue. Series media return the regular episodes
    /// for the series TMDB id, in the order GetRegularSeriesPlaybackEntries gives them.
    /// </summary>
    private IReadOnlyList<string> GetLibrarySeriesPlaybackQueue(string path, FusePlayer.Models.MediaLibraryData libraryOverride, bool regularOnly = false)
    {
        var activeLibrary = libraryOverride ?? _selectedMediaLibrary;
        long stageStartedAt = Stopwatch.GetTimestamp();
        GetLibraryCardSnapshot(libraryOverride, out var libraryPaths, out var libraryMetadataByFile);

        TraceStartupPlaybackDuration(
            "Accès au snapshot médiathèque (Fuse Library/SQL)",
            stageStartedAt,
            $"{libraryPaths.Length} chemin(s), {libraryMetadataByFile.Count} fiche(s)");

        libraryMetadataByFile.TryGetValue(path, out var metadata);
        if (!IsSeriesMedia(metadata, activeLibrary))
            return new[] { path };

        int tmdbId = GetSeriesTmdbId(metadata);
        var regularEpisodes = GetRegularSeriesPlaybackEntries(tmdbId, path, libraryOverride);
        // If the file is not one of the regular episodes, for example a special, only that file is
        // queued. With regularOnly the episode list is returned even without the file, and it may
        // be empty.
        if (!regularOnly && !regularEpisodes.Any(item => item.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
            return new[] { path };

        return regularEpisodes.Select(item => item.Path).ToArray();
    }
}
