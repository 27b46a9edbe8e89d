/*
 * Opens a modeless TMDB association dialog for one library file and, once the user picks a result,
 * fetches full metadata in the background, saves it through the worker, checks the saved rows and
 * refreshes the library view. For series libraries, the chosen show is applied to every indexed
 * file in the same folder group, with each file's own season and episode. The two main methods
 * share state on the window. They use the set of open association dialogs, the frontmost one, and
 * LibrarySyncStatusText, whose earlier text and visibility are captured before the dialog opens
 * and restored when it closes. Each saved change is recorded in the operation journal so it can be
 * undone. If it is never confirmed, it is flagged for recovery.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Completes synchronously. The real work runs later from the dialog's Closed handler. Nothing
    /// happens when the file no longer exists or no library is given or selected.
    /// </summary>
    private Task OpenLibraryMediaAssociationAsync(
        string path,
        MediaLibraryData? libraryOverride = null)
    {
        var selectedLibrary = libraryOverride ?? _selectedMediaLibrary;
        if (!File.Exists(path) || selectedLibrary is null)
        {
            return Task.CompletedTask;
        }

        GetLibraryCardSnapshot(
            selectedLibrary,
            out _,
            out var cachedMetadata);
        // The cached entry, if any, supplies the previous search query and media type used to
        // prefill the dialog.
        cachedMetadata.TryGetValue(path, out var existingMetadata);
        var seriesAssociationTitle = IsSeriesLibrary(selectedLibrary.Type)
            ? GetSeriesAssociationTitle(path, selectedLibrary)
            : null;
        // Title precedence is the series association title, then the previous MatchedQuery
        // trimmed, then the local series display title (series libraries) or the bare file name.
        // For a movie library with no cached match, "D:\Films\Heat.mkv" gives "Heat".
        var searchTitle = string.IsNullOrWhiteSpace(seriesAssociationTitle)
            ? !string.IsNullOrWhiteSpace(existingMetadata?.MatchedQuery)
                ? existingMetadata.MatchedQuery.Trim()
                : IsSeriesLibrary(selectedLibrary.Type)
                    ? GetLocalSeriesDisplayTitle(path, selectedLibrary)
                    : Path.GetFileNameWithoutExtension(path)
            : seriesAssociationTitle;
        // Any blank result still falls back to the file name, so the dialog never opens with an
        // empty query.
        searchTitle = string.IsNullOrWhiteSpace(searchTitle)
            ? Path.GetFileNameWithoutExtension(path)
            : searchTitle.Trim();
        // For series, the folder title tries the directory title first, then the association
        // title, then the local display title. Other library types pass null.
        var seriesFolderTitle = IsSeriesLibrary(selectedLibrary.Type)
            ? GetSeriesDirectoryTitle(path) ?? seriesAssociationTitle ??
                GetLocalSeriesDisplayTitle(path, selectedLibrary)
            : null;
        // Records whether this file's detail page was showing, compared case-insensitively. After
        // saving, the page is then shown again with the new match.
        var wasDetailPage = selectedLibrary == _selectedMediaLibrary &&
            string.Equals(_libraryDetailMediaPath, path, StringComparison.OrdinalIgnoreCase);
        // Stops searches still pending in other open association dialogs. The loop runs over a
        // snapshot copy of the collection.
        foreach (var activeDialog in _activeLibraryAssociationDialogs.ToArray())
        {
            activeDialog.CancelPendingSearch();
        }
        // Series libraries force "tv" and movie libraries force "movie". Any other kind reuses the
        // cached media type, which may be null.
        var initialMediaType = LibraryMediaTypePolicy.ContentKinds(selectedLibrary.Type) switch
        {
            LibraryContentKinds.Series => "tv",
            LibraryContentKinds.Movies => "movie",
            _ => existingMetadata?.MediaType
        };
        var dialog = new TmdbAssociationDialog(
            _tmdbMetadataService,
            path,
            searchTitle,
            selectedLibrary.Language,
            seriesFolderTitle,
            existingMetadata,
            initialMediaType)
        {
            UseModelessPresentation = true
        };
        _activeLibraryAssociationDialogs.Add(dialog);
        _frontmostLibraryAssociationDialog = dialog;
        // Each activation makes that dialog the frontmost one, which
        // RestoreFrontmostLibraryAssociationDialog later raises again.
        dialog.Activated += (_, _) => _frontmostLibraryAssociationDialog = dialog;
        // On close, the dialog leaves the tracking list. If it was frontmost, the first
        // still-visible dialog takes its place, or null when none is left.
        dialog.Closed += (_, _) =>
        {
            _activeLibraryAssociationDialogs.Remove(dialog);
            if (_frontmostLibraryAssociationDialog == dialog)
            {
                _frontmostLibraryAssociationDialog = _activeLibraryAssociationDialogs
                    .FirstOrDefault(candidate => candidate.IsVisible);
            }
        };
        // Captured before the dialog can post any status, so the bar can be put back exactly as it
        // was.
        var previousAssociationStatus = LibrarySyncStatusText.Text;
        var previousAssociationStatusVisibility = LibrarySyncStatusText.Visibility;
        // Mirrors the dialog's progress messages into the main status bar, except while the window
        // is closing.
        dialog.StatusChanged += status =>
        {
            if (_isClosing)
            {
                return;
            }

            LibrarySyncStatusText.Text = status;
            LibrarySyncStatusText.Visibility = Visibility.Visible;
        };
        try
        {
            // Registered after the tracking handler, so the dialog is already out of the active
            // list when this runs. With no selected result, the status is restored unless a TMDB
            // synchronization currently owns the status bar.
            dialog.Closed += (_, _) =>
            {
                if (_isClosing)
                {
                    return;
                }

                if (dialog.SelectedResult is null)
                {
                    if (!_tmdbSynchronizationInProgress)
                    {
                        LibrarySyncStatusText.Text = previousAssociationStatus;
                        LibrarySyncStatusText.Visibility = previousAssociationStatusVisibility;
                    }
                    return;
                }

                // Started without awaiting. The method catches and reports its own errors.
                _ = CompleteLibraryMediaAssociationAsync(
                    path,
                    selectedLibrary,
                    dialog,
                    wasDetailPage,
                    previousAssociationStatus,
                    previousAssociationStatusVisibility);
            };
            // Non-modal, so this call returns at once. A failure while showing restores the status
            // in the catch below and is rethrown.
            ShowAuxiliaryDialog(dialog, modal: false);
        }
        catch
        {
            if (!_isClosing && !_tmdbSynchronizationInProgress)
            {
                LibrarySyncStatusText.Text = previousAssociationStatus;
                LibrarySyncStatusText.Visibility = previousAssociationStatusVisibility;
            }
            throw;
        }
        return Task.CompletedTask;
    }

    private async Task CompleteLibraryMediaAssociationAsync(
        string path,
        MediaLibraryData selectedLibrary,
        TmdbAssociationDialog dialog,
        bool wasDetailPage,
        string previousAssociationStatus,
        Visibility previousAssociationStatusVisibility)
    {
        // Set on every error path so the finally block leaves the error message visible instead of
        // restoring the earlier status.
        var keepAssociationErrorVisible = false;
        // Stays null until the journal entry is created. The finally block only checks the journal
        // when it exists.
        QuabenorJournalEntry? journalEntry = null;
        try
        {
            LibrarySyncStatusText.Text = LocalizationService.Get(
                "Chargement des détails et des affiches…");
            LibrarySyncStatusText.Visibility = Visibility.Visible;
            BackgroundSchedulerTrace.Event(
                "ASSOCIATION_METADATA_REQUESTED",
                $"path={path} tmdb_id={dialog.SelectedResult?.TmdbId} " +
                $"type={dialog.SelectedResult?.MediaType}");
            // Metadata creation runs through the background scheduler and is cancelled by the
            // application-wide cancellation token.
            var createdMetadata = await _backgroundTaskScheduler
                .ScheduleAsync<TmdbMediaMetadata?>(
                    "tmdb.manual-association",
                    BackgroundWorkPriority.UserSynchronization,
                    BackgroundResource.Coordination,
                    (token) =>
                    _tmdbMetadataService.CreateMetadataForSearchResultAsync(
                        path,
                        dialog.SelectedResult,
                        selectedLibrary.Language,
                        token,
                        selectedLibrary),
                    cancellationToken: ApplicationStartup.Cancellation);
            var metadata = createdMetadata;
            // A null result ends the flow before anything is written or journaled.
            if (metadata is null)
            {
                keepAssociationErrorVisible = true;
                LibrarySyncStatusText.Text = LocalizationService.Get(
                    "Les détails TMDB n’ont pas pu être chargés.");
                ShowToast(LocalizationService.Get("Les détails TMDB n’ont pas pu être chargés."));
                return;
            }
            metadata.IsManualAssociation = true;
            BackgroundSchedulerTrace.Event(
                "ASSOCIATION_METADATA_RECEIVED",
                $"path={path} tmdb_id={metadata.TmdbId} type={metadata.MediaType} " +
                $"cast={metadata.Cast.Count} poster_ref={metadata.PosterLocalPath} " +
                $"backdrop_ref={metadata.BackdropLocalPath}");

            GetLibraryCardSnapshot(
                selectedLibrary,
                out var indexedFiles,
                out var cachedMetadata);
            // Falls back to loading the indexed files when the cached snapshot has none, because
            // series grouping needs the full file list.
            var associationFiles = indexedFiles.Length > 0
                ? indexedFiles
                : await GetIndexedLibraryFilesAsync(selectedLibrary, rescan: false,
                    createMissingRecord: true);
            var associationMetadata = await RunScheduled(() =>
                BuildManualAssociationMetadata(path, metadata, selectedLibrary, associationFiles),
                BackgroundResource.Cpu,
                BackgroundWorkPriority.UserSynchronization);
            // A runtime entered in the dialog only overrides the movie entry of the associated
            // file, and only when it is positive.
            if (dialog.RequestedRuntimeMinutes is { } requestedRuntimeMinutes
                && requestedRuntimeMinutes > 0)
            {
                foreach (var entry in associationMetadata.Where(entry
                    => entry.MediaType == "movie" &&
                    string.Equals(entry.FilePath, path, StringComparison.OrdinalIgnoreCase)))
                {
                    entry.RuntimeMinutes = requestedRuntimeMinutes;
                }
            }
            var affectedPaths = associationMetadata.Select(entry => entry.FilePath)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // The current database rows for every affected file become the journal's "before"
            // state for undo.
            var previousMetadata = await RunScheduled(
                () => _mediaRepository.LoadForFiles(affectedPaths),
                BackgroundResource.Sql,
                BackgroundWorkPriority.Visible);
            journalEntry = _operationJournal.Create(
                "TmdbAssociation",
                $"Association TMDB modifiée : {Path.GetFileName(path)}",
                QuabenorOperationJournal.MediaIdForPath(path),
                previousMetadata.Values.ToArray(),
                associationMetadata,
                affectedPaths,
                true);
            _operationJournal.Start(journalEntry.Id);
            // A write the worker does not confirm leaves the entry flagged for recovery. It does
            // not complete it.
            var metadataPersisted = await ApplyLibraryMediaEditWithWorkerAsync(associationMetadata);
            if (!metadataPersisted)
            {
                _operationJournal.RequireRecovery(
                    journalEntry.Id,
                    "Le worker n’a pas confirmé l’écriture de l’association TMDB.");
                keepAssociationErrorVisible = true;
                LibrarySyncStatusText.Text = LocalizationService.Get(
                    "Quabenor Library n’a pas pu enregistrer l’association.");
                ShowToast(LocalizationService.Get(
                    "Quabenor Library n’a pas pu enregistrer l’association."));
                return;
            }
            var persistedAssociations = await RunScheduled(
                () => _mediaRepository.LoadForFiles(
                    associationMetadata.Select(entry => entry.FilePath)),
                BackgroundResource.Sql,
                BackgroundWorkPriority.Visible);
            // Re-reads the saved rows and rejects the save if any file is missing or the counts
            // differ. It also rejects it when the TMDB id differs (series compare the series id)
            // or the requested movie runtime did not stick. The exception reaches the generic
            // catch, and the finally block flags the still-running journal entry.
            if (persistedAssociations.Count != associationMetadata.Count ||
                associationMetadata.Any(expected =>
                    !persistedAssociations.TryGetValue(expected.FilePath, out var saved) ||
                    (IsSeriesLibrary(selectedLibrary.Type)
                        ? GetSeriesTmdbId(saved) != GetSeriesTmdbId(expected)
                        : saved.TmdbId != expected.TmdbId) ||
                    (dialog.RequestedRuntimeMinutes is { } runtime && runtime > 0 &&
                        expected.MediaType == "movie" &&
                        string.Equals(expected.FilePath, path, StringComparison.OrdinalIgnoreCase) &&
                        saved.RuntimeMinutes != expected.RuntimeMinutes)))
            {
                throw new InvalidOperationException(
                    LocalizationService.GetKey("Library.Association.SavedMatchMismatch"));
            }
            // The journal's "after" state is taken from what was actually saved, not from what was
            // sent.
            _operationJournal.UpdateAfter(
                journalEntry.Id,
                persistedAssociations.Values.ToArray());
            _operationJournal.Complete(journalEntry.Id, undoable: true);
            ShowLatestOperation(journalEntry.Id);
            BackgroundSchedulerTrace.Event(
                "ASSOCIATION_PERSISTENCE_CONFIRMED",
                $"path={path} tmdb_id={metadata.TmdbId} type={metadata.MediaType} " +
                $"files={persistedAssociations.Count}");
            QueueAssociatedMediaLocalDataCompletion(
                selectedLibrary,
                associationFiles,
                [.. persistedAssociations.Values]);
            // Passing an empty list clears any synchronization problems recorded for the
            // re-associated files.
            ReplaceSynchronizationProblemsForFiles(
                selectedLibrary,
                [.. associationMetadata.Select(entry => entry.FilePath)], []);
            // When the window is closing, the UI refresh is skipped. The journal entry is already
            // complete at this point.
            if (_isClosing)
            {
                return;
            }
            // Builds a new case-insensitive map from the cache, then overlays the saved rows.
            var refreshedMetadata = new Dictionary<string, TmdbMediaMetadata>(
                cachedMetadata,
                StringComparer.OrdinalIgnoreCase);
            foreach (var entry in persistedAssociations)
            {
                refreshedMetadata[entry.Key] = entry.Value;
            }
            foreach (var entry in associationMetadata)
            {
                // Creates the list if it is null, then adds each re-associated file once, compared
                // case-insensitively.
                if (!(selectedLibrary.SynchronizedFiles ??= []).Contains(
                    entry.FilePath, StringComparer.OrdinalIgnoreCase))
                {
                    selectedLibrary.SynchronizedFiles.Add(entry.FilePath);
                }
            }
            UpdateLibraryPresentationCache(selectedLibrary,
                [.. associationFiles], refreshedMetadata);
            PersistSession();
            // When this library's home view is not on screen, only a deferred refresh is queued.
            // The toast and dialog restore below are skipped.
            if (!_isLibraryHomeVisible || _selectedMediaLibrary != selectedLibrary)
            {
                QueueLibraryHomeSectionsRefresh();
                return;
            }
            _libraryMetadataByFile = refreshedMetadata;
            _libraryElementCounts[selectedLibrary] = GetLibraryDisplayCount(
                selectedLibrary,
                [.. associationFiles],
                _libraryMetadataByFile);
            if (_libraryElementCountLabels.TryGetValue(
                selectedLibrary, out var countLabel))
            {
                countLabel.Text = LocalizationService.Format(
                    "{0} éléments", _libraryElementCounts[selectedLibrary]);
            }
            UpdateLibraryFilterValueChoices();
            // Only the affected items are rendered again.
            RenderFilteredLibraryItems(
                associationMetadata.Select(entry => entry.FilePath).ToArray());
            // Prefers the saved row. It falls back to the fetched metadata when no row exists for
            // the path.
            if (wasDetailPage)
            {
                ShowLibraryMediaDetails(path,
                    persistedAssociations.TryGetValue(path, out var savedMetadata)
                        ? savedMetadata
                        : metadata);
            }
            ShowToast(LocalizationService.Get("Association TMDB mise à jour."));
            // Raises the remaining frontmost association dialog again after the view has been
            // updated.
            RestoreFrontmostLibraryAssociationDialog();
        }
        catch (OperationCanceledException)
            when (_isClosing || ApplicationStartup.Cancellation.IsCancellationRequested)
        {
            // Only swallowed when the app is closing or the startup token is cancelled. Any other
            // cancellation reaches the generic catch.
            BackgroundSchedulerTrace.Event(
                "ASSOCIATION_CANCELLED",
                "path=" + path + " reason=application-closing");
        }
        catch (TmdbNotConfiguredException)
        {
            keepAssociationErrorVisible = true;
            LibrarySyncStatusText.Text = LocalizationService.Get(
                "Ajoutez votre jeton TMDB avant de charger les détails.");
        }
        catch (HttpRequestException)
        {
            keepAssociationErrorVisible = true;
            LibrarySyncStatusText.Text = LocalizationService.Get(
                "TMDB est inaccessible ou le jeton a été refusé.");
        }
        catch (Exception exception)
        {
            keepAssociationErrorVisible = true;
            LibrarySyncStatusText.Text = LocalizationService.Format(
                "Association TMDB impossible : {0}", exception.Message);
        }
        finally
        {
            // Any entry still in progress (an exception after Start, a mismatch, or a
            // cancellation) is flagged for recovery. Completed entries, or entries already
            // flagged, are left alone.
            if (journalEntry is not null)
            {
                var current = _operationJournal.Get(journalEntry.Id);
                if (current?.State == QuabenorOperationState.InProgress)
                {
                    _operationJournal.RequireRecovery(
                        journalEntry.Id,
                        "Association interrompue avant confirmation finale.");
                }
            }
            // The earlier status comes back only when no error message must stay and no
            // synchronization owns the bar.
            if (!keepAssociationErrorVisible && !_isClosing &&
                !_tmdbSynchronizationInProgress)
            {
                LibrarySyncStatusText.Text = previousAssociationStatus;
                LibrarySyncStatusText.Visibility = previousAssociationStatusVisibility;
            }
        }
    }

    /// <summary>
    /// Deferred at Render priority, with closing and visibility checked again inside the callback,
    /// because either can change before it runs.
    /// </summary>
    private void RestoreFrontmostLibraryAssociationDialog()
    {
        var dialog = _frontmostLibraryAssociationDialog;
        if (_isClosing || dialog?.IsVisible != true)
        {
            return;
        }
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Render,
            new Action(() =>
            {
                if (!_isClosing && dialog.IsVisible)
                {
                    BringAuxiliaryDialogAboveVideo(dialog);
                }
            }));
    }

    /// <summary>
    /// Non-series libraries, or results without a positive series id, give one entry. Otherwise
    /// every existing indexed file is included that shares the associated file's folder group key,
    /// or, without a key, its directory title. For example, associating S01E03 with a show also
    /// updates S01E01 and S02E05 in the same group. The associated file is always part of the
    /// result.
    /// </summary>
    private static IReadOnlyList<TmdbMediaMetadata> BuildManualAssociationMetadata(
        string associatedPath,
        TmdbMediaMetadata metadata,
        MediaLibraryData library,
        IReadOnlyCollection<string> indexedFiles)
    {
        if (!IsSeriesLibrary(library.Type) || GetSeriesTmdbId(metadata) <= 0)
        {
            return [metadata];
        }
        var groupKey = GetSeriesFolderGroupKey(associatedPath, library);
        var directoryTitle = GetSeriesDirectoryTitle(associatedPath);
        var filesToUpdate = indexedFiles.Where(File.Exists).Where(candidate =>
            groupKey is not null
                ? string.Equals(GetSeriesFolderGroupKey(candidate, library),
                    groupKey, StringComparison.OrdinalIgnoreCase)
                : groupKey is null && directoryTitle is not null && string.Equals(
                    GetSeriesDirectoryTitle(candidate), directoryTitle,
                    StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (!filesToUpdate.Contains(associatedPath, StringComparer.OrdinalIgnoreCase))
        {
            filesToUpdate.Add(associatedPath);
        }
        // The query fallback order is the series association title, then the directory title, then
        // the file name.
        var matchedQuery = string.IsNullOrWhiteSpace(metadata.MatchedQuery)
            ? GetSeriesAssociationTitle(associatedPath, library) ?? directoryTitle ??
                Path.GetFileNameWithoutExtension(associatedPath)
            : metadata.MatchedQuery;
        // One timestamp is shared by every cloned entry.
        var now = DateTime.UtcNow;
        return filesToUpdate.Select(candidate =>
        {
            // Season and episode parsed from each file name override those of the chosen result.
            // Unparseable files keep the result's values.
            int? season = metadata.SeasonNumber, episode = metadata.EpisodeNumber;
            if (TryGetSeriesSeasonEpisode(candidate, out var parsedSeason,
                out var parsedEpisode))
            {
                season = parsedSeason;
                episode = parsedEpisode;
            }
            var isAssociatedEpisode = string.Equals(candidate, associatedPath,
                StringComparison.OrdinalIgnoreCase);
            var entry = CloneTmdbMetadataForPath(metadata, candidate, matchedQuery,
                season, episode, now);
            // An empty string is stored when the file has no folder identity key.
            entry.AssociationScope = GetSeriesFolderIdentityKey(candidate, library)
                ?? string.Empty;
            // Only the file that was actually associated keeps the cloned SecondaryText. Other
            // files with a non-negative episode have it cleared.
            if (!isAssociatedEpisode && episode is >= 0)
            {
                entry.SecondaryText = string.Empty;
            }
            return entry;
        }).ToArray();
    }
}
