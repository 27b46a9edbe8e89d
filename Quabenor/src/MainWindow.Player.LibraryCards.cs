using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Adds the "seen" badge to a card: a small tagged pill at the top right, so refreshes can
    /// find and remove it ("LibraryViewedBadge").
    /// </summary>
    private static void AddLibraryViewedBadge(Panel host, string text)
    {
        var badge = new Grid
        {
            Tag = "LibraryViewedBadge",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 8, 8, 0),
            IsHitTestVisible = false
        };
        badge.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 2, 8, 2),
            Background = ThemeService.Brush("IconAccentBrush"),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White
            }
        });
        if (host is Grid grid)
        {
            Grid.SetRowSpan(badge, Math.Max(1, grid.RowDefinitions.Count));
            Grid.SetColumnSpan(badge, Math.Max(1, grid.ColumnDefinitions.Count));
        }
        Panel.SetZIndex(badge, 10);
        host.Children.Add(badge);
    }

    /// <summary>
    /// The poster file to draw for a season: the freshest copy of the season in the language's
    /// season list, its chosen poster first, then its synchronised one, then the poster the
    /// given season carries. Null when none of them is on disk.
    /// </summary>
    private string? ResolveLibrarySeasonPosterPath(TmdbSeriesSeasonMetadata season, string? language = null)
    {
        var current = _librarySeriesSeasonCache
                          .GetValueOrDefault(SeasonArtworkKey(season.SeriesTmdbId, language ?? _selectedMediaLibrary?.Language))
                          ?.FirstOrDefault(item => item.SeasonNumber == season.SeasonNumber)
                      ?? season;
        foreach (var candidate in new[] { current.PosterLocalPath, current.SynchronizedPosterLocalPath, season.PosterLocalPath })
        {
            if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// The episode files on disk of the series a (card) path stands for in the library.
    /// </summary>
    private IReadOnlyList<string> ResolveLibrarySeriesEpisodePaths(string path, MediaLibraryData? library)
    {
        if (library is null || string.IsNullOrWhiteSpace(path))
        {
            return [];
        }

        GetLibraryCardSnapshot(library, out _, out var metadataByFile);
        int seriesId = metadataByFile.TryGetValue(path, out var metadata) && metadata is not null ? GetSeriesTmdbId(metadata) : 0;
        return GetLocalSeriesEntries(seriesId, path, library)
            .Select(item => item.Path)
            .Where(File.Exists)
            .ToArray();
    }

    /// <summary>The owner's own watch state of one item of a phone selection, read now.</summary>
    private LocalAccounts.MobileWatchItem CaptureMobileWatchItem(LocalAccounts.MobileWatchItem item) => WithLibraryWatchState(item);

    /// <summary>Adds "Informations": the technical description of the media's file.</summary>
    private void AddLibraryMediaInformationContextAction(ContextMenu menu, string path, string title)
        => AddConfiguredContextAction(menu, "MediaInformation", "Informations", () => _ = ShowLibraryMediaInformationAsync(path, title));

    /// <summary>
    /// Reads the file's streams off the UI thread (ffprobe) and shows them with the file's place
    /// and size in a read-only dialog whose text can be copied.
    /// </summary>
    private async Task ShowLibraryMediaInformationAsync(string path, string title)
    {
        MediaTechnicalData technical;
        try
        {
            technical = await _backgroundTaskScheduler.ScheduleAsync(
                "media.information",
                BackgroundWorkPriority.Interaction,
                BackgroundResource.Disk,
                token => MediaProbeService.ReadAsync(path, token),
                cancellationToken: ApplicationStartup.Cancellation);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (_isClosing)
        {
            return;
        }

        var lines = new List<string> { LocalizationService.Format("Fichier : {0}", path) };
        try
        {
            var file = new FileInfo(path);
            if (file.Exists)
            {
                lines.Add(LocalizationService.Format("Taille : {0:N1} Mo", file.Length / 1048576d));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }

        if (technical.DurationMilliseconds > 0) lines.Add(LocalizationService.Format("Durée : {0}", FormatTime(technical.DurationMilliseconds)));
        if (technical.Video is { } video) lines.Add(LocalizationService.Format("Vidéo : {0}", video));
        if (technical.AudioStreams.Count > 0) lines.Add(LocalizationService.Format("Audio : {0}", string.Join(", ", technical.AudioStreams)));
        if (technical.SubtitleLanguages.Count > 0) lines.Add(LocalizationService.Format("Sous-titres : {0}", string.Join(", ", technical.SubtitleLanguages)));
        if (technical.Chapters.Count > 0) lines.Add(LocalizationService.Format("Chapitres : {0}", technical.Chapters.Count));
        if (!string.IsNullOrWhiteSpace(technical.Problem)) lines.Add(LocalizationService.Format("Analyse : {0}", technical.Problem));

        var dialog = new ConfirmCloseDialog("Informations", title, string.Join(Environment.NewLine, lines), "Fermer",
            closeOnly: true, informational: true);
        ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this));
    }
}
