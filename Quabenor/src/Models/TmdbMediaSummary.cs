namespace FusePlayer.Models;

/// <summary>
/// The title and year TMDB gives for one movie or series id, read for a person's credits.
/// </summary>
public sealed record TmdbMediaSummary(int TmdbId, string MediaType, string Title, string Year);
