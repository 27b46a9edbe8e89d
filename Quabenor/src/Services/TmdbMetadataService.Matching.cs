/*
 * Finishes a TMDB synchronization run and provides the helpers used to match files to TMDB
 * entries. CompleteSynchronizationStagesAsync runs the episode-name stage for series libraries and
 * reloads cached metadata for the distinct file list. It then fills in collection facts and actor
 * details before sorting every file into new, updated, unchanged or problem by comparing the
 * metadata from before the run with the metadata after it. Each stage writes its status to the
 * checkpoint store, and stages that a restored snapshot already marks as completed are skipped.
 * MatchFileAsync, SearchMediaLanguageAsync and the scoring and runtime helpers resolve files and
 * search results, and CloneCachedSeriesEpisode builds an episode record from cached series data
 * without a request.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using FusePlayer.Models;

namespace FusePlayer.Services;

public sealed partial class TmdbMetadataService
{
		/// <summary>
		/// Finalizes a synchronization run: refreshes episode titles and actor details,
		/// then recounts the results from the cached metadata.
		/// </summary>
		private async Task<TmdbSynchronizationReport> CompleteSynchronizationStagesAsync(
			MediaLibraryData library,
			IReadOnlyCollection<string> files,
			IReadOnlyDictionary<string, TmdbMediaMetadata> initialMetadata,
			IReadOnlyCollection<TmdbSynchronizationProblem> problems,
			int inspected,
			string language,
			bool seriesContext,
			string token,
			IProgress<string>? progress,
			CancellationToken cancellationToken,
			bool forceRefresh,
			TmdbSyncCheckpointStore checkpoint,
			TmdbSyncCheckpointStore.Snapshot restored)
		{
			// Starts true for non-series libraries, or when the restored snapshot already has
			// "episodes" completed; only a series run that has not finished this stage executes it
			// below.
			bool episodeStageComplete = !seriesContext || restored.Completed("episodes");
			if (seriesContext && !restored.Completed("episodes"))
			{
				// The stage is set to Running before the call, so a run that stops inside it is
				// never left recorded as Completed.
				checkpoint.SetStage("episodes", "Running");
				try
				{
					// A false result is recorded as a Failed stage with one failure, the same way
					// as the caught exceptions below.
					episodeStageComplete = await SynchronizeEpisodeNamesAsync(files, language, token, forceRefresh, cancellationToken, progress);
					checkpoint.SetStage("episodes", episodeStageComplete ? "Completed" : "Failed", failed: episodeStageComplete ? 0 : 1);
				}
				catch (Exception exception) when (exception is HttpRequestException or JsonException or IOException
					|| exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
				{
					// Network, JSON and IO errors, and a TaskCanceledException raised while the
					// caller's token is not cancelled (a timeout), only mark the stage failed; a
					// real cancellation leaves the method.
					episodeStageComplete = false;
					progress?.Report($"Noms d'épisodes non actualisés : {exception.Message}");
					checkpoint.SetStage("episodes", "Failed", failed: 1);
				}
			}
			else if (seriesContext)
				BackgroundSchedulerTrace.Event("SYNC_STAGE_RESTORED", $"run={restored.RunId} stage=episodes status=Completed");
			else
				checkpoint.SetStage("episodes", "Completed");
			// Blank paths are dropped and paths that differ only by case collapse to the first
			// spelling, so "C:\a.mkv" and "c:\A.mkv" give one entry and are counted once.
			string[] finalFiles = files.Where(static file => !string.IsNullOrWhiteSpace(file)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
			// Reloaded after the episode stage so every count below reads the refreshed cache
			// rather than initialMetadata.
			IReadOnlyDictionary<string, TmdbMediaMetadata> finalMetadata = LoadCachedMetadataForFiles(finalFiles);
			await EnsureRegularCollectionFactsAsync(finalMetadata.Values, language, token, forceRefresh, cancellationToken).ConfigureAwait(false);
			// When the snapshot already has "actors" completed, the || short-circuits and
			// CacheCastPersonDetailsAsync is not called at all.
			bool castStageComplete = restored.Completed("actors") || await CacheCastPersonDetailsAsync(finalMetadata.Values, language, progress, cancellationToken, checkpoint);
			if (restored.Completed("actors"))
				BackgroundSchedulerTrace.Event("SYNC_STAGE_RESTORED", $"run={restored.RunId} stage=actors status=Completed");

			// Every count and missing-identification row comes from the post-refresh authoritative set. This keeps
			// file existence, TMDB associations, and provider enrichment from exposing cached state from different moments.
			List<TmdbSynchronizationProblem> finalProblems = [];
			// successful counts files that had no usable association before and have one now;
			// enrichmentUpdates counts files already associated whose write time or metadata
			// changed; skipped counts the rest.
			int successful = 0, skipped = 0, enrichmentUpdates = 0;
			foreach (string file in finalFiles)
			{
				// A file that no longer exists becomes a problem even when cached metadata for it
				// is still present.
				bool exists = File.Exists(file);
				finalMetadata.TryGetValue(file, out TmdbMediaMetadata? current);
				if (!exists || !HasUsableFinalTmdbAssociation(library, file, current))
				{
					// The last problem already recorded for this path (compared
					// case-insensitively) is reused so its type and details are kept; a new one is
					// built only when none exists, with parsed season and episode only for series.
					TmdbSynchronizationProblem? existing = problems.LastOrDefault(problem => string.Equals(problem.FilePath, file, StringComparison.OrdinalIgnoreCase));
					finalProblems.Add(existing ?? CreateSynchronizationProblem(library, file, seriesContext ? ParseFileName(library, file) : null,
						exists ? "Sans correspondance TMDB" : "Fichier introuvable",
						exists ? "Aucune association TMDB valide n'est enregistrée pour ce fichier." : "Le fichier n'existe plus à cet emplacement."));
					continue;
				}
				initialMetadata.TryGetValue(file, out TmdbMediaMetadata? previous);
				// The null-forgiving operators hold here: previous passed the association check,
				// which returns false on null, and current passed the same check above.
				if (!HasUsableFinalTmdbAssociation(library, file, previous)) successful++;
				else if (previous!.FileLastWriteTimeUtc != current!.FileLastWriteTimeUtc || HasMeaningfulMetadataChange(previous, current)) enrichmentUpdates++;
				else skipped++;
			}
			// Failed lookups are problems whose type contains "sans correspondance" in any case;
			// every other problem, whatever its type, is counted in missingFiles.
			int failedLookups = finalProblems.Count(problem => problem.ProblemType.Contains("sans correspondance", StringComparison.OrdinalIgnoreCase));
			int missingFiles = finalProblems.Count - failedLookups;
			bool cacheSucceeded = castStageComplete && episodeStageComplete;
			// Finalize fails when either the episode or the actor stage did not complete, even
			// though the report is still built from the files.
			checkpoint.SetStage("finalize", cacheSucceeded ? "Completed" : "Failed", processed: finalFiles.Length, total: finalFiles.Length, failed: cacheSucceeded ? 0 : 1);
			return new TmdbSynchronizationReport(successful, skipped, failedLookups, 0, missingFiles, inspected, 0, enrichmentUpdates, [.. finalProblems]);
		}
		private async Task<bool> CacheCastPersonDetailsAsync(IEnumerable<TmdbMediaMetadata> mediaEntries,
			string language, IProgress<string>? progress, CancellationToken cancellationToken, TmdbSyncCheckpointStore checkpoint)
		{
			const int maximumConcurrentRequests = 4;
			// Collects cast members with a positive TMDB id across all entries, groups them by id
			// so a person in several titles is fetched once, keeps only groups that
			// NeedsCastDetailRefresh selects for this language, and uses the first occurrence of
			// each.
			List<TmdbCastMemberMetadata> members = mediaEntries
				.SelectMany(static metadata => metadata.Cast)
				.Where(static cast => cast.TmdbId > 0)
				.GroupBy(static cast => cast.TmdbId)
				.Where(group => NeedsCastDetailRefresh(group, language))
				.Select(static group => group.First())
				.ToList();
			// Nothing to refresh counts as a completed stage.
			if (members.Count == 0)
				return true;
			using SemaphoreSlim requestLimit = new(maximumConcurrentRequests);
			// Shared by all request tasks and only changed through Interlocked.Increment.
			int completed = 0;
			// Only ever moves from true to false, so the order in which tasks write it does not
			// change the result.
			bool complete = true;
			// ToArray starts every task at once; each one waits on the semaphore, so at most four
			// run the body below at a time.
			IEnumerable<Task> requests = members.Select(async member =>
			{
				// Awaited before the try, so a wait that is cancelled throws without reaching the
				// finally and never releases a slot it did not take.
				await requestLimit.WaitAsync(cancellationToken).ConfigureAwait(false);
				using BackgroundTaskScheduler.Lease lease = BackgroundTaskScheduler.Acquire(BackgroundWorkPriority.Maintenance, cancellationToken);
				try
				{
					TmdbPersonCacheResult result = await CacheRelatedPersonMetadataAsync(member.TmdbId, member.Name, member.ProfileLocalPath, language, cancellationToken).ConfigureAwait(false);
					// Each actor's outcome is stored in the checkpoint under its TMDB id.
					checkpoint.RecordActorResult(member.TmdbId, result);
					if (!result.Complete)
						complete = false;
				}
				catch (Exception exception) when (exception is HttpRequestException or JsonException or IOException or TimeoutException
					or TaskCanceledException or UnauthorizedAccessException or InvalidOperationException)
				{
					// These exceptions, cancellation included, only mark this actor as failed; the
					// other actors still run and Task.WhenAll does not fault because of them.
					complete = false;
					checkpoint.RecordActorResult(member.TmdbId, null, $"[{exception.GetType().Name}] {exception.Message}");
					progress?.Report($"Fiche acteur TMDB non synchronisée pour {member.Name} : {exception.Message}");
				}
				finally
				{
					// Progress is reported on every 25th completion and on the last one; with 60
					// members that is 25/60, 50/60 and 60/60.
					int done = Interlocked.Increment(ref completed);
					if (progress is not null && (done == members.Count || done % 25 == 0))
						progress.Report($"Portraits et fiches acteurs TMDB : {done}/{members.Count}");
					// Released in finally so a failed request still frees its slot for the next
					// member.
					requestLimit.Release();
				}
			}).ToArray();
			// Exceptions that the filter above does not match are not caught and surface here.
			await Task.WhenAll(requests).ConfigureAwait(false);
			return complete;
		}
		/// <summary>
		/// An empty path counts as valid because there is nothing to check; a zero-length file, or
		/// one whose length cannot be read (a missing file throws FileNotFoundException, an
		/// IOException), is invalid.
		/// </summary>
		private static bool ValidCachedPortrait(string? path)
		{
			if (string.IsNullOrWhiteSpace(path))
				return true;

			try
			{
				return new FileInfo(path).Length > 0;
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
				return false;
			}
		}
		/// <summary>
		/// Returns false only when original images are kept and the file name ends in -w342, -w500
		/// or -w780 in any case; for example "poster-w500.jpg" gives false, while "poster.jpg" or
		/// any path with KeepOriginalImages off gives true.
		/// </summary>
		internal static bool IsPreferredArtworkVariantReady(string? path)
		{
			return !CacheProfileService.Current.KeepOriginalImages || string.IsNullOrWhiteSpace(path) || !System.Text.RegularExpressions.Regex.IsMatch(
				Path.GetFileNameWithoutExtension(path),
				@"-w(?:342|500|780)$",
				System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
		}
		private static bool HasUsableTmdbAssociation(TmdbMediaMetadata? metadata)
		{
			// Either the entry's own id or its series id being positive is enough.
			return metadata is not null && (metadata.TmdbId > 0 || metadata.SeriesTmdbId is > 0);
		}
		/// <summary>
		/// Movie libraries need the entry's own TmdbId. Series need a series id, and when the file
		/// name yields a season and episode, the stored numbers must match and
		/// EpisodeAssociationVersion must be at least 1. For example, a file parsed as S02E05
		/// against metadata for S02E04 fails, while a file without parsed numbers passes on the
		/// series id alone.
		/// </summary>
		private static bool HasUsableFinalTmdbAssociation(MediaLibraryData library, string file, TmdbMediaMetadata? metadata)
		{
			if (metadata is null) return false;
			if (!IsSeriesLibrary(library.Type)) return metadata.TmdbId > 0;
			if (GetAssociatedSeriesId(metadata) <= 0) return false;
			ParsedFileName parsed = ParseFileName(library, file);
			return parsed.Season is { } season && season >= 0 && parsed.Episode is { } episode && episode >= 0
				? metadata.SeasonNumber == parsed.Season && metadata.EpisodeNumber == parsed.Episode
					&& metadata.EpisodeAssociationVersion >= 1
				: true;
		}
		/// <summary>
		/// Any difference returns true. Titles and text are compared case-sensitively, while media
		/// type and local paths are compared ignoring case, and a null cast counts as empty.
		/// </summary>
		private static bool HasMeaningfulMetadataChange(TmdbMediaMetadata previous, TmdbMediaMetadata current)
		{
			List<TmdbCastMemberMetadata> oldCast = previous.Cast ?? []; List<TmdbCastMemberMetadata> newCast = current.Cast ?? [];
			if (previous.TmdbId != current.TmdbId || previous.SeriesTmdbId != current.SeriesTmdbId || previous.SeasonNumber != current.SeasonNumber
				|| previous.EpisodeNumber != current.EpisodeNumber || !string.Equals(previous.MediaType, current.MediaType, StringComparison.OrdinalIgnoreCase)
				|| !string.Equals(previous.DisplayTitle, current.DisplayTitle, StringComparison.Ordinal)
				|| !string.Equals(previous.OriginalTitle, current.OriginalTitle, StringComparison.Ordinal)
				|| !string.Equals(previous.SortTitle, current.SortTitle, StringComparison.Ordinal)
				|| previous.SpecialEpisodeCount != current.SpecialEpisodeCount
				|| previous.SeriesStatusLoaded != current.SeriesStatusLoaded
				|| !string.Equals(previous.SeriesStatus, current.SeriesStatus, StringComparison.Ordinal)
				|| !string.Equals(previous.SecondaryText, current.SecondaryText, StringComparison.Ordinal)
				|| !string.Equals(previous.ReleaseYear, current.ReleaseYear, StringComparison.Ordinal)
				|| !string.Equals(previous.ContentRating, current.ContentRating, StringComparison.Ordinal)
				|| !string.Equals(previous.Genres, current.Genres, StringComparison.Ordinal)
				|| !string.Equals(previous.Directors, current.Directors, StringComparison.Ordinal)
				|| !string.Equals(previous.Writers, current.Writers, StringComparison.Ordinal)
				|| !string.Equals(previous.Producers, current.Producers, StringComparison.Ordinal)
				|| !string.Equals(previous.Countries, current.Countries, StringComparison.Ordinal)
				|| !string.Equals(previous.Studios, current.Studios, StringComparison.Ordinal)
				|| !string.Equals(previous.CollectionName, current.CollectionName, StringComparison.Ordinal)
				|| previous.CollectionId != current.CollectionId || previous.MovieCollectionLoaded != current.MovieCollectionLoaded || !string.Equals(previous.MovieReleaseDate, current.MovieReleaseDate, StringComparison.Ordinal)
				|| previous.TmdbRating != current.TmdbRating || !string.Equals(previous.Overview, current.Overview, StringComparison.Ordinal)
				|| !string.Equals(previous.SeriesOverview, current.SeriesOverview, StringComparison.Ordinal) || previous.SeriesOverviewLoaded != current.SeriesOverviewLoaded || !string.Equals(previous.PosterLocalPath, current.PosterLocalPath, StringComparison.OrdinalIgnoreCase)
				|| !string.Equals(previous.BackdropLocalPath, current.BackdropLocalPath, StringComparison.OrdinalIgnoreCase)
				|| previous.RuntimeMinutes != current.RuntimeMinutes || previous.Budget != current.Budget || previous.Revenue != current.Revenue
				|| !string.Equals(previous.TrailerUrl, current.TrailerUrl, StringComparison.Ordinal) || oldCast.Count != newCast.Count)
				return true;
			// The counts are equal by this point, so indexing newCast is in range; the cast is
			// compared in order, so reordering the same people counts as a change.
			for (int index = 0; index < oldCast.Count; index++)
				if (oldCast[index].TmdbId != newCast[index].TmdbId || !string.Equals(oldCast[index].Name, newCast[index].Name, StringComparison.Ordinal)
					|| !string.Equals(oldCast[index].Character, newCast[index].Character, StringComparison.Ordinal)
					|| !string.Equals(oldCast[index].ProfileLocalPath, newCast[index].ProfileLocalPath, StringComparison.OrdinalIgnoreCase))
					return true;
			return false;
		}
		private static TmdbSynchronizationProblem CreateSynchronizationProblem(MediaLibraryData library, string file,
			ParsedFileName? parsed, string problemType, string details)
		{
			// MediaTitle falls back to the file name without its extension when there is no parsed
			// query, and a null library name becomes empty.
			return new TmdbSynchronizationProblem
			{
				LibraryName = library.Name ?? string.Empty,
				FilePath = file,
				MediaTitle = parsed?.Query ?? Path.GetFileNameWithoutExtension(file),
				SeasonNumber = parsed?.Season,
				EpisodeNumber = parsed?.Episode,
				ProblemType = problemType,
				Details = details,
				DetectedUtc = DateTime.UtcNow
			};
		}
		private static TmdbMediaMetadata CloneCachedSeriesEpisode(TmdbMediaMetadata source, string file,
			ParsedFileName parsed, bool includeCast = false)
		{
			// Builds the episode record from an already cached series payload, without another TMDB request.
			string title = source.DisplayTitle ?? string.Empty;
			// Cuts the " — S" suffix so "Show — S01E02" becomes "Show" before the new episode code
			// is added; a match at index 0 is ignored.
			int separatorIndex = title.IndexOf(" — S", StringComparison.OrdinalIgnoreCase);
			if (separatorIndex > 0)
				title = title[..separatorIndex].Trim();
			// If nothing is left, the query parsed from the file name is used as the title.
			if (string.IsNullOrWhiteSpace(title))
				title = parsed.Query;
			// hasEpisode needs both numbers parsed and non-negative; sameEpisode means the cached
			// source already describes this exact episode.
			bool hasEpisode = parsed.Season is >= 0 && parsed.Episode is >= 0;
			bool sameEpisode = hasEpisode && source.SeasonNumber == parsed.Season && source.EpisodeNumber == parsed.Episode;
			// For a different episode, TmdbId falls back to the series id, and the overview,
			// secondary text, still, air date and episode-specific source-data keys are cleared.
			// EpisodeAssociationVersion is set to 0, so HasUsableFinalTmdbAssociation rejects the
			// record until it is associated again, and user edit flags for title, synopsis and
			// artwork are dropped. A source for S01E01 cloned for a file parsed as S01E03 gets the
			// title "Show — S01E03".
			return new TmdbMediaMetadata
			{
				FilePath = file,
				FileLastWriteTimeUtc = File.Exists(file) ? File.GetLastWriteTimeUtc(file) : DateTime.UtcNow,
				MetadataSchemaVersion = 6,
				MediaType = hasEpisode ? "episode" : source.MediaType,
				TmdbId = hasEpisode && !sameEpisode ? source.SeriesTmdbId ?? source.TmdbId : source.TmdbId,
				SeriesTmdbId = source.SeriesTmdbId ?? (string.Equals(source.MediaType, "tv", StringComparison.OrdinalIgnoreCase) ? source.TmdbId : null),
				SeasonNumber = hasEpisode ? parsed.Season : source.SeasonNumber,
				EpisodeNumber = hasEpisode ? parsed.Episode : source.EpisodeNumber,
				EpisodeAssociationVersion = sameEpisode ? source.EpisodeAssociationVersion : 0,
				EpisodeAirDate = sameEpisode ? source.EpisodeAirDate : string.Empty,
				EpisodeStillLocalPath = sameEpisode ? source.EpisodeStillLocalPath : null,
				EpisodeStillResolved = sameEpisode && source.EpisodeStillResolved,
				SpecialEpisodeCount = source.SpecialEpisodeCount,
				SpecialEpisodeCountLoaded = source.SpecialEpisodeCountLoaded,
				SeriesStatus = source.SeriesStatus,
				SeriesStatusLoaded = source.SeriesStatusLoaded,
				DisplayTitle = hasEpisode ? $"{title} — S{parsed.Season:00}E{parsed.Episode:00}" : source.DisplayTitle ?? string.Empty,
				SortTitle = source.SortTitle,
				OriginalTitle = source.OriginalTitle,
				MatchedQuery = parsed.Query,
				AssociationScope = source.AssociationScope,
				IsManualAssociation = source.IsManualAssociation,
				UserEditedFields = hasEpisode && !sameEpisode
					? source.UserEditedFields & ~(TmdbMediaEditedFields.Title | TmdbMediaEditedFields.Synopsis | TmdbMediaEditedFields.Artwork)
					: source.UserEditedFields,
				SecondaryText = hasEpisode && !sameEpisode ? string.Empty : source.SecondaryText,
				ReleaseYear = source.ReleaseYear,
				ContentRating = source.ContentRating,
				CertificationRatingsByCountry = new(source.CertificationRatingsByCountry, StringComparer.OrdinalIgnoreCase),
				Genres = source.Genres,
				Directors = source.Directors,
				Writers = source.Writers,
				Producers = source.Producers,
				Countries = source.Countries,
				Studios = source.Studios,
				CollectionName = source.CollectionName,
				CollectionId = source.CollectionId,
				MovieCollectionLoaded = source.MovieCollectionLoaded,
				MovieReleaseDate = source.MovieReleaseDate,
				TmdbRating = source.TmdbRating,
				Overview = hasEpisode && !sameEpisode ? string.Empty : source.Overview,
				SeriesOverview = !string.IsNullOrWhiteSpace(source.SeriesOverview) ? source.SeriesOverview : string.Equals(source.MediaType, "tv", StringComparison.OrdinalIgnoreCase) ? source.Overview : string.Empty,
				SeriesOverviewLoaded = source.SeriesOverviewLoaded || (string.Equals(source.MediaType, "tv", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(source.Overview)),
				PosterLocalPath = source.PosterLocalPath,
				SourceData = (source.SourceData ?? new()).Where(pair => !hasEpisode || sameEpisode || pair.Key is not ("Synopsis" or "EpisodeStill" or "Episode" or "EpisodeTitle")).ToDictionary(pair => pair.Key, pair => pair.Value),
				BackdropLocalPath = source.BackdropLocalPath,
				RuntimeMinutes = source.RuntimeMinutes,
				Budget = source.Budget,
				Revenue = source.Revenue,
				TrailerUrl = source.TrailerUrl,
				// Episode records drop the series cast unless it is requested, so a show-wide cache does not repeat it per episode.
				Cast = includeCast || !hasEpisode ? [.. source.Cast] : [],
				CastDataVersion = source.CastDataVersion,
				MatchedUtc = DateTime.UtcNow
			};
		}
		private async Task<TmdbMediaMetadata?> MatchFileAsync(MediaLibraryData library, string file,
			string language, string token, CancellationToken cancellationToken, bool includeCastImages = true,
			Action? onMovieConfirmationRequired = null)
		{
			// Series libraries use the library-aware parser, and movies use the parser that reads
			// only the file name.
			bool isSeries = IsSeriesLibrary(library.Type);
			ParsedFileName parsed = isSeries ? ParseFileName(library, file) : ParseMovieFileName(file);
			using IDisposable? elementScope = BackgroundTaskScheduler.EnterElementScope(BackgroundTaskElementResolver.Media(
				file,
				parsed.Query,
				file,
				null,
				null,
				null));
			// An empty query returns null before any TMDB request is made.
			if (string.IsNullOrWhiteSpace(parsed.Query))
				return null;
			// Both branches pass the library's certification country and artwork language
			// preference, resolved against the library language.
			TmdbMediaMetadata? metadata = isSeries
				? await MatchEpisodeOrSeriesAsync(parsed, language, token, cancellationToken, null, includeCastImages,
					library.CertificationCountry,
					ResolveArtworkLanguagePreference(library.ArtworkLanguagePreference, library.Language), false)
				: await MatchMovieAsync(parsed, file, language, token, cancellationToken, null, includeCastImages,
					library.CertificationCountry,
					ResolveArtworkLanguagePreference(library.ArtworkLanguagePreference, library.Language),
					onMovieConfirmationRequired);
			// The matched record keeps the query parsed from the file name.
			if (metadata is not null)
				metadata.MatchedQuery = parsed.Query;
			return metadata;
		}
		private async Task SearchMediaLanguageAsync(string query, int? year, string? normalizedType,
			IReadOnlyList<string> endpoints, string language, string token, HashSet<string>? primaryKeys,
			Dictionary<string, TmdbMediaSearchResult> results, CancellationToken cancellationToken,
			Action<string, string>? searchProgress = null)
		{
			// Each endpoint is searched in turn; a year filter goes only to "movie" (year) and
			// "tv" (first_air_date_year), so "multi" searches have no year filter.
			foreach (string endpoint in endpoints)
			{
				string url = $"search/{endpoint}?query={Uri.EscapeDataString(query)}" +
					$"&language={Uri.EscapeDataString(language)}&include_adult=false";
				if (endpoint == "movie" && year is not null)
					url += $"&year={year.Value}";
				else if (endpoint == "tv" && year is not null)
					url += $"&first_air_date_year={year.Value}";
				// An exception from this request stops the loop, and results merged from earlier
				// endpoints stay in the dictionary.
				TmdbSearchResponse response = await GetAssociationSearchJsonAsync<TmdbSearchResponse>(url, token, cancellationToken, searchProgress);
				searchProgress?.Invoke("BuildSearchRows", $"Search JSON received; results={response.Results?.Count ?? 0}");
				foreach (TmdbSearchResult raw in response.Results ?? [])
				{
					// Entries without a positive id are skipped.
					if (raw.Id <= 0)
						continue;
					// Only "multi" results carry their own media type; anything other than movie
					// or tv, such as people, is skipped.
					string? mediaType = endpoint == "multi" ? raw.MediaType?.Trim().ToLowerInvariant() : endpoint;
					if (mediaType is not ("movie" or "tv"))
						continue;
					// The title falls back to the search query, and the year comes from the
					// release date or, failing that, the first air date.
					TmdbMediaSearchResult result = new()
					{
						TmdbId = raw.Id,
						MediaType = mediaType,
						Title = FirstNonEmpty([raw.Title, raw.Name, raw.OriginalTitle, raw.OriginalName, query]),
						OriginalTitle = FirstNonEmpty([raw.OriginalTitle, raw.OriginalName, raw.Title, raw.Name]),
						Overview = raw.Overview ?? string.Empty,
						Year = GetYear(FirstNonEmpty([raw.ReleaseDate, raw.FirstAirDate])),
						Popularity = raw.Popularity,
						PosterPath = raw.PosterPath,
						GenreIds = [.. raw.GenreIds]
					};
					// Keys such as "movie:123" let the first result seen win across endpoints and
					// calls, while primaryKeys records every key found, duplicates included.
					string key = GetSearchKey(result);
					if (!results.ContainsKey(key))
						results[key] = result;
					primaryKeys?.Add(key);
				}
			}
		}
		internal async Task<int?> GetAssociationCandidateRuntimeAsync(TmdbMediaSearchResult result,
			string language, CancellationToken cancellationToken)
		{
			string? token = _credentials.LoadToken();
			// With no stored token or a non-positive id, null is returned without a request.
			return string.IsNullOrWhiteSpace(token) || result.TmdbId <= 0 ? null
				: await GetSearchResultRuntimeAsync(result, ResolveLanguage(language), token, cancellationToken).ConfigureAwait(false);
		}
		private async Task<int?> GetSearchResultRuntimeAsync(TmdbMediaSearchResult result, string language, string token,
			CancellationToken cancellationToken, Action<string, string>? searchProgress = null)
		{
			// A movie runtime comes from the canonical movie lookup and is also stored on the
			// result; series use the TV detail instead.
			if (string.Equals(result.MediaType, "movie", StringComparison.OrdinalIgnoreCase))
			{
				(_, TmdbMovieRuntime movieRuntime) = await GetCanonicalAssociationMovieAsync(result.TmdbId, token, BackgroundWorkPriority.Interaction, cancellationToken, searchProgress).ConfigureAwait(false);
				result.SetTmdbCandidateRuntime(movieRuntime);
				return movieRuntime.Minutes;
			}
			TmdbTvDetail detail = await GetAssociationSearchJsonAsync<TmdbTvDetail>($"tv/{result.TmdbId}?language={Uri.EscapeDataString(language)}", token, cancellationToken, searchProgress);
			// Takes the first positive episode runtime, so [0, 45, 50] gives 45; when there is
			// none, the result is null.
			int runtime = detail.EpisodeRunTime.FirstOrDefault(value => value > 0);
			return runtime > 0 ? runtime : null;
		}
		private static bool IsAnimeSearchResult(TmdbMediaSearchResult result)
		{
			// 16 is TMDB's animation genre.
			return result.GenreIds.Contains(16);
		}
		private static string GetSearchKey(TmdbMediaSearchResult result)
		{
			return $"{result.MediaType}:{result.TmdbId}";
		}
		private static int ScoreSearchResult(TmdbMediaSearchResult result, string query, int? year)
		{
			// The best name-match score over the normalized title and original title;
			// DefaultIfEmpty makes it 0 when both are blank.
			int score = new[] { result.Title, result.OriginalTitle }
				.Where(value => !string.IsNullOrWhiteSpace(value))
				.Select(NormalizeTitle)
				.Select(name => ScoreNameMatch(name, query))
				.DefaultIfEmpty()
				.Max();
			// The year bonus applies only when a year was requested and equals the result's year;
			// for example, a name score of 70 with a matching year gives 95.
			if (year.HasValue && result.Year == year)
				score += 25;
			return score;
		}

}
