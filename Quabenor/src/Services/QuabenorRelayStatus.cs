/*
 * Works out the relay's phase by combining a disabled marker file, the supervisor's state file,
 * checks of the recorded relay and gateway processes, two loopback HTTP probes, a per-user
 * supervisor mutex and the Task Scheduler. ReadAsync reads the scheduled task and the supervisor
 * state, then matches the recorded process IDs to running executables. It reports Active with a
 * public address only when both processes run, both probes succeed and the state file is unchanged
 * across the probes. Any partial sign of life gives Connecting; otherwise the result is Off or
 * StateUnavailable, depending on whether the scheduler could be read.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace FusePlayer.Services;

/// <summary>Private relay health and, when active, its public address.</summary>
internal sealed partial record QuabenorRelayStatus(QuabenorRelayPhase Phase, string? Executable, string? Address)
{
    /// <summary>
    /// Folder holding the disabled marker and supervisor-state.json, both read below.
    /// </summary>
    private static readonly string RelayData = Path.Combine(StorageRootService.AppDataRoot, "RelayTrial");
    private static readonly Uri LocalHealth = new("http://127.0.0.1:47732/healthz");
    private static readonly Uri TunnelReady = new("http://127.0.0.1:47733/ready");
    /// <summary>
    /// Proxy, redirects and cookies are off, so a probe goes straight to the loopback endpoint and
    /// a redirect response counts as a status mismatch. A 2-second timeout surfaces as an
    /// OperationCanceledException, which ProbeAsync maps to false.
    /// </summary>
    private static readonly HttpClient Probe = new(new SocketsHttpHandler
    {
        UseProxy = false,
        AllowAutoRedirect = false,
        UseCookies = false
    })
    {
        Timeout = TimeSpan.FromSeconds(2)
    };

    /// <summary>
    /// False when no executable was found; otherwise true when its path differs, ignoring case,
    /// from the relay under this application's Runtime\QuabenorRelay folder.
    /// </summary>
    internal bool FromAnotherInstallation => Executable is not null && !string.Equals(
        Executable,
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "Runtime", "QuabenorRelay", "QuabenorRelay.exe")),
        StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Cancellation is checked here and passed only to the two probes; the file, process and COM
    /// reads do not observe it.
    /// </summary>
    internal static async Task<QuabenorRelayStatus> ReadAsync(CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var scheduled = ReadScheduledRelay();
        // The disabled marker always wins, even while relay processes are
        // still running, so no public address is exposed.
        var state = ReadSupervisorState();
        var relay = ResolveRunningChild(state?.Relay, "QuabenorRelay.exe");
        var gateway = ResolveRunningChild(state?.Gateway, "cloudflared.exe");
        // Prefers the running relay's path and falls back to the scheduled task's, so even Off or
        // Inactive results can carry a location.
        var location = relay ?? scheduled.Executable;
        var disabledMarker = Path.Combine(RelayData, "disabled");
        if (File.Exists(disabledMarker)) return new(QuabenorRelayPhase.Inactive, location, null);
        if (relay is not null && gateway is not null)
        {
            // Both probes start before either is awaited, so they run concurrently and the wait is
            // bounded by one 2-second timeout rather than two.
            var local = ProbeAsync(LocalHealth, HttpStatusCode.NoContent, cancellation);
            var tunnel = ProbeAsync(TunnelReady, HttpStatusCode.OK, cancellation);
            // Results keep the WhenAll order: [0] is local health (expects 204), [1] is tunnel
            // readiness (expects 200).
            var probes = await Task.WhenAll(local, tunnel).ConfigureAwait(false);
            // Disconnect can race a successful probe, so check the marker again.
            if (File.Exists(disabledMarker)) return new(QuabenorRelayPhase.Inactive, location, null);
            // Record equality compares Child by PID and start ticks, so a restart between the two
            // reads changes the ticks and the result falls through to Connecting.
            var afterProbe = ReadSupervisorState();
            // Require the same relay, gateway and origin before and after both probes.
            if (probes[0] && probes[1] && afterProbe is not null && state is not null &&
                afterProbe.Relay == state.Relay && afterProbe.Gateway == state.Gateway &&
                afterProbe.Origin == state.Origin)
                return new(QuabenorRelayPhase.Active, location, ReadPublicAddress(afterProbe.Origin, afterProbe.Gateway));
        }
        // Covers one child running, both running but a probe failing or the state changing, the
        // task being queued or running, or only the supervisor mutex existing.
        if (relay is not null || gateway is not null || scheduled.Starting || IsSupervisorPresent()) return new(QuabenorRelayPhase.Connecting, location, null);
        // Off when the scheduler was readable, even if no relay task exists; StateUnavailable when
        // it could not be read.
        return new(scheduled.Known ? QuabenorRelayPhase.Off : QuabenorRelayPhase.StateUnavailable, location, null);
    }

    /// <summary>Advertise only an HTTPS quick-tunnel origin that was written
    /// after the gateway process started.</summary>
    private static string? ReadPublicAddress(string origin, Child? gateway)
    {
        // The host must be exactly one label of lowercase letters, digits or hyphens before the
        // quick-tunnel domain; a nested subdomain, an explicit port, user info, a path other than
        // "/", a query or a fragment all give null.
        if (gateway is null || !Uri.TryCreate(origin, UriKind.Absolute, out var parsed) ||
            parsed.Scheme != Uri.UriSchemeHttps || !parsed.IsDefaultPort ||
            parsed.UserInfo.Length != 0 || parsed.AbsolutePath != "/" ||
            parsed.Query.Length != 0 || parsed.Fragment.Length != 0 ||
            !Regex.IsMatch(parsed.IdnHost,
                @"\A[a-z0-9-]{1,63}\.trycloudflare\.com\z", RegexOptions.CultureInvariant))
            return null;
        try
        {
            // A missing file yields the API's earliest default time rather than an exception, so
            // it also returns null here, as does an origin written before this gateway started.
            if (File.GetLastWriteTimeUtc(Path.Combine(StorageRootService.AppDataRoot, "mobile-relay.json")).Ticks < gateway.StartedUtcTicks) return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        // Returns scheme and host with no trailing slash.
        return parsed.GetLeftPart(UriPartial.Authority);
    }

    private static async Task<bool> ProbeAsync(Uri endpoint, HttpStatusCode expected, CancellationToken cancellation)
    {
        try
        {
            // Only the status code is needed, so the body is never read.
            using var response = await Probe.GetAsync(endpoint, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
            return response.StatusCode == expected;
        }
        catch (HttpRequestException) { return false; }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { return false; }
    }

    /// <summary>
    /// PID plus process start time in UTC ticks; the pair rejects a reused PID.
    /// </summary>
    private sealed record Child(int Id, long StartedUtcTicks);

    /// <summary>
    /// ReadSupervisorState accepts only Version 1; Origin is the candidate public address.
    /// </summary>
    private sealed record SupervisorState(int Version, Child? Relay, Child? Gateway, string Origin);

    /// <summary>Match a recorded process by PID, creation time, and executable.</summary>
    private static string? ResolveRunningChild(Child? child, string filename)
    {
        // A non-positive ID or start time is treated as no recorded process.
        if (child is null || child.Id <= 0 || child.StartedUtcTicks <= 0) return null;
        try
        {
            using var process = Process.GetProcessById(child.Id);
            // Start times must match to the tick after conversion to UTC.
            if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != child.StartedUtcTicks) return null;
            // Returns the full module path only when its file name matches; access failures here
            // are caught below and give null.
            var path = process.MainModule?.FileName;
            return string.Equals(Path.GetFileName(path), filename, StringComparison.OrdinalIgnoreCase) ? path : null;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Require a same-user supervisor mutex.</summary>
    private static bool IsSupervisorPresent()
    {
        try
        {
            // The mutex name carries the current user's SID, so only a supervisor of the same user
            // in the session-local namespace counts.
            using var identity = WindowsIdentity.GetCurrent();
            if (identity.User is not { } sid) return false;
            // Only existence matters: the handle is closed at once and the mutex is never
            // acquired.
            if (!Mutex.TryOpenExisting(@"Local\Quabenor.RelaySupervisor." + sid.Value, out var mutex)) return false;
            mutex.Dispose();
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or
            System.ComponentModel.Win32Exception or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// The supervisor's supervisor-state.json; null when it is missing, unreadable or of another
    /// version, as the supervisor itself treats it.
    /// </summary>
    private static SupervisorState? ReadSupervisorState()
    {
        try
        {
            var state = JsonSerializer.Deserialize<SupervisorState>(File.ReadAllBytes(Path.Combine(RelayData, "supervisor-state.json")));
            // A file containing JSON null, or any other version, also gives null.
            return state is { Version: 1 } ? state : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the scheduled task that starts the supervisor, through the Task Scheduler's COM
    /// interface. The launcher that registers it is not part of this code, so no task name is
    /// assumed: the task is the one in the root folder whose exec action runs QuabenorRelay.exe.
    /// Starting means that task is queued or running. Known is false when the scheduler cannot be
    /// read.
    /// </summary>
    private static ScheduledRelay ReadScheduledRelay()
    {
        // COM objects are kept in locals so the finally block releases each one, even on an early
        // return or an exception.
        object? service = null, folder = null, tasks = null;
        try
        {
            // Without the ProgID, the scheduler state is unknown.
            if (Type.GetTypeFromProgID("Schedule.Service") is not { } type) return new(null, false, false);
            service = Activator.CreateInstance(type);
            dynamic scheduler = service!;
            scheduler.Connect();
            folder = scheduler.GetFolder("\\");
            // 1 = TASK_ENUM_HIDDEN, so a hidden task is found too.
            tasks = ((dynamic)folder).GetTasks(1);
            dynamic list = tasks!;
            int count = list.Count;
            // Task Scheduler collections are indexed from 1.
            for (int i = 1; i <= count; i++)
            {
                object? task = null, definition = null, actions = null;
                try
                {
                    task = list[i];
                    definition = ((dynamic)task!).Definition;
                    actions = ((dynamic)definition!).Actions;
                    dynamic actionList = actions!;
                    int actionCount = actionList.Count;
                    for (int j = 1; j <= actionCount; j++)
                    {
                        object? action = actionList[j];
                        try
                        {
                            dynamic exec = action!;
                            // 0 = TASK_ACTION_EXEC.
                            if ((int)exec.Type != 0) continue;
                            // Whitespace and surrounding quotes are trimmed and environment
                            // variables are expanded before the file name is compared.
                            string program = Environment.ExpandEnvironmentVariables(((string?)exec.Path ?? "").Trim().Trim('"'));
                            if (!string.Equals(Path.GetFileName(program), "QuabenorRelay.exe", StringComparison.OrdinalIgnoreCase)) continue;
                            // 2 = TASK_STATE_QUEUED, 4 = TASK_STATE_RUNNING.
                            int state = ((dynamic)task).State;
                            // The first matching exec action wins; returning here still runs both
                            // finally blocks, releasing the action, task, definition and actions
                            // objects.
                            return new(Path.GetFullPath(program), state is 2 or 4, true);
                        }
                        finally { Release(action); }
                    }
                }
                finally
                {
                    Release(actions);
                    Release(definition);
                    Release(task);
                }
            }
            // Scheduler readable but no relay task found: Known is true and Executable is null.
            return new(null, false, true);
        }
        catch (Exception e) when (e is COMException or UnauthorizedAccessException or PlatformNotSupportedException or
            InvalidCastException or ArgumentException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // Any listed failure marks the scheduler as unreadable, which can lead ReadAsync to
            // StateUnavailable.
            return new(null, false, false);
        }
        finally
        {
            Release(tasks);
            Release(folder);
            Release(service);
        }
    }

    private readonly record struct ScheduledRelay(string? Executable, bool Starting, bool Known);
    private static void Release(object? value) {
        // Only runtime COM wrappers are released; other objects are left alone.
        if (value is not null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
    }
}
