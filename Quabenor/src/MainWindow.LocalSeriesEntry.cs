using FusePlayer.Models;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// One local file of a series as the library shows it: its local season and episode (Adapted
    /// when they differ from TMDB's), its season name (CustomSeason for a local folder season) and
    /// the record shown, which may carry a presentation title.
    /// </summary>
    internal sealed record LocalSeriesEntry(
        string Path,
        TmdbMediaMetadata Metadata,
        int SeasonNumber,
        int EpisodeNumber,
        string SeasonName,
        bool CustomSeason,
        bool Adapted)
    {
        public TmdbMediaMetadata? PresentationMetadata { get; init; }
        public TmdbMediaMetadata DisplayMetadata => PresentationMetadata ?? Metadata;
    }
}
