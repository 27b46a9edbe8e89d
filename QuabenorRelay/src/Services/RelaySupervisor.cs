using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Quabenor.Relay;

namespace Quabenor.Services;

/// <summary>
/// Keeps one relay and one gateway child alive per Windows user. Their identities are persisted so
/// a later run can adopt them instead of starting duplicates.
/// </summary>
internal static class RelaySupervisor
{
    private static readonly string DataRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Quabenor");

    private static readonly string Folder = Path.Combine(DataRoot, "RelayTrial");
    private static readonly string StatePath = Path.Combine(Folder, "supervisor-state.json");
    private static readonly string DisabledPath = Path.Combine(Folder, "disabled");
    private static readonly string ConfigPath = Path.Combine(DataRoot, "mobile-relay.json");
    private static readonly string RegistrationPath = Path.Combine(Folder, "registration.dpapi");

    /// <summary>
    /// DPAPI entropy. Changing it makes existing registration blobs and stored keys fail to
    /// decrypt.
    /// </summary>
    private static readonly byte[] Entropy =
        "Quabenor.Mobile.Relay.Registration.v1"u8.ToArray();

    private static readonly string RelayPath =
        Environment.ProcessPath ?? throw new InvalidOperationException();

    /// <summary>
    /// Matches only temporary-tunnel origins. NonBacktracking keeps matching linear on arbitrary
    /// child output lines.
    /// </summary>
    private static readonly Regex TemporaryOrigin = new(
        @"https://[a-z0-9-]+\.trycloudflare\.com",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// A pid alone can be reused after exit, so the start time is stored with it.
    /// </summary>
    internal sealed record Child(int Id, long StartedUtcTicks);

    internal sealed record OwnedState(
        int Version,
        Child? Relay,
        Child? Gateway,
        string? Origin);

    /// <summary>
    /// Returns quietly if the path is not an existing cloudflared.exe, or if another instance for
    /// this user already holds the mutex.
    /// </summary>
    internal static async Task RunAsync(string gatewayPath)
    {
        gatewayPath = Path.GetFullPath(gatewayPath);
        if (!File.Exists(gatewayPath) ||
            Path.GetFileName(gatewayPath) != "cloudflared.exe")
        {
            return;
        }

        using Mutex mutex = new(
            true,
            @"Local\Quabenor.RelaySupervisor." + WindowsIdentity.GetCurrent().User!.Value,
            out bool owned);
        if (!owned)
        {
            return;
        }

        Directory.CreateDirectory(Folder);
        // No network access here: this probe only reads a process on localhost.
        HttpClient http = new(new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
        })
        {
            Timeout = TimeSpan.FromSeconds(3),
        };
        using (http)
        {
            OwnedState state = ReadState();
            Process? relay = Find(state.Relay, RelayPath);
            Process? gateway = Find(state.Gateway, gatewayPath);
            // retrySeconds grows 5, 10, 20, 40, 60 and stays at 60. localFailures counts only
            // probe failures. A healthy probe resets all three counters.
            int localFailures = 0, retrySeconds = 5, failures = 0;
            while (true)
            {
                // The disabled marker stops both children and forgets them, but the last Origin is
                // kept in state.
                if (File.Exists(DisabledPath))
                {
                    Stop(relay, RelayPath);
                    Stop(gateway, gatewayPath);
                    SaveState(state with { Relay = null, Gateway = null });
                    Note("Désactivé volontairement.");
                    return;
                }

                try
                {
                    if (!Alive(relay))
                    {
                        relay?.Dispose();
                        relay = null;
                        // If something still listens on 47732, a second relay is not started. The
                        // exception leads to a backoff retry.
                        if (PortInUse(RelayServer.DefaultPort))
                        {
                            throw new IOException("Port du relais occupé par un processus non géré.");
                        }
                        var (header, _) = ReadConfiguration();
                        // The child receives the header in its environment, not in
                        // its argument vector, where it would remain visible.
                        var start = StartInfo(RelayPath);
                        start.Environment["QUABENOR_RELAY_HOSTS"] = header;
                        relay = Process.Start(start) ??
                            throw new IOException("Démarrage du relais impossible.");
                        // Both redirected pipes must be read. A full, unread pipe would block the
                        // child's writes.
                        Drain(relay.StandardOutput);
                        Drain(relay.StandardError);
                        state = state with { Relay = Identity(relay) };
                        SaveState(state);
                        Note("Relais démarré.");
                        // Gives the relay time to bind before the gateway points at it and the
                        // probe runs.
                        await Task.Delay(TimeSpan.FromSeconds(3));
                    }

                    if (!Alive(gateway))
                    {
                        gateway?.Dispose();
                        gateway = null;
                        if (PortInUse(47733))
                        {
                            throw new IOException("Port de la passerelle occupé par un processus non géré.");
                        }
                        string config = Path.Combine(Folder, "quick-tunnel.yml");
                        // Rewritten on each start, so stale content in this file never reaches the
                        // gateway.
                        Atomic(config, "{}\n");
                        var start = StartInfo(gatewayPath);
                        // Only the Quick Tunnel's own, fixed ingress applies: the parent
                        // environment and configuration discovery must not alter it.
                        foreach (string key in start.Environment.Keys.Where(key =>
                            key.StartsWith("TUNNEL_", StringComparison.OrdinalIgnoreCase) ||
                            key.StartsWith("CLOUDFLARED_", StringComparison.OrdinalIgnoreCase)).ToArray())
                        {
                            start.Environment.Remove(key);
                        }
                        foreach (string argument in new[]
                        {
                            "tunnel", "--config", config, "--no-autoupdate", "--protocol", "http2",
                            "--url", $"http://127.0.0.1:{RelayServer.DefaultPort}",
                            "--metrics", "127.0.0.1:47733"
                        })
                        {
                            start.ArgumentList.Add(argument);
                        }
                        // Each reader tracks address and connection separately, so both lines must
                        // come from the same stream. TrySetResult makes later matches harmless.
                        var origin = new TaskCompletionSource<string>(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                        gateway = Process.Start(start) ??
                            throw new IOException("Démarrage de la passerelle impossible.");
                        Task observer = Drain(gateway.StandardOutput, origin);
                        Task errorObserver = Drain(gateway.StandardError, origin);
                        state = state with { Gateway = Identity(gateway) };
                        SaveState(state);
                        try
                        {
                            // A 45-second timeout throws TimeoutException. The catch below then
                            // kills this gateway, and the loop retries.
                            string value = await origin.Task.WaitAsync(TimeSpan.FromSeconds(45));
                            // The origin is validated and written to the config before state
                            // records it. A rejected origin throws before state changes.
                            WriteOrigin(value);
                            state = state with { Origin = value };
                            SaveState(state);
                            Note("Passerelle démarrée; adresse actualisée.");
                        }
                        catch
                        {
                            // Any failure kills the fresh gateway, so the next pass starts a new
                            // one rather than adopting a half-started one.
                            Stop(gateway, gatewayPath);
                            gateway = null;
                            throw;
                        }
                    }

                    using HttpResponseMessage probe = await http.GetAsync(
                        $"http://127.0.0.1:{RelayServer.DefaultPort}/healthz");
                    // Only 204 counts as healthy. Any other status is handled like an unreachable
                    // relay.
                    if (probe.StatusCode != HttpStatusCode.NoContent)
                    {
                        throw new HttpRequestException();
                    }
                    localFailures = 0;
                    retrySeconds = 5;
                    failures = 0;
                    await Task.Delay(TimeSpan.FromSeconds(15));
                }
                catch (Exception error) when (
                    error is IOException ||
                    error is HttpRequestException ||
                    error is TaskCanceledException ||
                    error is TimeoutException ||
                    error is InvalidOperationException ||
                    error is Win32Exception ||
                    error is UnauthorizedAccessException ||
                    error is JsonException ||
                    error is KeyNotFoundException ||
                    error is FormatException ||
                    error is CryptographicException ||
                    error is ArgumentException)
                {
                    // Logs the first failure and then every twelfth one (1, 12, 24, ...), so a
                    // long outage does not flood the log.
                    if (++failures == 1 || failures % 12 == 0)
                    {
                        Note("Attente ou récupération : " + error.GetType().Name);
                    }
                    if (error is HttpRequestException || error is TaskCanceledException)
                    {
                        // Five consecutive probe failures kill the relay, and the next pass
                        // restarts it. TimeoutException from the origin wait does not count here.
                        if (++localFailures >= 5)
                        {
                            Stop(relay, RelayPath);
                            relay = null;
                            localFailures = 0;
                            Note("Relais local sans réponse; récupération demandée.");
                        }
                    }
                    await Task.Delay(TimeSpan.FromSeconds(retrySeconds));
                    retrySeconds = Math.Min(60, retrySeconds * 2);
                }
            }
        }
    }

    /// <summary>
    /// Without the shell, ArgumentList and Environment apply directly, and children run inside
    /// Folder.
    /// </summary>
    private static ProcessStartInfo StartInfo(string executable) => new(executable)
    {
        UseShellExecute = false,
        CreateNoWindow = true,
        WorkingDirectory = Folder,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
    };

    /// <summary>
    /// Reads to end of stream. Without an address it only discards lines. A closed or disposed pipe
    /// ends the read quietly.
    /// </summary>
    private static async Task Drain(
        StreamReader input,
        TaskCompletionSource<string>? address = null)
    {
        try
        {
            string? origin = null;
            bool connected = false;
            while (await input.ReadLineAsync() is { } line)
            {
                Match match = TemporaryOrigin.Match(line);
                if (match.Success)
                {
                    origin = match.Value;
                }
                if (line.Contains("Registered tunnel connection", StringComparison.Ordinal))
                {
                    connected = true;
                }
                // The address is published only after both an origin and a registered connection
                // have appeared. A later origin line replaces an earlier one.
                if (connected && origin is not null)
                {
                    address?.TrySetResult(origin);
                }
            }
        }
        catch (Exception error) when (error is IOException || error is ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// A missing, corrupt, null or other-version file yields an empty version-1 state.
    /// </summary>
    private static OwnedState ReadState()
    {
        try
        {
            OwnedState? state = JsonSerializer.Deserialize<OwnedState>(File.ReadAllBytes(StatePath));
            return state is { Version: 1 } ? state : new OwnedState(1, null, null, null);
        }
        catch (Exception error) when (error is IOException || error is JsonException)
        {
            return new OwnedState(1, null, null, null);
        }
    }

    /// <summary>
    /// Adopts a process only when pid, start time and executable path all match. Inaccessible
    /// processes throw here and are treated as not found.
    /// </summary>
    private static Process? Find(Child? child, string path)
    {
        if (child is null)
        {
            return null;
        }
        Process? process = null;
        try
        {
            process = Process.GetProcessById(child.Id);
            if (!process.HasExited &&
                process.StartTime.ToUniversalTime().Ticks == child.StartedUtcTicks &&
                string.Equals(process.MainModule?.FileName, path, StringComparison.OrdinalIgnoreCase))
            {
                return process;
            }
        }
        catch (Exception error) when (
            error is ArgumentException ||
            error is InvalidOperationException ||
            error is Win32Exception)
        {
        }
        process?.Dispose();
        return null;
    }

    /// <summary>
    /// The process is re-resolved by identity and path before Kill. Kill(false) ends only that
    /// process, not its descendants.
    /// </summary>
    private static void Stop(Process? process, string path)
    {
        if (!Alive(process))
        {
            return;
        }
        try
        {
            using Process? current = Find(Identity(process!), path);
            if (current is { HasExited: false })
            {
                current.Kill(false);
            }
        }
        catch (Exception error) when (
            error is InvalidOperationException ||
            error is ArgumentException ||
            error is Win32Exception)
        {
            Note("Arrêt du processus géré non confirmé.");
        }
    }

    private static Child Identity(Process process) => new(
        process.Id,
        process.StartTime.ToUniversalTime().Ticks);

    /// <summary>
    /// HasExited throws when no process is associated, which counts as not alive.
    /// </summary>
    private static bool Alive(Process? process)
    {
        try
        {
            return process is not null && !process.HasExited;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// A listener on the port on any local address counts as in use.
    /// </summary>
    private static bool PortInUse(int port) => IPGlobalProperties
        .GetIPGlobalProperties()
        .GetActiveTcpListeners()
        .Any(endpoint => endpoint.Port == port);

    /// <summary>
    /// Only a missing config falls back to the registration file. A config without "key" throws
    /// KeyNotFoundException to the run loop.
    /// </summary>
    private static (string Header, string Encoded) ReadConfiguration()
    {
        string encoded;
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(ConfigPath));
            encoded = document.RootElement.GetProperty("key").GetString() ?? "";
        }
        catch (FileNotFoundException)
        {
            encoded = Convert.ToBase64String(ReadOrCreateRegistration());
        }
        byte[]? registration = null;
        try
        {
            registration = ProtectedData.Unprotect(
                Convert.FromBase64String(encoded),
                Entropy,
                DataProtectionScope.CurrentUser);
            // The child receives only a lowercase hex SHA-256 of the 32 bytes (64 characters),
            // never the key itself.
            if (registration.Length != 32)
            {
                throw new IOException("Inscription du relais invalide.");
            }
            string Header = Convert.ToHexStringLower(SHA256.HashData(registration));
            return (Header, encoded);
        }
        finally
        {
            // The plaintext is wiped even when the length check throws.
            if (registration is not null)
            {
                CryptographicOperations.ZeroMemory(registration);
            }
        }
    }

    private static byte[] ReadOrCreateRegistration()
    {
        try
        {
            return File.ReadAllBytes(RegistrationPath);
        }
        catch (FileNotFoundException)
        {
            // 32 random bytes, stored on disk only in DPAPI CurrentUser form.
            byte[] registration = RandomNumberGenerator.GetBytes(32);
            string temporary = RegistrationPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                byte[] encoded = ProtectedData.Protect(
                    registration,
                    Entropy,
                    DataProtectionScope.CurrentUser);
                File.WriteAllBytes(temporary, encoded);
                // Move without overwrite means a concurrently created file wins, and both callers
                // then use the same key.
                try { File.Move(temporary, RegistrationPath); }
                catch (IOException) when (File.Exists(RegistrationPath))
                {
                    return File.ReadAllBytes(RegistrationPath);
                }
                return encoded;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(registration);
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }
    }

    private static void WriteOrigin(string origin)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme != "https" ||
            TemporaryOrigin.Match(origin).Value != origin ||
            !uri.IsDefaultPort ||
            uri.UserInfo.Length != 0 ||
            uri.Query.Length != 0 ||
            uri.Fragment.Length != 0 ||
            uri.AbsolutePath != "/")
        {
            throw new IOException("Origine inattendue.");
        }
        var (_, encoded) = ReadConfiguration();
        // Keeps the current encoded key and replaces only the origin.
        Atomic(ConfigPath, JsonSerializer.Serialize(new { origin, key = encoded }));
    }

    private static void SaveState(OwnedState state) =>
        Atomic(StatePath, JsonSerializer.Serialize(state));

    /// <summary>
    /// Writes to a unique temporary file and then moves it over the target, so readers see the old
    /// or the new content, never a partial write.
    /// </summary>
    private static void Atomic(string path, string content)
    {
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, content);
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    private static void Note(string message)
    {
        string path = Path.Combine(Folder, "supervisor.log");
        try
        {
            // Past about 256 KB the log moves to .previous, replacing the older copy. Logging
            // errors are ignored so they never stop the loop.
            if (File.Exists(path) && new FileInfo(path).Length > 256_000)
            {
                File.Move(path, path + ".previous", true);
            }
            File.AppendAllText(path, DateTime.UtcNow.ToString("O") + " " + message + Environment.NewLine);
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
        {
        }
    }
}
