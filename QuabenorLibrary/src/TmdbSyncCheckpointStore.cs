/*
 * Persists the progress of a keyed sync run in the catalog SQLite database so an interrupted run
 * can resume where it stopped. A run is tied to a source signature, a SHA-256 over a file list's
 * paths, sizes and write times. Begin compares that signature with the stored one to decide
 * whether to reuse the run and its per-stage statuses or to start fresh. After Begin, callers
 * report progress through SetStage, RecordActors or RecordActorResult, read it back through
 * IsStageCompleted, CompletedActors or the returned Snapshot, and can mark work Paused. Each
 * method opens its own connection, and the multi-statement writers wrap their statements in one
 * transaction.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

public sealed class TmdbSyncCheckpointStore
{
    /// <summary>
    /// Stage names stored in the stage column; Begin seeds one row for each of these five.
    /// </summary>
    public const string Metadata = "metadata";
    public const string Episodes = "episodes";
    public const string Actors = "actors";
    public const string Thumbnails = "thumbnails";
    public const string Finalize = "finalize";

    /// <summary>
    /// Scopes every row this instance reads or writes in all three tables.
    /// </summary>
    private readonly string _key;
    /// <summary>
    /// Only written into the run row by Begin; no query filters on it.
    /// </summary>
    private readonly string _libraryName;

    public TmdbSyncCheckpointStore(string key, string libraryName)
    {
        _key = key;
        _libraryName = libraryName;
    }

    /// <summary>
    /// Reports whether a resumable run exists for this key, without creating the schema.
    /// </summary>
    public bool HasPersistedCheckpoint()
    {
        try
        {
            using SqliteConnection connection = QuabenorCatalogDatabase.OpenConnection();
            using SqliteCommand tableCheck = connection.CreateCommand();
            // Caps the probe at one second so it gives up quickly rather than waiting long on a
            // locked database.
            tableCheck.CommandTimeout = 1;
            tableCheck.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('tmdb_sync_runs','tmdb_sync_stages')";
            // Both tables must exist, otherwise the next query would fail on a missing table; a
            // database where Begin never ran returns false here.
            if (Convert.ToInt64(tableCheck.ExecuteScalar()) != 2) return false;

            using SqliteCommand command = connection.CreateCommand();
            command.CommandTimeout = 1;
            // Counts only run rows with a nonempty run id and signature that also have at least
            // one stage row for the same key.
            command.CommandText = """
SELECT COUNT(*) FROM tmdb_sync_runs r WHERE r.sync_key=$key
AND length(r.run_id)>0 AND length(r.source_signature)>0
AND EXISTS(SELECT 1 FROM tmdb_sync_stages s WHERE s.sync_key=r.sync_key);
""";
            command.Parameters.AddWithValue("$key", _key);
            return Convert.ToInt64(command.ExecuteScalar()) > 0;
        }
        catch (Exception exception) when (exception is SqliteException or IOException or UnauthorizedAccessException)
        {
            // Only these three exception kinds are traced and turned into false; any other
            // exception reaches the caller.
            BackgroundSchedulerTrace.Event("BACKGROUND_TASK_CHECKPOINT_UNAVAILABLE",
                $"key={_key} error={exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Blank paths are dropped, duplicates removed and the rest sorted ignoring case, so the same
    /// files listed in another order or casing give the same digest.
    /// </summary>
    public static string Signature(IEnumerable<string> files)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (string path in files.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            // A missing or unreadable file contributes length -1 and time 0, so it still affects
            // the digest, and the file appearing later changes it again.
            long length = -1;
            long modified = 0;
            try
            {
                var info = new FileInfo(path);
                if (info.Exists)
                {
                    length = info.Length;
                    modified = info.LastWriteTimeUtc.Ticks;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
            // Each entry is the upper-cased path, size and UTC tick count, tab-separated and
            // newline-terminated; a 1200-byte file adds its path, 1200 and its write ticks, so
            // resizing or touching it yields a new signature.
            hash.AppendData(System.Text.Encoding.UTF8.GetBytes($"{path.ToUpperInvariant()}\t{length}\t{modified}\n"));
        }
        // Returns the SHA-256 as 64 upper-case hex characters, which Begin compares ordinally.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Creates the three tables if absent; repeating it is harmless, which is why every method
    /// except HasPersistedCheckpoint calls it first.
    /// </summary>
    private static void EnsureSchema(SqliteConnection connection)
    {
        using SqliteCommand command = connection.CreateCommand();
        // The primary keys allow one run row per key, one stage row per key and stage, and one
        // actor row per key, person and language, which the upserts below rely on.
        command.CommandText = """
CREATE TABLE IF NOT EXISTS tmdb_sync_runs (
    sync_key TEXT PRIMARY KEY,
    run_id TEXT NOT NULL,
    library_name TEXT NOT NULL,
    source_signature TEXT NOT NULL,
    stage TEXT NOT NULL DEFAULT 'metadata',
    status TEXT NOT NULL DEFAULT 'Pending',
    total INTEGER NOT NULL DEFAULT 0,
    completed INTEGER NOT NULL DEFAULT 0,
    errors INTEGER NOT NULL DEFAULT 0,
    updated_ticks INTEGER NOT NULL
);
CREATE TABLE IF NOT EXISTS tmdb_sync_stages (
    sync_key TEXT NOT NULL,
    stage TEXT NOT NULL,
    status TEXT NOT NULL,
    total INTEGER NOT NULL DEFAULT 0,
    completed INTEGER NOT NULL DEFAULT 0,
    errors INTEGER NOT NULL DEFAULT 0,
    updated_ticks INTEGER NOT NULL,
    PRIMARY KEY(sync_key, stage)
);
CREATE TABLE IF NOT EXISTS tmdb_sync_actors (
    sync_key TEXT NOT NULL,
    person_id INTEGER NOT NULL,
    language TEXT NOT NULL,
    status TEXT NOT NULL,
    error TEXT NOT NULL DEFAULT '',
    updated_ticks INTEGER NOT NULL,
    PRIMARY KEY(sync_key, person_id, language)
);
""";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Starts or resumes the run for this key and returns its id, status and per-stage statuses,
    /// all read and written in one transaction.
    /// </summary>
    public Snapshot Begin(string signature, bool resumeRequested)
    {
        using SqliteConnection connection = QuabenorCatalogDatabase.OpenConnection();
        EnsureSchema(connection);
        using SqliteTransaction transaction = connection.BeginTransaction();
        string? previousSignature = null;
        string? previousStatus = null;
        string? previousRun = null;
        using (SqliteCommand read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = "SELECT run_id, source_signature, status FROM tmdb_sync_runs WHERE sync_key=$key";
            read.Parameters.AddWithValue("$key", _key);
            using SqliteDataReader reader = read.ExecuteReader();
            if (reader.Read())
            {
                previousRun = reader.GetString(0);
                previousSignature = reader.GetString(1);
                previousStatus = reader.GetString(2);
            }
        }
        // Resumes only when asked to, when a run row already exists, and when the stored signature
        // matches exactly; a changed file set forces a new run id even if resume was requested.
        bool reuse = resumeRequested && previousRun is not null &&
            string.Equals(previousSignature, signature, StringComparison.Ordinal);
        string runId = reuse ? previousRun! : Guid.NewGuid().ToString("N");
        // A fresh run discards old stage statuses; actor rows are not deleted here, so
        // CompletedActors still reports actors completed earlier under this key.
        if (!reuse)
        {
            using SqliteCommand clean = connection.CreateCommand();
            clean.Transaction = transaction;
            clean.CommandText = "DELETE FROM tmdb_sync_stages WHERE sync_key=$key";
            clean.Parameters.AddWithValue("$key", _key);
            clean.ExecuteNonQuery();
        }
        using (SqliteCommand initialize = connection.CreateCommand())
        {
            initialize.Transaction = transaction;
            // INSERT OR IGNORE adds any missing stage as Pending and leaves statuses kept by a
            // resumed run unchanged; after a fresh start all five return as Pending.
            initialize.CommandText = """
INSERT OR IGNORE INTO tmdb_sync_stages
    (sync_key,stage,status,updated_ticks)
VALUES($key,$stage,'Pending',$now);
""";
            initialize.Parameters.AddWithValue("$key", _key);
            // The stage parameter is created once and only its value changes for each insert.
            SqliteParameter stageParameter = initialize.Parameters.Add("$stage", SqliteType.Text);
            initialize.Parameters.AddWithValue("$now", DateTime.UtcNow.Ticks);
            foreach (string stage in new[] { Metadata, Episodes, Actors, Thumbnails, Finalize })
            {
                stageParameter.Value = stage;
                initialize.ExecuteNonQuery();
            }
        }
        using (SqliteCommand save = connection.CreateCommand())
        {
            save.Transaction = transaction;
            // Upserts the single run row for the key; on resume the stored stage is kept,
            // otherwise it goes back to metadata.
            save.CommandText = """
INSERT INTO tmdb_sync_runs(sync_key,run_id,library_name,source_signature,
                           stage,status,updated_ticks)
VALUES($key,$run,$name,$signature,'metadata',$status,$now)
ON CONFLICT(sync_key) DO UPDATE SET
    run_id=excluded.run_id, library_name=excluded.library_name,
    source_signature=excluded.source_signature,
    stage=CASE WHEN $reuse=1 THEN tmdb_sync_runs.stage ELSE 'metadata' END,
    status=excluded.status, updated_ticks=excluded.updated_ticks;
""";
            save.Parameters.AddWithValue("$key", _key);
            save.Parameters.AddWithValue("$run", runId);
            save.Parameters.AddWithValue("$name", _libraryName);
            save.Parameters.AddWithValue("$signature", signature);
            // Completed survives only when a completed run is resumed; every other case, including
            // a fresh run over a key that had completed before, becomes Running.
            save.Parameters.AddWithValue("$status", reuse && previousStatus == "Completed" ? "Completed" : "Running");
            save.Parameters.AddWithValue("$reuse", reuse ? 1 : 0);
            save.Parameters.AddWithValue("$now", DateTime.UtcNow.Ticks);
            save.ExecuteNonQuery();
        }
        // Stage statuses are read back inside the transaction so the snapshot matches what was
        // just written.
        var stages = new Dictionary<string, string>(StringComparer.Ordinal);
        using (SqliteCommand read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = "SELECT stage,status FROM tmdb_sync_stages WHERE sync_key=$key";
            read.Parameters.AddWithValue("$key", _key);
            using SqliteDataReader reader = read.ExecuteReader();
            while (reader.Read()) stages[reader.GetString(0)] = reader.GetString(1);
        }
        transaction.Commit();
        string traceName = "SYNC_RESUME";
        BackgroundSchedulerTrace.Event(traceName,
            $"key={_key} run={runId} reused={reuse} previous={previousStatus} " +
            $"stage={string.Join(',', stages.Select(pair => pair.Key + ":" + pair.Value))}");
        // ExistingRun is true whenever a run row was found, even if that run was not reused.
        return new Snapshot(runId, reuse && previousStatus == "Completed" ? "Completed" : "Running", stages, previousRun is not null);
    }

    /// <summary>
    /// Writes one stage's status and counters and mirrors them onto the run row in a single
    /// transaction.
    /// </summary>
    public void SetStage(string stage, string status, int total = 0,
        int processed = 0, int failed = 0)
    {
        int completed = processed, errors = failed;
        using SqliteConnection connection = QuabenorCatalogDatabase.OpenConnection();
        EnsureSchema(connection);
        using SqliteTransaction transaction = connection.BeginTransaction();
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // An upsert, so a stage absent from the seeded rows still gets a row.
            command.CommandText = """
INSERT INTO tmdb_sync_stages(sync_key,stage,status,total,completed,errors,updated_ticks)
VALUES($key,$stage,$status,$total,$completed,$errors,$now)
ON CONFLICT(sync_key,stage) DO UPDATE SET status=excluded.status,
    total=excluded.total, completed=excluded.completed,
    errors=excluded.errors, updated_ticks=excluded.updated_ticks;
""";
            command.Parameters.AddWithValue("$key", _key);
            command.Parameters.AddWithValue("$stage", stage);
            command.Parameters.AddWithValue("$status", status);
            command.Parameters.AddWithValue("$total", total);
            command.Parameters.AddWithValue("$completed", completed);
            command.Parameters.AddWithValue("$errors", errors);
            command.Parameters.AddWithValue("$now", DateTime.UtcNow.Ticks);
            command.ExecuteNonQuery();
        }
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Updates only an existing run row; without a prior Begin this statement changes
            // nothing.
            command.CommandText = """
UPDATE tmdb_sync_runs SET stage=$stage,status=$status,total=$total,
    completed=$completed,errors=$errors,updated_ticks=$now
WHERE sync_key=$key;
""";
            command.Parameters.AddWithValue("$key", _key);
            command.Parameters.AddWithValue("$stage", stage);
            // The run status is derived: Completed only when the finalize stage completes, Failed
            // when any stage fails, otherwise Running. So SetStage(Episodes, "Completed") leaves
            // the run Running, and a Paused stage status also maps to Running.
            command.Parameters.AddWithValue("$status", stage == Finalize && status == "Completed"
                ? "Completed" : status == "Failed" ? "Failed" : "Running");
            command.Parameters.AddWithValue("$total", total);
            command.Parameters.AddWithValue("$completed", completed);
            command.Parameters.AddWithValue("$errors", errors);
            command.Parameters.AddWithValue("$now", DateTime.UtcNow.Ticks);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
        BackgroundSchedulerTrace.Event("SYNC_CHECKPOINT",
            $"key={_key} stage={stage} status={status} completed={completed} total={total} errors={errors}");
    }

    /// <summary>
    /// Returns the ids of actors marked Completed for this key and exactly this language; other
    /// statuses or languages are excluded, and the set is empty when nothing matches.
    /// </summary>
    public HashSet<int> CompletedActors(string language)
    {
        using SqliteConnection connection = QuabenorCatalogDatabase.OpenConnection();
        EnsureSchema(connection);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
SELECT person_id FROM tmdb_sync_actors
WHERE sync_key=$key AND language=$language AND status='Completed';
""";
        command.Parameters.AddWithValue("$key", _key);
        command.Parameters.AddWithValue("$language", language);
        using SqliteDataReader reader = command.ExecuteReader();
        var ids = new HashSet<int>();
        while (reader.Read()) ids.Add(reader.GetInt32(0));
        return ids;
    }

    public bool IsStageCompleted(string stage)
    {
        using SqliteConnection connection = QuabenorCatalogDatabase.OpenConnection();
        EnsureSchema(connection);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
SELECT status FROM tmdb_sync_stages
WHERE sync_key=$key AND stage=$stage;
""";
        command.Parameters.AddWithValue("$key", _key);
        command.Parameters.AddWithValue("$stage", stage);
        // ExecuteScalar yields null when the stage row is absent, and that counts as not
        // completed.
        return string.Equals(command.ExecuteScalar() as string, "Completed", StringComparison.Ordinal);
    }

    /// <summary>
    /// Saves a batch of actor outcomes for one language in one transaction, then updates the Actors
    /// stage counters.
    /// </summary>
    public void RecordActors(string language, IReadOnlyCollection<int> successful,
        IReadOnlyDictionary<int, string> failed, int total, int completed, int totalErrors)
    {
        using SqliteConnection connection = QuabenorCatalogDatabase.OpenConnection();
        EnsureSchema(connection);
        using SqliteTransaction transaction = connection.BeginTransaction();
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO tmdb_sync_actors(sync_key,person_id,language,status,error,updated_ticks)
VALUES($key,$person,$language,$status,$error,$now)
ON CONFLICT(sync_key,person_id,language) DO UPDATE SET
    status=excluded.status,error=excluded.error,updated_ticks=excluded.updated_ticks;
""";
        command.Parameters.AddWithValue("$key", _key);
        SqliteParameter person = command.Parameters.Add("$person", SqliteType.Integer);
        command.Parameters.AddWithValue("$language", language);
        SqliteParameter status = command.Parameters.Add("$status", SqliteType.Text);
        SqliteParameter error = command.Parameters.Add("$error", SqliteType.Text);
        command.Parameters.AddWithValue("$now", DateTime.UtcNow.Ticks);
        // One command serves all rows, with only the person, status and error values swapped per
        // row.
        foreach (int id in successful)
        {
            person.Value = id;
            status.Value = "Completed";
            error.Value = "";
            command.ExecuteNonQuery();
        }
        // Failures are written after successes, so an id present in both collections ends up
        // Failed.
        foreach (var pair in failed)
        {
            person.Value = pair.Key;
            status.Value = "Failed";
            error.Value = pair.Value;
            command.ExecuteNonQuery();
        }
        transaction.Commit();
        // Runs after the commit on its own connection and transaction, so the actor rows stay
        // saved even if this update throws; the counters come from the caller, not from the rows
        // just written.
        SetStage(Actors, "Running", total, completed, totalErrors);
        BackgroundSchedulerTrace.Event("SYNC_ITEMS_COMPLETED",
            $"key={_key} completed={completed} total={total} batch={successful.Count}");
        // Remaining is clamped at zero when completed exceeds total.
        BackgroundSchedulerTrace.Event("SYNC_ITEMS_REMAINING",
            $"key={_key} remaining={Math.Max(0, total - completed)}");
    }

    /// <summary>
    /// Records one actor as it finishes: Completed when its details were cached whole, else Failed
    /// with the error (or the note that the details are incomplete). The caller gives no language,
    /// so the row is kept under the empty language.
    /// </summary>
    public void RecordActorResult(int personId, TmdbPersonCacheResult? result, string? error = null)
    {
        // A null result counts as not complete.
        var completed = result?.Complete == true;
        using SqliteConnection connection = QuabenorCatalogDatabase.OpenConnection();
        EnsureSchema(connection);
        using SqliteCommand command = connection.CreateCommand();
        // Unlike RecordActors, this writes a single row without a transaction and leaves the stage
        // counters alone; CompletedActors sees these rows only when queried with the empty
        // language.
        command.CommandText = """
INSERT INTO tmdb_sync_actors(sync_key,person_id,language,status,error,updated_ticks)
VALUES($key,$person,'',$status,$error,$now)
ON CONFLICT(sync_key,person_id,language) DO UPDATE SET
    status=excluded.status,error=excluded.error,updated_ticks=excluded.updated_ticks;
""";
        command.Parameters.AddWithValue("$key", _key);
        command.Parameters.AddWithValue("$person", personId);
        command.Parameters.AddWithValue("$status", completed ? "Completed" : "Failed");
        command.Parameters.AddWithValue("$error", completed ? "" : error ?? "Fiche acteur incomplète");
        command.Parameters.AddWithValue("$now", DateTime.UtcNow.Ticks);
        command.ExecuteNonQuery();
        BackgroundSchedulerTrace.Event("SYNC_ACTOR_RESULT", $"key={_key} person={personId} status={(completed ? "Completed" : "Failed")}");
    }

    /// <summary>
    /// Stage rows still Running become Paused while other stages keep their status, and the run row
    /// becomes Paused unless it is already Completed, so progress and counters are preserved.
    /// </summary>
    public void Pause(string reason)
    {
        using SqliteConnection connection = QuabenorCatalogDatabase.OpenConnection();
        EnsureSchema(connection);
        using SqliteTransaction transaction = connection.BeginTransaction();
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
UPDATE tmdb_sync_stages SET status='Paused',updated_ticks=$now
WHERE sync_key=$key AND status='Running';
""";
            command.Parameters.AddWithValue("$key", _key);
            command.Parameters.AddWithValue("$now", DateTime.UtcNow.Ticks);
            command.ExecuteNonQuery();
        }
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
UPDATE tmdb_sync_runs SET status='Paused',updated_ticks=$now
WHERE sync_key=$key AND status<>'Completed';
""";
            command.Parameters.AddWithValue("$key", _key);
            command.Parameters.AddWithValue("$now", DateTime.UtcNow.Ticks);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
        BackgroundSchedulerTrace.Event("SYNC_CHECKPOINT", "key=" + _key + " status=Paused reason=" + reason);
    }

    /// <summary>
    /// Returned by Begin; Stages holds each stage's status as read at that moment and does not
    /// follow later SetStage calls.
    /// </summary>
    public sealed record Snapshot(string RunId, string Status,
        IReadOnlyDictionary<string, string> Stages, bool ExistingRun)
    {
        /// <summary>
        /// A stage missing from the map counts as not completed, and only the exact text Completed
        /// matches.
        /// </summary>
        public bool Completed(string stage) =>
            Stages.TryGetValue(stage, out string? value) && value == "Completed";
    }
}
