using FusePlayer.Models;

namespace FusePlayer.Services;

public sealed partial class MediaRepository
{
    /// <summary>
    /// The episodes of a season as the catalogue stores them for the local files, one per episode
    /// number in order, in the shape of an official list (no air date). A blank stored name reads
    /// "Épisode N" for a French language and "Episode N" otherwise, as the TMDB cache path does.
    /// </summary>
    internal IReadOnlyList<TmdbSeriesEpisodeMetadata> LoadSeriesEpisodes(int seriesId, int seasonNumber, string? language)
    {
        if (seriesId <= 0 || seasonNumber < 0)
            return [];
        var french = (language ?? string.Empty).StartsWith("fr", StringComparison.OrdinalIgnoreCase);
        return Load().Values
            .Where(entry => entry.SeriesTmdbId == seriesId && entry.SeasonNumber == seasonNumber && entry.EpisodeNumber is >= 0)
            .OrderBy(entry => entry.EpisodeNumber)
            .DistinctBy(entry => entry.EpisodeNumber)
            .Select(entry => new TmdbSeriesEpisodeMetadata
            {
                SeriesTmdbId = seriesId,
                SeasonNumber = seasonNumber,
                EpisodeNumber = entry.EpisodeNumber!.Value,
                TmdbId = entry.TmdbId,
                Name = string.IsNullOrWhiteSpace(entry.SecondaryText)
                    ? (french ? $"Épisode {entry.EpisodeNumber}" : $"Episode {entry.EpisodeNumber}")
                    : entry.SecondaryText,
                Overview = entry.Overview,
                AirDate = string.Empty,
                RuntimeMinutes = entry.RuntimeMinutes,
                StillLocalPath = entry.EpisodeStillLocalPath,
                LocalFilePath = entry.FilePath
            })
            .ToArray();
    }
}
