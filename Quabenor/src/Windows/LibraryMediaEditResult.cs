/*
 * Immutable record of edited library media fields; the poster and backdrop paths may be null.
 */
namespace FusePlayer.Windows;

public sealed record LibraryMediaEditResult(
    string DisplayTitle,
    string SortTitle,
    string Overview,
    string ReleaseYear,
    string ContentRating,
    string? PosterPath,
    string? BackdropPath);
