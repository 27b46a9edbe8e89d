/*
 * Handles background upkeep for stored series-organization profiles, plus a few series playback
 * helpers. At startup it cleans orphaned detail records, reconciles tracking, and then resumes the
 * detail sync for each library's active profiles, one at a time. Tracking is debounced:
 * QueueOrganizationTracking marks libraries dirty and restarts a one-second dispatcher timer,
 * whose tick runs ReconcileOrganizationTrackingAsync. That method loads each dirty library's
 * snapshot on the SQL background lane and reconciles every matching profile. A profile that fails
 * gets a five-minute retry time, which QueueDueOrganizationTracking later turns back into a queued
 * pass. The _organizationTrackingRunning flag and the dirty set are shared, so only one reconcile
 * runs at a time and marks made while it awaits are not lost.
 */
using System.Data;
using System.IO;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow {
    /// <summary>
    /// Resumes detail work after startup. Cancellation ends it quietly, and any other exception is
    /// only traced, so a failure never surfaces to the caller.
    /// </summary>
    private async Task ResumeOrganizationDetailsAsync() {
        try {
            // The orphan cleanup is awaited first, so the detail syncs queued below start only
            // after stale detail records are gone.
            await ScheduleOrganizationWork(SeriesOrganizationDetailsStore.CleanOrphans,
                                           BackgroundResource.Disk,
                                           BackgroundWorkPriority.Maintenance,
                                           ApplicationStartup.Cancellation);
            QueueOrganizationTracking();
            // Tracking is reconciled before details resume, so profiles see the current library
            // membership; the queued timer pass may still run afterwards for any libraries left
            // dirty.
            await ReconcileOrganizationTrackingAsync();
            foreach (var library in _mediaLibraries.ToArray()) {
                if (IsStartupStopping) return;
                // A profile with no Tracking record is matched to a library by its key prefix: the
                // library key followed by a newline.
                var prefix = $"{LibraryIndexStore.GetLibraryKey(library)}\n";
                // A profile belongs to this library by NavigationId when its tracking has a
                // non-empty LibraryId, by library key when LibraryId is empty, and by key prefix
                // when it has no tracking at all.
                var activeKeys = SeriesOrganizationStore.Snapshot()
                                                        .Where(pair => pair.Value.Tracking is { } tracking
                                                                           ? tracking.LibraryId.Length > 0
                                                                             ? tracking.LibraryId == library.NavigationId
                                                                             : tracking.LibraryKey == LibraryIndexStore.GetLibraryKey(library)
                                                                           : pair.Key.StartsWith(prefix, StringComparison.Ordinal))
                                                        .Select(static pair => pair.Key)
                                                        .ToHashSet(StringComparer.Ordinal);
                // Libraries with no matching profile skip the card snapshot and path walk
                // entirely.
                if (activeKeys.Count == 0) continue;
                GetLibraryCardSnapshot(library, out var paths, out var metadata);
                var seen = new HashSet<string>(StringComparer.Ordinal);
                var inspected = 0;
                foreach (var path in paths) {
                    if (IsStartupStopping) return;
                    // The walk stops early once every active key has been handled, since later
                    // paths can only repeat keys.
                    if (seen.Count == activeKeys.Count) break;
                    // Yields to the dispatcher every 256 inspected paths, so a large library does
                    // not block the thread for the whole scan.
                    if (++inspected % 256 == 0) await System.Windows.Threading.Dispatcher.Yield();
                    var summary = metadata.GetValueOrDefault(path);
                    var key = SeriesOrganizationKey(path, summary, library);
                    // The first matching path per key is used; later paths that map to the same
                    // key, keys not owned by this library, and profiles deleted since the snapshot
                    // are all skipped.
                    if (key == null || !activeKeys.Contains(key) || SeriesOrganizationStore.Get(key) == null || !seen.Add(key)) continue;
                    // If a detail job for the key is already running it is awaited rather than
                    // duplicated, so the syncs run one after another.
                    if (_organizationDetailsJobs.TryGetValue(key, out var running)) await running.Work;
                    else {
                        // The sync may not register a job (for example if it decides there is
                        // nothing to do), which is why the lookup below is conditional.
                        QueueOrganizationDetailsSync(key, path, library, GetSeriesTmdbId(summary));
                        if (_organizationDetailsJobs.TryGetValue(key, out var scheduled)) await scheduled.Work;
                    }
                }
            }
        } catch (OperationCanceledException) {
        } catch (Exception ex) {
            UiPerformanceTrace.Event("SERIES_ORGANIZATION_DETAILS_RESUME_FAILED", ex.ToString());
        }
    }

    /// <summary>
    /// Returns the plan's options with a Tracking record listing one member per media id. Plan
    /// entries overwrite or add members, and previous members the plan does not mention are carried
    /// over unchanged.
    /// </summary>
    private static SeriesOrganizationOptions WithOrganizationTracking(
        FusePlayer.Services.SeriesOrganizationPlan plan,
        FusePlayer.Services.SeriesOrganizationSource[] sources,
        IReadOnlyDictionary<string, string> ids,
        string libraryId,
        string libraryKey,
        int seriesId,
        string[] groups,
        IEnumerable<FusePlayer.Services.SeriesOrganizationMember> previous) {

        // Keyed case-insensitively by media id, so a plan entry replaces the earlier member for
        // the same id instead of adding a second one.
        var previousById = previous
                           .ToDictionary(static item => item.MediaId, StringComparer.OrdinalIgnoreCase);
        var sourcesByPath = sources.ToDictionary(static item => item.Path, StringComparer.OrdinalIgnoreCase);

        // When the options carry a verified reference, its episodes are indexed by (season,
        // episode) so each planned slot can be mapped to its TMDB episode id.
        Dictionary<(int, int), RegularEpisode>? allocations = plan.Options.Reference == null
            ? null
            : plan.Options.Reference.Episodes
                  .ToDictionary(static item => (item.Season, item.Episode));
        foreach (var entry in plan.Entries) {
            // Entries whose path has no media id, or no source record, are left out of tracking.
            if (!ids.TryGetValue(entry.Path, out var mediaId) || !sourcesByPath.TryGetValue(entry.Path, out var source)) continue;
            // The reference allocation wins; without a reference, or with no episode at that slot,
            // the source's own TMDB episode id is kept. For example, an entry planned as S2E5
            // takes the reference episode at (2, 5) if there is one.
            var targetEpisodeId = allocations?.GetValueOrDefault((entry.Season, entry.Episode))?.TmdbId ?? source.TmdbEpisodeId;
            // The stored source has its view season and episode cleared, so the member records the
            // file's own numbering rather than a displayed override.
            previousById[mediaId] = new(mediaId,
                                        source with { ViewSeason = null, ViewEpisode = null },
                                        entry,
                                        targetEpisodeId);
        }
        return plan.Options with {
            Tracking = new(libraryId,
                libraryKey,
                seriesId,
                groups,
                previousById.Values.ToArray())
        };
    }

    /// <summary>
    /// With no library argument every library is marked dirty; otherwise only the given one is.
    /// </summary>
    private void QueueOrganizationTracking(FusePlayer.Models.MediaLibraryData? library = null) {
        // Nothing is queued while startup is stopping, when no profiles are stored, or when the
        // synchronization component is disabled in safe mode.
        if (IsStartupStopping ||
            SeriesOrganizationStore.Snapshot().Length == 0 ||
            !_safeMode.IsEnabled(SafeModeComponent.Synchronization)) return;
        foreach (var target in library == null ? _mediaLibraries.ToArray() : [library]) _organizationTrackingDirty.Add(target);
        // The timer is created once and then reused; its tick stops it first, so each queue call
        // leads to at most one reconcile.
        if (_organizationTrackingTimer == null) {
            _organizationTrackingTimer = new(System.Windows.Threading.DispatcherPriority.Background) {
                Interval = TimeSpan.FromSeconds(1)
            };
            _organizationTrackingTimer.Tick += (_, _) => {
                _organizationTrackingTimer.Stop();
                // A tick that arrives during a running reconcile is dropped; that reconcile's
                // finally block re-queues if libraries are still dirty.
                if (!_organizationTrackingRunning) ApplicationStartup.ObserveDiagnosticTask(ReconcileOrganizationTrackingAsync());
            };
        }
        // Stopping and restarting resets the one-second interval, so a burst of calls collapses
        // into a single pass one second after the last call.
        _organizationTrackingTimer.Stop();
        _organizationTrackingTimer.Start();
    }

    /// <summary>
    /// Drops retry and signature entries for profiles that no longer exist, then queues a full pass
    /// if any remaining retry time has passed.
    /// </summary>
    private void QueueDueOrganizationTracking() {
        foreach (var stale in _organizationTrackingRetry.Keys
                                                        .Where(key => SeriesOrganizationStore.Get(key) == null)
                                                        .ToArray()) {
            _organizationTrackingRetry.Remove(stale);
            _organizationTrackingSignatures.Remove(stale);
        }
        // A due retry marks every library dirty, because the retry map records only profile keys,
        // not which library each profile belongs to.
        if (_organizationTrackingRetry.Values.Any(due => due <= DateTime.UtcNow)) QueueOrganizationTracking();
    }

    private async Task ReconcileOrganizationTrackingAsync() {
        // The running flag makes this non-reentrant; a second call simply returns while a
        // reconcile is in progress.
        if (IsStartupStopping || _organizationTrackingRunning) return;
        // While an organization operation is busy, the pass is postponed through the debounce
        // timer instead of running now.
        if (_seriesOrganizationBusy) {
            QueueOrganizationTracking();
            return;
        }
        _organizationTrackingRunning = true;
        try {
            // Iterates over a copy and removes each library before processing it, so a library
            // marked dirty again during an await stays in the set for the follow-up pass.
            foreach (var library in _organizationTrackingDirty.ToArray()) {
                _organizationTrackingDirty.Remove(library);
                if (IsStartupStopping) return;
                // Libraries removed from the collection since they were marked dirty are skipped.
                if (!_mediaLibraries.Contains(library)) continue;
                var libraryKey = LibraryIndexStore.GetLibraryKey(library);
                var libraryId = library.NavigationId;
                // Uses the same ownership rule as the resume pass: LibraryId if set, then library
                // key, then key prefix.
                var profiles = SeriesOrganizationStore.Snapshot()
                                                      .Where(pair => pair.Value.Tracking is { } tracking
                                                                         ? tracking.LibraryId.Length > 0
                                                                           ? tracking.LibraryId == libraryId
                                                                           : tracking.LibraryKey == libraryKey
                                                                         : pair.Key.StartsWith(libraryKey + "\n", StringComparison.Ordinal))
                                                      .ToArray();
                if (profiles.Length == 0) continue;
                // The background lambda works on a cloned library, so it never reads the live
                // object while it may change.
                var frozen = CloneMediaLibrary(library);
                var snapshot = await ScheduleOrganizationWork(() => {
                    // A failed fast load returns null (with the null-forgiving operator), and the
                    // check below then skips the library.
                    if (!_mediaRepository.TryLoadLibraryFast(frozen, out var paths)) return null!;
                    var metadata = _mediaRepository.LoadSummariesForFiles(paths);
                    var ids = _mediaRepository.FindMediaIds(paths);
                    var groups = paths.ToDictionary(static path => path,
                                                   path => GetLibrarySeriesDisplayGroupKey(path, metadata.GetValueOrDefault(path), true, frozen),
                                                   StringComparer.OrdinalIgnoreCase);
                    return new OrganizationLibrarySnapshot(paths, ids, metadata, groups);
                }, BackgroundResource.Sql, BackgroundWorkPriority.Offscreen, ApplicationStartup.Cancellation);
                // The library is already out of the dirty set here, so a skipped snapshot is not
                // retried unless the library is marked dirty again.
                if (snapshot is null || IsStartupStopping) continue;
                foreach (var profile in profiles) {
                    try {
                        await ReconcileOrganizationProfileAsync(profile.Key, profile.Value, library, libraryKey, snapshot);
                    } catch (Exception ex) when (ex is not OperationCanceledException) {
                        // A failed profile does not stop the others; it gets a retry time five
                        // minutes out, which QueueDueOrganizationTracking acts on.
                        _organizationTrackingRetry[profile.Key] = DateTime.UtcNow.AddMinutes(5);
                        UiPerformanceTrace.Event("SERIES_ORGANIZATION_TRACKING_PROFILE_FAILED",
                                                 $"profile={SeriesOrganizationDetailsStore.KeyHash(profile.Key)} {ex}");
                    }
                }
            }
        } catch (OperationCanceledException) {
        } catch (Exception ex) {
            UiPerformanceTrace.Event("SERIES_ORGANIZATION_TRACKING_FAILED", ex.ToString());
        } finally {
            _organizationTrackingRunning = false;
            // Libraries marked dirty during this pass get another debounced pass.
            if (!IsStartupStopping && _organizationTrackingDirty.Count > 0) QueueOrganizationTracking(null);
        }
    }

    /// <summary>
    /// Deletes a profile once every tracked file is already named at its planned episode and the
    /// repository finalizes those episodes. Returns true only when the profile was actually
    /// removed.
    /// </summary>
    private async Task<bool> TryRetireAlignedOrganizationAsync(
        string key,
        SeriesOrganizationOptions owner,
        SeriesOrganizationOptions updated,
        SeriesOrganizationPlan plan,
        FusePlayer.Models.MediaLibraryData library,
        OrganizationLibrarySnapshot snapshot,
        string[] paths,
        int seriesId) {

        // Retirement is considered only when all members are present, the plan covers exactly the
        // given paths, and no paths are pending.
        if (updated.Tracking is not { } pending ||
            pending.Members.Any(static member => !member.Present) ||
            plan.Entries.Length != paths.Length ||
            plan.PendingPaths is {Length: > 0}) return false;
        // Checked before the background await, to record whether the open detail view shows this
        // profile; the cards are refreshed afterwards only if that is still the case.
        var show = ReferenceEquals(library, _selectedMediaLibrary) &&
                   _libraryDetailMediaPath is { } display &&
                   SeriesOrganizationKey(display, _libraryDetailMetadata, library) == key;
        var retired = await ScheduleOrganizationWork(() => {
            var targets = plan.Entries.ToDictionary(static item => item.Path, StringComparer.OrdinalIgnoreCase);
            // Every path must already match the season and episode numbering of its target on
            // disk; otherwise the files are not aligned yet.
            if (paths.Any(path => !targets.TryGetValue(path, out var target) ||
                                  !LocalEpisodeStructure.MatchesNumberedPath(path, target.Season, target.Episode))) return false;
            var collection = SeriesCollectionStore.Load(seriesId);
            var reference = SeriesOrganization.VerifiedReference(collection, seriesId);
            // Without a verified reference for the series there is nothing to check targets
            // against, so the profile stays.
            if (reference == null) return false;
            var allocations = reference.Episodes.ToDictionary(static item => (item.Season, item.Episode));
            var specialSeason = collection?.SpecialSeason;
            // Specials from the season-0 record are added only if that record is a complete
            // response with a remote id and comes from this same series. TryAdd keeps any (0, n)
            // slot the reference already has.
            if (specialSeason is { CompleteResponse: true, RemoteSeasonId: > 0, SourceSeriesId: var specialSourceId } &&
                specialSourceId == seriesId) {
                foreach (var special in SeriesOfficialCounts.UniqueEpisodes(specialSeason).Where(static item => item.TmdbId > 0))
                    allocations.TryAdd((0, special.Number), new(0, special.Number, special.TmdbId));
            }
            var details = SeriesOrganizationDetailsStore.Read(key, owner).ToDictionary(static item => item.Path, StringComparer.OrdinalIgnoreCase);
            var members = (owner.Tracking?.Members ?? []).ToDictionary(static item => item.MediaId, StringComparer.OrdinalIgnoreCase);
            var alignedTargets = new HashSet<int>();
            var alignment = new List<OrganizationAlignmentEpisode>(paths.Length);
            foreach (var path in paths) {
                var target = targets[path];
                // Each path needs a media id and metadata tagged with this series, its target slot
                // must be allocated, and no two paths may claim the same TMDB episode; any miss
                // aborts retirement.
                if (!snapshot.Ids.TryGetValue(path, out var mediaId) ||
                    !snapshot.Metadata.TryGetValue(path, out var metadata) ||
                    GetSeriesTmdbId(metadata) != seriesId ||
                    !allocations.TryGetValue((target.Season, target.Episode), out var targetEpisode) ||
                    !alignedTargets.Add(targetEpisode.TmdbId)) return false;
                var member = members.GetValueOrDefault(mediaId);
                // With a reference, each regular-season file must already be tracked with that
                // exact target episode id; season-0 targets are exempt from this check.
                if (owner.Reference != null && target.Season > 0 &&
                    (member is null || member.TargetEpisodeId != targetEpisode.TmdbId)) return false;
                var existing = member is null ? null : details.GetValueOrDefault(member.Source.Path);
                // Details stored under the member's original source path are reused when they
                // already name the target episode; otherwise the details stored under the current
                // path are used.
                var currentDetails = existing?.TmdbId == targetEpisode.TmdbId ? existing : details.GetValueOrDefault(path);
                alignment.Add(new(mediaId, path, SeriesOrganizationDetailsStore.SourceIdentity(metadata), seriesId, targetEpisode, currentDetails));
            }
            var ok = false;
            // The finalize and the deletion (saving null) both run inside WhileCurrent, and the
            // deletion applies only if the profile is still current, so a profile changed in the
            // meantime is not removed.
            SeriesOrganizationStore.WhileCurrent(key, owner, () => {
                if (_mediaRepository.TryFinalizeOrganizationEpisodes(alignment))
                    ok = SeriesOrganizationStore.SaveIfCurrent(key, owner, null);
            });
            return ok;
        }, BackgroundResource.Sql, BackgroundWorkPriority.Offscreen, ApplicationStartup.Cancellation);
        // If startup is stopping, a successful retirement is still reported, but the in-memory
        // cleanup below is skipped.
        if (!retired || IsStartupStopping) return retired;
        _organizationTrackingRetry.Remove(key);
        _organizationTrackingSignatures.Remove(key);
        // Cached series projections and the library's presentation cache are dropped so the next
        // view is rebuilt from the finalized episodes.
        _localSeriesProjections.Clear();
        InvalidateLibraryPresentationCache(library);
        QueueOrganizationDetailsCleanup(key);
        // The cards are refreshed only if the same library is still selected and its detail view
        // still shows this series.
        if (show && ReferenceEquals(_selectedMediaLibrary, library) &&
            GetSeriesTmdbId(_libraryDetailMetadata) == seriesId)
            RefreshOrganizedSeriesCards(seriesId);
        UiPerformanceTrace.Event("SERIES_ORGANIZATION_RETIRED_ALIGNED",
            $"series={seriesId} profile={SeriesOrganizationDetailsStore.KeyHash(key)} files={paths.Length}");
        return true;
    }

    /// <summary>
    /// Lists the playable regular episodes of a series, ordered by season, then episode, then path
    /// in natural order. Entries in custom or non-regular seasons, by either their stored season or
    /// the season read from their path, are excluded, as are files that no longer exist on disk.
    /// </summary>
    private LocalSeriesEntry[] GetRegularSeriesPlaybackEntries(int seriesId, string path,
                                                                      FusePlayer.Models.MediaLibraryData? library) {
        return GetLocalSeriesEntries(seriesId, path, library)
            .Where(item => SeriesPlaybackPolicy.IsRegular(item.SeasonNumber, item.CustomSeason) &&
                           SeriesPlaybackPolicy.IsRegular(SeriesPlaybackPolicy.Season(item.Path, item.Metadata.SeasonNumber ?? item.SeasonNumber), false) &&
                           File.Exists(item.Path))
            .OrderBy(static item => item.SeasonNumber)
            .ThenBy(static item => item.EpisodeNumber)
            .ThenBy(static item => item.Path, NaturalPathComparer.Instance)
            .ToArray();
    }

    /// <summary>
    /// A season adapted for playback, when there is one, decides the result and is never treated as
    /// custom; otherwise the season comes from the path (with metadata as fallback), together with
    /// the custom-folder check.
    /// </summary>
    private static bool IsMainSeriesPlaybackMember(string path, FusePlayer.Models.TmdbMediaMetadata? metadata,
                                                          FusePlayer.Models.MediaLibraryData library) {
        if (!IsSeriesMedia(metadata, library)) return false;
        return AdaptedPlaybackSeason(path, metadata, library) is { } adapted
            ? SeriesPlaybackPolicy.IsRegular(adapted, false)
            : SeriesPlaybackPolicy.IsRegular(SeriesPlaybackPolicy.Season(path, metadata?.SeasonNumber),
                                              IsCustomSeriesPlaybackPath(path, metadata, library));
    }

    /// <summary>
    /// Organized files are never custom. A file counts as custom only when its path carries no
    /// recognizable season and it sits in a custom local season folder of its display group.
    /// </summary>
    private static bool IsCustomSeriesPlaybackPath(string path, FusePlayer.Models.TmdbMediaMetadata? metadata,
                                                          FusePlayer.Models.MediaLibraryData library) {
        if (HasSeriesOrganization(path, metadata, library)) return false;
        return LocalEpisodeStructure.TrySeason(path, out _) is false &&
               GetCustomLocalSeasonFolder(path, library, GetLibrarySeriesDisplayGroupKey(path, metadata, true, library)) != null;
    }

    private void OpenPrimaryLibraryMedia(string path, FusePlayer.Models.MediaLibraryData? library = null, FusePlayer.Models.TmdbMediaMetadata? metadata = null) {
        // When no regular episode can be resolved for the item, a toast is shown and nothing is
        // opened.
        if (ResolveSeriesPlaybackPath(path, metadata, library) is not { } playbackPath) {
            NoRegularSeriesEpisode();
            return;
        }
        OpenOrResumeLibraryMedia(playbackPath, library);
    }

    private void NoRegularSeriesEpisode() {
        // Clears the startup playback trace flag, because no playback follows this request.
        _startupPlaybackTraceActive = false;
        ShowToast(LocalizationService.Get("Aucun épisode régulier disponible."));
    }

    /// <summary>
    /// True for a catalog series queue. Otherwise it requires a valid playlist index, an episode
    /// playback context, and a context file that matches the current playlist item.
    /// </summary>
    private bool HasSeriesAutomaticPlaybackPolicy =>
        _catalogSeriesQueue || _currentIndex >= 0 && _currentIndex < Playlist.Count &&
        _currentPlaybackContext is { IsEpisode: true } &&
        MediaLocationsMatch(_currentPlaybackContext.FilePath, Playlist[_currentIndex].Location);
}
