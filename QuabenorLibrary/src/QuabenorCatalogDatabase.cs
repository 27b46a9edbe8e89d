using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

// Local SQLite catalogue holding media metadata, playback history and
// rename state for the whole application.
public static class QuabenorCatalogDatabase
{
    /// <summary>
    /// Serializes schema setup among threads of this process only. Other processes are kept apart
    /// by the BEGIN IMMEDIATE write lock taken inside EnsureCreated.
    /// </summary>
    private static readonly object InitializationGate = new();
    /// <summary>
    /// Set only after the schema commit and any backfill succeed. RefreshSchemaAfterRestore clears
    /// it, and a failed setup leaves it false so the next EnsureCreated retries everything.
    /// </summary>
    private static bool _initialized;
    private const int StartupSchemaVersion = 2;

    /// <summary>
    /// Computed once at type initialization. The backup name, the migration marker prefix and every
    /// connection string here derive from this path.
    /// </summary>
    public static string DatabasePath { get; } = Path.Combine(
        StorageRootService.MetadataRoot,
        "quabenor-catalog.db");

    // Prefix of the per-process markers written before the startup
    // data backfill and removed once it completes.
    public static string MigrationMarkerPath =>
        DatabasePath + ".migration-pending";

    // Marker body is "<pid>|<start ticks>". A marker owned by a live
    // process is skipped; any other marker, including a malformed or
    // unreadable one, counts as an interrupted migration.
    public static bool HasInterruptedMigration()
    {
        // The markers sit beside the database, so a missing directory means no setup ever wrote
        // one.
        string directory = Path.GetDirectoryName(MigrationMarkerPath)!;
        // Nothing on disk means nothing could have been interrupted.
        if (!Directory.Exists(directory))
            return false;
        try
        {
            // The pattern is the marker file name plus "*", so it matches per-process names such
            // as "quabenor-catalog.db.migration-pending.4242" and also a bare marker with no
            // suffix.
            foreach (string candidate in Directory.EnumerateFiles(
                directory,
                Path.GetFileName(MigrationMarkerPath) + "*"))
            {
                try
                {
                    string[] fields =
                        File.ReadAllText(candidate).Split('|');
                    // Only a two-field body with numeric pid and ticks can prove the owner is
                    // alive. Any other content falls through to the interrupted result below.
                    if (fields.Length == 2 &&
                        int.TryParse(fields[0], out int pid) &&
                        long.TryParse(fields[1],
                            out long startTicks))
                    {
                        // GetProcessById throws ArgumentException when no process has that id, and
                        // the catch below turns that into "interrupted".
                        using var process =
                            System.Diagnostics.Process.GetProcessById(pid);
                        // Comparing the process start time as well as the pid rules out a reused
                        // pid. For a marker "4242|T", a process 4242 started at a different time
                        // counts as dead.
                        if (process.StartTime
                                .ToUniversalTime().Ticks == startTicks)
                            continue; // genuinely live, maybe
                                      // another process
                    }
                }
                catch (Exception ex) when (
                    ex is IOException or
                    UnauthorizedAccessException or
                    ArgumentException or
                    InvalidOperationException or
                    System.ComponentModel.Win32Exception)
                {
                    // Dead, reused or malformed marker:
                    // treated as interrupted.
                }
                // Reached for any marker that failed to prove a live owner: a bad body, a missing
                // process, a start-time mismatch or an expected exception. The first such marker
                // decides the answer.
                return true;
            }
            // Every marker found belonged to a live process, or none matched the pattern.
            return false;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException)
        {
            // If the directory cannot even be listed, the answer leans toward assuming an
            // interrupted backfill.
            return true;
        }
    }

    // When set, schema creation runs without the startup data backfill.
    public static bool SkipDataBackfillForRecovery { get; set; }

    /// <summary>
    /// Default path for callers: a shared page cache.
    /// </summary>
    public static SqliteConnection OpenConnection()
    {
        return OpenConnection(false);
    }

    /// <summary>
    /// Each call can run a full schema probe first. Once _initialized is set and the file exists,
    /// that probe costs one File.Exists check.
    /// </summary>
    public static SqliteConnection OpenConnection(bool isolatedCache)
    {
        // Guarantees the schema and backfill are done before any caller query runs against the
        // file.
        EnsureCreated();
        // Pooling is on, so disposing the returned connection returns it to the pool instead of
        // closing the file. Checkpoint clears these pools before truncating the log.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            // Shared page cache unless the caller asks for an isolated one.
            Cache = isolatedCache
                ? SqliteCacheMode.Private
                : SqliteCacheMode.Shared,
            Pooling = true,
            DefaultTimeout = 30
        }.ToString());
        connection.Open();
        ConfigureConnection(connection);
        return connection;
    }

    // Maps each requested physical movie version path (case-insensitive)
    // to the canonical path of its work, when that canonical file has a
    // TMDb match.
    public static IReadOnlyDictionary<string, string>
        LoadMovieCanonicalPaths(
            IEnumerable<string> requestedPaths)
    {
        // Duplicate inputs that differ only in case collapse into one key here. An empty request
        // returns before the database is touched.
        HashSet<string> requested = requestedPaths.ToHashSet(
            StringComparer.OrdinalIgnoreCase);
        if (requested.Count == 0)
            return new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // The query returns every non-canonical version in the whole catalogue, not only the
        // requested ones. The request filter is applied in memory afterwards. Versions whose
        // work's canonical file has no media_metadata row, or a tmdb_id of zero or less, are
        // dropped by the inner join.
        command.CommandText = @"SELECT physical.file_path,canonical.file_path
FROM movie_versions version
JOIN movie_works work ON work.work_id=version.work_id
JOIN media_entities physical
  ON physical.media_id=version.version_id
JOIN media_entities canonical
  ON canonical.media_id=work.canonical_media_id
JOIN media_metadata common
  ON common.file_path=canonical.file_path AND common.tmdb_id>0
WHERE version.version_id<>work.canonical_media_id;";
        using SqliteDataReader reader = command.ExecuteReader();
        // The keys keep the casing stored in media_entities, but lookups on the result ignore
        // case.
        var resolved = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);
        // For example, a request for "D:\Films\A.mkv" and a row ("d:\films\a.mkv", "D:\Films\A
        // (2019).mkv") matches case-insensitively and yields that canonical path.
        while (reader.Read())
        {
            string physicalPath = reader.GetString(0);
            // Paths not requested are read and discarded. Requested paths with no qualifying row
            // are simply absent from the result.
            if (requested.Contains(physicalPath))
                resolved[physicalPath] = reader.GetString(1);
        }
        return resolved;
    }

    /// <summary>
    /// Call after a database file has been swapped in under the same path. Clearing the flag forces
    /// the version check, backup and backfill logic to run again on the new file.
    /// </summary>
    public static void RefreshSchemaAfterRestore()
    {
        // Taking the same lock as EnsureCreated keeps this reset from landing in the middle of a
        // setup already running.
        lock (InitializationGate)
        {
            // A swapped-in file may have an older or newer schema.
            // Re-probe live metadata before using it.
            _initialized = false;
        }

        // May throw InvalidDataException if the restored file carries a newer schema version than
        // this code supports.
        EnsureCreated();
    }

    /// <summary>
    /// Set only when this process made a pre-upgrade copy. It stays null when no upgrade was needed
    /// or the file was empty.
    /// </summary>
    public static string? LastSchemaBackupPath { get; private set; }

    /// <summary>
    /// Idempotent and retried on failure. All table and index statements use IF NOT EXISTS, and
    /// missing columns are added one by one, so running this on an up-to-date file changes nothing
    /// except re-running the backfill checks.
    /// </summary>
    public static void EnsureCreated()
    {
        // Lock-free fast path. The File.Exists check means a deleted database file triggers a
        // fresh setup even after a successful one.
        if (_initialized && File.Exists(DatabasePath))
        {
            return;
        }
        lock (InitializationGate)
        {
            // Re-checked under the lock, since another thread may have finished setup while this
            // one waited.
            if (_initialized && File.Exists(DatabasePath))
            {
                return;
            }

            // Opening with ReadWriteCreate creates the file but not its folder, so the folder must
            // exist first.
            Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);

            // This opens its own connection rather than calling OpenConnection, which would call
            // back into EnsureCreated and recurse without end, because the lock is re-entrant.
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = DatabasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Shared,
                Pooling = true,
                DefaultTimeout = 30
            }.ToString());
            connection.Open();
            ConfigureConnection(connection);
            int schemaVersion;
            using (var version = connection.CreateCommand())
            {
                version.CommandText = "PRAGMA user_version";
                // A brand-new or pre-versioning file reports 0 here, which is below the startup
                // version and so takes the upgrade path.
                schemaVersion = Convert.ToInt32(version.ExecuteScalar());
                // A newer schema is refused before any write, so an older build never touches it.
                if (schemaVersion > StartupSchemaVersion)
                    throw new InvalidDataException("Ce catalogue utilise un schéma plus récent. Aucune rétrogradation automatique n’a été effectuée.");
                // The length test skips the copy when the file has no content yet, since there
                // would be nothing to preserve.
                if (schemaVersion < StartupSchemaVersion &&
                    new FileInfo(DatabasePath).Length > 0)
                {
                    // Example name: "quabenor-catalog.db.before-schema-20240131235959123-4242.bak".
                    // The millisecond UTC stamp plus the process id keeps concurrent or repeated
                    // upgrades from overwriting each other's copies.
                    string backupPath = DatabasePath + ".before-schema-" +
                        DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") +
                        "-" + Environment.ProcessId + ".bak";
                    // The backup target is opened without pooling so its handle is released as
                    // soon as it is disposed.
                    using var backup = new SqliteConnection(new SqliteConnectionStringBuilder
                    {
                        DataSource = backupPath,
                        Mode = SqliteOpenMode.ReadWriteCreate,
                        Pooling = false
                    }.ToString());
                    backup.Open();
                    // Uses SQLite's online backup into the new file, and it runs before BEGIN
                    // IMMEDIATE so the copy reflects the schema as it was before the upgrade.
                    connection.BackupDatabase(backup);
                    LastSchemaBackupPath = backupPath;
                    System.Diagnostics.Trace.WriteLine(
                        $"STARTUP_SCHEMA_BACKUP path={backupPath} " +
                        $"from={schemaVersion} to={StartupSchemaVersion}");
                }
            }

            // Transaction control is sent as raw SQL rather than through BeginTransaction, so the
            // plain commands below run inside it without needing a SqliteTransaction object.
            // IMMEDIATE takes the write lock up front, so a second process waits on the busy
            // timeout instead of interleaving its own migration.
            StartupSchemaCommand(connection, "BEGIN IMMEDIATE");
            try
            {
                using var command = connection.CreateCommand();
                // Running this script on an existing file adds only what is missing. Tables that
                // already exist keep their old column sets, which is why EnsureColumn follows for
                // columns added later.
                command.CommandText = @"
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
                // All statements in the script run in one call, inside the open transaction.
                command.ExecuteNonQuery();
                // Each EnsureColumn call brings an older table up to the column set of the CREATE
                // statements above. On a fresh file the column already exists and the call does
                // nothing.
                EnsureColumn(
                    connection, "media_metadata",
                    "summary_payload", "TEXT NOT NULL DEFAULT ''");
                EnsureColumn(connection, "watch_intervals",
                    "maximum_position_ms",
                    "INTEGER NOT NULL DEFAULT 0");

                // These four columns were added to library_recent_baseline over time. media_id
                // must exist before the index below and before BackfillPersistentMediaIds queries
                // it.
                EnsureColumn(
                    connection,
                    "library_recent_baseline",
                    "file_length",
                    "INTEGER NOT NULL DEFAULT -1");
                EnsureColumn(
                    connection,
                    "library_recent_baseline",
                    "creation_ticks",
                    "INTEGER NOT NULL DEFAULT 0");
                EnsureColumn(
                    connection,
                    "library_recent_baseline",
                    "added_ticks",
                    "INTEGER NOT NULL DEFAULT 0");
                EnsureColumn(
                    connection,
                    "library_recent_baseline",
                    "media_id",
                    "TEXT NOT NULL DEFAULT ''");
                // This index lives outside the main script because on an older table media_id
                // exists only after the EnsureColumn call just above.
                using (var identityIndex = connection.CreateCommand())
                {
                    identityIndex.CommandText = @"CREATE INDEX IF NOT EXISTS ix_library_recent_baseline_media_id
ON library_recent_baseline(media_id);";
                    identityIndex.ExecuteNonQuery();
                }
                // The version is written before COMMIT, inside the same transaction as the schema
                // changes.
                StartupSchemaCommand(connection, $"PRAGMA user_version = {StartupSchemaVersion}");
                StartupSchemaCommand(connection, "COMMIT");
            }
            catch (Exception migrationFailure)
            {
                // A failed rollback is reported together with the original failure. The backup
                // made earlier is left on disk either way.
                try { StartupSchemaCommand(connection, "ROLLBACK"); }
                catch (Exception rollbackFailure)
                { throw new AggregateException("Migration et rollback du schéma en échec. La sauvegarde précédente est conservée.", migrationFailure, rollbackFailure); }
                // Rethrows the original migration error with its stack trace, and _initialized
                // stays false.
                throw;
            }

            // The backfill runs after the schema commit in separate transactions of its own, so a
            // backfill failure never undoes the schema upgrade.
            if (!SkipDataBackfillForRecovery)
            {
                // Cross-process marker (PID + process start
                // time), written before the first data write
                // and removed only after successful completion
                // of the backfill.
                using var current =
                    System.Diagnostics.Process.GetCurrentProcess();
                // One marker per process id, for example
                // "quabenor-catalog.db.migration-pending.4242" with body "4242|<start ticks>",
                // which HasInterruptedMigration checks against the live process list.
                string markerPath =
                    MigrationMarkerPath + "." + current.Id;
                File.WriteAllText(markerPath,
                    $"{current.Id}|" +
                    $"{current.StartTime.ToUniversalTime().Ticks}");

                // Order matters: baseline rows get their ids first, so BackfillMediaEntities can
                // copy those ids into media_entities instead of inventing random ones.
                BackfillPersistentMediaIds(connection);
                BackfillMediaEntities(connection);

                // Reached only if both backfills succeed. An exception leaves the marker in place
                // for HasInterruptedMigration to find once this process ends.
                File.Delete(markerPath);
            }

            // Set last, so a throw anywhere above leaves setup to be retried on the next call.
            _initialized = true;
        }
    }

    private static void StartupSchemaCommand(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Gives each distinct baseline path that still has an empty media_id a fresh id. When no such
    /// rows exist, it returns without opening a transaction.
    /// </summary>
    private static void BackfillPersistentMediaIds(SqliteConnection connection)
    {
        using var select = connection.CreateCommand();
        // file_path is declared COLLATE NOCASE, so DISTINCT folds case variants into one path, and
        // the UPDATE below then hits every variant too.
        select.CommandText = @"SELECT DISTINCT file_path
FROM library_recent_baseline
WHERE file_path <> '' AND media_id = '';";
        using var reader = select.ExecuteReader();
        var paths = new List<string>();
        while (reader.Read())
        {
            paths.Add(reader.GetString(0));
        }
        // All paths are read into memory and the reader closed before any write starts on the same
        // connection.
        reader.Close();
        if (paths.Count == 0)
        {
            return;
        }

        // One transaction covers every update, so either all empty ids are filled or none are.
        using var transaction = connection.BeginTransaction();
        using var update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = @"UPDATE library_recent_baseline
SET media_id = $mediaId
WHERE file_path = $path AND media_id = '';";
        var mediaId = update.Parameters.Add("$mediaId", SqliteType.Text);
        var path = update.Parameters.Add("$path", SqliteType.Text);
        foreach (string filePath in paths)
        {
            // Format "N" is 32 hex digits with no hyphens, the same shape as the
            // lower(hex(randomblob(16))) ids made in BackfillMediaEntities.
            mediaId.Value = Guid.NewGuid().ToString("N");
            path.Value = filePath;
            update.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// One-shot copy of path identities into media_entities. The flag written inside the same
    /// transaction keeps it from running twice, and a failed run leaves the flag unset so it
    /// repeats next start.
    /// </summary>
    private static void BackfillMediaEntities(SqliteConnection connection)
    {
        // ReadState carries no transaction, so it is called before BeginTransaction opens one.
        if (ReadState(connection, "media_entities_backfilled") == "1")
            return;
        // The three INSERT OR IGNORE statements run in order, and file_path is UNIQUE, so the
        // first one to claim a path wins. Baseline ids come before random ids for metadata-only
        // paths, and the last statement only fills baseline paths still unclaimed. If two paths
        // share a baseline id, the second path's insert is ignored on the primary key, and it can
        // get a random id from the last statement instead.
        using var transaction = connection.BeginTransaction();
        using var copyIdentity = connection.CreateCommand();
        copyIdentity.Transaction = transaction;
        // Preserve existing identities first; the per-path MIN keeps
        // the chosen identity deterministic.
        copyIdentity.CommandText = @"INSERT OR IGNORE INTO media_entities(media_id, file_path)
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
        // For a path with baseline ids "b7…" and "a3…", MIN picks "a3…", so repeated runs on the
        // same data choose the same identity.
        copyIdentity.ExecuteNonQuery();
        using var copyBaseline = connection.CreateCommand();
        // Every baseline row whose path now has an entity takes that entity's id. This aligns rows
        // whose own id lost out to MIN or to an id clash above.
        copyBaseline.Transaction = transaction;
        // Point baseline rows at the catalogued identity of their path.
        copyBaseline.CommandText = @"UPDATE library_recent_baseline
SET media_id = (SELECT media_id FROM media_entities
                WHERE media_entities.file_path =
                      library_recent_baseline.file_path)
WHERE file_path <> '' AND EXISTS
    (SELECT 1 FROM media_entities
     WHERE media_entities.file_path =
           library_recent_baseline.file_path);";
        // Rows with an empty path, or whose path has no entity, keep their current media_id.
        copyBaseline.ExecuteNonQuery();
        WriteState(connection, transaction,
            "media_entities_backfilled", "1");
        transaction.Commit();
    }

    public static string EnsureMediaId(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string filePath,
        string? preferredId = null)
    {
        // Paths are stored fully qualified. A relative input is resolved against the current
        // directory before lookup and insert.
        string path = Path.GetFullPath(filePath);
        using (var existing = connection.CreateCommand())
        {
            existing.Transaction = transaction;
            existing.CommandText =
                "SELECT media_id FROM media_entities WHERE file_path = $path;";
            existing.Parameters.AddWithValue("$path", path);
            // An existing row for the path always wins, and preferredId is ignored in that case.
            if (existing.ExecuteScalar() is string found)
            {
                return found;
            }
        }

        // A preferred id is honoured as a rename only when its old file is gone and the new file
        // exists on disk.
        if (!string.IsNullOrWhiteSpace(preferredId))
        {
            using var preferred = connection.CreateCommand();
            preferred.Transaction = transaction;
            preferred.CommandText =
                "SELECT file_path FROM media_entities WHERE media_id = $id;";
            preferred.Parameters.AddWithValue("$id", preferredId);
            // Example: preferredId "x" is stored at "C:\a.mkv". If "C:\a.mkv" is missing and
            // "C:\b.mkv" exists, the row moves to "C:\b.mkv" and "x" is returned.
            if (preferred.ExecuteScalar() is string oldPath &&
                !string.Equals(oldPath, path, StringComparison.OrdinalIgnoreCase) &&
                !File.Exists(oldPath) && File.Exists(path))
            {
                MoveMediaId(connection, transaction, oldPath, path);
                return preferredId;
            }
        }

        // A preferred id that did not qualify as a rename is still tried first as a plain insert.
        string mediaId = string.IsNullOrWhiteSpace(preferredId)
            ? Guid.NewGuid().ToString("N") : preferredId;
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
            // INSERT OR IGNORE affects zero rows when the id is already held by another path,
            // because this path was just shown to be absent.
            command.CommandText = @"INSERT OR IGNORE INTO media_entities(media_id, file_path)
VALUES($id, $path);";
        command.Parameters.AddWithValue("$path", path);
        var candidate = command.Parameters.Add("$id", SqliteType.Text);
        candidate.Value = mediaId;
        // One affected row means the candidate id now belongs to this path.
        if (command.ExecuteNonQuery() == 1) return mediaId;

        // The candidate id is already held by another path.
        // Never overwrite a live identity.
        candidate.Value = Guid.NewGuid().ToString("N");
        // The second attempt uses a fresh random id, so a preferred id still in use elsewhere, for
        // example "x" at an existing "C:\a.mkv", never gets a second path.
        command.ExecuteNonQuery();
        return (string)candidate.Value!;
    }

    /// <summary>
    /// Moves the identity registered at oldPath onto newPath within the caller's transaction. The
    /// call does nothing when both paths resolve to the same full path, ignoring case, or when
    /// oldPath has no identity.
    /// </summary>
    public static void MoveMediaId(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string oldPath,
        string newPath)
    {
        string oldFull = Path.GetFullPath(oldPath);
        string newFull = Path.GetFullPath(newPath);
        // Comparison ignores case, matching the NOCASE collation on media_entities.file_path.
        if (string.Equals(oldFull, newFull, StringComparison.OrdinalIgnoreCase))
            return;

        using var find = connection.CreateCommand();
        find.Transaction = transaction;
        find.CommandText =
            "SELECT media_id FROM media_entities WHERE file_path = $old;";
        find.Parameters.AddWithValue("$old", oldFull);
        // Without a source identity there is nothing to move, and newPath's own row, if any, is
        // left untouched.
        if (find.ExecuteScalar() is not string source)
            return;

        // An identity already registered at the target path is
        // aliased to the moving identity, its watch history is
        // re-pointed and the watch aggregates are invalidated.
        using (var alias = connection.CreateCommand())
        {
            // Every statement in this batch is guarded by "media_id<>$source" or an EXISTS test,
            // so when newPath holds no other identity the whole batch changes nothing.
            alias.Transaction = transaction;
            alias.CommandText = @"INSERT INTO watch_media_aliases(old_media_id,media_id)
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
            alias.Parameters.AddWithValue("$source", source);
            alias.Parameters.AddWithValue("$new", newFull);
            // The epoch is the current UTC tick count as text. It is written only when an identity
            // was actually merged.
            alias.Parameters.AddWithValue("$epoch", DateTime.UtcNow.Ticks.ToString());
            alias.ExecuteNonQuery();
        }

        // The target row must go before the rename, because file_path is UNIQUE. On a connection
        // set up by ConfigureConnection, foreign keys are on, so this delete cascades to that id's
        // media_user_state and movie_versions rows.
        using var delete = connection.CreateCommand();
        delete.Transaction = transaction;
        delete.CommandText =
            "DELETE FROM media_entities WHERE file_path = $new;";
        delete.Parameters.AddWithValue("$new", newFull);
        delete.ExecuteNonQuery();

        // The identity keeps its media_id and only its path changes, so rows keyed by media_id
        // keep pointing at it.
        using var rename = connection.CreateCommand();
        rename.Transaction = transaction;
        rename.CommandText = @"UPDATE media_entities SET file_path = $new
WHERE file_path = $old;";
        rename.Parameters.AddWithValue("$old", oldFull);
        rename.Parameters.AddWithValue("$new", newFull);
        rename.ExecuteNonQuery();
    }

    /// <summary>
    /// SQLite has no ADD COLUMN IF NOT EXISTS, so the column list is read first. An ADD COLUMN
    /// declared NOT NULL needs a non-null default, which every definition passed from EnsureCreated
    /// supplies.
    /// </summary>
    private static void EnsureColumn(
        SqliteConnection connection,
        string table,
        string column,
        string definition)
    {
        using var pragma = connection.CreateCommand();
        pragma.CommandText = "PRAGMA table_info(" + table + ");";
        using var reader = pragma.ExecuteReader();
        while (reader.Read())
        {
            // Field 1 of each table_info row is the column name. It is compared ignoring case, as
            // SQLite does for identifiers.
            if (string.Equals(
                reader.GetString(1),
                column,
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }
        // The reader is closed before the ALTER runs on the same connection.
        reader.Close();

        using var alter = connection.CreateCommand();
        alter.CommandText =
            $"ALTER TABLE {table} ADD COLUMN {column} {definition};";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// Applied to every connection opened in this class except the backup target and the checkpoint
    /// connection. journal_mode=WAL is stored in the file itself, while the others last only for
    /// the connection.
    /// </summary>
    public static void ConfigureConnection(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        // A negative cache_size is read by SQLite as kibibytes, here 262144 KiB, which is 256 MiB.
        // mmap_size is in bytes, here 512 MiB. busy_timeout is in milliseconds, so locked writes
        // wait up to 30 seconds.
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
    /// Returns 0 when the key is missing or its value does not parse as a long.
    /// </summary>
    public static long ReadRevision(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT value FROM catalog_state WHERE key = 'metadata_revision';";
        // The value is stored as TEXT, so it is parsed here rather than read as an integer.
        return long.TryParse(command.ExecuteScalar()?.ToString(), out long revision)
            ? revision : 0;
    }

    /// <summary>
    /// Must run inside the caller's transaction, so the revision bump commits or rolls back
    /// together with the change it marks.
    /// </summary>
    public static void IncrementRevision(
        SqliteConnection connection,
        SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The first call stores '1'. Later calls cast the text to an integer, add one and store it
        // back as text, so '41' becomes '42'.
        command.CommandText = @"INSERT INTO catalog_state(key, value)
VALUES('metadata_revision', '1')
ON CONFLICT(key) DO UPDATE SET value =
    CAST(CAST(value AS INTEGER) + 1 AS TEXT);";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null when the key is absent. No transaction is attached, so callers in this class
    /// invoke it before opening one with BeginTransaction.
    /// </summary>
    public static string? ReadState(SqliteConnection connection, string key)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT value FROM catalog_state WHERE key = $key;";
        command.Parameters.AddWithValue("$key", key);
        return command.ExecuteScalar()?.ToString();
    }

    /// <summary>
    /// An upsert: it inserts the key or replaces its value, within the caller's transaction.
    /// </summary>
    public static void WriteState(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string key,
        string value)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"INSERT INTO catalog_state(key, value) VALUES($key, $value)
ON CONFLICT(key) DO UPDATE SET value = excluded.value;";
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Clearing all pools closes idle pooled connections for every database in the process, not
    /// only this catalogue. Connections still in use stay open.
    /// </summary>
    public static void Checkpoint()
    {
        try
        {
            // Release pooled WAL readers first, then truncate with a connection that does not participate in the shared pool.
            SqliteConnection.ClearAllPools();
            // Pooling is off and the cache is private, so this connection is closed for real on
            // dispose and shares no cache with other connections.
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = DatabasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Private,
                Pooling = false,
                DefaultTimeout = 30
            }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            // TRUNCATE resets the write-ahead log file to zero bytes once every frame has been
            // copied back into the database. busy_timeout lets it wait up to 30 seconds for other
            // connections first.
            command.CommandText = "PRAGMA busy_timeout=30000; PRAGMA wal_checkpoint(TRUNCATE);";
            command.ExecuteNonQuery();
        }
        // SQLite failures are ignored here; a later checkpoint tries again.
        catch (SqliteException) { }
    }
}
