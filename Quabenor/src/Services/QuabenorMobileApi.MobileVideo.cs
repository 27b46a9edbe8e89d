/*
 * Lets an owner account play a library video on a phone, either straight from the source file or
 * after an ffmpeg conversion that runs in the background. Each request checks the bearer's owner
 * account, the mobile-video switch and whether the library still shares the target file.
 * PrepareMobileVideo captures playback context on the main window and then either issues a ticket
 * or starts a conversion. ReadMobileVideoConversion is polled until the conversion output exists
 * and then issues a ticket. The ticket, progress-ticket and conversion tables are shared state
 * guarded by MobileVideoGate, and switching the feature off empties all three.
 */
using System.Buffers;
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

internal static partial class QuabenorMobileApi
{
    /// <summary>
    /// Writes the preference to a uniquely named temp file and moves it over the target with
    /// overwrite, so the preference file is replaced in one step. The in-memory flag changes only
    /// after the move succeeds, and disabling drops every ticket and conversion. The finally block
    /// removes the temp file only when the write or move threw, because a successful move leaves
    /// nothing to delete. Errors from the write or move still propagate to the caller.
    /// </summary>
    internal static void SetMobileVideoEnabled(bool enabled)
    {
        lock (MobileVideoGate)
        {
            var path = MobileVideoPreferencePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, enabled ? "on" : "off");
                File.Move(temp, path, true);
                Volatile.Write(ref _mobileVideo, enabled ? 1 : 0);
                // ClearMobileVideoTickets takes MobileVideoGate again, and C# locks are
                // re-entrant, so nesting it inside this lock is allowed.
                if (!enabled) ClearMobileVideoTickets();
            }
            finally
            {
                try { File.Delete(temp); }
                catch (Exception causedByPreference) when (causedByPreference is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    static void MapMobileVideo(RouteGroupBuilder api)
    {
        MapMobileOffline(api);
        api.MapGet("/libraries/{libraryId}/media/{mediaId:guid}/video", async (HttpContext context, string libraryId, Guid mediaId) =>
            await PrepareMobileVideo(context, libraryId, mediaId, false));
        api.MapGet("/libraries/{libraryId}/media/{mediaId:guid}/video-episode", async (HttpContext context, string libraryId, Guid mediaId) =>
            await PrepareMobileVideo(context, libraryId, mediaId, true));
        // Route GUIDs are formatted with "N" (32 hex digits, no hyphens) because
        // IssueMobileVideoTicket creates its keys in that form.
        api.MapGet("/video/{ticket:guid}/block", async (HttpContext context, Guid ticket) =>
            await CloudVideoPolicyResult(context, ticket.ToString("N")));
        api.MapPost("/video/{ticket:guid}/progress", async (HttpContext context, Guid ticket, MobileVideoProgressRequest request) =>
            await WriteMobileVideoProgress(context, ticket.ToString("N"), request));
        api.MapGet("/video-conversion/{id:guid}", (HttpContext context, Guid id) => ReadMobileVideoConversion(context, id.ToString("N")));
        api.MapPost("/video-conversion/{id:guid}/cancel", (HttpContext context, Guid id) =>
            CancelMobileVideoConversion(context, id.ToString("N")));
    }

    /// <summary>
    /// Iterates over a copy of the conversion values so removing entries cannot disturb the
    /// enumeration.
    /// </summary>
    static void ClearMobileVideoTickets()
    {
        lock (MobileVideoGate)
        {
            MobileVideoTickets.Clear();
            MobileVideoProgressTickets.Clear();
            foreach (var conversion in MobileVideoConversions.Values.ToArray())
                RemoveMobileVideoConversion(conversion);
        }
    }

    /// <summary>
    /// Checks run in a fixed order, giving 401 (not an owner), 403 (feature off), 400 (bad library
    /// id or query), then 404 (media not found). exactDownload switches the main-window capture to
    /// the offline-video variant. The episode flag is passed only to the console capture.
    /// </summary>
    static async Task<IResult> PrepareMobileVideo(
        HttpContext context,
        string libraryId,
        Guid mediaId,
        bool episode,
        bool exactDownload = false)
    {
        var bearer = MobileBearer(context);
        if (bearer == null ||
            LocalAccounts.ReadConnectedAccount(bearer) is not { IsOwner: true })
            return Results.Unauthorized();
        if (!MobileVideoEnabled) return Results.StatusCode(403);
        if (!IsLibraryId(libraryId)) return Results.BadRequest();
        // The only accepted query is exactly "?compatible=1". For example, "?compatible=1&x=2" or
        // "?Compatible=1" falls through to the 400 on the next line.
        var compatible = string.Equals(context.Request.QueryString.Value, "?compatible=1", StringComparison.Ordinal);
        if (!compatible && context.Request.QueryString.HasValue) return Results.BadRequest();
        var source = LocalAccounts.ResolveMobileLaunch(bearer, libraryId, mediaId.ToString("N"));
        if (source == null) return Results.NotFound();

        var console = await OnMainWindow(context, main =>
            exactDownload ? main.CaptureMobileOfflineVideo(libraryId, source)
            : main.CaptureMobileVideoConsole(libraryId, source, episode)).ConfigureAwait(false);
        // Sharing is checked against the path the main window actually captured, not only the
        // resolved launch source.
        if (console == null || !LocalAccounts.IsMobileLaunchTargetShared(bearer, libraryId, console.Preview.Launch.Path)) return Results.NotFound();
        var preview = console.Preview;
        // Conversion mode accepts any conversion candidate. Direct mode is limited to the five
        // container extensions, and anything else gets 415.
        var supported = compatible ? MainWindow.IsPhoneVideoConversionCandidate(preview.Launch.Path) : SupportsPhoneVideoExtension(preview.Launch.Path);
        if (!supported) return Results.StatusCode(415);
        var file = GetMobileVideoFile(preview.Launch.Path);
        if (file == null) return Results.NotFound();
        // Neighbours are first reduced to existing conversion candidates, then filtered again by
        // the account before being exposed.
        var (previous, next) = LocalAccounts.ReadMobileVideoNeighbours(bearer, libraryId,
            AvailableMobileVideoNeighbour(console.PreviousPath), AvailableMobileVideoNeighbour(console.NextPath));
        var session = MobileVideoSession(bearer);
        // The resume position is used only when the preview allows resuming; otherwise playback
        // starts at 0. The title goes through MobileText with a limit of 300.
        var presentation = new MobileVideoPresentation(
            MobileText(preview.Title, 300),
            preview.CanResume ? preview.Position : 0,
            console.RewindSeconds,
            console.ForwardSeconds,
            previous,
            next,
            console.ProgressRevision);
        return compatible
            ? BeginMobileVideoConversion(session, libraryId, file.Value, presentation, preview.Duration)
            : IssueMobileVideoTicket(Guid.NewGuid().ToString("N"), session, libraryId, file.Value, presentation);
    }

    /// <summary>
    /// Re-checks the switch under the gate because the caller's earlier check could be stale.
    /// Expired tickets are pruned first. A new key first trims its session to the two newest
    /// existing tickets. For example, tickets created at t1&lt;t2&lt;t3 are ordered t3,t2,t1, and
    /// Skip(2) removes t1, so with the new ticket a session holds at most three. Re-issuing an
    /// existing key, as repeated conversion polls do, adds nothing.
    /// </summary>
    static IResult IssueMobileVideoTicket(string ticket, string session, string libraryId,
        (string Path, long Length, DateTime Stamp) file, MobileVideoPresentation presentation, MobileVideoConversion? job = null)
    {
        var now = DateTime.UtcNow;
        lock (MobileVideoGate)
        {
            if (!MobileVideoEnabled) return Results.StatusCode(403);
            foreach (var expired in MobileVideoTickets.Where(item => item.Value.ExpiresUtc <= now).Select(item => item.Key).ToArray())
                MobileVideoTickets.Remove(expired);
            if (!MobileVideoTickets.ContainsKey(ticket))
            {
                foreach (var oldest in MobileVideoTickets.Where(item => item.Value.Session == session)
                    .OrderByDescending(item => item.Value.CreatedUtc).Skip(2).Select(item => item.Key).ToArray())
                    MobileVideoTickets.Remove(oldest);
                // The global cap of 32 tickets is checked after pruning. Hitting it refuses with
                // 429 instead of evicting another session's ticket.
                if (MobileVideoTickets.Count >= 32) return Results.StatusCode(429);
                MobileVideoTickets.Add(ticket, new MobileVideoTicket(session, libraryId, file.Path, file.Length, file.Stamp, now) { Conversion = job });
            }
            // Progress tickets live in a separate table with a six-hour lifetime. A session keeps
            // at most eight: the seven newest plus the new one. At the global cap of 64 the oldest
            // entry is evicted rather than the request being refused. A conversion records its
            // original file, so progress is tied to the source, not the temporary output.
            if (!MobileVideoProgressTickets.ContainsKey(ticket))
            {
                foreach (var expired in MobileVideoProgressTickets.Where(item => item.Value.Created <= now.AddHours(-6)).Select(item => item.Key).ToArray())
                    MobileVideoProgressTickets.Remove(expired);
                foreach (var oldest in MobileVideoProgressTickets.Where(item => item.Value.Session == session)
                    .OrderByDescending(item => item.Value.Created).Skip(7).Select(item => item.Key).ToArray())
                    MobileVideoProgressTickets.Remove(oldest);
                if (MobileVideoProgressTickets.Count >= 64)
                    MobileVideoProgressTickets.Remove(MobileVideoProgressTickets.MinBy(item => item.Value.Created).Key);
                MobileVideoProgressTickets.Add(ticket, new MobileVideoProgressTicket(session, libraryId, job?.Original ?? file, now, presentation.ProgressRevision));
            }
        }
        // length and the block reads describe the file actually served, which is the converted
        // output for a conversion. fileVersion is always derived from the original file.
        return Results.Ok(new
        {
            ticket,
            length = file.Length,
            blockSize = MobileVideoBlockSize,
            progressSupported = true,
            fileVersion = MobileOfflineFileVersion(job?.Original ?? file),
            progressRevision = presentation.ProgressRevision,
            presentation.Title,
            presentation.PositionMilliseconds,
            presentation.RewindSeconds,
            presentation.ForwardSeconds,
            presentation.PreviousEpisodeId,
            presentation.NextEpisodeId
        });
    }

    /// <summary>
    /// Validation accepts duration in 1..int.MaxValue, position in 0..duration and sequence in
    /// 1..int.MaxValue. A completed report must sit exactly at the end: duration 5000 with position
    /// 5000 passes, while position 4990 gets 400. A ticket gets 410 if it is unknown, belongs to
    /// another bearer's session, is over six hours old, or its source file's path, length or write
    /// time has changed.
    /// </summary>
    static async Task<IResult> WriteMobileVideoProgress(HttpContext context, string key, MobileVideoProgressRequest request)
    {
        var bearer = MobileBearer(context);
        if (bearer == null ||
            LocalAccounts.ReadConnectedAccount(bearer) is not { IsOwner: true })
            return Results.Unauthorized();
        if (!MobileVideoEnabled) return Results.StatusCode(403);
        if (context.Request.QueryString.HasValue || request.DurationMilliseconds <= 0 ||
            request.DurationMilliseconds > int.MaxValue || request.PositionMilliseconds < 0 ||
            request.PositionMilliseconds > request.DurationMilliseconds || request.Sequence <= 0 || request.Sequence > int.MaxValue ||
            request.Completed && request.PositionMilliseconds != request.DurationMilliseconds) return Results.BadRequest();
        MobileVideoProgressTicket? ticket;
        lock (MobileVideoGate) MobileVideoProgressTickets.TryGetValue(key, out ticket);
        if (ticket == null || ticket.Session != MobileVideoSession(bearer) || ticket.Created <= DateTime.UtcNow.AddHours(-6))
            return Results.StatusCode(410);
        var current = GetMobileVideoFile(ticket.Original.Path);
        if (current == null || current.Value.Path != ticket.Original.Path ||
            current.Value.Length != ticket.Original.Length || current.Value.Stamp != ticket.Original.LastWriteUtc)
            return Results.StatusCode(410);
        // Inside the main-window callback, the ticket must still be the same live instance. A
        // ticket that was evicted, re-added or cleared while the request waited gets 410. A null
        // result from OnMainWindow becomes 503.
        return await OnMainWindow(context, main =>
        {
            lock (MobileVideoGate)
                if (!MobileVideoEnabled || !MobileVideoProgressTickets.TryGetValue(key, out var live) || !ReferenceEquals(live, ticket))
                    return Results.StatusCode(410);
            // The library can lose this exact file after a quick scan or visibility change.
            // Tickets remain valid for their six-hour lifetime, so every request must pass
            // the current privacy and ownership check before persisting playback data.
            if (!LocalAccounts.IsMobileLaunchTargetShared(bearer, ticket.Library, ticket.Original.Path)) return Results.NotFound();
            // A client may retry a progress request whose response was lost after a
            // newer write. The sequence number identifies that older request, so it is
            // acknowledged without being recorded again.
            if (request.Sequence <= ticket.Sequence) return Results.Ok(new { saved = true });
            // Passes the last revision stored for this ticket and receives the new one. Any
            // non-200 status is returned unchanged, and the ticket keeps its old revision and
            // sequence.
            var status = main.RecordMobileVideoProgress(ticket.Original.Path, request, ticket.Revision, out var revision);
            if (status != 200) return Results.StatusCode(status);
            ticket.Revision = revision;
            ticket.Sequence = request.Sequence;
            return Results.Ok(new { saved = true });
        }).ConfigureAwait(false) ?? Results.StatusCode(503);
    }

    /// <summary>
    /// The extension is lower-cased first, so "CLIP.MP4" matches. A path without an extension
    /// yields an empty string and is rejected.
    /// </summary>
    static bool SupportsPhoneVideoExtension(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".mp4" or ".m4v" or ".mkv" or ".webm" or ".mov";
    }

    /// <summary>
    /// Returns the path only when it is a conversion candidate and the file can currently be read;
    /// otherwise it returns null.
    /// </summary>
    static string? AvailableMobileVideoNeighbour(string? path)
    {
        return path == null || !MainWindow.IsPhoneVideoConversionCandidate(path) || GetMobileVideoFile(path) == null ? null : path;
    }

    /// <summary>
    /// The session key is the uppercase hex SHA-256 of the bearer's ASCII bytes. The tables store
    /// this 64-character digest, so the bearer itself is never kept there.
    /// </summary>
    static string MobileVideoSession(string bearer)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(bearer)));
    }

    static string MobileVideoCache => Path.Combine(StorageRootService.AppDataRoot, "PhoneVideoTemp");

    /// <summary>
    /// Under the gate, looks for a conversion with the same session, library and original tuple.
    /// Because the tuple includes length and write time, an edited source never matches an older
    /// job. Status 0 means still active, and a nonzero Status is an HTTP code that
    /// ReadMobileVideoConversion returns. Only one encode may run and at most two conversions may
    /// be tracked, so further requests get 429. A missing ffmpeg gives 501.
    /// </summary>
    static IResult BeginMobileVideoConversion(string session, string library,
        (string Path, long Length, DateTime Stamp) original, MobileVideoPresentation presentation, long duration)
    {
        lock (MobileVideoGate)
        {
            if (!MobileVideoEnabled) return Results.StatusCode(403);
            ExpireMobileVideoConversions();
            var existing = MobileVideoConversions.Values.FirstOrDefault(candidate => candidate.Session == session &&
                candidate.Library == library && candidate.Original == original);
            if (existing != null)
            {
                if (existing.Status == 0)
                {
                    existing.Touched = DateTime.UtcNow;
                    return MobileVideoConversionPending(existing);
                }
                // A failed or cancelled conversion must never be revived. Remove its
                // reservation so an intentional retry can start another owned process.
                RemoveMobileVideoConversion(existing);
            }
            if (_mobileVideoEncoding || MobileVideoConversions.Count >= 2) return Results.StatusCode(429);
            var ffmpeg = FindPhoneVideoFfmpeg(true);
            if (ffmpeg == null) return Results.StatusCode(501);
            try
            {
                // Non-recursive cleanup: the first video deletes only orphaned
                // temporary outputs before the expiry timer is started.
                Directory.CreateDirectory(MobileVideoCache);
                if (!IsSafePhoneVideoCache()) return Results.StatusCode(503);
                // The orphan sweep and timer start only while no cleanup timer exists. The sweep
                // deletes only .mp4 files whose names parse as "N"-format GUIDs, and the timer
                // then expires conversions every 30 seconds under the gate.
                if (_mobileVideoCleanup == null)
                {
                    foreach (var file in Directory.EnumerateFiles(MobileVideoCache, "*.mp4"))
                        if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out var generated))
                            DeleteMobileVideoOutput(generated.ToString("N"));
                    _mobileVideoCleanup = new Timer(_ =>
                    {
                        lock (MobileVideoGate) ExpireMobileVideoConversions();
                    }, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
                }
            }
            // The cache is strictly optional. A disk or ACL failure must report itself
            // unavailable before the response or a transcoding slot is committed.
            catch (Exception causedByFile) when (causedByFile is IOException or UnauthorizedAccessException) { return Results.StatusCode(503); }
            // The job is registered and the encoding flag set before the background task starts,
            // so a concurrent request sees the slot as taken.
            var job = new MobileVideoConversion(session, library, original, presentation, duration);
            MobileVideoConversions.Add(job.Id, job);
            _mobileVideoEncoding = true;
            _ = Task.Run(() => RunMobileVideoConversion(job, ffmpeg));
            return MobileVideoConversionPending(job);
        }
    }

    static IResult MobileVideoConversionPending(MobileVideoConversion job)
    {
        // Percent is read with Volatile.Read because the background conversion writes it from
        // another thread.
        return Results.Ok(new { conversionId = job.Id, preparing = true, percent = Volatile.Read(ref job.Percent) });
    }

    /// <summary>
    /// Used for polling. Sharing and source-file checks do file I/O outside the gate, so the table
    /// is checked again under the lock before the job is used. Once Output is set, the conversion
    /// id becomes the ticket key, so repeated polls reuse one ticket instead of creating more.
    /// </summary>
    static IResult ReadMobileVideoConversion(HttpContext context, string id)
    {
        var bearer = MobileBearer(context);
        if (bearer == null ||
            LocalAccounts.ReadConnectedAccount(bearer) is not { IsOwner: true })
            return Results.Unauthorized();
        if (!MobileVideoEnabled) return Results.StatusCode(403);
        if (context.Request.QueryString.HasValue) return Results.BadRequest();
        MobileVideoConversion? conversion;
        lock (MobileVideoGate) MobileVideoConversions.TryGetValue(id, out conversion);
        if (conversion == null || conversion.Session != MobileVideoSession(bearer)) return Results.StatusCode(410);
        // Never serve a conversion that is no longer backed by the shared,
        // unchanged source file.
        if (!LocalAccounts.IsMobileLaunchTargetShared(bearer, conversion.Library, conversion.Original.original) ||
            GetMobileVideoFile(conversion.Original.original) is not { } current || current != conversion.Original)
        {
            lock (MobileVideoGate) RemoveMobileVideoConversion(conversion);
            return Results.StatusCode(410);
        }
        lock (MobileVideoGate)
        {
            if (!MobileVideoConversions.ContainsKey(id)) return Results.StatusCode(410);
            conversion.Touched = DateTime.UtcNow;
            if (conversion.Status != 0) return Results.StatusCode(conversion.Status);
            return conversion.Output switch
            {
                { } output => IssueMobileVideoTicket(conversion.Id, conversion.Session, conversion.Library, output, conversion.Presentation, conversion),
                _ => MobileVideoConversionPending(conversion)
            };
        }
    }
}
