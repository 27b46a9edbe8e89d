/*
 * Nested helper classes of the TMDB metadata service, each holding captured state and the small
 * methods that act on it. The movie association search loads candidate details under an optional
 * time cap and caches typed responses in the owner's shared dictionary. The series write classes
 * produce facts updates; their Apply methods fit the Action<SeriesCollectionFacts> that
 * SeriesStructureWrite.Commit hands to SeriesCollectionStore.Update, which is followed by a reload
 * and a count check. The other classes hold predicates, a scheduled organization-details save,
 * artwork phase tracing, known-for projection and overview lookups in a fallback language.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FusePlayer.Services;

public sealed partial class TmdbMetadataService
{
    private sealed partial class MovieAssociationSearch
    {
        /// <summary>
        /// Fills the candidate's detail, canonical runtime, title variants and collection name from
        /// one canonical lookup. A partial failure records an Unavailable runtime instead, and any
        /// other exception propagates to the caller.
        /// </summary>
        internal async Task LoadCandidateDetailAsync(MovieCandidate candidate)
        {
            var candidateId = candidate.Result.Id;
            // The endpoint text is used only to label a partial failure; the request itself goes
            // through GetCanonicalAssociationMovieAsync.
            string endpoint = $"movie/{candidateId}?language={EnglishLanguage}";
            try
            {
                // The linked source keeps the outer search cancellation in force and lets the
                // 8-second cap apply to this detail call alone; `using` disposes it when the
                // method returns.
                using var detailCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
                if (interactive)
                {
                    // Runtime/genres/image fields only — never the documented
                    // link-priority cancellation wait or network work.
                    detailCancellation.CancelAfter(TimeSpan.FromSeconds(8));
                }

                // WaitAsync on the same token makes the await return once cancellation fires, even
                // if the inner call is slow to observe it.
                var (detail, tmdbRuntime) = await owner.GetCanonicalAssociationMovieAsync(
                    candidateId,
                    credentials,
                    priority,
                    detailCancellation.Token,
                    progress).WaitAsync(detailCancellation.Token).ConfigureAwait(false);
                candidate.Detail = detail;
                candidate.TmdbRuntime = tmdbRuntime;
                // Titles are appended in this order: title, original title, every alternative
                // title, then French and English translation titles. Missing lists add nothing,
                // but a translation without Data adds a null entry.
                candidate.Titles.AddRange([detail.Title, detail.OriginalTitle]);
                candidate.Titles.AddRange((detail.AlternativeTitles?.Titles ?? []).Select(entry => entry.Title));
                candidate.Titles.AddRange((detail.Translations?.Translations ?? [])
                    .Where(entry => entry.Language is "fr" or "en").Select(entry => entry.Data?.Title));
                // A collection counts only with a positive id, so an id of 0 or a missing
                // collection leaves Collection null.
                candidate.Collection = detail.BelongsToCollection?.Id is > 0
                    ? detail.BelongsToCollection.Name : null;
            }
            catch (Exception ex) when (IsPartialFailure(ex))
            {
                // A resolved identity without canonical runtime is a terminal
                // per-item source answer. It remains eligible for local inference
                // and must not restart the association chain or occupy the
                // shared metadata host again.
                candidate.TmdbRuntime =
                    new FusePlayer.Models.TmdbMovieRuntime(
                        candidate.Result.Id,
                        default,
                        FusePlayer.Models.TmdbMovieRuntimeSource.Unavailable);
                // Detail and Titles are not set on this path when the canonical call throws, so
                // they keep whatever they held before.
                MarkPartial(endpoint, ex);
            }
        }

        /// <summary>
        /// Returns a cached response of type T from the owner's shared dictionary, or fetches one
        /// and keeps it for 10 minutes.
        /// </summary>
        internal async Task<T> GetCachedAsync<T>(string route, CancellationToken requestToken) where T : class
        {
            // A token that cannot be cancelled, such as default, is replaced by the search token
            // so the search's own cancellation still applies.
            if (!requestToken.CanBeCanceled)
            {
                requestToken = token;
            }

            requestToken.ThrowIfCancellationRequested();
            // Including the type name keeps one route fetched as two different types from
            // colliding on the cast below, e.g.
            // "TmdbMovieDetail:<credentialKey>:movie/603?language=...".
            var cacheKey = $"{typeof(T).Name}:{credentialKey}:{route}";
            // Expired entries are not removed here; the next fetch for the same key overwrites
            // them.
            if (owner._movieAssociationResponses.TryGetValue(cacheKey, out var cached) && cached.Item1 > DateTimeOffset.UtcNow)
            {
                return (T)cached.Item2;
            }

            var response = await owner.GetAsync<T>(route, credentials, requestToken, false, priority, progress)
                .ConfigureAwait(false);
            // The whole dictionary is dropped when full. At 191 entries an insert makes 192, and
            // the next insert clears the dictionary and leaves 1, so the count never passes 192
            // from this method.
            if (owner._movieAssociationResponses.Count >= 192)
            {
                owner._movieAssociationResponses.Clear();
            }

            // The expiry is stamped after the response arrives, so the 10 minutes count from
            // completion, not from the request.
            owner._movieAssociationResponses[cacheKey] = (DateTimeOffset.UtcNow.AddMinutes(10), response);
            return response;
        }
    }

    /// <summary>
    /// Collection membership test. A candidate whose detail has not loaded compares a null id and
    /// never matches.
    /// </summary>
    private sealed class CollectionMembership
    {
        public int id;

        internal bool IsInCollection(MovieCandidate candidate)
        {
            return candidate.Detail?.BelongsToCollection?.Id == id;
        }
    }

    /// <summary>
    /// A part matches when either its display name (Title, else Name) or its original name
    /// (OriginalTitle, else OriginalName) normalizes through Key to the expected base.
    /// </summary>
    private sealed class CollectionTitleMatch
    {
        public string expectedBase = null!;

        internal bool Matches(TmdbMediaListEntry part)
        {
            return MovieAssociationMatchingService.Key(part.Title ?? part.Name) == expectedBase
                   || MovieAssociationMatchingService.Key(part.OriginalTitle ?? part.OriginalName) == expectedBase;
        }
    }

    /// <summary>
    /// Identifies one collection part by id and reads the stored saga facts for that id; the token
    /// is not passed on to the store.
    /// </summary>
    private sealed class CollectionPartQuery
    {
        public int id;

        internal bool IsPart(TmdbMediaListEntry part)
        {
            return part.Id == id;
        }

        internal MovieSagaFacts? ReadFacts(CancellationToken ct)
        {
            return MovieSagaFactsStore.Read(id);
        }
    }

    private sealed class SagaFactsWrite
    {
        public MovieSagaFacts facts = null!;

        /// <summary>
        /// The token is accepted but not used; the store save runs to completion.
        /// </summary>
        internal void Save(CancellationToken ct)
        {
            MovieSagaFactsStore.Save(facts);
        }
    }

    private sealed class SeriesStructureWrite<T>
    {
        public TmdbTvDetail tv = null!;
        public BackgroundWorkPriority? priority;
        public int seriesId;
        public Action<SeriesCollectionFacts> update = null!;

        /// <summary>
        /// A false result from Update becomes an IOException, so callers stop before the count
        /// check. After a successful update the facts are reloaded from the store, and a source
        /// mismatch in the official counts is traced, not thrown.
        /// </summary>
        internal void Commit(CancellationToken ct)
        {
            if (!SeriesCollectionStore.Update(seriesId, update)) throw new IOException($"Series structure checkpoint failed: {seriesId}; previous file retained.");
            var summary = SeriesOfficialCounts.Calculate(SeriesCollectionStore.Load(seriesId), seriesId);
            if (summary.SourceMismatch) BackgroundSchedulerTrace.Event("MetadataEpisodeCountMismatch", summary.Details);
        }
    }

    private sealed class SeriesDefinitionsWrite<T>
    {
        public List<CollectionSeasonDefinition> definitions = null!;
        public List<CollectionSeasonDefinition> reported = null!;
        public SeriesStructureWrite<T> write = null!;

        internal void Apply(SeriesCollectionFacts facts)
        {
            // Exact one-season replacement preserves every other observed season while
            // removing stale facts for a deleted, duplicate, or renumbered source.
            foreach (var number in facts.Seasons.Keys.Where(number => !definitions.Any(item => item.Number == number) || facts.Definitions.FirstOrDefault(item => item.Number == number) != definitions.FirstOrDefault(item => item.Number == number)).ToArray()) facts.Seasons.Remove(number);
            // The reported season and episode counts come straight from the TV detail, independent
            // of how many definitions were built.
            facts.Definitions = definitions; facts.ReportedSeasons = reported; facts.ReportedSeasonCount = write.tv.NumberOfSeasons; facts.ReportedEpisodeCount = write.tv.NumberOfEpisodes;
            facts.DefinitionObservedUtc = DateTime.UtcNow; facts.DefinitionsComplete = true; facts.DefinitionSource = "TMDBSeriesDetail";
            // Library/worker retries cannot clear the authoritative source-replacement
            // reason. Only an explicit manual adapter action resets that guard.
            if (write.priority == null)
            {
                // The failure counter, reason and retry time are cleared together, so no partial
                // reset remains.
                facts.StructureRefreshFailures = 0; facts.StructureRefreshReason = null;
                facts.NextStructureRetryUtc = default;
            }
        }
    }

    /// <summary>
    /// Carries one season's number and detail, plus an optional known-episodes predicate that
    /// SeasonEpisodesWrite fills in on first use.
    /// </summary>
    private sealed class SeasonDetailWrite<T>
    {
        public int number;
        public TmdbTvSeasonDetail detail = null!;
        public SeriesStructureWrite<T> write = null!;
        public Func<CollectionSeasonDefinition, bool>? hasKnownEpisodes;
    }

    private sealed class SeasonEpisodesWrite<T>
    {
        public List<CollectionEpisode> episodes = null!;
        public SeasonDetailWrite<T> season = null!;

        internal void Apply(SeriesCollectionFacts facts)
        {
            // This check runs before any change, so a rejected write leaves facts untouched. `??=`
            // stores the default predicate on the season for reuse, but a caller-supplied
            // predicate takes its place. Example: season 3 defined with 10 episodes and a detail
            // returning none throws, and Seasons[3] stays as it was.
            if (episodes.Count == 0 && facts.Definitions.Any(season.hasKnownEpisodes ??= item => item.Number == season.number && item.EpisodeCount > 0)) throw new JsonException("MetadataParseFailure: empty season detail contradicts known episodes; previous structure retained.");
            // Per-season prefetch may complete before the semantic definitions write.
            // We therefore key facts only by TMDB season number here, never by the
            // current positional Seasons N array, and reject a contradictory empty
            // detail so it cannot erase existing complete episode evidence.
            var seasonFacts = new CollectionSeasonFacts { ObservedUtc = DateTime.UtcNow, Episodes = episodes, SourceSeriesId = season.write.seriesId, RemoteSeasonId = season.detail.Id, CompleteResponse = true };
            // Season 0 is stored as the special season and never enters the numbered Seasons
            // dictionary.
            if (season.number == 0) facts.SpecialSeason = seasonFacts; else facts.Seasons[season.number] = seasonFacts;
        }
    }

    private sealed class OrganizationDetailsSave
    {
        public Dictionary<string, OrganizationEpisodeDetails> existing = null!;
        public string key = null!;
        public SeriesOrganizationOptions owner = null!;
        public CancellationToken cancellation;
        public string? resolved;
        public Dictionary<string, OrganizationEpisodeDetails> rows = null!;
        public Action changed = null!;

        /// <summary>
        /// True only when a row exists for the path and its identity, series, season and episode
        /// all equal the target's.
        /// </summary>
        internal bool IsUnchanged(OrganizationSyncTarget target)
        {
            return existing.TryGetValue(target.Path, out var item) &&
                   item.SourceIdentity == target.SourceIdentity &&
                   item.SeriesId == target.SeriesId &&
                   item.Season == target.Season && item.Episode == target.Episode;
        }

        internal OrganizationEpisodeDetails GetExisting(OrganizationSyncTarget target)
        {
            // The indexer throws when the path is absent, so call this only after IsUnchanged has
            // returned true.
            return existing[target.Path];
        }

        internal bool IsCurrentOwner()
        {
            // Reference identity: if the store now holds another options instance for the key,
            // this save belongs to a superseded run.
            return ReferenceEquals(SeriesOrganizationStore.Get(key), owner);
        }

        /// <summary>
        /// Checks cancellation and ownership, then queues the disk write at offscreen priority. A
        /// false result from Schedule is treated as cancellation, so `changed` runs only after a
        /// completed save. `resolved` is asserted non-null here.
        /// </summary>
        internal async Task SaveAsync(bool finished = false)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!IsCurrentOwner()) throw new OperationCanceledException(cancellation);
            if (!await BackgroundTaskScheduler.Shared.Schedule("series.organization.details-save",
                    BackgroundWorkPriority.Offscreen, BackgroundResource.Disk, _ =>
                        SeriesOrganizationDetailsStore.Save(key, owner, resolved!, rows.Values, finished),
                    cancellationToken: cancellation))
            {
                throw new OperationCanceledException(cancellation);
            }

            changed();
        }
    }

    private sealed class ArtworkListRead
    {
        public string path = null!;
        public string route = null!;

        /// <summary>
        /// The cancellation token is ignored; the list is read synchronously from the path.
        /// </summary>
        internal ArtworkListSnapshot Read(CancellationToken _)
        {
            return ReadArtworkList(path);
        }
    }

    private sealed class ArtworkGalleryPhase
    {
        public long remoteStarted;
        public ArtworkListRead list = null!;

        internal void Trace(string stage, string detail)
        {
            // remoteStarted is a Stopwatch timestamp, and the elapsed time prints with one
            // decimal, e.g. "elapsed_ms=12.3".
            var name = "ARTWORK_GALLERY_TMDB_PHASE";
            BackgroundSchedulerTrace.Event(name,
                $"route={list.route} stage={stage} elapsed_ms={Stopwatch.GetElapsedTime(remoteStarted).TotalMilliseconds:F1} detail={detail}");
        }
    }

    private sealed class KnownForRequest
    {
        public int personId;
        public TmdbMetadataService service = null!;
        public string token = null!;
        public CancellationToken cancellationToken;
        public string? department;
        public Func<TmdbPersonSearchResult, bool>? isPerson;
        public Func<TmdbPersonKnownFor, Task<string?>>? cachePoster;

        internal bool IsPerson(TmdbPersonSearchResult result)
        {
            return result.Id == personId;
        }

        internal Task<string?> CachePosterAsync(TmdbPersonKnownFor media)
        {
            // The cache category lowercases the media type, so "TV" becomes "known-for-tv".
            return service.CacheImageAsync(media.PosterPath, $"known-for-{media.MediaType.ToLowerInvariant()}", media.Id,
                token, cancellationToken);
        }
    }

    private sealed class KnownForProjection
    {
        public string?[] posters = null!;
        public KnownForRequest request = null!;

        /// <summary>
        /// Index must be valid for posters, which lines up with the known-for list. Title takes the
        /// first non-empty of four names; Year and Department become empty strings when no year or
        /// department is found.
        /// </summary>
        internal FusePlayer.Models.TmdbKnownForMetadata Create(TmdbPersonKnownFor media, int index)
        {
            return new FusePlayer.Models.TmdbKnownForMetadata
            {
                TmdbId = media.Id, Title = FirstNonEmpty(media.Title, media.Name, media.OriginalTitle, media.OriginalName),
                MediaType = media.MediaType, Department = request.department ?? string.Empty,
                Year = GetYear(FirstNonEmpty(media.ReleaseDate, media.FirstAirDate))?.ToString() ?? string.Empty,
                PosterLocalPath = posters[index]
            };
        }
    }

    private sealed class OverviewFallback
    {
        public TmdbMetadataService service = null!;
        public FusePlayer.Models.TmdbMediaMetadata existing = null!;
        public string token = null!;
        public CancellationToken cancellationToken;

        internal async Task<string?> GetMovieOverviewAsync(string fallbackLanguage)
        {
            // The fallback language is URL-escaped before it goes into the query string.
            var detail = await service.GetAsync<TmdbMovieDetail>(
                $"movie/{existing.TmdbId}?language={Uri.EscapeDataString(fallbackLanguage)}", token, cancellationToken);
            return detail.Overview;
        }
    }

    private sealed class SeriesOverviewFallback
    {
        public int seriesId;
        public OverviewFallback fallback = null!;

        internal async Task<string?> GetSeriesOverviewAsync(string fallbackLanguage)
        {
            var detail = await fallback.service.GetAsync<TmdbTvDetail>(
                $"tv/{seriesId}?language={Uri.EscapeDataString(fallbackLanguage)}", fallback.token,
                fallback.cancellationToken);
            return detail.Overview;
        }

        /// <summary>
        /// SeasonNumber and EpisodeNumber must both be set; .Value on a null nullable throws
        /// InvalidOperationException before any request.
        /// </summary>
        internal async Task<string?> GetEpisodeOverviewAsync(string fallbackLanguage)
        {
            var sn = fallback.existing;
            var detail = await fallback.service.GetAsync<TmdbEpisodeDetail>(
                $"tv/{this.seriesId}/season/{sn.SeasonNumber!.Value}/episode/{sn.EpisodeNumber!.Value}?language={Uri.EscapeDataString(fallbackLanguage)}",
                fallback.token, fallback.cancellationToken);
            return detail.Overview;
        }
    }

    private sealed partial class SeasonOverviewFallback
    {
        /// <summary>
        /// Only the season number is stored here; the service, series id and token are reached
        /// through the series fallback.
        /// </summary>
        public int seasonNumber;
        public SeriesOverviewFallback series = null!;
    }
}
