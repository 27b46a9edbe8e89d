/*
 * Runs at most one catalog database maintenance stage per call, and only when the app reports
 * ready, no backup is running, the retry window has passed and the background scheduler grants an
 * idle slot. Timestamps and sizes in a JSON state file decide which stage is due, checked in a
 * fixed priority order. The stage runs on the scheduler's Sql resource through the repository. Its
 * results replace that stage's stored issues and update its timestamp; the growth stage also
 * compares size and media count with the previous sample. Every state change is persisted at once,
 * and a cancellation or failure pushes the next attempt back.
 */
using System.IO;
using System.Text.Json;

namespace FusePlayer.Services;

/// <summary>
/// One finding kept in the persisted state; DetectedUtc is the time Apply recorded the result, not
/// when the check began.
/// </summary>
internal sealed record SqlMaintenanceIssue(
    string Code,
    SqlMaintenanceStage Stage,
    string Details,
    bool Critical,
    DateTime DetectedUtc);

/// <summary>
/// Serialized as-is to the state file. Timestamps left at default (DateTime.MinValue) count as
/// never done, so on a fresh state every weekly and daily stage is due.
/// </summary>
internal sealed class SqlMaintenanceState
{
    /// <summary>
    /// Read only by the Statistics check, which waits until the database has been watched for seven
    /// days.
    /// </summary>
    public DateTime FirstObservedUtc { get; set; } = DateTime.UtcNow;
    public DateTime LastAttemptUtc { get; set; }
    public DateTime LastSuccessUtc { get; set; }
    public DateTime LastAnomalyUtc { get; set; }
    /// <summary>
    /// Set to MinValue after a success, to now plus five minutes after a cancellation, and to now
    /// plus one hour after any other error.
    /// </summary>
    public DateTime NextAttemptUtc { get; set; }
    public DateTime LastQuickCheckUtc { get; set; }
    public DateTime LastIndexCheckUtc { get; set; }
    public DateTime LastWalCheckpointUtc { get; set; }
    public DateTime LastRelationCheckUtc { get; set; }
    public DateTime LastStatisticsUpdateUtc { get; set; }
    public DateTime LastGrowthCheckUtc { get; set; }
    /// <summary>
    /// Previous growth sample; the next Growth stage compares its new figures against these three
    /// values.
    /// </summary>
    public long LastDatabaseBytes { get; set; }
    public long LastWalBytes { get; set; }
    public long LastMediaCount { get; set; }
    public List<SqlMaintenanceIssue> Issues { get; set; } = new();
}

/// <summary>
/// One SQL maintenance stage per cycle. Work yields to activity through the shared background scheduler.
/// </summary>
internal sealed class SqlMaintenanceService : IDisposable
{
    private static readonly TimeSpan QuietPeriod = TimeSpan.FromSeconds(20);
    private static readonly string StatePath =
        Path.Combine(StorageRootService.Root, "sql-maintenance.json");
    private readonly MediaRepository _repository;
    private readonly BackgroundTaskScheduler _scheduler;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly SqlMaintenanceState _state;
    /// <summary>
    /// 1 while a run is in progress, so overlapping calls cannot start a second stage.
    /// </summary>
    private int _running;
    /// <summary>
    /// Environment.TickCount64 of the last deferral log, used to throttle those logs.
    /// </summary>
    private long _lastDeferredLogTick;

    internal SqlMaintenanceService(
        MediaRepository repository,
        BackgroundTaskScheduler scheduler)
    {
        _repository = repository;
        _scheduler = scheduler;
        // Loaded once; after that the in-memory copy is the source and Persist writes it back.
        _state = LoadSnapshot();
    }

    internal static SqlMaintenanceState LoadSnapshot()
    {
        try
        {
            // A missing file and a JSON null both produce a fresh state.
            var loaded = File.Exists(StatePath)
                ? JsonSerializer.Deserialize<SqlMaintenanceState>(
                    File.ReadAllText(StatePath)) ?? new SqlMaintenanceState()
                : new SqlMaintenanceState();
            // A file holding "Issues": null would otherwise leave the list null for the later
            // RemoveAll and Add calls.
            loaded.Issues ??= new();
            if (loaded.FirstObservedUtc == default)
                loaded.FirstObservedUtc = DateTime.UtcNow;
            return loaded;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException)
        {
            // An unreadable or corrupt file is logged and replaced by a fresh state, which also
            // restarts the seven-day wait before Statistics.
            UiPerformanceTrace.Event("SQL_MAINTENANCE_STATE_READ_FAILED", ex.ToString());
            return new SqlMaintenanceState();
        }
    }

    internal async Task TryRunIfIdleAsync(bool applicationReady)
    {
        // Returns before touching _running, so no guard is held.
        if (!applicationReady)
        {
            LogDeferred("application busy");
            return;
        }
        // CompareExchange swaps 0 to 1 atomically; a caller that finds 1 returns silently without
        // logging.
        if (_shutdown.IsCancellationRequested ||
            Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return;
        try
        {
            var now = DateTime.UtcNow;
            if (now < _state.NextAttemptUtc ||
                !File.Exists(QuabenorCatalogDatabase.DatabasePath) ||
                QuabenorBackupService.IsBusy)
            {
                LogDeferred("backup, retry window or no database");
                return;
            }

            // Null means nothing is due, which returns without a deferral log.
            var stage = NextDueStage(now);
            if (stage is null) return;
            if (!_scheduler.TryAcquireIdleMaintenance(
                QuietPeriod,
                out var idleCancellation))
            {
                LogDeferred("scheduler or recent UI activity");
                return;
            }

            // The stage is cancelled by either Dispose or the token handed out with the idle slot.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                _shutdown.Token,
                idleCancellation);
            UiPerformanceTrace.Event(
                "SQL_MAINTENANCE_SCHEDULED",
                $"stage={stage}");
            try
            {
                var result = await _scheduler.Schedule(
                    "sql.maintenance",
                    BackgroundWorkPriority.Maintenance,
                    BackgroundResource.Sql,
                    token =>
                    {
                        token.ThrowIfCancellationRequested();
                        // Backup is checked again because time can pass between queueing and
                        // running; throwing OperationCanceledException sends this to the
                        // five-minute retry below.
                        if (QuabenorBackupService.IsBusy)
                            throw new OperationCanceledException(token);
                        // The attempt time is saved before the stage runs, so it is on disk even
                        // if the process stops mid-stage.
                        _state.LastAttemptUtc = DateTime.UtcNow;
                        Persist();
                        UiPerformanceTrace.Event("SQL_MAINTENANCE_STARTED", $"stage={stage}");
                        return _repository.RunSqlMaintenanceStage(stage.Value, token);
                    },
                    "sql.maintenance",
                    linked.Token).ConfigureAwait(false);
                Apply(result, DateTime.UtcNow);
                UiPerformanceTrace.Event(
                    "SQL_MAINTENANCE_COMPLETE",
                    $"stage={stage} issues={result.Findings.Count}");
            }
            catch (OperationCanceledException)
            {
                // Cancellation from activity, backup or shutdown retries after five minutes, while
                // any other failure waits an hour.
                _state.NextAttemptUtc = DateTime.UtcNow.AddMinutes(5);
                Persist();
                UiPerformanceTrace.Event(
                    "SQL_MAINTENANCE_PAUSED",
                    $"stage={stage} reason=activity_or_shutdown");
            }
            catch (Exception ex)
            {
                _state.NextAttemptUtc = DateTime.UtcNow.AddHours(1);
                Persist();
                UiPerformanceTrace.Event(
                    "SQL_MAINTENANCE_FAILED",
                    $"stage={stage} error={ex}");
            }
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }

    /// <summary>
    /// Returns the first due stage in this fixed order, so an overdue QuickCheck always runs before
    /// Indexes. WalCheckpoint also needs a -wal file of at least 32 MiB and twelve hours since the
    /// last one. Statistics needs a database of at least 32 MiB, seven days since first observed
    /// and thirty days since the last update.
    /// </summary>
    private SqlMaintenanceStage? NextDueStage(DateTime now)
    {
        if (now - _state.LastQuickCheckUtc >= TimeSpan.FromDays(7))
            return SqlMaintenanceStage.QuickCheck;
        if (now - _state.LastIndexCheckUtc >= TimeSpan.FromDays(7))
            return SqlMaintenanceStage.Indexes;
        if (SafeLength(QuabenorCatalogDatabase.DatabasePath + "-wal") >= 32L * 1024 * 1024 &&
            now - _state.LastWalCheckpointUtc >= TimeSpan.FromHours(12))
            return SqlMaintenanceStage.WalCheckpoint;
        if (now - _state.LastRelationCheckUtc >= TimeSpan.FromDays(7))
            return SqlMaintenanceStage.Relations;
        if (now - _state.LastGrowthCheckUtc >= TimeSpan.FromDays(1))
            return SqlMaintenanceStage.Growth;
        if (SafeLength(QuabenorCatalogDatabase.DatabasePath) >= 32L * 1024 * 1024 &&
            now - _state.FirstObservedUtc >= TimeSpan.FromDays(7) &&
            now - _state.LastStatisticsUpdateUtc >= TimeSpan.FromDays(30))
            return SqlMaintenanceStage.Statistics;
        return null;
    }

    private void Apply(SqlMaintenanceProbeResult result, DateTime now)
    {
        _state.LastSuccessUtc = now;
        _state.NextAttemptUtc = DateTime.MinValue;
        // Findings replace only this stage's issues; those from other stages stay until their own
        // stage reruns or ResolveIssue removes them.
        _state.Issues.RemoveAll(item => item.Stage == result.Stage);
        foreach (var finding in result.Findings)
        {
            _state.Issues.Add(new SqlMaintenanceIssue(
                finding.Code,
                result.Stage,
                finding.Details,
                finding.Critical,
                now));
            _state.LastAnomalyUtc = now;
        }
        // Only the stage that ran gets a new timestamp, so the next call moves on to the next due
        // stage.
        switch (result.Stage)
        {
            case SqlMaintenanceStage.QuickCheck: _state.LastQuickCheckUtc = now; break;
            case SqlMaintenanceStage.Indexes: _state.LastIndexCheckUtc = now; break;
            case SqlMaintenanceStage.WalCheckpoint:
                _state.LastWalCheckpointUtc = now;
                break;
            case SqlMaintenanceStage.Relations: _state.LastRelationCheckUtc = now; break;
            case SqlMaintenanceStage.Statistics:
                _state.LastStatisticsUpdateUtc = now;
                break;
            case SqlMaintenanceStage.Growth:
                // Example: previous sample 20 MiB and 1000 media; 31 MiB exceeds 20*3/2 = 30 MiB,
                // and 1100 media is within 1000*11/10+10 = 1110, so the warning is added. The
                // first sample has LastDatabaseBytes 0, so it never warns.
                if (_state.LastDatabaseBytes > 16L * 1024 * 1024 &&
                    result.DatabaseBytes > _state.LastDatabaseBytes * 3 / 2 &&
                    result.MediaCount <= _state.LastMediaCount * 11 / 10 + 10)
                {
                    _state.Issues.Add(new SqlMaintenanceIssue(
                        "database-growth",
                        result.Stage,
                        "La base a grossi fortement sans augmentation comparable du catalogue.",
                        false,
                        now));
                    _state.LastAnomalyUtc = now;
                    UiPerformanceTrace.Event(
                        "SQL_DATABASE_GROWTH_WARNING",
                        $"before={_state.LastDatabaseBytes} after={result.DatabaseBytes} " +
                        $"media_before={_state.LastMediaCount} media_after={result.MediaCount}");
                }
                // The sample is replaced whether or not it warned, so the next comparison is
                // against this run.
                _state.LastDatabaseBytes = result.DatabaseBytes;
                _state.LastWalBytes = result.WalBytes;
                _state.LastMediaCount = result.MediaCount;
                _state.LastGrowthCheckUtc = now;
                break;
        }
        Persist();
    }

    private void LogDeferred(string reason)
    {
        var now = Environment.TickCount64;
        // At most one deferral log per 60 seconds, whatever the reason.
        if (now - _lastDeferredLogTick < 60_000) return;
        _lastDeferredLogTick = now;
        UiPerformanceTrace.Event("SQL_MAINTENANCE_DEFERRED", reason);
    }

    internal void ResolveIssue(string code)
    {
        _state.Issues.RemoveAll(item => string.Equals(item.Code, code, StringComparison.Ordinal));
        // Clearing the index timestamp makes Indexes due on the next call, unless QuickCheck comes
        // first, so a resolved missing index is checked again.
        if (code.StartsWith("index-missing:", StringComparison.Ordinal))
            _state.LastIndexCheckUtc = DateTime.MinValue;
        Persist();
    }

    private void Persist()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            // A unique name per write keeps separate writes from sharing a temp file.
            var temp = StatePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, JsonSerializer.Serialize(_state));
                // The state file is replaced in one move rather than rewritten in place; the
                // finally removes the temp file if the write or the move failed.
                File.Move(temp, StatePath, overwrite: true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A write failure is only logged; memory keeps the state and the next Persist writes
            // the whole file again.
            UiPerformanceTrace.Event("SQL_MAINTENANCE_STATE_WRITE_FAILED", ex.ToString());
        }
    }

    private static long SafeLength(string path)
    {
        // Missing or unreadable files count as 0 bytes, which keeps the size-gated stages from
        // being picked.
        try { return File.Exists(path) ? new FileInfo(path).Length : 0; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// New calls then return at the guard, and the linked token given to a pending or running stage
    /// is cancelled.
    /// </summary>
    public void Dispose() => _shutdown.Cancel();
}
