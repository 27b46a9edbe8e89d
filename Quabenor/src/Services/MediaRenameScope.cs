namespace FusePlayer.Services;

/// <summary>
/// File is 0, so an unset scope reads as File.
/// </summary>
internal enum MediaRenameScope
{
    File = 0,
    Episode = 1,
    Season = 2,
    Series = 3,
    Movie = 4,
    /// <summary>The app names a movie entry's scope this way too.</summary>
    Media = Movie
}
