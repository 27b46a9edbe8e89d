using System;
using System.Threading.Tasks;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Edits a season card's name, sort title, overview and poster with the media edit dialog
    /// (TMDB season images offered unless the season is a local one). The season is stored as
    /// edited by the user and the series seasons are shown again.
    /// </summary>
    private async void OpenLibrarySeasonEdit(TmdbSeriesSeasonMetadata season)
    {
        var library = _selectedMediaLibrary;
        string? detailPath = _libraryDetailMediaPath;
        string language = library?.Language ?? string.Empty;
        string location = ResolveSeasonRepresentedLocation(season.SeriesTmdbId, season.SeasonNumber);
        var metadata = new TmdbMediaMetadata
        {
            FilePath = location,
            MediaType = "season",
            SeriesTmdbId = season.SeriesTmdbId,
            SeasonNumber = season.SeasonNumber,
            DisplayTitle = season.Name,
            SortTitle = season.SortTitle,
            Overview = season.Overview,
            ReleaseYear = season.AirDate.Length >= 4 ? season.AirDate[..4] : string.Empty,
            PosterLocalPath = season.PosterLocalPath
        };
        var dialog = new LibraryMediaEditDialog(metadata, location, library?.Name, _tmdbMetadataService, location,
            season.SeasonNumber, !season.IsLocalCustomSeason && season.SeriesTmdbId > 0);
        dialog.Loaded += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
        if (ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this)) != true || dialog.Result is not { } result) return;
        bool posterChanged = !string.Equals(result.PosterPath, season.PosterLocalPath, StringComparison.OrdinalIgnoreCase);
        season.Name = result.DisplayTitle;
        season.SortTitle = result.SortTitle;
        season.Overview = result.Overview;
        season.HasGeneratedName = false;
        season.IsUserEdited = true;
        if (posterChanged)
        {
            season.PosterLocalPath = result.PosterPath;
            season.IsPosterUserEdited = true;
            season.PosterSelectionUtc = DateTime.UtcNow;
        }
        try
        {
            await RunScheduled(() =>
            {
                _mediaRepository.SaveSeriesSeasons(season.SeriesTmdbId, language, [season]);
                return true;
            }, BackgroundResource.Sql, BackgroundWorkPriority.Interaction);
        }
        catch (Exception ex)
        {
            ShowToast(LocalizationService.Get("Impossible d’enregistrer la saison.") + " " + ex.Message);
            return;
        }
        // The cached list is dropped so the cards are read back from what was stored.
        _librarySeriesSeasonCache.Remove($"{season.SeriesTmdbId}:{language.Trim().ToLowerInvariant()}");
        if (!_isClosing && !string.IsNullOrWhiteSpace(detailPath) && string.Equals(detailPath, _libraryDetailMediaPath, StringComparison.OrdinalIgnoreCase))
            await LoadLibrarySeriesSeasonsAsync(detailPath, season.SeriesTmdbId);
    }
}
