/*
 * Persists startup diagnostics as files under the local application data folder: a session history
 * capped at 100 entries, a last-known-good context snapshot, and a list of health observations.
 * The in-memory cache holds only the active observations. Every write goes through AtomicWrite,
 * which fills a uniquely named temp file and then moves it over the target. Observation updates
 * take Gate, clear _activeCache and rewrite the file inside the lock, so ActiveObservations
 * rereads after each change. Async entry points run on the thread pool and report I/O, JSON or
 * access failures to UiPerformanceTrace instead of throwing.
 */
using System.IO;
using System.Text.Json;
using System.Collections.Concurrent;

namespace FusePlayer.Services;

/// <summary>File-based diagnostic history. Database access is deliberately avoided.</summary>
internal static partial class StartupDiagnosticStore
{
    /// <summary>
    /// Serializes every read-modify-write of health-observations.json together with reads and
    /// resets of _activeCache.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Null means the active snapshot must be reread from disk; ActiveObservations fills it lazily
    /// and each observation mutation resets it.
    /// </summary>
    private static StartupHealthObservation[]? _activeCache;
    internal static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quabenor", "StartupDiagnostics");
    private static string FallbackDirectory => Path.Combine(Path.GetTempPath(), "Fuse", "StartupDiagnostics");
    /// <summary>
    /// Joins the UTC date as eight digits with the first six hex characters of a new GUID in upper
    /// case, giving the "STARTUP-" prefix that IsReportPath and ReadObservations require.
    /// </summary>
    internal static string NewId() => $"STARTUP-{DateTime.UtcNow:yyyyMMdd}-{Guid.NewGuid().ToString("N")[..6].ToUpperInvariant()}";
    /// <summary>
    /// Accepts only a .txt file whose name starts with "STARTUP-" and whose parent directory equals
    /// the main or fallback directory, compared case-insensitively; malformed paths yield false
    /// rather than an exception.
    /// </summary>
    internal static bool IsReportPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            // Resolving to a full path first means relative segments are collapsed before the
            // parent directory is compared.
            var full = Path.GetFullPath(path);
            return Path.GetExtension(full).Equals(".txt", StringComparison.OrdinalIgnoreCase)
                && Path.GetFileName(full).StartsWith("STARTUP-", StringComparison.Ordinal)
                && new[] { DirectoryPath, FallbackDirectory }.Any(directory =>
                    string.Equals(Path.GetDirectoryName(full), Path.GetFullPath(directory), StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException) { return false; }
    }

    internal static async Task<StartupReportLocation> SaveAsync(StartupReport report)
        => await Task.Run(() => Save(report)).ConfigureAwait(false);

    /// <summary>
    /// Reports only keys starting with "theme." or "layout.", or exactly "application.version" or
    /// "db.schema", whose value differs from last-known-good.json. Keys missing from the old
    /// snapshot are skipped, and no file gives an empty array. Example: old theme.accent=blue,
    /// current red gives "theme.accent: blue → red".
    /// </summary>
    internal static string[] ChangesFromLastGood(IReadOnlyDictionary<string, string> current)
    {
        try
        {
            var latest = Path.Combine(DirectoryPath, "last-known-good.json");
            if (!File.Exists(latest)) return [];
            // A JSON null literal deserializes to null, and the filter below then rejects every
            // key, so the result is empty.
            var old = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(latest));
            return current
                .Where(item => item.Key.StartsWith("theme.", StringComparison.Ordinal)
                    || item.Key.StartsWith("layout.", StringComparison.Ordinal)
                    || item.Key is "application.version" or "db.schema")
                .Where(item => old is not null && old.TryGetValue(item.Key, out var value) && value != item.Value)
                .Select(item => $"{item.Key}: {old![item.Key]} → {item.Value}")
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        { return [$"Dernier état validé non lisible : {ex.Message}"]; }
    }

    /// <summary>
    /// Appends one attempt to session-history.json and rewrites it keeping the newest 100 entries,
    /// so 100 stored entries plus one new drops the oldest.
    /// </summary>
    internal static Task CompleteAttemptAsync(
        string attemptId,
        bool success,
        bool safeMode,
        double duration,
        string phase,
        Dictionary<string, string> context)
        => Task.Run(() =>
        {
            var directory = DirectoryPath;
            try
            {
                Directory.CreateDirectory(directory);
                var history = Path.Combine(directory, "session-history.json");
                // An absent or unreadable history starts a fresh list, because Read logs the
                // failure and returns null.
                var entries = Read<List<System.Text.Json.Nodes.JsonObject>>(history) ?? [];
                entries.Add(new System.Text.Json.Nodes.JsonObject {
                    ["attemptId"] = attemptId, ["success"] = success, ["safeMode"] = safeMode,
                    ["durationMilliseconds"] = Math.Round(duration, 1), ["phase"] = phase,
                    ["utc"] = DateTime.UtcNow, ["context"] = System.Text.Json.JsonSerializer.SerializeToNode(context)
                });
                AtomicWrite(history, JsonSerializer.Serialize(entries.TakeLast(100).ToArray(), Json));
                // Only a successful attempt replaces the baseline, so ChangesFromLastGood compares
                // against the latest success.
                if (success)
                    AtomicWrite(Path.Combine(directory, "last-known-good.json"), JsonSerializer.Serialize(context, Json));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { UiPerformanceTrace.Event("STARTUP_DIAGNOSTIC_COMPLETION_FAILED", ex.Message); }
        });

    /// <summary>
    /// Upserts one observation keyed by report.Id with source "Utilisateur" and a literal true
    /// flag, keeping the earlier FirstSeenUtc and IgnoredUtc when an entry already exists,
    /// otherwise using the report's CreatedUtc.
    /// </summary>
    internal static Task ObserveRecoveryAsync(
        StartupReportLocation report,
        string phase,
        string summary)
        => Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(DirectoryPath);
                var observationPath = Path.Combine(DirectoryPath, "health-observations.json");
                lock (Gate)
                {
                    // Resetting the cache inside the lock makes a concurrent ActiveObservations
                    // wait and then read the rewritten file.
                    _activeCache = null;
                    var observations = ReadObservations(observationPath);
                    // Find runs before RemoveAll so the prior timestamps survive; RemoveAll also
                    // drops any duplicates, leaving exactly one entry for this Id.
                    var current = observations.Find(item => item.Id == report.Id);
                    observations.RemoveAll(item => item.Id == report.Id);
                    observations.Add(new(
                        report.Id, phase, summary, "Utilisateur", current?.FirstSeenUtc ?? report.CreatedUtc,
                        DateTime.UtcNow, true, current?.IgnoredUtc, report.Path, report.ArchivePath));
                    // Persisted order puts critical entries first, then the most recently seen.
                    AtomicWrite(observationPath, JsonSerializer.Serialize(
                        observations.OrderByDescending(item => item.IsCritical).ThenByDescending(item => item.LastSeenUtc).ToArray(),
                        new JsonSerializerOptions { WriteIndented = true }));
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            { UiPerformanceTrace.Event("STARTUP_DIAGNOSTIC_RECOVERY_OBSERVATION_FAILED", ex.Message); }
        });

    /// <summary>
    /// The first call after a mutation reads the file and caches the active entries; a missing file
    /// yields an empty array, which is cached as well.
    /// </summary>
    internal static IReadOnlyList<StartupHealthObservation> ActiveObservations()
    {
        // Hover and the fallback guard can enumerate the persisted active items very frequently.
        // Cache an immutable startup-observation snapshot; every mutation clears it while holding
        // the same gate, preserving JSON persistence but removing repeated file I/O from hot paths.
        lock (Gate)
            return _activeCache ??= ReadObservations(Path.Combine(DirectoryPath, "health-observations.json"))
                .Where(item => item.Active).ToArray();
    }

    /// <summary>
    /// Keeps every stored entry but sets Active only for IDs in currentIds: stored A and B with
    /// currentIds {B} leaves A inactive and B active. IDs without a stored entry are not added.
    /// </summary>
    internal static Task ResolvePreviousObservationsAsync(IReadOnlySet<string> currentIds)
        => Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(DirectoryPath);
                var path = Path.Combine(DirectoryPath, "health-observations.json");
                lock (Gate)
                {
                    _activeCache = null;
                    AtomicWrite(path, JsonSerializer.Serialize(ReadObservations(path)
                        .Select(item => item with { Active = currentIds.Contains(item.Id) }).ToArray(), new JsonSerializerOptions { WriteIndented = true }));
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            { UiPerformanceTrace.Event("STARTUP_OBSERVATIONS_UPDATE_FAILED", ex.Message); }
        });

    // New health observations and old history are distinct contracts: tolerate both,
    // keep at most 100 session entries, and reject corrupt state loudly in the debug trace.
    private static T? Read<T>(string path)
    {
        // A missing file returns default silently; failures are logged with the path and full
        // exception, then also return default.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : default; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        { UiPerformanceTrace.Event("STARTUP_DIAGNOSTIC_STATE_READ_FAILED", $"path={path} error={ex}"); return default; }
    }
    /// <summary>
    /// Drops null elements and any entry whose Id is blank or lacks the "STARTUP-" prefix, and
    /// always returns a new mutable list for callers to edit.
    /// </summary>
    private static List<StartupHealthObservation> ReadObservations(string path)
        => (Read<List<StartupHealthObservation>>(path) ?? []).OfType<StartupHealthObservation>()
            .Where(item => !string.IsNullOrWhiteSpace(item.Id) && item.Id.StartsWith("STARTUP-", StringComparison.Ordinal)).ToList();
    /// <summary>
    /// CreateNew on a GUID-named temp file keeps concurrent writers from sharing one temp file, and
    /// flushing to disk before the move replaces the target with a fully written file rather than
    /// writing it in place.
    /// </summary>
    private static void AtomicWrite(string path, string text)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 4096, FileOptions.WriteThrough))
            using (var writer = new StreamWriter(stream))
            { writer.Write(text); writer.Flush(); stream.Flush(flushToDisk: true); }
            File.Move(temp, path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Keeps the 25 most recently written STARTUP-*.json files and deletes older ones with their
    /// same-named .txt; each per-file failure is logged and the loop continues.
    /// </summary>
    private static void TrimReports(string directory)
    {
        foreach (var file in new DirectoryInfo(directory).EnumerateFiles("STARTUP-*.json")
            .OrderByDescending(file => file.LastWriteTimeUtc).Skip(25))
        {
            try { file.Delete(); var txt = Path.ChangeExtension(file.FullName, ".txt"); if (File.Exists(txt)) File.Delete(txt); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { UiPerformanceTrace.Event("STARTUP_DIAGNOSTIC_RETENTION_FAILED", ex.Message); }
        }
    }
    /// <summary>
    /// Builds the French plain-text report with blank lines between sections and one line per step;
    /// HResult prints as eight upper-case hex digits, so -2147024891 becomes 0x80070005, and a null
    /// Recovery prints "aucune".
    /// </summary>
    private static string Format(StartupReport report) =>
        $"Quabenor — diagnostic {report.Id}\n{report.Summary}\n\n" +
        $"Date UTC : {report.CreatedUtc:O}\nVersion : {report.Version}\nWindows : {report.Windows}\n" +
        $"Phase : {report.Phase}\nService : {report.Service}\nCriticité : {report.Classification}\n" +
        $"Durée : {report.ElapsedMilliseconds:F1} ms\nThread : {report.FailureThreadId}\nRécupération : {report.Recovery ?? "aucune"}\n\n" +
        "Étapes :\n" + string.Join("\n", report.Steps.Select(step => $"{step.Definition.Id} — {step.Result} — {step.DurationMilliseconds:F1} ms — essai {step.Attempt} — thread {step.ThreadId}")) +
        "\n\nContexte :\n" + string.Join("\n", report.Context.Select(item => item.Key + " = " + item.Value)) +
        "\n\nChangements depuis le dernier succès :\n" + string.Join("\n", report.ConfigurationChanges) +
        "\n\nExceptions / HRESULT :\n" + string.Join("\n", report.Exceptions.Select(error => $"{error.Type} — 0x{error.HResult:X8} — {error.Message}")) +
        "\n\nException complète :\n" + report.Exception +
        "\n\nDerniers événements :\n" + string.Join("\n", report.Events);
}
