using FusePlayer.Models;

namespace FusePlayer;

public partial class MainWindow
{
    // state
    /// <summary>Episode lists read back from the catalogue, by OfficialEpisodeCacheKey, until an online list replaces them.</summary>
    private readonly Dictionary<string, IReadOnlyList<TmdbSeriesEpisodeMetadata>> _officialEpisodeCheckpoints = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A load is current while no later load started (same generation) and the same series and
    /// season are still shown.
    /// </summary>
    private bool IsCurrentSeriesEpisodeLoad(int seriesId, int seasonNumber, int generation)
        => !_isClosing
           && generation == _librarySeriesEpisodeGeneration
           && _librarySelectedSeasonNumber == seasonNumber
           && _librarySeriesEpisodesSeriesId == seriesId;

    /// <summary>
    /// Shows an official episode list for the selected season: it is merged with the local
    /// episodes into cards and the season's cards are rebuilt.
    /// </summary>
    private void ShowSeriesEpisodeList(IReadOnlyList<TmdbSeriesEpisodeMetadata> episodes)
    {
        if (_librarySelectedSeasonNumber is not int seasonNumber)
        {
            return;
        }

        int seriesId = _librarySeriesEpisodesSeriesId;
        _libraryDetailEpisodesBySeason[seasonNumber] = BuildOfficialEpisodeCards(seriesId, seasonNumber, episodes);
        BuildLibrarySeriesEpisodeCards(seriesId, seasonNumber);
    }
}
