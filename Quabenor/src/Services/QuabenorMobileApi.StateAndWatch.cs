/*
 * Holds the shared state of the mobile API and two features built on it: converting videos for
 * phones with ffmpeg, and a token-based flow for changing watched state. A conversion job lives in
 * MobileVideoConversions under MobileVideoGate. It is cancelled or expired through
 * RemoveMobileVideoConversion, which either cancels a running job or deletes its finished output
 * after checking the cache path. Watch changes happen in two steps: a GET prepares a WatchPlan
 * holding a token and the items' current state, and later apply, undo or result calls name that
 * token. Each apply or undo is refused when the stored state no longer matches what is read now.
 * Every WatchPlans access runs while holding the single WatchSlots permit.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text.Json;
using System.Threading.RateLimiting;
using System.Windows;
using System.Windows.Threading;
using FusePlayer.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Http.Timeouts;
using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Net.Http.Headers;
using Microsoft.Win32;

namespace FusePlayer.Services;

internal static partial class QuabenorMobileApi
{
    private static readonly SemaphoreSlim AccessChoice = new(1, 1);
    private static readonly SemaphoreSlim CatalogSlots = new(2);
    private static readonly SemaphoreSlim Lifecycle = new(1, 1);
    private static readonly SemaphoreSlim Requests = new(8, 8); private static int _accessChoice = -1;
    /// <summary>
    /// At most 12 permits per one-minute window; with QueueLimit 0 a request over the limit is
    /// refused at once rather than waiting, and AutoReplenishment lets the library reset the window
    /// on its own timer.
    /// </summary>
    private static readonly FixedWindowRateLimiter PairingRequests =
        new(new FixedWindowRateLimiterOptions
        {
            PermitLimit = 12,
            Window = TimeSpan.FromMinutes(1),
            QueueLimit = 0,
            AutoReplenishment = true
        });
    private static readonly SemaphoreSlim MobileArtworkSlots = new(2);
    /// <summary>
    /// Computed once, from the process start time in UTC ticks, so the value stays the same for the
    /// whole run of this process and differs between runs; the Process handle is disposed right
    /// after reading it.
    /// </summary>
    private static readonly Lazy<long> MobilePowerInstance = new(static () =>
    {
        using var current = Process.GetCurrentProcess();
        return current.StartTime.ToUniversalTime().Ticks;
    });
    private static readonly
        Dictionary<string, QueueReceipt> QueueReceipts = [];
    private static readonly SemaphoreSlim QueueWriteSlot = new(1);
    private static readonly SemaphoreSlim ResumeSlots = new(1);
    private static readonly Dictionary<string, ResumePlan> ResumePlans = [];
    private static readonly SemaphoreSlim MobileVideoReads = new(2, 2);
    /// <summary>
    /// CancelMobileVideoConversion takes this lock before touching MobileVideoConversions;
    /// RemoveMobileVideoConversion and ExpireMobileVideoConversions change the dictionaries without
    /// locking, so callers must hold this gate.
    /// </summary>
    private static readonly object MobileVideoGate = new();
    private static readonly Dictionary<string, MobileVideoTicket>
        MobileVideoTickets = [];
    private static readonly Dictionary<string, MobileVideoProgressTicket>
        MobileVideoProgressTickets = [];
    private static int _mobileVideo = -1;
    internal sealed class MobilePlayerCommand
    {
        public string? PlaybackId { get; init; }
        public string? Action { get; init; }
        public long? Value { get; init; }
    }
    private static readonly Dictionary<string, MobileVideoConversion> MobileVideoConversions = [];
    /// <summary>
    /// Single permit: MobileWatchAsync holds it for the whole request, and it is the only guard on
    /// the plain WatchPlans dictionary.
    /// </summary>
    private static readonly SemaphoreSlim WatchSlots = new(1);
    private static readonly Dictionary<string, WatchPlan> WatchPlans = [];

    /// <summary>
    /// Only owner accounts may cancel, and a query string is rejected. A job is removed only when
    /// its Session matches the caller's, yet 204 is returned in every case, so an unknown id, a
    /// foreign job and a repeat call all look the same.
    /// </summary>
    private static IResult CancelMobileVideoConversion(
        HttpContext context, string id)
    {
        var bearer = MobileBearer(context);
        var line = bearer == null
            ? null
            : LocalAccounts.ReadConnectedAccount(bearer);
        if (line is not { IsOwner: true }) return Results.Unauthorized();
        if (context.Request.QueryString.HasValue)
            return Results.BadRequest();

        lock (MobileVideoGate)
        {
            if (MobileVideoConversions.TryGetValue(id, out var job)
                && job.Session == MobileVideoSession(bearer))
            {
                RemoveMobileVideoConversion(job);
            }
        }
        return Results.NoContent();
    }

    private static void ExpireMobileVideoConversions()
    {
        var now = DateTime.UtcNow;
        // Iterates a snapshot because RemoveMobileVideoConversion deletes from the dictionary
        // during the loop. Running jobs are never expired here; a finished job with no output goes
        // 2 minutes after Touched, one with output 15 minutes after; e.g. output touched 10
        // minutes ago stays.
        foreach (var job in MobileVideoConversions.Values.ToArray())
        {
            if (!job.Finished) continue;
            var ttl = job.Output == null
                ? TimeSpan.FromMinutes(2)
                : TimeSpan.FromMinutes(15);
            if (now - job.Touched < ttl) continue;
            RemoveMobileVideoConversion(job);
        }
    }

    private static void RemoveMobileVideoConversion(MobileVideoConversion job)
    {
        // Remove returns false if the job is already gone, so a second call neither cancels nor
        // deletes again.
        if (!MobileVideoConversions.Remove(job.Id)) return;
        MobileVideoTickets.Remove(job.Id);
        if (!job.Finished) job.Cancellation.Cancel();
        else DeleteMobileVideoOutput(job.Id);
    }

    private static async Task ReadPhoneVideoProgress(
        MobileVideoConversion job, StreamReader stdout)
    {
        // Reads to end of stream even when no percent can be computed, so the ffmpeg stdout pipe
        // keeps being drained.
        for (string? line;
            (line = await stdout.ReadLineAsync()
                .ConfigureAwait(false)) != null;)
        {
            // AsSpan(12) skips the 12-character out_time_us= prefix; lines without that key,
            // unparsable values or a non-positive Duration are skipped.
            if (job.Duration <= 0 || !line.StartsWith(
                "out_time_us=", StringComparison.Ordinal)
                || !long.TryParse(line.AsSpan(12), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var time)) continue;
            // E.g. Duration 60000 and out_time_us=30000000 give 30000000 / 600000 = 50; the clamp
            // keeps values in 0–99, so progress alone never reports 100.
            Volatile.Write(ref job.Percent, (int)Math.Clamp(
                time / (job.Duration * 10d), 0, 99));
        }
    }

    private static ProcessStartInfo PhoneVideoStartInfo(
        string executable, string original, string target)
    {
        // stdin is ignored (do not consume bytes from the HTTP request
        // stream); stdout is only structured -progress output; stderr stays an
        // independently drained bounded diagnostic.
        var start = WindowsMediaRuntime.CreateFfmpegStartInfo(
            executable, MobileVideoCache);
        // ArgumentList passes each argument unquoted. -n refuses to overwrite an existing target;
        // the whitelists limit inputs to files and pipes and to the listed demuxers. 0:V:0 takes
        // the first video stream but excludes attached pictures, and 0:a:0? adds the first audio
        // only if one exists. Subtitles, data, metadata and chapters are dropped. The scale fits
        // inside 1280x720 without upscaling and keeps dimensions even: 1920x1080 becomes 1280x720,
        // while 640x480 stays. -fs caps the file size, and +faststart puts the index at the front.
        foreach (var argument in new[]
        {
            "-nostdin", "-hide_banner", "-loglevel", "error", "-nostats",
            "-progress", "pipe:1", "-n", "-protocol_whitelist", "file,pipe",
            "-format_whitelist", "mov,matroska,avi,mpegts,mpeg,mpegvideo,asf,flv,"
                + "ogg,mxf,rm,vc1", "-threads", "2", "-i", original, "-map", "0:V:0",
            "-map", "0:a:0?", "-sn", "-dn", "-map_metadata", "-1", "-map_chapters", "-1",
            "-filter_threads", "2",
            // Inherit the source cadence: no fps filter is applied.
            "-vf", "scale=w='min(1280,iw)':h='min(720,ih)':force_original_aspect_ratio=decrease:force_divisible_by=2,format=yuv420p",
            "-c:v", "libx264", "-preset", "veryfast", "-crf", "23",
            "-maxrate", "1600k", "-bufsize", "3200k", "-threads:v", "2",
            "-c:a", "aac", "-b:a", "128k", "-ac", "2",
            "-abort_on", "empty_output",
            "-fs", PhoneVideoSizeLimit.ToString(CultureInfo.InvariantCulture),
            "-movflags", "+faststart", "-f", "mp4", target
        }) start.ArgumentList.Add(argument);
        return start;
    }



    /// <summary>
    /// Walks from the cache directory up to the root and answers false if any level is missing or
    /// is a reparse point such as a junction or symlink, or if reading attributes fails with an I/O
    /// or access error.
    /// </summary>
    private static bool IsSafePhoneVideoCache()
    {
        try
        {
            for (var directory = new DirectoryInfo(MobileVideoCache);
                directory != null; directory = directory.Parent)
            {
                if (!directory.Exists || directory.Attributes
                    .HasFlag(FileAttributes.ReparsePoint))
                    return false;
            }
            return true;
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException) { return false; }
    }

    private static void DeleteMobileVideoOutput(string id)
    {
        // Deletion is skipped unless the whole cache path passes the check, so a delete is not
        // carried through a link; File.Delete does nothing for a missing file, and other I/O or
        // access errors are swallowed.
        if (!IsSafePhoneVideoCache()) return;
        try { File.Delete(Path.Combine(MobileVideoCache, id + ".mp4")); }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException){}
    }


    private static void MapMobileWatch(RouteGroupBuilder api)
    {
        api.MapGet("/libraries/{libraryId}/media/{mediaId:guid}/watch",
            async (HttpContext context, string libraryId, Guid mediaId,
                int? season, string? scope) =>
            {
                // Only no scope or "series" is accepted; "series" combined with a season is a 400.
                // Without scope, a season gives season scope, and no season gives a single media
                // item. The null action is not read on this prepare path.
                var series = scope is null or "series";
                if (!series || scope == "series" && season != null)
                    return Results.BadRequest();
                return await MobileWatchAsync(context, libraryId, mediaId,
                    season, null, null!, scope == "series").ConfigureAwait(false);
            });
        api.MapPost("/libraries/{libraryId}/media/{mediaId:guid}/watch",
            (HttpContext context, string libraryId, Guid mediaId,
                MobileWatchCommand command) => MobileWatchAsync(context,
                    libraryId, mediaId, null, command, "apply"));
        api.MapPost("/libraries/{libraryId}/media/{mediaId:guid}/watch/undo",
            (HttpContext context, string libraryId, Guid mediaId,
                MobileWatchCommand command) => MobileWatchAsync(context,
                    libraryId, mediaId, null, command, "undo"));
        api.MapGet("/libraries/{libraryId}/media/{mediaId:guid}/watch/result",
            (HttpContext context, string libraryId, Guid mediaId,
                string token) => MobileWatchAsync(context, libraryId,
                    mediaId, null, new MobileWatchCommand { Token = token },
                    "result"));
    }

    internal sealed record ManualProofRequest(string Nonce);

    private static object WatchReply(WatchPlan plan)
    {
        // An undone plan reports Before; otherwise After once applied, else Before.
        var items = plan.Status == "undone"
            ? plan.Before
            : plan.After ?? plan.Before;
        var watchedCount = items.Count(item => item.Watched);
        return new
        {
            token = plan.Token,
            status = plan.Status,
            canEdit = plan.Selection.CanEdit,
            count = items.Length,
            watchedCount,
            scope = plan.Selection.AllSeasons ? "series"
                : plan.Selection.Season != null ? "season" : "media",
            watched = !(plan.Selection.Season != null || plan.Selection.AllSeasons)
                ? watchedCount > 0
                : watchedCount == items.Length,
            canUndo = plan.Status == "applied",
            expiresUtc = plan.Expires
        };
    }

    private static async Task<IResult> MobileWatchAsync(
        HttpContext context, string libraryId, Guid mediaId, int? season,
        MobileWatchCommand? command, string action, bool allSeasons = false)
    {
        var bearer = MobileBearer(context);
        if (bearer == null
            || LocalAccounts.ReadConnectedAccount(bearer) == null)
            return Results.Unauthorized();
        // A null season makes season < 0 false, so only a negative number is rejected.
        if (!IsLibraryId(libraryId) || season < 0) return Results.BadRequest();
        // Tokens must be 32 hex digits in Guid "N" form; apply also needs a Watched value.
        if (command != null && (!Guid.TryParseExact(command.Token, "N", out _)
            || action == "apply" && command.Watched == null))
            return Results.BadRequest();
        // Waits at most one second for the single slot and answers 503 otherwise; the slot is
        // released only in the finally below, which is entered only after it was acquired.
        if (!await WatchSlots.WaitAsync(TimeSpan.FromSeconds(1),
            context.RequestAborted).ConfigureAwait(false))
            return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
        try
        {
            // Expired plans are pruned on every call, so an old token later fails the lookup with
            // 410.
            foreach (var key in WatchPlans.Where(pair =>
                pair.Value.Expires <= DateTime.UtcNow).Select(pair => pair.Key)
                .ToArray())
                WatchPlans.Remove(key);
            var library = await OnMainWindow(context, app => app.CaptureMobileLibrary(libraryId))
                .ConfigureAwait(false);
            if (library == null) return Results.NotFound();
            if (command == null)
            {
                // At most 256 live plans; a further prepare gets 429 until some expire.
                if (WatchPlans.Count >= 256)
                    return Results.StatusCode(
                        StatusCodes.Status429TooManyRequests);
                var selection = LocalAccounts.ReadMobileWatchSelection(
                    bearer, libraryId, library,
                    mediaId.ToString("N"), season,
                    context.RequestAborted, allSeasons);
                if (selection == null) return Results.NotFound();
                bool SameScope(WatchPlan other) =>
                    other.Selection.LibraryId == selection.LibraryId
                    && other.Selection.MediaId == selection.MediaId
                    && other.Selection.Season == selection.Season
                    && other.Selection.AllSeasons == selection.AllSeasons;
                // Keeps at most 15 existing plans for the same library, media, season and series
                // flag before adding one, so at most 16 exist. With 20 matching, Take(5) removes
                // the first five in dictionary enumeration order.
                foreach (var key in WatchPlans.Where(pair => SameScope(pair.Value))
                    .Take(Math.Max(0, WatchPlans.Values.Count(SameScope) - 15))
                    .Select(pair => pair.Key).ToArray())
                    WatchPlans.Remove(key);
                // For an owner the state is captured from the app window; for a guest the
                // selection's own items are used. A null capture is a 503.
                var before = selection.Owner
                    ? await OnMainWindow(context, app =>
                        app.CaptureMobileOwnerWatch(selection))
                        .ConfigureAwait(false)
                    : selection.Items;
                if (before == null)
                    return Results.StatusCode(
                        StatusCodes.Status503ServiceUnavailable);
                var created = new WatchPlan(selection, before);
                WatchPlans.Add(created.Token, created);
                return Results.Ok(WatchReply(created));
            }
            // An unknown or expired token, or one issued for another library or media item, is 410
            // Gone.
            if (!WatchPlans.TryGetValue(command.Token, out var plan)
                || plan.Selection.LibraryId != libraryId
                || plan.Selection.MediaId != mediaId.ToString("N"))
                return Results.StatusCode(StatusCodes.Status410Gone);
            // The last argument is false only for result, so the writing actions are checked as
            // writes.
            if (!LocalAccounts.AuthorizeMobileWatch(bearer, plan.Selection,
                action != "result"))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            // States: prepared moves to applied or unchanged, and applied to undone. A repeated
            // apply with the same value returns the current reply; a different value is 409. A
            // repeated undo after undone is answered as before; undo from any other non-applied
            // state is 409.
            if (action == "result") return Results.Ok(WatchReply(plan));
            if (action == "apply" && plan.Status != "prepared")
                return plan.AppliedValue == command.Watched
                    ? Results.Ok(WatchReply(plan))
                    : Results.Conflict();
            if (action == "undo" && plan.Status == "undone")
                return Results.Ok(WatchReply(plan));
            if (action == "undo" && plan.Status != "applied")
                return Results.Conflict();
            var fresh = LocalAccounts.ReadMobileWatchSelection(
                bearer, libraryId, library, mediaId.ToString("N"),
                plan.Selection.Season, context.RequestAborted,
                plan.Selection.AllSeasons);
            // All scoped ids, order, kind and identity are part of its capability;
            // a changed set is refused rather than repointing a stale operation.
            if (fresh == null || !fresh.Items.Select(item => (item.Kind, item.Id))
                .SequenceEqual(plan.Selection.Items.Select(item =>
                    (item.Kind, item.Id))))
                return Results.Conflict();
            // Undo expects the state left by apply, and apply expects the state captured at
            // prepare; any change made elsewhere in between is a 409, so it is never overwritten.
            var expected = action == "undo" ? plan.After! : plan.Before;
            var current = plan.Selection.Owner
                ? await OnMainWindow(context, app =>
                    app.CaptureMobileOwnerWatch(plan.Selection)).ConfigureAwait(false)
                : fresh.Items;
            if (current == null ||
                !current.AsSpan().SequenceEqual(expected.AsSpan()))
                return Results.Conflict();
            // Undo restores Before, and apply sets every item to the requested value: Before
            // [true,false,false] with Watched true becomes [true,true,true].
            var desired = action == "undo" ? plan.Before
                : plan.Before.Select(item =>
                    item with { Watched = command.Watched == true
                          }).ToArray();
            // Nothing would change, so no write happens; the status becomes unchanged, which makes
            // a later undo a 409.
            if (action == "apply" && desired.SequenceEqual(expected))
            {
                plan.AppliedValue = command.Watched;
                plan.Status = "unchanged";
                return Results.Ok(WatchReply(plan));
            }
            // The owner path hands a callback that stores the write's journal on the plan, and
            // undo passes that journal back; guests write through the accounts store. A null
            // result means the write was refused, giving 409.
            var after = plan.Selection.Owner
                ? await OnMainWindow(context, app =>
                    app.ApplyMobileOwnerWatch(bearer, plan.Selection, expected, desired,
                        journal => plan.Journal = journal, action == "undo" ? plan.Journal : null)).ConfigureAwait(false)
                : LocalAccounts.WriteMobileGuestWatch(
                    bearer, plan.Selection, expected, desired);
            if (after == null) return Results.Conflict();
            // Undo leaves After in place; WatchReply shows Before once the status is undone.
            if (action == "undo") plan.Status = "undone";
            else { plan.After = after; plan.AppliedValue = command.Watched;
                plan.Status = "applied"; }
            return Results.Ok(WatchReply(plan));
        }
        catch (OperationCanceledException)
        { return Results.StatusCode(StatusCodes.Status503ServiceUnavailable); }
        catch (Microsoft.Data.Sqlite.SqliteException exception)
        { UiPerformanceTrace.Event("MOBILE_WATCH_FAILED", exception.ToString());
            return Results.StatusCode(StatusCodes.Status503ServiceUnavailable); }
        catch (IOException exception)
        { UiPerformanceTrace.Event("MOBILE_WATCH_FAILED", exception.ToString());
            return Results.StatusCode(StatusCodes.Status503ServiceUnavailable); }
        finally { WatchSlots.Release(); }
    }
}
