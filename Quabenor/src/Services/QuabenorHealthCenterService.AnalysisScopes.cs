/*
 * Builds health-center issues for incomplete local library data and holds small scope objects
 * whose public fields the enclosing service fills in before their methods are used as callbacks
 * and filters. LocalDataValidationContext merges a group of (unit, cause) pairs into one
 * QuabenorHealthIssue with a hashed id, and IsMissingProjection rebuilds that same hash to find
 * units that produced no issue. AnalysisScope carries the inputs of one scan: it reads revisions,
 * captures snapshots, fingerprints the inputs and runs the analysis. It then stores the result
 * under the service's result gate, merging the previous scan and any corrections newer than its
 * recorded generations. The other scopes decide which files need reverification, which sync
 * targets are claimed, whether a library has issues, and when a scheduler change should trigger a
 * health notification.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using FusePlayer.Models;

namespace FusePlayer.Services;

internal sealed partial class QuabenorHealthCenterService
{
    private sealed partial class LocalDataValidationContext
    {
        /// <summary>
        /// All pairs in the group share group.Key, which feeds the issue id. The first pair
        /// supplies the target, title and most cause fields, while media, severity, details, the
        /// timestamp and targets are gathered across the whole group.
        /// </summary>
        internal QuabenorHealthIssue BuildIssue(IGrouping<string, (LocalDataIncompleteUnit Unit, LocalAvailabilityItem Cause)> group)
        {
            (LocalDataIncompleteUnit Unit, LocalAvailabilityItem Cause) tuple = group.First();
            LocalAvailabilityTarget target = tuple.Cause.Target;
            // Each pair narrows its unit's media by its target. A media-level target (no person,
            // no season) keeps only media whose id equals the target identity or whose path
            // matches case-insensitively. A season target keeps media of that season plus media
            // with no season, and any other case, including a null target, keeps all media.
            // Results are de-duplicated by MediaId, or by Path when the id is empty, so two
            // id-less entries with the same path collapse to one.
            LocalDataMedia[] media = group.SelectMany(((LocalDataIncompleteUnit Unit, LocalAvailabilityItem Cause) pair) =>
            {
                LocalAvailabilityTarget mediaTarget = pair.Cause.Target;
                if (mediaTarget != null && mediaTarget.PersonId == 0 && !mediaTarget.SeasonNumber.HasValue)
                {
                    return pair.Unit.Media.Where((LocalDataMedia member) => member.MediaId == mediaTarget.Identity || member.Path.Equals(mediaTarget.MediaPath, StringComparison.OrdinalIgnoreCase));
                }
                if (pair.Cause.Target?.SeasonNumber is int seasonNumber)
                {
                    return pair.Unit.Media.Where((LocalDataMedia member) => member.SeasonNumber == seasonNumber || !member.SeasonNumber.HasValue);
                }
                return pair.Unit.Media;
            }).DistinctBy((LocalDataMedia member) => (member.MediaId.Length > 0) ? member.MediaId : member.Path).ToArray();
            // Prefers the media whose path matches the first target's MediaPath, else the first
            // media. The value is null when no media survived, which later fields turn into "" or
            // the library name.
            LocalDataMedia localDataMedia = media.FirstOrDefault((LocalDataMedia member) => member.Path.Equals(target?.MediaPath, StringComparison.OrdinalIgnoreCase)) ?? media.FirstOrDefault();
            // Empty ids are dropped, so the list can be shorter than the media array.
            string[] mediaIds = (from id in (from member in media
                                           select member.MediaId).Distinct()
                               where id.Length > 0
                               select id).ToArray();
            // Only the first cause's classification sets category, type, source, action and
            // technical cause; the other causes appear only in the details and the severity.
            LocalDataProblem localDataProblem = LocalDataProblemClassifier.Classify(tuple.Cause);
            // One line per distinct "name : status — cause" text; these lines are joined with
            // newlines into the issue details.
            string[] causeLines = (from pair in @group
                               select pair.Cause.Name + " : " + pair.Cause.StatusLabel + " — " + LocalDataProblemClassifier.Classify(pair.Cause).Cause).Distinct().ToArray();
            bool hasTemporaryError = group.Any<(LocalDataIncompleteUnit, LocalAvailabilityItem)>(((LocalDataIncompleteUnit Unit, LocalAvailabilityItem Cause) pair) => pair.Unit.State == LocalDataCompletenessState.TemporaryError);
            bool needsRecheck = group.Any<(LocalDataIncompleteUnit, LocalAvailabilityItem)>(((LocalDataIncompleteUnit Unit, LocalAvailabilityItem Cause) pair) => pair.Unit.State == LocalDataCompletenessState.NeedsRecheck);
            // The id hashes a fixed prefix, the library key, the language and the group key.
            // IsMissingProjection rebuilds the same string, so both formats must change together
            // or every unit will look unprojected.
            string issueId = LocalDataValidationStore.Hash("local-data-completeness|" + view.LibraryKey + "|" + view.Language + "|" + group.Key);
            string rule = CompletenessRule;
            QuabenorHealthCategory category = localDataProblem.Category;
            // The smallest QuabenorHealthSeverity value across all causes is reported, so the enum's
            // ordering decides which severity wins.
            QuabenorHealthSeverity severity = group.Min(delegate ((LocalDataIncompleteUnit Unit, LocalAvailabilityItem Cause) pair)
            {
                LocalAvailabilityItem item = pair.Cause;
                return LocalDataProblemClassifier.Classify(item).Severity;
            });
            string title = tuple.Cause.Name;
            string details = string.Join("\n", causeLines);
            string entityId;
            // A null target makes the lifted comparison false, so the media id is used; only a
            // positive PersonId switches the entity to the person.
            if (!(target?.PersonId > 0))
            {
                entityId = localDataMedia?.MediaId ?? "";
            }
            else
            {
                entityId = target.PersonId.ToString();
            }
            string path = localDataMedia?.Path ?? "";
            string playlistId = "";
            string proposedPath = "";
            string entityLabel = localDataMedia?.Title ?? libraryName;
            string referenceMediaId = localDataMedia?.MediaId ?? "";
            IReadOnlyList<string> libraryNames = [libraryName];
            string problemType = localDataProblem.Type;
            string checkStage = localDataProblem.Source;
            string checkUnit = localDataProblem.Action;
            string association = string.Join("\n", media.Select((LocalDataMedia member) => member.Title + " — " + member.Path));
            int? personId;
            if (!(target?.PersonId > 0))
            {
                personId = null;
            }
            else
            {
                personId = target.PersonId;
            }
            string repairKind = "";
            // Priority order: unavailable at source, then a temporary error anywhere in the group
            // (showing the first cause's status label), then a pending recheck, then the plain
            // incomplete label.
            string cacheState = tuple.Cause.IsUnavailableAtSource ? "UnavailableAtSource — obligatoire" : (hasTemporaryError ? tuple.Cause.StatusLabel : (needsRecheck ? "À revérifier" : "Incomplet — action requise"));
            string[] missingData = (from pair in @group
                                            select pair.Cause.Name).Distinct().ToArray();
            string personLanguage = view.Language;
            // The latest CheckedUtc among the grouped units becomes the verification time.
            DateTime verifiedUtc = group.Max(((LocalDataIncompleteUnit Unit, LocalAvailabilityItem Cause) pair) => pair.Unit.CheckedUtc);
            IReadOnlyList<string> relatedMediaIds = mediaIds;
            bool sourceVerifiedAvailable = tuple.Cause.SourceVerifiedAvailable;
            // Null targets are dropped by OfType and duplicates are removed by Key, keeping the
            // first occurrence.
            LocalAvailabilityTarget[] availabilityTargets = group.Select(((LocalDataIncompleteUnit Unit, LocalAvailabilityItem Cause) pair) => pair.Cause.Target).OfType<LocalAvailabilityTarget>().DistinctBy((LocalAvailabilityTarget t) => t.Key).ToArray();
            // The diagnostic text lists distinct media types and unit keys. It falls back to the
            // first cause's name when the target has no field, and writes the view's check time in
            // round-trip "O" format.
            return new QuabenorHealthIssue(issueId, rule, category, severity, title, details, entityId, path, playlistId, proposedPath, repairKind, entityLabel, problemType, referenceMediaId, "Library ID : " + view.LibraryKey + "\nLangue : " + view.Language + "\nMedia IDs : " + string.Join(", ", mediaIds) + "\nTypes : " + string.Join(", ", (from m in media
                                                                   select m.MediaType).Distinct()) + "\nUnités : " + string.Join(", ", (from pair in @group
                                                                                                                                       select pair.Unit.Key).Distinct()) + "\nChamp : " + (target?.Field ?? tuple.Cause.Name) + "\nCatégorie : " + QuabenorHealthIssue.LabelForCategory(localDataProblem.Category) + "\nSous-type : " + localDataProblem.Type + "\nSource : " + localDataProblem.Source + "\nAction : " + localDataProblem.Action + "\nÉtat : " + tuple.Cause.SynchronizationState + "\nCause technique : " + localDataProblem.Cause + "\nFichier : " + tuple.Cause.ResourcePath + "\nValidation fichier : " + tuple.Cause.FileState + "\nRequis à la source : " + tuple.Cause.RequiredAtSource + "\nVérification : " + view.CheckedUtc.ToString("O"), libraryNames, association, personId, "", cacheState, missingData, personLanguage, null, verifiedUtc, checkStage, checkUnit, relatedMediaIds, sourceVerifiedAvailable, availabilityTargets, view.LibraryKey);
        }
        /// <summary>
        /// True when the unit has no media or when none of its causes hashes to an id in
        /// projectedIds. The hashed key is the target key, or the unit key plus "|" plus the cause
        /// name when the target is null.
        /// </summary>
        internal bool IsMissingProjection(LocalDataIncompleteUnit unit)
        {
            return unit.Media.Length == 0 || !unit.Causes.Any((LocalAvailabilityItem cause) => projectedIds.Contains(LocalDataValidationStore.Hash("local-data-completeness|" + view.LibraryKey + "|" + view.Language + "|" + (cause.Target?.Key ?? unit.Key + "|" + cause.Name))));
        }
    }

    /// <summary>
    /// Holds the owning service, the issues found locally and a library filter. HasLibraryIssue
    /// requires local to be set and matches issues by the key LibraryIndexStore derives for the
    /// library.
    /// </summary>
    private sealed class LibraryIssueScope
    {
        public QuabenorHealthCenterService? owner;
        public QuabenorHealthIssue[]? local;
        public Func<MediaLibraryData, bool>? libraryFilter;
        internal bool HasLibraryIssue(MediaLibraryData library)
        {
            return local!.Any((QuabenorHealthIssue issue) => issue.LocalDataLibraryKey == LibraryIndexStore.GetLibraryKey(library));
        }
    }

    /// <summary>
    /// LoadLibraryFast returns null when the repository's fast load fails and the loaded section
    /// otherwise; the token is not consulted.
    /// </summary>
    private sealed class LibraryLoadScope
    {
        public MediaLibraryData? library;
        public LibraryIssueScope? issueScope;
        internal string[]? LoadLibraryFast(CancellationToken token)
        {
            string[] section;
            if (!issueScope!.owner!._repository.TryLoadLibraryFast(library!, out section))
            {
                return null;
            }
            return section;
        }
    }

    /// <summary>
    /// Tracks the last scheduler incident seen so that OnTasksChanged notifies only when the
    /// incident object changes by reference. The stored value is updated before notifying, so a
    /// repeated event with the same incident stays silent.
    /// </summary>
    private sealed class SchedulerWatch
    {
        public QuabenorHealthCenterService? owner;
        public BackgroundSchedulerIncident? previous;
        internal void OnTasksChanged()
        {
            BackgroundSchedulerIncident schedulerIncident = owner!._scheduler.SchedulerIncident;
            if ((object)schedulerIncident == previous)
            {
                return;
            }
            previous = schedulerIncident;
            owner.NotifyHealthCorrection();
        }
        internal void Unsubscribe()
        {
            // Delegate removal matches by target and method, so this removes a handler for
            // OnTasksChanged on this same instance.
            owner!._scheduler.TasksChanged -= new Action(OnTasksChanged);
        }
    }

    /// <summary>
    /// An empty Outcome means the target is not settled yet. For any target the two predicates are
    /// exact complements: claimed and pending versus settled or unclaimed.
    /// </summary>
    private sealed class ClaimScope
    {
        public HashSet<string>? claimed;
        internal bool IsClaimedPending(SyncTarget target)
        {
            return target.Outcome.Length == 0 && claimed!.Contains(target.Key);
        }
        internal bool IsSettledOrUnclaimed(SyncTarget target)
        {
            return target.Outcome.Length > 0 || !claimed!.Contains(target.Key);
        }
    }

    /// <summary>
    /// Fields must be assigned by the service before any method runs, since the methods dereference
    /// them with null-forgiving operators.
    /// </summary>
    private sealed class AnalysisScope
    {
        public QuabenorHealthCenterService? owner;
        public IReadOnlyList<MediaLibraryData>? libraries;
        public bool playlistsHidden;
        public AnalysisJob? job;
        public bool deep;
        public HealthRepositorySnapshot? snapshot;
        public Dictionary<string, FileRelocationResult> relocations;
        public IReadOnlyDictionary<string, DuplicateDecision> duplicateDecisions;
        public Exception? snapshotError;
        public IProgress<QuabenorHealthScanProgress>? progress;
        public QuabenorHealthScanResult? result;
        /// <summary>
        /// Generation baselines at scan start; StoreAnalysisResult applies only corrections
        /// recorded with a strictly greater generation.
        /// </summary>
        public long actorGeneration;
        public long mediaSyncGeneration;
        public int fileGeneration;
        /// <summary>
        /// Cached filter delegates, created on first use in StoreAnalysisResult and reused
        /// afterwards.
        /// </summary>
        public Func<KeyValuePair<int, (long Generation, QuabenorHealthIssue[] Issues)>, bool>? actorFilter;
        public Func<KeyValuePair<string, (long Generation, QuabenorHealthIssue[] Issues)>, bool>? mediaSyncFilter;
        public Func<KeyValuePair<string, int>, bool>? fileFilter;
        internal string ReadSourceRevision(CancellationToken token)
        {
            return owner!._repository.ReadHealthSourceRevision();
        }
        internal string ReadLibrarySource(CancellationToken token)
        {
            return QuabenorHealthCenterService.LibrarySource(libraries!, playlistsHidden);
        }
        /// <summary>
        /// A stage is reusable only if it completed and passes Reusable against the job's
        /// checkpoint task, with forced refresh always passed as false here.
        /// </summary>
        internal bool IsReusableStage(VerifiedStage stage)
        {
            return stage.Complete && QuabenorHealthCenterService.Reusable(stage.VerifiedUtc, stage.TaskId, job!.Checkpoint.TaskId, false, stage.Issues);
        }
        internal HealthRepositorySnapshot CaptureSnapshot(CancellationToken token)
        {
            return owner!._repository.CaptureHealthSnapshot(deep, token);
        }
        internal Dictionary<string, string> BuildFileSources(CancellationToken token)
        {
            return owner!.BuildFileSources(snapshot!, libraries!, token);
        }
        /// <summary>
        /// Makes the same repository call as CaptureSnapshot, so each call yields a fresh capture
        /// of the same depth.
        /// </summary>
        internal HealthRepositorySnapshot RecaptureSnapshot(CancellationToken token)
        {
            return owner!._repository.CaptureHealthSnapshot(deep, token);
        }
        internal IReadOnlyDictionary<string, DuplicateDecision> LoadDuplicateDecisions(CancellationToken token)
        {
            return owner!._repository.LoadDuplicateDecisions();
        }
        /// <summary>
        /// Serializes every input that affects the analysis to JSON and returns its SHA-256 as
        /// uppercase hex. A change in rule or presentation version, relocations, snapshot,
        /// libraries, cache profile, duplicate decisions or SQL maintenance issues changes the
        /// hash.
        /// </summary>
        internal string ComputeInputHash(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var fingerprint = new
            {
                RuleVersion,
                PresentationVersion,
                Relocations = relocations,
                Data = (snapshot != null) ? (snapshot with
                {
                    ChangedDuringCapture = false
                }) : null,
                Libraries = (from library in libraries
                             select new
                             {
                                 // Libraries, decisions and SQL issues are each sorted by key or
                                 // code, so input order does not change the hash.
                                 Key = LibraryIndexStore.GetLibraryKey(library),
                                 library.Name,
                                 library.Type,
                                 library.Folders,
                                 library.Files,
                                 library.Language
                             }).OrderBy(library => library.Key).ToArray(),
                PlaylistsHidden = playlistsHidden,
                ActorCachePolicy = CacheProfileService.Current,
                Decisions = (from item in duplicateDecisions
                             orderby item.Key
                             select item).ToArray(),
                SqlMaintenance = (from issue in SqlMaintenanceService.LoadSnapshot().Issues
                                  select new { issue.Code, issue.Stage, issue.Details, issue.Critical } into issue
                                  orderby issue.Code
                                  select issue).ToArray()
            };
            return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(fingerprint)));
        }
        internal QuabenorHealthScanResult RunAnalysis(CancellationToken token)
        {
            return owner!.Analyze(snapshot!, snapshotError, libraries!, playlistsHidden, deep, duplicateDecisions, progress, token, job!, relocations);
        }
        /// <summary>
        /// Merges, corrects and stores the new result while holding _resultGate, then logs resolved
        /// issues outside the lock.
        /// </summary>
        internal void StoreAnalysisResult(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            QuabenorHealthScanResult? previous;
            lock (owner!._resultGate)
            {
                previous = owner.LoadLastScanLocked();
                // With no snapshot, the previous scan's media count is kept and its issues are
                // listed first, so on a duplicate id DistinctBy keeps the previous version.
                if (snapshot == null && previous != null)
                {
                    result = result! with
                    {
                        Deep = previous.Deep || result!.Deep,
                        MediaCount = previous.MediaCount,
                        Issues = previous.Issues.Concat(result!.Issues).DistinctBy((QuabenorHealthIssue issue) => issue.Id).ToArray()
                    };
                }
                // A quick scan following a deep one keeps the deep flag and carries over the
                // previous cache, file, integrity and playlist issues. The new issues come first
                // and win on duplicate ids.
                if (!deep && previous != null && previous.Deep)
                {
                    result = result! with
                    {
                        Deep = true,
                        Issues = result!.Issues.Concat(from issue in previous.Issues
                                                       where issue.Category is QuabenorHealthCategory.Cache or QuabenorHealthCategory.File or QuabenorHealthCategory.Integrity or QuabenorHealthCategory.Playlist
                                                       select issue).DistinctBy((QuabenorHealthIssue issue) => issue.Id).ToArray()
                    };
                }
                DiagnosticContext diagnosticContext = job!.Context;
                if (diagnosticContext != null)
                {
                    result = diagnosticContext.Revalidate(result!);
                }
                // Actor and media-sync corrections newer than the baselines are re-applied on top,
                // so fixes made during the scan are not undone by stale findings.
                foreach (var (actorId, (_, actorIssues)) in owner._actorCorrections.Where(actorFilter ??= IsNewActorCorrection))
                {
                    result = QuabenorHealthCenterService.ApplyActorCorrection(result!, actorId, actorIssues);
                }
                foreach (var (mediaKey, (_, mediaIssues)) in owner._mediaSyncCorrections.Where(mediaSyncFilter ??= IsNewMediaSyncCorrection))
                {
                    result = QuabenorHealthCenterService.ApplyMediaSyncCorrection(result!, mediaKey, mediaIssues);
                }
                // For files corrected during the scan, File and Integrity issues on those paths
                // are dropped, with paths compared case-insensitively.
                HashSet<string> changedFiles = owner._fileCorrections.Where(fileFilter ??= IsNewFileCorrection).Select((KeyValuePair<string, int> item) => item.Key).ToHashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (changedFiles.Count > 0)
                {
                    result = result! with
                    {
                        Issues = (from issue in result!.Issues
                                  where issue.Category is not (QuabenorHealthCategory.File or QuabenorHealthCategory.Integrity) || !changedFiles.Contains(issue.Path)
                                  select issue).ToArray()
                    };
                }
                // Resolved issues are filtered against the job's source capture time before the
                // result is stored and replaced by the stored form.
                result = owner.StoreResultLocked(owner.FilterResolved(result!, new DateTime?(job!.SourceCapturedUtc)), true);
            }
            // Resolution events are traced only when a previous result exists with the same depth,
            // so a depth change does not count issues as resolved.
            if (previous == null || previous.Deep != result!.Deep)
            {
                return;
            }
            HashSet<string> currentIds = result!.Issues.Select((QuabenorHealthIssue issue) => issue.Id).ToHashSet<string>(StringComparer.Ordinal);
            // At most 100 events are traced. Actor issues count here even though the quick-scan
            // carry-over above does not include them.
            foreach (QuabenorHealthIssue resolved in (from issue in previous.Issues
                                               where !currentIds.Contains(issue.Id) && issue.Category is QuabenorHealthCategory.Cache or QuabenorHealthCategory.Playlist or QuabenorHealthCategory.File or QuabenorHealthCategory.Integrity or QuabenorHealthCategory.Actor
                                               select issue).Take(100))
            {
                UiPerformanceTrace.Event("HEALTH_ISSUE_RESOLVED", "id=" + resolved.Id + " rule=" + resolved.Rule);
            }
        }
        /// <summary>
        /// Strictly greater, so a correction recorded at the baseline generation is treated as
        /// already included.
        /// </summary>
        internal bool IsNewActorCorrection(KeyValuePair<int, (long Generation, QuabenorHealthIssue[] Issues)> pair)
        {
            return pair.Value.Generation > actorGeneration;
        }
        internal bool IsNewMediaSyncCorrection(KeyValuePair<string, (long Generation, QuabenorHealthIssue[] Issues)> pair)
        {
            return pair.Value.Generation > mediaSyncGeneration;
        }
        internal bool IsNewFileCorrection(KeyValuePair<string, int> pair)
        {
            return pair.Value > fileGeneration;
        }
    }

    private sealed class FileReconcileScope
    {
        public Dictionary<string, VerifiedUnit>? fileUnits;
        public HashSet<string>? probes;
        public AnalysisScope? analysis;
        /// <summary>
        /// A file needs reverification when there is no cached unit (including when fileUnits is
        /// null), its source hash changed, or Reusable rejects it under the job's ForceRefresh
        /// flag.
        /// </summary>
        internal bool NeedsReverification(KeyValuePair<string, string> pair)
        {
            Dictionary<string, VerifiedUnit>? dictionary = fileUnits;
            VerifiedUnit valueOrDefault;
            if (dictionary == null)
            {
                valueOrDefault = null;
            }
            else
            {
                valueOrDefault = dictionary.GetValueOrDefault(pair.Key);
            }
            VerifiedUnit verifiedUnit = valueOrDefault;
            return verifiedUnit == null || verifiedUnit.Source != QuabenorHealthCenterService.SourceHash(pair.Value) || !QuabenorHealthCenterService.Reusable(verifiedUnit.VerifiedUtc, verifiedUnit.TaskId, analysis!.job!.Checkpoint.TaskId, analysis.job.ForceRefresh, verifiedUnit.Issues);
        }
        /// <summary>
        /// Delegates to the service with the scan's snapshot, libraries and depth, passing the
        /// probes set along.
        /// </summary>
        internal Dictionary<string, FileRelocationResult> ReconcileFiles(CancellationToken token)
        {
            return analysis!.owner!.ReconcileLibraryFiles(analysis.snapshot!, analysis.libraries!, analysis.deep, token, probes);
        }
    }
}
