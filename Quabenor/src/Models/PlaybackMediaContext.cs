namespace FusePlayer.Models;

/// <summary>
/// Resolution de lecture d'un chemin de fichier : metadonnees SQL
/// (<c>media_files</c> + <c>metadata_catalog</c>) pour l'affichage serie/saison/episode.
/// </summary>
public sealed record PlaybackMediaContext(
    string? MediaId,
    int? SeriesId,
    string? SeriesTitle,
    int? SeasonNumber,
    int? EpisodeNumber,
    string? EpisodeTitle,
    string? DisplayTitle,
    string? FilePath,
    string? TitleSource,
    bool LocalLookupSucceeded = true)
{
    public bool IsEpisode => EpisodeNumber is >= 0;

    /// <summary>Chemin du fichier video canonique de l'oeuvre quand la ligne est un film (a defaut, le chemin du fichier lui-meme).</summary>
    public string? MovieMetadataPath { get; init; }

    public string? MovieWorkId { get; init; }

    public bool HasCatalogMovieTitle =>
        MovieMetadataPath is not null &&
        TitleSource is "sql.movie.canonical_title" or "sql.movie.display_title";
}
