using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>The path recorded for the entry's media id, when the id is still known.</summary>
    private string? NavigationPath(LibraryNavigationState state) =>
        string.IsNullOrWhiteSpace(state.MediaId)
            ? null
            : _navigationMediaIds.FirstOrDefault(pair => string.Equals(pair.Value, state.MediaId, StringComparison.Ordinal)).Key;

    /// <summary>A history entry can reopen a media only if its file still exists and has metadata.</summary>
    private static bool IsValidNavigationMedia(string? path, TmdbMediaMetadata? metadata) =>
        !string.IsNullOrWhiteSpace(path) && File.Exists(path) && metadata != null;

    /// <summary>
    /// The library with a folder holding the path; with nested folders the deepest one wins.
    /// </summary>
    private static MediaLibraryData? ResolveLibraryAncestor(string path, IEnumerable<MediaLibraryData> libraries)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        MediaLibraryData? best = null;
        var bestLength = -1;
        foreach (var library in libraries)
        {
            foreach (var folder in library.Folders ?? [])
            {
                if (string.IsNullOrWhiteSpace(folder))
                    continue;
                var root = folder.TrimEnd('\\', '/');
                if (root.Length <= bestLength
                    || !path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                    || (path.Length > root.Length && path[root.Length] is not ('\\' or '/')))
                    continue;
                best = library;
                bestLength = root.Length;
            }
        }
        return best;
    }

    /// <summary>The restored person becomes the displayed person id.</summary>
    private int RestorePersonTmdbId(int personId)
    {
        _libraryPersonTmdbId = personId;
        return personId;
    }

    /// <summary>
    /// Opens the person page for a history entry, with the media it was opened from as its source.
    /// </summary>
    private async Task ShowLibraryPersonDetailsAsync(int personId, string sourceMediaPath, MediaLibraryData? sourceLibrary)
    {
        var generation = Interlocked.Increment(ref _libraryPersonViewGeneration);
        _biographyDisclosure.Reset();
        _libraryPersonTmdbId = personId;
        _libraryPersonSourceMediaPath = string.IsNullOrWhiteSpace(sourceMediaPath) ? null : sourceMediaPath;
        _libraryPersonSourceLibrary = sourceLibrary;
        LibraryMediaDetailsPanel.Visibility = Visibility.Collapsed;
        LibraryPersonDetailsPanel.Visibility = Visibility.Visible;
        UpdateLibraryDetailsHeaderSpacer();
        LibraryPersonDetailsScrollViewer.ScrollToTop();
        LibraryPersonKnownForFilter.SelectedIndex = 0;
        // The cast entry of the source media gives a name and portrait before the load ends.
        var cast = _libraryDetailMetadata?.Cast.FirstOrDefault(member => member.TmdbId == personId);
        var placeholder = new TmdbPersonMetadata
        {
            TmdbId = personId,
            Name = cast?.Name ?? string.Empty,
            ProfileLocalPath = cast?.ProfileLocalPath
        };
        UpdateLibraryPersonDetails(placeholder, generation);
        UpdateLibraryNavigationBackButton();
        if (personId > 0)
            await LoadLibraryPersonDetailsAsync(personId, generation, placeholder);
    }

    /// <summary>Shows the playlists page and lets its cards be laid out before it returns.</summary>
    private async Task ShowLibraryPlaylistsContentAsync()
    {
        ShowLibraryPlaylistsContent();
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
    }

    /// <summary>Opens one playlist's page and waits until its media are laid out.</summary>
    private async Task ShowFavoritesContent(CustomPlaylistData playlist)
    {
        OpenCustomPlaylistDetails(playlist);
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
    }

    /// <summary>The local result filter of the value combo is dropped: nothing is selected.</summary>
    private void RemoveResultFilter(ComboBox comboBox)
    {
        _mediaLibraryLocalResultFilter = null;
        comboBox.SelectedItem = null;
    }

    /// <summary>
    /// Opens a library as a click on its card does: the previous library is kept as a snapshot,
    /// the new one is restored from its snapshot or loaded.
    /// </summary>
    private async Task LibraryCard_OnClickAsync(MediaLibraryData library)
    {
        PushCurrentLibraryNavigationState();
        if (_selectedMediaLibrary != null && !_libraryItemBatchRenderInProgress)
            CaptureLibraryRenderedSnapshot(_selectedMediaLibrary);
        ResetLibraryMediaSelection(true);
        HideLibraryMediaDetails();
        _libraryRenderGeneration++;
        _libraryItemBatchRenderInProgress = false;
        _selectedMediaLibrary = library;
        _isLibraryPlaylistsVisible = false;
        LibraryPlaylistsPanel.Visibility = Visibility.Collapsed;
        LibraryHomeSectionsScrollViewer.Visibility = Visibility.Collapsed;
        LibraryFilterBar.Visibility = Visibility.Visible;
        LibraryFolderItemsPanel.Visibility = Visibility.Visible;
        SetLibraryPlaylistsHeaderControlsVisible(false);
        UpdateLibraryViewModeControls();
        UpdateLibraryNavigationActiveItem();
        RefreshAssociatedLibraryPlaylists();
        if (!TryRestoreLibraryRenderedSnapshot(library))
            await LoadSelectedLibraryFilesAsync(library, false);
        QueueDisplayedNavigationCapture();
        UpdateLibraryNavigationBackButton();
    }

    /// <summary>Series id of the media shown on the detail page, 0 when it is not a series.</summary>
    private int CurrentLibraryDetailSeriesId() =>
        _libraryDetailMetadata is not { } metadata ? 0
        : metadata.SeriesTmdbId is > 0 ? metadata.SeriesTmdbId.Value
        : string.Equals(metadata.MediaType, "tv", StringComparison.OrdinalIgnoreCase) ? metadata.TmdbId : 0;

    /// <summary>Opens the season's episodes page of the series on the detail page.</summary>
    private bool TryRestoreLibrarySeasonPage(int seasonNumber)
    {
        var seriesId = CurrentLibraryDetailSeriesId();
        if (seriesId <= 0 || seasonNumber < 0)
            return false;
        OpenLibrarySeriesEpisodesPage(seriesId, seasonNumber);
        return true;
    }

    /// <summary>
    /// Opens the episode's season page when the episodes already loaded hold that episode.
    /// </summary>
    private bool TryRestoreLibraryEpisodePage(int? seasonNumber, int? episodeNumber, int seriesId)
    {
        var id = seriesId > 0 ? seriesId : CurrentLibraryDetailSeriesId();
        if (id <= 0 || seasonNumber is not { } season || episodeNumber is not { } episode
            || !_libraryDetailEpisodesBySeason.TryGetValue(season, out var episodes)
            || !episodes.Any(item => item.EpisodeNumber == episode))
            return false;
        OpenLibrarySeriesEpisodesPage(id, season);
        return true;
    }

    /// <summary>
    /// Loads the season's episodes, then opens the episode's season page. False when the episode
    /// is still unknown or the page changed meanwhile.
    /// </summary>
    private async Task<bool> NavigateToEpisodeAsync(int? seasonNumber, int? episodeNumber, int seriesId, string? path)
    {
        var id = seriesId > 0 ? seriesId : CurrentLibraryDetailSeriesId();
        if (id <= 0 || seasonNumber is not { } season || episodeNumber is null)
            return false;
        await LoadLibrarySeriesEpisodesAsync(id, season);
        if (_isClosing || (path != null && !string.Equals(_libraryDetailMediaPath, path, StringComparison.OrdinalIgnoreCase)))
            return false;
        return TryRestoreLibraryEpisodePage(season, episodeNumber, id);
    }

    /// <summary>
    /// The saved offsets are applied once the restored page is laid out, and again while its
    /// content grows, until the user scrolls.
    /// </summary>
    private void ScheduleNavigationOffsetRestoration(ScrollViewer viewer, double verticalOffset, double horizontalOffset)
    {
        CancelNavigationScrollRestoration();
        _navigationPendingScroll = new LibraryNavigationState
        {
            VerticalOffset = verticalOffset,
            HorizontalOffset = horizontalOffset
        };
        _navigationPendingScrollViewer = viewer;
        viewer.ScrollChanged += NavigationRestoreScroll_OnChanged;
        viewer.PreviewMouseWheel += NavigationRestoreScroll_OnUserWheel;
        viewer.PreviewMouseDown += NavigationRestoreScroll_OnUserInput;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(ApplyPendingNavigationScroll));
    }

    /// <summary>Episode contexts (series, numbers, titles) of the paths, read from the catalogue.</summary>
    private IReadOnlyDictionary<string, PlaybackMediaContext> LoadLocalEpisodePageContexts(IEnumerable<string> paths) =>
        _mediaRepository.LoadPlaybackContexts(paths, LocalizationService.Get("Épisode {0}"));

    /// <summary>
    /// The menu rows follow the given pages in order: a page keeps its row, new pages get one,
    /// rows of pages no longer listed are dropped.
    /// </summary>
    private void SynchronizeNavigationHistoryRows(ContextMenu menu, IReadOnlyList<RecentNavigationPage> pages)
    {
        var items = new Dictionary<NavigationDestinationKey, MenuItem>();
        foreach (var page in pages)
        {
            if (items.ContainsKey(page.Identity))
                continue;
            if (!_navigationHistoryItems.TryGetValue(page.Identity, out var item))
            {
                item = new MenuItem { Tag = page.Identity, IsCheckable = false };
                item.Click += NavigationHistoryItem_OnClick;
            }
            item.Header = GetNavigationHistoryDisplayTitle(page.State);
            items[page.Identity] = item;
        }
        menu.Items.Clear();
        foreach (var item in items.Values)
            menu.Items.Add(item);
        // A dropped active row no longer counts as active.
        if (_navigationHistoryActiveItem is { } active && !items.ContainsValue(active))
        {
            active.IsChecked = false;
            _navigationHistoryActiveItem = null;
        }
        _navigationHistoryItems = items;
    }

    /// <summary>
    /// An episode outside a series presentation (episode number, not series media) has its own
    /// detail page, as CaptureCurrentLibraryNavigationState records it. Its metadata becomes the
    /// full detail record, which is returned; any other media gives null and is left to the
    /// caller.
    /// </summary>
    private TmdbMediaMetadata? ShowLibraryEpisodePage(string path, ref TmdbMediaMetadata? metadata, MediaLibraryData? library)
    {
        if (metadata?.EpisodeNumber is not >= 0 || IsSeriesMedia(metadata, library!))
            return null;
        metadata = MergeLibraryDetailMetadata(_libraryFullMetadataByFile.GetValueOrDefault(path), metadata) ?? metadata;
        ShowLibraryMediaDetails(path, metadata);
        return metadata;
    }
}
