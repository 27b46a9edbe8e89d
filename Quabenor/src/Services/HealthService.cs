/*
 * Immutable record types that carry health-check data: a repository snapshot with its integrity
 * result and a changed-during-capture flag, progress entries and metadata removals.
 */
using System.Collections.Generic;
namespace FusePlayer.Services;
internal sealed record HealthProgress(
    string MediaId,
    string Path,
    long DurationMilliseconds);
/// <summary>
/// ConfirmedDeletedPaths and PersonSources default to null when omitted, so readers must treat null
/// as distinct from an empty list.
/// </summary>
internal sealed record HealthRepositorySnapshot(
    string IntegrityResult,
    bool ChangedDuringCapture,
    IReadOnlyList<HealthMediaEntity> Entities,
    IReadOnlyList<HealthMediaMetadata> Metadata,
    IReadOnlyList<HealthLibraryFile> LibraryFiles,
    IReadOnlyList<HealthBaseline> Baselines,
    IReadOnlyList<HealthPlaylist> Playlists,
    IReadOnlyList<HealthPlaylistMedia> PlaylistMedia,
    IReadOnlyList<HealthCast> Cast,
    IReadOnlyList<HealthPerson> People,
    IReadOnlyList<HealthProgress> Progress,
    IReadOnlyList<HealthMediaAlias> Aliases,
    IReadOnlyList<string>? ConfirmedDeletedPaths = null,
    IReadOnlyList<HealthPersonSource>? PersonSources = null);
/// <summary>
/// Pairs a catalogue file scope with a signature string.
/// </summary>
internal sealed record HealthMetadataRemoval(CatalogueFileScope Scope, string Signature);
