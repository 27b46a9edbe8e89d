using FusePlayer.Models;

namespace FusePlayer.Services;

/// <summary>
/// Reads of the stored TMDB records for the library pages, without any network request.
/// </summary>
public sealed partial class TmdbMetadataService
{
    /// <summary>
    /// The stored record of one file: the full record with its cast when asked, the summary
    /// otherwise; null when the file has none.
    /// </summary>
    public Task<TmdbMediaMetadata?> TryReadMetadataForPathAsync(
        string path,
        CancellationToken cancellationToken = default,
        bool includeCast = false) =>
        Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var records = includeCast
                ? _repository.LoadForFiles([path])
                : _repository.LoadSummariesForFiles([path]);
            return records.TryGetValue(path, out var metadata) ? metadata : null;
        }, cancellationToken);

    /// <summary>
    /// True when the stored cast of the file comes from TMDB's people credits in the current
    /// format.
    /// </summary>
    public bool ContainsPeopleCreditsForPath(string path) =>
        _repository.LoadSummariesForFiles([path], includeCast: true).TryGetValue(path, out var metadata) &&
        metadata.Cast.Count > 0 &&
        metadata.CastDataVersion >= TmdbMediaMetadata.CurrentCastDataVersion;

    /// <summary>
    /// The card summaries of the paths, and the full record of the one detail path shown (empty
    /// when none is asked).
    /// </summary>
    public (IReadOnlyDictionary<string, TmdbMediaMetadata> Text, IReadOnlyDictionary<string, TmdbMediaMetadata> Detailed) ReadStoredMetadataPair(
        IReadOnlyCollection<string> paths,
        string? detailPath,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var text = _repository.LoadSummariesForFiles(paths);
        cancellationToken.ThrowIfCancellationRequested();
        IReadOnlyDictionary<string, TmdbMediaMetadata> detailed = string.IsNullOrWhiteSpace(detailPath)
            ? new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase)
            : _repository.LoadForFiles([detailPath]);
        return (text, detailed);
    }
}

public sealed partial class TmdbMetadataService
{
    /// <summary>
    /// The title and year of one movie ("movie") or series ("tv") from TMDB in the language given.
    /// Null without a token, for an id of 0 or less, for an unknown id or when the request fails.
    /// </summary>
    public async Task<TmdbMediaSummary?> LoadMediaSummaryAsync(
        int tmdbId,
        string mediaType,
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        var token = _credentials.LoadToken();
        if (string.IsNullOrWhiteSpace(token) || tmdbId <= 0) return null;
        var resolvedLanguage = Uri.EscapeDataString(ResolveLanguage(language));
        try
        {
            if (string.Equals(mediaType, "tv", StringComparison.OrdinalIgnoreCase))
            {
                var series = await GetAsync<TmdbTvDetail>($"tv/{tmdbId}?language={resolvedLanguage}", token, cancellationToken, allowMissing: true);
                return series is null ? null : new TmdbMediaSummary(tmdbId, "tv", series.Name ?? series.OriginalName ?? string.Empty, Year(series.FirstAirDate));
            }
            var movie = await GetAsync<TmdbMovieDetail>($"movie/{tmdbId}?language={resolvedLanguage}", token, cancellationToken, allowMissing: true);
            return movie is null ? null : new TmdbMediaSummary(tmdbId, "movie", movie.Title ?? movie.OriginalTitle, Year(movie.ReleaseDate));
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException)
        {
            return null;
        }

        static string Year(string? date) => date is { Length: >= 4 } ? date[..4] : string.Empty;
    }
}
