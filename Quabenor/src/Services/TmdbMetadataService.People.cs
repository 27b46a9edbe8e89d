using System.Net.Http;
using System.Text.Json;
using FusePlayer.Models;

namespace FusePlayer.Services;

/// <summary>People: the person page, its filmography and portrait, cached per language.</summary>
public sealed partial class TmdbMetadataService
{
    private const string Person = "Person";
    private const string SeriesSeason = "SeriesSeason";
    private const string MovieCollection = "MovieCollection";
    private const string BackdropOriginal = "BackdropOriginal";
    private const string BackdropThumbnails = "BackdropThumbnails";

    /// <summary>
    /// A person's page. A fresh cached copy is returned without a request unless a refresh is
    /// forced; otherwise TMDB is asked, the portrait and the works' posters are cached and the
    /// person is stored. Without a token, or when TMDB no longer has the person, the cached copy
    /// (if any) is returned.
    /// </summary>
    public async Task<TmdbPersonMetadata?> LoadPersonAsync(
        int personId,
        string? language = null,
        CancellationToken cancellationToken = default,
        bool includeCredits = true,
        bool includeMovies = true,
        bool forceRefresh = false)
    {
        if (personId <= 0) return null;
        string resolved = ResolveLanguage(language);
        var cached = LoadCachedPerson(personId, resolved);
        // A cached copy serves only when it holds what is asked: the filmography when credits
        // are wanted, the known-for works when movies are.
        if (cached is { HasCacheHit: true } hit && !forceRefresh
            && (!includeCredits || (hit.Person.CachedDetailFlags & PersonDetailFlags.Credits) != 0)
            && (!includeMovies || hit.Person.KnownFor.Count > 0))
            return hit.Person;
        string? token = _credentials.LoadToken();
        if (string.IsNullOrWhiteSpace(token)) return cached?.Person;
        using var elementScope = BackgroundTaskScheduler.EnterElementScope(
            BackgroundTaskElementResolver.Person(personId, cached?.Person.Name, "Profile"));
        TmdbPersonDetail? detail = await GetAsync<TmdbPersonDetail>(
            $"person/{personId}?language={Uri.EscapeDataString(resolved)}&append_to_response="
            + (includeCredits ? "combined_credits,external_ids" : "external_ids"),
            token, cancellationToken, allowMissing: true).ConfigureAwait(false);
        if (detail is null)
        {
            _repository.SavePersonSourceEvidence(personId, "Profile", resolved, SourceData.Verified(false));
            return cached?.Person;
        }
        if (detail.Id != personId || string.IsNullOrWhiteSpace(detail.Name))
            throw new JsonException("La personne retournée ne correspond pas à l’identité demandée.");

        string biography = await ResolveOverviewFallbackAsync(detail.Biography, resolved, null,
            async fallback => (await GetAsync<TmdbPersonDetail>($"person/{personId}?language={Uri.EscapeDataString(fallback)}",
                token, cancellationToken, useCache: true).ConfigureAwait(false))?.Biography, cancellationToken).ConfigureAwait(false);
        string? portrait = await CacheImageAsync(detail.ProfilePath, "person", personId, token, cancellationToken).ConfigureAwait(false);
        List<TmdbPersonCreditMetadata> credits = includeCredits && detail.CombinedCredits is not null
            ? BuildPersonCredits(detail.CombinedCredits)
            : cached?.Person.Credits ?? [];
        List<TmdbKnownForMetadata> knownFor = includeMovies
            ? await LoadKnownForAsync(personId, detail.Name, detail.KnownForDepartment, token, cancellationToken).ConfigureAwait(false)
            : cached?.Person.KnownFor ?? [];
        var person = new TmdbPersonMetadata
        {
            DataVersion = CurrentPersonDataVersion,
            TmdbId = personId,
            Name = detail.Name.Trim(),
            StageName = cached?.Person.StageName ?? string.Empty,
            AlsoKnownAs = [.. detail.AlsoKnownAs.Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name.Trim())],
            Biography = biography,
            BiographyLanguage = string.IsNullOrWhiteSpace(detail.Biography) && biography.Length > 0 ? EnglishLanguage : resolved,
            KnownForDepartment = detail.KnownForDepartment ?? string.Empty,
            Gender = detail.Gender switch { 1 => "Female", 2 => "Male", 3 => "Non-binary", _ => string.Empty },
            Birthday = detail.Birthday ?? string.Empty,
            PlaceOfBirth = detail.PlaceOfBirth ?? string.Empty,
            ProfilePath = detail.ProfilePath,
            ProfileLocalPath = portrait,
            Instagram = detail.ExternalIds?.InstagramId ?? string.Empty,
            Facebook = detail.ExternalIds?.FacebookId ?? string.Empty,
            Twitter = detail.ExternalIds?.TwitterId ?? string.Empty,
            TikTok = detail.ExternalIds?.TiktokId ?? string.Empty,
            YouTube = detail.ExternalIds?.YoutubeId ?? string.Empty,
            Credits = credits,
            KnownFor = knownFor,
            CachedDetailFlags = (biography.Length > 0 ? PersonDetailFlags.Bio : PersonDetailFlags.None)
                | (includeCredits ? PersonDetailFlags.Credits : cached?.Person.CachedDetailFlags & PersonDetailFlags.Credits ?? 0)
        };
        person.SourceData["Profile"] = SourceData.Verified(true);
        person.SourceData["Biography"] = SourceData.Verified(biography.Length > 0) with { Language = person.BiographyLanguage };
        person.SourceData["Portrait"] = SourceData.Verified(!string.IsNullOrWhiteSpace(detail.ProfilePath))
            with { SynchronizationFailed = !string.IsNullOrWhiteSpace(detail.ProfilePath) && portrait is null };
        cancellationToken.ThrowIfCancellationRequested();
        _repository.SavePerson(person, resolved);
        foreach (var (field, evidence) in person.SourceData)
            _repository.SavePersonSourceEvidence(personId, field, resolved, evidence);
        if (portrait is not null) _repository.SavePersonProfileImagePath(personId, resolved, portrait);
        return person;
    }

    /// <summary>
    /// The works TMDB shows a person for, found through search/person by name: the result with
    /// the person's id gives them, with their posters cached.
    /// </summary>
    private async Task<List<TmdbKnownForMetadata>> LoadKnownForAsync(int personId, string name, string? department,
        string token, CancellationToken cancellationToken)
    {
        var request = new KnownForRequest { personId = personId, service = this, token = token, cancellationToken = cancellationToken, department = department };
        TmdbPersonSearchResponse? search = await GetAsync<TmdbPersonSearchResponse>(
            $"search/person?query={Uri.EscapeDataString(name)}&include_adult=false", token, cancellationToken, useCache: true).ConfigureAwait(false);
        TmdbPersonSearchResult? match = search?.Results.FirstOrDefault(request.isPerson ??= request.IsPerson);
        if (match is null) return [];
        TmdbPersonKnownFor[] works = [.. match.KnownFor.Where(media => media.Id > 0 && media.MediaType is "movie" or "tv")];
        var projection = new KnownForProjection
        {
            request = request,
            posters = await Task.WhenAll(works.Select(request.cachePoster ??= request.CachePosterAsync)).ConfigureAwait(false)
        };
        return [.. works.Select(projection.Create)];
    }

    /// <summary>
    /// A cast member needs its person page fetched when no fresh copy is cached in this language,
    /// or a portrait it points to is gone.
    /// </summary>
    private bool NeedsCastDetailRefresh(IGrouping<int, TmdbCastMemberMetadata> group, string language) =>
        LoadCachedPerson(group.Key, language) is not { HasCacheHit: true }
        || group.Any(member => !string.IsNullOrWhiteSpace(member.ProfileLocalPath) && !ValidCachedPortrait(member.ProfileLocalPath));

    /// <summary>Caches a cast member's person page and portrait for the actors stage.</summary>
    private async Task<TmdbPersonCacheResult> CacheRelatedPersonMetadataAsync(int personId, string? name,
        string? profileLocalPath, string language, CancellationToken cancellationToken)
    {
        using var elementScope = BackgroundTaskScheduler.EnterElementScope(
            BackgroundTaskElementResolver.Person(personId, name, "Profile"));
        TmdbPersonMetadata? person = await LoadPersonAsync(personId, language, cancellationToken,
            includeCredits: true, includeMovies: false).ConfigureAwait(false);
        bool details = person is not null;
        bool portrait = person is not null && (string.IsNullOrWhiteSpace(person.ProfilePath)
            || !string.IsNullOrWhiteSpace(person.ProfileLocalPath) && ValidCachedPortrait(person.ProfileLocalPath));
        return new TmdbPersonCacheResult(details && portrait, details, portrait);
    }

    /// <summary>
    /// The saga facts of a film: its collection and exact release date, stored for the saga
    /// order. Null when the detail has no exact release date.
    /// </summary>
    private async Task<MovieSagaFacts?> ResolveMovieSagaFactsAsync(int id, TmdbMovieDetail detail, string language,
        string token, CancellationToken cancellationToken, BackgroundWorkPriority? priority = null)
    {
        if (detail.Id != id) throw new JsonException($"TMDB movie identity mismatch: expected {id}, received {detail.Id}.");
        string releaseDate = NormalizeMovieSagaDate(detail.ReleaseDate ?? string.Empty);
        if (releaseDate.Length == 0) return null;
        int? collectionId = detail.BelongsToCollection?.Id is > 0 ? detail.BelongsToCollection.Id : null;
        string collectionName = detail.BelongsToCollection?.Name ?? string.Empty;
        if (collectionId is { } collection)
        {
            TmdbCollectionDetail parts = await GetCachedMovieCollectionAsync(collection, language, token, cancellationToken, priority).ConfigureAwait(false);
            collectionName = FirstNonEmpty(parts.Name, collectionName);
        }
        var facts = new MovieSagaFacts(id, collectionId, collectionName, releaseDate,
            FirstNonEmpty(detail.OriginalTitle, detail.Title), "TMDBMovieDetail", DateTime.UtcNow);
        var write = new SagaFactsWrite { facts = facts };
        await BackgroundTaskScheduler.Shared.Schedule("movie-saga.facts-save", priority ?? BackgroundTaskScheduler.CurrentPriority,
            BackgroundResource.Disk, write.Save, cancellationToken: cancellationToken).ConfigureAwait(false);
        return facts;
    }

    /// <summary>A local image that exists, is not empty and decodes.</summary>
    private static bool IsUsableLocalImage(string path) =>
        !string.IsNullOrWhiteSpace(path) && ValidCachedPortrait(path) && LibraryThumbnailStore.IsImageReadable(path);

    private Task SynchronizeRootAsync(LocalAvailabilityTarget target, CancellationToken ct) =>
        SynchronizeExistingFieldWorkAsync(target, ct);

    private async Task<string> SynchronizeBackdropAsync(LocalAvailabilityTarget target, CancellationToken ct, bool original)
    {
        await SynchronizeExistingFieldWorkAsync(target, ct).ConfigureAwait(false);
        return original ? "Disponible" : "Miniatures régénérées";
    }

    private async Task<string> SynchronizeEpisodeStillAsync(LocalAvailabilityTarget target, CancellationToken ct)
    {
        await SynchronizeExistingFieldWorkAsync(target, ct).ConfigureAwait(false);
        return "Disponible";
    }

    /// <summary>Downloads a movie collection's poster; the target identity is "collection:{id}".</summary>
    private async Task SynchronizeCollectionPosterAsync(LocalAvailabilityTarget target, CancellationToken ct)
    {
        if (!int.TryParse(target.Identity.Split(':').Last(), out int id) || id <= 0)
            throw new IOException("Collection TMDB inconnue : " + target.Identity);
        string token = RequireLocalDataToken();
        TmdbCollectionDetail? collection = await GetAsync<TmdbCollectionDetail>(
            $"collection/{id}?language={Uri.EscapeDataString(target.Language)}", token, ct, allowMissing: true).ConfigureAwait(false);
        if (collection is null || string.IsNullOrWhiteSpace(collection.PosterPath)) return;
        if (await CacheImageAsync(collection.PosterPath, "collection", id, token, ct, true).ConfigureAwait(false) is null)
            throw new IOException("Le téléchargement de l’affiche de collection a échoué.");
    }
}
