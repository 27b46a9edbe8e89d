/*
 * Keeps per-library element counts and two caches of the library page in step with each library's
 * files and settings, and drives library navigation and the library options menu. Counts come from
 * the indexed file list plus metadata; the stored synchronized count is reused when the
 * synchronized file list still matches the index. A preload snapshot holds a library's files and
 * metadata. A rendered snapshot also records the filter, sort, filter value, genre and playlist
 * signature the page was drawn with, plus its card paths, so reopening the library can redraw
 * those cards when every recorded input still matches. Settings changes and file additions drop or
 * replace these caches and persist the session.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace FusePlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Walks a copy of the library list and publishes each library's count to _libraryElementCounts
    /// and to its label. generation is compared with _libraryElementCountRefreshGeneration before
    /// and after the awaits, so a newer refresh started meanwhile makes this one stop. A playback
    /// startup in progress marks the refresh as deferred instead of running it.
    /// </summary>
    private async Task RefreshLibraryElementCountsAsync(int generation)
    {
        // While playback is starting, nothing is counted now; the deferred flag records that a
        // refresh is still owed.
        if (_playbackStartupBusy)
        {
            _deferredLibraryElementCountRefresh = true;
            return;
        }

        bool sessionChanged = false;

        // ToArray takes a copy so that libraries added or removed during the awaits below do not
        // disturb the enumeration.
        foreach (MediaLibraryData library in _mediaLibraries.ToArray())
        {
            if (_isClosing || _playbackStartupBusy || generation != _libraryElementCountRefreshGeneration)
            {
                if (_playbackStartupBusy)
                    _deferredLibraryElementCountRefresh = true;
                return;
            }

            string[] files = await GetIndexedLibraryFilesAsync(library, refreshInBackground: true);
            // Checked again because the awaited index lookup can outlast a window close, a
            // playback start or a newer refresh generation.
            if (_isClosing || _playbackStartupBusy || generation != _libraryElementCountRefreshGeneration)
            {
                if (_playbackStartupBusy)
                    _deferredLibraryElementCountRefresh = true;
                return;
            }

            // Duplicates in the stored synchronized list are removed ignoring case, so two entries
            // that differ only in case count once when the lengths are compared below.
            string[] distinctFiles = (library.SynchronizedFiles ?? new List<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // The stored count is reused only when the library is synchronized, has a stored
            // count, and its synchronized files have the same count as the indexed files and form
            // the same set. Otherwise the count is recomputed from metadata.
            if (library.IsSynchronized == true
                && library.SynchronizedElementCount is { } synchronizedElementCount
                && distinctFiles.Length == files.Length
                && distinctFiles.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(files))
            {
                _libraryElementCounts[library] = synchronizedElementCount;
                if (_libraryElementCountLabels.TryGetValue(library, out TextBlock? readyCountLabel))
                    readyCountLabel.Text = LocalizationService.Format("{0} éléments", synchronizedElementCount);
                continue;
            }

            IReadOnlyDictionary<string, TmdbMediaMetadata> metadata;
            // The preload snapshot's metadata is reused only if its file list matches the indexed
            // files in the same order, ignoring case; any difference triggers a fresh load.
            if (_libraryPreloadSnapshots.TryGetValue(library, out LibraryPreloadSnapshot? snapshot)
                && snapshot.Files.SequenceEqual(files, StringComparer.OrdinalIgnoreCase))
            {
                metadata = snapshot.Metadata;
            }
            else
            {
                metadata = await LoadLibraryMetadataForFilesAsync(library, files);
            }
            // A synchronized library whose metadata is not yet available is retried
            // a few times before its count is published.
            for (int attempt = 0; library.IsSynchronized == true && files.Length > 0 && metadata.Count == 0 && attempt < 5; attempt++)
            {
                // Five attempts of 150 ms each add at most about 750 ms of waiting, plus load
                // time. After that, the count is published with whatever metadata was obtained.
                await Task.Delay(150);
                metadata = await LoadLibraryMetadataForFilesAsync(library, files);
            }

            // For a synchronized library, the computed count is also stored on the library so that
            // the next refresh can take the fast path above.
            _libraryElementCounts[library] = GetLibraryDisplayCount(library, files, metadata);
            if (library.IsSynchronized == true)
            {
                library.SynchronizedElementCount = _libraryElementCounts[library];
                sessionChanged = true;
            }

            if (_libraryElementCountLabels.TryGetValue(library, out TextBlock? countLabel))
                countLabel.Text = LocalizationService.Format("{0} éléments", _libraryElementCounts[library]);
        }

        // The session is saved once, after the loop, only if at least one synchronized library's
        // count was recomputed. A backup is requested, but the save is not flushed immediately.
        if (sessionChanged && !_isClosing)
            PersistSession(createBackup: true, flushImmediately: false);
    }
    /// <summary>
    /// Maps the combo's selected text to a filter key, then lets the catalog resolve that key
    /// against the keys currently available rather than returning it as is.
    /// </summary>
    private string CurrentLibraryStatusFilterKey()
    {
        string selected = ResolveLibraryFilterKey(
            (LibraryStatusFilterCombo?.SelectedItem as string),
            LibraryStatusFilterKeys);
        return LibraryDisplayFilterCatalog.ResolveSelection(selected, GetAvailableLibraryStatusFilterKeys());
    }

    private string CurrentLibrarySortKey()
    {
        string? selected = LibrarySortCriterionCombo?.SelectedItem as string;
        // A missing combo or an empty or whitespace selection yields the key "Aucun tri".
        return string.IsNullOrWhiteSpace(selected)
            ? "Aucun tri"
            : ResolveLibraryFilterKey(selected, LibrarySortCriterionKeys);
    }

    /// <summary>
    /// Drops the full metadata of every file the library is known to contain, using the preload
    /// snapshot's files if one exists and otherwise the cached file list. It then removes all three
    /// per-library caches so the next display reloads them.
    /// </summary>
    private void InvalidateLibraryPresentationCache(MediaLibraryData library)
    {
        if (_libraryPreloadSnapshots.TryGetValue(library, out LibraryPreloadSnapshot? snapshot))
        {
            foreach (string path in snapshot.Files)
                _libraryFullMetadataByFile.Remove(path);
        }
        else if (_libraryFileCache.TryGetValue(library, out string[]? files))
        {
            foreach (string path in files)
                _libraryFullMetadataByFile.Remove(path);
        }

        _libraryPreloadSnapshots.Remove(library);
        _libraryRenderedSnapshots.Remove(library);
        _libraryMetadataLoadTasks.Remove(library);
    }

    /// <summary>
    /// Replaces the preload snapshot with copied, case-insensitive collections of the given files
    /// and metadata. It discards the rendered snapshot and any pending metadata load because both
    /// were based on older data, then rebuilds the person-to-media map.
    /// </summary>
    private void UpdateLibraryPresentationCache(
        MediaLibraryData library,
        IReadOnlyCollection<string> files,
        IReadOnlyDictionary<string, TmdbMediaMetadata> metadata)
    {
        _libraryMetadataLoadTasks.Remove(library);
        _libraryRenderedSnapshots.Remove(library);
        _libraryPreloadSnapshots[library] = new LibraryPreloadSnapshot(
            files.ToArray(),
            new Dictionary<string, TmdbMediaMetadata>(metadata, StringComparer.OrdinalIgnoreCase),
            HasPersistedMetadata: true);
        RefreshLibraryPersonOwnedMediaMap();
    }

    /// <summary>
    /// Records what the library page currently shows so TryRestoreLibraryRenderedSnapshot can reuse
    /// it. Nothing is captured when the items panel is missing, while a batch render is running, or
    /// unless the subtitle is collapsed.
    /// </summary>
    private void CaptureLibraryRenderedSnapshot(MediaLibraryData library)
    {
        if (LibraryFolderItemsPanel is null
            || _libraryItemBatchRenderInProgress
            || LibraryContentSubtitleText?.Visibility != Visibility.Collapsed)
        {
            return;
        }

        // If the preload snapshot is missing or its files differ from the displayed
        // _libraryAllFiles, it is rebuilt from the displayed data. The restore path requires the
        // rendered files to equal the preload snapshot's files.
        if (!_libraryPreloadSnapshots.TryGetValue(library, out LibraryPreloadSnapshot? snapshot)
            || !snapshot.Files.SequenceEqual(_libraryAllFiles, StringComparer.OrdinalIgnoreCase))
        {
            snapshot = new LibraryPreloadSnapshot(_libraryAllFiles.ToArray(), _libraryMetadataByFile, HasPersistedMetadata: true);
            _libraryPreloadSnapshots[library] = snapshot;
        }

        // Card paths are taken in row order. An empty page is not recorded, so an empty result is
        // never restored.
        string[] paths = _libraryVirtualRows
            .SelectMany(row => row.Cards)
            .Select(card => card.Path)
            .ToArray();
        if (paths.Length == 0)
            return;

        _libraryRenderedSnapshots[library] = new LibraryRenderedSnapshot(
            _libraryAllFiles.ToArray(),
            CurrentLibraryStatusFilterKey(),
            CurrentLibrarySortKey(),
            CurrentLibrarySortDescending(),
            LibraryFilterValueCombo?.SelectedItem as string,
            _navigationLocalGenre,
            GetLibraryPlaylistAssociationSignature(library),
            paths);
    }

    /// <summary>
    /// Builds a string that changes when a playlist shown in this library is added, removed or
    /// renamed, or when its image, modification time or item count changes. Playlists are ordered
    /// by Id so the signature does not depend on list order. Fields are joined with U+001F and
    /// playlists with U+001E, so no signature can arise from a different split of the same fields
    /// unless a field itself contains a separator.
    /// </summary>
    private string GetLibraryPlaylistAssociationSignature(MediaLibraryData library)
    {
        return string.Join('\u001e', _customPlaylists
            .Where(playlist => playlist.ShowInLibrary
                && string.Equals(playlist.LibraryName, library.Name, StringComparison.OrdinalIgnoreCase))
            .OrderBy(playlist => playlist.Id, StringComparer.OrdinalIgnoreCase)
            .Select(playlist => string.Join('\u001f',
                playlist.Id,
                playlist.Name,
                playlist.CustomImagePath,
                playlist.ModifiedUtc.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture),
                GetCustomPlaylistMediaItems(playlist).Count.ToString(CultureInfo.InvariantCulture))));
    }

    /// <summary>
    /// The preload snapshot's files and metadata become the current page data, and the global
    /// filter controls are reapplied, before the rendered snapshot is checked. A false result after
    /// that point therefore still leaves those fields updated.
    /// </summary>
    private bool TryRestoreLibraryRenderedSnapshot(MediaLibraryData library)
    {
        if (LibraryFolderItemsPanel is null
            || !_libraryPreloadSnapshots.TryGetValue(library, out LibraryPreloadSnapshot? snapshot))
        {
            return false;
        }

        _libraryAllFiles = snapshot.Files.ToArray();
        _libraryMetadataByFile = new Dictionary<string, TmdbMediaMetadata>(snapshot.Metadata, StringComparer.OrdinalIgnoreCase);
        ApplyGlobalLibraryFilterControls(null);

        // The incomplete-collection filter is never served from a rendered snapshot.
        if (CurrentLibraryStatusFilterKey() == IncompleteCollectionFilter)
            return false;

        // Files, filter, sort key, sort direction, filter value, genre and playlist signature must
        // all match what was captured. Genre is compared using current-culture case rules, and the
        // signature is compared exactly.
        if (!_libraryRenderedSnapshots.TryGetValue(library, out LibraryRenderedSnapshot? rendered)
            || !rendered.Files.SequenceEqual(snapshot.Files, StringComparer.OrdinalIgnoreCase)
            || !string.Equals(rendered.FilterKey, CurrentLibraryStatusFilterKey(), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(rendered.SortKey, CurrentLibrarySortKey(), StringComparison.OrdinalIgnoreCase)
            || rendered.SortDescending != CurrentLibrarySortDescending()
            || !string.Equals(rendered.Value, LibraryFilterValueCombo?.SelectedItem as string, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(rendered.Genre, _navigationLocalGenre, StringComparison.CurrentCultureIgnoreCase)
            || !string.Equals(
                rendered.PlaylistAssociationSignature,
                GetLibraryPlaylistAssociationSignature(library),
                StringComparison.Ordinal))
        {
            return false;
        }

        _isLibraryPlaylistsVisible = false;
        SetLibraryViewModeButtonsVisible(true);
        if (LibraryViewModeControlsPanel is not null)
            LibraryViewModeControlsPanel.Visibility = Visibility.Visible;
        UpdateLibrarySizeControlForCurrentView();
        SetLibraryPlaylistsHeaderControlsVisible(false);
        if (LibraryPlaylistsPanel is not null)
            LibraryPlaylistsPanel.Visibility = Visibility.Collapsed;
        HideLibraryMediaDetails();
        _libraryRefreshGeneration++;
        _libraryRenderGeneration++;
        QueueLibraryAvailabilitySummary(library, _libraryAllFiles);

        if (LibraryContentTitleText is not null)
            LibraryContentTitleText.Text = library.Name;
        if (LibraryContentSubtitleText is not null)
        {
            LibraryContentSubtitleText.Text = LocalizationService.Get("Fichiers de cette médiathèque");
            LibraryContentSubtitleText.Visibility = Visibility.Collapsed;
        }
        if (LibraryFilterBar is not null)
            LibraryFilterBar.Visibility = Visibility.Visible;
        if (LibraryHomeSectionsScrollViewer is not null)
            LibraryHomeSectionsScrollViewer.Visibility = Visibility.Collapsed;

        RefreshAssociatedLibraryPlaylists();
        // Cards are rebuilt directly from the recorded paths; the second argument is true only
        // when the recorded filter is "Doublons".
        SetLibraryVirtualItems(rendered.Items, string.Equals(rendered.FilterKey, "Doublons", StringComparison.OrdinalIgnoreCase));
        LibraryFolderItemsPanel.Visibility = Visibility.Visible;
        if (LibraryContentEmptyState is not null)
            LibraryContentEmptyState.Visibility = Visibility.Collapsed;
        _libraryItemBatchRenderInProgress = false;
        UpdateLibraryGenrePresentation();
        // Grid layout synchronization is queued at Loaded priority, after the restored items have
        // been laid out. It is skipped if the window is closing or grid view is not in use.
        _ = Dispatcher.BeginInvoke(
            DispatcherPriority.Loaded,
            new Action(() =>
            {
                if (!_isClosing && _libraryUsesGridView)
                    ScheduleLibraryGridLayoutSynchronization();
            }));
        return true;
    }

    /// <summary>
    /// Click handler for a library entry; the button's Tag must hold the MediaLibraryData. The
    /// current library's page is captured before switching so that returning to it can use the
    /// rendered snapshot.
    /// </summary>
    private async void LibraryDefinition_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: MediaLibraryData library })
            return;

        NavigationInteraction interaction = UiPerformanceTrace.BeginInteraction(
            "library.open",
            GetNavigationPerformanceScreen() ?? "home",
            $"library={library.Name}");

        // During navigation restoration the click is ignored, and no reaction is reported for the
        // interaction begun above.
        if (_navigationService.IsRestoring)
            return;

        PushCurrentLibraryNavigationState();
        if (_selectedMediaLibrary is not null && !_libraryItemBatchRenderInProgress)
            CaptureLibraryRenderedSnapshot(_selectedMediaLibrary);
        CloseLibraryPersonDetails(restoreMediaDetail: false);

        bool wasGenreBrowsing = _navigationLocalGenre is not null;
        _navigationLocalGenre = null;
        _isLibraryPlaylistsVisible = false;
        UpdateLibraryNavigationActiveItem();
        SetLibraryPlaylistsHeaderControlsVisible(false);

        if (LibraryPlaylistsPanel is not null)
            LibraryPlaylistsPanel.Visibility = Visibility.Collapsed;

        if (_librarySelectionModeActive
            && !ReferenceEquals(_librarySelectionContextLibrary, library))
        {
            ResetLibraryMediaSelection(deactivate: true);
        }

        // Clicking the library that is already selected closes an open detail or episodes page, or
        // starts a file load if nothing is loaded or cached. It re-renders only when leaving genre
        // browsing.
        if (ReferenceEquals(_selectedMediaLibrary, library))
        {
            if (!string.IsNullOrWhiteSpace(_libraryDetailMediaPath) || _librarySeriesEpisodesPageVisible)
                HideLibraryMediaDetails();
            else if (_libraryAllFiles.Length == 0 && !_libraryFileCache.ContainsKey(library))
                _ = LoadSelectedLibraryFilesAsync(library);

            if (wasGenreBrowsing)
            {
                UpdateLibraryFilterValueChoices();
                RenderFilteredLibraryItems();
            }

            UpdateLibraryGenrePresentation();
            UiPerformanceTrace.Reaction(interaction);
            UiPerformanceTrace.RenderAndInteractive(interaction, Dispatcher);
            QueueDisplayedNavigationCapture();
            return;
        }

        // An open detail page closes while the previous library is still the selected one.
        HideLibraryMediaDetails();
        _libraryRenderGeneration++;
        _libraryItemBatchRenderInProgress = false;

        _selectedMediaLibrary = library;
        UpdateLibraryNavigationActiveItem();
        SetLibraryViewModeButtonsVisible(true);
        UpdateLibrarySizeControlForCurrentView();
        UiPerformanceTrace.Reaction(interaction);

        // A matching rendered snapshot avoids awaiting the file load; otherwise the files are
        // loaded before the navigation capture is queued.
        if (!TryRestoreLibraryRenderedSnapshot(library))
        {
            // Without a snapshot the library page is presented as LibraryCard_OnClickAsync does:
            // the filter bar, no Home sections or subtitle (the detail page is closed above).
            LibraryFilterBar.Visibility = Visibility.Visible;
            LibraryHomeSectionsScrollViewer.Visibility = LibraryContentSubtitleText.Visibility = Visibility.Collapsed;
            await LoadSelectedLibraryFilesAsync(library);
        }

        QueueDisplayedNavigationCapture();
        UiPerformanceTrace.RenderAndInteractive(interaction, Dispatcher);
        QueueLibraryPresentationPersistence();
    }

    /// <summary>
    /// Builds the library's options context menu. e.Handled is set first so the click does not
    /// bubble further.
    /// </summary>
    private void LibraryOptionsButton_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        ThreeDotsMenuTrace menuTrace = TraceThreeDotsClick("library_navigation");

        if (sender is not Button { Tag: MediaLibraryData library })
            return;

        ContextMenu menu = CreateQuabenorContextMenu(ContextMenuContext.Library);
        menu.Tag = menuTrace;

        AddConfiguredContextAction(menu, "ReorderLibraries", "Réorganiser", ReorderMediaLibraries);

        // Actions that start asynchronous work discard the returned task, so the menu action
        // returns without waiting for it.
        AddConfiguredContextAction(menu, "AddFile", "Ajouter un fichier à cette médiathèque", () =>
        {
            _ = AddFileToMediaLibraryAsync(library);
        });

        AddConfiguredContextAction(menu, "Synchronize", "Synchroniser les fichiers de cette médiathèque", () =>
        {
            _ = SynchronizeSingleMediaLibraryAsync(library, reportFinalState: true);
        });

        AddConfiguredContextAction(menu, "AdvancedRename", "Gestionnaire de renommage…", () =>
        {
            // The rename manager opens at Background priority, after the current click handling
            // has finished.
            Dispatcher.BeginInvoke(
                new Action(() => OpenRenameManagerForLibrary(library)),
                DispatcherPriority.Background);
        });

        AddConfiguredContextAction(menu, "Desynchronize", "Désynchroniser la médiathèque", () =>
        {
            _ = DesynchronizeMediaLibraryAsync(library);
        });

        AddConfiguredContextAction(menu, "EditLibrary", "Modifier cette médiathèque", () =>
        {
            EditMediaLibrary(library);
        });

        AddConfiguredContextAction(menu, "AdvancedSettings", "Paramètres supplémentaires", () => OpenMediaLibraryAdvancedSettings(library));

        AddConfiguredContextAction(menu, "DeleteLibrary", "Supprimer", () =>
        {
            DeleteMediaLibrary(library);
        });

        OpenContextMenu(menu, sender as Button, PlacementMode.Bottom);
    }

    /// <summary>
    /// Shows the advanced settings dialog modally; the result is applied only when the dialog
    /// returns true with a non-null Result.
    /// </summary>
    private void OpenMediaLibraryAdvancedSettings(MediaLibraryData library)
    {
        var dialog = new MediaLibraryAdvancedSettingsDialog(library);
        dialog.Loaded += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
        dialog.Activated += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);

        if (ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this)) != true || dialog.Result is null)
            return;

        MediaLibraryAdvancedSettingsResult result = dialog.Result;
        // Only visibility, original titles, artwork language and single-season hiding count as
        // presentation changes. A certification country change alone is saved but neither drops
        // caches nor re-renders.
        bool presentationChanged = !string.Equals(library.Visibility, result.Visibility, StringComparison.OrdinalIgnoreCase)
            || library.UseOriginalTitles != result.UseOriginalTitles
            || !string.Equals(library.ArtworkLanguagePreference, result.ArtworkLanguagePreference, StringComparison.OrdinalIgnoreCase)
            || library.HideSingleSeason != result.HideSingleSeason;

        library.Visibility = result.Visibility;
        library.CertificationCountry = result.CertificationCountry;
        library.UseOriginalTitles = result.UseOriginalTitles;
        library.ArtworkLanguagePreference = result.ArtworkLanguagePreference;
        library.HideSingleSeason = result.HideSingleSeason;
        PersistSession(createBackup: false, flushImmediately: false);

        // Caches are dropped before re-rendering so the selected library is drawn with the new
        // settings while keeping the scroll position. An open detail page is then redrawn from its
        // current path and metadata.
        if (presentationChanged)
        {
            InvalidateLibraryPresentationCache(library);
            if (ReferenceEquals(_selectedMediaLibrary, library))
            {
                RenderFilteredLibraryItems(preserveScrollPosition: true);
                if (LibraryMediaDetailsPanel?.Visibility == Visibility.Visible
                    && !string.IsNullOrWhiteSpace(_libraryDetailMediaPath)
                    && _libraryDetailMetadata is not null)
                {
                    ShowLibraryMediaDetails(_libraryDetailMediaPath, _libraryDetailMetadata);
                }
            }
        }

        ShowToast(LocalizationService.Get("Paramètres supplémentaires enregistrés."));
    }
    /// <summary>
    /// Lets the user pick media files, adds those not already covered by the library, persists the
    /// change and then reloads and synchronizes the library.
    /// </summary>
    private async Task AddFileToMediaLibraryAsync(MediaLibraryData library)
    {
        var dialog = new OpenFileDialog
        {
            Title = LocalizationService.Get("Ajouter un fichier à cette médiathèque"),
            Multiselect = true,
            CheckFileExists = true,
            Filter = MediaFileFilter,
            InitialDirectory = Directory.Exists(_lastLibraryFolderPickerPath)
                ? _lastLibraryFolderPickerPath
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        if (ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, DialogOwnerWindow)) != true) return;

        // Paths are trimmed, kept only if the file exists with an extension in MediaExtensions,
        // and deduplicated ignoring case.
        string[] selectedFiles = dialog.FileNames
            .Select(path => path.Trim())
            .Where(path => File.Exists(path) && MediaExtensions.Contains(Path.GetExtension(path)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (selectedFiles.Length == 0)
        {
            ShowToast(LocalizationService.Get("Aucun nouveau fichier à ajouter."));
            return;
        }

        // Folders is only read, so a missing list is not created on the library. Files is created
        // on the library if null because the new paths are appended to it.
        List<string> existingFolders = library.Folders ?? new List<string>();
        List<string> existingFiles = library.Files ??= new List<string>();
        // A file is skipped if it is already listed, ignoring case, or if IsPathInsideFolder
        // reports it inside any of the library's folders.
        String[] filesToAdd = selectedFiles
            .Where(path => !existingFiles.Contains(path, StringComparer.OrdinalIgnoreCase)
                && !existingFolders.Any(folder => IsPathInsideFolder(path, folder)))
            .ToArray();
        if (filesToAdd.Length == 0)
        {
            ShowToast(LocalizationService.Get("Ces fichiers sont déjà présents dans cette médiathèque."));
            return;
        }

        // The folder of the first added file becomes the starting folder of the next picker.
        string? selectedRoot = Path.GetDirectoryName(filesToAdd[0]);
        if (!string.IsNullOrWhiteSpace(selectedRoot)) _lastLibraryFolderPickerPath = selectedRoot;

        // A synchronized library stays synchronized, while a null state becomes false. The stored
        // count is cleared so the next count refresh recomputes it instead of reusing it.
        bool wasSynchronized = library.IsSynchronized == true;

        existingFiles.AddRange(filesToAdd);
        // The cached file list is removed so that the next lookup includes the added files.
        _libraryFileCache.Remove(library);

        if (!wasSynchronized)
            library.IsSynchronized = false;
        library.SynchronizedElementCount = null;
        PersistSession(createBackup: false, flushImmediately: false);
        RefreshLibraryFolders();

        ShowToast(LocalizationService.Format("{0} fichier(s) ajouté(s) à « {1} ».", filesToAdd.Length, library.Name));

        await LoadAndSynchronizeMediaLibraryAsync(library);
    }

    /// <summary>
    /// Needs at least two libraries. Missing counts are computed before the reorder dialog is
    /// shown, known counts are reused, and newly computed counts are also stored in
    /// _libraryElementCounts.
    /// </summary>
    private async void ReorderMediaLibraries()
    {
        if (_mediaLibraries.Count < 2)
            return;

        var elementCounts = new Dictionary<MediaLibraryData, int>(_libraryElementCounts);
        foreach (MediaLibraryData library in _mediaLibraries.ToArray())
        {
            if (elementCounts.ContainsKey(library))
                continue;

            string[] libraryFiles = await GetIndexedLibraryFilesAsync(
                library,
                refreshInBackground: true);
            // The index lookup is awaited, so a window close during it ends the method before the
            // dialog opens.
            if (_isClosing)
                return;

            IReadOnlyDictionary<string, TmdbMediaMetadata> metadata = LoadLibraryMetadataForFiles(library, libraryFiles);
            elementCounts[library] = GetLibraryDisplayCount(library, libraryFiles, metadata);
            _libraryElementCounts[library] = elementCounts[library];
        }

        var dialog = new MediaLibraryReorderDialog(_mediaLibraries, elementCounts);
        dialog.Loaded += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
        dialog.Activated += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
        if (ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this)) != true)
            return;

        // The previous selection is kept if it is still in the reordered list; otherwise the first
        // library is selected, or null if the list is empty.
        MediaLibraryData? selected = _selectedMediaLibrary;
        _mediaLibraries.Clear();
        _mediaLibraries.AddRange(dialog.OrderedLibraries);
        RefreshLibraryFolders();
        _selectedMediaLibrary = selected is not null && _mediaLibraries.Contains(selected)
            ? selected
            : _mediaLibraries.FirstOrDefault();
        // The new order is saved without a backup and without an immediate flush.
        PersistSession(createBackup: false, flushImmediately: false);
    }
}
