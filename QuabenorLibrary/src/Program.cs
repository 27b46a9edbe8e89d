/*
 * Runs as a command-line worker. The first flag it recognises, checked in a fixed order, selects
 * one job; with no recognised flag it prints the sorted files of the given folders and files as
 * JSON. Jobs report to the caller through tagged standard-output lines (PROGRESS, TASKS, RESULT
 * and others), error tokens on standard error, and the exit code: 0 success, 3 when
 * TmdbNotConfiguredException is thrown, 4 failure, 5 canceled synchronisation. The reassociation
 * and repair jobs share one sequence: validate arguments, compare stored rows with the expected
 * values the caller passes, save, reload to confirm, then rebuild thumbnails through
 * BackgroundTaskScheduler.Shared.
 */
using System.Text;
using System.Text.Json;
using FusePlayer.Models;
using FusePlayer.Services;

// The encoding has no byte-order mark, so none comes before the first tagged line or the JSON a
// caller parses.
Console.OutputEncoding = new UTF8Encoding(false);

// When the arguments name an element, the scope is entered for the rest of the process and
// disposed on exit; a null scope is allowed by using var and is simply not disposed.
var workerTaskElement = BackgroundTaskElementResolver.FromArguments(args);
using var displayElementScope = workerTaskElement is null ? null : BackgroundTaskScheduler.EnterElementScope(workerTaskElement);

// Flags are matched anywhere in args, ignoring case. Each branch returns, so on a command line
// with several flags only the first one in this list runs; for example, "--shutdown --background"
// runs the background host.
if (Enumerable.Any(args, argument => string.Equals(argument, "--background", StringComparison.OrdinalIgnoreCase)))
{
    Environment.ExitCode = await QuabenorLibrary.LibraryHost.RunAsync();
    return;
}

if (Enumerable.Any(args, argument => string.Equals(argument, "--shutdown", StringComparison.OrdinalIgnoreCase)))
{
    Environment.ExitCode = await QuabenorLibrary.LibraryHost.RequestShutdownAsync();
    return;
}

if (Enumerable.Any(args, argument => string.Equals(argument, "--prepare-catalog", StringComparison.OrdinalIgnoreCase)))
{
    Environment.ExitCode = await RunPrepareCatalogAsync();
    return;
}

if (Enumerable.Any(args, argument => string.Equals(argument, "--prepare-thumbnails", StringComparison.OrdinalIgnoreCase)))
{
    Environment.ExitCode = await RunPrepareThumbnailsAsync();
    return;
}

if (Enumerable.Any(args, argument => string.Equals(argument, "--prepare-cast-index", StringComparison.OrdinalIgnoreCase)))
{
    Environment.ExitCode = await RunPrepareCastIndexAsync();
    return;
}

if (Enumerable.Any(args, argument => string.Equals(argument, "--trim-thumbnails", StringComparison.OrdinalIgnoreCase)))
{
    // The catalog database is created if absent and checkpointed before the trim. RESULT TRIMMED
    // is printed whenever Schedule completes without throwing, and the exit code is left at its
    // default.
    QuabenorCatalogDatabase.EnsureCreated();
    QuabenorCatalogDatabase.Checkpoint();
    // The size cap is 2L * 1024 * 1024 * 1024 = 2,147,483,648 bytes. The L suffix keeps the
    // product in long, because that value is one more than int.MaxValue.
    await BackgroundTaskScheduler.Shared.Schedule(
        "worker.thumbnail-trim",
        BackgroundWorkPriority.Explicit,
        BackgroundResource.Image,
        static _ => LibraryThumbnailStore.TrimToMaximumSize(2L * 1024 * 1024 * 1024));
    Console.WriteLine("RESULT\tTRIMMED");
    return;
}

if (Enumerable.Any(args, argument => string.Equals(argument, "--sync-tmdb", StringComparison.OrdinalIgnoreCase)))
{
    Environment.ExitCode = await SyncTmdbMetadataAsync(args);
    return;
}

if (Enumerable.Any(args, argument => string.Equals(argument, "--prepare-media", StringComparison.OrdinalIgnoreCase)))
{
    Environment.ExitCode = await RunPrepareMediaAsync(args);
    return;
}

if (Enumerable.Any(args, argument => string.Equals(argument, "--apply-media-edit", StringComparison.OrdinalIgnoreCase)))
{
    Environment.ExitCode = await ApplyMediaEditAsync(args);
    return;
}

if (Enumerable.Any(args, argument => string.Equals(argument, "--reassociate-movie", StringComparison.OrdinalIgnoreCase)))
{
    Environment.ExitCode = await ReassociateMovieAsync(args);
    return;
}

if (Enumerable.Any(args, argument => string.Equals(argument, "--repair-series-artwork", StringComparison.OrdinalIgnoreCase)))
{
    Environment.ExitCode = await RepairSeriesArtworkAsync(args);
    return;
}

if (Enumerable.Any(args, argument => string.Equals(argument, "--reassociate-series-folder", StringComparison.OrdinalIgnoreCase)))
{
    Environment.ExitCode = await ReassociateSeriesFolderAsync(args);
    return;
}

if (Enumerable.Any(args, argument => string.Equals(argument, "--repair-series-backdrops", StringComparison.OrdinalIgnoreCase)))
{
    Environment.ExitCode = await RepairSeriesBackdropsAsync(args);
    return;
}

if (Enumerable.Any(args, argument => string.Equals(argument, "--apply-season-edit", StringComparison.OrdinalIgnoreCase)))
{
    Environment.ExitCode = await ApplySeasonEditAsync(args);
    return;
}

// Default mode: a single JSON array of paths, written without a trailing newline, made of every
// file found recursively under the existing --folder values plus the existing --file values.
Console.Write(JsonSerializer.Serialize(await CollectLibraryFilesAsync(GetExistingFolders(args), GetExistingFiles(args))));

// Runs a full TMDB synchronisation as a tracked operation. Files are collected, the catalog is
// prepared, SynchronizeLibraryAsync runs, the thumbnail stage runs if the checkpoint has not
// recorded it, and the report is printed. A cancellation file stops it with exit code 5 and a
// paused checkpoint. Known network, IO, JSON and SQLite errors give exit code 4. Other exceptions
// propagate.
static async Task<int> SyncTmdbMetadataAsync(string[] args)
{
    // When no --task-parent-id is given, a fresh identifier such as "worker-sync:" plus 32 hex
    // digits is used, so separate runs never share a parent.
    var discoveryTaskParentIdentifier = GetOptionValue(args, "--task-parent-id") ?? $"worker-sync:{Guid.NewGuid():N}";
    // The element comes from the arguments when they name one. Otherwise it falls back to a
    // library element keyed by --sync-key, or by an empty string when that option is missing.
    var task = BackgroundTaskScheduler.Shared.BeginOperation(
        discoveryTaskParentIdentifier,
        "tmdb.synchronization",
        "Synchronisation des métadonnées TMDB",
        BackgroundWorkPriority.UserSynchronization,
        null,
        null,
        null,
        null,
        false,
        element: BackgroundTaskElementResolver.FromArguments(args) ?? BackgroundTaskElementResolver.Library(GetOptionValue(args, "--sync-key") ?? string.Empty, null));
    using var taskScope = task.EnterScope();

    // A TASKS snapshot is printed every second, starting one second in, for as long as the sync
    // runs. The outer finally disposes this timer before printing the last snapshot.
    using var schedulerTrace = new Timer(static _ => PublishTaskSnapshot(), null, 1000, 1000);
    try
    {
        var folders = GetExistingFolders(args);
        var explicitFiles = GetExistingFiles(args);
        // Options that are absent fall back to these defaults: type "other-video", language
        // "system", certification country "US", artwork language "library".
        var libraryData = new MediaLibraryData
        {
            Name = "Quabenor Library",
            Type = GetOptionValue(args, "--type") ?? "other-video",
            Language = GetOptionValue(args, "--language") ?? "system",
            CertificationCountry = GetOptionValue(args, "--certification-country") ?? "US",
            ArtworkLanguagePreference = GetOptionValue(args, "--artwork-language") ?? "library",
            Folders = [.. folders],
            Files = [.. explicitFiles]
        };

        // The list handed to the service is the deduplicated, sorted union of every file under the
        // folders plus the explicit files.
        var files = await CollectLibraryFilesAsync(folders, libraryData.Files);
        // Reports the verification step as complete by passing the file count as both the done and
        // the total count.
        task.Report("Vérification", files.Length, files.Length);
        var service = new TmdbMetadataService();
        // The checkpoint key is --sync-key when given, otherwise the key LibraryIndexStore derives
        // from the library data. A later --resume run with the same key therefore sees the same
        // stage states.
        var checkpoint = new TmdbSyncCheckpointStore(GetOptionValue(args, "--sync-key") ?? LibraryIndexStore.GetLibraryKey(libraryData), libraryData.Name);

        // This branch only refreshes episode metadata. It returns before the catalog preparation,
        // the cancellation monitor and the thumbnail stage, so --cancel-file has no effect here.
        if (Enumerable.Any(args, argument => string.Equals(argument, "--episode-metadata-only", StringComparison.OrdinalIgnoreCase)))
        {
            await service.RepairEpisodeMetadataAsync(files, libraryData.Language, cancellationToken: default, progress: new Progress<string>(message => Console.WriteLine($"PROGRESS\t{message}")));
            Console.WriteLine($"RESULT\tEpisode name refresh completed; files inspected={files.Length}.");
            return 0;
        }
        // The boolean result is ignored here; a catalog that fails to prepare does not stop the
        // synchronisation.
        service.PrepareCatalogFromLegacy(new Progress<string>(message => Console.WriteLine($"PROGRESS\t{message}")));
        // Each progress message goes both to the task, where it appears in TASKS snapshots, and to
        // standard output as a PROGRESS line.
        var progress = new Progress<string>(update =>
        {
            task.ReportSynchronization(update, null);
            Console.WriteLine($"PROGRESS\t{update}");
        });
        // Two token sources are used. The first is cancelled by the monitor when the cancel file
        // appears and stops the sync. The second only stops the monitor once the sync is over.
        var cancellationFile = GetOptionValue(args, "--cancel-file");
        using var synchronizationCancellation = new CancellationTokenSource();
        using var cancellationMonitor = new CancellationTokenSource();
        var monitorTask = MonitorCancellationFileAsync(cancellationFile, synchronizationCancellation, cancellationMonitor.Token);

        try
        {
            // The two flags are passed positionally: the first Any sets force-refresh and the
            // second sets resume.
            var report = await service.SynchronizeLibraryAsync(
                libraryData,
                files,
                progress,
                synchronizationCancellation.Token,
                Enumerable.Any(args, argument => string.Equals(argument, "--force-refresh", StringComparison.OrdinalIgnoreCase)),
                GetOptionValue(args, "--sync-key"),
                Enumerable.Any(args, argument => string.Equals(argument, "--resume", StringComparison.OrdinalIgnoreCase)));

            // Only the thumbnail stage is recorded here; the metadata, episodes and actors stages
            // are only read below. When it runs, it uses the cached metadata of all collected
            // files and forces a refresh. The stage is marked Completed only after Schedule
            // returns, so a cancellation or error leaves it at Running.
            if (!checkpoint.IsStageCompleted("thumbnails"))
            {
                checkpoint.SetStage("thumbnails", "Running");
                var synchronizedMetadata = service.LoadCachedMetadataForFiles(files);
                await BackgroundTaskScheduler.Shared.Schedule(
                    "worker.sync-thumbnails",
                    BackgroundWorkPriority.UserSynchronization,
                    BackgroundResource.Image,
                    _ => LibraryThumbnailStore.PrepareMetadata(synchronizedMetadata.Values, new Progress<string>(fileName => Console.WriteLine($"PROGRESS\tMiniature — {fileName}")), synchronizationCancellation.Token, forceRefresh: true),
                    cancellationToken: synchronizationCancellation.Token);
                checkpoint.SetStage("thumbnails", "Completed");
            }
            else
            {
                // On a resumed run whose thumbnail stage is already done, the stage is skipped and
                // only a trace event is written.
                BackgroundSchedulerTrace.Event("SYNC_STAGE_RESTORED", "stage=thumbnails status=Completed");
            }

            // Finalize is marked Completed only when all four stages read as completed. Otherwise
            // it is left unchanged and the exit code is still 0.
            if (checkpoint.IsStageCompleted("metadata") && checkpoint.IsStageCompleted("episodes") && checkpoint.IsStageCompleted("actors") && checkpoint.IsStageCompleted("thumbnails"))
                checkpoint.SetStage("finalize", "Completed");

            // Failed items do not fail the run. They add a warning and the run still completes
            // with exit code 0.
            if (report.Failed > 0)
                task.Warn($"{report.Failed} élément(s) nécessitent une nouvelle tentative.");
            task.Report("Finalisation", 1, 1);
            task.Complete();
            PublishTaskSnapshot();
            Console.WriteLine($"RESULT\t{JsonSerializer.Serialize(report)}");
            return 0;
        }
        catch (OperationCanceledException) when (synchronizationCancellation.IsCancellationRequested)
        {
            // This catch only handles cancellations from the cancel file; other
            // OperationCanceledExceptions propagate. A failure to pause the checkpoint is traced
            // and swallowed, so the caller still gets TMDB_CANCELED and exit code 5.
            try { checkpoint.Pause("worker_canceled"); }
            catch (Exception checkpointException) when (checkpointException is Microsoft.Data.Sqlite.SqliteException or IOException or UnauthorizedAccessException) { BackgroundSchedulerTrace.Event("SYNC_CHECKPOINT", $"pause_failed={checkpointException.Message}"); }
            Console.Error.WriteLine("TMDB_CANCELED");
            task.Paused();
            return 5;
        }
        finally
        {
            try
            {
                // Stops the polling loop and waits for it, so the monitor has finished before the
                // two token sources are disposed at the end of the enclosing block.
                cancellationMonitor.Cancel();
                await monitorTask;
            }
            catch (OperationCanceledException) { }
        }
    }
    catch (TmdbNotConfiguredException)
    {
        // Exit code 3 is kept apart from the generic 4 so the caller can tell that the TMDB token
        // is missing or invalid.
        task.Fail("Jeton TMDB absent ou invalide.");
        Console.Error.WriteLine("TMDB_NOT_CONFIGURED");
        return 3;
    }
    catch (Exception exception) when (exception is HttpRequestException or IOException or JsonException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
    {
        // Only these exception types are turned into exit code 4 with an ERROR line; any other
        // exception leaves the method.
        task.Fail(exception.Message);
        Console.Error.WriteLine($"ERROR\t{exception.Message}");
        return 4;
    }
    finally
    {
        // The timer is disposed first so no callback can run during or after the final snapshot.
        await schedulerTrace.DisposeAsync();
        PublishTaskSnapshot();
    }
}

// Prints the scheduler's current task list as one "TASKS\t<json>" line. It is called from both the
// timer callback and the main flow. Console IO or disposal failures are traced rather than thrown,
// which keeps them from escaping a timer callback.
static void PublishTaskSnapshot()
{
    try
    {
        Console.WriteLine($"TASKS\t{JsonSerializer.Serialize(BackgroundTaskScheduler.Shared.GetTasksSnapshot())}");
    }
    catch (Exception exception) when (exception is IOException or ObjectDisposedException)
    {
        BackgroundSchedulerTrace.Event("BACKGROUND_TASK_SNAPSHOT_FAILED", exception.Message);
    }
}

// Prepares the catalog, prints CATALOG_READY, builds the catalog thumbnails at Offscreen priority,
// then marks them ready. The RESULT line carries the count returned by PrepareCatalogThumbnails.
static async Task<int> RunPrepareCatalogAsync()
{
    try
    {
        var service = new TmdbMetadataService();
        var progress = new Progress<string>(message => Console.WriteLine($"PROGRESS\t{message}"));
        // A false result stops the job with exit code 4 before any thumbnail work or output.
        if (!service.PrepareCatalogFromLegacy(progress))
            return 4;

        // Printed before the thumbnail step, so a caller can treat the catalog as usable while
        // thumbnails are still being built.
        Console.WriteLine("CATALOG_READY\t0");

        var catalogThumbnailCount = await BackgroundTaskScheduler.Shared.Schedule(
            "worker.catalog-thumbnails",
            BackgroundWorkPriority.Offscreen,
            BackgroundResource.Image,
            _ => service.PrepareCatalogThumbnails());

        // Thumbnails are marked ready only after the scheduled work returns; an exception in it
        // skips this call and ends in the catch.
        service.MarkCatalogThumbnailsReady();
        Console.WriteLine($"RESULT\tREADY\t{catalogThumbnailCount}");
        return 0;
    }
    catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException or UnauthorizedAccessException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
    {
        Console.Error.WriteLine($"ERROR\t{exception.Message}");
        return 4;
    }
}

// Builds only the catalog thumbnails, and requires the catalog to be ready already; otherwise it
// exits with 4 and prints nothing.
static async Task<int> RunPrepareThumbnailsAsync()
{
    try
    {
        // A failure to lower the process priority throws Win32Exception, which the filter below
        // turns into exit code 4.
        System.Diagnostics.Process.GetCurrentProcess().PriorityClass = System.Diagnostics.ProcessPriorityClass.BelowNormal;
        var service = new TmdbMetadataService();
        if (!service.IsCatalogReady)
            return 4;
        // The database is checkpointed after the ready check and before thumbnails are scheduled.
        QuabenorCatalogDatabase.Checkpoint();

        Console.WriteLine("THUMBNAILS_STARTED");
        var catalogThumbnailCount = await BackgroundTaskScheduler.Shared.Schedule(
            "worker.catalog-thumbnails",
            BackgroundWorkPriority.Offscreen,
            BackgroundResource.Image,
            _ => service.PrepareCatalogThumbnails());

        service.MarkCatalogThumbnailsReady();
        Console.WriteLine($"RESULT\tREADY\t{catalogThumbnailCount}");
        return 0;
    }
    catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException or UnauthorizedAccessException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException or System.ComponentModel.Win32Exception)
    {
        Console.Error.WriteLine($"ERROR\t{exception.Message}");
        return 4;
    }
}

// Builds the cast index as Maintenance work on the Sql resource. RESULT is printed with the count
// whatever happens, but the exit code is 0 only if the service then reports the index as ready,
// and 4 otherwise.
static async Task<int> RunPrepareCastIndexAsync()
{
    try
    {
        System.Diagnostics.Process.GetCurrentProcess().PriorityClass = System.Diagnostics.ProcessPriorityClass.BelowNormal;
        var service = new TmdbMetadataService();
        if (!service.IsCatalogReady)
            return 4;

        Console.WriteLine("CAST_INDEX_STARTED");
        var castCount = await BackgroundTaskScheduler.Shared.Schedule(
            "worker.cast-index",
            BackgroundWorkPriority.Maintenance,
            BackgroundResource.Sql,
            _ => service.PrepareCatalogCastIndex());
        Console.WriteLine($"RESULT\tREADY\t{castCount}");
        return service.IsCatalogCastIndexReady ? 0 : 4;
    }
    catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException or UnauthorizedAccessException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException or System.ComponentModel.Win32Exception)
    {
        Console.Error.WriteLine($"ERROR\t{exception.Message}");
        return 4;
    }
}

// For each existing --file, probes the duration, reads the first 64 MiB and last 16 MiB, then
// reads the start of matching subtitle files. A failure on one file skips the rest of that file's
// steps and moves on. The result is always 0, and a priority change that fails is ignored.
static async Task<int> RunPrepareMediaAsync(string[] args)
{
    try { System.Diagnostics.Process.GetCurrentProcess().PriorityClass = System.Diagnostics.ProcessPriorityClass.BelowNormal; }
    catch (System.ComponentModel.Win32Exception) { }
    foreach (var location in GetExistingFiles(args))
    {
        try
        {
            await MediaDurationProbe.GetSecondsAsync(location);
            await ReadMediaProbeBytesAsync(location, leadingBytes: 64 * 1024 * 1024, trailingBytes: 16 * 1024 * 1024);
            await PrepareSubtitleFilesAsync(location);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            continue;
        }
    }
    return 0;
}

// Reads and discards up to leadingBytes from the start and, only for files longer than that,
// trailingBytes from the end, in chunks of at most 1 MiB. For a 70 MiB file with 64 MiB and 16
// MiB, it reads 0–64 MiB, then 54–70 MiB, so the two windows overlap by 10 MiB.
static async Task ReadMediaProbeBytesAsync(string location, int leadingBytes, int trailingBytes)
{
    await using var stream = new FileStream(location, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
    var buffer = new byte[1024 * 1024];
    // Files shorter than the window are read to their end. The int cast is safe because the
    // minimum never exceeds leadingBytes.
    var leadingTarget = (int)Math.Min(stream.Length, leadingBytes);
    var total = 0;
    while (total < leadingTarget)
    {
        // Each read asks for at most the remaining bytes or the buffer size. A read of zero means
        // end of stream and stops the loop early.
        var read = await stream.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, leadingTarget - total)));
        if (read <= 0)
            break;
        total += read;
    }
    // Returns when the leading pass already covered the whole file, so small files are never read
    // twice.
    if (stream.Length <= leadingBytes)
        return;
    var trailingTarget = (int)Math.Min(stream.Length, trailingBytes);
    // With trailingBytes of 0, as for subtitles, the seek lands at the end and the loop below does
    // not run.
    stream.Seek(-trailingTarget, SeekOrigin.End);
    total = 0;
    while (total < trailingTarget)
    {
        var read = await stream.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, trailingTarget - total)));
        if (read <= 0)
            break;
        total += read;
    }
}

// Finds the subtitle files that sit next to the media file and share its base name, and reads up
// to their first 2 MiB. The directory and stem must be present and the directory must exist.
static async Task PrepareSubtitleFilesAsync(string mediaLocation)
{
    var directory = Path.GetDirectoryName(mediaLocation);
    var stem = Path.GetFileNameWithoutExtension(mediaLocation);
    if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(stem) || !Directory.Exists(directory))
        return;
    var subtitleExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".srt", ".ass", ".ssa", ".vtt", ".sub" };
    // The pattern stem + ".*" also matches names with extra dots, so for "Film.mkv" both
    // "Film.srt" and "Film.fr.srt" qualify; only the final extension is tested against the
    // subtitle set.
    foreach (var subtitle in Directory.EnumerateFiles(directory, stem + ".*", SearchOption.TopDirectoryOnly).Where(path => subtitleExtensions.Contains(Path.GetExtension(path))))
        await ReadMediaProbeBytesAsync(subtitle, leadingBytes: 2 * 1024 * 1024, trailingBytes: 0);
}

// Applies metadata edits from a JSON request file: it deduplicates the entries, saves them in one
// call, then rebuilds their thumbnails with a forced refresh. A missing or empty request, or a
// save that returns false, gives exit code 4 with a distinct error token.
static async Task<int> ApplyMediaEditAsync(string[] args)
{
    var file = GetOptionValue(args, "--request-file");
    if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
    {
        Console.Error.WriteLine("MEDIA_EDIT_REQUEST_MISSING");
        return 4;
    }
    try
    {
        Console.WriteLine("PROGRESS\tModification en cours…");
        var json = await File.ReadAllTextAsync(file);
        var updates = JsonSerializer.Deserialize<List<TmdbMediaMetadata>>(json) ?? [];
        // Entries without a FilePath are dropped. For paths that differ only in case, the last
        // entry in the file wins: entries for "A.mkv" then "a.MKV" keep only the "a.MKV" one, in
        // the position where the path first appeared.
        updates = [.. updates.Where(metadata => !string.IsNullOrWhiteSpace(metadata.FilePath)).GroupBy(metadata => metadata.FilePath, StringComparer.OrdinalIgnoreCase).Select(group => group.Last())];
        if (updates.Count == 0)
        {
            Console.Error.WriteLine("MEDIA_EDIT_REQUEST_EMPTY");
            return 4;
        }
        var service = new TmdbMetadataService();
        // The catalog is prepared before saving, and its boolean result is not checked here.
        service.PrepareCatalogFromLegacy(new Progress<string>(message => Console.WriteLine($"PROGRESS\t{message}")));
        if (!service.TrySaveMetadataRange(updates))
        {
            Console.Error.WriteLine("MEDIA_EDIT_NOT_PERSISTED");
            return 4;
        }
        // Thumbnails are rebuilt from the request objects as sent, not from rows reloaded after
        // the save.
        await BackgroundTaskScheduler.Shared.Schedule(
            "worker.update-thumbnails",
            BackgroundWorkPriority.UserSynchronization,
            BackgroundResource.Image,
            _ => LibraryThumbnailStore.PrepareMetadata(updates, forceRefresh: true));
        Console.WriteLine("RESULT\tAPPLIED");
        return 0;
    }
    catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException)
    {
        Console.Error.WriteLine($"ERROR\t{exception.Message}");
        return 4;
    }
}

// Moves one movie file from one TMDB id to another, but only if the stored row still has the
// expected id, is a movie and is not already a manual association. The new details are fetched,
// saved as a manual association, reloaded to confirm, and the thumbnails are rebuilt.
static async Task<int> ReassociateMovieAsync(string[] args)
{
    var file = GetOptionValue(args, "--file");
    var expectedId = GetOptionValue(args, "--expected-id");
    var selectedId = GetOptionValue(args, "--tmdb-id");
    // Both ids must parse as positive integers and the file must exist. Any failure gives
    // REASSOCIATION_ARGUMENTS_INVALID before the catalog is touched.
    if (string.IsNullOrWhiteSpace(file) || !File.Exists(file) || !int.TryParse(expectedId, out var previousId) || previousId <= 0 || !int.TryParse(selectedId, out var newId) || newId <= 0)
    {
        Console.Error.WriteLine("REASSOCIATION_ARGUMENTS_INVALID");
        return 4;
    }

    try
    {
        var service = new TmdbMetadataService();
        // If the stored row differs from what the caller saw, the job stops without writing
        // anything, so an edit made meanwhile is not overwritten.
        if (!service.LoadCachedMetadataForFiles([file]).TryGetValue(file, out var current) ||
            !string.Equals(current.MediaType, "movie", StringComparison.OrdinalIgnoreCase) ||
            current.TmdbId != previousId ||
            current.IsManualAssociation)
        {
            Console.Error.WriteLine("REASSOCIATION_STATE_CHANGED");
            return 4;
        }

        // Without --language the details are requested in "fr-CA".
        var canonical = await service.CreateMetadataForSearchResultAsync(file, new TmdbMediaSearchResult { TmdbId = newId, MediaType = "movie" }, GetOptionValue(args, "--language") ?? "fr-CA");
        // The fetched record must really be the chosen movie id; a null result or a different type
        // or id is rejected.
        if (canonical is null || canonical.TmdbId != newId || !string.Equals(canonical.MediaType, "movie", StringComparison.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine("REASSOCIATION_TMDB_DETAILS_INVALID");
            return 4;
        }
        // --inspect-only prints the id, display title, release year and runtime, tab-separated,
        // and saves nothing.
        if (Enumerable.Any(args, static argument => string.Equals(argument, "--inspect-only", StringComparison.OrdinalIgnoreCase)))
        {
            Console.WriteLine($"RESULT\tINSPECTED\t{newId}\t{canonical.DisplayTitle}\t{canonical.ReleaseYear}\t{canonical.RuntimeMinutes}");
            return 0;
        }
        // Marking the row manual also stops a later reassociation of this file, because the state
        // check above rejects manual rows.
        canonical.IsManualAssociation = true;
        if (!service.TrySaveMetadataRange([canonical]))
        {
            Console.Error.WriteLine("REASSOCIATION_NOT_PERSISTED");
            return 4;
        }
        // The row is reloaded and its id checked, so a save that returns true but did not store
        // the new id is still reported as a failure.
        if (!service.LoadCachedMetadataForFiles([file]).TryGetValue(file, out var saved) ||
            saved.TmdbId != newId)
        {
            Console.Error.WriteLine("REASSOCIATION_NOT_CONFIRMED");
            return 4;
        }

        // Thumbnails are rebuilt from the reloaded row, not from the object that was saved.
        await BackgroundTaskScheduler.Shared.Schedule(
            "worker.reassociation-thumbnails",
            BackgroundWorkPriority.UserSynchronization,
            BackgroundResource.Image,
            _ => LibraryThumbnailStore.PrepareMetadata([saved], forceRefresh: true));
        Console.WriteLine($"RESULT\tREASSOCIATED\t{previousId}\t{newId}");
        return 0;
    }
    catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException or System.Net.Http.HttpRequestException)
    {
        Console.Error.WriteLine($"ERROR\t{exception.Message}");
        return 4;
    }
}

// Repairs one episode's poster and backdrop by copying paths already stored on other rows of the
// same series. The row must match the series, have a positive TmdbId, not be manual and have no
// user-edited poster or backdrop.
static async Task<int> RepairSeriesArtworkAsync(string[] args)
{
    var file = GetOptionValue(args, "--file");
    if (string.IsNullOrWhiteSpace(file) || !File.Exists(file) ||
        !int.TryParse(GetOptionValue(args, "--series-id"), out var seriesId) || seriesId <= 0)
    {
        Console.Error.WriteLine("ARTWORK_REPAIR_ARGUMENTS_INVALID");
        return 4;
    }

    try
    {
        var service = new TmdbMetadataService();
        if (!service.LoadCachedMetadataForFiles([file]).TryGetValue(file, out var current) ||
            current.SeriesTmdbId != seriesId ||
            current.TmdbId <= 0 ||
            current.IsManualAssociation ||
            (current.UserEditedFields & (TmdbMediaEditedFields.Poster | TmdbMediaEditedFields.Backdrop)) != 0)
        {
            Console.Error.WriteLine("ARTWORK_REPAIR_STATE_CHANGED");
            return 4;
        }

        string? canonicalPoster = null;
        string? canonicalBackdrop = null;
        using (var connection = QuabenorCatalogDatabase.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            // Reads every other file's image paths for the series; the current file is excluded so
            // its own images are never used as the source.
            command.CommandText = """
SELECT poster_path, backdrop_path FROM media_metadata
WHERE series_tmdb_id = $series AND file_path <> $file;
""";
            command.Parameters.AddWithValue("$series", seriesId);
            command.Parameters.AddWithValue("$file", file);
            using var reader = command.ExecuteReader();
            // Rows are scanned until a usable poster and a usable backdrop are both found; the two
            // may come from different rows.
            while (reader.Read() && (canonicalPoster is null || canonicalBackdrop is null))
            {
                if (canonicalPoster is null && !reader.IsDBNull(0))
                {
                    var value = reader.GetString(0);
                    var filename = Path.GetFileName(value);
                    // A poster qualifies only if its file name starts with this episode's own id
                    // and the file exists. For TmdbId 123 and series 45, "episode-123-a.jpg"
                    // qualifies as a poster; "backdrop-tv-45-b.jpg" qualifies as a backdrop.
                    if (filename.StartsWith($"episode-{current.TmdbId}-", StringComparison.OrdinalIgnoreCase) && File.Exists(value))
                        canonicalPoster = value;
                }
                if (canonicalBackdrop is null && !reader.IsDBNull(1))
                {
                    var value = reader.GetString(1);
                    var filename = Path.GetFileName(value);
                    // The trailing dash in the prefix keeps series 4 from matching a backdrop of
                    // series 45.
                    if (filename.StartsWith($"backdrop-tv-{seriesId}-", StringComparison.OrdinalIgnoreCase) && File.Exists(value))
                        canonicalBackdrop = value;
                }
            }
        }
        // Both images are required; finding only one makes no change.
        if (canonicalPoster is null || canonicalBackdrop is null)
        {
            Console.Error.WriteLine("ARTWORK_REPAIR_CANONICAL_IMAGES_MISSING");
            return 4;
        }

        // The update starts as a snapshot of the current row, so only the two image paths and the
        // match time change.
        var update = current.CreateSynchronizationSnapshot();
        update.PosterLocalPath = canonicalPoster;
        update.BackdropLocalPath = canonicalBackdrop;
        update.MatchedUtc = DateTime.UtcNow;
        if (!service.TrySaveMetadataRange([update]))
        {
            Console.Error.WriteLine("ARTWORK_REPAIR_NOT_PERSISTED");
            return 4;
        }
        // Confirmation compares the stored paths with the chosen ones, ignoring case.
        if (!service.LoadCachedMetadataForFiles([file]).TryGetValue(file, out var saved) ||
            !string.Equals(saved.PosterLocalPath, canonicalPoster, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(saved.BackdropLocalPath, canonicalBackdrop, StringComparison.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine("ARTWORK_REPAIR_NOT_CONFIRMED");
            return 4;
        }

        await BackgroundTaskScheduler.Shared.Schedule(
            "worker.artwork-repair",
            BackgroundWorkPriority.UserSynchronization,
            BackgroundResource.Image,
            _ => LibraryThumbnailStore.PrepareMetadata([saved], forceRefresh: true));
        Console.WriteLine("RESULT\tARTWORK_REPAIRED");
        return 0;
    }
    catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException)
    {
        Console.Error.WriteLine($"ERROR\t{exception.Message}");
        return 4;
    }
}

// Moves all catalogued episodes under one folder from one TMDB series to another. The folder must
// lie strictly inside the library root, and the caller supplies the expected row count. One call
// to TMDB for the folder's S01E01 provides the shared series data, which is then written to every
// row. With --refresh-language the same series id is allowed, so rows already marked manual can be
// fetched again in another language.
static async Task<int> ReassociateSeriesFolderAsync(string[] args)
{
    var folder = GetOptionValue(args, "--folder");
    var libraryRoot = GetOptionValue(args, "--library-root");
    var expectedPrevious = GetOptionValue(args, "--expected-series-id");
    var selectedSeries = GetOptionValue(args, "--series-id");
    // The same id for old and new series is rejected unless --refresh-language is present, and
    // --expected-count must be a positive integer.
    if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder) ||
        string.IsNullOrWhiteSpace(libraryRoot) || !Directory.Exists(libraryRoot) ||
        !int.TryParse(expectedPrevious, out var previousId) || previousId <= 0 ||
        !int.TryParse(selectedSeries, out var selectedId) || selectedId <= 0 ||
        (previousId == selectedId && !Enumerable.Any(args, static argument => string.Equals(argument, "--refresh-language", StringComparison.OrdinalIgnoreCase))) ||
        !int.TryParse(GetOptionValue(args, "--expected-count"), out var expectedCount) || expectedCount <= 0)
    {
        Console.Error.WriteLine("SERIES_REASSOCIATION_ARGUMENTS_INVALID");
        return 4;
    }

    try
    {
        var fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fullLibraryRoot = Path.GetFullPath(libraryRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The separator in the prefix demands a real subfolder. With root "D:\Shows",
        // "D:\Shows\Foo" passes, while "D:\ShowsExtra\Foo" and the root itself fail. This
        // rejection returns 4 without any error token.
        if (!fullFolder.StartsWith(fullLibraryRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return 4;

        string[] paths;
        using (var connection = QuabenorCatalogDatabase.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            // LIKE treats % and _ in the folder name as wildcards, so each returned path is
            // checked again with an ordinal prefix test before it is kept.
            command.CommandText = "SELECT file_path FROM media_metadata WHERE file_path LIKE $prefix;";
            command.Parameters.AddWithValue("$prefix", fullFolder + Path.DirectorySeparatorChar + "%");
            using var reader = command.ExecuteReader();
            var result = new List<string>();
            while (reader.Read())
            {
                var candidate = reader.GetString(0);
                if (Path.GetFullPath(candidate).StartsWith(fullFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    result.Add(candidate);
            }
            paths = [.. result];
        }

        var service = new TmdbMetadataService();
        var cached = service.LoadCachedMetadataForFiles(paths);
        // Every row must still hold the previous series id and no user edits, and its file must
        // exist. Its manual flag must equal the --refresh-language flag: a first association needs
        // automatic rows, while a language refresh needs rows that are already manual. The count
        // must match the caller's count, both for paths found and for rows loaded.
        if (paths.Length != expectedCount || cached.Count != expectedCount ||
            cached.Values.Any(entry => entry.SeriesTmdbId != previousId || entry.IsManualAssociation != Enumerable.Any(args, static argument => string.Equals(argument, "--refresh-language", StringComparison.OrdinalIgnoreCase)) || entry.UserEditedFields != TmdbMediaEditedFields.None || !File.Exists(entry.FilePath)))
        {
            Console.Error.WriteLine("SERIES_REASSOCIATION_STATE_CHANGED");
            return 4;
        }
        // S01E01 is the only file used to ask TMDB; without it nothing is fetched or written.
        var representative = cached.Values.FirstOrDefault(entry => entry.SeasonNumber == 1 && entry.EpisodeNumber == 1);
        if (representative is null)
        {
            Console.Error.WriteLine("SERIES_REASSOCIATION_REPRESENTATIVE_MISSING");
            return 4;
        }

        var language = GetOptionValue(args, "--language") ?? "fr-CA";
        var context = new MediaLibraryData
        {
            Type = "tv",
            Language = language,
            Folders = [fullLibraryRoot]
        };
        // The library context only names the root folder, type "tv" and the language; the name and
        // other fields are left at their defaults.
        var canonical = await service.CreateMetadataForSearchResultAsync(
            representative.FilePath,
            new TmdbMediaSearchResult { TmdbId = selectedId, MediaType = "tv" },
            language,
            cancellationToken: default,
            sourceLibrary: context);
        // The result must be an episode of the selected series, numbered season 1, episode 1.
        // Anything else means the lookup did not land where expected.
        if (canonical is null || canonical.SeriesTmdbId != selectedId || !string.Equals(canonical.MediaType, "episode", StringComparison.OrdinalIgnoreCase) ||
            canonical.SeasonNumber != 1 ||
            canonical.EpisodeNumber != 1)
        {
            Console.Error.WriteLine("SERIES_REASSOCIATION_TMDB_DETAILS_INVALID");
            return 4;
        }

        var title = canonical.DisplayTitle;
        // Strips the episode suffix from the title, so "Show — S01E01" becomes "Show". A match at
        // index 0 is not stripped, which keeps a title from becoming empty.
        var suffix = title.IndexOf(" — S", StringComparison.OrdinalIgnoreCase);
        if (suffix > 0) title = title[..suffix];
        var now = DateTime.UtcNow;
        // Each row starts from the canonical snapshot, so all rows share its series-level data.
        // The fields set below then restore the row's own identity and match details.
        var updates = cached.Values.Select(existing =>
        {
            var update = canonical.CreateSynchronizationSnapshot();
            var isRepresentative = string.Equals(existing.FilePath, representative.FilePath, StringComparison.OrdinalIgnoreCase);
            update.FilePath = existing.FilePath;
            update.FileLastWriteTimeUtc = File.GetLastWriteTimeUtc(existing.FilePath);
            update.SeasonNumber = existing.SeasonNumber;
            update.EpisodeNumber = existing.EpisodeNumber;
            // A row whose season and episode numbers are both zero or greater is typed "episode";
            // any other row becomes a "tv" row carrying the bare title.
            update.MediaType = existing.SeasonNumber is >= 0 && existing.EpisodeNumber is >= 0 ? "episode" : "tv";
            // Season and episode are padded to two digits, so season 2 episode 5 reads "Show —
            // S02E05".
            update.DisplayTitle = update.MediaType == "episode" ? $"{title} — S{update.SeasonNumber:00}E{update.EpisodeNumber:00}" : title;
            // Only S01E01 keeps the fetched secondary text, overview and cast; the other rows get
            // empty values instead of S01E01's episode text.
            update.SecondaryText = isRepresentative ? canonical.SecondaryText : string.Empty;
            update.Overview = isRepresentative ? canonical.Overview : string.Empty;
            update.Cast = isRepresentative ? canonical.Cast : [];
            update.MatchedQuery = existing.MatchedQuery;
            update.AssociationScope = existing.AssociationScope;
            // Every row is marked manual, and all rows get the same timestamp, taken once before
            // the loop.
            update.IsManualAssociation = true;
            update.UserEditedFields = existing.UserEditedFields;
            update.MatchedUtc = now;
            return update;
        }).ToArray();

        if (!service.TrySaveMetadataRange(updates))
        {
            Console.Error.WriteLine("SERIES_REASSOCIATION_NOT_PERSISTED");
            return 4;
        }
        // Reloads the same paths and confirms the count, the new series id and the manual flag on
        // every row before rebuilding thumbnails.
        var persisted = service.LoadCachedMetadataForFiles(paths);
        if (persisted.Count != expectedCount || persisted.Values.Any(entry => entry.SeriesTmdbId != selectedId || !entry.IsManualAssociation))
        {
            Console.Error.WriteLine("SERIES_REASSOCIATION_NOT_CONFIRMED");
            return 4;
        }
        await BackgroundTaskScheduler.Shared.Schedule(
            "worker.series-thumbnails",
            BackgroundWorkPriority.UserSynchronization,
            BackgroundResource.Image,
            _ => LibraryThumbnailStore.PrepareMetadata(persisted.Values, forceRefresh: true));
        Console.WriteLine($"RESULT\tSERIES_REASSOCIATED\t{expectedCount}\t{previousId}\t{selectedId}");
        return 0;
    }
    catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException or System.Net.Http.HttpRequestException)
    {
        Console.Error.WriteLine($"ERROR\t{exception.Message}");
        return 4;
    }
}

// Gives every row under a folder that shows another series' backdrop the backdrop of the given
// series. The source image is taken from any row of that series, inside or outside the folder. The
// number of affected rows must equal --expected-count.
static async Task<int> RepairSeriesBackdropsAsync(string[] args)
{
    var folder = GetOptionValue(args, "--folder");
    if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder) ||
        !int.TryParse(GetOptionValue(args, "--series-id"), out var seriesId) || seriesId <= 0 ||
        !int.TryParse(GetOptionValue(args, "--expected-count"), out var expectedCount) || expectedCount <= 0)
    {
        Console.Error.WriteLine("BACKDROP_REPAIR_ARGUMENTS_INVALID");
        return 4;
    }
    try
    {
        // The trailing separator makes the folder test below match only paths inside this folder,
        // not sibling folders whose names start the same way.
        var fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var paths = new List<string>();
        using (var connection = QuabenorCatalogDatabase.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            // All rows of the series are loaded, so a correct backdrop stored outside the folder
            // can still serve as the source.
            command.CommandText = "SELECT file_path FROM media_metadata WHERE series_tmdb_id = $series;";
            command.Parameters.AddWithValue("$series", seriesId);
            using var reader = command.ExecuteReader();
            while (reader.Read()) paths.Add(reader.GetString(0));
        }
        var service = new TmdbMetadataService();
        var cached = service.LoadCachedMetadataForFiles(paths);
        string? canonical = null;
        // The first entry found with a backdrop named for this series that exists on disk is used;
        // which one comes first depends on the dictionary's enumeration order.
        foreach (var entry in cached.Values)
        {
            var path = entry.BackdropLocalPath;
            if (!string.IsNullOrWhiteSpace(path) && Path.GetFileName(path).StartsWith($"backdrop-tv-{seriesId}-", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
            {
                canonical = path;
                break;
            }
        }
        if (canonical is null)
        {
            Console.Error.WriteLine("BACKDROP_REPAIR_CANONICAL_IMAGE_MISSING");
            return 4;
        }
        // A row is affected when it lies in the folder and its backdrop is a "backdrop-tv-" image
        // of another series. For series 45, "backdrop-tv-99-a.jpg" is affected, while
        // "backdrop-tv-45-a.jpg" and a null or non-tv backdrop are not.
        var affected = cached.Values.Where(entry =>
            Path.GetFullPath(entry.FilePath).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase) &&
            Path.GetFileName(entry.BackdropLocalPath ?? string.Empty).StartsWith("backdrop-tv-", StringComparison.OrdinalIgnoreCase) &&
            !Path.GetFileName(entry.BackdropLocalPath ?? string.Empty).StartsWith($"backdrop-tv-{seriesId}-", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Any manual row, any row with a user-edited backdrop or any missing file rejects the
        // whole batch, so no row is changed.
        if (affected.Length != expectedCount || affected.Any(entry => entry.IsManualAssociation || (entry.UserEditedFields & TmdbMediaEditedFields.Backdrop) != 0 || !File.Exists(entry.FilePath)))
        {
            Console.Error.WriteLine("BACKDROP_REPAIR_STATE_CHANGED");
            return 4;
        }
        var now = DateTime.UtcNow;
        // Each update is a snapshot of its own row with only the backdrop and match time replaced.
        var updates = affected.Select(entry =>
        {
            var update = entry.CreateSynchronizationSnapshot();
            update.BackdropLocalPath = canonical;
            update.MatchedUtc = now;
            return update;
        }).ToArray();
        if (!service.TrySaveMetadataRange(updates))
        {
            Console.Error.WriteLine("BACKDROP_REPAIR_NOT_PERSISTED");
            return 4;
        }
        // Only the affected paths are reloaded, and every one must now hold the chosen backdrop,
        // ignoring case.
        var persisted = service.LoadCachedMetadataForFiles(affected.Select(entry => entry.FilePath));
        if (persisted.Count != expectedCount || persisted.Values.Any(entry => !string.Equals(entry.BackdropLocalPath, canonical, StringComparison.OrdinalIgnoreCase)))
        {
            Console.Error.WriteLine("BACKDROP_REPAIR_NOT_CONFIRMED");
            return 4;
        }
        await BackgroundTaskScheduler.Shared.Schedule(
            "worker.backdrop-repair",
            BackgroundWorkPriority.UserSynchronization,
            BackgroundResource.Image,
            _ => LibraryThumbnailStore.PrepareMetadata(persisted.Values, forceRefresh: true));
        Console.WriteLine($"RESULT\tBACKDROPS_REPAIRED\t{expectedCount}");
        return 0;
    }
    catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException)
    {
        Console.Error.WriteLine($"ERROR\t{exception.Message}");
        return 4;
    }
}

// Saves edited season data for one series from a JSON request file. The request needs a positive
// series id and at least one season; otherwise it exits with 4 and writes nothing.
static async Task<int> ApplySeasonEditAsync(string[] args)
{
    var file = GetOptionValue(args, "--request-file");
    if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
    {
        Console.Error.WriteLine("SEASON_EDIT_REQUEST_MISSING");
        return 4;
    }
    try
    {
        Console.WriteLine("PROGRESS\tModification en cours…");
        var json = await File.ReadAllTextAsync(file);
        var request = JsonSerializer.Deserialize<TmdbSeasonEditRequest>(json);
        if (request is null || request.SeriesTmdbId <= 0 || request.Seasons.Count == 0)
        {
            Console.Error.WriteLine("SEASON_EDIT_REQUEST_EMPTY");
            return 4;
        }
        var service = new TmdbMetadataService();
        // No saved state is compared or reloaded here; RESULT APPLIED follows as soon as
        // SaveSeriesSeasons returns without throwing.
        service.SaveSeriesSeasons(request.SeriesTmdbId, request.Language, request.Seasons);
        Console.WriteLine("RESULT\tAPPLIED");
        return 0;
    }
    catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException)
    {
        Console.Error.WriteLine($"ERROR\t{exception.Message}");
        return 4;
    }
}

// Returns the argument after the first match of option, ignoring case, taken as is even if it is
// another flag. For ["--type", "tv"] the result is "tv".
static string? GetOptionValue(string[] args, string option)
{
    // The loop stops one short of the end, so an option given as the last argument has no value
    // and yields null.
    for (var index = 0; index < args.Length - 1; index++)
    {
        if (string.Equals(args[index], option, StringComparison.OrdinalIgnoreCase))
            return args[index + 1];
    }

    return null;
}

// Polls every 100 ms for the cancel file and cancels the synchronisation once it appears. It
// returns at once when no file is given, and exits quietly when monitorToken is cancelled during a
// wait.
static async Task MonitorCancellationFileAsync(string? cancellationFile, CancellationTokenSource synchronizationCancellation, CancellationToken monitorToken)
{
    if (string.IsNullOrWhiteSpace(cancellationFile))
        return;
    try
    {
        while (!monitorToken.IsCancellationRequested)
        {
            // Only the file's existence counts; its content is never read.
            if (File.Exists(cancellationFile))
            {
                synchronizationCancellation.Cancel();
                return;
            }
            await Task.Delay(100, monitorToken);
        }
    }
    catch (OperationCanceledException) when (monitorToken.IsCancellationRequested) { }
}

// Collects the value after each --file. A value is kept only if the file exists, and duplicates
// differing only in case keep their first spelling. A --file given as the last argument is
// ignored.
static string[] GetExistingFiles(string[] args)
{
    return [.. args.Select((argument, index) => new { argument, index })
        .Where(pair => string.Equals(pair.argument, "--file", StringComparison.OrdinalIgnoreCase) && pair.index + 1 < args.Length)
        .Select(pair => args[pair.index + 1])
        .Where(File.Exists)
        .Distinct(StringComparer.OrdinalIgnoreCase)];
}

// Same rule as for files, applied to --folder values and existing directories.
static string[] GetExistingFolders(string[] args)
{
    return [.. args.Select((argument, index) => new { argument, index })
        .Where(pair => string.Equals(pair.argument, "--folder", StringComparison.OrdinalIgnoreCase) && pair.index + 1 < args.Length)
        .Select(pair => args[pair.index + 1])
        .Where(Directory.Exists)
        .Distinct(StringComparer.OrdinalIgnoreCase)];
}

// Builds a case-insensitive set of every file found recursively under each folder plus the direct
// files, and returns it ordered by NaturalPathComparer.Instance. The work is synchronous; the
// result is only wrapped in a completed task.
static async Task<string[]> CollectLibraryFilesAsync(IReadOnlyCollection<string> folders, IReadOnlyCollection<string> directFiles)
{
    var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var folder in folders)
    {
        try
        {
            // If enumeration throws partway through a folder, the files already added from it are
            // kept and the rest of that folder is skipped.
            foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                files.Add(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            continue;
        }
    }

    // Direct files are added as given; one that is already under a listed folder, even with
    // different casing, appears once.
    foreach (var path in directFiles)
        files.Add(path);
    return await Task.FromResult(files.OrderBy(path => path, NaturalPathComparer.Instance).ToArray());
}
