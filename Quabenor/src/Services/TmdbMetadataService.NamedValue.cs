/*
 * Declares a private interface, nested in TmdbMetadataService, that exposes only a read-only Name
 * string.
 */
namespace FusePlayer.Services;

public sealed partial class TmdbMetadataService
{
    private interface TmdbNamedValue
    {
        string Name { get; }
    }
}
