/*
 * Declares two immutable records: one ties a path to a series episode, the other pairs old and new
 * paths.
 */
namespace FusePlayer.Services;

/// <summary>
/// Record equality compares all six fields.
/// </summary>
internal sealed record OrganizationSyncTarget(
    string Path,
    string SourceIdentity,
    int SeriesId,
    int Season,
    int Episode,
    int ExpectedEpisodeId);

/// <summary>
/// AssociationScope is null when omitted.
/// </summary>
public sealed record TmdbMetadataPathMove(
    string OldPath,
    string NewPath,
    string? AssociationScope = null);
