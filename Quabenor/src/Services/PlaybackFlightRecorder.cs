/*
 * Keeps a bounded in-memory log of playback events and tracks one current load transition from
 * request until the engine, a matching UI callback and the surface all report ready. Callers feed
 * it load requests, native events, UI stages and wrapped native calls. Each input appends an event
 * under one lock and may advance or replace the current transition, whose id serves as the
 * generation. A 500 ms timer raises an incident when a transition stays unfinished, or a native
 * call stays open, for 2 seconds. It then writes JSON snapshots of the recorded state in phases to
 * a folder under local application data, outside the lock.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace FusePlayer.Services;

/// <summary>Bounded evidence for media engine, source readiness, UI and native player calls.</summary>
internal sealed class PlaybackFlightRecorder : IDisposable
{
    /// <summary>
    /// Called from Snapshot while _gate is held.
    /// </summary>
    private readonly Func<string> _nativeSnapshot;
    private readonly Timer _timer;
    private readonly object _gate = new();
    /// <summary>
    /// Holds the most recent events; Record trims it to 384.
    /// </summary>
    private readonly Queue<FlightEvent> _events = new();
    /// <summary>
    /// Open native calls keyed by call id; ExitNative removes each when its scope is disposed.
    /// </summary>
    private readonly Dictionary<long, NativeCall> _calls = [];
    /// <summary>
    /// Incidents still owed report phases; AddIncident caps this at 4.
    /// </summary>
    private readonly List<Incident> _incidents = [];
    /// <summary>
    /// Stays set after it finishes, so snapshots still show the last outcome.
    /// </summary>
    private Transition? _transition;
    /// <summary>
    /// Eof turns this into a new transition; BeginRequest and StartFile clear it.
    /// </summary>
    private string? _queuedNext;
    private PlaybackStallContext? _uiContext;
    private string _scheduler = "not sampled yet";
    /// <summary>
    /// _sequence numbers native calls and _generation numbers transitions; both only increase,
    /// always under _gate.
    /// </summary>
    private long _sequence, _generation;
    /// <summary>
    /// Int flags used through Interlocked and Volatile: _ticking stops overlapping ticks, _disposed
    /// stops ticks and new native scopes, _writeFailureReported limits the failure event to once.
    /// </summary>
    private int _ticking, _disposed, _writeFailureReported;

    internal PlaybackFlightRecorder(Func<string> nativeSnapshot)
    {
        _nativeSnapshot = nativeSnapshot;
        // First tick after 500 ms, then every 500 ms, on a thread-pool thread.
        _timer = new Timer(Tick, null, 500, 500);
    }

    /// <summary>
    /// Returns 0 before any transition exists; otherwise the current id, even when that transition
    /// has finished.
    /// </summary>
    internal long Generation { get { lock (_gate) return _transition?.Id ?? 0; } }

    internal void BeginRequest(string location, bool startPaused)
    {
        lock (_gate)
        {
            EndTransition("superseded_by_request");
            _queuedNext = null;
            // Every new transition starts with WaitingForStart true, so the next StartFile adopts
            // it instead of opening its own.
            _transition = new Transition(++_generation, "load_request", location, startPaused);
            Record("load_requested", location);
        }
    }

    internal void StartFile()
    {
        lock (_gate)
        {
            // A transition still waiting for its start, from BeginRequest or Eof, is adopted. If
            // there is none, or the current one already started, the player advanced by itself and
            // gets a new transition with an unresolved location.
            if (_transition?.WaitingForStart != true)
            {
                EndTransition("superseded_by_native_start");
                _transition = new Transition(++_generation, "native_playlist_advance", "not resolved yet", false);
            }
            _transition.WaitingForStart = false;
            _queuedNext = null;
            Record("START_FILE_received", "before property reads or UI dispatch");
        }
    }

    internal void FileIdentity(string location)
    {
        lock (_gate)
        {
            // Sets the location on the current transition whether or not it has finished.
            if (_transition is not null)
            {
                _transition.Location = location;
                _transition.IdentityConfirmed = true;
            }
            Record("native_file_identity", location);
        }
    }

    internal void NativeEvent(string stage)
    {
        lock (_gate)
        {
            Record($"{stage}_received", "native event thread; before handler/property reads");
            // Only PLAYBACK_RESTART marks the engine ready, and only on an unfinished transition.
            if (stage == "PLAYBACK_RESTART" && _transition is { Finished: false })
                _transition.EngineReady = true;
        }
    }

    internal void UiStage(long generation, string stage, string location, string? detail = null, bool surfaceReady = false)
    {
        lock (_gate)
        {
            // A callback counts only when both its generation and its location (case-insensitive)
            // match the current transition; stale ones are still recorded with current=false.
            var current = _transition?.Id == generation &&
                          string.Equals(_transition?.Location, location, StringComparison.OrdinalIgnoreCase);
            Record(stage, $"event_generation={generation}; current={current}; path={location}; {detail}");
            if (!current || _transition!.Finished) return;
            if (stage == "restart_ui_processed") _transition.UiReady = true;
            if (surfaceReady || stage == "surface_reveal_applied") _transition.SurfaceReady = true;
            // All three flags must be set, in any order. Example: NativeEvent sets EngineReady,
            // restart_ui_processed sets UiReady, then surface_reveal_applied completes the
            // transition.
            if (_transition is { EngineReady: true, UiReady: true, SurfaceReady: true })
            {
                _transition.Finished = true;
                _transition.Outcome = "engine_ui_surface_ready";
                Record("transition_ready", "engine signal, matching UI callback and surface ready; pixels not measured");
            }
        }
    }

    internal void EndTransition(string reason)
    {
        lock (_gate)
        {
            // A missing or already finished transition is left alone, so the first outcome
            // recorded wins.
            if (_transition is null || _transition.Finished) return;
            _transition.Finished = true;
            _transition.Outcome = reason;
            Record("transition_ended", reason);
        }
    }

    internal void EndFile(string reason, string? location)
    {
        lock (_gate)
        {
            // Only a started transition whose location matches the ended file is closed. Other
            // end-file calls record nothing.
            if (_transition is { WaitingForStart: false } &&
                string.Equals(_transition.Location, location, StringComparison.OrdinalIgnoreCase))
                EndTransition($"end_file_{reason}");
        }
    }

    internal void QueueNext(string? location)
    {
        lock (_gate)
        {
            _queuedNext = location;
            Record("queued_next_requested", location ?? "cleared");
        }
    }

    internal void Eof(string? endedLocation)
    {
        lock (_gate)
        {
            Record("EOF", endedLocation ?? "unknown source");
            if (_queuedNext is null) return;
            EndTransition("previous_source_eof");
            // The location is only the requested target until FileIdentity confirms it.
            _transition = new Transition(++_generation, "eof_waiting_for_queued_source", _queuedNext, false);
            Record("awaiting_queued_source", "requested target only; native identity not confirmed yet");
        }
    }

    internal void Stage(string stage, string? detail = null) { lock (_gate) Record(stage, detail ?? string.Empty); }

    internal void SampleContext(PlaybackStallContext? context, string scheduler)
    {
        lock (_gate) { _uiContext = context; _scheduler = scheduler; }
    }

    /// <summary>
    /// A default instance has a null owner, so disposing it does nothing; EnterNative returns one
    /// after disposal.
    /// </summary>
    internal readonly struct NativeScope(PlaybackFlightRecorder? owner, long id) : IDisposable
    {
        public void Dispose() => owner?.ExitNative(id);
    }

    internal NativeScope EnterNative(string operation, string? location, bool trace = false)
    {
        lock (_gate)
        {
            if (_disposed != 0) return default;
            // Started is a monotonic timestamp for elapsed time; Utc is kept only for reports.
            var call = new NativeCall(++_sequence, _transition?.Id ?? 0, Stopwatch.GetTimestamp(), DateTime.UtcNow,
                Environment.CurrentManagedThreadId, operation, Clip(location ?? "?"), trace);
            _calls[call.Id] = call;
            if (trace) Record("native_call_begin", $"call={call.Id}; operation={operation}; path={call.Location}");
            return new NativeScope(this, call.Id);
        }
    }

    private void ExitNative(long id)
    {
        lock (_gate)
        {
            // Unknown or already removed ids return early, so disposing the same scope twice logs
            // at most once.
            if (!_calls.Remove(id, out var call)) return;
            var elapsed = Stopwatch.GetElapsedTime(call.Started).TotalMilliseconds;
            // Untraced calls are logged only when slow. Example: 99.9 ms is dropped, while 100.0
            // ms is logged.
            if (call.Trace || elapsed >= 100)
                Record("native_call_end", $"call={id}; generation={call.Generation}; operation={call.Operation}; " +
                                          $"thread={call.Thread}; elapsed_ms={elapsed:F1}; path={call.Location}");
        }
    }

    internal object Snapshot()
    {
        // Tick calls this while already holding _gate, which works because Monitor locks are
        // reentrant.
        lock (_gate)
        {
            return new
            {
                Transition = _transition is { } t ? new
                {
                    t.Id, t.Origin, Location = Clip(t.Location), t.IdentityConfirmed, t.StartPaused,
                    t.EngineReady, t.UiReady, t.SurfaceReady, t.Finished, t.Outcome,
                    ElapsedMilliseconds = Stopwatch.GetElapsedTime(t.Started).TotalMilliseconds
                } : null,
                PendingNativeCalls = _calls.Values.Select(call => new
                {
                    call.Id, call.Generation, call.Operation, call.Location, call.Thread, call.Utc,
                    ElapsedMilliseconds = Stopwatch.GetElapsedTime(call.Started).TotalMilliseconds
                }).ToArray(),
                LastUiContext = _uiContext,
                Scheduler = _scheduler,
                CachedNative = _nativeSnapshot(),
                NativeSnapshotMeaning = "cached values; zero time/duration is not proof of an unloaded file",
                LastUserAction = UiPerformanceTrace.LastInputDescription,
                Events = _events.ToArray()
            };
        }
    }

    private void Tick(object? unused)
    {
        // Returns if disposed. Otherwise the exchange sets _ticking to 1, so later timer callbacks
        // return while a slow report write is still running.
        if (Volatile.Read(ref _disposed) != 0 || Interlocked.Exchange(ref _ticking, 1) != 0) return;
        try
        {
            // Snapshots are taken under the lock, but files are written after it is released, so
            // disk I/O never blocks recorder callers.
            var writes = new List<(Incident Incident, string Phase, object Snapshot)>();
            lock (_gate)
            {
                // A transition still unfinished 2 s after it started raises one incident; Reported
                // prevents repeats.
                if (_transition is { Finished: false, Reported: false } t &&
                    Stopwatch.GetElapsedTime(t.Started).TotalSeconds >= 2)
                {
                    t.Reported = true;
                    AddIncident($"transition={t.Id}; engine_ready={t.EngineReady}; " +
                                $"ui_ready={t.UiReady}; surface_ready={t.SurfaceReady}");
                }
                foreach (var call in _calls.Values.Where(call =>
                             !call.Reported && Stopwatch.GetElapsedTime(call.Started).TotalSeconds >= 2))
                {
                    call.Reported = true;
                    // A slow call adds its own incident only if no incident started in the last 2
                    // seconds; otherwise it is just marked reported.
                    if (!_incidents.Any(item => Stopwatch.GetElapsedTime(item.Started).TotalSeconds < 2))
                        AddIncident($"native_call={call.Id}; operation={call.Operation}; generation={call.Generation}");
                }
                // Iterates over a copy because incidents are removed inside the loop.
                foreach (var incident in _incidents.ToArray())
                {
                    var age = Stopwatch.GetElapsedTime(incident.Started).TotalSeconds;
                    // Counts as recovered when the transition is gone, finished or replaced, and
                    // no open native call started at or before the incident.
                    var recovered = (_transition is null || _transition.Finished || _transition.Id != incident.Generation) &&
                                    !_calls.Values.Any(call => call.Started <= incident.Started);
                    // Example for an incident at t=0: the next tick writes initial. If the
                    // transition finishes at 3 s, recovered is written; at 10 s followup is
                    // written and the incident is dropped. If it never recovers, followup comes at
                    // 10 s and timeout at 120 s.
                    var phase = !incident.InitialWritten ? "initial" :
                        recovered && !incident.RecoveryWritten ? "recovered" :
                        age >= 10 && !incident.FollowupWritten ? "followup" :
                        age >= 120 ? "timeout" : null;
                    if (phase is null) continue;
                    writes.Add((incident, phase, Snapshot()));
                    incident.InitialWritten = true;
                    if (phase == "recovered") incident.RecoveryWritten = true;
                    if (phase == "followup") incident.FollowupWritten = true;
                    if (phase == "timeout" || (incident.RecoveryWritten && incident.FollowupWritten))
                        _incidents.Remove(incident);
                }
            }
            // An exception here skips the remaining writes of this tick; those incidents are
            // already marked as written.
            foreach (var (incident, phase, snapshot) in writes) WriteReport(incident, phase, snapshot);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Diagnostics must not affect playback.
            if (Interlocked.Exchange(ref _writeFailureReported, 1) == 0)
                UiPerformanceTrace.Event("PLAYBACK_FLIGHT_RECORDER_FAILED", ex.GetType().Name);
        }
        finally { Volatile.Write(ref _ticking, 0); }
    }

    private void AddIncident(string reason)
    {
        // The trigger is recorded even when the cap below drops the incident.
        Record("diagnostic_triggered", reason);
        if (_incidents.Count >= 4) return; // never allocate unbounded diagnostic state
        _incidents.Add(new Incident(_transition?.Id ?? 0, reason));
    }

    private void WriteReport(Incident incident, string phase, object snapshot)
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Quabenor", "PlaybackDiagnostics");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, incident.Id + "-" + phase + ".json");
        var report = new
        {
            Id = incident.Id,
            Reason = incident.Reason,
            Phase = phase,
            TimestampUtc = DateTime.UtcNow,
            ProcessId = Environment.ProcessId,
            Snapshot = snapshot,
            Interpretation = "Readiness timeout or slow native call, not visual detection of a black frame. " +
                             "PLAYBACK_RESTART also occurs after seeks. Paused loads/audio-only files may be " +
                             "legitimate waits. Recovered means the recorded wait ended (possibly stop/" +
                             "replacement), not proof of visible video; see Outcome.",
            AutomaticRecovery = "none; no command, seek, restart, screenshot or renderer reset",
            PerformanceLog = UiPerformanceTrace.FilePath,
            RecentPlaybackEvents = UiPerformanceTrace.RecentPlaybackEvents().Select(Clip).ToArray()
        };
        // The report goes to a temporary file first, then replaces the target, so the final path
        // never holds a partial report.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(path + ".tmp", path, true);
        // Names are "<id>-<phase>.json", so the text before the last dash groups all phases of one
        // incident. The 24 most recently written incidents are kept; older ones are deleted along
        // with all their phases.
        foreach (var obsolete in new DirectoryInfo(directory)
                     .EnumerateFiles("TRANSITION-*.json")
                     .GroupBy(item => item.Name[..item.Name.LastIndexOf('-')])
                     .OrderByDescending(group => group.Max(item => item.LastWriteTimeUtc)).Skip(24)
                     .SelectMany(group => group))
            obsolete.Delete();
        UiPerformanceTrace.Event("PLAYBACK_TRANSITION_DIAGNOSTIC", $"id={incident.Id}; phase={phase}; path={path}");
    }

    /// <summary>
    /// Callers must already hold _gate; Record takes no lock itself.
    /// </summary>
    private void Record(string stage, string detail)
    {
        var item = new FlightEvent(DateTime.UtcNow, Stopwatch.GetTimestamp(), _transition?.Id ?? 0,
            Environment.CurrentManagedThreadId, stage, Clip(detail));
        _events.Enqueue(item);
        while (_events.Count > 384) _events.Dequeue();
        // Each event is also mirrored to the performance trace.
        UiPerformanceTrace.Event("PLAYBACK_FLIGHT", $"generation={item.Generation}; stage={stage}; {item.Detail}");
    }

    private static string Clip(string value)
    {
        // Any value containing a scheme separator is replaced entirely with fixed text.
        if (value.Contains("://", StringComparison.Ordinal)) return "remote source (address omitted)";
        value = value.Replace('\r', ' ').Replace('\n', ' ');
        // Longer values are cut to their first 1400 characters.
        return value.Length <= 1400 ? value : value[..1400];
    }

    public void Dispose()
    {
        // Ticks that start after this return at their first check; a tick already past that check
        // may still finish.
        Interlocked.Exchange(ref _disposed, 1);
        _timer.Dispose();
    }

    private sealed record FlightEvent(DateTime Utc, long MonotonicTimestamp, long Generation, int Thread,
        string Stage, string Detail);

    private sealed record NativeCall(long Id, long Generation, long Started, DateTime Utc, int Thread,
        string Operation, string Location, bool Trace)
    {
        /// <summary>
        /// Set by Tick once the call has been open 2 seconds.
        /// </summary>
        internal bool Reported;
    }

    private sealed class Transition(long id, string origin, string location, bool startPaused)
    {
        internal readonly long Id = id;
        /// <summary>
        /// Basis for the 2-second stall check and the elapsed times in snapshots.
        /// </summary>
        internal readonly long Started = Stopwatch.GetTimestamp();
        internal readonly string Origin = origin;
        internal readonly bool StartPaused = startPaused;
        internal string Location = location, Outcome = "waiting";
        /// <summary>
        /// Reported marks that the stall incident has already been raised for this transition.
        /// </summary>
        internal bool WaitingForStart = true, IdentityConfirmed, EngineReady, UiReady, SurfaceReady, Finished, Reported;
    }

    private sealed class Incident(long generation, string reason)
    {
        /// <summary>
        /// Also used as the report file-name prefix and the retention grouping key; the prefix
        /// matches the pattern WriteReport enumerates.
        /// </summary>
        internal readonly string Id = $"TRANSITION-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}";
        internal readonly long Generation = generation;
        /// <summary>
        /// Drives the phase ages and is compared against open call start times for recovery.
        /// </summary>
        internal readonly long Started = Stopwatch.GetTimestamp();
        internal readonly string Reason = reason;
        internal bool InitialWritten, RecoveryWritten, FollowupWritten;
    }
}
