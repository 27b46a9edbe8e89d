/*
 * Runs resumable background jobs that find missing local metadata for a library, an explicit set
 * of targets or newly confirmed media associations. Each missing field is repaired through the
 * metadata service, availability is evaluated again, and the job reports what remains. The three
 * entry points build a Checkpoint whose Id is a hash of its scope and hand it to Start, which
 * joins a running job with the same Id or launches RunAsync. RunAsync alternates evaluation passes
 * with per-target repairs and saves the checkpoint as JSON after each step, so a paused, cancelled
 * or interrupted job resumes at its next target. Database and disk work goes through the shared
 * BackgroundTaskScheduler under named resources, and Stop and StopAsync cancel running jobs on
 * shutdown.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using FusePlayer.Models;

namespace FusePlayer.Services;

/// <summary>
/// One instance tracks every job. A job stays in _jobs until RunAsync completes successfully, so a
/// paused, cancelled or failed job can be resumed from memory by its id.
/// </summary>
internal sealed class LocalDataCompletionService
{
    private TmdbMetadataService Metadata;
    private LocalAvailabilityService Availability;
    private BackgroundTaskScheduler Scheduler;
    /// <summary>
    /// Guards _jobs, _stopping and the launch of each job's execution, so two callers with the same
    /// job id never start two runs.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by Checkpoint.Id. An entry is removed only after a successful run, so paused,
    /// cancelled, interrupted or failed jobs keep their checkpoint data here.
    /// </summary>
    private readonly Dictionary<string, Job> _jobs = [];
    /// <summary>
    /// Set by Stop and never cleared here; once it is set, Start refuses every new or resumed job.
    /// </summary>
    private bool _stopping;

    /// <summary>
    /// Fingerprint of what a media record is associated with; a stamp that differs from the one
    /// recorded at queue time means the association changed. For example, a record with MediaType
    /// "tv", TmdbId 10, SeriesTmdbId 5, season 1 and episode 2 gives "tv:10:5:1:2".
    /// </summary>
    private static string AssociationStamp(TmdbMediaMetadata record) => $"{record.MediaType}:{record.TmdbId}:{record.SeriesTmdbId}:{record.SeasonNumber}:{record.EpisodeNumber}";
    /// <summary>
    /// Queues a completion job scoped to the given associations. Media ids are looked up first, and
    /// every association must already have one, otherwise the task fails with
    /// InvalidOperationException before any job is queued. The job id hashes the library key, the
    /// resolved language and the sorted id=stamp pairs, so repeating the same associations joins
    /// the existing job, while any re-association produces a new id. The outer Task.Run gets
    /// CancellationToken.None, so the caller's token acts only through the inner lookup and the
    /// token handed to Start.
    /// </summary>
    internal Task<Result> CompleteAssociationAsync(string libraryKey, string libraryName, string language, IReadOnlyCollection<string> libraryFiles, IReadOnlyCollection<TmdbMediaMetadata> persisted, CancellationToken cancellationToken)
    {
        var expected = persisted.Select(item => item.CreateSynchronizationSnapshot()).ToArray();
        // An empty collection returns a zero-failure result at once, which also keeps expected[0]
        // below valid.
        if (expected.Length == 0) return Task.FromResult(new Result(0, null, "Aucun média associé à compléter."));
        // The job's file scope is the library plus every associated file, deduplicated
        // case-insensitively so a path listed in both appears once.
        var files = libraryFiles.Concat(expected.Select(item => item.FilePath)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return Task.Run(async () =>
        {
            var ids = await Scheduler.Schedule("local-data.association-identities", BackgroundWorkPriority.UserSynchronization,
                BackgroundResource.Sql, _ =>
                {
                    var found = MediaRepository.Shared.FindMediaIds(expected.Select(item => item.FilePath));
                    // Thrown inside the Sql work item, this rejects the whole job when any
                    // confirmed association has no persisted media identity.
                    if (expected.Any(item => !found.ContainsKey(item.FilePath))) throw new InvalidOperationException("Une association confirmée ne possède pas d’identité média persistée.");
                    return found;
                },
                null, cancellationToken, false).ConfigureAwait(false);
            var lang = TmdbMetadataService.ResolveLanguage(language);
            // Maps media id to association stamp. Each media id must occur once, because
            // ToDictionary throws on a duplicate key.
            Dictionary<string, string> expect = expected.ToDictionary(item => ids[item.FilePath], AssociationStamp, StringComparer.Ordinal);
            var root = expected[0];
            foreach (var a in expected) BackgroundSchedulerTrace.Event("ASSOCIATION_LOCAL_DATA_ROOT",
                $"library={libraryKey} media_id={ids[a.FilePath]} tmdb_id={a.TmdbId} series_id={a.SeriesTmdbId} " +
                $"type={a.MediaType} season={a.SeasonNumber} episode={a.EpisodeNumber}");
            // Pairs are ordered by media id before hashing, so the same associations always yield
            // the same job id whatever the input order. Each association also becomes a root
            // Metadata target, and because Library stays false, the run evaluates these roots
            // instead of the whole library.
            var data = new Checkpoint
            {
                Id = Key("association\n" + libraryKey + "\n" + lang + "\n" + string.Join("\n", expect.OrderBy(pair => pair.Key).Select(pair => pair.Key + "=" + pair.Value))),
                Name = "Données locales après association — " + root.DisplayTitle,
                Element = BackgroundTaskElementResolver.Media(ids[root.FilePath], root.DisplayTitle, root.FilePath),
                LibraryKey = libraryKey, LibraryName = libraryName, Language = lang,
                Files = files, MediaIds = new(ids, StringComparer.OrdinalIgnoreCase), ExpectedAssociations = expect,
                Roots = expected.Select(item => new LocalAvailabilityTarget(ids[item.FilePath], "Metadata", lang, 0, item.FilePath)).ToArray()
            };
            BackgroundSchedulerTrace.Event("ASSOCIATION_LOCAL_DATA_QUEUED", $"job={data.Id} library={libraryKey} media={expect.Count} priority=UserSynchronization");
            return await Start(data, cancellationToken).ConfigureAwait(false);
        }, CancellationToken.None);
    }
    /// <summary>
    /// Throws AssociationSupersededException when a recorded association no longer matches the
    /// database, and does nothing when the job has no expected associations or the target belongs
    /// to a person. For a whole-media target (no season) whose identity is one of the expected ids,
    /// only that id is checked; otherwise every expected id is checked.
    /// </summary>
    private async Task EnsureAssociationMatchesAsync(Checkpoint data, CancellationToken ct, LocalAvailabilityTarget? target = null)
    {
        if (data.ExpectedAssociations.Count == 0 || target?.PersonId > 0) return;
        string[] ids = target is { SeasonNumber: null } && data.ExpectedAssociations.ContainsKey(target.Identity)
            ? [target.Identity] : data.ExpectedAssociations.Keys.ToArray();
        var changed = await Scheduler.Schedule("local-data.association-guard", BackgroundWorkPriority.UserSynchronization,
            BackgroundResource.Sql, _ =>
            {
                var paths = MediaRepository.Shared.FindPaths(ids);
                var records = MediaRepository.Shared.LoadForFiles(paths.Values);
                foreach (var id in ids)
                    if (!paths.TryGetValue(id, out var path) || !records.TryGetValue(path, out var record) || AssociationStamp(record) != data.ExpectedAssociations[id]) return id;
                return string.Empty;
            }, null, ct, true).ConfigureAwait(false);
        // The exception derives from OperationCanceledException but is caught separately, so it
        // ends the whole run as Cancelled even when no token was cancelled.
        if (changed.Length > 0)
        {
            BackgroundSchedulerTrace.Event("ASSOCIATION_LOCAL_DATA_SUPERSEDED", "job=" + data.Id + " media_id=" + changed);
            throw new AssociationSupersededException("L’association a changé ; son ancienne complétion ciblée est annulée.");
        }
    }
    /// <summary>
    /// Checks the associations again, then evaluates the library detail for one representative path
    /// per series or standalone file and traces the blocking causes. Apart from the association
    /// check, which can throw, nothing here changes the checkpoint; the evaluation results only
    /// feed the trace.
    /// </summary>
    private async Task RevalidateAssociationAsync(Checkpoint data, CancellationToken ct)
    {
        await EnsureAssociationMatchesAsync(data, ct).ConfigureAwait(false);
        var roots = await Scheduler.Schedule("local-data.association-scope", BackgroundWorkPriority.UserSynchronization,
            BackgroundResource.Sql, _ => {
                var current = MediaRepository.Shared.FindPaths(data.ExpectedAssociations.Keys);
                // Episodes of one series collapse into a single group, keyed by SeriesTmdbId or,
                // for a "tv" record, by its own TmdbId; anything else is grouped by its file path.
                return MediaRepository.Shared.LoadForFiles(current.Values).Values
                    .GroupBy(item => item.SeriesTmdbId is > 0 ? "series:" + item.SeriesTmdbId : item.MediaType == "tv" ? "series:" + item.TmdbId : "file:" + item.FilePath)
                    .Select(group => group.First().FilePath).ToArray();
                },
            null, ct, false).ConfigureAwait(false);
        // Paths are resolved through the stored media ids, so files moved since the job was queued
        // are still evaluated.
        var files = CurrentFiles(data);
        foreach (var path in roots) {
            var evaluation = await Availability.EvaluateLibraryAsync(files, data.Language, Scheduler,
                BackgroundWorkPriority.UserSynchronization, ct, libraryKey: data.LibraryKey, libraryName: data.LibraryName, detailPath: path).ConfigureAwait(false);
            var causes = (evaluation.MediaResult?.BlockingItems ?? []).Select(item => $"{item.Target?.Identity}:{item.Target?.Field ?? item.Name}:{item.SynchronizationState}:{item.FailureKind}:{item.Detail}");
            BackgroundSchedulerTrace.Event("ASSOCIATION_LOCAL_DATA_VALIDATED",
                $"job={data.Id} library={data.LibraryKey} path={path} state={evaluation.MediaResult?.State} " +
                $"complete={evaluation.Summary.Complete}/{evaluation.Summary.Total} causes={string.Join(" | ", causes)}");
        }
    }
    public LocalDataCompletionService(TmdbMetadataService metadata, LocalAvailabilityService availability, BackgroundTaskScheduler scheduler) { Metadata = metadata; Availability = availability; Scheduler = scheduler; }
    /// <summary>
    /// Checkpoints are stored as one JSON file per job id under the data root.
    /// </summary>
    private static string DirectoryPath => Path.Combine(QuabenorStoragePaths.DataRoot, "metadata", "local-data-jobs");
    private static string FilePath(Checkpoint data) => Path.Combine(DirectoryPath, data.Id + ".json");
    /// <summary>
    /// A job id is the first 24 uppercase hex characters of the SHA-256 of the UTF-8 scope text,
    /// prefixed with "local-data-", so equal scopes always map to the same id and checkpoint file.
    /// </summary>
    private static string Key(string scope) => "local-data-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope))).Substring(0, 24);
    /// <summary>
    /// Queues a full library check and repair. The files are copied before Task.Run so later
    /// changes to the caller's collection do not affect the job, then deduplicated and sorted
    /// case-insensitively. The id hashes the library key and that sorted list, so the same files in
    /// any order reuse one job.
    /// </summary>
    internal Task<Result> CompleteLibraryAsync(string libraryKey, string name, string language, IReadOnlyCollection<string> files, CancellationToken cancellationToken = default)
    {
        var snapshot = files.ToArray();
        return Task.Run(() =>
        {
            // This independent-completion scope covers building the checkpoint and the Start call;
            // RunAsync enters its own scope again for library jobs.
            using var _ = BackgroundTaskScheduler.EnterIndependentCompletionScope();
            var sorted = snapshot.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray();
            var data = new Checkpoint { Id = Key(libraryKey + "\n" + string.Join("\n", sorted)), Name = "Vérification et réparation des données locales — " + name, Element = BackgroundTaskElementResolver.Library(libraryKey, name), LibraryKey = libraryKey, LibraryName = name, Library = true, Language = TmdbMetadataService.ResolveLanguage(language), Files = sorted };
            return Start(data, cancellationToken);
        }, CancellationToken.None);
    }

    /// <summary>
    /// Queues repair of explicit targets. The normalized targets serve both as the first pass's
    /// work list and as the roots evaluated later, and the job id hashes their sorted keys. Media
    /// ids are looked up synchronously on the calling thread. The job starts with no cancellation
    /// token, so only the operation's own cancel or pause, or Stop, ends it early.
    /// </summary>
    internal Task<Result> SynchronizeAsync(IReadOnlyList<LocalAvailabilityTarget> targets, string name, BackgroundTaskElement? element = null)
    {
        var normalized = Normalize(targets);
        // When nothing is left after normalization there is nothing to synchronize, and no job or
        // checkpoint is created.
        if (normalized.Length == 0) return Task.FromResult(new Result(0, null, LocalizationService.GetKey("Library.Completion.AlreadyLocal")));
        var data = new Checkpoint { Id = Key(string.Join("\n", normalized.Select(t => t.Key).Order())), Name = "Synchronisation des données manquantes — " + name, Targets = normalized, Roots = normalized };
        // Without an explicit element, targets that all belong to one person are shown as that
        // person. Anything else gets a system element keyed by a hash of the sorted object keys.
        data.Element = element ?? (normalized.All(t => t.PersonId > 0) && normalized.Select(t => t.PersonId).Distinct().Count() == 1 ? BackgroundTaskElementResolver.Person(normalized[0].PersonId, name) : BackgroundTaskElementResolver.System(Key(string.Join("\n", normalized.Select(t => t.ObjectKey).Order())), name));
        data.MediaIds = new(MediaRepository.Shared.FindMediaIds(normalized.Where(t => t.MediaPath.Length > 0).Select(t => t.MediaPath)), StringComparer.OrdinalIgnoreCase);
        return Start(data, default);
    }
    /// <summary>
    /// Person targets get a normalized language before deduplication. A person's portrait fields
    /// are deduplicated by person and field alone, so requests for the same portrait in two
    /// languages keep only the first; every other target is deduplicated by Key.
    /// </summary>
    private static LocalAvailabilityTarget[] Normalize(IEnumerable<LocalAvailabilityTarget> targets) => targets.Select(t => t.PersonId > 0 ? t with { Language = TmdbPersonStore.NormalizeLanguage(t.Language) } : t)
        .DistinctBy(t => t.PersonId > 0 && t.Field is "Portrait" or "PortraitOriginal" or "PortraitReference" or "PortraitThumbnails" ? $"person:{t.PersonId}:{t.Field}" : t.Key).ToArray();
    /// <summary>
    /// Starts or joins the job for data.Id. A new id creates a Job and saves its checkpoint at
    /// once; a known id reuses the stored Job and ignores the passed data except for its token. A
    /// running job is awaited through WaitAsync, so the caller's token only stops the wait, never
    /// the job.
    /// </summary>
    private Task<Result> Start(Checkpoint data, CancellationToken cancellationToken)
    {
        Job job;
        Task<Result> execution;
        lock (_gate)
        {
            if (_stopping) throw new OperationCanceledException("Fermeture de Quabenor.");
            if (!_jobs.TryGetValue(data.Id, out job!))
            {
                job = new Job(data);
                _jobs.Add(data.Id, job);
                Save(data);
            }
            if (job.Execution is { IsCompleted: false })
            {
                return job.Execution.WaitAsync(cancellationToken);
            }
            // After a cancel or an interruption, failed outcomes (non-empty values) are dropped so
            // those targets are tried again, and Pass restarts at 0. Successes stay recorded, and
            // a paused job keeps both.
            if (job.Data.State is "Cancelled" or "Interrupted")
                foreach (var key in job.Data.Outcomes.Where(p => p.Value.Length > 0).Select(p => p.Key).ToArray()) job.Data.Outcomes.Remove(key);
            if (job.Data.State is "Cancelled" or "Interrupted") job.Data.Pass = 0;
            // Flags are cleared and a fresh token source, linked to the caller's token, is created
            // for each run; RunAsync disposes it when the run ends.
            job.PauseRequested = job.CancelRequested = false; job.Cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            job.Execution = Task.Run(() => RunAsync(job), CancellationToken.None);
            execution = job.Execution;
        }
        return execution;
    }
    /// <summary>
    /// Rewrites portrait entries keyed "person:{id}:{language}:{field}" to the language-free form
    /// "person:{id}:*:{field}", skipping keys that already use "*". When several languages collapse
    /// to one key, an existing empty value is kept and a non-empty one is overwritten. For example,
    /// "person:42:fr:Portrait" becomes "person:42:*:Portrait".
    /// </summary>
    private static void MigratePortraitKeys(Dictionary<string, string> entries)
    {
        foreach (var key in entries.Keys.ToArray())
            if (key.Split(':') is { Length: 4 } s && s[0] == "person" && s[2] != "*" && s[3] is "Portrait" or "PortraitOriginal" or "PortraitReference" or "PortraitThumbnails")
            {
                var value = entries[key];
                entries.Remove(key);
                var target = "person:" + s[1] + ":*:" + s[3];
                if (!entries.TryGetValue(target, out var existing) || existing.Length > 0) entries[target] = value;
            }
    }
    /// <summary>
    /// Blocks all further starts and cancels every running job. Those runs then record themselves
    /// as Interrupted, because neither pause nor cancel was requested.
    /// </summary>
    internal void Stop()
    {
        lock (_gate)
        {
            _stopping = true;
            foreach (var job in _jobs.Values.Where(j => j.Execution is { IsCompleted: false }))
            {
                try
                {
                    // ObjectDisposedException is ignored because a job that is finishing may
                    // already have disposed its token source.
                    job.Cancellation?.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
    }
    /// <summary>
    /// Stops the service and waits for every job execution known at that moment, ended or not;
    /// failures and cancellations from those runs are only traced. Calling Stop inside the lock is
    /// allowed because the monitor is re-entrant.
    /// </summary>
    internal async Task StopAsync()
    {
        Task[] running;
        lock (_gate) { Stop(); running = _jobs.Values.Select(j => j.Execution).OfType<Task>().ToArray(); }
        try { await Task.WhenAll(running).ConfigureAwait(false); }
        catch (Exception exception) { BackgroundSchedulerTrace.Event("LOCAL_DATA_SHUTDOWN", exception.Message); }
    }
    /// <summary>
    /// Cancel callback for the operation. A running job is cancelled through its token and RunAsync
    /// records Cancelled; a job that is not running is marked Cancelled and saved directly.
    /// </summary>
    private void Cancel(Job job)
    {
        job.CancelRequested = true;
        if (job.Execution is { IsCompleted: false })
        {
            job.Cancellation?.Cancel();
            return;
        }
        job.Data.State = "Cancelled";
        Save(job.Data);
    }
    /// <summary>
    /// Checkpoint between units of work: throws OperationCanceledException on cancellation or a
    /// pending pause, then waits for scheduler budget. Library jobs wait for the completion budget
    /// and report the wait to the operation; other jobs wait for the playback budget.
    /// </summary>
    private async Task WaitForNormalWorkAsync(Job job, BackgroundTaskScheduler.OperationHandle operation, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (job.PauseRequested) throw new OperationCanceledException("Analyse mise en pause après l’unité courante.");
        if (job.Data.Library) await Scheduler.WaitForCompletionBudgetAsync(ct, operation.SetBudgetWait).ConfigureAwait(false);
        else await Scheduler.WaitForPlaybackBudgetAsync(ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Executes one run of a job until it completes, pauses, is cancelled or fails. Each loop pass
    /// either evaluates again to build the next target list, when the previous list is exhausted,
    /// or resumes the saved list at Next; it then repairs targets one by one and saves after each.
    /// Passes repeat while the last pass had targets, up to five. A final validation then builds
    /// the summary, warnings and message and, when a library validation view exists, a diagnostic
    /// report.
    /// </summary>
    private async Task<Result> RunAsync(Job job)
    {
        var data = job.Data;
        // using accepts a null resource, so only library jobs run inside the
        // independent-completion scope.
        using var independent = data.Library ? BackgroundTaskScheduler.EnterIndependentCompletionScope() : null;
        var priority = CompletionPriority(data);
        // The run owns and disposes the token source created by Start.
        using var source = job.Cancellation!;
        var ct = source.Token;
        // Pause marks the job and cancels the token, so the run stops as Paused. The resume and
        // restart callbacks both call Start with no token, which finds this Job still in _jobs and
        // continues from its checkpoint.
        var operation = Scheduler.BeginOperation(data.Id, "local-data.completion",
            data.Name, priority,
            () => { job.PauseRequested = true; source.Cancel(); }, () => Cancel(job), () => Start(data, default), () => Start(data, default),
            false, null, null, false, true, DisplayElement(data));
        using var scope = operation.EnterScope();
        using var targeted = Metadata.BeginTargetedSynchronizationScope();
        LibraryAvailabilitySummary? expected = null;
        // The validation view before any repair; it becomes the "before" side of the final report.
        var initialView = data.Library ? Availability.PeekLibraryValidation(data.LibraryKey, data.Language) : null;
        // Kept for the cross-library recheck at the end of non-library runs.
        LocalAvailabilityTarget[] targets = data.Roots.Length == 0 ? data.Targets : data.Roots;
        try
        {
            data.State = "Running";
            Save(data);
            await WaitForNormalWorkAsync(job, operation, ct).ConfigureAwait(false);
            await EnsureAssociationMatchesAsync(data, ct).ConfigureAwait(false);
            if (data.ExpectedAssociations.Count > 0) await RevalidateAssociationAsync(data, ct).ConfigureAwait(false);
            // Library jobs resolve the media ids of their files once and persist them, so
            // CurrentFiles can follow moved files on later passes and resumes.
            if (data.Library && data.MediaIds.Count == 0)
            {
                data.MediaIds = await Scheduler.Schedule("local-data.identities", priority, BackgroundResource.Sql,
                    _ => new Dictionary<string, string>(MediaRepository.Shared.FindMediaIds(data.Files), StringComparer.OrdinalIgnoreCase),
                    null, ct, false).ConfigureAwait(false);
                Save(data);
            }
            do
            {
                await WaitForNormalWorkAsync(job, operation, ct).ConfigureAwait(false);
                // The list counts as exhausted on a fresh library job (Targets empty, Next 0) and
                // after every completed pass. Explicit-target jobs start with their targets and
                // Next 0, so their first pass repairs those targets without evaluating first.
                if (data.Next >= data.Targets.Length)
                {
                    Availability.Invalidate();
                    IReadOnlyList<LocalAvailabilityTarget> found;
                    if (data.Library)
                    {
                        var evaluation = await Availability.EvaluateLibraryAsync(CurrentFiles(data), data.Language,
                            Scheduler, priority, ct, (done, total) => operation.Report("Vérification des données locales", done, total), data.LibraryKey,
                            libraryName: data.LibraryName).ConfigureAwait(false);
                        expected = evaluation.Summary;
                        initialView ??= Availability.PeekLibraryValidation(data.LibraryKey, data.Language);
                        found = evaluation.Targets;
                    }
                    else
                    {
                        var roots = await EvaluateRootsAsync(data, ct).ConfigureAwait(false);
                        found = roots.Targets;
                    }
                    // Targets that already have an outcome, success or failure, are excluded, so
                    // no key is attempted twice within a run; Next restarts at 0.
                    data.Targets = Normalize(found).Where(t => !data.Outcomes.ContainsKey(t.Key)).ToArray(); data.Next = 0; Save(data);
                }
                while (data.Next < data.Targets.Length)
                {
                    await WaitForNormalWorkAsync(job, operation, ct).ConfigureAwait(false);
                    var target = data.Targets[data.Next];
                    // Kept so the final recheck can refresh that person's profile in the target's
                    // language.
                    if (target.PersonId > 0) data.AffectedPeople[target.PersonId] = target.Language;
                    // Empty means success; otherwise the outcome holds the error message.
                    var outcome = "";
                    try
                    {
                        // The first catch below rethrows a superseded association and ends the
                        // run. An OperationCanceledException is rethrown only when the job's own
                        // token is cancelled; otherwise it counts as a failure of this target,
                        // like any other exception.
                        await EnsureAssociationMatchesAsync(data, ct, target).ConfigureAwait(false);
                        var targetElement = DisplayTarget(target);
                        using (BackgroundTaskScheduler.EnterElementScope(targetElement))
                        {
                        // Progress counts all outcomes so far against those outcomes plus the
                        // targets left in this pass. With 3 earlier outcomes and 6 targets left,
                        // it reads 3 of 9 before the repair and 4 of 9 after.
                        operation.Report(target.Field.Contains("Thumbnails", StringComparison.Ordinal) ? "Miniatures" : "Réparation des données manquantes",
                            data.Outcomes.Count, data.Outcomes.Count + data.Targets.Length - data.Next, targetElement);
                        var repaired = await RepairWithRetryAsync(target, ct).ConfigureAwait(false);
                        Availability.CompleteTargetedItem(target, null, SourceFailureKind.None);
                        data.Details[target.Key] = repaired;
                        operation.Report(repaired + " — " + target.Field, data.Outcomes.Count + 1, data.Outcomes.Count + data.Targets.Length - data.Next, targetElement);
                        }
                    }
                    catch (AssociationSupersededException) { throw; }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception exception)
                    {
                        outcome = exception.Message;
                        data.Details[target.Key] = "Erreur — " + outcome;
                        // The failure kind follows the exception type. A repair verification fault
                        // carries its own kind, SQLite errors count as Database, missing TMDB
                        // configuration as Credentials and JSON errors as InvalidData. Anything
                        // else is classified by the HTTP transport.
                        Availability.CompleteTargetedItem(target, outcome, exception is LocalDataRepairVerificationException fault ? fault.Kind : exception is SqliteException ? SourceFailureKind.Database : exception is TmdbNotConfiguredException ? SourceFailureKind.Credentials : exception is System.Text.Json.JsonException ? SourceFailureKind.InvalidData : TmdbHttpTransport.Failure(exception).FailureKind);
                        BackgroundSchedulerTrace.Event("LOCAL_DATA_ITEM_FAILED", $"field={target.Key} error={exception}");
                    }
                    // Saving after each target lets a resumed run continue at the next target
                    // instead of repeating this one.
                    data.Outcomes[target.Key] = outcome; data.Next++;
                    Save(data);
                    if (data.Library)
                    {
                        var progress = Availability.PeekLibraryValidation(data.LibraryKey, data.Language);
                        // Only the affected paths are evaluated again: the target's own media path
                        // or, for a target without one, every path of incomplete units having a
                        // cause with the same PersonId as the target.
                        string[] scopedPaths = target.MediaPath.Length > 0 ? [target.MediaPath] : (progress?.IncompleteUnits ?? [])
                            .Where(unit => unit.Causes.Any(cause => cause.Target?.PersonId == target.PersonId))
                            .SelectMany(unit => unit.Media.Select(member => member.Path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                        var evaluation = await Availability.EvaluateLibraryAsync(CurrentFiles(data), data.Language,
                            Scheduler, priority, ct, libraryKey: data.LibraryKey, forcePaths: scopedPaths,
                            libraryName: data.LibraryName).ConfigureAwait(false);
                        expected = evaluation.Summary;
                    }
                }
                // Pass counts every pass, including one whose evaluation found nothing. For
                // example, a pass that repairs 4 targets, followed by an evaluation that finds
                // none, ends the loop with Pass at 2.
                data.Pass++;
                Save(data);
                if (data.ExpectedAssociations.Count > 0) await RevalidateAssociationAsync(data, ct).ConfigureAwait(false);
            } while (data.Targets.Length != 0 && data.Pass < 5);
            await WaitForNormalWorkAsync(job, operation, ct).ConfigureAwait(false);
            // Availability state is invalidated before the final validation, as it is before each
            // evaluation pass.
            Availability.Invalidate();
            operation.Report("Validation finale", 0, data.Files.Length);
            if (data.Library)
            {
                var evaluation = await Availability.EvaluateLibraryAsync(CurrentFiles(data), data.Language, Scheduler, priority,
                    ct, (done, total) => operation.Report("Validation finale", done, total), data.LibraryKey,
                    libraryName: data.LibraryName).ConfigureAwait(false);
                expected = evaluation.Summary;
            }
            else
            {
                var roots = await EvaluateRootsAsync(data, ct).ConfigureAwait(false);
                if (roots.Unavailable) operation.Warn("Certaines données restent à vérifier ou à réparer; consulter Disponibilité locale.");
                // Root-scoped jobs have no library summary, so the roots are summarised as a
                // single unit that is complete only when no root result is incomplete.
                expected = new(roots.Unavailable ? 0 : 1, 1, 0, 0, roots.Unavailable ? 1 : 0);
                if (data.ExpectedAssociations.Count > 0) await RevalidateAssociationAsync(data, ct).ConfigureAwait(false);
                // Libraries touched by the original roots, and by each affected person's profile,
                // are rechecked so their availability reflects the repairs.
                await Availability.RecheckAffectedLibrariesAsync([..targets, ..data.AffectedPeople.Select(pair =>
                    new LocalAvailabilityTarget(pair.Key.ToString(), "Profile", pair.Value, pair.Key))], Scheduler, ct).ConfigureAwait(false);
            }
            var finalView = data.Library ? Availability.PeekLibraryValidation(data.LibraryKey, data.Language) : null;
            // Keys of causes still blocking in the final library view; null for non-library jobs
            // or when no view exists.
            var remainingKeys = finalView?.IncompleteUnits?
                .SelectMany(unit => unit.Causes).Select(item => item.Target?.Key).OfType<string>().ToHashSet();
            // A failed attempt counts only if its key still blocks in the final view; without a
            // view, every failed attempt counts.
            var failedCount = data.Outcomes.Count(pair => pair.Value.Length > 0 && (remainingKeys == null || remainingKeys.Contains(pair.Key)));
            if (failedCount > 0) operation.Warn($"{failedCount:N0} champ(s) n’ont pas pu être réparés.");
            if (expected?.Incomplete > 0) operation.Warn($"{expected.Incomplete:N0} média(s) restent incomplets; consulter Disponibilité locale.");
            var message = failedCount <= 0 && !(expected?.Incomplete > 0) ? LocalizationService.GetKey("Library.Completion.AllLocal") : LocalizationService.GetKey("Library.Completion.WithWarnings");
            if (data.Library && expected?.Incomplete > 0 && finalView?.IncompleteUnits is { } units)
            {
                foreach (var line in units.SelectMany(unit => unit.Causes.Select(cause =>
                    $"{unit.Media.FirstOrDefault(member => member.Path == cause.Target?.MediaPath)?.Title ?? unit.Media.FirstOrDefault()?.Title ?? unit.Key} — {cause.Name} : {cause.StatusLabel}{(cause.Detail.Length > 0 ? " — " + cause.Detail : "")}")).ToArray())
                    BackgroundSchedulerTrace.Event("LOCAL_DATA_COMPLETION_REMAINING", "library=" + data.LibraryKey + " " + line);
                message += " " + LocalizationService.GetKey("Library.Completion.HealthDetails");
            }
            // Detail texts are grouped so that all errors share one "Erreur" bucket and each other
            // repair result is counted by its own text.
            var finalOutcomes = data.Details.Values.GroupBy(value => value.StartsWith("Erreur —", StringComparison.Ordinal) ? "Erreur" : value)
                .Select(group => LocalizationService.FormatKey("Library.Completion.OutcomeCount", DisplayOutcome(group.Key), group.Count())).ToArray();
            if (finalOutcomes.Length > 0)
            {
                var details = string.Join(" · ", finalOutcomes);
                operation.Report(LocalizationService.FormatKey("Settings.Tasks.Stage.FinalWithDetails", details), data.Outcomes.Count, data.Outcomes.Count);
                message += " " + details;
            }
            var diagnosticPath = "";
            // When a final view exists, the message is rebuilt from the report, replacing the text
            // assembled above.
            if (finalView != null)
            {
                (var reportId, diagnosticPath, int fixedIssues, int errorCount) = await Scheduler.Schedule("local-data.completion-report",
                    priority, BackgroundResource.Disk,
                    _ => SaveCompletionReport(data, initialView, finalView), null, ct, false).ConfigureAwait(false);
                // Without an initial view, "before" falls back to the final summary.
                var before = initialView?.Summary ?? finalView.Summary;
                message = LocalizationService.FormatKey("Library.Completion.Report",
                    before.Complete, before.Total, finalView.Summary.Complete, finalView.Summary.Total, fixedIssues, errorCount);
                if (finalView.Summary.Incomplete > 0) message += " " + LocalizationService.FormatKey("Library.Completion.Remaining", finalView.Summary.Incomplete);
                message += " " + LocalizationService.FormatKey("Library.Completion.Diagnostic", reportId);
                // An empty path is how SaveCompletionReport signals that writing failed.
                if (diagnosticPath.Length == 0)
                {
                    operation.Warn("Le rapport n’a pas pu être écrit ; les causes restent consultables dans le Centre de santé.");
                    message += " " + LocalizationService.GetKey("Library.Completion.DiagnosticNotSaved");
                }
            }
            // Only a successful run removes the job from _jobs; a later call with the same id
            // creates a new Job from scratch.
            data.State = "Completed";
            Save(data);
            operation.Complete();
            lock (_gate) { _jobs.Remove(data.Id); }
            return new Result(failedCount, expected, message, diagnosticPath);
        }
        catch (AssociationSupersededException)
        {
            // A superseded association ends the job as Cancelled, and no checkpoint is offered for
            // resume.
            data.State = "Cancelled";
            Save(data);
            operation.Cancelled();
            throw;
        }
        catch (OperationCanceledException)
        {
            // Cancel takes precedence over pause. A cancellation with neither flag set, as from
            // Stop or the caller's linked token, counts as an interruption.
            data.State = job.CancelRequested ? "Cancelled" : job.PauseRequested ? "Paused" : "Interrupted";
            var saved = TrySave(data);
            // Resume is offered only after a pause or an interruption, and only if the checkpoint
            // was saved.
            operation.SetCheckpointAvailable(!job.CancelRequested && saved);
            if (!saved) { operation.Fail("Le checkpoint n’a pas pu être enregistré; les réparations déjà validées sont conservées."); throw; }
            if (job.CancelRequested) operation.Cancelled(); else if (job.PauseRequested) operation.Paused(); else operation.Interrupted();
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure leaves the job Interrupted, and resumable when its checkpoint
            // could be saved.
            data.State = "Interrupted"; operation.SetCheckpointAvailable(TrySave(data)); operation.Fail(exception.Message); throw;
        }
        finally
        {
            // Runs on every exit path, success or failure.
            Availability.Invalidate();
        }
    }
    /// <summary>
    /// Localizes each " · "-separated part of an outcome text separately and joins the parts back
    /// with the same separator.
    /// </summary>
    internal static string DisplayOutcome(string outcome) => string.Join(" · ", outcome.Split(" · ")
        .Select(LocalizationService.Get));
    private static BackgroundWorkPriority CompletionPriority(Checkpoint data) => data.Library
        ? BackgroundWorkPriority.LocalDataCompletion : BackgroundWorkPriority.UserSynchronization;
    /// <summary>
    /// Repairs one target so that only one repair per target key runs across jobs. It first tries
    /// to join a repair already scheduled under the same key. Failing that, it claims the target;
    /// if another holder has the claim, it waits for the synchronization-change signal and tries
    /// again. The claim is released in finally, even when the repair throws.
    /// </summary>
    private async Task<string> RepairWithRetryAsync(LocalAvailabilityTarget target, CancellationToken ct)
    {
        var key = "local-data-repair:" + target.Key;
        LocalAvailabilityTarget[] claimed;
        while (true)
        {
            var joined = Scheduler.TryJoinCompletionRepair<string>(key, BackgroundTaskScheduler.CurrentPriority, ct);
            if (joined is not null) return await joined.ConfigureAwait(false);
            // Read before the claim attempt, so the wait uses the signal that was current when the
            // claim failed.
            var released = Availability.TargetSynchronizationChanged;
            claimed = Availability.BeginTargetedSynchronization([target]);
            if (claimed.Length > 0) break;
            using var wait = BackgroundTaskScheduler.EnterExternalWait("WaitingForLock", "Réparation de cet élément en cours");
            await released.WaitAsync(ct).ConfigureAwait(false);
        }
        try
        {
            // Scheduled under the same key, so concurrent callers can join this repair through
            // TryJoinCompletionRepair.
            return await Scheduler.ScheduleAsync("local-data.repair-field",
                BackgroundTaskScheduler.CurrentPriority, BackgroundResource.Coordination,
                token => Metadata.SynchronizeLocalDataFieldAsync(target, token), key, ct, true).ConfigureAwait(false);
        }
        finally { Availability.EndTargetedSynchronization(claimed); }
    }
    /// <summary>
    /// Evaluates only the job's roots, or its targets when it has no roots, on the Disk resource.
    /// People are evaluated once per person and language; media paths are grouped by series or by
    /// file, and each group is evaluated once. Returns the normalized synchronization and
    /// verification targets of all results, and whether any result is incomplete.
    /// </summary>
    private async Task<(LocalAvailabilityTarget[] Targets, bool Unavailable)> EvaluateRootsAsync(Checkpoint data, CancellationToken ct)
    {
        return await Scheduler.Schedule("local-data.validation", BackgroundWorkPriority.UserSynchronization, BackgroundResource.Disk, token =>
        {
            var results = new List<LocalAvailabilityResult>();
            var targets = data.Roots.Length == 0 ? data.Targets : data.Roots;
            foreach (var person in targets.Where(t => t.PersonId > 0).DistinctBy(t => (t.PersonId, t.Language)))
            {
                token.ThrowIfCancellationRequested();
                results.Add(Availability.EvaluatePerson(person.PersonId, MediaRepository.Shared.LoadPerson(person.PersonId, person.Language)?.Item1, true, person.Language));
            }
            var current = MediaRepository.Shared.FindPaths(data.MediaIds.Values);
            // A whole-media target is located through its identity. A season-level target goes
            // through its recorded media id to the current path, falling back to the stored path
            // when no id was recorded. Unresolved paths are dropped.
            var paths = targets.Where(t => t.PersonId == 0).Select(t => t.SeasonNumber is null
                ? MediaRepository.Shared.FindPath(t.Identity) : data.MediaIds.TryGetValue(t.MediaPath, out var id) ? current.GetValueOrDefault(id) : t.MediaPath)
                .Where(p => p != null).Cast<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var records = MediaRepository.Shared.LoadForFiles(paths);
            foreach (var group in paths.GroupBy(x =>
            {
                var value = records.GetValueOrDefault(x);
                var series = value?.SeriesTmdbId ?? (value?.MediaType == "tv" ? value.TmdbId : 0);
                return series > 0 ? "series:" + series : "file:" + x;
            }, StringComparer.OrdinalIgnoreCase))
            {
                token.ThrowIfCancellationRequested();
                var represented = group.Select(records.GetValueOrDefault).OfType<TmdbMediaMetadata>().ToArray();
                // The record with the largest cast list represents the group, and its path is used
                // to pick the evaluation language.
                var record = represented.OrderByDescending(item => item.Cast?.Count ?? 0).FirstOrDefault();
                // The language comes from a target on that exact path, else from the first target;
                // targets is not empty here, because a group exists.
                var path = record?.FilePath ?? group.First(); var language = targets.FirstOrDefault(target => target.MediaPath == path)?.Language ?? targets[0].Language;
                results.Add(Availability.EvaluateMedia(record, path, language, represented));
            }
            return (Normalize(results.SelectMany(r => (r.SynchronizationTargets ?? []).Concat(r.VerificationTargets ?? []))), results.Any(r => !r.IsComplete));
        }, null, ct, true).ConfigureAwait(false);
    }
    /// <summary>
    /// Maps the job's stored file list to current paths through the media ids, so moved files are
    /// followed and files whose id no longer resolves are dropped. Paths without a recorded id are
    /// kept as stored.
    /// </summary>
    private static string[] CurrentFiles(Checkpoint data)
    {
        var current = MediaRepository.Shared.FindPaths(data.MediaIds.Values);
        return data.Files.Select(path => data.MediaIds.TryGetValue(path, out var id) ? current.GetValueOrDefault(id) : path)
            .Where(path => path != null).Cast<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// Fallback for checkpoints without a stored element. The label is the text after the first " —
    /// " in the name. The element is the library, the single person or media shared by all roots,
    /// or a generic system element.
    /// </summary>
    private static BackgroundTaskElement DisplayElement(Checkpoint data)
    {
        if (data.Element != null) return data.Element;
        var label = data.Name.Contains(" — ", StringComparison.Ordinal) ? data.Name.Split(" — ", 2)[1] : null;
        if (data.Library) return BackgroundTaskElementResolver.Library(data.LibraryKey, label);
        var roots = data.Roots.Length is > 0 ? data.Roots : data.Targets;
        if (roots.FirstOrDefault() is { } root && roots.All(t => t.ObjectKey == root.ObjectKey))
            return root.PersonId > 0 ? BackgroundTaskElementResolver.Person(root.PersonId, label) : BackgroundTaskElementResolver.Media(root.Identity, label, root.MediaPath);
        return BackgroundTaskElementResolver.System("local-data", label ?? "Catalogue Quabenor");
    }
    /// <summary>
    /// Builds the display element for one target, with its field as detail and a title loaded from
    /// the repository. Any lookup failure other than out-of-memory is traced and yields an element
    /// without a title.
    /// </summary>
    internal static BackgroundTaskElement DisplayTarget(LocalAvailabilityTarget target)
    {
        var repository = MediaRepository.Shared;
        var field = BackgroundTaskElementResolver.Field(target.Field);
        try
        {
            if (target.PersonId > 0) return BackgroundTaskElementResolver.Person(target.PersonId, repository.LoadPerson(target.PersonId, target.Language)?.Item1.Name, field);
            var path = target.MediaPath.Length > 0 ? target.MediaPath : repository.FindPath(target.Identity);
            var record = path == null ? null : repository.LoadForFiles([path]).GetValueOrDefault(path);
            return BackgroundTaskElementResolver.Media(target.Identity, record?.DisplayTitle, path, target.SeasonNumber ?? record?.SeasonNumber, record?.EpisodeNumber, record?.SecondaryText).WithDetail(field);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            BackgroundSchedulerTrace.Event("TASK_ELEMENT_RESOLUTION_FALLBACK", exception.Message);
            return target.PersonId > 0 ? BackgroundTaskElementResolver.Person(target.PersonId, null, field) : BackgroundTaskElementResolver.Media(target.Identity, null, target.MediaPath).WithDetail(field);
        }
    }
    /// <summary>
    /// Writes the JSON to a ".tmp" sibling with write-through and a flush to disk, then moves it
    /// over the checkpoint file, so the checkpoint is replaced only by a complete write. IO errors
    /// propagate; TrySave is the variant that catches them.
    /// </summary>
    private static void Save(Checkpoint data)
    {
        Directory.CreateDirectory(DirectoryPath);
        var path = FilePath(data); var temporary = path + ".tmp";
        var json = JsonSerializer.Serialize(data);
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        using (var writer = new StreamWriter(stream)) { writer.Write(json); writer.Flush(); stream.Flush(true); }
        File.Move(temporary, path, true);
    }
    /// <summary>
    /// Returns false and traces, instead of throwing, for IO and access errors only; other
    /// exceptions still propagate.
    /// </summary>
    private static bool TrySave(Checkpoint data) { try { Save(data); return true; } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { BackgroundSchedulerTrace.Event("LOCAL_DATA_CHECKPOINT_ERROR", exception.Message); return false; } }
    /// <summary>
    /// Writes a JSON diagnostic for a library run and returns its id, its path, the count of
    /// resolved causes and the count of items unavailable at the source. Causes are compared as
    /// CauseStamp strings, and resolved counts those present before but not after: 5 initial causes
    /// of which 2 remain gives 3. The path is empty when writing failed, but the counts are
    /// returned either way.
    /// </summary>
    private static (string Id, string Path, int Resolved, int Errors) SaveCompletionReport(
        Checkpoint data, LocalDataValidationView? initial, LocalDataValidationView final)
    {
        // "LOCALDATA-" followed by the UTC date and six uppercase hex characters from a new GUID.
        var reportId = "LOCALDATA-" + DateTime.UtcNow.ToString("yyyyMMdd") + "-" + Guid.NewGuid()
            .ToString("N")[..6].ToUpperInvariant();
        var initialCauses = (initial?.IncompleteUnits ?? []).SelectMany(unit => unit.Causes.Select(cause =>
            CauseStamp(unit, cause))).ToHashSet();
        var remainingCauses = (final.IncompleteUnits ?? []).SelectMany(unit => unit.Causes.Select(cause =>
            CauseStamp(unit, cause))).ToHashSet();
        var resolved = initialCauses.Except(remainingCauses).Count();
        // Counts repair details reporting that the data is unavailable at the source.
        var errors = data.Details.Values.Count(value => value.StartsWith(
            "Non disponible à la source", StringComparison.Ordinal));
        // One problem per remaining cause. Causes with the same hashed id are merged below,
        // combining their media and deduplicating by media id, or by path when the id is empty.
        var problems = (final.IncompleteUnits ?? []).SelectMany(unit => unit.Causes.Select(cause =>
        {
            var classification = LocalDataProblemClassifier.Classify(cause);
            return new
            {
                Id = LocalDataValidationStore.Hash(final.LibraryKey + "|" + (cause.Target?.Key ?? unit.Key + "|" + cause.Name)),
                Unit = unit.Key, UnitState = unit.State.ToString(),
                LibraryId = final.LibraryKey,
                Library = final.LibraryName,
                Media = cause.Target is { PersonId: 0, SeasonNumber: null } ? unit.Media.Where(member =>
                    member.MediaId == cause.Target!.Identity || member.Path.Equals(cause.Target.MediaPath, StringComparison.OrdinalIgnoreCase)).ToArray() : unit.Media,
                Field = cause.Target?.Field ?? cause.Name, State = cause.SynchronizationState?.ToString(),
                Category = QuabenorHealthIssue.LabelForCategory(classification.Category), Subtype = classification.Type,
                Severity = classification.Severity.ToString(), Source = classification.Source,
                Cause = classification.Cause, Action = classification.Action, ResourcePath = cause.ResourcePath,
                FileState = cause.FileState.ToString(), SourceVerifiedAvailable = cause.SourceVerifiedAvailable,
                RequiredAtSource = cause.RequiredAtSource
            };
        })).GroupBy(problem => problem.Id).Select(group =>
        {
            var problem = group.First();
            var media = group.SelectMany(item => item.Media)
                .DistinctBy(member => member.MediaId.Length > 0 ? member.MediaId : member.Path).ToArray();
            return new { problem.Id, problem.Unit, problem.UnitState, problem.LibraryId, problem.Library,
                Media = media, problem.Field, problem.State, problem.Category, problem.Subtype,
                problem.Severity, problem.Source, problem.Cause, problem.Action, problem.ResourcePath,
                problem.FileState, problem.SourceVerifiedAvailable, problem.RequiredAtSource };
        }).ToArray();
        var directory = Path.Combine(StorageRootService.MetadataRoot, "local-data-reports");
        var path = Path.Combine(directory, data.Id + ".json");
        // The temporary name is unique and created with CreateNew, while the final path is per job
        // id, so a later run of the same job replaces its previous report.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(directory);
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, new
                {
                    DiagnosticId = reportId, CreatedUtc = DateTime.UtcNow, JobId = data.Id,
                    LibraryId = final.LibraryKey, Library = final.LibraryName,
                    Before = initial?.Summary, After = final.Summary,
                    ResolvedCauses = resolved, UnavailableAtSource = errors,
                    AttemptsFailed = data.Outcomes.Count(pair => pair.Value.Length > 0),
                    Checkpoint = final, Problems = problems,
                    GroupedCauses = problems.GroupBy(problem => problem.Category + " — " + problem.Subtype)
                        .Select(group => new { Cause = group.Key, Count = group.Count() }).ToArray(),
                    Outcomes = data.Details
                }, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
            BackgroundSchedulerTrace.Event("LOCAL_DATA_COMPLETION_DIAGNOSTIC",
                $"id={reportId} path={path} library={final.LibraryKey} incomplete={final.Summary.Incomplete} " +
                $"problems={problems.Length} resolved={resolved}");
            return (reportId, path, resolved, errors);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            BackgroundSchedulerTrace.Event("LOCAL_DATA_COMPLETION_DIAGNOSTIC_FAILED", $"id={reportId} {exception}");
            return (reportId, "", resolved, errors);
        }
        finally
        {
            // After a successful move the temporary file is gone; otherwise it is deleted here,
            // and a failed delete is only traced.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { BackgroundSchedulerTrace.Event("LOCAL_DATA_REPORT_TEMP_FAILED", exception.ToString()); }
        }
    }
    /// <summary>
    /// Deriving from OperationCanceledException lets it travel through cancellation-aware code.
    /// RunAsync catches it first, to record the job as Cancelled rather than paused or interrupted.
    /// </summary>
    private sealed class AssociationSupersededException(string message) : OperationCanceledException(message);
    /// <summary>
    /// Identifies a cause within its unit by its target key, or by the cause name when it has no
    /// target.
    /// </summary>
    internal static string CauseStamp(LocalDataIncompleteUnit unit, LocalAvailabilityItem cause) =>
        unit.Key + "|" + (cause.Target?.Key ?? cause.Name);
    /// <summary>
    /// Returns the shutdown reason while stopping, otherwise null.
    /// </summary>
    private string? StoppingReason() => _stopping ? "Fermeture de Quabenor" : null;
    /// <summary>
    /// Failed counts failed repairs that still block; DiagnosticPath is empty when no report was
    /// written.
    /// </summary>
    internal sealed record Result(int Failed, LibraryAvailabilitySummary? Summary, string Message, string DiagnosticPath = "");
    /// <summary>
    /// Persisted JSON state of a job, rewritten after each step so a run can resume.
    /// </summary>
    private sealed class Checkpoint
    {
        public int Version { get; set; } = 1;
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public BackgroundTaskElement? Element { get; set; }
        public string LibraryKey { get; set; } = "";
        public string LibraryName { get; set; } = "";
        public string Language { get; set; } = "";
        public bool Library { get; set; }
        public string[] Files { get; set; } = [];
        /// <summary>
        /// Maps file path to media id, letting CurrentFiles and EvaluateRootsAsync follow files
        /// that moved.
        /// </summary>
        public Dictionary<string, string> MediaIds { get; set; } = [];
        /// <summary>
        /// Media id to its AssociationStamp at queue time; empty for jobs not created from
        /// associations.
        /// </summary>
        public Dictionary<string, string> ExpectedAssociations { get; set; } = [];
        /// <summary>
        /// Person id to the language of the last target seen for that person.
        /// </summary>
        public Dictionary<int, string> AffectedPeople { get; set; } = [];
        /// <summary>
        /// The current pass's work list; Next is the index of the next target to repair.
        /// </summary>
        public LocalAvailabilityTarget[] Targets { get; set; } = [];
        public LocalAvailabilityTarget[] Roots { get; set; } = [];
        public int Next { get; set; }
        /// <summary>
        /// Target key to an empty string on success, or to the error message on failure.
        /// </summary>
        public Dictionary<string, string> Outcomes { get; set; } = [];
        /// <summary>
        /// Target key to the repair result text, or to "Erreur — " followed by the message.
        /// </summary>
        public Dictionary<string, string> Details { get; set; } = [];
        /// <summary>
        /// Completed passes; the run stops looping after five.
        /// </summary>
        public int Pass { get; set; }
        /// <summary>
        /// One of Running, Paused, Cancelled, Interrupted or Completed, as set by RunAsync and
        /// Cancel.
        /// </summary>
        public string State { get; set; } = "Running";
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    }
    /// <summary>
    /// In-memory handle for a job: its checkpoint, its current execution and its token source. The
    /// flags are volatile because the operation's callbacks may set them from other threads while
    /// the run reads them.
    /// </summary>
    private sealed class Job(Checkpoint checkpoint)
    {
        internal readonly Checkpoint Data = checkpoint;
        internal Task<Result>? Execution;
        internal CancellationTokenSource? Cancellation;
        internal volatile bool PauseRequested, CancelRequested;
    }
}
