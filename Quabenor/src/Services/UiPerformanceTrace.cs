/*
 * Collects UI timing and diagnostic events into an in-memory queue that a one-second timer appends
 * to a per-session log file. Callers either take a Stopwatch timestamp from Start and pass it to
 * End or EndIfSlow, wrap work in Measure or EnterUiOperation, or log directly with Event. Every
 * path ends in Event, which applies a queue cap and also keeps a short ring of playback-related
 * lines that RecentPlaybackEvents returns. Input and navigation calls share one id counter, so an
 * interaction can be tied to the input that came just before it. Static fields depend on each
 * other in declaration order, and the static constructor starts flushing and old-log pruning once
 * tracing is on.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace FusePlayer.Services;

internal static partial class UiPerformanceTrace
{
    /// <summary>
    /// Limits in milliseconds; in this class only SqlMs is compared, by End and EndIfSlow, to add a
    /// SQL_SLOW_QUERY line.
    /// </summary>
    internal static class Thresholds
    {
        internal const double NavigationMs = 500;
        internal const double MenuMs = 120;
        internal const double SqlMs = 100;
        internal const double ImageMs = 100;
        internal const double UiBlockMs = 50;
        internal const double FrameMs = 33;
    }

    /// <summary>
    /// Tracing is on unless QUABENOR_UI_PERF_TRACE is exactly "0", so an unset variable leaves it on.
    /// </summary>
    private static readonly bool Enabled = !string.Equals(Environment.GetEnvironmentVariable("QUABENOR_UI_PERF_TRACE"), "0", StringComparison.Ordinal);
    /// <summary>
    /// Declared before LogPath because ResolveLogPath may enqueue a fallback note while static
    /// fields are still being initialised in textual order.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentQueue<string> Pending = new();
    private static readonly DateTimeOffset SessionStarted = DateTimeOffset.Now;
    /// <summary>
    /// Local start time plus process id, formatted with the invariant culture, so two processes
    /// started in the same second still get different file names.
    /// </summary>
    private static readonly string SessionId = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{SessionStarted:yyyyMMdd-HHmmss}-{Environment.ProcessId}");
    private static readonly string LogPath = ResolveLogPath();
    private static readonly Timer? FlushTimer;
    /// <summary>
    /// _flushing is a 0/1 guard so only one Flush runs at a time; _queued tracks Pending's length
    /// for the cap; _dropped counts lines refused since the last flush.
    /// </summary>
    private static int _flushing, _flushFailed, _queued, _dropped;
    private static long _nextInteractionId, _lastInputStamp, _lastInputId;
    private static long _cardsCreated, _cardsUnloaded, _cardsRecycled;
    private static long _metadataRequests, _imageDecodeAttempts, _imageCacheHits;
    private static long _layoutPasses;
    /// <summary>
    /// Bounded to about 64 entries by Event and filled even when tracing is off, so
    /// RecentPlaybackEvents always has recent context.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentQueue<string> PlaybackEvents = new();
    private static int _playbackEventsCount;
    private static string _currentUiOperation = "idle", _lastInputDescription = "none";
    private static string ResolveLogPath()
    {
        // The storage root may throw while it is being resolved, including a
        // TypeInitializationException from a failed static initializer; any of these three falls
        // back to a folder under LocalApplicationData.
        try { return Path.Combine(StorageRootService.LogsRoot, $"Fuse_Performance_{SessionId}.log"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TypeInitializationException)
        {
            Pending.Enqueue($"# Data-root log fallback: {ex}");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quabenor", "StartupDiagnostics", $"Fuse_Performance_{SessionId}.log");
        }
    }
    internal static string CurrentUiOperation => Volatile.Read(ref _currentUiOperation);
    internal static string LastInputDescription => Volatile.Read(ref _lastInputDescription);
    internal static string[] RecentPlaybackEvents() => PlaybackEvents.ToArray();

    /// <summary>
    /// Swaps the current name in and returns a handle that puts the previous one back, so nested
    /// operations unwind correctly only if their handles are disposed in reverse order.
    /// </summary>
    internal static IDisposable EnterUiOperation(string name)
    {
        var previous = Interlocked.Exchange(ref _currentUiOperation, name);
        return new UiOperation(previous, name);
    }

    private sealed class UiOperation : IDisposable
    {
        private string _previous, _name;
        private readonly long _started;
        public UiOperation(string previous, string name) { _previous = previous; _name = name; _started = Stopwatch.GetTimestamp(); }
        public void Dispose()
        {
            // The restore happens even when tracing is off; only the timing event depends on
            // Enabled.
            Volatile.Write(ref _currentUiOperation, _previous);
            // Operations lasting 100 ms or more are logged, and because the name starts with
            // PLAYBACK_ they also land in the playback ring.
            EndIfSlow("PLAYBACK_NAMED_UI_OPERATION", _started, 100, _name);
        }
    }

    static UiPerformanceTrace()
    {
        if (!Enabled) return;
        Pending.Enqueue($"# Fuse Performance Session {SessionId} UTC={DateTime.UtcNow:O} pid={Environment.ProcessId}");
        // Counts the header line just enqueued so the cap check in Event matches the real queue
        // length.
        _queued = 1;
        FlushTimer = new Timer(_ => Flush(), null, 1000, 1000);
        ThreadPool.QueueUserWorkItem(_ => RetainRecentLogs());
    }

    internal static bool IsEnabled => Enabled;
    internal static bool IsWriteUnavailable => Volatile.Read(ref _flushFailed) != 0;
    internal static string FilePath => LogPath;
    internal static DateTime SessionStartedUtc => SessionStarted.UtcDateTime;
    /// <summary>
    /// Each counter is read separately, so the tuple is not one atomic snapshot while other threads
    /// keep incrementing.
    /// </summary>
    internal static (long Created, long Unloaded, long Recycled, long Metadata, long Decoded, long ImageCacheHits, long Layouts) Counters =>
        (Volatile.Read(ref _cardsCreated), Volatile.Read(ref _cardsUnloaded), Volatile.Read(ref _cardsRecycled),
         Volatile.Read(ref _metadataRequests), Volatile.Read(ref _imageDecodeAttempts), Volatile.Read(ref _imageCacheHits), Volatile.Read(ref _layoutPasses));

    internal static void CardCreated()
    { if (Enabled) Interlocked.Increment(ref _cardsCreated); }
    internal static void CardUnloaded()
    { if (Enabled) Interlocked.Increment(ref _cardsUnloaded); }
    internal static void CardRecycled()
    { if (Enabled) Interlocked.Increment(ref _cardsRecycled); }
    internal static void MetadataRequested()
    { if (Enabled) Interlocked.Increment(ref _metadataRequests); }
    internal static void ImageDecodeAttempted()
    { if (Enabled) Interlocked.Increment(ref _imageDecodeAttempts); }
    internal static void ImageCacheHit()
    { if (Enabled) Interlocked.Increment(ref _imageCacheHits); }
    internal static void LayoutPass()
    { if (Enabled) Interlocked.Increment(ref _layoutPasses); }
    /// <summary>
    /// Zero doubles as a "not started" marker that End and EndIfSlow skip, so callers need no
    /// Enabled check of their own.
    /// </summary>
    internal static long Start()
        => Enabled ? Stopwatch.GetTimestamp() : 0;

    internal static void End(string operation, long started, string? detail = null)
    {
        if (!Enabled || started == 0) return;
        var elapsed = Elapsed(started);
        Event(operation, $"duration_ms={elapsed:F1}{(string.IsNullOrWhiteSpace(detail) ? "" : " " + Clean(detail))}");
        // A slow SQL operation yields two lines: for "sql.load" taking 150 ms, one duration line
        // and one SQL_SLOW_QUERY line.
        if (operation.StartsWith("sql.", StringComparison.OrdinalIgnoreCase) && elapsed >= Thresholds.SqlMs)
            Event("SQL_SLOW_QUERY", $"operation={operation} duration_ms={elapsed:F1}");
    }

    /// <summary>Runs the work and records it as one timed operation, even when it throws.</summary>
    internal static void Measure(string operation, string? detail, Action work)
    {
        long started = Start();
        try { work(); }
        finally { End(operation, started, detail); }
    }

    /// <summary>
    /// Logs nothing under the threshold; at or above it, the output matches End, including the
    /// extra SQL line.
    /// </summary>
    internal static void EndIfSlow(string operation, long started, double thresholdMilliseconds, string? detail = null)
    {
        if (!Enabled || started == 0) return;
        var elapsed = Elapsed(started);
        if (elapsed >= thresholdMilliseconds)
        {
            Event(operation, $"duration_ms={elapsed:F1}{(string.IsNullOrWhiteSpace(detail) ? "" : " " + Clean(detail))}");
            if (operation.StartsWith("sql.", StringComparison.OrdinalIgnoreCase) && elapsed >= Thresholds.SqlMs)
                Event("SQL_SLOW_QUERY", $"operation={operation} duration_ms={elapsed:F1}");
        }
    }

    internal static void Event(string operation, string? detail = null)
    {
        // Playback classification runs before the Enabled check, so the ring fills whether or not
        // lines reach the file.
        var isPlayback = operation.StartsWith("PLAYBACK_", StringComparison.Ordinal) || operation.StartsWith("MPV_", StringComparison.Ordinal)
            || operation is "PLAYER_OPEN" or "HOME_WATCH_STATE_APPLIED" or "VIDEO_NATIVE_SURFACE_CREATED" or "VIDEO_NATIVE_SURFACE_DESTROYED";
        if (isPlayback)
        {
            PlaybackEvents.Enqueue($"{DateTime.UtcNow:O} {operation} {Clean(detail ?? string.Empty)}");
            // After the 65th enqueue the count exceeds 64 and the oldest entry is removed, keeping
            // roughly the last 64 entries.
            if (Interlocked.Increment(ref _playbackEventsCount) > 64 && PlaybackEvents.TryDequeue(out _)) Interlocked.Decrement(ref _playbackEventsCount);
        }
        if (!Enabled) return;
        // Reserves a slot first; past 20,000 queued lines the slot is released and the line is
        // counted as dropped, and Flush later reports the count.
        if (Interlocked.Increment(ref _queued) > 20_000)
        {
            Interlocked.Decrement(ref _queued);
            Interlocked.Increment(ref _dropped);
            return;
        }
        var now = DateTimeOffset.Now;
        Pending.Enqueue(FormattableString.Invariant($"[{now:HH:mm:ss.fff}] session={SessionId} thread={Environment.CurrentManagedThreadId} {operation} trace_utc={now.ToUniversalTime():O}") + (string.IsNullOrWhiteSpace(detail) ? "" : " " + Clean(detail)));
    }

    /// <summary>
    /// The description is stored even when tracing is off; the id comes from the counter
    /// BeginInteraction also uses, so input and interaction ids never collide.
    /// </summary>
    internal static long RecordInput(string kind, string screen)
    {
        Volatile.Write(ref _lastInputDescription, $"{DateTime.UtcNow:O} {kind} {screen}");
        if (!Enabled) return 0;
        var id = Interlocked.Increment(ref _nextInteractionId);
        var now = Stopwatch.GetTimestamp();
        Volatile.Write(ref _lastInputStamp, now);
        Volatile.Write(ref _lastInputId, id);
        Event("INPUT", $"id={id} kind={kind} screen={Clean(screen)}");
        return id;
    }

    internal static NavigationInteraction? BeginInteraction(string action, string screen, string? detail = null)
    {
        if (!Enabled) return null;
        var start = Stopwatch.GetTimestamp();
        var input = Volatile.Read(ref _lastInputStamp);
        // An interaction is linked to the last input only if that input came less than 2 seconds
        // earlier; otherwise input_id is 0 and input_to_handler_ms is written as -1.
        var inputId = input != 0 && Stopwatch.GetElapsedTime(input, start) < TimeSpan.FromSeconds(2) ? Volatile.Read(ref _lastInputId) : 0;
        var interaction = new NavigationInteraction(Interlocked.Increment(ref _nextInteractionId), start, action, screen);
        Event("NAV_START", $"id={interaction.Id} input_id={inputId} " +
            $"input_to_handler_ms={(inputId == 0 ? -1 : Elapsed(input)):F1} " +
            $"screen={Clean(screen)} action={Clean(action)} {(string.IsNullOrWhiteSpace(detail) ? "" : Clean(detail))}");
        return interaction;
    }
    /// <summary>
    /// Accepts null so callers can pass BeginInteraction's result straight through when tracing is
    /// off.
    /// </summary>
    internal static void Reaction(NavigationInteraction? interaction)
    { if (interaction is not null) Event("FIRST_REACTION", $"id={interaction.Id} elapsed_ms={Elapsed(interaction.Started):F1}"); }
    internal static double Elapsed(long started)
        => Stopwatch.GetElapsedTime(started).TotalMilliseconds;

    /// <summary>
    /// Makes at most 20 passes of up to 4096 lines each, so it cannot loop forever if producers
    /// keep adding; it waits 5 ms when another thread holds the flush guard.
    /// </summary>
    internal static void FlushNow()
    {
        if (!Enabled) return;
        for (var attempt = 0; attempt < 20 && !Pending.IsEmpty; attempt++)
        {
            Flush();
            if (Volatile.Read(ref _flushing) != 0) Thread.Sleep(5);
        }
    }

    /// <summary>
    /// Removes line breaks and tabs so each event stays on a single log line.
    /// </summary>
    private static string Clean(string value)
        => value.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');

    private static void Flush()
    {
        // Returns at once if another flush is running; the timer simply tries again a second
        // later.
        if (Interlocked.CompareExchange(ref _flushing, 1, 0) != 0) return;
        try
        {
            var batch = new List<string>(1024);
            // Each pass takes at most 4096 lines, keeping _queued in step with every dequeue.
            while (batch.Count < 4096 && Pending.TryDequeue(out var item))
            { batch.Add(item); Interlocked.Decrement(ref _queued); }
            var dropped = Interlocked.Exchange(ref _dropped, 0);
            if (dropped > 0) batch.Add($"[{DateTime.Now:HH:mm:ss.fff}] LOG_DROPPED count={dropped}");
            if (batch.Count == 0) return;
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            using var writer = new StreamWriter(LogPath, true, Encoding.UTF8);
            foreach (var line in batch) writer.WriteLine(line);
            // A successful write clears the flag that IsWriteUnavailable reports; IO or access
            // errors set it.
            Volatile.Write(ref _flushFailed, 0);
        }
        catch (IOException) { Volatile.Write(ref _flushFailed, 1); }
        catch (UnauthorizedAccessException) { Volatile.Write(ref _flushFailed, 1); }
        finally { Interlocked.Exchange(ref _flushing, 0); }
    }

    /// <summary>
    /// Runs once on the thread pool at startup; files are ordered newest first by last write time.
    /// </summary>
    private static void RetainRecentLogs()
    {
        try
        {
            var directory = Path.GetDirectoryName(LogPath)!;
            if (!Directory.Exists(directory)) return;
            var files = new DirectoryInfo(directory).EnumerateFiles("Fuse_Performance_*.log")
                .OrderByDescending(file => file.LastWriteTimeUtc).ToArray();
            // Beyond the 14 newest files everything is deleted, and among those 14 any file older
            // than 14 days also goes; the current session's file is skipped in both passes.
            foreach (var file in files.Skip(14))
                if (!string.Equals(file.FullName, LogPath, StringComparison.OrdinalIgnoreCase)) file.Delete();
            foreach (var file in files.Take(14).Where(file => file.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-14)))
                if (!string.Equals(file.FullName, LogPath, StringComparison.OrdinalIgnoreCase)) file.Delete();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>
/// Id comes from the shared interaction counter, and Started is a Stopwatch timestamp that Reaction
/// passes to Elapsed.
/// </summary>
internal sealed record NavigationInteraction(long Id, long Started, string Action, string Screen)
{
    internal double FirstRenderMs { get; set; }
}
