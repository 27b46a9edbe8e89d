/*
 * Data classes holding what is cached for a local media file, a series season and a series
 * episode, including per-key SourceDataEvidence maps. Most members are plain settable properties;
 * the logic lies in the snapshot methods and two computed, JSON-ignored poster flags on seasons.
 * CreateSynchronizationSnapshot makes a shallow copy, while the season CreateSnapshot also gives
 * the copy its own SourceData dictionary.
 */
namespace FusePlayer.Models;

public sealed class TmdbMediaMetadata
{
    public string FilePath { get; set; } = string.Empty;
    public System.DateTime FileLastWriteTimeUtc { get; set; }
    public int MetadataSchemaVersion { get; set; }
    public int TmdbId { get; set; }
    public string MediaType { get; set; } = string.Empty;
    public int? SeriesTmdbId { get; set; }
    public int? SeasonNumber { get; set; }
    public int? EpisodeNumber { get; set; }
    public int EpisodeAssociationVersion { get; set; }
    public string EpisodeAirDate { get; set; } = string.Empty;
    public int SpecialEpisodeCount { get; set; }
    public bool SpecialEpisodeCountLoaded { get; set; }
    public bool SeriesStatusLoaded { get; set; }
    public bool IsManualAssociation { get; set; }
    public TmdbMediaEditedFields UserEditedFields { get; set; }
    public string? EpisodeStillLocalPath { get; set; }
    public bool EpisodeStillResolved { get; set; }
    public int? CollectionId { get; set; }
    public bool MovieCollectionLoaded { get; set; }
    public double? TmdbRating { get; set; }
    public bool SeriesOverviewLoaded { get; set; }
    public string DisplayTitle { get; set; } = string.Empty;
    public string OriginalTitle { get; set; } = string.Empty;
    public string SeriesStatus { get; set; } = string.Empty;
    public string SortTitle { get; set; } = string.Empty;
    public string MatchedQuery { get; set; } = string.Empty;
    public string AssociationScope { get; set; } = string.Empty;
    public Dictionary<string, SourceDataEvidence> SourceData { get; set; } = new();
    public string? PosterLocalPath { get; set; }
    public string? BackdropLocalPath { get; set; }
    public string SecondaryText { get; set; } = string.Empty;
    public string ReleaseYear { get; set; } = string.Empty;
    public int? RuntimeMinutes { get; set; }
    public string ContentRating { get; set; } = string.Empty;
    /// <summary>
    /// The default instance compares country keys case-insensitively, so "fr" and "FR" are the same
    /// entry.
    /// </summary>
    public Dictionary<string, string> CertificationRatingsByCountry { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string Genres { get; set; } = string.Empty;
    public string Directors { get; set; } = string.Empty;
    public string Writers { get; set; } = string.Empty;
    public string Producers { get; set; } = string.Empty;
    public string Countries { get; set; } = string.Empty;
    public string Studios { get; set; } = string.Empty;
    public string CollectionName { get; set; } = string.Empty;
    public string MovieReleaseDate { get; set; } = string.Empty;
    public long? Budget { get; set; }
    public long? Revenue { get; set; }
    public string? TrailerUrl { get; set; }
    public string Overview { get; set; } = string.Empty;
    public string SeriesOverview { get; set; } = string.Empty;
    public List<TmdbCastMemberMetadata> Cast { get; set; } = [];
    /// <summary>
    /// A fresh instance starts at 0, below CurrentCastDataVersion.
    /// </summary>
    public int CastDataVersion { get; set; }
    /// <summary>Version 2: series cast built from credits and aggregate credits.</summary>
    public const int CurrentCastDataVersion = 2;
    /// <summary>
    /// Set at construction, so a value not assigned afterwards keeps the creation time.
    /// </summary>
    public System.DateTime MatchedUtc { get; set; } = System.DateTime.UtcNow;

    /// <summary>
    /// MemberwiseClone copies fields shallowly: SourceData, CertificationRatingsByCountry and Cast
    /// stay shared with the original, so changing their contents through the snapshot changes the
    /// original.
    /// </summary>
    public TmdbMediaMetadata CreateSynchronizationSnapshot() => (TmdbMediaMetadata)MemberwiseClone();
}

public sealed class TmdbSeriesSeasonMetadata
{
    public bool IsLocalCustomSeason { get; set; }
    public int SeriesTmdbId { get; set; }
    public int SeasonNumber { get; set; }
    public string Name { get; set; } = string.Empty;
    public string SortTitle { get; set; } = string.Empty;
    public bool HasGeneratedName { get; set; }
    public int EpisodeCount { get; set; }
    public Dictionary<string, SourceDataEvidence> SourceData { get; set; } = new();
    public string? PosterLocalPath { get; set; }
    public string Overview { get; set; } = string.Empty;
    public string AirDate { get; set; } = string.Empty;
    public bool IsUserEdited { get; set; }

    /// <summary>
    /// Null means no separate poster choice was recorded, and HasManualPoster falls back to
    /// IsUserEdited.
    /// </summary>
    public bool? IsPosterUserEdited { get; set; }

    public System.DateTime PosterSelectionUtc { get; set; }

    public SeasonPosterSource PosterSource { get; set; }
    public string? PosterRemotePath { get; set; }
    public string? SynchronizedPosterLocalPath { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasManualPoster => IsPosterUserEdited ?? IsUserEdited;

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, a manual poster alone is enough; otherwise the
    /// source must not be SeriesFallback and the path must be non-blank with a file name not
    /// starting with "tv-" in any case.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasSeasonPoster => HasManualPoster
        || PosterSource != SeasonPosterSource.SeriesFallback
        && !string.IsNullOrWhiteSpace(PosterLocalPath)
        && !System.IO.Path.GetFileName(PosterLocalPath).StartsWith("tv-", System.StringComparison.OrdinalIgnoreCase);

    public TmdbSeriesSeasonMetadata CreateSnapshot()
    {
        var snapshot = (TmdbSeriesSeasonMetadata)MemberwiseClone();
        // Evidence records are immutable, so copying the entries is enough to separate the maps; a
        // null SourceData yields an empty one.
        snapshot.SourceData = new(SourceData ?? []);
        return snapshot;
    }
}

public sealed class TmdbSeriesEpisodeMetadata
{
    /// <summary>
    /// Being internal, this is skipped by System.Text.Json's default serialization, unlike the
    /// public members.
    /// </summary>
    internal bool IsOfficialListEntry { get; set; }
    public bool IsLocalOnly { get; set; }
    public int SeriesTmdbId { get; set; }
    public int SeasonNumber { get; set; }
    public int EpisodeNumber { get; set; }
    public int TmdbId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Overview { get; set; } = string.Empty;
    public string AirDate { get; set; } = string.Empty;
    public int? RuntimeMinutes { get; set; }
    public string? StillLocalPath { get; set; }
    public string? LocalFilePath { get; set; }
}
