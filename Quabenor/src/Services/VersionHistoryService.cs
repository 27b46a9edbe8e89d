/*
 * Defines two records that group the results of reconciling episode files and the data used to
 * align one episode's organization.
 */
using System.Collections.Generic;

namespace FusePlayer.Services;

/// <summary>
/// Keeps the changed paths and the metadata path moves together as two read-only lists.
/// </summary>
internal sealed record EpisodeFileReconciliation(
    IReadOnlyList<string> ChangedPaths,
    IReadOnlyList<TmdbMetadataPathMove> Moves);
internal sealed record OrganizationAlignmentEpisode(
    string MediaId,
    string Path,
    string SourceIdentity,
    int SeriesId,
    RegularEpisode Target,
    OrganizationEpisodeDetails Details);
