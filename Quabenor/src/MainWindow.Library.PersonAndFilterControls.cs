/*
 * Backs the library's person detail panel and the library filter and sort controls.
 * BuildOwnedTmdbMediaMap matches the person's TMDB credits against the files of each library
 * snapshot and returns one card per "tv:id" or "movie:id" key, with the keys built by
 * GetRelatedMediaKey. CloseLibraryPersonDetails increments the person-view generation counters,
 * clears the panel's state and can bring back the media detail view. The filter methods work out
 * which status and sort keys to offer and rebuild the filter value combo, setting
 * _isUpdatingLibraryFilters while they change its items.
 */
using FusePlayer.Models;
using FusePlayer.Services;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace FusePlayer;

public partial class MainWindow
{
    private Dictionary<string, LibraryAdditionalMediaCard> BuildOwnedTmdbMediaMap(
        IReadOnlyList<(MediaLibraryData Library, string[] MediaFiles)> librarySnapshots,
        IReadOnlyDictionary<string, TmdbMediaMetadata> metadataByFile)
    {
        var perfStart = UiPerformanceTrace.Start();
        var byTmdbKey = new Dictionary<string, LibraryAdditionalMediaCard>(StringComparer.OrdinalIgnoreCase);
        // Keys follow GetRelatedMediaKey: a candidate with TmdbId 1399 and type "tv" gives
        // "tv:1399", and any other type gives "movie:1399".
        var desiredKeys = GetLibraryPersonMediaCandidates()
            .Where(item => item.TmdbId > 0)
            .Select(GetRelatedMediaKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // With no candidates there is nothing to match, so the file scan is skipped and an empty
        // map is returned.
        if (desiredKeys.Count == 0)
        {
            return byTmdbKey;
        }

        foreach (var snapshot in librarySnapshots)
        {
            // Only files with known metadata and a movie or series id are kept. Ordering on a
            // boolean puts "tv" entries first, so series-level entries in a library are handled
            // before its movies and episodes.
            var metadataEntries = snapshot.MediaFiles
                .Where(metadataByFile.ContainsKey)
                .Select(path => (Path: path, Metadata: metadataByFile[path]))
                .Where(entry => entry.Metadata.TmdbId > 0 || GetSeriesTmdbId(entry.Metadata) > 0)
                .OrderByDescending(entry => string.Equals(entry.Metadata.MediaType, "tv", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // Picks one metadata per series id, preferring one with a usable local poster and
            // otherwise taking the first in the group.
            var seriesDetails = metadataEntries
                .Where(entry => string.Equals(entry.Metadata.MediaType, "tv", StringComparison.OrdinalIgnoreCase)
                    && entry.Metadata.TmdbId > 0)
                .GroupBy(entry => entry.Metadata.TmdbId)
                .ToDictionary(group => group.Key, group => group
                    .Select(entry => entry.Metadata)
                    .OrderByDescending(candidate => IsUsableLibraryImage(candidate.PosterLocalPath))
                    .First());

            foreach (var entry in metadataEntries)
            {
                // A positive series id marks the entry as TV and replaces its own id. For example,
                // an episode with TmdbId 555 and series id 1399 gives the key "tv:1399".
                var seriesTmdbId = GetSeriesTmdbId(entry.Metadata);
                var isTv = string.Equals(entry.Metadata.MediaType, "tv", StringComparison.OrdinalIgnoreCase)
                    || seriesTmdbId > 0;
                var tmdbId = seriesTmdbId > 0 ? seriesTmdbId : entry.Metadata.TmdbId;
                var mediaType = isTv
                    ? "tv"
                    : string.Equals(entry.Metadata.MediaType, "movie", StringComparison.OrdinalIgnoreCase)
                        ? "movie"
                        : string.Empty;
                // Entries typed neither "tv" nor "movie" and with no series id end up with an
                // empty type and are skipped.
                if (tmdbId <= 0 || mediaType.Length == 0)
                {
                    continue;
                }

                var key = $"{mediaType}:{tmdbId}";
                // The first file to match a key wins, so earlier snapshots take precedence over
                // later ones and later files for the same series are ignored.
                if (!desiredKeys.Contains(key) || byTmdbKey.ContainsKey(key))
                {
                    continue;
                }

                var fullMetadata = entry.Metadata;
                if (isTv)
                {
                    // A series entry separate from this file is merged in for titles and posters.
                    // Failing that, presentation metadata is built only for the currently selected
                    // library, falling back to the file's own metadata.
                    if (seriesDetails.TryGetValue(tmdbId, out var detail) && !ReferenceEquals(detail, entry.Metadata))
                    {
                        fullMetadata = MergeLibraryDetailMetadata(detail, entry.Metadata);
                    }
                    else if (ReferenceEquals(snapshot.Library, _selectedMediaLibrary))
                    {
                        fullMetadata = BuildSeriesPresentationMetadata(entry.Path, entry.Metadata) ?? entry.Metadata;
                    }
                }

                // ContainsKey was checked above, so this add succeeds.
                byTmdbKey.TryAdd(
                    key,
                    new LibraryAdditionalMediaCard(
                        GetLibraryCardTitle(entry.Path, fullMetadata, snapshot.Library),
                        GetLibraryCardSecondaryText(fullMetadata, snapshot.Library) ?? string.Empty,
                        fullMetadata.PosterLocalPath,
                        entry.Path,
                        fullMetadata,
                        snapshot.Library));
            }
        }

        // Records the elapsed time along with the total file count and the number of unique cards
        // found.
        UiPerformanceTrace.End(
            "actor.owned.map",
            perfStart,
            $"files={librarySnapshots.Sum(item => item.MediaFiles.Length)}; unique={byTmdbKey.Count}");
        return byTmdbKey;
    }

    private static string GetRelatedMediaKey(TmdbKnownForMetadata media) =>
        GetRelatedMediaKey(media.TmdbId, media.MediaType);

    /// <summary>
    /// Normalizes the type so that only "tv" (case-insensitive) stays TV and everything else is
    /// keyed as a movie.
    /// </summary>
    private static string GetRelatedMediaKey(int tmdbId, string mediaType) =>
        $"{(string.Equals(mediaType, "tv", StringComparison.OrdinalIgnoreCase) ? "tv" : "movie")}:{tmdbId}";

    private void LibraryPersonKnownForFilter_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RenderLibraryPersonKnownFor();
    }

    private void LibraryPersonOptionsButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Marks the routed event as handled so the click does not bubble further.
        e.Handled = true;
        var trace = TraceThreeDotsClick("actor_detail");
        // The trace has already started, but without an element to anchor the menu nothing is
        // shown.
        if (sender is not FrameworkElement owner)
        {
            return;
        }

        ShowLibraryActorContextMenu(_libraryPersonTmdbId, owner, _libraryPersonSourceMediaPath, _libraryPersonSourceLibrary, trace);
    }

    private void CloseLibraryPersonDetails(bool restoreMediaDetail)
    {
        // Returns early when the panel is missing or already hidden, so a repeated call changes
        // nothing.
        if (LibraryPersonDetailsPanel == null || LibraryPersonDetailsPanel.Visibility != Visibility.Visible)
        {
            return;
        }

        // Each generation counter is incremented so its value differs from any value captured
        // before the close.
        _libraryPersonViewGeneration++;
        _libraryPersonPortraitGeneration++;
        _libraryPersonOwnedMediaGeneration++;
        LibraryPersonDetailsPanel.Visibility = Visibility.Collapsed;
        _libraryPersonTmdbId = 0;
        _libraryPersonSourceMediaPath = null;
        _libraryPersonSourceLibrary = null;
        _libraryPersonKnownFor = [];
        _libraryPersonCredits = [];
        _libraryPersonCreditsRenderGeneration++;
        _libraryPersonOwnedMediaByTmdbKey.Clear();
        LibraryPersonKnownForPanel.Children.Clear();
        LibraryPersonCreditsPanel.Children.Clear();
        LibraryPersonCreditsSection.Visibility = Visibility.Collapsed;

        // The media detail is restored only when requested and only while a detail path is still
        // set.
        if (restoreMediaDetail && !string.IsNullOrWhiteSpace(_libraryDetailMediaPath))
        {
            LibraryMediaDetailsPanel.Visibility = Visibility.Visible;
            ScheduleLibraryDetailSecondarySections(_libraryDetailMediaPath);
            if (_deferredSeasonCardRefresh || _deferredEpisodeCardRefresh || _deferredCastCardRefresh)
            {
                // Deferred season, episode or cast card refreshes are queued at Background
                // priority, so they run after higher-priority dispatcher work.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(FlushDeferredLibraryDetailCards));
            }
        }

        // Runs on every close path, whether or not the media detail was restored.
        UpdateLibraryDetailsHeaderSpacer();
    }

    private static bool IsPathInsideFolder(string path, string folder)
    {
        try
        {
            // Trimming and then appending a separator stops sibling prefixes from matching. For
            // example, "C:\Movies2\a.mkv\" does not start with "C:\Movies\", while a folder does
            // match itself.
            var fullPath = System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            var fullFolder = System.IO.Path.GetFullPath(folder).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException)
        {
            // Paths that cannot be resolved count as outside the folder.
            return false;
        }
    }

    private void OpenOwnedLibraryMediaFromPerson(string path)
    {
        // The person panel is closed without restoring the previous detail, because another media
        // item is about to open.
        CloseLibraryPersonDetails(restoreMediaDetail: false);
        // The result of the lookup is not checked, and whatever metadata it yields is passed on.
        TryGetKnownPlaybackMetadata(path, out var metadata);
        OpenPrimaryLibraryMedia(path, FindOwningMediaLibrary(path, metadata), metadata);
    }

    private void LibraryDetailOptionsButton_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var trace = TraceThreeDotsClick("media_detail");
        // The menu needs both an element to anchor to and a media currently shown in detail.
        if (sender is FrameworkElement owner && !string.IsNullOrWhiteSpace(_libraryDetailMediaPath))
        {
            OpenLibraryMediaFileOptions(_libraryDetailMediaPath, owner, _selectedMediaLibrary, _libraryDetailMetadata, trace, LibrarySelectionKind.Media);
        }
    }

    private void LibraryDetailTrailerButton_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var url = _libraryDetailMetadata?.TrailerUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        // Only absolute http or https URLs are launched, and anything else is ignored without a
        // message.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var trailerUri)
            || (trailerUri.Scheme != Uri.UriSchemeHttp && trailerUri.Scheme != Uri.UriSchemeHttps))
        {
            return;
        }

        // Shell execution hands the URL to the system's default handler. The localized text is the
        // message passed for a failed launch.
        OpenExternalApplicationInForeground(
            () => Process.Start(new ProcessStartInfo(trailerUri.AbsoluteUri) { UseShellExecute = true }),
            LocalizationService.Get("Impossible d’ouvrir la bande-annonce."));
    }

    private string[] GetAvailableLibraryStatusFilterKeys()
    {
        var visible = VisibleMenuOptions(_displayFilterOptions, LibraryDisplayFilterCatalog.AvailableKeys(_selectedMediaLibrary?.Type));
        // When every status key is hidden, "Tous" is still offered so the list is never empty.
        return visible.Length == 0 ? ["Tous"] : visible;
    }

    private string[] GetAvailableLibrarySortCriterionKeys()
    {
        // Without a selected library, every criterion is offered, subject only to the visibility
        // options.
        if (_selectedMediaLibrary == null)
        {
            return VisibleMenuOptions(_librarySortOptions, LibrarySortCriterionKeys);
        }

        // TMDB rating is offered only if some file has a movie or series id, and duration only if
        // some file is movie media. Saga order depends on the library type, and all other keys are
        // always offered.
        var hasTmdbAssociatedMedia = _libraryAllFiles.Any(path => _libraryMetadataByFile.TryGetValue(path, out var metadata)
            && (metadata.TmdbId > 0 || metadata.SeriesTmdbId is > 0));
        var hasMovieMedia = _libraryAllFiles.Any(path => IsLibraryMovieMedia(
            path,
            _libraryMetadataByFile.TryGetValue(path, out var metadata) ? metadata : null,
            _selectedMediaLibrary));
        var available = LibrarySortCriterionKeys.Where(key => key switch
        {
            "Note TMDB" => hasTmdbAssociatedMedia,
            "Durée" => hasMovieMedia,
            "Ordre de saga" => MovieSagaSort.AppliesToLibrary(_selectedMediaLibrary.Type),
            _ => true
        });
        return VisibleMenuOptions(_librarySortOptions, available);
    }

    private void UpdateLibraryFilterControls()
    {
        // Returns while the combos do not yet exist.
        if (LibraryStatusFilterCombo == null || LibrarySortCriterionCombo == null)
        {
            return;
        }

        ApplyGlobalLibraryFilterControls();
        RenderFilteredLibraryItems();
    }

    private void UpdateLibraryFilterValueChoices()
    {
        if (LibraryFilterValueCombo == null || LibraryFilterValueBar == null || LibrarySortCriterionCombo == null)
        {
            return;
        }

        // Keeps the current value so it can be reselected after the list is rebuilt.
        var previous = LibraryFilterValueCombo.SelectedItem as string;
        var criterion = ResolveLibraryFilterKey(LibrarySortCriterionCombo.SelectedItem as string, LibrarySortCriterionKeys);
        // Playlists come from custom playlists marked to show in the library whose library name
        // matches the selected one. Other criteria collect the non-blank metadata values of every
        // file, with duplicates removed ignoring case.
        var rawValues = string.Equals(criterion, "Playlists", StringComparison.OrdinalIgnoreCase)
            ? _customPlaylists
                .Where(item => item.ShowInLibrary && string.Equals(item.LibraryName, _selectedMediaLibrary?.Name, StringComparison.OrdinalIgnoreCase))
                .Select(item => item.Name)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToArray()
            : _libraryAllFiles
                .SelectMany(path => GetLibraryMetadataValues(path, criterion))
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToArray();

        // Years sort newest first, and non-numeric values go last through int.MinValue. For
        // example, "1999", "Inconnu", "2021" becomes 2021, 1999, Inconnu.
        _libraryFilterValues = string.Equals(criterion, "Année", StringComparison.CurrentCultureIgnoreCase)
            ? rawValues
                .OrderByDescending(value => int.TryParse(value, out var year) ? year : int.MinValue)
                .ThenBy(value => value, NaturalTextComparer.Instance)
                .ToArray()
            : [.. rawValues.OrderBy(value => value, NaturalTextComparer.Instance)];
        // For Genre, the navigation genre is added if it is missing and the "all genres" label is
        // placed first. The selection is then forced to that genre, or to the label, instead of
        // the previous value.
        if (criterion == "Genre")
        {
            var local = _navigationLocalGenre;
            if (local != null && !_libraryFilterValues.Contains(local, StringComparer.CurrentCultureIgnoreCase))
            {
                _libraryFilterValues = [.. _libraryFilterValues, local];
            }
            _libraryFilterValues = [
                LocalizationService.Get(AllLibraryGenresLabel),
                .. _libraryFilterValues];
            previous = local ?? _libraryFilterValues[0];
        }

        // Saves the previous flag value and restores it afterwards, so a nested call does not
        // clear an outer caller's flag.
        var previousUpdating = _isUpdatingLibraryFilters;
        _isUpdatingLibraryFilters = true;
        try
        {
            LibraryFilterValueCombo.ItemsSource = _libraryFilterValues;
            // An empty list hides the value bar and clears the selection.
            if (_libraryFilterValues.Length == 0)
            {
                LibraryFilterValueCombo.SelectedIndex = -1;
                LibraryFilterValueBar.Visibility = Visibility.Collapsed;
            }
            else
            {
                // If the previous value is absent or no longer listed, the index is -1, so nothing
                // is selected while the bar stays visible.
                var index = previous == null
                    ? -1
                    : Array.FindIndex(_libraryFilterValues, value => string.Equals(value, previous, StringComparison.CurrentCultureIgnoreCase));
                LibraryFilterValueCombo.SelectedIndex = index;
                LibraryFilterValueBar.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            _isUpdatingLibraryFilters = previousUpdating;
        }
    }
}
