/*
 * Stores the chosen performance-view period as JSON under the configuration root and reads it
 * back. Load returns the stored period with an error flag: a missing file or directory gives the
 * default without error, while unreadable or invalid content gives the default with the flag set
 * and a trace event. Save rejects unknown periods, writes a uniquely named temporary file, then
 * moves it over the target. If the move is not reached, it deletes that temporary file.
 */
using System;
using System.IO;
using System.Text.Json;

namespace FusePlayer.Services;

internal static class PerformanceViewPreferences
{
    internal const string DefaultPeriod = "Session";
    private static string PathName => Path.Combine(StorageRootService.ConfigRoot, "performance-view.json");

    /// <summary>
    /// Only three values pass, and null fails, so a null deserialized state or a null Period counts
    /// as unknown.
    /// </summary>
    private static bool IsKnown(string? period) => period is DefaultPeriod or "Jour" or "Semaine";

    internal static (string Period, bool Error) Load()
    {
        try
        {
            var state = JsonSerializer.Deserialize<State>(File.ReadAllText(PathName));
            // Throwing JsonException sends an unknown period down the same error path as malformed
            // JSON.
            if (!IsKnown(state?.Period)) throw new JsonException("Invalid performance view period.");
            return (state!.Period, false);
        }
        catch (FileNotFoundException) { return (DefaultPeriod, false); }
        catch (DirectoryNotFoundException) { return (DefaultPeriod, false); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            UiPerformanceTrace.Event(
                "PERFORMANCE_PERIOD_LOAD_FAILED",
                "error=" + exception.GetType().Name);
            return (DefaultPeriod, true);
        }
    }

    internal static bool Save(string period)
    {
        if (!IsKnown(period)) return false;
        string? temporaryPath = null;
        try
        {
            var path = PathName;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(new State(period)));
            File.Move(temporaryPath, path, overwrite: true);
            // Clearing the path after a successful move tells the finally block that nothing is
            // left to delete.
            temporaryPath = null;
            UiPerformanceTrace.Event("PERFORMANCE_PERIOD_SAVED", "period=" + period);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            UiPerformanceTrace.Event(
                "PERFORMANCE_PERIOD_SAVE_FAILED",
                "period=" + period + " error=" + exception.GetType().Name);
            return false;
        }
        finally
        {
            if (temporaryPath is not null)
            {
                // A failed cleanup is only traced, so Save still returns the result it had already
                // reached.
                try { File.Delete(temporaryPath); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    UiPerformanceTrace.Event(
                        "PERFORMANCE_PERIOD_CLEANUP_FAILED",
                        "error=" + exception.GetType().Name);
                }
            }
        }
    }

    private sealed record State(string Period);
}
