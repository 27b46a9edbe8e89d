namespace FusePlayer.Services;

/// <summary>
/// Movie is 0, so an unset preset reads as Movie.
/// </summary>
internal enum MediaRenamePreset
{
    Movie = 0,
    Series = 1,
    AnimeSeasons = 2,
    AnimeAbsolute = 3,
    Custom = 4,
    /// <summary>
    /// Video folders renamed as folders; their names follow the movie template.
    /// </summary>
    VideoFolder = 5
}
