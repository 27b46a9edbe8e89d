/*
 * Holds what is known about one series' seasons and episodes, plus the summary computed from it.
 * SeriesCollectionFacts is filled in two steps: ApplySeriesIdentity stores the season definitions
 * from a series detail response, then ApplySeason records each season's episodes as
 * CollectionSeasonFacts. That order matters, because ApplySeason checks the incoming episodes
 * against Definitions and stamps each season with the current SeriesId. SourceSnapshotMatches lets
 * a caller compare a new detail response with the last one applied. SeriesCollectionResult carries
 * the owned, expected and missing counts, along with optional season and episode lists.
 */
using System.Text.Json;

namespace FusePlayer.Services;

internal sealed record RegularEpisode(int Season, int Episode, int TmdbId = 0);

internal sealed record CollectionEpisode(int Number, string AirDate, int TmdbId = 0);
internal sealed record CollectionSeasonDefinition(int Number, int EpisodeCount, string AirDate);

internal sealed class CollectionSeasonFacts
{
    public DateTime ObservedUtc { get; set; }
    public int SourceSeriesId { get; set; }
    public int RemoteSeasonId { get; set; }
    public bool CompleteResponse { get; set; }
    public List<CollectionEpisode> Episodes { get; set; } = new();
    public string Name { get; set; }
    public string AirDate { get; set; }
    public string PosterPath { get; set; }
    public string SourceETag { get; set; }
    public string SourceSnapshot { get; set; }
}

internal sealed class SeriesCollectionFacts
{
    public int Version { get; set; } = 2;
    public int SeriesId { get; set; }
    public string DefinitionSource { get; set; } = "Unknown";
    public DateTime DefinitionObservedUtc { get; set; }
    public bool DefinitionsComplete { get; set; }
    public SeriesOfficialCountSummary LastKnownCounts { get; set; }
    public List<CollectionSeasonDefinition> Definitions { get; set; } = new();
    public Dictionary<int, CollectionSeasonFacts> Seasons { get; set; } = new();
    public DateTime NextStructureRetryUtc { get; set; }
    public int StructureRefreshFailures { get; set; }
    public string StructureRefreshReason { get; set; }
    public int? ReportedSeasonCount { get; set; }
    public int? ReportedEpisodeCount { get; set; }
    public List<CollectionSeasonDefinition> ReportedSeasons { get; set; }
    public CollectionSeasonFacts SpecialSeason { get; set; }
    public string SeriesName { get; set; }
    public string OriginalName { get; set; }
    public string Status { get; set; }
    public string AirDate { get; set; }
    public string StillPath { get; set; }
    public bool HasContentRating { get; set; }
    /// <summary>The HTTP ETag and the season and rating lists of the series detail last applied.</summary>
    public string SourceETag { get; set; }
    public string SourceSnapshot { get; set; }
    public string SourceCertifications { get; set; }

    /// <summary>
    /// Both values are compared ordinally, and two nulls compare equal, so an object never given a
    /// snapshot matches a call that passes null for both.
    /// </summary>
    internal bool SourceSnapshotMatches(string snapshot, string certifications) =>
        string.Equals(SourceSnapshot, snapshot, StringComparison.Ordinal)
        && string.Equals(SourceCertifications, certifications, StringComparison.Ordinal);

    /// <summary>
    /// Takes the series detail as the definition source. Observed seasons whose definition
    /// changed or disappeared are dropped before the definitions are replaced.
    /// </summary>
    internal void ApplySeriesIdentity(int seriesId, string name, string originalName, string status, string airDate,
        string stillPath, int seasonCount, int episodeCount, string etag, List<CollectionSeasonDefinition> definitions,
        List<CollectionSeasonDefinition> reported, bool hasContentRating, string snapshot, string certifications)
    {
        // Records compare by value, so a season is dropped when its Number, EpisodeCount or
        // AirDate changed, or when it is defined on only one side, since FirstOrDefault yields
        // null for a missing season. For example, season 2 defined with 10 episodes and now with
        // 12 is removed, while a season absent from both lists is kept. ToArray copies the keys
        // first so that removing entries does not disturb the enumeration. SpecialSeason lives
        // outside Seasons and is not pruned here.
        foreach (int number in Seasons.Keys.Where(number => Definitions.FirstOrDefault(item => item.Number == number)
            != definitions.FirstOrDefault(item => item.Number == number)).ToArray())
            Seasons.Remove(number);
        SeriesId = seriesId;
        // Null text fields become empty strings, while the ETag, snapshot and certifications are
        // stored as given.
        SeriesName = name ?? string.Empty;
        OriginalName = originalName ?? string.Empty;
        Status = status ?? string.Empty;
        AirDate = airDate ?? string.Empty;
        StillPath = stillPath ?? string.Empty;
        HasContentRating = hasContentRating;
        Definitions = definitions;
        ReportedSeasons = reported;
        ReportedSeasonCount = seasonCount;
        ReportedEpisodeCount = episodeCount;
        DefinitionObservedUtc = DateTime.UtcNow;
        DefinitionsComplete = true;
        DefinitionSource = "TMDBSeriesDetail";
        SourceETag = etag;
        SourceSnapshot = snapshot;
        SourceCertifications = certifications;
    }

    /// <summary>
    /// Records one season's episodes; season 0 is kept apart as the specials. An empty list that
    /// contradicts a definition with episodes is refused, so it cannot erase known episodes.
    /// </summary>
    internal void ApplySeason(int number, string name, string airDate, string posterPath, List<CollectionEpisode> episodes,
        int remoteSeasonId, string etag, string snapshot)
    {
        // An empty list is still accepted when the season has no definition or its definition
        // lists zero episodes.
        if (episodes.Count == 0 && Definitions.Any(item => item.Number == number && item.EpisodeCount > 0))
            throw new JsonException("MetadataParseFailure: empty season detail contradicts known episodes; previous structure retained.");
        var season = new CollectionSeasonFacts
        {
            ObservedUtc = DateTime.UtcNow,
            SourceSeriesId = SeriesId,
            RemoteSeasonId = remoteSeasonId,
            CompleteResponse = true,
            Episodes = episodes,
            Name = name ?? string.Empty,
            AirDate = airDate ?? string.Empty,
            PosterPath = posterPath ?? string.Empty,
            SourceETag = etag,
            SourceSnapshot = snapshot
        };
        // Season 0 replaces SpecialSeason, and any other number replaces that key in Seasons, so a
        // repeat call for the same season overwrites its earlier facts.
        if (number == 0) SpecialSeason = season; else Seasons[number] = season;
    }
}

/// <summary>
/// The arrays and the completeness flag are optional; when they are omitted, the arrays stay null
/// and ExpectedEpisodeSetComplete is false.
/// </summary>
internal sealed record SeriesCollectionResult(
    SeriesCollectionState State,
    int Owned,
    int Expected,
    int Missing,
    string Reason,
    int[] KnownRegularSeasons = null,
    int[] OwnedRegularSeasons = null,
    int[] MissingSeasons = null,
    RegularEpisode[] MissingEpisodes = null,
    bool ExpectedEpisodeSetComplete = false);
