/*
 * Searches TMDB for movies that match a parsed filename, merges and re-scores the results,
 * enriches the top candidates with detail and collection release order, and decides whether the
 * best match is clear enough to accept without asking. It also fetches movie saga facts and
 * collection details behind per-item and global retry delays. For series, it re-requests the root
 * and season structure when stored counts look incomplete, and persists an exponential retry
 * schedule. Series structure work shares one semaphore, and concurrent recoveries for the same
 * series share one task.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FusePlayer.Services;

public sealed partial class TmdbMetadataService
{
    /// <summary>
    /// Searches in stages: year-bound filename variants first, then wider searches (no year,
    /// English, base title) unless a strong unnumbered match already exists. After that it enriches
    /// up to six leading candidates two at a time, marks collection order for numbered titles, and
    /// waits for the measured duration before the final ranking. The returned flag is false when
    /// any detail or collection load failed.
    /// </summary>
    private async Task<MovieMatches> FindMovieMatchesAsync(string path,
        MovieAssociationMatchingService.Input input, string language,
        string credentials, bool interactive, int? durationHint,
        Action<RankedMovie[]>? interimResults, Action<string, string>? progress,
        CancellationToken token)
    {
        // Search calls receive this hex SHA-256 of the credentials rather than the credentials
        // themselves; equal credentials always give the same 64-character key.
        string credentialKey = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(credentials)));
        // Interactive lookups jump to Interaction priority; automatic ones keep whatever priority
        // the scheduler is currently running at.
        BackgroundWorkPriority priority = interactive
            ? BackgroundWorkPriority.Interaction
            : BackgroundTaskScheduler.CurrentPriority;
        // Holds one entry per TMDB id, namely the best-scoring search result seen so far for that
        // movie.
        var candidates = new Dictionary<int, MovieCandidate>();
        // Remembers each language/query/year/flag/id combination already collected, ignoring case,
        // so a repeated search does not re-evaluate the same result.
        var routes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Turned false by any failed detail or collection load, and carried into the returned
        // MovieMatches.
        bool complete = true;
        bool receivedSearch = false;
        // Candidate count at the last interim publication; a new snapshot is pushed only when this
        // count has changed.
        int publishedCount = 0;
        // Stays null until durationWork is awaited near the end, so earlier snapshots fall back to
        // durationHint.
        double? actualMinutes = null;
        Task<double?>? durationWork = null;
        // Interactive lookups start measuring the file's duration now so it overlaps the searches;
        // automatic ones start it later, and only once candidates exist.
        if (interactive)
            durationWork = GetActualEpisodeMinutesAsync(path, token);

        // Runs one search and collects its results. In interactive mode each result's original
        // title is searched again, and those alternates are recorded under the outer query's
        // route.
        async Task SearchAsync(string query, string searchLanguage, int? year,
            bool finalSingleTerm)
        {
            foreach (TmdbSearchResult result in await SearchMoviesAsync(
                credentialKey, query, searchLanguage, year, null, priority,
                token, finalSingleTerm, true).ConfigureAwait(false))
            {
                Collect(result);
                if (interactive && !string.IsNullOrWhiteSpace(result.OriginalTitle))
                {
                    foreach (TmdbSearchResult alternate in await SearchMoviesAsync(
                        credentialKey, result.OriginalTitle, searchLanguage, year,
                        localMatches: true).ConfigureAwait(false))
                        Collect(alternate);
                }
            }
            // Builds a snapshot only when new candidates have arrived since the last publication.
            RankedMovie[]? live = null;
            if (interactive && candidates.Count != publishedCount)
                live = Snapshot();
            // Interim refresh only waits for filename and search evidence.
            if (interactive && candidates.Count != publishedCount
                && candidates.Count <= 16 && interimResults is not null
                && live is not null)
            {
                // Interim updates stop once more than 16 candidates exist; the full list is then
                // only published after the search stages.
                interimResults(live);
                publishedCount = candidates.Count;
            }

            // Adds or replaces a candidate when its route is new. The unit separator keeps the
            // joined parts from running together. For example, id 603 returned twice by the same
            // query is skipped the second time, but returned by another query it is scored again.
            void Collect(TmdbSearchResult result)
            {
                string route = $"{searchLanguage}\u001f{query}\u001f{year}"
                    + $"\u001f{finalSingleTerm}\u001f{result.Id}";
                if (!routes.Add(route)) return;
                receivedSearch = true;
                string original = result.OriginalTitle ?? result.Title;
                // Scores the new result with the duration hint and no collection, the only
                // evidence available from a search hit.
                var evidence = MovieAssociationMatchingService.Evaluate(input,
                    result.Title, original, result.Position, durationHint, null,
                    result.ReleaseDate);
                var identity = new MovieIdentityFacts(result.Id, result.Title,
                    original, result.ReleaseDate, durationHint, durationHint is not null,
                    input.OriginalTitle);
                // Replaces an existing entry only when the new score is strictly higher than the
                // stored result's score, which is recomputed with its loaded runtime and
                // collection. On a tie the earlier result stays.
                if (!candidates.TryGetValue(result.Id, out MovieCandidate? current)
                    || evidence.Score
                    > MovieAssociationMatchingService.Evaluate(input,
                        current.Result.Title, current.Result.OriginalTitle
                        ?? current.Result.Title, current.Result.Position,
                        current.Detail is null ? durationHint : current.Detail.Runtime,
                        current.Collection, current.Result.ReleaseDate).Score)
                {
                    // Every new or replacing entry gets the same loader, so later enrichment
                    // fetches detail for whichever result won.
                    candidates[result.Id] = new MovieCandidate(result, identity,
                        evidence) { Loader = EnrichCandidateAsync };
                }
            }
        }

        // A failed detail load leaves the candidate in the ranking and only marks the whole pass
        // as incomplete.
        async Task EnrichCandidateAsync(MovieCandidate candidate)
        {
            // An unavailable detail makes the pass source-incomplete.
            if (!await LoadMovieCandidateDetailAsync(candidate, credentials, priority, token)
                .ConfigureAwait(false))
                complete = false;
        }

        // Marks the collection's films among the candidates with their release order, when every
        // part has its own date, so a numbered title can be matched to its position.
        async Task MaterializeMovieCollectionAsync(int id, string? collectionName)
        {
            try
            {
                // A deferred fetch also throws HttpRequestException, so a collection under retry
                // delay marks the pass incomplete as well.
                TmdbCollectionDetail collection = await GetCachedMovieCollectionAsync(id,
                    language, credentials, token, priority).ConfigureAwait(false);
                // Ignores parts without a positive id and parses each date strictly as yyyy-MM-dd;
                // any other form becomes a null date.
                var dated = (collection.Parts ?? []).Where(part => part.Id > 0)
                    .Select(part => (part, date: DateOnly.TryParseExact(part.ReleaseDate,
                        "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None,
                        out DateOnly value) ? value : (DateOnly?)null)).ToArray();
                // Positions are trusted only with at least two parts, all dated, and no two on the
                // same day. Parts dated 2001-05-01 and 2004-06-01 get positions 1 and 2; a shared
                // or missing date clears every position.
                bool reliable = dated.Length > 1 && dated.All(item => item.date is not null)
                    && dated.Select(item => item.date).Distinct().Count() == dated.Length;
                var ordered = dated.OrderBy(item => item.date).ToArray();
                for (int index = 0; index < ordered.Length; index++)
                {
                    if (!candidates.TryGetValue(ordered[index].part.Id,
                        out MovieCandidate? candidate)) continue;
                    // Keeps a collection name that the candidate already has; otherwise it uses
                    // the passed name, or the collection's own name when that is empty.
                    candidate.Collection ??= FirstNonEmpty(collectionName, collection.Name);
                    candidate.CollectionFamily = true;
                    // Parts that are not candidates still take up an index. With parts A, B, C
                    // where only C is a candidate, C gets position 3.
                    candidate.ReleasePosition = reliable ? index + 1 : null;
                }
            }
            catch (Exception error) when (IsMovieSagaSourceError(error, token))
            {
                complete = false;
            }
        }

        // The measured flag passed to Rank is true only for a positive measurement, because
        // comparing a null actualMinutes with zero yields false.
        RankedMovie[] Snapshot()
        {
            // Re-scores every candidate so enrichment, collections and the measured minutes (or
            // the duration hint) count. On a tied score, results with a search position come
            // before those without.
            return candidates.Values.Select(candidate => new RankedMovie(
                candidate, MovieAssociationMatchingService.Rank(input,
                    new[] { candidate.Result.Title, candidate.Result.OriginalTitle }!,
                    GetYear(candidate.Result.ReleaseDate), actualMinutes ?? durationHint,
                    actualMinutes > 0, candidate.TmdbRuntime?.Minutes, candidate.Collection,
                    candidate.ReleasePosition, candidate.Collection is not null, interactive)))
                .OrderByDescending(item => item.Evidence.Score)
                .ThenBy(item => item.Candidate.Result.Position is null ? 1 : 0)
                .ToArray();
        }

        // At most three filename variants are searched. Interactive mode adds up to two final-S
        // variants, which are searched without a year and with the final-single-term flag set.
        string[] variants = input.Variants().Take(3).ToArray();
        string[] finalSVariants = interactive
            ? MovieAssociationMatchingService.FinalSQueryVariants(input).Take(2).ToArray()
            : [];
        BackgroundSchedulerTrace.Event("MOVIE_ASSOCIATION_INPUT",
            $"file={Path.GetFileName(path)} title={input.Title} "
            + $"original={input.OriginalTitle} year={input.Year} "
            + $"sequel_hint={input.Number} explicit_marker={input.ExplicitNumber} "
            + $"variants={string.Join(" | ", variants)}");
        try
        {
            // With no variants the result is empty and counted as complete. The finally block
            // still handles a duration task that interactive mode may already have started.
            if (variants.Length == 0)
                return new MovieMatches(Array.Empty<RankedMovie>(), true);

        await SearchAsync(variants[0], language, input.Year, false).ConfigureAwait(false);
        foreach (string query in variants.Skip(1))
            await SearchAsync(query, language, input.Year, false).ConfigureAwait(false);

        // Taken before the final-S searches, so the widening decision below ignores their results.
        RankedMovie[] preliminary = Snapshot();
        foreach (string query in finalSVariants)
            await SearchAsync(query, language, null, true).ConfigureAwait(false);
        // Widens the search unless a strong title match already exists; a sequel number always
        // widens it.
        if (!HasStrongImplicitRequestTitle(preliminary) || input.Number is not null)
        {
            // Repeats every variant without the year, so films whose listed year differs from the
            // filename year can still be found.
            if (input.Year is not null)
                foreach (string query in variants)
                    await SearchAsync(query, language, null, false).ConfigureAwait(false);

            // For a non-English language, also tries the first variant in English. The base title
            // is searched only if that still yields no strong match.
            if (!language.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            {
                await SearchAsync(variants[0], EnglishLanguage,
                    input.Year, false).ConfigureAwait(false);
                if (input.BaseTitle is not null && !HasStrongImplicitRequestTitle(Snapshot()))
                {
                    await SearchAsync(input.BaseTitle, EnglishLanguage,
                        input.Year, false).ConfigureAwait(false);
                }
            }
        }

        preliminary = Snapshot();
        if (preliminary.Length == 0)
            return new MovieMatches(Array.Empty<RankedMovie>(), complete);
        // The combined list is published here even when it holds more than 16 candidates.
        if (preliminary.Length != publishedCount)
            interimResults?.Invoke(preliminary);

        // Starts the measurement now for automatic lookups; an interactive task already running is
        // kept.
        durationWork ??= GetActualEpisodeMinutesAsync(path, token);

        RankedMovie[] first = preliminary;
        // Automatic lookups load detail only for the leader when it is a strong unnumbered match;
        // every other case loads up to six.
        int detailLimit = interactive ? 6
            : input.Number is null && HasStrongImplicitRequestTitle(preliminary) ? 1 : 6;
        MovieCandidate[] details = first.Take(detailLimit).Select(movie => movie.Candidate)
            .ToArray();
        // Runs detail loads two at a time; six candidates take three rounds.
        foreach (MovieCandidate[] pair in details.Chunk(2))
            await Task.WhenAll(pair.Select(candidate => candidate.EnrichAsync()))
                .ConfigureAwait(false);

        // Collection order matters only for numbered titles. At most two distinct collections from
        // the enriched candidates are expanded.
        if (input.Number is not null)
        {
            int[] collectionIds = details.Where(candidate =>
                candidate.Detail?.BelongsToCollection is not null).Select(candidate =>
                candidate.Detail!.BelongsToCollection!.Id).Distinct().Take(2)
                .ToArray();
            // The first candidate in that collection supplies its current collection name as the
            // fallback name.
            foreach (int id in collectionIds)
                await MaterializeMovieCollectionAsync(id,
                    details.First(candidate => candidate.Detail?.BelongsToCollection?.Id == id)
                        .Collection).ConfigureAwait(false);
        }
        // An exception from the measurement is rethrown here and leaves the method.
        actualMinutes = await durationWork.ConfigureAwait(false);
        RankedMovie[] ranked = Snapshot();
        BackgroundSchedulerTrace.Event("MOVIE_ASSOCIATION_RANK",
            $"file={Path.GetFileName(path)} year={input.Year} "
            + $"actual_minutes={actualMinutes:F2} duration_hint={durationHint} "
            + $"complete={complete} candidates={string.Join(" | ", ranked.Select(item =>
                $"{item.Candidate.Result.Id}:score={item.Evidence.Score}:{item.Evidence}"))}");
        return new MovieMatches(ranked,
            complete);
        }
        finally
        {
            // When the duration task has not finished successfully, for example after an early
            // return or an error, this continuation runs only if it faults and reads its
            // exception, so the fault counts as observed.
            if (durationWork is not null && !durationWork.IsCompletedSuccessfully)
            {
                _ = durationWork.ContinueWith(static task => task.Exception,
                    CancellationToken.None, TaskContinuationOptions.
                    NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
                    | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
        }
    }

    /// <summary>
    /// Returns the top result only when it is accepted automatically. Otherwise it invokes
    /// onConfirmationRequired, traces the evidence and returns null.
    /// </summary>
    private async Task<TmdbSearchResult?> FindAutomaticMovieAsync(string path,
        string language, string credentials, CancellationToken token,
        Action? onConfirmationRequired)
    {
        string stem = Path.GetFileNameWithoutExtension(path);
        var input = MovieAssociationMatchingService.Analyze(stem);
        MovieMatches matches = await FindMovieMatchesAsync(path, input, language,
            credentials, false, null, null, null, token).ConfigureAwait(false);
        RankedMovie? first = matches.Ranked.FirstOrDefault();
        if (first is null) return null;
        var evidence = first.Evidence;
        // The leader must stand alone or be at least 14 points ahead: 90 against 76 is clear, 90
        // against 77 is not.
        bool clearLead = matches.Ranked.Length == 1
            || evidence.Score - matches.Ranked[1].Evidence.Score >= 14;
        // An exact title needs a matching year, a close duration, or, for an unnumbered title, no
        // rivals. A title that matches without its number also needs a matching year plus one of
        // two things: for number 1, a close duration or release position 1; for any number, a
        // release position equal to that number and a close duration.
        bool supported = (evidence.Exact && (evidence.YearMatches
            || evidence.DurationClose
            || (input.Number is null && matches.Ranked.Length == 1)))
            || (evidence.TitleMatch == "WithoutNumber" && evidence.YearMatches
                && ((input.Number == 1 && (evidence.DurationClose
                    || evidence.ReleasePosition == 1))
                || (evidence.ReleasePosition == input.Number
                    && evidence.DurationClose)));
        // Any failed detail or collection load blocks acceptance, however strong the leader is.
        bool accepted = matches.Complete && clearLead
            && supported && !evidence.YearConflict && !evidence.NumberConflict;
        if (!accepted)
        {
            onConfirmationRequired?.Invoke();
            BackgroundSchedulerTrace.Event("MOVIE_ASSOCIATION_CONFIRMATION_REQUIRED",
                $"file={Path.GetFileName(path)} first={first.Candidate.Result.Id} "
                + $"complete={matches.Complete} clear_lead={clearLead} "
                + $"supported={supported} evidence={evidence}");
        }
        return accepted ? first.Candidate.Result : null;
    }

    /// <summary>
    /// Prefers the parsed original title when it is not empty, otherwise the plain title.
    /// </summary>
    private static ParsedFileName ParseMovieFileName(string path)
    {
        var input = MovieAssociationMatchingService.Analyze(
            Path.GetFileNameWithoutExtension(path));
        return new ParsedFileName(input.OriginalTitle.Length > 0
            ? input.OriginalTitle : input.Title, input.Year, null, null);
    }

    /// <summary>
    /// Returns null without any request for a non-positive id, while the global delay is active, or
    /// while this id's retry time lies ahead.
    /// </summary>
    internal async Task<MovieSagaFacts?> RecoverMovieSagaFactsAsync(int id,
        string language, CancellationToken cancellationToken)
    {
        DateTime now = DateTime.UtcNow;
        if (id <= 0 || Volatile.Read(ref _movieSagaRetryAllUntilTicks) > now.Ticks
            || _movieSagaRetryAfter.TryGetValue(id, out DateTime retry)
            && retry > now)
        { return null; }
        // A missing token returns null without recording a retry delay.
        string? token = _credentials.LoadToken();
        if (string.IsNullOrWhiteSpace(token)) return null;
        string resolved = ResolveLanguage(language);
        try
        {
            TmdbMovieDetail detail = await GetAsync<TmdbMovieDetail>(
                $"movie/{id}?language={Uri.EscapeDataString(resolved)}", token,
                cancellationToken, priority: BackgroundWorkPriority.Offscreen)
                .ConfigureAwait(false);
            MovieSagaFacts? facts = await ResolveMovieSagaFactsAsync(id,
                detail, resolved, token, cancellationToken,
                BackgroundWorkPriority.Offscreen).ConfigureAwait(false);
            // A null result is turned into a JsonException so it takes the same failure path and
            // delay as a bad response.
            if (facts == null) throw new JsonException(
                "Incomplete movie facts; prior cache retained.");
            // A successful fetch clears any retry delay for this id.
            _movieSagaRetryAfter.TryRemove(id, out _);
            return facts;
        }
        catch (Exception error) when (IsMovieSagaSourceError(error,
            cancellationToken))
        {
            _movieSagaRetryAfter[id] = DateTime.UtcNow.AddMinutes(15);
            // Network-level failures (no status code), 401, 403 and 429 also pause saga refreshes
            // for every movie for five minutes; the volatile write makes the new time visible to
            // other threads.
            if (error is HttpRequestException { StatusCode: null
                    or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                    or HttpStatusCode.TooManyRequests })
            {
                Volatile.Write(ref _movieSagaRetryAllUntilTicks,
                    DateTime.UtcNow.AddMinutes(5).Ticks);
            }
            BackgroundSchedulerTrace.Event("MOVIE_SAGA_REFRESH_FAILED",
                $"movie={id} error={error.GetType().Name} status={(error as
                    HttpRequestException)?.StatusCode}");
            return null;
        }
    }

    /// <summary>
    /// Caches collection details per id and language for 30 minutes. After a failure, requests for
    /// that key throw for five minutes without contacting TMDB.
    /// </summary>
    private async Task<TmdbCollectionDetail> GetCachedMovieCollectionAsync(int id,
        string language, string token, CancellationToken cancellationToken,
        BackgroundWorkPriority? priority = null)
    {
        var key = (id, language);
        if (_movieSagaCollectionCache.TryGetValue(key, out var cached)
            && cached.Expires > DateTime.UtcNow) return cached.Detail;
        if (_movieSagaCollectionRetryAfter.TryGetValue(key, out DateTime retry)
            && retry > DateTime.UtcNow) throw new HttpRequestException(
            "TMDB collection refresh deferred.");
        try
        {
            TmdbCollectionDetail detail = await GetAsync<TmdbCollectionDetail>(
                $"collection/{id}?language={Uri.EscapeDataString(language)}", token,
                cancellationToken, priority: priority).ConfigureAwait(false);
            // A response for a different id counts as a parse failure and starts the same
            // five-minute delay.
            if (detail.Id != id) throw new JsonException(
                "TMDB movie collection identity mismatch.");
            // Bounds the cache by clearing it completely once it reaches 512 entries, then adding
            // the new one.
            if (_movieSagaCollectionCache.Count >= 512)
                _movieSagaCollectionCache.Clear();
            _movieSagaCollectionCache[key] = (DateTime.UtcNow.AddMinutes(30),
                detail);
            _movieSagaCollectionRetryAfter.TryRemove(key, out _);
            return detail;
        }
        catch (Exception error) when (IsMovieSagaSourceError(error,
            cancellationToken))
        {
            // The rethrow keeps the original error for the caller's own filter.
            _movieSagaCollectionRetryAfter[key] = DateTime.UtcNow.AddMinutes(5);
            throw;
        }
    }

    /// <summary>
    /// Cancellation by the caller's token is never treated as a source error, so it propagates. An
    /// OperationCanceledException raised while that token is still active counts as a source
    /// failure.
    /// </summary>
    private static bool IsMovieSagaSourceError(Exception error,
        CancellationToken token)
        => !token.IsCancellationRequested && error is HttpRequestException
            or JsonException or OperationCanceledException;

    /// <summary>
    /// Rewrites a strict yyyy-MM-dd date in canonical form and returns an empty string for anything
    /// else, such as 2004-6-1.
    /// </summary>
    private static string NormalizeMovieSagaDate(string date)
        => DateOnly.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out DateOnly parsed)
            ? parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// Requests the series root and the season details it needs, discarding the responses. It
    /// returns false when unconfigured or without a token, and true once every request has
    /// completed; request errors propagate.
    /// </summary>
    internal async Task<bool> RefreshOrganizationStructureAsync(int seriesId,
        string language, CancellationToken cancellation,
        bool refreshKnownSeasons = true, IReadOnlySet<int>? forceSeasons = null)
    {
        if (seriesId <= 0 || !IsConfigured) return false;
        string? token = _credentials.LoadToken();
        if (string.IsNullOrWhiteSpace(token)) return false;
        // Shares its concurrency slots with RecoverSeriesStructureCoreAsync.
        await _seriesStructureRecoverySlots.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            string resolved = Uri.EscapeDataString(ResolveLanguage(language));
            // A full refresh runs at Library priority; a targeted refresh of missing seasons runs
            // at Active.
            BackgroundWorkPriority priority = refreshKnownSeasons
                ? BackgroundWorkPriority.Library : BackgroundWorkPriority.Active;
            TmdbTvDetail root = await GetAsync<TmdbTvDetail>(
                $"tv/{seriesId}?language={resolved}", token, cancellation,
                false, priority).ConfigureAwait(false);
            // Stored facts are read only when known seasons may be skipped.
            SeriesCollectionFacts? facts = refreshKnownSeasons
                ? null : await ReadCollectionFactsAsync(seriesId, cancellation,
                    BackgroundWorkPriority.Offscreen).ConfigureAwait(false);
            // Skips specials (season 0) and empty seasons, and goes through the rest in ascending
            // order.
            foreach (TmdbSeasonSummary season in root.Seasons
                .Where(item => item.SeasonNumber > 0 && item.EpisodeCount > 0)
                .OrderBy(item => item.SeasonNumber))
            {
                // Skips a season that is not forced, has a detailed stored response, and has as
                // many unique episodes as the summary reports. If season 2 reports 10 and 10 are
                // stored it is skipped; with 9 it is requested again. A null set of forced seasons
                // forces none.
                if (!refreshKnownSeasons && forceSeasons?.Contains(
                    season.SeasonNumber) != true && facts is not null
                    && SeriesOfficialCounts.HasDetailedResponse(facts,
                        season.SeasonNumber)
                    && SeriesOfficialCounts.UniqueEpisodes(
                        facts.Seasons[season.SeasonNumber]).Count()
                    == season.EpisodeCount) continue;
                await GetAsync<TmdbTvSeasonDetail>(
                    $"tv/{seriesId}/season/{season.SeasonNumber}?language={resolved}",
                    token, cancellation, false, priority).ConfigureAwait(false);
            }
            return true;
        }
        finally { _seriesStructureRecoverySlots.Release(); }
    }

    // A running verification is independently keyed by TMDB series and reuses
    // the freshly committed layout instead of repeating identical requests.
    internal async Task RecoverSeriesStructureAsync(int seriesId, string language,
        BackgroundWorkPriority priority, CancellationToken cancellation)
    {
        if (seriesId <= 0 || !IsConfigured) return;
        // The Lazy lets concurrent callers for one series share a single task. The first caller's
        // language, priority and token drive that shared work.
        Lazy<Task> work = _seriesStructureRecovery.GetOrAdd(seriesId,
            _ => new Lazy<Task>(() => Task.Run(() => RecoverSeriesStructureCoreAsync(
                seriesId, language, priority, cancellation), cancellation)));
        // Each caller waits with its own token, so one caller giving up does not cancel the shared
        // task.
        try { await work.Value.WaitAsync(cancellation).ConfigureAwait(false); }
        finally
        {
            // Removes the entry only if it is still this Lazy, once its task has finished, so a
            // newer recovery for the same series is never dropped.
            if (work.IsValueCreated)
                _ = work.Value.ContinueWith(task => _seriesStructureRecovery.TryRemove(
                    new KeyValuePair<int, Lazy<Task>>(seriesId, work)),
                    CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Fetches again only when validation is needed or a season that has aired lacks detail, and no
    /// scheduled retry lies ahead. Every outcome except cancellation and token absence is saved as
    /// a retry schedule.
    /// </summary>
    private async Task RecoverSeriesStructureCoreAsync(int id, string language,
        BackgroundWorkPriority priority, CancellationToken cancellation)
    {
        await _seriesStructureRecoverySlots.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            var facts = await ReadCollectionFactsAsync(id, cancellation,
                priority).ConfigureAwait(false);
            var summary = SeriesOfficialCounts.Calculate(facts, id);
            var today = DateOnly.FromDateTime(DateTime.Today);
            // True when facts are missing, when definitions or reported counts are incomplete, or
            // when any numbered season with an unknown or past air date has no detailed response.
            bool hasPastMissingDetail = facts is not { DefinitionsComplete: true,
                ReportedSeasonCount: not null, ReportedEpisodeCount: not null }
                || facts.Definitions.Any(item => item.Number > 0
                    && (!SeriesCollectionCompleteness.TryAirDate(item.AirDate, out var airDate)
                        || airDate <= today)
                    && !SeriesOfficialCounts.HasDetailedResponse(facts, item.Number));
            // Reads as "nothing to validate and nothing missing" or "retry time still ahead"; a
            // future retry time blocks the fetch even when data is missing.
            if (!summary.NeedsValidation && !hasPastMissingDetail
                || facts?.NextStructureRetryUtc is DateTime retryUtc
                && retryUtc > DateTime.UtcNow) return;
            string? token = _credentials.LoadToken();
            if (string.IsNullOrWhiteSpace(token)) return;
            string resolved = ResolveLanguage(language);
            try
            {
                await GetAsync<TmdbTvDetail>(
                    $"tv/{id}?language={Uri.EscapeDataString(resolved)}", token,
                    cancellation, false, priority).ConfigureAwait(false);
                // Facts are read again after the root fetch so the season loop sees the
                // definitions it produced.
                facts = await ReadCollectionFactsAsync(id, cancellation, priority)
                    .ConfigureAwait(false)
                    ?? throw new IOException(
                        "Remote structure checkpoint was not persisted.");
                // Seasons with an unknown or unparseable air date are still requested; only a
                // parseable future date skips them.
                foreach (var definition in facts.Definitions.Where(item => item.Number > 0))
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (SeriesCollectionCompleteness.TryAirDate(
                        definition.AirDate, out var airDate) && airDate > today)
                    {
                        // Seasons that have not aired yet are not requested.
                        continue;
                    }
                    if (!SeriesOfficialCounts.HasDetailedResponse(facts,
                        definition.Number) || SeriesOfficialCounts.UniqueEpisodes(
                            facts.Seasons[definition.Number]).Count()
                        != definition.EpisodeCount)
                    {
                        await GetAsync<TmdbTvSeasonDetail>($"tv/{id}/season/"
                            + $"{definition.Number}?language={Uri.EscapeDataString(resolved)}",
                            token, cancellation, false, priority).ConfigureAwait(false);
                    }
                }
                // A success saves a null reason, which resets the failure count and schedules the
                // next check a day later.
                await SaveRecoveryOutcomeAsync(id, null, priority, cancellation)
                    .ConfigureAwait(false);
            }
            catch (Exception error) when (IsCollectionSourceError(error, cancellation))
            {
                // Maps the error to a stored reason: a parse failure, a request failure tagged
                // with its status or Network, or a general unavailability.
                string reason = error is JsonException ? "MetadataParseFailure"
                    : error is HttpRequestException request
                        ? $"RemoteRequestFailed:{request.StatusCode?.ToString()
                            ?? "Network"}" : "RemoteStructureUnavailable";
                await SaveRecoveryOutcomeAsync(id, reason, priority, cancellation)
                    .ConfigureAwait(false);
                BackgroundSchedulerTrace.Event("SERIES_STRUCTURE_RECOVERY_FAILED",
                    $"series={id} reason={reason} previous_counts_preserved=true {error}");
            }
        }
        finally { _seriesStructureRecoverySlots.Release(); }
    }

    /// <summary>
    /// Persists the outcome through the shared disk scheduler. The failure count is capped at 8,
    /// and the delay is 15 × 2^(count − 1) minutes, capped at 360: 15, 30, 60, 120, 240, then 360.
    /// </summary>
    private static Task SaveRecoveryOutcomeAsync(int id, string? reason,
        BackgroundWorkPriority priority, CancellationToken cancellation)
    {
        return BackgroundTaskScheduler.Shared.Schedule(
            "series.structure-checkpoint", priority, BackgroundResource.Disk,
            _ => SeriesCollectionStore.Update(id, facts =>
            {
                facts.StructureRefreshFailures = reason is null ? 0
                    : Math.Min(8, facts.StructureRefreshFailures + 1);
                facts.StructureRefreshReason = reason;
                // Uses the count just updated above; the first failure waits 15 minutes, and
                // success waits one day.
                facts.NextStructureRetryUtc = DateTime.UtcNow.Add(reason is null
                    ? TimeSpan.FromDays(1)
                    : TimeSpan.FromMinutes(Math.Min(360,
                        15 * Math.Pow(2, facts.StructureRefreshFailures - 1))));
            }), cancellationToken: cancellation);
    }
}
