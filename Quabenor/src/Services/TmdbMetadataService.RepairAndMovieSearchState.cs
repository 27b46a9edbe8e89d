/*
 * Nested helper classes of the TMDB metadata service hold the state for three jobs: repairing a
 * person field, recording a failed fetch as source evidence, and searching for the TMDB movie that
 * matches a local file. PersonFieldRepair merges one fetched person field into the stored record
 * and saves that field's evidence. VerifyRepair re-evaluates the person's availability after a
 * portrait repair and throws when the repaired field is still not ready. FailureEvidence writes
 * failure evidence onto the person, season or media item that a target points to.
 * MovieAssociationSearch collects candidates from search and collection routes into one map keyed
 * by TMDB id, skips routes it has already requested, and clears its completeness flag on tolerated
 * failures.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FusePlayer.Models;

namespace FusePlayer.Services;
public sealed partial class TmdbMetadataService
{
private sealed partial class PersonProfileClosure
{
/// <summary>
/// Rebuilds availability from the reloaded person record, then checks two conditions and throws
/// IOException if either fails. The item for the repaired field must be ready; if no item carries
/// that field, this check passes. Unless the outcome is "Non disponible à la source", every item
/// whose field starts with "Portrait" must also be ready.
/// </summary>
internal string VerifyRepair(string outcome)
{
    availability.Invalidate();
    var availability2 = availability.EvaluatePerson(personId, service._repository.LoadPerson(personId, language)?.Item1, true, language, null, null);
    // Picks the first evaluated item whose target field equals the repaired field, or null when
    // there is none.
    var item = availability2.Items.FirstOrDefault(item => item.Target?.Field == target.Field);
    if ((item is not null) && !item.Ready) throw new IOException($"Le portrait reste incomplet après réparation : {item.Name} — {item.Detail} ({item.StatusLabel}).");
    if (outcome != "Non disponible à la source" && availability2.Items.Any(item => !item.Ready && (item.Target?.Field.StartsWith("Portrait", StringComparison.Ordinal) == true))) throw new IOException("Une ressource du portrait exigée par le profil reste indisponible après réparation.");
    BackgroundSchedulerTrace.Event("PERSON_PORTRAIT_REPAIR_COMPLETED", $"person={personId} language={language} field={target.Field} action={outcome} thumbnailsRegenerated={thumbnails} after={item?.StatusLabel ?? "Référence réconciliée"} path={image}");
    // With thumbnails true, "Téléchargé" returns "Téléchargé · Miniatures régénérées"; any other
    // outcome is returned unchanged.
    return outcome + (thumbnails && (outcome == "Téléchargé" || outcome == "Réconcilié") ? " · Miniatures régénérées" : "");
}
}
private sealed class PersonFieldRepair
{
public TmdbMetadataService owner;
public int personId;
public string language;
public string key;
public FusePlayer.Models.SourceDataEvidence fieldEvidence;
public TmdbPersonMetadata person;
public LocalAvailabilityTarget target;

/// <summary>
/// Returns without saving when no person is stored or its biography is blank. Otherwise it sets the
/// Bio flag, clears HasCachedBiography, and records verified evidence tagged with the biography's
/// own language, falling back to the requested language.
/// </summary>
internal void MarkBiographyCached(CancellationToken _)
{
    var current = owner._repository.LoadPerson(personId, language)?.Item1;
    if (current is null || string.IsNullOrWhiteSpace(current.Biography)) return;
    current.CachedDetailFlags |= PersonDetailFlags.Bio;
    current.HasCachedBiography = null;
    owner._repository.SavePerson(current, language);
    owner._repository.SavePersonSourceEvidence(personId, "Biography", language,
        SourceData.Verified(true) with { Language = current.BiographyLanguage ?? language });
}
/// <summary>
/// Starts from the stored person, or from a new record with no cached flags. It loads the full
/// evidence set first, so that overwriting this key keeps the evidence for every other field.
/// </summary>
internal void SaveField(CancellationToken _)
{
    var current = owner._repository.LoadPerson(personId, language)?.Item1 ?? new TmdbPersonMetadata { TmdbId = personId, CachedDetailFlags = PersonDetailFlags.None };
    current.SourceData = owner._repository.LoadPersonSourceEvidenceSet(personId, language, current);
    current.SourceData[key] = fieldEvidence;
    // A stored name is kept here; only the Profile case below replaces it unconditionally.
    if (string.IsNullOrWhiteSpace(current.Name)) current.Name = person.Name;
    // Field names not listed in the cases copy nothing beyond the fallback name and the evidence
    // entry.
    switch (target.Field)
    {
        case "Biography": current.Biography = person.Biography; current.BiographyLanguage = person.BiographyLanguage; current.CachedDetailFlags |= PersonDetailFlags.Bio; break;
        case "Filmography":
            current.Credits = person.Credits; current.KnownFor = person.KnownFor;
            current.CachedDetailFlags |= PersonDetailFlags.Credits; current.DataVersion = 8; break;
        case "Profile":
            current.Name = person.Name; current.StageName = person.StageName; current.AlsoKnownAs = person.AlsoKnownAs;
            current.KnownForDepartment = person.KnownForDepartment; current.PlaceOfBirth = person.PlaceOfBirth;
            // DataVersion is set to 8 here only when credits are not already cached; the
            // Filmography case sets it every time.
            current.Birthday = person.Birthday; if ((current.CachedDetailFlags & PersonDetailFlags.Credits) == 0) current.DataVersion = 8;
            break;
    }
    // The person is saved before its evidence, so a failure between the two calls leaves the data
    // without the new evidence.
    owner._repository.SavePerson(current, language);
    owner._repository.SavePersonSourceEvidence(personId, key, language, fieldEvidence);
}
}
private sealed class FailureEvidence
{
public LocalAvailabilityTarget target;
public Exception error;
public TmdbMetadataService owner;
public TmdbMediaMetadata original;

/// <summary>
/// Picks the destination in a fixed order: a positive PersonId first, then a season number, then
/// the media identity. Missing seasons, paths or metadata make it return without writing anything.
/// </summary>
internal void Persist(CancellationToken _)
{
    var key = FieldSourceKey(target.Field);
    if (target.PersonId > 0)
    {
        owner._repository.SavePersonSourceEvidence(target.PersonId, key, target.Language, CreateEvidence(owner._repository.LoadPersonSourceEvidence(target.PersonId, key, target.Language)));
        return;
    }
    if (target.SeasonNumber is { } number)
    {
        var season = owner._repository.LoadSeriesSeasons(target.SeriesId, target.Language).FirstOrDefault(item => item.SeasonNumber == number);
        if (season is null) return;
        // Copies the evidence into a new dictionary before writing the key, so the loaded
        // SourceData instance is not mutated.
        season.SourceData = new Dictionary<string, FusePlayer.Models.SourceDataEvidence>(season.SourceData ?? new Dictionary<string, FusePlayer.Models.SourceDataEvidence>());
        season.SourceData[key] = CreateEvidence(season.SourceData.GetValueOrDefault(key));
        owner._repository.SaveSeriesSeasons(target.SeriesId, target.Language, [season]);
        return;
    }
    var path = owner._repository.FindPath(target.Identity); if (path is null) return;
    var metadata = owner._repository.LoadForFiles([path]).GetValueOrDefault(path);
    // Skips the write when the stored item no longer matches the captured original in TMDB id,
    // series, season, episode or media type. It also skips when either item is null, so failure
    // evidence never lands on a re-associated file.
    if (metadata is null || original is null || metadata.TmdbId != original.TmdbId || metadata.SeriesTmdbId != original.SeriesTmdbId
        || metadata.SeasonNumber != original.SeasonNumber || metadata.EpisodeNumber != original.EpisodeNumber || metadata.MediaType != original.MediaType) return;
    var snapshot = metadata.CreateSynchronizationSnapshot();
    snapshot.SourceData = new Dictionary<string, FusePlayer.Models.SourceDataEvidence>(metadata.SourceData ?? new Dictionary<string, FusePlayer.Models.SourceDataEvidence>());
    snapshot.SourceData[key] = CreateEvidence(snapshot.SourceData.GetValueOrDefault(key));
    // A false result from Merge is turned into an IOException rather than being ignored.
    if (!owner._repository.Merge([snapshot], false, (target.Identity))) throw new IOException("La preuve de l’échec n’a pas pu être persistée dans le catalogue.");
}
/// <summary>
/// Keeps the transport's failure evidence built from the previous entry, but overrides its kind by
/// exception type. Repair-verification exceptions carry their own kind, and SQLite, not-configured
/// and JSON errors are checked in that order. Any other exception keeps the transport's kind.
/// </summary>
internal FusePlayer.Models.SourceDataEvidence CreateEvidence(FusePlayer.Models.SourceDataEvidence? previous)
    => TmdbHttpTransport.Failure(error, previous) with
    {
        FailureKind = error is LocalDataRepairVerificationException repair ? repair.Kind
            : error is Microsoft.Data.Sqlite.SqliteException ? SourceFailureKind.PersistenceError
            : error is TmdbNotConfiguredException ? SourceFailureKind.NotConfigured
            : error is JsonException ? SourceFailureKind.InvalidResponse
            : TmdbHttpTransport.Failure(error, previous).FailureKind
    };
}private sealed partial class MovieAssociationSearch
{
public MovieAssociationMatchingService.Input input;
public System.Threading.CancellationToken token;
public BackgroundWorkPriority priority;
public string path;
/// <summary>
/// Shared by search, collection and ranking steps; each TMDB id appears once and gathers titles
/// from every route that returned it.
/// </summary>
public System.Collections.Generic.Dictionary<int, TmdbMetadataService.MovieCandidate> candidates;
public double? actualMinutes;
public int? durationHint;
public bool interactive;
/// <summary>
/// Holds every search route already requested, so the same query, locale and year is fetched at
/// most once.
/// </summary>
public System.Collections.Generic.HashSet<string> routes;
/// <summary>
/// Set after the first successful search; until then a search failure is rethrown instead of being
/// tolerated.
/// </summary>
public bool receivedSearch;
public System.Action<TmdbMetadataService.RankedMovie[]> interimResults;
/// <summary>
/// Candidate count at the last interim publication; zero means nothing has been published yet.
/// </summary>
public int publishedCount;
public TmdbMetadataService owner;
public string credentials;
public System.Action<string, string> progress;
public string language;
/// <summary>
/// Cleared by MarkPartial whenever a tolerated failure leaves the candidate set possibly
/// incomplete.
/// </summary>
public bool complete;
public string credentialKey;
/// <summary>
/// Lazily cached delegate to SharesBaseTitle, created on first use by SharesCollectionTitle.
/// </summary>
public System.Func<string, bool> sharesBaseTitle;

/// <summary>
/// True when the detail names a collection with a positive id and any candidate title shares the
/// base-title prefix.
/// </summary>
internal bool SharesCollectionTitle(TmdbMetadataService.MovieCandidate candidate) => candidate.Detail?.BelongsToCollection?.Id is > 0 && candidate.Titles.Any(sharesBaseTitle ?? (sharesBaseTitle = new Func<string, bool>(this.SharesBaseTitle)));

internal bool SharesBaseTitle(string title) => MovieAssociationMatchingService.SharesTitlePrefix(MovieAssociationMatchingService.Key(title), MovieAssociationMatchingService.Key(input.BaseTitle));
/// <summary>
/// Runs the duration probe as disk work under a 12-second deadline linked to the caller's token. A
/// timeout returns null, while caller cancellation propagates. IO and access errors are traced by
/// file name and also return null.
/// </summary>
internal async Task<double?> ReadLocalMinutesAsync()
{
    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
    deadline.CancelAfter(TimeSpan.FromSeconds(12));
    try { return await BackgroundTaskScheduler.Shared.ScheduleAsync("media.movie-association-duration", priority, BackgroundResource.Disk, ct => MovieAssociationMatchingService.GetLocalMinutesAsync(path, ct), null, deadline.Token).WaitAsync(deadline.Token).ConfigureAwait(false); }
    catch (OperationCanceledException) when (!token.IsCancellationRequested) { return null; }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { BackgroundSchedulerTrace.Event("MOVIE_ASSOCIATION_DURATION_UNAVAILABLE", "file=" + System.IO.Path.GetFileName(path) + " error=" + ex.GetType().Name); return null; }
}
/// <summary>Publishes one immutable snapshot; no UI rank decision reads the mutable candidate map.</summary>
internal global::FusePlayer.Services.TmdbMetadataService.RankedMovie[] RankCandidates()
    => candidates.Values.Select(candidate => new TmdbMetadataService.RankedMovie(candidate,
            MovieAssociationMatchingService.Rank(input, candidate.Titles,
                TmdbMetadataService.GetYear(TmdbMetadataService.FirstNonEmpty(candidate.Detail?.ReleaseDate, candidate.Result.ReleaseDate)), actualMinutes ?? durationHint,
                actualMinutes.HasValue && actualMinutes.Value > 0, candidate.TmdbRuntime?.Minutes, candidate.Collection, candidate.ReleasePosition,
                candidate.CollectionFamily, interactive))).OrderByDescending(movie => movie.Evidence.Score).ThenByDescending(movie => movie.Candidate.Result.Popularity).ThenBy(movie => movie.Candidate.Result.Id).ToArray();
/// <summary>
/// The route includes the escaped query and locale and appends the year only when one is given. The
/// final-S variant alone gets the interactive deadline; other searches pass no token to the fetch.
/// </summary>
internal async Task SearchAsync(string query, string locale, int? year, bool finalSVariant=false) {
    var route = $"search/movie?query={Uri.EscapeDataString(query)}&language={Uri.EscapeDataString(locale)}&include_adult=false" + (year is null ? "" : $"&year={year.Value}");
    if (!routes.Add(route)) return;
    // Only the additional final-S variant gets a short local deadline.
    TmdbSearchResponse? response;
    // A tolerated failure after an earlier successful search marks the search partial and returns;
    // failures before the first successful search, and all other errors, propagate.
    try
    {
        if (finalSVariant)
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TmdbMetadataService.InteractiveFinalSQueryDeadline);
            response = await GetCachedAsync<TmdbMetadataService.TmdbSearchResponse>(route, deadline.Token).WaitAsync(deadline.Token).ConfigureAwait(false);
        }
        else response = await GetCachedAsync<TmdbMetadataService.TmdbSearchResponse>(route, default).ConfigureAwait(false);
    }
    catch (Exception searchError) when (receivedSearch && IsPartialFailure(searchError)) { MarkPartial(route, searchError); return; }
    receivedSearch = true;
    // Only final-S searches have a key; results whose title and original title both have a
    // different key are dropped.
    var finalSKey = finalSVariant ? MovieAssociationMatchingService.Key(query) : null;
    foreach (var result in response.Results ?? [])
    {
        if (result.Id <= 0 || (finalSKey is not null && MovieAssociationMatchingService.Key(result.Title) != finalSKey && MovieAssociationMatchingService.Key(result.OriginalTitle) != finalSKey)) continue;
        // A result for an id already in the map adds its titles to that candidate instead of
        // creating another.
        if (candidates.TryGetValue(result.Id, out var existing))
            existing.Titles.AddRange([result.Title, result.OriginalTitle]);
        else candidates.Add(result.Id, new TmdbMetadataService.MovieCandidate(result));
    }
    // Publishes only when the map grew and either nothing was published yet or this is a final-S
    // search. For example, a first search with 5 results publishes 5; a later plain search adding
    // 3 does not publish; a final-S search adding 1 then publishes 9.
    if (interimResults is not null && candidates.Count > publishedCount && (publishedCount == 0 || finalSVariant)) { publishedCount = candidates.Count; interimResults(RankCandidates()); }
}
/// <summary>
/// Fetches a collection and tags its parts as one franchise family. Parts that are not yet
/// candidates are added only when their release position equals the number the input asks for.
/// </summary>
internal async Task AddCollectionAsync(int id, string? collectionName)
{
    var route = $"collection/{id}?language={Uri.EscapeDataString(language)}";
    try
    {
        var collection = await FetchOptionalAsync<TmdbMetadataService.TmdbCollectionDetail>(route).ConfigureAwait(false);
        // A mismatched id is raised as JsonException, so the catch below treats it as partial
        // catalog data.
        if (collection.Id != id) throw new JsonException("Collection details do not match the requested ID.");
        var parts = (collection.Parts ?? []).Where(entry => entry.Id > 0).ToArray(); var expectedBase = MovieAssociationMatchingService.Key(input.BaseTitle);
        // The collection is ignored when none of its parts shares the base-title prefix.
        if (!parts.Any(entry => MovieAssociationMatchingService.SharesTitlePrefix(MovieAssociationMatchingService.Key(entry.Title ?? entry.Name), expectedBase))) return;
        var dated = parts.Select(entry => (entry, value: DateOnly.TryParse(entry.ReleaseDate ?? entry.FirstAirDate, CultureInfo.InvariantCulture, out var date) ? date : (DateOnly?)null)).ToArray();
        // Positions are trusted only with at least two parts, every part dated, and all dates and
        // ids distinct. Parts dated 2001, 2004 and 2009 get positions 1, 2 and 3; one undated part
        // leaves every position null.
        var reliable = dated.Length > 1 && dated.All(entry => entry.value is not null) && dated.Select(entry => entry.value).Distinct().Count() == dated.Length && dated.Select(entry => entry.entry.Id).Distinct().Count() == dated.Length;
        var ordered = dated.OrderBy(entry => entry.value).ToArray();
        for (var index = 0; index < ordered.Length; index++)
        {
            var entry = ordered[index].entry;
            var position = reliable ? index + 1 : (int?)null;
            if (!candidates.TryGetValue(entry.Id, out var candidate))
            {
                if (position is null || position != input.Number) continue;
                candidate = new TmdbMetadataService.MovieCandidate(new TmdbMetadataService.TmdbSearchResult { Id = entry.Id, Title = entry.Title ?? entry.Name, OriginalTitle = entry.OriginalTitle ?? entry.OriginalName,
                    ReleaseDate = entry.ReleaseDate, PosterPath = entry.PosterPath, Popularity = entry.Popularity });
                // New candidates get their details loaded right away, since collection parts
                // arrive without the detail that search results are later given.
                candidates.Add(entry.Id, candidate); await LoadCandidateDetailAsync(candidate).ConfigureAwait(false);
            }
            // An existing collection name is kept; otherwise the caller's name is preferred over
            // the name TMDB returned.
            candidate.Collection ??= TmdbMetadataService.FirstNonEmpty(collectionName, collection.Name);
            candidate.CollectionFamily = true; candidate.ReleasePosition = position;
        }
    }
    catch (Exception error) when (IsPartialFailure(error)) { MarkPartial(route, error); }
}
/// <summary>
/// Missing TMDB catalog data is source-incomplete, not content negative. One
/// unrelated validly-shaped detail cannot invalidate sibling franchise parts.
/// </summary>
internal bool IsPartialFailure(Exception error) => !token.IsCancellationRequested
    && (error is JsonException or OperationCanceledException
        || error is HttpRequestException { StatusCode: not (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) });
/// <summary>
/// Clears the completeness flag and traces the route, the exception type and any HTTP status.
/// </summary>
internal void MarkPartial(string route, Exception error) {
    complete = false;
    BackgroundSchedulerTrace.Event("MOVIE_ASSOCIATION_PARTIAL", "file=" + System.IO.Path.GetFileName(path) + " route=" + route + " cause=" + error.GetType().Name + " http=" + (error as HttpRequestException)?.StatusCode);
}
/// <summary>
/// Non-interactive fetches pass no token and have no deadline. Interactive fetches stop after 8
/// seconds or on caller cancellation, whichever comes first.
/// </summary>
internal async Task<T> FetchOptionalAsync<T>(string route) where T : class
{
    if (!interactive) return await GetCachedAsync<T>(route, default).ConfigureAwait(false);
    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
    deadline.CancelAfter(TimeSpan.FromSeconds(8)); return await GetCachedAsync<T>(route, deadline.Token).WaitAsync(deadline.Token).ConfigureAwait(false);
}
}}
