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
}
