namespace FusePlayer.Services;

/// <summary>
/// Application messages (TMDB hydration, library switches) written to the diagnostic log with
/// their level in front.
/// </summary>
internal static class ApplicationLogService
{
    internal static void Info(string message) => PlayerDiagnosticLog.Enqueue(false, "INFO " + message);

    internal static void Warn(string message) => PlayerDiagnosticLog.Enqueue(false, "WARN " + message);
}
