/*
 * Turns TMDB responses into app metadata: a person's combined movie and TV credits, the other
 * movies in a film's collection, and a series' season list. Both async loaders first read the
 * stored token and return an empty list when it is blank or the id is not positive. They then
 * fetch details through GetAsync, cache posters through CacheImageAsync, and pick titles and years
 * with FirstNonEmpty and GetYear. The related-media loader turns HTTP and JSON errors into an
 * empty result, while the season loader does not catch them. DisplayElement separately maps media
 * metadata to a background-task element.
 */
using System.Buffers;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using FusePlayer.Models;

namespace FusePlayer.Services;

public sealed partial class TmdbMetadataService
{
    /// <summary>
    /// Merges cast and crew into one list and keeps only movie or tv entries with a positive id. It
    /// groups them by id and lowercased media type, so a person who acted in and directed movie 42
    /// gets one entry with two roles: Acting/Acting and, say, Directing/Director. Title and Year
    /// come from the first group member that has them. Roles are deduplicated case-insensitively on
    /// department, job, character and episode count. Entries whose title stays blank are dropped.
    /// </summary>
    private static List<TmdbPersonCreditMetadata> BuildPersonCredits(TmdbCombinedCredits combinedCredits)
    {
        // A null credits object or null Cast/Crew list counts as empty. Cast entries are always
        // labelled Acting, whatever department they carry.
        return (combinedCredits?.Cast ?? new List<TmdbPersonCredit>())
            .Select(credit => (credit, acting: true, department: "Acting"))
            .Concat((combinedCredits?.Crew ?? new List<TmdbPersonCredit>()).Select(credit => (credit, acting: false, department: credit.Department ?? string.Empty)))
            .Where(entry => entry.credit.Id > 0 && (
                string.Equals(entry.credit.MediaType, "movie", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entry.credit.MediaType, "tv", StringComparison.OrdinalIgnoreCase)))
            .GroupBy(entry => new { entry.credit.Id, MediaType = entry.credit.MediaType.ToLowerInvariant() })
            .Select(group => new TmdbPersonCreditMetadata
            {
                TmdbId = group.Key.Id,
                MediaType = group.Key.MediaType,
                Title = group.Select(entry => FirstNonEmpty(entry.credit.Title, entry.credit.Name, entry.credit.OriginalTitle, entry.credit.OriginalName)).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty,
                Year = group.Select(entry => GetYear(FirstNonEmpty(entry.credit.ReleaseDate, entry.credit.FirstAirDate))).FirstOrDefault(value => value.HasValue),
                Roles = group.Select(entry => new TmdbPersonCreditRoleMetadata
                    {
                        Department = entry.acting ? "Acting" : entry.department.Trim(),
                        Job = entry.acting ? "Acting" : FirstNonEmpty(entry.credit.Job, entry.department),
                        Character = entry.acting ? entry.credit.Character?.Trim() ?? string.Empty : string.Empty,
                        EpisodeCount = entry.acting ? entry.credit.EpisodeCount : null
                    })
                    .DistinctBy(role => string.Join('|', role.Department, role.Job, role.Character, $"{role.EpisodeCount}"), StringComparer.OrdinalIgnoreCase)
                    .ToList()
            })
            .Where(credit => !string.IsNullOrWhiteSpace(credit.Title))
            .ToList();
    }

    /// <summary>
    /// Returns the other movies of the same collection as the given movie, at most 20, ordered by
    /// popularity.
    /// </summary>
    public async Task<IReadOnlyList<TmdbRelatedMediaMetadata>> LoadRelatedMediaAsync(
        int tmdbId,
        string mediaType,
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        string? token = _credentials.LoadToken();
        if (string.IsNullOrWhiteSpace(token) || tmdbId <= 0)
            return [];

        // Only movies belong to collections here, so tv and any other media type yield an empty
        // list.
        if (!string.Equals(mediaType, "movie", StringComparison.OrdinalIgnoreCase))
            return [];

        string resolvedLanguage = ResolveLanguage(language);
        TmdbMovieDetail detail;
        try
        {
            detail = await GetAsync<TmdbMovieDetail>($"movie/{tmdbId}?language={Uri.EscapeDataString(resolvedLanguage)}", token, cancellationToken, false);
        }
        catch (HttpRequestException)
        {
            return [];
        }
        catch (JsonException)
        {
            return [];
        }

        // A movie with no collection, or with a non-positive collection id, has no related media.
        int collectionId = detail.BelongsToCollection?.Id ?? 0;
        if (collectionId <= 0)
            return [];

        TmdbCollectionDetail collectionDetail;
        try
        {
            // Collection details go through a caching helper, and a failed request or unreadable
            // JSON yields an empty list, as with the movie lookup.
            collectionDetail = await GetCachedMovieCollectionAsync(collectionId, resolvedLanguage, token, cancellationToken);
        }
        catch (HttpRequestException)
        {
            return [];
        }
        catch (JsonException)
        {
            return [];
        }

        // Drops the requested movie itself and invalid ids. Repeated ids collapse to their most
        // popular copy before the final popularity sort and the cap of 20.
        TmdbMediaListEntry[] parts = (collectionDetail.Parts ?? [])
            .Where(entry => entry.Id > 0 && entry.Id != tmdbId)
            .GroupBy(entry => entry.Id)
            .Select(group => group.OrderByDescending(entry => entry.Popularity).First())
            .OrderByDescending(entry => entry.Popularity)
            .Take(20)
            .ToArray();

        if (parts.Length == 0)
            return [];

        var result = new List<TmdbRelatedMediaMetadata>(parts.Length);
        foreach (TmdbMediaListEntry entry in parts)
        {
            // Checked before each poster download, so a long list stops between images rather than
            // after all of them.
            cancellationToken.ThrowIfCancellationRequested();
            string? posterLocalPath = await CacheImageAsync(entry.PosterPath, "movie", entry.Id, token, cancellationToken);
            result.Add(new TmdbRelatedMediaMetadata
            {
                TmdbId = entry.Id,
                MediaType = "movie",
                Title = FirstNonEmpty(entry.Title, entry.Name, entry.OriginalTitle, entry.OriginalName),
                Year = GetYear(FirstNonEmpty(entry.ReleaseDate, entry.FirstAirDate))?.ToString() ?? string.Empty,
                Popularity = entry.Popularity,
                PosterLocalPath = posterLocalPath
            });
        }

        return result;
    }

    /// <summary>
    /// The identity falls back from identity to the metadata file path, then path, then empty. The
    /// displayed path instead prefers the explicit path over the metadata file path.
    /// </summary>
    internal static BackgroundTaskElement DisplayElement(TmdbMediaMetadata? metadata, string? path = null, string? identity = null)
        => BackgroundTaskElementResolver.Media(
            identity ?? metadata?.FilePath ?? path ?? string.Empty,
            metadata?.DisplayTitle,
            path ?? metadata?.FilePath,
            metadata?.SeasonNumber,
            metadata?.EpisodeNumber,
            metadata?.SecondaryText);

    /// <summary>
    /// Returns seasons in ascending number, with negative numbers dropped. Season 0's episode count
    /// is replaced by the separately loaded specials count when one exists. A specials season is
    /// appended when that count is positive but TMDB listed no season 0.
    /// </summary>
    public async Task<IReadOnlyList<TmdbSeriesSeasonMetadata>> LoadSeriesSeasonsAsync(int seriesId, string? language = null, CancellationToken cancellationToken = default)
    {
        string? token = _credentials.LoadToken();
        if (string.IsNullOrWhiteSpace(token) || seriesId <= 0)
            return [];

        string resolvedLanguage = ResolveLanguage(language);
        TmdbTvDetail detail = await GetAsync<TmdbTvDetail>($"tv/{seriesId}?language={Uri.EscapeDataString(resolvedLanguage)}&append_to_response=seasons", token, cancellationToken, false);
        TmdbSeasonSummary[] seasons = (detail.Seasons ?? [])
            .Where(season => season.SeasonNumber >= 0)
            .OrderBy(season => season.SeasonNumber)
            .ToArray();
        // Loaded once for the series and used both to override season 0's count and to decide
        // whether to synthesise season 0.
        int? verifiedSpecialEpisodeCount = await LoadSpecialEpisodeCountAsync(seriesId, resolvedLanguage, token, cancellationToken);

        var result = new List<TmdbSeriesSeasonMetadata>(seasons.Length + 1);
        foreach (TmdbSeasonSummary season in seasons)
        {
            // Seasons without a positive id get a derived key for poster caching; for series 1234,
            // season 2 this gives 1234002.
            int synchronizationId = season.Id > 0 ? season.Id : seriesId * 1000 + season.SeasonNumber;
            string? posterLocalPath = await CacheImageAsync(season.PosterPath, "season", synchronizationId, token, cancellationToken, true);
            // The generated name is used for Name and SortTitle only when TMDB's name is blank,
            // and HasGeneratedName records that case.
            string generatedName = GeneratedSeasonName(season.SeasonNumber, resolvedLanguage);
            // The poster evidence is verified according to whether TMDB supplied a poster path. It
            // is marked as a failed synchronization when a path existed but caching returned no
            // local file.
            result.Add(new TmdbSeriesSeasonMetadata
            {
                SeriesTmdbId = seriesId,
                SeasonNumber = season.SeasonNumber,
                Name = FirstNonEmpty(season.Name, generatedName),
                SortTitle = FirstNonEmpty(season.Name, generatedName),
                HasGeneratedName = string.IsNullOrWhiteSpace(season.Name),
                Overview = season.Overview ?? string.Empty,
                AirDate = season.AirDate ?? string.Empty,
                EpisodeCount = season.SeasonNumber == 0 && verifiedSpecialEpisodeCount.HasValue ? verifiedSpecialEpisodeCount.Value : season.EpisodeCount,
                PosterLocalPath = posterLocalPath,
                SynchronizedPosterLocalPath = posterLocalPath,
                PosterRemotePath = season.PosterPath,
                PosterSource = SeasonPosterSource.SeasonMetadata,
                IsPosterUserEdited = false,
                SourceData = new Dictionary<string, SourceDataEvidence>
                {
                    ["Poster"] = SourceData.Verified(!string.IsNullOrWhiteSpace(season.PosterPath)) with { SynchronizationFailed = !string.IsNullOrWhiteSpace(season.PosterPath) && posterLocalPath is null }
                }
            });
        }

        // Added after the loop, so the synthesised season 0 ends up last rather than in number
        // order. It carries no poster, overview or air date.
        if (verifiedSpecialEpisodeCount is > 0 && result.All(season => season.SeasonNumber != 0))
        {
            result.Add(new TmdbSeriesSeasonMetadata
            {
                SeriesTmdbId = seriesId,
                SeasonNumber = 0,
                Name = GeneratedSeasonName(0, resolvedLanguage),
                SortTitle = GeneratedSeasonName(0, resolvedLanguage),
                HasGeneratedName = true,
                EpisodeCount = verifiedSpecialEpisodeCount.Value
            });
        }

        return result;
    }
}
