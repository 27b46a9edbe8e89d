/*
 * Holds mutable state for a media detail view, including the current path and metadata, season and
 * person data, and two path-keyed collections.
 */
using FusePlayer.Models;

namespace FusePlayer.Services;

internal sealed class MediaDetailViewModel
{
    public string? CurrentPath { get; set; }
    public TmdbMediaMetadata? CurrentMetadata { get; set; }
    public int? SelectedSeasonNumber { get; set; }
    public bool EpisodesPageVisible { get; set; }
    public int EpisodesSeriesId { get; set; }
    public int PersonTmdbId { get; set; }
    /// <summary>
    /// List properties start as empty arrays, so readers see zero items instead of null until one
    /// is assigned.
    /// </summary>
    public IReadOnlyList<TmdbSeriesSeasonMetadata> Seasons { get; set; } = Array.Empty<TmdbSeriesSeasonMetadata>();
    public IReadOnlyList<TmdbSeriesSeasonMetadata> TotalSeasons { get; set; } = Array.Empty<TmdbSeriesSeasonMetadata>();
    public IReadOnlyList<TmdbKnownForMetadata> PersonKnownFor { get; set; } = Array.Empty<TmdbKnownForMetadata>();
    public IReadOnlyList<TmdbPersonCreditMetadata> PersonCredits { get; set; } = Array.Empty<TmdbPersonCreditMetadata>();
    /// <summary>
    /// Keys compare ordinally ignoring case, so paths that differ only in letter case share one
    /// entry.
    /// </summary>
    public Dictionary<string, TmdbMediaMetadata> StableMetadataByPath { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> MetadataHydrationPaths { get; } = new(StringComparer.OrdinalIgnoreCase);
}
