using System;
using System.Linq;
using FusePlayer.Models;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// A series card counts its episodes: how many are watched out of how many the card holds.
    /// A movie or other media card gives false.
    /// </summary>
    private bool TryGetLibrarySeriesEpisodeWatchCounts(string path, MediaLibraryData? libraryOverride, out int viewedCount, out int totalCount)
    {
        viewedCount = 0;
        totalCount = 0;
        var library = libraryOverride ?? _selectedMediaLibrary;
        GetLibraryCardSnapshot(libraryOverride, out _, out var metadataByFile);
        metadataByFile.TryGetValue(path, out var metadata);
        if (!IsSeriesLibrary(library?.Type) && !IsSeriesMedia(metadata, library))
            return false;
        var episodes = ResolveLibraryWatchedTargetPaths(path, libraryOverride);
        if (episodes.Count == 0)
            return false;
        totalCount = episodes.Count;
        viewedCount = episodes.Count(IsLibraryMediaWatched);
        return true;
    }

    /// <summary>
    /// The progress of a series card is that of its most recently played unfinished episode; any
    /// other card shows its own progress.
    /// </summary>
    private string ResolveLibraryProgressDisplayPath(string path, MediaLibraryData? libraryOverride)
    {
        var episodes = ResolveLibraryWatchedTargetPaths(path, libraryOverride);
        if (episodes.Count <= 1)
            return path;
        return episodes
            .Where(IsLibraryMediaInProgress)
            .OrderByDescending(episode => _libraryMediaProgress.TryGetValue(episode, out var progress) ? progress.UpdatedUtc : DateTime.MinValue)
            .FirstOrDefault() ?? path;
    }

    /// <summary>"S01E02" for an episode of a series, null for anything else.</summary>
    private string? GetLibraryProgressEpisodeLabel(string path, MediaLibraryData? libraryOverride)
    {
        var library = libraryOverride ?? _selectedMediaLibrary;
        GetLibraryCardSnapshot(libraryOverride, out _, out var metadataByFile);
        if (!metadataByFile.TryGetValue(path, out var metadata)
            || metadata.SeasonNumber is not { } season
            || metadata.EpisodeNumber is not { } episode
            || (!IsSeriesLibrary(library?.Type) && !IsSeriesMedia(metadata, library)))
            return null;
        return $"S{season:00}E{episode:00}";
    }
}
