/*
 * Serves the phone-facing play queue, offline-video and close-window endpoints, and keeps the
 * mobile relay in step with its JSON configuration file. Queue requests check the bearer, validate
 * input, take a snapshot through OnMainWindow and filter it with LocalAccounts before replying. A
 * null result from OnMainWindow becomes a 503 in every handler here. Queue selections are made
 * idempotent through QueueReceipts, which is read and changed only while QueueWriteSlot is held. A
 * background monitor polls the relay file's hash and swaps _relay under Lifecycle.
 * StopRelayConfigurationMonitorAsync cancels and awaits that monitor.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.RateLimiting;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using QRCoder;

namespace FusePlayer.Services
{
    internal static partial class QuabenorMobileApi
    {
        /// <summary>
        /// Writes a uniquely named temporary file and then moves it over mobile-power.json with
        /// overwrite, so readers see either the old or the new content and never a partial write.
        /// IO or permission failures are traced and swallowed, so callers never see them.
        /// </summary>
        private static void WriteRelayPowerConfiguration()
        {
            string marker = Path.Combine(StorageRootService.AppDataRoot, "mobile-power.json");
            string temporaryPath = marker + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                string executable = Path.Combine(StorageRootService.InstallRoot, "Quabenor.exe");
                string database = QuabenorCatalogDatabase.DatabasePath;
                string access = AccessPreferencePath;
                // GetLastWriteTimeUtc returns a fixed default time for a missing file instead of
                // throwing, so both stamps always serialize as tick counts.
                DateTime bootstrapWrite = File.GetLastWriteTimeUtc(StorageRootService.BootstrapPath);
                DateTime markerWrite = File.GetLastWriteTimeUtc(StorageRootService.PortableMarkerPath);
                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(new
                {
                    executable,
                    database,
                    access,
                    storageStamp = bootstrapWrite.Ticks,
                    portableStamp = markerWrite.Ticks
                }));
                // After a successful move the temporary path no longer exists, and File.Delete on
                // a missing file does not throw, so the finally block only matters when writing or
                // moving failed.
                File.Move(temporaryPath, marker, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                UiPerformanceTrace.Event("MOBILE_POWER_CONFIG_UNAVAILABLE", "error=" + ex.GetType().Name);
            }
            finally
            {
                try { File.Delete(temporaryPath); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Receipts store this lowercase hex SHA-256 of the bearer rather than the token itself.
        /// The same bearer always yields the same 64-character value, which is how receipts are
        /// tied to their caller.
        /// </summary>
        private static string QueueSession(string bearer) =>
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(bearer)));

        private static void MapMobileQueue(RouteGroupBuilder api)
        {
            // The two GET routes go through QueueReadGuard. The POST handler has its own
            // equivalent catch blocks, because it must also release QueueWriteSlot.
            api.MapGet("/player/queue", (HttpContext context, int? offset) => QueueReadGuard(() => MobileQueueAsync(context, offset)));
            api.MapPost("/player/queue", SelectMobileQueueAsync);
            api.MapGet("/player/queue/result", (HttpContext context, string requestId) =>
                QueueReadGuard(() => QueueResultAsync(context, requestId)));
        }

        /// <summary>
        /// Turns cancellation and SQLite or IO failures into 503, tracing only the latter. Any
        /// other exception still propagates.
        /// </summary>
        private static async Task<IResult> QueueReadGuard(Func<Task<IResult>> read)
        {
            try { return await read().ConfigureAwait(false); }
            catch (OperationCanceledException) { return Results.StatusCode(503); }
            catch (Exception ex) when (ex is SqliteException or IOException)
            {
                UiPerformanceTrace.Event("MOBILE_QUEUE_FAILED", ex.ToString());
                return Results.StatusCode(503);
            }
        }

        private static async Task<IResult> MobileQueueAsync(HttpContext context, int? offset)
        {
            string? bearer = MobileBearer(context);
            // The account check comes before any main-window work, so unauthenticated callers
            // never cause a snapshot.
            if (bearer is null || LocalAccounts.ReadConnectedAccount(bearer) is null) return Results.Unauthorized();
            if (offset is < 0 or > 1_000_000) return Results.BadRequest();
            var source = await OnMainWindow(context, main => main.CaptureMobileQueue()).ConfigureAwait(false);
            if (source is null) return Results.StatusCode(503);
            // Only entries whose paths the account may see are kept. All paging, totals and the
            // current index are computed over this filtered list, not the full queue.
            var access = LocalAccounts.AuthorizeMobileQueue(bearer, source);
            var entries = source.Items.Where(item => access.Paths.Contains(item.Path)).ToArray();
            // The order revision hashes the source's OrderRevision together with the visible item
            // ids in order. Reordering visible items, or giving an account different visibility,
            // changes it, and a selection POST must echo this 64-hex value.
            string revision = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
                source.OrderRevision + string.Join("", entries.Select(item => item.Id)))));
            // This is -1 when the current item is hidden from this account or absent, and
            // currentItemId is then sent as null.
            int current = Array.FindIndex(entries, item => item.Id == source.CurrentId);
            // Pages are 40 items. With no offset, 95 entries and current index 57: 57/40*40 = 40,
            // the last page start is 94/40*40 = 80, and min(40, 80) = 40. An explicit offset of
            // 500 clamps to 80. An explicit 45 stays 45, because it is not rounded. An empty list
            // gives (-1)/40 = 0, so the offset is 0.
            int safeOffset = Math.Min(offset ?? Math.Max(0, current) / 40 * 40, Math.Max(0, (entries.Length - 1) / 40 * 40));
            return Results.Ok(new
            {
                revision = source.Revision,
                orderRevision = revision,
                total = entries.Length,
                offset = safeOffset,
                previousOffset = safeOffset <= 0 ? (int?)null : Math.Max(0, safeOffset - 40),
                nextOffset = safeOffset + 40 >= entries.Length ? (int?)null : safeOffset + 40,
                currentItemId = current >= 0 ? source.CurrentId : null,
                shuffle = source.Shuffle,
                repeat = source.Repeat,
                state = source.State,
                canSelect = access.CanSelect,
                items = entries.Skip(safeOffset).Take(40).Select(item => new
                {
                    id = item.Id,
                    title = MobileText(item.Title, 300),
                    durationMilliseconds = item.Duration
                })
            });
        }

        private static async Task<IResult> SelectMobileQueueAsync(HttpContext context, MobileQueueCommand command)
        {
            string? bearer = MobileBearer(context);
            if (bearer is null || LocalAccounts.ReadConnectedAccount(bearer) is null) return Results.Unauthorized();
            // RequestId and ItemId must be 32 hex digits in Guid "N" form. Revision must be
            // exactly 64 hex digits of either case, matching the orderRevision from the GET.
            if (!Guid.TryParseExact(command.RequestId, "N", out _) || !Guid.TryParseExact(command.ItemId, "N", out _) ||
                command.Revision?.Length != 64 || !command.Revision.All(Uri.IsHexDigit))
                return Results.BadRequest();
            // Waits at most one second for the single write slot and answers 503 rather than
            // queueing callers indefinitely. Client abort cancels the wait.
            if (!await QueueWriteSlot.WaitAsync(TimeSpan.FromSeconds(1), context.RequestAborted).ConfigureAwait(false))
                return Results.StatusCode(503);
            try
            {
                // Expired receipts are purged first, so an old RequestId counts as new and the 128
                // cap counts only live receipts.
                foreach (string expired in QueueReceipts.Where(pair => pair.Value.Expires < DateTime.UtcNow).Select(pair => pair.Key).ToArray())
                    QueueReceipts.Remove(expired);
                string session = QueueSession(bearer);
                // A repeated RequestId with the same session, item and revision replays success
                // without selecting again. Any mismatch is a 409. The fresh snapshot is still
                // authorized, and the result of that call is discarded.
                if (QueueReceipts.TryGetValue(command.RequestId!, out var remembered))
                {
                    if (remembered.Session != session || remembered.ItemId != command.ItemId || remembered.Revision != command.Revision)
                        return Results.Conflict();
                    var snapshot = await OnMainWindow(context, main => main.CaptureMobileQueue()).ConfigureAwait(false);
                    if (snapshot is null) return Results.StatusCode(503);
                    LocalAccounts.AuthorizeMobileQueue(bearer, snapshot);
                    return Results.Ok(new { accepted = true });
                }
                // With 128 live receipts, new selections get 429 until some expire after their ten
                // minutes.
                if (QueueReceipts.Count >= 128) return Results.StatusCode(429);

                // The receipt is recorded inside the main-window callback and only for "accepted",
                // so a rejected or failed selection leaves the RequestId free to retry.
                string selectionResult = await OnMainWindow(context, main =>
                {
                    string result = main.SelectMobileQueue(bearer, command.Revision!, command.ItemId!);
                    if (result is "accepted")
                        QueueReceipts.Add(command.RequestId!, new QueueReceipt(session, command.ItemId!, command.Revision!, DateTime.UtcNow.AddMinutes(10)));
                    return result;
                }).ConfigureAwait(false);
                // Any result other than the four known strings, including null from OnMainWindow,
                // becomes 503.
                return selectionResult switch
                {
                    "accepted" => Results.Ok(new { accepted = true }),
                    "changed" or "busy" => Results.Conflict(),
                    "missing" => Results.NotFound(),
                    _ => Results.StatusCode(503)
                };
            }
            catch (OperationCanceledException) { return Results.StatusCode(503); }
            catch (Exception ex) when (ex is SqliteException or IOException)
            {
                UiPerformanceTrace.Event("MOBILE_QUEUE_FAILED", ex.ToString());
                return Results.StatusCode(503);
            }
            finally { QueueWriteSlot.Release(); }
        }

        /// <summary>
        /// Lets a client poll a selection's outcome. It reports true only for an unexpired receipt
        /// created by the same bearer hash. Another caller's or an unknown RequestId reads as
        /// false, not as an error.
        /// </summary>
        private static async Task<IResult> QueueResultAsync(HttpContext context, string requestId)
        {
            string? bearer = MobileBearer(context);
            if (bearer is null || LocalAccounts.ReadConnectedAccount(bearer) is null) return Results.Unauthorized();
            if (!Guid.TryParseExact(requestId, "N", out _)) return Results.BadRequest();
            var snapshot = await OnMainWindow(context, main => main.CaptureMobileQueue()).ConfigureAwait(false);
            if (snapshot is null) return Results.StatusCode(503);
            LocalAccounts.AuthorizeMobileQueue(bearer, snapshot);
            // QueueReceipts is read under the same slot that guards its changes in
            // SelectMobileQueueAsync.
            if (!await QueueWriteSlot.WaitAsync(TimeSpan.FromSeconds(1), context.RequestAborted).ConfigureAwait(false))
                return Results.StatusCode(503);
            try
            {
                return Results.Ok(new
                {
                    accepted = QueueReceipts.TryGetValue(requestId, out var receipt) && receipt.Session == QueueSession(bearer) && receipt.Expires > DateTime.UtcNow
                });
            }
            finally { QueueWriteSlot.Release(); }
        }

        /// <summary>
        /// Polls the relay file's hash every five seconds. On a new non-null hash it takes
        /// Lifecycle, builds a replacement relay from the same certificate, swaps it into _relay,
        /// starts it and disposes the previous one.
        /// </summary>
        private static void StartRelayConfigurationMonitor(X509Certificate2? certificate)
        {
            var cancellation = _relayMonitorCancellation = new CancellationTokenSource();
            string? signature = RelayConfigurationSignature();
            _relayMonitor = Task.Run(async () =>
            {
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
                try
                {
                    while (await timer.WaitForNextTickAsync(cancellation.Token).ConfigureAwait(false))
                    {
                        string? updated = RelayConfigurationSignature();
                        // A null signature (missing, oversized or unreadable file) is skipped
                        // without updating the stored signature, so a file that returns with
                        // unchanged content triggers nothing.
                        if (updated == signature || updated is null) continue;
                        await Lifecycle.WaitAsync(cancellation.Token).ConfigureAwait(false);
                        try
                        {
                            // Returning ends the monitor entirely once the service has stopped;
                            // the finally block still releases Lifecycle.
                            if (!IsRunning || cancellation.IsCancellationRequested) return;
                            // The signature is stored before TryCreate, so a configuration that
                            // fails to produce a relay is not retried until the file changes
                            // again.
                            signature = updated;
                            var replacement = QuabenorMobileRelay.TryCreate(certificate);
                            if (replacement is null) continue;
                            // The replacement is published and started before the old relay is
                            // disposed.
                            var previous = Interlocked.Exchange(ref _relay, replacement);
                            replacement.Start();
                            if (previous is not null) await previous.DisposeAsync().ConfigureAwait(false);
                            UiPerformanceTrace.Event("MOBILE_RELAY_CONFIGURATION_RELOADED", "route=updated");
                        }
                        finally { Lifecycle.Release(); }
                    }
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            });
        }

        /// <summary>
        /// Returns the uppercase hex SHA-256 of mobile-relay.json, or null when the file is
        /// missing, larger than 16 KiB, or unreadable.
        /// </summary>
        private static string? RelayConfigurationSignature()
        {
            try
            {
                string path = Path.Combine(StorageRootService.AppDataRoot, "mobile-relay.json");
                if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024) return null;
                return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        }

        private static async Task StopRelayConfigurationMonitorAsync()
        {
            // Taking the source atomically means repeated or concurrent stops cancel and dispose
            // it once. Later calls return immediately.
            var cancellation = Interlocked.Exchange(ref _relayMonitorCancellation, null);
            if (cancellation is null) return;
            try
            {
                await cancellation.CancelAsync().ConfigureAwait(false);
                var monitor = Interlocked.Exchange(ref _relayMonitor, null);
                // The monitor swallows the cancellation it was given, so this await completes
                // normally after cancellation.
                if (monitor is not null) await monitor.ConfigureAwait(false);
            }
            finally { cancellation.Dispose(); }
        }

        private static void MapMobileResume(RouteGroupBuilder api)
        {
            // The play and play-episode routes differ only in the fourth argument. The play-result
            // route passes the query token in a new object's Token property and true as the last
            // argument.
            api.MapGet("/libraries/{libraryId}/media/{mediaId:guid}/play",
                (HttpContext context, string libraryId, Guid mediaId) => MobileResumeAsync(context, libraryId, mediaId, false, null, false));
            api.MapGet("/libraries/{libraryId}/media/{mediaId:guid}/play-episode",
                (HttpContext context, string libraryId, Guid mediaId) => MobileResumeAsync(context, libraryId, mediaId, true, null, false));
            api.MapGet("/libraries/{libraryId}/media/{mediaId:guid}/play-result",
                (HttpContext context, string libraryId, Guid mediaId, string token) =>
                    MobileResumeAsync(context, libraryId, mediaId, false, new() { Token = token }, true));
        }

        /// <summary>
        /// Flattens a plan and its preview into the JSON reply, passing the title through
        /// MobileText with 300.
        /// </summary>
        private static object ResumeReply(ResumePlan plan) => new
        {
            token = plan.Token,
            accepted = plan.Accepted,
            mode = plan.Mode,
            title = MobileText(plan.Preview.Title, 300),
            canResume = plan.Preview.CanResume,
            positionMilliseconds = plan.Preview.Position,
            durationMilliseconds = plan.Preview.Duration,
            current = plan.Preview.Current,
            reason = plan.Preview.Reason,
            source = plan.Preview.Source,
            expiresUtc = plan.Expires
        };

        private static string? MobileVideoPreferencePath => Path.Combine(StorageRootService.AppDataRoot, "mobile-video.txt");

        /// <summary>
        /// Lazily caches the preference in _mobileVideo, where a negative value means not yet read
        /// and 0 or 1 hold the answer. The lock with its re-check ensures only one thread reads the
        /// file. Once a value is set, this getter never rereads the file.
        /// </summary>
        internal static bool MobileVideoEnabled
        {
            get
            {
                if (Volatile.Read(ref _mobileVideo) >= 0) return Volatile.Read(ref _mobileVideo) == 1;
                lock (MobileVideoGate)
                {
                    if (_mobileVideo < 0)
                    {
                        bool enabled = false;
                        try
                        {
                            // The comparison is exact after trimming, so "On" or "ON" leave video
                            // disabled. A missing or unreadable file also caches false.
                            enabled = File.ReadAllText(MobileVideoPreferencePath!).Trim() == "on";
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                        Volatile.Write(ref _mobileVideo, enabled ? 1 : 0);
                    }
                    return _mobileVideo == 1;
                }
            }
        }

        private static async Task<IResult> PrepareMobileOfflinePlan(
            HttpContext context, string libraryId, Guid mediaId, string scope)
        {
            string? bearer = MobileBearer(context);
            // The property pattern also rejects a null account, so only a connected owner passes.
            if (bearer is null || LocalAccounts.ReadConnectedAccount(bearer) is not { IsOwner: true }) return Results.Unauthorized();
            if (!MobileVideoEnabled) return Results.StatusCode(403);
            // Any query string at all is refused.
            if (!IsLibraryId(libraryId) || context.Request.QueryString.HasValue) return Results.BadRequest();
            string? path = LocalAccounts.ResolveMobileLaunch(bearer, libraryId, mediaId.ToString("N"));
            if (path is null) return Results.NotFound();
            var candidates = await OnMainWindow(context,
                    main => main.CaptureMobileOfflineCandidates(libraryId, path, scope)).ConfigureAwait(false);
            if (candidates is null) return Results.StatusCode(503);
            var items = new List<object>();
            // Candidates are de-duplicated by path ignoring case. A path already seen is skipped
            // before the more costly file and neighbour lookups.
            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var candidate in candidates)
            {
                string itemPath = candidate.Preview.Launch.Path;
                if (!added.Add(itemPath) || !MainWindow.IsPhoneVideoConversionCandidate(itemPath)) continue;
                var file = GetMobileVideoFile(itemPath);
                if (file is null) continue;
                var neighbours = LocalAccounts.ReadMobileVideoNeighbours(bearer, libraryId, itemPath, null);
                // Candidates without a shareable media id for this bearer are dropped rather than
                // sent with a null id.
                if (neighbours.Item1 is null) continue;
                items.Add(new
                {
                    mediaId = neighbours.Item1,
                    title = MobileText(candidate.Preview.Title, 300),
                    edition = MobileText(candidate.Edition, 200),
                    bytes = file.Value.Item2,
                    fileVersion = MobileOfflineFileVersion(file.Value),
                    compatibleRequired = !SupportsPhoneVideoExtension(file.Value.Item1)
                });
                // The "next" scope stops after three usable items. Other scopes return every
                // candidate that passes the filters.
                if (scope == "next" && items.Count == 3) break;
            }
            return Results.Ok(new { items });
        }

        private static async Task<IResult> SaveMobileOfflineProgress(
            HttpContext context, string libraryId, Guid mediaId, MobileOfflineProgress checkpoint)
        {
            string? bearer = MobileBearer(context);
            if (bearer is null || LocalAccounts.ReadConnectedAccount(bearer) is not { IsOwner: true }) return Results.Unauthorized();
            if (!MobileVideoEnabled) return Results.StatusCode(403);
            // Rejects unless the file version is 64 ASCII hex digits, the revision is
            // non-negative, the duration is 1 to int.MaxValue, and the position lies within the
            // duration. Completed requires the position to equal the duration. For example, a
            // duration of 120000 with a position of 119000 and Completed set is a 400.
            if (!IsLibraryId(libraryId) || context.Request.QueryString.HasValue ||
                checkpoint.FileVersion is not { Length: 64 } fileVersion || !fileVersion.All(char.IsAsciiHexDigit) || checkpoint.Revision < 0 ||
                checkpoint.DurationMilliseconds is <= 0 or > int.MaxValue ||
                checkpoint.PositionMilliseconds < 0 || checkpoint.PositionMilliseconds > checkpoint.DurationMilliseconds ||
                checkpoint.Completed && checkpoint.PositionMilliseconds != checkpoint.DurationMilliseconds)
                return Results.BadRequest();
            string? path = LocalAccounts.ResolveMobileLaunch(bearer, libraryId, mediaId.ToString("N"));
            if (path is null) return Results.NotFound();
            var file = GetMobileVideoFile(path);
            // 410 tells the phone its downloaded copy no longer matches the file on disk, or that
            // the file cannot be inspected.
            if (file is null || fileVersion != MobileOfflineFileVersion(file.Value)) return Results.StatusCode(410);
            var saved = await OnMainWindow(context, main =>
            {
                // The enable flag and sharing are checked again inside the callback, so a change
                // made after the earlier checks is still honoured before progress is recorded.
                if (!MobileVideoEnabled) return Results.StatusCode(403);
                if (!LocalAccounts.IsMobileLaunchTargetShared(bearer, libraryId, path)) return Results.NotFound();
                var request = new MobileVideoProgressRequest(
                    checkpoint.PositionMilliseconds, checkpoint.DurationMilliseconds, checkpoint.Completed, 1);
                int status = main.RecordMobileVideoProgress(path, request, checkpoint.Revision, out long revision);
                // A status of 200 returns the new revision. Any other status from
                // RecordMobileVideoProgress is passed through unchanged.
                return status == 200 ? Results.Ok(new { revision }) : Results.StatusCode(status);
            }).ConfigureAwait(false);
            return saved ?? Results.StatusCode(503);
        }

        private static async Task<IResult> CloseWindowsAsync(HttpContext context, MobileCloseRequest request)
        {
            string? bearer = MobileBearer(context);
            if (bearer is null) return Results.Unauthorized();
            if (!AccessEnabled || !LocalAccounts.CanCloseWindowsFromAndroid(bearer)) return Results.StatusCode(403);
            // NumberStyles.None accepts digits only, with no sign, whitespace or separators.
            if (!long.TryParse(request.Instance, NumberStyles.None, CultureInfo.InvariantCulture, out long instance))
                return Results.BadRequest();
            // A mismatched instance value is answered with 409 and nothing is queued.
            if (instance != MobilePowerInstance.Value) return Results.Conflict();
            string result = await OnMainWindow(context, main => main.TryQueueMobileClose() ? "accepted" : "busy")
                .ConfigureAwait(false);
            // 423 means a close could not be queued. A null result from OnMainWindow falls through
            // to 503.
            return result switch
            {
                "accepted" => Results.Ok(new { accepted = true }),
                "busy" => Results.StatusCode(423),
                _ => Results.StatusCode(503)
            };
        }
    }
}
