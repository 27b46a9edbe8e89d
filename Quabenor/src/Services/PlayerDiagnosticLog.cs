/*
 * Buffers timestamped diagnostic messages in memory and writes them to two log files in the
 * background. Enqueue adds to a bounded queue, and a one-second timer and process exit both call
 * Flush. Flush drains a batch, sorts it into startup or general text and appends each part to its
 * own file, while a flag keeps flushes from overlapping.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace FusePlayer.Services;

internal static class PlayerDiagnosticLog
{
    private static readonly ConcurrentQueue<(bool Startup,string Message)> Pending = new();
    private static int _queued;
    private static int _writing;
    private static readonly Timer Writer = new(_ => Flush(), null, 1000, 1000);
    static PlayerDiagnosticLog() => AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush();
    /// <summary>
    /// The file the diagnostic messages go to, which the settings show and open.
    /// </summary>
    internal static string DiagnosticLogPath => Path.Combine(StorageRootService.LogsRoot, "diagnostic.log");
    internal static void Enqueue(bool startup,string message)
    {
        // The counter is raised before enqueueing to reserve a slot; past 2048 pending messages,
        // the message is dropped and the count restored.
        if (Interlocked.Increment(ref _queued) > 2048) { Interlocked.Decrement(ref _queued); return; }
        Pending.Enqueue((startup, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}"));
    }
    private static void Flush()
    {
        // A flush already running makes any later call return at once.
        if (Interlocked.Exchange(ref _writing, 1) != 0) return;
        try
        {
            if (Pending.IsEmpty) return;
            var startupBatch=new StringBuilder(); var diagnosticBatch=new StringBuilder();
            // Each pass writes at most 512 messages, and the rest wait for a later pass.
            for (var written=0;written<512&&Pending.TryDequeue(out var item);written++)
            {
                Interlocked.Decrement(ref _queued);
                (item.Startup?startupBatch:diagnosticBatch).AppendLine(item.Message);
            }
            var folder=StorageRootService.LogsRoot; Directory.CreateDirectory(folder);
            Write(Path.Combine(folder,"playback-startup.log"),startupBatch,2_000_000);
            Write(DiagnosticLogPath,diagnosticBatch,1_000_000);
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or TypeInitializationException) { UiPerformanceTrace.Event("PLAYER_DIAGNOSTIC_WRITE_FAILED",ex.GetType().Name); }
        finally { Volatile.Write(ref _writing,0); }
    }
    private static void Write(string file,StringBuilder batch,long limit)
    {
        if (batch.Length==0) return;
        // A file past its limit is emptied before the append, so it can end up as large as the
        // limit plus one batch.
        if(File.Exists(file)&&new FileInfo(file).Length>limit)File.WriteAllText(file,string.Empty);
        File.AppendAllText(file,batch.ToString());
    }
}
