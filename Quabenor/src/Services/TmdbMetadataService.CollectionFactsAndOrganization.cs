/*
 * Turns TMDB series and season responses into stored per-series collection facts, refreshes those
 * facts for a set of metadata items, and syncs per-file episode details and stills for series
 * organization. CaptureRegularCollectionFactsAsync parses the request route, checks the response
 * shape and queues a disk-bound store update. EnsureRegularCollectionFactsAsync requests each
 * series, reads the stored facts back and then requests only the seasons that still need it.
 * SynchronizeOrganizationAsync reuses matching stored rows, fetches one season per series/season
 * group, rebuilds rows, caches stills and saves after each step through a local helper. TMDB-side
 * failures are logged and skipped, while other failures propagate.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using FusePlayer.Models;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

public sealed partial class TmdbMetadataService
{
    /// <summary>
    /// Acts only on "tv/{id}" and "tv/{id}/season/{n}" routes with a positive series id; anything
    /// else returns without touching the store.
    /// </summary>
    private static async Task CaptureRegularCollectionFactsAsync<T>(string route, T result, CancellationToken cancellationToken, BackgroundWorkPriority? priority = null)
    {
        // Query string and outer slashes are dropped first, so "/tv/123/season/2?language=en"
        // becomes ["tv","123","season","2"].
        string[] parts = route.Split('?', StringSplitOptions.None)[0].Trim('/').Split('/', StringSplitOptions.None);
        if (parts.Length < 2 || parts[0] != "tv" || !int.TryParse(parts[1], out int seriesId) || seriesId <= 0) return;
        // A partial season payload throws before any update is built, so the stored season
        // structure stays as it was; this check runs even when the season number itself fails to
        // parse.
        if (parts.Length == 4 && parts[2] == "season" && result is TmdbTvSeasonDetail detail &&
            (!detail.EpisodesProvided || detail.Id <= 0 ||
             detail.Episodes.Any(item => item is null)))
        {
            throw new JsonException("MetadataParseFailure: partial TMDB season response; previous structure retained.");
        }
        // The change is held as a delegate so it runs against the loaded facts inside the
        // scheduled disk work rather than on the caller's thread.
        Action<SeriesCollectionFacts>? update = null;
        if (parts.Length == 2 && result is TmdbTvDetail tv)
        {
            if (tv.Id != seriesId) throw new JsonException("TMDB series response identity mismatch.");
            // Rejects a missing or malformed season list, negative counts, a positive season count
            // with no numbered season, and a positive episode count with no numbered season that
            // has episodes.
            if (!tv.SeasonsProvided || tv.Seasons.Any(item => item is null || item.SeasonNumber < 0 || item.EpisodeCount < 0) ||
                tv.NumberOfSeasons is < 0 || tv.NumberOfSeasons > 0 && !tv.Seasons.Any(item => item.SeasonNumber > 0) ||
                tv.NumberOfEpisodes is < 0 || tv.NumberOfEpisodes > 0 && !tv.Seasons.Any(item => item.SeasonNumber > 0 && item.EpisodeCount > 0))
            {
                throw new JsonException("MetadataParseFailure: incomplete TMDB TV detail; previous structure retained.");
            }
            // reported keeps every season, including season 0, with negative episode counts
            // clamped to 0; definitions keeps only numbered seasons, one per number, and the first
            // occurrence wins.
            var reported = tv.Seasons.Select(item => new CollectionSeasonDefinition(item.SeasonNumber, Math.Max(0, item.EpisodeCount), item.AirDate)).ToList();
            var definitions = reported.Where(item => item.Number > 0).DistinctBy(item => item.Number).ToList();
            update = facts =>
            {
                // The source comparison must run before ApplySeriesIdentity overwrites the stored
                // ETag and snapshots. Clearing Seasons afterwards drops season facts observed
                // under the old source.
                bool sourceChanged = !string.Equals(facts.SourceETag, tv.ETag, StringComparison.Ordinal) ||
                    !facts.SourceSnapshotMatches(tv.CollectionFactSnapshots, tv.ReleaseCertifications);
                facts.ApplySeriesIdentity(tv.Id, tv.Name, tv.OriginalName, tv.Status, tv.AirDate, tv.StillPath,
                    tv.NumberOfSeasons, tv.NumberOfEpisodes, tv.ETag, definitions, reported, tv.HasContentRating,
                    tv.CollectionFactSnapshots, tv.ReleaseCertifications);
                if (sourceChanged) facts.Seasons.Clear();
            };
        }
        else if (parts.Length == 4 && parts[2] == "season" && int.TryParse(parts[3], out int number) && number >= 0 &&
                 result is TmdbTvSeasonDetail season && season.Id > 0 && season.EpisodesProvided)
        {
            // Episodes with negative numbers are dropped, while episode 0 is kept.
            var episodes = season.Episodes.Where(item => item.EpisodeNumber >= 0)
                .Select(item => new CollectionEpisode(item.EpisodeNumber, item.AirDate, item.Id)).ToList();
            update = facts => facts.ApplySeason(number, season.Name, season.AirDate, season.PosterPath, episodes, season.Id, season.ETag, season.EpisodeFactSnapshots);
        }
        // A mismatched route and result type pair, or an invalid season response on a season
        // route, leaves update null and writes nothing.
        if (update is null) return;
        await BackgroundTaskScheduler.Shared.Schedule(
            "collection.source-facts",
            priority ?? BackgroundTaskScheduler.CurrentPriority,
            BackgroundResource.Disk,
            _ => { SeriesCollectionStore.Update(seriesId, update); },
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// For each series, requests the series detail, then loads stored facts to decide which
    /// numbered seasons to request. Failures are logged per season or per series, and the loop
    /// moves on.
    /// </summary>
    private async Task EnsureRegularCollectionFactsAsync(IEnumerable<TmdbMediaMetadata> metadata, string language, string token, bool forceRefresh, CancellationToken cancellationToken)
    {
        // An item with a positive SeriesTmdbId contributes that id; otherwise a "tv" item
        // contributes its TmdbId. For example, an episode with series id 42 gives 42, a tv item
        // with TmdbId 7 gives 7, and other items give 0, which is filtered out.
        int[] ids = metadata.Select(item => item.SeriesTmdbId is > 0 ? item.SeriesTmdbId!.Value : item.MediaType == "tv" ? item.TmdbId : 0)
            .Where(id => id > 0).Distinct().ToArray();
        foreach (int id in ids)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The response is discarded here; the series request comes first so that the facts
                // read next reflect it.
                await GetAsync<TmdbTvDetail>($"tv/{id}?language={Uri.EscapeDataString(language)}", token, cancellationToken).ConfigureAwait(false);
                SeriesCollectionFacts? facts = await ReadCollectionFactsAsync(id, cancellationToken).ConfigureAwait(false);
                if (facts is null) continue;
                DateOnly today = DateOnly.FromDateTime(DateTime.Today);
                // The highest defined season number, or 0 when there are none; only this season
                // may be kept through the five-minute freshness window.
                int lastSeason = facts.Definitions.Select(item => item.Number).DefaultIfEmpty(0).Max();
                foreach (CollectionSeasonDefinition definition in facts.Definitions.Where(item => item.Number > 0))
                {
                    // Recomputed for every season because each season request can change the
                    // stored facts.
                    bool sourceMismatch = SeriesOfficialCounts.Calculate(facts, id).SourceMismatch;
                    // Seasons whose parsed air date is after today are skipped unless the counts
                    // disagree with the source.
                    if (!sourceMismatch && SeriesCollectionCompleteness.TryAirDate(definition.AirDate, out DateOnly airDate) && airDate > today) continue;
                    // Skips the request when the stored season has episodes, all with positive
                    // ids, came from a complete response for this series, and has as many distinct
                    // episode numbers as the definition's count. A refresh must also not be
                    // forced, and either the season is not the last one with every episode dated
                    // before today, or it was observed within five minutes. Example: a definition
                    // of 10 episodes with 9 stored numbers is always requested again.
                    if (facts.Seasons.TryGetValue(definition.Number, out CollectionSeasonFacts? observed) && observed.Episodes.Count > 0 &&
                        observed.Episodes.All(item => item.TmdbId > 0) && observed.CompleteResponse && observed.SourceSeriesId == id && !sourceMismatch &&
                        observed.Episodes.Select(item => item.Number).Distinct().Count() == definition.EpisodeCount && !forceRefresh &&
                        ((definition.Number != lastSeason && !observed.Episodes.Any(item => !SeriesCollectionCompleteness.TryAirDate(item.AirDate, out DateOnly episodeDate) || episodeDate >= today)) ||
                        DateTime.UtcNow - observed.ObservedUtc <= TimeSpan.FromMinutes(5)))
                    {
                        continue;
                    }
                    try
                    {
                        await GetAsync<TmdbTvSeasonDetail>($"tv/{id}/season/{definition.Number.ToString(CultureInfo.InvariantCulture)}?language={Uri.EscapeDataString(language)}", token, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception error) when (IsCollectionSourceError(error, cancellationToken))
                    {
                        BackgroundSchedulerTrace.Event("COLLECTION_SOURCE_UNKNOWN", $"series={id} season={definition.Number} {error}");
                    }
                }
            }
            catch (Exception error) when (IsCollectionSourceError(error, cancellationToken))
            {
                BackgroundSchedulerTrace.Event("COLLECTION_SOURCE_UNKNOWN", $"series={id} {error}");
            }
        }
    }

    /// <summary>
    /// Loads stored facts on the disk scheduler; the priority defaults to the current one.
    /// </summary>
    private static Task<SeriesCollectionFacts?> ReadCollectionFactsAsync(int id, CancellationToken cancellationToken,
        BackgroundWorkPriority? priority = null)
    {
        return BackgroundTaskScheduler.Shared.Schedule("collection.read-facts",
            priority ?? BackgroundTaskScheduler.CurrentPriority, BackgroundResource.Disk,
            _ => SeriesCollectionStore.Load(id), cancellationToken: cancellationToken);
    }

    /// <summary>
    /// A requested cancellation makes this return false, so the exception propagates.
    /// TaskCanceledException counts as a source error only when this token did not cause it, as
    /// with an HttpClient timeout.
    /// </summary>
    private static bool IsCollectionSourceError(Exception error, CancellationToken cancellationToken)
    {
        // TMDB 429/5xx/network/stream truncation is an unknown source fact, while
        // unrelated persistence failures should remain observable instead of being
        // rewritten as retryable TMDB work.
        return !cancellationToken.IsCancellationRequested &&
            error is HttpRequestException or IOException or JsonException or UnauthorizedAccessException or TaskCanceledException;
    }

    internal static string OrganizationLanguage(string language) => ResolveLanguage(language);

    /// <summary>
    /// Returns false when there is no token, no targets, or the owner stops being active. Otherwise
    /// it returns whether every target ended with a resolved row, whatever the persist calls
    /// returned.
    /// </summary>
    internal async Task<bool> SynchronizeOrganizationAsync(string key, SeriesOrganizationOptions owner,
        OrganizationSyncTarget[] targets, string language, Action? changed, CancellationToken cancellation)
    {
        string? token = _credentials.LoadToken();
        if (string.IsNullOrWhiteSpace(token) || targets.Length == 0) return false;
        string resolved = ResolveLanguage(language);
        using IDisposable responseScope = BeginTargetedSynchronizationScope();
        var existing = SeriesOrganizationDetailsStore.Read(key, owner).ToDictionary(item => item.Path, StringComparer.OrdinalIgnoreCase);
        // A stored row is reused only when its source identity, series, season and episode all
        // match the target, and, when an expected episode id is given, its TMDB id matches too.
        var rows = targets.Where(target => existing.TryGetValue(target.Path, out var current) &&
                StringComparer.OrdinalIgnoreCase.Equals(current.SourceIdentity, target.SourceIdentity) &&
                current.SeriesId == target.SeriesId && current.Season == target.Season && current.Episode == target.Episode &&
                (target.ExpectedEpisodeId <= 0 || current.TmdbId == target.ExpectedEpisodeId)).ToDictionary(target => target.Path, target =>
                OrganizationEpisodeDetails.Normalize(existing[target.Path]), StringComparer.OrdinalIgnoreCase);
        string prefix = SeriesOrganizationDetailsStore.ImagePrefix(key, owner);
        bool complete = true;
        // With compatible history, merges the current rows over the stored ones. Otherwise it
        // allows a single atomic write, and only for a full, fully resolved set.
        async Task<bool> PersistAsync(bool storeComplete)
        {
            if (!SeriesOrganizationDetailsStore.IsOwnerActive(owner)) return false;
            if (SeriesOrganizationDetailsStore.HasCompatibleHistory(key, owner, out string detailFingerprint))
            {
                return await SeriesOrganizationDetailsStore.MutateAsync(key, owner, items =>
                {
                    // Stored rows for paths not in this sync are kept, while the current rows
                    // replace stored rows with the same path, ignoring case.
                    var update = items.ToDictionary(item => item.Path, StringComparer.OrdinalIgnoreCase);
                    foreach (var (path, row) in rows) update[path] = OrganizationEpisodeDetails.Normalize(row);
                    return update.Values.OrderBy(item => item.Path, StringComparer.OrdinalIgnoreCase).ToArray();
                }, changed, cancellation, detailFingerprint: detailFingerprint,
                    immutableCompleteness: storeComplete).ConfigureAwait(false);
            }
            var atomicRows = rows.Values.Select(OrganizationEpisodeDetails.Normalize).OrderBy(item => item.Path, StringComparer.OrdinalIgnoreCase).ToArray();
            // The atomic path refuses partial data: it needs the final flag, a row for every
            // target and every still resolved.
            if (atomicRows.Length == 0 || !storeComplete || atomicRows.Length != targets.Length ||
                atomicRows.Any(item => !item.StillResolved)) return false;
            return await SeriesOrganizationDetailsStore.WriteAtomicAsync(
                OrganizationDetailsAtomicHistory.TmdbSeasonWindow, key, owner, atomicRows,
                atomicRows.Length, changed, cancellation).ConfigureAwait(false);
        }
        // Targets sharing a series and season need only one season request.
        foreach (IGrouping<(int SeriesId, int Season), OrganizationSyncTarget> group in targets.GroupBy(item => (item.SeriesId, item.Season)))
        {
            cancellation.ThrowIfCancellationRequested();
            if (!SeriesOrganizationDetailsStore.IsOwnerActive(owner)) return false;
            TmdbTvSeasonDetail? detail = await GetAsync<TmdbTvSeasonDetail>(
                $"tv/{group.Key.SeriesId}/season/{group.Key.Season}?language={Uri.EscapeDataString(resolved)}",
                token, cancellation, captureFacts: true, priority: BackgroundWorkPriority.Offscreen).ConfigureAwait(false);
            // A missing season response leaves any reused rows for this group in place but marks
            // the run incomplete.
            if (detail is null) { complete = false; continue; }
            // Grouping by episode number exposes duplicate numbers, which the check below rejects.
            var remote = detail.Episodes.GroupBy(item => item.EpisodeNumber).ToDictionary(set => set.Key, set => set.ToArray());
            foreach (OrganizationSyncTarget target in group)
            {
                // A target is rejected when its episode is missing or duplicated, has no positive
                // id, or differs from the expected id. Its row is removed so stale details are not
                // saved.
                if (!remote.TryGetValue(target.Episode, out TmdbSeasonEpisode[]? values) || values.Length != 1 || values[0].Id <= 0 ||
                    (target.ExpectedEpisodeId > 0 && values[0].Id != target.ExpectedEpisodeId))
                {
                    complete = false;
                    rows.Remove(target.Path);
                    UiPerformanceTrace.Event("SERIES_ORGANIZATION_DETAILS_IDENTITY_REJECTED",
                        $"series={target.SeriesId} season={target.Season} episode={target.Episode} expected_id={target.ExpectedEpisodeId} path={target.Path}");
                    continue;
                }
                TmdbSeasonEpisode remoteEpisode = values[0];
                rows.TryGetValue(target.Path, out OrganizationEpisodeDetails? current);
                // The cached still path carries over only when the TMDB episode id is unchanged.
                // An episode with no remote still counts as resolved because nothing needs
                // downloading.
                rows[target.Path] = new OrganizationEpisodeDetails(
                    target.Path, target.SourceIdentity, target.SeriesId, target.Season, target.Episode, remoteEpisode.Id,
                    remoteEpisode.Name ?? string.Empty, remoteEpisode.Overview ?? string.Empty, remoteEpisode.AirDate ?? string.Empty,
                    remoteEpisode.Runtime is > 0 ? remoteEpisode.Runtime : null,
                    current?.TmdbId == remoteEpisode.Id ? current.StillLocalPath : null,
                    string.IsNullOrWhiteSpace(remoteEpisode.StillPath));
            }
            // Saves the text details before any still downloads, so they survive a later failure
            // or cancellation.
            await PersistAsync(false).ConfigureAwait(false);
            foreach (OrganizationSyncTarget target in group)
            {
                cancellation.ThrowIfCancellationRequested();
                if (!SeriesOrganizationDetailsStore.IsOwnerActive(owner)) return false;
                // Any remaining row for a target in this group passed the identity check above, so
                // the lookup of remote[target.Episode][0] below always finds an entry. An
                // unresolved row also implies a non-blank StillPath.
                if (!rows.TryGetValue(target.Path, out OrganizationEpisodeDetails? row) || row.StillResolved) continue;
                TmdbSeasonEpisode remoteEpisode = remote[target.Episode][0];
                // The first 16 hex characters of the SHA-256 of the still path give a stable file
                // name per path.
                string token2 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(remoteEpisode.StillPath!)))[..16];
                string? still = await CacheImageAsync(remoteEpisode.StillPath, prefix + token2 + "-episode",
                    remoteEpisode.Id, token, cancellation, true).ConfigureAwait(false);
                // A failed download leaves the row unresolved, so a later run tries again.
                rows[target.Path] = row with { StillLocalPath = still, StillResolved = still is not null };
                if (still is null) complete = false;
            }
            await PersistAsync(false).ConfigureAwait(false);
        }
        // Completion also requires a row for every target, with every still resolved.
        complete &= rows.Count == targets.Length && rows.Values.All(item => item.StillResolved);
        await PersistAsync(complete).ConfigureAwait(false);
        UiPerformanceTrace.Event("SERIES_ORGANIZATION_DETAILS_SYNC_COMPLETED",
            $"profile={SeriesOrganizationDetailsStore.KeyHash(key)} files={targets.Length} resolved={rows.Count} complete={complete}");
        return complete;
    }
    /// <summary>
    /// Shared client; requests give up after 20 seconds.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };
    private static readonly TimeSpan InteractiveFinalSQueryDeadline =
        TimeSpan.FromSeconds(4);

    /// <summary>
    /// Ready only when the file is readable as an image and also passes the local availability
    /// image check.
    /// </summary>
    internal static bool ArtworkFileReady(string path)
        => LibraryThumbnailStore.IsImageReadable(path) && LocalAvailabilityService.Shared.ImageValid(path);

    /// <summary>
    /// Accepts the top candidate only when it is an exact match with a matching year and leads the
    /// runner-up by at least 18 points. For example, scores of 90 and 72 pass, while 90 and 73
    /// fail.
    /// </summary>
    private static bool Match(RankedMovie[] ranked)
    {
        return ranked.Length > 0 &&
               ranked[0].Evidence.Exact &&
               ranked[0].Evidence.YearMatches &&
               (ranked.Length == 1 || ranked[0].Evidence.Score - ranked[1].Evidence.Score >= 18);
    }

    private sealed record ArtworkListSnapshot(int Version, DateTime FetchedUtc, TmdbArtworkOption[] Options);

    /// <summary>
    /// Runs the supplied release action on Dispose, so a using block ends the scope even when an
    /// exception is thrown.
    /// </summary>
    private sealed class TargetedResponseScope : IDisposable
    {
        private Action release;

        public TargetedResponseScope(Action release)
        {
            this.release = release;
        }

        public void Dispose()
        {
            release.Invoke();
        }
    }

    private sealed partial record ParsedFileName(string Query, int? Year, int? Season, int? Episode);
}
