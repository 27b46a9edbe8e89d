using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using FusePlayer.Models;

namespace FusePlayer.Services;

/// <summary>The HTTP side of the TMDB client: JSON requests, image downloads and the token check.</summary>
public sealed partial class TmdbMetadataService
{
    /// <summary>Points the API elsewhere, e.g. http://127.0.0.1:5080/3/ for the stand-in.</summary>
    internal const string ApiUrlVariable = "QUABENOR_TMDB_API_URL";
    internal const string ImageUrlVariable = "QUABENOR_TMDB_IMAGE_URL";

    private static readonly JsonSerializerOptions TmdbJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
    };

    /// <summary>Responses asked with useCache/cache are kept this long, 256 at most.</summary>
    private static readonly TimeSpan ResponseCacheLifetime = TimeSpan.FromMinutes(10);
    private readonly ConcurrentDictionary<string, (DateTime ExpiresUtc, object? Value)> _responseCache = new(StringComparer.Ordinal);
    private bool _disposed;

    internal static string ResolvedApiBaseUrl => BaseUrl(ApiUrlVariable, ApiBaseUrl);
    internal static string ResolvedImageBaseUrl => BaseUrl(ImageUrlVariable, ImageBaseUrl);

    private static string BaseUrl(string variable, string fallback)
    {
        string? value = Environment.GetEnvironmentVariable(variable);
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        value = value.Trim();
        return value.EndsWith('/') ? value : value + "/";
    }

    /// <summary>
    /// GET {api}{route} with the Bearer token, read as snake_case JSON. A 404 gives null when the
    /// caller allows a missing source (allowMissing) or asks a targeted or cached lookup, which
    /// records absence, or explicitly captures facts; any other failure status throws
    /// HttpRequestException with that status. Every tv/{id} and tv/{id}/season/{n} response
    /// records the series structure facts unless captureFacts is false.
    /// Inside a targeted synchronization scope the same route is fetched once.
    /// </summary>
    private async Task<T?> GetAsync<T>(
        string route,
        string? token,
        CancellationToken cancellationToken,
        bool allowMissing = false,
        BackgroundWorkPriority? priority = null,
        Action<string, string>? progress = null,
        bool useCache = false,
        bool cache = false,
        bool exactLocalization = false,
        bool? captureFacts = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (string.IsNullOrWhiteSpace(token)) throw new TmdbNotConfiguredException();
        cancellationToken.ThrowIfCancellationRequested();
        string key = typeof(T).FullName + "\u001f" + route;
        ConcurrentDictionary<string, object>? scope = _targetedResponses.Value;
        if (scope is not null && scope.TryGetValue(key, out object? scoped)) return (T?)scoped;
        bool cached = (useCache || cache) && !exactLocalization;
        if (cached && _responseCache.TryGetValue(key, out var memory) && memory.ExpiresUtc > DateTime.UtcNow)
            return (T?)memory.Value;

        bool missingAllowed = allowMissing || useCache || cache || exactLocalization || captureFacts == true;
        long started = Stopwatch.GetTimestamp();
        progress?.Invoke("HttpRequest", route);
        using var request = new HttpRequestMessage(HttpMethod.Get, ResolvedApiBaseUrl + route.TrimStart('/'));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using HttpResponseMessage response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        progress?.Invoke("HttpResponse", $"HTTP {(int)response.StatusCode} {Stopwatch.GetElapsedTime(started).TotalMilliseconds:F0} ms");
        T? value;
        if (response.StatusCode == HttpStatusCode.NotFound && missingAllowed)
        {
            value = default;
        }
        else
        {
            if (!response.IsSuccessStatusCode)
            {
                BackgroundSchedulerTrace.Event("TMDB_REQUEST_FAILED", $"route={route} status={(int)response.StatusCode} priority={priority}");
                throw new HttpRequestException($"TMDB a répondu {(int)response.StatusCode} ({response.ReasonPhrase}) pour {route.Split('?')[0]}.", null, response.StatusCode);
            }
            await using Stream body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            value = await JsonSerializer.DeserializeAsync<T>(body, TmdbJson, cancellationToken).ConfigureAwait(false)
                ?? throw new JsonException("Réponse TMDB vide pour " + route.Split('?')[0] + ".");
            if (value is ITmdbTaggedResponse tagged)
                tagged.ETag = response.Headers.ETag?.ToString();
            if (captureFacts ?? true)
                await CaptureRegularCollectionFactsAsync(route, value, cancellationToken, priority).ConfigureAwait(false);
        }
        if (scope is not null) scope[key] = value!;
        if (cached)
        {
            if (_responseCache.Count >= 256) _responseCache.Clear();
            _responseCache[key] = (DateTime.UtcNow + ResponseCacheLifetime, value);
        }
        return value;
    }

    /// <summary>
    /// Downloads {images}{variant}{remotePath} into destination through a temporary file and
    /// returns the destination. Null when the cache quota refuses the file, or when the download
    /// fails and errors are not to be propagated.
    /// </summary>
    private async Task<string?> DownloadImageAsync(
        string remotePath,
        string destination,
        string variant,
        string kind,
        string? token,
        CancellationToken cancellationToken,
        bool propagateErrors = false,
        bool leaseWhileWaiting = false,
        bool schedulerOwned = false)
    {
        var closure = new ImageRequestClosure { variant = variant, imagePath = remotePath, token = token ?? string.Empty };
        var quota = new QuotaClosure { protectedArtwork = kind is not "gallery-choice" };
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using HttpRequestMessage request = closure.CreateImageRequest();
            if (!ResolvedImageBaseUrl.Equals(ImageBaseUrl, StringComparison.Ordinal))
                request.RequestUri = new Uri(ResolvedImageBaseUrl + variant + remotePath);
            using HttpResponseMessage response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Image TMDB {(int)response.StatusCode} pour {remotePath}.", null, response.StatusCode);
            long expected = response.Content.Headers.ContentLength ?? 0;
            if (!quota.CanWriteBytes(expected))
            {
                BackgroundSchedulerTrace.Event("TMDB_IMAGE_QUOTA_REFUSED", $"kind={kind} bytes={expected}");
                return null;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await using (Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
            if (new FileInfo(temporary).Length == 0) throw new IOException("Image TMDB vide : " + remotePath);
            File.Move(temporary, destination, true);
            return destination;
        }
        catch (Exception exception) when (!propagateErrors && exception is HttpRequestException or IOException or UnauthorizedAccessException
            || !propagateErrors && exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            BackgroundSchedulerTrace.Event("TMDB_IMAGE_DOWNLOAD_FAILED", $"kind={kind} path={remotePath} error={exception.GetType().Name}:{exception.Message}");
            return null;
        }
        finally
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Checks a token against TMDB before storing it. An invalid or unreachable token is not
    /// saved and the message says why.
    /// </summary>
    public static async Task<TmdbCredentialValidationResult> SaveCredentialsAndValidateAsync(string token, CancellationToken cancellationToken = default)
    {
        string value = token?.Trim() ?? string.Empty;
        if (value.Length == 0) return new(false, 0, "Saisissez un jeton de lecture TMDB.");
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, ResolvedApiBaseUrl + "authentication");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", value);
            using HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return new(false, 0, "TMDB refuse ce jeton.");
            if (!response.IsSuccessStatusCode)
                return new(false, 0, $"TMDB est indisponible ({(int)response.StatusCode}).");
        }
        catch (HttpRequestException exception)
        {
            return new(false, 0, "TMDB est injoignable : " + exception.Message);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new(false, 0, "TMDB ne répond pas.");
        }
        var store = new TmdbCredentialStore();
        store.SaveToken(value);
        // The token is stored for the current account only.
        return new(true, 1, "TMDb est activé.");
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _responseCache.Clear();
        _artworkLists.Clear();
        _movieAssociationResponses.Clear();
        _canonicalAssociationMovies.Clear();
    }
}
