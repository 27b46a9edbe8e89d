/*
 * Read-only result holding string-to-string identities and a list of displaced media.
 */
namespace FusePlayer.Services;

internal sealed record RenameCatalogueValidation(
    IReadOnlyDictionary<string, string> Identities,
    IReadOnlyList<RenameDisplacedMedia> Displaced);
