/*
 * Keeps a journal of catalog and file operations in the SQLite table operation_journal and moves
 * each entry through a state machine. Create inserts a Pending row. Start, Complete, BeginUndo and
 * CompleteUndo change state only from an expected state, while Fail, FailUndo and RequireRecovery
 * overwrite it. Get, Recent, HasLaterAppliedOperation and Unfinished all filter through one shared
 * SQL predicate. RecoverInterruptedRenames walks unfinished entries oldest first and compares
 * their before and after snapshots with the catalog and the disk, to decide whether the work
 * landed, never happened, or needs manual review. The class has no instance fields, and every
 * method opens its own connection.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using FusePlayer.Models;

namespace FusePlayer.Services;

internal sealed class QuabenorOperationJournal
{
    /// <summary>
    /// Comma-separated integer values of every MediaUserStateField member, built once when the type
    /// initializes. For an enum whose members are 0, 1 and 2 this is "0,1,2", and it is spliced as
    /// an IN list into the predicate below.
    /// </summary>
    private static readonly string CurrentUserStateFields = string.Join(
        ',',
        Enum.GetValues<MediaUserStateField>().Select(field => (int)field));
    /// <summary>
    /// Row filter appended to the journal queries. A MediaUserState row is kept if before_json is
    /// not valid JSON, otherwise only when its $.Field is a current enum value. An Undo row is
    /// dropped when its entity_id names a MediaUserState row whose valid before_json holds a Field
    /// outside that list. Every other type passes. The subquery refers to the unaliased outer table
    /// operation_journal, so every query using this predicate must name the table without an alias.
    /// Example: with values 0..3, before_json {"Field":7} hides that row and any Undo that targets
    /// it.
    /// </summary>
    private static readonly string CurrentOperationPredicate =
        "CASE operation_type " +
        "WHEN 'MediaUserState' THEN CASE WHEN json_valid(before_json) " +
        "THEN json_extract(before_json, '$.Field') IN (" + CurrentUserStateFields + ") ELSE 1 END " +
        "WHEN 'Undo' THEN NOT EXISTS (SELECT 1 FROM operation_journal AS retired " +
        "WHERE retired.operation_id=operation_journal.entity_id " +
        "AND retired.operation_type='MediaUserState' " +
        "AND CASE WHEN json_valid(retired.before_json) " +
        "THEN json_extract(retired.before_json, '$.Field') NOT IN (" + CurrentUserStateFields + ") ELSE 0 END) " +
        "ELSE 1 END";

    /// <summary>
    /// Looks up the catalog entity stored at exactly this path. It returns null when no row
    /// matches; a NULL media_id comes back as DBNull, whose ToString is an empty string.
    /// </summary>
    public static string? MediaIdForPath(string path)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT media_id FROM media_entities WHERE file_path=$path;";
        command.Parameters.AddWithValue("$path", path);
        return command.ExecuteScalar()?.ToString();
    }

    /// <summary>
    /// Reports whether any FileRename row is still in a non-final state. It reads the table
    /// directly, without the shared predicate. EXISTS yields 0 or 1, which Convert.ToInt64 turns
    /// into the bool.
    /// </summary>
    public bool HasUnresolvedRenames()
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT EXISTS(SELECT 1 FROM operation_journal " +
            "WHERE operation_type='FileRename' " +
            "AND state IN ('Pending','InProgress','UndoInProgress','RecoveryRequired'))";
        return Convert.ToInt64(command.ExecuteScalar()) != 0;
    }

    /// <summary>
    /// Gives the catalog's current path for an entity, or null when the id is unknown. Rename and
    /// user-state recovery use it, as does CanUndoRename, to see where an entity sits now.
    /// </summary>
    public static string? PathForMediaId(string mediaId)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT file_path FROM media_entities WHERE media_id=$id;";
        command.Parameters.AddWithValue("$id", mediaId);
        return command.ExecuteScalar()?.ToString();
    }

    /// <summary>
    /// Inserts a Pending row and returns the matching entry. The id is a new GUID in "N" format (32
    /// hex digits, no hyphens). Null snapshots are stored as empty strings through Serialize, and a
    /// null entityId or backupId also becomes empty. Callers are expected to Start the entry before
    /// mutating anything and Complete or Fail it after; a Pending row left behind is marked Failed
    /// by recovery.
    /// </summary>
    public QuabenorJournalEntry Create(
        string type,
        string description,
        string entityId,
        object? before,
        object? after,
        object? resources,
        bool undoable,
        string? backupId = null)
    {
        // One timestamp is used for both columns, so a fresh row has created_ticks equal to
        // updated_ticks.
        var now = DateTime.UtcNow;
        var entry = new QuabenorJournalEntry(Guid.NewGuid().ToString("N"), type, description,
            entityId ?? string.Empty, Serialize(before), Serialize(after), Serialize(resources),
            backupId ?? string.Empty, QuabenorOperationState.Pending, undoable, now, now, string.Empty);
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO operation_journal(operation_id, operation_type,
                description, entity_id, before_json, after_json, resources_json,
                backup_id, state, undoable, created_ticks, updated_ticks, error)
            VALUES ($id, $type, $description, $entity, $before, $after,
                $resources, $backup, $state, $undoable, $created, $updated, '');
            """;
        command.Parameters.AddWithValue("$id", entry.Id);
        command.Parameters.AddWithValue("$type", entry.Type);
        command.Parameters.AddWithValue("$description", entry.Description);
        command.Parameters.AddWithValue("$entity", entry.EntityId);
        command.Parameters.AddWithValue("$before", entry.BeforeJson);
        command.Parameters.AddWithValue("$after", entry.AfterJson);
        command.Parameters.AddWithValue("$resources", entry.ResourcesJson);
        command.Parameters.AddWithValue("$backup", entry.BackupId);
        command.Parameters.AddWithValue("$state", entry.State.ToString());
        // The flag is stored as an integer 0 or 1, which Read turns back into a bool with != 0.
        command.Parameters.AddWithValue("$undoable", entry.Undoable ? 1 : 0);
        // Ticks of a UTC DateTime; Read rebuilds them with DateTimeKind.Utc. Recent and Unfinished
        // sort by this column.
        command.Parameters.AddWithValue("$created", now.Ticks);
        command.Parameters.AddWithValue("$updated", now.Ticks);
        command.ExecuteNonQuery();
        UiPerformanceTrace.Event("OPERATION_CREATED",
            $"id={entry.Id} type={type} entity={entry.EntityId} backup={entry.BackupId}");
        return entry;
    }

    /// <summary>
    /// Moves Pending to InProgress only. A second Start, or a Start after recovery has already
    /// marked the row Failed, throws from Transition.
    /// </summary>
    public void Start(string id) => Transition(id, QuabenorOperationState.Pending,
        QuabenorOperationState.InProgress, "OPERATION_STARTED");

    /// <summary>
    /// Replaces the target snapshot while the operation runs, so recovery compares against the
    /// final intended state. The update is guarded on InProgress: a wrong id or a row that has
    /// moved on changes nothing and throws, leaving state and error untouched.
    /// </summary>
    public void UpdateAfter(string id, object after)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE operation_journal SET after_json=$after, updated_ticks=$now
            WHERE operation_id=$id AND state='InProgress';
            """;
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$after", Serialize(after));
        command.Parameters.AddWithValue("$now", DateTime.UtcNow.Ticks);
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("L’opération n’est plus en cours.");
    }

    /// <summary>
    /// Moves InProgress to UndoAvailable when the argument is true, otherwise to Completed. The
    /// argument decides this, not the undoable column written by Create.
    /// </summary>
    public void Complete(string id, bool undoable)
        => Transition(id, QuabenorOperationState.InProgress,
            undoable ? QuabenorOperationState.UndoAvailable : QuabenorOperationState.Completed,
            "OPERATION_COMPLETED");

    /// <summary>
    /// Sets Failed from any state with no guard. It stores the full exception text, stack trace
    /// included, in the error column.
    /// </summary>
    public void Fail(string id, Exception error)
    {
        SetError(id, QuabenorOperationState.Failed, error.ToString());
        UiPerformanceTrace.Event("OPERATION_FAILED", $"id={id} error={error}");
    }

    /// <summary>
    /// Sets RecoveryRequired unconditionally with a readable reason. The recovery paths below also
    /// use it whenever an outcome cannot be decided.
    /// </summary>
    public void RequireRecovery(string id, string reason)
    {
        SetError(id, QuabenorOperationState.RecoveryRequired, reason);
        UiPerformanceTrace.Event("OPERATION_RECOVERY_REQUIRED", $"id={id} reason={reason}");
    }

    /// <summary>
    /// Reads through Get, so a row hidden by the predicate counts as missing and throws
    /// InvalidDataException. Both the undoable flag and the UndoAvailable state are required. The
    /// guarded Transition then throws if another caller changed the state between the read and the
    /// update. The returned entry is the snapshot taken before the transition, so its State still
    /// reads UndoAvailable.
    /// </summary>
    public QuabenorJournalEntry BeginUndo(string id)
    {
        var entry = Get(id) ?? throw new InvalidDataException("L’opération n’existe plus dans le journal.");
        if (!entry.Undoable || entry.State != QuabenorOperationState.UndoAvailable)
            throw new InvalidOperationException("Cette opération n’est plus annulable.");
        UiPerformanceTrace.Event("UNDO_REQUESTED", $"id={id} type={entry.Type}");
        Transition(id, QuabenorOperationState.UndoAvailable, QuabenorOperationState.UndoInProgress, "UNDO_STARTED");
        return entry;
    }

    /// <summary>
    /// Moves UndoInProgress to Undone only; any other current state throws.
    /// </summary>
    public void CompleteUndo(string id)
        => Transition(id, QuabenorOperationState.UndoInProgress,
            QuabenorOperationState.Undone, "UNDO_COMPLETED");

    /// <summary>
    /// Overwrites the state with no guard. By default it returns the entry to UndoAvailable so the
    /// undo can be retried; recoveryRequired is for cases where the files or rows are in an unknown
    /// state.
    /// </summary>
    public void FailUndo(string id, Exception error, bool recoveryRequired = false)
    {
        SetError(
            id,
            recoveryRequired ? QuabenorOperationState.RecoveryRequired : QuabenorOperationState.UndoAvailable,
            error.ToString());
        UiPerformanceTrace.Event("UNDO_FAILED", $"id={id} error={error}");
    }

    /// <summary>
    /// Returns null both for an unknown id and for a row the predicate hides. SELECT * is safe to
    /// map because Read looks up columns by name.
    /// </summary>
    public QuabenorJournalEntry? Get(string id)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT * FROM operation_journal WHERE operation_id=$id AND (" +
            CurrentOperationPredicate +
            ");";
        command.Parameters.AddWithValue("$id", id);
        using var reader = command.ExecuteReader();
        return reader.Read() ? Read(reader) : null;
    }

    /// <summary>
    /// Newest first by creation time. The limit is clamped to 1..1000, so 0 becomes 1 and 5000
    /// becomes 1000.
    /// </summary>
    public IReadOnlyList<QuabenorJournalEntry> Recent(int limit = 100)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT * FROM operation_journal WHERE (" + CurrentOperationPredicate +
            ")\nORDER BY created_ticks DESC LIMIT $limit;";
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 1000));
        using var reader = command.ExecuteReader();
        var entries = new List<QuabenorJournalEntry>();
        while (reader.Read())
            entries.Add(Read(reader));
        return entries;
    }

    /// <summary>
    /// Looks for a later visible row in any state that may have changed data, including InProgress
    /// and RecoveryRequired but not Pending, Failed or Undone. Order is decided by rowid, that is
    /// insertion order, not by created_ticks. If the entry's id is not in the table the subquery
    /// yields NULL, no row compares greater, and the result is false.
    /// </summary>
    public bool HasLaterAppliedOperation(QuabenorJournalEntry entry)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT 1 FROM operation_journal\n" +
            "WHERE rowid > (SELECT rowid FROM operation_journal\n" +
            "               WHERE operation_id=$id)\n" +
            "  AND state IN ('Completed', 'UndoAvailable', 'InProgress',\n" +
            "                'UndoInProgress', 'RecoveryRequired')\n" +
            "  AND (" + CurrentOperationPredicate + "  )\n" +
            "LIMIT 1;";
        command.Parameters.AddWithValue("$id", entry.Id);
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Rows still Pending, running, undoing or awaiting recovery, oldest first so recovery handles
    /// them in the order they were created.
    /// </summary>
    public IReadOnlyList<QuabenorJournalEntry> Unfinished()
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT * FROM operation_journal\n" +
            "WHERE state IN ('Pending', 'InProgress', 'UndoInProgress',\n" +
            "                'RecoveryRequired')\n" +
            "  AND (" + CurrentOperationPredicate + "  )\n" +
            "ORDER BY created_ticks;";
        using var reader = command.ExecuteReader();
        var entries = new List<QuabenorJournalEntry>();
        while (reader.Read())
            entries.Add(Read(reader));
        return entries;
    }

    /// <summary>
    /// Handles every unfinished entry, not only renames. Each entry goes through exactly one
    /// branch, which ends in continue. Pending entries are checked first and become Failed whatever
    /// their type, because Start was never reached.
    /// </summary>
    public void RecoverInterruptedRenames()
    {
        foreach (var entry in Unfinished())
        {
            if (entry.State == QuabenorOperationState.Pending)
            {
                SetState(entry.Id, QuabenorOperationState.Failed);
                UiPerformanceTrace.Event("OPERATION_RECOVERED",
                    $"id={entry.Id} result=never_started");
                continue;
            }
            // Movie-version entries are resolved by checking movie_versions directly. Any
            // exception inside this branch turns the entry into RecoveryRequired.
            if (entry.Type == "MovieVersionGroup" || entry.Type == "MovieVersionDetach")
            {
                try
                {
                    using var connection = QuabenorCatalogDatabase.OpenConnection();
                    // For a detach, after holds the version id and before holds the work it
                    // belonged to. If the version still points at that work, the detach did not
                    // happen and the entry is Failed; otherwise it is Completed. A version that no
                    // longer exists returns null, which differs from a non-null previous work and
                    // so counts as Completed. Example: before "w1", current "w1" gives Failed;
                    // current "w2" gives Completed.
                    if (entry.Type == "MovieVersionDetach")
                    {
                        var versionId = entry.After<string>();
                        var previousWork = entry.Before<string>();
                        using var lookup = connection.CreateCommand();
                        lookup.CommandText =
                            "SELECT work_id FROM movie_versions WHERE version_id=$id;";
                        lookup.Parameters.AddWithValue("$id", versionId ?? "");
                        var currentWork = lookup.ExecuteScalar() as string;
                        SetState(entry.Id,
                            currentWork == previousWork
                                ? QuabenorOperationState.Failed
                                : QuabenorOperationState.Completed);
                        continue;
                    }
                    // For a group, before lists the version ids that were merged. This collects
                    // the distinct works they belong to now, compared case-insensitively; ids with
                    // no row add nothing.
                    var oldIds = entry.Before<string[]>() ?? Array.Empty<string>();
                    var oldWorks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var id in oldIds)
                    {
                        using var lookup = connection.CreateCommand();
                        lookup.CommandText =
                            "SELECT work_id FROM movie_versions WHERE version_id=$id;";
                        lookup.Parameters.AddWithValue("$id", id);
                        if (lookup.ExecuteScalar() is string work)
                            oldWorks.Add(work);
                    }
                    // Two or more ids all sharing one work means the grouping took effect. The
                    // count then confirms every id still exists: ids [a, b] both under w9 give a
                    // count of 2, so Completed; a count of 1 gives RecoveryRequired with no reason
                    // text.
                    if (oldIds.Length > 1 && oldWorks.Count == 1)
                    {
                        using var command = connection.CreateCommand();
                        // One named parameter per id ($id0, $id1, …), so the ids are bound as
                        // values and never placed in the SQL text.
                        command.CommandText = """
                            SELECT COUNT(*) FROM movie_versions
                            WHERE version_id IN (
                            """ + string.Join(',', oldIds.Select((_, index) => "$id" + index)) + ");";
                        for (var index = 0; index < oldIds.Length; index++)
                            command.Parameters.AddWithValue("$id" + index, oldIds[index]);
                        SetState(entry.Id,
                            Convert.ToInt32(command.ExecuteScalar()) == oldIds.Length
                                ? QuabenorOperationState.Completed
                                : QuabenorOperationState.RecoveryRequired);
                    }
                    else if (oldWorks.Count == 0)
                        SetState(entry.Id, QuabenorOperationState.Failed);
                    else
                        RequireRecovery(entry.Id,
                            "Regroupement interrompu : relations à examiner.");
                }
                catch (Exception ex)
                {
                    RequireRecovery(entry.Id, ex.ToString());
                }
                continue;
            }
            if (entry.Type == "TmdbAssociation" || entry.Type == "MediaEdit")
            {
                RecoverInterruptedMetadata(entry);
                continue;
            }
            if (entry.Type == "WatchState")
            {
                RecoverInterruptedWatchState(entry);
                continue;
            }
            if (entry.Type == "MediaUserState")
            {
                RecoverInterruptedUserState(entry);
                continue;
            }
            if (entry.Type == "PlaylistAssociation" || entry.Type == "PlaylistDelete"
                || entry.Type == "PlaylistEdit" || entry.Type == "PlaylistCreate"
                || entry.Type == "HealthPlaylistPathRepair")
            {
                RecoverInterruptedPlaylist(entry);
                continue;
            }
            if (entry.Type == "Undo")
            {
                // An Undo row's entity_id is the operation it reverses. Get applies the predicate,
                // so a hidden original yields null and goes to manual review. An original now
                // Undone means the undo finished; an original back at UndoAvailable means it did
                // not.
                var original = Get(entry.EntityId);
                if (original?.State == QuabenorOperationState.Undone)
                    SetState(entry.Id, QuabenorOperationState.Completed);
                else if (original?.State == QuabenorOperationState.UndoAvailable)
                    SetState(entry.Id, QuabenorOperationState.Failed);
                else
                    RequireRecovery(entry.Id,
                        "Annulation interrompue; état de l’opération d’origine ambigu.");
                continue;
            }
            // Types with no recovery logic are flagged for review. Rows already RecoveryRequired
            // are left alone, so the reason stored with them is kept.
            if (entry.Type != "FileRename")
            {
                if (entry.State != QuabenorOperationState.RecoveryRequired)
                    RequireRecovery(entry.Id,
                        "Opération interrompue; vérification manuelle nécessaire.");
                continue;
            }
            try
            {
                // The resources hold the move list. An empty list throws, and the outer catch
                // turns that into RecoveryRequired.
                var moves = entry.Resources<QuabenorJournalPathMove[]>() ?? Array.Empty<QuabenorJournalPathMove>();
                if (moves.Length == 0)
                    throw new InvalidDataException("Chemins de renommage absents.");
                // In a chain one move's target is another's source, so the per-move test "target
                // exists and source is gone" can never hold for every move. Chains are therefore
                // decided from catalog identities instead.
                if (HasRenameChain(moves))
                {
                    RecoverRenameChain(entry, moves);
                    continue;
                }
                List<string> catalogPaths;
                using (var connection = QuabenorCatalogDatabase.OpenConnection())
                using (var command = connection.CreateCommand())
                {
                    // Reads every catalog row. It keeps the paths of entities named by the moves,
                    // or of all entities when no move names one, and drops entities the moves
                    // displaced.
                    command.CommandText = "SELECT media_id,file_path FROM media_entities;";
                    using var reader = command.ExecuteReader();
                    catalogPaths = new List<string>();
                    var oldIds = moves.Where(move => !String.IsNullOrWhiteSpace(move.MediaId))
                        .Select(move => move.MediaId).ToHashSet(StringComparer.Ordinal);
                    var displaced = moves.SelectMany(move => move.DisplacedMediaIds ?? Array.Empty<string>())
                        .ToHashSet(StringComparer.Ordinal);
                    while (reader.Read())
                        if ((oldIds.Count == 0 || oldIds.Contains(reader.GetString(0)))
                            && !displaced.Contains(reader.GetString(0)))
                            catalogPaths.Add(reader.GetString(1));
                    reader.Close();
                    // anyNew and anyOld ask whether some kept catalog path equals, or for
                    // directories lies under, a move's target or source. allNewFiles and
                    // allOldFiles require every move to sit wholly on one side of the disk, with
                    // the fingerprint recorded for that move.
                    var anyNew = moves.Any(move => catalogPaths.Any(path => IsWithin(path, move.NewPath, move.IsDirectory)));
                    var anyOld = moves.Any(move => catalogPaths.Any(path => IsWithin(path, move.OldPath, move.IsDirectory)));
                    var allNewFiles = moves.All(move => Exists(move.NewPath, move.IsDirectory)
                        && !Exists(move.OldPath, move.IsDirectory) && MatchesFingerprint(move, move.NewPath));
                    var allOldFiles = moves.All(move => Exists(move.OldPath, move.IsDirectory)
                        && !Exists(move.NewPath, move.IsDirectory) && MatchesFingerprint(move, move.OldPath));
                    // The checks run in order. An undo with catalog and files back at the sources
                    // becomes Undone. An undo with catalog and files still at the targets, or a
                    // forward rename in that same state, becomes UndoAvailable. A catalog partly
                    // at the targets in any other combination throws, which leads to manual
                    // review. Every remaining case rolls the files back.
                    if (entry.State == QuabenorOperationState.UndoInProgress
                        && anyOld && !anyNew && allOldFiles)
                    {
                        SetState(entry.Id, QuabenorOperationState.Undone);
                        UiPerformanceTrace.Event("OPERATION_RECOVERED",
                            $"id={entry.Id} result=undo_committed");
                    }
                    else if (entry.State == QuabenorOperationState.UndoInProgress
                        && anyNew && !anyOld && allNewFiles)
                    {
                        SetState(entry.Id, QuabenorOperationState.UndoAvailable);
                        UiPerformanceTrace.Event("OPERATION_RECOVERED",
                            $"id={entry.Id} result=undo_not_applied");
                    }
                    else if (anyNew && !anyOld && allNewFiles)
                    {
                        SetState(entry.Id, QuabenorOperationState.UndoAvailable);
                        UiPerformanceTrace.Event("OPERATION_RECOVERED",
                            $"id={entry.Id} result=committed");
                    }
                    else if (anyNew)
                        throw new IOException("Catalogue et fichiers partiellement divergents.");
                    else
                    {
                        // Rolls back files while no kept catalog path sits at a target, and the
                        // entry ends Failed. Moves are walked in reverse, so A→B then C→D is
                        // undone as D→C, then B→A. Moves whose target is missing are skipped. An
                        // occupied source or a fingerprint mismatch aborts before anything is
                        // moved.
                        var moved = new List<MediaRenameMove>();
                        foreach (var move in moves.Reverse())
                        {
                            if (!Exists(move.NewPath, move.IsDirectory)) continue;
                            if (Exists(move.OldPath, move.IsDirectory))
                                throw new IOException("Ancien chemin déjà occupé : " + move.OldPath);
                            if (!MatchesFingerprint(move, move.NewPath))
                                throw new IOException("Le fichier déplacé ne correspond plus à l’opération : " + move.NewPath);
                            moved.Add(new MediaRenameMove(move.NewPath, move.OldPath, move.IsDirectory));
                        }
                        MediaRenameService.ApplyPhysical(moved);
                        SetState(entry.Id, QuabenorOperationState.Failed);
                        UiPerformanceTrace.Event("OPERATION_RECOVERED", $"id={entry.Id} result=rolled_back");
                    }
                }
            }
            catch (Exception ex)
            {
                RequireRecovery(entry.Id, ex.ToString());
            }
        }
    }

    /// <summary>
    /// Metadata recovery. Resources list the file paths, and the persisted records for those paths
    /// are compared with the before and after snapshots.
    /// </summary>
    private void RecoverInterruptedMetadata(QuabenorJournalEntry entry)
    {
        // For each path, a stored record must have a counterpart in the snapshot with identical
        // JSON, and a missing record must also be missing from the snapshot. Example: paths [p1,
        // p2] with a before snapshot holding only p1 match when p1 is identical and p2 has no
        // record.
        bool Matches(IReadOnlyDictionary<string, TmdbMediaMetadata> actual,
                     IReadOnlyList<TmdbMediaMetadata> expected,
                     IReadOnlyList<string> allPaths)
        {
            // ToDictionary throws on file paths that repeat ignoring case, and the catch below
            // turns that into RecoveryRequired.
            var expectedMap = expected.ToDictionary(item => item.FilePath, item => item,
                StringComparer.OrdinalIgnoreCase);
            return allPaths.All(path => actual.TryGetValue(path, out var value)
                ? expectedMap.TryGetValue(path, out var wanted)
                    && string.Equals(JsonSerializer.Serialize(value), JsonSerializer.Serialize(wanted), StringComparison.Ordinal)
                : !expectedMap.ContainsKey(path));
        }

        try
        {
            var paths = entry.Resources<string[]>() ?? Array.Empty<string>();
            if (paths.Length == 0) throw new InvalidDataException("Chemins média manquants.");
            var before = entry.Before<TmdbMediaMetadata[]>() ?? Array.Empty<TmdbMediaMetadata>();
            var after = entry.After<TmdbMediaMetadata[]>() ?? Array.Empty<TmdbMediaMetadata>();
            var actual = MediaRepository.Shared.LoadForFiles(paths);
            var isBefore = Matches(actual, before, paths);
            // An empty after snapshot never counts as a match, even though an empty before
            // snapshot can (meaning "no records").
            var isAfter = after.Length > 0 && Matches(actual, after, paths);
            // When before and after agree on these paths, both flags are true and the entry goes
            // to manual review. When neither matches, the data changed elsewhere, which also needs
            // review.
            if (entry.State == QuabenorOperationState.UndoInProgress && isBefore && !isAfter)
            {
                SetState(entry.Id, QuabenorOperationState.Undone);
                UiPerformanceTrace.Event("OPERATION_RECOVERED",
                    $"id={entry.Id} result=undo_committed");
            }
            else if (isAfter && !isBefore)
            {
                SetState(entry.Id, QuabenorOperationState.UndoAvailable);
                UiPerformanceTrace.Event("OPERATION_RECOVERED",
                    $"id={entry.Id} result=applied");
            }
            else if (isBefore && !isAfter)
            {
                SetState(entry.Id, QuabenorOperationState.Failed);
                UiPerformanceTrace.Event("OPERATION_RECOVERED",
                    $"id={entry.Id} result=not_applied");
            }
            else
            {
                RequireRecovery(entry.Id,
                    "La fiche persistante ne correspond ni à l’état avant ni à l’état après.");
            }
        }
        catch (Exception error)
        {
            RequireRecovery(entry.Id, error.ToString());
        }
    }

    /// <summary>
    /// The entity is located through the catalog by media id when there is one, falling back to the
    /// recorded path, so a later rename does not break the lookup. The before value is tested
    /// first: when before and after hold the same value, the entry is treated as not applied, or as
    /// undone during an undo.
    /// </summary>
    private void RecoverInterruptedUserState(QuabenorJournalEntry entry)
    {
        try
        {
            var before = entry.Before<QuabenorUserStateSnapshot>()
                ?? throw new InvalidDataException("État précédent absent.");
            var after = entry.After<QuabenorUserStateSnapshot>()
                ?? throw new InvalidDataException("Nouvel état absent.");
            var path = string.IsNullOrWhiteSpace(after.MediaId)
                ? after.Path
                : PathForMediaId(after.MediaId) ?? after.Path;
            var actual = MediaRepository.Shared.GetUserState(path).ValueOf(after.Field);
            if (actual == before.Value)
            {
                SetState(entry.Id,
                    entry.State == QuabenorOperationState.UndoInProgress
                        ? QuabenorOperationState.Undone
                        : QuabenorOperationState.Failed);
                UiPerformanceTrace.Event("OPERATION_RECOVERED",
                    $"id={entry.Id} result=previous_state");
            }
            else if (actual == after.Value)
            {
                SetState(entry.Id, QuabenorOperationState.UndoAvailable);
                UiPerformanceTrace.Event("OPERATION_RECOVERED",
                    $"id={entry.Id} result=applied");
            }
            else RequireRecovery(entry.Id, "État du média ambigu.");
        }
        catch (Exception error)
        {
            RequireRecovery(entry.Id, error.ToString());
        }
    }

    /// <summary>
    /// Watch-progress recovery. A before snapshot is required. It is tested first, so when both
    /// snapshots match, the entry is treated as not applied, or as undone during an undo.
    /// </summary>
    private void RecoverInterruptedWatchState(QuabenorJournalEntry entry)
    {
        try
        {
            var before = entry.Before<QuabenorWatchSnapshot[]>() ?? Array.Empty<QuabenorWatchSnapshot>();
            var after = entry.After<QuabenorWatchSnapshot[]>() ?? Array.Empty<QuabenorWatchSnapshot>();
            if (before.Length == 0)
                throw new InvalidDataException("État de visionnement antérieur absent.");
            if (WatchSnapshotsMatch(before))
            {
                SetState(entry.Id,
                    entry.State == QuabenorOperationState.UndoInProgress
                        ? QuabenorOperationState.Undone
                        : QuabenorOperationState.Failed);
                UiPerformanceTrace.Event("OPERATION_RECOVERED",
                    $"id={entry.Id} result=previous_state");
            }
            else if (after.Length > 0 && WatchSnapshotsMatch(after))
            {
                SetState(entry.Id, QuabenorOperationState.UndoAvailable);
                UiPerformanceTrace.Event("OPERATION_RECOVERED",
                    $"id={entry.Id} result=applied_state");
            }
            else
            {
                RequireRecovery(entry.Id, "La progression ne correspond à aucun des deux états journalisés.");
            }
        }
        catch (Exception error)
        {
            RequireRecovery(entry.Id, error.ToString());
        }
    }

    /// <summary>
    /// Compares each snapshot with its media_progress row. A missing row matches only a snapshot
    /// without progress. A present row needs HasProgress and equal position, duration and watched
    /// flag. LIMIT 1 means that when several rows match, only the first returned is checked. An
    /// empty list returns true.
    /// </summary>
    public static bool WatchSnapshotsMatch(IReadOnlyList<QuabenorWatchSnapshot> states)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        foreach (var state in states)
        {
            using var command = connection.CreateCommand();
            // An empty media id disables the id match, leaving the location as the only key.
            command.CommandText = """
                SELECT position_ms, duration_ms, is_watched
                FROM media_progress
                WHERE ($id<>'' AND media_id=$id) OR location=$path
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$id", state.MediaId);
            command.Parameters.AddWithValue("$path", state.Path);
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                if (state.HasProgress) return false;
                continue;
            }
            if (!state.HasProgress
                || reader.GetInt64(0) != state.PositionMilliseconds
                || reader.GetInt64(1) != state.DurationMilliseconds
                || (reader.GetInt64(2) != 0) != state.IsWatched)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Playlist recovery. Each type derives isBefore and isAfter from the live playlist tables,
    /// then one shared decision picks the state.
    /// </summary>
    private void RecoverInterruptedPlaylist(QuabenorJournalEntry entry)
    {
        // Loads and deserializes the payload. A missing or blank payload counts as no playlist.
        CustomPlaylistData? Lookup(string id, SqliteConnection connection)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT payload FROM custom_playlists WHERE playlist_id=$id;";
            command.Parameters.AddWithValue("$id", id);
            var json = command.ExecuteScalar()?.ToString();
            return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<CustomPlaylistData>(json);
        }

        // True only when exactly one playlist_media row matches the playlist, location and media
        // id, with a NULL media id compared as an empty string. Two identical rows give false.
        bool MatchesPathState(QuabenorPlaylistPathState state, SqliteConnection connection)
        {
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT COUNT(*) FROM playlist_media
                WHERE playlist_id=$playlist AND COALESCE(media_id,'')=$media
                  AND location=$location;
                """;
            command.Parameters.AddWithValue("$playlist", state.PlaylistId);
            command.Parameters.AddWithValue("$media", state.MediaId);
            command.Parameters.AddWithValue("$location", state.Location);
            return Convert.ToInt32(command.ExecuteScalar()) == 1;
        }

        // Every relation's playlist must exist with the same ShowInLibrary flag and the same
        // library name, ignoring case.
        bool MatchesRelations(IEnumerable<QuabenorPlaylistRelation> relations,
            SqliteConnection connection)
            => relations.All(expected =>
            {
                var playlist = Lookup(expected.PlaylistId, connection);
                return playlist is not null && playlist.ShowInLibrary == expected.ShowInLibrary
                    && string.Equals(playlist.LibraryName, expected.LibraryName, StringComparison.OrdinalIgnoreCase);
            });

        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            bool isBefore, isAfter;
            if (entry.Type == "HealthPlaylistPathRepair")
            {
                var before = entry.Before<QuabenorPlaylistPathState>();
                var after = entry.After<QuabenorPlaylistPathState>();
                if (before is null || after is null)
                    throw new InvalidDataException("Réparation de playlist incomplète.");
                isBefore = MatchesPathState(before, connection);
                isAfter = MatchesPathState(after, connection);
            }
            else if (entry.Type == "PlaylistCreate")
            {
                var created = entry.After<CustomPlaylistData>();
                if (created is null || String.IsNullOrWhiteSpace(created.Id))
                    throw new InvalidDataException("Playlist créée manquante.");
                // A create has no middle state: the playlist either exists or it does not, so
                // unless the two reads see different rows, exactly one flag is true.
                isBefore = Lookup(created.Id, connection) is null;
                isAfter = Lookup(created.Id, connection) is not null;
            }
            else if (entry.Type == "PlaylistEdit")
            {
                var before = entry.Before<QuabenorPlaylistEdit>();
                var after = entry.After<QuabenorPlaylistEdit>();
                if (before is null || after is null)
                    throw new InvalidDataException("Modification de playlist incomplète.");
                // Both edits are compared with the same current payload. ModifiedUtc is part of
                // the comparison, so two edits with the same visible fields still tell apart.
                var actual = Lookup(before.PlaylistId, connection);
                isBefore = PlaylistCommittedMatches(actual, before);
                isAfter = PlaylistCommittedMatches(actual, after);
            }
            else if (entry.Type == "PlaylistAssociation")
            {
                var before = entry.Before<QuabenorPlaylistRelation[]>() ?? Array.Empty<QuabenorPlaylistRelation>();
                var after = entry.After<QuabenorPlaylistRelation[]>() ?? Array.Empty<QuabenorPlaylistRelation>();
                if (before.Length == 0 || before.Length != after.Length)
                    throw new InvalidDataException("Relations de playlist manquantes.");
                isBefore = MatchesRelations(before, connection);
                isAfter = MatchesRelations(after, connection);
            }
            else
            {
                // The remaining type, PlaylistDelete, counts as before when every deleted playlist
                // is still present and as after when all are gone. A partial delete matches
                // neither and goes to manual review.
                var deleted = entry.Before<QuabenorDeletedPlaylist[]>()
                    ?? Array.Empty<QuabenorDeletedPlaylist>();
                if (deleted.Length == 0)
                    throw new InvalidDataException("Playlists supprimées manquantes.");
                isBefore = deleted.All(item => Lookup(item.Playlist.Id, connection) is not null);
                isAfter = deleted.All(item => Lookup(item.Playlist.Id, connection) is null);
            }

            // During an undo, isAfter means the undo never reached the data, so the entry returns
            // to UndoAvailable. Outside an undo, before only means not applied and the entry is
            // Failed.
            if (entry.State == QuabenorOperationState.UndoInProgress)
            {
                if (isBefore && !isAfter) SetState(entry.Id, QuabenorOperationState.Undone);
                else if (isAfter && !isBefore) SetState(entry.Id, QuabenorOperationState.UndoAvailable);
                else RequireRecovery(entry.Id, "Relations de playlist ambiguës après annulation.");
            }
            else if (isAfter && !isBefore) SetState(entry.Id, QuabenorOperationState.UndoAvailable);
            else if (isBefore && !isAfter) SetState(entry.Id, QuabenorOperationState.Failed);
            else RequireRecovery(entry.Id, "Relations de playlist ambiguës après interruption.");
            // Logs the state read back through Get, which reflects whichever branch above wrote
            // it.
            UiPerformanceTrace.Event("OPERATION_RECOVERED", $"id={entry.Id} state={Get(entry.Id)?.State}");
        }
        catch (Exception error)
        {
            RequireRecovery(entry.Id, error.ToString());
        }
    }

    /// <summary>
    /// Compares the fields a playlist edit commits. Ids and library names are compared ignoring
    /// case, while name and image path must match exactly, as must ModifiedUtc. A null playlist
    /// never matches.
    /// </summary>
    internal static bool PlaylistCommittedMatches(CustomPlaylistData? actual,
        QuabenorPlaylistEdit expected)
        => actual is not null
            && string.Equals(actual.Id, expected.PlaylistId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(actual.Name, expected.Name, StringComparison.Ordinal)
            && string.Equals(actual.LibraryName, expected.LibraryName, StringComparison.OrdinalIgnoreCase)
            && actual.ShowInLibrary == expected.ShowInLibrary
            && string.Equals(actual.CustomImagePath, expected.CustomImagePath, StringComparison.Ordinal)
            && actual.ModifiedUtc == expected.ModifiedUtc;

    /// <summary>
    /// Checks only the kind the move records, so a file sitting at a directory move's path counts
    /// as absent.
    /// </summary>
    private static bool Exists(string path, bool directory)
        => directory ? Directory.Exists(path) : File.Exists(path);

    /// <summary>
    /// Verifies that the item at a path is still the one journaled. A negative FileLength skips the
    /// size check, directories never check size, and a tick value of zero or less skips that
    /// timestamp. Example: a file move with FileLength 1024 and both ticks 0 passes for any
    /// 1024-byte file at the path.
    /// </summary>
    public static bool MatchesFingerprint(QuabenorJournalPathMove move, string path)
    {
        if (!Exists(path, move.IsDirectory)) return false;
        if (!move.IsDirectory && move.FileLength >= 0 && new FileInfo(path).Length != move.FileLength)
            return false;
        if (move.CreationUtcTicks > 0
            && (move.IsDirectory ? Directory.GetCreationTimeUtc(path).Ticks
                : File.GetCreationTimeUtc(path).Ticks) != move.CreationUtcTicks)
            return false;
        if (move.WrittenUtcTicks > 0
            && (move.IsDirectory ? Directory.GetLastWriteTimeUtc(path).Ticks
                : File.GetLastWriteTimeUtc(path).Ticks) != move.WrittenUtcTicks)
            return false;
        return true;
    }

    /// <summary>
    /// True only when every move's target still carries its fingerprint, its source is free or is
    /// itself a target in the same batch (a chain), and the catalog still places its entity at the
    /// target. The ordering result is not used; only an exception it raises matters. IO, access and
    /// argument errors, including invalid paths in Path.GetFullPath, give false, while other
    /// exceptions propagate.
    /// </summary>
    public static bool CanUndoRename(IReadOnlyList<QuabenorJournalPathMove> moves)
    {
        if (moves.Count == 0) return false;
        try
        {
            var sources = moves.Select(move => Path.GetFullPath(move.NewPath))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            RenameDependencyOrder.Order(
                moves,
                move => move.NewPath,
                move => move.OldPath);
            return moves.All(move =>
                MatchesFingerprint(move, move.NewPath)
                && (sources.Contains(Path.GetFullPath(move.OldPath))
                    || (!File.Exists(move.OldPath) && !Directory.Exists(move.OldPath)))
                && (String.IsNullOrWhiteSpace(move.MediaId)
                    || String.Equals(PathForMediaId(move.MediaId), move.NewPath, StringComparison.OrdinalIgnoreCase)));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Case-insensitive equality, or for directories a path nested under the root. With '/' as
    /// separator, root "/m/A/" trims to "/m/A/", so "/m/A/b.mkv" matches but "/m/AB/x" does not.
    /// </summary>
    private static bool IsWithin(string path, string root, bool directory)
        => String.Equals(path, root, StringComparison.OrdinalIgnoreCase)
            || (directory && path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Null becomes an empty string rather than the JSON literal null. json_valid rejects an empty
    /// string, so the predicate keeps such rows.
    /// </summary>
    private static string Serialize(object? value)
        => value is null ? string.Empty : JsonSerializer.Serialize(value);

    /// <summary>
    /// Maps a row by column name. State text that does not parse becomes RecoveryRequired, so the
    /// row still loads and shows up for review.
    /// </summary>
    private static QuabenorJournalEntry Read(SqliteDataReader reader)
        => new(
            reader.GetString(reader.GetOrdinal("operation_id")),
            reader.GetString(reader.GetOrdinal("operation_type")),
            reader.GetString(reader.GetOrdinal("description")),
            reader.GetString(reader.GetOrdinal("entity_id")),
            reader.GetString(reader.GetOrdinal("before_json")),
            reader.GetString(reader.GetOrdinal("after_json")),
            reader.GetString(reader.GetOrdinal("resources_json")),
            reader.GetString(reader.GetOrdinal("backup_id")),
            Enum.TryParse(reader.GetString(reader.GetOrdinal("state")), out QuabenorOperationState state)
                ? state : QuabenorOperationState.RecoveryRequired,
            reader.GetInt32(reader.GetOrdinal("undoable")) != 0,
            new DateTime(reader.GetInt64(reader.GetOrdinal("created_ticks")), DateTimeKind.Utc),
            new DateTime(reader.GetInt64(reader.GetOrdinal("updated_ticks")), DateTimeKind.Utc),
            reader.GetString(reader.GetOrdinal("error")));

    /// <summary>
    /// Compare-and-set on the state column: the row changes only when its current state equals the
    /// expected one, and the error text is cleared. Zero affected rows, from a wrong id or a state
    /// already moved (for example Start on an InProgress row), throws before anything is logged.
    /// </summary>
    private static void Transition(
        string id,
        QuabenorOperationState expected,
        QuabenorOperationState next,
        string log)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE operation_journal SET state=$next, updated_ticks=$now,
                error='' WHERE operation_id=$id AND state=$expected;
            """;
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$expected", expected.ToString());
        command.Parameters.AddWithValue("$next", next.ToString());
        command.Parameters.AddWithValue("$now", DateTime.UtcNow.Ticks);
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("L’état de cette opération a changé; aucune mutation n’a été lancée.");
        UiPerformanceTrace.Event(log, $"id={id} state={next}");
    }

    /// <summary>
    /// Unguarded write of state and error text. An unknown id updates nothing and raises no error.
    /// </summary>
    private static void SetError(string id, QuabenorOperationState next, string error)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE operation_journal SET state=$state, error=$error,
                updated_ticks=$now WHERE operation_id=$id;
            """;
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$state", next.ToString());
        command.Parameters.AddWithValue("$error", error);
        command.Parameters.AddWithValue("$now", DateTime.UtcNow.Ticks);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Unguarded state write that also clears the error text. Recovery uses it once it has already
    /// decided the outcome.
    /// </summary>
    private static void SetState(string id, QuabenorOperationState next)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE operation_journal SET state=$state, error='',
                updated_ticks=$now WHERE operation_id=$id;
            """;
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$state", next.ToString());
        command.Parameters.AddWithValue("$now", DateTime.UtcNow.Ticks);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Detects a chain: some move's target, as a full path compared ignoring case, is another
    /// move's source. Example: A→B with B→C.
    /// </summary>
    private static bool HasRenameChain(IReadOnlyList<QuabenorJournalPathMove> moves)
    {
        var sources = moves
            .Select(move => Path.GetFullPath(move.OldPath))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return moves.Any(move => sources.Contains(Path.GetFullPath(move.NewPath)));
    }

    /// <summary>
    /// Recovers a file chain from catalog identities. Each identified entity must sit entirely at
    /// its source or entirely at its target. The moves are ordered for the direction in progress,
    /// the applied prefix is located on disk, and the operation either commits or rolls back that
    /// prefix. Directory chains and batches with no media ids go straight to manual review through
    /// the caller's catch.
    /// </summary>
    private void RecoverRenameChain(
        QuabenorJournalEntry entry,
        IReadOnlyList<QuabenorJournalPathMove> moves)
    {
        if (moves.Any(move => move.IsDirectory))
            throw new IOException("Une chaîne de dossiers nécessite une vérification manuelle.");
        var identified = moves.Where(move => !String.IsNullOrWhiteSpace(move.MediaId)).ToArray();
        if (identified.Length == 0)
            throw new IOException("Identités absentes du journal de cette chaîne.");
        // ToDictionary throws if a media id repeats, which the caller's catch turns into
        // RecoveryRequired.
        var actualPaths = identified.ToDictionary(
            move => move.MediaId,
            move => PathForMediaId(move.MediaId),
            StringComparer.Ordinal);
        var atBefore = identified.All(move =>
            String.Equals(
                actualPaths[move.MediaId],
                move.OldPath,
                StringComparison.OrdinalIgnoreCase));
        var atAfter = identified.All(move =>
            String.Equals(
                actualPaths[move.MediaId],
                move.NewPath,
                StringComparison.OrdinalIgnoreCase));
        // Both flags are true when every entity's source and target are equal ignoring case.
        // Neither is true when the entities are split between the two sides. In both cases the
        // catalog cannot tell which side is current.
        if (atBefore == atAfter)
        {
            throw new IOException(
                "Les identités du catalogue ne déterminent pas un état unique du lot.");
        }
        // A RecoveryRequired entry is also treated as undoing when an Undo row that targets it is
        // InProgress or RecoveryRequired.
        var undoing = entry.State == QuabenorOperationState.UndoInProgress;
        if (!undoing && entry.State == QuabenorOperationState.RecoveryRequired)
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                "SELECT EXISTS(SELECT 1 FROM operation_journal WHERE operation_type='Undo' " +
                "AND entity_id=$id AND state IN ('InProgress','RecoveryRequired'))";
            command.Parameters.AddWithValue("$id", entry.Id);
            undoing = Convert.ToInt64(command.ExecuteScalar()) != 0;
        }
        // When undoing, the list is reversed and each move swapped, so a forward A→B, B→C is
        // replayed as C→B, B→A before dependency ordering. The selectors give each move's source
        // and then its target.
        var ordered = RenameDependencyOrder.Order(
            undoing
                ? moves.Reverse()
                    .Select(move => move with { OldPath = move.NewPath, NewPath = move.OldPath }).ToArray()
                : moves.ToArray(),
            move => move.OldPath,
            move => move.NewPath);
        var applied = FindAppliedRenamePrefix(ordered);
        // The catalog already reflects the direction in progress, so every move must be on disk;
        // any shorter prefix throws.
        if ((undoing && atBefore) || (!undoing && atAfter))
        {
            if (applied != ordered.Length)
                throw new IOException("La transaction est publiée mais les fichiers ne sont pas tous à destination.");
            SetState(entry.Id, undoing ? QuabenorOperationState.Undone : QuabenorOperationState.UndoAvailable);
            UiPerformanceTrace.Event("OPERATION_RECOVERED",
                $"id={entry.Id} result=chain_committed undo={undoing}");
            return;
        }
        // Moves each applied step back from its target to its source, last applied first, so every
        // step frees the path the previous one needs.
        MediaRenameService.ApplyPhysical(ordered.Take(applied)
            .Reverse().Select(move => new MediaRenameMove(
                move.NewPath, move.OldPath, false, move.FileLength, move.WrittenUtcTicks))
            .ToArray());
        // Prefix 0 means every file is back at its source with its fingerprint, and no other batch
        // path is occupied.
        if (!RenamePrefixMatches(ordered, 0))
            throw new IOException("Le retour de la chaîne n’a pas pu être confirmé.");
        // A rolled-back undo leaves the original rename in force, so the entry returns to
        // UndoAvailable. A rolled-back forward rename becomes Failed.
        SetState(entry.Id, undoing ? QuabenorOperationState.UndoAvailable : QuabenorOperationState.Failed);
        UiPerformanceTrace.Event("OPERATION_RECOVERED",
            $"id={entry.Id} result=chain_rolled_back count={applied} undo={undoing}");
    }

    /// <summary>
    /// Tries every prefix length from 0 to Count and requires exactly one to match the disk.
    /// Example with two moves: if only prefix 1 matches, the first move is applied and the second
    /// is not. No match, or several, throws.
    /// </summary>
    private static int FindAppliedRenamePrefix(IReadOnlyList<QuabenorJournalPathMove> ordered)
    {
        var matches = -1;
        for (var prefix = 0; prefix <= ordered.Count; prefix++)
        {
            if (!RenamePrefixMatches(ordered, prefix)) continue;
            if (matches >= 0)
                throw new IOException("Plusieurs états physiques possibles : récupération manuelle nécessaire.");
            matches = prefix;
        }
        if (matches < 0)
            throw new IOException("Aucun état physique reconnu : les fichiers ont changé depuis l’opération.");
        return matches;
    }

    /// <summary>
    /// The first prefix moves are expected at their targets and the rest at their sources. Each
    /// expected path must be distinct and carry that move's recorded fingerprint. Every other path
    /// the batch mentions must then be free, so a stray copy at an unexpected path rejects the
    /// prefix.
    /// </summary>
    private static bool RenamePrefixMatches(
        IReadOnlyList<QuabenorJournalPathMove> ordered,
        int prefix)
    {
        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < ordered.Count; index++)
        {
            var move = ordered[index];
            var path = index < prefix ? move.NewPath : move.OldPath;
            if (!expected.Add(Path.GetFullPath(path)) || !MatchesFingerprint(move, path))
                return false;
        }
        return ordered.SelectMany(move => new[] { move.OldPath, move.NewPath })
            .All(path => expected.Contains(Path.GetFullPath(path))
                || (!File.Exists(path) && !Directory.Exists(path)));
    }
}
