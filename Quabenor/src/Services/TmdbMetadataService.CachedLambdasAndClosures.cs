/*
 * Supplies the small selectors, predicates and captured-state classes that the metadata service
 * hands to LINQ queries, sorts and deferred or asynchronous work. CachedLambdas holds stateless
 * helpers over metadata entries, cast members, search results, download results, translations and
 * saga parts. Each closure class carries the values one deferred operation needs, such as the
 * service, access token, cancellation token, ids or paths, in public fields that must be set
 * before its method runs. MergeClosure reloads the stored media record and checks that its
 * association has not changed. It then copies only the requested field group onto a snapshot and
 * saves it, throwing when the record is gone, changed or not saved.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using FusePlayer.Models;

namespace FusePlayer.Services;

public sealed partial class TmdbMetadataService
{
    private sealed partial class CachedLambdas
    {
        internal TmdbMediaMetadata CreateSnapshot(KeyValuePair<string, TmdbMediaMetadata> pair) { return pair.Value.CreateSynchronizationSnapshot(); }
        /// <summary>
        /// Season and episode must both be present and non-negative; season 0 counts, so season 0
        /// episode 3 passes while a null season or episode -1 fails.
        /// </summary>
        internal bool HasEpisodeCoordinates(TmdbMediaMetadata entry) { int? seasonNumber = entry.SeasonNumber; if (seasonNumber.HasValue && seasonNumber.GetValueOrDefault() >= 0) { int? episodeNumber = entry.EpisodeNumber; return episodeNumber.HasValue && episodeNumber.GetValueOrDefault() >= 0; } return false; }
        internal bool HasSecondaryText(TmdbMediaMetadata entry) { return !string.IsNullOrWhiteSpace(entry.SecondaryText); }
        internal bool IsScopeSet(string scope) { return !string.IsNullOrWhiteSpace(scope); }
        internal int GetSeriesId(KeyValuePair<string, TmdbMediaMetadata> pair) { return GetAssociatedSeriesId(pair.Value); }
        internal bool IsPositiveSeriesId(int seriesId) { return seriesId > 0; }
        internal TmdbMediaMetadata GetEntry(KeyValuePair<string, TmdbMediaMetadata> pair) { return pair.Value; }
        /// <summary>
        /// The property pattern makes both a null Cast and an empty list return false.
        /// </summary>
        internal bool HasCast(TmdbMediaMetadata entry) { return entry.Cast is { Count: > 0 }; }
        internal int GetCastDataVersion(TmdbMediaMetadata entry) { return entry.CastDataVersion; }
        /// <summary>
        /// Reads Count directly, so a null Cast throws here, unlike GetCastOrEmpty.
        /// </summary>
        internal int GetCastCount(TmdbMediaMetadata entry) { return entry.Cast.Count; }
        internal bool HasScope(string scope) { return !string.IsNullOrWhiteSpace(scope); }
        internal string GetKey(KeyValuePair<string, TmdbMediaMetadata> pair) { return pair.Key; }
        /// <summary>
        /// True when the overview was never loaded, and also when it was loaded but came back
        /// blank.
        /// </summary>
        internal bool NeedsSeriesOverview(TmdbMediaMetadata entry) { return !entry.SeriesOverviewLoaded || string.IsNullOrWhiteSpace(entry.SeriesOverview); }
        /// <summary>
        /// A null Cast becomes a new empty list, so flattening many entries skips it instead of
        /// throwing.
        /// </summary>
        internal IEnumerable<TmdbCastMemberMetadata> GetCastOrEmpty(TmdbMediaMetadata entry) { return entry.Cast ?? new List<TmdbCastMemberMetadata>(); }
        internal int GetMemberId(TmdbCastMemberMetadata member) { return member.TmdbId; }
        internal bool IsPositivePersonId(int personId) { return personId > 0; }
        /// <summary>
        /// Needs both a positive person id and a non-blank local path; an id of 0 with a path still
        /// fails.
        /// </summary>
        internal bool HasProfileImage(TmdbCastMemberMetadata member) { return member.TmdbId > 0 && !string.IsNullOrWhiteSpace(member.ProfileLocalPath); }
        internal int GetProfileMemberId(TmdbCastMemberMetadata member) { return member.TmdbId; }
        /// <summary>
        /// An empty Path marks a failed download and any non-empty Path a success, so this and
        /// IsSuccessfulDownload split results with no overlap.
        /// </summary>
        internal bool IsFailedDownload((int TmdbId, string Path) result) { return result.Path.Length == 0; }
        internal int GetFailedId((int TmdbId, string Path) result) { return result.TmdbId; }
        internal bool IsSuccessfulDownload((int TmdbId, string Path) result) { return result.Path.Length > 0; }
        internal int GetSuccessfulId((int TmdbId, string Path) result) { return result.TmdbId; }
        internal string GetDownloadedPath((int TmdbId, string Path) result) { return result.Path; }
        internal bool HasResultId(TmdbSearchResult result) { return result.Id > 0; }
        internal double GetPopularity(TmdbSearchResult result) { return result.Popularity; }
        internal int GetResultId(TmdbSearchResult result) { return result.Id; }
        /// <summary>
        /// Season number 0 is the specials season; numbering elsewhere treats 0 as a valid season.
        /// </summary>
        internal bool IsSpecialsSeason(TmdbSeasonSummary season) { return season.SeasonNumber == 0; }
        internal bool IsPositive(int value) { return value > 0; }
        /// <summary>
        /// An item counts only when its scope is non-blank and the entry resolves to a positive
        /// series id.
        /// </summary>
        internal bool HasScopedSeries((TmdbMediaMetadata Entry, string Scope) item) { return !string.IsNullOrWhiteSpace(item.Scope) && GetAssociatedSeriesId(item.Entry) > 0; }
        internal string GetScope((TmdbMediaMetadata Entry, string Scope) item) { return item.Scope; }
        internal int GetScopedSeriesId((TmdbMediaMetadata Entry, string Scope) item) { return GetAssociatedSeriesId(item.Entry); }
        internal bool HasPositiveKey(IGrouping<int, (TmdbMediaMetadata Entry, string Scope)> group) { return group.Key > 0; }
        /// <summary>
        /// Counts how many entries in one series group were associated by hand.
        /// </summary>
        internal int CountManualAssociations(IGrouping<int, (TmdbMediaMetadata Entry, string Scope)> group) { return group.Count(item => item.Entry.IsManualAssociation); }
        internal int CountEntries(IGrouping<int, (TmdbMediaMetadata Entry, string Scope)> group) { return group.Count(); }
        internal int GetGroupKey(IGrouping<int, (TmdbMediaMetadata Entry, string Scope)> group) { return group.Key; }
        /// <summary>
        /// Ranks manual associations first, then media type "tv" ignoring case, then higher cast
        /// data version. For example, a manual "movie" at version 3 loses to a manual "TV" at
        /// version 1, because media type is compared before version. A group from GroupBy is never
        /// empty, so First has an item to return.
        /// </summary>
        internal TmdbMediaMetadata SelectPreferredEntry(IGrouping<int, (TmdbMediaMetadata Entry, string Scope)> group) { return group.OrderByDescending(item => item.Entry.IsManualAssociation).ThenByDescending(item => string.Equals(item.Entry.MediaType, "tv", StringComparison.OrdinalIgnoreCase)).ThenByDescending(item => item.Entry.CastDataVersion).Select(item => item.Entry).First(); }
        /// <summary>
        /// Certifications are projected lazily from ReleaseDates; a null list yields an empty array
        /// rather than null.
        /// </summary>
        internal TmdbMetadataService.TmdbRatingRegion CreateRatingRegion(TmdbMetadataService.TmdbMovieReleaseDateRegion region) { var build = new TmdbMetadataService.TmdbRatingRegion { CountryCode = region.CountryCode }; build.Ratings = region.ReleaseDates?.Select(date => date.Certification) ?? Array.Empty<string>(); return build; }
        internal string GetCertification(TmdbMetadataService.TmdbMovieReleaseDate date) { return date.Certification; }
        internal string GetAlternativeTitle(TmdbAlternativeTitle entry) { return entry.Title; }
        /// <summary>
        /// Exact ordinal match, so "FR" or "fr-FR" are rejected.
        /// </summary>
        internal bool IsFrenchOrEnglish(TmdbMovieTranslation entry) { string language = entry.Language; if (language == "fr" || language == "en") { return true; } return false; }
        /// <summary>
        /// A translation without Data yields a null title.
        /// </summary>
        internal string GetTranslatedTitle(TmdbMovieTranslation entry) { return entry.Data?.Title; }
        internal bool HasPartId(TmdbMediaListEntry part) { return part.Id > 0; }
        /// <summary>
        /// Only strict yyyy-MM-dd in the invariant culture parses. "2001-12-19" gives a date, while
        /// "2001", an empty string or null give a null date.
        /// </summary>
        internal (TmdbMediaListEntry Part, DateOnly? ReleaseDate) WithReleaseDate(TmdbMediaListEntry part) { return (part, DateOnly.TryParseExact(part.ReleaseDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var releaseDate) ? releaseDate : null); }
        internal DateOnly? GetReleaseDateKey((TmdbMediaListEntry Part, DateOnly? ReleaseDate) item) { return item.ReleaseDate; }
        internal int GetPartId((TmdbMediaListEntry Part, DateOnly? ReleaseDate) item) { return item.Part.Id; }
        internal DateOnly? GetReleaseDate((TmdbMediaListEntry Part, DateOnly? ReleaseDate) item) { return item.ReleaseDate; }
        /// <summary>
        /// Normalization is delegated to NormalizeMovieSagaDate on the raw release string.
        /// </summary>
        internal string GetNormalizedSagaDate(TmdbMediaListEntry part) { return NormalizeMovieSagaDate(part.ReleaseDate); }
        /// <summary>
        /// Reads Length directly, so a null value throws rather than counting as empty.
        /// </summary>
        internal bool IsNotEmpty(string value) { return value.Length > 0; }
    }
    /// <summary>
    /// Shared state for one filename search: the parsed name, service, access token and
    /// cancellation token, reused by SearchResultClosure.
    /// </summary>
    private sealed class SearchClosure
    {
        public TmdbMetadataService.ParsedFileName parsed;
        public TmdbMetadataService service;
        public string token;
        public System.Threading.CancellationToken cancellationToken;
        /// <summary>
        /// Scores a candidate against the parsed query and year through ScoreResult, for use as a
        /// sort or selection key.
        /// </summary>
        internal int ScoreSearchResult(TmdbMetadataService.TmdbSearchResult result) { return TmdbMetadataService.ScoreResult(result, parsed.Query, parsed.Year); }
    }
    private sealed class SearchResultClosure
    {
        public TmdbMetadataService.TmdbSearchResult result;
        public TmdbMetadataService.SearchClosure search;
        /// <summary>
        /// Builds tv/{id}/season/{s}/episode/{e} with the escaped language. The parsed Season and
        /// Episode are read with .Value, so a name without both throws InvalidOperationException.
        /// Because only the inner Core is async, that exception surfaces when the task is awaited.
        /// </summary>
        internal System.Threading.Tasks.Task<string> LoadEpisodeOverviewAsync(string fallbackLanguage)
        {
            return Core(fallbackLanguage);
            async System.Threading.Tasks.Task<string> Core(string fallbackLanguage)
            {
                var episode = await search.service.GetAsync<TmdbMetadataService.TmdbEpisodeDetail>($"tv/{result.Id}/season/{search.parsed.Season.Value}/episode/{search.parsed.Episode.Value}?language={Uri.EscapeDataString(fallbackLanguage)}", search.token, search.cancellationToken);
                return episode.Overview;
            }
        }

        /// <summary>
        /// Fetches the series-level overview for the matched search result in the given language.
        /// </summary>
        internal System.Threading.Tasks.Task<string> LoadSeriesOverviewAsync(string fallbackLanguage)
        {
            return Core(fallbackLanguage);
            async System.Threading.Tasks.Task<string> Core(string fallbackLanguage)
            {
                var tv = await search.service.GetAsync<TmdbMetadataService.TmdbTvDetail>($"tv/{result.Id}?language={Uri.EscapeDataString(fallbackLanguage)}", search.token, search.cancellationToken);
                return tv.Overview;
            }
        }
    }
    /// <summary>
    /// Same series overview request as SearchResultClosure, but for a series id already known
    /// rather than a search result.
    /// </summary>
    private sealed class SeriesOverviewClosure
    {
        public TmdbMetadataService service;
        public int seriesId;
        public string token;
        public System.Threading.CancellationToken cancellationToken;
        internal System.Threading.Tasks.Task<string> LoadSeriesOverviewAsync(string fallbackLanguage)
        {
            return Core(fallbackLanguage);
            async System.Threading.Tasks.Task<string> Core(string fallbackLanguage)
            {
                var tv = await service.GetAsync<TmdbMetadataService.TmdbTvDetail>($"tv/{seriesId}?language={Uri.EscapeDataString(fallbackLanguage)}", token, cancellationToken);
                return tv.Overview;
            }
        }
    }
    /// <summary>
    /// Carries the path and query, token, progress callback and missing-source flag for a request
    /// typed by T.
    /// </summary>
    private sealed class RequestClosure<T>
    {
        public string pathAndQuery;
        public string token;
        public System.Action<string, string> requestProgress;
        public bool allowMissingSource;
    }
    private sealed class ImageRequestClosure
    {
        public string variant;
        public string imagePath;
        public string token;
        /// <summary>
        /// The URL is plain concatenation of ImageBaseUrl, variant and imagePath, with the token
        /// sent as a Bearer header. An HttpRequestMessage can be sent only once, so a fresh one is
        /// built on every call.
        /// </summary>
        internal HttpRequestMessage CreateImageRequest() { return new HttpRequestMessage(HttpMethod.Get, ImageBaseUrl + variant + imagePath) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) } }; }
    }
    private sealed class QuotaClosure
    {
        public bool protectedArtwork;
        /// <summary>
        /// Passes the byte count and the protected-artwork flag to the cache quota check.
        /// </summary>
        internal bool CanWriteBytes(long bytes) { return CacheQuotaService.CanWrite(bytes, protectedArtwork); }
    }
    private sealed class LibraryScopeClosure
    {
        public MediaLibraryData library;
        /// <summary>
        /// A stored AssociationScope is normalized and used when non-blank; otherwise the scope is
        /// derived from the library and the entry's file path.
        /// </summary>
        internal (TmdbMediaMetadata Entry, string Scope) WithScope(TmdbMediaMetadata entry) { return (entry, !string.IsNullOrWhiteSpace(entry.AssociationScope) ? NormalizePathScope(entry.AssociationScope) : GetSeriesAssociationScope(library, entry.FilePath)); }
    }
    private sealed class GalleryClosure
    {
        public TmdbMetadataService service;
        public string hash;
        public string extension;
        public string variant;
        public Func<string, bool> isUsable;
        /// <summary>
        /// Produces gallery-{first 24 hash chars}-{size}{extension} in the repository images
        /// directory, for example size "w780" with ".jpg". A hash shorter than 24 characters throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal string GetGalleryPath(string size) { return Path.Combine(service._repository.ImagesDirectory, $"gallery-{hash[..24]}-{size}{extension}"); }
        /// <summary>
        /// Ordinal string comparison, so every size except the current variant is selected.
        /// </summary>
        internal bool IsOtherVariant(string size) { return size != variant; }
    }
    private sealed class SnapshotClosure
    {
        public TmdbMetadataService service;
        public LocalAvailabilityTarget target;
        /// <summary>
        /// Returns null when the target no longer has a path or the repository returns no record
        /// for it; otherwise returns a synchronization snapshot of the stored record.
        /// </summary>
        internal TmdbMediaMetadata LoadSnapshot(System.Threading.CancellationToken cancellationToken)
        {
            string path = service._repository.FindPath(target.Identity)!;
            if (path == null)
            {
                return null;
            }
            return service._repository.LoadForFiles(new[] { path })!.GetValueOrDefault(path)?.CreateSynchronizationSnapshot();
        }
    }
    private sealed class MergeClosure
    {
        public TmdbMediaMetadata metadata;
        public TmdbMetadataService service;
        public LocalAvailabilityTarget target;
        public (int TmdbId, int? SeriesTmdbId, string MediaType, int? SeasonNumber, int? EpisodeNumber) association;
        public string key;
        public bool episodeField;
        public string field;
        /// <summary>
        /// Compares nullable ints, so a null episode number on both sides also matches.
        /// </summary>
        internal bool MatchesEpisode(TmdbSeasonEpisode item) { return item.EpisodeNumber == metadata.EpisodeNumber; }
        internal void ApplyMerge(System.Threading.CancellationToken cancellationToken)
        {
        // The path is resolved again at merge time because the media may have been removed since
        // the data was fetched.
        string path = service._repository.FindPath(target.Identity)!;
        if (path == null)
        {
            throw new IOException("Le média a été retiré pendant la synchronisation.");
        }
        var current = service._repository.LoadForFiles(new[] { path })!.GetValueOrDefault(path) ?? throw new IOException("Fiche média indisponible.");
        // All five association values must equal the captured ones, with MediaType compared
        // case-sensitively. Otherwise nothing is written and a verification exception is thrown.
        if (current.TmdbId != association.TmdbId || current.SeriesTmdbId != association.SeriesTmdbId || !string.Equals(current.MediaType, association.MediaType)
 || current.SeasonNumber != association.SeasonNumber || current.EpisodeNumber != association.EpisodeNumber)
        {
            throw new LocalDataRepairVerificationException("L’association a changé; les données reçues n’ont pas été appliquées.", null);
        }
        // The merge starts from the current stored record, so every field not named below keeps
        // its stored value.
        var merged = current.CreateSynchronizationSnapshot();
        // SourceData is copied into a new dictionary so the updates below do not alter current's
        // map; a null map starts empty.
        merged.SourceData = new Dictionary<string, SourceDataEvidence>(current.SourceData ?? new Dictionary<string, SourceDataEvidence>());
        if (metadata.SourceData.TryGetValue(key, out var evidence))
        {
            merged.SourceData[key] = evidence;
        }
        // Episode evidence is copied as well when the caller flagged the field as episode-level.
        if (episodeField && metadata.SourceData.TryGetValue("Episode", out var episodeEvidence))
        {
            merged.SourceData["Episode"] = episodeEvidence;
        }
        // Title, overview, poster and backdrop are skipped when the user edited them; episode
        // title, stills, cast and metadata are always overwritten.
        if (field == "Title" && !current.UserEditedFields.HasFlag(TmdbMediaEditedFields.DisplayTitle))
        {
            merged.DisplayTitle = metadata.DisplayTitle;
        }
        if (field == "EpisodeTitle")
        {
            merged.SecondaryText = metadata.SecondaryText;
        }
        if (field == "Synopsis" && !current.UserEditedFields.HasFlag(TmdbMediaEditedFields.Overview))
        {
            merged.Overview = metadata.Overview;
        }
        // Poster and backdrop are chosen by key, while the other groups are chosen by field.
        if (key == "Poster" && !current.UserEditedFields.HasFlag(TmdbMediaEditedFields.Poster))
        {
            merged.PosterLocalPath = metadata.PosterLocalPath;
        }
        if (key == "Backdrop" && !current.UserEditedFields.HasFlag(TmdbMediaEditedFields.Backdrop))
        {
            merged.BackdropLocalPath = metadata.BackdropLocalPath;
        }
        if (field is "EpisodeStill" or "EpisodeStillOriginal")
        {
            merged.EpisodeStillLocalPath = metadata.EpisodeStillLocalPath;
            merged.EpisodeStillResolved = metadata.EpisodeStillResolved;
        }
        if (field == "Cast")
        {
            merged.Cast = metadata.Cast;
            merged.CastDataVersion = metadata.CastDataVersion;
        }
        if (field == "Metadata")
        {
            merged.MetadataSchemaVersion = metadata.MetadataSchemaVersion;
            merged.OriginalTitle = metadata.OriginalTitle;
            merged.Genres = metadata.Genres;
            merged.RuntimeMinutes = metadata.RuntimeMinutes;
            merged.SeriesStatus = metadata.SeriesStatus;
            merged.SeriesStatusLoaded = metadata.SeriesStatusLoaded;
        }
        // FilePath is set to the freshly resolved path, not taken from the fetched metadata.
        merged.FilePath = path;
        // A false result from Merge means nothing was saved, which is reported as a verification
        // failure.
        if (!service._repository.Merge(new[] { merged }, false, target.Identity))
        {
            throw new LocalDataRepairVerificationException("La fiche média n’a pas pu être enregistrée.", null);
        }
        }
    }
    private sealed partial class PersonProfileClosure
    {
        public LocalAvailabilityService availability;
        public TmdbMetadataService service;
        public int personId;
        public string language;
        public string image;
        public LocalAvailabilityTarget target;
        public bool thumbnails;
        /// <summary>
        /// Needs both the availability check and a successful read by the thumbnail store;
        /// IsValidImage applies only the first.
        /// </summary>
        internal bool IsReadableImage(string path)
        {
            return availability.ImageValid(path) && LibraryThumbnailStore.IsImageReadable(path);
        }

        internal bool IsValidImage(string path)
        {
            return availability.ImageValid(path);
        }

        /// <summary>
        /// The cancellation token is not consulted; the result is whatever the repository reports
        /// for saving the image path for this person and language.
        /// </summary>
        internal bool SaveProfileImage(System.Threading.CancellationToken cancellationToken)
        {
            return service._repository.SavePersonProfileImagePath(personId, language, image);
        }
        internal bool IsValidCachedImage(string path){return availability.ImageValid(path);}
    }
}
