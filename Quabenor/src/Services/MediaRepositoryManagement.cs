/*
 * Declares immutable records: a duplicate group's decision keyed by group key and signature, and
 * rows of media entities, metadata and library files, each carrying a path.
 */
namespace FusePlayer.Services;

internal sealed record DuplicateDecision(string GroupKey, string Signature, string Decision);

internal sealed record HealthMediaEntity(string MediaId, string Path);

internal sealed record HealthMediaMetadata(
    string Path,
    string Title,
    string ReleaseYear,
    string MediaType,
    int TmdbId,
    int? SeriesTmdbId,
    int? SeasonNumber,
    int? EpisodeNumber,
    string PosterPath,
    string BackdropPath,
    string Payload);

internal sealed record HealthLibraryFile(string LibraryKey, string Path);
