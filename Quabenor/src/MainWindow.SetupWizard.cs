/*
 * Handles several main-window actions: opening the background task center, acting on library
 * health issues, applying the main settings dialog, offering a restart after a language change,
 * and assigning orphaned playlists to libraries. The playlist repair follows a fixed order: check
 * that the relation is still current, take a pre-operation backup, check again, open a journal
 * entry, change the repository, then mirror the change into the in-memory playlist. The SQL index
 * repair skips the relation checks but keeps the same order from the backup onward. In both
 * repairs, a failure marks the journal entry as failed or as needing recovery, depending on
 * whether the repository was already changed. The settings handler applies the dialog's values to
 * window fields, persists the session, and rolls back the visual settings if persisting fails.
 * Shared state includes `_backgroundTasksDialog`, `_operationJournal`, `_lastPreOperationBackupId`
 * and the many settings fields written back from the dialog.
 */
using FusePlayer.Models;
using FusePlayer.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Path = System.IO.Path;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Reuses a visible task center window by activating it; otherwise builds a new one from a
    /// scheduler snapshot. If activating the existing window throws, that window is aborted and the
    /// code falls through to create a fresh one.
    /// </summary>
    private void LibraryTasksButton_OnClick(object sender, RoutedEventArgs e)
    {
        long openedAt = Stopwatch.GetTimestamp();
        int taskCount = -1;
        TraceBackgroundTaskCenter("BACKGROUND_TASK_CENTER_BUTTON_CLICK");
        // While the main window is closing, the click is traced but no window is opened or
        // activated.
        if (_isClosing) return;
        BackgroundTasksDialog? existingDialog = _backgroundTasksDialog;
        if (existingDialog is not null && existingDialog.IsVisible)
        {
            try
            {
                TraceBackgroundTaskCenter("BACKGROUND_TASK_CENTER_OPEN_REQUEST", "existing=true");
                existingDialog.Activate();
                TraceBackgroundTaskCenter("BACKGROUND_TASK_CENTER_SHOW", "existing_activated=true");
                return;
            }
            catch (Exception ex)
            {
                TraceBackgroundTaskCenter("BACKGROUND_TASK_CENTER_DELAYED_CALLBACK", "existing_activate_failed exception=" + ex);
                existingDialog.AbortOpen(ex);
                // The field is cleared only if it still refers to this dialog, so a dialog stored
                // there in the meantime is not lost.
                if (ReferenceEquals(_backgroundTasksDialog, existingDialog)) _backgroundTasksDialog = null;
            }
        }

        TraceBackgroundTaskCenter("BACKGROUND_TASK_CENTER_OPEN_REQUEST", "existing=false");
        BackgroundTasksDialog? dialog = null;
        IReadOnlyList<BackgroundTaskView> initialTasks = Array.Empty<BackgroundTaskView>();
        string? failureReason = null;
        try
        {
            TraceBackgroundTaskCenter("BACKGROUND_TASK_CENTER_VIEWMODEL_INIT_START");
            TraceBackgroundTaskCenter("BACKGROUND_TASK_CENTER_INITIAL_SNAPSHOT_START");
            // Snapshot failures are caught separately, so the window still opens with an empty
            // task list and the failure text. The dialog can then present a fallback state instead
            // of failing to open.
            try
            {
                initialTasks = _backgroundTaskScheduler.GetTasksSnapshot();
                taskCount = initialTasks.Count;
                TraceBackgroundTaskCenter("BACKGROUND_TASK_CENTER_INITIAL_SNAPSHOT_COMPLETE");
            }
            catch (Exception ex)
            {
                failureReason = ex.ToString();
                taskCount = 0;
                TraceBackgroundTaskCenter("BACKGROUND_TASK_CENTER_DELAYED_CALLBACK", "initial_snapshot_failed exception=" + ex);
                TraceBackgroundTaskCenter("BACKGROUND_TASK_CENTER_FATAL_EXCEPTION", "stage=initial_snapshot exception=" + ex);
            }
            TraceBackgroundTaskCenter("BACKGROUND_TASK_CENTER_VIEWMODEL_INIT_COMPLETE", failureReason is null ? "snapshot=ready" : "snapshot=fallback");

            TraceBackgroundTaskCenter("BACKGROUND_TASK_CENTER_WINDOW_CREATE_START");
            // The same trace callback is handed to the dialog, so its own events go into the task
            // center trace stream.
            dialog = new BackgroundTasksDialog(_backgroundTaskScheduler, initialTasks, TraceBackgroundTaskCenter, failureReason);
            // The field is set before the window is shown. A later click that finds this window
            // visible then activates it instead of creating a second one.
            _backgroundTasksDialog = dialog;
            dialog.Closed += (_, _) => TraceBackgroundTaskCenter("BACKGROUND_TASK_CENTER_CLOSED");
            dialog.Loaded += (_, _) => TraceBackgroundTaskCenter("BACKGROUND_TASK_CENTER_LOADED");
            dialog.Activated += (_, _) => TraceBackgroundTaskCenter("BACKGROUND_TASK_CENTER_ACTIVATED");
            TraceBackgroundTaskCenter("BACKGROUND_TASK_CENTER_WINDOW_CREATE_COMPLETE");
            TraceBackgroundTaskCenter("BACKGROUND_TASK_CENTER_WINDOW_CREATE_START", "show=true");
            ShowAuxiliaryDialog(dialog);
            TraceBackgroundTaskCenter("BACKGROUND_TASK_CENTER_SHOW", "show_returned=true");
        }
        catch (Exception ex)
        {
            TraceBackgroundTaskCenter("BACKGROUND_TASK_CENTER_OPEN_FAILED", "exception=" + ex);
            TraceBackgroundTaskCenter("BACKGROUND_TASK_CENTER_FATAL_EXCEPTION", "stage=open exception=" + ex);
            // `AbortOpen` runs in its own try, so a failing cleanup still lets the code below
            // remove the dialog from `_auxiliaryDialogs` and clear the field.
            try { dialog?.AbortOpen(ex); }
            catch (Exception cleanupException) { TraceBackgroundTaskCenter("BACKGROUND_TASK_CENTER_CLEANUP", "cleanup_failed exception=" + cleanupException); }
            if (dialog is not null) _auxiliaryDialogs.Remove(dialog);
            if (ReferenceEquals(_backgroundTasksDialog, dialog)) _backgroundTasksDialog = null;
            // The toast is wrapped in an empty catch so that an error while reporting the failure
            // does not escape the click handler.
            try { ShowToast("Le Centre des tâches n’a pas pu s’ouvrir. L’erreur a été enregistrée."); }
            catch { }
        }
    }

    /// <summary>
    /// Opening the association needs both an owning media library and a file that still exists.
    /// Otherwise the user gets a toast and an already completed task is returned.
    /// </summary>
    private Task OpenHealthAssociationAsync(QuabenorHealthIssue issue)
    {
        var library = FindOwningMediaLibrary(issue.Path, null);
        if (library == null || !File.Exists(issue.Path))
        {
            ShowToast("Ce média n’est plus accessible dans une médiathèque.");
            return Task.CompletedTask;
        }

        return OpenLibraryMediaAssociationAsync(issue.Path, library);
    }

    /// <summary>
    /// `sql-index` issues are handed to the index rebuild. Only `playlist-path` and
    /// `playlist-relation` kinds that have a playlist id, entity id and proposed path are repaired
    /// here; anything else returns false without a message. For `playlist-relation` the old media
    /// id is `ReferenceMediaId`. For `playlist-path` it is `EntityId`, so the media id stays the
    /// same and only the location changes.
    /// </summary>
    private async Task<bool> RepairHealthIssueAsync(QuabenorHealthIssue issue)
    {
        if (issue.RepairKind == "sql-index")
            return await RepairHealthSqlIndexAsync(issue).ConfigureAwait(true);
        if (issue.RepairKind is not ("playlist-path" or "playlist-relation") ||
            string.IsNullOrWhiteSpace(issue.PlaylistId) ||
            string.IsNullOrWhiteSpace(issue.EntityId) ||
            string.IsNullOrWhiteSpace(issue.ProposedPath))
            return false;

        QuabenorJournalEntry? journal = null;
        var changed = false;
        try
        {
            // The relation is checked against the repository before the backup, so a stale issue
            // fails with a "rerun the analysis" message without a backup being taken.
            var relationStillCurrent = await RunScheduled(() =>
                _mediaRepository.IsPlaylistRelationRepairCurrent(
                    issue.PlaylistId!,
                    issue.RepairKind == "playlist-relation" ? issue.ReferenceMediaId! : issue.EntityId!,
                    issue.Path,
                    issue.EntityId!,
                    issue.ProposedPath!)).ConfigureAwait(true);
            // The playlist is matched by id ignoring case. A playlist missing from memory is
            // handled like a stale relation.
            CustomPlaylistData? playlist = _customPlaylists.FirstOrDefault(item =>
                string.Equals(item.Id, issue.PlaylistId, StringComparison.OrdinalIgnoreCase));
            if (!relationStillCurrent || playlist == null)
                throw new InvalidOperationException("La relation a changé depuis l’analyse. Relancez l’analyse avant de réparer.");

            // If the backup is declined or fails, the method returns false with no journal entry
            // and no message from this method.
            if (!await RequirePreOperationBackupAsync("Réparation du chemin d’une playlist").ConfigureAwait(true))
                return false;
            // The relation is checked a second time because the awaited backup leaves a window in
            // which the playlist may have been changed.
            if (!await RunScheduled(() => _mediaRepository.IsPlaylistRelationRepairCurrent(
                issue.PlaylistId!,
                issue.RepairKind == "playlist-relation" ? issue.ReferenceMediaId! : issue.EntityId!,
                issue.Path,
                issue.EntityId!,
                issue.ProposedPath!)).ConfigureAwait(true))
                throw new InvalidOperationException("La relation a changé pendant la sauvegarde préalable.");

            // Worked example for a path repair with `EntityId` "m1", `Path` "D:\a.mkv" and
            // `ProposedPath` "E:\a.mkv": `before` holds m1 and D:\a.mkv, and `after` holds m1 and
            // E:\a.mkv. The `with` expression carries `AuthoritativePath` over from `before`
            // unchanged.
            var before = new QuabenorPlaylistPathState(issue.PlaylistId!, issue.RepairKind == "playlist-relation" ? issue.ReferenceMediaId! : issue.EntityId!, issue.Path, issue.ProposedPath!)!;
            var after = before with { MediaId = issue.EntityId!, Location = issue.ProposedPath! };
            // The entry stores the before and after states and names the last pre-operation
            // backup, so the repair is recorded as undoable and tied to that backup.
            journal = _operationJournal.Create("HealthPlaylistPathRepair", "Chemin de playlist réparé : " + playlist.Name,
                playlist.Id, before, after, new { issue.Id, issue.EntityId, issue.Path, issue.ProposedPath },
                undoable: true, backupId: _lastPreOperationBackupId);
            _operationJournal.Start(journal.Id);
            UiPerformanceTrace.Event("HEALTH_REPAIR_START", "id=" + issue.Id + " operation=" + journal.Id);
            // The repository receives both the old and the new media/location pair. A false result
            // is treated as the stored relation no longer matching, and the method throws.
            changed = await RunScheduled(() => _mediaRepository.TrySetPlaylistRelation(
                issue.PlaylistId!,
                before.MediaId, before.Location,
                after.MediaId, after.Location,
                after.MediaId, after.AuthoritativePath)).ConfigureAwait(true);
            if (!changed)
                throw new InvalidOperationException("La relation a changé pendant la réparation.");
            // The journal is completed right after the repository change. The in-memory playlist
            // copy is then updated to match before the UI is refreshed.
            _operationJournal.Complete(journal.Id, true);
            ApplyHealthPlaylistLocation(playlist, issue.Path, issue.ProposedPath!);
            UiPerformanceTrace.Event("HEALTH_REPAIR_COMPLETE", "id=" + issue.Id + " operation=" + journal.Id);
            RefreshLibraryPlaylistsCards();
            RefreshLibraryAfterPlaylistChange();
            ShowLatestOperation(journal.Id);
            return true;
        }
        catch (Exception exception)
        {
            // If no journal entry exists yet, the failure is only traced and shown. If the
            // repository was already changed, the entry is flagged for recovery instead of failed,
            // because the stored state no longer matches `before`.
            if (journal != null)
            {
                if (changed)
                    _operationJournal.RequireRecovery(journal.Id, exception.ToString());
                else
                    _operationJournal.Fail(journal.Id, exception);
            }
            UiPerformanceTrace.Event("HEALTH_REPAIR_FAILED", "id=" + issue.Id + " error=" + exception);
            QuabenorMessageBox.Show(DialogOwnerWindow, exception.Message, "Réparation impossible", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Here `ProposedPath` carries the name of the index to rebuild. The journal entry is not
    /// undoable and records the same index as both its before and after state.
    /// </summary>
    private async Task<bool> RepairHealthSqlIndexAsync(QuabenorHealthIssue issue)
    {
        if (string.IsNullOrWhiteSpace(issue.ProposedPath)) return false;
        QuabenorJournalEntry? journal = null;
        var changed = false;
        try
        {
            if (!await RequirePreOperationBackupAsync("Reconstruction de l’index " + issue.ProposedPath).ConfigureAwait(true)) return false;
            journal = _operationJournal.Create("SqlIndexRepair", "Index SQLite reconstruit : " + issue.ProposedPath,
                issue.ProposedPath, new { Index = issue.ProposedPath }, new { Index = issue.ProposedPath }, null, undoable: false, backupId: _lastPreOperationBackupId);
            _operationJournal.Start(journal.Id);
            UiPerformanceTrace.Event("HEALTH_REPAIR_START", "id=" + issue.Id + " operation=" + journal.Id);
            // The rebuild runs through the background scheduler on the SQL resource at
            // user-synchronization priority, and the scheduler's cancellation token is passed
            // through. Success is reported once the scheduled work returns without throwing,
            // whatever bool it produced.
            changed = await _backgroundTaskScheduler.Schedule(
                "health.sql-index-repair",
                BackgroundWorkPriority.UserSynchronization,
                BackgroundResource.Sql,
                token =>
                {
                    return _mediaRepository.RebuildExpectedIndex(issue.ProposedPath!, token);
                }).ConfigureAwait(true);
            _operationJournal.Complete(journal.Id, false);
            // Clears the maintenance issue whose key is "index-missing:" followed by the index
            // name.
            _sqlMaintenanceService.ResolveIssue("index-missing:" + issue.ProposedPath);
            UiPerformanceTrace.Event("HEALTH_REPAIR_COMPLETE", "id=" + issue.Id + " operation=" + journal.Id);
            return true;
        }
        catch (Exception exception)
        {
            if (journal != null) { if (changed) _operationJournal.RequireRecovery(journal.Id, exception.ToString()); else _operationJournal.Fail(journal.Id, exception); }
            UiPerformanceTrace.Event("HEALTH_REPAIR_FAILED", "id=" + issue.Id + " error=" + exception);
            QuabenorMessageBox.Show(DialogOwnerWindow, exception.Message, "Réparation impossible", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Replaces every entry that matches `previousPath` ignoring case, in both `MediaPaths`
    /// (rebuilt as a new list) and `MediaItems` (edited in place). Example: `["D:\A.mkv", "x"]`
    /// with previous "d:\a.mkv" and replacement "E:\a.mkv" becomes `["E:\a.mkv", "x"]`. Duplicate
    /// entries are all replaced.
    /// </summary>
    private static void ApplyHealthPlaylistLocation(CustomPlaylistData target, string previousPath, string replacementPath)
    {
        target.MediaPaths = target.MediaPaths.Select(path =>
            string.Equals(path, previousPath, StringComparison.OrdinalIgnoreCase) ? replacementPath : path).ToList();
        foreach (CustomPlaylistMediaData item in target.MediaItems.Where(item =>
            string.Equals(item.Path, previousPath, StringComparison.OrdinalIgnoreCase)))
            item.Path = replacementPath;
    }

    /// <summary>
    /// Ignored while a presentation-only save is pending. The dialog is built from the current
    /// field values, and after it closes the handler either applies presentation changes only or
    /// applies every setting and persists the session.
    /// </summary>
    private async void LibrarySettingsButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_presentationSavePending) return;
        UiPerformanceTrace.Event("MAIN_SETTINGS_OPEN_START");
        LibrarySettingsDialog? createdDialog = null;
        bool? result;
        try
        {
            createdDialog = new LibrarySettingsDialog(
                _keepLibraryHardDrivesActive,
                _hideUnownedSeasons,
                _hideLibrarySidebarScrollbar,
                _hideLibraryHomeNavigation,
                _hideLibraryPlaylistsNavigation,
                _watchedThresholdMode, _watchedThresholdValue,
                _startedThresholdMode, _startedThresholdValue,
                _markEpisodeWatchedOnNextEpisode,
                _nextEpisodeWatchedThresholdMode, _nextEpisodeWatchedThresholdValue,
                ConfigureMenuOptions,
                _displayFilterOptions,
                _librarySortOptions,
                _playlistSortOptions,
                DisplayFilterOptionKeys,
                LibrarySortCriterionKeys,
                PlaylistOverviewSortCriterionKeys,
                new PrimaryApplicationSettingsData(
                    _interfaceLanguage,
                    _topmostBehavior,
                    _autoAnalyzeLibraries,
                    _disableToolTips,
                    _disablePlayerToolTips,
                    _showMediaCast,
                    _showOtherMedia,
                    _showOtherMediaSameGenre,
                    _showRelatedMedia,
                    _showMediaTrailer,
                    _preferredCertificationCountry,
                    _fileAssociationsEnabled,
                    _fileAssociationExtensions,
                    _customFileAssociationTypes,
                    _rememberMediaSettings,
                    _recentMediaRetentionDays,
                    _diagnosticLoggingEnabled,
                    _autoSelectPreferredAudio,
                    _preferredAudioProfile,
                    _autoSelectPreferredSubtitle,
                    _preferredSubtitleProfile,
                    _alwaysPrioritizeForcedSubtitles,
                    _preferredForcedSubtitleProfile,
                    _navigationHistoryRetentionDays,
                    _disableAudioByDefault,
                    _disableSubtitlesByDefault,
                    _subtitleAutoAlignmentEnabled,
                    _audioAutoAlignmentEnabled),
                _homeSections,
                _mediaLibraries.Where(IsLibraryIncludedOnHome)
                    .Select(library => (GetLibraryHomeKey(library), library.Name)).ToArray(),
                _customPlaylists.ToArray(),
                _displayRefreshSettings,
                _contextMenus.Snapshot,
                _cardQuickActions.Clone());
            createdDialog.ExportSettingsRequested += path => ExportInterfaceSettings(path);
            createdDialog.ImportSettingsRequested += path => ImportInterfaceSettings(path);
            createdDialog.InterfaceOrderChanged += () => _libraryHomeSectionsInitialized = false;
            // Refuses during TMDb synchronization. Otherwise it persists the session first and
            // returns that result, except in safe mode without approved settings, where it returns
            // true without persisting.
            createdDialog.PrepareBackupRequested = () => !_tmdbSynchronizationInProgress && (!_safeMode.IsSafeMode || _safeModeSettingsApproved ? PersistSession(false, false) : true);
            createdDialog.CanRestoreRequested = () => !_tmdbSynchronizationInProgress;
            // A portable transfer is allowed only when the window is not closing and none of these
            // is true: safe mode, TMDb sync, video playback, a running backup, or a pre-operation
            // backup.
            createdDialog.CanPortableTransferRequested = () => !_isClosing && !_safeMode.IsSafeMode && !_tmdbSynchronizationInProgress && !HasActiveVideoPlayback && !QuabenorBackupService.IsBusy && !_preOperationBackupInProgress;
            createdDialog.UndoOperationRequested = operationId => UndoJournalOperationAsync(operationId);
            // The flag is a one-shot request: it is reset after every open, whether or not the
            // Backups category was selected.
            if (_openBackupSettingsOnNextOpen)
                createdDialog.SelectCategory("Backups");
            _openBackupSettingsOnNextOpen = false;
            createdDialog.Loaded += (_, _) => UiPerformanceTrace.Event("MAIN_SETTINGS_WINDOW_LOADED");
            createdDialog.Activated += (_, _) => UiPerformanceTrace.Event("MAIN_SETTINGS_WINDOW_ACTIVATED");
            // `NoteSettingsOpened` runs only after the dialog has been shown without throwing.
            result = ShowSetupAwareSettings(createdDialog);
            _safeMode.NoteSettingsOpened();
        }
        catch (Exception exception)
        {
            // On failure, nothing from the dialog is applied. Safe mode records the failure, the
            // error is traced and logged, a visible dialog is closed, and a warning is shown.
            _safeMode.NoteSettingsOpenFailure(exception);
            UiPerformanceTrace.Event("MAIN_SETTINGS_OPEN_FAILED", exception.ToString());
            WriteDiagnosticLog($"Ouverture des paramètres principaux impossible : {exception}");
            try { if (createdDialog?.IsVisible == true) createdDialog.Close(); } catch { }
            QuabenorMessageBox.Show(DialogOwnerWindow, FusePlayer.Services.LocalizationService.Get("Les Paramètres principaux n’ont pas pu s’ouvrir."), FusePlayer.Services.LocalizationService.Get("Paramètres"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        LibrarySettingsDialog? dialog = createdDialog;
        if (dialog is null) return;
        // Only a true result is logged as "save"; false and null are both logged as "cancel".
        UiPerformanceTrace.Event("MAIN_SETTINGS_OPEN_COMPLETE", "result=" + (result == true ? "save" : $"{"cancel"}"));
        // After an import, the handler shows a toast and stops even if the dialog returned true.
        // The imported values come through the `ImportSettingsRequested` callback, not through the
        // assignments below.
        if (dialog.SettingsImported)
        {
            ShowToast(FusePlayer.Services.LocalizationService.Get("Paramètres importés"));
            return;
        }

        if (result != true) return;
        // When only presentation settings changed, just the theme, menus, quick actions, text
        // disclosure and navigation retention are saved. That save's bool result goes to
        // `FinishSetupSettingsSave`.
        if (!dialog.HasNonPresentationChanges)
        {
            FinishSetupSettingsSave(await SaveInterfacePresentationOnlyAsync(
                dialog.ThemeSettings,
                dialog.ContextMenuSettings,
                dialog.CardQuickActions,
                dialog.TextDisclosureSettings,
                dialog.NavigationHistoryRetentionDays).ConfigureAwait(true));
            return;
        }
        // Home sections are applied and refreshed before persisting, and the rollback below does
        // not undo them.
        _homeSections = FusePlayer.Models.HomeSectionSettingsCatalog.Normalize(dialog.HomeSections);
        PruneDeletedHomeLibraries();
        QueueLibraryHomeSectionsRefresh(force: true, source: "home_settings");
        // Snapshots taken before any assignment. They let a failed save restore the theme, text
        // disclosure, context menus and card quick actions.
        var previousTheme = _themeSettings.ValidatedCopy();
        var previousTextDisclosure = _textDisclosureSettings;
        var previousMenus = _contextMenus.Snapshot;
        var previousCardQuickActions = _cardQuickActions.Clone();
        _themeSettings = dialog.ThemeSettings;
        ThemeService.Apply(_themeSettings);
        _textDisclosureSettings = dialog.TextDisclosureSettings;
        TextDisclosureService.Apply(_textDisclosureSettings);
        _contextMenus.Load(dialog.ContextMenuSettings);
        _cardQuickActions = dialog.CardQuickActions;
        ConfigureDisplayRefresh(dialog.DisplayRefreshSettings);
        _keepLibraryHardDrivesActive = dialog.KeepLibraryHardDrivesActive;
        var previousHideUnownedSeasons = _hideUnownedSeasons;
        _hideUnownedSeasons = dialog.HideUnownedSeasons;
        _hideLibrarySidebarScrollbar = dialog.HideLibrarySidebarScrollbar;
        _hideLibraryHomeNavigation = dialog.HideLibraryHomeNavigation;
        bool hidePlaylistsNavigation = dialog.HideLibraryPlaylistsNavigation;
        // Hiding Playlists requires every unassociated playlist to be assigned to a library first.
        // If that is refused or fails, the navigation stays visible while the other settings are
        // still applied.
        if (hidePlaylistsNavigation && !AssignUnassociatedPlaylistsBeforeHiding())
            hidePlaylistsNavigation = false;
        _hideLibraryPlaylistsNavigation = hidePlaylistsNavigation;
        UpdateLibrarySidebarScrollbarVisibility();
        UpdateLibrarySidebarNavigationVisibility();
        _watchedThresholdMode = NormalizeWatchedThresholdMode(dialog.WatchedThresholdMode);
        _watchedThresholdValue = NormalizeWatchedThresholdValue(_watchedThresholdMode, dialog.WatchedThresholdValue);
        _startedThresholdMode = NormalizeStartedThresholdMode(dialog.StartedThresholdMode);
        _startedThresholdValue = NormalizeStartedThresholdValue(_startedThresholdMode, dialog.StartedThresholdValue);
        _markEpisodeWatchedOnNextEpisode = dialog.MarkEpisodeWatchedOnNextEpisode;
        // The next-episode threshold is normalized with the same rules as the started threshold.
        _nextEpisodeWatchedThresholdMode = NormalizeStartedThresholdMode(dialog.NextEpisodeWatchedThresholdMode);
        _nextEpisodeWatchedThresholdValue = NormalizeStartedThresholdValue(_nextEpisodeWatchedThresholdMode, dialog.NextEpisodeWatchedThresholdValue);
        var previousInterfaceLanguage = _interfaceLanguage;
        _interfaceLanguage = NormalizeInterfaceLanguage(dialog.InterfaceLanguage);
        _topmostBehavior = NormalizeTopmostBehavior(dialog.TopmostBehavior, false);
        // The effective topmost state is recomputed from the newly normalized behavior before the
        // protection is updated.
        _alwaysOnTop = ShouldKeepWindowTopmostNow();
        UpdateActiveTopmostProtection();
        _autoAnalyzeLibraries = dialog.AutoAnalyzeLibraries;
        _disableToolTips = dialog.DisableApplicationToolTips;
        _disablePlayerToolTips = dialog.DisablePlayerToolTips;
        ApplyToolTipVisibility(!_disableToolTips, !_disablePlayerToolTips);
        _showMediaCast = dialog.ShowMediaCast;
        _showOtherMedia = dialog.ShowOtherMedia;
        _showOtherMediaSameGenre = dialog.ShowOtherMediaSameGenre;
        _showRelatedMedia = dialog.ShowRelatedMedia;
        _showMediaTrailer = dialog.ShowMediaTrailer;
        _preferredCertificationCountry = NormalizeCertificationCountry(dialog.PreferredCertificationCountry);
        ApplyLibraryDetailVisibilitySettings(true);
        // The old custom extensions are captured before the list is replaced, then passed to
        // `ApplyFileAssociations` together with the new settings.
        var previousAssociationExtensions = _customFileAssociationTypes.Select(type => type.Extension).ToArray();
        _fileAssociationsEnabled = dialog.FileAssociationsEnabled;
        _fileAssociationExtensions = NormalizeFileAssociationExtensions(dialog.FileAssociationExtensions);
        _customFileAssociationTypes = FileAssociationService.NormalizeCustomTypes(dialog.CustomFileAssociationTypes);
        ApplyFileAssociations(true, previousAssociationExtensions);
        var previousRememberSettings = _rememberMediaSettings;
        _rememberMediaSettings = dialog.RememberMediaSettings;
        _recentMediaRetentionDays = dialog.RecentMediaRetentionDays;
        _navigationHistoryRetentionDays = dialog.NavigationHistoryRetentionDays;
        _navigationService.SetRecentRetentionDays(_navigationHistoryRetentionDays);
        // Current playback preferences are saved immediately only when remembering switches from
        // off to on.
        if (_rememberMediaSettings && !previousRememberSettings)
            SaveCurrentMediaPlaybackPreferences();
        PruneRecentMediaByRetention();
        PruneMediaPlaybackPreferences();
        RefreshRecentMediaMenu();
        _autoSelectPreferredAudio = dialog.AutoSelectPreferredAudio;
        _preferredAudioProfile = NormalizePreferredAudioProfile(dialog.PreferredAudioProfile);
        // Resetting the applied flag lets the new audio profile be applied to media that is
        // already loaded.
        _preferredAudioAppliedForCurrentMedia = false;
        if (_currentMedia != null)
            TryApplyPreferredAudioTrack();

        _autoSelectPreferredSubtitle = dialog.AutoSelectPreferredSubtitle;
        _preferredSubtitleProfile = NormalizePreferredSubtitleProfile(dialog.PreferredSubtitleProfile);
        _alwaysPrioritizeForcedSubtitles = dialog.AlwaysPrioritizeForcedSubtitles;
        _preferredForcedSubtitleProfile = NormalizePreferredForcedSubtitleProfile(dialog.PreferredForcedSubtitleProfile);
        // Same reset for subtitles, so the new subtitle and forced-subtitle profiles can apply to
        // the loaded media.
        _preferredSubtitleAppliedForCurrentMedia = false;
        if (_currentMedia != null)
            TryApplyPreferredSubtitleTrack();
        _diagnosticLoggingEnabled = dialog.DiagnosticLoggingEnabled;
        ApplyWatchedThresholdToLoadedProgress();
        RefreshLibraryDriveKeepAwake();
        RefreshLibraryWatchStatePresentation(Array.Empty<LibrarySelectionEntry>());
        // Approval is set before persisting and withdrawn again further down if the save fails.
        if (_safeMode.IsSafeMode)
            _safeModeSettingsApproved = true;
        var previousSubtitleAlignment = _subtitleAutoAlignmentEnabled;
        var previousAudioAlignment = _audioAutoAlignmentEnabled;
        _subtitleAutoAlignmentEnabled = dialog.SubtitleAutoAlignmentEnabled;
        _audioAutoAlignmentEnabled = dialog.AudioAutoAlignmentEnabled;
        // The result of `PersistSession` decides the rollback, the alignment cleanup, the
        // safe-mode validation and the restart offer.
        var saved = PersistSession(false, false);
        // The rollback restores only hidden unowned seasons, both alignment flags, the language,
        // theme, text disclosure, menus and quick actions. Thresholds, track profiles, file
        // associations and the other assigned fields keep their new in-memory values.
        if (!saved)
        {
            if (_hideUnownedSeasons != previousHideUnownedSeasons)
            {
                _hideUnownedSeasons = previousHideUnownedSeasons;
                RefreshLibraryWatchStatePresentation(Array.Empty<LibrarySelectionEntry>());
            }
            _subtitleAutoAlignmentEnabled = previousSubtitleAlignment;
            _audioAutoAlignmentEnabled = previousAudioAlignment;
            _interfaceLanguage = previousInterfaceLanguage;
            _themeSettings = previousTheme;
            ThemeService.Apply(_themeSettings);
            _textDisclosureSettings = previousTextDisclosure;
            TextDisclosureService.Apply(_textDisclosureSettings);
            _contextMenus.Load(previousMenus);
            _cardQuickActions = previousCardQuickActions;
            ShowToast(FusePlayer.Services.LocalizationService.Get("L’apparence et les menus n’ont pas pu être enregistrés. Les réglages visuels précédents sont conservés."));
        }
        // Alignment changes take effect only after a successful save. Turning a kind off clears
        // its current alignment, and the sync dialog is closed for any change.
        if (saved && (previousSubtitleAlignment != _subtitleAutoAlignmentEnabled ||
            previousAudioAlignment != _audioAutoAlignmentEnabled))
        {
            if (!_subtitleAutoAlignmentEnabled) ClearSubtitleAlignment(restoreTrack: true);
            if (!_audioAutoAlignmentEnabled) ClearAudioAlignment(restore: true);
            _trackSyncDialog?.Close();
        }
        if (_safeMode.IsSafeMode && !saved) _safeModeSettingsApproved = false;
        // Runs on both paths, so after a failed save it applies the restored quick actions.
        ApplyCardQuickActionSettings();
        if (saved && _safeMode.IsSafeMode)
        {
            _sessionStore.MarkCurrentValidated();
            ShowToast("Configuration de récupération enregistrée.");
        }
        // The setup flag is read before `FinishSetupSettingsSave` runs, so the language check uses
        // the value that was in effect for this save.
        bool setupRequestedSave = _setupSettingsSaveRequested;
        FinishSetupSettingsSave(saved);
        // A restart is offered only for a successful save that the setup did not request and that
        // changed the interface language.
        if (!setupRequestedSave && saved && previousInterfaceLanguage != _interfaceLanguage)
            OfferInterfaceLanguageRestart();
    }

    /// <summary>
    /// Nothing is offered while closing or when the saved language already matches the active one.
    /// The restart flag is set before `Close()` and cleared again if the window did not start
    /// closing, for example when the close was cancelled.
    /// </summary>
    private void OfferInterfaceLanguageRestart()
    {
        if (_isClosing || _displayRefreshCloseInProgress || _interfaceLanguage == LocalizationService.CurrentLanguage) return;
        var confirmation = new ConfirmCloseDialog(
            LocalizationService.GetKey("Settings.Language.RestartTitle"),
            LocalizationService.GetKey("Settings.Language.RestartQuestion"),
            LocalizationService.GetKey("Settings.Language.RestartDescription"),
            LocalizationService.GetKey("Settings.Language.Restart"),
            false, false, false, true);
        bool restart = ShowModalDialog(() => SecondaryWindowService.ShowDialog(confirmation, this)) == true;
        if (!restart) return;
        _restartForInterfaceLanguage = true;
        Close();
        if (!_displayRefreshCloseInProgress && !_isClosing)
            _restartForInterfaceLanguage = false;
    }

    /// <summary>
    /// Returns true when there is nothing to assign. It returns false with a warning when no media
    /// library exists, and false when the user does not choose destinations or the journaled
    /// assignment fails. Playlist views are refreshed only after a successful assignment.
    /// </summary>
    private bool AssignUnassociatedPlaylistsBeforeHiding()
    {
        CustomPlaylistData[] unowned = _playlistService.GetUnassociated(_mediaLibraries);
        if (unowned.Length == 0) return true;
        if (_mediaLibraries.Count == 0)
        {
            QuabenorMessageBox.Show(DialogOwnerWindow, FusePlayer.Services.LocalizationService.Get("Ajoutez d’abord une médiathèque afin que chaque playlist reste accessible."), FusePlayer.Services.LocalizationService.Get("Impossible de masquer Playlists"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        Dictionary<CustomPlaylistData, string> destinations;
        if (!TryChoosePlaylistDestinations(unowned, _mediaLibraries, out destinations)) return false;
        if (!ApplyJournaledPlaylistAssignments(destinations)) return false;
        RefreshLibraryPlaylistsCards();
        RefreshLibraryAfterPlaylistChange();
        return true;
    }
}
