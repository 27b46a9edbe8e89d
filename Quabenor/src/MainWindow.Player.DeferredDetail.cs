using System.Windows;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the detail cards whose refresh waited for a menu or the version picker to close
    /// (seasons, episodes of the selected season, cast). Nothing runs while one is still open.
    /// </summary>
    private void FlushDeferredLibraryDetailCards()
    {
        if (_isClosing || HasOpenMenuOrVersionPicker)
        {
            return;
        }

        if (_deferredSeasonCardRefresh)
        {
            _deferredSeasonCardRefresh = false;
            BuildLibrarySeriesSeasonCards();
        }

        if (_deferredEpisodeCardRefresh)
        {
            _deferredEpisodeCardRefresh = false;
            if (_librarySelectedSeasonNumber is int seasonNumber)
            {
                BuildLibrarySeriesEpisodeCards(_librarySeriesEpisodesSeriesId, seasonNumber);
            }
        }

        if (_deferredCastCardRefresh)
        {
            _deferredCastCardRefresh = false;
            BuildLibraryCast(_libraryDetailMetadata);
        }
    }

    /// <summary>
    /// Replays the detail refresh and the additional-media build kept while a menu was open: only
    /// the latest of each, and the refresh only if the same media is still shown.
    /// </summary>
    private void FlushDeferredLibraryDetailUpdates()
    {
        if (_isClosing || HasOpenMenuOrVersionPicker)
        {
            return;
        }

        string? path = _deferredDetailRefreshPath;
        var metadata = _deferredDetailRefreshMetadata;
        _deferredDetailRefreshPath = null!;
        _deferredDetailRefreshMetadata = null;
        if (path is not null
            && string.Equals(_libraryDetailMediaPath, path, StringComparison.OrdinalIgnoreCase)
            && LibraryMediaDetailsPanel.Visibility == Visibility.Visible)
        {
            ShowLibraryMediaDetailsCore(path, metadata);
        }

        var build = _deferredAdditionalMediaBuild;
        _deferredAdditionalMediaBuild = null;
        build?.Invoke();
    }
}
