/*
 * Immutable records pairing a media string with labelled detail values.
 */
namespace FusePlayer;

internal sealed record MediaDeletionField(string Label, string Value);

internal sealed record MediaDeletionPreview(
    string Media,
    IReadOnlyList<MediaDeletionField> Details);
