/*
 * Holds the small selectors, predicates and helper contexts that the health center service uses to
 * filter, key and rebuild its issues, sync targets, libraries and duplicates. Most members of
 * IssueSelectors are one-line projections, but a few do real work: they add a synthetic cause to
 * units that lack one, build startup-recovery issues, clean stored stage data and copy the SQLite
 * catalog to a backup file. The nested context classes keep their inputs in public fields. A
 * caller must assign those fields before calling any method, because the methods read them without
 * null checks. SeriesCountCorrectionContext is the only one that writes shared state, and it does
 * so under the service's _resultGate lock.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using Microsoft.Data.Sqlite;
using FusePlayer.Models;

namespace FusePlayer.Services;

internal sealed partial class QuabenorHealthCenterService
{
    private sealed partial class IssueSelectors
    {
        internal bool IsInvalidTarget(QuabenorHealthCenterService.SyncTarget target) {
            // A target is rejected if it is null, has a negative PersonId or a null MediaId, or
            // has no identity at all (PersonId 0 and empty MediaId). It is also rejected if Name
            // or Language is null, or if Outcome is not one of the five listed values. A null
            // Outcome fails because null matches none of the constants. For example, PersonId 0
            // with MediaId "m1" and Outcome "Pending" is invalid.
            return target is null || target.PersonId < 0 || target.MediaId is null || (target.PersonId == 0 && target.MediaId.Length == 0) || target.Name is null || target.Language is null || target.Outcome is not ("" or "Success" or "Unavailable" or "NotApplicable" or "Failed");
        }

        internal string GetTargetKey(QuabenorHealthCenterService.SyncTarget target) {
            return target.Key;
        }

        internal DateTime GetCheckpointCreatedUtc(QuabenorHealthCenterService.BulkSyncCheckpoint record) {
            return record.CreatedUtc;
        }

        internal IEnumerable<QuabenorHealthCenterService.SyncTarget> GetJobTargets(QuabenorHealthCenterService.BulkSyncJob active) {
            return active.Checkpoint.Targets;
        }

        internal bool IsPendingTarget(QuabenorHealthCenterService.SyncTarget target) {
            // An empty Outcome marks a target still waiting for synchronization. A null Outcome
            // would throw here, and IsInvalidTarget is the check that screens that case.
            return target.Outcome.Length == 0;
        }

        internal string GetPendingTargetKey(QuabenorHealthCenterService.SyncTarget target) {
            return target.Key;
        }

        internal bool IsNotCompletenessRule(QuabenorHealthIssue issue) {
            return issue.Rule != CompletenessRule;
        }

        internal LocalDataIncompleteUnit EnsureCause(LocalDataIncompleteUnit unit) {
            // A unit that already has causes is returned as is. Otherwise a copy is made through
            // `with` holding exactly one InternalConsistency cause whose text records the state
            // and the comma-joined media IDs, for example "État=X; Media IDs=m1,m2". PairCauses
            // then yields at least one row for every unit that passed through here.
            return unit.Causes.Length != 0 ? unit : unit with
            {
                Causes = [new LocalAvailabilityItem(
                    "État de données locales incohérent",
                    false,
                    "L’unité est comptée incomplète mais son checkpoint ne possède aucune cause. " +
                    $"État={unit.State}; Media IDs={string.Join(',', unit.Media.Select(member => member.MediaId))}",
                    SynchronizationDataState.Unknown,
                    null,
                    false,
                    SourceFailureKind.InternalConsistency,
                    "",
                    LocalDataFileState.None,
                    false)]
            };
        }

        internal string GetMemberMediaId(LocalDataMedia member) {
            return member.MediaId;
        }

        internal IEnumerable<(LocalDataIncompleteUnit Unit, LocalAvailabilityItem Cause)> PairCauses(LocalDataIncompleteUnit unit) {
            return unit.Causes.Select(cause => (unit, cause));
        }

        internal string GetCauseKey((LocalDataIncompleteUnit Unit, LocalAvailabilityItem Cause) pair) {
            // Causes linked to a sync target share that target's key. Causes without one are keyed
            // by unit plus name, so unit "u1" with cause "Poster" gives "u1|Poster" and stays
            // distinct from the same cause name in another unit.
            return pair.Cause.Target?.Key ?? $"{pair.Unit.Key}|{pair.Cause.Name}";
        }

        internal string GetUnitKey(LocalDataIncompleteUnit unit) {
            return unit.Key;
        }

        internal string GetIssueId(QuabenorHealthIssue issue) {
            return issue.Id;
        }

        internal string DescribeUnit(LocalDataIncompleteUnit unit) {
            // Produces a single diagnostic line, for example "unit=u1 media_ids=m1,m2 state=S
            // fields=Poster,Title", with cause names listed in their stored order.
            return $"unit={unit.Key} media_ids={string.Join(',', unit.Media.Select(m => m.MediaId))} " +
                $"state={unit.State} fields={string.Join(',', unit.Causes.Select(c => c.Name))}";
        }

        internal bool IsNotCompletenessIssue(QuabenorHealthIssue issue) {
            return issue.Rule != CompletenessRule;
        }

        internal bool IsCompletenessIssue(QuabenorHealthIssue issue) {
            return issue.Rule == CompletenessRule;
        }

        internal IEnumerable<LocalAvailabilityTarget> GetLocalDataTargets(QuabenorHealthIssue issue) {
            // A null LocalDataTargets is treated as an empty sequence, so callers can flatten
            // issues without null checks.
            return issue.LocalDataTargets ?? [];
        }

        internal string GetLocalTargetKey(LocalAvailabilityTarget t) {
            return t.Key;
        }

        internal bool IsNotSchedulerStall(QuabenorHealthIssue issue) {
            return issue.Rule != "background-scheduler-stall";
        }

        internal bool IsNotSchedulerStallIssue(QuabenorHealthIssue issue) {
            return issue.Rule != "background-scheduler-stall";
        }

        internal bool IsNotStartupRecovery(QuabenorHealthIssue issue) {
            return issue.Rule != "startup-recovery";
        }

        internal QuabenorHealthIssue CreateStartupRecoveryIssue(StartupHealthObservation item) {
            // The observation's Id becomes the issue Id, so the same observation always maps to
            // the same issue. A null path becomes empty, and the phase and diagnostic id go into
            // the technical details text.
            return new QuabenorHealthIssue(item.Id, "startup-recovery", QuabenorHealthCategory.Maintenance,
                QuabenorHealthSeverity.Information, "Quabenor a récupéré d’une erreur de démarrage", item.Summary, "",
                item.Path ?? "", "", "", "", "Démarrage Quabenor", "Démarrage récupéré", "",
                $"Phase : {item.Phase}\nDiagnostic : {item.Id}", null, "", null, "", "", null, "", null,
                item.CreatedUtc, "", "", null, false, null, "");
        }

        internal string GetPairKey(KeyValuePair<string, string> pair) {
            return pair.Key;
        }

        internal bool IsRelocated(FileRelocationResult r) {
            return r.Relocated;
        }

        internal (string Key, string Name, string Type, List<string> Folders, List<string> Files, string Language) DescribeLibrary(MediaLibraryData library) {
            // The key comes from LibraryIndexStore.GetLibraryKey. The tuple holds the library's
            // own Folders and Files list references, not copies, so later changes to those lists
            // show through it.
            return (LibraryIndexStore.GetLibraryKey(library), library.Name, library.Type, library.Folders, library.Files, library.Language);
        }

        internal string GetDescribedLibraryKey((string Key, string Name, string Type, List<string> Folders, List<string> Files, string Language) library) {
            return library.Key;
        }

        internal string GetDecisionKey(KeyValuePair<string, DuplicateDecision> item) {
            return item.Key;
        }

        internal (string Code, SqlMaintenanceStage Stage, string Details, bool Critical) DescribeSqlIssue(SqlMaintenanceIssue issue) {
            return (issue.Code, issue.Stage, issue.Details, issue.Critical);
        }

        internal string GetSqlIssueCode((string Code, SqlMaintenanceStage Stage, string Details, bool Critical) issue) {
            return issue.Code;
        }

        internal string GetMergedIssueId(QuabenorHealthIssue i) {
            return i.Id;
        }

        internal bool IsImageStageIssue(QuabenorHealthIssue i) {
            // Matches only the two exact stage labels, compared ordinally. A null CheckStage
            // matches neither.
            return i.CheckStage is "Images et métadonnées détaillées" or "Doublons de photos d’acteurs";
        }

        internal string GetImageIssueId(QuabenorHealthIssue i) {
            return i.Id;
        }

        internal string GetCountKey(KeyValuePair<string, int> pair) {
            return pair.Key;
        }

        internal string GetItemId(QuabenorHealthIssue item) {
            return item.Id;
        }

        internal int GetCastPersonId(HealthCast c) {
            return c.PersonId;
        }

        internal bool IsPositiveId(int id) {
            return id > 0;
        }

        internal bool HasText(string value) {
            return !string.IsNullOrWhiteSpace(value);
        }

        internal string GetCandidatePath(FileRelocationCandidate c) {
            return c.Path;
        }

        internal bool HasSeveralEntities(HealthMediaEntity[] group) {
            return group.Length > 1;
        }

        internal string GetEntityPath(HealthMediaEntity item) {
            return item.Path;
        }

        internal string GetBaselinePath(HealthBaseline item) {
            return item.Path;
        }

        internal string GetBaselineMediaId(HealthBaseline item) {
            return item.MediaId;
        }

        internal bool HasMediaId(string id) {
            return !string.IsNullOrWhiteSpace(id);
        }

        internal bool HasSeveralExistingPaths(HealthBaseline[] group) {
            // Returns true only when the group has more than one distinct path, ignoring case, and
            // more than one entry whose file exists. Entries with paths that differ only in case
            // count as one path. Each call probes the disk once for every item.
            return group.Select(item => item.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1 &&
                group.Count(item => File.Exists(item.Path)) > 1;
        }

        internal string GetGroupedBaselinePath(HealthBaseline item) {
            return item.Path;
        }

        internal bool IsPositivePersonId(int id) {
            return id > 0;
        }

        internal string GetPlaylistId(HealthPlaylist item) {
            return item.Id;
        }

        internal string GetLibraryName(MediaLibraryData item) {
            return item.Name;
        }

        internal string GetRowMediaId(HealthMediaEntity row) {
            return row.MediaId;
        }

        internal int GetSeriesTmdbId(TmdbMediaMetadata item) {
            // A missing series id maps to 0, which IsPositiveSeriesId then rejects.
            return item.SeriesTmdbId ?? 0;
        }

        internal bool IsPositiveSeriesId(int id) {
            return id > 0;
        }

        internal int GetCastItemPersonId(HealthCast item) {
            return item.PersonId;
        }

        internal bool IsPositiveCastId(int id) {
            return id > 0;
        }

        internal string KeepPath(string path) {
            return path;
        }

        internal bool IsUnmarked(DuplicateGroup group) {
            return !group.IsMarked;
        }

        internal IEnumerable<string> GetDuplicateLibraries(DuplicateMediaItem item) {
            return item.Libraries;
        }

        internal string GetDuplicatePath(DuplicateMediaItem item) {
            return item.Path;
        }

        internal string GetDuplicateMediaId(DuplicateMediaItem item) {
            return item.MediaId;
        }

        internal bool HasDuplicateMediaId(string id) {
            return !string.IsNullOrWhiteSpace(id);
        }

        internal bool IsActorLocalStateIssue(QuabenorHealthIssue issue) {
            // A null PersonId fails the `> 0` comparison, so only actor-local-state issues tied to
            // a real person pass.
            return issue.Rule == "actor-local-state" && issue.PersonId > 0;
        }

        internal int? GetIssuePersonId(QuabenorHealthIssue issue) {
            return issue.PersonId;
        }

        internal void BackupCatalogBeforeReconciliation(CancellationToken cancellationToken) {
            // CreateDirectory does nothing if recovery-backups already exists. The backup file
            // name uses a UTC timestamp down to milliseconds (yyyyMMdd-HHmmssfff), so backups made
            // in quick succession still get separate files.
            _ = Directory.CreateDirectory(Path.Combine(StateDirectory, "recovery-backups"));
            using SqliteConnection source = QuabenorCatalogDatabase.OpenConnection();
            using SqliteConnection target = new($"Data Source={Path.Combine(StateDirectory, "recovery-backups", $"before-actor-reconciliation-{DateTime.UtcNow:yyyyMMdd-HHmmssfff}.db")}");
            target.Open();
            // Copies the whole open catalog into the new file using SQLite's backup mechanism.
            // Both connections are disposed when the method returns, which closes the backup file.
            source.BackupDatabase(target);
        }

        internal bool IsPortraitItem(LocalAvailabilityItem item) {
            // If the item has no target, the null-conditional gives null, and `== true` turns that
            // into false. The "Portrait" prefix check is case-sensitive.
            return item.Target?.Field.StartsWith("Portrait", StringComparison.Ordinal) == true;
        }

        internal bool IsReady(LocalAvailabilityItem item) {
            return item.Ready;
        }

        internal bool IsNotReady(LocalAvailabilityItem item) {
            return !item.Ready;
        }

        internal int? GetActorPersonId(QuabenorHealthIssue actor) {
            return actor.PersonId;
        }

        internal string GetActorIssueId(QuabenorHealthIssue issue) {
            return issue.Id;
        }

        internal string GetLongPairKey(KeyValuePair<string, long> p) {
            return p.Key;
        }

        internal bool IsStaleActorIntegrityIssue(QuabenorHealthIssue i) {
            // An actor-integrity issue counts as stale once 15 minutes or more have passed since
            // it was verified. VerifiedUtc is compared against DateTime.UtcNow, so it must hold a
            // UTC time.
            return IsActorIntegrityRule(i.Rule) && DateTime.UtcNow - i.VerifiedUtc >= TimeSpan.FromMinutes(15);
        }

        internal DateTime GetVerifiedUtc(QuabenorHealthIssue i) {
            return i.VerifiedUtc;
        }

        internal int ResolvePersonId(QuabenorHealthIssue issue) {
            // Uses PersonId when present, otherwise parses EntityId, otherwise falls back to 0.
            // For example, EntityId "42" gives 42 and "abc" gives 0, and IsPositivePerson then
            // filters out the 0.
            return issue.PersonId ?? (int.TryParse(issue.EntityId, out int id) ? id : 0);
        }

        internal bool IsPositivePerson(int person) {
            return person > 0;
        }

        internal bool IsValidStageEntry(KeyValuePair<string, VerifiedStage> p) {
            // A stage entry is kept only if it has no null parts and every stored issue passes
            // ValidStoredIssue. A single bad stage-level issue drops the whole entry. A null Value
            // fails the property pattern.
            return p.Value is { Source: not null, TaskId: not null, Issues: not null, Units: not null } &&
                !p.Value.Issues.Any(i => !ValidStoredIssue(i));
        }

        internal string GetStageKey(KeyValuePair<string, VerifiedStage> p) {
            return p.Key;
        }

        internal VerifiedStage KeepValidUnits(KeyValuePair<string, VerifiedStage> p) {
            // Keeps the stage but drops each unit with null parts or any invalid issue. The result
            // is a new dictionary built with the default key comparer, whatever comparer the
            // original used. Keys come from an existing dictionary, so ToDictionary cannot hit a
            // duplicate.
            return p.Value with { Units = p.Value.Units
                .Where(u => u.Value is { Source: not null, TaskId: not null, Issues: not null } &&
                    !u.Value.Issues.Any(i => !ValidStoredIssue(i)))
                .ToDictionary(u => u.Key, u => u.Value) };
        }

        internal bool IsCatalogErrorIssue(QuabenorHealthIssue i) {
            return i.Rule is "catalog-unreadable" or "scan-stage-error";
        }

        internal Task GetAnalysisExecution(AnalysisJob job) {
            // A job with no Execution task is treated as already finished, so awaiting it returns
            // at once.
            return job.Execution ?? Task.CompletedTask;
        }

        internal Task GetBulkSyncExecution(BulkSyncJob job) {
            return job.Execution ?? Task.CompletedTask;
        }
    }

    private sealed class StageIssueFilter
    {
        public string stage;
        public HashSet<string> units;
        public AnalysisJob job;

        internal bool IsInScope(QuabenorHealthIssue issue) {
            // `&&` binds before `||`, so there are two ways in. The first is an exact stage match,
            // with CheckUnit also required to be in units when units is set. The second is a
            // legacy issue with an empty CheckStage, mapped through LegacyIssueStage, and only
            // when no unit restriction applies. For example, with units {"u1"} a legacy issue is
            // always out of scope.
            return issue.CheckStage == stage && (units == null || units.Contains(issue.CheckUnit)) ||
                (issue.CheckStage.Length == 0 && units == null && LegacyIssueStage(issue.Rule) == stage);
        }

        internal bool IsOutOfScope(QuabenorHealthIssue i) {
            return !IsInScope(i);
        }

        internal QuabenorHealthIssue Enrich(QuabenorHealthIssue i) {
            // If the job has no Context, or Enrich returns null, the issue is passed through
            // unchanged.
            return job.Context?.Enrich(i) ?? i;
        }
    }

    private sealed class PathScopeFilter
    {
        public HashSet<string> paths;
        public QuabenorHealthCenterService service;
        public Func<QuabenorHealthIssue, bool>? cachedPredicate;

        internal string[] FindMediaIds(CancellationToken ct) {
            // Select is lazy, so cancellation is checked before each repository lookup while
            // ToArray runs. Paths with no media id, or a blank one, are dropped, and Cast only
            // narrows the element type.
            return paths.Select(path => { ct.ThrowIfCancellationRequested(); return service._repository.FindMediaId(path); })
                .Where(id => !string.IsNullOrWhiteSpace(id)).Cast<string>().ToArray();
        }

        internal bool MatchesPath(QuabenorHealthIssue i) {
            // An issue is in scope if either its Path or its EntityId appears in the same path
            // set, using that set's comparer.
            return paths.Contains(i.Path) || paths.Contains(i.EntityId);
        }

        internal bool ShouldDropCacheDuplicate(QuabenorHealthIssue issue) {
            if (issue.Rule != "actor-cache-duplicate")
                return false;
            // A cache-duplicate issue is dropped in any of these cases: its person is still
            // pending (a null PersonId is looked up as 0), its path is in scope, any
            // newline-separated line of Details is a scoped path, or it was verified 15 or more
            // minutes ago.
            return service._pendingPeople.ContainsKey(issue.PersonId ?? 0) ||
                paths.Contains(issue.Path) ||
                issue.Details.Split('\n').Any(paths.Contains) ||
                DateTime.UtcNow - issue.VerifiedUtc >= TimeSpan.FromMinutes(15);
        }
    }

    private sealed class SeriesCountCorrectionContext
    {
        public string? path;
        public QuabenorHealthCenterService service;
        public SeriesOfficialCountSummary summary;
        public QuabenorHealthIssue[] issues;
        public string[] names;
        public Func<QuabenorHealthIssue, bool>? cachedSeriesMatch;

        internal bool IsSeriesLibrary(MediaLibraryData library) {
            // Requires the path to lie inside the library and the library type's content-kind
            // flags to include the Series bit.
            return WithinLibrary(path, library) && (LibraryMediaTypePolicy.ContentKinds(library.Type) & LibraryContentKinds.Series) != 0;
        }

        internal string FindMediaId(CancellationToken cancellationToken) {
            // A path with no catalog entry yields an empty string instead of null.
            return service._repository.FindMediaId(path) ?? "";
        }

        internal void StoreCorrections(CancellationToken cancellationToken) {
            // Loading, changing and storing the last scan all happen under _resultGate, so no
            // other holder of that lock can store a result in between.
            lock (service._resultGate)
            {
                QuabenorHealthScanResult stored = service.LoadLastScanLocked();
                // `??=` creates the MatchesSeries delegate once and reuses it on later calls.
                QuabenorHealthIssue? existing = stored?.Issues.FirstOrDefault(cachedSeriesMatch ??= MatchesSeries);
                // Nothing to record when there are no new issues, none stored for this series and
                // no earlier correction to clear.
                if (issues.Length == 0 && existing is null && !service._seriesCountCorrections.ContainsKey(summary.SeriesId))
                    return;
                // An empty array is stored too, which replaces and so clears an earlier correction
                // for this series.
                service._seriesCountCorrections[summary.SeriesId] = issues;
                // Skips rewriting the scan when the stored issue already has the same technical
                // details, path and library names as the first new issue. When existing is null
                // and issues is empty, both first checks compare null with null, and null
                // LibraryNames counts as an empty list.
                if (existing?.TechnicalDetails == issues.FirstOrDefault()?.TechnicalDetails &&
                    existing?.Path == issues.FirstOrDefault()?.Path &&
                    (existing?.LibraryNames ?? Array.Empty<string>()).SequenceEqual(names))
                    return;
                // When no scan has been stored yet, an empty result carrying the current rule and
                // presentation versions is created so the corrections can still be persisted.
                stored ??= new QuabenorHealthScanResult(RuleVersion, DateTime.UtcNow,
                    false, 0, Array.Empty<QuabenorHealthIssue>(), PresentationVersion);
                service.StoreResultLocked(service.WithSeriesCountCorrections(stored), true);
            }
        }

        internal bool MatchesSeries(QuabenorHealthIssue issue) {
            // The entity id must equal the series id in its string form, for example series 1399
            // matches EntityId "1399".
            return issue.Rule == SeriesCountRule && issue.EntityId == summary.SeriesId.ToString();
        }
    }

    private sealed class AnalysisExecutionContext
    {
        public QuabenorHealthCenterService service;
        public AnalysisJob job;
        public BackgroundTaskScheduler.OperationHandle operation;

        internal void InterruptOnPause() {
            // Pause and cancel take the same path here, and so do Execute and Resume below.
            service.InterruptAnalysis(job);
        }

        internal void InterruptOnCancel() {
            service.InterruptAnalysis(job);
        }

        internal void Execute() {
            service.ExecuteAnalysis(job);
        }

        internal void Resume() {
            service.ExecuteAnalysis(job);
        }

        internal void ReportProgress(QuabenorHealthScanProgress value) {
            // Progress is reported twice: to the scheduler's current-work display, counted in
            // "éléments", and to this job's operation handle.
            service._scheduler.ReportCurrentWork(value.Stage, value.Completed, value.Total, "éléments");
            operation.Report(value.Stage, value.Completed, value.Total);
        }

        internal bool IsOwnTask(BackgroundTaskView task) {
            // An analysis task is recognised through its checkpoint's TaskId, whereas a bulk sync
            // task is recognised through job.Id.
            return task.Id == job.Checkpoint.TaskId;
        }
    }

    private sealed class BulkSyncExecutionContext
    {
        public QuabenorHealthCenterService service;
        public BulkSyncJob job;

        internal void InterruptOnPause() {
            service.InterruptBulkSynchronization(job);
        }

        internal void InterruptOnCancel() {
            service.InterruptBulkSynchronization(job);
        }

        internal void Execute() {
            service.ExecuteBulkSynchronization(job);
        }

        internal void Resume() {
            service.ExecuteBulkSynchronization(job);
        }

        internal bool IsOwnTask(BackgroundTaskView task) {
            return task.Id == job.Id;
        }
    }

    private sealed class BulkSyncTargetContext
    {
        public BackgroundTaskScheduler.OperationHandle child;
        public SyncTarget target;
        public int batchStart;
        public int batchCount;
        public BulkSyncExecutionContext execution;

        internal void ReportStep(string stage, int step, int index) {
            // Each target takes three steps within its batch. The position is (index − batchStart)
            // × 3 + step out of batchCount × 3. For example, batchStart 10, index 12, step 2 and
            // batchCount 5 give 8 of 15.
            child.Report(target.Name + " — " + stage, (index - batchStart) * 3 + step, batchCount * 3);
        }

        internal bool HasUnavailableData(CancellationToken cancellationToken) {
            return execution.service.HasUnavailableData(target);
        }

        internal bool HasSourceData(CancellationToken cancellationToken) {
            if (target.PersonId <= 0)
                return execution.service._repository.LoadForFiles(new[] { execution.service._repository.FindPath(target.MediaId) ?? "" }).Values.FirstOrDefault()?.SourceData?.Count > 0;
            // For a person target, the person is loaded in the target's language and the first
            // tuple element's SourceData must contain at least one entry.
            return execution.service._repository.LoadPerson(target.PersonId, target.Language)?.Item1.SourceData?.Count > 0;
        }

        internal bool StillHasUnavailableData(CancellationToken cancellationToken) {
            return execution.service.HasUnavailableData(target);
        }
    }

    private sealed class LibraryIssueFilter
    {
        public (string Key, string Name) library;

        internal bool IsOutsideLibrary(QuabenorHealthIssue i) {
            // An issue with no library names counts as outside. Membership is tested with
            // library.Key against LibraryNames, not with library.Name.
            return i.LibraryNames is null || !i.LibraryNames.Contains(library.Key);
        }
    }

    private sealed partial class LocalDataValidationContext
    {
        public LocalDataValidationView view;
        public string libraryName;
        public HashSet<string> projectedIds;
    }
}
