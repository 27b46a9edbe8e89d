/*
 * Undoes one journaled operation, found by its id, and returns true when the undo is applied and
 * false when the backup step returns false or any step throws. The entry is loaded and checked for
 * undoability and for later applied operations. Each operation type then reads its own before,
 * after and resources snapshots and checks that the live state still equals the recorded after
 * state, so newer changes are not overwritten. After a backup, a separate Undo entry is created
 * and the original is marked as being undone before the type-specific restore runs. If a later
 * step fails, the catch block tries to put the after state back, records whether that worked and
 * flags the Undo entry for recovery.
 */
using System.IO;
using System.Windows;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    private async Task<bool> UndoJournalOperationAsync(string id)
    {
        // These locals live outside the try so the catch can tell how far the undo got.
        // undoStarted is true only between BeginUndo and CompleteUndo, the window in which a
        // compensating restore is attempted.
        QuabenorJournalEntry? original = null;
        QuabenorJournalEntry? undo = null;
        var undoStarted = false;
        try
        {
            // An unknown id throws here and ends in the catch with original still null. The user
            // sees the message, and no journal entry is touched.
            original = _operationJournal.Get(id) ?? throw new InvalidDataException("Opération introuvable.");
            // The entry needs both the UndoAvailable state and the Undoable flag.
            if (original.State != QuabenorOperationState.UndoAvailable || !original.Undoable)
                throw new InvalidOperationException("Cette opération n’est plus annulable.");
            // Undoing under a later applied operation could overwrite that operation's results, so
            // it is refused whenever the journal reports one.
            if (_operationJournal.HasLaterAppliedOperation(original))
                throw new InvalidOperationException("Une opération plus récente a été appliquée. L’annulation automatique est bloquée pour protéger ses données.");

            // The three health file types take their own path: they need a backup, and the whole
            // undo is handed to the repository on the SQL resource. No Undo entry is created in
            // this method. A fresh health analysis is then requested on cloned library data.
            if (original.Type is "HealthMissingFilesDelete" or "HealthMediaRelocation" or "HealthMetadataDelete")
            {
                if (!await RequirePreOperationBackupAsync("Annulation d’une opération ciblée sur les fichiers du catalogue")) return false;
                await RunScheduled(() => _mediaRepository.UndoCatalogueFiles(original), BackgroundResource.Sql, BackgroundWorkPriority.Visible);
                _healthCenterService.RequestAnalysis(_mediaLibraries.Select(CloneMediaLibrary).ToArray(), _hideLibraryPlaylistsNavigation, false, true);
                ShowLatestOperation(original.Id);
                return true;
            }

            // Only the listed types are undone automatically. Any other type is refused with a
            // message pointing to a targeted restore from backups.
            if (original.Type is not ("FileRename" or "WatchState" or "PlaylistAssociation" or "PlaylistDelete"
                or "PlaylistCreate" or "MediaUserState" or "PlaylistEdit" or "HealthPlaylistPathRepair"
                or "TmdbAssociation" or "MediaEdit"))
                throw new InvalidOperationException("Cette opération nécessite une restauration ciblée depuis les sauvegardes.");

            // Each snapshot is deserialized only for its own type, and every other variable stays
            // an empty array or null. Null results also become empty arrays, which the checks
            // below treat as incomplete data.
            var moves = original.Type == "FileRename" ? original.Resources<QuabenorJournalPathMove[]>() ?? [] : [];
            var playlistBefore = original.Type == "PlaylistAssociation" ? original.Before<QuabenorPlaylistRelation[]>() ?? [] : [];
            var playlistAfter = original.Type == "PlaylistAssociation" ? original.After<QuabenorPlaylistRelation[]>() ?? [] : [];
            var deletedPlaylists = original.Type == "PlaylistDelete" ? original.Before<QuabenorDeletedPlaylist[]>() ?? [] : [];
            var createdPlaylist = original.Type == "PlaylistCreate" ? original.After<CustomPlaylistData>() : null;
            var healthPlaylistBefore = original.Type == "HealthPlaylistPathRepair" ? original.Before<QuabenorPlaylistPathState>() : null;
            var healthPlaylistAfter = original.Type == "HealthPlaylistPathRepair" ? original.After<QuabenorPlaylistPathState>() : null;
            var playlistEditBefore = original.Type == "PlaylistEdit" ? original.Before<QuabenorPlaylistEdit>() : null;
            var playlistEditAfter = original.Type == "PlaylistEdit" ? original.After<QuabenorPlaylistEdit>() : null;
            var metadataPaths = original.Type is "TmdbAssociation" or "MediaEdit" ? original.Resources<string[]>() ?? [] : [];
            var metadataBefore = original.Type is "TmdbAssociation" or "MediaEdit" ? original.Before<TmdbMediaMetadata[]>() ?? [] : [];
            var metadataAfter = original.Type is "TmdbAssociation" or "MediaEdit" ? original.After<TmdbMediaMetadata[]>() ?? [] : [];
            var watchBefore = original.Type == "WatchState" ? original.Before<QuabenorWatchSnapshot[]>() ?? [] : [];
            var watchAfter = original.Type == "WatchState" ? original.After<QuabenorWatchSnapshot[]>() ?? [] : [];
            var userStateBefore = original.Type == "MediaUserState" ? original.Before<QuabenorUserStateSnapshot>() : null;
            var userStateAfter = original.Type == "MediaUserState" ? original.After<QuabenorUserStateSnapshot>() : null;
            // The rename check runs before the backup and again after it, because files can change
            // while the backup is written.
            if (original.Type == "FileRename" && !QuabenorOperationJournal.CanUndoRename(moves))
                throw new IOException("Les chemins ont changé ou l’ancien emplacement est occupé. Rien n’a été écrasé.");
            if (original.Type == "PlaylistAssociation")
            {
                // The before and after lists must be non-empty and equal in length. Every playlist
                // in the after list must still exist with the same visibility flag and the same
                // library name, ignoring case. For example, a recorded "Films" matches a current
                // "films", but a playlist now hidden from the library blocks the undo.
                if (playlistBefore.Length == 0 || playlistBefore.Length != playlistAfter.Length
                    || playlistAfter.Any(expected =>
                    {
                        var current = _customPlaylists.FirstOrDefault(item =>
                            string.Equals(item.Id, expected.PlaylistId, StringComparison.OrdinalIgnoreCase));
                        return current is null || current.ShowInLibrary != expected.ShowInLibrary
                            || !string.Equals(current.LibraryName, expected.LibraryName, StringComparison.OrdinalIgnoreCase);
                    }))
                    throw new InvalidOperationException("Les playlists ont changé depuis cette opération; aucune association plus récente ne sera écrasée.");
            }
            if (original.Type == "PlaylistDelete")
            {
                // Restoring reinserts playlists with their saved ids, so an empty snapshot or any
                // id already in use stops the undo before duplicates can appear.
                if (deletedPlaylists.Length == 0 || deletedPlaylists.Any(saved =>
                    _customPlaylists.Any(current => string.Equals(current.Id, saved.Playlist.Id, StringComparison.OrdinalIgnoreCase))))
                    throw new InvalidOperationException("Une playlist portant le même ID existe déjà. La restauration automatique est bloquée.");
            }
            if (original.Type == "PlaylistEdit")
            {
                // The check passes only when some current playlist's edit snapshot is equivalent
                // to the recorded after snapshot.
                if (playlistEditBefore is null || playlistEditAfter is null || !_customPlaylists.Any(current =>
                    PlaylistEditEquivalent(PlaylistEditSnapshot(current), playlistEditAfter)))
                    throw new InvalidOperationException("La playlist a changé depuis sa modification; l’annulation automatique est bloquée.");
            }
            if (original.Type == "PlaylistCreate")
            {
                // The created playlist must still exist under its id, and its clone must serialize
                // to exactly the recorded JSON, compared ordinally. Any later change to the
                // playlist alters the JSON and keeps Undo from deleting it.
                if (createdPlaylist is null || !_customPlaylists.Any(current => string.Equals(current.Id, createdPlaylist.Id, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(System.Text.Json.JsonSerializer.Serialize(CloneCustomPlaylist(current)), System.Text.Json.JsonSerializer.Serialize(createdPlaylist), StringComparison.Ordinal)))
                    throw new InvalidOperationException("La playlist a changé depuis sa création; elle ne sera pas supprimée par Annuler.");
            }
            // The repository confirms on the SQL resource that the repaired relation is still the
            // one recorded after the repair.
            if (original.Type == "HealthPlaylistPathRepair"
                && (healthPlaylistBefore is null || healthPlaylistAfter is null
                    || !await RunScheduled(() => _mediaRepository.IsPlaylistPathRepairCurrent(healthPlaylistAfter.PlaylistId, healthPlaylistAfter.MediaId, healthPlaylistAfter.Location, healthPlaylistAfter.AuthoritativePath),
                        BackgroundResource.Sql, BackgroundWorkPriority.Visible)))
                throw new InvalidOperationException("La playlist a changé depuis sa réparation; l’annulation est bloquée.");
            if (original.Type is "TmdbAssociation" or "MediaEdit")
            {
                // An empty path list or after list is refused. The current metadata for the
                // recorded paths is then loaded, and each expected entry must be present and
                // serialize to identical JSON.
                if (metadataPaths.Length == 0 || metadataAfter.Length == 0) throw new InvalidDataException("État TMDB précédent incomplet.");
                var current = await RunScheduled(() => _mediaRepository.LoadForFiles(metadataPaths), BackgroundResource.Sql, BackgroundWorkPriority.Visible);
                if (metadataAfter.Any(expected => !current.TryGetValue(expected.FilePath, out var actual)
                    || !string.Equals(System.Text.Json.JsonSerializer.Serialize(actual), System.Text.Json.JsonSerializer.Serialize(expected), StringComparison.Ordinal)))
                    throw new InvalidOperationException("La fiche a changé depuis cette opération; l’annulation ne doit pas écraser ses nouvelles données.");
            }
            if (original.Type == "WatchState")
            {
                // Besides the length checks and the journal-level WatchSnapshotsMatch, each
                // snapshot is compared against live progress. When a media id is present, the path
                // is resolved through it, and the stored path is the fallback.
                if (watchBefore.Length == 0 || watchBefore.Length != watchAfter.Length || !QuabenorOperationJournal.WatchSnapshotsMatch(watchAfter)
                    || watchAfter.Any(expected =>
                    {
                        var expectedPath = string.IsNullOrWhiteSpace(expected.MediaId)
                            ? expected.Path
                            : QuabenorOperationJournal.PathForMediaId(expected.MediaId) ?? expected.Path;
                        _libraryMediaProgress.TryGetValue(expectedPath, out var actualProgress);
                        // "is not null" binds tighter than "==", so the presence of progress is
                        // compared with HasProgress. Missing progress counts as position 0 and
                        // duration 0. For example, an expected HasProgress false with position 0
                        // matches a media item that has no progress entry. The watched state is
                        // true if the path is in the watched set or its progress is marked
                        // watched.
                        var sameProgress = actualProgress is not null == expected.HasProgress
                            && (actualProgress?.PositionMilliseconds ?? 0) == expected.PositionMilliseconds
                            && (actualProgress?.DurationMilliseconds ?? 0) == expected.DurationMilliseconds
                            && (_libraryWatchedMedia.Contains(expectedPath) || actualProgress?.IsWatched == true) == expected.IsWatched;
                        return !sameProgress;
                    }))
                    throw new InvalidOperationException("La progression a changé depuis cette opération; l’annulation automatique est bloquée.");
            }
            if (original.Type == "MediaUserState")
            {
                // Both snapshots must exist and concern the same field. The media is found by id
                // when one is recorded, and the current value of that field must equal the
                // recorded after value.
                if (userStateBefore is null || userStateAfter is null || userStateBefore.Field != userStateAfter.Field)
                    throw new InvalidDataException("État précédent du média incomplet.");
                var mediaPath = string.IsNullOrWhiteSpace(userStateAfter.MediaId)
                    ? userStateAfter.Path : _mediaRepository.FindPath(userStateAfter.MediaId) ?? userStateAfter.Path;
                var current = _mediaRepository.GetUserState(mediaPath);
                if (current.ValueOf(userStateAfter.Field) != userStateAfter.Value)
                    throw new InvalidOperationException("L’état du média a changé depuis cette opération; Annuler ne l’écrasera pas.");
            }

            // The backup is requested only after every check passes, so a refused undo makes no
            // backup. When this returns false, the method returns before any journal entry is
            // created.
            if (!await RequirePreOperationBackupAsync("Annulation de l’opération " + original.Id)) return false;

            if (original.Type == "FileRename" && !QuabenorOperationJournal.CanUndoRename(moves))
                throw new IOException("Les fichiers ont changé pendant la sauvegarde. Annulation non exécutée.");
            // Refused, before the undo begins, while another rename runs, while an earlier failed
            // rename still awaits recovery, or while the playing media sits under a path being moved.
            if (original.Type == "FileRename" && (_mediaRenameBusy || _mediaRenameRecoveryPending || (_currentMedia is not null
                && moves.Any(move => IsPathAffectedByPhysicalRename(_currentMedia.Location, new PhysicalRenameOperation(move.NewPath, move.OldPath, move.IsDirectory))))))
                throw new IOException("Un renommage ou la lecture de ce média est en cours.");
            // The Undo entry swaps the original's after and before JSON, is linked to the
            // original's id, is itself not undoable, and cites the backup id held in
            // _lastPreOperationBackupId.
            undo = _operationJournal.Create("Undo", "Annuler : " + original.Description, original.Id,
                original.AfterJson, original.BeforeJson, original.ResourcesJson, false, _lastPreOperationBackupId);
            // The order matters: the Undo entry starts, the original is marked as being undone,
            // and only then does undoStarted turn on. From that point, a failure triggers
            // compensation in the catch.
            _operationJournal.Start(undo.Id);
            _operationJournal.BeginUndo(original.Id);
            undoStarted = true;
            if (original.Type == "FileRename")
            {
                // The moves are reversed and each swapped from new path to old path, so nested
                // renames unwind in the opposite order. For example, A→B followed by B/x→B/y is
                // undone as B/y→B/x and then B→A.
                var restoreMoves = moves.Reverse().Select(move => new PhysicalRenameOperation(move.NewPath, move.OldPath, move.IsDirectory)).ToArray();
                _mediaRenameBusy = true; _activeRenamePaths = restoreMoves;
                // A failure leaves the flag for pending recovery set, which blocks later renames
                // through the check above. The busy state is always cleared. As in the forward
                // rename, the catalogue plan is read before the files move back; the catalogue then
                // follows them and gets back the entries this rename set aside.
                try
                {
                    // The catalogue plan is built from the restore moves and the original's id,
                    // before any file moves.
                    var restoreCatalogue = await PrepareRenameCatalogueAsync(restoreMoves, null, original.Id);
                    await ApplyPhysicalRenameOperationsAsync(restoreMoves, false, restoreCatalogue, operationId: undo.Id);
                    await ApplyPhysicalRenameOperationsAsync(restoreMoves, snapshot: restoreCatalogue, operationId: undo.Id);
                }
                catch { _mediaRenameRecoveryPending = true; throw; }
                finally { _mediaRenameBusy = false; _activeRenamePaths = []; }
            }
            else if (original.Type == "PlaylistAssociation")
            {
                foreach (var previous in playlistBefore)
                {
                    // First throws if a playlist vanished after the checks. That exception reaches
                    // the catch with undoStarted set, so the after state is reapplied.
                    var changed = _customPlaylists.First(item => string.Equals(item.Id, previous.PlaylistId, StringComparison.OrdinalIgnoreCase));
                    changed.LibraryName = previous.LibraryName;
                    changed.ShowInLibrary = previous.ShowInLibrary;
                    changed.ModifiedUtc = DateTime.UtcNow;
                }
                // The session is flushed at once. If it cannot be saved, the error throws so the
                // compensation runs.
                if (!PersistSession(flushImmediately: true))
                    throw new IOException("Les associations précédentes n’ont pas pu être enregistrées.");
            }
            else if (original.Type == "PlaylistDelete")
            {
                // Playlists are reinserted in ascending ordinal order, so each lands at its saved
                // position. For example, with ordinals 2 and 5, inserting 2 first keeps 5 in the
                // right place.
                foreach (var item in deletedPlaylists.OrderBy(item => item.Ordinal))
                    _playlistService.Insert(item.Ordinal, item.Playlist);
                if (!PersistSession(flushImmediately: true))
                    throw new IOException("Les playlists restaurées n’ont pas pu être enregistrées.");
            }
            else if (original.Type == "PlaylistEdit")
            {
                // The playlist with the recorded id is rewritten to the before snapshot.
                ApplyPlaylistEdit(_customPlaylists.First(item => string.Equals(item.Id, playlistEditBefore!.PlaylistId, StringComparison.OrdinalIgnoreCase)),
                    playlistEditBefore!);
                if (!PersistSession(flushImmediately: true))
                    throw new IOException("L’ancienne playlist n’a pas pu être enregistrée.");
            }
            else if (original.Type == "PlaylistCreate")
            {
                // The set ignores case, matching how playlist ids are compared everywhere else
                // here.
                var createdIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { createdPlaylist!.Id };
                _playlistService.RemoveByIds(createdIds);
                if (!PersistSession(flushImmediately: true))
                    throw new IOException("L’annulation de la création n’a pas pu être enregistrée.");
            }
            else if (original.Type == "HealthPlaylistPathRepair")
            {
                // The after id and location are passed alongside the before id and location. The
                // compensation in the catch passes these pairs swapped. A false result throws.
                if (!await RunScheduled(() => _mediaRepository.TrySetPlaylistRelation(healthPlaylistAfter!.PlaylistId,
                    healthPlaylistAfter.MediaId, healthPlaylistAfter.Location, healthPlaylistBefore!.MediaId,
                    healthPlaylistBefore.Location, healthPlaylistAfter.MediaId, healthPlaylistAfter.AuthoritativePath),
                    BackgroundResource.Sql, BackgroundWorkPriority.Visible))
                    throw new IOException("L’ancien chemin de playlist n’a pas pu être restauré.");
                // The in-memory playlist location is updated only if that playlist is still
                // loaded.
                var restored = _customPlaylists.FirstOrDefault(item => string.Equals(item.Id, healthPlaylistAfter!.PlaylistId, StringComparison.OrdinalIgnoreCase));
                if (restored is not null) ApplyHealthPlaylistLocation(restored, healthPlaylistAfter!.Location, healthPlaylistBefore!.Location);
            }
            else if (original.Type == "WatchState")
            {
                // The before snapshots are applied to the in-memory watch state and then saved at
                // once.
                ApplyWatchState(watchBefore);
                if (!PersistSession(flushImmediately: true))
                    throw new IOException("L’ancien état de visionnement n’a pas pu être enregistré.");
            }
            else if (original.Type == "MediaUserState")
            {
                // The path is resolved the same way as in the check. The repository receives the
                // old value and the recorded after value, and both out results are discarded.
                var mediaPath = string.IsNullOrWhiteSpace(userStateAfter!.MediaId)
                    ? userStateAfter.Path : _mediaRepository.FindPath(userStateAfter.MediaId) ?? userStateAfter.Path;
                if (!_mediaRepository.TrySetUserState(mediaPath, userStateAfter.Field, userStateBefore!.Value,
                    userStateAfter.Value, out _, out _))
                    throw new IOException("L’ancien état du média n’a pas pu être enregistré.");
            }
            else
            {
                // By elimination, this branch handles TmdbAssociation and MediaEdit. The lookup
                // keys ignore case. A FilePath repeated in the snapshot makes ToDictionary throw,
                // which is handled by the catch.
                var previous = metadataBefore.ToDictionary(item => item.FilePath, item => item, StringComparer.OrdinalIgnoreCase);
                if (!await RunScheduled(() => _mediaRepository.RestoreFiles(metadataPaths, previous), BackgroundResource.Sql, BackgroundWorkPriority.Visible))
                    throw new IOException("Les métadonnées précédentes n’ont pas pu être restaurées.");
            }

            // The original is closed and undoStarted cleared before the Undo entry completes. A
            // failure while completing that entry therefore flags recovery but attempts no
            // compensation.
            _operationJournal.CompleteUndo(original.Id);
            undoStarted = false;
            _operationJournal.Complete(undo.Id, undoable: false);
            // These library refreshes run for every undone type, not just for the kind of data
            // that changed.
            ResetLibraryMediaSelection(deactivate: true);
            RefreshLibraryPlaylistsCards();
            RefreshLibraryAfterPlaylistChange();
            QueueLibraryHomeSectionsRefresh(force: true);
            ScheduleGlobalSearchPresentation(forceRequery: true);
            if (_selectedMediaLibrary is not null)
                RenderFilteredLibraryItems(null, true);
            if (original.Type == "WatchState")
                RefreshLibraryWatchStatePresentation([]);
            ShowLatestOperation(undo.Id);
            return true;
        }
        catch (Exception error)
        {
            // Compensation runs only after BeginUndo. Each branch reapplies the original's after
            // state, which was the live state before this undo, and clears restoreFailed only when
            // that succeeds. FileRename, TmdbAssociation and MediaEdit have no branch here, so for
            // them restoreFailed stays true.
            if (original is not null && undoStarted)
            {
                var restoreFailed = true;
                if (original.Type == "PlaylistAssociation")
                {
                    // The after values are written back to the playlists that still exist, and
                    // missing ones are skipped.
                    foreach (var expected in original.After<QuabenorPlaylistRelation[]>() ?? [])
                    {
                        var current = _customPlaylists.FirstOrDefault(item =>
                            string.Equals(item.Id, expected.PlaylistId, StringComparison.OrdinalIgnoreCase));
                        if (current is not null)
                        {
                            current.LibraryName = expected.LibraryName;
                            current.ShowInLibrary = expected.ShowInLibrary;
                        }
                    }
                    restoreFailed = !PersistSession(flushImmediately: true);
                }
                else if (original.Type == "PlaylistDelete")
                {
                    // Every playlist that the undo may have reinserted is removed by its saved id.
                    // The earlier check ensured no playlist with those ids existed before.
                    var restoredIds = (original.Before<QuabenorDeletedPlaylist[]>() ?? []).Select(saved => saved.Playlist.Id)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    _playlistService.RemoveByIds(restoredIds);
                    restoreFailed = !PersistSession(flushImmediately: true);
                }
                else if (original.Type == "PlaylistEdit")
                {
                    var expected = original.After<QuabenorPlaylistEdit>();
                    // If either the snapshot or the playlist is missing, nothing is applied and
                    // restoreFailed stays true.
                    var current = _customPlaylists.FirstOrDefault(item => string.Equals(item.Id, expected?.PlaylistId, StringComparison.OrdinalIgnoreCase));
                    if (current is not null && expected is not null)
                    {
                        ApplyPlaylistEdit(current, expected);
                        restoreFailed = !PersistSession(flushImmediately: true);
                    }
                }
                else if (original.Type == "PlaylistCreate")
                {
                    var created = original.After<CustomPlaylistData>();
                    // The created playlist is re-added only when no playlist carries its id, so a
                    // removal that never happened does not produce a duplicate.
                    if (created is not null && !_customPlaylists.Any(item => string.Equals(item.Id, created.Id, StringComparison.OrdinalIgnoreCase)))
                        _playlistService.Add(created);
                    restoreFailed = !PersistSession(flushImmediately: true);
                }
                else if (original.Type == "HealthPlaylistPathRepair")
                {
                    var before = original.Before<QuabenorPlaylistPathState>();
                    var after = original.After<QuabenorPlaylistPathState>();
                    if (before is not null && after is not null)
                        try
                        {
                            // Evaluation short-circuits. If the repaired relation is still
                            // current, nothing is written and restoreFailed becomes false.
                            // Otherwise the relation is set back from the before values to the
                            // after values. Any exception counts as failure.
                            restoreFailed = !await RunScheduled(() => _mediaRepository.IsPlaylistPathRepairCurrent(
                                after.PlaylistId, after.MediaId, after.Location, after.AuthoritativePath),
                                BackgroundResource.Sql, BackgroundWorkPriority.Visible) && !await RunScheduled(() =>
                                _mediaRepository.TrySetPlaylistRelation(after.PlaylistId, before.MediaId,
                                    before.Location, after.MediaId, after.Location, after.MediaId, after.AuthoritativePath),
                                    BackgroundResource.Sql, BackgroundWorkPriority.Visible);
                        }
                        catch { restoreFailed = true; }
                }
                else if (original.Type == "WatchState")
                {
                    // An empty list is passed when the after snapshot is missing, and only the
                    // persistence result decides restoreFailed.
                    ApplyWatchState(original.After<QuabenorWatchSnapshot[]>() ?? []);
                    restoreFailed = !PersistSession(flushImmediately: true);
                }
                else if (original.Type == "MediaUserState")
                {
                    var expected = original.After<QuabenorUserStateSnapshot>();
                    var before = original.Before<QuabenorUserStateSnapshot>();
                    if (expected is not null && before is not null)
                    {
                        var mediaPath = string.IsNullOrWhiteSpace(expected.MediaId)
                            ? expected.Path : _mediaRepository.FindPath(expected.MediaId) ?? expected.Path;
                        var current = _mediaRepository.GetUserState(mediaPath);
                        // No write happens when the field already holds the after value. Otherwise
                        // the after value is written with the before value passed alongside it,
                        // and a false result leaves restoreFailed true.
                        restoreFailed = current.ValueOf(expected.Field) != expected.Value
                            && !_mediaRepository.TrySetUserState(mediaPath, expected.Field, expected.Value,
                                before.Value, out current, out _);
                    }
                }
                // The original entry records the error and whether its state could be put back.
                _operationJournal.FailUndo(original.Id, error, restoreFailed);
            }
            // Once an Undo entry exists, it is flagged for recovery with the full exception text,
            // even when compensation succeeded.
            if (undo is not null) _operationJournal.RequireRecovery(undo.Id, error.ToString());
            // The exception is not rethrown: the user gets a warning dialog and the caller gets
            // false.
            QuabenorMessageBox.Show(DialogOwnerWindow, "Annulation impossible : " + error.Message, "Journal des opérations",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }
}
