using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace FusePlayer.Services;

// Outbound-only relay client. The loopback seam validates a per-launch secret and an
// allowlisted request, and cannot invent media handles or paths.
internal sealed class QuabenorMobileRelay : IAsyncDisposable
{
    /// <summary>
    /// Extra entropy passed to ProtectedData.Unprotect. The key in the config file only decrypts
    /// for the current Windows user with this exact byte sequence.
    /// </summary>
    private static readonly byte[] Entropy = "Quabenor.Mobile.Relay.Registration.v1"u8.ToArray();
    /// <summary>
    /// All patterns are anchored with \A and \z, so a match covers the whole string. Library ids
    /// are 64 uppercase hex digits and media ids are 32 hex digits of either case. The optional
    /// suffix picks one sub-resource of a media item.
    /// </summary>
    private static readonly Regex Catalog = new("\\A/api/v1/libraries/[0-9A-F]{64}/media(?:/[0-9a-fA-F]{32}/(?:detail|episodes|artwork/(?:poster|backdrop|still)|play|play-episode|play-result|video|video-episode|offline-video|download-plan|download-next|download-episode))?\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Video ids in the video routes are 32 lowercase hex digits only.
    /// </summary>
    private static readonly Regex VideoBlock = new("\\A/api/v1/video/[0-9a-f]{32}/block\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex VideoProgress = new("\\A/api/v1/video/[0-9a-f]{32}/progress\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex OfflineProgress = new("\\A/api/v1/libraries/[0-9A-F]{64}/media/[0-9a-fA-F]{32}/offline-progress\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Allows up to 19 digits, enough for any non-negative long byte offset. Offset below allows at
    /// most 7 digits.
    /// </summary>
    private static readonly Regex VideoOffset = new("\\A\\?offset=[0-9]{1,19}\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex VideoConversion = new("\\A/api/v1/video-conversion/[0-9a-f]{32}\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex VideoConversionCancel = new("\\A/api/v1/video-conversion/[0-9a-f]{32}/cancel\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex Offset = new("\\A\\?offset=[0-9]{1,7}\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Accepts either season plus offset, in that order, or a single focus id. For example
    /// "?season=2&amp;offset=0" matches, while "?season=2" alone does not.
    /// </summary>
    private static readonly Regex EpisodeQuery = new("\\A\\?(?:season=[0-9]{1,10}&offset=[0-9]{1,7}|focus=[0-9a-fA-F]{32})\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex CatalogueRead = new("\\A/api/v1/libraries/[0-9A-F]{64}/catalog\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex PlayerArtwork = new("\\A/api/v1/player/artwork/[0-9a-f]{32}\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex WatchRoute = new("\\A/api/v1/libraries/[0-9A-F]{64}/media/[0-9a-fA-F]{32}/watch(?:/(?:result|undo))?\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex WatchQuery = new("\\A\\?(?:season=[0-9]{1,10}|scope=series)\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex WatchReceipt = new("\\A\\?token=[0-9a-f]{32}\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex QueueReceiptQuery = new("\\A\\?requestId=[0-9a-f]{32}\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// Anonymous object holding the gateway authority, the host id and the base64 certificate.
    /// </summary>
    internal object Descriptor { get; }
    private readonly CancellationTokenSource _shutdown = new();
    private readonly HttpClient _gateway;
    private readonly HttpClient _local;
    /// <summary>
    /// Replay table mapping a hex envelope hash to the Unix millisecond time after which the entry
    /// may be dropped. It is shared by both workers and only modified under _replayGate.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _nonces = new(StringComparer.Ordinal);
    private readonly object _replayGate = new();
    private readonly X509Certificate2 _certificate;
    private readonly Uri _origin;
    private readonly string _hostId;
    private readonly string _registration;
    private readonly string _localSecret;
    private Task? _workers;

    private QuabenorMobileRelay(Uri origin, byte[] registration, X509Certificate2 certificate)
    {
        _origin = origin;
        _certificate = certificate;
        // The 32-byte registration becomes a 64-character lowercase hex bearer token for the
        // gateway.
        _registration = Convert.ToHexStringLower(registration);
        // The host id is the SHA-256 of the registration rather than the registration itself, so
        // the X-Quabenor-Host header does not carry the bearer secret.
        _hostId = Convert.ToHexStringLower(SHA256.HashData(registration));
        // Fresh on each launch. The local server must see it in X-Quabenor-Local-Agent and pass it
        // back through AuthorizesLocal.
        _localSecret = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        Descriptor = new
        {
            origin = origin.GetLeftPart(UriPartial.Authority),
            host = _hostId,
            certificate = Convert.ToBase64String(certificate.RawData)
        };
        // Gateway client: redirects and cookies are off. The 12-second overall timeout also bounds
        // each long poll on v1/next.
        _gateway = new(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(3),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        }) { Timeout = TimeSpan.FromSeconds(12), BaseAddress = origin };
        // The loopback server is trusted only if its certificate's SHA-256 equals this
        // certificate's hash, compared in fixed time. Normal chain validation is replaced
        // entirely.
        var pin = SHA256.HashData(certificate.RawData);
        _local = new(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
            UseCookies = false,
            ServerCertificateCustomValidationCallback = (_, remote, _, _) =>
                remote is not null && CryptographicOperations.FixedTimeEquals(pin, SHA256.HashData(remote.RawData))
        }) { Timeout = TimeSpan.FromSeconds(5), BaseAddress = new Uri($"https://127.0.0.1:{QuabenorMobileApi.Port}/") };
    }

    /// <summary>
    /// Returns null when the config file is missing or any listed parse, crypto or validation error
    /// occurs. The error type name is logged without the message.
    /// </summary>
    internal static QuabenorMobileRelay? TryCreate(X509Certificate2 certificate)
    {
        try
        {
            var path = Path.Combine(StorageRootService.AppDataRoot, "mobile-relay.json");
            if (!File.Exists(path)) return null;
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            // The origin must be a plain https URL on the default port with a DNS host name and no
            // user info, path, query, fragment or loopback host. Any other form is rejected as
            // invalid data.
            if (!Uri.TryCreate(root.GetProperty("origin").GetString(), UriKind.Absolute, out var origin) ||
                origin.Scheme != Uri.UriSchemeHttps || !origin.IsDefaultPort ||
                origin.HostNameType != UriHostNameType.Dns || origin.UserInfo.Length != 0 ||
                origin.AbsolutePath != "/" || origin.Query.Length != 0 || origin.Fragment.Length != 0 ||
                origin.IsLoopback) throw new InvalidDataException("Origine de relais invalide.");
            var protectedKey = Convert.FromBase64String(root.GetProperty("key").GetString()!);
            // The registration is zeroed in the finally block. This happens after the constructor
            // has already converted it to the hex strings it keeps.
            var registration = ProtectedData.Unprotect(protectedKey, Entropy, DataProtectionScope.CurrentUser);
            try
            {
                if (registration.Length != 32) throw new InvalidDataException("Inscription de relais invalide.");
                return new(origin, registration, certificate);
            }
            finally { CryptographicOperations.ZeroMemory(registration); }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or
            ArgumentException or FormatException or CryptographicException or JsonException or
            InvalidOperationException or KeyNotFoundException or InvalidDataException)
        {
            UiPerformanceTrace.Event("MOBILE_RELAY_CONFIG_INVALID", $"error={error.GetType().Name}");
            return null;
        }
    }

    internal void Start()
    {
        // Runs two identical poll loops, so a slow local call on one worker does not stop the
        // other from taking the next job. DisposeAsync awaits this combined task.
        _workers = Task.WhenAll(Task.Run(PollAsync), Task.Run(PollAsync));
    }

    /// <summary>
    /// The 64-character length check runs first. FixedTimeEquals then compares the ASCII bytes of
    /// the proof and the secret, and only a match lets the request go on to the same allowlist that
    /// Execute applies.
    /// </summary>
    internal bool AuthorizesLocal(string proof, PathString path, QueryString query, string method)
        => proof.Length == 64 &&
           CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(proof), Encoding.ASCII.GetBytes(_localSecret)) &&
           Allows(path.Value ?? "", query.Value ?? "", method);

    /// <summary>
    /// The query string includes its leading '?' or is empty. Only GET and POST can pass, and every
    /// other method returns false.
    /// </summary>
    private static bool Allows(string path, string query, string method)
    {
        if (method == "GET")
        {
            if (VideoBlock.IsMatch(path)) return VideoOffset.IsMatch(query);
            if (VideoConversion.IsMatch(path)) return query.Length == 0;
            if (path == "/api/v1/player/queue")
                return query.Length == 0 || Offset.IsMatch(query);
            if (path == "/api/v1/player/queue/result") return QueueReceiptQuery.IsMatch(query);
            if (path == "/api/v1/diagnostics/report")
                return Regex.IsMatch(query, "\\A\\?reportId=[0-9a-f]{32}\\z",
                    RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
            // The watch route has three forms. GET on /watch/result needs a receipt token, plain
            // /watch accepts no query or one WatchQuery, and GET on /watch/undo always fails here.
            if (WatchRoute.IsMatch(path))
                return path.EndsWith("/result", StringComparison.Ordinal) ? WatchReceipt.IsMatch(query)
                    : path.EndsWith("/watch", StringComparison.Ordinal) &&
                      (query.Length == 0 || WatchQuery.IsMatch(query));
            // The play-result sub-route needs a receipt token. Video sub-routes may add
            // "?compatible=1", the media list may take an offset, and episodes may take an
            // EpisodeQuery; any other catalog sub-route must have no query.
            return (query.Length == 0 && path is "/api/v1/me" or "/api/v1/player" or "/api/v1/libraries" or "/api/v1/home") ||
                   (query.Length == 0 && PlayerArtwork.IsMatch(path)) ||
                   (Catalog.IsMatch(path) &&
                    (path.EndsWith("/play-result", StringComparison.Ordinal) ? WatchReceipt.IsMatch(query) :
                     query.Length == 0 ||
                     (query == "?compatible=1" && (path.EndsWith("/video", StringComparison.Ordinal) ||
                         path.EndsWith("/video-episode", StringComparison.Ordinal) ||
                         path.EndsWith("/offline-video", StringComparison.Ordinal))) ||
                     (path.EndsWith("/media", StringComparison.Ordinal) && Offset.IsMatch(query)) ||
                     (path.EndsWith("/episodes", StringComparison.Ordinal) && EpisodeQuery.IsMatch(query))));
        }
        // POST never allows a query. Of the catalog sub-routes, only play and play-episode accept
        // POST, and watch accepts POST in every form except /result.
        return method == "POST" && query.Length == 0 &&
               (path is "/api/v1/pair-remote" or "/api/v1/player" or "/api/v1/player/queue" or
                "/api/v1/sign-out" or "/api/v1/app/close" or "/api/v1/libraries/search" ||
                CatalogueRead.IsMatch(path) || VideoProgress.IsMatch(path) || OfflineProgress.IsMatch(path) ||
                VideoConversionCancel.IsMatch(path) ||
                (WatchRoute.IsMatch(path) && !path.EndsWith("/result", StringComparison.Ordinal)) ||
                (IsPlayRoute(path) && Catalog.IsMatch(path)));
    }

    private static bool IsPlayRoute(string path) => path.EndsWith("/play", StringComparison.Ordinal) ||
        path.EndsWith("/play-episode", StringComparison.Ordinal);

    /// <summary>
    /// Every gateway call is a POST that carries the host id and the registration bearer.
    /// </summary>
    private HttpRequestMessage GatewayRequest(string path)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path);
        request.Headers.Add("X-Quabenor-Host", _hostId);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _registration);
        return request;
    }

    internal async Task<bool> PublishInvitationAsync(byte[] lookup, byte[] capsule, CancellationToken cancellation)
    {
        // The body is lookup followed directly by capsule with no length prefix, so the boundary
        // between them is not written into the body.
        using var request = GatewayRequest("v1/invite/publish");
        var body = new byte[lookup.Length + capsule.Length];
        int offset = 0;
        lookup.CopyTo(body.AsSpan(offset, lookup.Length));
        offset += lookup.Length;
        capsule.CopyTo(body.AsSpan(offset, capsule.Length));
        offset += capsule.Length;
        request.Content = new ByteArrayContent(body);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var response = await _gateway.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        // Only 204 No Content counts as success, and any other status returns false. Transport
        // errors are not caught here and reach the caller.
        return response.StatusCode == HttpStatusCode.NoContent;
    }

    private async Task PollAsync()
    {
        var cancellation = _shutdown.Token;
        // Backoff in seconds after a failure. It doubles each time up to 30 (1, 2, 4, 8, 16, 30)
        // and goes back to 1 after any successful round.
        int delay = 1;
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                using var poll = GatewayRequest("v1/next");
                using var result = await _gateway.SendAsync(poll, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
                // 204 means no job was waiting, so the loop polls again at once.
                if (result.StatusCode == HttpStatusCode.NoContent) { delay = 1; continue; }
                result.EnsureSuccessStatusCode();
                // The job id must be a GUID in 32-digit "N" form. Otherwise the round counts as a
                // failure and backs off.
                if (!result.Headers.TryGetValues("X-Quabenor-Job", out var jobValues) ||
                    !Guid.TryParseExact(jobValues.FirstOrDefault(), "N", out var jobId))
                    throw new InvalidDataException();
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                // This one budget covers reading the envelope and running the local call, and it
                // stays below the 12-second timestamp window.
                deadline.CancelAfter(TimeSpan.FromSeconds(8));
                // An envelope over 8192 bytes comes back as null. An empty answer is still posted,
                // so the gateway always gets a reply for the job.
                var envelope = await ReadBounded(result.Content, 8192, deadline.Token).ConfigureAwait(false);
                byte[] answer = [];
                try
                {
                    if (envelope is not null) answer = await Execute(envelope, deadline.Token).ConfigureAwait(false);
                }
                catch (Exception error) when (error is CryptographicException or JsonException or InvalidOperationException or FormatException)
                {
                    answer = [];
                }
                using var reply = GatewayRequest("v1/reply");
                reply.Headers.Add("X-Quabenor-Job", jobId.ToString("N"));
                reply.Content = new ByteArrayContent(answer);
                using var response = await _gateway.SendAsync(reply, cancellation).ConfigureAwait(false);
                // 404 on the reply is tolerated and only resets the backoff. Every other
                // non-success status is treated as a failure.
                if (response.StatusCode != HttpStatusCode.NotFound) response.EnsureSuccessStatusCode();
                delay = 1;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; }
            catch (Exception error)
            {
                // _lastLog is shared by both workers. The compare-exchange lets only one of them
                // log, at most once per 60 seconds.
                var now = Environment.TickCount64;
                var last = Interlocked.Read(ref _lastLog);
                if (now - last >= 60_000 && Interlocked.CompareExchange(ref _lastLog, now, last) == last)
                    UiPerformanceTrace.Event("MOBILE_RELAY_RECONNECT", $"error={error.GetType().Name}");
                try { await Task.Delay(TimeSpan.FromSeconds(delay), cancellation).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                delay = Math.Min(30, delay * 2);
            }
        }
    }

    /// <summary>
    /// Tick count of the last reconnect log entry, read and written only through Interlocked.
    /// </summary>
    private long _lastLog;

    // The gateway sees only the wrapped session key, nonce and ciphertext; the bearer and
    // the requested path stay encrypted.
    private async Task<byte[]> Execute(byte[] envelope, CancellationToken cancellation)
    {
        // Layout: 256-byte RSA-OAEP-SHA256 wrapped key, 12-byte GCM nonce, ciphertext, 16-byte
        // tag. The minimum of 285 bytes leaves at least one byte of ciphertext.
        if (envelope.Length < 256 + 12 + 16 + 1) return [];
        using var rsa = _certificate.GetRSAPrivateKey();
        // Only a 2048-bit RSA key yields exactly the 256-byte wrapped key the layout assumes.
        if (rsa is null || rsa.KeySize != 2048) return [];
        var key = rsa.Decrypt(envelope.AsSpan(0, 256).ToArray(), RSAEncryptionPadding.OaepSHA256);
        var clear = new byte[envelope.Length - 256 - 12 - 16];
        try
        {
            if (key.Length != 32) return [];
            using var aes = new AesGcm(key, 16);
            // Associated data [0] marks request direction. The reply uses [1], so a reply cannot
            // be passed off as a request under the same key.
            aes.Decrypt(envelope.AsSpan(256, 12), envelope.AsSpan(268, clear.Length),
                envelope.AsSpan(268 + clear.Length, 16), clear, [0]);
            using var parsed = JsonDocument.Parse(clear);
            var item = parsed.RootElement;
            if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("t", out var time) ||
                time.ValueKind != JsonValueKind.Number || !time.TryGetInt64(out var moment))
                return [];
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The request's "t" field, in Unix milliseconds, must lie within 12 seconds either
            // side of local time.
            if (moment < now - 12_000 || moment > now + 12_000) return [];
            // The replay key hashes the wrapped key and the nonce. The entry is kept until just
            // after the time window closes, at moment + 12,001 ms.
            var nonce = Convert.ToHexString(SHA256.HashData(envelope.AsSpan(0, 268)));
            lock (_replayGate)
            {
                foreach (var pair in _nonces)
                    if (pair.Value < now) _nonces.TryRemove(pair.Key, out _);
                // Expired entries are purged first. A full table of 512 live entries, or a hash
                // already present, rejects the job.
                if (_nonces.Count >= 512 || !_nonces.TryAdd(nonce, moment + 12_001)) return [];
            }

            var method = ReadString(item, "method");
            var path = ReadString(item, "path");
            var bearer = ReadString(item, "bearer");
            var separator = path.IndexOf('?');
            var publicPair = path == "/api/v1/pair-remote" && method == "POST";
            // Paths longer than 190 characters are refused. POST to pair-remote must carry no
            // bearer, and every other request needs a 64-character uppercase hex bearer; the part
            // before '?' and the part from '?' on then go through Allows.
            if (path.Length <= 190 &&
                (publicPair ? bearer.Length == 0
                            : bearer.Length == 64 && bearer.All(
                                c => c is (>= '0' and <= '9') or (>= 'A' and <= 'F'))) &&
                Allows(separator < 0 ? path : path[..separator],
                    separator < 0 ? "" : path[separator..], method))
            {
                using var request = new HttpRequestMessage(new(method), path);
                if (!publicPair) request.Headers.Authorization = new("Bearer", bearer);
                // Adds the per-launch secret that the local server checks through AuthorizesLocal.
                request.Headers.Add("X-Quabenor-Local-Agent", _localSecret);
                // The trace id is forwarded only when it parses as a 32-digit "N" GUID.
                if (item.TryGetProperty("trace", out var trace) &&
                    trace.ValueKind == JsonValueKind.String && Guid.TryParseExact(trace.GetString(), "N", out _))
                    request.Headers.Add("X-Quabenor-Trace", trace.GetString());
                // Any non-null body is sent as its raw JSON text. A body on a non-POST request, or
                // one over 4096 bytes, drops the whole job with an empty answer, and its replay
                // entry has already been added.
                if (item.TryGetProperty("body", out var body) && body.ValueKind != JsonValueKind.Null)
                {
                    var content = Encoding.UTF8.GetBytes(body.GetRawText());
                    if (method != "POST" || content.Length > 4096) return [];
                    request.Content = new ByteArrayContent(content);
                    request.Content.Headers.ContentType = new("application/json");
                }
                byte[] payload = [];
                // 503 stays the status if the local call fails with a transport error or times
                // out. When the relay is shutting down, cancellation is not caught here and
                // reaches PollAsync, which stops the loop.
                int status = 503;
                try
                {
                    using var result = await _local.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
                    status = (int)result.StatusCode;
                    // Only a 200 body is relayed, and other statuses go back with no payload. The
                    // expected type and size limit depend on the route: octet-stream up to one
                    // video block, JPEG artwork up to 1,500,000 bytes, or JSON up to 256 KiB; a
                    // wrong type or an oversize body becomes 502.
                    if (status == 200)
                    {
                        bool artwork = path.Contains("/artwork/", StringComparison.Ordinal);
                        bool block = VideoBlock.IsMatch(separator < 0 ? path : path[..separator]);
                        if (result.Content.Headers.ContentType?.MediaType != (block ? "application/octet-stream" :
                            artwork ? "image/jpeg" : "application/json")) status = 502;
                        else if (await ReadBounded(result.Content, block ? QuabenorMobileApi.MobileVideoBlockSize :
                            artwork ? 1_500_000 : 256 * 1024, cancellation).ConfigureAwait(false)
                            is { } local) payload = local; else status = 502;
                    }
                }
                catch (HttpRequestException) { status = 503; }
                catch (OperationCanceledException) when (!_shutdown.IsCancellationRequested) { status = 503; }

                // Plaintext reply is a 2-byte big-endian status followed by the payload. For
                // example, 200 with a 10-byte body gives 12 bytes.
                var result2 = new byte[2 + payload.Length];
                BinaryPrimitives.WriteUInt16BigEndian(result2, (ushort)status);
                payload.CopyTo(result2, 2);
                // Encrypted reply uses a fresh random 12-byte nonce, then the ciphertext, then a
                // 16-byte tag, all under the same session key as the request.
                var reply = new byte[12 + result2.Length + 16];
                RandomNumberGenerator.Fill(reply.AsSpan(0, 12));
                aes.Encrypt(reply.AsSpan(0, 12), result2, reply.AsSpan(12, result2.Length),
                    reply.AsSpan(12 + result2.Length, 16), [1]);
                CryptographicOperations.ZeroMemory(result2);
                return reply;
            }
        }
        finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(clear); }
        return [];
    }

    /// <summary>
    /// A missing or non-string property reads as an empty string, which then fails the later length
    /// and allowlist checks.
    /// </summary>
    private static string ReadString(JsonElement item, string key) =>
        item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>
    /// Returns null when the declared Content-Length or the bytes actually read exceed max. A
    /// missing Content-Length skips the first check, and the read loop alone enforces the limit.
    /// </summary>
    private static async Task<byte[]?> ReadBounded(HttpContent content, int max, CancellationToken token)
    {
        if (content.Headers.ContentLength > max) return null;
        await using var stream = await content.ReadAsStreamAsync(token).ConfigureAwait(false);
        await using var target = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            if (target.Length + read > max) return null;
            target.Write(buffer, 0, read);
        }
        return target.ToArray();
    }


    public async ValueTask DisposeAsync()
    {
        // The workers must finish before the clients are disposed. Disposing them first would fail
        // any send still in progress.
        await _shutdown.CancelAsync().ConfigureAwait(false);
        if (_workers is not null) await _workers.ConfigureAwait(false);
        _gateway.Dispose();
        _local.Dispose();
        _shutdown.Dispose();
    }
}
