/*
 * Runs a local HTTPS API for phones, and StartAsync and StopAsync take turns through one lifecycle
 * semaphore. Kestrel listens on the LAN addresses, and also on loopback when a relay can be
 * created. A single middleware checks every request's transport, source and Origin header, caps
 * how many run at once, turns some exceptions into status codes and brackets each admitted request
 * with a diagnostic trace. Pairing routes redeem invitations for bearer sessions, and later calls
 * must present that bearer. Stopping takes the published server, relay and LAN objects back out of
 * their fields and disposes them in reverse order.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.RateLimiting;
using FusePlayer.Models;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;

namespace FusePlayer.Services;

internal static partial class QuabenorMobileApi
{
    private static async Task StartAsync(CancellationToken cancellation = default)
    {
        // Holding Lifecycle for the whole body stops a start and a stop from interleaving; the
        // outer finally releases it even on the early return.
        await Lifecycle.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // A non-null _server means the API is already running, so a repeated start does
            // nothing.
            if (_server != null) return;
            cancellation.ThrowIfCancellationRequested();
            LocalAccounts.PreparePhonePairing();
            var lan = new QuabenorMobileLan();
            // The relay gets the same certificate as the LAN listeners, and relay may be null;
            // without it loopback is never bound, so relay-style requests cannot reach the server
            // at all.
            var relay = QuabenorMobileRelay.TryCreate(lan.Certificate);
            WebApplication? app = null;
            try
            {
                var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
                {
                    Args = [],
                    ApplicationName = typeof(QuabenorMobileApi).Assembly.FullName,
                    EnvironmentName = Environments.Production
                });
                // With configuration sources and logging providers removed, every host setting
                // comes from the code below.
                builder.Configuration.Sources.Clear();
                builder.Logging.ClearProviders();
                builder.WebHost.ConfigureKestrel(options =>
                {
                    options.AddServerHeader = false;
                    // Loopback is added only when a relay exists, because relayed traffic is
                    // expected from a local agent on 127.0.0.1.
                    var addresses = relay == null ? lan.Addresses : lan.Addresses.Append(IPAddress.Loopback);
                    foreach (var address in addresses)
                        options.Listen(address, Port, listener =>
                        {
                            listener.Protocols = HttpProtocols.Http1;
                            listener.UseHttps(https =>
                            {
                                https.ServerCertificate = lan.Certificate;
                                https.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
                            });
                        });
                    // Kestrel rejects bodies over 4096 bytes, allows 24 connections, and drops
                    // clients that take more than 8 s to send headers or sit idle for 15 s.
                    options.Limits.MaxRequestBodySize = 4096;
                    options.Limits.MaxConcurrentConnections = 24;
                    options.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(8);
                    options.Limits.KeepAliveTimeout = TimeSpan.FromSeconds(15);
                });
                app = builder.Build();

                app.Use(async (context, next) =>
                {
                    context.Response.Headers.CacheControl = "no-store";
                    context.Response.Headers.XContentTypeOptions = "nosniff";
                    var relayHandlers = Volatile.Read(ref _relay);
                    // This is true only when both ends of the connection are loopback and the
                    // relay accepts the agent header for this exact path, query and method; a
                    // phone on the LAN gets false and must pass lan.Contains instead.
                    var relayRequest = relayHandlers is not null
                        && IPAddress.Loopback.Equals(context.Connection.LocalIpAddress)
                        && IPAddress.Loopback.Equals(context.Connection.RemoteIpAddress)
                        && relayHandlers.AuthorizesLocal(context.Request.Headers["X-Quabenor-Local-Agent"].ToString(), context.Request.Path, context.Request.QueryString, context.Request.Method);
                    // The request gets 403 if it is not HTTPS, if its source is neither
                    // relay-authorized nor inside the LAN set, or if it carries an Origin header
                    // at all, whatever its source.
                    if (!context.Request.IsHttps || ((!relayRequest && !lan.Contains(context.Connection.RemoteIpAddress))
                        || context.Request.Headers.ContainsKey("Origin")))
                    {
                        context.Response.StatusCode = 403;
                        return;
                    }
                    // Every dispatched HTTPS request keeps one trace boundary.
                    var diagnostic = QuabenorMobileDiagnosticTrace.Begin(context, relayRequest);
                    // Wait(0) never blocks: when every slot is taken the caller gets 429 at once,
                    // and Release in the finally block runs only for requests that got a slot.
                    if (!Requests.Wait(0))
                    {
                        context.Response.StatusCode = 429;
                        QuabenorMobileDiagnosticTrace.Complete(diagnostic, 429, "http");
                        return;
                    }
                    // The three listed exception types are swallowed and become 403, 403 or 400 if
                    // headers have not been sent yet, and finally then records that status. Any
                    // other exception is traced as 499 when the client aborted, or as 500, and is
                    // then rethrown.
                    try { await next(context).ConfigureAwait(false); }
                    catch (UnauthorizedAccessException) { if (!context.Response.HasStarted) context.Response.StatusCode = 403; }
                    catch (NotSupportedException) { if (!context.Response.HasStarted) context.Response.StatusCode = 403; }
                    catch (ArgumentException) { if (!context.Response.HasStarted) context.Response.StatusCode = 400; }
                    catch
                    {
                        QuabenorMobileDiagnosticTrace.Complete(diagnostic, context.RequestAborted.IsCancellationRequested ? 499 : 500, "exception");
                        // With diagnostic cleared, the finally block passes null to Complete
                        // instead of this trace a second time.
                        diagnostic = null;
                        throw;
                    }
                    finally
                    {
                        Requests.Release();
                        QuabenorMobileDiagnosticTrace.Complete(diagnostic, context.Response.StatusCode, "http");
                    }
                });
                var api = app.MapGroup("/api/v1");
                MapCatalogAndPlayer(api);
                // The LAN check is repeated because the middleware also admits relay-authorized
                // loopback requests, and QR pairing must stay LAN-only. The rate-limit permit is
                // disposed when the handler returns, and a null session becomes 401.
                api.MapPost("/pair-qr", (HttpContext context, QrPairingRequest request) =>
                {
                    if (!lan.Contains(context.Connection.RemoteIpAddress))
                        return Results.StatusCode(StatusCodes.Status403Forbidden);
                    using var permit = PairingRequests.AttemptAcquire();
                    if (!permit.IsAcquired)
                        return Results.StatusCode(StatusCodes.Status429TooManyRequests);
                    var session = LocalAccounts.RedeemQrInvitation(request.Code, request.Authorization, request.DeviceName);
                    return session == null ? Results.Unauthorized() : Results.Ok(new { token = session.Bearer, expiresUtc = session.ExpiresUtc });
                });
                api.MapPost("/pair-code-proof", (HttpContext context, ManualProofRequest request) =>
                {
                    if (!lan.Contains(context.Connection.RemoteIpAddress))
                        return Results.StatusCode(StatusCodes.Status403Forbidden);
                    using var permit = PairingRequests.AttemptAcquire();
                    if (!permit.IsAcquired)
                        return Results.StatusCode(StatusCodes.Status429TooManyRequests);
                    // The phone's nonce and this server's certificate fingerprint both go into the
                    // proof, and a null proof becomes 401.
                    var proof = LocalAccounts.ProveManualInvitation(request.Nonce, lan.Fingerprint);
                    return proof == null ? Results.Unauthorized() : Results.Ok(new { proof });
                });
                api.MapPost("/pair-code", (HttpContext context, ManualPairingRequest request) =>
                {
                    if (!lan.Contains(context.Connection.RemoteIpAddress))
                        return Results.StatusCode(StatusCodes.Status403Forbidden);
                    using var permit = PairingRequests.AttemptAcquire();
                    if (!permit.IsAcquired)
                        return Results.StatusCode(StatusCodes.Status429TooManyRequests);
                    var session = LocalAccounts.RedeemManualInvitation(request.Authorization, request.DeviceName);
                    return session == null ? Results.Unauthorized() : Results.Ok(new { token = session.Bearer, expiresUtc = session.ExpiresUtc });
                });
                // This route reverses the LAN rule: only a relay-authorized loopback request may
                // pair remotely, so a LAN caller gets 403 here.
                api.MapPost("/pair-remote", (HttpContext context, ManualPairingRequest request) =>
                {
                    var relayHandlers = Volatile.Read(ref _relay);
                    var agentAllowed = relayHandlers is not null
                        && IPAddress.Loopback.Equals(context.Connection.LocalIpAddress)
                        && IPAddress.Loopback.Equals(context.Connection.RemoteIpAddress)
                        && relayHandlers.AuthorizesLocal(context.Request.Headers["X-Quabenor-Local-Agent"].ToString(), context.Request.Path, context.Request.QueryString, context.Request.Method);
                    if (!agentAllowed)
                        return Results.StatusCode(StatusCodes.Status403Forbidden);
                    using var permit = PairingRequests.AttemptAcquire();
                    if (!permit.IsAcquired)
                        return Results.StatusCode(StatusCodes.Status429TooManyRequests);
                    var session = LocalAccounts.RedeemRemoteInvitation(request.Authorization, request.DeviceName);
                    return session == null ? Results.Unauthorized() : Results.Ok(new { token = session.Bearer, expiresUtc = session.ExpiresUtc });
                });
                api.MapGet("/me", (HttpContext context) => ForDevice(context, bearer =>
                {
                    // ForDevice has already resolved this bearer, but the account is read again
                    // here and a null result still yields 401.
                    var account = LocalAccounts.ReadConnectedAccount(bearer);
                    if (account == null) return Results.Unauthorized();
                    return Results.Ok(new
                    {
                        account.DisplayName,
                        account.IsOwner,
                        account.CanEditProgress,
                        relay = IPAddress.Loopback.Equals(context.Connection.LocalIpAddress)
                            ? null
                            : Volatile.Read(ref _relay)?.Descriptor
                    });
                }));
                api.MapPost("/sign-out", (HttpContext context) => ForDevice(context, bearer =>
                {
                    LocalAccounts.SignOutDevice(bearer);
                    return Results.NoContent();
                }));
                // The linked source cancels startup when the caller cancels or after 8 s,
                // whichever comes first.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                deadline.CancelAfter(TimeSpan.FromSeconds(8));
                await app.StartAsync(deadline.Token).ConfigureAwait(false);
                // The fields are published only after Kestrel has started, and the middleware
                // reads _relay, so relayed requests are accepted only from the write of _relay
                // onward.
                Volatile.Write(ref _lan, lan);
                Volatile.Write(ref _server, app);
                Volatile.Write(ref _relay, relay);
                relay?.Start();
                if (relay != null)
                {
                    WriteRelayPowerConfiguration();
                    StartRelayConfigurationMonitor(lan.Certificate);
                }
            }
            catch
            {
                // A failure disposes the app if it was built, then always disposes the relay and
                // the LAN object even if app disposal throws, and finally rethrows the original
                // exception.
                try { if (app != null) await app.DisposeAsync().ConfigureAwait(false); }
                finally
                {
                    if (relay != null) await relay.DisposeAsync().ConfigureAwait(false);
                    lan.Dispose();
                }
                throw;
            }
        }
        finally
        {
            Lifecycle.Release();
        }
    }

    /// <summary>
    /// The header must be exactly 71 characters: "Bearer " (7, case-insensitive) plus a
    /// 64-character token, which the [7..] slice extracts. Any other length, or a token with no
    /// connected account, yields 401 before the action runs.
    /// </summary>
    private static IResult ForDevice(HttpContext context, Func<string, IResult> action)
    {
        var authorization = context.Request.Headers.Authorization.ToString();
        if (authorization.Length != 71 || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return Results.Unauthorized();
        var bearer = authorization[7..];
        return LocalAccounts.ReadConnectedAccount(bearer) == null ? Results.Unauthorized() : action(bearer);
    }

    private static async Task StopAsync()
    {
        await Lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            // Exchange clears _server and returns its old value in one step, so only one stop
            // performs the teardown, and stopping when nothing runs returns at once.
            var app = Interlocked.Exchange(ref _server, null);
            if (app == null) return;
            // Video tickets and pending invitations are cleared first, so none of them outlives
            // this server instance.
            ClearMobileVideoTickets();
            LocalAccounts.ClearPendingDeviceInvitations();
            await StopRelayConfigurationMonitorAsync().ConfigureAwait(false);
            var lan = Interlocked.Exchange(ref _lan, null);
            var relay = Interlocked.Exchange(ref _relay, null);
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            try
            {
                // The relay is disposed before Kestrel stops, so relayed traffic ends first; the
                // graceful stop then gets 4 s.
                if (relay != null) await relay.DisposeAsync().ConfigureAwait(false);
                await app.StopAsync(deadline.Token).ConfigureAwait(false);
            }
            finally
            {
                // App disposal and then LAN disposal run even if disposing the relay or stopping
                // the app throws.
                try { await app.DisposeAsync().ConfigureAwait(false); }
                finally { lan?.Dispose(); }
            }
        }
        finally
        {
            Lifecycle.Release();
        }
    }

    private static void MapMobileDiagnostics(RouteGroupBuilder api)
    {
        // The reportId must be a GUID in "N" form, 32 digits with no hyphens, or the call gets
        // 400. The player snapshot is captured only when CanCloseWindowsFromAndroid allows it for
        // this bearer, otherwise player is null. windowsBuild is the first 12 characters of the
        // module version id, and the events come from QuabenorMobileDiagnosticTrace.Read for this
        // bearer.
        api.MapGet("/diagnostics/report", async (HttpContext context, string reportId) =>
        {
            var bearer = MobileBearer(context);
            if (bearer == null || LocalAccounts.ReadConnectedAccount(bearer) == null)
                return Results.Unauthorized();
            if (!Guid.TryParseExact(reportId, "N", out _))
                return Results.BadRequest();
            var details = LocalAccounts.CanCloseWindowsFromAndroid(bearer);
            var snapshot = details ? await OnMainWindow(context, main => main.CaptureMobileDiagnosticState()).ConfigureAwait(false) : null;
            UiPerformanceTrace.Event("MOBILE_SHARED_REPORT", $"report={reportId} details={details} ready={snapshot != null}");
            return Results.Ok(new
            {
                schemaVersion = 1,
                reportId,
                capturedUtc = DateTime.UtcNow,
                windowsVersion = typeof(QuabenorMobileApi).Assembly.GetName().Version?.ToString() ?? "unknown",
                windowsBuild = typeof(QuabenorMobileApi).Module.ModuleVersionId.ToString("N")[..12],
                accessRunning = IsRunning,
                discoveryAvailable = DiscoveryAvailable,
                relayConfigured = Volatile.Read(ref _relay) != null,
                detailsAuthorized = details,
                player = snapshot,
                retentionMinutes = 15,
                maxEvents = 128,
                events = QuabenorMobileDiagnosticTrace.Read(bearer)
            });
        });
    }

    /// <summary>
    /// Checks run in order: a bearer, an "N"-form playbackId, a playback snapshot (503 if none), a
    /// matching id with a non-empty path, then authorization. A mismatch and a refused
    /// authorization both return 404. An artwork slot must be free within 1 s, otherwise the call
    /// gets 503.
    /// </summary>
    private static async Task<IResult> PlayerArtworkAsync(HttpContext context, string playbackId)
    {
        var bearer = MobileBearer(context);
        if (bearer == null) return Results.Unauthorized();
        if (!Guid.TryParseExact(playbackId, "N", out _)) return Results.BadRequest();
        var snapshot = await OnMainWindow(context, main => main.CaptureMobilePlayback()).ConfigureAwait(false);
        if (snapshot is null) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
        if (snapshot.PlaybackId != playbackId || snapshot.Path.Length == 0) return Results.NotFound();
        if (!LocalAccounts.AuthorizeMobilePlayback(bearer, snapshot.Path, null, null, snapshot.Libraries, false).Current) return Results.NotFound();
        if (!await MobileArtworkSlots.WaitAsync(TimeSpan.FromSeconds(1), context.RequestAborted).ConfigureAwait(false))
            return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
        try
        {
            TmdbMediaMetadata? metadata;
            using (var connection = QuabenorCatalogDatabase.OpenConnection(true))
            using (var transaction = connection.BeginTransaction(true))
                metadata = TmdbMetadataStore.LoadOneCatalog(connection, transaction, snapshot.Path);
            metadata = await OnMainWindow(context, main => main.OrganizationPresentationMetadata(snapshot.Path, metadata)).ConfigureAwait(false);
            // An episode, or metadata whose media type is "episode", uses the still image;
            // everything else uses the backdrop.
            var type = snapshot.IsEpisode || metadata?.MediaType == "episode" ? "still" : "backdrop";
            var path = MobileArtworkPath(metadata, type);
            if (path is null) return Results.NotFound();
            // Encoding runs on the thread pool, so the main window is not blocked while the image
            // is read and encoded.
            var bytes = await Task.Run(() => EncodeMobileArtwork(path, 900), context.RequestAborted).ConfigureAwait(false);
            if (bytes is null) return Results.NotFound();
            // Playback is captured again after encoding, and the bytes are returned only if the
            // same playback id and path (compared case-insensitively) are still current; if
            // playback changed meanwhile, the caller gets 404 instead of stale artwork.
            var current = await OnMainWindow(context, main => main.CaptureMobilePlayback()).ConfigureAwait(false);
            return current is not null && !string.IsNullOrEmpty(current.Path) && current.PlaybackId == playbackId
                && string.Equals(current.Path, snapshot.Path, StringComparison.OrdinalIgnoreCase)
                ? Results.Bytes(bytes, "image/jpeg") : Results.NotFound();
        }
        finally { MobileArtworkSlots.Release(); }
    }

    private static string MobileText(string? value, int limit)
    {
        // Null becomes "", then the value is trimmed and cut to limit characters; for example, "
        // abcd " with limit 2 becomes "ab".
        value = value?.Trim() ?? "";
        return value.Length <= limit ? value : value[..limit];
    }

    private static string? MobileArtworkPath(TmdbMediaMetadata? metadata, string kind)
    {
        if (metadata is null) return null;
        var isPoster = kind == "poster";
        var raw = kind == "still" ? metadata.EpisodeStillLocalPath
            : isPoster ? metadata.PosterLocalPath : metadata.BackdropLocalPath;
        // A still never counts as user-edited, while a poster or backdrop counts when the matching
        // edited-field flag is set.
        var userIdentified = kind != "still" && metadata.UserEditedFields.HasFlag(
            isPoster ? TmdbMediaEditedFields.PosterLocalPath : TmdbMediaEditedFields.BackdropLocalPath);
        // Only a drive-letter path survives this check: UNC paths, paths shorter than 4
        // characters, paths whose second character is not ':' and paths with a second colon all
        // return null. For example, "C:\x.jpg" passes and "\\host\share\x.jpg" does not.
        if (string.IsNullOrWhiteSpace(raw) || !Path.IsPathFullyQualified(raw)
            || raw.StartsWith(@"\\", StringComparison.Ordinal) || raw.Length < 4 || raw[1] != ':' || raw.IndexOf(':', 2) >= 0) return null;
        try
        {
            var target = Path.GetFullPath(raw);
            var root = Path.GetFullPath(QuabenorStoragePaths.ImagesDirectory).TrimEnd(Path.DirectorySeparatorChar);
            // Paths that are not user-edited must lie under the images directory. Trimming and
            // then adding one separator keeps a sibling like "Images2" from matching "Images".
            if (!userIdentified && !target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
            var extension = Path.GetExtension(target).ToLowerInvariant();
            // Only the listed image extensions are returned, compared in lowercase, and a path
            // that GetFullPath rejects with ArgumentException also yields null.
            return extension is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".gif" or ".webp" ? target : null;
        }
        catch (ArgumentException) { return null; }
    }

    private static void MapMobileOffline(RouteGroupBuilder api)
    {
        // These three routes share one handler and differ only in the mode string "file", "next"
        // or "exact". The {mediaId:guid} constraint keeps non-GUID ids from matching any route.
        api.MapGet("/libraries/{libraryId}/media/{mediaId:guid}/download-plan", (HttpContext c, string libraryId, Guid mediaId)
            => PrepareMobileOfflinePlan(c, libraryId, mediaId, "file"));
        api.MapGet("/libraries/{libraryId}/media/{mediaId:guid}/download-next", (HttpContext c, string libraryId, Guid mediaId)
            => PrepareMobileOfflinePlan(c, libraryId, mediaId, "next"));
        api.MapGet("/libraries/{libraryId}/media/{mediaId:guid}/download-episode", (HttpContext c, string libraryId, Guid mediaId)
            => PrepareMobileOfflinePlan(c, libraryId, mediaId, "exact"));
        api.MapGet("/libraries/{libraryId}/media/{mediaId:guid}/offline-video", (HttpContext c, string libraryId, Guid mediaId)
            => PrepareMobileVideo(c, libraryId, mediaId, true, true));
        api.MapPost("/libraries/{libraryId}/media/{mediaId:guid}/offline-progress", (HttpContext c, string libraryId, Guid mediaId, MobileOfflineProgress checkpoint)
            => SaveMobileOfflineProgress(c, libraryId, mediaId, checkpoint));
    }

    /// <summary>
    /// The version is SHA-256 over the upper-cased path, the size and the modified ticks joined by
    /// newlines with invariant formatting, written as 64 lowercase hex digits. "c:\a.mkv" and
    /// "C:\A.MKV" hash alike, but any change in size or timestamp produces a new version.
    /// </summary>
    private static string MobileOfflineFileVersion((string Path, long Size, DateTime Modified) file)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(FormattableString.Invariant(
            $"{file.Path.ToUpperInvariant()}\n{file.Size}\n{file.Modified.Ticks}"))));
}
