namespace FusePlayer.Services;

/// <summary>
/// Writes leveled lines to the diagnostic log (see PlayerDiagnosticLog) that the settings show
/// and a problem report attaches.
/// </summary>
internal static class DiagnosticLogService
{
    internal static void Info(string message) => PlayerDiagnosticLog.Enqueue(false, "INFO " + message);

    internal static void Warn(string message) => PlayerDiagnosticLog.Enqueue(false, "WARN " + message);
}
