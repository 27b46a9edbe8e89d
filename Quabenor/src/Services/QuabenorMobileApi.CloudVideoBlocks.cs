/*
 * Serves one fixed-size block of a video file to an owner bearer, located by a ticket key and an
 * offset query parameter. Checks run in order: account, feature flag, query shape, then ticket
 * expiry and session. Reads are throttled by a semaphore, and both before and after the read the
 * code confirms the target is still shared and the file still matches what the ticket recorded.
 * Ticket and conversion lookups happen under MobileVideoGate.
 */
using Microsoft.AspNetCore.Http;

namespace FusePlayer.Services;

internal static partial class QuabenorMobileApi
{
    public static async Task<IResult> CloudVideoPolicyResult(HttpContext context, string key)
    {
        if (MobileBearer(context) is not { } bearer || LocalAccounts.ReadConnectedAccount(bearer) is not { IsOwner: true })
            return Results.Unauthorized();
        if (!MobileVideoEnabled)
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        // The query must hold only "offset", with one value. NumberStyles.None rejects signs and
        // whitespace, and the offset must be block-aligned, so with block size B only 0, B, 2B and
        // so on pass.
        if (context.Request.Query.Count is not 1 ||
            !context.Request.Query.TryGetValue("offset", out var values) ||
            values.Count is not 1 ||
            !long.TryParse(values[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var offset) ||
            offset < 0 ||
            offset % MobileVideoBlockSize is not 0)
            return Results.BadRequest();
        MobileVideoTicket? ticket;
        lock (MobileVideoGate)
            MobileVideoTickets.TryGetValue(key, out ticket);
        if (ticket is null || ticket.ExpiresUtc <= DateTime.UtcNow || ticket.Session != MobileVideoSession(bearer))
            return Results.StatusCode(StatusCodes.Status410Gone);
        if (offset >= ticket.Length)
            return Results.StatusCode(StatusCodes.Status416RangeNotSatisfiable);
        // Waits up to 800 ms for a read slot and returns 429 on timeout; an aborted request throws
        // instead.
        if (!await MobileVideoReads.WaitAsync(TimeSpan.FromMilliseconds(800), context.RequestAborted).ConfigureAwait(false))
            return Results.StatusCode(429);
        // This try begins only after the wait succeeded, so the Release below always matches an
        // acquired slot.
        try
        {
            MobileVideoConversion? conversion = ticket.Conversion;
            // For a conversion, sharing is checked against the conversion's source path, not the
            // file being served.
            string target = conversion?.Original.Item1 ?? ticket.Path;
            if (!LocalAccounts.IsMobileLaunchTargetShared(bearer, ticket.Library, target))
                return Results.NotFound();
            if (conversion is not null)
            {
                var originalNow = GetMobileVideoFile(target);
                var original = conversion.Original;
                if (originalNow is null ||
                    originalNow.Value.Item1 != original.Item1 ||
                    originalNow.Value.Item2 != original.Item2 ||
                    originalNow.Value.Item3 != original.Item3)
                    return Results.StatusCode(StatusCodes.Status410Gone);
            }
            var current = GetMobileVideoFile(ticket.Path);
            if (current is null || current.Value.Item2 != ticket.Length || current.Value.Item3 != ticket.LastWriteUtc)
                return Results.StatusCode(StatusCodes.Status410Gone);
            // For conversions, FileShare.Delete lets the converted file be deleted while this read
            // is open.
            var stream = new FileStream(ticket.Path, FileMode.Open, FileAccess.Read, conversion is null ? FileShare.Read : FileShare.Read | FileShare.Delete, 64 * 1024, FileOptions.RandomAccess | FileOptions.Asynchronous);
            try
            {
                if (stream.Length != ticket.Length)
                    return Results.StatusCode(StatusCodes.Status410Gone);
                stream.Position = offset;
                // The last block may be short: with length 10, B 4 and offset 8, the buffer is 2
                // bytes.
                var buffer = new byte[(int)Math.Min(MobileVideoBlockSize, ticket.Length - offset)];
                await stream.ReadExactlyAsync(buffer, context.RequestAborted).ConfigureAwait(false);
                // Sharing or the feature flag may change during the await, so both are checked
                // again before any bytes are returned.
                if (!MobileVideoEnabled || !LocalAccounts.IsMobileLaunchTargetShared(bearer, ticket.Library, target))
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                if (conversion is not null)
                {
                    lock (MobileVideoGate)
                    {
                        // Returns 410 if this conversion is no longer the active one for the key;
                        // otherwise Touched records the use.
                        if (!MobileVideoConversions.TryGetValue(key, out var active) || !ReferenceEquals(active, conversion))
                            return Results.StatusCode(StatusCodes.Status410Gone);
                        conversion.Touched = DateTime.UtcNow;
                    }
                }
                return Results.Bytes(buffer, "application/octet-stream");
            }
            finally
            {
                if (stream is not null)
                    await stream.DisposeAsync().ConfigureAwait(false);
            }
        }
        catch (IOException)
        {
            // ReadExactlyAsync signals a short file with EndOfStreamException, an IOException, so
            // that case also returns 410.
            return Results.StatusCode(StatusCodes.Status410Gone);
        }
        finally
        {
            MobileVideoReads.Release();
        }
    }
}
