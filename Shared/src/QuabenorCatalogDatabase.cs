/*
 * Keeps the application's single SQLite catalogue file. EnsureCreated builds or upgrades its
 * schema once per process under a lock, and backs up an older non-empty file before doing so. It
 * then runs one-time data backfills bracketed by a per-process marker file, which
 * HasInterruptedMigration later inspects. OpenConnection goes through EnsureCreated and
 * ConfigureConnection, so its connections share the same WAL, timeout and foreign-key settings.
 * EnsureMediaId and MoveMediaId maintain media_entities, which ties a stable Media ID to one full
 * file path, and work inside the caller's transaction; helpers upsert catalog_state keys and
 * Checkpoint folds the WAL back into the main file.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace FusePlayer.Services;

/// <summary>SQLite-backed catalogue, metadata and library index.</summary>
public static class QuabenorCatalogDatabase
{
    /// <summary>
    /// Computed once, when the class is first used, from StorageRootService.MetadataRoot; every
    /// connection, backup name and marker name below is derived from it.
    /// </summary>
    public static string DatabasePath { get; } = Path.Combine(StorageRootService.MetadataRoot, "quabenor-catalog.db");
    /// <summary>
    /// Set by EnsureCreated to the file it last wrote before upgrading an older schema; stays null
    /// when no backup was taken in this process.
    /// </summary>
    public static string? LastSchemaBackupPath { get; private set; }
    /// <summary>
    /// Base name for migration markers; the writing process appends its own ID, e.g.
    /// quabenor-catalog.db.migration-pending.4120, and stores "pid|startTicks" in it.
    /// </summary>
    public static string MigrationMarkerPath => DatabasePath + ".migration-pending";
    /// <summary>
    /// Returns true when any marker exists that is not owned by a still-running process. A process
    /// counts as owner only if its ID still resolves and its UTC start time in ticks equals the
    /// stored value, which rules out a recycled process ID. Unreadable or malformed markers, a
    /// vanished process (GetProcessById throws) and a start-time mismatch all fall through to true;
    /// false means no marker at all, or only live owners.
    /// </summary>
    public static bool HasInterruptedMigration()
    {
        string directory=Path.GetDirectoryName(MigrationMarkerPath)!;
        if(!Directory.Exists(directory))return false;
        try
        {
            // The wildcard matches both the suffixed per-process markers and a bare marker with no
            // suffix.
            foreach(string marker in Directory.EnumerateFiles(directory,
                Path.GetFileName(MigrationMarkerPath)+"*"))
            {
                try
                {
                    string[]value=File.ReadAllText(marker).Split('|');
                    // Only a parsable two-part marker whose process is alive with the same start
                    // time is skipped as a migration still in progress.
                    if(value.Length==2&&int.TryParse(value[0],out int pid)&&
                        long.TryParse(value[1],out long started))
                    using(Process p=Process.GetProcessById(pid))
                        if(p.StartTime.ToUniversalTime().Ticks==started)continue;
                }
                catch(Exception ex) when(ex is IOException or UnauthorizedAccessException
                    or ArgumentException or InvalidOperationException
                    or System.ComponentModel.Win32Exception)
                {
                }
                // Reached for a dead owner, a reused PID, or a marker that could not be read or
                // parsed.
                return true;
            }
            return false;
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException)
        {
            // If the directory cannot be listed, an interrupted migration is assumed rather than
            // reporting a clean state.
            return true;
        }
    }
    /// <summary>
    /// When true, EnsureCreated still applies the schema but writes no marker and skips both
    /// backfills; it is read on every pass through initialization, including
    /// RefreshSchemaAfterRestore.
    /// </summary>
    public static bool SkipDataBackfillForRecovery{get;set;}

    /// <summary>
    /// Serializes schema setup within this process; separate processes are serialized by BEGIN
    /// IMMEDIATE in EnsureCreated.
    /// </summary>
    private static readonly object InitializationGate = new();
    /// <summary>
    /// Set only after the schema commit and the backfills both succeed, so a failure leaves it
    /// false and the next EnsureCreated call retries everything.
    /// </summary>
    private static bool _initialized;
    private const int StartupSchemaVersion=2;

    public static SqliteConnection OpenConnection()=>OpenConnection(false);
    public static SqliteConnection OpenConnection(bool isolatedCache)
    {
        EnsureCreated();
        var connection=new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource=DatabasePath,Mode=SqliteOpenMode.ReadWriteCreate,
            Cache=isolatedCache?SqliteCacheMode.Private:SqliteCacheMode.Shared,
            Pooling=true,DefaultTimeout=30
        }.ToString());
        connection.Open();ConfigureConnection(connection);return connection;
    }

    /// <summary>Resolve requested movie version paths to the path of their work's canonical
    /// version, when that canonical file carries matched metadata.</summary>
    public static IReadOnlyDictionary<string,string> LoadMovieCanonicalPaths(
        IEnumerable<string> requestedPaths)
    {
        // Deduplicates the input case-insensitively; an empty request returns an empty map without
        // opening the database.
        var requested=requestedPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if(requested.Count==0)
            return new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        using var connection=OpenConnection();using var command=connection.CreateCommand();
        // Pairs each non-canonical version file with its work's canonical file, keeping only works
        // whose canonical file has metadata with tmdb_id above zero; the canonical version itself
        // is excluded. The query reads every such pair and the request is applied in memory.
        // Example: work W has canonical B (tmdb_id 603) and another version A, so a request for A
        // yields A→B, while a request for B yields nothing.
        command.CommandText=@"SELECT physical.file_path,canonical.file_path
FROM movie_versions version
JOIN movie_works work ON work.work_id=version.work_id
JOIN media_entities physical
  ON physical.media_id=version.version_id
JOIN media_entities canonical
  ON canonical.media_id=work.canonical_media_id
JOIN media_metadata common
  ON common.file_path=canonical.file_path AND common.tmdb_id>0
WHERE version.version_id<>work.canonical_media_id;";
        using var reader=command.ExecuteReader();
        var result=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        while(reader.Read())
        {
            string path=reader.GetString(0);
            // Paths not requested are skipped; a physical path read twice keeps the last canonical
            // path.
            if(requested.Contains(path))result[path]=reader.GetString(1);
        }
        return result;
    }

    /// <summary>Forget the initialization state after a restore and validate the
    /// schema again through the normal startup path.</summary>
    public static void RefreshSchemaAfterRestore()
    {
        // Clearing the flag under the gate forces the next call past the fast path, so the
        // restored file gets the version check, any backup, the schema script and the backfills.
        lock(InitializationGate)_initialized=false;
        EnsureCreated();
    }

    public static void EnsureCreated()
    {
        // Fast path without the lock; the file-existence check makes a deleted database rebuild
        // instead of being treated as ready.
        if(_initialized && File.Exists(DatabasePath)) return;
        lock(InitializationGate)
        {
            // Rechecked under the lock so only one thread initializes when several arrive
            // together.
            if(_initialized && File.Exists(DatabasePath)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
            // A direct connection is used here because OpenConnection would call back into
            // EnsureCreated.
            using var connection=new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource=DatabasePath,Mode=SqliteOpenMode.ReadWriteCreate,
                Cache=SqliteCacheMode.Shared,Pooling=true,DefaultTimeout=30
            }.ToString());
            connection.Open();ConfigureConnection(connection);
            int startupVersion;
            using(var read=connection.CreateCommand()){read.CommandText="PRAGMA user_version";
                // A brand-new file reports 0, so it takes the same upgrade path as an old one.
                startupVersion=Convert.ToInt32(read.ExecuteScalar());
                if(startupVersion>StartupSchemaVersion)
                    throw new InvalidDataException(
                        "Ce catalogue utilise un schéma plus récent. Aucune rétrogradation automatique n’a été effectuée.");}
            // Only a non-empty file below the current version is backed up; the name joins UTC
            // time to the millisecond with the process ID so backups from different moments or
            // processes get distinct names.
            if(startupVersion<StartupSchemaVersion&&new FileInfo(DatabasePath).Length>0)
            {
                string backup=DatabasePath+".before-schema-"+DateTime.UtcNow
                    .ToString("yyyyMMddHHmmssfff")+"-"+Environment.ProcessId+".bak";
                using var destination=new SqliteConnection(new SqliteConnectionStringBuilder
                {
                    DataSource=backup,Mode=SqliteOpenMode.ReadWriteCreate,Pooling=false
                }.ToString());
                destination.Open();
                // SQLite's online backup copies a consistent image even though the source is open
                // in WAL mode.
                connection.BackupDatabase(destination);
                LastSchemaBackupPath=backup;
                Trace.WriteLine($"STARTUP_SCHEMA_BACKUP path={backup} from={startupVersion} to={StartupSchemaVersion}");
            }
            // Takes the write lock before any DDL, so another process upgrading the same file
            // waits, up to the busy timeout, rather than interleaving. BEGIN is raw SQL, so the
            // commands below need no Transaction object.
            StartupSchemaCommand(connection,"BEGIN IMMEDIATE");
            try{using var command=connection.CreateCommand();
            // Each statement is guarded by IF NOT EXISTS or IF EXISTS, so the script runs on every
            // initialization and only adds what is missing. It never alters existing tables, which
            // is why later columns are handled by EnsureColumn below.
            command.CommandText=@"
CREATE TABLE IF NOT EXISTS catalog_state (
    key TEXT PRIMARY KEY,
    value TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS media_metadata (
    file_path TEXT PRIMARY KEY COLLATE NOCASE,
    display_title TEXT NOT NULL DEFAULT '',
    sort_title TEXT NOT NULL DEFAULT '',
    release_year TEXT NOT NULL DEFAULT '',
    media_type TEXT NOT NULL DEFAULT '',
    tmdb_id INTEGER NOT NULL DEFAULT 0,
    series_tmdb_id INTEGER,
    season_number INTEGER,
    episode_number INTEGER,
    poster_path TEXT,
    backdrop_path TEXT,
    file_write_ticks INTEGER NOT NULL DEFAULT 0,
    matched_ticks INTEGER NOT NULL DEFAULT 0,
    summary_payload TEXT NOT NULL DEFAULT '',
    payload TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS media_entities (
    media_id TEXT PRIMARY KEY,
    file_path TEXT NOT NULL UNIQUE COLLATE NOCASE
);

CREATE TABLE IF NOT EXISTS rename_displaced_media (
    archive_id TEXT PRIMARY KEY, operation_id TEXT NOT NULL,
    original_path TEXT NOT NULL COLLATE NOCASE, archive_path TEXT NOT NULL UNIQUE COLLATE NOCASE,
    media_id TEXT, had_metadata INTEGER NOT NULL, created_ticks INTEGER NOT NULL,
    restored_ticks INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_rename_displaced_operation ON rename_displaced_media(operation_id,restored_ticks);
CREATE INDEX IF NOT EXISTS ix_rename_displaced_path ON rename_displaced_media(original_path,restored_ticks);

CREATE TABLE IF NOT EXISTS media_user_state (
    media_id TEXT PRIMARY KEY,
    watchlist INTEGER NOT NULL DEFAULT 0,
    hidden INTEGER NOT NULL DEFAULT 0,
    updated_ticks INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY(media_id) REFERENCES media_entities(media_id)
        ON DELETE CASCADE
);
-- Retire the unused legacy index. Existing tables may retain
-- the inert defaulted column; no table rebuild/user-data loss.
DROP INDEX IF EXISTS ix_media_user_state_favorite;
CREATE INDEX IF NOT EXISTS ix_media_user_state_watchlist
    ON media_user_state(watchlist) WHERE watchlist = 1;
CREATE INDEX IF NOT EXISTS ix_media_user_state_hidden
    ON media_user_state(hidden) WHERE hidden = 1;

CREATE TABLE IF NOT EXISTS duplicate_decisions (
    group_key TEXT PRIMARY KEY,
    signature TEXT NOT NULL,
    decision TEXT NOT NULL,
    updated_ticks INTEGER NOT NULL
);

-- A work is distinct from every physical file. Existing Fuse
-- Media IDs remain the stable IDs of their file versions.
CREATE TABLE IF NOT EXISTS movie_works (
    work_id TEXT PRIMARY KEY,
    canonical_media_id TEXT NOT NULL,
    default_version_id TEXT NOT NULL,
    last_version_id TEXT NOT NULL DEFAULT '',
    updated_ticks INTEGER NOT NULL
);
CREATE TABLE IF NOT EXISTS movie_versions (
    version_id TEXT PRIMARY KEY,
    work_id TEXT NOT NULL,
    label TEXT NOT NULL DEFAULT '',
    edition TEXT NOT NULL DEFAULT '',
    file_size INTEGER NOT NULL DEFAULT -1,
    duration_ms INTEGER NOT NULL DEFAULT 0,
    technical_json TEXT NOT NULL DEFAULT '{}',
    ordinal INTEGER NOT NULL DEFAULT 0,
    updated_ticks INTEGER NOT NULL,
    FOREIGN KEY(version_id) REFERENCES media_entities(media_id)
        ON DELETE CASCADE,
    FOREIGN KEY(work_id) REFERENCES movie_works(work_id)
        ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS ix_movie_versions_work
    ON movie_versions(work_id, ordinal);

CREATE TABLE IF NOT EXISTS rename_templates (
    template_id TEXT PRIMARY KEY,
    name TEXT NOT NULL COLLATE NOCASE UNIQUE,
    pattern TEXT NOT NULL,
    updated_ticks INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS media_progress (
    entity_key TEXT PRIMARY KEY,
    media_id TEXT,
    location TEXT NOT NULL COLLATE NOCASE,
    position_ms INTEGER NOT NULL DEFAULT 0,
    duration_ms INTEGER NOT NULL DEFAULT 0,
    is_watched INTEGER NOT NULL DEFAULT 0,
    updated_ticks INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_media_progress_media_id
    ON media_progress(media_id);

-- Immutable measured playback intervals, not inferred from Vu.
-- No cascading FK: deleting a catalogue entry must not erase
-- real viewing history. Derived tables can always be rebuilt.
CREATE TABLE IF NOT EXISTS watch_intervals (
    interval_id TEXT PRIMARY KEY,
    session_id TEXT NOT NULL,
    group_id TEXT NOT NULL,
    media_id TEXT NOT NULL,
    started_ticks INTEGER NOT NULL,
    ended_ticks INTEGER NOT NULL,
    local_day TEXT NOT NULL,
    played_ms INTEGER NOT NULL CHECK(played_ms >= 0),
    from_ms INTEGER NOT NULL,
    to_ms INTEGER NOT NULL,
    duration_ms INTEGER NOT NULL,
    reached_watched INTEGER NOT NULL DEFAULT 0,
    maximum_position_ms INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_watch_intervals_media
    ON watch_intervals(media_id, started_ticks, interval_id);
CREATE INDEX IF NOT EXISTS ix_watch_intervals_date
    ON watch_intervals(local_day, session_id);
CREATE INDEX IF NOT EXISTS ix_watch_intervals_started
    ON watch_intervals(started_ticks, interval_id);
CREATE TABLE IF NOT EXISTS watch_daily (
    local_day TEXT NOT NULL, media_id TEXT NOT NULL,
    played_ms INTEGER NOT NULL,
    PRIMARY KEY(local_day, media_id)
);
CREATE TABLE IF NOT EXISTS watch_groups (
    group_id TEXT NOT NULL, local_day TEXT NOT NULL,
    played_ms INTEGER NOT NULL,
    PRIMARY KEY(group_id, local_day)
);
CREATE INDEX IF NOT EXISTS ix_watch_groups_date
    ON watch_groups(local_day, group_id);
CREATE TABLE IF NOT EXISTS watch_viewings (
    viewing_id TEXT PRIMARY KEY, media_id TEXT NOT NULL,
    local_day TEXT NOT NULL, completed_ticks INTEGER NOT NULL,
    ordinal INTEGER NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_watch_viewings_date
    ON watch_viewings(local_day, media_id);
CREATE TABLE IF NOT EXISTS watch_coverage (
    media_id TEXT PRIMARY KEY, ranges_json TEXT NOT NULL,
    completed_count INTEGER NOT NULL
);
CREATE TABLE IF NOT EXISTS watch_media_aliases (
    old_media_id TEXT PRIMARY KEY, media_id TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS custom_playlists (
    playlist_id TEXT PRIMARY KEY,
    ordinal INTEGER NOT NULL DEFAULT 0,
    payload TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS playlist_media (
    playlist_id TEXT NOT NULL,
    ordinal INTEGER NOT NULL,
    media_id TEXT,
    location TEXT NOT NULL COLLATE NOCASE,
    added_ticks INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY(playlist_id, ordinal),
    FOREIGN KEY(playlist_id) REFERENCES custom_playlists(playlist_id)
        ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS ix_playlist_media_media_id
    ON playlist_media(media_id);

CREATE INDEX IF NOT EXISTS ix_media_metadata_title
    ON media_metadata(sort_title, display_title, file_path);
CREATE INDEX IF NOT EXISTS ix_media_metadata_tmdb
    ON media_metadata(media_type, tmdb_id);
CREATE INDEX IF NOT EXISTS ix_media_metadata_series
    ON media_metadata(series_tmdb_id, season_number, episode_number);

CREATE TABLE IF NOT EXISTS media_cast (
    file_path TEXT NOT NULL COLLATE NOCASE,
    person_id INTEGER NOT NULL,
    billing_order INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY(file_path, person_id),
    FOREIGN KEY(file_path) REFERENCES media_metadata(file_path)
        ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS ix_media_cast_person
    ON media_cast(person_id, billing_order, file_path);

CREATE TABLE IF NOT EXISTS person_metadata (
    person_id INTEGER NOT NULL,
    language TEXT NOT NULL,
    payload TEXT NOT NULL,
    updated_ticks INTEGER NOT NULL,
    PRIMARY KEY(person_id, language)
);

-- Source evidence also survives when no person sheet exists.
-- Portrait/Profile availability is language-independent.
CREATE TABLE IF NOT EXISTS person_source_data (
    person_id INTEGER NOT NULL,
    field TEXT NOT NULL,
    language TEXT NOT NULL,
    payload TEXT NOT NULL,
    verified_ticks INTEGER NOT NULL,
    PRIMARY KEY(person_id, field, language)
);

CREATE TABLE IF NOT EXISTS cache_removed_artwork (
    image_path TEXT PRIMARY KEY COLLATE NOCASE,
    removed_ticks INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS library_indexes (
    library_key TEXT PRIMARY KEY,
    source_signature TEXT NOT NULL DEFAULT '',
    updated_ticks INTEGER NOT NULL DEFAULT 0,
    files_json TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS library_files (
    library_key TEXT NOT NULL,
    ordinal INTEGER NOT NULL,
    file_path TEXT NOT NULL COLLATE NOCASE,
    PRIMARY KEY(library_key, file_path)
);
CREATE INDEX IF NOT EXISTS ix_library_files_order
    ON library_files(library_key, ordinal);

CREATE TABLE IF NOT EXISTS catalogue_removed_files (
    file_path TEXT PRIMARY KEY COLLATE NOCASE,
    media_id TEXT NOT NULL,
    confirmed_ticks INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS media_file_fingerprints (
    media_id TEXT PRIMARY KEY,
    size INTEGER NOT NULL,
    created_ticks INTEGER NOT NULL,
    write_ticks INTEGER NOT NULL,
    physical_id TEXT NOT NULL DEFAULT '',
    sample_hash TEXT NOT NULL DEFAULT '',
    version INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS ix_media_file_fingerprints_size ON media_file_fingerprints(size);

CREATE TABLE IF NOT EXISTS library_recent_baseline (
    library_key TEXT NOT NULL,
    ordinal INTEGER NOT NULL,
    file_path TEXT NOT NULL COLLATE NOCASE,
    media_id TEXT NOT NULL DEFAULT '',
    file_length INTEGER NOT NULL DEFAULT -1,
    creation_ticks INTEGER NOT NULL DEFAULT 0,
    added_ticks INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY(library_key, file_path)
);
CREATE INDEX IF NOT EXISTS ix_library_recent_baseline_order
    ON library_recent_baseline(library_key, ordinal);

CREATE TABLE IF NOT EXISTS catalog_changes (
    revision INTEGER PRIMARY KEY AUTOINCREMENT,
    scope_key TEXT NOT NULL DEFAULT '',
    entity_key TEXT NOT NULL DEFAULT '',
    change_kind TEXT NOT NULL,
    changed_ticks INTEGER NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_catalog_changes_scope
    ON catalog_changes(scope_key, revision);

CREATE TABLE IF NOT EXISTS operation_journal (
    operation_id TEXT PRIMARY KEY,
    operation_type TEXT NOT NULL,
    description TEXT NOT NULL,
    entity_id TEXT NOT NULL DEFAULT '',
    before_json TEXT NOT NULL DEFAULT '',
    after_json TEXT NOT NULL DEFAULT '',
    resources_json TEXT NOT NULL DEFAULT '',
    backup_id TEXT NOT NULL DEFAULT '',
    state TEXT NOT NULL,
    undoable INTEGER NOT NULL DEFAULT 0,
    created_ticks INTEGER NOT NULL,
    updated_ticks INTEGER NOT NULL,
    error TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS ix_operation_journal_recent
    ON operation_journal(created_ticks DESC);
CREATE INDEX IF NOT EXISTS ix_operation_journal_recovery
    ON operation_journal(state, created_ticks);

CREATE VIEW IF NOT EXISTS library_card_catalog AS
SELECT lf.library_key,
       lf.ordinal,
       lf.file_path,
       COALESCE(NULLIF(mm.display_title, ''), lf.file_path)
           AS display_title,
       COALESCE(NULLIF(mm.sort_title, ''),
                NULLIF(mm.display_title, ''), lf.file_path)
           AS sort_title,
       COALESCE(mm.release_year, '') AS release_year,
       COALESCE(mm.media_type, '') AS media_type,
       mm.tmdb_id,
       mm.series_tmdb_id,
       mm.season_number,
       mm.episode_number,
       mm.poster_path,
       mm.file_write_ticks,
       mm.matched_ticks
FROM library_files AS lf
LEFT JOIN media_metadata AS mm
       ON mm.file_path = lf.file_path;";
            command.ExecuteNonQuery();
            // Adds columns that tables created by an older schema lack, inside the same
            // transaction so a failure rolls them back with the rest.
            EnsureColumn(connection,"media_metadata","summary_payload","TEXT NOT NULL DEFAULT ''");
            EnsureColumn(connection,"watch_intervals","maximum_position_ms","INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(connection,"library_recent_baseline","file_length","INTEGER NOT NULL DEFAULT -1");
            EnsureColumn(connection,"library_recent_baseline","creation_ticks","INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(connection,"library_recent_baseline","added_ticks","INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(connection,"library_recent_baseline","media_id","TEXT NOT NULL DEFAULT ''");
            // Created only after EnsureColumn guarantees the media_id column, since on an older
            // library_recent_baseline this index would fail inside the main script.
            using(var index=connection.CreateCommand())
            {
                index.CommandText=@"CREATE INDEX IF NOT EXISTS ix_library_recent_baseline_media_id
ON library_recent_baseline(media_id);";
                index.ExecuteNonQuery();
            }
            // Written inside the transaction, so the version never claims an upgrade that was
            // rolled back.
            StartupSchemaCommand(connection, $"PRAGMA user_version = {StartupSchemaVersion}");
            StartupSchemaCommand(connection,"COMMIT");
            }catch(Exception ex){try{StartupSchemaCommand(connection,"ROLLBACK");}
                catch(Exception rollback){throw new AggregateException("Migration et rollback du schéma en échec. La sauvegarde précédente est conservée.",ex,rollback);}
                // After a successful rollback the original migration error is rethrown unchanged;
                // if the rollback itself fails, both errors are wrapped together. Either way
                // _initialized stays false and any backup file remains.
                throw;}
            // Backfills run after the schema commit, each in its own transaction, bracketed by a
            // per-process marker. If a backfill throws, the marker is left behind and
            // HasInterruptedMigration reports it once this process is gone.
            if(!SkipDataBackfillForRecovery)
            {
                using var current=Process.GetCurrentProcess();
                string marker=MigrationMarkerPath+"."+current.Id;
                // The start time in UTC ticks lets HasInterruptedMigration tell this process apart
                // from a later one reusing the same ID.
                File.WriteAllText(marker,$"{current.Id}|{current.StartTime.ToUniversalTime().Ticks}");
                // Order matters: persistent IDs are filled into library_recent_baseline first so
                // BackfillMediaEntities adopts them rather than generating new ones.
                BackfillPersistentMediaIds(connection);
                BackfillMediaEntities(connection);
                File.Delete(marker);
            }
            _initialized=true; }
    }
    /// <summary>
    /// Runs one statement with no Transaction object, as the manually opened BEGIN IMMEDIATE block
    /// in EnsureCreated requires.
    /// </summary>
    private static void StartupSchemaCommand(SqliteConnection connection,string sql)
    {
        using var command=connection.CreateCommand();
        command.CommandText=sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Gives each distinct baseline path that still has an empty media_id a fresh 32-character
    /// GUID, applied to all its rows across libraries. Because file_path is COLLATE NOCASE, both
    /// DISTINCT and the WHERE match fold case, so C:\A.mkv and c:\a.mkv share one ID. Runs on every
    /// initialization but does nothing once no empty IDs remain.
    /// </summary>
    private static void BackfillPersistentMediaIds(SqliteConnection connection)
    {
        using var select=connection.CreateCommand();
        select.CommandText=@"SELECT DISTINCT file_path
FROM library_recent_baseline
WHERE file_path <> '' AND media_id = '';";
        using var reader=select.ExecuteReader();
        var paths=new List<string>();
        while(reader.Read())paths.Add(reader.GetString(0));
        // The reader is closed before writes run on the same connection.
        reader.Close();
        if(paths.Count==0)return;
        // All updates commit together, so a failure leaves no path half-assigned.
        using var transaction=connection.BeginTransaction();
        using var command=connection.CreateCommand();
        command.Transaction=transaction;
        command.CommandText=@"UPDATE library_recent_baseline
SET media_id = $mediaId
WHERE file_path = $path AND media_id = '';";
        var id=command.Parameters.Add("$mediaId",SqliteType.Text);
        var path=command.Parameters.Add("$path",SqliteType.Text);
        foreach(string item in paths)
        {
            id.Value=Guid.NewGuid().ToString("N");
            path.Value=item;
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// One-time pass guarded by the media_entities_backfilled key. The flag is written in the same
    /// transaction, so an interruption before commit makes the pass run again at the next start.
    /// </summary>
    private static void BackfillMediaEntities(SqliteConnection connection)
    {
        if(ReadState(connection,"media_entities_backfilled")=="1")return;
        using var transaction=connection.BeginTransaction();
        using var command=connection.CreateCommand();
        command.Transaction=transaction;
        // Order sets precedence under INSERT OR IGNORE: baseline paths that already carry an ID
        // keep it, with MIN choosing one when rows disagree. Metadata paths come next with random
        // 32-hex IDs, lowercase like Guid "N", and remaining baseline paths last. A path already
        // present, or an ID already used, is left unchanged.
        command.CommandText=@"INSERT OR IGNORE INTO media_entities(media_id, file_path)
SELECT MIN(media_id), file_path
FROM library_recent_baseline
WHERE file_path <> '' AND media_id <> ''
GROUP BY file_path;

INSERT OR IGNORE INTO media_entities(media_id, file_path)
SELECT lower(hex(randomblob(16))), file_path
FROM media_metadata WHERE file_path <> '';

INSERT OR IGNORE INTO media_entities(media_id, file_path)
SELECT lower(hex(randomblob(16))), file_path
FROM library_recent_baseline
WHERE file_path <> ''
GROUP BY file_path;";
        command.ExecuteNonQuery();
        using var repair=connection.CreateCommand();
        repair.Transaction=transaction;
        // Copies media_id from media_entities into every baseline row whose path is present there,
        // so both tables agree even where baseline rows held differing IDs for one path.
        repair.CommandText=@"UPDATE library_recent_baseline
SET media_id = (SELECT media_id FROM media_entities
                WHERE media_entities.file_path =
                      library_recent_baseline.file_path)
WHERE file_path <> '' AND EXISTS
    (SELECT 1 FROM media_entities
     WHERE media_entities.file_path =
           library_recent_baseline.file_path);";
        repair.ExecuteNonQuery();
        WriteState(connection,transaction,"media_entities_backfilled","1");
        transaction.Commit();
    }

    /// <summary>
    /// Returns the stable Media ID for the path already recorded in the shared
    /// catalogue. When a previously unseen file is supplied, the caller's stable
    /// startup key may establish its identity; otherwise a fresh ID is assigned.
    /// </summary>
    public static string EnsureMediaId(SqliteConnection connection,
        SqliteTransaction transaction,string filePath,string? preferredId=null)
    {
        // Paths are stored in full form; lookups also fold case through the column's NOCASE
        // collation.
        string full=Path.GetFullPath(filePath);
        using(var existing=connection.CreateCommand())
        {
            existing.Transaction=transaction;
            existing.CommandText="SELECT media_id FROM media_entities WHERE file_path = $path;";
            existing.Parameters.AddWithValue("$path",full);
            // A path already registered keeps its ID, and preferredId is ignored.
            if(existing.ExecuteScalar() is string known)return known;
        }
        // A preferredId owned by another path counts as a move only when that old path is gone
        // from disk and the new one exists. Example: ID abc on D:\old.mkv, the file now only at
        // D:\new.mkv, so the row moves and abc is returned. If D:\old.mkv still exists, the insert
        // below is ignored for the duplicate ID and a fresh one is issued.
        if(!string.IsNullOrWhiteSpace(preferredId))
        {
            using var owner=connection.CreateCommand();
            owner.Transaction=transaction;
            owner.CommandText="SELECT file_path FROM media_entities WHERE media_id = $id;";
            owner.Parameters.AddWithValue("$id",preferredId);
            if(owner.ExecuteScalar() is string previous
                && !string.Equals(previous,full,StringComparison.OrdinalIgnoreCase)
                && !File.Exists(previous) && File.Exists(full))
            {
                MoveMediaId(connection,transaction,previous,full);
                return preferredId;
            }
        }
        // A blank or whitespace preferredId counts as absent.
        string chosen=string.IsNullOrWhiteSpace(preferredId)
            ? Guid.NewGuid().ToString("N")
            : preferredId;
        using var insert=connection.CreateCommand();
        insert.Transaction=transaction;
        insert.CommandText=@"INSERT OR IGNORE INTO media_entities(media_id, file_path)
VALUES($id, $path);";
        insert.Parameters.AddWithValue("$path",full);
        var id=insert.Parameters.Add("$id",SqliteType.Text);
        id.Value=chosen;
        // One row inserted means the chosen ID was free. Zero means it already belonged to another
        // path, so a fresh GUID is inserted once more and that value is returned.
        if(insert.ExecuteNonQuery()==1)return chosen;
        id.Value=Guid.NewGuid().ToString("N");
        insert.ExecuteNonQuery();
        return (string)id.Value;
    }

    /// <summary>
    /// Re-points the media_entities row of oldPath to newPath, keeping its ID. Equal paths,
    /// ignoring case, or an unregistered oldPath make it a no-op. If newPath already has a
    /// different ID, that ID becomes an alias of the moving one and its watch intervals are
    /// reassigned before its row is dropped. Runs in the caller's transaction so the steps apply
    /// together.
    /// </summary>
    public static void MoveMediaId(SqliteConnection connection,
        SqliteTransaction transaction,string oldPath,string newPath)
    {
        string oldFull=Path.GetFullPath(oldPath),newFull=Path.GetFullPath(newPath);
        if(string.Equals(oldFull,newFull,StringComparison.OrdinalIgnoreCase))return;
        using var source=connection.CreateCommand();
        source.Transaction=transaction;
        source.CommandText="SELECT media_id FROM media_entities WHERE file_path = $old;";
        source.Parameters.AddWithValue("$old",oldFull);
        if(source.ExecuteScalar() is not string sourceId)return;
        using(var alias=connection.CreateCommand())
        {
            alias.Transaction=transaction;
            // Each statement acts only when newPath holds a different ID. It upserts that ID as an
            // alias of the source, reassigns its intervals, and sets watch_aggregate_version to
            // '0' and watch_history_epoch to the current UTC ticks. Otherwise none of these rows
            // change.
            alias.CommandText=@"INSERT INTO watch_media_aliases(old_media_id,media_id)
SELECT media_id,$source FROM media_entities
WHERE file_path=$new AND media_id<>$source
ON CONFLICT(old_media_id) DO UPDATE SET media_id=excluded.media_id;
UPDATE watch_intervals SET media_id=$source
WHERE media_id IN (SELECT media_id FROM media_entities
    WHERE file_path=$new AND media_id<>$source);
INSERT INTO catalog_state(key,value)
SELECT 'watch_aggregate_version','0' WHERE EXISTS
    (SELECT 1 FROM media_entities WHERE file_path=$new AND media_id<>$source)
ON CONFLICT(key) DO UPDATE SET value='0';
INSERT INTO catalog_state(key,value)
SELECT 'watch_history_epoch',$epoch WHERE EXISTS
    (SELECT 1 FROM media_entities WHERE file_path=$new AND media_id<>$source)
ON CONFLICT(key) DO UPDATE SET value=excluded.value;";
            alias.Parameters.AddWithValue("$source",sourceId);
            alias.Parameters.AddWithValue("$new",newFull);
            alias.Parameters.AddWithValue("$epoch",DateTime.UtcNow.Ticks.ToString());
            alias.ExecuteNonQuery();
        }
        using(var replacement=connection.CreateCommand())
        {
            replacement.Transaction=transaction;
            // The displaced row must go before the update because file_path is UNIQUE. With
            // foreign keys on, as ConfigureConnection sets, this cascades to that ID's
            // media_user_state and movie_versions rows.
            replacement.CommandText="DELETE FROM media_entities WHERE file_path = $new;";
            replacement.Parameters.AddWithValue("$new",newFull);
            replacement.ExecuteNonQuery();
        }
        using var move=connection.CreateCommand();
        move.Transaction=transaction;
        move.CommandText=@"UPDATE media_entities SET file_path = $new
WHERE file_path = $old;";
        move.Parameters.AddWithValue("$old",oldFull);
        move.Parameters.AddWithValue("$new",newFull);
        move.ExecuteNonQuery();
    }
    private static void EnsureColumn(SqliteConnection connection,string table,
        string column,string definition)
    {
        using var select=connection.CreateCommand();
        select.CommandText="PRAGMA table_info("+table+");";
        using var reader=select.ExecuteReader();
        while(reader.Read())
            if(string.Equals(reader.GetString(1),column,StringComparison.OrdinalIgnoreCase))return;
        // Closes the reader before ALTER runs on the same connection.
        reader.Close();
        using var alter=connection.CreateCommand();
        alter.CommandText=$"ALTER TABLE {table} ADD COLUMN {column} {definition};";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// WAL mode is stored in the file; the other settings are per connection. cache_size -262144
    /// means 262144 KiB (256 MiB), mmap_size 536870912 bytes is 512 MiB, and busy_timeout waits up
    /// to 30 s for locks. foreign_keys must be on for the ON DELETE CASCADE clauses to fire.
    /// </summary>
    public static void ConfigureConnection(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = @"PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;
PRAGMA temp_store=MEMORY;
PRAGMA cache_size=-262144;
PRAGMA mmap_size=536870912;
PRAGMA busy_timeout=30000;
PRAGMA foreign_keys=ON;";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns 0 when the metadata_revision key is missing or not a number.
    /// </summary>
    public static long ReadRevision(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText="SELECT value FROM catalog_state WHERE key = 'metadata_revision';";
        return long.TryParse(command.ExecuteScalar()?.ToString(),out var value)?value:0;
    }

    /// <summary>
    /// Upsert: the first call stores '1', and later calls add one to the stored text, e.g. '41'
    /// becomes '42'. Runs in the caller's transaction so the bump commits with the change it marks.
    /// </summary>
    public static void IncrementRevision(SqliteConnection connection,
        SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction=transaction;
        command.CommandText=@"INSERT INTO catalog_state(key, value)
VALUES('metadata_revision', '1')
ON CONFLICT(key) DO UPDATE SET value =
    CAST(CAST(value AS INTEGER) + 1 AS TEXT);";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null when the key is absent. It sets no Transaction, so BackfillMediaEntities calls
    /// it before opening its own.
    /// </summary>
    public static string? ReadState(SqliteConnection connection,string key)
    {
        using var command=connection.CreateCommand();
        command.CommandText="SELECT value FROM catalog_state WHERE key = $key;";
        command.Parameters.AddWithValue("$key",key);
        return command.ExecuteScalar()?.ToString();
    }

    /// <summary>
    /// Inserts or overwrites one catalog_state key inside the caller's transaction.
    /// </summary>
    public static void WriteState(SqliteConnection connection,
        SqliteTransaction transaction,string key,string value)
    {
        using var command=connection.CreateCommand();
        command.Transaction=transaction;
        command.CommandText=@"INSERT INTO catalog_state(key, value) VALUES($key, $value)
ON CONFLICT(key) DO UPDATE SET value = excluded.value;";
        command.Parameters.AddWithValue("$key",key);
        command.Parameters.AddWithValue("$value",value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Clears all pools first so idle pooled connections close, then opens a private, unpooled
    /// connection without going through EnsureCreated. It runs wal_checkpoint(TRUNCATE), which
    /// copies the WAL into the main file and truncates the WAL to zero bytes. A SqliteException,
    /// such as a busy database, is swallowed, so a checkpoint that cannot run is simply skipped.
    /// </summary>
    public static void Checkpoint()
    {
        try
        {
            SqliteConnection.ClearAllPools();
            using var connection=new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource=DatabasePath,Mode=SqliteOpenMode.ReadWriteCreate,
                Cache=SqliteCacheMode.Private,Pooling=false,DefaultTimeout=30
            }.ToString());
            connection.Open();
            using var command=connection.CreateCommand();
            command.CommandText="PRAGMA busy_timeout=30000; PRAGMA wal_checkpoint(TRUNCATE);";
            command.ExecuteNonQuery();
        }
        catch(SqliteException){}
    }
}
