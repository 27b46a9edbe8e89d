/*
 * Keeps the single SQLite catalogue file: it opens configured connections, creates and migrates
 * the schema once per process, backfills stable media IDs, and offers small key/value and revision
 * helpers over catalog_state. EnsureCreated must run before other access; OpenConnection calls it
 * by default, and RefreshSchemaAfterRestore clears the flag that makes it a no-op so the next call
 * checks again. The schema is upgraded inside one explicit transaction, and a file backup is taken
 * first when an older non-empty file is upgraded. The data backfills that follow are bracketed by
 * a per-process marker file, which HasInterruptedMigration reads to detect a process that exited
 * before removing it. EnsureMediaId and MoveMediaId maintain media_entities, the mapping from
 * stable media IDs to full file paths, and keep viewing history attached when two IDs meet at one
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

/// <summary>
/// Central SQLite catalogue store.
/// </summary>
public static class QuabenorCatalogDatabase
{
    /// <summary>
    /// Serialises schema setup so that concurrent first callers run the migration only once;
    /// RefreshSchemaAfterRestore takes it too when it resets the flag.
    /// </summary>
    private static readonly object InitializationGate = new();
    /// <summary>
    /// Set only after the schema commit and the backfills both succeed, so any failure leaves it
    /// false and the next EnsureCreated retries the whole sequence.
    /// </summary>
    private static bool _initialized;
    private const int StartupSchemaVersion = 2;
    /// <summary>
    /// Holds the backup taken by this process during a schema upgrade, and stays null when none was
    /// taken.
    /// </summary>
    public static string? LastSchemaBackupPath { get; private set; }
    /// <summary>
    /// Computed once, when the type is first used, from the metadata root; every connection, backup
    /// name and marker name is derived from it.
    /// </summary>
    public static string DatabasePath { get; } = Path.Combine(
        StorageRootService.MetadataRoot,
        "quabenor-catalog.db");

    /// <summary>
    /// The base name of the marker files. Each running migration appends "." and its process ID, so
    /// two processes never share a marker file.
    /// </summary>
    public static string MigrationMarkerPath =>
        DatabasePath + ".migration-pending";

    /// <summary>
    /// Returns true if any marker file remains whose owner is not a live process with the same
    /// start time. A marker whose process ID and UTC start ticks match a running process is skipped
    /// as still in progress. A marker that cannot be read or parsed, or whose process no longer
    /// exists, counts as interrupted.
    /// </summary>
    public static bool HasInterruptedMigration()
    {
        // The markers sit beside the database, so this is the metadata directory; if it does not
        // exist yet, no migration can have started.
        var directoryPath = Path.GetDirectoryName(MigrationMarkerPath);
        if (!Directory.Exists(directoryPath)) return false;
        try
        {
            // The pattern matches the bare marker name and every per-process "name.<pid>" variant.
            foreach (var path in Directory.EnumerateFiles(
                directoryPath,
                Path.GetFileName(MigrationMarkerPath) + "*"))
            {
                try
                {
                    // The expected content is "pid|utcStartTicks", as written by EnsureCreated;
                    // for example "4242|638000000000000000" splits into two parts that both parse.
                    var parts = File.ReadAllText(path).Split('|');
                    if (parts.Length == 2 &&
                        int.TryParse(parts[0], out var processId) &&
                        long.TryParse(parts[1], out var startTicks))
                    {
                        // GetProcessById throws ArgumentException when no process has that ID; the
                        // catch below lets that fall through to return true.
                        using var process =
                            System.Diagnostics.Process.GetProcessById(processId);
                        // Comparing start ticks as well as the ID keeps a reused process ID from
                        // making a dead migration look live.
                        if (process.StartTime.ToUniversalTime().Ticks ==
                            startTicks) continue;
                    }
                }
                catch (Exception exception) when (
                    exception is IOException or UnauthorizedAccessException
                    or ArgumentException or InvalidOperationException
                    or System.ComponentModel.Win32Exception)
                {
                    // Treat a live process we cannot inspect as unfinished.
                }
                // Reached for the first marker that is not confirmed live, so one stale marker is
                // enough to report an interruption.
                return true;
            }
            // No marker files, or only live ones: nothing was interrupted.
            return false;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            // If the directory cannot even be listed, the state is unknown and is reported as
            // interrupted.
            return true;
        }
    }
    /// <summary>
    /// When true, EnsureCreated still applies the schema but writes no marker and runs neither
    /// backfill, and it then marks itself initialised.
    /// </summary>
    public static bool SkipDataBackfillForRecovery { get; set; }

    /// <summary>
    /// A call with no arguments binds to this overload rather than the optional-parameter one, and
    /// gives a shared-cache, read-write connection on a migrated file.
    /// </summary>
    public static SqliteConnection OpenConnection() => OpenConnection(false);

    /// <summary>
    /// EnsureCreated runs first so a caller never gets an unmigrated file. The shared cache is used
    /// unless isolatedCache is true. With create false the file must already exist: nothing is
    /// created or migrated. A readOnly connection cannot write and uses its own cache.
    /// </summary>
    public static SqliteConnection OpenConnection(bool isolatedCache = false, bool create = true, bool readOnly = false)
    {
        // Skipped when create is false, so that path neither creates nor migrates the file.
        if (create) EnsureCreated();
        // readOnly is checked first: OpenConnection(create: true, readOnly: true) still runs
        // EnsureCreated but then opens in ReadOnly mode with a private cache.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
            Cache = isolatedCache || readOnly
                ? SqliteCacheMode.Private
                : SqliteCacheMode.Shared,
            Pooling = true,
            DefaultTimeout = 30,
        }.ToString());
        // With Mode ReadWrite and no file present, SQLite fails the open here instead of creating
        // an empty file.
        connection.Open();
        ConfigureConnection(connection);
        return connection;
    }

    /// <summary>
    /// Returns, for each requested path that is a non-canonical version of a movie work, the file
    /// path of that work's canonical version. Paths with no such mapping are absent from the
    /// result, and matching is case-insensitive.
    /// </summary>
    public static IReadOnlyDictionary<string, string> LoadMovieCanonicalPaths(
        IEnumerable<string> requestedPaths)
    {
        // Duplicates that differ only in case collapse into one entry, since the set ignores case.
        var requested = requestedPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An empty request returns before OpenConnection, so it never triggers EnsureCreated or
        // touches the file.
        if (requested.Count == 0) return new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Maps each non-canonical movie version to the canonical file of its
        // work, provided that canonical file has a TMDb match.
        command.CommandText = """
            SELECT physical.file_path,canonical.file_path
            FROM movie_versions version
            JOIN movie_works work ON work.work_id=version.work_id
            JOIN media_entities physical
              ON physical.media_id=version.version_id
            JOIN media_entities canonical
              ON canonical.media_id=work.canonical_media_id
            JOIN media_metadata common
              ON common.file_path=canonical.file_path AND common.tmdb_id>0
            WHERE version.version_id<>work.canonical_media_id;
            """;
        // The query returns every mapping in the catalogue; it is narrowed to the requested paths
        // in memory, not in SQL.
        using var reader = command.ExecuteReader();
        var result = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            var path = reader.GetString(0);
            // For example, with a requested set holding only "a (cut).mkv", a row mapping "b.mkv"
            // to "c.mkv" is skipped.
            if (!requested.Contains(path)) continue;
            // If several rows share one physical path, the last row read wins.
            result[path] = reader.GetString(1);
        }
        return result;
    }

    /// <summary>
    /// Clears the initialised flag under the gate and reruns EnsureCreated, so a file replaced on
    /// disk is version-checked, migrated and backfilled like one found at startup.
    /// </summary>
    public static void RefreshSchemaAfterRestore()
    {
        lock (InitializationGate)
            _initialized = false;
        EnsureCreated();
    }

    public static void EnsureCreated()
    {
        // Fast path without the lock. The file-existence check means that deleting the database
        // makes the next call build it again.
        if (_initialized && File.Exists(DatabasePath)) return;
        lock (InitializationGate)
        {
            // Checked again under the lock, because another thread may have finished
            // initialisation while this one waited.
            if (_initialized && File.Exists(DatabasePath)) return;
            // Creates the metadata directory if needed; SQLite creates the file but not missing
            // parent folders.
            Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
            var connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = DatabasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Shared,
                Pooling = true,
                DefaultTimeout = 30,
            }.ToString();
            // Uses the same shared-cache settings as OpenConnection's default, so the migration
            // runs through the same cache that callers will use.
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            ConfigureConnection(connection);
            int currentSchemaVersion;
            using (var versionCommand = connection.CreateCommand())
            {
                versionCommand.CommandText = "PRAGMA user_version";
                // A brand-new file reports 0, which is below StartupSchemaVersion, but its length
                // is still 0, so no backup is made for it.
                currentSchemaVersion = Convert.ToInt32(versionCommand.ExecuteScalar());
            }
            // Refusing here leaves the newer file untouched, and _initialized stays false, so
            // every later call throws again.
            if (currentSchemaVersion > StartupSchemaVersion)
                throw new InvalidDataException(
                    "Ce catalogue utilise un schéma plus récent. Aucune rétrogradation automatique n’a été effectuée.");
            // Only a schema upgrade of an existing database takes a full
            // backup; normal startup does not copy the database.
            if (currentSchemaVersion < StartupSchemaVersion &&
                new FileInfo(DatabasePath).Length > 0)
            {
                // The UTC timestamp to the millisecond plus the process ID gives each backup a
                // distinct name, e.g. "quabenor-catalog.db.before-schema-<stamp>-4242.bak".
                var backupPath = DatabasePath +
                    ".before-schema-" +
                    DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" +
                    Environment.ProcessId + ".bak";
                // Unpooled, so disposing this connection releases the backup file at the end of
                // the block.
                using var backup = new SqliteConnection(new SqliteConnectionStringBuilder
                {
                    DataSource = backupPath,
                    Mode = SqliteOpenMode.ReadWriteCreate,
                    Pooling = false,
                }.ToString());
                backup.Open();
                // Copies the live database page by page through SQLite's online backup, before any
                // schema statement runs.
                connection.BackupDatabase(backup);
                LastSchemaBackupPath = backupPath;
                System.Diagnostics.Trace.WriteLine(
                    $"STARTUP_SCHEMA_BACKUP path={backupPath} from={currentSchemaVersion} to={StartupSchemaVersion}");
            }

            // All catalogue schema changes commit together; on failure the
            // pre-startup backup is kept for a retry.
            StartupSchemaCommand(connection, "BEGIN IMMEDIATE");
            // BEGIN and COMMIT are sent as raw SQL instead of through a SqliteTransaction object,
            // so the commands inside need no Transaction assigned. All of them, including the
            // user_version write, commit or roll back together.
            try {
            using (var command = connection.CreateCommand())
            {
                // CREATE ... IF NOT EXISTS makes the script idempotent: on an existing file it
                // adds only missing tables, indexes and the view. It never alters an existing
                // table or view definition, which is why new columns are added afterwards by
                // EnsureColumn. The view library_card_catalog lists every library file and falls
                // back to its path when no usable title exists.
                command.CommandText = """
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
                       ON mm.file_path = lf.file_path;
                """;
                // Microsoft.Data.Sqlite runs each statement of the multi-statement text in order,
                // and the first failing statement throws into the catch below.
                command.ExecuteNonQuery();
                    // Older files whose tables predate these columns get them here. CREATE TABLE
                    // IF NOT EXISTS skipped those tables, so the full column list above had no
                    // effect on them.
                    EnsureColumn(connection, "media_metadata", "summary_payload", "TEXT NOT NULL DEFAULT ''");
                    EnsureColumn(connection, "watch_intervals", "maximum_position_ms", "INTEGER NOT NULL DEFAULT 0");
                    EnsureColumn(connection, "library_recent_baseline", "file_length", "INTEGER NOT NULL DEFAULT -1");
                    EnsureColumn(connection, "library_recent_baseline", "creation_ticks", "INTEGER NOT NULL DEFAULT 0");
                    EnsureColumn(connection, "library_recent_baseline", "added_ticks", "INTEGER NOT NULL DEFAULT 0");
                    EnsureColumn(connection, "library_recent_baseline", "media_id", "TEXT NOT NULL DEFAULT ''");
                    // This index is created only after EnsureColumn has added media_id; putting it
                    // in the main script would fail on a file whose library_recent_baseline still
                    // lacks that column.
                    using (var mediaIdIndex = connection.CreateCommand())
                    {
                        mediaIdIndex.CommandText = """
                        CREATE INDEX IF NOT EXISTS ix_library_recent_baseline_media_id
                        ON library_recent_baseline(media_id);
                        """;
                        mediaIdIndex.ExecuteNonQuery();
                    }
                    // Written inside the open transaction, so the version number only advances if
                    // every schema step above commits.
                    StartupSchemaCommand(connection, $"PRAGMA user_version = {StartupSchemaVersion}");
                    StartupSchemaCommand(connection, "COMMIT");
                }
            } catch (Exception migrationException) {
                // Undoes the partial schema so that the file keeps its earlier version number and
                // the next attempt starts clean.
                try { StartupSchemaCommand(connection, "ROLLBACK"); }
                catch (Exception rollbackException) {
                    // Both the original error and the rollback error are kept as inner exceptions.
                    throw new AggregateException(
                        "Migration et rollback du schéma en échec. La sauvegarde précédente est conservée.",
                        migrationException, rollbackException);
                }
                // Rethrows the original migration error with its stack trace once the rollback has
                // succeeded.
                throw;
            }
            // The backfills run outside the schema transaction, each in its own transaction, so
            // the marker is what reveals a process that stopped between them.
            if (!SkipDataBackfillForRecovery)
            {
                using var process = System.Diagnostics.Process.GetCurrentProcess();
                // One marker per process, as HasInterruptedMigration expects; its content records
                // this process's ID and UTC start ticks.
                var markerPath = MigrationMarkerPath + "." + process.Id;
                File.WriteAllText(markerPath,
                    $"{process.Id}|{process.StartTime.ToUniversalTime().Ticks}");
                // Runs before BackfillMediaEntities because that method's first insert reuses the
                // IDs placed in library_recent_baseline here.
                BackfillPersistentMediaIds(connection);
                BackfillMediaEntities(connection);
                // Deleted only when both backfills return. On an exception the marker stays and is
                // reported as interrupted once this process has exited.
                File.Delete(markerPath);
            }
            // Reached only after every step above has succeeded.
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
    /// Gives every distinct library_recent_baseline path that still has an empty media_id a fresh
    /// 32-hex-digit ID. All rows that share a path get the same ID.
    /// </summary>
    private static void BackfillPersistentMediaIds(SqliteConnection connection)
    {
        using var select = connection.CreateCommand();
        select.CommandText = """
            SELECT DISTINCT file_path
            FROM library_recent_baseline
            WHERE file_path <> '' AND media_id = '';
            """;
        // The paths are read into a list and the reader is closed before the transaction starts,
        // so the reader is not still open when the updates run.
        using var reader = select.ExecuteReader();
        var paths = new List<string>();
        while (reader.Read()) paths.Add(reader.GetString(0));
        reader.Close();
        // When no row lacks an ID, no transaction is opened.
        if (paths.Count == 0) return;
        using var transaction = connection.BeginTransaction();
        using var update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = """
            UPDATE library_recent_baseline
            SET media_id = $mediaId
            WHERE file_path = $path AND media_id = '';
            """;
        var mediaId = update.Parameters.Add("$mediaId", SqliteType.Text);
        var pathParameter = update.Parameters.Add("$path", SqliteType.Text);
        foreach (var path in paths)
        {
            // One new ID per path. The WHERE clause also matches rows that differ only in case,
            // because file_path uses NOCASE, so those rows share the ID.
            mediaId.Value = Guid.NewGuid().ToString("N");
            pathParameter.Value = path;
            update.ExecuteNonQuery();
        }
        // All updates commit together, so a failure part-way leaves every path without an ID and
        // the next startup retries.
        transaction.Commit();
    }

    /// <summary>
    /// Fills media_entities once from existing data, guarded by the catalog_state flag
    /// "media_entities_backfilled". The flag is written in the same transaction as the inserts, so
    /// a failed run is not recorded as done.
    /// </summary>
    private static void BackfillMediaEntities(SqliteConnection connection) {
        if (ReadState(connection, "media_entities_backfilled") == "1") return;
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Order sets priority: baseline paths first keep their existing ID (MIN picks one when
        // several rows disagree), then metadata paths get random IDs, and then any baseline path
        // still missing gets one. INSERT OR IGNORE skips paths already present because file_path
        // is UNIQUE. The random IDs are 32 lowercase hex digits, the same length as GUIDs in "N"
        // format.
        command.CommandText = """
            INSERT OR IGNORE INTO media_entities(media_id, file_path)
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
            GROUP BY file_path;
            """;
        command.ExecuteNonQuery();
        using var update = connection.CreateCommand();
        update.Transaction = transaction;
        // Copies each path's entity ID back into the baseline rows, so baseline rows and
        // media_entities agree even where the two earlier sources held different IDs.
        update.CommandText = """
            UPDATE library_recent_baseline
            SET media_id = (SELECT media_id FROM media_entities
                            WHERE media_entities.file_path =
                                  library_recent_baseline.file_path)
            WHERE file_path <> '' AND EXISTS
                (SELECT 1 FROM media_entities
                 WHERE media_entities.file_path =
                       library_recent_baseline.file_path);
            """;
        update.ExecuteNonQuery();
        // Uses the same transaction, so the flag only becomes "1" if every insert and update
        // commits with it.
        WriteState(connection, transaction, "media_entities_backfilled", "1");
        transaction.Commit();
    }

    /// <summary>
    /// Returns the stable ID for a file, creating one if the path has none. preferredId is reused
    /// when it can be, including when it belonged to a file that has moved. Must run inside the
    /// caller's transaction, since every command here is bound to it.
    /// </summary>
    public static string? EnsureMediaId(SqliteConnection connection,
        SqliteTransaction transaction, string filePath, string? preferredId = null) {
        // Paths are stored in full-path form, so the same file reached through a relative path or
        // a different spelling finds the same row; the column's NOCASE collation makes the match
        // ignore case.
        var normalized = Path.GetFullPath(filePath);
        using (var existing = connection.CreateCommand()) {
            existing.Transaction = transaction;
            existing.CommandText =
                "SELECT media_id FROM media_entities WHERE file_path = $path;";
            existing.Parameters.AddWithValue("$path", normalized);
            // An existing ID for this path always wins over preferredId.
            if (existing.ExecuteScalar() is string id) return id;
        }
        if (!string.IsNullOrWhiteSpace(preferredId)) {
            using var owner = connection.CreateCommand();
            owner.Transaction = transaction;
            owner.CommandText =
                "SELECT file_path FROM media_entities WHERE media_id = $id;";
            owner.Parameters.AddWithValue("$id", preferredId);
            // Treated as a move only when the preferred ID's old file is gone and the new one
            // exists. For example, ID "x" at "old/a.mkv", with that file deleted and "new/a.mkv"
            // on disk, is moved to the new path and "x" is returned.
            if (owner.ExecuteScalar() is string oldPath &&
                !string.Equals(oldPath, normalized, StringComparison.OrdinalIgnoreCase) &&
                !File.Exists(oldPath) && File.Exists(normalized)) {
                MoveMediaId(connection, transaction, oldPath, normalized);
                return preferredId;
            }
        }
        // Reached when there is no preferredId, it is unknown, or its owner still exists or the
        // new file is absent; in that last case the insert below can fail on the taken ID.
        var candidate = string.IsNullOrWhiteSpace(preferredId) ? Guid.NewGuid().ToString("N") : preferredId;
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT OR IGNORE INTO media_entities(media_id, file_path)
            VALUES($id, $path);
            """;
        command.Parameters.AddWithValue("$path", normalized);
            var parameter = command.Parameters.Add("$id", SqliteType.Text);
            parameter.Value = candidate;
            // Returns 1 only when a row was inserted. Since this path had no row a moment ago in
            // this transaction, a 0 here means the media_id is already used by another path.
            if (command.ExecuteNonQuery() == 1) return candidate;
            // The candidate ID is already taken; retry with a fresh one.
            parameter.Value = Guid.NewGuid().ToString("N");
            command.ExecuteNonQuery();
            // The second insert's row count is not checked; the fresh GUID is returned as the ID
            // now stored.
            return (string)parameter.Value;
    }

    /// <summary>
    /// Re-points the media ID stored at oldPath to newPath, inside the caller's transaction.
    /// Nothing happens when the two paths are equal ignoring case or when oldPath has no ID.
    /// </summary>
    public static void MoveMediaId(SqliteConnection connection,
        SqliteTransaction transaction, string oldPath, string newPath) {
        var oldNormalized = Path.GetFullPath(oldPath);
        var normalized = Path.GetFullPath(newPath);
        if (string.Equals(oldNormalized, normalized, StringComparison.OrdinalIgnoreCase)) return;
        using var select = connection.CreateCommand();
        select.Transaction = transaction;
        select.CommandText =
            "SELECT media_id FROM media_entities WHERE file_path = $old;";
        select.Parameters.AddWithValue("$old", oldNormalized);
        // With no ID at the old path there is nothing to move, and the destination row is left as
        // it is.
        if (select.ExecuteScalar() is not string sourceId) return;
        // Viewing history recorded under the destination's previous ID is
        // re-pointed to the source ID before that row is removed.
        using (var alias = connection.CreateCommand()) {
            alias.Transaction = transaction;
            // Each statement acts only when the destination holds a different ID. It records an
            // alias from that ID to the source ID, re-points its watch intervals, sets
            // watch_aggregate_version to "0" and stamps watch_history_epoch with the current UTC
            // ticks. These must run before the delete below, because they find the old ID through
            // the destination's media_entities row.
            alias.CommandText = """
                INSERT INTO watch_media_aliases(old_media_id,media_id)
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
                ON CONFLICT(key) DO UPDATE SET value=excluded.value;
                """;
            alias.Parameters.AddWithValue("$source", sourceId);
            alias.Parameters.AddWithValue("$new", normalized);
            // Ticks are stored as text because catalog_state values are TEXT.
            alias.Parameters.AddWithValue("$epoch", DateTime.UtcNow.Ticks.ToString());
            alias.ExecuteNonQuery();
        }
        using var delete = connection.CreateCommand();
        delete.Transaction = transaction;
        delete.CommandText = "DELETE FROM media_entities WHERE file_path = $new;";
        delete.Parameters.AddWithValue("$new", normalized);
        // The destination row is removed before the rename because file_path is UNIQUE. With
        // foreign keys on, this delete also cascades to that ID's media_user_state and
        // movie_versions rows.
        delete.ExecuteNonQuery();
        using var update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = """
            UPDATE media_entities SET file_path = $new
            WHERE file_path = $old;
            """;
        update.Parameters.AddWithValue("$old", oldNormalized);
        update.Parameters.AddWithValue("$new", normalized);
            // The source keeps its ID and now owns the new path.
            update.ExecuteNonQuery();
    }

    private static void EnsureColumn(SqliteConnection connection, string table,
        string column, string definition)
    {
        using var query = connection.CreateCommand();
        query.CommandText = $"PRAGMA table_info({table});";
        using var reader = query.ExecuteReader();
        // Column 1 of each table_info row is the column name; the comparison ignores case, as
        // SQLite does for identifiers.
        while (reader.Read())
            if (string.Equals(reader.GetString(1), column,
                    StringComparison.OrdinalIgnoreCase)) return;
        // The reader is closed before the ALTER runs on the same connection.
        reader.Close();
        using var alter = connection.CreateCommand();
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition};";
        alter.ExecuteNonQuery();
    }

    public static void ConfigureConnection(SqliteConnection connection)
    {
        // journal_mode=WAL is stored in the file itself, while the other settings are per
        // connection. cache_size is negative, meaning kibibytes, so 262144 KiB is 256 MiB;
        // mmap_size is in bytes, 512 MiB. busy_timeout=30000 ms matches the 30 s DefaultTimeout.
        using var command = connection.CreateCommand();
        // Foreign keys are connection-scoped in SQLite.
        command.CommandText = """
            PRAGMA journal_mode=WAL;
            PRAGMA synchronous=NORMAL;
            PRAGMA temp_store=MEMORY;
            PRAGMA cache_size=-262144;
            PRAGMA mmap_size=536870912;
            PRAGMA busy_timeout=30000;
            PRAGMA foreign_keys=ON;
            """;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads the metadata revision counter. A missing row or a value that does not parse both give
    /// 0.
    /// </summary>
    public static long ReadRevision(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT value FROM catalog_state WHERE key = 'metadata_revision';
            """;
        // The value is stored as text, so it is parsed here; for example "42" becomes 42.
        return long.TryParse(command.ExecuteScalar()?.ToString(), out var revision)
            ? revision
            : 0;
    }

    /// <summary>
    /// Creates the counter as "1" on first use, otherwise adds one; "41" becomes "42". Runs in the
    /// caller's transaction, so the bump commits or rolls back with the caller's changes.
    /// </summary>
    public static void IncrementRevision(SqliteConnection connection,
        SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO catalog_state(key, value)
            VALUES('metadata_revision', '1')
            ON CONFLICT(key) DO UPDATE SET value =
                CAST(CAST(value AS INTEGER) + 1 AS TEXT);
            """;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The JSON form a value is stored in, as the payload columns hold it.
    /// </summary>
    public static string SaveJson<T>(T value) => System.Text.Json.JsonSerializer.Serialize(value);

    /// <summary>
    /// Returns null when the key has no row. The command sets no transaction, so it is called here
    /// before BeginTransaction.
    /// </summary>
    public static string? ReadState(SqliteConnection connection, string key) {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM catalog_state WHERE key = $key;";
        command.Parameters.AddWithValue("$key", key);
        return command.ExecuteScalar()?.ToString();
    }

    /// <summary>
    /// Inserts or overwrites the key in the caller's transaction; a second write to the same key
    /// replaces the first.
    /// </summary>
    public static void WriteState(SqliteConnection connection,
        SqliteTransaction transaction, string key, string value) {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO catalog_state(key, value) VALUES($key, $value)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value;
            """;
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Truncates the write-ahead log from an ephemeral, unpooled connection
    /// after clearing all connection pools.
    /// </summary>
    public static void Checkpoint()
    {
        try
        {
            // Closes idle pooled connections first. A TRUNCATE checkpoint can only reset the log
            // while no other connection is still reading from it, and connections currently in use
            // are not affected.
            SqliteConnection.ClearAllPools();
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = DatabasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Private,
                Pooling = false,
                DefaultTimeout = 30,
            }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            // SQLite reports an incomplete checkpoint in its result row instead of throwing;
            // ExecuteNonQuery does not read that row.
            command.CommandText = """
                PRAGMA busy_timeout=30000;
                PRAGMA wal_checkpoint(TRUNCATE);
                """;
            command.ExecuteNonQuery();
        }
        catch (SqliteException)
        {
            // A locked database is a safe no-op; user data remains intact.
        }
    }
}
