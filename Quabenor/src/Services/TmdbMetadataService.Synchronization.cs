using System.Net;
using System.Net.Http;
using System.Text.Json;
using FusePlayer.Models;

namespace FusePlayer.Services;

/// <summary>
/// Library synchronization: each file is matched to a film, or to a series and its episode, the
/// records and artwork are stored, then the episode, collection and actor stages run. Progress is
/// checkpointed, so a paused or interrupted run resumes where it stopped.
/// </summary>
public sealed partial class TmdbMetadataService
{
    public async Task<TmdbSynchronizationReport> SynchronizeLibraryAsync(
        MediaLibraryData library,
        IReadOnlyCollection<string> files,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default,
        bool forceRefresh = false,
        string? synchronizationKey = null,
        bool resume = false)
    {
        string? token = _credentials.LoadToken();
        if (string.IsNullOrWhiteSpace(token)) throw new TmdbNotConfiguredException();
        _repository.PrepareCatalogFromLegacy();
        string language = ResolveLanguage(library.Language);
        bool seriesContext = IsSeriesLibrary(library.Type);
        string[] targets = files.Where(static file => !string.IsNullOrWhiteSpace(file))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var checkpoint = new TmdbSyncCheckpointStore(
            string.IsNullOrWhiteSpace(synchronizationKey) ? LibraryIndexStore.GetLibraryKey(library) : synchronizationKey,
            library.Name ?? string.Empty);
        TmdbSyncCheckpointStore.Snapshot restored = checkpoint.Begin(TmdbSyncCheckpointStore.Signature(targets), resume);
        IReadOnlyDictionary<string, TmdbMediaMetadata> initial = LoadCachedMetadataForFiles(targets);

        // Libraries of other videos carry no TMDB data: every stage completes with nothing to do.
        if (!SupportsMetadata(library.Type))
        {
            foreach (string stage in new[] { TmdbSyncCheckpointStore.Metadata, TmdbSyncCheckpointStore.Episodes, TmdbSyncCheckpointStore.Actors })
                checkpoint.SetStage(stage, "Completed", targets.Length, targets.Length);
            return new TmdbSynchronizationReport(0, 0, 0, targets.Length, 0, targets.Length, 0, 0, []);
        }

        var problems = new List<TmdbSynchronizationProblem>();
        if (restored.Completed(TmdbSyncCheckpointStore.Metadata))
        {
            BackgroundSchedulerTrace.Event("SYNC_STAGE_RESTORED", $"run={restored.RunId} stage=metadata status=Completed");
        }
        else
        {
            await SynchronizeMetadataStageAsync(library, targets, initial, problems, language, token, progress,
                cancellationToken, forceRefresh, checkpoint).ConfigureAwait(false);
        }
        return await CompleteSynchronizationStagesAsync(library, targets, initial, problems, targets.Length, language,
            seriesContext, token, progress, cancellationToken, forceRefresh, checkpoint, restored).ConfigureAwait(false);
    }

    /// <summary>
    /// Matches every file that has no usable association yet (all of them when forced). A file
    /// already associated is kept, which is what lets an interrupted run resume. A token TMDB
    /// refuses stops the run as not configured; other source failures become problems to retry.
    /// </summary>
    private async Task SynchronizeMetadataStageAsync(
        MediaLibraryData library,
        string[] files,
        IReadOnlyDictionary<string, TmdbMediaMetadata> initial,
        List<TmdbSynchronizationProblem> problems,
        string language,
        string token,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        bool forceRefresh,
        TmdbSyncCheckpointStore checkpoint)
    {
        bool seriesContext = IsSeriesLibrary(library.Type);
        int processed = 0, errors = 0;
        checkpoint.SetStage(TmdbSyncCheckpointStore.Metadata, "Running", files.Length);
        foreach (string file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            initial.TryGetValue(file, out TmdbMediaMetadata? cached);
            bool keep = File.Exists(file) is false
                || cached is not null && HasUsableFinalTmdbAssociation(library, file, cached)
                    && IsCachedMetadataCompatibleWithFile(library, file, cached)
                    && (!forceRefresh || cached.IsManualAssociation);
            if (!keep)
            {
                bool confirmationRequired = false;
                try
                {
                    TmdbMediaMetadata? metadata = await MatchFileAsync(library, file, language, token, cancellationToken,
                        onMovieConfirmationRequired: () => confirmationRequired = true).ConfigureAwait(false);
                    if (metadata is null)
                    {
                        problems.Add(CreateSynchronizationProblem(library, file, seriesContext ? ParseFileName(library, file) : ParseMovieFileName(file),
                            "Sans correspondance TMDB",
                            confirmationRequired
                                ? "Plusieurs films TMDB peuvent correspondre : choisissez l’association."
                                : "Aucun résultat TMDB ne correspond au nom de ce fichier."));
                    }
                    else
                    {
                        metadata.FilePath = file;
                        metadata.AssociationScope = seriesContext ? GetSeriesAssociationScope(library, file) : string.Empty;
                        metadata.FileLastWriteTimeUtc = File.GetLastWriteTimeUtc(file);
                        metadata.MatchedUtc = DateTime.UtcNow;
                        if (cached is not null) KeepUserEdits(cached, metadata);
                        SaveMetadata(metadata);
                    }
                }
                catch (HttpRequestException exception) when (exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    checkpoint.SetStage(TmdbSyncCheckpointStore.Metadata, "Failed", files.Length, processed, errors + 1);
                    throw new TmdbNotConfiguredException("TMDB refuse le jeton enregistré.", exception);
                }
                catch (Exception exception) when (exception is HttpRequestException or JsonException or IOException
                    || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
                {
                    errors++;
                    problems.Add(CreateSynchronizationProblem(library, file, seriesContext ? ParseFileName(library, file) : null,
                        "Erreur TMDB", exception.Message));
                    progress?.Report($"TMDB indisponible pour {Path.GetFileName(file)} : {exception.Message}");
                }
            }
            processed++;
            progress?.Report($"TMDB — {Path.GetFileName(file)} ({processed}/{files.Length})");
            checkpoint.SetStage(TmdbSyncCheckpointStore.Metadata, "Running", files.Length, processed, errors);
        }
        checkpoint.SetStage(TmdbSyncCheckpointStore.Metadata, "Completed", files.Length, processed, errors);
    }

    /// <summary>Every record of the shared catalogue, by file path.</summary>
    internal static IReadOnlyDictionary<string, TmdbMediaMetadata> LoadAll() => MediaRepository.Shared.Load();

    /// <summary>Fields the user edited on the stored record survive a new match of the same title.</summary>
    private static void KeepUserEdits(TmdbMediaMetadata previous, TmdbMediaMetadata current)
    {
        TmdbMediaEditedFields edited = previous.UserEditedFields;
        // The same title is the same series for series files, the same film otherwise.
        bool sameTitle = GetAssociatedSeriesId(previous) > 0
            ? GetAssociatedSeriesId(previous) == GetAssociatedSeriesId(current)
            : previous.TmdbId == current.TmdbId;
        if (edited == TmdbMediaEditedFields.None || !sameTitle) return;
        if (edited.HasFlag(TmdbMediaEditedFields.DisplayTitle)) current.DisplayTitle = previous.DisplayTitle;
        if (edited.HasFlag(TmdbMediaEditedFields.SortTitle)) current.SortTitle = previous.SortTitle;
        if (edited.HasFlag(TmdbMediaEditedFields.Overview)) current.Overview = previous.Overview;
        if (edited.HasFlag(TmdbMediaEditedFields.SeriesOverview)) current.SeriesOverview = previous.SeriesOverview;
        if (edited.HasFlag(TmdbMediaEditedFields.Poster)) current.PosterLocalPath = previous.PosterLocalPath;
        if (edited.HasFlag(TmdbMediaEditedFields.Backdrop)) current.BackdropLocalPath = previous.BackdropLocalPath;
        if (edited.HasFlag(TmdbMediaEditedFields.ReleaseYear)) current.ReleaseYear = previous.ReleaseYear;
        if (edited.HasFlag(TmdbMediaEditedFields.ContentRating)) current.ContentRating = previous.ContentRating;
        current.UserEditedFields = edited;
        current.IsManualAssociation = previous.IsManualAssociation;
    }

    /// <summary>
    /// Builds the record of a film: the given search result, or the one the automatic association
    /// accepts for the file. Null when no film is accepted.
    /// </summary>
    private async Task<TmdbMediaMetadata?> MatchMovieAsync(
        ParsedFileName parsed,
        string file,
        string language,
        string token,
        CancellationToken cancellationToken,
        TmdbSearchResult? selected = null,
        bool populateExternalIdentityCache = true,
        string? certificationCountry = null,
        string? artworkLanguage = null,
        Action? onMovieConfirmationRequired = null)
    {
        TmdbSearchResult? result = selected
            ?? await FindAutomaticMovieAsync(file, language, token, cancellationToken, onMovieConfirmationRequired).ConfigureAwait(false);
        if (result is null || result.Id <= 0) return null;
        TmdbMovieDetail movie = await GetAsync<TmdbMovieDetail>(
            $"movie/{result.Id}?language={Uri.EscapeDataString(language)}&append_to_response=credits,videos,release_dates",
            token, cancellationToken).ConfigureAwait(false);
        if (movie.Id != result.Id) throw new JsonException($"TMDB movie identity mismatch: expected {result.Id}, received {movie.Id}.");

        string title = FirstNonEmpty(movie.Title, result.Title, movie.OriginalTitle, parsed.Query);
        string preferredPoster = await ResolvePreferredPosterPathAsync("movie", movie.Id, movie.PosterPath ?? string.Empty, token,
            cancellationToken, artworkLanguage).ConfigureAwait(false);
        string? poster = await CachePreferredPosterAsync(preferredPoster, movie.PosterPath ?? string.Empty, "movie", movie.Id, token,
            cancellationToken).ConfigureAwait(false);
        string? backdrop = await CacheImageAsync(movie.BackdropPath, "backdrop-movie", movie.Id, token, cancellationToken).ConfigureAwait(false);
        List<TmdbCastMemberMetadata> cast = populateExternalIdentityCache
            ? await CacheCastImagesAsync(movie.Credits, token, cancellationToken).ConfigureAwait(false)
            : CastWithoutDownloads(movie.Credits, null, null);
        string overview = await ResolveOverviewFallbackAsync(movie.Overview, language, movie.OriginalLanguage,
            fallback => FetchEnglishOverviewAsync("movie", movie.Id, fallback, token, cancellationToken), cancellationToken).ConfigureAwait(false);
        string? trailer = FindTrailerUrl(movie.Videos);
        var metadata = new TmdbMediaMetadata
        {
            FilePath = file,
            MetadataSchemaVersion = CurrentMetadataSchemaVersion,
            MediaType = "movie",
            TmdbId = movie.Id,
            DisplayTitle = title,
            SortTitle = title,
            OriginalTitle = FirstNonEmpty(movie.OriginalTitle, result.OriginalTitle, title),
            MatchedQuery = parsed.Query,
            ReleaseYear = GetYear(FirstNonEmpty(movie.ReleaseDate, result.ReleaseDate))?.ToString() ?? string.Empty,
            MovieReleaseDate = NormalizeMovieSagaDate(movie.ReleaseDate ?? string.Empty),
            Overview = overview,
            RuntimeMinutes = movie.Runtime > 0 ? movie.Runtime : null,
            Genres = BuildGenres(movie.Genres),
            ContentRating = ResolveMovieContentRating(movie.ReleaseDates, language, certificationCountry),
            CertificationRatingsByCountry = BuildMovieCertificationRatings(movie.ReleaseDates),
            Directors = BuildCrewNames(movie.Credits, "Director"),
            Writers = BuildCrewNames(movie.Credits, "Writer", "Screenplay", "Story"),
            Producers = BuildCrewNames(movie.Credits, "Producer", "Executive Producer", "Co-Producer"),
            Countries = BuildNames(movie.ProductionCountries),
            Studios = BuildNames(movie.ProductionCompanies),
            Budget = movie.Budget > 0 ? movie.Budget : null,
            Revenue = movie.Revenue > 0 ? movie.Revenue : null,
            TmdbRating = NormalizeRating(movie.VoteAverage),
            TrailerUrl = trailer,
            CollectionId = movie.BelongsToCollection?.Id is > 0 ? movie.BelongsToCollection.Id : null,
            CollectionName = movie.BelongsToCollection?.Id is > 0 ? movie.BelongsToCollection.Name ?? string.Empty : string.Empty,
            MovieCollectionLoaded = true,
            PosterLocalPath = poster,
            BackdropLocalPath = backdrop,
            Cast = cast,
            CastDataVersion = 1,
            MatchedUtc = DateTime.UtcNow
        };
        metadata.SourceData["Poster"] = SourceData.Verified(!string.IsNullOrWhiteSpace(movie.PosterPath)) with { SynchronizationFailed = !string.IsNullOrWhiteSpace(movie.PosterPath) && poster is null };
        metadata.SourceData["Backdrop"] = SourceData.Verified(!string.IsNullOrWhiteSpace(movie.BackdropPath)) with { SynchronizationFailed = !string.IsNullOrWhiteSpace(movie.BackdropPath) && backdrop is null };
        metadata.SourceData["Synopsis"] = SourceData.Verified(!string.IsNullOrWhiteSpace(overview));
        metadata.SourceData["Trailer"] = SourceData.Verified(!string.IsNullOrWhiteSpace(trailer));
        return metadata;
    }

    /// <summary>
    /// Builds the record of a series file: the episode named by the file's season and episode
    /// numbers, or the series itself when the name gives none. Null when no series matches the
    /// name, or the series has no such episode.
    /// </summary>
    private async Task<TmdbMediaMetadata?> MatchEpisodeOrSeriesAsync(
        ParsedFileName parsed,
        string language,
        string token,
        CancellationToken cancellationToken,
        TmdbSearchResult? selected = null,
        bool populateExternalIdentityCache = true,
        string? certificationCountry = null,
        string? artworkLanguage = null,
        bool fetchEpisodeCast = false)
    {
        TmdbSearchResult? series = selected ?? await FindSeriesAsync(parsed, language, token, cancellationToken).ConfigureAwait(false);
        if (series is null || series.Id <= 0) return null;
        TmdbTvDetail tv = await GetAsync<TmdbTvDetail>(
            $"tv/{series.Id}?language={Uri.EscapeDataString(language)}&append_to_response=credits,aggregate_credits,content_ratings,videos",
            token, cancellationToken, useCache: true).ConfigureAwait(false);
        if (tv.Id != series.Id) throw new JsonException($"TMDB series identity mismatch: expected {series.Id}, received {tv.Id}.");

        bool hasEpisode = parsed.Season is >= 0 && parsed.Episode is >= 0;
        TmdbEpisodeDetail? episode = null;
        if (hasEpisode)
        {
            episode = await GetAsync<TmdbEpisodeDetail>(
                $"tv/{tv.Id}/season/{parsed.Season!.Value}/episode/{parsed.Episode!.Value}?language={Uri.EscapeDataString(language)}"
                + (fetchEpisodeCast ? "&append_to_response=credits" : string.Empty),
                token, cancellationToken, allowMissing: true).ConfigureAwait(false);
            if (episode is null) return null;
            if (episode.Id <= 0) throw new JsonException("La réponse TMDB ne contient pas une identité d’épisode valide.");
        }

        string seriesTitle = FirstNonEmpty(tv.Name, series.Name, tv.OriginalName, parsed.Query);
        string seriesOverview = await ResolveOverviewFallbackAsync(tv.Overview, language, tv.OriginalLanguage,
            fallback => FetchEnglishOverviewAsync("tv", tv.Id, fallback, token, cancellationToken), cancellationToken).ConfigureAwait(false);
        string preferredPoster = await ResolvePreferredPosterPathAsync("tv", tv.Id, tv.PosterPath ?? string.Empty, token,
            cancellationToken, artworkLanguage).ConfigureAwait(false);
        string? poster = await CachePreferredPosterAsync(preferredPoster, tv.PosterPath ?? string.Empty, "tv", tv.Id, token,
            cancellationToken).ConfigureAwait(false);
        string? backdrop = await CacheImageAsync(tv.BackdropPath, "backdrop-tv", tv.Id, token, cancellationToken).ConfigureAwait(false);
        List<TmdbCastMemberMetadata> cast = populateExternalIdentityCache
            ? await CacheCastImagesAsync(tv.Credits, token, cancellationToken, tv.AggregateCredits).ConfigureAwait(false)
            : CastWithoutDownloads(tv.Credits, tv.AggregateCredits, null);
        string? trailer = FindTrailerUrl(tv.Videos);
        int episodeRunTime = tv.EpisodeRunTime.FirstOrDefault(value => value > 0);
        var metadata = new TmdbMediaMetadata
        {
            MetadataSchemaVersion = CurrentMetadataSchemaVersion,
            MediaType = hasEpisode ? "episode" : "tv",
            TmdbId = episode?.Id ?? tv.Id,
            SeriesTmdbId = tv.Id,
            SeasonNumber = parsed.Season,
            EpisodeNumber = parsed.Episode,
            EpisodeAssociationVersion = hasEpisode ? 1 : 0,
            DisplayTitle = hasEpisode ? $"{seriesTitle} — S{parsed.Season:00}E{parsed.Episode:00}" : seriesTitle,
            SortTitle = hasEpisode ? $"{seriesTitle} — S{parsed.Season:00}E{parsed.Episode:00}" : seriesTitle,
            OriginalTitle = FirstNonEmpty(tv.OriginalName, series.OriginalName, seriesTitle),
            MatchedQuery = parsed.Query,
            SecondaryText = episode?.Name?.Trim() ?? string.Empty,
            SeriesStatus = tv.Status ?? string.Empty,
            SeriesStatusLoaded = true,
            ReleaseYear = GetYear(FirstNonEmpty(tv.FirstAirDate, series.FirstAirDate))?.ToString() ?? string.Empty,
            ContentRating = ResolveTvContentRating(tv.ContentRatings, language, certificationCountry),
            CertificationRatingsByCountry = BuildTvCertificationRatings(tv.ContentRatings),
            Genres = BuildGenres(tv.Genres),
            Directors = BuildCrewNames(tv.Credits, "Director"),
            Writers = BuildCrewNames(tv.Credits, "Writer", "Screenplay", "Story"),
            Producers = BuildCrewNames(tv.Credits, "Producer", "Executive Producer", "Co-Producer"),
            Countries = BuildNames(tv.ProductionCountries),
            Studios = BuildNames(tv.ProductionCompanies),
            TmdbRating = NormalizeRating(episode?.VoteAverage is > 0 ? episode.VoteAverage : tv.VoteAverage),
            TrailerUrl = trailer,
            Overview = seriesOverview,
            SeriesOverview = seriesOverview,
            SeriesOverviewLoaded = true,
            RuntimeMinutes = episode?.Runtime is > 0 ? episode.Runtime : episodeRunTime > 0 ? episodeRunTime : null,
            PosterLocalPath = poster,
            BackdropLocalPath = backdrop,
            Cast = cast,
            CastDataVersion = 2,
            MatchedUtc = DateTime.UtcNow
        };
        if (episode is not null)
        {
            metadata.EpisodeAirDate = episode.AirDate ?? string.Empty;
            metadata.Overview = await ResolveOverviewFallbackAsync(episode.Overview, language, tv.OriginalLanguage,
                fallback => FetchEnglishEpisodeOverviewAsync(tv.Id, parsed.Season!.Value, parsed.Episode!.Value, fallback, token, cancellationToken),
                cancellationToken).ConfigureAwait(false);
            metadata.EpisodeStillLocalPath = await CacheImageAsync(episode.StillPath, "episode-still", episode.Id, token, cancellationToken).ConfigureAwait(false);
            metadata.EpisodeStillResolved = string.IsNullOrWhiteSpace(episode.StillPath) || metadata.EpisodeStillLocalPath is not null;
            metadata.SourceData["Episode"] = SourceData.Verified(true);
            metadata.SourceData["EpisodeTitle"] = SourceData.Verified(SourceData.HasDescriptiveEpisodeTitle(episode.Name, parsed.Episode));
            metadata.SourceData["EpisodeStill"] = SourceData.Verified(!string.IsNullOrWhiteSpace(episode.StillPath)) with { SynchronizationFailed = !metadata.EpisodeStillResolved };
            if (fetchEpisodeCast && episode.Credits?.Cast is { Count: > 0 })
                metadata.Cast = await CacheCastImagesAsync(episode.Credits, token, cancellationToken, tv.AggregateCredits).ConfigureAwait(false);
        }
        metadata.SourceData["Poster"] = SourceData.Verified(!string.IsNullOrWhiteSpace(tv.PosterPath)) with { SynchronizationFailed = !string.IsNullOrWhiteSpace(tv.PosterPath) && poster is null };
        metadata.SourceData["Backdrop"] = SourceData.Verified(!string.IsNullOrWhiteSpace(tv.BackdropPath)) with { SynchronizationFailed = !string.IsNullOrWhiteSpace(tv.BackdropPath) && backdrop is null };
        metadata.SourceData["Synopsis"] = SourceData.Verified(!string.IsNullOrWhiteSpace(metadata.Overview));
        metadata.SourceData["Trailer"] = SourceData.Verified(!string.IsNullOrWhiteSpace(trailer));
        return metadata;
    }

    /// <summary>
    /// Searches the series by the parsed title, first with the year when the name has one, then
    /// without it. The best result must at least contain the title (score 65).
    /// </summary>
    private async Task<TmdbSearchResult?> FindSeriesAsync(ParsedFileName parsed, string language, string token, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(parsed.Query)) return null;
        foreach (int? year in parsed.Year is null ? new int?[] { null } : new int?[] { parsed.Year, null })
        {
            string route = $"search/tv?query={Uri.EscapeDataString(parsed.Query)}&language={Uri.EscapeDataString(language)}&include_adult=false"
                + (year is null ? string.Empty : $"&first_air_date_year={year.Value}");
            TmdbSearchResponse response = await GetAsync<TmdbSearchResponse>(route, token, cancellationToken, useCache: true).ConfigureAwait(false);
            TmdbSearchResult? best = PickBestResult(response?.Results?.Where(result => result.Id > 0), parsed.Query, parsed.Year);
            if (best is not null && ScoreResult(best, parsed.Query, null) >= 65) return best;
        }
        return null;
    }

    /// <summary>
    /// One page of search/movie results, ranked by their position in it. The results are kept
    /// ten minutes per route and credentials. A final-S or local-match search keeps only results
    /// whose title or original title has the same key as the query.
    /// </summary>
    private async Task<IReadOnlyList<TmdbSearchResult>> SearchMoviesAsync(
        string credentialKey,
        string query,
        string language,
        int? year,
        string? credentials = null,
        BackgroundWorkPriority? priority = null,
        CancellationToken cancellationToken = default,
        bool finalSingleTerm = false,
        bool localMatches = false)
    {
        if (string.IsNullOrWhiteSpace(query)) return [];
        string? token = credentials ?? _credentials.LoadToken();
        if (string.IsNullOrWhiteSpace(token)) throw new TmdbNotConfiguredException();
        string route = $"search/movie?query={Uri.EscapeDataString(query)}&language={Uri.EscapeDataString(language)}&include_adult=false"
            + (year is null ? string.Empty : $"&year={year.Value}");
        string cacheKey = $"{nameof(TmdbSearchResponse)}:{credentialKey}:{route}";
        TmdbSearchResponse response;
        if (_movieAssociationResponses.TryGetValue(cacheKey, out var cached) && cached.FetchedUtc > DateTimeOffset.UtcNow)
        {
            response = (TmdbSearchResponse)cached.Response;
        }
        else
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (finalSingleTerm) deadline.CancelAfter(InteractiveFinalSQueryDeadline);
            response = await GetAsync<TmdbSearchResponse>(route, token, deadline.Token, false, priority).ConfigureAwait(false);
            if (_movieAssociationResponses.Count >= 192) _movieAssociationResponses.Clear();
            _movieAssociationResponses[cacheKey] = (DateTimeOffset.UtcNow.AddMinutes(10), response);
        }
        string key = MovieAssociationMatchingService.Key(query);
        var results = new List<TmdbSearchResult>();
        int position = 0;
        foreach (TmdbSearchResult result in response.Results ?? [])
        {
            position++;
            if (result.Id <= 0) continue;
            if ((finalSingleTerm || localMatches) && MovieAssociationMatchingService.Key(result.Title) != key
                && MovieAssociationMatchingService.Key(result.OriginalTitle) != key) continue;
            result.Position ??= position;
            results.Add(result);
        }
        return results;
    }

    /// <summary>The runtime of the file itself, read within 12 seconds; null when it cannot be read.</summary>
    private async Task<double?> GetActualEpisodeMinutesAsync(string path, CancellationToken cancellationToken)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        try { return await MovieAssociationMatchingService.GetLocalMinutesAsync(path, deadline.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return null; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            BackgroundSchedulerTrace.Event("MOVIE_ASSOCIATION_DURATION_UNAVAILABLE", "file=" + Path.GetFileName(path) + " error=" + exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// The leading candidate names the film exactly and no year contradicts it, so broader
    /// searches are not needed.
    /// </summary>
    private static bool HasStrongImplicitRequestTitle(RankedMovie[] ranked) =>
        ranked.Length > 0 && ranked[0].Evidence.Exact && !ranked[0].Evidence.YearConflict;

    /// <summary>Loads a candidate's canonical detail; an unavailable detail leaves its runtime unknown.</summary>
    private async Task<bool> LoadMovieCandidateDetailAsync(MovieCandidate candidate, string credentials,
        BackgroundWorkPriority priority, CancellationToken cancellationToken)
    {
        try
        {
            var (detail, runtime) = await GetCanonicalAssociationMovieAsync(candidate.Result.Id, credentials, priority, cancellationToken).ConfigureAwait(false);
            candidate.Detail = detail;
            candidate.TmdbRuntime = runtime;
            candidate.Titles.AddRange([detail.Title, detail.OriginalTitle]);
            candidate.Titles.AddRange((detail.AlternativeTitles?.Titles ?? []).Select(entry => entry.Title));
            candidate.Titles.AddRange((detail.Translations?.Translations ?? [])
                .Where(entry => entry.Language is "fr" or "en").Select(entry => entry.Data?.Title));
            candidate.Collection = detail.BelongsToCollection?.Id is > 0 ? detail.BelongsToCollection.Name : null;
            return true;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested
            && (exception is JsonException or OperationCanceledException
                || exception is HttpRequestException { StatusCode: not (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) }))
        {
            candidate.TmdbRuntime = new TmdbMovieRuntime(candidate.Result.Id, null, TmdbMovieRuntimeSource.Unavailable);
            BackgroundSchedulerTrace.Event("MOVIE_ASSOCIATION_PARTIAL", $"movie={candidate.Result.Id} cause={exception.GetType().Name}");
            return false;
        }
    }

    public Task<TmdbMediaMetadata> EnrichMediaAsync(TmdbMediaMetadata metadata, string? language = null,
        CancellationToken cancellationToken = default, bool saveSourceData = true) =>
        EnrichAsync(metadata, cancellationToken, ResolveLanguage(language), saveSourceData);

    /// <summary>English overview of a film or series, used when the library language has none.</summary>
    private async Task<string?> FetchEnglishOverviewAsync(string mediaType, int id, string language, string token, CancellationToken cancellationToken)
    {
        string route = $"{(mediaType == "tv" ? "tv" : "movie")}/{id}?language={Uri.EscapeDataString(language)}";
        return mediaType == "tv"
            ? (await GetAsync<TmdbTvDetail>(route, token, cancellationToken, useCache: true).ConfigureAwait(false))?.Overview
            : (await GetAsync<TmdbMovieDetail>(route, token, cancellationToken, useCache: true).ConfigureAwait(false))?.Overview;
    }

    private async Task<string?> FetchEnglishEpisodeOverviewAsync(int seriesId, int season, int episode, string language, string token, CancellationToken cancellationToken) =>
        (await GetAsync<TmdbEpisodeDetail>($"tv/{seriesId}/season/{season}/episode/{episode}?language={Uri.EscapeDataString(language)}",
            token, cancellationToken, useCache: true).ConfigureAwait(false))?.Overview;

    private async Task<string?> FetchEnglishTvSeasonOverviewAsync(int seriesId, int season, string language, string token, CancellationToken cancellationToken) =>
        (await GetAsync<TmdbTvSeasonDetail>($"tv/{seriesId}/season/{season}?language={Uri.EscapeDataString(language)}",
            token, cancellationToken, useCache: true).ConfigureAwait(false))?.Overview;

    /// <summary>"Saison N", or "Épisodes spéciaux" for season 0, in French; English otherwise.</summary>
    private static string GeneratedSeasonName(int seasonNumber, string? language)
    {
        bool french = ResolveLanguage(language).StartsWith("fr", StringComparison.OrdinalIgnoreCase);
        return seasonNumber == 0
            ? french ? "Épisodes spéciaux" : "Specials"
            : french ? $"Saison {seasonNumber}" : $"Season {seasonNumber}";
    }

    /// <summary>
    /// The number of distinct specials (season 0) TMDB lists for a series; null when the series
    /// has no season 0 or the season cannot be read.
    /// </summary>
    private async Task<int?> LoadSpecialEpisodeCountAsync(int seriesId, string language, string token, CancellationToken cancellationToken)
    {
        try
        {
            TmdbTvSeasonDetail? season = await GetAsync<TmdbTvSeasonDetail>(
                $"tv/{seriesId}/season/0?language={Uri.EscapeDataString(language)}", token, cancellationToken, allowMissing: true).ConfigureAwait(false);
            return season?.Episodes.Where(episode => episode is not null && episode.EpisodeNumber >= 0)
                .Select(episode => episode.EpisodeNumber).Distinct().Count();
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException
            || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }
}
