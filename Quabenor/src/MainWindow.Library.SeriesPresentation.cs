/*
 * Builds the series-level view of a library item for the detail screen. It merges metadata from
 * every cached library entry that shares the same series id or series folder. From those entries
 * it takes the richest cast, the episode to play with its button label, a poster, episode-count
 * labels and season cards. BuildSeriesPresentationMetadata is the entry point, and each of its
 * outcomes except the early non-series return passes through UseLibrarySeriesCast, which ranks
 * candidates with FindLibrarySeriesCastSource. Most methods read the shared caches
 * _libraryMetadataByFile, _libraryFullMetadataByFile, _officialSeriesCounts and
 * _libraryDetailMetadata, and resolve against _selectedMediaLibrary unless given an override.
 * LoadLibrarySeriesSeasonsAsync uses a generation counter and the current detail path to drop
 * results from loads that have gone stale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer
{
    public partial class MainWindow : Window
    {
        private TmdbMediaMetadata BuildSeriesPresentationMetadata(string path, TmdbMediaMetadata metadata)
        {
            // Non-series items and null metadata are returned as given, so callers can pass any
            // library item through here.
            if (!IsSeriesMedia(metadata, _selectedMediaLibrary) || metadata == null)
            {
                return metadata;
            }

            // A series id of 0 means no usable series id, for example a movie or an episode with
            // no parent id. The overview is resolved once here and reused by all three branches
            // below.
            var seriesId = GetSeriesTmdbId(metadata);
            var overview = ResolveLibrarySeriesOverview(metadata, _selectedMediaLibrary);
            // A missing series status is filled from any cached entry of the same series that has
            // one. The change is written to a snapshot, so the object held in the cache is not
            // edited here.
            if (seriesId > 0 && string.IsNullOrWhiteSpace(metadata.SeriesStatus))
            {
                var statusSource = _libraryMetadataByFile.Values.FirstOrDefault(candidate =>
                    GetSeriesTmdbId(candidate) == seriesId && !string.IsNullOrWhiteSpace(candidate.SeriesStatus));
                if (statusSource != null)
                {
                    var updated = metadata.CreateSynchronizationSnapshot();
                    updated.SeriesStatus = statusSource.SeriesStatus;
                    updated.SeriesStatusLoaded = statusSource.SeriesStatusLoaded;
                    metadata = updated;
                }
            }

            // Prefers the cached "tv" record for this series. The record with the richest cast
            // wins, and ties go to one whose backdrop file exists, because true sorts first in
            // descending order.
            var series = seriesId > 0
                ? _libraryMetadataByFile.Values
                    .Where(candidate => candidate.TmdbId == seriesId
                        && string.Equals(candidate.MediaType, "tv", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(candidate => GetLibraryCastRichness(candidate.Cast, candidate.CastDataVersion))
                    .ThenByDescending(candidate => IsUsableLibraryImage(candidate.BackdropLocalPath))
                    .FirstOrDefault()
                : null;
            if (series != null)
            {
                // The merged record keeps its own overview, and the library overview is used only
                // when the merged one is blank.
                var presentation = MergeLibraryDetailMetadata(series, metadata);
                if (string.IsNullOrWhiteSpace(presentation.Overview) && !string.IsNullOrWhiteSpace(overview))
                {
                    presentation.Overview = overview;
                    presentation.SeriesOverview = overview;
                    presentation.SeriesOverviewLoaded = true;
                }
                return UseLibrarySeriesCast(path, presentation);
            }

            // No cached "tv" record was found. Any non-blank type other than "episode" is used as
            // it stands, with its overview replaced when it differs ordinally. A blank MediaType
            // falls through to the synthesized record below.
            if (!string.Equals(metadata.MediaType, "episode", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(metadata.MediaType))
            {
                if (!string.Equals(metadata.Overview, overview, StringComparison.Ordinal))
                {
                    var updated = metadata.CreateSynchronizationSnapshot();
                    updated.Overview = overview;
                    updated.SeriesOverview = overview;
                    updated.SeriesOverviewLoaded = true;
                    return UseLibrarySeriesCast(path, updated);
                }
                return UseLibrarySeriesCast(path, metadata);
            }

            // For an episode, a series-level record is synthesized. The title comes first from the
            // series directory; if there is none, the trimmed DisplayTitle with its episode suffix
            // stripped is used; if that is still blank, the file name is used, so "Pilot.mkv"
            // gives "Pilot".
            var seriesTitle = GetSeriesDirectoryTitle(path);
            var displayTitle = seriesTitle ?? metadata.DisplayTitle?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(seriesTitle))
            {
                displayTitle = StripSeriesEpisodeSuffix(displayTitle);
            }
            if (string.IsNullOrWhiteSpace(displayTitle))
            {
                displayTitle = Path.GetFileNameWithoutExtension(path);
            }

            var episodeFilePath = path;
            // TmdbId carries the series id, and SeriesTmdbId is null when that id is 0. The cast
            // list and the certification dictionary (rebuilt case-insensitive) are new
            // collections, while Genres and the other lists are shared with the source. Season,
            // episode and MatchedQuery are left unset, so the clone in UseLibrarySeriesCast
            // inherits their defaults.
            var presentationMetadata = new TmdbMediaMetadata
            {
                FilePath = path,
                FileLastWriteTimeUtc = metadata.FileLastWriteTimeUtc,
                MetadataSchemaVersion = metadata.MetadataSchemaVersion,
                MediaType = "tv",
                TmdbId = seriesId,
                SeriesTmdbId = seriesId <= 0 ? null : seriesId,
                SpecialEpisodeCount = metadata.SpecialEpisodeCount,
                SpecialEpisodeCountLoaded = metadata.SpecialEpisodeCountLoaded,
                SeriesStatus = metadata.SeriesStatus,
                SeriesStatusLoaded = metadata.SeriesStatusLoaded,
                DisplayTitle = displayTitle,
                SortTitle = string.IsNullOrWhiteSpace(metadata.SortTitle) ? displayTitle : metadata.SortTitle,
                SecondaryText = metadata.ReleaseYear,
                ReleaseYear = metadata.ReleaseYear,
                ContentRating = metadata.ContentRating,
                CertificationRatingsByCountry = new Dictionary<string, string>(
                    metadata.CertificationRatingsByCountry,
                    StringComparer.OrdinalIgnoreCase),
                Genres = metadata.Genres,
                Directors = metadata.Directors,
                Writers = metadata.Writers,
                Producers = metadata.Producers,
                Countries = metadata.Countries,
                Studios = metadata.Studios,
                CollectionName = metadata.CollectionName,
                TmdbRating = metadata.TmdbRating,
                Overview = overview,
                SeriesOverview = overview,
                SeriesOverviewLoaded = metadata.SeriesOverviewLoaded || !string.IsNullOrWhiteSpace(overview),
                PosterLocalPath = metadata.PosterLocalPath,
                BackdropLocalPath = metadata.BackdropLocalPath,
                RuntimeMinutes = metadata.RuntimeMinutes,
                Budget = metadata.Budget,
                Revenue = metadata.Revenue,
                TrailerUrl = metadata.TrailerUrl,
                Cast = metadata.Cast.ToList(),
                CastDataVersion = metadata.CastDataVersion,
                MatchedUtc = metadata.MatchedUtc
            };
            // The episode's own path is passed so cast lookup can use its series folder group.
            return UseLibrarySeriesCast(episodeFilePath, presentationMetadata);
        }

        /// <summary>
        /// The cast is borrowed only when the best library source is strictly richer; on a tie the
        /// input is returned unchanged. The clone keeps the query, season, episode and match time,
        /// and receives a new copy of the source's cast list.
        /// </summary>
        private TmdbMediaMetadata UseLibrarySeriesCast(string path, TmdbMediaMetadata metadata)
        {
            var source = FindLibrarySeriesCastSource(path, metadata);
            if (source == null
                || GetLibraryCastRichness(source.Metadata.Cast, source.Metadata.CastDataVersion)
                    <= GetLibraryCastRichness(metadata.Cast, metadata.CastDataVersion))
            {
                return metadata;
            }

            var borrowed = CloneTmdbMetadataForPath(
                metadata,
                path,
                metadata.MatchedQuery ?? string.Empty,
                metadata.SeasonNumber,
                metadata.EpisodeNumber,
                metadata.MatchedUtc);
            borrowed.Cast = source.Metadata.Cast.ToList();
            borrowed.CastDataVersion = source.Metadata.CastDataVersion;
            return borrowed;
        }

        /// <summary>
        /// Returns null when there is neither a series id nor a series folder group to match on.
        /// preferredSeason ranks matching seasons first only when it is 0 or greater.
        /// </summary>
        private LibrarySeriesCastSource FindLibrarySeriesCastSource(
            string path,
            TmdbMediaMetadata metadata,
            int? preferredSeason = null)
        {
            var seriesId = GetSeriesTmdbId(metadata);
            var folderGroup = GetSeriesFolderGroupKey(path, _selectedMediaLibrary);
            if (seriesId <= 0 && folderGroup == null)
            {
                return null;
            }

            // Candidates without any cast are dropped before ranking. The rest are ordered by:
            // preferred season first, then richest cast, then episodes before other types, then
            // lowest season, then lowest episode, then natural path order. For example, with
            // preferredSeason 2 a season-2 episode with 10 cast members beats a season-1 episode
            // with 30.
            return _libraryMetadataByFile
                .Where(pair =>
                {
                    // An entry whose known series id differs from a known target id is rejected.
                    // When a folder group exists, it must match case-insensitively, and entries
                    // with no id are then accepted. Without a folder group, the ids must be
                    // exactly equal, so entries with id 0 are excluded.
                    var candidateSeriesId = GetSeriesTmdbId(pair.Value);
                    if (seriesId > 0 && candidateSeriesId > 0 && candidateSeriesId != seriesId)
                    {
                        return false;
                    }
                    if (folderGroup != null
                        && !string.Equals(
                            GetSeriesFolderGroupKey(pair.Key, _selectedMediaLibrary),
                            folderGroup,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    return folderGroup != null || candidateSeriesId == seriesId;
                })
                .Select(pair =>
                {
                    var candidate = pair.Value;
                    // The full-detail cache entry replaces the summary entry only when the two are
                    // compatible and its cast is strictly richer.
                    if (_libraryFullMetadataByFile.TryGetValue(pair.Key, out var fullCandidate)
                        && AreLibraryDetailMetadataCompatible(candidate, fullCandidate)
                        && GetLibraryCastRichness(fullCandidate.Cast, fullCandidate.CastDataVersion)
                            > GetLibraryCastRichness(candidate.Cast, candidate.CastDataVersion))
                    {
                        candidate = fullCandidate;
                    }

                    // The season number comes from the folder name when one is found there.
                    // Otherwise the metadata season is used when it is 0 or more, else 1. A
                    // missing episode number becomes int.MaxValue so such entries sort after
                    // numbered episodes.
                    var seasonNumber = TryGetSeriesSeasonNumber(pair.Key, out var folderSeason)
                        ? folderSeason
                        : candidate.SeasonNumber is int season && season >= 0 ? season : 1;
                    return new LibrarySeriesCastSource(
                        pair.Key,
                        candidate,
                        seasonNumber,
                        candidate.EpisodeNumber ?? int.MaxValue);
                })
                .Where(candidate => candidate.Metadata.Cast is { Count: > 0 })
                .OrderBy(candidate => preferredSeason is int requested
                    && requested >= 0
                    && candidate.SeasonNumber == requested ? 0 : 1)
                .ThenByDescending(candidate => GetLibraryCastRichness(
                    candidate.Metadata.Cast,
                    candidate.Metadata.CastDataVersion))
                .ThenBy(candidate => string.Equals(
                    candidate.Metadata.MediaType,
                    "episode",
                    StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(candidate => candidate.SeasonNumber)
                .ThenBy(candidate => candidate.EpisodeNumber)
                .ThenBy(candidate => candidate.Path, NaturalPathComparer.Instance)
                .FirstOrDefault();
        }

        /// <summary>
        /// Series detection is delegated to LibraryMediaTypePolicy, which looks at the library type
        /// (null when there is no library) and the metadata together.
        /// </summary>
        private static bool IsSeriesMedia(TmdbMediaMetadata metadata, MediaLibraryData library)
        {
            return LibraryMediaTypePolicy.Resolve(library?.Type, metadata).Kind
                == LibraryMediaKind.Series;
        }

        /// <summary>
        /// Returns 0 for movie-kind metadata. Otherwise it returns a positive SeriesTmdbId, or else
        /// the TmdbId of a "tv" record. An episode with no SeriesTmdbId gets 0, and a "tv" record
        /// with TmdbId 1399 gets 1399.
        /// </summary>
        private static int GetSeriesTmdbId(TmdbMediaMetadata metadata)
        {
            if (LibraryMediaTypePolicy.MetadataKind(metadata) == LibraryMediaKind.Movie)
            {
                return 0;
            }
            if (metadata?.SeriesTmdbId is > 0)
            {
                return metadata.SeriesTmdbId.Value;
            }
            return string.Equals(metadata?.MediaType, "tv", StringComparison.OrdinalIgnoreCase)
                   && metadata.TmdbId > 0
                ? metadata.TmdbId
                : 0;
        }

        /// <summary>
        /// Falls back to the plain Play label when there is no playback path or the target file is
        /// not in the cache. A missing or negative episode number gives Play or Resume without an
        /// episode code.
        /// </summary>
        private string GetSeriesPlayButtonLabel(string path, TmdbMediaMetadata metadata)
        {
            var playbackPath = ResolveSeriesPlaybackPath(path, metadata);
            if (playbackPath == null
                || !_libraryMetadataByFile.TryGetValue(playbackPath, out var episodeMetadata))
            {
                return LocalizationService.GetKey("MediaDetail.Play");
            }

            var inProgress = IsLibraryMediaInProgress(playbackPath);
            if (episodeMetadata.EpisodeNumber is not int episodeNumber || episodeNumber < 0)
            {
                return inProgress
                    ? LocalizationService.GetKey("MediaDetail.Resume")
                    : LocalizationService.GetKey("MediaDetail.Play");
            }

            // Season and episode are zero-padded to two digits, so season 1 episode 3 gives
            // "S01E03".
            var episodeLabel = $"S{episodeMetadata.SeasonNumber:00}E{episodeNumber:00}";
            return inProgress
                ? LocalizationService.FormatKey("MediaDetail.ResumeEpisode", episodeLabel)
                : LocalizationService.FormatKey("MediaDetail.PlayEpisode", episodeLabel);
        }

        /// <summary>
        /// libraryOverride selects which library and card snapshot to use, and null means the
        /// selected library. When no metadata is passed, it is looked up from the card snapshot by
        /// exact path.
        /// </summary>
        private string ResolveSeriesPlaybackPath(
            string path,
            TmdbMediaMetadata metadata = null,
            MediaLibraryData libraryOverride = null)
        {
            var library = libraryOverride ?? _selectedMediaLibrary;
            GetLibraryCardSnapshot(libraryOverride, out _, out var cardMetadata);
            metadata ??= cardMetadata.TryGetValue(path, out var exact) ? exact : null;
            if (!IsSeriesMedia(metadata, library))
            {
                // A non-series item plays its own file.
                return path;
            }

            var seriesId = GetSeriesTmdbId(metadata);
            var entries = GetRegularSeriesPlaybackEntries(seriesId, path, libraryOverride);

            // A series with no regular episodes returns null, and so does a start index below 0.
            if (entries.Length == 0)
            {
                return null;
            }

            // The start entry is chosen by SeriesPlaybackPolicy from the ordered regular episodes,
            // using each file's watched state.
            var startIndex = SeriesPlaybackPolicy.SelectStartIndex(
                entries,
                item => IsLibraryMediaWatched(item.Path),
                true);
            return startIndex < 0 ? null : entries[startIndex].Path;
        }

        /// <summary>
        /// Candidates are tried in order: the downloaded w1280 "tv" image, then the plain "tv"
        /// image, then the current detail poster when it belongs to this series (or the id is
        /// unknown), then cached posters. Among cached posters, "tv" records come first, other
        /// types next and episodes last. With a series id of 0 or less, every cached entry
        /// qualifies; null is returned when no candidate file is usable.
        /// </summary>
        private string GetAvailableSeriesPosterPath(int seriesId)
        {
            var candidates = new List<string>();
            if (seriesId > 0)
            {
                candidates.Add(Path.Combine(_tmdbMetadataService.ImagesDirectory, $"tv-{seriesId}-w1280.jpg"));
                candidates.Add(Path.Combine(_tmdbMetadataService.ImagesDirectory, $"tv-{seriesId}.jpg"));
            }
            if (_libraryDetailMetadata != null
                && (seriesId <= 0 || GetSeriesTmdbId(_libraryDetailMetadata) == seriesId))
            {
                candidates.Add(_libraryDetailMetadata.PosterLocalPath);
            }

            candidates.AddRange(_libraryMetadataByFile.Values
                .Where(metadata => seriesId <= 0
                    || metadata.TmdbId == seriesId
                    || metadata.SeriesTmdbId == seriesId)
                .OrderBy(metadata => string.Equals(metadata.MediaType, "tv", StringComparison.OrdinalIgnoreCase) ? 0 : string.Equals(metadata.MediaType, "episode", StringComparison.OrdinalIgnoreCase) ? 2 : 1)
                .Select(metadata => metadata.PosterLocalPath));

            return candidates.FirstOrDefault(IsUsableLibraryImage);
        }

        /// <summary>
        /// A poster path is usable only if the file exists and is non-empty. IO and access errors
        /// while reading its length, such as the file vanishing after the Exists check, count as
        /// unusable.
        /// </summary>
        private static bool IsUsableLibraryImage(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return false;
            }
            try
            {
                return new FileInfo(path).Length > 0;
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        private void SetLibrarySeriesEpisodeCountLabels(int seriesId, bool visible)
        {
            // If any of the six label elements is null, nothing is changed.
            if (LibraryDetailEpisodeCountSeasonText == null
                || LibraryDetailEpisodeCountInnerSeparator == null
                || LibraryDetailEpisodeCountText == null
                || LibraryDetailEpisodeCountSeparator == null
                || LibraryDetailSpecialEpisodeSeparator == null
                || LibraryDetailSpecialEpisodeText == null)
            {
                return;
            }

            // Hiding clears the three text elements and collapses all six elements, so stale
            // counts cannot reappear when the labels are shown again.
            if (!visible)
            {
                LibraryDetailEpisodeCountSeasonText.Text = string.Empty;
                LibraryDetailEpisodeCountText.Text = string.Empty;
                LibraryDetailSpecialEpisodeText.Text = string.Empty;
                LibraryDetailEpisodeCountSeasonText.Visibility = Visibility.Collapsed;
                LibraryDetailEpisodeCountInnerSeparator.Visibility = Visibility.Collapsed;
                LibraryDetailEpisodeCountText.Visibility = Visibility.Collapsed;
                LibraryDetailEpisodeCountSeparator.Visibility = Visibility.Collapsed;
                LibraryDetailSpecialEpisodeSeparator.Visibility = Visibility.Collapsed;
                LibraryDetailSpecialEpisodeText.Visibility = Visibility.Collapsed;
                return;
            }

            var (seasonText, episodesText, specialText) = GetLibrarySeriesEpisodeCountParts(seriesId);
            var diagnostic = _officialSeriesCounts.GetValueOrDefault(seriesId);
            // The tooltip shows the count source, the observation time in round-trip "O" format,
            // and either the validation reason or "Validated" when none is recorded.
            var tooltip = diagnostic == null ? null
                : $"{diagnostic.Source}\nUTC: {diagnostic.ObservedUtc:O}\n" +
                  $"Validation: {diagnostic.ValidationReason ?? "Validated"}";
            LibraryDetailEpisodeCountSeasonText.ToolTip = tooltip;
            LibraryDetailEpisodeCountText.ToolTip = tooltip;
            LibraryDetailEpisodeCountSeasonText.Text = seasonText;
            LibraryDetailEpisodeCountText.Text = episodesText;
            LibraryDetailEpisodeCountSeasonText.Visibility = Visibility.Visible;
            LibraryDetailEpisodeCountInnerSeparator.Visibility = Visibility.Visible;
            LibraryDetailEpisodeCountText.Visibility = Visibility.Visible;
            LibraryDetailEpisodeCountSeparator.Visibility = Visibility.Visible;
            // The special-episode separator and text are shown only when there is a specials part,
            // which GetLibrarySeriesEpisodeCountParts returns as null for zero specials.
            LibraryDetailSpecialEpisodeSeparator.Visibility =
                string.IsNullOrWhiteSpace(specialText) ? Visibility.Collapsed : Visibility.Visible;
            LibraryDetailSpecialEpisodeText.Text = specialText ?? string.Empty;
            LibraryDetailSpecialEpisodeText.Visibility =
                string.IsNullOrWhiteSpace(specialText) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Official counts come first. Specials fall back to the loaded count on the current detail
        /// metadata only when the official value is null and the detail metadata is for the same
        /// series, clamped to at least 0.
        /// </summary>
        private (string Seasons, string Episodes, string Specials) GetLibrarySeriesEpisodeCountParts(
            int seriesId)
        {
            var summary = _officialSeriesCounts.GetValueOrDefault(seriesId);

            var specialEpisodeCount = summary?.Specials ?? 0;
            if (summary?.Specials == null
                && _libraryDetailMetadata?.SpecialEpisodeCountLoaded == true
                && GetSeriesTmdbId(_libraryDetailMetadata) == seriesId)
            {
                specialEpisodeCount = Math.Max(0, _libraryDetailMetadata.SpecialEpisodeCount);
            }

            // A missing or negative count gives the unknown-count text. A count of 1 uses the
            // singular key, and any other count, including 0, uses the plural format.
            var seasons = summary?.Seasons is { } seasonCount && seasonCount >= 0
                ? seasonCount == 1
                    ? LocalizationService.Get("1 saison")
                    : LocalizationService.Format("{0} saisons", seasonCount)
                : LocalizationService.Get("Nombre de saisons inconnu");
            var episodes = summary?.Episodes is { } episodeCount && episodeCount >= 0
                ? episodeCount == 1
                    ? LocalizationService.Get("1 épisode")
                    : LocalizationService.Format("{0} épisodes", episodeCount)
                : LocalizationService.Get("Nombre d’épisodes inconnu");
            // A count of 1 gives the singular form, above 1 the plural form, and 0 gives null so
            // the specials label is hidden.
            var specials = specialEpisodeCount == 1 ? "1 spécial"
                : specialEpisodeCount > 1 ? $"{specialEpisodeCount} spéciaux" : null;
            return (seasons, episodes, specials);
        }

        private async Task LoadLibrarySeriesSeasonsAsync(string path, int seriesId)
        {
            // Each call claims a new generation. The language is captured before any await so
            // later steps use the same value even if the selected library changes meanwhile.
            var generation = ++_librarySeriesDetailGeneration;
            var language = _selectedMediaLibrary?.Language;

            var seasons = await GetLibrarySeriesSeasonsAsync(seriesId, language);
            var localFacts = await RunScheduled(
                () => SeriesCollectionStore.Load(seriesId), BackgroundResource.Disk,
                BackgroundWorkPriority.Visible);
            // After the awaits, results are dropped if the window is closing, a newer load has
            // started, or the detail view now shows another path (compared case-insensitively).
            if (_isClosing
                || generation != _librarySeriesDetailGeneration
                || !string.Equals(
                    _libraryDetailMediaPath,
                    path,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Season cards are set before the counts refresh. Structure recovery runs in the
            // background under diagnostic observation and is not awaited.
            SetOfficialSeasonCards(seriesId, seasons, localFacts);
            await RefreshOfficialSeriesCountsAsync(seriesId);
            ApplicationStartup.ObserveDiagnosticTask(
                RecoverVisibleSeriesStructureAsync(seriesId, language));
            // The stale check is repeated because the counts refresh awaited again.
            if (_isClosing
                || generation != _librarySeriesDetailGeneration
                || !string.Equals(
                    _libraryDetailMediaPath,
                    path,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            SetLibrarySeriesEpisodeCountLabels(seriesId, true);
            BuildLibrarySeriesSeasonCards();
            // Season posters are refreshed only with a positive series id and a configured
            // metadata service. It happens when no seasons were loaded or any season lacks a
            // usable poster file. The call is not awaited and receives this load's generation.
            if (seriesId > 0
                && _tmdbMetadataService.IsConfigured
                && (seasons.Count == 0
                    || _libraryDetailSeasons.Any(season => !season.HasSeasonPoster
                        || !IsUsableLibraryImage(season.PosterLocalPath))))
            {
                RefreshSeriesSeasonPostersAsync(path, seriesId, language, generation);
            }
        }
    }
}
