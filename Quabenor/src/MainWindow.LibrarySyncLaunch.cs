using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FusePlayer.Models;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Resumes the paused manual synchronization of one library from its checkpoint, once the
    /// task center lets it run.
    /// </summary>
    private void ResumeSynchronizationFromTaskCenter()
    {
        if (_pendingLibrarySynchronization is not { AllLibraries: false } pending || FindPendingLibrary(pending) is not { } library)
            return;
        QueueSynchronizationTaskExecution(SynchronizationTaskId(library),
            () => _ = SynchronizeLibraryCoreAsync(library, manual: true, resumeRequested: true));
    }

    /// <summary>Runs a failed manual synchronization of the library again, from the start.</summary>
    private async Task RetryLibrarySynchronizationAsync(MediaLibraryData library)
    {
        // Lets the failed run finish its own clean-up before the new one starts.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
        if (_isClosing || !_mediaLibraries.Contains(library)) return;
        await SynchronizeLibraryCoreAsync(library, manual: true);
    }

    /// <summary>
    /// The folder one series' episodes share: the file's folder, or the folder above it when it
    /// is a season folder, e.g. "D:\Séries\Show\Saison 1\E01.mkv" gives "D:\Séries\Show".
    /// </summary>
    private static string? BuildEpisodeGroupingKey(string path)
    {
        var parent = Directory.GetParent(path);
        var root = parent is not null && TryParseSeriesSeasonDirectoryName(parent.Name, out _) ? parent.Parent : parent;
        return root?.FullName;
    }

    /// <summary>The value a numeric sort uses: the TMDB rating, or the runtime in minutes.</summary>
    private double? GetLibraryNumericSortValue(string path, string criterion, MediaLibraryData? library)
    {
        var metadata = GetLibraryCardMetadata(path, library);
        return criterion.StartsWith("Note TMDB", StringComparison.Ordinal)
            ? metadata?.TmdbRating is > 0 ? metadata.TmdbRating : null
            : metadata?.RuntimeMinutes is > 0 ? metadata.RuntimeMinutes : null;
    }

    /// <summary>
    /// Poster size for a grid of the given columns in the host's width (the library grid by
    /// default): the column width less the gap, 2:3 high. When the items will overflow the host's
    /// height, the width of the scroll bar about to appear is left out first.
    /// </summary>
    private (double Width, double Height) GetLibraryPosterCardDimensions(int columns, FrameworkElement? layoutHost = null, int? itemCount = null)
    {
        var host = layoutHost ?? LibraryFolderItemsPanel;
        var safeColumns = Math.Clamp(columns, 1, LibraryGridColumnsMaximum);
        var viewport = host is ScrollViewer viewer ? viewer.ViewportWidth : host?.ActualWidth ?? 0;
        (double Width, double Height) Size(double available)
        {
            var width = Math.Max(24, (available / safeColumns) - LibraryPosterHorizontalGap);
            return (width, Math.Round(width * 1.5));
        }
        var size = Size(viewport);
        if (host is ScrollViewer { ComputedVerticalScrollBarVisibility: not Visibility.Visible } scroller && itemCount is > 0 &&
            Math.Ceiling(itemCount.Value / (double)safeColumns) * (size.Height + LibraryPosterTitleHeight) > scroller.ViewportHeight)
            size = Size(viewport - SystemParameters.VerticalScrollBarWidth);
        return size;
    }
}
