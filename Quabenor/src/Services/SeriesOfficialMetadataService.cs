namespace FusePlayer.Services;

/// <summary>
/// Rules of the official (TMDB) series data that concern the local files of a series.
/// </summary>
internal static class SeriesOfficialMetadataService
{
    /// <summary>
    /// A local file that can be an episode: one of the supported video types (audio files and
    /// anything else, such as subtitles or artwork, are not).
    /// </summary>
    internal static bool IsPlayableMediaPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        string extension = Path.GetExtension(path);
        return FileAssociationService.SupportedFileTypes.Any(type =>
            !type.IsAudio && string.Equals(type.Extension, extension, StringComparison.OrdinalIgnoreCase));
    }
}
