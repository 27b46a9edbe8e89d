/*
 * Deletes and edits custom playlists from a playlist card's menu, and schedules rebuilding and
 * snapshot saving of the library Home page. Deleting and editing follow the same journaled
 * sequence: require a pre-operation backup, create and start a journal entry, change the in-memory
 * playlists, flush the session, then complete the entry. On any exception the in-memory change is
 * reverted, and the entry is marked failed if that reverted state can be saved, or as needing
 * recovery if it can't. The Home helpers coalesce refresh requests on the dispatcher and choose
 * each library's files and metadata from whichever source holds them. They also derive card
 * titles, group keys and priorities, and decide whether an empty Home must be verified before it
 * is shown or saved.
 */
using FusePlayer.Services;
using FusePlayer.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using QRCoder;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using FusePlayer.Services;

namespace FusePlayer
{
    public partial class MainWindow : Window
    {
        private void CustomPlaylistOptionsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Marks the routed click as handled so ancestor elements' handlers don't also act on
            // it.
            e.Handled = true;
            var diagnostics = TraceThreeDotsClick("playlist_card");

            // The click is already traced before this guard, so a sender that isn't a Button
            // carrying a playlist in its Tag is recorded and then ignored.
            if (sender is not Button button || button.Tag is not CustomPlaylistData playlist)
                return;

            var menu = CreateQuabenorContextMenu(ContextMenuContext.Playlist);
            // The trace result rides on the menu's Tag so it stays with this menu instance.
            menu.Tag = diagnostics;
            // Each action takes a key and a French fallback label, and its lambda captures this
            // playlist instance.
            AddConfiguredContextAction(menu, "Play", "Lire", () => PlayCustomPlaylist(playlist));
            AddConfiguredContextAction(menu, "EditPlaylist", "Modifier la playlist", () => EditCustomPlaylist(playlist));
            AddConfiguredContextAction(menu, "DeletePlaylist", "Supprimer la playlist", () => DeleteCustomPlaylist(playlist));
            OpenContextMenu(menu, button, PlacementMode.Bottom);
        }

        private async void DeleteCustomPlaylist(CustomPlaylistData playlist)
        {
            var confirmationDialog = new ConfirmCloseDialog(
                "Supprimer la playlist",
                "Êtes-vous sûr de vouloir supprimer cette playlist ?",
                CustomPlaylistDeletionWarning,
                "Supprimer",
                false, true, true,
                false);
            // The dialog is raised above the video both when it first loads and on every later
            // activation.
            confirmationDialog.Loaded += (_, _) => BringAuxiliaryDialogAboveVideo(confirmationDialog);
            confirmationDialog.Activated += (_, _) => BringAuxiliaryDialogAboveVideo(confirmationDialog);

            // Only an explicit true result continues; false or null cancels the deletion.
            if (ShowModalDialog(() => SecondaryWindowService.ShowDialog(confirmationDialog, this)) != true)
                return;
            // When the backup is declined or the deletion fails and is rolled back, the helper has
            // already reported it, so the UI is left as it is.
            if (!await DeletePlaylistsWithJournalAsync(new[] { playlist }))
                return;

            // The comparison is by reference because the selected playlist and the card's Tag are
            // the same object.
            var deletedWasActive = ReferenceEquals(_selectedCustomPlaylist, playlist);
            if (deletedWasActive)
            {
                // This runs while _selectedCustomPlaylist still points to the deleted playlist,
                // before it is cleared.
                RestoreNormalPlaylistSortIfSmart();
                _selectedCustomPlaylist = null;
                ResetLibraryMediaSelection(true);
            }

            RefreshLibraryPlaylistsCards();
            RefreshLibraryAfterPlaylistChange();

            // If the deleted playlist was open on the Playlists page, the page returns to the
            // overview: header controls and overview shown, details collapsed, title reset.
            if (deletedWasActive && _isLibraryPlaylistsVisible)
            {
                SetLibraryPlaylistsHeaderControlsVisible(true);

                if (LibraryPlaylistsOverviewPanel != null)
                    LibraryPlaylistsOverviewPanel.Visibility = Visibility.Visible;

                if (LibraryPlaylistDetailsPanel != null)
                    LibraryPlaylistDetailsPanel.Visibility = Visibility.Collapsed;

                if (LibraryContentTitleText != null)
                    LibraryContentTitleText.Text = LocalizationService.Get("Playlists");
            }

            ShowToast(LocalizationService.Get("Playlist supprimée."));
        }

        /// <summary>
        /// Returns true when there is nothing to delete or the deletion was saved, and false when
        /// the backup is declined or the operation failed and was rolled back.
        /// </summary>
        private async Task<bool> DeletePlaylistsWithJournalAsync(IReadOnlyList<CustomPlaylistData> playlists)
        {
            // An empty list succeeds without a backup or a journal entry.
            if (playlists.Count == 0)
                return true;
            if (!await RequirePreOperationBackupAsync($"Suppression de {playlists.Count} playlist(s)"))
                return false;
            // Each playlist's current index is recorded and the items are sorted by it.
            // Reinserting in ascending order then restores the positions: deleting B and D from
            // [A,B,C,D] leaves [A,C]; B goes back at 1 to give [A,B,C], then D at 3 to give
            // [A,B,C,D].
            var ordered = _customPlaylists.ToArray();
            var journalItems = playlists.Select(playlist => new QuabenorDeletedPlaylist(
                Array.IndexOf(ordered, playlist), playlist)).OrderBy(item => item.Ordinal).ToArray();
            // Ids are matched ignoring case, so duplicates in the request collapse to one.
            var ids = playlists.Select(playlist => playlist.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            QuabenorJournalEntry? operation = null;
            try
            {
                // A single deletion is keyed by the playlist's id. A batch gets "batch:" plus a
                // new GUID in 32-digit hex form. The entry is linked to the backup taken just
                // before.
                operation = _operationJournal.Create(
                    "PlaylistDelete",
                    playlists.Count == 1 ? "Playlist « " + playlists[0].Name + " » supprimée" : $"{playlists.Count} playlists supprimées",
                    playlists.Count == 1 ? playlists[0].Id : "batch:" + Guid.NewGuid().ToString("N"),
                    journalItems, ids.ToArray(), null, true, _lastPreOperationBackupId);
                // The entry is started before anything changes, so a crash mid-deletion leaves a
                // started entry behind.
                _operationJournal.Start(operation.Id);
                _playlistService.RemoveByIds(ids);
                // A failed flush is turned into an exception so that it takes the same rollback
                // path as any other error.
                if (!PersistSession(flushImmediately: true))
                    throw new IOException("La suppression des playlists n’a pas pu être enregistrée.");
                _operationJournal.Complete(operation.Id, true);
                ShowLatestOperation(operation.Id);
                return true;
            }
            catch (Exception ex)
            {
                // Only playlists whose id is now missing are reinserted, so an exception thrown
                // before RemoveByIds reinserts nothing.
                foreach (var item in journalItems)
                {
                    if (!_customPlaylists.Any(candidate => string.Equals(candidate.Id, item.Playlist.Id, StringComparison.OrdinalIgnoreCase)))
                        _playlistService.Insert(item.Ordinal, item.Playlist);
                }
                // A null operation means Create itself threw, so there is no entry to mark.
                if (operation != null)
                {
                    // If the restored list saves, the entry is a plain failure; otherwise it needs
                    // recovery, with the full exception text, because the saved session may no
                    // longer match memory.
                    if (PersistSession(flushImmediately: true)) _operationJournal.Fail(operation.Id, ex);
                    else _operationJournal.RequireRecovery(operation.Id, ex.ToString());
                }
                QuabenorMessageBox.Show(DialogOwnerWindow, ex.Message, "Suppression de playlists",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        private async void EditCustomPlaylist(CustomPlaylistData playlist)
        {
            // A null dialog means the user cancelled.
            var dialog = ShowPlaylistCreationDialog(playlist);

            if (dialog == null)
                return;

            // The edits go onto a clone, so the real playlist stays unchanged until
            // ApplyPlaylistEdit.
            var updatedPlaylist = CloneCustomPlaylist(playlist);
            updatedPlaylist.Name = dialog.PlaylistName;
            updatedPlaylist.LibraryName = dialog.SelectedLibraryName;
            updatedPlaylist.CustomImagePath = dialog.CustomImagePath;
            updatedPlaylist.ShowInLibrary = dialog.ShowInLibrary;
            updatedPlaylist.SmartRules = dialog.SmartRules;

            // A false result abandons the edit before any comparison, backup or journal entry.
            if (!EnsurePlaylistAccessibleWhenMainNavigationIsHidden(updatedPlaylist))
                return;

            // Unchanged edits stop here. Name and image path are compared exactly, the library
            // name ignoring case, and the smart rules by their JSON text; Kind and timestamp are
            // not compared. Renaming "rock" to "Rock" counts as a change, but moving a playlist
            // from library "Films" to "films" doesn't.
            var before = PlaylistEditSnapshot(playlist);
            if (string.Equals(before.Name, updatedPlaylist.Name, StringComparison.Ordinal)
                && string.Equals(before.LibraryName, updatedPlaylist.LibraryName, StringComparison.OrdinalIgnoreCase)
                && before.ShowInLibrary == updatedPlaylist.ShowInLibrary
                && string.Equals(before.CustomImagePath, updatedPlaylist.CustomImagePath, StringComparison.Ordinal)
                && string.Equals(JsonSerializer.Serialize(before.SmartRules), JsonSerializer.Serialize(updatedPlaylist.SmartRules), StringComparison.Ordinal))
                return;
            // The new state gets a fresh UTC timestamp and carries Kind over from the clone
            // unchanged.
            var after = new QuabenorPlaylistEdit(playlist.Id, updatedPlaylist.Name, updatedPlaylist.LibraryName,
                updatedPlaylist.ShowInLibrary, updatedPlaylist.CustomImagePath, DateTime.UtcNow, updatedPlaylist.SmartRules, updatedPlaylist.Kind);
            // The backup is only requested once a real change is known.
            if (!await RequirePreOperationBackupAsync("Modification de la playlist " + playlist.Name))
                return;
            QuabenorJournalEntry? operation = null;
            try
            {
                // Both the before and after snapshots are stored in the entry so the edit can be
                // reverted or reapplied.
                operation = _operationJournal.Create("PlaylistEdit", "Playlist « " + playlist.Name + " » modifiée",
                    playlist.Id, before, after, null, true, _lastPreOperationBackupId);
                _operationJournal.Start(operation.Id);
                // The original instance is changed in place, so every holder of this reference,
                // including the selection, sees the new values.
                ApplyPlaylistEdit(playlist, after);
                // The catalog is invalidated after every apply, forward here and on rollback
                // below.
                _smartPlaylistService.InvalidateCatalog();
                if (!PersistSession(flushImmediately: true))
                    throw new IOException("La playlist modifiée n’a pas pu être enregistrée.");
                _operationJournal.Complete(operation.Id, true);
            }
            catch (Exception ex)
            {
                // Rollback restores the earlier snapshot, including its original ModifiedUtc.
                ApplyPlaylistEdit(playlist, before);
                _smartPlaylistService.InvalidateCatalog();
                if (operation != null)
                {
                    if (PersistSession(flushImmediately: true)) _operationJournal.Fail(operation.Id, ex);
                    else _operationJournal.RequireRecovery(operation.Id, ex.ToString());
                }
                QuabenorMessageBox.Show(DialogOwnerWindow, ex.Message, "Modification de playlist", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The UI refresh happens only on success, since the catch block returns.
            RefreshLibraryPlaylistsCards();
            RefreshLibraryAfterPlaylistChange();

            if (ReferenceEquals(_selectedCustomPlaylist, playlist) && LibraryContentTitleText != null)
                LibraryContentTitleText.Text = playlist.Name;
            // For a smart playlist, rule changes are traced, and its media cards are rebuilt if it
            // is the one currently open.
            if (playlist.Kind == "SmartPlaylist")
            {
                UiPerformanceTrace.Event("SMART_PLAYLIST_RULE_CHANGED", "id=" + playlist.Id);
                if (ReferenceEquals(_selectedCustomPlaylist, playlist)) RefreshCustomPlaylistMediaCards();
            }
            // operation is non-null here because the try block completed, so Create succeeded.
            ShowLatestOperation(operation.Id);
        }

        /// <summary>
        /// Captures exactly the fields that ApplyPlaylistEdit writes back, plus the Id.
        /// </summary>
        private static QuabenorPlaylistEdit PlaylistEditSnapshot(CustomPlaylistData playlist)
        {
            return new QuabenorPlaylistEdit(playlist.Id, playlist.Name, playlist.LibraryName,
                playlist.ShowInLibrary, playlist.CustomImagePath, playlist.ModifiedUtc, playlist.SmartRules, playlist.Kind);
        }

        /// <summary>
        /// Unlike the check in EditCustomPlaylist, this compares every field exactly, including id,
        /// timestamp and Kind, with SmartRules compared by JSON text.
        /// </summary>
        private static bool PlaylistEditEquivalent(QuabenorPlaylistEdit left, QuabenorPlaylistEdit right)
            => left.PlaylistId == right.PlaylistId && left.Name == right.Name
               && left.LibraryName == right.LibraryName && left.ShowInLibrary == right.ShowInLibrary
               && left.CustomImagePath == right.CustomImagePath && left.ModifiedUtc == right.ModifiedUtc
               && left.Kind == right.Kind
               && JsonSerializer.Serialize(left.SmartRules) == JsonSerializer.Serialize(right.SmartRules);

        /// <summary>
        /// Overwrites every snapshot field except Id on the given instance.
        /// </summary>
        private static void ApplyPlaylistEdit(CustomPlaylistData playlist, QuabenorPlaylistEdit state)
        {
            playlist.Name = state.Name;
            playlist.LibraryName = state.LibraryName;
            playlist.ShowInLibrary = state.ShowInLibrary;
            playlist.CustomImagePath = state.CustomImagePath;
            playlist.ModifiedUtc = state.ModifiedUtc;
            playlist.SmartRules = state.SmartRules;
            playlist.Kind = state.Kind;
        }

        private void HideLibraryHomeSectionsView()
        {
            if (LibraryHomeSectionsScrollViewer != null)
                LibraryHomeSectionsScrollViewer.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// A library shows on Home unless its Visibility is one of three hidden values, ignoring
        /// case; null or any other value counts as included.
        /// </summary>
        private static bool IsLibraryIncludedOnHome(MediaLibraryData library)
        {
            return !string.Equals(library.Visibility, "no-home", StringComparison.OrdinalIgnoreCase)
                   && !string.Equals(library.Visibility, "none", StringComparison.OrdinalIgnoreCase)
                   && !string.Equals(library.Visibility, "no-home-search", StringComparison.OrdinalIgnoreCase);
        }

        private void QueueLibraryHomeSectionsRefresh(bool force = false, string source = "unspecified")
        {
            // Refreshes are dropped in degraded startup, while stopping, and while startup is
            // still preparing and not yet ready.
            if (_startupHomeDegraded)
                return;

            if (IsStartupStopping)
                return;

            if (!_applicationStartupReady && _applicationStartupPreparing)
                return;

            // When Home isn't on screen nothing is rendered; only a snapshot save is queued, and
            // even that is skipped while watch changes are pending.
            if (!IsLibraryHomePageVisible())
            {
                if (!_homeViewModel.HasPendingWatchChanges)
                    QueueLibraryHomeSnapshotPersistence();
                return;
            }

            // A request without a source is sent to the watch-state refresh instead of a section
            // rebuild whenever watch changes are pending.
            if (string.Equals(source, "unspecified", StringComparison.Ordinal) && _homeViewModel.HasPendingWatchChanges)
            {
                QueueLibraryHomeWatchStateRefresh();
                return;
            }

            // The latest non-blank source wins; a blank source keeps the earlier one.
            if (!string.IsNullOrWhiteSpace(source))
                _libraryHomeRefreshSource = source;

            // Repeat calls while a refresh is queued only update the source. A forced call queues
            // another dispatch and advances the generation, which cancels the earlier one.
            if (_libraryHomeRefreshQueued && !force)
                return;

            _libraryHomeRefreshQueued = true;
            // Call A takes generation 5 and a forced call B takes 6. When A's callback runs it
            // sees 6, not 5, and returns, so only B refreshes.
            var generation = ++_libraryHomeRefreshGeneration;

            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                {
                    if (generation != _libraryHomeRefreshGeneration)
                        return;
                    // The flag is cleared before the state check so that a dropped run doesn't
                    // block future requests.
                    _libraryHomeRefreshQueued = false;
                    // State is checked again at run time because Home may have been left between
                    // queuing and dispatch.
                    if (_isClosing || !_isLibraryHomeVisible || _isLibraryPlaylistsVisible || _selectedMediaLibrary != null)
                        return;

                    // The source is read and reset so the next refresh defaults to "unspecified".
                    var queuedSource = _libraryHomeRefreshSource;
                    _libraryHomeRefreshSource = "unspecified";
                    RefreshLibraryHomeSections(queuedSource);
                }));
        }

        private void QueueLibraryHomeSnapshotPersistence()
        {
            if (_startupHomeDegraded)
                return;
            // Only one persistence callback is pending at a time.
            if (_isClosing || _libraryHomeSnapshotPersistenceQueued)
                return;
            _libraryHomeSnapshotPersistenceQueued = true;
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                {
                    // The flag is cleared first so a later call can queue again even if this run
                    // exits early.
                    _libraryHomeSnapshotPersistenceQueued = false;
                    // Nothing is saved while watch changes are pending or when the sections can't
                    // be built completely.
                    if (_isClosing || _homeViewModel.HasPendingWatchChanges
                        || !TryBuildLibraryHomeSections(true, out var sections, out var complete)
                        || !complete)
                        return;
                    // An empty result isn't saved while the empty state still needs verification,
                    // so a suspect empty Home doesn't replace a good snapshot.
                    if (sections.Count == 0 && ShouldVerifyLibraryHomeEmptyState())
                        return;
                    var snapshot = CreateLibraryHomeSnapshot(sections);
                    if (snapshot != null)
                        QueueLibraryHomeSnapshotSave(snapshot);
                }));
        }

        /// <summary>
        /// Looks first in the preload snapshot, then at the selected library's loaded files if any,
        /// then at the file cache. The cache path returns empty metadata. If nothing matches it
        /// returns false with an empty array and empty metadata; all metadata maps ignore case.
        /// </summary>
        private bool TryGetLibraryHomeSnapshot(MediaLibraryData library, out string[] files, out IReadOnlyDictionary<string, TmdbMediaMetadata> metadata)
        {
            if (_libraryPreloadSnapshots.TryGetValue(library, out var snapshot))
            {
                files = snapshot.Files;
                metadata = snapshot.Metadata;
                return true;
            }
            if (ReferenceEquals(_selectedMediaLibrary, library) && _libraryAllFiles.Length > 0)
            {
                files = _libraryAllFiles;
                metadata = _libraryMetadataByFile;
                return true;
            }
            if (_libraryFileCache.TryGetValue(library, out var cachedFiles))
            {
                files = cachedFiles;
                metadata = new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
                return true;
            }

            files = Array.Empty<string>();
            metadata = new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
            return false;
        }

        /// <summary>
        /// Live data of the selected library takes priority, then the Home snapshot sources. When
        /// the library is null or has no snapshot, the selected library's current arrays are
        /// returned, which may be empty.
        /// </summary>
        private void GetLibraryCardSnapshot(MediaLibraryData? libraryOverride, out string[] files, out IReadOnlyDictionary<string, TmdbMediaMetadata> metadata)
        {
            var library = libraryOverride ?? _selectedMediaLibrary;

            if (library != null && ReferenceEquals(library, _selectedMediaLibrary) && _libraryAllFiles.Length > 0)
            {
                files = _libraryAllFiles;
                metadata = _libraryMetadataByFile;
                return;
            }

            if (library != null && TryGetLibraryHomeSnapshot(library, out files, out metadata))
                return;

            files = _libraryAllFiles;
            metadata = _libraryMetadataByFile;
        }

        /// <summary>
        /// Movies use the repository's movie group key. Series use the series display key, or
        /// "file:" plus the path when there is none, so that file forms its own group.
        /// </summary>
        private string GetHomeMediaGroupKey(MediaLibraryData library, string path, TmdbMediaMetadata? metadata)
        {
            if (!IsSeriesLibrary(library.Type) && !IsSeriesMedia(metadata, library))
                return _mediaRepository.GetMovieGroupKey(path);

            return GetLibrarySeriesDisplayGroupKey(path, metadata, true, library) ?? "file:" + path;
        }

        /// <summary>
        /// With UseOriginalTitles, the name comes from the path and is returned before any episode
        /// suffix is stripped. Otherwise the trimmed DisplayTitle is used, or else a path-derived
        /// name, and series titles lose their episode suffix. A movie at C:\Films\Heat.mkv with no
        /// metadata gets "Heat".
        /// </summary>
        private static string GetHomeMediaTitle(MediaLibraryData library, string path, TmdbMediaMetadata? metadata)
        {
            if (library.UseOriginalTitles)
            {
                var fileTitle = IsSeriesLibrary(library.Type)
                    ? GetSeriesDirectoryTitle(path)
                    : Path.GetFileNameWithoutExtension(path);
                if (!string.IsNullOrWhiteSpace(fileTitle))
                    return fileTitle.Trim();
            }

            var title = !string.IsNullOrWhiteSpace(metadata?.DisplayTitle)
                ? metadata.DisplayTitle.Trim()
                : IsSeriesLibrary(library.Type)
                    ? GetSeriesDirectoryTitle(path) ?? Path.GetFileNameWithoutExtension(path)
                    : Path.GetFileNameWithoutExtension(path);

            return IsSeriesMedia(metadata, library) ? StripSeriesEpisodeSuffix(title) : title;
        }

        /// <summary>
        /// The release year takes priority over SecondaryText; null metadata gives null.
        /// </summary>
        private static string? GetHomeMediaSecondaryText(MediaLibraryData library, TmdbMediaMetadata? metadata)
        {
            if (metadata == null)
                return null;

            if (!string.IsNullOrWhiteSpace(metadata.ReleaseYear))
                return metadata.ReleaseYear;

            if (!string.IsNullOrWhiteSpace(metadata.SecondaryText))
                return metadata.SecondaryText;

            return null;
        }

        /// <summary>
        /// Scores 0 without a display title, otherwise 1 plus weights. A user-edited title on a tv
        /// entry with a TMDB id gives 1+200+50+400=651. The 400 alone beats all the other weights
        /// combined (350).
        /// </summary>
        private static int GetSeriesPresentationPriority(
            TmdbMediaMetadata? metadata)
        {
            if (metadata == null || string.IsNullOrWhiteSpace(metadata.DisplayTitle))
                return 0;

            return 1
                   + (metadata.TmdbId > 0 ? 200 : 0)
                   + (string.Equals(metadata.MediaType, "tv", StringComparison.OrdinalIgnoreCase) ? 50 : 0)
                   + (metadata.IsManualAssociation ? 100 : 0)
                   + ((metadata.UserEditedFields & TmdbMediaEditedFields.DisplayTitle) != 0 ? 400 : 0);
        }

        /// <summary>
        /// Picks the lowest season, then the lowest episode, then natural path order. Missing
        /// numbers sort last as int.MaxValue, so S01E02 beats a file with no metadata. First throws
        /// on an empty sequence, so callers must pass at least one candidate.
        /// </summary>
        private static (string FilePath, TmdbMediaMetadata? Metadata) ResolveLibrarySeriesCardSource(
            IEnumerable<(string FilePath, TmdbMediaMetadata? Metadata)> candidates)
        {
            return candidates
                .OrderBy(candidate => candidate.Metadata?.SeasonNumber ?? int.MaxValue)
                .ThenBy(candidate => candidate.Metadata?.EpisodeNumber ?? int.MaxValue)
                .ThenBy(candidate => candidate.FilePath, NaturalPathComparer.Instance)
                .First();
        }

        /// <summary>
        /// Home cards use the same choice rule as library cards.
        /// </summary>
        private static (string FilePath, TmdbMediaMetadata? Metadata) ResolveHomeSeriesCardSource(
            IEnumerable<(string FilePath, TmdbMediaMetadata? Metadata)> candidates)
        {
            return ResolveLibrarySeriesCardSource(candidates);
        }

        /// <summary>
        /// Each library counts the largest of its known counts rather than their sum, so files
        /// listed in several sources aren't counted twice. Library counts are then added together.
        /// </summary>
        private int GetKnownLibraryHomeMediaCount()
        {
            var total = 0;
            foreach (var library in _mediaLibraries.Where(IsLibraryIncludedOnHome))
            {
                var count = library.SynchronizedElementCount ?? 0;
                count = Math.Max(count, library.SynchronizedFiles?.Count ?? 0);
                count = Math.Max(count, library.RecentlyAdded?.Count ?? 0);
                count = Math.Max(count, library.Files?.Count ?? 0);
                if (_libraryFileCache.TryGetValue(library, out var cachedFiles))
                    count = Math.Max(count, cachedFiles.Length);
                if (_libraryPreloadSnapshots.TryGetValue(library, out var preloadSnapshot))
                    count = Math.Max(count, preloadSnapshot.Files.Length);
                if (ReferenceEquals(library, _selectedMediaLibrary))
                    count = Math.Max(count, _libraryAllFiles.Length);
                total += count;
            }
            return total;
        }

        /// <summary>
        /// Returns false when an empty Home is allowed by configuration, no section is enabled, or
        /// all known media are hidden. Returns true when any media is known or the last render had
        /// sections. Otherwise returns true only if some Home library has sources and the
        /// configuration differs from the one last verified empty.
        /// </summary>
        private bool ShouldVerifyLibraryHomeEmptyState()
        {
            var hasEnabledSection = _homeSections.Any(section => section.Enabled);
            if (_homeConfiguredEmptyAllowed
                || !hasEnabledSection
                || _homeAllKnownMediaHidden)
            {
                return false;
            }

            if (GetKnownLibraryHomeMediaCount() > 0
                || (_libraryHomeLastRenderedSections is { Length: > 0 }))
            {
                return true;
            }

            var hasVisibleSource = _mediaLibraries.Any(library =>
                IsLibraryIncludedOnHome(library) && GetLibrarySources(library).Count > 0);
            if (!hasVisibleSource)
                return false;

            return !string.Equals(
                _libraryHomeVerifiedEmptyConfigurationFingerprint,
                GetLibraryHomeConfigurationFingerprint(true),
                StringComparison.Ordinal);
        }

        private void ShowLibraryHomeLoadingState()
        {
            if (LibraryNoMediaText != null)
            {
                // Only the "en" language gets English text; any other value gets French.
                LibraryNoMediaText.Text = LocalizationService.CurrentLanguage == "en"
                    ? "Loading Home…"
                    : "Chargement de l’Accueil…";
            }

            if (LibraryNoMediaDescription != null)
            {
                LibraryNoMediaDescription.Text = LocalizationService.CurrentLanguage == "en"
                    ? "Checking your libraries before showing an empty Home."
                    : "Vérification des médiathèques avant d’afficher un Accueil vide.";
            }

            UpdateLibraryHomeEmptyState(false);
        }

        private void QueueLibraryHomeReload(string reason)
        {
            // Reloads never overlap and stop after three attempts; this method never resets the
            // attempt counter.
            if (IsStartupStopping || _libraryHomeReloadInProgress || _libraryHomeReloadAttemptsSinceHomeOpen >= 3)
                return;

            _libraryHomeReloadAttemptsSinceHomeOpen++;
            _libraryHomeReloadInProgress = true;
            UiPerformanceTrace.Event(
                "HOME_RELOAD_TRIGGERED",
                $"reason={reason} attempt={_libraryHomeReloadAttemptsSinceHomeOpen}");
            // The counter and the in-progress flag are set before the task starts, and the task is
            // kept in a field.
            _libraryHomeReloadTask = ReloadLibraryHomeAfterInvalidEmptyAsync();
        }
    }
}
