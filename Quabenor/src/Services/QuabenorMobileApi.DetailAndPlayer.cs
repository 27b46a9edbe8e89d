/*
 * Serves two mobile endpoints: a media detail request that returns either item metadata as JSON
 * or, when an artwork kind is given, a resized JPEG; and a player endpoint that reports, and can
 * change, what the window's player is doing. Both reject a missing bearer with 401 before anything
 * else. Window state is read and changed only through OnMainWindow, and account checks go through
 * LocalAccounts. Artwork encoding shares the MobileArtworkSlots semaphore, which limits how many
 * images are encoded at once.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Net.WebSockets;

using FusePlayer.Models;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Timeouts;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FusePlayer.Services;

internal static partial class QuabenorMobileApi
{
    /// <summary>
    /// A null kind yields the JSON detail; poster, backdrop or still yields image bytes instead.
    /// Input is validated before the account lookup, which receives the media id in "N" form (32
    /// hex digits, no hyphens).
    /// </summary>
    static async Task<IResult> MobileDetail(HttpContext context, string libraryId, Guid mediaId, string? kind)
    {
        var bearer = MobileBearer(context);
        if (bearer == null) return Results.Unauthorized();
        if (!IsLibraryId(libraryId)
            || kind is not (null or "poster" or "backdrop" or "still")) return Results.BadRequest();
        var access = LocalAccounts.ReadMobileDetail(
            bearer, libraryId, mediaId.ToString("N"), kind == "still");
        if (access == null) return Results.NotFound();
        var metadata = access.Metadata;

        if (kind != null)
        {
            var library = await OnMainWindow<MediaLibraryData?>(
                context, main => main.CaptureMobileLibrary(libraryId)).ConfigureAwait(false);
            if (library == null) return Results.NotFound();
            // For stills, the artwork path is resolved from metadata fetched for the item's own
            // path, which replaces the metadata that came with the access check.
            if (kind == "still") metadata = await OnMainWindow(context, main =>
                main.FetchMobileEpisodeMetadata(library, access.Path)).ConfigureAwait(false);
            var path = MobileArtworkPath(metadata, kind);
            if (path == null) return Results.NotFound();
            // Waits at most two seconds for an encoding slot and answers 503 if none frees.
            // Release sits in a finally block that is entered only after a slot was taken.
            if (!await MobileArtworkSlots.WaitAsync(TimeSpan.FromSeconds(2),
                       context.RequestAborted).ConfigureAwait(false)) return Results.StatusCode(503);
            try
            {
                // Encoding runs on the thread pool with a width cap of 1280; a null result becomes
                // 404.
                var bytes = await Task.Run(() =>
                    MobilePhotoImage.NormalizedJpeg(path, maxWidth: 1280),
                    context.RequestAborted).ConfigureAwait(false);
                return bytes == null ? Results.NotFound() : Results.Bytes(bytes, "image/jpeg");
            }
            finally { MobileArtworkSlots.Release(); }
        }

        var presentation = await OnMainWindow(context, main =>
            main.DescribeMobileMedia(libraryId, access))
            .ConfigureAwait(false);
        if (presentation == null) return Results.NotFound();
        var title = MobileText(presentation.Title, 300);
        var type = presentation.Type;
        var year = MobileText(metadata?.ReleaseYear, 16);
        // Runtime is filled in only for movies with a positive minute count; every other case gets
        // an empty string.
        var runtime = presentation.Type == "movie" && metadata?.RuntimeMinutes is > 0
            ? MediaRuntimeFormat.Minutes(metadata.RuntimeMinutes)
            : "";
        var rating = MobileText(presentation.Rating, 24);
        var genres = MobileText(metadata?.Genres, 350);
        // When a series entry carries episode metadata, the series overview is shown in place of
        // the episode's own.
        var overview = MobileText(
            presentation.Type == "series" && metadata?.MediaType == "episode"
                ? metadata.SeriesOverview
                : metadata?.Overview, 5000);
        var directors = MobileText(metadata?.Directors, 350);
        // Blank names are dropped before Take(12), so up to twelve named people are returned. Cast
        // stays null when the metadata has no cast list.
        var cast = metadata?.Cast?
            .Where(person => !string.IsNullOrWhiteSpace(person?.Name))
            .Take(12).Select(person => new { name = MobileText(person.Name, 120),
                character = MobileText(person.Character, 120) }).ToArray();
        var originalTitle = MobileText(metadata?.OriginalTitle, 300);
        var collection = presentation.Type == "movie"
            ? MobileText(metadata?.CollectionName, 200) : "";
        var studios = MobileText(metadata?.Studios, 350);
        var countries = MobileText(metadata?.Countries, 350);
        // Scores in (0, 10] are scaled to 0–100, e.g. 7.46 → 74.6 → 75; anything else gives null.
        var score = metadata?.TmdbRating is > 0 and <= 10
            ? (int?)Math.Round(metadata.TmdbRating.Value * 10)
            : null;
        return Results.Ok(new
        {
            title, type, year, runtime, rating, genres, overview,
            directors, cast, originalTitle, collection, studios,
            countries, score, canPlay = access.CanPlay,
            phoneVideoAvailable = access.CanPlay,
            phoneOfflineAvailable = access.CanPlay && MobileVideoEnabled,
            canEditProgress = access.CanEditProgress,
            hasPoster = MobileArtworkPath(metadata, "poster") != null,
            hasBackdrop = MobileArtworkPath(metadata, "backdrop") != null
        });
    }

    /// <summary>
    /// A null request is a state poll; a non-null request is a command checked against the current
    /// playback.
    /// </summary>
    static async Task<IResult> MobilePlayer(HttpContext context, MobilePlayerCommand? request)
    {
        var bearer = MobileBearer(context);
        if (bearer == null) return Results.Unauthorized();
        // Checked only for commands: the id must be an "N"-format Guid and the action one of the
        // listed names. Seek needs a value of at least 0, volume 0 to 125, and audio or subtitles
        // at least -1. A missing value fails these checks.
        if (request is { PlaybackId: var id, Action: var action }
            && (!Guid.TryParseExact(id, "N", out _)
                || action is not ("play" or "back" or "mute" or "seek" or "stop" or "next"
                    or "pause" or "muted" or "audio" or "forward" or "quieter" or "louder"
                    or "unmute" or "volume" or "subtitles" or "fullscreen" or "windowed"
                    or "previous")
                || action == "seek" && request.Value is not (>= 0 and <= 2147483647)
                || action == "volume" && request.Value is not (>= 0 and <= 125)
                || action is "audio" or "subtitles" && request.Value is not (>= -1 and <= 2147483647))) return Results.BadRequest();
        var snapshot = await OnMainWindow(context, main => main.CaptureMobilePlayback())
            .ConfigureAwait(false);
        if (snapshot == null) return Results.StatusCode(503);
        var grant = LocalAccounts.AuthorizeMobilePlayback(bearer, snapshot.Path,
            snapshot.Previous, snapshot.Next, snapshot.Libraries, true,
            snapshot.OriginLibraryId, snapshot.PreviousTargets, snapshot.NextTargets);
        // When the grant is not current, a poll gets an unavailable state and a command gets 409.
        if (!grant.Current) return request == null
            ? Results.Ok(new MainWindow.MobilePlayerState(false)) : Results.Conflict();
        // A command aimed at a playback id other than the current one is refused with 409.
        if (request != null && request.PlaybackId != snapshot.PlaybackId)
            return Results.Conflict();
        var state = await OnMainWindow(context, main => main.ApplyMobilePlayback(
            snapshot, grant, request?.Action, request?.Value)).ConfigureAwait(false);
        if (state == null) return request == null
            ? Results.Ok(new MainWindow.MobilePlayerState(false)) : Results.Conflict();
        // The grant's location is copied into the state only when it is available.
        return Results.Ok(state.Available
            ? state with { Location = grant.Location }
            : state);
    }
}
