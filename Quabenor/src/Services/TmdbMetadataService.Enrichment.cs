/*
 * Refreshes one stored media record from TMDB and optionally saves it. EnrichAsync picks a movie
 * path or a TV path (series, season or episode) from MediaType and makes one detail request with
 * credits and videos appended. It fills in overview text, with a language fallback, along with
 * crew, countries, studios, runtime, images cached to local files, cast and per-field SourceData
 * evidence flags. The record passed in is changed in place and returned. When persist is set, it
 * is merged into the repository and the metadata cache is invalidated.
 */
using FusePlayer.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FusePlayer.Services;

public sealed partial class TmdbMetadataService
{
    /// <summary>
    /// Returns the same instance it was given, after changing its fields in place; callers holding
    /// that reference see every update even when persist is false.
    /// </summary>
    public async Task<TmdbMediaMetadata> EnrichAsync(TmdbMediaMetadata existing, CancellationToken cancellationToken, string language = "tr-TR", bool persist = true)
    {
        // The using declaration keeps this scope open until the method returns, across every await
        // below.
        using var scope = BackgroundTaskScheduler.EnterElementScope(DisplayElement(existing));

        var token = _credentials.LoadToken();
        // Without a token or a positive TmdbId the record comes back untouched, with no request
        // made and nothing persisted.
        if (string.IsNullOrWhiteSpace(token) || existing.TmdbId <= 0)
        {
            return existing;
        }

        var resolvedLanguage = ResolveLanguage(language);
        // Copies the evidence map, or starts an empty one when it is null, so the writes below go
        // to a new dictionary instead of one other holders of the old reference could see.
        existing.SourceData = new Dictionary<string, SourceDataEvidence>(existing.SourceData ?? new Dictionary<string, SourceDataEvidence>());

        if (string.Equals(existing.MediaType, "movie", StringComparison.OrdinalIgnoreCase))
        {
            var movie = await GetAsync<TmdbMovieDetail>($"movie/{existing.TmdbId}?language={Uri.EscapeDataString(resolvedLanguage)}&append_to_response=credits,videos", token, cancellationToken);
            // The English lookup is passed as a delegate, so no English request is made here;
            // ResolveOverviewFallbackAsync decides whether to invoke it.
            existing.Overview = await ResolveOverviewFallbackAsync(movie.Overview, resolvedLanguage, movie.OriginalLanguage, englishOverviewLanguage => FetchEnglishOverviewAsync("movie", existing.TmdbId, englishOverviewLanguage, token, cancellationToken), cancellationToken);
            // A zero or negative value from TMDB keeps the stored value; for example Runtime 0
            // leaves RuntimeMinutes as it was, while Runtime 118 replaces it.
            existing.RuntimeMinutes = (movie.Runtime > 0) ? new int?(movie.Runtime) : existing.RuntimeMinutes;
            existing.Budget = ((movie.Budget <= 0) ? existing.Budget : new long?(movie.Budget));
            existing.Revenue = ((movie.Revenue <= 0) ? existing.Revenue : new long?(movie.Revenue));
            // Crew, countries and studios are replaced outright, not merged with earlier values.
            existing.Directors = BuildCrewNames(movie.Credits, "Director");
            existing.Writers = BuildCrewNames(movie.Credits, "Writer", "Screenplay", "Story");
            existing.Producers = BuildCrewNames(movie.Credits, "Producer", "Executive Producer", "Co-Producer");
            existing.Countries = BuildNames(movie.ProductionCountries);
            existing.Studios = BuildNames(movie.ProductionCompanies);

            // A null result leaves every collection field as it was, including
            // MovieCollectionLoaded.
            var sagaFacts = await ResolveMovieSagaFactsAsync(existing.TmdbId, movie, resolvedLanguage, token, cancellationToken);
            if (sagaFacts != null)
            {
                existing.CollectionId = sagaFacts.CollectionId;
                existing.CollectionName = sagaFacts.CollectionName;
                existing.MovieCollectionLoaded = true;
                existing.MovieReleaseDate = sagaFacts.ReleaseDate;
            }

            existing.OriginalTitle = FirstNonEmpty(movie.OriginalTitle, existing.OriginalTitle);
            // If no year can be read from the release date, the stored ReleaseYear is kept.
            existing.ReleaseYear = GetYear(FirstNonEmpty(movie.ReleaseDate))?.ToString() ?? existing.ReleaseYear;
            existing.MetadataSchemaVersion = 6;
            // An existing trailer is never replaced; TMDB's trailer is used only when none is
            // stored yet.
            existing.TrailerUrl = existing.TrailerUrl ?? FindTrailerUrl(movie.Videos);

            // The poster is downloaded again when no path is stored or the cached file fails
            // ValidCachedPortrait.
            if (string.IsNullOrWhiteSpace(existing.PosterLocalPath) || !ValidCachedPortrait(existing.PosterLocalPath))
            {
                existing.PosterLocalPath = await CacheImageAsync(movie.PosterPath, "movie", existing.TmdbId, token, cancellationToken);
            }

            if (string.IsNullOrWhiteSpace(existing.BackdropLocalPath) || !ValidCachedPortrait(existing.BackdropLocalPath))
            {
                existing.BackdropLocalPath = await CacheImageAsync(movie.BackdropPath, "backdrop-movie", existing.TmdbId, token, cancellationToken);
            }

            // These flags record what TMDB returned, not whether local caching succeeded. The
            // trailer flag reflects TMDB's videos even when an older trailer URL was kept.
            existing.SourceData["Poster"] = SourceData.Verified(!string.IsNullOrWhiteSpace(movie.PosterPath));
            existing.SourceData["Backdrop"] = SourceData.Verified(!string.IsNullOrWhiteSpace(movie.BackdropPath));
            existing.SourceData["Trailer"] = SourceData.Verified(!string.IsNullOrWhiteSpace(FindTrailerUrl(movie.Videos)));

            // Only cast entries with a positive id are counted. The cast is rebuilt only when the
            // stored list is shorter; for example, 5 stored against 12 from TMDB triggers a
            // reload, while 12 stored does not.
            var movieCastCount = (movie.Credits?.Cast ?? new List<TmdbCastEntry>()).Count((TmdbCastEntry member) => member.Id > 0);
            if (existing.Cast.Count < movieCastCount)
            {
                existing.Cast = await CacheCastImagesAsync(movie.Credits, token, cancellationToken, null);
            }

            if (movie.Credits != null)
            {
                existing.CastDataVersion = 1;
            }
        }
        else
        {
            // Episodes and seasons carry their series id separately, and TmdbId is used when
            // SeriesTmdbId is null.
            var seriesId = existing.SeriesTmdbId ?? existing.TmdbId;
            var tv = await GetAsync<TmdbTvDetail>($"tv/{seriesId}?language={Uri.EscapeDataString(resolvedLanguage)}&append_to_response=credits,aggregate_credits,videos", token, cancellationToken);
            var seriesOverview = await ResolveOverviewFallbackAsync(tv.Overview, resolvedLanguage, tv.OriginalLanguage, englishOverviewLanguage => FetchEnglishOverviewAsync("tv", seriesId, englishOverviewLanguage, token, cancellationToken), cancellationToken);

            // SeasonNumber and EpisodeNumber are nullable, and a null compares false here. An
            // episode missing either number therefore falls through to the last branch and takes
            // the series overview.
            if (string.Equals(existing.MediaType, "episode", StringComparison.OrdinalIgnoreCase) && existing.SeasonNumber >= 0 && existing.EpisodeNumber >= 0)
            {
                var episode = await GetAsync<TmdbEpisodeDetail>($"tv/{seriesId}/season/{existing.SeasonNumber.Value}/episode/{existing.EpisodeNumber.Value}?language={Uri.EscapeDataString(resolvedLanguage)}", token, cancellationToken, cache: true);
                // GetAsync may yield null for the episode, which is recorded as a false Episode
                // flag rather than thrown.
                existing.SourceData["Episode"] = SourceData.Verified(episode is not null);
                existing.SourceData["EpisodeTitle"] = SourceData.Verified(SourceData.HasDescriptiveEpisodeTitle(episode?.Name, existing.EpisodeNumber));
                if (episode is null)
                {
                    existing.SourceData["EpisodeStill"] = SourceData.Verified(false);
                    // EpisodeStillResolved is set in both branches, so a missing episode still
                    // counts as resolved.
                    existing.EpisodeStillResolved = true;
                }
                else
                {
                    existing.SourceData["EpisodeStill"] = SourceData.Verified(!string.IsNullOrWhiteSpace(episode.StillPath));
                    if (string.IsNullOrWhiteSpace(existing.EpisodeStillLocalPath) || !ValidCachedPortrait(existing.EpisodeStillLocalPath))
                    {
                        existing.EpisodeStillLocalPath = await CacheImageAsync(episode.StillPath, "episode-still", (episode.Id > 0) ? episode.Id : existing.TmdbId, token, cancellationToken);
                    }

                    existing.EpisodeStillResolved = true;
                    // Episode fallback uses the series' original language, because the episode
                    // detail does not carry its own.
                    var episodeOverview = await ResolveOverviewFallbackAsync(episode.Overview, resolvedLanguage, tv.OriginalLanguage, englishOverviewLanguage => FetchEnglishEpisodeOverviewAsync(seriesId, existing.SeasonNumber.Value, existing.EpisodeNumber.Value, englishOverviewLanguage, token, cancellationToken), cancellationToken);
                    // An empty episode overview keeps whatever Overview was already stored.
                    existing.Overview = FirstNonEmpty(episodeOverview, existing.Overview);
                }

                existing.SeriesOverview = seriesOverview;
                existing.SeriesOverviewLoaded = true;
            }
            else if (string.Equals(existing.MediaType, "season", StringComparison.OrdinalIgnoreCase) && existing.SeasonNumber >= 0)
            {
                var seasonNumber = existing.SeasonNumber.Value;
                var season = await GetAsync<TmdbTvSeasonDetail>($"tv/{seriesId}/season/{seasonNumber}?language={Uri.EscapeDataString(resolvedLanguage)}", token, cancellationToken);
                existing.Overview = await ResolveOverviewFallbackAsync(season.Overview, resolvedLanguage, tv.OriginalLanguage, englishOverviewLanguage => FetchEnglishTvSeasonOverviewAsync(seriesId, seasonNumber, englishOverviewLanguage, token, cancellationToken), cancellationToken);
                existing.SeriesOverview = seriesOverview;
                existing.SeriesOverviewLoaded = true;
            }
            else
            {
                // For a series, or any media type that is not a movie, episode or season, Overview
                // and SeriesOverview hold the same text.
                existing.Overview = seriesOverview;
                existing.SeriesOverview = existing.Overview;
                existing.SeriesOverviewLoaded = true;
            }

            if (existing.RuntimeMinutes == null)
            {
                // FirstOrDefault yields 0 when there is no positive entry, and that 0 is stored as
                // null; [0, 45, 50] gives 45.
                var episodeRunTime = tv.EpisodeRunTime.FirstOrDefault((int value) => value > 0);
                existing.RuntimeMinutes = episodeRunTime > 0 ? episodeRunTime : null;
            }

            // A null status keeps the old one, but SeriesStatusLoaded is set either way.
            existing.SeriesStatus = tv.Status ?? existing.SeriesStatus;
            existing.SeriesStatusLoaded = true;
            existing.Directors = BuildCrewNames(tv.Credits, "Director");
            existing.Writers = BuildCrewNames(tv.Credits, "Writer", "Screenplay", "Story");
            existing.Producers = BuildCrewNames(tv.Credits, "Producer", "Executive Producer", "Co-Producer");
            existing.Countries = BuildNames(tv.ProductionCountries);
            existing.Studios = BuildNames(tv.ProductionCompanies);
            // Collection fields are movie-only, so they are cleared for every TV record.
            existing.CollectionName = string.Empty;
            existing.CollectionId = null;
            existing.MovieCollectionLoaded = false;
            existing.MovieReleaseDate = string.Empty;
            existing.ReleaseYear = GetYear(FirstNonEmpty(tv.FirstAirDate))?.ToString() ?? existing.ReleaseYear;
            existing.MetadataSchemaVersion = 6;
            existing.TrailerUrl = existing.TrailerUrl ?? FindTrailerUrl(tv.Videos);
            existing.SourceData["Poster"] = SourceData.Verified(!string.IsNullOrWhiteSpace(tv.PosterPath));
            existing.SourceData["Backdrop"] = SourceData.Verified(!string.IsNullOrWhiteSpace(tv.BackdropPath));
            existing.SourceData["Trailer"] = SourceData.Verified(!string.IsNullOrWhiteSpace(FindTrailerUrl(tv.Videos)));

            // TV images are downloaded on every call, and the result is used only when the stored
            // file is missing. Here the stored file only has to exist, unlike the movie path's
            // ValidCachedPortrait check.
            var posterPath = await CacheImageAsync(tv.PosterPath, "tv", seriesId, token, cancellationToken);
            if (string.IsNullOrWhiteSpace(existing.PosterLocalPath) || !File.Exists(existing.PosterLocalPath))
            {
                existing.PosterLocalPath = posterPath;
            }

            var backdropPath = await CacheImageAsync(tv.BackdropPath, "backdrop-tv", seriesId, token, cancellationToken);
            if (string.IsNullOrWhiteSpace(existing.BackdropLocalPath) || !File.Exists(existing.BackdropLocalPath))
            {
                existing.BackdropLocalPath = backdropPath;
            }

            TmdbAggregateCredits aggregateCredits = tv.AggregateCredits;
            int aggregateCastCount = (aggregateCredits != null) ? aggregateCredits.Cast.Count((TmdbAggregateCastEntry member) => member.Id > 0) : 0;
            TmdbCredits credits = tv.Credits;
            int creditsCastCount = (credits != null) ? credits.Cast.Count((TmdbCastEntry member) => member.Id > 0) : 0;
            // Aggregate credits set the expected count when they list anyone; aggregate 40 and
            // credits 15 give 40, aggregate 0 and credits 15 give 15.
            int expectedCastCount = (aggregateCastCount > 0) ? aggregateCastCount : creditsCastCount;
            // Records below version 2 are rebuilt regardless of count, and the version is then set
            // to 2 unconditionally.
            if (existing.CastDataVersion < 2 || existing.Cast.Count < expectedCastCount)
            {
                existing.Cast = await CacheCastImagesAsync(tv.Credits, token, cancellationToken, tv.AggregateCredits);
            }

            existing.CastDataVersion = 2;
        }

        // Computed after both branches so it reflects the final Overview, including any fallback
        // or kept value.
        existing.SourceData["Synopsis"] = SourceData.Verified(!string.IsNullOrWhiteSpace(existing.Overview));
        // Checked before persisting, so a cancelled run returns nothing and writes nothing to the
        // repository.
        cancellationToken.ThrowIfCancellationRequested();
        // The cache is invalidated only when Merge reports true; with persist false the repository
        // is not touched.
        if (persist && _repository.Merge(new[] { existing }))
        {
            InvalidateMetadataCache();
        }

        return existing;
    }
}
