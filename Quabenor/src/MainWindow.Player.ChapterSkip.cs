using FusePlayer.Models;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// The series that chapter-skip learning and settings belong to: the TMDB series when the
    /// file is matched to one, otherwise the library's own series group (organisation key).
    /// Null outside a library.
    /// </summary>
    private static string? ChapterSkipSeriesKey(string path, TmdbMediaMetadata? metadata, MediaLibraryData? library)
    {
        if (library is null)
        {
            return null;
        }

        int seriesId = metadata is null ? 0 : GetSeriesTmdbId(metadata);
        return seriesId > 0
            ? FormattableString.Invariant($"tmdb:{seriesId}")
            : SeriesOrganizationKey(path, metadata, library);
    }

    /// <summary>
    /// The chapter-skip series of a queued episode, from its playback context: its TMDB series,
    /// else the series group of the library that owns its file.
    /// </summary>
    private string? ResolvePlaybackChapterSkipSeries(PlaybackMediaContext? context)
    {
        if (context is null)
        {
            return null;
        }

        if (context.SeriesId is > 0)
        {
            return FormattableString.Invariant($"tmdb:{context.SeriesId.Value}");
        }

        return context.FilePath is { Length: > 0 } path && FindOwningMediaLibrary(path, null) is { } library
            ? ChapterSkipSeriesKey(path, null, library)
            : null;
    }
}
