using System.IO;
using System.Text.Json;

namespace FusePlayer.Services;

internal static partial class StartupDiagnosticStore
{
    /// <summary>
    /// Writes the report as JSON and as readable text, in the store's folder or, when that folder
    /// cannot be written, in the temp-folder fallback. When neither can be written the text is
    /// still returned, with null paths and the write error, so it can be copied.
    /// </summary>
    internal static StartupReportLocation Save(StartupReport report)
    {
        var text = Format(report);
        string? error = null;
        foreach (var directory in new[] { DirectoryPath, FallbackDirectory })
        {
            try
            {
                Directory.CreateDirectory(directory);
                var jsonPath = Path.Combine(directory, report.Id + ".json");
                var textPath = Path.Combine(directory, report.Id + ".txt");
                AtomicWrite(jsonPath, JsonSerializer.Serialize(report, Json));
                AtomicWrite(textPath, text);
                TrimReports(directory);
                return new StartupReportLocation(report.Id, jsonPath, textPath, text, null, report.CreatedUtc);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                UiPerformanceTrace.Event("STARTUP_DIAGNOSTIC_WRITE_FAILED", $"path={directory} error={ex.Message}");
                error = ex.Message;
            }
        }
        return new StartupReportLocation(report.Id, null, null, text, error, report.CreatedUtc);
    }
}
