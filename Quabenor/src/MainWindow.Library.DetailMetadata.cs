/*
 * Merges TMDB detail records and shows them on the library media detail page.
 * MergeLibraryDetailMetadata combines two compatible records field by field, with the first
 * argument winning wherever it has a value. The two hydration methods read metadata
 * asynchronously. They then marshal back through BeginInvokeForLibrary and drop the result if the
 * selected library changed. ShowLibraryMediaDetailsCore switches the view to the detail panel and
 * records _libraryDetailMediaPath and _libraryDetailMetadata before
 * UpdateLibraryMediaDetailContent fills the header, images and seasons and queues cast, similar
 * items and extras at Background priority. Refreshing the page that is already open while a menu
 * or version picker is open is parked in the _deferred* fields instead of repainting.
 */
using FusePlayer.Controls;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using IOPath = System.IO.Path;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Returns primary untouched when the pair is not compatible; otherwise builds a new record
    /// where primary wins each field that holds a value. Strings fall back when blank, IDs and
    /// counts fall back when not positive, and Loaded flags and edit flags are OR'd. The collection
    /// fields and cast are chosen as groups rather than field by field.
    /// </summary>
    private static TmdbMediaMetadata? MergeLibraryDetailMetadata(TmdbMediaMetadata? primary, TmdbMediaMetadata? fallback)
    {
        if (!AreLibraryDetailMetadataCompatible(primary, fallback))
        {
            // A strong ID distinguishes one title with the same normalized name from a
            // different title on the same disk. Detail data must never cross those rows.
            return primary;
        }

        TmdbMediaMetadata winner = primary;
        // Clones the primary record, filling a blank path or query and a null season or episode
        // from fallback, and keeps the newer MatchedUtc (e.g. primary 10:00, fallback 11:00 gives
        // 11:00).
        var merged = CloneTmdbMetadataForPath(winner, string.IsNullOrWhiteSpace(primary.FilePath) ? fallback.FilePath : primary.FilePath, string.IsNullOrWhiteSpace(primary.MatchedQuery) ? fallback.MatchedQuery : primary.MatchedQuery, primary.SeasonNumber ?? fallback.SeasonNumber, primary.EpisodeNumber ?? fallback.EpisodeNumber, primary.MatchedUtc >= fallback.MatchedUtc ? primary.MatchedUtc : fallback.MatchedUtc);
        merged.MediaType = FirstLibraryDetailValue(primary.MediaType, fallback.MediaType);
        merged.TmdbId = primary.TmdbId > 0 ? primary.TmdbId : fallback.TmdbId;
        merged.SeriesTmdbId = primary.SeriesTmdbId is > 0 ? primary.SeriesTmdbId : fallback.SeriesTmdbId;
        merged.SpecialEpisodeCount = primary.SpecialEpisodeCount > 0 ? primary.SpecialEpisodeCount : fallback.SpecialEpisodeCount;
        merged.SpecialEpisodeCountLoaded = primary.SpecialEpisodeCountLoaded || fallback.SpecialEpisodeCountLoaded;
        merged.SeriesStatus = FirstLibraryDetailValue(primary.SeriesStatus, fallback.SeriesStatus);
        merged.SeriesStatusLoaded = primary.SeriesStatusLoaded || fallback.SeriesStatusLoaded;
        merged.DisplayTitle = FirstLibraryDetailValue(primary.DisplayTitle, fallback.DisplayTitle);
        merged.SortTitle = FirstLibraryDetailValue(primary.SortTitle, fallback.SortTitle);
        merged.SecondaryText = FirstLibraryDetailValue(primary.SecondaryText, fallback.SecondaryText);
        merged.ReleaseYear = FirstLibraryDetailValue(primary.ReleaseYear, fallback.ReleaseYear);
        merged.ContentRating = FirstLibraryDetailValue(primary.ContentRating, fallback.ContentRating);
        // Copies primary's ratings into a new case-insensitive dictionary so the TryAdd below
        // never mutates primary's own map.
        merged.CertificationRatingsByCountry = new Dictionary<string, string>(primary.CertificationRatingsByCountry, StringComparer.OrdinalIgnoreCase);
        foreach (var (countryCode, rating) in fallback.CertificationRatingsByCountry)
        {
            // TryAdd lets primary keep every country it already has; e.g. primary {US: PG-13} and
            // fallback {us: R, DE: 12} give {US: PG-13, DE: 12}.
            merged.CertificationRatingsByCountry.TryAdd(countryCode, rating);
        }
        merged.Genres = FirstLibraryDetailValue(primary.Genres, fallback.Genres);
        merged.Directors = FirstLibraryDetailValue(primary.Directors, fallback.Directors);
        merged.Writers = FirstLibraryDetailValue(primary.Writers, fallback.Writers);
        merged.Producers = FirstLibraryDetailValue(primary.Producers, fallback.Producers);
        merged.Countries = FirstLibraryDetailValue(primary.Countries, fallback.Countries);
        merged.Studios = FirstLibraryDetailValue(primary.Studios, fallback.Studios);
        // Picks one source for all collection fields: primary if it loaded its collection, else
        // fallback if that did, else primary. This keeps the ID, loaded flag and release date from
        // being mixed across records.
        var complete = primary.MovieCollectionLoaded
            ? primary
            : fallback.MovieCollectionLoaded ? fallback : primary;
        merged.CollectionId = complete.CollectionId;
        // The collection name comes from the chosen source only when that source actually loaded
        // it; otherwise the first non-blank name of either record is used.
        merged.CollectionName = complete.MovieCollectionLoaded
            ? complete.CollectionName
            : FirstLibraryDetailValue(primary.CollectionName, fallback.CollectionName);
        merged.MovieCollectionLoaded = complete.MovieCollectionLoaded;
        merged.MovieReleaseDate = complete.MovieReleaseDate;
        var primaryIsTv = string.Equals(primary.MediaType, "tv", StringComparison.OrdinalIgnoreCase);
        var fallbackIsTv = string.Equals(fallback.MediaType, "tv", StringComparison.OrdinalIgnoreCase);
        // A TV primary shows the series-level synopsis. A non-TV primary never borrows a TV
        // fallback's overview, so a series synopsis cannot appear on a movie or episode record.
        merged.Overview = primaryIsTv
            ? FirstLibraryDetailValue(GetSeriesLevelOverview(primary), GetSeriesLevelOverview(fallback))
            : FirstLibraryDetailValue(primary.Overview, fallbackIsTv ? string.Empty : fallback.Overview);
        merged.SeriesOverview = FirstLibraryDetailValue(GetSeriesLevelOverview(primary), GetSeriesLevelOverview(fallback));
        // A TV record with any non-blank overview also counts as having its series overview
        // loaded.
        merged.SeriesOverviewLoaded = primary.SeriesOverviewLoaded
            || fallback.SeriesOverviewLoaded
            || (primaryIsTv && !string.IsNullOrWhiteSpace(primary.Overview))
            || (fallbackIsTv && !string.IsNullOrWhiteSpace(fallback.Overview));
        // Usable image paths beat unusable ones regardless of which record holds them; see
        // PreferLibraryDetailImage.
        merged.PosterLocalPath = PreferLibraryDetailImage(primary.PosterLocalPath, fallback.PosterLocalPath);
        merged.BackdropLocalPath = PreferLibraryDetailImage(primary.BackdropLocalPath, fallback.BackdropLocalPath);
        // These nullable numbers keep whatever value the clone carries and take the fallback's
        // only when that value is null.
        merged.TmdbRating ??= fallback.TmdbRating;
        merged.RuntimeMinutes ??= fallback.RuntimeMinutes;
        merged.Budget ??= fallback.Budget;
        merged.Revenue ??= fallback.Revenue;
        merged.TrailerUrl = FirstLibraryDetailValue(primary.TrailerUrl, fallback.TrailerUrl);
        merged.IsManualAssociation = primary.IsManualAssociation || fallback.IsManualAssociation;
        // The edited-field flags are the bitwise union, so a field edited by the user in either
        // record stays marked as edited.
        merged.UserEditedFields = primary.UserEditedFields | fallback.UserEditedFields;
        // Cast can arrive independently from several sources. Prefer the
        // richer cast data instead of serving whichever candidate happened
        // to win the overview comparison, and never promote an empty cast.
        if (GetLibraryCastRichness(fallback.Cast, fallback.CastDataVersion) >
            GetLibraryCastRichness(primary.Cast, primary.CastDataVersion))
        {
            // ToList copies the chosen cast, so the merged record never shares a list instance
            // with its source. On a richness tie, primary's cast wins.
            merged.Cast = fallback.Cast.ToList();
            merged.CastDataVersion = fallback.CastDataVersion;
        }
        else
        {
            merged.Cast = primary.Cast.ToList();
            merged.CastDataVersion = primary.CastDataVersion;
        }
        return merged;
    }

    /// <summary>
    /// Returns primary unless it is null or whitespace, then fallback, then an empty string; e.g.
    /// ("  ", null) gives "".
    /// </summary>
    private static string? FirstLibraryDetailValue(string? primary, string? fallback) => string.IsNullOrWhiteSpace(primary) ? fallback ?? string.Empty : primary;
    /// <summary>
    /// Produces the synopsis for a series card or page, never an episode's. The rules apply in
    /// order: a user-edited TV overview, then the loaded SeriesOverview, then empty. Null metadata
    /// gives an empty string.
    /// </summary>
    private static string GetSeriesLevelOverview(TmdbMediaMetadata? metadata)
    {
        if (metadata == null)
        {
            return string.Empty;
        }

        // Series page detail / series card synopsis is for the TV series only,
        // never a selected child episode. Only a user-chosen TV overview outranks
        // the loaded series overview; otherwise always use the loaded series value.
        if (string.Equals(metadata.MediaType, "tv", StringComparison.OrdinalIgnoreCase)
            && (metadata.UserEditedFields & TmdbMediaEditedFields.Overview) != 0
            && !string.IsNullOrWhiteSpace(metadata.Overview))
        {
            return metadata.Overview;
        }
        if (!string.IsNullOrWhiteSpace(metadata.SeriesOverview))
        {
            return metadata.SeriesOverview;
        }
        return string.Empty;
    }

    /// <summary>
    /// Uses the record's own series-level overview when present. Otherwise it searches the library
    /// snapshot for any record with the same series ID and returns the first non-blank series
    /// overview, so one episode row can lend its series synopsis to another. It returns empty when
    /// no positive series ID exists.
    /// </summary>
    private string ResolveLibrarySeriesOverview(TmdbMediaMetadata? metadata, MediaLibraryData library)
    {
        var seriesOverview = GetSeriesLevelOverview(metadata);
        if (!string.IsNullOrWhiteSpace(seriesOverview))
        {
            return seriesOverview;
        }

        var seriesId = GetSeriesTmdbId(metadata);
        if (seriesId <= 0)
        {
            return string.Empty;
        }

        GetLibraryCardSnapshot(library, out _, out var metadataSnapshot);
        // The first match in the snapshot's enumeration order wins; no other ordering is applied.
        return metadataSnapshot.Values
            .Where(candidate => GetSeriesTmdbId(candidate) == seriesId)
            .Select(GetSeriesLevelOverview)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// Prefers a usable primary path, then a usable fallback path. When neither is usable it keeps
    /// primary unless primary is blank; e.g. (unusable "a.jpg", null) still returns "a.jpg".
    /// </summary>
    private static string? PreferLibraryDetailImage(string? primary, string? fallback) =>
        IsUsableLibraryImage(primary)
            ? primary
            : IsUsableLibraryImage(fallback)
                ? fallback
                : string.IsNullOrWhiteSpace(primary) ? fallback : primary;

    /// <summary>
    /// Scores a cast so that data version dominates, then member count, then members with a local
    /// profile image, then members with a character name. A null or empty cast always scores 0,
    /// whatever its version.
    /// </summary>
    private static long GetLibraryCastRichness(
        IReadOnlyCollection<TmdbCastMemberMetadata>? cast,
        int dataVersion)
    {
        if (cast == null || cast.Count == 0)
        {
            return 0;
        }

        // E.g. version 2, 12 members, 8 with profiles, 10 with characters gives 2,000,000 + 12,000
        // + 80 + 10 = 2,012,090.
        return dataVersion * 1_000_000L + cast.Count * 1_000L
            + cast.Count(member => !string.IsNullOrWhiteSpace(member.ProfileLocalPath)) * 10L
            + cast.Count(member => !string.IsNullOrWhiteSpace(member.Character));
    }


    /// <summary>
    /// Loads the full metadata record for a path shown on the detail page. It merges that record
    /// into the shared per-file map when it describes the same title, then repaints the page if
    /// that path is still open.
    /// </summary>
    private async Task HydrateVisibleLibraryDetailMetadataAsync(string path)
    {
        try
        {
            var metadata = await TmdbMatcherService.TryReadMetadataForPathAsync(path);
            var library = _selectedMediaLibrary;
            // A missing record or one with no positive TMDB ID means no match, so nothing is
            // changed.
            if (metadata == null || metadata.TmdbId <= 0 || library == null) return;
            if (!IsSameLibrarySelection(library, _selectedMediaLibrary))
            {
                ApplicationLogService.Info($"[TMDB] Ignoring library detail hydration for {path} after library switch.");
                return;
            }
            // The remaining work touches shared maps and controls, so it runs through
            // BeginInvokeForLibrary tied to the library captured above.
            BeginInvokeForLibrary(library, () =>
            {
                // Preserve shared cross-library card records. For the
                // selected detail path, retain any richer instance already
                // shown by the detail page.
                if (!_libraryFullMetadataByFile.TryGetValue(path, out var cachedMetadata))
                {
                    // A specific or preferred local match may arrive after
                    // a broad series metadata value was already cached for
                    // this path. If both describe the same title, retain
                    // any newly loaded seasonal and episode locators.
                    var knownMetadata = _allMediaMetadataByFile.TryGetValue(path, out var sharedMetadata)
                        ? sharedMetadata
                        : null;
                    // Merges the fresh record over the already-known shared record; the ?? keeps
                    // the fresh record if the merge yields null.
                    var mergedMetadata = MergeLibraryDetailMetadata(metadata, knownMetadata) ?? metadata;
                    // The shared map is overwritten only when the merged record is compatible with
                    // what is stored, or nothing was stored. Otherwise the stored record stays, so
                    // rows with different TMDB IDs are never replaced.
                    if (AreLibraryDetailMetadataCompatible(mergedMetadata, knownMetadata)
                        || knownMetadata == null)
                    {
                        _allMediaMetadataByFile[path] = mergedMetadata;
                        cachedMetadata = mergedMetadata;
                    }
                    else
                    {
                        cachedMetadata = knownMetadata;
                        ApplicationLogService.Info(
                            $"[TMDB] Refusing cross-library visible detail hydration for {path}: local={mergedMetadata.TmdbId} cached={knownMetadata.TmdbId}.");
                    }
                }

                // If the user has navigated to another path meanwhile, only the shared map is
                // updated and the page is left alone.
                if (!string.Equals(_libraryDetailMediaPath, path, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Merges again against the record the page currently shows, so richer data already
                // on screen is kept. The cached record is used only when that merge returns null.
                _libraryDetailMetadata = MergeLibraryDetailMetadata(metadata, _libraryDetailMetadata) ?? cachedMetadata;
                ShowLibraryMediaDetails(path, _libraryDetailMetadata);
            });
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed because callers start this method without awaiting
            // it.
            ApplicationLogService.Warn($"[TMDB] Visible detail metadata load failed for {path}: {ex.Message}");
        }
    }


    /// <summary>
    /// Reads metadata with cast for sourcePath and applies it to the library row for detailPath. It
    /// then repaints the detail page when the row is open or the source is compatible. Reads that
    /// return an empty cast change nothing.
    /// </summary>
    private async Task HydrateLibrarySeriesCastSourceAsync(string detailPath, string sourcePath)
    {
        try
        {
            var sourceMetadata = await TmdbMatcherService.TryReadMetadataForPathAsync(
                sourcePath,
                CancellationToken.None,
                includeCast: true);
            if (sourceMetadata == null || sourceMetadata.Cast.Count == 0)
            {
                return;
            }

            var sourceLibrary = _selectedMediaLibrary;
            if (sourceLibrary == null)
            {
                return;
            }

            BeginInvokeForLibrary(sourceLibrary, () =>
            {
                // Works on the captured library's FileMetadataByPath; if detailPath has no row
                // there, nothing happens.
                var metadataByPath = sourceLibrary.FileMetadataByPath;
                if (!metadataByPath.TryGetValue(detailPath, out var current))
                {
                    return;
                }

                var containsCredits = TmdbMatcherService.ContainsPeopleCreditsForPath(detailPath);
                // A series ID is SeriesTmdbId when positive, otherwise the record's own TmdbId, so
                // a series container and its episode compare on the same TV ID.
                var incomingSeriesId = sourceMetadata.SeriesTmdbId is > 0
                    ? sourceMetadata.SeriesTmdbId.Value
                    : sourceMetadata.TmdbId;
                var currentSeriesId = current.SeriesTmdbId is > 0
                    ? current.SeriesTmdbId.Value
                    : current.TmdbId;

                // The merge supplies all non-cast fields; the cast it picks by richness is
                // overridden just below.
                var merged = MergeLibraryDetailMetadata(current, sourceMetadata) ?? current;
                // Only the exact versioned, non-empty people-credit source can
                // replace a detail cast. A cheap broad metadata read may
                // contain no cast at all and must never clear the page.
                var usableExactCast = sourceMetadata.CastDataVersion >=
                    TmdbMediaMetadata.CurrentCastDataVersion &&
                    sourceMetadata.Cast.Count > 0 &&
                    incomingSeriesId == currentSeriesId;
                // A source read for one season may carry a genuinely
                // different cast. Series containers inherit only a
                // credit locator that belongs to this same TMDB TV ID.
                var isCastSpecific = containsCredits && usableExactCast && incomingSeriesId > 0;
                // The source cast is adopted only when the source holds current-version credits
                // for the same series and credits exist for detailPath. In every other case the
                // row keeps its existing cast and version.
                merged.Cast = usableExactCast && isCastSpecific
                    ? sourceMetadata.Cast.ToList()
                    : current.Cast.ToList();
                merged.CastDataVersion = usableExactCast && isCastSpecific
                    ? sourceMetadata.CastDataVersion
                    : current.CastDataVersion;
                // Writes back only while the same library is still selected; after a switch the
                // result is dropped before any page update.
                if (_selectedMediaLibrary != null && IsSameLibrarySelection(sourceLibrary, _selectedMediaLibrary))
                {
                    metadataByPath[detailPath] = merged;
                }
                else
                {
                    ApplicationLogService.Info($"[TMDB] Ignoring cast hydration for {detailPath} after library switch.");
                    return;
                }

                // Leaves the page alone when detailPath is not open and the source is either a
                // different file type, or a different path whose metadata is incompatible.
                if (!string.Equals(_libraryDetailMediaPath, detailPath, StringComparison.OrdinalIgnoreCase) &&
                    (!MediaPaths.IsSameFileType(detailPath, sourcePath) ||
                     (!MediaPaths.IsSamePath(sourcePath, detailPath) &&
                      !AreLibraryDetailMetadataCompatible(current, sourceMetadata))))
                {
                    return;
                }

                _libraryDetailMetadata = merged;
                var updatedDetail = string.Equals(_libraryDetailMediaPath, detailPath, StringComparison.OrdinalIgnoreCase);
                if (updatedDetail &&
                    HasOpenMenuOrVersionPicker)
                {
                    // While a menu or picker is open, the cast refresh is recorded as deferred
                    // with the path and merged record, and the repaint is skipped.
                    _deferredCastCardRefresh = updatedDetail; _deferredDetailRefreshPath = _libraryDetailMediaPath; _deferredDetailRefreshMetadata = merged; _hasPendingMenuUpdate = updatedDetail; FusePlayer.Services.UiPerformanceTrace.Event("SERIES_CAST_UPDATE_DEFERRED", "visible=false reason=active_menu"); return;
                }
                ShowLibraryMediaDetails(detailPath, merged);
            });
        }
        catch (Exception ex)
        {
            ApplicationLogService.Info($"[TMDB] Series cast hydration failed for {detailPath} from {sourcePath}: {ex.Message}");
        }
    }

    /// <summary>
    /// The header spacer is 50 only when neither the media nor the person detail panel is visible;
    /// either visible panel collapses it to 0.
    /// </summary>
    private void UpdateLibraryDetailsHeaderSpacer()
    {
        if (LibraryDetailsHeaderSpacerRow == null)
        {
            return;
        }

        var compactDetailsVisible = LibraryMediaDetailsPanel?.Visibility == Visibility.Visible
            || LibraryPersonDetailsPanel?.Visibility == Visibility.Visible;
        LibraryDetailsHeaderSpacerRow.MinHeight = compactDetailsVisible ? 0 : 50;
        UpdateLibraryGenrePresentation();
    }

    /// <summary>
    /// Opens or refreshes the media detail view for a path. It hides the playlists, filter bar and
    /// view-mode controls, records the current path and metadata, and hands off to
    /// UpdateLibraryMediaDetailContent. A refresh of the already-open path is deferred while a menu
    /// or version picker is open.
    /// </summary>
    private void ShowLibraryMediaDetailsCore(string path, TmdbMediaMetadata? metadata)
    {
        if (LibraryMediaDetailsPanel == null || LibraryFolderItemsPanel == null)
        {
            return;
        }

        var traceStarted = FusePlayer.Services.UiPerformanceTrace.Start();
        // Path comparison is case-insensitive, matching every other _libraryDetailMediaPath check
        // in this code.
        var refreshingSameDetail = string.Equals(_libraryDetailMediaPath, path, StringComparison.OrdinalIgnoreCase);
        if (refreshingSameDetail &&
            HasOpenMenuOrVersionPicker)
        {
            // Only the latest deferred path and metadata are kept; a second deferral overwrites
            // the first.
            _deferredDetailRefreshPath = path;
            _deferredDetailRefreshMetadata = metadata;
            FusePlayer.Services.UiPerformanceTrace.Event("MENU_UPDATE_DEFERRED", "reason=media_detail_refresh");
            return;
        }

        // Switching to a different item closes the version dropdown, resets the synopsis expander
        // and drops pending card refreshes before the new page is traced.
        if (!refreshingSameDetail)
        {
            if (IsLibraryMovieVersionPickerOpen)
            {
                LibraryMovieVersionComboBox.SetCurrentValue(System.Windows.Controls.ComboBox.IsDropDownOpenProperty, false);
            }
            
            _synopsisDisclosure?.Reset();
            // Deferred card refreshes referenced elements from the previous
            // media page. Once DETAIL_CONTENT_UPDATED has been recorded they
            // must never be allowed to call AddCard on disposed hosts.
            _deferredSeasonCardRefresh = false;
            _deferredEpisodeCardRefresh = false;
            _deferredCastCardRefresh = false;
            TraceLibraryDetailOpen(
                "media",
                IOPath.GetFileName(path),
                () => LibraryMediaDetailsPanel.Visibility == Visibility.Visible
                    && !_librarySeriesEpisodesPageVisible
                    && string.Equals(_libraryDetailMediaPath, path, StringComparison.OrdinalIgnoreCase),
                () => LibraryDetailOptionsButton.IsVisible && LibraryDetailOptionsButton.IsEnabled);
        }
        // The person panel is closed only when moving to a different media path, without restoring
        // the media detail it came from.
        if (LibraryPersonDetailsPanel?.Visibility == Visibility.Visible
            && !string.Equals(_libraryDetailMediaPath, path, StringComparison.OrdinalIgnoreCase))
        {
            CloseLibraryPersonDetails(restoreMediaDetail: false);
        }
        if (_librarySelectionModeActive)
        {
            ResetLibraryMediaSelection(true);
        }
        _isLibraryPlaylistsVisible = false;
        UpdateLibraryNavigationActiveItem();
        SetLibraryPlaylistsHeaderControlsVisible(false);

        if (LibraryPlaylistsPanel != null)
        {
            LibraryPlaylistsPanel.Visibility = Visibility.Collapsed;
        }

        // Convert any legacy effective/TV-local metadata stored on the media
        // row back to canonical movie-work metadata before the first paint.
        metadata = PrepareLibraryDetailMetadata(path, ResolveMovieWorkMetadata(path, metadata));

        // Set before content is built, because the scheduled secondary sections and hydration
        // callbacks compare against these fields to decide whether they are still current.
        _libraryDetailMediaPath = path;
        _libraryDetailMetadata = metadata;
        if (!refreshingSameDetail)
        {
            SetLibrarySeriesEpisodesPage(false);
        }
        HideLibraryHomeSectionsView();
        LibraryFolderItemsPanel.Visibility = Visibility.Collapsed;
        LibraryContentEmptyState!.Visibility = Visibility.Collapsed;
        // If the person panel is still visible, the media panel stays collapsed beneath it.
        LibraryMediaDetailsPanel.Visibility = LibraryPersonDetailsPanel?.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
        UpdateLibraryDetailsHeaderSpacer();
        // Jumping to the top happens only for a newly opened item and never during navigation
        // restore, so restored scroll positions survive.
        if (!refreshingSameDetail && !_navigationService.IsRestoring)
        {
            LibraryMediaDetailsScrollViewer?.ScrollToTop();
        }
        if (LibrarySearchHost != null)
        {
            // Raises the search host above the detail panel so search stays usable on this page.
            System.Windows.Controls.Panel.SetZIndex(LibrarySearchHost, 1000);
        }

        if (LibrarySearchTextBox != null)
        {
            LibrarySearchTextBox.IsEnabled = true;
            LibrarySearchTextBox.IsHitTestVisible = true;
            if (!string.IsNullOrWhiteSpace(LibrarySearchTextBox.Text))
            {
                // A non-empty search box re-presents its results without forcing a new query.
                ScheduleGlobalSearchPresentation(forceRequery: false);
            }
        }

        if (LibraryFilterBar != null)
        {
            LibraryFilterBar.Visibility = Visibility.Collapsed;
        }

        LibraryViewModeControlsPanel!.Visibility = Visibility.Collapsed;
        UpdateLibraryNavigationBackButton();

        UpdateLibraryMediaDetailContent(path, metadata, refreshingSameDetail);
        // Availability is queued with the prepared metadata, after the content update.
        QueueMediaAvailability(path, metadata);

        FusePlayer.Services.UiPerformanceTrace.End("detail.media.initial", traceStarted);
    }

    /// <summary>
    /// Fills the header, rating, synopsis, images and seasons for the detail page and schedules the
    /// secondary sections. It also starts full-record hydration when the matched path is not yet in
    /// _libraryFullMetadataByFile.
    /// </summary>
    private void UpdateLibraryMediaDetailContent(string path, TmdbMediaMetadata? metadata, bool refreshingSameDetail)
    {
        // When refreshing the open page while its episodes sub-page is shown, only the secondary
        // sections are rebuilt and the header is left as it is.
        if (refreshingSameDetail && _librarySeriesEpisodesPageVisible)
        {
            ScheduleLibraryDetailSecondarySections(path);
            return;
        }

        var isSeries = IsSeriesMedia(metadata, _selectedMediaLibrary);
        RefreshLibraryMovieVersionSelector(path, isSeries);
        var title = GetLibraryCardTitle(path, metadata, owner: null);
        if (isSeries && metadata?.MediaType == "episode")
        {
            // Series episode titles are cut at the first " — S" marker, e.g. "Show — S01E02"
            // becomes "Show"; a marker at position 0 is ignored.
            var separatorIndex = title.IndexOf(" — S", StringComparison.OrdinalIgnoreCase);
            if (separatorIndex > 0)
            {
                title = title.Substring(0, separatorIndex);
            }
        }

        LibraryDetailTitleText.Text = title;
        var ratingText = ResolvePreferredContentRating(metadata);
        LibraryDetailPegiText.Text = ratingText;
        LibraryDetailRatingBorder.Visibility = string.IsNullOrWhiteSpace(ratingText) ? Visibility.Collapsed : Visibility.Visible;
        LibraryDetailRatingBorder.ToolTip = string.IsNullOrWhiteSpace(ratingText) ? null : GetContentRatingToolTip(ratingText);
        UpdateLibraryDetailTitleMetadata(metadata);
        BuildLibraryGenreButtons(metadata?.Genres);
        var seriesId = GetSeriesTmdbId(metadata);
        LibraryDetailRuntimeText.Text = FormatRuntime(metadata?.RuntimeMinutes);
        // Series hide runtime and the genre/runtime separator, while the runtime separator itself
        // stays visible for both kinds.
        LibraryDetailRuntimeText.Visibility = isSeries ? Visibility.Collapsed : Visibility.Visible;
        LibraryDetailRuntimeSeparator.Visibility = Visibility.Visible;
        LibraryDetailGenreRuntimeSeparator.Visibility = isSeries ? Visibility.Collapsed : Visibility.Visible;
        // The rating is shown as a percentage of a 0–10 score, e.g. 7.34 becomes "73 %"; a null or
        // non-positive rating shows "—".
        LibraryDetailTmdbRatingText.Text = metadata?.TmdbRating.HasValue == true && metadata.TmdbRating.Value > 0 ? $"{Math.Round(metadata.TmdbRating.Value * 10):0} %" : "—";
        if (isSeries)
        {
            LibraryDetailBudgetSeparator.Visibility = Visibility.Collapsed;
            LibraryDetailBudgetText.Visibility = Visibility.Collapsed;
            LibraryDetailRevenueSeparator.Visibility = Visibility.Collapsed;
            LibraryDetailRevenueText.Visibility = Visibility.Collapsed;
        }
        else
        {
            // SetLibraryFinancialText decides each value's visibility, and the separators copy it.
            SetLibraryFinancialText(LibraryDetailBudgetText, revenue: false, metadata?.Budget);
            SetLibraryFinancialText(LibraryDetailRevenueText, revenue: true, metadata?.Revenue);
            LibraryDetailBudgetSeparator.Visibility = LibraryDetailBudgetText.Visibility;
            LibraryDetailRevenueSeparator.Visibility = LibraryDetailRevenueText.Visibility;
        }
        _synopsisDisclosure?.SetText(string.IsNullOrWhiteSpace(metadata?.Overview) ? LocalizationService.GetKey("MediaDetail.NoSynopsis") : metadata!.Overview!, path);
        LibraryDetailNextEpisodeButton.Visibility = Visibility.Collapsed;
        LibraryDetailPlayButton.Content = isSeries ? GetSeriesPlayButtonLabel(path, metadata) : LocalizationService.GetKey("MediaDetail.Play");
        // Only image paths that exist on disk are used; a missing file is treated the same as no
        // path.
        var newPosterPath = !string.IsNullOrWhiteSpace(metadata?.PosterLocalPath) && File.Exists(metadata.PosterLocalPath)
            ? metadata.PosterLocalPath
            : null;
        var newBackdropPath = !string.IsNullOrWhiteSpace(metadata?.BackdropLocalPath) && File.Exists(metadata.BackdropLocalPath)
            ? metadata.BackdropLocalPath
            : null;
        // Series detail page only shows series images.
        // refreshingSameDetail: refreshing the same open media page updates
        // metadata without clearing the images already shown.
        if (!string.Equals(_libraryDetailPosterImagePath, newPosterPath, StringComparison.OrdinalIgnoreCase))
        {
            // When the image path changes, the old image is cleared unless this is a refresh of
            // the same page that is still showing an image. In that case the old picture stays
            // until the new one loads.
            if (!refreshingSameDetail || LibraryDetailPosterImage.Source == null)
            {
                LibraryDetailPosterImage.Source = null;
                LibraryDetailPosterFallback.Visibility = Visibility.Visible;
            }
        }
        else if (LibraryDetailPosterImage.Source != null)
        {
            // Same path with an image already loaded: just hide the placeholder.
            LibraryDetailPosterFallback.Visibility = Visibility.Collapsed;
        }
        if (!string.Equals(_libraryDetailBackdropImagePath, newBackdropPath, StringComparison.OrdinalIgnoreCase))
        {
            if (!refreshingSameDetail || LibraryDetailBackdropImage.Source == null)
            {
                LibraryDetailBackdropImage.Source = null;
                LibraryDetailBackdropImage.Visibility = Visibility.Collapsed;
            }
        }
        // Remembered paths are updated before the loads are queued, so the next call compares
        // against the path now being loaded.
        _libraryDetailPosterImagePath = newPosterPath;
        _libraryDetailBackdropImagePath = newBackdropPath;
        QueueLibraryDetailImageLoad(LibraryDetailPosterImage, newPosterPath, 500, path, LibraryDetailPosterFallback, refreshingSameDetail);
        QueueLibraryDetailImageLoad(
            LibraryDetailBackdropImage,
            newBackdropPath,
            1280,
            path,
            null,
            refreshingSameDetail);
        ScheduleLibraryDetailSecondarySections(path);
        if (isSeries)
        {
            var seasonsStarted = FusePlayer.Services.UiPerformanceTrace.Start();
            // Local seasons are built synchronously, and the TMDB season load below runs
            // afterwards without being awaited.
            BuildLibrarySeriesSeasons(path, seriesId, metadata);
            SetLibrarySeriesEpisodeCountLabels(seriesId, true);
            FusePlayer.Services.UiPerformanceTrace.End("detail.seasons.local", seasonsStarted);
            // Only warm still images for a TV series.
            if (seriesId > 0)
            {
                // Keep poster decodes ahead of secondary episode-thumbnail
                // discovery.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    PreloadLibrarySeriesEpisodeImages(path, seriesId);
                }));
            }
            if (seriesId > 0)
            {
                _ = LoadLibrarySeriesSeasonsAsync(path, seriesId);
            }
        }
        else
        {
            // Non-series pages clear any season UI left from a previous series page.
            ClearLibrarySeriesSeasons();
            SetLibrarySeriesEpisodeCountLabels(seriesId, false);
        }
        LibraryDetailTrailerButton.Visibility = _showMediaTrailer && !string.IsNullOrWhiteSpace(metadata?.TrailerUrl) ? Visibility.Visible : Visibility.Collapsed;
        // A lightweight TMDB match can exist for a file while its detailed
        // metadata still lacks cast/poster/runtime. Load the full record for
        // the visible path when it is not cached yet.
        if (metadata?.TmdbId is > 0
            && !_libraryFullMetadataByFile.ContainsKey(path))
        {
            _ = HydrateVisibleLibraryDetailMetadataAsync(path);
        }
        // Secondary sections and hydration only run later, through the dispatcher or an async
        // task, after this event is recorded.
        FusePlayer.Services.UiPerformanceTrace.Event("DETAIL_CONTENT_UPDATED", $"same_detail={refreshingSameDetail} header_replaced=false");
        return;
    }

    /// <summary>
    /// Queues cast, similar items and extras at Background priority. Each call bumps a generation
    /// counter, so only the newest schedule for the still-open path runs; e.g. two quick calls
    /// produce generations 5 and 6, and callback 5 sees 6 and returns.
    /// </summary>
    private void ScheduleLibraryDetailSecondarySections(string path)
    {
        var generation = ++_librarySecondarySectionsScheduleGeneration;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            if (generation != _librarySecondarySectionsScheduleGeneration
                || !string.Equals(_libraryDetailMediaPath, path, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Series start an async cast hydration and immediately build the cast from current
            // data. Movies build their cast from the current detail metadata.
            if (IsSeriesMedia(_libraryDetailMetadata, _selectedMediaLibrary))
            {
                _ = HydrateLibrarySeriesCastAsync(path);
                BuildLibrarySeriesCast(path);
            }
            else
            {
                BuildLibraryMovieCast(path, _libraryDetailMetadata);
            }

            // The similar items and extras read _libraryDetailMetadata at run time, so they
            // reflect any merge that happened after scheduling.
            BuildLibrarySimilarItems(path, _libraryDetailMetadata);
            BuildLibraryMediaDetailsExtras(path, _libraryDetailMetadata);
        }));
    }
}
