/*
 * Carries the genre filter chosen for one library and tests media genre lists against it.
 */
namespace FusePlayer.Services;

internal sealed record LibraryGenreViewState(string LibraryId, string Genre)
{
    internal static string? FromNavigation(LibraryNavigationState state)
    {
        // A local genre wins; FilterValue counts only when sorting by Genre, and the all-genres
        // labels mean no filter.
        var genre = state.LocalGenre ?? (state.Sort == "Genre" ? state.FilterValue : null);
        return !string.IsNullOrWhiteSpace(genre) &&
               !genre.Equals("Tous les genres", StringComparison.OrdinalIgnoreCase) &&
               !genre.Equals("All genres", StringComparison.OrdinalIgnoreCase)
            ? genre.Trim()
            : null;
    }

    /// <summary>
    /// Returns Genre only when libraryId matches, ignoring case.
    /// </summary>
    internal string? ForLibrary(string libraryId)
        => string.Equals(LibraryId, libraryId, StringComparison.OrdinalIgnoreCase)
            ? Genre
            : null;

    /// <summary>
    /// An empty genre matches everything; otherwise one comma-separated entry must match, so
    /// "Drama, Comedy" matches "comedy". Null metadata never matches.
    /// </summary>
    internal static bool Matches(string? metadataGenres, string? genre)
    {
        if (string.IsNullOrWhiteSpace(genre)) return true;
        return metadataGenres?
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Contains(genre, StringComparer.CurrentCultureIgnoreCase) == true;
    }
}
