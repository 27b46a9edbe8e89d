using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Quabenor.Relay;

/// <summary>
/// The relay child. It listens on loopback only; cloudflared forwards the public origin to it, so
/// every request arrives from 127.0.0.1 and authentication comes from headers alone. The relay only
/// stores and forwards opaque bytes: envelopes, replies and capsules are never opened.
/// </summary>
/// <remarks>
/// Host routes (the app's QuabenorMobileRelay), each a POST with X-Quabenor-Host and a Bearer:
/// <list type="bullet">
/// <item>/v1/invite/publish: lookup (32 bytes) ‖ capsule, kept until it expires → 204.</item>
/// <item>/v1/next: 204 when no job arrives within the poll hold; else 200, X-Quabenor-Job and the
/// envelope of the oldest job.</item>
/// <item>/v1/reply: X-Quabenor-Job and the sealed reply (empty is a refusal) → 204; 404 for an
/// unknown or expired job.</item>
/// </list>
/// Phone routes (not named by any code here, so chosen plain):
/// <list type="bullet">
/// <item>POST /v1/request with X-Quabenor-Host (the descriptor's host) and the envelope as body →
/// 200 application/octet-stream with the host's reply; 404 for an unknown host, 503 when its queue
/// is full, 504 when no reply came in time.</item>
/// <item>POST /v1/invite/fetch with the 32-byte lookup as body → 200 application/octet-stream with
/// the capsule and its exact Content-Length (the shape DirectoryHasAsync expects); 404 when no live
/// invitation has that lookup.</item>
/// </list>
/// </remarks>
internal static class RelayServer
{
    internal const int DefaultPort = 47732;

    /// <summary>The host reads at most 8192 envelope bytes from /v1/next.</summary>
    private const int EnvelopeLimit = 8192;

    /// <summary>Lookups are 32-byte keys, as QuabenorRemotePairingCode.Derive makes them.</summary>
    private const int LookupLength = 32;

    private const int InvitationLimit = 8192;

    /// <summary>
    /// The largest sealed reply: 12-byte nonce, 2-byte status, the 1,500,000-byte artwork cap (above
    /// the 1 MiB video block cap) and a 16-byte tag.
    /// </summary>
    private const int ReplyLimit = 12 + 2 + 1_500_000 + 16;

    /// <summary>Jobs not yet taken by the host, per host; more are refused with 503.</summary>
    private const int QueueLimit = 64;

    /// <summary>Held below the host's 12-second HttpClient timeout.</summary>
    private static readonly TimeSpan PollHold = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The host accepts an envelope up to 12 seconds after its timestamp and then has an 8-second
    /// budget to answer, so a phone waits at most 20 seconds.
    /// </summary>
    private static readonly TimeSpan JobLifetime = TimeSpan.FromSeconds(20);

    /// <summary>A pairing expires five minutes after it is shown (LocalAccounts.PairingLifetime).</summary>
    private static readonly TimeSpan InvitationLifetime = TimeSpan.FromMinutes(5);

    private sealed class Host(string id)
    {
        internal byte[] Id { get; } = Encoding.ASCII.GetBytes(id);

        internal Channel<RelayJob> Queue { get; } = Channel.CreateBounded<RelayJob>(QueueLimit);

        /// <summary>Jobs whose phone still waits, by id, until replied to or expired.</summary>
        internal ConcurrentDictionary<string, RelayJob> Jobs { get; } = new(StringComparer.Ordinal);

        /// <summary>One invitation per host: a new publish replaces the earlier one.</summary>
        internal RelayInvitation? Invitation;
    }

    /// <summary>
    /// QUABENOR_RELAY_HOSTS holds one or more host ids (lowercase hex SHA-256 of a registration,
    /// 64 characters), separated by commas, semicolons or white space. QUABENOR_RELAY_PORT moves the
    /// listener off 47732, for tests.
    /// </summary>
    internal static async Task<int> RunAsync(string hostList)
    {
        var hosts = new Dictionary<string, Host>(StringComparer.Ordinal);
        foreach (string id in hostList.Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (id.Length != 64 || !id.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f')))
            {
                Console.Error.WriteLine("QUABENOR_RELAY_HOSTS invalide.");
                return 2;
            }
            hosts.TryAdd(id, new Host(id));
        }
        int port = DefaultPort;
        if (Environment.GetEnvironmentVariable("QUABENOR_RELAY_PORT") is { Length: > 0 } setting &&
            (!int.TryParse(setting, out port) || port is < 1 or > 65535))
        {
            Console.Error.WriteLine("QUABENOR_RELAY_PORT invalide.");
            return 2;
        }

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            Args = [],
            EnvironmentName = Environments.Production
        });
        builder.Configuration.Sources.Clear();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options =>
        {
            options.AddServerHeader = false;
            options.Limits.MaxRequestBodySize = ReplyLimit;
            options.Listen(IPAddress.Loopback, port);
        });
        await using var app = builder.Build();

        app.MapGet("/healthz", () => Results.NoContent());

        app.MapPost("/v1/invite/publish", async (HttpContext context) =>
        {
            if (Authenticate(context, hosts) is not { } host) return Results.Unauthorized();
            if (await ReadBody(context, InvitationLimit) is not { Length: > LookupLength } body)
                return Results.BadRequest();
            // Expires counts Environment.TickCount64 milliseconds, so wall clock changes do not move it.
            host.Invitation = new RelayInvitation(
                body[..LookupLength],
                body[LookupLength..],
                Environment.TickCount64 + (long)InvitationLifetime.TotalMilliseconds);
            return Results.NoContent();
        });

        app.MapPost("/v1/next", async (HttpContext context) =>
        {
            if (Authenticate(context, hosts) is not { } host) return Results.Unauthorized();
            using var hold = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
            hold.CancelAfter(PollHold);
            try
            {
                while (true)
                {
                    RelayJob job = await host.Queue.Reader.ReadAsync(hold.Token);
                    // A job whose phone stopped waiting is already completed; it is skipped.
                    if (job.Reply.Task.IsCompleted) continue;
                    context.Response.Headers["X-Quabenor-Job"] = job.Id;
                    return Results.Bytes(job.Envelope, "application/octet-stream");
                }
            }
            catch (OperationCanceledException)
            {
                return Results.NoContent();
            }
        });

        app.MapPost("/v1/reply", async (HttpContext context) =>
        {
            if (Authenticate(context, hosts) is not { } host) return Results.Unauthorized();
            if (await ReadBody(context, ReplyLimit) is not { } body)
                return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            string id = context.Request.Headers["X-Quabenor-Job"].ToString();
            return host.Jobs.TryRemove(id, out var job) && job.Reply.TrySetResult(body)
                ? Results.NoContent()
                : Results.NotFound();
        });

        app.MapPost("/v1/request", async (HttpContext context) =>
        {
            if (!hosts.TryGetValue(context.Request.Headers["X-Quabenor-Host"].ToString(), out var host))
                return Results.NotFound();
            if (await ReadBody(context, EnvelopeLimit) is not { Length: > 0 } envelope)
                return Results.BadRequest();
            var job = new RelayJob(envelope);
            host.Jobs[job.Id] = job;
            try
            {
                if (!host.Queue.Writer.TryWrite(job))
                    return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                byte[] reply = await job.Reply.Task.WaitAsync(JobLifetime, context.RequestAborted);
                return Results.Bytes(reply, "application/octet-stream");
            }
            catch (TimeoutException)
            {
                return Results.StatusCode(StatusCodes.Status504GatewayTimeout);
            }
            finally
            {
                // Expired or answered, the job leaves: a later reply gets 404 and a later poll
                // skips it.
                host.Jobs.TryRemove(job.Id, out _);
                job.Reply.TrySetCanceled();
            }
        });

        app.MapPost("/v1/invite/fetch", async (HttpContext context) =>
        {
            if (await ReadBody(context, LookupLength) is not { Length: LookupLength } lookup)
                return Results.BadRequest();
            long now = Environment.TickCount64;
            foreach (var host in hosts.Values)
            {
                if (host.Invitation is not { } invitation) continue;
                if (invitation.Expires <= now)
                {
                    Interlocked.CompareExchange(ref host.Invitation, null, invitation);
                    continue;
                }
                if (CryptographicOperations.FixedTimeEquals(invitation.Lookup, lookup))
                    return Results.Bytes(invitation.Capsule, "application/octet-stream");
            }
            return Results.NotFound();
        });

        await app.StartAsync();
        Console.WriteLine($"Relais à l'écoute sur 127.0.0.1:{port}.");
        await app.WaitForShutdownAsync();
        return 0;
    }

    /// <summary>
    /// The host id must be listed and the bearer must be the 32-byte registration (64 hex
    /// characters) whose lowercase hex SHA-256 is that id. The relay holds only the hash.
    /// </summary>
    private static Host? Authenticate(HttpContext context, Dictionary<string, Host> hosts)
    {
        var request = context.Request;
        if (!hosts.TryGetValue(request.Headers["X-Quabenor-Host"].ToString(), out var host)) return null;
        string authorization = request.Headers.Authorization.ToString();
        if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        string bearer = authorization["Bearer ".Length..];
        if (bearer.Length != 64) return null;
        byte[] registration;
        try
        {
            registration = Convert.FromHexString(bearer);
        }
        catch (FormatException)
        {
            return null;
        }
        try
        {
            byte[] hash = Encoding.ASCII.GetBytes(Convert.ToHexStringLower(SHA256.HashData(registration)));
            return CryptographicOperations.FixedTimeEquals(hash, host.Id) ? host : null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(registration);
        }
    }

    /// <summary>Null when the body is longer than the limit.</summary>
    private static async Task<byte[]?> ReadBody(HttpContext context, int limit)
    {
        if (context.Request.ContentLength > limit) return null;
        using var target = new MemoryStream();
        byte[] buffer = new byte[16384];
        int read;
        while ((read = await context.Request.Body.ReadAsync(buffer, context.RequestAborted)) > 0)
        {
            if (target.Length + read > limit) return null;
            target.Write(buffer, 0, read);
        }
        return target.ToArray();
    }
}
