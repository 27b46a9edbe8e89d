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
}

internal sealed class SeriesCollectionFacts
{
    /// <summary>
    /// Defaults to 2 for new instances. On JSON deserialization, a value present in the input
    /// overrides it, and an absent one leaves 2.
    /// </summary>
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
    /// <summary>
    /// These are nullable so that "not reported" stays distinct from a reported count of zero.
    /// </summary>
    public int? ReportedSeasonCount { get; set; }
    public int? ReportedEpisodeCount { get; set; }
    public List<CollectionSeasonDefinition> ReportedSeasons { get; set; }
    public CollectionSeasonFacts SpecialSeason { get; set; }
}

/// <summary>
/// The array arguments default to null rather than empty, so readers must null-check them before
/// enumerating.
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
