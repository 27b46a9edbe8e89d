/*
 * Manages the library detail view: watched state for a whole series season, merging fuller online
 * metadata into the detail page and into sibling episodes of the same series, genre buttons,
 * budget and revenue text, and cast cards. Enrichment is asynchronous, so after its await it
 * checks _isClosing and _libraryDetailMediaPath and drops results for a page no longer shown. Cast
 * rendering uses a generation counter. BuildLibraryCast increments _libraryCastBuildGeneration and
 * may reuse existing cards through TryRetainLibraryCastCards. BuildLibraryCastBatch then appends
 * the remaining cards ten per dispatcher pass, and a chain stops once a newer generation or
 * another target panel takes over.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Shell;
using System.Windows.Ink;
using System.Windows.Shapes;
using Microsoft.Data.Sqlite;
using System.Threading.Tasks;
using FusePlayer.Models;
using FusePlayer.Services;

using Drawing = System.Drawing;
using Effects = System.Windows.Media.Effects;
using Shapes = System.Windows.Shapes;

namespace FusePlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the local file paths that GetLocalSeriesEntries lists for seriesId, filtered to
    /// seasonNumber and kept in the order that call yields. Without overrides, the reference path
    /// is the detail page's current media path and the library is the selected one. The result is
    /// empty when no local entry has that season number, and the caller treats that as "no local
    /// episodes".
    /// </summary>
    private string[] ResolveLibrarySeriesSeasonWatchedPaths(int seriesId, int seasonNumber, string? referencePath = null, MediaLibraryData? libraryOverride = null)
    {
        var effectiveLibrary = libraryOverride ?? _selectedMediaLibrary;
        var selectedPath = referencePath ?? _libraryDetailMediaPath;
        if (!string.IsNullOrWhiteSpace(selectedPath))
        {
            GetSeriesFolderGroupKey(selectedPath, effectiveLibrary);
        }

        string[] allFiles;
        IReadOnlyDictionary<string, TmdbMediaMetadata> metadataByFile;
        if (libraryOverride is not null)
        {
            GetLibraryCardSnapshot(libraryOverride, out allFiles, out metadataByFile);
        }
        else
        {
            allFiles = _libraryAllFiles ?? Array.Empty<string>();
            metadataByFile = _libraryMetadataByFile ?? new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
        }

        return GetLocalSeriesEntries(seriesId, selectedPath, libraryOverride)
            .Where(item => item.SeasonNumber == seasonNumber)
            .Select(item => item.Path)
            .ToArray();
    }

    /// <summary>
    /// Marks every local episode of one season watched or unwatched. When refresh and
    /// journalOperation are both true, the change goes through RunJournaledWatchChange. Its
    /// callback re-enters this method with refresh and journaling off and the chosen watched value
    /// fixed, so replaying it applies the same state without journaling again. The refresh step is
    /// refreshOverride when one is given, otherwise RefreshLibraryWatchStatePresentation with an
    /// empty collection.
    /// </summary>
    private void SetLibrarySeriesSeasonWatched(int seriesId, int seasonNumber, bool refresh = true, bool? watchedOverride = null, bool journalOperation = true, Action? refreshOverride = null, string? referencePath = null, MediaLibraryData? libraryOverride = null)
    {
        var pathsToUpdate = ResolveLibrarySeriesSeasonWatchedPaths(seriesId, seasonNumber, referencePath, libraryOverride);

        if (pathsToUpdate.Length == 0)
        {
            // An empty season shows a toast and changes nothing, including the journal.
            ShowToast(LocalizationService.Get("Aucun épisode local n’est disponible pour cette saison."));
            return;
        }

        // With no override the action toggles the season as a whole. If 3 of 5 episodes are
        // watched, all 5 become watched; if all 5 are watched, all 5 become unwatched.
        var watched = watchedOverride ?? !pathsToUpdate.All(IsLibraryMediaWatched);

        if (refresh && journalOperation)
        {
            RunJournaledWatchChange(
                pathsToUpdate,
                watched,
                () => SetLibrarySeriesSeasonWatched(seriesId, seasonNumber, refresh: false, watchedOverride: watched, journalOperation: false, refreshOverride: null, referencePath: referencePath, libraryOverride: libraryOverride),
                refreshOverride ?? (() => RefreshLibraryWatchStatePresentation([])));
            return;
        }

        // Each episode is updated individually, and saving and refreshing happen at most once
        // after the loop rather than per episode.
        foreach (var path in pathsToUpdate)
        {
            SetLibrarySeriesEpisodeWatched(path, watched, false, false, null);
        }

        // Calls with refresh off, such as the journaled callback, stop here and leave persistence
        // and presentation to their caller.
        if (!refresh)
        {
            return;
        }

        PersistSession(false, false);
        RefreshLibraryWatchStatePresentation([]);
    }

    /// <summary>
    /// Fetches fuller metadata for the media at path and applies it to caches, the series' sibling
    /// files and the detail controls. ConfigureAwait(true) resumes on the UI thread, which the
    /// control updates below require. HTTP, JSON and IO failures are swallowed, so the page keeps
    /// whatever it already showed.
    /// </summary>
    private async Task EnrichLibraryMediaDetailsAsync(string path, TmdbMediaMetadata metadata)
    {
        try
        {
            var enriched = await _tmdbMetadataService.EnrichMediaAsync(metadata, _selectedMediaLibrary?.Language, default, true).ConfigureAwait(true);
            // Results are dropped if the window is closing, if the detail page now shows another
            // path (compared case-insensitively), or if enrichment returned nothing.
            if (_isClosing
                || !string.Equals(_libraryDetailMediaPath, path, StringComparison.OrdinalIgnoreCase)
                || enriched is null)
            {
                return;
            }

            _libraryFullMetadataByFile[path] = enriched;
            // PrepareLibraryDetailMetadata may return null, in which case the page uses the
            // enriched metadata unchanged.
            var detailMetadata = PrepareLibraryDetailMetadata(path, enriched) ?? enriched;
            _libraryDetailMetadata = detailMetadata;
            // A new case-insensitive dictionary is built and then assigned whole to
            // _libraryMetadataByFile, so the existing map is replaced rather than edited in place.
            var updatedMetadataByFile = new Dictionary<string, TmdbMediaMetadata>(_libraryMetadataByFile ?? new Dictionary<string, TmdbMediaMetadata>(), StringComparer.OrdinalIgnoreCase)
            {
                [path] = enriched
            };

            var seriesId = GetSeriesTmdbId(enriched);
            if (IsSeriesMedia(detailMetadata, _selectedMediaLibrary))
            {
                SetLibrarySeriesEpisodeCountLabels(seriesId, true);
            }
            // For a series with a positive id, every other file in the map with the same series id
            // gets a copy of the enriched data cloned for its own path. Each copy keeps that
            // file's matched query and its season and episode numbers, and is stamped with the
            // current UTC time.
            if (seriesId > 0 && IsSeriesMedia(enriched, _selectedMediaLibrary))
            {
                foreach (var entry in _libraryMetadataByFile ?? new Dictionary<string, TmdbMediaMetadata>())
                {
                    if (string.Equals(entry.Key, path, StringComparison.OrdinalIgnoreCase) || GetSeriesTmdbId(entry.Value) != seriesId)
                    {
                        continue;
                    }

                    var normalized = CloneTmdbMetadataForPath(
                        enriched,
                        entry.Key,
                        entry.Value.MatchedQuery,
                        entry.Value.SeasonNumber,
                        entry.Value.EpisodeNumber,
                        DateTime.UtcNow);
                    // Copies with an episode number of 0 or more get an empty secondary text;
                    // copies whose episode number is null keep the cloned text.
                    if (normalized.EpisodeNumber is >= 0)
                    {
                        normalized.SecondaryText = string.Empty;
                    }
                    updatedMetadataByFile[entry.Key] = normalized;
                }
            }

            _libraryMetadataByFile = updatedMetadataByFile;
            if (_selectedMediaLibrary is not null)
            {
                InvalidateLibraryPresentationCache(_selectedMediaLibrary);
            }
            // Saving happens only for series with a positive id, and only entries with a positive
            // TmdbId are written.
            if (updatedMetadataByFile.Count > 0 && seriesId > 0)
            {
                _tmdbMetadataService.SaveMetadataRange(
                    updatedMetadataByFile.Values.Where(entry => entry.TmdbId > 0));
            }

            LibraryDetailTitleText.Text = GetLibraryCardTitle(path, detailMetadata, null);
            UpdateLibraryDetailTitleMetadata(detailMetadata);

            // The poster is requested at width 500 with a fallback element, and the backdrop at
            // 1280 with none.
            QueueLibraryDetailImageLoad(LibraryDetailPosterImage, detailMetadata.PosterLocalPath, 500, path, LibraryDetailPosterFallback);
            QueueLibraryDetailImageLoad(LibraryDetailBackdropImage, detailMetadata.BackdropLocalPath, 1280, path, null);

            var isSeries = IsSeriesMedia(detailMetadata, _selectedMediaLibrary);
            var tmdbId = GetSeriesTmdbId(detailMetadata);
            LibraryDetailRuntimeText.Text = FormatRuntime(detailMetadata.RuntimeMinutes);
            // Series hide the runtime text and the genre/runtime separator, while the runtime
            // separator itself stays visible in both cases.
            LibraryDetailRuntimeText.Visibility = isSeries ? Visibility.Collapsed : Visibility.Visible;
            LibraryDetailRuntimeSeparator.Visibility = Visibility.Visible;
            LibraryDetailGenreRuntimeSeparator.Visibility = isSeries ? Visibility.Collapsed : Visibility.Visible;
            if (isSeries)
            {
                LibraryDetailBudgetSeparator.Visibility = Visibility.Collapsed;
                LibraryDetailBudgetText.Visibility = Visibility.Collapsed;
                LibraryDetailRevenueSeparator.Visibility = Visibility.Collapsed;
                LibraryDetailRevenueText.Visibility = Visibility.Collapsed;
            }
            else
            {
                SetLibraryFinancialText(LibraryDetailBudgetText, false, enriched.Budget);
                SetLibraryFinancialText(LibraryDetailRevenueText, true, enriched.Revenue);
                // Each separator copies its text's visibility; SetLibraryFinancialText always
                // makes the text visible, so films show both separators.
                LibraryDetailBudgetSeparator.Visibility = LibraryDetailBudgetText.Visibility;
                LibraryDetailRevenueSeparator.Visibility = LibraryDetailRevenueText.Visibility;
            }
            ScheduleLibraryDetailSecondarySections(path);
            // A series with a positive id rebuilds its seasons from the current metadata at once
            // and then starts an asynchronous season load. Anything else clears the season area.
            if (isSeries && tmdbId > 0)
            {
                BuildLibrarySeriesSeasons(path, tmdbId, detailMetadata);
                SetLibrarySeriesEpisodeCountLabels(tmdbId, true);
                LoadLibrarySeriesSeasonsAsync(path, tmdbId);
            }
            else
            {
                ClearLibrarySeriesSeasons();
                SetLibrarySeriesEpisodeCountLabels(tmdbId, false);
            }
            // The trailer button appears only when the trailer setting is on and the enriched data
            // carries a non-blank URL.
            LibraryDetailTrailerButton.Visibility = _showMediaTrailer && !string.IsNullOrWhiteSpace(enriched.TrailerUrl)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or IOException)
        {
        }
    }

    private static string FormatRuntime(int? runtimeMinutes) => MediaRuntimeFormat.Minutes(runtimeMinutes);

    /// <summary>
    /// Replaces the genre buttons in the primary info panel, using _libraryDetailGenreElements to
    /// remove the previous set. Genres are split on commas, trimmed, and de-duplicated
    /// case-insensitively under the current culture. For example "Drama, Crime,drama" gives the
    /// buttons "Drama," and "Crime", where every button but the last shows a trailing comma. An
    /// empty or null list yields one placeholder button.
    /// </summary>
    private void BuildLibraryGenreButtons(string? genres)
    {
        foreach (var element in _libraryDetailGenreElements)
        {
            LibraryDetailPrimaryInfoPanel.Children.Remove(element);
        }

        _libraryDetailGenreElements.Clear();
        var parts = (genres ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(token => !string.IsNullOrWhiteSpace(token))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        if (parts.Length == 0)
        {
            parts = new[] { "Genre non renseigné" };
        }
        var insertedGenreButtonCount = 0;
        // Buttons go just before the genre/runtime separator, or at the end of the panel when the
        // separator is absent. The insert counter keeps them in order: with the separator at 5,
        // the buttons land at 5, 6 and 7.
        var metadataSeparatorIndex = LibraryDetailPrimaryInfoPanel.Children.IndexOf(LibraryDetailGenreRuntimeSeparator);
        if (metadataSeparatorIndex < 0)
        {
            metadataSeparatorIndex = LibraryDetailPrimaryInfoPanel.Children.Count;
        }
        for (var index = 0; index < parts.Length; index++)
        {
            var genre = parts[index];
            var button = new Button
            {
                Style = LibraryHome?.FindResource("LibraryNavigationButton") as Style ?? TryFindResource("LibraryNavigationButton") as Style,
                Content = index < parts.Length - 1 ? genre + "," : genre,
                Tag = genre,
                Height = 32,
                Padding = new Thickness(3, 0, 3, 0),
                Margin = new Thickness(0, 0, 4, 0),
                Foreground = ThemeService.Brush("TextPrimaryShade023"),
                FontSize = 17,
                Cursor = Cursors.Hand
            };
            // Tag holds the genre without the display comma, for the click handler.
            button.Click += LibraryDetailGenreButton_OnClick;
            LibraryDetailPrimaryInfoPanel.Children.Insert(metadataSeparatorIndex + insertedGenreButtonCount, button);
            insertedGenreButtonCount++;
            _libraryDetailGenreElements.Add(button);
        }
    }

    /// <summary>
    /// Null, zero or negative amounts show the localized "unknown" text for budget or revenue.
    /// Other amounts use the "C0" format, which gives no decimal digits. The number format comes
    /// from the localization culture, but the currency symbol comes from the current culture. The
    /// text is made visible on both paths.
    /// </summary>
    private static void SetLibraryFinancialText(TextBlock textBlock, bool revenue, long? value)
    {
        if (value is null or <= 0)
        {
            textBlock.Text = revenue ? LocalizationService.GetKey("MediaDetail.RevenueUnknown") : LocalizationService.GetKey("MediaDetail.BudgetUnknown");
            textBlock.Visibility = Visibility.Visible;
            return;
        }

        // Cloning gives a writable copy, so replacing the currency symbol leaves the culture's own
        // format untouched.
        var format = (NumberFormatInfo)LocalizationService.CurrentCulture.NumberFormat.Clone();
        format.CurrencySymbol = CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol;
        var formattedAmount = value.Value.ToString("C0", format);
        textBlock.Text = revenue
            ? LocalizationService.FormatKey("MediaDetail.RevenueAmount", formattedAmount)
            : LocalizationService.FormatKey("MediaDetail.BudgetAmount", formattedAmount);
        textBlock.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Renders the cast cards for the detail page, or for the episodes page when it is visible.
    /// While any context menu is open, the rebuild is only flagged through
    /// _deferredCastCardRefresh.
    /// </summary>
    private void BuildLibraryCast(TmdbMediaMetadata? metadata)
    {
        if (_openContextMenuCount > 0)
        {
            _deferredCastCardRefresh = true;
            return;
        }

        var effectiveCast = metadata?.Cast ?? new List<TmdbCastMemberMetadata>();
        // For a series, a season-specific cast source may replace the metadata's own cast. The
        // selected season is passed only when the episodes page is visible.
        if (metadata is not null
            && !string.IsNullOrWhiteSpace(_libraryDetailMediaPath)
            && IsSeriesMedia(metadata, _selectedMediaLibrary)
            && FindLibrarySeriesCastSource(_libraryDetailMediaPath, metadata, _librarySeriesEpisodesPageVisible ? _librarySelectedSeasonNumber : null) is { } seasonCastSource)
        {
            // On the episodes page the source's cast is used only when its season matches the
            // selected one. On the main page any source found is used.
            if (!_librarySeriesEpisodesPageVisible || seasonCastSource.SeasonNumber == _librarySelectedSeasonNumber)
            {
                effectiveCast = seasonCastSource.Metadata.Cast;
            }

            // A source that is a different file with no full metadata cached starts a hydration
            // that is not awaited.
            if (!string.Equals(seasonCastSource.Path, _libraryDetailMediaPath, StringComparison.OrdinalIgnoreCase)
                && !_libraryFullMetadataByFile.ContainsKey(seasonCastSource.Path))
            {
                HydrateLibrarySeriesCastSourceAsync(_libraryDetailMediaPath, seasonCastSource.Path);
            }
        }

        var rebuildingCurrentMedia = string.Equals(_libraryRenderedCastMediaPath, _libraryDetailMediaPath, StringComparison.OrdinalIgnoreCase);
        var hasExistingCastCards = LibraryDetailCastItemsPanel.Children.Count > 0
            || (LibrarySeriesEpisodesCastItemsPanel?.Children.Count ?? 0) > 0;
        if (effectiveCast.Count == 0 && rebuildingCurrentMedia && hasExistingCastCards)
        {
            // Returning from a temporarily unavailable metadata snapshot must not destroy
            // already-rendered cast cards or their asynchronous profile loaders.
            LibraryDetailCastHeading.Visibility = Visibility.Visible;
            LibraryDetailCastItemsPanel.Visibility = Visibility.Visible;
            LibraryDetailCastScrollViewer.Visibility = Visibility.Visible;
            LibraryDetailCastSection.Visibility = _librarySeriesEpisodesPageVisible ? Visibility.Collapsed : Visibility.Visible;
            if (LibrarySeriesEpisodesCastHeading is not null)
            {
                LibrarySeriesEpisodesCastHeading.Visibility = Visibility.Visible;
            }
            if (LibrarySeriesEpisodesCastItemsPanel is not null)
            {
                LibrarySeriesEpisodesCastItemsPanel.Visibility = Visibility.Visible;
            }
            if (LibrarySeriesEpisodesCastScrollViewer is not null)
            {
                LibrarySeriesEpisodesCastScrollViewer.Visibility = Visibility.Visible;
            }
            if (LibrarySeriesEpisodesCastSection is not null)
            {
                LibrarySeriesEpisodesCastSection.Visibility = _librarySeriesEpisodesPageVisible ? Visibility.Visible : Visibility.Collapsed;
            }
            ApplyLibraryDetailVisibilitySettings();
            return;
        }

        // Incrementing the generation invalidates batches still queued from an earlier build,
        // because BuildLibraryCastBatch compares against this value.
        var generation = ++_libraryCastBuildGeneration;
        var targetPanel = _librarySeriesEpisodesPageVisible ? LibrarySeriesEpisodesCastItemsPanel : LibraryDetailCastItemsPanel;
        var castSnapshot = effectiveCast.ToArray();
        // Reuse is tried only when the same media path is being rebuilt. The retained count
        // becomes the batch start index, so if 8 cards match the first 8 of 12 members, batching
        // begins at 8 and adds 4.
        var retainedCastCardCount = rebuildingCurrentMedia
            && targetPanel is not null
            && TryRetainLibraryCastCards(targetPanel, castSnapshot, generation)
            ? targetPanel.Children.Count
            : 0;
        if (retainedCastCardCount == 0)
        {
            targetPanel?.Children.Clear();
        }
        // On the main page the completion marker is cleared here and set again by the final batch
        // into the main panel.
        if (!_librarySeriesEpisodesPageVisible)
        {
            _libraryCompletedMainCastMediaPath = null;
        }
        var hasCast = effectiveCast.Count > 0;
        _libraryRenderedCastMediaPath = _libraryDetailMediaPath;
        LibraryDetailCastHeading.Visibility = hasCast ? Visibility.Visible : Visibility.Collapsed;
        LibraryDetailCastItemsPanel.Visibility = hasCast ? Visibility.Visible : Visibility.Collapsed;
        LibraryDetailCastScrollViewer.Visibility = hasCast ? Visibility.Visible : Visibility.Collapsed;
        LibraryDetailCastSection.Visibility = hasCast && !_librarySeriesEpisodesPageVisible ? Visibility.Visible : Visibility.Collapsed;
        if (LibrarySeriesEpisodesCastHeading is not null)
        {
            LibrarySeriesEpisodesCastHeading.Visibility = hasCast ? Visibility.Visible : Visibility.Collapsed;
        }
        if (LibrarySeriesEpisodesCastItemsPanel is not null)
        {
            LibrarySeriesEpisodesCastItemsPanel.Visibility = hasCast ? Visibility.Visible : Visibility.Collapsed;
        }
        if (LibrarySeriesEpisodesCastScrollViewer is not null)
        {
            LibrarySeriesEpisodesCastScrollViewer.Visibility = hasCast ? Visibility.Visible : Visibility.Collapsed;
        }
        if (LibrarySeriesEpisodesCastSection is not null)
        {
            LibrarySeriesEpisodesCastSection.Visibility = hasCast && _librarySeriesEpisodesPageVisible ? Visibility.Visible : Visibility.Collapsed;
        }
        ApplyLibraryDetailVisibilitySettings();
        if (targetPanel is null)
        {
            return;
        }

        BuildLibraryCastBatch(targetPanel, castSnapshot, generation, retainedCastCardCount);
    }

    /// <summary>
    /// Reuses the cards in targetPanel when they can stand for the start of cast. The panel must be
    /// non-empty, hold only Buttons, and have no more children than cast has members. Each card's
    /// Tag must match the member at the same index by TmdbId and by ordinal Name and Character. Any
    /// mismatch returns false, and the caller then clears the panel.
    /// </summary>
    private bool TryRetainLibraryCastCards(
        Panel targetPanel,
        IReadOnlyList<TmdbCastMemberMetadata> cast,
        int generation)
    {
        if (targetPanel.Children.Count == 0 || targetPanel.Children.Count > cast.Count)
        {
            return false;
        }

        var existingCards = targetPanel.Children.OfType<Button>().ToArray();
        if (existingCards.Length != targetPanel.Children.Count)
        {
            return false;
        }

        for (var index = 0; index < existingCards.Length; index++)
        {
            if (existingCards[index].Tag is not TmdbCastMemberMetadata existingMember
                || existingMember.TmdbId != cast[index].TmdbId
                || !string.Equals(existingMember.Name, cast[index].Name, StringComparison.Ordinal)
                || !string.Equals(existingMember.Character, cast[index].Character, StringComparison.Ordinal))
            {
                return false;
            }
        }

        // This loop runs only after every card has matched, so cards are updated together or not
        // at all.
        for (var index = 0; index < existingCards.Length; index++)
        {
            var card = existingCards[index];
            var previousMember = (TmdbCastMemberMetadata)card.Tag!;
            var member = cast[index];
            card.Tag = member;

            if (card.Content is not StackPanel contentStack
                || contentStack.Children.OfType<Grid>().FirstOrDefault() is not { } imageGrid)
            {
                continue;
            }

            // The options button inside the image grid gets the new member too, so its actions use
            // current data.
            foreach (var optionsButton in imageGrid.Children.OfType<Button>()
                .Where(button => button.Name == "LibraryCastOptionsButton"))
            {
                optionsButton.Tag = member;
            }

            // The portrait reloads only when the new local path differs from the old one. A member
            // with no path inherits the previous card's path instead, keeping the shown image and
            // recording it on the new object.
            if (!string.IsNullOrWhiteSpace(member.ProfileLocalPath)
                && !string.Equals(previousMember.ProfileLocalPath, member.ProfileLocalPath, StringComparison.OrdinalIgnoreCase)
                && imageGrid.Children.OfType<Border>().FirstOrDefault() is { } portraitBorder)
            {
                portraitBorder.CornerRadius = new CornerRadius(90);
                SetLibraryImage(portraitBorder, member.ProfileLocalPath);
            }
            else if (string.IsNullOrWhiteSpace(member.ProfileLocalPath))
            {
                member.ProfileLocalPath = previousMember.ProfileLocalPath;
            }

            // If no local path exists even after that, members with a positive id start a fallback
            // portrait load tied to this generation.
            if (member.TmdbId > 0 && string.IsNullOrWhiteSpace(member.ProfileLocalPath)
                && imageGrid.Children.OfType<Border>().FirstOrDefault() is { } portraitHost)
            {
                _ = LoadLibraryCastPortraitFallbackAsync(member, portraitHost, generation);
            }
        }

        UiPerformanceTrace.Event(
            "detail.cast.reused",
            $"count={existingCards.Length} total={cast.Count}");
        return true;
    }

    /// <summary>
    /// Appends cast cards from startIndex onward into targetPanel. It returns without work if the
    /// window is closing, if a newer build has raised the generation, or if targetPanel is no
    /// longer the panel for the page now visible.
    /// </summary>
    private void BuildLibraryCastBatch(Panel targetPanel, IReadOnlyList<TmdbCastMemberMetadata> cast, int generation, int startIndex)
    {
        if (_isClosing || generation != _libraryCastBuildGeneration || !ReferenceEquals(targetPanel, _librarySeriesEpisodesPageVisible ? LibrarySeriesEpisodesCastItemsPanel : LibraryDetailCastItemsPanel))
        {
            return;
        }

        // Cards are added in batches of 10. With 24
        // members, the batches cover indexes 0–9, 10–19 and 20–23.
        var endIndex = Math.Min(startIndex + 10, cast.Count);
        for (var index = startIndex; index < endIndex; index++)
        {
            var member = cast[index];
            var button = CreateLibraryCastButton(member, out var portraitBorder);
            targetPanel.Children.Add(button);
            // Fallback portrait loads also cover a recorded path whose file no longer exists on
            // disk.
            if (member.TmdbId > 0 && (string.IsNullOrWhiteSpace(member.ProfileLocalPath) || !File.Exists(member.ProfileLocalPath)))
            {
                _ = LoadLibraryCastPortraitFallbackAsync(member, portraitBorder, generation);
            }
        }

        if (endIndex < cast.Count)
        {
            // Remaining batches are queued at Background priority, so input and rendering run
            // between them. They pass the same generation, so a superseded chain stops at its next
            // check.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, () => BuildLibraryCastBatch(targetPanel, cast, generation, endIndex));
        }
        else if (ReferenceEquals(targetPanel, LibraryDetailCastItemsPanel))
        {
            _libraryCompletedMainCastMediaPath = _libraryDetailMediaPath;
        }
    }
}
