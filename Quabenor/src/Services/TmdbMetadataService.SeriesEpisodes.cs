/*
 * Loads the episode list of one TMDB season for display and keeps the cached metadata of local
 * episode files in step with TMDB. LoadSeriesEpisodesAsync first tries to answer from cached
 * summaries of the given files. Otherwise it fetches the season detail, downloads stills for
 * episodes that have a local file, schedules persistence on the shared background scheduler and
 * projects the episodes. RepairEpisodeMetadataAsync runs SynchronizeEpisodeNamesAsync, which walks
 * each (series, season) group among the cached summaries and writes exact episode details through
 * the repository. Both paths share CacheLocalEpisodeStillsAsync, and InvalidateMetadataCache
 * follows their main repository writes so later summary reads see the new values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using FusePlayer.Models;
using Microsoft.Data.Sqlite;
using System.IO;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace FusePlayer.Services;

public sealed partial class TmdbMetadataService
{
    /// <summary>
    /// Returns the episodes of one season ordered by episode number. With local files and
    /// requireOfficialList false, a complete cached answer can skip TMDB entirely. Otherwise the
    /// TMDB season list is the source, enriched with local still paths and file paths.
    /// </summary>
    public async Task<IReadOnlyList<TmdbSeriesEpisodeMetadata>> LoadSeriesEpisodesAsync(
        int seriesId,
        int seasonNumber,
        string? language = null,
        CancellationToken cancellationToken = default,
        IReadOnlyCollection<string>? localFiles = null,
        bool requireOfficialList = false)
    {
        // Season 0 is accepted; only a non-positive series id or a negative season returns an
        // empty list, and no network call is made.
        if (seriesId <= 0 || seasonNumber < 0)
        {
            return Array.Empty<TmdbSeriesEpisodeMetadata>();
        }

        // The resolved language is used both in the TMDB query and to choose between "Épisode N"
        // and "Episode N" fallback titles.
        var resolvedLanguage = ResolveLanguage(language);
        if (!requireOfficialList && localFiles is not null && localFiles.Count > 0)
        {
            // Only summaries of this exact series and season with a non-negative episode number
            // take part, ordered so the fast-path result matches the TMDB ordering.
            var cachedMatches = LoadCachedMetadataSummariesForFiles(localFiles)
                .Values
                .Where(entry => entry.SeriesTmdbId == seriesId
                    && entry.SeasonNumber == seasonNumber
                    && entry.EpisodeNumber is >= 0)
                .OrderBy(entry => entry.EpisodeNumber)
                .ToArray();
            // Les corrections locales (doublons/absences) sont persistées avant
            // l’affichage. Si elles sont complètes et que toutes les vignettes
            // d’épisode sont résolues, le cache fait foi — sans attendre TMDB.
            if (cachedMatches.Length == localFiles.Distinct(StringComparer.OrdinalIgnoreCase).Count()
                && cachedMatches.All(entry => entry.EpisodeStillResolved))
            {
                // Reached only when there is one match per distinct file, compared
                // case-insensitively: with files "a.mkv", "A.MKV" and "b.mkv" there are two
                // distinct paths, so exactly two matches are needed. The cached title is used when
                // present; AirDate is left empty on this path.
                return cachedMatches.Select(entry => new TmdbSeriesEpisodeMetadata
                {
                    SeriesTmdbId = seriesId,
                    SeasonNumber = seasonNumber,
                    EpisodeNumber = entry.EpisodeNumber!.Value,
                    TmdbId = entry.TmdbId,
                    Name = FirstNonEmpty(
                        entry.SecondaryText,
                        resolvedLanguage.StartsWith("fr", StringComparison.OrdinalIgnoreCase)
                            ? $"Épisode {entry.EpisodeNumber}" : $"Episode {entry.EpisodeNumber}"),
                    Overview = entry.Overview,
                    AirDate = string.Empty,
                    RuntimeMinutes = entry.RuntimeMinutes,
                    StillLocalPath = entry.EpisodeStillLocalPath,
                    LocalFilePath = entry.FilePath
                }).ToArray();
            }

        }
        // Without a token nothing is fetched and the caller gets an empty list, even though local
        // files were given.
        var token = _credentials.LoadToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            return Array.Empty<TmdbSeriesEpisodeMetadata>();
        }

        // The season response may come from the response cache; the language is URL-escaped
        // because it goes into the query string.
        var detail = await GetAsync<TmdbTvSeasonDetail>(
            $"tv/{seriesId}/season/{seasonNumber}?language={Uri.EscapeDataString(resolvedLanguage)}",
            token,
            cancellationToken,
            useCache: true);
        if (detail is null)
        {
            return Array.Empty<TmdbSeriesEpisodeMetadata>();
        }

        // Les vignettes locales identifiées par TMDB sont téléchargées avant
        // la projection de la page : la saison s’affiche alors avec les captures
        // finales.
        IReadOnlyDictionary<int, string> stills = new Dictionary<int, string>();
        // These start empty so the projection below works unchanged when no local files were
        // passed.
        IReadOnlySet<int> resolvedStills = new HashSet<int>();
        IReadOnlyDictionary<int, TmdbMediaMetadata> localByEpisode = new Dictionary<int, TmdbMediaMetadata>();
        if (localFiles is not null && localFiles.Count > 0)
        {
            var local = LoadCachedMetadataSummariesForFiles(localFiles);
            // Several files can map to the same episode number; only the first of each group is
            // kept, so every episode resolves to one file and one stored still.
            localByEpisode = local.Values
                .Where(entry => entry.SeriesTmdbId == seriesId && entry.SeasonNumber == seasonNumber
                    && entry.EpisodeNumber is >= 0)
                .GroupBy(entry => entry.EpisodeNumber!.Value)
                .ToDictionary(group => group.Key, group => group.First());
            // Episode names are handed to the scheduler at Visible priority on the Sql resource,
            // and this call is awaited before the still downloads start.
            await BackgroundTaskScheduler.Shared.Schedule(
                "tmdb.episode-names",
                BackgroundWorkPriority.Visible,
                BackgroundResource.Sql,
                _ => PersistEpisodeNames(seriesId, seasonNumber, detail, localFiles),
                cancellationToken: cancellationToken);
            // Stills are fetched only for episodes that have a local file, not for the whole
            // season.
            var cachedStills = await CacheLocalEpisodeStillsAsync(
                detail,
                localByEpisode,
                token,
                cancellationToken);
            stills = cachedStills.Stills;
            resolvedStills = cachedStills.Resolved;
            // The second repository update runs only when a still was found or an episode was
            // marked resolved.
            if (stills.Count > 0 || resolvedStills.Count > 0)
            {
                // An empty name map is passed here; the names went out in the earlier
                // PersistEpisodeNames call.
                var names = new Dictionary<int, string>();
                _ = await BackgroundTaskScheduler.Shared.Schedule(
                    "tmdb.episode-stills",
                    BackgroundWorkPriority.Visible,
                    BackgroundResource.Sql,
                    _ => _repository.UpdateEpisodeNames(
                        seriesId,
                        seasonNumber,
                        names,
                        localFiles,
                        stills,
                        resolvedStills),
                    cancellationToken: cancellationToken);
                // Clears the summary cache so the next LoadCachedMetadataSummariesForFiles call
                // sees the new stills and resolved flags.
                InvalidateMetadataCache();
            }
            
        }

        var result = new List<TmdbSeriesEpisodeMetadata>();
        // A missing episode array yields an empty list; negative episode numbers are dropped and
        // the rest are sorted.
        foreach (var episode in (detail.Episodes ?? []).Where(episode => episode.EpisodeNumber >= 0).OrderBy(episode => episode.EpisodeNumber))
        {
            // The still is taken from this call's downloads first, then from the path already
            // stored for the local file, else null. A runtime of zero or less becomes null.
            result.Add(new TmdbSeriesEpisodeMetadata
            {
                SeriesTmdbId = seriesId,
                SeasonNumber = seasonNumber,
                EpisodeNumber = episode.EpisodeNumber,
                TmdbId = episode.Id,
                Name = FirstNonEmpty(episode.Name,
                    resolvedLanguage.StartsWith("fr", StringComparison.OrdinalIgnoreCase)
                        ? $"Épisode {episode.EpisodeNumber}" : $"Episode {episode.EpisodeNumber}"),
                Overview = episode.Overview ?? string.Empty,
                AirDate = episode.AirDate ?? string.Empty,
                RuntimeMinutes = episode.Runtime is > 0 ? episode.Runtime : null,
                StillLocalPath = stills.TryGetValue(episode.EpisodeNumber, out var localStill)
                    ? localStill
                    : localByEpisode.TryGetValue(episode.EpisodeNumber, out var local)
                        ? local.EpisodeStillLocalPath
                        : null,
                LocalFilePath = localByEpisode.TryGetValue(episode.EpisodeNumber, out var localFile)
                    ? localFile.FilePath
                    : null
            });
        }

        return result;
    }

    /// <summary>
    /// Runs one task per TMDB episode that has a local entry and returns the still paths found plus
    /// the set of episodes counted as resolved. An episode is resolved when TMDB has no still for
    /// it, when a valid stored still is reused or when a download succeeds. A failed download
    /// leaves it unresolved, so a later pass can try again.
    /// </summary>
    private async Task<(IReadOnlyDictionary<int, string> Stills, IReadOnlySet<int> Resolved)> CacheLocalEpisodeStillsAsync(
        TmdbTvSeasonDetail detail,
        IReadOnlyDictionary<int, TmdbMediaMetadata> localByEpisode,
        string token,
        CancellationToken cancellationToken)
    {
        // Concurrent collections are needed because the episode tasks below write to them in
        // parallel; the byte value is unused and the dictionary acts as a set.
        var stills = new ConcurrentDictionary<int, string>();
        var resolved = new ConcurrentDictionary<int, byte>();
        await Task.WhenAll((detail.Episodes ?? []).Where(episode =>
                episode.EpisodeNumber >= 0 && localByEpisode.ContainsKey(episode.EpisodeNumber))
            .Select(async episode =>
            {
                // With no still on TMDB there is nothing to fetch; the episode counts as resolved
                // without a path.
                if (string.IsNullOrWhiteSpace(episode.StillPath))
                {
                    resolved.TryAdd(episode.EpisodeNumber, 0);
                    return;
                }
                var existing = localByEpisode[episode.EpisodeNumber].EpisodeStillLocalPath;
                // A stored still is reused only when the association version is at least 1, the
                // TMDB id still matches and the file on disk reads as an image; otherwise it is
                // downloaded again.
                if (localByEpisode[episode.EpisodeNumber].EpisodeAssociationVersion >= 1
                    && localByEpisode[episode.EpisodeNumber].TmdbId == episode.Id
                    && !string.IsNullOrWhiteSpace(existing)
                    && LibraryThumbnailStore.IsImageReadable(existing))
                {
                    stills.TryAdd(episode.EpisodeNumber, existing);
                    resolved.TryAdd(episode.EpisodeNumber, 0);
                    return;
                }
                // The gate bounds how many downloads run at once; it is released in finally, so a
                // failed or cancelled download still frees its slot.
                await _episodeStillImageLoadGate.WaitAsync(cancellationToken);
                try
                {
                    // When TMDB gives no episode id, an image id is built from the numbers, for
                    // example series 1399, season 2, episode 5 gives 139900000 + 2000 + 5 =
                    // 139902005.
                    var imageId = episode.Id > 0
                        ? episode.Id
                        : localByEpisode[episode.EpisodeNumber].SeriesTmdbId!.Value * 100_000
                            + localByEpisode[episode.EpisodeNumber].SeasonNumber!.Value * 1_000
                            + episode.EpisodeNumber;
                    var local = await CacheImageAsync(
                        episode.StillPath, "episode-still", imageId, token, cancellationToken);
                    // An empty result means the download gave no file; the episode is left out of
                    // both collections.
                    if (string.IsNullOrWhiteSpace(local))
                    {
                        return;
                    }
                    stills[episode.EpisodeNumber] = local;
                    resolved.TryAdd(episode.EpisodeNumber, 0);
                }
                finally
                {
                    _episodeStillImageLoadGate.Release();
                }
            }));
        // Copies the concurrent results into plain collections once every task has finished.
        return (new Dictionary<int, string>(stills), new HashSet<int>(resolved.Keys));
    }

    /// <summary>
    /// Builds an episode-number-to-title map, skipping blank titles and keeping the first entry per
    /// number, then stores it for the given files and clears the summary cache.
    /// </summary>
    private void PersistEpisodeNames(
        int seriesId,
        int seasonNumber,
        TmdbTvSeasonDetail detail,
        IEnumerable<string> files)
    {
        var names = (detail.Episodes ?? [])
            .Where(episode => episode.EpisodeNumber >= 0 && !string.IsNullOrWhiteSpace(episode.Name))
            .GroupBy(episode => episode.EpisodeNumber)
            .ToDictionary(group => group.Key, group => group.First().Name!);
        _repository.UpdateEpisodeNames(seriesId, seasonNumber, names, files);
        InvalidateMetadataCache();
    }

    /// <summary>
    /// Unlike LoadSeriesEpisodesAsync, a missing token throws TmdbNotConfiguredException instead of
    /// returning quietly.
    /// </summary>
    public async Task RepairEpisodeMetadataAsync(
        IReadOnlyCollection<string> files,
        string? language = null,
        CancellationToken cancellationToken = default,
        IProgress<string>? progress = null)
    {
        var token = _credentials.LoadToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new TmdbNotConfiguredException();
        }

        var resolvedLanguage = ResolveLanguage(language);
        // forceRefresh is false, so seasons whose stills are all resolved are skipped.
        await SynchronizeEpisodeNamesAsync(files, resolvedLanguage, token, false, cancellationToken, progress)
            .ConfigureAwait(false);
        // Summaries are reloaded after synchronization so the collection facts step works from the
        // updated episode data.
        var entries = LoadCachedMetadataSummariesForFiles(files).Values;
        await EnsureRegularCollectionFactsAsync(entries, resolvedLanguage, token, false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false when at least one season failed with an HTTP, JSON, IO or timeout error; real
    /// cancellation propagates instead.
    /// </summary>
    private async Task<bool> SynchronizeEpisodeNamesAsync(
        IReadOnlyCollection<string> files,
        string language,
        string token,
        bool forceRefresh,
        CancellationToken cancellationToken,
        IProgress<string>? progress = null)
    {
        var completed = true;
        var entries = LoadCachedMetadataSummariesForFiles(files)
            .Values
            .Where(entry => entry.SeasonNumber is >= 0 && entry.EpisodeNumber is >= 0 && entry.SeriesTmdbId is > 0);
        // Each group is one (series, season) pair; Item1 is the series id and Item2 the season
        // number in the code below.
        var seasons = entries.GroupBy(entry => (entry.SeriesTmdbId!.Value, entry.SeasonNumber!.Value)).ToArray();
        var processedSeasons = 0;
        // Progress starts at 0 of the season count, and every season path below, whether skipped,
        // empty, written or failed, advances it by one.
        BackgroundTaskScheduler.Shared.ReportParentStage(
            "Épisodes", 0, seasons.Length, "saisons vérifiées");
        foreach (var season in seasons)
        {
            // Without forceRefresh, a season whose files all have resolved stills is not fetched
            // again.
            if (!forceRefresh && season.All(entry => entry.EpisodeStillResolved))
            {
                BackgroundTaskScheduler.Shared.ReportParentStage(
                    "Épisodes", ++processedSeasons, seasons.Length, "saisons vérifiées");
                continue;
            }

            // Cancellation is checked once per season before any network work.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var detail = await GetAsync<TmdbTvSeasonDetail>(
                    $"tv/{season.Key.Item1}/season/{season.Key.Item2}?language={Uri.EscapeDataString(language)}",
                    token,
                    cancellationToken,
                    useCache: true);
                var seasonEntries = season.ToArray();
                // Without a season response, stale episode details of these
                // files are cleared.
                if (detail is null)
                {
                    _repository.UpdateExactEpisodeDetails(
                        season.Key.Item1, season.Key.Item2,
                        new Dictionary<int, TmdbSeriesEpisodeMetadata>(),
                        seasonEntries.Select(entry => entry.FilePath),
                        new HashSet<int>());
                    BackgroundTaskScheduler.Shared.ReportParentStage(
                        "Épisodes", ++processedSeasons, seasons.Length, "saisons vérifiées");
                    continue;
                }

                // Keeps one entry per episode number, as in LoadSeriesEpisodesAsync, before the
                // still downloads.
                var localByEpisode = seasonEntries.Where(entry => entry.EpisodeNumber is >= 0)
                    .GroupBy(entry => entry.EpisodeNumber!.Value)
                    .ToDictionary(group => group.Key, group => group.First());
                var (stillPaths, resolvedStills) = await CacheLocalEpisodeStillsAsync(
                    detail,
                    localByEpisode,
                    token,
                    cancellationToken);

                // Keep episode overviews faithful; a missing translation falls
                // back to another locale.
                foreach (var episode in (detail.Episodes ?? []).Where(e => e.EpisodeNumber >= 0))
                {
                    // An episode without a valid id fails the whole season through the
                    // JsonException handler below, so none of this season's details are written.
                    if (episode.Id <= 0)
                    {
                        throw new JsonException("La réponse TMDB ne contient pas une identité d’épisode valide.");
                    }
                    // The overview is replaced in place so the projection below writes the
                    // resolved text; the fallback callback fetches the season in another locale
                    // and takes the overview of the same episode number.
                    episode.Overview = await ResolveOverviewFallbackAsync(episode.Overview, language, null,
                        async locale => (await GetAsync<TmdbTvSeasonDetail>(
                            $"tv/{season.Key.Item1}/season/{season.Key.Item2}?language={Uri.EscapeDataString(locale)}",
                            token,
                            cancellationToken,
                            useCache: true))
                            ?.Episodes?.FirstOrDefault(candidate => candidate.EpisodeNumber == episode.EpisodeNumber)
                            ?.Overview,
                        cancellationToken);
                }

                // Details are keyed by episode number, first entry per number; the still path is
                // set only for episodes whose still was downloaded or reused in this pass.
                _repository.UpdateExactEpisodeDetails(
                    season.Key.Item1,
                    season.Key.Item2,
                    (detail.Episodes ?? []).Where(episode => episode.EpisodeNumber >= 0 && episode.Id > 0)
                        .GroupBy(episode => episode.EpisodeNumber)
                        .ToDictionary(group => group.Key, group => new TmdbSeriesEpisodeMetadata
                        {
                            SeriesTmdbId = season.Key.Item1,
                            SeasonNumber = season.Key.Item2,
                            EpisodeNumber = group.Key,
                            TmdbId = group.First().Id,
                            Name = FirstNonEmpty(group.First().Name, language.StartsWith("fr", StringComparison.OrdinalIgnoreCase) ? $"Épisode {group.Key}" : $"Episode {group.Key}"),
                            Overview = group.First().Overview ?? string.Empty,
                            AirDate = group.First().AirDate ?? string.Empty,
                            RuntimeMinutes = group.First().Runtime is > 0 ? group.First().Runtime : null,
                            StillLocalPath = stillPaths.TryGetValue(group.Key, out var path) ? path : null
                        }),
                    seasonEntries.Select(entry => entry.FilePath),
                    resolvedStills);
                InvalidateMetadataCache();
                progress?.Report($"Images d’épisodes — TMDB {season.Key.Item1}, saison {season.Key.Item2}");
            }
            catch (Exception exception) when (exception is HttpRequestException or JsonException or IOException
                || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                // A TaskCanceledException is handled here only when the caller's token is not
                // cancelled; a requested cancellation leaves the loop.
                completed = false;
                progress?.Report(
                    $"Titres non disponibles — TMDB {season.Key.Item1}, " +
                    $"saison {season.Key.Item2} : {exception.Message}");
                BackgroundTaskScheduler.Shared.WarnParentOperation(
                    "Certaines données d’épisodes nécessitent une nouvelle tentative.");
            }
            // Progress moves on after both a successful write and a handled failure, so the stage
            // always reaches the season count unless cancelled.
            BackgroundTaskScheduler.Shared.ReportParentStage(
                "Épisodes", ++processedSeasons, seasons.Length, "saisons vérifiées");
        }
        // Callers can use false to know that at least one season needs another attempt.
        return completed;
    }

}
