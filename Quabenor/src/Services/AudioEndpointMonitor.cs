using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace FusePlayer.Services;

/// <summary>
/// Watches Windows' render endpoints (added, removed, state and default changes) and takes
/// snapshots of them. Changed carries a short reason that only labels the trace event.
/// </summary>
internal sealed class AudioEndpointMonitor : IMMNotificationClient, IDisposable
{
    private readonly object _gate = new();
    private MMDeviceEnumerator? _enumerator;
    private string _device = "auto";
    private bool _disposed;

    public event Action<string>? Changed;

    /// <summary>
    /// Registers for endpoint notifications off the calling thread. device is the mpv audio
    /// device in use: property changes are reported only for that endpoint.
    /// </summary>
    public Task Start(string? device)
    {
        _device = string.IsNullOrWhiteSpace(device) ? "auto" : device;
        return Task.Run(() =>
        {
            lock (_gate)
            {
                if (_disposed || _enumerator is not null) return;
                try
                {
                    var enumerator = new MMDeviceEnumerator();
                    enumerator.RegisterEndpointNotificationCallback(this);
                    _enumerator = enumerator;
                }
                catch (Exception exception)
                {
                    UiPerformanceTrace.Event("AUDIO_ENDPOINT_MONITOR_FAILED", $"{exception.GetType().Name}: {exception.Message}");
                }
            }
        });
    }

    /// <summary>
    /// Enumerates the render endpoints. With includeSessions, each active endpoint also counts
    /// this process's live audio sessions (all not expired, and those currently playing). A failure is returned in
    /// Error with no endpoints.
    /// </summary>
    public WindowsAudioSnapshot Capture(bool includeSessions)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            string? defaultId = null;
            if (enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
            {
                using var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                defaultId = defaultDevice.ID;
            }
            var process = (uint)Environment.ProcessId;
            var endpoints = new List<WindowsAudioEndpoint>();
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.All))
            {
                using var release = device;
                var state = (uint)device.State;
                int sessions = 0, active = 0;
                var checkedSessions = false;
                var error = string.Empty;
                // Sessions exist only on active endpoints.
                if (includeSessions && device.State == DeviceState.Active)
                {
                    try
                    {
                        var manager = device.AudioSessionManager;
                        manager.RefreshSessions();
                        var list = manager.Sessions;
                        for (var index = 0; index < list.Count; index++)
                        {
                            var session = list[index];
                            using var releaseSession = session;
                            // Expired sessions are gone; the others are live for this process.
                            if (session.GetProcessID != process || session.State == AudioSessionState.AudioSessionStateExpired) continue;
                            sessions++;
                            if (session.State == AudioSessionState.AudioSessionStateActive) active++;
                        }
                        checkedSessions = true;
                    }
                    catch (Exception exception)
                    {
                        error = $"{exception.GetType().Name}: {exception.Message}";
                    }
                }
                endpoints.Add(new WindowsAudioEndpoint(device.ID, state, sessions, active, checkedSessions, error));
            }
            return new WindowsAudioSnapshot("wasapi", endpoints, defaultId, null);
        }
        catch (Exception exception)
        {
            return new WindowsAudioSnapshot(null, Array.Empty<WindowsAudioEndpoint>(), null,
                $"HRESULT=0x{exception.HResult:X8} {exception.GetType().Name}: {exception.Message}");
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            if (_enumerator is null) return;
            try { _enumerator.UnregisterEndpointNotificationCallback(this); }
            catch (Exception exception) { Debug.WriteLine(exception); }
            _enumerator.Dispose();
            _enumerator = null;
        }
    }

    private void Raise(string reason)
    {
        if (!Volatile.Read(ref _disposed)) Changed?.Invoke(reason);
    }

    void IMMNotificationClient.OnDeviceStateChanged(string deviceId, DeviceState newState) => Raise($"state:{newState}");
    void IMMNotificationClient.OnDeviceAdded(string pwstrDeviceId) => Raise("added");
    void IMMNotificationClient.OnDeviceRemoved(string deviceId) => Raise("removed");
    void IMMNotificationClient.OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
    {
        // Only the multimedia render default matters to playback.
        if (flow == DataFlow.Render && role == Role.Multimedia) Raise("default");
    }
    void IMMNotificationClient.OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
    {
        var device = _device;
        if (device.StartsWith("wasapi/", StringComparison.OrdinalIgnoreCase)
            && string.Equals(device["wasapi/".Length..], pwstrDeviceId, StringComparison.OrdinalIgnoreCase))
            Raise("property");
    }
}
