/*
 * Holds the loaded library, its file list and per-file metadata and embedded playlists, all keyed
 * by file path.
 */
using FusePlayer.Models;

namespace FusePlayer.Services;

internal sealed class LibraryViewModel
{
    public MediaLibraryData? CurrentLibrary { get; set; }
    public string[] AllFiles { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Every dictionary here compares keys case-insensitively, so paths that differ only in case
    /// share one entry.
    /// </summary>
    public IReadOnlyDictionary<string, TmdbMediaMetadata> MetadataByFile { get; set; } =
        new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, TmdbMediaMetadata> FullMetadataByFile { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, CustomPlaylistData> EmbeddedPlaylists { get; } =
        new(StringComparer.OrdinalIgnoreCase);
}
