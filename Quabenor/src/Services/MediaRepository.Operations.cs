/*
 * Repoints or removes catalogue records for media files that are missing on disk, and can reverse
 * either change later; only database rows are written here. ChangeCatalogueFiles validates the
 * targets and confirms each old path is still absent. Inside one transaction it rewrites or
 * deletes rows across the related tables and records before and after snapshots in
 * operation_journal. UndoCatalogueFiles claims that journal entry, checks that the rows still
 * match the after snapshot, then swaps the before rows back in. ReloadFileSessionState rebuilds
 * in-memory progress and playlists from the database while keeping unsaved live edits, remapped by
 * path moves and filtered by removed files.
 */
using System.Data;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using FusePlayer.Models;

namespace FusePlayer.Services;

public sealed partial class MediaRepository
{
    /// <summary>
    /// With delete true each target's entry and dependent rows are removed; with delete false the
    /// entry is repointed from Path to NewPath. discardObsoleteEntry only changes the journal
    /// description. Returns the journal operation id that UndoCatalogueFiles later works from.
    /// </summary>
    internal string ChangeCatalogueFiles(CatalogueFileTarget[] targets, bool delete, string backupId, CancellationToken token = default,
        bool discardObsoleteEntry = false)
    {
        // Rejects an empty array, a blank MediaId, a Path that is not fully qualified, or a
        // MediaId repeated ignoring case; for example, targets "abc" and "ABC" together throw
        // before anything is read.
        if (targets.Length == 0 || targets.Any(t => string.IsNullOrWhiteSpace(t.MediaId) || !Path.IsPathFullyQualified(t.Path)) ||
            targets.Select(t => t.MediaId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != targets.Length)
        {
            throw new InvalidOperationException("La sélection ne contient pas uniquement des fichiers valides et distincts.");
        }
        // Holds the candidate fingerprints captured in this first pass, keyed by NewPath, for
        // MediaFileFingerprint.Store to use later inside the transaction.
        var candidates = new Dictionary<string, MediaFileFingerprint>();
        foreach (var target in targets)
        {
            token.ThrowIfCancellationRequested();
            // The old path must be absent now and is checked again inside the transaction, since
            // the file could reappear in between.
            EnsureActuallyMissing(target.Path);
            if (!delete)
            {
                // A NewPath that is not fully qualified yields null and is reported the same way
                // as an unreadable candidate.
                var fingerprint = Path.IsPathFullyQualified(target.NewPath) ? MediaFileFingerprint.Capture(target.NewPath, true, token) : null;
                if (fingerprint == null) throw new IOException("Le candidat n’est plus accessible : " + target.NewPath);
                // When no ExpectedFingerprint was recorded the candidate is accepted without
                // comparison.
                if (target.ExpectedFingerprint != null && !target.ExpectedFingerprint.MatchesSnapshot(fingerprint))
                {
                    throw new InvalidOperationException("Le candidat a changé depuis sa comparaison. Relancez la recherche.");
                }
                candidates[target.NewPath] = fingerprint;
            }
        }
        var operationId = Guid.NewGuid().ToString("N");
        using (var con = QuabenorCatalogDatabase.OpenConnection())
        using (var tx = con.BeginTransaction())
        {
            foreach (var target in targets)
            {
                using var command = con.CreateCommand();
                command.Transaction = tx;
                command.CommandText = "SELECT file_path FROM media_entities WHERE media_id=$id";
                command.Parameters.AddWithValue("$id", target.MediaId);
                // A missing entity row gives null, which never equals a path, so a vanished entity
                // is rejected just like a changed path; the comparison ignores case.
                if (!string.Equals(command.ExecuteScalar() as string, target.Path, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("L’identité ou le chemin a changé depuis l’analyse.");
                }
                EnsureActuallyMissing(target.Path);
                if (!delete && !DestinationIsEmpty(con, tx, target.MediaId, target.NewPath))
                {
                    throw new InvalidOperationException("Le candidat possède déjà une fiche ou des données utilisateur. Utilisez l’Assistant de doublons pour examiner ce conflit sans écrasement.");
                }
            }
            // The scope and the before snapshot are taken only after every target has passed its
            // checks, and before any row changes.
            var scope = CreateFileScope(con, tx, targets);
            var before = CaptureFileRows(con, tx, scope);
            // The journal row starts as InProgress with an empty after_json; if anything later
            // throws, the transaction is never committed, so this row is rolled back with
            // everything else.
            Execute(con, tx, @"INSERT INTO operation_journal(operation_id,operation_type,description,entity_id,before_json,after_json,
    resources_json,backup_id,state,undoable,created_ticks,updated_ticks,error)
VALUES($id,$type,$description,'',$before,'','',$backup,'InProgress',1,$now,$now,'')",
                ("$id", operationId),
                ("$type", delete ? "HealthMissingFilesDelete" : "HealthMediaRelocation"),
                ("$description", delete ? discardObsoleteEntry ? $"Anciennes entrées retirées du catalogue — {targets.Length}" : $"Fichiers supprimés confirmés — {targets.Length}" : $"Relocalisation de {targets.Length} fichier(s)"),
                ("$before", JsonSerializer.Serialize(before)),
                ("$backup", backupId ?? ""),
                ("$now", DateTime.UtcNow.Ticks));
            foreach (var target in targets)
            {
                token.ThrowIfCancellationRequested();
                if (delete)
                {
                    // Upsert on file_path, so confirming the same path twice leaves one row
                    // carrying the latest media id and time.
                    Execute(con, tx, "INSERT INTO catalogue_removed_files(file_path,media_id,confirmed_ticks) VALUES($old,$id,$now) ON CONFLICT(file_path) DO UPDATE SET media_id=excluded.media_id,confirmed_ticks=excluded.confirmed_ticks", ("$old", target.Path), ("$id", target.MediaId), ("$now", DateTime.UtcNow.Ticks));
                    // The recursive CTE gathers the target id plus every older id reachable
                    // through watch_media_aliases whose own entity no longer exists. For example,
                    // with alias (A, B) and no entity B, progress and playlist rows for both A and
                    // B are deleted, along with any row whose location is the old path. The entity
                    // row itself goes last.
                    Execute(con, tx, "WITH RECURSIVE deleted_ids(id) AS (SELECT $id UNION SELECT a.old_media_id FROM watch_media_aliases a JOIN deleted_ids d ON a.media_id=d.id WHERE NOT EXISTS(SELECT 1 FROM media_entities WHERE media_id=a.old_media_id)) DELETE FROM playlist_media WHERE media_id IN deleted_ids OR location=$old; WITH RECURSIVE deleted_ids(id) AS (SELECT $id UNION SELECT a.old_media_id FROM watch_media_aliases a JOIN deleted_ids d ON a.media_id=d.id WHERE NOT EXISTS(SELECT 1 FROM media_entities WHERE media_id=a.old_media_id)) DELETE FROM media_progress WHERE media_id IN deleted_ids OR location=$old; DELETE FROM media_cast WHERE file_path=$old; DELETE FROM media_metadata WHERE file_path=$old; DELETE FROM media_file_fingerprints WHERE media_id=$id; DELETE FROM library_files WHERE file_path=$old; DELETE FROM library_recent_baseline WHERE media_id=$id OR file_path=$old; DELETE FROM media_entities WHERE media_id=$id;",
                        ("$id", target.MediaId), ("$old", target.Path));
                }
                else
                {
                    // Any other entity already at the new path is dropped with its fingerprints,
                    // then this entity takes the new path. Progress and playlist rows matched by
                    // id or by old location move with it, and metadata JSON gets the new FilePath;
                    // summary_payload is rewritten only when it is valid JSON.
                    Execute(con, tx, "DELETE FROM media_file_fingerprints WHERE media_id IN (SELECT media_id FROM media_entities WHERE file_path=$new AND media_id<>$id); DELETE FROM media_entities WHERE file_path=$new AND media_id<>$id; UPDATE media_entities SET file_path=$new WHERE media_id=$id; UPDATE media_progress SET location=$new WHERE media_id=$id OR location=$old; UPDATE playlist_media SET location=$new,media_id=$id WHERE media_id=$id OR location=$old; UPDATE media_metadata SET file_path=$new,payload=json_set(payload,'$.FilePath',$new),summary_payload=CASE WHEN json_valid(summary_payload) THEN json_set(summary_payload,'$.FilePath',$new) ELSE summary_payload END WHERE file_path=$old; UPDATE media_cast SET file_path=$new WHERE file_path=$old;",
                        ("$id", target.MediaId), ("$old", target.Path), ("$new", target.NewPath));
                    // In each library that lists the old path, a row already holding the new path
                    // is dropped before the rename, so that library ends with a single row for it.
                    // Baseline rows get the same treatment and then take this media id.
                    Execute(con, tx, "DELETE FROM library_files WHERE file_path=$new AND library_key IN (SELECT library_key FROM library_files WHERE file_path=$old); UPDATE library_files SET file_path=$new WHERE file_path=$old; DELETE FROM library_recent_baseline WHERE file_path=$new AND library_key IN (SELECT library_key FROM library_recent_baseline WHERE file_path=$old); UPDATE library_recent_baseline SET file_path=$new WHERE file_path=$old; UPDATE library_recent_baseline SET media_id=$id WHERE file_path=$new;",
                        ("$id", target.MediaId), ("$old", target.Path), ("$new", target.NewPath));
                    MediaFileFingerprint.Store(con, tx, target.MediaId, candidates[target.NewPath]);
                }
            }
            // For each affected work the first remaining version by ordinal becomes the
            // replacement. A work with no versions left is deleted. Otherwise canonical and
            // default ids that point at a vanished version take the replacement, and a dangling
            // last_version_id is cleared.
            foreach (var workId in scope.WorkIds)
            {
                using var command = con.CreateCommand();
                command.Transaction = tx;
                command.CommandText = "SELECT version_id FROM movie_versions WHERE work_id=$work ORDER BY ordinal LIMIT 1";
                command.Parameters.AddWithValue("$work", workId);
                var replacement = command.ExecuteScalar() as string;
                if (replacement == null)
                {
                    Execute(con, tx, "DELETE FROM movie_works WHERE work_id=$work", ("$work", workId));
                }
                else
                {
                    Execute(con, tx, "UPDATE movie_works SET canonical_media_id=CASE WHEN NOT EXISTS(SELECT 1 FROM movie_versions WHERE version_id=canonical_media_id) THEN $v ELSE canonical_media_id END,default_version_id=CASE WHEN NOT EXISTS(SELECT 1 FROM movie_versions WHERE version_id=default_version_id) THEN $v ELSE default_version_id END,last_version_id=CASE WHEN NOT EXISTS(SELECT 1 FROM movie_versions WHERE version_id=last_version_id) THEN '' ELSE last_version_id END WHERE work_id=$work", ("$work", workId), ("$v", replacement));
                }
            }
            foreach (var libraryKey in scope.LibraryKeys)
            {
                // Rebuilds the library's cached files_json from library_files in ordinal order, so
                // it reflects the removals and renames above.
                Execute(con, tx, "UPDATE library_indexes SET files_json=(SELECT json_group_array(file_path) FROM (SELECT file_path FROM library_files WHERE library_key=$key ORDER BY ordinal)),updated_ticks=$now WHERE library_key=$key", ("$key", libraryKey), ("$now", DateTime.UtcNow.Ticks));
            }
            BumpFileState(con, tx);
            // The after snapshot is taken at the very end; undo demands an exact match with it, so
            // any later edit to these rows blocks undo.
            var after = CaptureFileRows(con, tx, scope);
            Execute(con, tx, "UPDATE operation_journal SET state='UndoAvailable',after_json=$after,updated_ticks=$now WHERE operation_id=$id",
                ("$after", JsonSerializer.Serialize(after)), ("$now", DateTime.UtcNow.Ticks), ("$id", operationId));
            tx.Commit();
        }
        // Caches are dropped and listeners notified only after the commit, so readers reload
        // committed state.
        InvalidateReadCache();
        InvalidateMovieVersionIndex();
        // Listeners get new paths for a relocation and old paths for a removal; old-to-new pairs
        // are sent only for relocations.
        PublishChange(new MediaRepositoryChange(delete ? "catalogue_files_removed" : "catalogue_files_relocated", "", "", null,
            targets.Select(t => delete ? t.Path : t.NewPath).ToArray(),
            delete ? null : targets.Select(t => (t.Path, t.NewPath)).ToArray()));
        UiPerformanceTrace.Event(delete ? "HEALTH_FILE_REMOVAL_COMPLETE" : "MEDIA_RELOCATION_COMPLETE", $"operation={operationId} count={targets.Length} physical_files_changed=false");
        return operationId;
    }

    internal void UndoCatalogueFiles(QuabenorJournalEntry entry)
    {
        // HealthMetadataDelete entries are accepted too and are restored through the same snapshot
        // swap.
        if (entry.Type is not ("HealthMissingFilesDelete" or "HealthMediaRelocation" or "HealthMetadataDelete")) throw new InvalidOperationException();
        var before = entry.Before<CatalogueFileSnapshot>() ?? throw new InvalidDataException("Aperçu de restauration absent.");
        var after = entry.After<CatalogueFileSnapshot>() ?? throw new InvalidDataException("État final absent.");
        using (var con = QuabenorCatalogDatabase.OpenConnection())
        using (var tx = con.BeginTransaction())
        {
            using (var command = con.CreateCommand())
            {
                command.Transaction = tx;
                // This conditional update claims the entry atomically: it matches only while the
                // state is UndoAvailable and after_json equals the entry's copy, so a second or
                // stale undo touches zero rows and throws. On any later failure the rollback
                // leaves the state UndoAvailable again.
                command.CommandText = "UPDATE operation_journal SET state='UndoInProgress' WHERE operation_id=$id AND state='UndoAvailable' AND after_json=$after";
                command.Parameters.AddWithValue("$id", entry.Id);
                command.Parameters.AddWithValue("$after", entry.AfterJson);
                if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Cette opération n’est plus annulable.");
            }
            var current = CaptureFileRows(con, tx, after.Scope);
            // The comparison is exact string equality of the serialized rows, so any differing
            // value or row order aborts with nothing written.
            if (JsonSerializer.Serialize(current) != JsonSerializer.Serialize(after)) throw new InvalidOperationException("Des données ciblées ont changé depuis cette opération. Aucune donnée ne sera écrasée.");
            // Scoped rows are deleted walking FileTables backwards and restored walking it
            // forwards.
            foreach (var table in FileTables.Reverse())
            {
                Execute(con, tx, $"DELETE FROM \"{table}\" WHERE {FileCondition(table, after.Scope)}");
            }
            foreach (var table in FileTables)
            {
                foreach (var row in before.Tables.GetValueOrDefault(table) ?? Array.Empty<Dictionary<string, JsonElement>>())
                {
                    using var command = con.CreateCommand();
                    command.Transaction = tx;
                    var columns = TableColumns(con, tx, table);
                    // Each restored row's keys must all be columns of the table as it exists now;
                    // one unknown column aborts the whole restore.
                    if (row.Keys.Any(key => !columns.Contains(key))) throw new InvalidDataException("Colonnes de restauration incompatibles.");
                    command.CommandText = $"INSERT INTO \"{table}\" ({string.Join(',', row.Keys.Select(key => "\"" + key + "\""))}) VALUES ({string.Join(',', row.Keys.Select((_, index) => "$p" + index))})";
                    var index = 0;
                    foreach (var value in row.Values)
                    {
                        // Integral numbers are bound as long and other numbers as double, so 42
                        // binds 42L and 1.5 binds 1.5; JSON null binds DBNull.
                        command.Parameters.AddWithValue("$p" + index++, value.ValueKind switch
                        {
                            JsonValueKind.Number => value.TryGetInt64(out var i) ? (object)i : value.GetDouble(),
                            JsonValueKind.Null => DBNull.Value,
                            _ => value.GetString() ?? ""
                        });
                    }
                    command.ExecuteNonQuery();
                }
            }
            BumpFileState(con, tx);
            // The final state is set only from UndoInProgress, the state claimed at the start of
            // this transaction.
            Execute(con, tx, "UPDATE operation_journal SET state='Undone',updated_ticks=$now WHERE operation_id=$id AND state='UndoInProgress'", ("$now", DateTime.UtcNow.Ticks), ("$id", entry.Id));
            tx.Commit();
        }
        InvalidateReadCache();
        InvalidateMovieVersionIndex();
        // A relocation undo is published as a relocation with reversed pairs, new path back to
        // old; other types are published as restorations.
        PublishChange(new MediaRepositoryChange(entry.Type == "HealthMediaRelocation" ? "catalogue_files_relocated" : "catalogue_files_restored", "", "", null,
            before.Scope.Targets.Select(t => t.Path).ToArray(),
            entry.Type == "HealthMediaRelocation" ? before.Scope.Targets.Select(t => (t.NewPath, t.Path)).ToArray() : null));
    }

    internal void ReloadFileSessionState(IReadOnlySet<string>? removedFiles = null, IReadOnlyList<(string Source, string Target)>? pathMoves = null)
    {
        // All reads and writes of the live session collections happen under _sessionGate.
        lock (_sessionGate)
        {
            // Source paths compare ignoring case; if one source appears twice, its first target
            // wins.
            var moves = (pathMoves ?? Array.Empty<(string, string)>()).GroupBy(p => p.Source, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Target, StringComparer.OrdinalIgnoreCase);
            var savedProgress = _savedProgress.GroupBy(p => moves.TryGetValue(p.Key, out var target) ? target : p.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Value, StringComparer.OrdinalIgnoreCase);
            // Unsaved live progress is kept except for removed files, with keys remapped to their
            // new paths.
            var liveProgress = LiveProgress.Where(p => removedFiles?.Contains(p.Key) != true).Select(p => new { Key = moves.TryGetValue(p.Key, out var target) ? target : p.Key, p.Value }).ToArray();
            // Saved keys that are no longer in live progress once remapped count as cleared, so
            // the reloaded database value for them is dropped.
            var clearedProgress = savedProgress.Keys.Except(LiveProgress.Keys.Select(k => moves.TryGetValue(k, out var target) ? target : k), StringComparer.OrdinalIgnoreCase).ToArray();
            // A playlist counts as edited when its ordinal plus JSON differs from the saved
            // signature; an unchanged playlist that moved from position 1 to 2 still counts,
            // because "2:" no longer matches "1:".
            var livePlaylists = LivePlaylists.Select((p, ordinal) => (Playlist: p, Signature: ordinal + ":" + JsonSerializer.Serialize(p))).Where(p => _savedPlaylists.GetValueOrDefault(p.Playlist.Id) != p.Signature).Select(p => p.Playlist).ToArray();
            // Saved playlist ids that are absent from the live list are removals not yet saved.
            var pendingRemovedPlaylists = _savedPlaylists.Keys.Except(LivePlaylists.Select(p => p.Id), StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase);
            using var con = QuabenorCatalogDatabase.OpenConnection();
            var session = new PlayerSession();
            ReadProgress(con, session);
            ReadPlaylists(con, session);
            // Overlay order matters: the database state comes first, then cleared keys are
            // dropped, live values are written over, and removed files are stripped last.
            foreach (var path in clearedProgress) session.LibraryMediaProgress.Remove(path);
            foreach (var live in liveProgress)
            {
                if (removedFiles?.Contains(live.Key) != true)
                    session.LibraryMediaProgress[live.Key] = live.Value;
            }
            foreach (var removed in removedFiles ?? new HashSet<string>())
                session.LibraryMediaProgress.Remove(removed);
            session.CustomPlaylists.RemoveAll(p => pendingRemovedPlaylists.Contains(p.Id));
            foreach (var playlist in livePlaylists)
            {
                if (removedFiles != null)
                {
                    // Edited playlists have removed paths stripped from both MediaPaths and
                    // MediaItems before they replace or join the reloaded list.
                    playlist.MediaPaths.RemoveAll(removedFiles.Contains);
                    playlist.MediaItems?.RemoveAll(item => removedFiles.Contains(item.Path));
                }
                var position = session.CustomPlaylists.FindIndex(item => item.Id == playlist.Id);
                if (position >= 0) session.CustomPlaylists[position] = playlist; else session.CustomPlaylists.Add(playlist);
            }
            LiveProgress.Clear();
            foreach (var saved in session.LibraryMediaProgress) LiveProgress[saved.Key] = saved.Value;
            LivePlaylists.Clear(); LivePlaylists.AddRange(session.CustomPlaylists);
            // A missing session_media_revision state value parses as 0.
            _sessionMediaRevision = long.Parse(QuabenorCatalogDatabase.ReadState(con, "session_media_revision") ?? "0");
        }
    }

    /// <summary>
    /// Only FileNotFoundException or DirectoryNotFoundException counts as missing. If the
    /// attributes can be read, the file is treated as present and an IOException is thrown. Any
    /// other exception from GetAttributes, such as access denied, propagates unchanged.
    /// </summary>
    private static void EnsureActuallyMissing(string path)
    {
        try
        {
            File.GetAttributes(path);
        }
        catch (FileNotFoundException)
        {
            return;
        }
        catch (DirectoryNotFoundException)
        {
            return;
        }
        throw new IOException("Le fichier existe encore ou sa disponibilité ne peut pas être confirmée : " + path);
    }
}
