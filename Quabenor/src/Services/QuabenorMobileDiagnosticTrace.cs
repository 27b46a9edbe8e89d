/*
 * Records the status and duration of recognised mobile API calls in one process-wide list, keyed
 * by a SHA-256 hash of the bearer token so that only a caller presenting the same token can read
 * them back. Begin checks a request and captures a start timestamp in a Pending. Complete turns
 * that into an Entry, prunes old or noisy records, caps the list and emits a performance event.
 * Read returns that session's recent entries. Every list access holds Gate.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

/// <summary>
/// Keeps a short in-memory trace of mobile requests, readable only by the connected session that made them.
/// </summary>
internal static class QuabenorMobileDiagnosticTrace
{
    private static readonly object Gate = new();
    private static readonly List<(string Session, Entry Entry)> Entries = [];

    /// <summary>
    /// Only this 64-character lowercase hex digest is stored, so the raw token never sits in the
    /// list, and the same token always maps to the same key.
    /// </summary>
    internal static string Session(string bearer) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(bearer)));

    /// <summary>
    /// Exact paths are matched first. Any other path under /api/v1/libraries/ is classed by its
    /// last segment, so /api/v1/libraries/x/poster becomes "artwork". An unrecognised path yields
    /// null, which makes Begin skip tracing.
    /// </summary>
    internal static string? Operation(string path) => path switch
    {
        "/api/v1/me" => "identity",
        "/api/v1/player" => "player",
        "/api/v1/home" => "home",
        "/api/v1/libraries" => "libraries",
        "/api/v1/libraries/search" => "search",
        "/api/v1/sign-out" => "sign_out",
        "/api/v1/app/close" => "app_close",
        "/api/v1/player/queue" => "queue",
        "/api/v1/player/queue/result" => "queue_result",
        "/api/v1/diagnostics/report" => "diagnostics",
        _ when path.StartsWith("/api/v1/libraries/", StringComparison.Ordinal) => path.Split('/').LastOrDefault() switch
        {
            "catalog" => "catalog",
            "media" => "media",
            "detail" => "detail",
            "episodes" => "episodes",
            "play" => "launch",
            "play-episode" => "launch_episode",
            "play-result" => "launch_result",
            "watch" => "watch",
            "undo" => "watch_undo",
            "result" => "watch_result",
            "still" or "poster" or "backdrop" => "artwork",
            _ => null
        },
        _ => null
    };

    internal static Pending? Begin(HttpContext context, bool relay)
    {
        var traceId = context.Request.Headers["X-Quabenor-Trace"].ToString();
        var authorization = context.Request.Headers.Authorization.ToString();
        var operation = Operation(context.Request.Path.Value ?? "");
        // The trace header must be a 32-hex-digit "N" GUID. The Authorization header must be
        // exactly 71 characters: the 7 of "Bearer " plus a 64-character token.
        if (!Guid.TryParseExact(traceId, "N", out _) || operation == null || authorization.Length != 71 ||
            !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ||
            context.Request.Method is not ("GET" or "POST" or "PUT"))
            return null;

        try
        {
            // A request is traced only when the token belongs to a connected account. A database
            // error skips tracing instead of failing the request.
            var bearer = authorization[7..];
            return LocalAccounts.ReadConnectedAccount(bearer) == null
                ? null
                : new(Session(bearer), traceId, operation, context.Request.Method, relay ? "relay" : "local",
                    Stopwatch.GetTimestamp());
        }
        catch (SqliteException) { return null; }
    }

    internal static void Complete(Pending? pending, int status, string outcome = "http")
    {
        // Elapsed time is clamped to between 0 and 3,600,000 milliseconds.
        if (pending == null || pending.Operation == "diagnostics") return;
        var entry = new Entry(DateTime.UtcNow, pending.TraceId, pending.Operation, pending.Method, pending.Transport,
            status, Math.Clamp((long)Stopwatch.GetElapsedTime(pending.Started).TotalMilliseconds, 0, 3_600_000),
            outcome);
        lock (Gate)
        {
            // Pruning runs on every completion, including ones that are discarded just below.
            Entries.RemoveAll(item => item.Entry.Utc < DateTime.UtcNow.AddMinutes(-15));
            if (status < 400 && pending.Operation == "artwork") return;
            // Successful player or identity GET polls are kept at most once a minute per session
            // and transport. For example, a repeat 40 seconds after a stored success is dropped,
            // while one 65 seconds after is kept.
            if (status < 400 && pending.Method == "GET" && pending.Operation is "player" or "identity")
            {
                // When nothing matches, the default tuple's Entry is null.
                var previous = Entries.LastOrDefault(item => item.Session == pending.Session &&
                    item.Entry.Operation == pending.Operation && item.Entry.Transport == pending.Transport &&
                    item.Entry.Method == "GET" && item.Entry.Status < 400).Entry;
                if (previous != null && entry.Utc - previous.Utc < TimeSpan.FromMinutes(1)) return;
            }
            Entries.Add((pending.Session, entry));
            // The 512 cap spans all sessions, so heavy traffic from one session can evict another
            // session's oldest entries.
            if (Entries.Count > 512) Entries.RemoveAt(0);
        }
        // The event is emitted after the lock is released.
        UiPerformanceTrace.Event("MOBILE_REQUEST_TRACE",
            $"trace={entry.TraceId} op={entry.Operation} method={entry.Method} transport={entry.Transport} " +
            $"status={entry.Status} ms={entry.Milliseconds} outcome={entry.Outcome}");
    }

    internal static Entry[] Read(string bearer)
    {
        var session = Session(bearer);
        lock (Gate)
            return Entries.Where(item => item.Session == session && item.Entry.Utc >= DateTime.UtcNow.AddMinutes(-15))
                .TakeLast(128).Select(item => item.Entry).ToArray();
    }

    /// <summary>
    /// Started is a raw Stopwatch timestamp, not a wall-clock time.
    /// </summary>
    internal sealed record Pending(string Session, string TraceId, string Operation, string Method,
        string Transport, long Started);
    internal sealed record Entry(DateTime Utc, string TraceId, string Operation, string Method,
        string Transport, int Status, long Milliseconds, string Outcome);
}
