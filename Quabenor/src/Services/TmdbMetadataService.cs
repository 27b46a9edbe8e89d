/*
 * Part of the TMDB metadata service. It passes catalog, metadata summary, season and thumbnail
 * calls through to a MediaRepository, and it serves TMDB artwork galleries. A gallery list is
 * looked up first in an in-memory snapshot cache keyed by API route, then fetched over the network
 * with the stored token, and otherwise read from a JSON file whose name is a SHA-256 hash of the
 * route. A fetched list is kept in memory and written to disk in the background. Artwork image
 * files are first searched for among cached candidate paths on disk. Otherwise they are downloaded
 * through one static slot shared by every instance, and all disk and network work is queued on
 * BackgroundTaskScheduler.Shared.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Text;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Data;
using Microsoft.Data.Sqlite;
using FusePlayer.Models;

namespace FusePlayer.Services;

public sealed partial class TmdbMetadataService
{
    /// <summary>
    /// Holds gallery snapshots keyed by API route, such as "movie/12/images". RememberArtworkList
    /// trims it when it reaches 128 entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, ArtworkListSnapshot> _artworkLists = new();
    /// <summary>
    /// Records the last background refresh per route, in Environment.TickCount64 milliseconds, so
    /// RefreshStaleArtworkListAsync can skip refreshes less than 60 seconds apart.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _artworkListRefreshTicks = new();
    /// <summary>
    /// Counts gallery-choice downloads in progress and is reported only in trace events; it is
    /// static, so it covers every instance.
    /// </summary>
    private static int _activeArtworkChoiceDownloads;
    private readonly ConcurrentDictionary<string, string> _preferredPosterPaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<int, Lazy<Task<string>>> _personProfileImageLoads = new();
    /// <summary>
    /// Created with four initial and four maximum slots.
    /// </summary>
    private readonly SemaphoreSlim _personProfileImageLoadGate = new(4, 4);
    private readonly SemaphoreSlim _episodeStillImageLoadGate = new(4, 4);
    /// <summary>
    /// Each async flow sees the dictionary installed by BeginTargetedSynchronizationScope; outside
    /// any scope the value is null.
    /// </summary>
    private readonly AsyncLocal<ConcurrentDictionary<string, object>?> _targetedResponses = new();
    private const int CurrentMetadataSchemaVersion = 6;
    private const int CurrentPersonDataVersion = 8;
    private readonly ConcurrentDictionary<string, (DateTimeOffset FetchedUtc, object Response)> _movieAssociationResponses = new();
    private readonly ConcurrentDictionary<int, (DateTimeOffset Expires, TmdbMovieDetail Detail)> _canonicalAssociationMovies = new();
    private readonly ConcurrentDictionary<(int CollectionId, string Language), (DateTime Expires, TmdbCollectionDetail Detail)> _movieSagaCollectionCache = new();
    private readonly ConcurrentDictionary<(int CollectionId, string Language), DateTime> _movieSagaCollectionRetryAfter = new();
    private readonly ConcurrentDictionary<int, DateTime> _movieSagaRetryAfter = new();
    private long _movieSagaRetryAllUntilTicks;
    private readonly ConcurrentDictionary<int, Lazy<Task>> _seriesStructureRecovery = new();
    private readonly SemaphoreSlim _seriesStructureRecoverySlots = new(2);
    /// <summary>
    /// Has a single slot and is static, so across all instances only one gallery-choice download
    /// passes LoadArtworkChoiceFileCoreAsync at a time.
    /// </summary>
    private static readonly SemaphoreSlim ArtworkChoiceDownloads = new(1);
    internal const string EnglishLanguage = "en-US";
    private const string ApiBaseUrl = "https://api.themoviedb.org/3/";
    private const string ImageBaseUrl = "https://image.tmdb.org/t/p/";
    private const int InteractiveFinalSQueryLimit = 2;
    private readonly TmdbCredentialStore _credentials;
    private readonly MediaRepository _repository;

    /// <summary>
    /// A supplied repository wins over a supplied store; the store is wrapped in a new
    /// MediaRepository only when no repository is given, and otherwise MediaRepository.Shared is
    /// used.
    /// </summary>
    public TmdbMetadataService(TmdbCredentialStore? credentials = null, TmdbMetadataStore? store = null, MediaRepository? repository = null)
    {
        _credentials = credentials ?? new TmdbCredentialStore();
        _repository = repository ?? (store is not null ? new MediaRepository(store) : MediaRepository.Shared);
    }

    public bool IsConfigured => _credentials.HasToken;
    public string ImagesDirectory => _repository.ImagesDirectory;
    public bool IsCatalogReady => _repository.IsCatalogReady();
    public (DateTime CatalogUtc, long CatalogVersion) GetMetadataFileStamp()
    {
        // Any exception from the repository yields (DateTime.MinValue, 0), which callers receive
        // as an unstamped catalog.
        try { return _repository.GetMetadataFileStamp(); }
        catch (Exception) { return (DateTime.MinValue, 0L); }
    }
    public bool AreCatalogThumbnailsReady => _repository.AreCatalogThumbnailsReady();
    public bool IsCatalogCastIndexReady => _repository.IsCatalogCastIndexReady();
    public bool PrepareCatalogFromLegacy(IProgress<string>? progress = null) => _repository.PrepareCatalogFromLegacy(progress);
    public IReadOnlyDictionary<string, TmdbMediaMetadata> LoadCachedMetadata() => _repository.Load();
    public IReadOnlyDictionary<string, TmdbMediaMetadata> LoadCachedMetadataForFiles(IEnumerable<string> files) => _repository.LoadForFiles(files);
    public IReadOnlyDictionary<string, TmdbMediaMetadata> LoadCachedMetadataSummariesForFiles(IEnumerable<string> files) => _repository.LoadSummariesForFiles(files, includeCast: false);

    public IReadOnlyDictionary<string, TmdbMediaMetadata> LoadCachedMetadataSummariesForTmdbIds(
        IEnumerable<int> movieIds,
        IEnumerable<int> seriesIds) =>
        _repository.LoadSummariesForTmdbIds(movieIds, seriesIds);
    public IReadOnlyDictionary<string, TmdbMediaMetadata> LoadCachedMetadataSummariesForFiles(IEnumerable<string> files, bool includeCast) =>
        _repository.LoadSummariesForFiles(files, includeCast);
    public IReadOnlyDictionary<int, IReadOnlyList<TmdbMediaMetadata>> LoadCachedMetadataSummariesForCastMembers(IEnumerable<int> personIds) =>
        _repository.LoadSummariesForCastMembers(personIds);
    public int PrepareCatalogCastIndex() => _repository.PrepareCatalogCastIndex();

    /// <summary>
    /// Works in chunks of 64 paths, checking cancellation and yielding to playback before each
    /// chunk. It counts loaded metadata entries, not paths, so 130 paths give chunks of 64, 64 and
    /// 2, and paths without stored metadata add nothing.
    /// </summary>
    public int PrepareCatalogThumbnails(IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<string> paths = _repository.LoadCatalogPaths();
        int prepared = 0;
        foreach (string[] chunk in paths.Chunk(64))
        {
            cancellationToken.ThrowIfCancellationRequested();
            BackgroundTaskScheduler.Shared.YieldToPlayback(cancellationToken);
            IReadOnlyDictionary<string, TmdbMediaMetadata> loaded = _repository.LoadForFiles(chunk);
            LibraryThumbnailStore.PrepareMetadata(loaded.Values, progress, cancellationToken);
            prepared += loaded.Count;
        }
        return prepared;
    }

    public void MarkCatalogThumbnailsReady()
    {
        _repository.MarkCatalogThumbnailsReady();
    }

    private void InvalidateMetadataCache() => _repository.InvalidateReadCache();

    public IReadOnlyList<TmdbSeriesSeasonMetadata> LoadCachedSeriesSeasons(int seriesId, string language)
    {
        return _repository.LoadSeriesSeasons(seriesId, language);
    }

    public void SaveSeriesSeasons(int seriesId, string language, IEnumerable<TmdbSeriesSeasonMetadata> seasons)
    {
        _repository.SaveSeriesSeasons(seriesId, language, seasons);
    }

    public Task<IReadOnlyList<TmdbArtworkOption>> LoadArtworkOptionsAsync(
        int tmdbId,
        string mediaType,
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        // Any media type other than "tv" (compared case-insensitively) is treated as "movie".
        string apiMediaType = string.Equals(mediaType, "tv", StringComparison.OrdinalIgnoreCase) ? "tv" : "movie";
        string route = $"{apiMediaType}/{tmdbId}/images";
        return LoadArtworkDescriptorListAsync(route, tmdbId, cancellationToken);
    }

    public Task<IReadOnlyList<TmdbArtworkOption>> LoadSeasonArtworkOptionsAsync(int seriesId, int seasonNumber, CancellationToken cancellationToken = default)
    {
        // A negative season gives an empty list without touching disk or network.
        if (seasonNumber < 0)
        {
            return Task.FromResult<IReadOnlyList<TmdbArtworkOption>>([]);
        }
        return LoadArtworkDescriptorListAsync($"tv/{seriesId}/season/{seasonNumber}/images", seriesId, cancellationToken);
    }
    /// <summary>
    /// Tries sources in order: a fresh in-memory snapshot, then the network when a token exists,
    /// then the disk copy. A network failure falls back to disk, and the method returns an empty
    /// list if no disk copy exists. It throws only when no token is stored and no disk copy exists.
    /// </summary>
    private async Task<IReadOnlyList<TmdbArtworkOption>> LoadArtworkDescriptorListAsync(string route, int id, CancellationToken ct)
    {
        long started = Stopwatch.GetTimestamp();
        if (_artworkLists.TryGetValue(route, out var memory) && IsFreshArtworkList(memory))
        {
            double memoryMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            // Returns a copy so callers cannot alter the cached options array.
            TmdbArtworkOption[] cached = [.. memory.Options];
            TraceArtworkList(nameof(LoadArtworkDescriptorListAsync), route, memoryMs, cached.Length);
            // Not awaited; the refresh is throttled per route and logs its own failures.
            _ = RefreshStaleArtworkListAsync(route, ct);
            return cached;
        }
        string path = ArtworkListPath(route);
        string? token;
        token = _credentials.LoadToken();
        ArtworkListSnapshot? stale = null;
        if (!string.IsNullOrWhiteSpace(token))
        {
            try
            {
                TmdbImagesResponse response = await GetAsync<TmdbImagesResponse>(route, token, ct).ConfigureAwait(false);
                // For tv/ and movie/ image routes this also caches and persists a snapshot before
                // the returned snapshot is built.
                RememberArtworkResponse(route, response, ct);
                ArtworkListSnapshot fresh = CreateArtworkList(response);
                RememberArtworkList(route, fresh);
                TimeSpan network = Stopwatch.GetElapsedTime(started);
                TraceArtworkList(nameof(LoadArtworkDescriptorListAsync) + " network", route, network.TotalMilliseconds, fresh.Options.Length);
                return fresh.Options;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // After a network failure the disk copy is the fallback; if it is missing, the
                // failure is traced and an empty list is returned instead of throwing.
                stale = await BackgroundTaskScheduler.Shared.Schedule(
                    "artwork.gallery-list-read",
                    BackgroundWorkPriority.Offscreen,
                    BackgroundResource.Disk,
                    _ => ReadArtworkList(path),
                    "artwork-list-read:" + route,
                    ct).ConfigureAwait(false);
                if (stale is null)
                {
                    BackgroundSchedulerTrace.Event("ARTWORK_GALLERY_LIST_FAILED", "route=" + route + " cause=" + ex.GetType().Name);
                    return [];
                }
                _ = RefreshStaleArtworkListAsync(route, ct);
            }
        }
        // Reached either with a disk copy from the failure path, in which case ??= skips a second
        // read, or with no token at all.
        stale ??= await BackgroundTaskScheduler.Shared.Schedule(
            "artwork.gallery-list-read",
            BackgroundWorkPriority.Offscreen,
            BackgroundResource.Disk,
            _ => ReadArtworkList(path),
            "artwork-list-read:" + route,
            ct).ConfigureAwait(false);
        if (stale is null)
        {
            // Without a token and without a disk copy there is nothing to show, so this throws;
            // with a token, an empty list is returned.
            if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("TMDB is not configured.");
            return [];
        }
        // The disk snapshot keeps its stored FetchedUtc, so a copy older than a day is not taken
        // as fresh on the next call and the network is tried again.
        RememberArtworkList(route, stale);
        TmdbArtworkOption[] result = [.. stale.Options];
        TimeSpan total = Stopwatch.GetElapsedTime(started);
        TraceArtworkList(nameof(LoadArtworkDescriptorListAsync), route, total.TotalMilliseconds, result.Length);
        return result;
    }

    private async Task RefreshStaleArtworkListAsync(string route, CancellationToken ct)
    {
        long now = Environment.TickCount64;
        // For example, with now = 100_000 and last = 70_000, only 30_000 ms have passed, so no
        // refresh starts.
        if (_artworkListRefreshTicks.TryGetValue(route, out long last) && now - last < 60_000L) return;
        // The timestamp is stored before fetching so that concurrent callers skip; it is removed
        // again only on caller cancellation, which allows an early retry.
        _artworkListRefreshTicks[route] = now;
        try
        {
            string? token = _credentials.LoadToken();
            if (string.IsNullOrWhiteSpace(token)) return;
            await GetAsync<TmdbImagesResponse>(route, token, ct, priority: BackgroundWorkPriority.ProbableNavigation).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { _artworkListRefreshTicks.TryRemove(route, out _); }
        catch (Exception ex) { BackgroundSchedulerTrace.Event("ARTWORK_GALLERY_LIST_REFRESH_FAILED", "route=" + route + " cause=" + ex.GetType().Name); }
    }

    private static ArtworkListSnapshot CreateArtworkList(TmdbImagesResponse response)
    {
        // Posters lacking a valid path are dropped and duplicates are removed case-insensitively,
        // keeping the first. The rest are ordered by language with no preferred language: fr 1, en
        // 2, ja 3, others 4. Ties keep response order, so languages [de, en, fr] become fr, en,
        // de.
        IEnumerable<TmdbArtworkOption> posters = (response.Posters ?? [])
            .Where(image => ValidGalleryRemotePath(image.FilePath))
            .DistinctBy(image => image.FilePath, StringComparer.OrdinalIgnoreCase)
            .Select((image, index) => new { Image = image, Index = index })
            .OrderBy(entry => GetPosterLanguagePriority(entry.Image.Iso6391, preferredLanguage: null))
            .ThenBy(entry => entry.Index)
            .Select(entry => new TmdbArtworkOption { RemotePath = entry.Image.FilePath, IsBackdrop = false });
        // Backdrops keep response order and come after all posters in the snapshot.
        IEnumerable<TmdbArtworkOption> backdrops = (response.Backdrops ?? [])
            .Where(image => ValidGalleryRemotePath(image.FilePath))
            .DistinctBy(image => image.FilePath, StringComparer.OrdinalIgnoreCase)
            .Select(image => new TmdbArtworkOption { RemotePath = image.FilePath, IsBackdrop = true });
        return new ArtworkListSnapshot(1, DateTime.UtcNow, [.. posters, .. backdrops]);
    }
    private string ArtworkListPath(string route)
    {
        // The route is hashed to 64 upper-case hex characters, giving a file name that is always
        // filesystem-safe whatever the route contains.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(route)));
        return Path.Combine(_repository.ImagesDirectory, "gallery-lists", key + ".json");
    }
    private void RememberArtworkResponse(string route, TmdbImagesResponse response, CancellationToken ct)
    {
        // Accepts only routes beginning with tv/ or movie/ and ending with /images; season routes
        // such as "tv/1/season/2/images" also pass.
        if (!route.EndsWith("/images", StringComparison.Ordinal) || (!route.StartsWith("tv/", StringComparison.Ordinal) && !route.StartsWith("movie/", StringComparison.Ordinal))) return;
        ArtworkListSnapshot snapshot = CreateArtworkList(response);
        RememberArtworkList(route, snapshot);
        // Not awaited; the write runs in the background and traces its own I/O, access and
        // cancellation errors.
        PersistArtworkListAsync(ArtworkListPath(route), snapshot, ct);
    }

    /// <summary>
    /// A snapshot is fresh when its version is 1, it is under one day old, and its FetchedUtc is at
    /// most five minutes in the future.
    /// </summary>
    private static bool IsFreshArtworkList(ArtworkListSnapshot value) =>
        value.Version == 1 && value.FetchedUtc <= DateTime.UtcNow.AddMinutes(5) && DateTime.UtcNow - value.FetchedUtc < TimeSpan.FromDays(1);

    private void RememberArtworkList(string route, ArtworkListSnapshot value)
    {
        // At 128 entries the 16 oldest by FetchedUtc are evicted along with their refresh
        // timestamps, so 128 entries become 112, then 113 after the add. This happens even when
        // the route being stored is already present.
        if (_artworkLists.Count >= 128) foreach (string key in _artworkLists.OrderBy(pair => pair.Value.FetchedUtc).Take(16).Select(pair => pair.Key).ToArray())
        { _artworkLists.TryRemove(key, out _); _artworkListRefreshTicks.TryRemove(key, out _); }
        _artworkLists[route] = value;
    }

    private static ArtworkListSnapshot? ReadArtworkList(string path)
    {
        try
        {
            // Missing files and files over 4 MiB return null without being read.
            if (!File.Exists(path) || new FileInfo(path).Length > 4L * 1024 * 1024) return null;
            ArtworkListSnapshot? value = JsonSerializer.Deserialize<ArtworkListSnapshot>(File.ReadAllText(path));
            // The whole file is rejected if the version differs, the options are null, or any
            // single option has an invalid path.
            return value?.Version == 1 && value.Options is not null &&
                   value.Options.All(option => option is not null && ValidGalleryRemotePath(option.RemotePath))
                ? value : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private static async Task PersistArtworkListAsync(string path, ArtworkListSnapshot snapshot, CancellationToken ct)
    {
        try
        {
            await BackgroundTaskScheduler.Shared.ScheduleAsync("artwork.gallery-list-save", BackgroundWorkPriority.Offscreen, BackgroundResource.Disk, async scheduled =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Writes to a uniquely named temporary file and then moves it over the target, so
                // a reader never sees half-written JSON. The finally block removes the temporary
                // file if the move did not happen.
                string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try { await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(snapshot), scheduled).ConfigureAwait(false); scheduled.ThrowIfCancellationRequested(); File.Move(temporary, path, true); }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }, "artwork-list-save:" + path, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        { BackgroundSchedulerTrace.Event("ARTWORK_GALLERY_LIST_CACHE_WRITE", "cause=" + ex.GetType().Name); }
    }

    private static void TraceArtworkList(string source, string route, double ms, int count)
        => BackgroundSchedulerTrace.Event("ARTWORK_GALLERY_LIST", $"source={source} route={route} elapsed_ms={ms:F1} count={count}");

    /// <summary>
    /// Allows only a single path segment starting with '/', with no backslash, query or fragment,
    /// and a jpg, jpeg, png or webp extension. "/abc.jpg" passes, while "/a/b.jpg" fails because
    /// its file name is only "b.jpg".
    /// </summary>
    private static bool ValidGalleryRemotePath(string? path) =>
        !string.IsNullOrWhiteSpace(path) &&
        path.StartsWith('/') &&
        path == "/" + Path.GetFileName(path) &&
        !path.Contains('\\') &&
        !path.Contains('?') &&
        !path.Contains('#') &&
        Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".jpeg" or ".png" or ".webp";

    /// <summary>
    /// Picks the smallest size that covers the width: a backdrop at 500 px gives w780, a poster at
    /// 400 px gives w500, and wider requests use w1280 or w780.
    /// </summary>
    internal static string ArtworkThumbnailVariant(bool backdrop, int width)
    {
        if (backdrop) return width <= 300 ? "w300" : width <= 780 ? "w780" : "w1280";
        return width <= 185 ? "w185" : width <= 342 ? "w342" : width <= 500 ? "w500" : "w780";
    }

    internal Task<ArtworkChoiceFile> LoadArtworkChoiceFileAsync(
        TmdbArtworkOption option,
        int tmdbId,
        string mediaType,
        int? season,
        int pixelWidth,
        bool finalSize,
        BackgroundWorkPriority priority,
        CancellationToken ct)
    {
        // Final-size images are w780 unless originals are kept, in which case backdrops use w1280
        // and posters "original"; thumbnails follow the pixel width.
        string variant = finalSize
            ? CacheProfileService.Current.KeepOriginalImages
                ? option.IsBackdrop ? "w1280" : "original"
                : "w780"
            : ArtworkThumbnailVariant(option.IsBackdrop, pixelWidth);
        return LoadArtworkChoiceFileCoreAsync(option, tmdbId, mediaType, season, variant, finalSize, priority, ct);
    }

    /// <summary>
    /// Checks only thumbnail-variant cache paths and never downloads, returning null when none is
    /// readable. Its elapsed time includes waiting in the scheduler queue.
    /// </summary>
    internal Task<ArtworkChoiceFile?> TryLoadCachedArtworkChoiceAsync(TmdbArtworkOption option, int id, string type, int? season, int width, BackgroundWorkPriority priority, CancellationToken ct)
    {
        long started = Stopwatch.GetTimestamp();
        string[] paths = [.. ArtworkChoiceCachePaths(option, id, type, season, ArtworkThumbnailVariant(option.IsBackdrop, width), false)];
        return BackgroundTaskScheduler.Shared.Schedule("artwork.gallery-cache", priority, BackgroundResource.Disk,
            _ => paths.FirstOrDefault(IsReadableGalleryCache) is { } readable
                ? new ArtworkChoiceFile(readable, true, Stopwatch.GetElapsedTime(started).TotalMilliseconds, 0)
                : null,
            ct: ct, schedulerOwned: false);
    }

    /// <summary>
    /// Validates the remote path, then searches the candidate cache paths on the disk queue and
    /// returns a hit with a download time of 0. Otherwise it needs a token, waits for the static
    /// download slot, and downloads into the first candidate path.
    /// </summary>
    private async Task<ArtworkChoiceFile> LoadArtworkChoiceFileCoreAsync(
        TmdbArtworkOption option,
        int id,
        string mediaType,
        int? season,
        string variant,
        bool finalSize,
        BackgroundWorkPriority priority,
        CancellationToken ct)
    {
        // Rejected before any disk or network access.
        if (!ValidGalleryRemotePath(option.RemotePath)) throw new IOException("Invalid gallery image path.");
        Stopwatch watch = Stopwatch.StartNew();
        string[] paths = [.. ArtworkChoiceCachePaths(option, id, mediaType, season, variant, finalSize)];
        string? cached = await BackgroundTaskScheduler.Shared.Schedule(
            "artwork.gallery-cache",
            priority,
            BackgroundResource.Disk,
            delegate
            {
                return paths.FirstOrDefault(IsReadableGalleryCache);
            },
            ct: ct,
            schedulerOwned: false).ConfigureAwait(false);
        double lookup = watch.Elapsed.TotalMilliseconds;
        if (cached != null) return new ArtworkChoiceFile(cached, true, lookup, 0);
        string? token = _credentials.LoadToken();
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("TMDB is not configured.");
        // Waiting here happens outside the scheduler, so queued downloads do not hold a network
        // task.
        await ArtworkChoiceDownloads.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            string path = paths[0];
            long watch2 = Stopwatch.GetTimestamp();
            string? downloaded = await BackgroundTaskScheduler.Shared.ScheduleAsync("tmdb.image-download", priority, BackgroundResource.Network, async scheduled =>
            {
                int active = Interlocked.Increment(ref _activeArtworkChoiceDownloads);
                BackgroundSchedulerTrace.Event("ARTWORK_GALLERY_DOWNLOAD", $"phase=start active={active} variant={variant}");
                try { return await DownloadImageAsync(option.RemotePath, path, variant, "gallery-choice", token, scheduled, leaseWhileWaiting: true, schedulerOwned: true).ConfigureAwait(false); }
                finally { Interlocked.Decrement(ref _activeArtworkChoiceDownloads); }
            }, "tmdb-image:" + path, ct, true).ConfigureAwait(false)
                ?? throw new IOException("Artwork cache quota unavailable.");
            double download = Stopwatch.GetElapsedTime(watch2).TotalMilliseconds;
            return new ArtworkChoiceFile(downloaded, false, lookup, download);
        }
        finally { ArtworkChoiceDownloads.Release(); }
    }

    /// <summary>
    /// A path counts only if it passes ValidCachedPortrait and the thumbnail store can read the
    /// image.
    /// </summary>
    private static bool IsReadableGalleryCache(string path) => ValidCachedPortrait(path) && LibraryThumbnailStore.IsImageReadable(path);

    /// <summary>
    /// Installs a fresh ordinal dictionary for this async flow, and disposing the scope restores
    /// the previous value, so nested scopes return to the outer one. Because this method is not
    /// async, the value it sets stays visible to the caller's flow.
    /// </summary>
    internal IDisposable BeginTargetedSynchronizationScope()
    {
        ConcurrentDictionary<string, object>? previous = _targetedResponses.Value;
        _targetedResponses.Value = new ConcurrentDictionary<string, object>(StringComparer.Ordinal);
        return new TargetedResponseScope(() => _targetedResponses.Value = previous);
    }

    /// <summary>
    /// A language matching the preferred one ranks 0. Otherwise fr ranks 1, en 2, ja 3, and
    /// anything else, including null or blank, ranks 4.
    /// </summary>
    private static int GetPosterLanguagePriority(string? language, string? preferredLanguage = null)
    {
        string normalized = language?.Trim().ToLowerInvariant() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(preferredLanguage) && string.Equals(normalized, preferredLanguage, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        return normalized switch
        {
            "fr" => string.Equals(preferredLanguage, "fr", StringComparison.OrdinalIgnoreCase) ? 0 : 1,
            "en" => string.Equals(preferredLanguage, "en", StringComparison.OrdinalIgnoreCase) ? 0 : 2,
            "ja" => string.Equals(preferredLanguage, "ja", StringComparison.OrdinalIgnoreCase) ? 0 : 3,
            _ => 4
        };
    }

    private static string? ResolveArtworkLanguagePreference(string? preference, string? libraryLanguage)
    {
        // A blank value or "library" falls back to the primary subtag of the resolved library
        // language, so "en-US" gives "en". Only the nine listed codes are kept: "DE" becomes "de",
        // while "nl" gives null.
        string normalized = preference?.Trim().ToLowerInvariant() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized) || normalized == "library")
            normalized = ResolveLanguage(libraryLanguage).Split('-')[0];
        return normalized switch
        {
            "fr" or "en" or "es" or "ja" or "de" or "it" or "pt" or "ko" or "zh" => normalized,
            _ => null
        };
    }
}
