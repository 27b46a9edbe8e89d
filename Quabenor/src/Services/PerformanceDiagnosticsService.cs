/*
 * Builds a performance snapshot from the newest UI trace logs and background-task logs under the
 * logs root, then packages that snapshot with system, database and log summaries into a zip
 * diagnostic report. Read picks the log files for the requested period, reads only the tail of
 * each file, turns each line into a categorised PerformanceEvent with an anomaly flag, and counts
 * read failures rather than throwing. CreateReport writes every section into a temporary zip and
 * moves it over the destination only once the archive is complete. Sections gathered through
 * AddOptional turn their own exceptions into an "unavailable" entry, so one broken source does not
 * abort the report.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.IO.Compression;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

internal static class PerformanceDiagnosticsService
{
    /// <summary>
    /// Trace file names must start with this prefix, because Read strips exactly this many
    /// characters to get the session id.
    /// </summary>
    private const string PerformancePrefix = "Fuse_Performance_";
    /// <summary>
    /// Cap on the events kept in a snapshot; the newest ones are kept after all files are merged.
    /// </summary>
    private const int MaxEvents = 3_000;
    /// <summary>
    /// Matches key=value pairs where the key is letters, digits or underscores and the value runs
    /// to the next whitespace, so a value can never contain a space.
    /// </summary>
    private static readonly Regex FieldPattern = new(
        "(?<key>[a-zA-Z0-9_]+)=(?<value>[^\\s]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static string LogDirectory => StorageRootService.LogsRoot;

    /// <summary>
    /// Period "Session" covers only the current trace since its start, "Semaine" covers seven days,
    /// and any other value covers one day. Cancellation is checked before each file and each line,
    /// and file I/O errors only raise the failure count in the snapshot.
    /// </summary>
    internal static PerformanceSnapshot Read(
        string period,
        BackgroundQueueSnapshot queue,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var generated = DateTime.UtcNow;
        var oldest = period switch
        {
            "Session" => UiPerformanceTrace.SessionStartedUtc,
            "Semaine" => generated.AddDays(-7),
            _ => generated.AddDays(-1)
        };
        // The failure count starts at one when the trace itself cannot write, so the snapshot
        // shows that its data may be incomplete.
        var failures = UiPerformanceTrace.IsWriteUnavailable ? 1 : 0;
        var files = period == "Session"
            ? UiPerformanceTrace.IsEnabled
                ? new[] { new FileInfo(UiPerformanceTrace.FilePath) }
                : []
            : ListSources("Fuse_Performance_*.log", 14);
        // For day and week periods the live trace file is put first when the listing missed it;
        // keeping only 13 listed files holds the total at 14.
        if (period != "Session" && UiPerformanceTrace.IsEnabled
            && !files.Any(file => string.Equals(
                file.FullName, UiPerformanceTrace.FilePath, StringComparison.OrdinalIgnoreCase)))
        {
            var withCurrent = new List<FileInfo> { new(UiPerformanceTrace.FilePath) };
            withCurrent.AddRange(files.Take(13));
            files = withCurrent.ToArray();
        }
        var events = new List<PerformanceEvent>();
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                // Checking the write time first skips whole files that end before the window,
                // without reading them.
                if (file.LastWriteTimeUtc < oldest) continue;
                // Example: a name whose remainder starts with a 15-character stamp in
                // yyyyMMdd-HHmmss form yields the session start; files whose remainder is shorter
                // or not in that form are skipped.
                var session = Path.GetFileNameWithoutExtension(file.Name)[PerformancePrefix.Length..];
                if (session.Length < 15 || !DateTime.TryParseExact(
                        session.AsSpan(0, 15), "yyyyMMdd-HHmmss",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)) continue;
                // The day starts at the session's date and Parse moves it forward when the clock
                // wraps past midnight; the day and previous-clock values are per file.
                var day = start.Date;
                TimeSpan? previous = null;
                // ReadTail opens the file lazily, so a missing or locked file throws inside this
                // loop and is caught by the handlers below.
                foreach (var line in ReadTail(file.FullName, 1_048_576))
                {
                    token.ThrowIfCancellationRequested();
                    var item = Parse(session, start, line, ref day, ref previous);
                    if (item is not null && item.Timestamp >= oldest) events.Add(item);
                }
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                failures++;
            }
        }
        // The measurement summary is taken before worker events are added, so it covers only trace
        // events.
        var measurements = PerformanceMeasurementSummary.From(events);
        foreach (var file in ListSources("background-tasks-*.log", 6))
        {
            token.ThrowIfCancellationRequested();
            try
            {
                if (file.LastWriteTimeUtc < oldest) continue;
                foreach (var line in ReadTail(file.FullName, 262_144))
                {
                    token.ThrowIfCancellationRequested();
                    var item = ParseWorker(file.Name, line);
                    if (item is not null && item.Timestamp >= oldest) events.Add(item);
                }
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                failures++;
            }
        }
        // Both sources are merged, sorted newest first and cut to MaxEvents.
        return new PerformanceSnapshot(
            events.OrderByDescending(item => item.Timestamp).Take(MaxEvents).ToArray(),
            queue, generated, measurements, failures);

        // Local helper that returns the newest files for a pattern, up to the limit; it shares the
        // failure counter with Read, so an unreadable directory counts once per call, while a
        // missing directory counts as no files.
        FileInfo[] ListSources(string pattern, int limit)
        {
            try
            {
                return new DirectoryInfo(LogDirectory)
                    .EnumerateFiles(pattern)
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .Take(limit)
                    .ToArray();
            }
            catch (DirectoryNotFoundException)
            {
                return [];
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                failures++;
                return [];
            }
        }
    }

    /// <summary>
    /// Lines are yielded lazily while the stream stays open; the shared access lets the logger keep
    /// writing to, or deleting, the file while it is read.
    /// </summary>
    private static IEnumerable<string> ReadTail(string path, int maximumBytes)
    {
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // Example: with a 1,048,576-byte limit and a 3 MB file, reading starts 1,048,576 bytes
        // before the end.
        if (stream.Length > maximumBytes)
            stream.Seek(-maximumBytes, SeekOrigin.End);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // After a seek the first line is usually cut in the middle, possibly mid UTF-8 sequence,
        // so it is dropped.
        if (stream.Position > 0) reader.ReadLine();
        string? line;
        while ((line = reader.ReadLine()) is not null) yield return line;
    }

    /// <summary>
    /// Expects "[hh:mm:ss.fff]" followed by at least three space-separated tokens, the third being
    /// the event name and anything after it the fields. Lines that do not fit, or whose category is
    /// "Autres", give null.
    /// </summary>
    private static PerformanceEvent? Parse(
        string session, DateTime start, string line, ref DateTime day, ref TimeSpan? previous)
    {
        if (line.Length < 20 || line[0] != '[') return null;
        var close = line.IndexOf(']');
        if (close < 0 || !TimeSpan.TryParseExact(line.AsSpan(1, close - 1),
                @"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture, out var clock)) return null;
        // Rolls the day: the first line rolls it if its clock is earlier than the session start
        // time, and a later line rolls it if the clock fell more than 12 hours below the line
        // before. Example: previous 23:59:58, current 00:00:01 gives a drop of almost 24 hours, so
        // the next day is used.
        if (previous is null ? clock < start.TimeOfDay : previous.Value - clock > TimeSpan.FromHours(12))
            day = day.AddDays(1);
        previous = clock;
        var rest = line[(close + 1)..].Trim();
        var parts = rest.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3) return null;
        var name = parts[2];
        var fieldsText = parts.Length > 3 ? parts[3] : string.Empty;
        // The start time carries no kind, so ToUniversalTime treats day plus clock as local time.
        var timestamp = (day + clock).ToUniversalTime();
        // A leading trace_utc field in round-trip "O" format replaces the derived time; the field
        // is removed from the details even when it fails to parse.
        if (fieldsText.StartsWith("trace_utc=", StringComparison.Ordinal))
        {
            var end = fieldsText.IndexOf(' ');
            if (DateTimeOffset.TryParseExact(
                end < 0 ? fieldsText.AsSpan("trace_utc=".Length)
                    : fieldsText.AsSpan("trace_utc=".Length, end - "trace_utc=".Length),
                "O", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var trace))
                timestamp = trace.UtcDateTime;
            fieldsText = end < 0 ? string.Empty : fieldsText[(end + 1)..];
        }
        // Keys are compared without case and a repeated key keeps its last value; Number gives 0
        // for a missing or unreadable value.
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in FieldPattern.Matches(fieldsText))
            fields[match.Groups["key"].Value] = match.Groups["value"].Value;
        double Number(string key)
            => fields.TryGetValue(key, out var value) && TryParseMetric(value, out var number)
                ? number : 0;
        string category;
        double duration;
        switch (name)
        {
            // This guarded case must stay above the general NAVIGATION_PERF case, or menu-open
            // navigations would fall into Navigation.
            case "NAVIGATION_PERF" when fields.TryGetValue("action", out var action) && action == "menu.open":
                category = "Menus";
                break;
            case "NAVIGATION_PERF" or "FIRST_RENDER" or "FULLY_INTERACTIVE" or "HOME_FIRST_RENDER"
                or "DETAIL_FIRST_RENDER":
                category = "Navigation";
                break;
            case "MENU_VISIBLE" or "MENU_REBUILT" or "MENU_PERF":
                category = "Menus";
                break;
            case "SQL_SLOW_QUERY":
                category = "SQL";
                break;
            case "UI_FRAME_DROP" or "SCROLL_SAMPLE" or "FRAME":
                category = "Frames";
                break;
            case "IMAGE_LOAD_PERF" or "image.decode" or "disk.image_read_decode":
                category = "Images";
                break;
            case "UI_THREAD_BLOCK" or "UI_BLOCK":
                category = "Thread UI";
                break;
            case "GC_PAUSE":
                category = "Mémoire";
                break;
            case "TASK_QUEUE_STATS" or "BACKGROUND_TASK_START" or "BACKGROUND_TASK_STARTED"
                or "BACKGROUND_TASK_DEDUPLICATED" or "BACKGROUND_TASK_CANCELLED":
                category = "Tâches";
                break;
            case "CARD_REBUILD_STATS":
                category = "Cartes";
                break;
            default:
                category = name.StartsWith("sql.", StringComparison.OrdinalIgnoreCase)
                    ? "SQL"
                    : "Autres";
                break;
        }
        // Uncategorised events, including any name not listed that lacks the "sql." prefix, are
        // dropped here.
        if (category == "Autres") return null;
        // The duration is the first non-zero value in this order of fields, so a present but zero
        // duration_ms falls through to the next one.
        duration = Number("duration_ms");
        if (duration == 0) duration = Number("click_to_interactive_ms");
        if (duration == 0) duration = Number("click_to_visible_ms");
        if (duration == 0) duration = Number("queue_wait_ms");
        if (duration == 0) duration = Number("elapsed_ms");
        // For these two event names a positive specific metric overrides the generic duration
        // chain.
        if (name == "NAVIGATION_PERF")
        {
            var interactive = Number("interactive_ms");
            if (interactive > 0) duration = interactive;
        }
        if (name == "SCROLL_SAMPLE")
        {
            var maximum = Number("max_frame_ms");
            if (maximum > 0) duration = maximum;
        }
        // Categories without a threshold get double.MaxValue, so their duration never flags them
        // and only the name rules below can.
        var threshold = category switch
        {
            "Navigation" => 500,
            "Menus" => 120,
            "SQL" => 100,
            "Images" => 100,
            "Thread UI" => 50,
            "Frames" => 33,
            _ => double.MaxValue
        };
        // Example: a Menus event with duration 150 passes the 120 threshold and is an anomaly; a
        // MENU_PERF event is also one when its fields contain "ready=False" anywhere, and a
        // SCROLL_SAMPLE when dropped_estimate is above zero.
        var anomaly = duration >= threshold || name is "MENU_REBUILT" or "BACKGROUND_TASK_CANCELLED"
                      || (name == "MENU_PERF"
                          && fieldsText.Contains("ready=False", StringComparison.OrdinalIgnoreCase))
                      || (name == "SCROLL_SAMPLE" && Number("dropped_estimate") > 0);
        return new PerformanceEvent(
            timestamp,
            session,
            category,
            name,
            duration,
            fieldsText,
            anomaly);
    }

    /// <summary>
    /// Worker lines are "&lt;timestamp&gt; &lt;name&gt; &lt;fields&gt;"; only BACKGROUND_TASK_
    /// names are kept, all land in "Tâches", and the file name stands where trace events put the
    /// session.
    /// </summary>
    private static PerformanceEvent? ParseWorker(string filename, string line)
    {
        var space = line.IndexOf(' ');
        // The first token has to parse as a date under invariant culture, or the line is skipped.
        if (space <= 0 || !DateTime.TryParse(
            line[..space], CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal, out var timestamp)) return null;
        var rest = line[(space + 1)..];
        var separator = rest.IndexOf(' ');
        var name = separator < 0 ? rest : rest[..separator];
        if (!name.StartsWith("BACKGROUND_TASK_", StringComparison.Ordinal)) return null;
        var fieldsText = separator < 0 ? "" : rest[(separator + 1)..];
        var fieldMatches = FieldPattern.Matches(fieldsText);
        // Unlike Parse, the key match here is case-sensitive and the first occurrence wins; a
        // missing key gives 0 because TryParseMetric zeroes its output on failure.
        double Number(string key)
        {
            var match = fieldMatches.Cast<Match>().FirstOrDefault(item => item.Groups["key"].Value == key);
            TryParseMetric(match?.Groups["value"].Value, out var value);
            return value;
        }

        // Queue wait is the event's duration; a wait of 500 ms or more, or a failed or cancelled
        // task, flags it as an anomaly.
        var wait = Number("wait_ms");
        var anomaly = name is "BACKGROUND_TASK_FAILED" or "BACKGROUND_TASK_CANCELLED"
            || wait >= 500;
        return new PerformanceEvent(
            timestamp.ToUniversalTime(), filename, "Tâches",
            name, wait, fieldsText, anomaly);
    }

    /// <summary>
    /// Accepts finite invariant-culture numbers, then a single decimal comma when there is no dot.
    /// Example: "12,5" gives 12.5, while "1,234,5", "1.234,5", NaN and infinities are rejected with
    /// 0.
    /// </summary>
    private static bool TryParseMetric(string? value, out double number)
    {
        if (double.TryParse(
            value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
            && double.IsFinite(number))
            return true;
        if (value is not null)
        {
            var comma = value.IndexOf(',');
            if (comma >= 0 && comma == value.LastIndexOf(',') && !value.Contains('.')
                && double.TryParse(
                    value.Replace(',', '.'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out number)
                && double.IsFinite(number))
                return true;
        }
        number = 0;
        return false;
    }

    /// <summary>
    /// The zip is built under a unique temporary name beside the destination, so the destination
    /// never holds a half-written archive.
    /// </summary>
    internal static void CreateReport(string destination, PerformanceSnapshot snapshot)
    {
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew fails if the temporary name already exists instead of overwriting it.
            using (var output = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
            {
                // The first four entries are written outside AddOptional, so any exception they
                // throw aborts the whole report.
                AddJson(archive, "manifest.json", new
                {
                    CreatedUtc = DateTime.UtcNow,
                    FuseVersion = typeof(PerformanceDiagnosticsService).Assembly.GetName().Version?.ToString(),
                    Included = new[] { "performance", "recent-log-summary", "scheduler",
                        "sql-health", "system", "operation-status", "safe-mode",
                        "sync-status", "cache-summary" },
                    Excluded = new[] { "secrets", "raw settings", "raw logs", "media files",
                        "media names", "full paths", "watch history", "personal statistics" },
                    PartialSourcesAllowed = true
                });
                // Viewing events are left out and free-text details are reduced to allow-listed
                // numeric fields; session, category and timing stay.
                AddJson(archive, "performance.json", snapshot.Events
                    .Where(item => !IsPersonalViewingEvent(item.Name))
                    .Select(item => new
                    {
                        item.Timestamp, item.Session, item.Category, item.Name,
                        item.DurationMs, item.Anomaly,
                        NumericDetails = SafeNumericFields(item.Details)
                    }).ToArray());
                AddJson(archive, "scheduler.json", snapshot.Queue);
                AddJson(archive, "system.json", new
                {
                    OS = Environment.OSVersion.VersionString,
                    Architecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
                    Runtime = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
                    ProcessorCount = Environment.ProcessorCount,
                    MemoryBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes
                });
                AddOptional(archive, "sql-health.json", () =>
                {
                    var state = SqlMaintenanceService.LoadSnapshot();
                    return new
                    {
                        state.LastAttemptUtc, state.LastSuccessUtc, state.LastAnomalyUtc, state.LastQuickCheckUtc,
                        state.LastDatabaseBytes, state.LastWalBytes,
                        Issues = state.Issues.Select(item => new
                        { item.Code, item.Stage, item.Critical, item.DetectedUtc }).ToArray()
                    };
                });
                // The remaining sections each write an entry even on failure, which keeps the
                // count at eleven entries as the trace event reports.
                AddOptional<object?>(archive, "database.json", DatabaseSummary);
                AddOptional<object?>(archive, "recent-log-events.json", RecentDiagnosticSummary);
                AddOptional<object?>(archive, "health-center.json", HealthSummary);
                AddOptional<object?>(archive, "safe-mode.json", SafeModeSummary);
                AddOptional<object?>(archive, "synchronizations.json", SynchronizationSummary);
                AddOptional<object?>(archive, "cache-summary.json", CacheSummary);
            }
            // The archive's using block must close before this move so the zip central directory
            // is flushed to disk.
            File.Move(temporary, destination, overwrite: true);
            UiPerformanceTrace.Event("DIAGNOSTIC_REPORT_CREATED", "sections=11");
        }
        catch (Exception exception)
        {
            // Only the exception type name is traced, and the exception is rethrown to the caller.
            UiPerformanceTrace.Event("DIAGNOSTIC_REPORT_FAILED", exception.GetType().Name);
            throw;
        }
        finally
        {
            // After a successful move the temporary file is gone; after a failure it is removed
            // here, and a delete that fails with an I/O error is ignored.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Keeps allow-listed keys whose value parses as a number; lookup ignores case but the output
    /// key keeps the spelling found in the line, and a repeated key keeps its last value.
    /// </summary>
    private static Dictionary<string, double> SafeNumericFields(string details)
    {
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "duration_ms", "interactive_ms", "first_render_ms", "click_to_visible_ms",
            "click_to_interactive_ms", "queue_wait_ms", "frames", "gt16", "gt33", "gt50",
            "dropped_estimate", "gc_pause_ms", "cards_created", "image_decode_attempts",
            "image_cache_hits", "layout_passes", "items", "cards_unloaded", "cards_recycled",
            "card_sources", "source_rows_before", "source_rows_after"
        };
        allowed.Add("managed_before_bytes");
        allowed.Add("managed_after_bytes");
        allowed.Add("active");
        allowed.Add("pending");
        allowed.Add("oldest_wait_ms");
        allowed.Add("cancelled");
        allowed.Add("deduplicated");
        var result = new Dictionary<string, double>();
        foreach (Match match in FieldPattern.Matches(details))
        {
            if (allowed.Contains(match.Groups["key"].Value) &&
                TryParseMetric(match.Groups["value"].Value, out var number))
                result[match.Groups["key"].Value] = number;
        }
        return result;
    }

    /// <summary>
    /// Names treated as personal viewing data; the WATCH_ prefix test is case-sensitive.
    /// </summary>
    private static bool IsPersonalViewingEvent(string name)
        => name.StartsWith("WATCH_", StringComparison.Ordinal)
           || name is "REWATCH_DETECTED" or "LONGEST_SESSION_UPDATED" or "STATISTICS_PAGE_OPENED";

    /// <summary>
    /// Opens the catalog read-only with no pooling and 2-second timeouts, then reports the schema
    /// version and operation journal row counts per state. A missing file gives Available false;
    /// any SQLite error propagates to AddOptional.
    /// </summary>
    private static object? DatabaseSummary()
    {
        if (!File.Exists(QuabenorCatalogDatabase.DatabasePath)) return new { Available = false };
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = QuabenorCatalogDatabase.DatabasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            DefaultTimeout = 2
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandTimeout = 2;
        command.CommandText = "PRAGMA user_version;";
        var version = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        // The same command is reused with new text after the scalar query has finished.
        command.CommandText = "SELECT state, count(*) FROM operation_journal GROUP BY state;";
        var journal = new Dictionary<string, long>();
        using (var reader = command.ExecuteReader())
            while (reader.Read()) journal[reader.GetString(0)] = reader.GetInt64(1);
        return new
        {
            Available = true,
            SchemaVersion = version,
            DatabaseBytes = new FileInfo(QuabenorCatalogDatabase.DatabasePath).Length,
            OperationStates = journal
        };
    }

    /// <summary>
    /// Counts lines in the last 512 KiB of diagnostic.log that contain "error", "erreur" or
    /// "exception" in any case; a line holding several of these counts once.
    /// </summary>
    private static object? RecentDiagnosticSummary()
    {
        var path = Path.Combine(LogDirectory, "diagnostic.log");
        if (!File.Exists(path)) return new { Available = false };
        var tail = ReadTail(path, 512 * 1_024).ToArray();
        return new
        {
            Available = true,
            RecentLines = tail.Length,
            Errors = tail.Count(line =>
                line.Contains("error", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("erreur", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("exception", StringComparison.OrdinalIgnoreCase))
        };
    }

    /// <summary>
    /// Reports only how many entries the last scan's Issues array holds; a missing property or a
    /// non-array value counts as unavailable, and invalid JSON throws to AddOptional.
    /// </summary>
    private static object? HealthSummary()
    {
        var path = Path.Combine(LogDirectory, "health-center", "last-scan.json");
        if (!File.Exists(path)) return new { Available = false };
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        if (!document.RootElement.TryGetProperty("Issues", out var issues) || issues.ValueKind != JsonValueKind.Array)
            return new { Available = false };
        return new { Available = true, Issues = issues.GetArrayLength() };
    }

    /// <summary>
    /// Deserialising to null, such as from a JSON null literal, is reported as unavailable.
    /// </summary>
    private static object? SafeModeSummary()
    {
        var path = Path.Combine(LogDirectory, "startup-recovery.json");
        if (!File.Exists(path)) return new { Available = false };
        var state = JsonSerializer.Deserialize<StartupRecoveryState>(File.ReadAllText(path));
        if (state is null) return new { Available = false };
        return new
        {
            Available = true,
            state.ConsecutiveFailures,
            state.SafeModeFailures,
            state.LastAttemptSafeMode,
            state.AttemptStatus,
            state.LastValidatedUtc,
            Suspended = state.LastAttemptSafeMode &&
                state.ReenabledComponents.Count < Enum.GetValues<SafeModeComponent>().Length
        };
    }

    /// <summary>
    /// Counts synchronisation runs per status with a read-only connection; a missing table throws
    /// to AddOptional.
    /// </summary>
    private static object? SynchronizationSummary()
    {
        if (!File.Exists(QuabenorCatalogDatabase.DatabasePath)) return new { Available = false };
        using var connection = OpenReadOnlyCatalog();
        using var command = connection.CreateCommand();
        command.CommandTimeout = 2;
        command.CommandText = "SELECT status, count(*) FROM tmdb_sync_runs GROUP BY status;";
        var statuses = new Dictionary<string, long>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) statuses[reader.GetString(0)] = reader.GetInt64(1);
        return new { Available = true, Statuses = statuses };
    }

    /// <summary>
    /// Counts files and bytes under the metadata folder, recursively, stopping after 50,000 files;
    /// Truncated only shows that this cap was reached.
    /// </summary>
    private static object? CacheSummary()
    {
        var path = Path.Combine(LogDirectory, "metadata");
        if (!Directory.Exists(path)) return new { Available = false };
        long files = 0, bytes = 0;
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Take(50_000))
        {
            var info = new FileInfo(file);
            files++;
            bytes += info.Length;
        }
        return new { Available = true, FilesSampled = files, Truncated = files == 50_000, BytesSampled = bytes };
    }

    /// <summary>
    /// Same settings as in DatabaseSummary; the caller owns the returned open connection and must
    /// dispose it.
    /// </summary>
    private static SqliteConnection OpenReadOnlyCatalog()
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = QuabenorCatalogDatabase.DatabasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            DefaultTimeout = 2
        };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// The producer runs before any entry is created, so a failure leaves no partial entry and
    /// writes an entry holding Available false and the exception type name instead.
    /// </summary>
    private static void AddOptional<T>(
        ZipArchive archive, string name, Func<T?> producer)
    {
        try { AddJson(archive, name, producer()); }
        catch (Exception exception) { AddJson(archive, name, new { Available = false, Error = exception.GetType().Name }); }
    }

    /// <summary>
    /// Each call creates a new zip entry with fast compression and writes the value as indented
    /// JSON in UTF-8.
    /// </summary>
    private static void AddJson<T>(ZipArchive archive, string name, T data)
    {
        using var output = new StreamWriter(
            archive.CreateEntry(name, CompressionLevel.Fastest).Open(), Encoding.UTF8);
        output.Write(JsonSerializer.Serialize(
            data, new JsonSerializerOptions { WriteIndented = true }));
    }
}
