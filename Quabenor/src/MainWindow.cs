/*
 * Handles genre navigation inside the selected media library, the display of local data
 * availability, and restoring the global library filter and sort preferences. Selecting a genre
 * may load a file and metadata snapshot off the UI thread, then discards that result when a
 * request generation counter, the selected library or the open detail has changed meanwhile; on
 * failure after applying it restores the previous genre. Availability events from
 * `_localAvailability` are posted to the dispatcher, and bursts of `Changed` events collapse into
 * one refresh through an interlocked flag and a 300 ms delay. While the availability dialog is
 * open, a set of fields records the media path or person it targets, and the synchronization
 * callback reads them.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using FusePlayer.Models;
using FusePlayer.Services;
using FusePlayer.Windows;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// True only when a library is selected, the playlists view is off and neither details panel is
    /// shown; a panel that is still null counts as not visible.
    /// </summary>
    private bool IsLibraryGenreListVisible => _selectedMediaLibrary is not null
        && !_isLibraryPlaylistsVisible
        && LibraryMediaDetailsPanel?.Visibility != Visibility.Visible
        && LibraryPersonDetailsPanel?.Visibility != Visibility.Visible;

    private void UpdateLibraryGenrePresentation()
    {
        // Exits quietly when the breadcrumb panel is not yet created, so the method can be called
        // at any point in the window's life.
        if (LibraryGenreBreadcrumbPanel is null) return;
        var currentGenre = _navigationLocalGenre;
        var showBreadcrumb = IsLibraryGenreListVisible && currentGenre is not null;
        LibraryGenreBreadcrumbPanel.Visibility = showBreadcrumb
            ? Visibility.Visible : Visibility.Collapsed;
        // The title changes only while the genre list is showing; with no genre it falls back to
        // the library name.
        if (!IsLibraryGenreListVisible || _selectedMediaLibrary is not { } library) return;
        LibraryContentTitleText.Text = currentGenre ?? library.Name;
        if (!showBreadcrumb) return;
        // The clear button reads this tag back to find the library it belongs to, so the tag must
        // be the navigation identity and not the display name.
        LibraryGenreLibraryButton.Tag = NavigationService.EnsureLibraryIdentity(library);
        LibraryGenreLibraryName.Text = library.Name;
        // The same localized label serves as both tooltip and accessible name, so screen readers
        // announce what the hover text shows.
        var libraryLabel = LocalizationService.Format(
            "Afficher la médiathèque complète : {0}", library.Name);
        LibraryGenreLibraryButton.ToolTip = libraryLabel;
        AutomationProperties.SetName(LibraryGenreLibraryButton, libraryLabel);
        LibraryGenreCurrentText.Text = currentGenre;
        LibraryContentSubtitleText.Visibility = Visibility.Collapsed;
    }

    private async void LibraryGenreClearButton_OnClick(
        object sender, RoutedEventArgs e)
    {
        // Marks the event handled before the first await, since any change to `e` after that would
        // come too late for routing.
        e.Handled = true;
        var library = LibraryGenreLibraryButton.Tag is string libraryId
            ? NavigationLibrary(libraryId) : null;
        // Ignores a click whose tag no longer points at the selected library, for example when the
        // library was switched before the click was processed.
        if (library is null || library != _selectedMediaLibrary) return;
        await SelectLibraryGenreAsync(null);
        // Focus moves to the title only if, after the await, the same library is still shown and
        // the genre list has really been cleared.
        if (!_isClosing && library == _selectedMediaLibrary
            && IsLibraryGenreListVisible && _navigationLocalGenre is null)
            LibraryContentTitleText.Focus();
    }

    private async Task SelectLibraryGenreAsync(string? genre)
    {
        if (_isClosing || _navigationService.IsRestoring
            || _selectedMediaLibrary is not { } library) return;
        genre = NormalizeLibraryGenreChoice(genre);
        // Choosing the genre already shown does nothing; the comparison ignores case, so "Drame"
        // and "drame" count as the same.
        if (IsLibraryGenreListVisible && string.Equals(
            _navigationLocalGenre, genre, StringComparison.CurrentCultureIgnoreCase)) return;
        // Records the current view in navigation history before anything is changed.
        PushCurrentLibraryNavigationState();
        // Every call increments the counter, and the value kept here is compared after the await.
        // If call A gets 5 and call B gets 6 while A is still loading, A sees 5 ≠ 6 and drops its
        // snapshot.
        var generation = ++_libraryGenreRequestGeneration;
        var sourceDetail = _libraryDetailMediaPath;
        var previousGenre = _navigationLocalGenre;
        // Tells the catch block whether genre state was already changed and has to be rolled back.
        var applied = false;
        try
        {
            // Reloads when the library has no cached file list, or when the in-memory list is
            // empty while the cache holds files.
            if (!_libraryFileCache.TryGetValue(library, out var cachedFiles)
                || (_libraryAllFiles.Length == 0 && cachedFiles.Length != 0))
            {
                var snapshot = await RunScheduled(
                    () => ReadLibraryNavigationSnapshot(library),
                    BackgroundResource.Sql, BackgroundWorkPriority.Interaction);
                // Drops a snapshot that is no longer current: the window is closing, a newer
                // request started, another library was selected, or the open media detail changed
                // during the load.
                if (_isClosing || generation != _libraryGenreRequestGeneration
                    || library != _selectedMediaLibrary
                    || sourceDetail != _libraryDetailMediaPath) return;
                _libraryAllFiles = snapshot.Files;
                _libraryMetadataByFile = snapshot.Metadata;
                _libraryFileCache[library] = snapshot.Files;
            }
            SetLibraryGenreState(library, genre);
            applied = true;
            _isLibraryPlaylistsVisible = false;
            HideLibraryMediaDetails();
            ResetLibraryMediaSelection(true);
            SetLibraryPlaylistsHeaderControlsVisible(false);
            SetLibraryViewModeButtonsVisible(true);
            UpdateLibraryViewModeControls();
            LibraryPlaylistsPanel.Visibility = Visibility.Collapsed;
            LibraryFilterBar.Visibility = Visibility.Visible;
            UpdateLibraryFilterValueChoices();
            RenderFilteredLibraryItems();
            QueueDisplayedNavigationCapture();
        }
        catch (Exception ex)
        {
            // Before anything was applied, a failure from an outdated request is ignored without a
            // toast; after applying, only closing or a library switch suppresses the handling.
            if (_isClosing || library != _selectedMediaLibrary
                || (!applied && generation != _libraryGenreRequestGeneration)) return;
            if (applied)
            {
                // Restores the genre that was active before this request and tries to render again
                // with it.
                SetLibraryGenreState(library, previousGenre);
                try
                {
                    UpdateLibraryFilterValueChoices();
                    RenderFilteredLibraryItems();
                }
                catch (Exception rollbackEx)
                {
                    // If re-rendering also fails, only the header and breadcrumb are refreshed and
                    // the second error is logged with `phase=recovery`.
                    UpdateLibraryGenrePresentation();
                    UiPerformanceTrace.Event(
                        "LIBRARY_GENRE_NAVIGATION_FAILED", $"phase=recovery error={rollbackEx}");
                }
                QueueDisplayedNavigationCapture();
            }
            UiPerformanceTrace.Event(
                "LIBRARY_GENRE_NAVIGATION_FAILED",
                $"library={library.NavigationId} genre={genre} error={ex}");
            ShowToast(LocalizationService.Get(
                "Impossible d’afficher ce genre. Réessayez."));
        }
    }

    /// <summary>
    /// Runs on a background worker through `RunScheduled`. Metadata is kept case-insensitively only
    /// for paths in `SynchronizedFiles` when that list has entries; when it is empty, all summaries
    /// are kept if `IsSynchronized` is true and none are kept otherwise.
    /// </summary>
    private (string[] Files, IReadOnlyDictionary<string, TmdbMediaMetadata> Metadata)
        ReadLibraryNavigationSnapshot(MediaLibraryData library)
    {
        var files = _mediaRepository.ReadNavigationLibraryFiles(library);
        var summaries = _mediaRepository.LoadSummariesForFiles(files);
        var allowed = (library.SynchronizedFiles ?? [])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var metadata = summaries
            .Where(pair => allowed.Count > 0
                ? allowed.Contains(pair.Key) : library.IsSynchronized == true)
            .ToDictionary(
                pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        return (files, metadata);
    }

    /// <summary>
    /// Drops every per-library presentation, episode and collection cache for `library` and bumps
    /// `_collectionRevision`. When the library is the selected one, it also advances the refresh,
    /// render and collection generations so pending work is treated as stale, cancels the
    /// collection computation, and then reapplies controls and renders.
    /// </summary>
    private void RefreshLibraryTypeContext(MediaLibraryData library)
    {
        InvalidateLibraryPresentationCache(library);
        _librarySeriesEpisodeIndexes.Remove(library);
        _libraryAdditionalLookupCache = null;
        _collectionGroups.Remove(library);
        _collectionRevision++;
        if (_selectedMediaLibrary == library)
        {
            _libraryRefreshGeneration++;
            _libraryRenderGeneration++;
            _collectionGeneration++;
            _collectionCancellation?.Cancel();
            _collectionFilesInput = null;
            _collectionLibraryTypeInput = null;
            _incompleteCollectionGroups = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            ApplyGlobalLibraryFilterControls();
            RenderFilteredLibraryItems();
        }
        UiPerformanceTrace.Event(
            "LIBRARY_TYPE_CONTEXT_CHANGED",
            $"library_id={library.NavigationId} type={library.Type} source=configured-library");
    }

    private void AuditLibraryMediaTypes(
        MediaLibraryData library,
        IReadOnlyDictionary<string, TmdbMediaMetadata> metadata)
    {
        // The set of logged mismatches is cleared once it holds more than 4096 keys, so it stays
        // bounded; mismatches logged earlier can then be logged again.
        if (_loggedMediaTypeMismatches.Count > 4096) _loggedMediaTypeMismatches.Clear();
        // `TryAdd` returns false for a key already seen, so only new combinations of library,
        // type, path, TMDB type and series id are kept; `ToArray` evaluates this once.
        var conflicts = metadata
            .Where(pair => LibraryMediaTypePolicy.Resolve(library.Type, pair.Value).Mismatch)
            .Where(pair => _loggedMediaTypeMismatches.TryAdd(
                string.Join('|', library.NavigationId, library.Type, pair.Key,
                    pair.Value.MediaType, pair.Value.SeriesTmdbId), 0))
            .ToArray();
        if (conflicts.Length == 0) return;
        try
        {
            // Looks up all conflict ids in a single repository call; paths without an id are
            // logged as "unindexed".
            var ids = _mediaRepository.FindMediaIds(conflicts.Select(pair => pair.Key));
            foreach (var (path, item) in conflicts)
            {
                var effective = LibraryMediaTypePolicy.Resolve(library.Type, item);
                UiPerformanceTrace.Event(
                    "MediaTypeConsistencyMismatch",
                    $"library_id={library.NavigationId} library={library.Name} " +
                    $"media_id={ids.GetValueOrDefault(path) ?? "unindexed"} " +
                    $"title={item.DisplayTitle} library_type={library.Type} " +
                    $"media_type={effective.Kind} tmdb_type={item.MediaType} " +
                    $"tmdb_id={item.TmdbId} series_id={item.SeriesTmdbId} " +
                    $"type_origin={effective.Origin} " +
                    $"resolution=read-only-projection association_unchanged=true " +
                    $"path={path}");
            }
        }
        catch (Exception ex)
        {
            // A failed id lookup produces one summary event with the conflict count, and nothing
            // is rethrown, so the audit never interrupts its caller.
            UiPerformanceTrace.Event(
                "MediaTypeConsistencyMismatch",
                $"library_id={library.NavigationId} library_type={library.Type} " +
                $"conflicts={conflicts.Length} id_lookup_failed={ex}");
        }
    }

    private void RestoreGlobalLibraryViewPreferences(PlayerSession session)
    {
        // A session with no stored display filter is treated as needing migration, and its value
        // is then seeded from the navigation history.
        _libraryViewPreferenceMigrationNeeded = session.LibraryDisplayFilter is null;
        var migrationSeed = _libraryViewPreferenceMigrationNeeded
            ? _navigationService.LastKnownLibraryFilterForMigration : null;
        var restoredFilter = ResolveLibraryFilterKey(
            session.LibraryDisplayFilter ?? migrationSeed, LibraryStatusFilterKeys);
        // Any key outside `LibraryStatusFilterKeys` falls back to "Tous".
        _libraryDisplayFilterKey = LibraryStatusFilterKeys.Contains(
            restoredFilter, StringComparer.Ordinal)
                ? restoredFilter : "Tous";
        if (_libraryViewPreferenceMigrationNeeded)
            UiPerformanceTrace.Event(
                "LIBRARY_VIEW_PREFERENCES_MIGRATED",
                $"source={(migrationSeed is null ? "defaults" : "latest-library-history")} " +
                $"filter={_libraryDisplayFilterKey} sort={_librarySortCriterionKey} " +
                $"descending={_librarySortDescending}");
    }

    private void QueueGlobalLibraryViewPreferenceMigration()
    {
        // The flag is cleared before the save is posted, so repeated calls queue at most one save.
        if (!_libraryViewPreferenceMigrationNeeded) return;
        _libraryViewPreferenceMigrationNeeded = false;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
            new Action(() => { if (!_isClosing) PersistSession(createBackup: true); }));
    }

    /// <summary>
    /// The stored direction belongs only to the stored criterion; any other current sort key uses
    /// its own default direction.
    /// </summary>
    private bool CurrentLibrarySortDescending() =>
        string.Equals(
            CurrentLibrarySortKey(), _librarySortCriterionKey, StringComparison.Ordinal)
                ? _librarySortDescending : GetDefaultSortDescending(CurrentLibrarySortKey());

    private void ApplyGlobalLibraryFilterControls(
        LibraryNavigationState? navigation = null)
    {
        var wasUpdating = _isUpdatingLibraryFilters;
        // The previous flag value is saved and restored in `finally`, so nested calls keep the
        // outer caller's state; the flag stays set while the combos are filled here.
        _isUpdatingLibraryFilters = true;
        try
        {
            var statusKeys = GetAvailableLibraryStatusFilterKeys();
            var sortKeys = GetAvailableLibrarySortCriterionKeys();
            var effectiveStatus = LibraryDisplayFilterCatalog.ResolveSelection(
                _libraryDisplayFilterKey, statusKeys);
            var statusIndex = Array.IndexOf(statusKeys, effectiveStatus);
            var sortIndex = Array.IndexOf(
                sortKeys, _librarySortCriterionKey);
            // An unknown sort criterion falls back to "Aucun tri", and to the first entry if that
            // key is missing too.
            if (sortIndex < 0) sortIndex = Array.IndexOf(sortKeys, "Aucun tri");
            // The combos show localized labels, but their indexes line up with `statusKeys` and
            // `sortKeys`, so index lookups stay on the raw keys.
            LibraryStatusFilterCombo.ItemsSource = statusKeys
                .Select(LocalizationService.Get).ToArray();
            LibrarySortCriterionCombo.ItemsSource = sortKeys
                .Select(LocalizationService.Get).ToArray();
            LibraryStatusFilterCombo.SelectedIndex = statusIndex >= 0
                ? statusIndex : statusKeys.Length > 0 ? 0 : -1;
            LibrarySortCriterionCombo.SelectedIndex = sortIndex >= 0
                ? sortIndex : sortKeys.Length > 0 ? 0 : -1;
            UpdateLibraryFilterValueChoices();
            // Set again after `UpdateLibraryFilterValueChoices` so that the value selection below
            // still runs with the flag on.
            _isUpdatingLibraryFilters = true;
            // Restores the saved filter value only when the saved sort matches the current one and
            // the value is still offered; the Genre sort is skipped here.
            if (navigation is not null && CurrentLibrarySortKey() != "Genre")
                LibraryFilterValueCombo.SelectedItem = string.Equals(
                    navigation.Sort, CurrentLibrarySortKey(), StringComparison.Ordinal)
                    && _libraryFilterValues.Contains(navigation.FilterValue)
                        ? navigation.FilterValue : null;
        }
        finally { _isUpdatingLibraryFilters = wasUpdating; }
        // Runs after the flag is restored, outside the updating state.
        UpdateSortDirectionControls();
    }

    /// <summary>
    /// Created on first use and reused after that; `Closed` stops it only if it was ever created.
    /// </summary>
    private LocalDataCompletionService LocalDataCompletion =>
        _localDataCompletion ??= new LocalDataCompletionService(
            _tmdbMetadataService, _localAvailability, _backgroundTaskScheduler);

    private void InitializeLocalAvailability()
    {
        _localAvailability.ValidationProgress += LocalValidation_OnProgress;
        _localAvailability.Changed += LocalAvailability_OnChanged;
        _localAvailability.CacheFileChanged += LocalAvailability_OnCacheFileChanged;
        // Unsubscribes on close and cancels pending library and media availability checks, so no
        // callback reaches a window that is closing.
        Closed += (_, _) =>
        {
            _localAvailability.ValidationProgress -= LocalValidation_OnProgress;
            _localAvailability.Changed -= LocalAvailability_OnChanged;
            _localAvailability.CacheFileChanged -= LocalAvailability_OnCacheFileChanged;
            _localLibraryAvailabilityCancellation?.Cancel();
            _localMediaAvailabilityCancellation?.Cancel();
            _localDataCompletion?.Stop();
        };
        LibraryDetailLocalAvailabilityText.MouseLeftButtonUp
            += LocalAvailability_OnClick;
        LibraryPersonLocalAvailabilityText.MouseLeftButtonUp
            += LocalAvailability_OnClick;
    }

    private void LocalValidation_OnProgress(
        LocalDataValidationView view, bool checking)
    {
        // Progress can arrive from a background thread, so the update is posted to the dispatcher
        // and checked again for closing there.
        if (_isClosing || Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            if (_isClosing) return;
            var current = _selectedMediaLibrary;
            // Ignores a view for a library key or normalized language other than the currently
            // selected library's.
            if (current is null
                || LibraryIndexStore.GetLibraryKey(current) != view.LibraryKey
                || TmdbPersonStore.NormalizeLanguage(TmdbMetadataService.ResolveLanguage(
                    current.Language)) != view.Language) return;
            ApplyLocalValidationView(view, checking);
        }));
    }

    private void ApplyLocalValidationView(
        LocalDataValidationView view, bool checking)
    {
        LibraryLocalAvailabilityText.Text = checking
            ? LocalizationService.FormatKey(
                "Library.Availability.CheckingSummary", view.Summary.Label)
            : view.Summary.Label;
        // The tooltip combines details, the local time of the last check and, when present, the
        // last error on its own line.
        LibraryLocalAvailabilityText.ToolTip = view.Summary.Details + "\n"
            + LocalizationService.FormatKey(
                "Library.Availability.LastChecked", view.CheckedUtc.ToLocalTime())
            + (view.LastError is null ? ""
            : "\n" + view.LastError);
        ApplyLocalCompletionButtonState(view.Summary);
    }

    private void ApplyLocalCompletionButtonState(
        LibraryAvailabilitySummary? summary)
    {
        // The completion button shows only when some items are incomplete, and stays disabled
        // while a completion run is active.
        var visible = summary is not null && summary.Incomplete > 0;
        LibraryCompleteLocalDataButton.Visibility = visible
            ? Visibility.Visible : Visibility.Collapsed;
        LibraryCompleteLocalDataButton.IsEnabled = visible && !_localCompletionRunning;
    }

    private void LocalAvailability_OnCacheFileChanged(string path)
    {
        // When the artwork cache held the changed file, person portraits are flagged dirty; files
        // whose names start with "season-" also flag season posters and queue an update.
        if (_artworkCache.Invalidate(path))
            Interlocked.Exchange(ref _personPortraitAssetDirty, 1);
        if (Path.GetFileName(path).StartsWith(
            "season-", StringComparison.OrdinalIgnoreCase))
        {
            Interlocked.Exchange(ref _seasonPosterAssetDirty, 1);
            QueueSeasonArtworkUpdate();
        }
    }

    private void LocalAvailability_OnClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Reacts only to a TextBlock whose tag holds an availability result.
        if (sender is not TextBlock { Tag: LocalAvailabilityResult result }) return;
        e.Handled = true;
        // Only one details dialog can be open at a time; a second click brings the open one to the
        // front.
        if (_localAvailabilityDetailsDialog is { IsVisible: true } open)
        {
            open.Activate();
            return;
        }
        // Which text was clicked decides whether the dialog is about the open media or the open
        // person.
        var mediaAvailability = ReferenceEquals(sender, LibraryDetailLocalAvailabilityText);
        var mediaPath = mediaAvailability ? _libraryDetailMediaPath : null;
        var entityName = mediaAvailability ? LibraryDetailTitleText.Text : LibraryPersonNameText.Text;
        var dialog = new LocalAvailabilityDialog(
            result, entityName, targets => SynchronizeLocalAvailabilityAsync(targets, entityName));
        // These fields describe the dialog's target while it is open, and
        // `SynchronizeLocalAvailabilityAsync` reads them from its callback. The `finally` block
        // clears them even when the dialog throws.
        _localAvailabilityDetailsDialog = dialog;
        _localAvailabilityDetailsSource = sender as TextBlock;
        _localAvailabilityDetailsMediaPath = mediaPath;
        _localAvailabilityDetailsPersonId = mediaAvailability ? 0 : _libraryPersonTmdbId;
        try
        {
            ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this));
        }
        finally
        {
            _localAvailabilityDetailsDialog = null;
            _localAvailabilityDetailsSource = null;
            _localAvailabilityDetailsMediaPath = null;
            _localAvailabilityDetailsPersonId = 0;
        }
        if (_isClosing) return;
        // The dialog can ask for the background tasks view once it has closed.
        if (dialog.RequestedAction == LocalAvailabilityDialogAction.OpenTasks)
            LibraryTasksButton_OnClick(sender, new RoutedEventArgs());
    }

    private void LocalAvailability_OnChanged()
    {
        // The first event sets the flag from 0 to 1; later events return until the posted refresh
        // resets it. Three changes within 100 ms give one refresh about 300 ms later.
        if (_isClosing || Interlocked.Exchange(
            ref _localAvailabilityRefreshQueued, 1) != 0) return;
        _ = Task.Delay(300).ContinueWith(_ =>
        {
            if (_isClosing) return;
            try
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    Interlocked.Exchange(ref _localAvailabilityRefreshQueued, 0);
                    RefreshVisibleLocalAvailability();
                }));
            }
            catch (InvalidOperationException)
            {
                // If posting fails with InvalidOperationException, the flag is reset so later
                // changes can queue a refresh again.
                Interlocked.Exchange(ref _localAvailabilityRefreshQueued, 0);
            }
        }, TaskScheduler.Default);
    }

    private async Task SynchronizeLocalAvailabilityAsync(
        IReadOnlyList<LocalAvailabilityTarget> requested, string entityName)
    {
        if (_isClosing) return;
        // Throws when synchronization is disabled in safe mode, so the dialog's callback receives
        // the error.
        if (!_safeMode.IsEnabled(SafeModeComponent.Synchronization))
            throw new InvalidOperationException("Réactivez la synchronisation dans le mode sans échec.");
        try
        {
            // A person id above zero targets that person; otherwise the target is the media path,
            // or an empty string when there is none.
            var target = _localAvailabilityDetailsPersonId > 0
                ? BackgroundTaskElementResolver.Person(
                    _localAvailabilityDetailsPersonId, entityName)
                : BackgroundTaskElementResolver.Media(
                    _localAvailabilityDetailsMediaPath ?? "", entityName, null, null, null, null);
            var result = await LocalDataCompletion.SynchronizeAsync(
                requested, entityName, target);
            if (!_isClosing) ShowToast(result.Message);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is shown as a toast and not rethrown; any other error is logged and
            // rethrown to the caller.
            if (!_isClosing)
                ShowToast("Synchronisation suspendue ou annulée; consulter les tâches en arrière-plan.");
        }
        catch (Exception ex)
        {
            UiPerformanceTrace.Event("LOCAL_DATA_ERROR", ex.ToString());
            throw;
        }
        finally
        {
            // Runs after success or failure: availability is invalidated, then the open dialog is
            // refreshed with `forceApply` before the visible views.
            _localAvailability.Invalidate();
            if (!_isClosing)
            {
                await RefreshOpenLocalAvailabilityAsync(forceApply: true);
                RefreshVisibleLocalAvailability();
            }
        }
    }

    private void RefreshVisibleLocalAvailability()
    {
        if (_isClosing) return;
        // The open dialog refreshes without being awaited, alongside the rest of this method.
        if (_localAvailabilityDetailsDialog is not null)
            _ = RefreshOpenLocalAvailabilityAsync(forceApply: false);
        _smartPlaylistService.InvalidateAvailability(_customPlaylists);
        if (_isLibraryPlaylistsVisible)
        {
            if (_selectedCustomPlaylist?.Kind == "SmartPlaylist")
                RefreshCustomPlaylistMediaCards();
            else if (_selectedCustomPlaylist == null)
                RefreshLibraryPlaylistsCards();
        }
        // Refresh order: the person panel comes before the media panel, which comes before the
        // library summary, and each earlier case returns.
        if (LibraryPersonDetailsPanel.Visibility == Visibility.Visible
            && _libraryPersonTmdbId > 0)
        {
            RefreshDisplayedPersonPortraitAsync(
                _libraryPersonTmdbId, _libraryPersonViewGeneration);
            QueuePersonAvailability(new TmdbPersonMetadata
            {
                TmdbId = _libraryPersonTmdbId,
                ProfileLocalPath = _libraryPersonDisplayedPortraitPath
            });
            return;
        }
        if (LibraryMediaDetailsPanel.Visibility == Visibility.Visible
            && !string.IsNullOrWhiteSpace(_libraryDetailMediaPath))
        {
            QueueMediaAvailability(_libraryDetailMediaPath, _libraryDetailMetadata);
            return;
        }
        // The library summary is skipped while TMDB synchronization is in progress or while a
        // "cache.profile-preparation" task is running.
        if (_selectedMediaLibrary is { } library && LibraryFilterBar.Visibility == Visibility.Visible
            && !_tmdbSynchronizationInProgress
            && !_backgroundTaskScheduler.GetTasksSnapshot().Any(task =>
                task.Kind == "cache.profile-preparation" && task.State == "Running"))
            QueueLibraryAvailabilitySummary(library, _libraryAllFiles);
    }
}
