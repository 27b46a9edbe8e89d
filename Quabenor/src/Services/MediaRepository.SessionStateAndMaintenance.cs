/*
 * Stores per-session watch progress and custom playlists in a SQLite catalog, and runs bounded
 * health probes against that same database file. Loading can first import the session's in-memory
 * progress and playlists into SQLite, clearing the tables beforehand. It then reads the rows back
 * into the session and caches a snapshot of what is stored (_savedProgress, _savedPlaylists).
 * Saving diffs the session against whatever the last load or save cached, writes only changed or
 * removed rows plus a new revision in one transaction, and swaps in the new caches only after
 * commit. Both session paths hold _sessionGate and share _sessionMediaRevision, while maintenance
 * stages open their own unpooled connections.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using FusePlayer.Models;

namespace FusePlayer.Services;

public sealed partial class MediaRepository
{
    /// <summary>
    /// Loads progress and playlist state into the already-open user session.
    /// A one-time migration imports the current JSON payload only when SQLite has
    /// no newer accepted revision. Failures preserve the committed JSON session.
    /// </summary>
    public void LoadSessionMediaState(PlayerSession session, bool allowMigration = true, bool failOnError = false)
    {
        // This is the same lock SaveSessionMediaState takes, so a load can never interleave with a
        // save's diff and cache replacement.
        lock (_sessionGate)
        {
            try
            {
                using var connection = QuabenorCatalogDatabase.OpenConnection();
                // A missing or unparsable stored revision reads as 0, so any positive session
                // revision counts as newer.
                long sqliteRevision = long.TryParse(
                    QuabenorCatalogDatabase.ReadState(connection, "session_media_revision"),
                    out long storedRevision) ? storedRevision : 0L;
                bool migrated = QuabenorCatalogDatabase.ReadState(
                    connection,
                    "session_media_migrated") == "1";

                // Import happens when SQLite was never marked migrated or the session is ahead.
                // For example, stored 100 with session 150 imports the session, while session 90
                // skips import and the read-back overwrites the session.
                if (allowMigration && (!migrated || session.MediaStateRevision > sqliteRevision))
                {
                    // Clearing and rewriting share one transaction, so any failure before Commit
                    // leaves the previous rows in place.
                    using var transaction = connection.BeginTransaction();
                    using (var clear = connection.CreateCommand())
                    {
                        clear.Transaction = transaction;
                        // The import is a full replacement: every progress and playlist row is
                        // emptied so entries absent from the session do not survive.
                        clear.CommandText = "DELETE FROM playlist_media; "
                            + "DELETE FROM custom_playlists; "
                            + "DELETE FROM media_progress;";
                        clear.ExecuteNonQuery();
                    }

                    // A null collection is treated as empty, so a session without progress still
                    // leaves the table cleared.
                    foreach (var pair in session.LibraryMediaProgress
                                ?? new Dictionary<string, MediaWatchProgressData>())
                        WriteProgress(connection, transaction, pair.Key, pair.Value);

                    var playlists = session.CustomPlaylists
                                    ?? new List<CustomPlaylistData>();
                    // Ordinals are 0-based positions in the session list, passed to WritePlaylist
                    // with each playlist.
                    int ordinal = 0;
                    foreach (var playlist in playlists)
                        WritePlaylist(connection, transaction, playlist, ordinal++);

                    // The new revision is the later of the current UTC ticks and one past both
                    // known revisions, so it rises even if the clock is behind. For example,
                    // stored 500, session 700 and clock 600 give 701.
                    long migratedRevision = Math.Max(
                        DateTime.UtcNow.Ticks,
                        Math.Max(sqliteRevision, session.MediaStateRevision) + 1);
                    QuabenorCatalogDatabase.WriteState(
                        connection,
                        transaction,
                        "session_media_revision",
                        migratedRevision.ToString());
                    QuabenorCatalogDatabase.WriteState(
                        connection,
                        transaction,
                        "session_media_migrated",
                        "1");
                    transaction.Commit();
                    // Updating the local copy makes the field and session stamps below carry the
                    // migrated revision, not the pre-import one.
                    sqliteRevision = migratedRevision;
                    Diagnostic?.Invoke(
                        "MEDIA_REPOSITORY_MIGRATION",
                        $"progress={session.LibraryMediaProgress?.Count ?? 0} "
                        + $"playlists={session.CustomPlaylists?.Count ?? 0}");
                }

                // Reading back always happens, so the session ends with the database view, with
                // locations resolved through media_entities, and the caches match the stored rows.
                ReadProgress(connection, session);
                ReadPlaylists(connection, session);
                // These assignments come only after both reads succeed, so on failure the previous
                // field and session revision are kept.
                _sessionMediaRevision = sqliteRevision;
                session.MediaStateRevision = sqliteRevision;
            }
            catch (Exception ex) when (ex is SqliteException
                                           or IOException
                                           or JsonException
                                           or ArgumentException)
            {
                // Only these four exception types are caught. Any other type propagates whatever
                // failOnError says.
                Diagnostic?.Invoke(
                    "MEDIA_REPOSITORY_RECOVERY",
                    "source=session reason=" + ex.GetType().Name);
                // A bare throw rethrows with the original stack once the diagnostic is logged.
                if (failOnError) throw;
            }
        }
    }

    /// <summary>
    /// Persists only changed progress/playlist rows and one atomically committed
    /// revision stamp.
    /// </summary>
    public bool SaveSessionMediaState(PlayerSession session)
    {
        // The lock covers the diff, the transaction and the cache swap, so two saves cannot
        // compute diffs against the same stale cache.
        lock (_sessionGate)
        {
            try
            {
                // With a null progress map, every cached location counts as removed below.
                var currentProgress = session.LibraryMediaProgress
                                      ?? new Dictionary<string, MediaWatchProgressData>();
                var currentPlaylists = session.CustomPlaylists
                                       ?? new List<CustomPlaylistData>();

                // A location is dirty when it is absent from the cache or any stored value
                // differs; update times are compared as exact tick counts.
                var dirtyProgress = currentProgress
                    .Where(pair => !_savedProgress.TryGetValue(pair.Key, out var saved)
                                   || saved.Position != pair.Value.PositionMilliseconds
                                   || saved.Duration != pair.Value.DurationMilliseconds
                                   || saved.Watched != pair.Value.IsWatched
                                   || saved.UpdatedTicks != pair.Value.UpdatedUtc.Ticks)
                    .ToArray();
                // Blank-id playlists are dropped before ordinals are assigned, so ordinals count
                // only kept playlists. The fingerprint prefixes the ordinal to the JSON, so the
                // second kept playlist gets "1:{...}" and moving a playlist makes it dirty even
                // with unchanged contents.
                var serializedPlaylists = currentPlaylists
                    .Where(playlist => !string.IsNullOrWhiteSpace(playlist.Id))
                    .Select((playlist, ordinal) =>
                        (Playlist: playlist,
                         Ordinal: ordinal,
                         Fingerprint: ordinal + ":"
                                      + JsonSerializer.Serialize(playlist)))
                    .ToArray();
                // A playlist is dirty when its id is new to the cache or its fingerprint changed.
                var dirtyPlaylists = serializedPlaylists
                    .Where(item => !_savedPlaylists.TryGetValue(
                                       item.Playlist.Id, out var fingerprint)
                                   || fingerprint != item.Fingerprint)
                    .ToArray();
                // Ids that are cached but no longer present are compared case-insensitively,
                // matching how the cache is keyed after a save.
                var removedPlaylists = _savedPlaylists.Keys
                    .Except(serializedPlaylists.Select(item => item.Playlist.Id),
                            StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                var removedProgress = _savedProgress.Keys
                    .Except(currentProgress.Keys, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // When nothing changed, no connection is opened and the revision stays put; the
                // session is simply re-stamped with the current one.
                if (dirtyProgress.Length == 0 && dirtyPlaylists.Length == 0
                    && removedPlaylists.Length == 0 && removedProgress.Length == 0)
                {
                    session.MediaStateRevision = _sessionMediaRevision;
                    return true;
                }
                using var connection = QuabenorCatalogDatabase.OpenConnection();
                using var transaction = connection.BeginTransaction();
                // Changes go to a working copy of the cache, replacing the field only after
                // commit, so a failed transaction leaves the old cache to diff against next time.
                var nextProgress = new Dictionary<string, SavedProgress>(
                    _savedProgress, StringComparer.OrdinalIgnoreCase);
                foreach (var pair in dirtyProgress)
                        nextProgress[pair.Key] = WriteProgress(
                            connection, transaction, pair.Key, pair.Value);
                // These are the entity keys still referenced by locations present in the session,
                // collected after the dirty writes so newly resolved keys count.
                var liveLocalKeys = nextProgress
                    .Where(pair => currentProgress.ContainsKey(pair.Key))
                    .Select(pair => pair.Value.EntityKey)
                    .ToHashSet(StringComparer.Ordinal);
                foreach (var location in removedProgress)
                {
                    // A row is kept when the location was not cached or another live location
                    // carries the same entity key, since deleting it would erase that location's
                    // progress.
                    if (!nextProgress.Remove(location, out var removed)
                        || liveLocalKeys.Contains(removed.EntityKey)) continue;
                    using var command = connection.CreateCommand();
                    command.Transaction = transaction;
                    command.CommandText = "DELETE FROM media_progress "
                                          + "WHERE entity_key = $key;";
                    command.Parameters.AddWithValue("$key", removed.EntityKey);
                    command.ExecuteNonQuery();
                }
                // Changed playlists are rewritten with their current ordinal, so reordering
                // persists through this same path.
                foreach (var item in dirtyPlaylists)
                    WritePlaylist(connection, transaction,
                                  item.Playlist, item.Ordinal);
                foreach (var id in removedPlaylists)
                {
                    using var command = connection.CreateCommand();
                    command.Transaction = transaction;
                    command.CommandText = "DELETE FROM custom_playlists "
                                          + "WHERE playlist_id = $id;";
                    command.Parameters.AddWithValue("$id", id);
                    command.ExecuteNonQuery();
                }
                // The revision follows the same monotonic rule as migration, based only on the
                // cached revision. For example, field 1000 with clock 900 gives 1001.
                long revision = Math.Max(DateTime.UtcNow.Ticks,
                                          _sessionMediaRevision + 1);
                QuabenorCatalogDatabase.WriteState(
                    connection, transaction, "session_media_revision",
                    revision.ToString());
                // All field updates follow the commit, so in-memory state never claims rows that
                // were rolled back.
                transaction.Commit();
                _sessionMediaRevision = revision;
                session.MediaStateRevision = revision;
                _savedProgress = nextProgress;
                // The playlist cache is rebuilt from every kept playlist, not only the dirty ones,
                // so unchanged entries keep their fingerprints.
                _savedPlaylists = serializedPlaylists.ToDictionary(
                    item => item.Playlist.Id, item => item.Fingerprint,
                    StringComparer.OrdinalIgnoreCase);
                Diagnostic?.Invoke(
                    "MEDIA_REPOSITORY_COMMIT",
                    $"progress={dirtyProgress.Length} "
                    + $"playlists={dirtyPlaylists.Length} "
                    + $"removed={removedProgress.Length + removedPlaylists.Length}");
                // One notification goes out per kind after commit, and only for kinds that
                // actually changed.
                if (dirtyProgress.Length + removedProgress.Length > 0)
                    PublishChange(new MediaRepositoryChange("progress"));
                if (dirtyPlaylists.Length + removedPlaylists.Length > 0)
                    PublishChange(new MediaRepositoryChange("playlist"));
                return true;
            }
            catch (Exception ex) when (ex is SqliteException
                                           or IOException
                                           or JsonException
                                           or ArgumentException)
            {
                // On failure the session revision moves past the last committed one. A later
                // LoadSessionMediaState with migration allowed then sees the session as newer than
                // the stored revision and reimports it.
                session.MediaStateRevision = Math.Max(
                    DateTime.UtcNow.Ticks, _sessionMediaRevision + 1);
                Diagnostic?.Invoke(
                    "MEDIA_REPOSITORY_WRITE_FAILED",
                    "source=session reason=" + ex.GetType().Name);
                return false;
            }
        }
    }

    /// <summary>
    /// Upserts one progress row keyed by the resolved media id, or by "location:" plus the raw
    /// location when none resolves. For example, a relative "a.mkv" is stored under
    /// "location:a.mkv" with a NULL media_id. It returns the values written, for the caller's
    /// cache.
    /// </summary>
    private static SavedProgress WriteProgress(
        SqliteConnection connection, SqliteTransaction transaction,
        string location, MediaWatchProgressData progress)
    {
        string? mediaId = ResolveLocalMediaId(
            connection, transaction, location);
        var entityKey = mediaId ?? "location:" + location;
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"INSERT INTO media_progress(entity_key, media_id, location,
    position_ms, duration_ms, is_watched, updated_ticks)
VALUES($key, $id, $location, $position, $duration, $watched, $updated)
ON CONFLICT(entity_key) DO UPDATE SET
    media_id=excluded.media_id,
    location=excluded.location,
    position_ms=excluded.position_ms,
    duration_ms=excluded.duration_ms,
    is_watched=excluded.is_watched,
    updated_ticks=excluded.updated_ticks;";
        command.Parameters.AddWithValue("$key", entityKey);
        command.Parameters.AddWithValue("$id", mediaId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$location", location);
        command.Parameters.AddWithValue("$position", progress.PositionMilliseconds);
        command.Parameters.AddWithValue("$duration", progress.DurationMilliseconds);
        // The watched flag is stored as the integer 0 or 1; ReadProgress treats any nonzero value
        // as watched.
        command.Parameters.AddWithValue("$watched", progress.IsWatched ? 1 : 0);
        command.Parameters.AddWithValue("$updated", progress.UpdatedUtc.Ticks);
        command.ExecuteNonQuery();
        return new SavedProgress(entityKey, progress.PositionMilliseconds,
                                 progress.DurationMilliseconds, progress.IsWatched,
                                 progress.UpdatedUtc.Ticks);
    }

    /// <summary>
    /// Only non-blank, fully qualified paths are handed to EnsureMediaId; relative paths and blanks
    /// return null. An ArgumentException from EnsureMediaId also yields null, so WriteProgress
    /// falls back to a location key instead of failing the save.
    /// </summary>
    private static string? ResolveLocalMediaId(
        SqliteConnection connection, SqliteTransaction transaction,
        string location)
    {
        if (string.IsNullOrWhiteSpace(location)
            || !System.IO.Path.IsPathFullyQualified(location))
            return null;
        try
        {
            return QuabenorCatalogDatabase.EnsureMediaId(
                connection, transaction, location, null);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Rebuilds the session's progress map and the save cache from every media_progress row. The
    /// left join prefers the entity's current file_path and falls back to the stored location. Both
    /// maps are case-insensitive, so a later row overwrites an earlier one that differs only by
    /// case.
    /// </summary>
    private void ReadProgress(SqliteConnection connection, PlayerSession session)
    {
        var progress = new Dictionary<string, MediaWatchProgressData>(
            StringComparer.OrdinalIgnoreCase);
        var saved = new Dictionary<string, SavedProgress>(
            StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT p.entity_key,
       COALESCE(e.file_path, p.location),
       p.position_ms, p.duration_ms, p.is_watched,
       p.updated_ticks
FROM media_progress AS p
LEFT JOIN media_entities AS e ON e.media_id = p.media_id;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            string location = reader.GetString(1);
            // The session gets ticks clamped to the DateTime range, while the cache keeps the raw
            // value. An out-of-range stored value therefore compares unequal at the next save, and
            // that row is rewritten.
            long updatedTicks = reader.GetInt64(5);
            var value = new MediaWatchProgressData
            {
                PositionMilliseconds = reader.GetInt64(2),
                DurationMilliseconds = reader.GetInt64(3),
                IsWatched = reader.GetInt64(4) != 0L,
                UpdatedUtc = new DateTime(
                    Math.Clamp(updatedTicks, DateTime.MinValue.Ticks,
                               DateTime.MaxValue.Ticks),
                    DateTimeKind.Utc)
            };
            progress[location] = value;
            saved[location] = new SavedProgress(
                reader.GetString(0), value.PositionMilliseconds,
                value.DurationMilliseconds, value.IsWatched, updatedTicks);
        }
        session.LibraryMediaProgress = progress;
        _savedProgress = saved;
    }

    /// <summary>
    /// Runs one diagnostic stage and returns its findings with file sizes, entity count and
    /// reclaimable bytes. A missing database file gives an empty, all-zero result without opening
    /// anything. Only WalCheckpoint and Statistics get a writable connection; every other stage
    /// opens read-only.
    /// </summary>
    internal SqlMaintenanceProbeResult RunSqlMaintenanceStage(
        SqlMaintenanceStage stage,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (!File.Exists(QuabenorCatalogDatabase.DatabasePath))
            return new SqlMaintenanceProbeResult(
                stage, Array.Empty<SqlMaintenanceFinding>(),
                0, 0, 0, 0, false);
        using var connection = stage is SqlMaintenanceStage.WalCheckpoint
                                         or SqlMaintenanceStage.Statistics
            ? OpenMaintenanceWriteConnection()
            : OpenMaintenanceReadConnection();
        using var command = connection.CreateCommand();
        // Each statement is limited to 2 seconds, keeping a probe short even when the database is
        // locked.
        command.CommandTimeout = 2;
        using var interrupt = RegisterSqliteInterrupt(connection, cancellation);
        var findings = new List<SqlMaintenanceFinding>();
        // Sizes are captured before the stage runs, so the WAL threshold checks below see the
        // pre-checkpoint size.
        long databaseBytes = SafeFileLength(QuabenorCatalogDatabase.DatabasePath);
        long walBytes = SafeFileLength(QuabenorCatalogDatabase.DatabasePath + "-wal");
        long entityCount = 0, reclaimable = 0;
        bool checkpointComplete = false;
        try
        {
            switch (stage)
            {
                case SqlMaintenanceStage.QuickCheck:
                    // The 1 limits quick_check to a single problem message. Any result other than
                    // "ok", including a null result, becomes a finding with true as its final
                    // argument.
                    command.CommandText = "PRAGMA quick_check(1);";
                    string result = (command.ExecuteScalar()?.ToString()
                                     ?? "Aucun résultat SQLite");
                    UiPerformanceTrace.Event("SQL_QUICK_CHECK", result);
                    if (!string.Equals(result, "ok",
                                       StringComparison.OrdinalIgnoreCase))
                        findings.Add(new SqlMaintenanceFinding(
                            "sqlite-quick-check", result, true));
                    break;
                case SqlMaintenanceStage.Indexes:
                    command.CommandText = "SELECT name FROM sqlite_master "
                                          + "WHERE type='index';";
                    // Index names are compared case-sensitively against the MaintenanceIndexes
                    // keys, and each absent key yields its own finding.
                    var present = new HashSet<string>(StringComparer.Ordinal);
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            cancellation.ThrowIfCancellationRequested();
                            present.Add(reader.GetString(0));
                        }
                    foreach (var missing in MaintenanceIndexes.Keys
                                 .Where(name => !present.Contains(name)))
                        findings.Add(new SqlMaintenanceFinding(
                            "index-missing:" + missing,
                            "Index standard absent : " + missing, false));
                    UiPerformanceTrace.Event("SQL_INDEX_CHECK",
                                             $"missing={findings.Count}");
                    break;
                case SqlMaintenanceStage.WalCheckpoint:
                    // The checkpoint runs only once the WAL reaches 32 MiB, and PASSIVE does not
                    // wait for readers or writers. SQLite returns busy, WAL frames and
                    // checkpointed frames, so any checkpointed frame marks checkpointComplete.
                    if (walBytes >= 32L * 1024 * 1024)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        command.CommandText = "PRAGMA wal_checkpoint(PASSIVE);";
                        using var reader = command.ExecuteReader();
                        if (reader.Read())
                        {
                            int busy = reader.GetInt32(0),
                                frames = reader.GetInt32(1),
                                done = reader.GetInt32(2);
                            checkpointComplete = done > 0;
                            UiPerformanceTrace.Event(
                                "SQL_WAL_CHECKPOINT",
                                $"busy={busy} frames={frames} done={done} bytes={walBytes}");
                            // A busy checkpoint is reported only when the WAL also exceeds 256
                            // MiB; smaller busy cases are only traced.
                            if (busy != 0 && walBytes > 256L * 1024 * 1024)
                                findings.Add(new SqlMaintenanceFinding(
                                    "wal-stalled",
                                    "Le checkpoint passif est retenu par "
                                    + "des lecteurs actifs.", false));
                        }
                    }
                    break;
                case SqlMaintenanceStage.Relations:
                    // foreign_key_check returns one row per violation, so reading the first row is
                    // enough for a single finding.
                    command.CommandText = "PRAGMA foreign_key_check;";
                    using (var reader = command.ExecuteReader())
                        if (reader.Read())
                            findings.Add(new SqlMaintenanceFinding(
                                "foreign-key-invalid",
                                "Une relation SQLite déclarée est invalide.",
                                true));
                    cancellation.ThrowIfCancellationRequested();
                    // Each query stops at LIMIT 1, and ExecuteScalar returns null when no row
                    // matches. A non-null value therefore means at least one orphan, giving at
                    // most one finding per kind.
                    foreach (var orphan in new[]
                    {
                        ("playlist-media-orphan", """
SELECT 1 FROM playlist_media pm LEFT JOIN custom_playlists p
ON p.playlist_id=pm.playlist_id WHERE p.playlist_id IS NULL LIMIT 1;
"""),
                        ("playlist-media-id-orphan", """
SELECT 1 FROM playlist_media pm LEFT JOIN media_entities m
ON m.media_id=pm.media_id WHERE pm.media_id IS NOT NULL
AND m.media_id IS NULL LIMIT 1;
"""),
                        ("cast-media-orphan", """
SELECT 1 FROM media_cast c LEFT JOIN media_metadata m
ON m.file_path=c.file_path WHERE m.file_path IS NULL LIMIT 1;
"""),
                        ("progress-media-id-orphan", """
SELECT 1 FROM media_progress p LEFT JOIN media_entities m
ON m.media_id=p.media_id WHERE p.media_id IS NOT NULL
AND m.media_id IS NULL LIMIT 1;
""")
                    })
                    {
                        cancellation.ThrowIfCancellationRequested();
                        command.CommandText = orphan.Item2;
                        if (command.ExecuteScalar() is not null)
                            findings.Add(new SqlMaintenanceFinding(
                                orphan.Item1,
                                "Relation orpheline détectée; examen requis.",
                                false));
                    }
                    UiPerformanceTrace.Event("SQL_ORPHAN_CHECK",
                                             $"issues={findings.Count}");
                    break;
                case SqlMaintenanceStage.Statistics:
                    cancellation.ThrowIfCancellationRequested();
                    // analysis_limit caps the rows ANALYZE samples per index, keeping optimize
                    // bounded. checkpointComplete is set here to report that the stage finished.
                    command.CommandText = "PRAGMA analysis_limit=1000; "
                                          + "PRAGMA optimize;";
                    command.ExecuteNonQuery();
                    checkpointComplete = true;
                    UiPerformanceTrace.Event("SQL_STATS_UPDATE", "bounded=true");
                    break;
                case SqlMaintenanceStage.Growth:
                    command.CommandText = "PRAGMA page_count;";
                    long pageCount = Convert.ToInt64(command.ExecuteScalar());
                    command.CommandText = "PRAGMA freelist_count;";
                    long freelist = Convert.ToInt64(command.ExecuteScalar());
                    command.CommandText = "PRAGMA page_size;";
                    long pageSize = Convert.ToInt64(command.ExecuteScalar());
                    command.CommandText = "SELECT count(*) FROM media_entities;";
                    entityCount = Convert.ToInt64(command.ExecuteScalar());
                    // Reclaimable bytes are free pages times page size. For example, 100000 pages
                    // of 4096 bytes with 40000 free is 40% free and 163840000 bytes, which is
                    // flagged as 156 MB.
                    reclaimable = freelist * pageSize;
                    // Integer division floors the percentage, so 29.9% free reads as 29 and is not
                    // flagged. Both conditions must hold, and pageCount 0 skips the division.
                    if (pageCount > 0 && freelist * 100 / pageCount >= 30
                        && reclaimable > 128L * 1024 * 1024)
                        findings.Add(new SqlMaintenanceFinding(
                            "compaction-candidate",
                            $"Environ {reclaimable / 1048576} Mo potentiellement "
                            + "récupérables. Aucune compaction automatique.",
                            false));
                    // A WAL over 256 MiB is reported here even when no checkpoint stage ran.
                    if (walBytes > 256L * 1024 * 1024)
                        findings.Add(new SqlMaintenanceFinding(
                            "wal-large",
                            $"WAL de {walBytes / 1048576} Mo; vérification nécessaire.",
                            false));
                    UiPerformanceTrace.Event(
                        "SQL_COMPACTION_EVALUATED",
                        $"pages={pageCount} free={freelist} reclaim={reclaimable}");
                    break;
            }
        }
        catch (SqliteException) when (cancellation.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellation);
        }
        // This final check makes a cancellation arriving after the last statement still throw
        // instead of returning partial findings.
        cancellation.ThrowIfCancellationRequested();
        return new SqlMaintenanceProbeResult(
            stage, findings, databaseBytes, walBytes,
            entityCount, reclaimable, checkpointComplete);
    }

    /// <summary>
    /// Only names present in MaintenanceIndexes are accepted, and the SQL comes from that map, not
    /// from the caller. The statement runs in a transaction with a 10-second timeout. A
    /// cancellation noticed after it ran throws before Commit, so disposing the transaction rolls
    /// it back. The method returns true only after commit; failures throw.
    /// </summary>
    internal bool RebuildExpectedIndex(
        string name,
        CancellationToken cancellation)
    {
        if (!MaintenanceIndexes.TryGetValue(name, out string? sql))
            throw new ArgumentException("Index non autorisé.", nameof(name));
        cancellation.ThrowIfCancellationRequested();
        using var connection = OpenMaintenanceWriteConnection();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandTimeout = 10;
        command.CommandText = sql;
        using var interrupt = RegisterSqliteInterrupt(connection, cancellation);
        command.ExecuteNonQuery();
        cancellation.ThrowIfCancellationRequested();
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Read-only mode keeps diagnostic stages from writing. With pooling off, disposing the
    /// connection releases the database file, and the 2-second default matches the probe command
    /// timeout.
    /// </summary>
    private static SqliteConnection OpenMaintenanceReadConnection()
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = QuabenorCatalogDatabase.DatabasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            DefaultTimeout = 2
        };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// The write connection waits at most 1 second by default for locks, so a busy database fails
    /// quickly rather than stalling maintenance.
    /// </summary>
    private static SqliteConnection OpenMaintenanceWriteConnection()
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = QuabenorCatalogDatabase.DatabasePath,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false,
            DefaultTimeout = 1
        };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }
}
