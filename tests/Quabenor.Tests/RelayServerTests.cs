using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// Starts the relay the app's build places in Runtime/QuabenorRelay, in relay mode on a free
/// loopback port, and drives it as the app (host) and a phone do.
/// </summary>
public sealed class RelayProcess : IAsyncLifetime
{
    internal readonly byte[] Registration = RandomNumberGenerator.GetBytes(32);
    internal string HostId => Convert.ToHexStringLower(SHA256.HashData(Registration));
    internal HttpClient Http { get; } = new() { Timeout = TimeSpan.FromSeconds(30) };
    private Process? _process;

    public async Task InitializeAsync()
    {
        // The tests run from tests/Quabenor.Tests/bin/<configuration>/<framework>/; the app's output
        // with the same configuration and framework holds the relay.
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var relay = Path.Combine(root, "Quabenor", "bin", output.Parent!.Name, output.Name,
            "Runtime", "QuabenorRelay", "QuabenorRelay.dll");
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { relay },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["QUABENOR_RELAY_HOSTS"] = HostId;
        start.Environment["QUABENOR_RELAY_PORT"] = port.ToString();
        _process = Process.Start(start)!;
        Http.BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromSeconds(30); await Task.Delay(100))
        {
            try
            {
                using var health = await Http.GetAsync("healthz");
                if (health.StatusCode == HttpStatusCode.NoContent) return;
            }
            catch (HttpRequestException)
            {
            }
        }
        throw new TimeoutException(await _process.StandardError.ReadToEndAsync());
    }

    public Task DisposeAsync()
    {
        _process?.Kill();
        _process?.Dispose();
        Http.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>A host request as QuabenorMobileRelay.GatewayRequest builds it.</summary>
    internal HttpRequestMessage AsHost(string path, byte[]? body = null, byte[]? registration = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path);
        request.Headers.Add("X-Quabenor-Host", HostId);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Convert.ToHexStringLower(registration ?? Registration));
        request.Content = new ByteArrayContent(body ?? []);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return request;
    }
}

public sealed class RelayServerTests(RelayProcess relay) : IClassFixture<RelayProcess>
{
    [Fact]
    public async Task Health_answers_204()
    {
        using var response = await relay.Http.GetAsync("healthz");
        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
    }

    [Fact]
    public async Task A_published_invitation_is_fetched_by_its_lookup_only()
    {
        var lookup = RandomNumberGenerator.GetBytes(32);
        var capsule = RandomNumberGenerator.GetBytes(300);
        using (var publish = await relay.Http.SendAsync(relay.AsHost("v1/invite/publish", [.. lookup, .. capsule])))
            Assert.Equal(HttpStatusCode.NoContent, publish.StatusCode);

        using var fetch = await relay.Http.PostAsync("v1/invite/fetch", new ByteArrayContent(lookup));
        Assert.Equal(HttpStatusCode.OK, fetch.StatusCode);
        Assert.Equal("application/octet-stream", fetch.Content.Headers.ContentType?.MediaType);
        Assert.Equal(capsule.Length, fetch.Content.Headers.ContentLength);
        Assert.Equal(capsule, await fetch.Content.ReadAsByteArrayAsync());

        using var other = await relay.Http.PostAsync("v1/invite/fetch", new ByteArrayContent(RandomNumberGenerator.GetBytes(32)));
        Assert.Equal(HttpStatusCode.NotFound, other.StatusCode);
    }

    [Fact]
    public async Task A_phone_envelope_reaches_the_host_and_its_reply_reaches_the_phone()
    {
        var envelope = RandomNumberGenerator.GetBytes(300);
        var phoneRequest = new HttpRequestMessage(HttpMethod.Post, "v1/request") { Content = new ByteArrayContent(envelope) };
        phoneRequest.Headers.Add("X-Quabenor-Host", relay.HostId);
        var phone = relay.Http.SendAsync(phoneRequest);

        using var next = await relay.Http.SendAsync(relay.AsHost("v1/next"));
        Assert.Equal(HttpStatusCode.OK, next.StatusCode);
        var job = Assert.Single(next.Headers.GetValues("X-Quabenor-Job"));
        Assert.True(Guid.TryParseExact(job, "N", out _));
        Assert.Equal(envelope, await next.Content.ReadAsByteArrayAsync());

        var sealedReply = RandomNumberGenerator.GetBytes(40);
        var reply = relay.AsHost("v1/reply", sealedReply);
        reply.Headers.Add("X-Quabenor-Job", job);
        using (var answered = await relay.Http.SendAsync(reply))
            Assert.Equal(HttpStatusCode.NoContent, answered.StatusCode);

        using var received = await phone;
        Assert.Equal(HttpStatusCode.OK, received.StatusCode);
        Assert.Equal(sealedReply, await received.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task A_wrong_host_key_is_refused()
    {
        using var next = await relay.Http.SendAsync(relay.AsHost("v1/next", registration: RandomNumberGenerator.GetBytes(32)));
        Assert.Equal(HttpStatusCode.Unauthorized, next.StatusCode);
    }

    [Fact]
    public async Task A_reply_to_an_unknown_job_is_answered_404()
    {
        var reply = relay.AsHost("v1/reply", [1, 2, 3]);
        reply.Headers.Add("X-Quabenor-Job", Guid.NewGuid().ToString("N"));
        using var response = await relay.Http.SendAsync(reply);
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }
}

/// <summary>The settings panel's relay status, read through the app's own code.</summary>
[Collection("StorageRoot")]
public sealed class RelayStatusTests
{
    [Fact]
    public void The_disabled_marker_reports_the_relay_inactive_without_an_address()
    {
        var folder = Directory.CreateDirectory(Path.Combine(FusePlayer.Services.StorageRootService.AppDataRoot, "RelayTrial"));
        File.WriteAllText(Path.Combine(folder.FullName, "disabled"), "");
        try
        {
            var status = FusePlayer.Services.QuabenorMobileServer.CheckRelay();
            Assert.Equal(FusePlayer.Services.QuabenorRelayPhase.Inactive, status.Phase);
            Assert.Null(status.Address);
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }
}
