/*
 * Repairs one locally cached data field at a time and reports a French status string. Person
 * portraits, season posters, person profiles, backdrops and episode stills are routed to dedicated
 * synchronizers. These fetch the TMDB detail, cache the image, record per-field source evidence in
 * the repository and route SQL writes or image work through the shared background scheduler.
 * Evidence is usually saved before a failure is thrown, so the outcome stays recorded. The file
 * also runs interactive movie association search, and keeps a ten-minute in-memory cache of
 * canonical English movie details from which runtimes are read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using FusePlayer.Models;

namespace FusePlayer.Services
{
    public sealed partial class TmdbMetadataService
    {
        /// <summary>
        /// Matches a standalone four-digit number beginning with 18, 19 or 20, such as 1999 in
        /// "Film.1999.mkv"; word boundaries keep it from matching inside 219990.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex(@"\b(?:18|19|20)\d{2}\b")]
        private static partial Regex YearPattern();
        /// <summary>
        /// Matches any square-bracket group, or a parenthesized group only when it contains a
        /// listed quality or codec tag; "(1080p x264)" matches, while "(2001)" does not. The
        /// pattern has no ignore-case option.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex(@"\[[^\]]*\]|\([^\)]*(?:1080p|720p|2160p|x264|x265|hevc|web[- ]?dl|bluray)[^\)]*\)")]
        private static partial Regex BracketTagPattern();
        /// <summary>
        /// Case-insensitive whole-word match for release tags such as 1080p, x265, bluray, remux or
        /// 5.1.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex(@"(?ix)\b(?:2160p|1080p|720p|576p|480p|4k|8k|hdr10?\+?|dv|dolby[ .-]?vision|web[- .]?dl|web[- .]?rip|blu[- .]?ray|bdrip|dvdrip|remux|proper|repack|extended|unrated|x26[45]|h\.26[45]|hevc|av1|aac|dts(?:-hd)?|truehd|atmos|5\.1|7\.1|10bit)\b")]
        private static partial Regex TechnicalTagPattern();
        /// <summary>
        /// Matches a leading order number of one to four digits plus separators, for example "01 -
        /// " at the start of "01 - Title".
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex(@"^\s*\d{1,4}\s*[-._]+\s*")]
        private static partial Regex LeadingOrderPattern();

        /// <summary>
        /// Dispatch order matters: PortraitReference is checked first, then the two backdrop
        /// fields, then any field whose name begins with "Episode" (ordinal, case-sensitive). Every
        /// other field goes to the owner-based path. That path returns the fixed "Disponible"
        /// because its synchronizers report problems only by throwing.
        /// </summary>
        internal async Task<string> SynchronizeLocalDataFieldAsync(LocalAvailabilityTarget target, CancellationToken ct)
        {
            if (target.Field == "PortraitReference")
                return await RepairPersonPortraitAsync(target, ct).ConfigureAwait(false);

            if (target.Field is BackdropOriginal or BackdropThumbnails)
                return await SynchronizeBackdropAsync(target, ct, target.Field == BackdropOriginal).ConfigureAwait(false);

            if (target.Field.StartsWith("Episode", StringComparison.Ordinal))
                return await SynchronizeEpisodeStillAsync(target, ct).ConfigureAwait(false);

            await SynchronizeOtherLocalDataFieldAsync(target, ct).ConfigureAwait(false);
            return "Disponible";
        }

        private async Task SynchronizeOtherLocalDataFieldAsync(LocalAvailabilityTarget target, CancellationToken ct)
        {
            // Switches on the runtime type of Owner; a null owner or any other type falls to
            // SynchronizeRootAsync.
            switch (target.Owner)
            {
                case MovieCollection: await SynchronizeCollectionPosterAsync(target, ct).ConfigureAwait(false); break;
                case SeriesSeason: await SynchronizeSeasonFieldAsync(target, ct).ConfigureAwait(false); break;
                case Person: await SynchronizePersonFieldAsync(target, ct).ConfigureAwait(false); break;
                default: await SynchronizeRootAsync(target, ct).ConfigureAwait(false); break;
            }
        }

        /// <summary>
        /// Downloads a portrait only when one is needed: no portrait exists, only a thumbnail
        /// exists while the policy keeps originals or several sizes, or originals are kept but the
        /// preferred variant is not ready. Otherwise it keeps the resolved local image. It then
        /// reconciles references and may prepare thumbnails. Recent evidence of source
        /// unavailability skips the network call.
        /// </summary>
        private async Task<string> RepairPersonPortraitAsync(LocalAvailabilityTarget target, CancellationToken ct)
        {
            // Portrait-only repair: the person's biography and works are not refreshed.
            ct.ThrowIfCancellationRequested();
            var personId = target.PersonId;
            var language = TmdbPersonStore.NormalizeLanguage(target.Language);
            var policy = CacheProfileService.Current;
            var availability = FusePlayer.Services.LocalAvailabilityService.Shared;
            var original = _repository.ResolvePersonPortrait(personId, language, fallback: null, availability.ImageValid);
            var image = original.Path;
            var evidence = _repository.LoadPersonSourceEvidenceSet(personId, language, null);
            var downloaded = false; var reconciled = false; var thumbnails = false;
            // Logs the starting source, path ("none" when absent) and resolution diagnostics
            // before any decision is taken.
            BackgroundSchedulerTrace.Event("PERSON_PORTRAIT_REPAIR_STARTED", $"person={personId} language={language} field={target.Field} source={original.Source} path={image ?? "none"} {original.Diagnostics}");
            if (image == null || (original.IsThumbnail && (policy.KeepOriginalImages || policy.PrepareMultipleThumbnailSizes))
                || (image != null && policy.KeepOriginalImages && !IsPreferredArtworkVariantReady(image)))
            {
                // Skips the network when either Profile or Portrait is recorded unavailable and
                // not yet due for revalidation. An existing local image is then still reused
                // below.
                if ((FusePlayer.Models.SourceData.IsUnavailable(evidence, "Profile")
                        && !FusePlayer.Models.SourceData.IsRevalidationDue(evidence.GetValueOrDefault("Profile")))
                    || (FusePlayer.Models.SourceData.IsUnavailable(evidence, "Portrait")
                        && !FusePlayer.Models.SourceData.IsRevalidationDue(evidence.GetValueOrDefault("Portrait"))))
                {
                    if (image == null) return "Non disponible à la source";
                }
                else
                {
                    var token = RequireLocalDataToken();
                    var detail = await GetAsync<TmdbPersonDetail>($"person/{personId}?language={Uri.EscapeDataString(language)}", token, ct).ConfigureAwait(false);
                    // A null detail marks both Profile and Portrait unavailable. Only a missing
                    // local image ends the repair; otherwise the older local portrait is kept.
                    if (detail == null)
                    {
                        _repository.SavePersonSourceEvidence(personId, "Profile", language, FusePlayer.Models.SourceData.Verified(false));
                        _repository.SavePersonSourceEvidence(personId, "Portrait", language, FusePlayer.Models.SourceData.Verified(false));
                        if (image == null) return "Non disponible à la source";
                    }
                    else
                    {
                        // The identity check throws before any evidence is saved for this
                        // response, so a mismatched person never updates this person's records.
                        if (detail.Id != personId || string.IsNullOrWhiteSpace(detail.Name))
                            throw new JsonException("La personne retournée ne correspond pas à l’identité demandée.");
                        _repository.SavePersonSourceEvidence(personId, "Profile", language, FusePlayer.Models.SourceData.Verified(true));
                        if (string.IsNullOrWhiteSpace(detail.ProfilePath))
                        {
                            _repository.SavePersonSourceEvidence(personId, "Portrait", language, FusePlayer.Models.SourceData.Verified(false));
                            if (image == null) return "Non disponible à la source";
                        }
                        else
                        {
                            // Snapshots the valid cached files for this person before downloading.
                            // If CacheImageAsync returns a path that was already present, the
                            // result counts as reconciled rather than downloaded.
                            var cachedBefore = Directory.Exists(_repository.ImagesDirectory)
                                ? Directory.EnumerateFiles(_repository.ImagesDirectory, $"person-{personId}-*.*").Where(availability.ImageValid).ToHashSet(StringComparer.OrdinalIgnoreCase)
                                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            var candidate = await CacheImageAsync(detail.ProfilePath, "person", personId, token, ct).ConfigureAwait(false);
                            var ready = candidate != null && availability.ImageValid(candidate)
                                && LibraryThumbnailStore.IsImageReadable(candidate)
                                && (!policy.KeepOriginalImages || IsPreferredArtworkVariantReady(candidate));
                            // Evidence is saved as available, with SynchronizationFailed
                            // reflecting readiness, before the throw below, so a failed download
                            // is still recorded against the source.
                            _repository.SavePersonSourceEvidence(personId, "Portrait", language, FusePlayer.Models.SourceData.Verified(true) with { SynchronizationFailed = !ready });
                            if (!ready) throw new IOException("Le portrait TMDB est disponible, mais son téléchargement ou sa validation a échoué.");
                            image = candidate;
                            downloaded = !cachedBefore.Contains(image!);
                            reconciled = !downloaded;
                        }
                    }
                }
            }
            // Reached with no image only if a fallback branch above left image null without
            // returning.
            if (image == null) throw new IOException("Aucun portrait exploitable n’a été trouvé après la synchronisation.");
            ct.ThrowIfCancellationRequested();
            // The reference update runs on the SQL resource; its true result is ORed in, so a
            // download that also rewrote references still reports "Téléchargé".
            reconciled |= await BackgroundTaskScheduler.Shared.Schedule(
                "local-data.portrait-reference", BackgroundWorkPriority.UserSynchronization,
                BackgroundResource.Sql,
                _ => _repository.ReconcilePersonPortraitReferences(personId, image),
                cancellationToken: ct).ConfigureAwait(false);
            // The thumbnails flag is computed before preparing: it is true when any expected
            // variant is missing or none is expected. Example: 2 of 3 available gives true.
            if (policy.PrepareMultipleThumbnailSizes && !TmdbPersonStore.IsThumbnailPath(image))
            {
                var count = LibraryThumbnailStore.CountPreparedVariants(image, "person", true, availability.ImageValid);
                thumbnails = count.Available != count.Expected || count.Expected == 0;
                await PrepareLocalVariantsAsync(image, "person", ct).ConfigureAwait(false);
            }
            // Re-reads the evidence and clears a leftover failure flag, because reaching here
            // means a usable portrait exists.
            var after = _repository.LoadPersonSourceEvidenceSet(personId, language, null).GetValueOrDefault("Portrait");
            if (after?.Availability == FusePlayer.Models.SourceDataAvailability.Available && after.SynchronizationFailed)
                _repository.SavePersonSourceEvidence(personId, "Portrait", language, after with { SynchronizationFailed = false });
            // Status priority is downloaded, then reconciled, then thumbnails regenerated, then
            // already available.
            return downloaded ? "Téléchargé" : reconciled ? "Réconcilié" : thumbnails ? "Miniatures régénérées" : "Déjà disponible";
        }

        private async Task SynchronizePersonFieldAsync(LocalAvailabilityTarget target, CancellationToken ct)
        {
            if (target.Field == "PortraitReference")
            {
                await RepairPersonPortraitAsync(target, ct).ConfigureAwait(false);
                return;
            }
            var local = _repository.LoadLocalMediaDataSet(target.Language);
            // Both branches yield "People", so persons comes from local.People, with the null
            // check below as a second guard.
            var pathField = target.Field is "PortraitThumbnails" ? "People" : "People";
            var persons = pathField == "MovieCast" ? local.MovieCast : local.People;
            persons ??= local.People;
            var person = persons.FirstOrDefault(item => item.TmdbId == target.PersonId);
            // A person absent from the local set returns quietly with no evidence written.
            if (person == null) return;
            if (target.Field == "PortraitThumbnails")
            {
                // Rebuilds thumbnails from the existing local file without contacting TMDB; a
                // missing local path is passed as an empty string. Portrait is marked verified
                // only after preparation succeeds.
                var result = await BackgroundTaskScheduler.Shared.Schedule("local-data.thumbnails", BackgroundWorkPriority.UserSynchronization,
                    BackgroundResource.Image, backgroundCt => LibraryThumbnailStore.EnsureInModernCacheWithResult(person.ProfileLocalPath ?? "", "person", backgroundCt),
                    cancellationToken: ct).ConfigureAwait(false);
                if (!result.Prepared)
                    throw new IOException("Certaines miniatures n’ont pas pu être préparées (source, espace ou quota du cache).");
                _repository.SavePersonSourceEvidence(person.TmdbId, "Portrait", target.Language, FusePlayer.Models.SourceData.Verified(true));
                return;
            }
            var token = RequireLocalDataToken();
            var adult = _repository.LoadTmdbAdultContentEnabled(fallback: false);
            // A null detail is treated as no profile path; only a non-null detail with another id
            // throws.
            var detail = await GetAsync<TmdbPersonDetail>($"person/{target.PersonId}?language={Uri.EscapeDataString(target.Language)}", token, ct).ConfigureAwait(false);
            if (detail != null && detail.Id != target.PersonId)
                throw new JsonException("La personne retournée ne correspond pas à l’identité demandée.");
            var path = detail?.ProfilePath;
            var profileAvailable = !string.IsNullOrWhiteSpace(path);
            _repository.SavePersonSourceEvidence(person.TmdbId, "Profile", target.Language, FusePlayer.Models.SourceData.Verified(profileAvailable));
            var image = profileAvailable
                ? await CacheImageAsync(path, "person", person.TmdbId, token, ct).ConfigureAwait(false)
                : null;
            var imageValid = FusePlayer.Services.LocalAvailabilityService.Shared.ImageValid(image);
            var imageReadable = imageValid && LibraryThumbnailStore.IsImageReadable(image);
            // Failure means the source has a path but the cached file is not readable; no path at
            // all is recorded as unavailable, not failed.
            var failed = profileAvailable && !imageReadable;
            _repository.SavePersonSourceEvidence(
                person.TmdbId, "Portrait", target.Language,
                profileAvailable
                    ? FusePlayer.Models.SourceData.Verified(true) with { SynchronizationFailed = failed }
                    : FusePlayer.Models.SourceData.Verified(false));
            // A file that passes ImageValid but not IsImageReadable is still written to the person
            // record, and the throw below follows that write.
            if (image != null && imageValid)
            {
                person.ProfilePath = path;
                person.ProfileLocalPath = image;
                // Persists the updated person with detail data, honoring the stored adult-content
                // setting that defaults to false.
                _repository.CachePerson(
                    new[] { person },
                    target.Language,
                    target.PersonId,
                    adultMode: adult,
                    includeDetailData: true);
            }
            if (failed) throw new IOException("Le téléchargement du portrait a échoué.");
        }

        private async Task SynchronizeSeasonFieldAsync(LocalAvailabilityTarget target, CancellationToken ct)
        {
            var seasons = _repository.LoadSeriesSeasons(target.SeriesId, target.Language).ToList();
            // Local custom seasons are excluded, so only TMDB-numbered seasons are matched.
            var season = seasons.FirstOrDefault(item => item.SeasonNumber == target.SeasonNumber && !item.IsLocalCustomSeason);
            // Thumbnail-only repair works from the local poster and makes no network call or
            // evidence change.
            if (target.Field == "SeasonThumbnails") { await PrepareLocalVariantsAsync(season?.PosterLocalPath, "poster", ct).ConfigureAwait(false); return; }
            var token = RequireLocalDataToken();
            var detail = await GetAsync<TmdbTvSeasonDetail>($"tv/{target.SeriesId}/season/{target.SeasonNumber}?language={Uri.EscapeDataString(target.Language)}", token, ct).ConfigureAwait(false);
            // When the season detail has no positive id, the cache key falls back to series id ×
            // 1000 + season number, e.g. series 1399 season 2 gives 1399002. A null SeasonNumber
            // throws here.
            var image = detail == null ? null : await CacheImageAsync(detail.PosterPath, "season", detail.Id > 0 ? detail.Id : target.SeriesId * 1000 + target.SeasonNumber!.Value, token, ct).ConfigureAwait(false);
            // Poster is available when the source has a path. The fetch is marked failed when no
            // image was cached, or when the original was requested but its preferred variant is
            // not ready.
            var evidence = FusePlayer.Models.SourceData.Verified(!string.IsNullOrWhiteSpace(detail?.PosterPath)) with
            {
                SynchronizationFailed = !string.IsNullOrWhiteSpace(detail?.PosterPath)
                    && (image == null || (target.Field == "SeasonPosterOriginal" && !IsPreferredArtworkVariantReady(image)))
            };
            // User/SQLite mutations belong exclusively to BackgroundTaskScheduler.
            await BackgroundTaskScheduler.Shared.Schedule("local-data.commit", BackgroundWorkPriority.UserSynchronization, BackgroundResource.Sql, _ =>
            {
                // Reloads inside the SQL work so the commit starts from the stored seasons at that
                // moment, not the earlier snapshot.
                seasons = _repository.LoadSeriesSeasons(target.SeriesId, target.Language).ToList();
                season = seasons.FirstOrDefault(item => item.SeasonNumber == target.SeasonNumber && !item.IsLocalCustomSeason);
                if (season == null)
                {
                    // Creates a season with a generated name when none is stored, so evidence and
                    // poster paths have somewhere to live.
                    season = new TmdbSeriesSeasonMetadata { SeasonNumber = target.SeasonNumber!.Value, SeriesTmdbId = target.SeriesId, Name = GeneratedSeasonName(target.SeasonNumber.Value, target.Language), HasGeneratedName = true, Overview = detail?.Overview ?? "" };
                    seasons.Add(season);
                }
                // Copies the existing evidence dictionary and replaces only the Poster entry,
                // leaving other keys untouched.
                season.SourceData = new Dictionary<string, FusePlayer.Models.SourceDataEvidence>(season.SourceData ?? new()) { ["Poster"] = evidence };
                season.PosterRemotePath = detail?.PosterPath;
                season.SynchronizedPosterLocalPath = image;
                // A manual poster is kept; the synchronized path and evidence are still stored
                // beside it.
                if (!season.HasManualPoster)
                {
                    season.PosterLocalPath = image;
                    season.PosterSource = SeasonPosterSource.SeasonMetadata;
                    season.IsPosterUserEdited = false;
                }
                // Saves only this season, not the whole reloaded list.
                _repository.SaveSeriesSeasons(target.SeriesId, target.Language, [season]);
            }, cancellationToken: ct).ConfigureAwait(false);
            // Thrown after the commit so the failure evidence is already persisted.
            if (evidence.SynchronizationFailed)
                throw new IOException("Le téléchargement de l’image de saison a échoué.");
        }

        /// <summary>
        /// Maps a field name to its evidence key, e.g. "SeasonThumbnails" and "PosterOriginal" both
        /// to "Poster"; unknown fields map to themselves.
        /// </summary>
        private static string FieldSourceKey(string field) => field switch
        {
            "PortraitOriginal" or "PortraitThumbnails" or "PortraitReference" => "Portrait",
            "PosterThumbnails" or "SeasonThumbnails" or "PosterOriginal" or "SeasonPoster" or "SeasonPosterOriginal" => "Poster",
            "BackdropOriginal" or "BackdropThumbnails" => "Backdrop",
            "EpisodeTitle" => "EpisodeTitle",
            "EpisodeThumbnails" or "EpisodeStillOriginal" => "EpisodeStill",
            _ => field
        };

        /// <summary>
        /// Throws TmdbNotConfiguredException when the stored token is null or empty.
        /// </summary>
        private string RequireLocalDataToken()
        {
            var token = _credentials.LoadToken();
            return string.IsNullOrEmpty(token) ? throw new TmdbNotConfiguredException() : token;
        }

        /// <summary>
        /// Runs on the image resource with a key built from image path and kind. It returns early
        /// when all expected variants exist (3 of 3). Zero expected still proceeds to preparation,
        /// and zero expected afterwards counts as failure.
        /// </summary>
        private static Task PrepareLocalVariantsAsync(string? image, string kind, CancellationToken ct)
            => BackgroundTaskScheduler.Shared.Schedule("local-data.thumbnails", BackgroundWorkPriority.UserSynchronization, BackgroundResource.Image, token =>
            {
                var before = LibraryThumbnailStore.CountPreparedVariants(image, kind, true, IsUsableLocalImage);
                if (before.Available == before.Expected && before.Expected > 0)
                    return;
                // A null image throws only here, after the count check has run.
                LibraryThumbnailStore.PrepareImageVariants(image ?? throw new IOException("L’image source locale est indisponible."), kind, token, IsUsableLocalImage);
                var after = LibraryThumbnailStore.CountPreparedVariants(image, kind, true, IsUsableLocalImage);
                if (after.Expected == 0 || after.Available != after.Expected)
                    throw new IOException("Certaines miniatures n’ont pas pu être préparées (source, espace ou quota du cache).");
            }, "local-data-thumbnails:" + image + ":" + kind, ct);

        /// <summary>
        /// Builds cast metadata without downloading portraits. The aggregate cast is preferred when
        /// non-empty, joining distinct non-blank characters: roles "Ann", "", "Ann", "Bob" give
        /// "Ann / Bob". Entries without a positive id are dropped, and the first entry per id wins.
        /// Portrait evidence is saved per member under language "*".
        /// </summary>
        private List<TmdbCastMemberMetadata> CastWithoutDownloads(TmdbCredits? credits, TmdbAggregateCredits? aggregate, List<TmdbCastMemberMetadata>? previous)
        {
            // DistinctBy before ToDictionary keeps duplicate ids in the previous list from
            // throwing; the first local path per id is reused.
            var old = (previous ?? []).DistinctBy(item => item.TmdbId).ToDictionary(item => item.TmdbId);
            var entries = aggregate?.Cast is { Count: > 0 } aggregatedCast
                ? aggregatedCast.Select(member => new TmdbCastEntry
                {
                    Id = member.Id,
                    Name = member.Name,
                    ProfilePath = member.ProfilePath,
                    Character = string.Join(" / ", (member.Roles ?? []).Select(role => role.Character).Where(role => !string.IsNullOrWhiteSpace(role)).Distinct())
                })
                : credits?.Cast ?? [];
            var cast = entries
                .Where(member => member.Id > 0)
                .DistinctBy(member => member.Id)
                .ToArray();
            foreach (var member in cast)
                _repository.SavePersonSourceEvidence(member.Id, "Portrait", "*", FusePlayer.Models.SourceData.Verified(!string.IsNullOrWhiteSpace(member.ProfilePath)));
            return cast.Select(member => new TmdbCastMemberMetadata
            {
                TmdbId = member.Id,
                Name = member.Name ?? "",
                Character = member.Character ?? "",
                ProfileLocalPath = old.GetValueOrDefault(member.Id)?.ProfileLocalPath
            }).ToList();
        }

        /// <summary>
        /// Schedules a SQL write recording the failure. Cancellation is rethrown only when this
        /// call's token was cancelled. Any other persistence error is traced instead, so the
        /// caller's original error stays the reported one.
        /// </summary>
        private async Task PersistLocalDataFailureAsync(LocalAvailabilityTarget target, TmdbMediaMetadata original, Exception error, CancellationToken ct)
        {
            try
            {
                await BackgroundTaskScheduler.Shared.Schedule("local-data.persist-failure", BackgroundWorkPriority.UserSynchronization,
                    BackgroundResource.Sql,
                    new FailureEvidence { target = target, error = error, owner = this, original = original }.Persist,
                    cancellationToken: ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception persistenceError)
            {
                // Preserve the first failure and make a storage-write fault auditable
                // without replacing that root cause in the visible media result.
                BackgroundSchedulerTrace.Event("LOCAL_DATA_FAILURE_PERSIST_FAILED", $"target={target.Key} repair={error} diagnostic={persistenceError}");
            }
        }

        /// <summary>
        /// Requires a non-blank token, analyzes the query and year, and ranks movie candidates
        /// interactively. Each interim ranking is pushed to the caller as rows. The final tuple
        /// carries whether matching completed.
        /// </summary>
        internal async Task<(IReadOnlyList<TmdbMediaSearchResult> Results, bool RegenerativeComplete)>
            SearchMovieAssociationAsync(
                string path,
                string query,
                int? year,
                int? durationHint,
                string language,
                Action<IReadOnlyList<TmdbMediaSearchResult>> interimResults,
                Action<string, string> progress,
                CancellationToken token)
        {
            var credentials = _credentials.LoadToken();
            if (string.IsNullOrWhiteSpace(credentials))
                throw new TmdbNotConfiguredException();

            var matches = await FindMovieMatchesAsync(path,
                MovieAssociationMatchingService.Analyze(query, year),
                ResolveLanguage(language), credentials,
                interactive: true,
                durationHint,
                ranked => interimResults(ranked.Select(ToMovieSearchRow).ToArray()),
                progress: progress,
                token: token).ConfigureAwait(false);
            return (matches.Ranked.Select(ToMovieSearchRow).ToArray(), matches.Complete);
        }

        /// <summary>
        /// Each title falls back to the other when empty. Year comes from the match evidence rather
        /// than the raw result. Runtime is attached only when the candidate carries one.
        /// </summary>
        private static TmdbMediaSearchResult ToMovieSearchRow(RankedMovie movie)
        {
            var result = movie.Candidate.Result;
            var row = new TmdbMediaSearchResult
            {
                TmdbId = result.Id,
                MediaType = "movie",
                Title = FirstNonEmpty(result.Title, result.OriginalTitle),
                OriginalTitle = FirstNonEmpty(result.OriginalTitle, result.Title),
                Year = movie.Evidence.CandidateYear,
                Overview = result.Overview ?? "",
                PosterPath = result.PosterPath,
                Popularity = result.Popularity,
                GenreIds = result.GenreIds.ToList(),
                MovieMatchEvidence = movie.Evidence
            };
            if (movie.Candidate.TmdbRuntime is { } runtime)
                row.SetTmdbCandidateRuntime(runtime);
            return row;
        }

        private async Task<(TmdbMovieDetail Detail, FusePlayer.Models.TmdbMovieRuntime Runtime)>
            GetCanonicalAssociationMovieAsync(
                int movieId,
                string credentials,
                BackgroundWorkPriority priority,
                CancellationToken token,
                Action<string, string>? progress = null)
        {
            token.ThrowIfCancellationRequested();
            // A cache hit requires an unexpired entry whose stored detail id equals the requested
            // id; the runtime is then tagged VerifiedCache instead of Network.
            if (_canonicalAssociationMovies.TryGetValue(movieId, out var streamCached)
                && streamCached.Expires > DateTimeOffset.UtcNow
                && streamCached.Detail.Id == movieId)
            {
                return (streamCached.Detail,
                    new TmdbMovieRuntime(movieId,
                        streamCached.Detail.RawRuntime,
                        TmdbMovieRuntimeSource.VerifiedCache));
            }
            // The language is fixed to EnglishLanguage, so one cached detail per
            // movie id serves every caller language.
            var detailPath = $"movie/{movieId}?language={EnglishLanguage}&append_to_response=alternative_titles,translations";
            var detail = await GetAsync<TmdbMovieDetail>(
                detailPath,
                credentials, token,
                false, priority, progress).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // Rejects a response for another movie before it can be cached.
            if (detail.Id != movieId)
                throw new JsonException($"TMDB movie identity mismatch: expected {movieId}, received {detail.Id}.");
            // Caps the cache by clearing it entirely: at 192 entries, the next insert leaves just
            // that one. Each entry lives ten minutes.
            if (_canonicalAssociationMovies.Count >= 192)
                _canonicalAssociationMovies.Clear();
            _canonicalAssociationMovies[movieId] = (DateTimeOffset.UtcNow.AddMinutes(10), detail);
            return (detail, new TmdbMovieRuntime(movieId, detail.RawRuntime, TmdbMovieRuntimeSource.Network));
        }

        /// <summary>
        /// Uses Visible priority and the same cache, so a runtime fetched within ten minutes needs
        /// no request.
        /// </summary>
        internal async Task<FusePlayer.Models.TmdbMovieRuntime> GetAssociationMovieRuntimeAsync(
            int movieId, CancellationToken token)
        {
            var credentials = _credentials.LoadToken();
            if (string.IsNullOrWhiteSpace(credentials)) throw new TmdbNotConfiguredException();
            var canonical = await GetCanonicalAssociationMovieAsync(movieId, credentials, BackgroundWorkPriority.Visible, token).ConfigureAwait(false);
            return canonical.Runtime;
        }
    }
}
