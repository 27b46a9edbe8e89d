/*
 * Refreshes one field of one catalogue item from TMDB and commits the result locally. Person and
 * season targets go to their own routines. Other targets load the stored record and work on a
 * snapshot of it. The code fetches episode, movie or series details in the target language and
 * writes the field's value and its source-data evidence into that snapshot. A merge closure then
 * commits the snapshot through the shared background scheduler on the SQL resource. Malformed
 * responses throw instead of recording an absence, and artwork download failures are committed
 * first and then raised.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using FusePlayer.Models;

namespace FusePlayer.Services;

/// <summary>Metadata acquisition and atomic local commit.</summary>
public sealed partial class TmdbMetadataService : IDisposable
{
        /// <summary>
        /// Checks routing in order: a positive PersonId wins over a season number, and only targets
        /// with neither reach the per-item path below.
        /// </summary>
        private async Task SynchronizeExistingFieldWorkAsync(LocalAvailabilityTarget target, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (target.PersonId > 0)
            {
                await SynchronizePersonFieldAsync(target, ct).ConfigureAwait(false);
                return;
            }
            if (target.SeasonNumber.HasValue)
            {
                await SynchronizeSeasonFieldAsync(target, ct).ConfigureAwait(false);
                return;
            }

            // A missing catalogue path or stored record is an IOException, not a silent skip, so
            // the caller learns the item vanished.
            var path = _repository.FindPath(target.Identity)
                ?? throw new IOException("Le média n’existe plus dans le catalogue.");
            var owned = _repository.LoadForFiles([path])
                .GetValueOrDefault(path) ?? throw new IOException("Fiche média indisponible.");
            var metadata = owned.CreateSynchronizationSnapshot();
            // SourceData is copied into a new dictionary (empty when null), so writes below stay
            // inside the snapshot until the merge commits them.
            metadata.SourceData = new Dictionary<string, SourceDataEvidence>(owned.SourceData ?? new Dictionary<string, SourceDataEvidence>());
            var field = target.Field;
            var key = FieldSourceKey(field);
            // Returns without committing when this key is already marked unavailable, or when an
            // episode's synopsis, title or still depends on an "Episode" entry that is
            // unavailable.
            if (SourceData.IsUnavailable(metadata.SourceData, key)
                || (metadata.MediaType == "episode" && key is "Synopsis" or "Episode" or "EpisodeTitle" or "EpisodeStill" && SourceData.IsUnavailable(metadata.SourceData, "Episode")))
                return;

            // Taken from the snapshot before any fetch and passed unchanged to the merge closure.
            var association = (metadata.TmdbId, metadata.SeriesTmdbId, metadata.MediaType, metadata.SeasonNumber, metadata.EpisodeNumber);
            // Thumbnail fields only rebuild local variants from the stored original file, with no
            // network request and no commit. The backdrop uses the "backdrop" kind, and both
            // poster and episode still use "poster".
            if (field.EndsWith("Thumbnails", StringComparison.Ordinal))
            {
                var localOriginal = field switch
                {
                    "PosterThumbnails" => metadata.PosterLocalPath,
                    "BackdropThumbnails" => metadata.BackdropLocalPath,
                    _ => metadata.EpisodeStillLocalPath
                };
                await PrepareLocalVariantsAsync(localOriginal, field == "BackdropThumbnails" ? "backdrop" : "poster", ct).ConfigureAwait(false);
                return;
            }

            // A single token serves every request in this method, including the language
            // fallbacks.
            var dataToken = RequireLocalDataToken();
            var language = target.Language;
            string? title = null, overview = null, path_ = null;
            // Defaults to the series id and the "tv" image prefix; the episode branch replaces
            // both, and the movie branch replaces both with movie values.
            var id = metadata.SeriesTmdbId ?? metadata.TmdbId;
            var identityPrefix = key == "Backdrop" ? "backdrop-tv" : "tv";
            var episodeField = field is "EpisodeTitle" or "EpisodeStill" or "EpisodeStillOriginal"
                || (field == "Synopsis" && metadata.MediaType == "episode");
            // Season 0 is accepted, but a null season or episode number sends an episode field to
            // the movie or series branch by MediaType.
            if (episodeField && metadata.SeasonNumber is >= 0 && metadata.EpisodeNumber is >= 0)
            {
                // The season listing is requested only for EpisodeTitle when
                // _targetedResponses.Value is set; otherwise season stays null and the episode
                // endpoint is used directly.
                var season = field != "EpisodeTitle" || _targetedResponses.Value == null
                    ? null
                    : await GetAsync<TmdbTvSeasonDetail>($"tv/{id}/season/{metadata.SeasonNumber}?language={Uri.EscapeDataString(language)}", dataToken, ct, exactLocalization: true).ConfigureAwait(false);
                // A season reply with no positive Id or a null episode list throws, so a broken
                // response is never read as a missing episode.
                if (season != null && (season.Id <= 0 || season.Episodes == null))
                    throw new JsonException("La réponse de saison est invalide ; aucune absence n’a été déduite.");
                var seasonEpisode = season?.Episodes?.FirstOrDefault(episode => episode.EpisodeNumber == metadata.EpisodeNumber);
                // An episode found in the season listing is copied into a TmdbEpisodeDetail;
                // otherwise the single-episode endpoint is queried.
                var episode = (seasonEpisode is null ? null : new TmdbEpisodeDetail
                {
                    Id = seasonEpisode.Id,
                    Name = seasonEpisode.Name,
                    Overview = seasonEpisode.Overview,
                    StillPath = seasonEpisode.StillPath
                }) ?? await GetAsync<TmdbEpisodeDetail>($"tv/{id}/season/{metadata.SeasonNumber}/episode/{metadata.EpisodeNumber}?language={Uri.EscapeDataString(language)}", dataToken, ct, exactLocalization: true).ConfigureAwait(false);
                if (episode != null && episode.Id <= 0) throw new JsonException("La réponse d’épisode est invalide.");
                // Records whether the episode exists. When it does not, only the requested key is
                // marked absent, and a still request is flagged resolved so it is not sought
                // again.
                metadata.SourceData["Episode"] = SourceData.Verified(episode != null);
                if (episode == null)
                {
                    metadata.SourceData[key] = SourceData.Verified(false);
                    if (field is "EpisodeStill" or "EpisodeStillOriginal") metadata.EpisodeStillResolved = true;
                }
                else
                {
                    title = episode.Name;
                    overview = episode.Overview;
                    path_ = episode.StillPath;
                    id = episode.Id > 0 ? episode.Id : metadata.TmdbId;
                    identityPrefix = "episode-still";
                }
            }
            else if (metadata.MediaType == "movie")
            {
                var append = field == "Cast" ? "&append_to_response=credits" : "";
                var m = await GetAsync<TmdbMovieDetail>($"movie/{metadata.TmdbId}?language={Uri.EscapeDataString(language)}{append}", dataToken, ct).ConfigureAwait(false);
                title = m.Title; overview = m.Overview; path_ = key == "Backdrop" ? m.BackdropPath : m.PosterPath; id = metadata.TmdbId;
                identityPrefix = key == "Backdrop" ? "backdrop-movie" : "movie";
                // Keeps the stored original title when the reply has none, and keeps the stored
                // runtime unless the reply gives a positive one.
                if (field == "Metadata") { metadata.OriginalTitle = m.OriginalTitle ?? metadata.OriginalTitle; metadata.Genres = BuildGenres(m.Genres); metadata.RuntimeMinutes = m.Runtime > 0 ? m.Runtime : metadata.RuntimeMinutes; }
                if (field == "Cast")
                {
                    // Missing credits throw instead of producing an empty cast.
                    if (m.Credits == null) throw new JsonException("La réponse des crédits du film est incomplète ; aucune absence n’a été déduite.");
                    metadata.Cast = CastWithoutDownloads(m.Credits, null, metadata.Cast);
                    metadata.CastDataVersion = 1;
                }
            }
            else
            {
                var append = field == "Cast" ? "&append_to_response=credits,aggregate_credits" : "";
                var s = await GetAsync<TmdbTvDetail>($"tv/{id}?language={Uri.EscapeDataString(language)}{append}", dataToken, ct).ConfigureAwait(false);
                title = s.Name; overview = s.Overview; path_ = key == "Backdrop" ? s.BackdropPath : s.PosterPath;
                // A null series status is stored as an empty string and still marked as loaded.
                if (field == "Metadata") { metadata.OriginalTitle = s.OriginalName ?? metadata.OriginalTitle; metadata.Genres = BuildGenres(s.Genres); metadata.SeriesStatus = s.Status ?? ""; metadata.SeriesStatusLoaded = true; }
                if (field == "Cast")
                {
                    // Either credits block is enough for a series; both are passed on and the
                    // previous cast is supplied as well.
                    if (s.Credits == null && s.AggregateCredits == null) throw new JsonException("La réponse des crédits de la série est incomplète ; aucune absence n’a été déduite.");
                    metadata.Cast = CastWithoutDownloads(s.Credits, s.AggregateCredits, previous: metadata.Cast);
                    metadata.CastDataVersion = 2;
                }
            }

            // For an episode field whose "Episode" entry is now unavailable, no field value is
            // written, but the commit below still runs so the source-data entries set above are
            // saved.
            if (!SourceData.IsUnavailable(metadata.SourceData, "Episode") || !episodeField)
            {
                if (field == "Synopsis")
                {
                    if (string.IsNullOrWhiteSpace(overview))
                    {
                        // An empty synopsis is retried once in fr-FR. If fr-FR was already
                        // requested, the retry uses EnglishLanguage.
                        var fallback = SameLanguage(language, "fr-FR") ? EnglishLanguage : "fr-FR";
                        if (episodeField)
                            overview = (await GetAsync<TmdbEpisodeDetail>($"tv/{metadata.SeriesTmdbId ?? metadata.TmdbId}/season/{metadata.SeasonNumber}/episode/{metadata.EpisodeNumber}?language={fallback}", dataToken, ct).ConfigureAwait(false)).Overview;
                        else overview = metadata.MediaType == "movie"
                            ? (await GetAsync<TmdbMovieDetail>($"movie/{metadata.TmdbId}?language={fallback}", dataToken, ct).ConfigureAwait(false)).Overview
                            : (await GetAsync<TmdbTvDetail>($"tv/{metadata.SeriesTmdbId ?? metadata.TmdbId}?language={fallback}", dataToken, ct).ConfigureAwait(false)).Overview;
                    }
                    // The synopsis evidence reflects the final text. For example, if both the
                    // requested language and the fallback return blank, Overview becomes "" and
                    // the key is verified as absent.
                    metadata.Overview = overview ?? "";
                    metadata.SourceData[key] = SourceData.Verified(!string.IsNullOrWhiteSpace(overview));
                }
                else if (field == "Title")
                {
                    // A blank title throws rather than overwriting the display title with nothing.
                    if (string.IsNullOrWhiteSpace(title))
                        throw new JsonException("Le titre retourné est vide.");
                    metadata.DisplayTitle = title;
                }
                else if (field == "EpisodeTitle")
                {
                    // The evidence depends on whether the title is descriptive for this episode
                    // number, and it records the language used; SecondaryText changes only when
                    // the title counts as available.
                    metadata.SourceData[key] = SourceData.Verified(SourceData.HasDescriptiveEpisodeTitle(title, metadata.EpisodeNumber)) with
                    {
                        Language = language
                    };
                    if (SourceData.IsAvailable(metadata.SourceData, key)) metadata.SecondaryText = title;
                }
                else if (field is "Poster" or "PosterOriginal" or "Backdrop" or "BackdropOriginal" or "EpisodeStill" or "EpisodeStillOriginal")
                {
                    var cached = await CacheImageAsync(path_, identityPrefix, id, dataToken, ct).ConfigureAwait(false);
                    // Availability follows whether TMDB gave a path. The sync counts as failed
                    // when a path exists but nothing was cached, or when an "Original" field's
                    // preferred variant is not ready.
                    metadata.SourceData[key] = SourceData.Verified(!string.IsNullOrWhiteSpace(path_)) with
                    {
                        SynchronizationFailed = !string.IsNullOrWhiteSpace(path_)
                            && (string.IsNullOrWhiteSpace(cached)
                                || (field.EndsWith("Original", StringComparison.Ordinal) && !IsPreferredArtworkVariantReady(cached)))
                    };
                    if (field is "EpisodeStill" or "EpisodeStillOriginal")
                    {
                        metadata.EpisodeStillLocalPath = cached;
                        // The still is resolved when TMDB has no image or caching succeeded; a
                        // failed download leaves it unresolved.
                        metadata.EpisodeStillResolved = string.IsNullOrWhiteSpace(path_) || cached != null;
                    }
                    else if (key == "Poster" && cached != null) metadata.PosterLocalPath = cached;
                    else if (key == "Backdrop" && cached != null) metadata.BackdropLocalPath = cached;
                }
                else if (field == "Cast")
                {
                    // Cast evidence is positive only when at least one cast entry resulted.
                    metadata.SourceData["Cast"] = SourceData.Verified(metadata.Cast.Count > 0);
                }
                // Only "Metadata" refreshes set the schema version, and only when the field block
                // above ran.
                if (field == "Metadata") metadata.MetadataSchemaVersion = 6;
            }

            // Last cancellation check, because after this point the commit is queued.
            ct.ThrowIfCancellationRequested();
            // The merge runs as user-synchronization work on the SQL resource and receives the
            // snapshot, target, association, key and field flags.
            await BackgroundTaskScheduler.Shared.Schedule("local-data.commit",
                BackgroundWorkPriority.UserSynchronization,
                BackgroundResource.Sql,
                new MergeClosure { metadata = metadata, service = this, target = target, association = association, key = key, episodeField = episodeField, field = field }.ApplyMerge,
                ct: ct).ConfigureAwait(false);
            // Raised only after the commit, so the persisted failure flag is saved before the
            // caller sees the error.
            if (metadata.SourceData.GetValueOrDefault(key)?.SynchronizationFailed == true)
                throw new IOException("Le téléchargement de l’illustration a échoué.");
        }
}
