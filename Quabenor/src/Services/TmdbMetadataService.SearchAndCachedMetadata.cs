/*
 * Resolves and memoizes preferred TMDb poster paths, searches TMDb for candidate titles, builds
 * metadata for a result the user picked, and passes save, restore, move, clear and remove requests
 * to the metadata repository. A search runs once in the resolved language and, for non-English
 * languages, again in English, with both passes writing into one result dictionary before it is
 * filtered and ranked. It can then be cut down further by runtime. Poster lookups store only
 * successful paths in _preferredPosterPaths. Repository writes that report a change are followed
 * by InvalidateMetadataCache, and Clear is always followed by it.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Collections.Generic;
using FusePlayer.Models;

namespace FusePlayer.Services;

public sealed partial class TmdbMetadataService
{
    /// <summary>
    /// Returns the poster whose language ranks best for preferredLanguage. It falls back to
    /// fallbackPath when the id is not positive, when the images request fails, or when no poster
    /// has a usable path. Any mediaType other than "tv", including null, uses the movie endpoint.
    /// </summary>
    private async Task<string> ResolvePreferredPosterPathAsync(
        string mediaType,
        int tmdbId,
        string fallbackPath,
        string token,
        CancellationToken cancellationToken,
        string? preferredLanguage = null)
    {
        if (tmdbId <= 0) return fallbackPath;
        var endpointType = string.Equals(mediaType, "tv", StringComparison.OrdinalIgnoreCase) ? "tv" : "movie";
        // The language is part of the key, so "movie:603:default" and "movie:603:fr-FR" are cached
        // separately. Fallback results are never stored, so a failed lookup is tried again on the
        // next call.
        var cacheKey = $"{endpointType}:{tmdbId}:{preferredLanguage ?? "default"}";
        if (_preferredPosterPaths.TryGetValue(cacheKey, out var cachedPath)) return cachedPath;
        try
        {
            var images = await GetAsync<TmdbImagesResponse>(
                $"{endpointType}/{tmdbId}/images",
                token,
                cancellationToken);
            // Indexes are assigned after blank paths are removed, and ties in language priority
            // are broken by that index. The first poster TMDb lists in the best-ranked language
            // therefore wins.
            var posterPath = (images.Posters ?? new List<TmdbImageEntry>())
                .Where(image => !string.IsNullOrWhiteSpace(image.FilePath))
                .Select((image, originalIndex) => new { Image = image, OriginalIndex = originalIndex })
                .OrderBy(entry => GetPosterLanguagePriority(entry.Image.Iso6391, preferredLanguage))
                .ThenBy(entry => entry.OriginalIndex)
                .Select(entry => entry.Image.FilePath)
                .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));
            if (!string.IsNullOrWhiteSpace(posterPath))
            {
                _preferredPosterPaths[cacheKey] = posterPath;
                return posterPath;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException && !cancellationToken.IsCancellationRequested)
        {
        }
        return fallbackPath;
    }
    /// <summary>
    /// Downloads the chosen poster through CacheImageAsync. It returns null for a blank path or an
    /// identifier that is not positive.
    /// </summary>
    private async Task<string?> CachePreferredPosterAsync(
        string preferredPath,
        string fallbackPath,
        string kind,
        int identifier,
        string token,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(preferredPath) || identifier <= 0) return null;
        // When the preferred poster is the fallback (compared case-insensitively), it is stored
        // under the plain kind, the same name a default poster would use.
        if (string.Equals(preferredPath, fallbackPath, StringComparison.OrdinalIgnoreCase))
            return await CacheImageAsync(preferredPath, kind, identifier, token, cancellationToken);
        // The first 12 hex characters of the path's SHA-256 hash are added to the kind. Different
        // preferred posters for one identifier therefore get separate cache names.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(preferredPath))).Substring(0, 12);
        return await CacheImageAsync(preferredPath, kind + "-preferred-" + hash, identifier, token, cancellationToken);
    }
    public void SaveMetadata(TmdbMediaMetadata metadata)
    {
        // Null or path-less metadata is ignored. The cache is invalidated only when Merge reports
        // that something changed.
        if (metadata == null || string.IsNullOrWhiteSpace(metadata.FilePath)) return;
        if (_repository.Merge(new[] { metadata })) InvalidateMetadataCache();
    }
    public void SaveMetadataRange(IEnumerable<TmdbMediaMetadata> metadataEntries)
    {
        // Discards the success flag that TrySaveMetadataRange returns.
        TrySaveMetadataRange(metadataEntries);
    }
    /// <summary>
    /// Returns false when nothing is left after removing null and path-less entries, or when Merge
    /// reports no change. replaceLegacyAutoTitles is passed unchanged to Merge.
    /// </summary>
    public bool TrySaveMetadataRange(IEnumerable<TmdbMediaMetadata> metadataEntries, bool replaceLegacyAutoTitles = false)
    {
        TmdbMediaMetadata[] validEntries = metadataEntries
            .Where(metadata => metadata != null && !string.IsNullOrWhiteSpace(metadata.FilePath))
            .ToArray();
        if (validEntries.Length == 0) return false;
        if (!_repository.Merge(validEntries, replaceLegacyAutoTitles)) return false;
        InvalidateMetadataCache();
        return true;
    }
    /// <summary>
    /// Throws TmdbNotConfiguredException when no token is stored and returns an empty list for a
    /// blank query. Otherwise it returns at most 40 ranked results, and fewer when the runtime
    /// check removes some.
    /// </summary>
    public async Task<IReadOnlyList<TmdbMediaSearchResult>> SearchMediaAsync(
        string query,
        int? year = null,
        string? mediaType = null,
        string? language = null,
        int? durationMinutes = null,
        CancellationToken cancellationToken = default,
        Action<string?, string?>? searchProgress = null,
        bool seriesOnly = false)
    {
        var token = _credentials.LoadToken();
        if (string.IsNullOrWhiteSpace(token)) throw new TmdbNotConfiguredException();
        query = query.Trim();
        if (query.Length == 0) return Array.Empty<TmdbMediaSearchResult>();
        var resolvedLanguage = ResolveLanguage(language);
        // A null or unrecognized type becomes an empty string and falls to the "multi" branch of
        // the switch.
        var normalizedType = mediaType?.Trim().ToLowerInvariant() ?? string.Empty;
        var endpoints = normalizedType switch
        {
            "movie" or "films" or "film" or "animated-movie" or "documentary" => ["movie"],
            // The TMDb search endpoint does not filter by bucket. Searching every type and
            // filtering the page locally lets an exact result behind an unrelated popular type
            // be truncated before the preferred-type results are evaluated. Anime is a TV
            // subcategory, but TMDb also exposes Japanese anime films under /search/movie; query
            // both endpoints and keep only animation-indexed results in the anime bucket.
            "tv" or "series" or "television" => ["tv"],
            "anime" or "animé" => ["multi"],
            _ => new[] { "multi" }
        };
        // Only the first pass fills primaryKeys, because the English pass gets null. The ranking
        // can then put user-language results first. Both passes share results, so a key found by
        // both passes keeps a single entry.
        var primaryKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var results = new Dictionary<string, TmdbMediaSearchResult>(StringComparer.OrdinalIgnoreCase);
        await SearchMediaLanguageAsync(
            query,
            year,
            normalizedType,
            endpoints,
            resolvedLanguage,
            token,
            primaryKeys,
            results,
            cancellationToken,
            searchProgress);

        // The exact production use case is often an English hyphenated title with an audio
        // language already stored in MKV metadata, for example "Speak-No-Evil.2024". TMDb's
        // French pages rank the film below unrelated French titles, leaving the correct card off
        // the first page. Keep the French metadata as the primary result set, then add English
        // candidates in a secondary request so their exact title and runtime can take part in the
        // final ranking.
        if (!resolvedLanguage.StartsWith("en", StringComparison.OrdinalIgnoreCase))
        {
            // The user's language remains the displayed metadata language, but the alternate
            // language is only a transport hint used for candidate search. Always making the
            // English request keeps association safe for multi-audio files whose first stream
            // is non-English, such as Russian → Spanish. En-US preserves runtimes, certifications
            // and collection data while avoiding a failed en-UK request retry.
            await SearchMediaLanguageAsync(
                query,
                year,
                normalizedType,
                endpoints,
                EnglishLanguage,
                token,
                null,
                results,
                cancellationToken,
                searchProgress);
        }

        // TMDb ranks general popularity before title relevance. TV titles are usually much less
        // popular than films, so a popularity-only order could omit an exact series/season card
        // before Quabenor ever saw it. Prefer primary-language results, then the search score, then
        // popularity. Keep a forty-card safety margin after filtering so a derivative primary item
        // cannot consume the single edit dialog slot.
        var candidates = results.Values
            .Where(result => result.TmdbId > 0
                && (!seriesOnly || result.MediaType == "tv")
                && (!year.HasValue || result.Year == year))
            .Where(result => !string.Equals(normalizedType, "anime", StringComparison.OrdinalIgnoreCase)
                || IsAnimeSearchResult(result))
            .OrderByDescending(result => primaryKeys.Contains(GetSearchKey(result)))
            .ThenByDescending(result => ScoreSearchResult(result, query, year))
            .ThenByDescending(result => result.Popularity)
            .ThenBy(result => result.TmdbId)
            .Take(40)
            .ToArray();
        // The runtime check runs only for a positive durationMinutes. Each of up to 40 candidates
        // is looked up one after another. A candidate with an unknown runtime, or one more than 3
        // minutes off, is dropped: for a 100-minute file, 97 to 103 are kept and 104 is dropped.
        // If nothing matches, the result is empty.
        if (durationMinutes is > 0 && candidates.Length > 0)
        {
            var durationMatches = new List<TmdbMediaSearchResult>();
            foreach (var candidate in candidates)
            {
                // Checks for cancellation before each runtime request, because the loop can make
                // up to 40 sequential calls.
                cancellationToken.ThrowIfCancellationRequested();
                var runtime = await GetSearchResultRuntimeAsync(candidate, resolvedLanguage, token, cancellationToken, searchProgress);
                // The fetched runtime is written back only for non-movie results, so movie results
                // keep the RuntimeMinutes they already had.
                if (candidate.MediaType != "movie") candidate.RuntimeMinutes = runtime;
                if (runtime.HasValue && Math.Abs(runtime.Value - durationMinutes.Value) <= 3) durationMatches.Add(candidate);
            }
            candidates = durationMatches.ToArray();
        }
        return candidates;
    }
    /// <summary>
    /// Returns null when there is no token, the selection is null, or its id is not positive. It
    /// also returns null when the matcher finds nothing, or when the matched type or series id
    /// differs from the selection.
    /// </summary>
    public async Task<TmdbMediaMetadata?> CreateMetadataForSearchResultAsync(
        string filePath,
        TmdbMediaSearchResult selected,
        string? language = null,
        CancellationToken cancellationToken = default,
        MediaLibraryData? sourceLibrary = null)
    {
        // selected?.Title is used because selected is checked for null only after this scope is
        // opened. The using declaration keeps the scope open until the method returns.
        using var elementScope = BackgroundTaskScheduler.EnterElementScope(
            BackgroundTaskElementResolver.Media(filePath, selected?.Title, filePath));
        var token = _credentials.LoadToken();
        if (string.IsNullOrWhiteSpace(token) || selected == null || selected.TmdbId <= 0) return null;
        var resolvedLanguage = ResolveLanguage(language);
        // Working on a copy means the Type fill-in below never writes to sourceLibrary. Folders
        // and Files are copied into new lists.
        var library = sourceLibrary == null
            ? new MediaLibraryData
            {
                Type = string.Equals(selected.MediaType, "tv", StringComparison.OrdinalIgnoreCase) ? "tv" : "movie"
            }
            : new MediaLibraryData
            {
                Type = sourceLibrary.Type,
                Language = sourceLibrary.Language,
                CertificationCountry = sourceLibrary.CertificationCountry,
                ArtworkLanguagePreference = sourceLibrary.ArtworkLanguagePreference,
                UseOriginalTitles = sourceLibrary.UseOriginalTitles,
                HideSingleSeason = sourceLibrary.HideSingleSeason,
                Folders = sourceLibrary.Folders?.ToList() ?? [],
                Files = sourceLibrary.Files?.ToList() ?? []
            };
        if (string.IsNullOrWhiteSpace(library.Type))
            library.Type = string.Equals(selected.MediaType, "tv", StringComparison.OrdinalIgnoreCase)
                ? "tv"
                : "movie";
        // Movie selections use the movie filename parser. Tv and every other type use the
        // library-aware parser.
        var parsed = string.Equals(selected.MediaType, "movie", StringComparison.OrdinalIgnoreCase)
            ? ParseMovieFileName(filePath)
            : ParseFileName(library, filePath);
        // TMDb puts movie fields in Title and ReleaseDate and tv fields in Name and FirstAirDate,
        // so the selection is split into those fields. Only the year is known, so a date field
        // holds just a year such as "2024".
        var selectedResult = new TmdbSearchResult
        {
            Id = selected.TmdbId,
            MediaType = selected.MediaType,
            Title = selected.MediaType == "tv" ? null : selected.Title,
            Name = selected.MediaType == "tv" ? selected.Title : null,
            OriginalTitle = selected.MediaType == "tv" ? null : selected.OriginalTitle,
            OriginalName = selected.MediaType == "tv" ? selected.OriginalTitle : null,
            Overview = selected.Overview,
            PosterPath = selected.PosterPath,
            GenreIds = selected.GenreIds.ToList(),
            ReleaseDate = selected.MediaType == "tv" ? null : selected.Year?.ToString(CultureInfo.InvariantCulture),
            FirstAirDate = selected.MediaType == "tv" ? selected.Year?.ToString(CultureInfo.InvariantCulture) : null
        };
        var metadata = string.Equals(selected.MediaType, "tv", StringComparison.OrdinalIgnoreCase)
            ? await MatchEpisodeOrSeriesAsync(parsed, resolvedLanguage, token, cancellationToken, selectedResult,
                populateExternalIdentityCache: true, certificationCountry: library.CertificationCountry, artworkLanguage: ResolveArtworkLanguagePreference(library.ArtworkLanguagePreference, library.Language), fetchEpisodeCast: true)
            : await MatchMovieAsync(parsed, filePath, resolvedLanguage, token, cancellationToken, selectedResult,
                populateExternalIdentityCache: true, certificationCountry: library.CertificationCountry,
                artworkLanguage: ResolveArtworkLanguagePreference(library.ArtworkLanguagePreference, library.Language));
        if (metadata == null) return null;
        // Episode metadata carries its show's id in SeriesTmdbId, with TmdbId as the fallback.
        // Selecting show 1399 accepts an episode whose SeriesTmdbId is 1399.
        var selectedSeriesId = string.Equals(selected.MediaType, "tv", StringComparison.OrdinalIgnoreCase)
            ? metadata.SeriesTmdbId ?? metadata.TmdbId
            : metadata.TmdbId;
        // A tv selection accepts either series-level or episode-level metadata, while a movie
        // selection accepts only movie metadata.
        var associationMatches = string.Equals(selected.MediaType, "tv", StringComparison.OrdinalIgnoreCase)
            ? (string.Equals(metadata.MediaType, "tv", StringComparison.OrdinalIgnoreCase)
                || string.Equals(metadata.MediaType, "episode", StringComparison.OrdinalIgnoreCase))
            : string.Equals(metadata.MediaType, "movie", StringComparison.OrdinalIgnoreCase);
        if (!associationMatches || selectedSeriesId != selected.TmdbId) return null;
        // Offline parsing is only a candidate generator. The final association validates the
        // selected result against TMDb itself.
        metadata.FilePath = filePath;
        // Only series libraries get an association scope; for other libraries it is an empty
        // string.
        metadata.AssociationScope = IsSeriesLibrary(library.Type) ? GetSeriesAssociationScope(library, filePath) : string.Empty;
        metadata.MatchedQuery = parsed.Query;
        // If the file no longer exists, the current UTC time stands in for its last write time.
        metadata.FileLastWriteTimeUtc = File.Exists(filePath)
            ? File.GetLastWriteTimeUtc(filePath)
            : DateTime.UtcNow;
        metadata.MatchedUtc = DateTime.UtcNow;
        return metadata;
    }

    public void RestoreCachedMetadata(IReadOnlyDictionary<string, TmdbMediaMetadata> snapshot)
    {
        // Restores every path that the snapshot holds a key for.
        if (_repository.RestoreFiles(snapshot.Keys, snapshot))
            InvalidateMetadataCache();
    }

    public void RestoreCachedMetadataForFiles(
        IEnumerable<string> files,
        IReadOnlyDictionary<string, TmdbMediaMetadata> snapshot)
    {
        // Blank paths are removed and duplicates are collapsed case-insensitively before the
        // repository call.
        string[] paths = files
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (paths.Length == 0) return;
        if (_repository.RestoreFiles(paths, snapshot)) InvalidateMetadataCache();
    }

    public bool TryMoveMetadataPaths(
        IEnumerable<TmdbMetadataPathMove> moves,
        out int moved,
        IReadOnlyDictionary<string, string>? expectedIdentities = null,
        int? expectedMetadataCount = null,
        Action<TmdbMediaMetadata>? remapLocalAssets = null,
        Action? onCommitted = null,
        IReadOnlyList<RenameDisplacedMedia>? displaced = null,
        string? renameOperationId = null,
        IReadOnlyList<RenameDisplacedMedia>? restoreDisplaced = null,
        string? restoreOperationId = null)
    {
        // Every argument goes unchanged to MovePaths. The cache is invalidated only when something
        // changed and at least one path moved, and the method still returns changed when moved is
        // zero.
        var changed = _repository.MovePaths(
            moves, out moved, expectedIdentities, expectedMetadataCount,
            remapLocalAssets, onCommitted, displaced, renameOperationId,
            restoreDisplaced, restoreOperationId);
        if (changed && moved > 0) InvalidateMetadataCache();
        return changed;
    }

    public void ClearCachedMetadata()
    {
        _repository.Clear();
        InvalidateMetadataCache();
    }

    public int RemoveMetadataForFiles(IEnumerable<string> files)
    {
        // Paths are turned into full paths and compared case-insensitively, so relative and
        // absolute forms of one file count as a single target.
        var targets = files
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (targets.Count == 0) return 0;
        // The count the repository reports is returned to the caller, and the cache is invalidated
        // only when it is above zero.
        var removed = _repository.Remove(targets);
        if (removed > 0) InvalidateMetadataCache();
        return removed;
    }
}
