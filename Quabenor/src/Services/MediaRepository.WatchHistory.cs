/*
 * Records playback intervals into the SQLite watch history and keeps derived aggregates in step:
 * daily and group play time, per-media completion state, and counted viewings. A write validates
 * each interval, resolves its media id from a local path and through the alias chain, and drops
 * intervals covered by a restore marker. It then inserts the interval and folds it into the
 * aggregates, but only while catalog_state holds aggregate version "2". Out-of-order starts or
 * corrupt coverage set the version to "0" and change the history epoch. EnsureWatchAggregates then
 * rebuilds into temp tables and swaps them in, refusing if the epoch moved in the meantime; cached
 * statistics read as null until the version is "2" again.
 */
using FusePlayer.Models;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace FusePlayer.Services;

public sealed partial class MediaRepository
{
    /// <summary>
    /// When the token is cancelled, calls sqlite3_interrupt on the connection's native handle so a
    /// running statement aborts. The connection is passed as callback state to the static lambda,
    /// and nothing happens if the handle is already null. The caller owns the returned registration
    /// and must dispose it to detach the callback.
    /// </summary>
    private static CancellationTokenRegistration RegisterSqliteInterrupt(SqliteConnection connection, CancellationToken cancellation)
        => cancellation.Register(static state =>
        {
            var handle = ((SqliteConnection)state!).Handle;
            if (handle is not null) SQLitePCL.raw.sqlite3_interrupt(handle);
        }, connection);

    /// <summary>
    /// Returns 0 for a missing file and also when reading the length fails with an I/O or access
    /// error, so 0 does not prove the file is empty.
    /// </summary>
    private static long SafeFileLength(string path)
    {
        try
        {
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        }
        catch (IOException) { return 0; }
        catch (UnauthorizedAccessException) { return 0; }
    }

    /// <summary>
    /// Raised synchronously on the calling thread, after a commit that stored at least one new
    /// interval or after a forced rebuild.
    /// </summary>
    internal event Action? WatchHistoryChanged;

    /// <summary>
    /// Binds the command to the transaction, which Microsoft.Data.Sqlite requires while a
    /// transaction is pending on the connection. Parameter types are inferred by AddWithValue, and
    /// the caller disposes the command.
    /// </summary>
    private static SqliteCommand StatsCommand(SqliteConnection connection, SqliteTransaction? transaction,
        string sql, params (string Name, object Value)[] values)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        return command;
    }

    /// <summary>
    /// Retries once. A corrupt coverage row rolls back the first attempt, because its transaction
    /// is disposed without commit. The aggregates are then marked stale, and a second failure
    /// propagates to the caller.
    /// </summary>
    internal void RecordWatchIntervals(IReadOnlyList<WatchInterval> intervals, CancellationToken token)
    {
        try { RecordWatchIntervalsCore(intervals, token); }
        catch (InvalidWatchAggregateException)
        {
            InvalidateWatchAggregates();
            RecordWatchIntervalsCore(intervals, token);
        }
    }

    /// <summary>
    /// Uses its own connection and commits at once. Version "0" stops incremental accumulation and
    /// makes cached reads return null. The new 32-hex-digit epoch makes a rebuild that is still
    /// running fail at finalization.
    /// </summary>
    private static void InvalidateWatchAggregates()
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        using var transaction = connection.BeginTransaction();
        QuabenorCatalogDatabase.WriteState(connection, transaction, "watch_aggregate_version", "0");
        QuabenorCatalogDatabase.WriteState(connection, transaction, "watch_history_epoch",
            Guid.NewGuid().ToString("N"));
        transaction.Commit();
    }

    /// <summary>
    /// A marker is a zero-width position report with no played time, such as From=To=5000,
    /// Played=0, MaximumPosition=5000. From=To=0 with no maximum position and no watched flag is
    /// not a marker and is rejected.
    /// </summary>
    internal static void ValidateWatchInterval(WatchInterval source)
    {
        bool marker = source.PlayedMilliseconds == 0 && source.FromMilliseconds == source.ToMilliseconds
                      && (source.MaximumPositionMilliseconds > 0 || source.ReachedWatched);
        // Because && binds tighter than ||, only the played and range-width test is waived for
        // markers. The negative, tick and day-format checks still apply to every interval.
        if (string.IsNullOrWhiteSpace(source.Id) || string.IsNullOrWhiteSpace(source.SessionId)
            || string.IsNullOrWhiteSpace(source.GroupId)
            || source.PlayedMilliseconds < 0
            || source.EndedTicks < source.StartedTicks
            || (!marker && (source.PlayedMilliseconds == 0 || source.ToMilliseconds <= source.FromMilliseconds)
                || source.FromMilliseconds < 0 || source.ToMilliseconds < 0 || source.DurationMilliseconds < 0
                || source.MaximumPositionMilliseconds < 0
                || source.StartedTicks <= 0 || source.EndedTicks > DateTime.MaxValue.Ticks
                || !DateTime.TryParseExact(source.LocalDay, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out _)))
            throw new InvalidDataException("Intervalle de lecture invalide.");
    }

    /// <summary>
    /// Follows old_media_id to media_id links until none is found. The seen set ends cycles: A→B→A
    /// adds A, moves to B, moves back to A, then stops and returns A.
    /// </summary>
    internal static string ResolveWatchMediaAlias(SqliteConnection connection, SqliteTransaction? transaction,
        string id)
    {
        var seen = new HashSet<string>();
        while (seen.Add(id))
        {
            using var command = StatsCommand(connection, transaction,
                @"SELECT media_id FROM watch_media_aliases WHERE old_media_id=$id;", ("$id", id));
            // A null or non-string result means no alias exists, so the current id is canonical.
            if (command.ExecuteScalar() is not string canonical) break;
            id = canonical;
        }
        return id;
    }

    private void RecordWatchIntervalsCore(IReadOnlyList<WatchInterval> intervals, CancellationToken token)
    {
        // An empty batch opens no connection and raises no event.
        if (intervals.Count == 0) return;
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        using var transaction = connection.BeginTransaction();
        using var versionCommand = StatsCommand(connection, transaction,
            @"SELECT value FROM catalog_state WHERE key='watch_aggregate_version';");
        // Only version "2" means the live aggregate tables match the stored intervals and may be
        // updated incrementally.
        bool aggregatesCurrent = versionCommand.ExecuteScalar()?.ToString() == "2";
        if (!aggregatesCurrent)
        {
            using var countCommand = StatsCommand(connection, transaction,
                @"SELECT 1 FROM watch_intervals LIMIT 1;");
            if (countCommand.ExecuteScalar() is null)
            {
                // Old legacy/empty datasets may rebuild immediately. Existing
                // history must not be scanned or recounted on the write path.
                using var clear = StatsCommand(connection, transaction, @"
                    DELETE FROM watch_daily; DELETE FROM watch_groups;
                    DELETE FROM watch_viewings; DELETE FROM watch_coverage;");
                clear.ExecuteNonQuery();
                QuabenorCatalogDatabase.WriteState(connection, transaction, "watch_aggregate_version", "2");
                aggregatesCurrent = true;
            }
        }
        // Each key suffix is a media id or "*" for all media, and its value is a tick cutoff.
        // Values that do not parse as long are ignored.
        var restores = new Dictionary<string, long>();
        using (var restoreCommand = StatsCommand(connection, transaction,
            @"SELECT key,value FROM catalog_state
              WHERE key LIKE 'watch_history_restore:%';"))
        using (var restoreReader = restoreCommand.ExecuteReader())
            while (restoreReader.Read())
                if (long.TryParse(restoreReader.GetString(1), out long restoredTicks))
                    restores[restoreReader.GetString(0)
                        ["watch_history_restore:".Length..]] = restoredTicks;
        int recorded = 0;
        // High-water mark of started_ticks, 0 when no interval is stored. Later intervals are
        // compared with it to detect out-of-order writes.
        using var waterCommand = StatsCommand(connection, transaction,
            @"SELECT COALESCE(MAX(started_ticks),0) FROM watch_intervals;");
        long maximumStartedTicks = Convert.ToInt64(waterCommand.ExecuteScalar());
        // Sorting by start keeps the batch chronological, so only intervals older than something
        // already stored can trigger invalidation.
        foreach (var sourceInterval in intervals.OrderBy(static item => item.StartedTicks))
        {
            token.ThrowIfCancellationRequested();
            ValidateWatchInterval(sourceInterval);
            using var existing = StatsCommand(connection, transaction,
                @"SELECT 1 FROM watch_intervals WHERE interval_id=$id;", ("$id", sourceInterval.Id));
            // Intervals whose id is already stored are skipped before any lookup, so replaying a
            // batch records nothing twice.
            if (existing.ExecuteScalar() is not null) continue;
            string mediaId = sourceInterval.MediaId;
            if (string.IsNullOrWhiteSpace(mediaId))
            {
                // Without a media id, only a fully qualified local path can be resolved. Relative
                // paths and anything containing "://" are dropped silently.
                if (!Path.IsPathFullyQualified(sourceInterval.Location)
                    || sourceInterval.Location.Contains("://", StringComparison.Ordinal)) continue;
                using var lookup = StatsCommand(connection, transaction,
                    @"SELECT media_id FROM media_entities WHERE file_path=$path;",
                    ("$path", Path.GetFullPath(sourceInterval.Location)));
                mediaId = lookup.ExecuteScalar()?.ToString() ?? "";
                // An uncatalogued path is skipped when the file is gone; when the file still
                // exists, EnsureMediaId gives it an identity.
                if (mediaId.Length == 0 && !File.Exists(sourceInterval.Location))
                {
                    UiPerformanceTrace.Event("WATCH_SESSION_UNRESOLVED", "physical_identity_missing=true");
                    continue;
                }
                if (mediaId.Length == 0)
                    mediaId = QuabenorCatalogDatabase.EnsureMediaId(connection, transaction, sourceInterval.Location);
            }
            // Ids supplied on the interval also go through the alias chain, so aggregates always
            // key on the canonical id.
            mediaId = ResolveWatchMediaAlias(connection, transaction, mediaId);
            // Restore cutoffs compare EndedTicks inclusively against the canonical id. With a "*"
            // cutoff of 1000, an interval ending at 1000 is skipped and one ending at 1001 is
            // kept.
            if ((restores.TryGetValue("*", out long globalRestore) && sourceInterval.EndedTicks <= globalRestore)
                || (restores.TryGetValue(mediaId, out long mediaRestore)
                    && sourceInterval.EndedTicks <= mediaRestore)) continue;
            // Completion cycles depend on order, so an interval starting before the newest stored
            // one cannot be folded in incrementally. The stale version and new epoch are written
            // inside this transaction, and the rest of the batch is inserted without accumulation.
            if (sourceInterval.StartedTicks < maximumStartedTicks && aggregatesCurrent)
            {
                aggregatesCurrent = false;
                QuabenorCatalogDatabase.WriteState(connection, transaction, "watch_aggregate_version", "0");
                QuabenorCatalogDatabase.WriteState(connection, transaction, "watch_history_epoch",
                    Guid.NewGuid().ToString("N"));
            }
            maximumStartedTicks = Math.Max(maximumStartedTicks, sourceInterval.StartedTicks);
            // The copy carries the canonical id into both the insert and the accumulation.
            var item = sourceInterval with { MediaId = mediaId };
            using var command = StatsCommand(connection, transaction, @"INSERT OR IGNORE INTO watch_intervals(interval_id,session_id,group_id,media_id,
    started_ticks,ended_ticks,local_day,played_ms,from_ms,to_ms,duration_ms,
    reached_watched,maximum_position_ms) VALUES(
    $id,$session,$group,$media,$start,$end,$day,$played,$from,$to,$duration,$watched,$maximum);",
                ("$id", item.Id), ("$session", item.SessionId), ("$group", item.GroupId),
                ("$media", mediaId), ("$start", item.StartedTicks), ("$end", item.EndedTicks),
                ("$day", item.LocalDay), ("$played", item.PlayedMilliseconds),
                ("$from", item.FromMilliseconds), ("$to", item.ToMilliseconds),
                ("$duration", item.DurationMilliseconds),
                ("$watched", item.ReachedWatched ? 1 : 0), ("$maximum", item.MaximumPositionMilliseconds));
            // Zero changed rows means the insert was ignored, so the interval is neither
            // accumulated nor counted.
            if (command.ExecuteNonQuery() == 0) continue;
            if (aggregatesCurrent) AccumulateWatchInterval(connection, transaction, item);
            recorded++;
        }
        // The commit comes before the event, so handlers read the new rows.
        transaction.Commit();
        if (recorded > 0)
        {
            UiPerformanceTrace.Event("WATCH_SESSION_RECORDED", $"intervals={recorded}");
            WatchHistoryChanged?.Invoke();
        }
    }

    /// <summary>
    /// Folds one interval into the four aggregate tables. An empty prefix targets the live tables
    /// and "temp.build_" targets the rebuild tables, so applying the same intervals in the same
    /// order gives the same result in either set.
    /// </summary>
    private static void AccumulateWatchInterval(SqliteConnection connection,
        SqliteTransaction transaction, WatchInterval item, string tablePrefix = "")
    {
        // Markers carry no played time, so they only update completion state below.
        if (item.PlayedMilliseconds > 0)
        {
            using var played = StatsCommand(connection, transaction, $@"
                INSERT INTO {tablePrefix}watch_daily VALUES($day,$media,$played)
                ON CONFLICT(local_day,media_id) DO UPDATE SET played_ms=played_ms+excluded.played_ms;
                INSERT INTO {tablePrefix}watch_groups VALUES($group,$day,$played)
                ON CONFLICT(group_id,local_day) DO UPDATE SET played_ms=played_ms+excluded.played_ms;",
                ("$day", item.LocalDay), ("$media", item.MediaId),
                ("$played", item.PlayedMilliseconds), ("$group", item.GroupId));
            played.ExecuteNonQuery();
        }

        // With no coverage row yet, accumulation starts from a default state and a completion
        // count of zero.
        var state = new WatchCompletionState();
        int count = 0;
        using (var coverage = StatsCommand(connection, transaction,
            "SELECT ranges_json,completed_count FROM "+tablePrefix+"watch_coverage WHERE media_id=$id;",
            ("$id", item.MediaId)))
        using (var reader = coverage.ExecuteReader())
            if (reader.Read())
            {
                try
                {
                    state = JsonSerializer.Deserialize<WatchCompletionState>(reader.GetString(0))
                            ?? throw new InvalidWatchAggregateException();
                    count = reader.GetInt32(1);
                    // Any broken invariant or unreadable JSON becomes
                    // InvalidWatchAggregateException, which the public wrappers answer by
                    // invalidating and retrying once.
                    if (count < 0 || state.MaximumPosition < 0 || state.CycleMaximumPosition < 0
                        || state.CycleMaximumPosition > state.MaximumPosition
                        || state.CyclePlayedMilliseconds < 0 || state.CompletedSessionId is null
                        || (count > 0 && state.CompletedSessionId.Length == 0)
                        || (state.AwaitingReplay && count == 0))
                        throw new InvalidWatchAggregateException();
                }
                catch (JsonException) { throw new InvalidWatchAggregateException(); }
            }

        // Without a positive duration only played time is counted; the coverage row is still
        // rewritten with its state unchanged.
        if (item.DurationMilliseconds > 0)
        {
            // The furthest known position is clamped to the duration. For duration 100000, max 0,
            // from 20000 and to 95000 this gives 95000; a to of 120000 gives 100000.
            long reachable = Math.Clamp(Math.Max(item.MaximumPositionMilliseconds,
                Math.Max(item.FromMilliseconds, item.ToMilliseconds)), 0, item.DurationMilliseconds);
            state.MaximumPosition = Math.Max(state.MaximumPosition, reachable);
            // After a completion, a new cycle starts only for a different session that actually
            // plays from within the first 20% of the duration. For one hour (3,600,000 ms) From
            // must be at most 720,000.
            if (state.AwaitingReplay && item.SessionId != state.CompletedSessionId
                && item.PlayedMilliseconds > 0 && item.FromMilliseconds <= item.DurationMilliseconds * 0.20)
            {
                state.AwaitingReplay = false;
                state.CycleMaximumPosition = 0;
                state.CyclePlayedMilliseconds = 0;
            }
            if (!state.AwaitingReplay)
            {
                state.CycleMaximumPosition = Math.Max(state.CycleMaximumPosition, reachable);
                state.CyclePlayedMilliseconds += item.PlayedMilliseconds;
                // The completion threshold lives in WatchCompletionPolicy.Reached, measured
                // against this cycle's furthest position.
                if (WatchCompletionPolicy.Reached(state.CycleMaximumPosition, item.DurationMilliseconds))
                {
                    // The first viewing needs any played time in the cycle; each later one needs
                    // at least 60,000 ms, so a marker or short skip to the end adds no repeat
                    // viewing.
                    if (state.CyclePlayedMilliseconds >= (count == 0
                        ? 1L : 60_000L))
                    {
                        // Ordinals are 1-based. The viewing row is keyed by the completing
                        // interval's id, and INSERT OR IGNORE keeps a repeat from failing.
                        int ordinal = ++count;
                        using var completed = StatsCommand(connection, transaction,
                            @"INSERT OR IGNORE INTO "+tablePrefix+"watch_viewings VALUES($id,$media,$day,$ticks,$ordinal);",
                            ("$id", item.Id), ("$media", item.MediaId), ("$day", item.LocalDay),
                            ("$ticks", item.EndedTicks), ("$ordinal", ordinal));
                        completed.ExecuteNonQuery();
                        // Further intervals add to the cycle only after a qualifying replay start
                        // resets it.
                        state.AwaitingReplay = true;
                        state.CompletedSessionId = item.SessionId;
                        // Repeat viewings are traced only on the live tables, not during rebuilds.
                        if (ordinal > 1 && tablePrefix.Length == 0)
                            UiPerformanceTrace.Event("REWATCH_DETECTED",
                                "position_threshold=80;measured_replay=true");
                    }
                }
            }
        }

        // The whole state is serialized and written back on every call, together with the
        // completion count.
        using var update = StatsCommand(connection, transaction,
            @"INSERT INTO "+tablePrefix+@"watch_coverage VALUES($id,$ranges,$count)
              ON CONFLICT(media_id) DO UPDATE SET ranges_json=excluded.ranges_json,
                  completed_count=excluded.completed_count;",
            ("$id", item.MediaId), ("$ranges", JsonSerializer.Serialize(state)),
            ("$count", count));
        update.ExecuteNonQuery();
    }

    /// <summary>
    /// Column order must match both SELECT lists in EnsureWatchAggregates. Location is left empty
    /// because it is not stored, and the stored media id is already canonical.
    /// </summary>
    private static WatchInterval ReadWatchInterval(SqliteDataReader reader)
    {
        return new WatchInterval(reader.GetString(0), reader.GetString(1),
            reader.GetString(2), reader.GetString(3), "",
            reader.GetInt64(4), reader.GetInt64(5), reader.GetString(6),
            reader.GetInt64(7), reader.GetInt64(8), reader.GetInt64(9),
            reader.GetInt64(10), reader.GetInt64(11) != 0,
            reader.GetInt64(12));
    }

    private static void EnsureWatchAggregates(SqliteConnection connection,
        CancellationToken token, bool force = false)
    {
        // Unless forced, nothing is done while the version is "2".
        if (!force && QuabenorCatalogDatabase.ReadState(connection, "watch_aggregate_version") == "2") return;
        UiPerformanceTrace.Event("WATCH_STATS_REBUILD_START");
        string epoch;
        long watermark;
        // Phase one runs in a deferred transaction, builds aggregates into per-connection temp
        // tables and reads one consistent view of the history.
        using (var snapshot = connection.BeginTransaction(true))
        {
            // Dropping and recreating the temp tables discards anything left by an earlier failed
            // rebuild on this connection.
            using var clear = StatsCommand(connection, snapshot, @"
                DROP TABLE IF EXISTS temp.build_watch_daily;
                DROP TABLE IF EXISTS temp.build_watch_groups;
                DROP TABLE IF EXISTS temp.build_watch_coverage;
                DROP TABLE IF EXISTS temp.build_watch_viewings;
                CREATE TEMP TABLE build_watch_daily(local_day TEXT,media_id TEXT,played_ms INTEGER,PRIMARY KEY(local_day,media_id));
                CREATE TEMP TABLE build_watch_groups(group_id TEXT,local_day TEXT,played_ms INTEGER,PRIMARY KEY(group_id,local_day));
                CREATE TEMP TABLE build_watch_coverage(media_id TEXT PRIMARY KEY,ranges_json TEXT,completed_count INTEGER);
                CREATE TEMP TABLE build_watch_viewings(viewing_id TEXT PRIMARY KEY,media_id TEXT,
                    local_day TEXT,completed_ticks INTEGER,ordinal INTEGER);");
            clear.ExecuteNonQuery();
            // The epoch and the rowid watermark come from the same view as the full scan, so phase
            // two knows exactly which rows were already folded in.
            using (var mark = StatsCommand(connection, snapshot,
                @"SELECT COALESCE((SELECT value FROM catalog_state WHERE key='watch_history_epoch'),''),
                         COALESCE(MAX(rowid),0) FROM watch_intervals;"))
            using (var reader = mark.ExecuteReader())
            {
                reader.Read();
                epoch = reader.GetString(0);
                watermark = reader.GetInt64(1);
            }
            // The ordering matches the write path, with interval_id breaking ties, so completion
            // cycles replay the same way each time.
            using (var read = StatsCommand(connection, snapshot, @"SELECT interval_id,session_id,group_id,media_id,started_ticks,ended_ticks,
       local_day,played_ms,from_ms,to_ms,duration_ms,reached_watched,maximum_position_ms
FROM watch_intervals ORDER BY started_ticks,interval_id;"))
            using (var reader = read.ExecuteReader())
                while (reader.Read())
                {
                    token.ThrowIfCancellationRequested();
                    // A restore in progress aborts the scan as a cancellation.
                    if (QuabenorBackupService.RestorationInProgress)
                        throw new OperationCanceledException();
                    AccumulateWatchInterval(connection, snapshot, ReadWatchInterval(reader), "temp.build_");
                }
            snapshot.Commit();
        }
        token.ThrowIfCancellationRequested();
        // Epoch check, tail replay and swap share one transaction, so the swap commits only
        // together with the checked state.
        using var finalization = connection.BeginTransaction();
        using var marker = StatsCommand(connection, finalization,
            @"SELECT COALESCE((SELECT value FROM catalog_state WHERE key='watch_history_epoch'),'');");
        // A changed epoch means the history was invalidated or restored during phase one. The
        // version is left as it was and the caller must rebuild again.
        if (marker.ExecuteScalar()?.ToString() != epoch)
            throw new InvalidOperationException("Historique restauré ou fusionné pendant le calcul : relancer les résumés.");
        // Only rows added after the watermark are replayed on top of the phase-one results.
        using (var tail = StatsCommand(connection, finalization, @"SELECT interval_id,session_id,group_id,media_id,started_ticks,ended_ticks,
       local_day,played_ms,from_ms,to_ms,duration_ms,reached_watched,maximum_position_ms
FROM watch_intervals WHERE rowid>$water ORDER BY started_ticks,interval_id;", ("$water", watermark)))
        using (var reader = tail.ExecuteReader())
            while (reader.Read())
            {
                token.ThrowIfCancellationRequested();
                AccumulateWatchInterval(connection, finalization, ReadWatchInterval(reader), "temp.build_");
            }
        // Replaces all four live tables at once and deletes every cached report keyed
        // watch_stats_report:, since those were computed from the old aggregates.
        using var replace = StatsCommand(connection, finalization, @"
            DELETE FROM watch_daily; DELETE FROM watch_groups;
            DELETE FROM watch_coverage; DELETE FROM watch_viewings;
            INSERT INTO watch_daily SELECT * FROM temp.build_watch_daily;
            INSERT INTO watch_groups SELECT * FROM temp.build_watch_groups;
            INSERT INTO watch_coverage SELECT * FROM temp.build_watch_coverage;
            INSERT INTO watch_viewings SELECT * FROM temp.build_watch_viewings;
            DELETE FROM catalog_state WHERE key LIKE 'watch_stats_report:%';");
        replace.ExecuteNonQuery();
        // The version becomes "2" in the same commit as the swap.
        QuabenorCatalogDatabase.WriteState(connection, finalization, "watch_aggregate_version", "2");
        finalization.Commit();
        UiPerformanceTrace.Event("WATCH_STATS_REBUILD_COMPLETE");
    }

    /// <summary>
    /// Always rebuilds. The event fires only on success; failures are traced by exception type name
    /// and rethrown unchanged.
    /// </summary>
    internal void RebuildWatchStatistics(CancellationToken token)
    {
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection(true);
            EnsureWatchAggregates(connection, token, force: true);
            WatchHistoryChanged?.Invoke();
        }
        catch (Exception error)
        {
            UiPerformanceTrace.Event("WATCH_STATS_REBUILD_FAILED", error.GetType().Name);
            throw;
        }
    }

    /// <summary>
    /// Returns null when the aggregates are stale or no report is cached. It also returns null when
    /// the report is for another period, its SourceToken differs from ReadStatisticsSourceToken, a
    /// total is negative, a collection is null or the JSON is unreadable. The transaction makes the
    /// report and the token come from one view.
    /// </summary>
    internal WatchStatisticsSnapshot? ReadCachedWatchStatistics(StatisticsPeriod period)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection(readOnly: true);
        if (QuabenorCatalogDatabase.ReadState(connection, "watch_aggregate_version") != "2") return null;
        using var transaction = connection.BeginTransaction(true);
        try
        {
            using var read = StatsCommand(connection, transaction,
                @"SELECT value FROM catalog_state WHERE key=$key;", ("$key", "watch_stats_report:" + period.Key));
            var text = read.ExecuteScalar()?.ToString();
            var cached = text is null ? null : JsonSerializer.Deserialize<WatchStatisticsSnapshot>(text);
            return cached is not null && cached.PeriodKey == period.Key
                   && cached.SourceToken == ReadStatisticsSourceToken(connection, transaction)
                   && cached.DistinctActors >= 0 && cached.TotalMilliseconds >= 0
                   && cached.AllTimeMilliseconds >= 0
                   && cached.Days is not null && cached.Months is not null && cached.Years is not null
                   && cached.Genres is not null && cached.Actors is not null && cached.Directors is not null
                   && cached.Series is not null && cached.Libraries is not null && cached.MostRewatched is not null
                ? cached : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Same single-retry pattern as RecordWatchIntervals: after invalidation the second call runs
    /// with the aggregate version at "0", and a second failure propagates.
    /// </summary>
    internal WatchStatisticsSnapshot? ReadWatchStatistics(StatisticsPeriod period,
        IReadOnlyList<MediaLibraryData> libraries, CancellationToken token)
    {
        try { return ReadWatchStatisticsCore(period, libraries, token); }
        catch (InvalidWatchAggregateException)
        {
            InvalidateWatchAggregates();
            return ReadWatchStatisticsCore(period, libraries, token);
        }
    }
}
