/*
 * Turns periodic playback samples into watch intervals, queues them in memory, spools them to JSON
 * files on disk, and then replays those files into the media repository. Begin opens a session and
 * resolves its media id in the background, while SetPlaying, Discontinuity,
 * ResumeAfterDiscontinuity and EndOfFile switch the recording state. Sample compares real elapsed
 * time with how far the media advanced and adds the plausible part to the open interval. _gate
 * guards all mutable state, and _flushGate lets only one flush run at a time. A timer flushes
 * every five seconds, and FinishAsync stops input, waits for a running flush and then does a final
 * one.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using FusePlayer.Models;

namespace FusePlayer.Services;

internal sealed partial class WatchSessionRecorder : IDisposable
{
    /// <summary>
    /// Resuming playback after more than this many seconds without recorded activity starts a new
    /// group id, so sessions within the gap share one group.
    /// </summary>
    internal const int ContinuousGapSeconds = 120;
    internal const int SignificantViewingMilliseconds = 60_000;
    private readonly MediaRepository _repository;
    private readonly System.Threading.Timer _timer;
    private readonly object _gate = new();
    /// <summary>
    /// Entered with a zero timeout in FlushSafelyAsync, so a timer tick that finds a flush running
    /// skips instead of queueing behind it.
    /// </summary>
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    /// <summary>
    /// Closed intervals waiting to be spooled; they are removed by id only after their batch file
    /// is on disk.
    /// </summary>
    private readonly List<WatchInterval> _pending = [];
    /// <summary>
    /// _recoveryPending starts true so the first flush replays spool files left on disk even when
    /// nothing is pending in memory.
    /// </summary>
    private string _location = "", _mediaId = "", _session = "", _group = "", _day = ""; private bool _recoveryPending = true;
    private static string SpoolRoot => System.IO.Path.Combine(StorageRootService.MetadataRoot, "WatchHistoryPending");
    /// <summary>
    /// _anchor means _lastStamp and _lastPosition hold a usable reference for measuring the next
    /// sample; _seeking suppresses accumulation between Discontinuity and ResumeAfterDiscontinuity;
    /// _maximumDirty marks a new furthest position not yet written out.
    /// </summary>
    private bool _playing, _closed, _anchor, _seeking, _maximumDirty;
    /// <summary>
    /// _from and _to are the media range of the open interval, _startTicks and _endTicks its UTC
    /// span, and _maximumPosition the furthest clamped position seen in the session.
    /// </summary>
    private long _lastStamp, _lastPosition, _from, _to, _duration, _startTicks, _endTicks, _maximumPosition;
    /// <summary>
    /// Played milliseconds in the open interval; zero means no interval has started.
    /// </summary>
    private double _played;
    private float _rate = 1;
    private DateTime _lastActivityUtc;

    public WatchSessionRecorder(MediaRepository repository)
    {
        _repository = repository;
        // First tick after 5 s, then every 5 s; the task is discarded because FlushSafelyAsync
        // traces its own exceptions.
        _timer = new System.Threading.Timer(_ => _ = FlushSafelyAsync(), null, 5000, 5000);
        _ = FlushSafelyAsync();
    }
    public void Begin(string location, bool playing)
    {
        string session, path;
        lock (_gate)
        {
            if (_closed) return;
            // The previous interval is closed before the session fields are overwritten, so it is
            // stored under its own session and location; the media id stays empty until
            // BindIdentityAsync fills it.
            CloseInterval(); _location = location ?? ""; _mediaId = ""; _session = Guid.NewGuid().ToString("N");
            // The group is kept when the last activity was within ContinuousGapSeconds: 90 s later
            // keeps it, 150 s later gets a new one.
            if (_group.Length == 0 || (DateTime.UtcNow - _lastActivityUtc).TotalSeconds > ContinuousGapSeconds) _group = Guid.NewGuid().ToString("N");
            _playing = playing; _anchor = false; _seeking = false; _lastPosition = _from = _to = _duration = _maximumPosition = 0; _maximumDirty = false;
            // Copies taken under the lock let the background lookup check later whether its
            // session is still current.
            session = _session; path = location;
        }
        _ = BindIdentityAsync(session, path);
    }
    private async Task BindIdentityAsync(string session, string path)
    {
        try
        {
            // A blank path or an unknown media yields an empty string rather than null.
            string? id = await BackgroundTaskScheduler.Shared.Schedule("Identité de session de lecture", BackgroundWorkPriority.Visible, BackgroundResource.Sql, _ =>
                string.IsNullOrWhiteSpace(path) ? "" : _repository.FindMediaId(path) ?? "").ConfigureAwait(false);
            // A lookup that finishes after another Begin is dropped because the session id no
            // longer matches.
            lock (_gate) if (_session == session) _mediaId = id;
        }
        catch (Exception ex) { UiPerformanceTrace.Event("WATCH_SESSION_ID_UNAVAILABLE", ex.GetType().Name); }
    }
    public void SetPlaying(bool playing)
    {
        lock (_gate)
        {
            // Pausing closes the open interval, and resuming after a gap longer than
            // ContinuousGapSeconds starts a new group; clearing _anchor keeps pause time from
            // being counted by the next Sample.
            if (_closed) return; if (!playing) CloseInterval(); if (playing && !_playing && (DateTime.UtcNow - _lastActivityUtc).TotalSeconds > ContinuousGapSeconds) _group = Guid.NewGuid().ToString("N"); _playing = playing; _anchor = false;
        }
    }
    // User seek and speed changes are navigation or a new pace.
    // They must not be replayed as viewing time.
    public void Discontinuity()
    {
        lock (_gate)
        {
            CloseInterval(); _anchor = false;
            // Until ResumeAfterDiscontinuity, samples only update position and maximum.
            _seeking = true;
        }
    }
    public void ResumeAfterDiscontinuity()
    {
        lock (_gate)
        {
            // The first sample after the jump becomes the new reference instead of being measured
            // across it.
            _anchor = false;
            _seeking = false;
        }
    }

    public void EndOfFile()
    {
        lock (_gate)
        {
            // Ignored while a backup restoration runs or after one was applied in this process.
            if (_closed || QuabenorBackupService.RestorationInProgress || QuabenorBackupService.RestorationAppliedThisProcess) return;
            CloseInterval(); _playing = false; _anchor = false;
        }
    }

    public void Sample(long position, long duration, float rate)
    {
        // Timestamps are taken before the lock so waiting on _gate does not inflate the measured
        // elapsed time.
        long stamp = Stopwatch.GetTimestamp();
        DateTime utc = DateTime.UtcNow;
        lock (_gate)
        {
            // Every rejected sample drops the anchor, so the next accepted one only sets a fresh
            // reference.
            if (_closed || !_playing || _location.Length == 0 || !float.IsFinite(rate) || rate <= 0 || QuabenorBackupService.RestorationInProgress || QuabenorBackupService.RestorationAppliedThisProcess) { _anchor = false; return; }
            _duration = Math.Max(0, duration);
            position = _duration > 0 ? Math.Clamp(position, 0, _duration) : Math.Max(0, position);
            // The maximum is tracked even while seeking, so a jump forward still raises the value
            // passed to WatchCompletionPolicy.
            if (position > _maximumPosition) { _maximumPosition = position; _maximumDirty = true; }
            if (_seeking) { _lastPosition = position; _anchor = false; return; }
            string day = utc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // A new local day or a rate change closes the interval and re-anchors, so an interval
            // never spans two days or two rates; this sample adds no time.
            if (!_anchor || _day != day || rate != _rate) { CloseInterval(); Anchor(position, duration, rate, stamp, utc, day); return; }
            double ms = Stopwatch.GetElapsedTime(_lastStamp, stamp).TotalMilliseconds;
            long media = position - _lastPosition;
            // An unchanged position within 2 s is ignored without moving the reference, so a stall
            // longer than 2 s is caught below and re-anchors.
            if (media == 0 && ms < 2000) return;
            double expected = ms * Math.Max(.01f, rate);
            // Rejects backward or stalled media, gaps over 2 s and advances beyond expected plus
            // max(350, 40%): at rate 1 after 1000 ms, up to 1400 ms of media is accepted and 1500
            // ms re-anchors.
            if (media <= 0 || ms > 2000 || media > expected + Math.Max(350, expected * .4)) { CloseInterval(); Anchor(position, duration, rate, stamp, utc, day); return; }
            // First accepted step of an interval: it starts at the previous position, with the
            // start time moved back by the elapsed milliseconds.
            if (_played == 0) { _from = _lastPosition; _startTicks = utc.AddMilliseconds(-ms).Ticks; }
            // Adds the smaller of wall time and media time divided by rate: at rate 2, 1000 ms of
            // wall time with 2100 ms of media adds min(1000, 1050) = 1000.
            _played += Math.Min(ms, media / Math.Max(.01f, rate));
            _to = position; _duration = Math.Max(0, duration); _endTicks = utc.Ticks; _lastActivityUtc = utc;
            _lastStamp = stamp; _lastPosition = position;
            // Caps each interval at about 30 s of played time; the anchor is kept, so the next
            // sample starts a new interval right here.
            if (_played >= 30_000) CloseInterval();
        }
    }
    private void Anchor(long position, long duration, float rate, long stamp, DateTime now, string day)
    { _anchor = true; _day = day; _rate = rate; _lastStamp = stamp; _lastPosition = position; _duration = Math.Max(0, duration); }
    private void CloseInterval()
    {
        // A real interval needs at least 1 ms played and a forward media range; completion is
        // judged from the furthest position, not from _to.
        if (_played >= 1 && _to > _from) _pending.Add(new WatchInterval(Guid.NewGuid().ToString("N"), _session, _group, _mediaId, _location, _startTicks, _endTicks, _day, (long)_played, _from, _to, _duration, WatchCompletionPolicy.Reached(_maximumPosition, _duration), _maximumPosition));
        else if (_maximumDirty && _session.Length > 0 && _location.Length > 0 && _duration > 0)
        {
            // With no played time, a newly reached maximum is still stored as a zero-length
            // interval at the current moment so that the furthest position gets persisted.
            DateTime now = DateTime.UtcNow;
            _pending.Add(new WatchInterval(Guid.NewGuid().ToString("N"), _session, _group, _mediaId, _location, now.Ticks, now.Ticks, now.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), 0, _lastPosition, _lastPosition, _duration, WatchCompletionPolicy.Reached(_maximumPosition, _duration), _maximumPosition));
        }
        // Reset after either branch so the same time or maximum is never written twice.
        _played = 0; _maximumDirty = false;
    }
    private async Task FlushSafelyAsync()
    {
        if (!await _flushGate.WaitAsync(0)) return;
        try
        {
            WatchInterval[] batch;
            // The open interval is closed so that in-progress viewing is flushed too; the early
            // return still passes through finally and releases _flushGate.
            lock (_gate) { CloseInterval(); batch = [.. _pending]; if (batch.Length == 0 && !_recoveryPending) return; }
            await BackgroundTaskScheduler.Shared.Schedule("Persistance du checkpoint de lecture", BackgroundWorkPriority.Visible, BackgroundResource.Disk, token =>
            {
                token.ThrowIfCancellationRequested();
                if (batch.Length == 0) return;
                Directory.CreateDirectory(SpoolRoot);
                // The 19-digit zero-padded start ticks make ordinal name order chronological;
                // writing to .tmp and then moving means readers never see a partial file.
                string path = System.IO.Path.Combine(SpoolRoot, batch.Min(item => item.StartedTicks).ToString("D19") + "." + batch[0].Id + ".json"); File.WriteAllText(path + ".tmp", System.Text.Json.JsonSerializer.Serialize(batch)); File.Move(path + ".tmp", path, overwrite: true);
                // Only this batch's ids are removed because Sample may have queued more meanwhile;
                // the flag makes the new file get replayed.
                lock (_gate) { _recoveryPending = true; var ids = batch.Select(item => item.Id).ToHashSet(); _pending.RemoveAll(item => ids.Contains(item.Id)); }
            }).ConfigureAwait(false);
            if (!await BackgroundTaskScheduler.Shared.Schedule("Checkpoint historique de lecture", BackgroundWorkPriority.Visible, BackgroundResource.Sql, token => RecoverSpooledIntervals(token)).ConfigureAwait(false)) return;
        }
        catch (Exception ex) { UiPerformanceTrace.Event("WATCH_SESSION_RECORD_FAILED", ex.GetType().Name); }
        finally { _flushGate.Release(); }
    }
    /// <summary>
    /// Writes the spooled batches to the catalog, oldest file first, deleting each once stored.
    /// Returns true when the spool is empty. A batch the catalog rejects as invalid is renamed
    /// .invalid so it cannot block the files after it; nothing is written during a restoration.
    /// </summary>
    private bool RecoverSpooledIntervals(CancellationToken token)
    {
        // Returns false without clearing _recoveryPending, so a later flush tries again.
        if (QuabenorBackupService.RestorationInProgress || QuabenorBackupService.RestorationAppliedThisProcess) return false;
        // Cleared before the scan; any failure below sets it back.
        lock (_gate) _recoveryPending = false;
        if (!Directory.Exists(SpoolRoot)) return true;
        foreach (string path in Directory.EnumerateFiles(SpoolRoot, "*.json").Order(StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            try
            {
                // A file holding JSON null counts as an empty batch.
                var batch = System.Text.Json.JsonSerializer.Deserialize<WatchInterval[]>(File.ReadAllText(path)) ?? [];
                _repository.RecordWatchIntervals(batch, token);
                // Deleted only after the repository accepted the batch.
                File.Delete(path);
            }
            catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException)
            {
                UiPerformanceTrace.Event("WATCH_SESSION_SPOOL_INVALID", System.IO.Path.GetFileName(path) + " " + ex.Message);
                // The renamed file no longer matches *.json and is not enumerated again.
                File.Move(path, path + ".invalid", overwrite: true);
            }
            catch
            {
                // Other failures such as I/O, cancellation or database errors keep the file, leave
                // later files for the next flush and reach FlushSafelyAsync's trace.
                lock (_gate) _recoveryPending = true;
                throw;
            }
        }
        return true;
    }
    public async Task FinishAsync()
    { _timer.Dispose(); lock (_gate) { CloseInterval(); _playing = false; _closed = true; } await _flushGate.WaitAsync().ConfigureAwait(false); _flushGate.Release(); await FlushSafelyAsync().ConfigureAwait(false); }
    /// <summary>
    /// Stops only the timer; FinishAsync is what writes out remaining intervals.
    /// </summary>
    public void Dispose() => _timer.Dispose();
}
