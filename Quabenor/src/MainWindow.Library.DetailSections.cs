using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    // state
    private readonly Dictionary<string, TmdbMediaMetadata> _allMediaMetadataByFile = new(StringComparer.OrdinalIgnoreCase);
    private bool _hasPendingMenuUpdate;

    /// <summary>
    /// TMDB reads for the library pages go through the window's metadata service.
    /// </summary>
    private TmdbMetadataService TmdbMatcherService => _tmdbMetadataService;

    private TmdbMetadataService TmdbService => _tmdbMetadataService;

    /// <summary>
    /// Two records describe the same title when both exist and their TMDB identities (the series
    /// id for series and episodes, the own id otherwise) and kinds match; when either lacks an
    /// identity, their display titles must match, ignoring case and surrounding spaces.
    /// </summary>
    private static bool AreLibraryDetailMetadataCompatible(TmdbMediaMetadata? primary, TmdbMediaMetadata? fallback)
    {
        if (primary is null || fallback is null) return false;
        var primaryId = GetSeriesTmdbId(primary) > 0 ? GetSeriesTmdbId(primary) : primary.TmdbId;
        var fallbackId = GetSeriesTmdbId(fallback) > 0 ? GetSeriesTmdbId(fallback) : fallback.TmdbId;
        // Movie and series ids are separate TMDB ranges, so the kinds must match as well.
        if (primaryId > 0 && fallbackId > 0)
            return primaryId == fallbackId && (GetSeriesTmdbId(primary) > 0) == (GetSeriesTmdbId(fallback) > 0);
        return string.Equals(primary.DisplayTitle?.Trim(), fallback.DisplayTitle?.Trim(), StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// The same library object, or the same library identity after a reload replaced the object.
    /// </summary>
    private static bool IsSameLibrarySelection(MediaLibraryData? first, MediaLibraryData? second) =>
        first is not null && second is not null &&
        (ReferenceEquals(first, second) ||
         string.Equals(NavigationService.EnsureLibraryIdentity(first), NavigationService.EnsureLibraryIdentity(second), StringComparison.Ordinal));

    /// <summary>
    /// Runs the action on the UI thread, unless the window is closing or the library has been
    /// removed meanwhile.
    /// </summary>
    private void BeginInvokeForLibrary(MediaLibraryData library, Action action)
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            if (_isClosing || !_mediaLibraries.Any(item => IsSameLibrarySelection(item, library))) return;
            action();
        }));
    }

    /// <summary>
    /// Loads the people credits of the series when the shown cast is missing or older than the
    /// current cast format, from the file of the series that holds the best cast.
    /// </summary>
    private async Task HydrateLibrarySeriesCastAsync(string path)
    {
        var metadata = _libraryDetailMetadata;
        if (metadata is null ||
            (metadata.Cast.Count > 0 && metadata.CastDataVersion >= TmdbMediaMetadata.CurrentCastDataVersion))
            return;
        var source = FindLibrarySeriesCastSource(path, metadata, _librarySeriesEpisodesPageVisible ? _librarySelectedSeasonNumber : null);
        await HydrateLibrarySeriesCastSourceAsync(path, source?.Path ?? path);
    }

    private void BuildLibrarySeriesCast(string path)
    {
        if (!string.Equals(_libraryDetailMediaPath, path, StringComparison.OrdinalIgnoreCase)) return;
        BuildLibraryCast(_libraryDetailMetadata);
    }

    private void BuildLibraryMovieCast(string path, TmdbMediaMetadata? metadata)
    {
        if (!string.Equals(_libraryDetailMediaPath, path, StringComparison.OrdinalIgnoreCase)) return;
        BuildLibraryCast(metadata);
    }

    /// <summary>
    /// Shows the local rows at once (actors, genres), then loads TMDB's related titles for them.
    /// </summary>
    private void BuildLibrarySimilarItems(string path, TmdbMediaMetadata? metadata)
    {
        if (metadata is null || !string.Equals(_libraryDetailMediaPath, path, StringComparison.OrdinalIgnoreCase)) return;
        BuildLibraryAdditionalMediaSections(metadata);
        _ = LoadLibraryAdditionalMediaSectionsAsync(path, metadata, _libraryAdditionalMediaGeneration);
    }

    /// <summary>
    /// The trailer button, rating badge and optional sections follow the display settings for the
    /// record now shown.
    /// </summary>
    private void BuildLibraryMediaDetailsExtras(string path, TmdbMediaMetadata? metadata)
    {
        if (metadata is null || !string.Equals(_libraryDetailMediaPath, path, StringComparison.OrdinalIgnoreCase)) return;
        ApplyLibraryDetailVisibilitySettings(false);
    }

    /// <summary>
    /// More lines of description fit in larger rows: one below 85 %, two up to 150 %, three above.
    /// </summary>
    private static int GetLibraryDescriptionMaximumLines(LibraryListItemDimensions dimensions) =>
        dimensions.Scale < 0.85 ? 1 : dimensions.Scale < 1.5 ? 2 : 3;

    /// <summary>
    /// A genre of the detail page opens the library filtered on that genre.
    /// </summary>
    private async void LibraryDetailGenreButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string genre }) return;
        e.Handled = true;
        await SelectLibraryGenreAsync(genre);
    }

    private Task<TmdbMediaSummary?> GetTmdbMovieDetailsByIdAsync(int tmdbId) =>
        _tmdbMetadataService.LoadMediaSummaryAsync(tmdbId, "movie", _selectedMediaLibrary?.Language);

    private Task<TmdbMediaSummary?> GetTmdbSeriesDetailsByIdAsync(int tmdbId) =>
        _tmdbMetadataService.LoadMediaSummaryAsync(tmdbId, "tv", _selectedMediaLibrary?.Language);

    /// <summary>
    /// "owned" keeps titles found in a library, "movie" and "tv" keep that kind; any other value is
    /// a department ("Acting", "Directing"…) the person worked in on that title.
    /// </summary>
    private bool MatchesLibraryPersonCreditFilter(TmdbKnownForMetadata item, string filter) => filter switch
    {
        "owned" => _libraryPersonOwnedMediaByTmdbKey.ContainsKey(GetRelatedMediaKey(item)),
        "movie" or "tv" => string.Equals(item.MediaType, filter, StringComparison.OrdinalIgnoreCase),
        _ => item.Department
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Contains(filter, StringComparer.OrdinalIgnoreCase)
    };

    private void SetLibraryViewModeButtonsVisible(bool visible)
    {
        var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (LibraryListViewButton is not null) LibraryListViewButton.Visibility = visibility;
        if (LibraryGridViewButton is not null) LibraryGridViewButton.Visibility = visibility;
    }

    /// <summary>
    /// The size slider shows only for a grid: the playlists overview uses its own column count,
    /// a playlist's media and a library the library count. The home page has none.
    /// </summary>
    private void UpdateLibrarySizeControlForCurrentView()
    {
        if (LibrarySizeControlsPanel is null) return;
        var playlistsOverview = _isLibraryPlaylistsVisible && _selectedCustomPlaylist is null;
        var grid = playlistsOverview
            ? _playlistUsesGridView
            : _isLibraryPlaylistsVisible
                ? !string.Equals(_customPlaylistMediaDisplayMode, "list", StringComparison.Ordinal)
                : _selectedMediaLibrary is not null && _libraryUsesGridView;
        LibrarySizeControlsPanel.Visibility = grid ? Visibility.Visible : Visibility.Collapsed;
        var columns = playlistsOverview ? _playlistGridColumns : _libraryGridColumns;
        if (LibraryCardSizeText is not null)
            LibraryCardSizeText.Text = columns.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (LibraryCardSizeSlider is null) return;
        _isUpdatingLibrarySizeControl = true;
        try
        {
            LibraryCardSizeSlider.Value = columns;
        }
        finally
        {
            _isUpdatingLibrarySizeControl = false;
        }
    }
}
