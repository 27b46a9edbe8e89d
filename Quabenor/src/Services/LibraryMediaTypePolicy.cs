using FusePlayer.Models;

namespace FusePlayer.Services;

/// <summary>
/// Kind is the answer. Origin tags which rule produced it. Mismatch flags disagreement between the
/// library type and the metadata.
/// </summary>
internal readonly record struct LibraryMediaTypeResolution(
    LibraryMediaKind Kind,
    string Origin,
    bool Mismatch);

// Centralises the policy for the existing <c>MediaLibraryData.Type</c> field.
// The stored value says what the user designated the library to contain; TMDB
// metadata, when it resolves, supplies the actual media semantics. The two are
// compared here so the rest of the player never treats a disagreement as an
// implementation fallback.
internal static class LibraryMediaTypePolicy
{
    /// <summary>
    /// Null becomes the empty string, which classifies as Other.
    /// </summary>
    internal static string Normalize(string? type) => type?.Trim().ToLowerInvariant() ?? string.Empty;

    internal static LibraryContentKinds ContentKinds(string? type) => Normalize(type) switch
    {
        "movie" or "films" or "film" or "animated-movie" or "documentary" => LibraryContentKinds.Movies,
        "anime" or "tv" or "television" or "series" or "other-series" => LibraryContentKinds.Series,
        "mixed" or "other-video" or "mixed-video" => LibraryContentKinds.Mixed,
        _ => LibraryContentKinds.Other
    };

    // We normalise only an exact, known display alias and never infer a stricter
    // Movie/Series contract from title text or folder names.
    internal static string EditorKey(string? type) => Normalize(type) switch
    {
        "film" or "films" => "movie",
        "television" => "tv",
        "series" => "other-series",
        var normalized => normalized
    };

    /// <summary>
    /// Episode and season rows count as Series. Any other or missing media type is Unknown.
    /// </summary>
    internal static LibraryMediaKind MetadataKind(TmdbMediaMetadata? metadata)
    {
        return Normalize(metadata?.MediaType) switch
        {
            "movie" => LibraryMediaKind.Movie,
            "tv" or "episode" or "season" => LibraryMediaKind.Series,
            _ => LibraryMediaKind.Unknown
        };
    }

    /// <summary>
    /// Precedence: a movie library always answers Movie, then movie metadata, then series metadata,
    /// then a series library. Anything else is Unknown.
    /// </summary>
    internal static LibraryMediaTypeResolution Resolve(
        string? libraryType,
        TmdbMediaMetadata? metadata)
    {
        var library = ContentKinds(libraryType);
        var metadataKind = MetadataKind(metadata);
        var episodeMetadataForMovieLibrary = library == LibraryContentKinds.Movies
                                             && (metadataKind == LibraryMediaKind.Series
                                                 || metadata?.SeriesTmdbId is > 0);
        if (library == LibraryContentKinds.Movies)
        {
            // A movie-library entry cannot have its series treatment inferred
            // from a TMDB episode row or a parent-series id. Keep the known
            // movie answer; only the type mismatch remains as shared state.
            return new(
                LibraryMediaKind.Movie,
                "configured-library:movie",
                episodeMetadataForMovieLibrary);
        }
        if (metadataKind == LibraryMediaKind.Movie)
        {
            // Movie metadata under a series library, or carrying a parent-series id, is kept as
            // Movie but flagged.
            var hierarchyMismatch = library == LibraryContentKinds.Series || metadata?.SeriesTmdbId is > 0;
            return new(metadataKind, "media:movie", hierarchyMismatch);
        }
        if (metadataKind == LibraryMediaKind.Series)
        {
            // Series metadata is never flagged here, including under a mixed or other library.
            return new(metadataKind, "media:tmdb-type", false);
        }
        // Mixed and other libraries without usable metadata give no type, rather than a guessed
        // one.
        if (library != LibraryContentKinds.Series)
        {
            return new(LibraryMediaKind.Unknown, "no-established-media-type", false);
        }
        return new(LibraryMediaKind.Series, "configured-library:series", false);
    }
}
