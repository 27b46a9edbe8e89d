/*
 * Journals a multi-stage analysis job so it can resume after an interruption. A caller opens each
 * stage with BeginStage, runs each work item inside the UnitScope returned by Unit, and closes the
 * stage with FinishStage. A unit whose source hash matches a reusable earlier result replays its
 * stored issues instead of being checked again. Finished units are batched into the shared job
 * checkpoint by Save, which stores the changed units, writes the checkpoint and publishes the
 * stage to the owner. Progress is reported across all stages and counts work already recorded in
 * earlier checkpoints.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

internal sealed partial class QuabenorHealthCenterService
{
    /// <summary>
    /// Holds the state of one stage at a time; BeginStage resets it, and Save does nothing until a
    /// stage has begun.
    /// </summary>
    private sealed class AnalysisJournal(QuabenorHealthCenterService owner, AnalysisJob job, IProgress<QuabenorHealthScanProgress>? progress, CancellationToken token)
    {
        private string _stage = "";
        private string _source = "";
        private Dictionary<string, VerifiedUnit> _units = [];
        private readonly HashSet<string> _visited = new(StringComparer.Ordinal);
        /// <summary>
        /// Ids whose unit records must be passed to StoreVerifiedStage on the next save; the set is
        /// cleared after each save.
        /// </summary>
        private readonly HashSet<string> _modified = new(StringComparer.Ordinal);
        private readonly Stopwatch _saveClock = Stopwatch.StartNew();
        private int _unsaved, _completed, _total;
        private List<QuabenorHealthIssue>? _stageIssues;
        private int _stageStart;
        /// <summary>
        /// Units restored from a checkpoint with the same source, so progress never drops below
        /// work already recorded.
        /// </summary>
        private int _restoredCompleted;

        public sealed class UnitScope(Action? complete, bool cached) : IDisposable
        {
            private Action? _complete = complete;
            public bool IsCached { get; } = cached;
            /// <summary>
            /// The exchange makes the completion action run at most once, even if the scope is
            /// disposed twice; cached scopes carry no action.
            /// </summary>
            public void Dispose() => Interlocked.Exchange(ref _complete, null)?.Invoke();
        }

        public bool BeginStage(string stage, string source, List<QuabenorHealthIssue> issues)
        {
            _stage = stage; _source = source; _stageIssues = issues; _stageStart = issues.Count;
            _visited.Clear(); _completed = 0; _total = 1;
            VerifiedStage? checkpoint = job.Checkpoint.Stages?.GetValueOrDefault(stage);
            // Only schema version 1 stage records are read; any other version is ignored and the
            // stage starts empty.
            if (checkpoint?.SchemaVersion != 1) checkpoint = null;
            _units = checkpoint == null ? [] : new(checkpoint.Units, StringComparer.Ordinal);
            _modified.Clear();
            // Units from a record not yet flagged External are marked modified so the next save
            // stores them.
            if (checkpoint?.External == false) _modified.UnionWith(_units.Keys);
            // For example, 120 restored units against a stage total of 100 restore a count of 100;
            // a changed source restores 0.
            _restoredCompleted = checkpoint?.Source == source ? Math.Min(checkpoint.Units.Count, job.StageTotals.GetValueOrDefault(stage, 1)) : 0;
            // A complete stage over the same source that still passes Reusable is skipped: its
            // issues are replayed and false tells the caller not to run it.
            if (checkpoint?.Complete == true && checkpoint.Source == source &&
                Reusable(checkpoint.VerifiedUtc, checkpoint.TaskId, job.Checkpoint.TaskId, job.ForceRefresh, checkpoint.Issues))
            {
                issues.AddRange(checkpoint.Issues);
                ReportGlobalProgress(job.StageTotals.GetValueOrDefault(stage, 1));
                return false;
            }
            ReportGlobalProgress(_restoredCompleted);
            return true;
        }

        public UnitScope Unit(string id, object source, List<QuabenorHealthIssue> issues, int total)
        {
            token.ThrowIfCancellationRequested(); _visited.Add(id); _total = Math.Max(1, total);
            string hash = SourceHash(source);
            if (_units.GetValueOrDefault(id) is { } prior && prior.Source == hash &&
                Reusable(prior.VerifiedUtc, prior.TaskId, job.Checkpoint.TaskId, job.ForceRefresh, prior.Issues))
            {
                issues.AddRange(prior.Issues); ReportUnit(); return new(null, true);
            }
            // Marks where this unit's issues start in the shared list, so only they are stamped
            // and stored on completion.
            int first = issues.Count;
            return new(() =>
            {
                // A cancelled unit records nothing, so it is checked again on the next run.
                if (token.IsCancellationRequested) return;
                DateTime now = DateTime.UtcNow;
                for (int i = first; i < issues.Count; i++)
                    issues[i] = issues[i] with { VerifiedUtc = now, CheckStage = _stage, CheckUnit = id };
                _units[id] = new(hash, now, job.Checkpoint.TaskId, issues.Skip(first).ToArray()); _modified.Add(id); ReportUnit();
                // Saves are batched: at most 500 finished units or about three seconds pass
                // between writes.
                if (++_unsaved >= 500 || _saveClock.Elapsed >= TimeSpan.FromSeconds(3)) Save(false);
            }, false);
        }
        private void ReportUnit()
        {
            // With 40 restored units, the first three new completions still report 40 until the
            // new count passes it.
            int stageCompleted = Math.Max(_restoredCompleted, ++_completed);
            ReportGlobalProgress(stageCompleted);
        }

        private void ReportGlobalProgress(int completed)
        {
            int grandTotal = job.StageTotals.Values.Sum();
            // For totals A=100 and B=50, with A complete and B at 20, this reports 120 of 150.
            int before = job.StageTotals.Where(p => p.Key != _stage)
                .Sum(p => job.Checkpoint.Stages?.GetValueOrDefault(p.Key) is { } c ? Math.Min(p.Value, c.Complete ? p.Value : c.CompletedCount) : 0);
            int done = before + Math.Min(job.StageTotals.GetValueOrDefault(_stage, 1), completed);
            progress?.Report(new(_stage, done, Math.Max(done, grandTotal)));
        }
        public void FinishStage()
        {
            if (_stageIssues != null)
                for (int i = _stageStart; i < _stageIssues.Count; i++)
                    _stageIssues[i] = (job.Context?.Enrich(_stageIssues[i]) ?? _stageIssues[i]) with { CheckStage = _stage, VerifiedUtc = _stageIssues[i].VerifiedUtc == default ? DateTime.UtcNow : _stageIssues[i].VerifiedUtc };
            Save(true);
            ReportGlobalProgress(job.StageTotals.GetValueOrDefault(_stage, 1));
        }
        public void Flush() { if (_unsaved > 0) Save(false); }
        private void Save(bool complete)
        {
            if (_stageIssues == null) return;
            DateTime now = DateTime.UtcNow;
            // A complete save takes every issue added since BeginStage, enriched and stamped; a
            // partial save takes only the issues of visited units that have records, with
            // duplicate ids dropped.
            var stageIssues = complete ? _stageIssues.Skip(_stageStart).Select(i => job.Context?.Enrich(i) ?? i).Select(i => i with { CheckStage = _stage, VerifiedUtc = i.VerifiedUtc == default ? now : i.VerifiedUtc }).DistinctBy(i => i.Id).ToArray()
                : _visited.Where(_units.ContainsKey).SelectMany(id => _units[id].Issues).DistinctBy(i => i.Id).ToArray();
            // Completing the stage drops unit records that were not visited in this run.
            var units = complete ? _units.Where(p => _visited.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value) : new Dictionary<string, VerifiedUnit>(_units);
            // The stage's verified time is the oldest unit's time, or now when there are no units.
            var stages = new Dictionary<string, VerifiedStage>(job.Checkpoint.Stages ?? [], StringComparer.Ordinal) { [_stage] = new(_source, units.Count == 0 ? now : units.Values.Min(u => u.VerifiedUtc), job.Checkpoint.TaskId, complete, stageIssues, units, job.StageTotals.GetValueOrDefault(_stage, 1), complete ? job.StageTotals.GetValueOrDefault(_stage, 1) : Math.Max(_completed, _restoredCompleted)) };
            int grandTotal = job.StageTotals.Values.Sum();
            // Stages missing from StageTotals count as zero here.
            int grandDone = stages.Sum(p => Math.Min(job.StageTotals.GetValueOrDefault(p.Key), p.Value.CompletedCount));
            var updated = job.Checkpoint with { Version = 2, Stages = stages, UpdatedUtc = now, ActiveStage = _stage, CompletedUnits = grandDone, TotalUnits = Math.Max(grandTotal, grandDone), CompletedStages = stages.Where(p => p.Value.Complete).Select(p => p.Key).ToArray(), Issues = stages.Values.SelectMany(s => s.Issues).DistinctBy(i => i.Id).ToArray() };
            StoreVerifiedStage(updated.Deep, _stage, stages[_stage], _modified);
            // The flag is set after StoreVerifiedStage, so the checkpoint written next marks the
            // units as stored.
            stages[_stage] = stages[_stage] with { External = true };
            WriteAnalysisCheckpoint(updated); job.Checkpoint = updated;
            // A partial save publishes the set of visited ids that have records; a complete save
            // passes null.
            owner.PublishVerifiedStage(job, _stage, stages[_stage],
                complete ? null : _visited.Where(_units.ContainsKey).ToHashSet(StringComparer.Ordinal));
            _unsaved = 0; _modified.Clear(); _saveClock.Restart();
        }
    }

    private sealed record ReconciliationCheckpoint(string Source, Dictionary<string, FileRelocationResult> Results, Dictionary<string, MediaFileFingerprint> Candidates);
    /// <summary>
    /// The job checkpoint that Save rebuilds with a with-expression; defaulted members let older
    /// records omit them.
    /// </summary>
    private sealed record AnalysisCheckpoint(int Version, string TaskId, bool Deep, DateTime CreatedUtc, string SourceFingerprint, string[] CompletedStages, QuabenorHealthIssue[] Issues, Dictionary<string, string> PlaylistLabels, Dictionary<string, VerifiedStage>? Stages = null, bool Finished = false, DateTime UpdatedUtc = default, string ActiveStage = "", int CompletedUnits = 0, int TotalUnits = 0, string SourceRevision = "", string LibrarySource = "", long AssetRevision = -1);
}
