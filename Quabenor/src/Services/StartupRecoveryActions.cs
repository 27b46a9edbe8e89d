/*
 * Measures UI-thread responsiveness during startup and implements the diagnostic actions offered
 * after a failed start. StartupResponsivenessMonitor times dispatcher operations through
 * dispatcher hooks and, every 250 ms, queues a probe at Input priority to measure queue delay. It
 * logs slow cases as they occur and writes one summary when disposed, which it does itself ten
 * seconds after Revealed. StartupRecoveryActions waits for the coordinator's diagnostic task, then
 * opens or copies the failure report, falling back to the newest report file on disk.
 * StartupRecoveryCopy maps stored French recovery reasons to localized text.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace FusePlayer.Services;

internal sealed class StartupResponsivenessMonitor : IDisposable
{
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Dictionary<System.Windows.Threading.DispatcherOperation, long> _operations = [];
    private readonly object _operationGate = new();
    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// Baselines captured by these initializers at construction; Dispose reports GC counts, GC
    /// pause time and trace counters as differences from them.
    /// </summary>
    private readonly long _gc0 = GC.CollectionCount(0);
    private readonly long _gc1 = GC.CollectionCount(1);
    private readonly long _gc2 = GC.CollectionCount(2);
    private readonly TimeSpan _gcPause = GC.GetTotalPauseDuration();
    private readonly (long Card, long Shell, long List, long Metadata, long Image, long Diagnostic, long Layout) _initial = UiPerformanceTrace.Counters;
    /// <summary>
    /// 1 while a probe is queued but not yet run, so a stalled dispatcher never holds more than one
    /// probe; _disposed becomes 1 once Dispose starts.
    /// </summary>
    private int _pingPending;
    private int _disposed;
    /// <summary>
    /// Stays -1 until Revealed; slow-operation events then report after_reveal_ms=-1 and the
    /// ten-second self-disposal cannot trigger.
    /// </summary>
    private long _revealedAt = -1;
    private double _worstQueueMs, _worstOperationMs;
    private int _slowOperations;

    internal StartupResponsivenessMonitor(System.Windows.Threading.Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        dispatcher.Hooks.OperationStarted += Started;
        dispatcher.Hooks.OperationCompleted += Completed;
        dispatcher.Hooks.OperationAborted += Aborted;
        // Ticks on a thread-pool thread every 250 ms, whatever the dispatcher is doing, which is
        // what lets the probe measure queue delay.
        _timer = new System.Threading.Timer(Ping, null, 250, 250);
    }

    internal void Revealed()
    {
        _revealedAt = _clock.ElapsedMilliseconds;
        UiPerformanceTrace.Event("STARTUP_REVEAL", "monitor_window_ms=10000");
    }

    private void Started(object? sender, System.Windows.Threading.DispatcherHookEventArgs e)
    {
        lock (_operationGate) _operations[e.Operation] = Stopwatch.GetTimestamp();
    }

    private void Aborted(object? sender, System.Windows.Threading.DispatcherHookEventArgs e)
    {
        lock (_operationGate) _operations.Remove(e.Operation);
    }

    private void Completed(object? sender, System.Windows.Threading.DispatcherHookEventArgs e)
    {
        // Operations that started before the hooks were attached have no entry and are ignored.
        long started;
        lock (_operationGate)
            if (!_operations.Remove(e.Operation, out started))
                return;
        double duration = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        _worstOperationMs = Math.Max(_worstOperationMs, duration);
        // Only operations of 50 ms or more count as slow; all of them are counted for the summary
        // but only the first 20 are logged.
        if (duration < 50) return;
        _slowOperations++;
        if (_slowOperations <= 20)
            UiPerformanceTrace.Event("STARTUP_UI_OPERATION_SLOW",
                $"after_reveal_ms={(_revealedAt < 0 ? -1 : _clock.ElapsedMilliseconds - _revealedAt)} priority={e.Operation.Priority} duration_ms={duration:F1}");
    }

    private void Ping(object? state)
    {
        // Skips the tick once disposed or while the previous probe is still queued; the atomic
        // exchange keeps overlapping ticks from both posting.
        if (Volatile.Read(ref _disposed) != 0 || Interlocked.Exchange(ref _pingPending, 1) != 0) return;
        long start = Stopwatch.GetTimestamp();
        try
        {
            // Time from here to the callback is the queue wait of an Input-priority item: posted
            // at 1000 ms and run at 1080 ms, it logs queue_wait_ms=80.0.
            _dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
            {
                Interlocked.Exchange(ref _pingPending, 0);
                if (Volatile.Read(ref _disposed) != 0)
                    return;
                double wait = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
                _worstQueueMs = Math.Max(_worstQueueMs, wait);
                if (wait >= 50)
                    UiPerformanceTrace.Event("STARTUP_UI_QUEUE_SLOW", $"queue_wait_ms={wait:F1}");
                // Revealed at 1200 ms, a probe running at 11 250 ms sees 10 050 ms, which is at
                // least 10 000, and ends monitoring.
                if (_revealedAt >= 0 && _clock.ElapsedMilliseconds - _revealedAt >= 10_000)
                    Dispose();
            });
        }
        catch (InvalidOperationException)
        {
            _timer.Dispose();
        }
    }

    public void Dispose()
    {
        // The exchange makes the body run once, whether Dispose comes from the owner or from the
        // probe callback.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _timer.Dispose();
        _dispatcher.Hooks.OperationStarted -= Started;
        _dispatcher.Hooks.OperationCompleted -= Completed;
        _dispatcher.Hooks.OperationAborted -= Aborted;
        lock (_operationGate) _operations.Clear();
        (long Card, long Shell, long List, long Metadata, long Image, long Diagnostic, long Layout) counters = UiPerformanceTrace.Counters;
        // Reports only the card, metadata, image and layout counters, each as a delta since
        // construction.
        UiPerformanceTrace.Event("STARTUP_INTERACTIVE_SAMPLE",
            $"worst_queue_ms={_worstQueueMs:F1} worst_operation_ms={_worstOperationMs:F1} slow_operations={_slowOperations} " +
            $"gc0={GC.CollectionCount(0) - _gc0} gc1={GC.CollectionCount(1) - _gc1} gc2={GC.CollectionCount(2) - _gc2} gc_pause_ms={(GC.GetTotalPauseDuration() - _gcPause).TotalMilliseconds:F1} " +
            $"cards={counters.Card - _initial.Card} metadata_requests={counters.Metadata - _initial.Metadata} images={counters.Image - _initial.Image} layouts={counters.Layout - _initial.Layout}");
    }
}

internal static class StartupRecoveryActions
{
    /// <summary>
    /// Returns null when the report was opened and a French message for the user otherwise.
    /// Awaiting DiagnosticTask first lets a report still being written become FailureReport;
    /// without one, the newest STARTUP-*.txt on disk is used, and any path must pass
    /// StartupDiagnosticStore.IsReportPath before the shell opens it.
    /// </summary>
    internal static async Task<string?> OpenDiagnosticAsync(StartupCoordinator coordinator)
    {
        await coordinator.DiagnosticTask;
        string? path = coordinator.FailureReport?.TextPath ?? LatestReportPath();
        if (path is null)
            return "Le rapport reste disponible avec « Copier le diagnostic » ; aucun emplacement local n’était accessible.";
        if (!StartupDiagnosticStore.IsReportPath(path))
            return "Le chemin du diagnostic n’est pas valide. Utilisez « Copier le diagnostic ».";
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
            return null;
        }
        catch (Exception error) when (error is IOException or System.ComponentModel.Win32Exception
                                                       or InvalidOperationException or UnauthorizedAccessException)
        {
            coordinator.Diagnostic("STARTUP_REPORT_OPEN_FAILED", error.ToString());
            return "Impossible d’ouvrir le rapport. Utilisez « Copier le diagnostic ».";
        }
    }

    /// <summary>
    /// Prefers the in-memory report text and reads the newest file on disk only when there is no
    /// FailureReport; with neither, the placeholder sentence is copied. The file read sits inside
    /// the try, so read errors also produce the clipboard message.
    /// </summary>
    internal static async Task<string> CopyDiagnosticAsync(StartupCoordinator coordinator)
    {
        string message;
        await coordinator.DiagnosticTask;
        try
        {
            var report = coordinator.FailureReport;
            string? path = report is null ? LatestReportPath() : null;
            string text = report?.Text ?? (path is null
                ? "Aucun diagnostic d’échec disponible."
                : await File.ReadAllTextAsync(path));
            Clipboard.SetText(text);
            message = "Diagnostic copié.";
        }
        catch (Exception error) when (error is IOException or System.Runtime.InteropServices.ExternalException
                                                       or UnauthorizedAccessException)
        {
            coordinator.Diagnostic("STARTUP_REPORT_COPY_FAILED", error.Message);
            message = "Le presse-papiers est indisponible.";
        }
        return message;
    }

    /// <summary>
    /// Searches the store's directory and Fuse/StartupDiagnostics under the temp path; a missing
    /// root is skipped and one that throws while listing is logged and skipped. Returns the most
    /// recently written STARTUP-*.txt across both roots, or null.
    /// </summary>
    private static string? LatestReportPath()
    {
        var roots = new[] { StartupDiagnosticStore.DirectoryPath,
                            Path.Combine(Path.GetTempPath(), "Fuse", "StartupDiagnostics") };
        var files = new List<FileInfo>();
        foreach (string root in roots)
            try
            {
                if (Directory.Exists(root)) files.AddRange(new DirectoryInfo(root).EnumerateFiles("STARTUP-*.txt"));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                UiPerformanceTrace.Event("STARTUP_REPORT_LOOKUP_FAILED", error.Message);
            }
        return files.OrderByDescending(file => file.LastWriteTimeUtc).FirstOrDefault()?.FullName;
    }
}

internal static class StartupRecoveryCopy
{
    /// <summary>
    /// Each line is localized on its own and the lines are rejoined with line feeds, so CRLF input
    /// comes back with bare LF.
    /// </summary>
    internal static string Reason(string reason)
        => string.Join("\n", reason.Split('\n').Select(LocalizeLine));

    private static string LocalizeLine(string line)
    {
        string trimmed = line.TrimEnd('\r');
        const string suffix = " démarrages non validés.";
        // "3 démarrages non validés." yields count 3 and the counted message. NumberStyles.None
        // accepts digits only, so a sign, space or separator in the prefix fails the parse and the
        // line falls through to the switch.
        if (trimmed.EndsWith(suffix, StringComparison.Ordinal) &&
            int.TryParse(trimmed.AsSpan(0, trimmed.Length - suffix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int count))
            return LocalizationService.FormatKey("Settings.Recovery.CountedFailureReason", count);
        // Known French sentences map to fixed resource keys by exact ordinal match; any other
        // line, including an empty one, goes to LocalizationService.Get unchanged.
        return trimmed switch
        {
            "Mode sans échec demandé manuellement." => LocalizationService.GetKey("Settings.Recovery.RequestedManually"),
            "Le redémarrage normal d’essai a échoué." => LocalizationService.GetKey("Settings.Recovery.NormalRetryFailed"),
            "Un démarrage en mode sans échec s’est interrompu." => LocalizationService.GetKey("Settings.Recovery.SafeStartupInterrupted"),
            "Les Paramètres principaux ont échoué plusieurs fois." => LocalizationService.GetKey("Settings.Recovery.SettingsFailed"),
            "Le démarrage précédent s’est interrompu avant validation." => LocalizationService.GetKey("Settings.Recovery.StartupInterrupted"),
            _ => LocalizationService.Get(trimmed)
        };
    }
}
