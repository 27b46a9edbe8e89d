/*
 * Serves writes of watch progress and watch state that come from the mobile client, orders library
 * paths by movie saga and starts background saga recovery, and drives the picker for a movie's
 * versions in the library detail panel. Progress writes use the UpdatedUtc ticks of the stored
 * progress entry as a revision: a stale revision is rejected and a successful write returns the
 * new ticks. Owner watch changes are checked against an expected snapshot, applied, persisted and
 * recorded in the operation journal, and they are rolled back if persisting fails. Refreshes of
 * the version picker are held back while a menu or the picker is open, and are flushed once it
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;
using static FusePlayer.Services.QuabenorMobileApi;
using static FusePlayer.Services.LocalAccounts;
using Path = System.IO.Path;

namespace FusePlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns HTTP-style status codes: 423 when the write is locked out, 409 when expectedRevision
    /// is stale, and 200 when the write succeeds or changes nothing. The revision is the UpdatedUtc
    /// ticks of the stored entry, or 0 when no entry exists, so the first write for a path must
    /// send 0.
    /// </summary>
    internal int RecordMobileVideoProgress(string path, MobileVideoProgressRequest checkpoint, long expectedRevision, out long revision)
    {
        // Rejected or no-op calls give back the caller's revision unchanged.
        revision = expectedRevision;
        // Writes are locked out during startup, closing, unapproved safe mode, a busy backup,
        // after a restore in this process, or while a physical rename touches this path.
        if (!_applicationStartupReady || _isClosing || _safeMode.IsSafeMode && !_safeModeSettingsApproved ||
            QuabenorBackupService.IsBusy || QuabenorBackupService.RestorationAppliedThisProcess ||
            _activeRenamePaths.Any(move => IsPathAffectedByPhysicalRename(path, move))) return 423;
        var currentMedia = _currentMedia?.Location ?? "";
        var isCurrentMedia = MediaLocationsMatch(currentMedia, path);
        // While this path is the current media, the local player owns its progress, so mobile
        // writes are refused during playback startup or while the player can be operated.
        if (isCurrentMedia && (_playbackStartupBusy || CanOperateMobilePlayer())) return 423;
        _libraryMediaProgress.TryGetValue(path, out var current);
        if ((current?.UpdatedUtc.Ticks ?? 0L) != expectedRevision) return 409;
        var position = checkpoint.PositionMilliseconds;
        var duration = checkpoint.DurationMilliseconds;
        // An identical position and duration counts as a no-op and does not bump the revision. A
        // Completed request still writes if the entry is not yet watched.
        if (current?.PositionMilliseconds == position && current.DurationMilliseconds == duration &&
            (!checkpoint.Completed || current.IsWatched)) return 200;
        RecordLibraryMediaProgress(path, position, duration, checkpoint.Completed);
        // Keeps the stopped-playback point for the current media in step with the new position. A
        // completed checkpoint resets it to 0 so a resume starts from the beginning.
        if (isCurrentMedia && CurrentStoppedPlaybackPoint is { } stoppedPoint)
            _stoppedPlaybackPoint = (stoppedPoint.Media, checkpoint.Completed ? 0 : position, duration);
        // Read back after recording, because RecordLibraryMediaProgress sets the new UpdatedUtc.
        revision = _libraryMediaProgress[path].UpdatedUtc.Ticks;
        _mobileHomePhoneProgressDirty = true;
        PersistSession();
        return 200;
    }

    /// <summary>
    /// Captures one item per selection entry, in selection order, so the result lines up index by
    /// index with the expected and desired arrays.
    /// </summary>
    internal MobileWatchItem[] CaptureMobileOwnerWatch(MobileWatchSelection selection) =>
        selection.Items.Select(CaptureMobileWatchItem).ToArray();

    /// <summary>
    /// Returns null when the write is blocked or the expected snapshot is stale, throws
    /// UnauthorizedAccessException when the bearer lacks write access, and otherwise returns the
    /// state read back after commit. When undoJournal is given, the call completes that undo
    /// instead of creating a new journal entry.
    /// </summary>
    internal MobileWatchItem[] ApplyMobileOwnerWatch(
        string bearer, MobileWatchSelection selection, MobileWatchItem[] expected, MobileWatchItem[] desired,
        Action<string> recordJournal, string undoJournal)
    {
        // These lockout checks run before authorization, so a blocked call returns null even for
        // an unauthorized bearer.
        if (_isClosing || !IsEnabled || QuabenorBackupService.IsBusy || _modalDialogDepth > 0 || _activeRenamePaths.Any(move =>
            selection.Items.Any(item => IsPathAffectedByPhysicalRename(item.Path, move))))
            return null;
        QuabenorWatchSnapshot[] Snap(MobileWatchItem[] items) => items.Select(item => new QuabenorWatchSnapshot(
            item.Id, item.Path, item.HasProgress, item.Position, item.Duration, item.Watched)).ToArray();
        if (!LocalAccounts.AuthorizeMobileWatch(bearer, selection, write: true))
            throw new UnauthorizedAccessException();
        // Optimistic check: if the current state differs from what the client saw in any element,
        // the request is stale and nothing is changed.
        if (!CaptureMobileOwnerWatch(selection).SequenceEqual(expected)) return null;
        // Holds the indices where desired differs from expected. For example, expected [A,B,C] and
        // desired [A,B2,C] give [1], so only that item is written and only that item is restored
        // on failure.
        var changed = Enumerable.Range(0, expected.Length).Where(index => expected[index] != desired[index]).ToArray();
        QuabenorJournalEntry journal = null;
        try
        {
            // An undo proceeds only while its record is still UndoAvailable and no later applied
            // operation depends on it.
            if (undoJournal is not null)
            {
                var record = _operationJournal.Get(undoJournal);
                if (record?.State != QuabenorOperationState.UndoAvailable ||
                    _operationJournal.HasLaterAppliedOperation(record)) return null;
                _operationJournal.BeginUndo(undoJournal);
            }
            else
            {
                // The journal stores the full expected snapshot and every selected path before
                // anything changes. Its id goes to recordJournal before the apply, so the caller
                // knows the id even if the apply fails.
                journal = _operationJournal.Create(
                    "WatchState", "État de visionnement modifié depuis Quabenor Mobile", "batch:" + Guid.NewGuid().ToString("N"),
                    Snap(expected), null, selection.Items.Select(item => item.Path).ToArray(), true);
                _operationJournal.Start(journal.Id);
                recordJournal(journal.Id);
            }
            ApplyWatchState(Snap(changed.Select(index => desired[index]).ToArray()));
            // The progress must reach disk immediately. A failed flush throws so the catch block
            // rolls back.
            if (!PersistSession(flushImmediately: true))
                throw new IOException("La progression n’a pas pu être enregistrée.");
            // Read back after persisting, so the journal's after-state and the returned items
            // reflect what was actually stored.
            var committed = CaptureMobileOwnerWatch(selection);
            if (undoJournal is not null) _operationJournal.CompleteUndo(undoJournal);
            else
            {
                _operationJournal.UpdateAfter(journal.Id, Snap(committed));
                _operationJournal.Complete(journal.Id, true);
            }
            RefreshLibraryWatchStatePresentation([]);
            UiPerformanceTrace.Event("MOBILE_WATCH_COMMIT", $"owner=true undo={undoJournal is not null} count={committed.Length}");
            return committed;
        }
        catch (Exception ex)
        {
            // Rollback writes back the expected values for the changed indices only. If that
            // restore cannot be persisted either, the journal entry is marked as needing recovery
            // instead of simply failed.
            ApplyWatchState(Snap(changed.Select(index => expected[index]).ToArray()));
            var restored = PersistSession(flushImmediately: true);
            if (undoJournal is not null) _operationJournal.FailUndo(undoJournal, ex, !restored);
            else if (journal is not null)
            {
                if (restored) _operationJournal.Fail(journal.Id, ex);
                else _operationJournal.RequireRecovery(journal.Id, ex.ToString());
            }
            UiPerformanceTrace.Event("MOBILE_WATCH_FAILED", ex.ToString());
            // Rethrows so the caller sees the original failure after the rollback.
            throw;
        }
    }

    /// <summary>
    /// Builds one sort entry per path. Metadata comes from the work's canonical version when the
    /// snapshot has it, otherwise from the path itself. The media id falls back from the canonical
    /// MediaId to the navigation id and then to the path. Saga facts are looked up by the
    /// metadata's TmdbId.
    /// </summary>
    private string[] OrderLibraryPathsBySaga(IEnumerable<string> paths, bool descending)
    {
        GetLibraryCardSnapshot(_selectedMediaLibrary, out _, out var snapshot);
        var entries = paths.Select(path =>
        {
            var work = _mediaRepository.GetMovieWork(path);
            var metadata = work?.Canonical is { } canonical && snapshot.TryGetValue(canonical.Path, out var primary)
                ? primary
                : snapshot.GetValueOrDefault(path);
            return new MovieSagaSort.Entry(
                path,
                GetLibraryRenderedTitle(path),
                work?.Canonical?.MediaId ?? NavigationMediaId(path) ?? path,
                metadata,
                metadata is null ? null : _movieSagaFacts.GetValueOrDefault(metadata.TmdbId));
        }).ToArray();
        // Background saga recovery is queued only for library types to which saga sorting applies.
        if (_selectedMediaLibrary is { } activeLibrary && MovieSagaSort.AppliesToLibrary(activeLibrary.Type))
            QueueMovieSagaRecovery(activeLibrary, entries);
        // The diagnostic callback is passed only while tracing is enabled, so ordering records
        // nothing otherwise.
        return MovieSagaSort.Order(
            entries,
            descending,
            UiPerformanceTrace.IsEnabled ? RecordMovieSagaOrder : null);
    }

    private void RecordMovieSagaOrder(MovieSagaSort.Entry entry, string details)
    {
        // Logs only when an entry's details change. Once 5000 entries accumulate, the whole cache
        // is cleared rather than trimmed, so some repeats may be logged again.
        if (_movieSagaDiagnostics.TryGetValue(entry.MediaId, out var previous) && previous == details) return;
        if (_movieSagaDiagnostics.Count >= 5000) _movieSagaDiagnostics.Clear();
        _movieSagaDiagnostics[entry.MediaId] = details;
        UiPerformanceTrace.Event("MOVIE_SAGA_ORDER", "media=" + entry.MediaId + " " + details);
    }

    private void QueueMovieSagaRecovery(MediaLibraryData library, MovieSagaSort.Entry[] entries)
    {
        // Collects distinct movie TmdbIds, keeping the first metadata item for each id and
        // skipping ids of zero or below.
        var movies = entries
            .Select(entry => entry.Metadata)
            .Where(item => item is not null && item.TmdbId > 0 &&
                LibraryMediaTypePolicy.MetadataKind(item) == LibraryMediaKind.Movie)
            .GroupBy(item => item.TmdbId)
            .Select(group => group.First())
            .ToArray();
        // The ids are sorted so the comparison with the previous request does not depend on the
        // order of the paths.
        var ids = movies.Select(item => item.TmdbId).Order().ToArray();
        // Skips the restart when the library, the id set and the metadata dictionary instance are
        // all unchanged, and a recovery is running or the next check time has not yet come.
        if (ReferenceEquals(library, _movieSagaLibrary) && ids.AsSpan().SequenceEqual(_movieSagaIds) &&
            ReferenceEquals(_libraryMetadataByFile, _movieSagaMetadataInput) &&
            (_movieSagaRecovery is not null || DateTime.UtcNow < _movieSagaNextCheckUtc))
            return;
        CancelMovieSagaRecovery();
        // The inputs are recorded even when no recovery starts below. This lets the next call with
        // the same inputs be compared against them.
        _movieSagaNextCheckUtc = default;
        _movieSagaLibrary = library;
        _movieSagaMetadataInput = _libraryMetadataByFile;
        _movieSagaIds = ids;
        if (ids.Length == 0 || _isClosing || _safeMode.IsSafeMode || HasActiveVideoPlayback) return;
        // Linked to application startup cancellation, so shutdown also stops the recovery.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ApplicationStartup.Cancellation);
        _movieSagaRecovery = cancellation;
        // MatchedUtc counts only when the movie's collection was loaded. Otherwise default is
        // passed with the CollectionId.
        var persisted = movies.ToDictionary(
            item => item.TmdbId,
            item => (item.MovieCollectionLoaded ? item.MatchedUtc : default(DateTime), item.CollectionId));
        _ = RecoverMovieSagaForViewAsync(library, ids, persisted, cancellation);
    }

    /// <summary>
    /// The field is cleared before Cancel, so the running recovery no longer matches
    /// _movieSagaRecovery.
    /// </summary>
    private void CancelMovieSagaRecovery()
    {
        var recovery = _movieSagaRecovery;
        _movieSagaRecovery = null;
        recovery?.Cancel();
    }

    /// <summary>
    /// False when the combo box does not exist yet.
    /// </summary>
    private bool IsLibraryMovieVersionPickerOpen => LibraryMovieVersionComboBox?.IsDropDownOpen ?? false;
    private bool HasOpenMenuOrVersionPicker => _openContextMenuCount > 0 || IsLibraryMovieVersionPickerOpen;

    /// <summary>
    /// For a non-canonical version, loads the canonical version's metadata and rebinds its FilePath
    /// to the requested path. It returns fallback when there is no work, when the path is itself
    /// canonical, when nothing is found, or when loading throws.
    /// </summary>
    private TmdbMediaMetadata ResolveMovieWorkMetadata(string path, TmdbMediaMetadata fallback)
    {
        if (_mediaRepository.GetMovieWork(path)?.Canonical is not { } canonical ||
            string.Equals(canonical.Path, path, StringComparison.OrdinalIgnoreCase))
            return fallback;

        try
        {
            if (!_mediaRepository.LoadForFiles([canonical.Path]).TryGetValue(canonical.Path, out var metadata))
                return fallback;
            metadata.FilePath = path;
            return metadata;
        }
        catch (Exception ex)
        {
            UiPerformanceTrace.Event("MOVIE_WORK_METADATA_FALLBACK", $"path={path} error={ex}");
            return fallback;
        }
    }

    /// <summary>
    /// Returns null for media outside a movie work. Otherwise the title comes from the in-memory
    /// metadata, then from repository summaries, and finally from the canonical file name.
    /// </summary>
    private string GetMovieWorkPlaybackTitle(string path)
    {
        if (_mediaRepository.GetMovieWork(path)?.Canonical is not { } canonical)
            return null;
        if (_libraryMetadataByFile.TryGetValue(canonical.Path, out var loaded) &&
            !string.IsNullOrWhiteSpace(loaded.DisplayTitle)) return loaded.DisplayTitle.Trim();
        try
        {
            return _mediaRepository.LoadSummariesForFiles([canonical.Path], false)
                       .TryGetValue(canonical.Path, out var cached) &&
                   !string.IsNullOrWhiteSpace(cached.DisplayTitle)
                ? cached.DisplayTitle.Trim() : Path.GetFileNameWithoutExtension(canonical.Path);
        }
        catch (Exception ex)
        {
            UiPerformanceTrace.Event("MOVIE_WORK_TITLE_FALLBACK", $"path={canonical.Path} error={ex}");
            return Path.GetFileNameWithoutExtension(canonical.Path);
        }
    }

    /// <summary>
    /// A work counts as watched if any of its versions is watched.
    /// </summary>
    private bool IsMovieWorkWatched(string path) =>
        _mediaRepository.GetMovieWork(path) is not { } work
            ? IsLibraryMediaWatched(path)
            : work.Versions.Any(version => IsLibraryMediaWatched(version.Path));

    private bool IsMovieWorkInProgress(string path) =>
        _mediaRepository.GetMovieWork(path) is not { } work
            ? IsLibraryMediaInProgress(path)
            : work.Versions.Any(version => IsLibraryMediaInProgress(version.Path));

    /// <summary>
    /// To watch means no version is watched and no version is in progress.
    /// </summary>
    private bool IsMovieWorkToWatch(string path) => !IsMovieWorkWatched(path) && !IsMovieWorkInProgress(path);

    /// <summary>
    /// Returns the candidate whose path matches the presentation path resolved from the first
    /// candidate, or the first candidate otherwise. An empty sequence throws at items[0].
    /// </summary>
    private (string, TmdbMediaMetadata) ResolveHomeMovieCardSource(
        IEnumerable<(string, TmdbMediaMetadata)> candidates)
    {
        var items = candidates.ToArray();
        var preferred = _mediaRepository.GetMoviePresentationPath(items[0].Item1);
        var match = items.FirstOrDefault(item =>
            string.Equals(item.Item1, preferred, StringComparison.OrdinalIgnoreCase));
        // A null Item1 means FirstOrDefault returned the default tuple, so no candidate matched.
        return match.Item1 is null ? items[0] : match;
    }

    private void RefreshLibraryMovieVersionSelector(string path, bool isSeries,
        bool selectExactPath = false)
    {
        if (LibraryMovieVersionPanel is null) return;
        // While a menu or the picker is open on this same detail path, the refresh is stored and
        // replayed later by FlushDeferredMovieVersionRefresh.
        if (!selectExactPath && HasOpenMenuOrVersionPicker &&
            string.Equals(path, _libraryDetailMediaPath, StringComparison.OrdinalIgnoreCase))
        {
            _deferredMovieVersionRefreshPath = path;
            return;
        }
        // The open dropdown is closed before ItemsSource is replaced.
        if (IsLibraryMovieVersionPickerOpen)
            LibraryMovieVersionComboBox.SetCurrentValue(ComboBox.IsDropDownOpenProperty, false);
        _deferredMovieVersionRefreshPath = null;
        var work = isSeries ? null : _mediaRepository.GetMovieWork(path);
        // Series and works with fewer than two versions hide the picker and clear the remembered
        // selection.
        if (work is null || work.Versions.Count < 2)
        {
            _selectedMovieWorkId = null;
            _selectedMovieVersionId = null;
            LibraryMovieVersionPanel.Visibility = Visibility.Collapsed;
            return;
        }

        // The flag stops the SelectionChanged handler from treating the changes below as user
        // picks.
        _updatingMovieVersionSelector = true;
        try
        {
            var requested = selectExactPath
                ? work.Versions.FirstOrDefault(item =>
                    string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase))?.VersionId
                : null;
            // Precedence: the exact requested path, then the previous pick if it is for the same
            // work and still present, then the preferred version.
            var selected = requested ?? (_selectedMovieWorkId == work.WorkId &&
                    work.Versions.Any(item => item.VersionId == _selectedMovieVersionId)
                    ? _selectedMovieVersionId : work.Preferred?.VersionId);
            _selectedMovieWorkId = work.WorkId;
            _selectedMovieVersionId = selected;
            LibraryMovieVersionComboBox.ItemsSource = work.Versions;
            LibraryMovieVersionComboBox.SelectedValue = selected;
            LibraryMovieVersionPanel.Visibility = Visibility.Visible;
            LibraryMovieVersionManageButton.IsEnabled = selected is not null;
        }
        finally { _updatingMovieVersionSelector = false; }
    }

    private string SelectedLibraryMovieVersionPath()
    {
        // Resolves a path only while the picker is visible. The version is looked up by the
        // selected id within the detail item's work.
        return LibraryMovieVersionPanel is not { Visibility: Visibility.Visible } ||
            string.IsNullOrWhiteSpace(_libraryDetailMediaPath) ||
            _mediaRepository.GetMovieWork(_libraryDetailMediaPath) is not { } work
            ? null : work.Versions.FirstOrDefault(item => item.VersionId == _selectedMovieVersionId)?.Path;
    }

    private void LibraryMovieVersionComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingMovieVersionSelector) return;
        _selectedMovieVersionId = LibraryMovieVersionComboBox.SelectedValue as string;
        LibraryMovieVersionManageButton.IsEnabled = _selectedMovieVersionId is not null;
    }

    private void LibraryMovieVersionComboBox_OnDropDownClosed(object sender, EventArgs e)
    {
        if (_isClosing) return;
        // Runs at Background priority, after the close settles, and checks again in case the
        // picker reopened in the meantime.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (_isClosing || IsLibraryMovieVersionPickerOpen) return;
            FlushDeferredLibraryDetailCards();
            FlushDeferredLibraryDetailUpdates();
            UpdateActiveTopmostProtection();
        });
    }

    private void FlushDeferredMovieVersionRefresh()
    {
        var path = _deferredMovieVersionRefreshPath;
        _deferredMovieVersionRefreshPath = null;
        // A deferred refresh is replayed only if the detail panel is visible and still shows the
        // same path.
        if (path is not null && LibraryMediaDetailsPanel?.IsVisible == true &&
            string.Equals(path, _libraryDetailMediaPath, StringComparison.OrdinalIgnoreCase))
        {
            RefreshLibraryMovieVersionSelector(
                path, IsSeriesMedia(_libraryDetailMetadata, _selectedMediaLibrary), false);
        }
    }

    private void LibraryMovieVersionManageButton_OnClick(object sender, RoutedEventArgs e)
    {
        var path = SelectedLibraryMovieVersionPath();
        var work = path is null ? null : _mediaRepository.GetMovieWork(path);
        if (path is null || work is null) return;
        var version = work.Versions.First(item => item.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        var menu = CreateQuabenorContextMenu(null);
        AddContextAction(menu, LocalizationService.GetKey("MediaDetail.MovieVersions.RenameLabel"), () =>
            EditMovieVersionText(version, false), "Rename", false);
        AddContextAction(menu, LocalizationService.GetKey("MediaDetail.MovieVersions.EditEdition"), () =>
            EditMovieVersionText(version, true), null, false);
        AddContextAction(menu, LocalizationService.GetKey("MediaDetail.MovieVersions.SetDefault"), () =>
        {
            _mediaRepository.SetDefaultMovieVersion(path);
            // Refreshes from the detail path without selectExactPath, so the selection is
            // recomputed from the remembered or preferred version.
            RefreshLibraryMovieVersionSelector(_libraryDetailMediaPath, false, false);
        }, null, false);
        AddContextAction(menu, "Ouvrir l’emplacement", () =>
        {
            // Explorer's /select argument opens the folder with the file highlighted. This happens
            // only if the file still exists.
            if (File.Exists(path))
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
        }, "OpenLocation", false);
        menu.Items.Add(new Separator());
        AddContextAction(menu, LocalizationService.GetKey("MediaDetail.MovieVersions.AttachIndexedFile"), () =>
            _ = AttachMovieVersionAsync(work), null, false);
        AddContextAction(menu, LocalizationService.GetKey("MediaDetail.MovieVersions.Detach"), () =>
            _ = DetachMovieVersionAsync(version), null, false);
        OpenContextMenu(menu, LibraryMovieVersionManageButton, PlacementMode.Bottom);
    }
}
