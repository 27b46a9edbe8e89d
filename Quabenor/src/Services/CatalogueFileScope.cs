/*
 * Immutable records naming a set of media files, each with an optional new path and expected
 * fingerprint, plus related playlist, work, library and media ids.
 */
namespace FusePlayer.Services;

internal sealed record CatalogueFileTarget(
    string MediaId,
    string Path,
    string NewPath = "",
    MediaFileFingerprint ExpectedFingerprint = null);

internal sealed record CatalogueFileScope(
    CatalogueFileTarget[] Targets,
    string[] PlaylistIds,
    string[] WorkIds,
    string[] LibraryKeys,
    string[] ExtraMediaIds,
    string[] RelationMediaIds = null);
