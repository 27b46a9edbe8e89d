/*
 * Runs the phone-facing HTTP API of the desktop player: it stores whether phone access is on,
 * restores that choice at launch with retries, and maps the catalogue, home, library, player and
 * launch endpoints. Handlers written here first take a 64-character bearer from the Authorization
 * header and pass it to LocalAccounts, which decides what that account may see. Data held by the
 * WPF MainWindow is captured on the dispatcher through OnMainWindow, which gives up after two
 * seconds. Search, catalogue and home reads also need a CatalogSlots slot within one second and
 * run under a seven-second deadline, answering 503 when either runs out or SQLite reports a
 * temporary error. Changes to the access choice are serialized by the AccessChoice semaphore, and
 * IsRunning is true while _server is set.
 */
using FusePlayer.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace FusePlayer.Services
{
    internal static partial class QuabenorMobileApi
    {
        internal const int Port = 47731;

        /// <summary>
        /// IsRunning reads this with Volatile.Read, and OnMainWindow refuses captures while it is
        /// null.
        /// </summary>
        private static WebApplication? _server;
        /// <summary>
        /// PairingPayload and ApproveLocalPairing throw InvalidOperationException while this is
        /// null.
        /// </summary>
        private static QuabenorMobileLan? _lan;
        private static QuabenorMobileRelay? _relay;
        private static CancellationTokenSource? _relayMonitorCancellation;
        private static Task? _relayMonitor;

        /// <summary>
        /// 1,048,576 bytes, i.e. 1 MiB.
        /// </summary>
        internal const int MobileVideoBlockSize = 1048576;
        /// <summary>
        /// 4,294,967,296 bytes, i.e. 2^32 bytes or 4 GiB.
        /// </summary>
        private const long PhoneVideoSizeLimit = 4294967296L;
        private const int PhoneVideoCacheLimit = 2;
        private static System.Threading.Timer? _mobileVideoCleanup;
        private static bool _mobileVideoEncoding;

        /// <summary>
        /// Only 1 counts as enabled. A negative _accessChoice is treated below as not yet loaded,
        /// so both 0 and an unloaded choice read as off.
        /// </summary>
        internal static bool AccessEnabled => Volatile.Read(ref _accessChoice) == 1;

        /// <summary>
        /// The file holds exactly "on" or "off", as written by SaveAccessPreference.
        /// </summary>
        private static string AccessPreferencePath
            => Path.Combine(StorageRootService.ConfigRoot, "mobile-access.txt");

        internal static async Task RestoreAccessAsync(CancellationToken cancellation)
        {
            // Up to three attempts, waiting 0, then 3, then 10 seconds before each one, so about
            // 0, 3 and 13 seconds after the call plus the time each failed attempt took. Success,
            // or finding access off, ends the loop.
            foreach (var delay in new[] { 0, 3, 10 })
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(delay), cancellation).ConfigureAwait(false);
                    // Holding AccessChoice keeps a toggle from SetAccessEnabledAsync from
                    // interleaving with the restore.
                    await AccessChoice.WaitAsync(cancellation).ConfigureAwait(false);
                    try
                    {
                        // The file is read only while the choice is still unloaded, so a later
                        // retry reuses a choice that was already loaded.
                        if (_accessChoice < 0) LoadAccessPreference();
                        if (!AccessEnabled)
                        {
                            // With access off, legacy profiles are retired and the server is not
                            // started. The break ends the retries.
                            LocalAccounts.RetireLegacyProfilesIfPresent();
                            break;
                        }

                        await StartAsync(cancellation).ConfigureAwait(false);
                        break;
                    }
                    finally { AccessChoice.Release(); }
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; }
                catch (Exception error)
                {
                    // An unreadable preference file or a failing StartAsync lands here and is
                    // retried. After the third failure only this trace remains and the server
                    // stays stopped.
                    UiPerformanceTrace.Event("MOBILE_ACCESS_START_FAILED", "error=" + error.GetType().Name);
                }
            }
        }

        internal static async Task SetAccessEnabledAsync(bool enabled)
        {
            // No token is passed, so this waits for a running restore or toggle to finish however
            // long it takes.
            await AccessChoice.WaitAsync().ConfigureAwait(false);
            try
            {
                // The choice is saved before starting or stopping, so it stays saved for the next
                // launch even if StartAsync or StopAsync then throws. An unchanged choice is not
                // rewritten.
                if (_accessChoice != (enabled ? 1 : 0)) SaveAccessPreference(enabled);
                if (enabled) await StartAsync().ConfigureAwait(false);
                else
                {
                    // Invitations are cleared both before and after StopAsync, so none remain
                    // pending once it returns. If StopAsync throws, the second clear does not run.
                    LocalAccounts.ClearPendingDeviceInvitations();
                    await StopAsync().ConfigureAwait(false);
                    LocalAccounts.ClearPendingDeviceInvitations();
                }
            }
            finally { AccessChoice.Release(); }
        }

        /// <summary>
        /// Stops the server when the application closes. The saved choice stays as it is, so
        /// RestoreAccessAsync starts phone access again at the next launch. A failure is traced.
        /// </summary>
        internal static async Task ShutdownAsync()
        {
            try { await StopAsync().ConfigureAwait(false); }
            catch (Exception error)
            {
                UiPerformanceTrace.Event("MOBILE_ACCESS_STOP_FAILED", "error=" + error.GetType().Name);
            }
        }

        private static void LoadAccessPreference()
        {
            string raw;
            // Only a missing file or directory is handled here. Any other read error propagates to
            // RestoreAccessAsync, which traces it and retries.
            try { raw = File.ReadAllText(AccessPreferencePath).Trim(); }
            catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
            {
                // Preserve the established Android access for existing installs
                // by persisting the preference once.
                SaveAccessPreference(File.Exists(Path.Combine(StorageRootService.AppDataRoot, "mobile-lan-tls.dat")) &&
                    LocalAccounts.HasExistingAndroidPairing());
                // SaveAccessPreference has already set _accessChoice, so on this path the choice
                // is on only if both the TLS file and an Android pairing exist.
                return;
            }

            // Any other content, including an empty file, throws. RestoreAccessAsync traces that
            // failure and tries again.
            if (raw is not ("on" or "off")) throw new InvalidDataException("Préférence d’accès mobile illisible.");
            Volatile.Write(ref _accessChoice, raw == "on" ? 1 : 0);
        }

        private static void SaveAccessPreference(bool enabled)
        {
            var path = AccessPreferencePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A fresh GUID per call gives each write its own temporary file, so two saves never
            // write into the same one.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, enabled ? "on" : "off");
                // Moving a complete file over the old one means the preference file is never left
                // half-written.
                File.Move(temporary, path, overwrite: true);
                // The in-memory choice changes only after the move has succeeded. A failed write
                // keeps the previous value.
                Volatile.Write(ref _accessChoice, enabled ? 1 : 0);
            }
            finally
            {
                // After a successful move the temporary file is already gone, and File.Delete on a
                // missing file does nothing. After a failure it removes the partial file. A
                // cleanup error is only traced and does not replace an exception that is already
                // propagating.
                try { File.Delete(temporary); }
                catch (Exception cleanupError) when (cleanupError is IOException or UnauthorizedAccessException)
                {
                    UiPerformanceTrace.Event("MOBILE_ACCESS_PREFERENCE_CLEANUP_FAILED",
                        "error=" + cleanupError.GetType().Name);
                }
            }
        }

        private static void MapCatalogAndPlayer(RouteGroupBuilder api)
        {
            MapMobileWatch(api);
            MapMobileResume(api);
            MapMobileVideo(api);
            MapMobileQueue(api);
            MapMobileDiagnostics(api);
            // Typed as a delegate that returns IResult, so the result is written (a plain
            // HttpContext handler would bind as a RequestDelegate and answer an empty 200).
            api.MapGet("/home", (Func<HttpContext, Task<IResult>>)MobileHomeAsync);
            // The search runs over the libraries captured from the MainWindow and returns whatever
            // LocalAccounts allows this bearer to see.
            api.MapPost("/libraries/search", async (HttpContext context, MobileLibrarySearchQuery query) =>
            {
                var bearer = MobileBearer(context);
                // MobileBearer checks only the header's shape. LocalAccounts decides whether the
                // token belongs to an account.
                if (bearer is null) return Results.Unauthorized();
                if (!query.IsValid) return Results.BadRequest();
                var libraries = await OnMainWindow(context,
                    static main => main.CaptureMobileSearchLibraries()).ConfigureAwait(false);
                // A null capture covers a closing application, the two-second dispatcher limit, a
                // stopped server and a missing MainWindow.
                if (libraries is null) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                // At most one second is spent waiting for a slot before answering 503. This early
                // return comes before the try, so the finally releases only a slot that was
                // actually taken.
                if (!await CatalogSlots.WaitAsync(TimeSpan.FromSeconds(1), context.RequestAborted).ConfigureAwait(false))
                    return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                try
                {
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
                    // The deadline fires after seven seconds or when the phone disconnects.
                    // LocalAccounts then throws OperationCanceledException, which becomes 503.
                    deadline.CancelAfter(TimeSpan.FromSeconds(7));
                    return Results.Ok(LocalAccounts.SearchMobileLibraries(
                        bearer, libraries, query, deadline.Token));
                }
                catch (OperationCanceledException)
                {
                    return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                }
                catch (Microsoft.Data.Sqlite.SqliteException error)
                    when (error.SqliteErrorCode is 5 or 6 or 9)
                {
                    // SQLite codes 5, 6 and 9 are SQLITE_BUSY, SQLITE_LOCKED and SQLITE_INTERRUPT,
                    // treated here as temporary. Other SQLite errors propagate.
                    return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                }
                finally { CatalogSlots.Release(); }
            });
            api.MapPost("/libraries/{libraryId}/catalog", async (HttpContext context, string libraryId,
                MobileCatalogQuery query) =>
            {
                var bearer = MobileBearer(context);
                if (bearer is null) return Results.Unauthorized();
                if (!IsLibraryId(libraryId) || !query.IsValid) return Results.BadRequest();
                // Here a null capture is answered 404, including when OnMainWindow hit its
                // two-second limit, whereas search answers 503 in that case.
                var library = await OnMainWindow(context, main => main.CaptureMobileLibrary(libraryId)).ConfigureAwait(false);
                if (library is null) return Results.NotFound();
                if (!await CatalogSlots.WaitAsync(TimeSpan.FromSeconds(1), context.RequestAborted).ConfigureAwait(false))
                    return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                try
                {
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
                    deadline.CancelAfter(TimeSpan.FromSeconds(7));
                    var page = LocalAccounts.ReadMobileCatalogue(bearer, libraryId, library, query, deadline.Token);
                    return page is null ? Results.NotFound() : Results.Ok(page);
                }
                catch (OperationCanceledException)
                {
                    return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                }
                catch (Microsoft.Data.Sqlite.SqliteException error)
                    when (error.SqliteErrorCode is 5 or 6 or 9)
                {
                    return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                }
                finally { CatalogSlots.Release(); }
            });
            api.MapGet("/libraries", async (HttpContext context) =>
            {
                var bearer = MobileBearer(context);
                if (bearer is null) return Results.Unauthorized();
                // Unlike search and catalogue, this read takes no CatalogSlots slot and has no
                // seven-second deadline.
                var snapshots = await OnMainWindow(context, main => main.GetMobileLibraries()).ConfigureAwait(false);
                if (snapshots is null) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                return Results.Ok(new
                {
                    libraries = LocalAccounts.ReadMobileLibraries(bearer, snapshots)
                });
            });
            api.MapGet("/libraries/{libraryId}/media", async (
                HttpContext context, string libraryId, int? offset) =>
            {
                var bearer = MobileBearer(context);
                if (bearer is null) return Results.Unauthorized();
                // A missing offset is allowed and becomes 0. For example, offset=-1 or
                // offset=1000001 gives 400, while offset=1000000 passes.
                if (!IsLibraryId(libraryId) || offset is < 0 or > 1_000_000)
                    return Results.BadRequest();
                var snapshots = await OnMainWindow(context, main => main.GetMobileLibraries()).ConfigureAwait(false);
                if (snapshots is null) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                var page = LocalAccounts.ReadMobileMedia(bearer, libraryId, offset ?? 0,
                    snapshots.Any(library => library.Id == libraryId));
                return page is null ? Results.NotFound() : Results.Ok(page);
            });
            api.MapGet("/player", (Func<HttpContext, Task<IResult>>)(context => PlayerAsync(context)));
            api.MapPost("/app/close", (HttpContext context, MobileCloseRequest request) =>
                CloseWindowsAsync(context, request));
            api.MapGet("/player/artwork/{playbackId}", (HttpContext context, string playbackId)
                => PlayerArtworkAsync(context, playbackId));
            api.MapGet("/libraries/{libraryId}/media/{mediaId:guid}/detail", (
                HttpContext context, string libraryId, Guid mediaId)
                => MobileDetail(context, libraryId, mediaId, null));
            api.MapGet("/libraries/{libraryId}/media/{mediaId:guid}/artwork/{kind}", (
                HttpContext context, string libraryId, Guid mediaId, string kind)
                => MobileDetail(context, libraryId, mediaId, kind));
            api.MapGet("/libraries/{libraryId}/media/{mediaId:guid}/episodes", MobileEpisodesAsync);
            api.MapPost("/player", (HttpContext context, MobilePlayerCommand command)
                => PlayerAsync(context, command));
            // A body carrying a resume token or mode is routed to the resume
            // decision; otherwise the request starts a plain launch.
            api.MapPost("/libraries/{libraryId}/media/{mediaId:guid}/play", (
                HttpContext context, string libraryId, Guid mediaId,
                MobileLaunchCommand? command) =>
                command is { Token: not null } or { Mode: not null }
                    ? MobileResumeAsync(context, libraryId, mediaId, false, command, false)
                    : LaunchMobileAsync(context, libraryId, mediaId, false));
            // Same split as the /play route, but with exactEpisode set to true.
            api.MapPost("/libraries/{libraryId}/media/{mediaId:guid}/play-episode", (
                HttpContext context, string libraryId, Guid mediaId,
                MobileLaunchCommand? command) =>
                command is { Token: not null } or { Mode: not null }
                    ? MobileResumeAsync(context, libraryId, mediaId, true, command, false)
                    : LaunchMobileAsync(context, libraryId, mediaId, true));
        }

        /// <summary>
        /// Authenticates through ReadConnectedAccount before any dispatcher or slot work, so a
        /// request with an unknown token is answered 401 without touching the UI thread.
        /// </summary>
        private static async Task<IResult> MobileHomeAsync(HttpContext context)
        {
            var bearer = MobileBearer(context);
            var account = bearer is null ? null : LocalAccounts.ReadConnectedAccount(bearer);
            if (account is null) return Results.Unauthorized();

            // Shared accounts have no desktop home. Only an authenticated
            // owner reaches the MainWindow snapshot, so no anonymous request
            // holds the semaphore.
            if (!account.IsOwner)
                return Results.Ok(new LocalAccounts.MobileHomePage(
                    false, [], false));
            // Only owners reach this capture. Shared accounts have already received an empty home
            // above.
            var source = await OnMainWindow(context, main => main.CaptureMobileHome()).ConfigureAwait(false);
            if (source is null) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            if (!await CatalogSlots.WaitAsync(TimeSpan.FromSeconds(1), context.RequestAborted).ConfigureAwait(false))
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            try
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
                deadline.CancelAfter(TimeSpan.FromSeconds(7));
                // snapshotPending reports that the home snapshot is not ready yet, which is
                // handled apart from a null result.
                var home = LocalAccounts.ReadMobileHome(bearer, source, deadline.Token, out var snapshotPending);
                if (snapshotPending)
                {
                    // A pending snapshot is reported as unavailable rather
                    // than as an empty home.
                    UiPerformanceTrace.Event("MOBILE_HOME_SNAPSHOT", "source=pending");
                    return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                }
                // A null home after the account check is answered 401, the same as an unknown
                // bearer.
                return home is null ? Results.Unauthorized() : Results.Ok(home);
            }
            catch (OperationCanceledException)
            {
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            }
            catch (Microsoft.Data.Sqlite.SqliteException error)
                when (error.SqliteErrorCode is 5 or 6 or 9)
            {
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            }
            finally { CatalogSlots.Release(); }
        }

        /// <summary>
        /// Uses two dispatcher hops: one to resolve what would actually play, and one to start it.
        /// Sharing rules are checked before the first hop and again after it.
        /// </summary>
        private static async Task<IResult> LaunchMobileAsync(
            HttpContext context, string libraryId, Guid mediaId, bool exactEpisode)
        {
            var bearer = MobileBearer(context);
            if (bearer is null) return Results.Unauthorized();
            if (!IsLibraryId(libraryId)) return Results.BadRequest();
            // Format "N" gives 32 hex digits without hyphens, which is how LocalAccounts is
            // queried for media here.
            var path = LocalAccounts.ResolveMobileLaunch(bearer, libraryId, mediaId.ToString("N"));
            if (path is null) return Results.NotFound();

            var launch = await OnMainWindow(
                context,
                main => main.ResolveMobileMediaLaunch(libraryId, path, exactEpisode)).ConfigureAwait(false);
            // The resolved launch path is checked for sharing again, because that path is what
            // gets played, not the path resolved for the account.
            if (launch is null ||
                !LocalAccounts.IsMobileLaunchTargetShared(bearer, libraryId, launch.Path))
                return Results.NotFound();

            var result = await OnMainWindow(context, main =>
                main.LaunchMobileMedia(libraryId, launch)).ConfigureAwait(false);
            // For example, "busy" gives 409. A null result from a dispatcher timeout, or any
            // unknown string, falls to the default arm and gives 503.
            return result switch
            {
                "accepted" => Results.Ok(new { accepted = true }),
                "missing" => Results.NotFound(),
                "busy" => Results.Conflict(),
                _ => Results.StatusCode(StatusCodes.Status503ServiceUnavailable)
            };
        }

        /// <summary>
        /// Season and focus are passed through unchecked, and a missing offset becomes 0. This read
        /// is cancelled only by RequestAborted and takes no CatalogSlots slot.
        /// </summary>
        private static async Task<IResult> MobileEpisodesAsync(
            HttpContext context, string libraryId, Guid mediaId,
            int? season, int? offset, string? focus)
        {
            var bearer = MobileBearer(context);
            if (bearer is null) return Results.Unauthorized();
            var library = await OnMainWindow(context, main => main.CaptureMobileLibrary(libraryId)).ConfigureAwait(false);
            if (library is null) return Results.NotFound();
            var page = LocalAccounts.ReadMobileSeries(
                bearer, libraryId, library, mediaId.ToString("N"), season, offset ?? 0, context.RequestAborted, focus);
            return page is null ? Results.NotFound() : Results.Ok(page);
        }

        private static Task<IResult> PlayerAsync(HttpContext context, MobilePlayerCommand? request = null)
        {
            if (context.Request.Method == HttpMethods.Get)
            {
                UiPerformanceTrace.Event("MOBILE_PLAYER_POLL");
                return MobilePlayer(context, null);
            }

            // A POST without a body gets a default command, so MobilePlayer receives null only for
            // a GET poll.
            return MobilePlayer(context, request ?? new MobilePlayerCommand());
        }

        /// <summary>
        /// Exactly 64 characters of 0-9 or A-F. Lowercase hex fails, so "ab…" gives false where
        /// "AB…" of the same length gives true.
        /// </summary>
        private static bool IsLibraryId(string value)
            => value.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');

        private static string? MobileBearer(HttpContext context)
        {
            var header = context.Request.Headers.Authorization.ToString();
            // 71 is the 7 characters of "Bearer " plus a 64-character token. The scheme is matched
            // case-insensitively, but the token's characters are not checked here.
            if (header.Length != 71 || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return null;
            return header.Substring(7);
        }

        /// <summary>
        /// Runs action on the UI thread against the MainWindow and returns its result, or null for
        /// every failure, which is why T must be a reference type. Callers choose whether null
        /// means 404 or 503.
        /// </summary>
        private static async Task<T?> OnMainWindow<T>(HttpContext context, Func<MainWindow, T?> action)
            where T : class
        {
            var app = Application.Current;
            // Once the dispatcher has begun shutting down, nothing is queued on it.
            if (app is null || app.Dispatcher.HasShutdownStarted) return null;

            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
            // The two-second limit also ends early if the phone disconnects.
            deadline.CancelAfter(TimeSpan.FromSeconds(2));
            try
            {
                // Background priority queues the capture behind input and rendering work. The
                // token drops it from the queue if the deadline passes first, and the checks
                // inside cover a deadline, a stopped server or a missing MainWindow at the moment
                // it finally runs.
                return await app.Dispatcher.InvokeAsync<T?>(() =>
                    !deadline.IsCancellationRequested && IsRunning && app.MainWindow is MainWindow main
                        ? action(main)
                        : null,
                    DispatcherPriority.Background, deadline.Token).Task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Both the deadline and a disconnect arrive here and become null, like any other
                // unavailable capture.
                return null;
            }
        }

        internal static bool IsRunning => Volatile.Read(ref _server) is not null;

        /// <summary>
        /// Always false as written here.
        /// </summary>
        internal static bool DiscoveryAvailable => false;

        internal static string PairingPayload(string code, string authorization)
            => Volatile.Read(ref _lan)?.PairingPayload(code, authorization)
                ?? throw new InvalidOperationException("Le réseau local n’est pas prêt.");

        internal static LocalAccounts.PairingInvitation ApproveLocalPairing(string scope)
        {
            // ToArray takes a copy of the current addresses before they are handed to
            // LocalAccounts.
            var addresses = Volatile.Read(ref _lan)?.Addresses.ToArray()
                ?? throw new InvalidOperationException("Le réseau local n’est pas prêt.");
            return LocalAccounts.ApproveDeviceLocally(scope, addresses, null);
        }
    }
}
