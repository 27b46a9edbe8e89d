/*
 * Keeps health findings current between full scans. Event handlers from the repository, the local
 * availability service and the cache profile service record which media ids, paths and people
 * changed, each tagged with a fresh invalidation value, and set a shared dirty flag. A timer
 * started by ConfigureAutomaticRefresh calls the supplied enqueue action when the flag is set or
 * when fifteen minutes have passed. RefreshKnownDetailsAsync then drains the queues in bounded
 * batches, rechecks only the affected targets against the latest deep scan, and removes a queue
 * entry only after its recheck succeeds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FusePlayer.Models;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

internal sealed partial class QuabenorHealthCenterService
{
    internal void ConfigureAutomaticRefresh(Action enqueue)
    {
        // A second call is ignored while a timer exists, so the first enqueue action stays in
        // place and the handlers are not subscribed twice.
        if (_refreshTimer is not null)
        {
            return;
        }
        _enqueueRefresh = enqueue;
        _repository.Changed += RepositoryHealthChanged;
        _repository.PersonChanged += PersonHealthChanged;
        LocalAvailabilityService.Shared.CacheFileChanged += AssetsHealthChanged;
        LocalAvailabilityService.Shared.ValidationProgress += CompletenessChanged;
        CacheProfileService.Changed += CachePolicyHealthChanged;
        // The first pulse comes 15 seconds after setup, then one every minute.
        _refreshTimer = new Timer(delegate
        {
            PulseAutomaticRefresh();
        }, null, TimeSpan.FromSeconds(15.0), TimeSpan.FromMinutes(1.0));
    }

    private void RepositoryHealthChanged(object sender, MediaRepositoryChange change)
    {
        // User state and playback progress changes are skipped, so they neither queue anything nor
        // mark the service dirty.
        if (change.Kind.StartsWith("user_state:", StringComparison.Ordinal) || change.Kind == "progress")
        {
            return;
        }
        if (change.MediaId.Length > 0)
        {
            _pendingMedia[change.MediaId] = NextInvalidation();
        }
        // Collects every path the change touches: the listed paths, the current and previous file
        // path, and both ends of each move. Empty strings are dropped.
        foreach (string item in (change.Paths ?? Array.Empty<string>()).Concat(new string[2] { change.FilePath, change.PreviousPath ?? "" })
            .Concat(from move in change.PathMoves ?? Array.Empty<(string, string)>()
                from path in new string[2] { move.Item1, move.Item2 }
                select path)
            .Where((string p) => p.Length > 0))
        {
            _pendingPaths[item] = NextInvalidation();
        }
        Volatile.Write(ref _refreshDirty, 1);
    }

    private void PersonHealthChanged(int id)
    {
        _pendingPeople[id] = NextInvalidation();
        Volatile.Write(ref _refreshDirty, 1);
    }

    private void AssetsHealthChanged(string path)
    {
        if (path.Length > 0)
        {
            // An empty path, as sent by CachePolicyHealthChanged, queues nothing but still bumps
            // the asset revision and sets the dirty flag.
            _pendingPaths[path] = NextInvalidation();
        }
        Interlocked.Increment(ref _assetRevision);
        Volatile.Write(ref _refreshDirty, 1);
    }

    private void CachePolicyHealthChanged()
    {
        AssetsHealthChanged("");
    }

    private void CompletenessChanged(LocalDataValidationView view, bool checking)
    {
        // While analysis is stopping, validation progress is not republished.
        if (Volatile.Read(in _analysisStopping) != 0)
        {
            return;
        }
        // Without a stored scan, listeners get a placeholder result with no issues, stamped with
        // the validation time.
        QuabenorHealthScanResult known = LatestScan ?? new QuabenorHealthScanResult(1, view.CheckedUtc, false, 0, Array.Empty<QuabenorHealthIssue>(), 7);
        NotifyResults(known);
    }

    private void PulseAutomaticRefresh()
    {
        // Never enqueues while analysis is stopping, running, or while any analysis task reports
        // itself operational. The next timer tick tries again.
        if (Volatile.Read(in _analysisStopping) != 0 || Volatile.Read(in _analysisExecuting) != 0 || GetAnalyses().Any((BackgroundTaskView t) => t.IsOperational))
        {
            return;
        }
        // Without pending changes a refresh runs at most every 15 minutes. For example, with the
        // flag clear and the last refresh 6 minutes ago, the tick returns here.
        if (Volatile.Read(in _refreshDirty) == 0 && DateTime.UtcNow - _lastAutomaticRefreshUtc < TimeSpan.FromMinutes(15.0))
        {
            return;
        }
        _lastAutomaticRefreshUtc = DateTime.UtcNow;
        // The flag is cleared before the enqueue call, so a change that arrives during or after
        // the call sets it again and is caught by a later pulse.
        Volatile.Write(ref _refreshDirty, 0);
        try
        {
            _enqueueRefresh?.Invoke();
        }
        catch (Exception ex)
        {
            // The failure is traced and not rethrown, so an exception does not escape the timer
            // callback.
            UiPerformanceTrace.Event("HEALTH_INCREMENTAL_REFRESH_FAILED", ex.ToString());
        }
    }

    /// <summary>
    /// Undoes everything ConfigureAutomaticRefresh set up. Because the timer field is reset to
    /// null, configuration can run again later.
    /// </summary>
    private void StopAutomaticRefresh()
    {
        _refreshTimer?.Dispose();
        _refreshTimer = null;
        _repository.Changed -= RepositoryHealthChanged;
        _repository.PersonChanged -= PersonHealthChanged;
        LocalAvailabilityService.Shared.CacheFileChanged -= AssetsHealthChanged;
        LocalAvailabilityService.Shared.ValidationProgress -= CompletenessChanged;
        CacheProfileService.Changed -= CachePolicyHealthChanged;
        _enqueueRefresh = null;
    }

    private async Task RefreshKnownDetailsAsync(IReadOnlyList<MediaLibraryData> libraries, CancellationToken token)
    {
        QuabenorHealthScanResult known = LatestScan;
        // Without any scan the queues are kept for a later run.
        if (known is null)
        {
            return;
        }
        if (!known.Deep)
        {
            // Findings from a quick scan are not rechecked piecemeal, so the pending work is
            // discarded.
            _pendingPeople.Clear();
            _pendingMedia.Clear();
            _pendingPaths.Clear();
            return;
        }
        // At most 128 paths per run. TryRemove with the pair removes an entry only if its value is
        // unchanged, so a path invalidated again meanwhile stays queued.
        var pathBatch = _pendingPaths.Take(128).ToArray();
        HashSet<string> batchedPaths = pathBatch.Select(delegate(KeyValuePair<string, long> p)
        {
            return p.Key;
        }).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in pathBatch)
        {
            _pendingPaths.TryRemove(pair);
        }
        // Media at the changed paths are queued, and so are the findings that name one of them.
        var changed = new PathScopeFilter { paths = batchedPaths, service = this };
        string[] invalidatedIdentities = await _scheduler.Schedule("health.changed-identities", BackgroundWorkPriority.Maintenance, BackgroundResource.Sql,
            changed.FindMediaIds, null, token, trackProgress: true);
        foreach (string id in invalidatedIdentities)
        {
            _pendingMedia[id] = NextInvalidation();
        }
        // The predicate delegate is created once and cached on the filter for the issue scan.
        foreach (QuabenorHealthIssue issue in known.Issues.Where(changed.cachedPredicate ??= changed.MatchesPath))
        {
            if (issue.PersonId.HasValue && issue.PersonId.GetValueOrDefault() > 0)
            {
                _pendingPeople[issue.PersonId.Value] = NextInvalidation();
            }
            else if (issue.ReferenceMediaId.Length > 0)
            {
                _pendingMedia[issue.ReferenceMediaId] = NextInvalidation();
            }
        }
        if (known.Deep)
        {
            // Up to 64 actor findings, the least recently verified first, are also queued. TryAdd
            // keeps the existing value of anything already pending.
            foreach (QuabenorHealthIssue issue in (from i in known.Issues
                where i.Rule == "actor-local-state" || IsActorIntegrityRule(i.Rule)
                orderby i.VerifiedUtc
                select i).Take(64))
            {
                if (issue.PersonId.HasValue && issue.PersonId.GetValueOrDefault() > 0)
                {
                    _pendingPeople.TryAdd(issue.PersonId.Value, NextInvalidation());
                }
                else if (issue.ReferenceMediaId.Length > 0)
                {
                    _pendingMedia.TryAdd(issue.ReferenceMediaId, NextInvalidation());
                }
            }
        }
        // Collects at most 32 distinct positive person ids from the cache duplicate findings the
        // filter selects.
        HashSet<int> duplicatePersonIds = (from i in known.Issues
            where changed.ShouldDropCacheDuplicate(i) && i.PersonId.HasValue && i.PersonId.GetValueOrDefault() > 0
            select i.PersonId.Value).Where((int value) => value > 0).Distinct().Take(32)
            .ToHashSet();
        await RefreshReportedCacheDuplicatesAsync(duplicatePersonIds, token).ConfigureAwait(continueOnCapturedContext: false);
        // Each run rechecks at most 32 people, then at most 32 media items. Any entries left over
        // wait for the next run.
        foreach (var pair in _pendingPeople.Take(32).ToArray())
        {
            int personId = pair.Key;
            token.ThrowIfCancellationRequested();
            try
            {
                await RefreshActorDiagnosticAsync(personId, libraries, token, BackgroundWorkPriority.Maintenance).ConfigureAwait(continueOnCapturedContext: false);
                // The entry is removed only after the recheck succeeds, and only if no newer
                // invalidation replaced its value.
                _pendingPeople.TryRemove(pair);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Cancellation of this run propagates. Any other failure is traced and the target
                // stays queued for a retry.
                throw;
            }
            catch (Exception ex)
            {
                UiPerformanceTrace.Event("HEALTH_TARGET_RECHECK_FAILED", $"person={personId} error={ex}");
            }
        }
        foreach (var pair in _pendingMedia.Take(32).ToArray())
        {
            string id = pair.Key;
            token.ThrowIfCancellationRequested();
            try
            {
                await RefreshMediaDiagnosticAsync(id, libraries, token, BackgroundWorkPriority.Maintenance).ConfigureAwait(continueOnCapturedContext: false);
                _pendingMedia.TryRemove(pair);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex2)
            {
                UiPerformanceTrace.Event("HEALTH_TARGET_RECHECK_FAILED", $"media={id} error={ex2}");
            }
        }
        if (!_pendingPeople.IsEmpty || !_pendingMedia.IsEmpty || !_pendingPaths.IsEmpty)
        {
            // Leftover work sets the dirty flag, so the next pulse refreshes again without waiting
            // 15 minutes.
            Volatile.Write(ref _refreshDirty, 1);
        }
    }

    private static Dictionary<string, SourceDataEvidence> PersonEvidence(HealthRepositorySnapshot data, int personId, string language, TmdbPersonMetadata profile = null)
    {
        // Passes only this person's language rows and per-field source rows to the shared
        // resolver. Missing source rows count as none.
        return MediaRepository.ResolvePersonSourceEvidence(personId, language, profile, from row in data.People
            where row.PersonId == personId
            select (row.Language, row.Payload, row.UpdatedTicks), from row in (data.PersonSources ?? Array.Empty<HealthPersonSource>())
            where row.PersonId == personId
            select (row.Field, row.Language, row.Payload));
    }

    internal static bool IsMissingFileIssue(QuabenorHealthIssue issue)
    {
        // Requires a missing-file rule, a non-empty entity id and a path whose extension is in
        // RelocationExtensions.
        return issue.Rule == "media-file-missing" && issue.EntityId.Length > 0 && QuabenorHealthCenterService.RelocationExtensions.Contains(Path.GetExtension(issue.Path));
    }

    internal static bool IsRelocationIssue(QuabenorHealthIssue issue)
    {
        string rule = issue.Rule;
        bool result;
        // Exactly four rules count as relocation issues: missing file, possible relocation,
        // incomplete relocation and old path.
        if (!(rule == "media-file-missing" || rule == "media-relocation-possible" || rule == "media-relocation-incomplete" || rule == "media-old-path"))
        {
            result = false;
        }
        else
        {
            result = true;
        }
        return result;
    }

    internal static bool IsObsoleteFileEntryIssue(QuabenorHealthIssue issue)
    {
        // Narrows relocation issues further, to an entity id, a fully qualified path and a known
        // relocation extension.
        return IsRelocationIssue(issue) && issue.EntityId.Length > 0 && Path.IsPathFullyQualified(issue.Path) && QuabenorHealthCenterService.RelocationExtensions.Contains(Path.GetExtension(issue.Path));
    }

    internal void RequestRelocationSearch(IReadOnlyList<MediaLibraryData> libraries, bool playlistsHidden)
    {
        // A relocation search is a deep analysis of the given libraries.
        RequestAnalysis(libraries, playlistsHidden, deep: true);
    }

    internal void RemoveResolvedFileIssues(IEnumerable<string> mediaIds)
    {
        // Ids are compared without regard to case, and duplicates collapse into one.
        HashSet<string> ids = mediaIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        QuabenorHealthScanResult result;
        lock (_resultGate)
        {
            // All ids share one new generation number. They are recorded in the correction map
            // even when no scan is stored yet.
            int generation = Interlocked.Increment(ref _fileRefreshGeneration);
            foreach (string id in ids)
            {
                _fileCorrections[id] = generation;
            }
            QuabenorHealthScanResult known = LoadLastScanLocked();
            if (known is null)
            {
                return;
            }
            result = known with
            {
                Issues = known.Issues.Where((QuabenorHealthIssue i) => !ids.Contains(i.EntityId)).ToArray()
            };
            result = StoreResultLocked(result, true);
        }
        // Listeners are notified after the lock is released, with the result as returned by
        // StoreResultLocked.
        ScanCompleted?.Invoke(result);
    }
}
