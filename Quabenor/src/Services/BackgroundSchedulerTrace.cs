/*
 * Buffers background-task trace lines in memory and appends them to a per-process log file under
 * the logs root, flushing once a second and at process exit. Event caps pending lines at 20,000 by
 * dropping new ones, and Flush drains the queue into one write with one flush at a time. First use
 * also prunes older trace logs; the records and helpers map task states to text and categories.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace FusePlayer.Services;

internal static class BackgroundSchedulerTrace
{
    private static readonly ConcurrentQueue<string> Lines = new();
    private static readonly string PathToLog = Path.Combine(StorageRootService.LogsRoot, $"background-tasks-{Environment.ProcessId}.log");
    /// <summary>
    /// First fires after 1000 ms, then every 1000 ms; the static field holds the timer reference.
    /// </summary>
    private static readonly Timer FlushTimer = new(_ => Flush(), null, 1000, 1000);
    private static int _flushing;
    /// <summary>
    /// Counts lines enqueued but not yet dequeued; Event and Flush keep it in step with Lines.
    /// </summary>
    private static int _queued;

    static BackgroundSchedulerTrace()
    {
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush();
        ThreadPool.QueueUserWorkItem(_ => RetainRecentLogs());
    }

    private static void RetainRecentLogs()
    {
        try
        {
            var directory = Path.GetDirectoryName(PathToLog)!;
            if (!Directory.Exists(directory)) return;
            var candidates = new DirectoryInfo(directory).EnumerateFiles("background-tasks-*.log")
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ToArray();
            // Deletes each file beyond the 14 newest, plus any of those 14 last written more than
            // 14 days ago, sparing this process's own log; with 20 files, the 6 oldest go
            // regardless of age.
            foreach (var file in candidates.Skip(14)
                .Concat(candidates.Take(14).Where(file => file.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-14))))
            {
                if (!string.Equals(file.FullName, PathToLog, StringComparison.OrdinalIgnoreCase)) file.Delete();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    internal static void Event(string name, string detail)
    {
        // Incrementing before checking reserves a slot atomically under concurrency; the 20,001st
        // pending line is undone and dropped.
        if (Interlocked.Increment(ref _queued) > 20_000)
        {
            Interlocked.Decrement(ref _queued);
            return;
        }
        Lines.Enqueue($"{DateTime.UtcNow:O} {name} {detail}");
    }

    private static void Flush()
    {
        // A previous value of 1 means a timer or exit flush is already running, so this call
        // writes nothing.
        if (Interlocked.Exchange(ref _flushing, 1) != 0) return;
        try
        {
            if (Lines.IsEmpty) return;
            var builder = new StringBuilder();
            // Lines enqueued during the drain are taken as well, and each dequeue frees one slot
            // under the cap.
            while (Lines.TryDequeue(out var line))
            {
                Interlocked.Decrement(ref _queued);
                builder.AppendLine(line);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(PathToLog)!);
            File.AppendAllText(PathToLog, builder.ToString(), Encoding.UTF8);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        finally { Volatile.Write(ref _flushing, 0); }
    }
}

internal sealed record BackgroundForceStartResult(bool Accepted, string State, string Reason)
{
    /// <summary>
    /// Any state other than the three named falls to the last message, which appends Reason.
    /// </summary>
    internal string Message => State switch
    {
        "Started" => "Démarrée",
        "AlreadyRunning" => "Déjà en cours",
        "Queued" => "Mise en tête de file — " + Reason,
        _ => "Impossible actuellement — " + Reason,
    };
}

internal sealed record BackgroundSchedulerIncident(DateTime ObservedUtc, string Details);

internal static class BackgroundTaskStates
{
    private static long _sequence;
    /// <summary>
    /// Process-wide counter; the first call returns 1.
    /// </summary>
    internal static long NextSequence() => Interlocked.Increment(ref _sequence);

    /// <summary>
    /// Matching is case-sensitive, and unlisted names map to Unknown.
    /// </summary>
    internal static BackgroundTaskCategory Category(string state) => state switch
    {
        "Running" or "PauseRequested" or "CancelRequested" => BackgroundTaskCategory.Active,
        "Pending" or "Preparing" or "Starting" => BackgroundTaskCategory.Pending,
        "ResumeAvailable" or "Paused" => BackgroundTaskCategory.Paused,
        "Failed" or "Interrupted" => BackgroundTaskCategory.Error,
        "Completed" or "CompletedWithWarnings" => BackgroundTaskCategory.Completed,
        "Cancelled" => BackgroundTaskCategory.Cancelled,
        _ => BackgroundTaskCategory.Unknown,
    };
}
