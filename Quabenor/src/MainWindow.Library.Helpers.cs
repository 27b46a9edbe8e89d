using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    private const string TmdbSiteBaseUrl = "https://www.themoviedb.org/";

    /// <summary>
    /// A movie opens its movie page; a series or one of its episodes opens the series page. No
    /// TMDB id gives no link.
    /// </summary>
    private static string? BuildTmdbPageUrl(TmdbMediaMetadata metadata)
    {
        var seriesId = metadata.SeriesTmdbId is > 0
            ? metadata.SeriesTmdbId.Value
            : string.Equals(metadata.MediaType, "tv", StringComparison.OrdinalIgnoreCase) ? metadata.TmdbId : 0;
        if (seriesId > 0)
            return TmdbSiteBaseUrl + "tv/" + seriesId.ToString(CultureInfo.InvariantCulture);
        return metadata.TmdbId > 0
            ? TmdbSiteBaseUrl + "movie/" + metadata.TmdbId.ToString(CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>In an ordinary series the TMDB action of an episode is the series page.</summary>
    private static string? BuildTmdbPageUrl(TmdbSeriesEpisodeMetadata episode) =>
        episode.SeriesTmdbId > 0
            ? TmdbSiteBaseUrl + "tv/" + episode.SeriesTmdbId.ToString(CultureInfo.InvariantCulture)
            : null;

    private static string? BuildTmdbPageUrl(TmdbSeriesSeasonMetadata season) =>
        season.SeriesTmdbId > 0 && season.SeasonNumber >= 0
            ? string.Create(CultureInfo.InvariantCulture, $"{TmdbSiteBaseUrl}tv/{season.SeriesTmdbId}/season/{season.SeasonNumber}")
            : null;

    private static string? BuildTmdbEpisodePageUrl(int seriesId, int seasonNumber, int episodeNumber) =>
        seriesId > 0 && seasonNumber >= 0 && episodeNumber > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{TmdbSiteBaseUrl}tv/{seriesId}/season/{seasonNumber}/episode/{episodeNumber}")
            : null;

    /// <summary>One item per visible series status key; the key is the Tag, its label the content.</summary>
    private static List<ComboBoxItem> CreateLibrarySeriesStatusFilterItems(IEnumerable<string> visibleKeys) =>
        visibleKeys.Select(key => new ComboBoxItem { Tag = key, Content = LocalizationService.Get(key) }).ToList();

    /// <summary>Selects the item whose Tag is the key; no match clears the selection.</summary>
    private static void SelectSortOption(ComboBox? comboBox, string? key)
    {
        if (comboBox == null)
            return;
        comboBox.SelectedItem = comboBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag as string, key, StringComparison.Ordinal));
    }

    /// <summary>
    /// Auxiliary dialogs are owned by the main window, kept above the video and listed in
    /// _auxiliaryDialogs while open.
    /// </summary>
    private void ShowAuxiliaryDialog(Window dialog, bool modal = false)
    {
        if (!_auxiliaryDialogs.Contains(dialog))
            _auxiliaryDialogs.Add(dialog);
        dialog.Closed += (_, _) => _auxiliaryDialogs.Remove(dialog);
        dialog.Loaded += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
        dialog.Activated += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
        if (modal)
        {
            ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this));
            return;
        }
        SecondaryWindowService.Show(dialog, this);
    }
}
