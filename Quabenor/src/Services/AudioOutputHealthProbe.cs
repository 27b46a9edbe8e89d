namespace FusePlayer.Services;

/// <summary>
/// Takes a Windows endpoint snapshot, sessions included, on a pool thread so the caller never
/// blocks on the audio service.
/// </summary>
internal sealed class AudioOutputHealthProbe(AudioEndpointMonitor monitor)
{
    public Task<WindowsAudioSnapshot> GetSnapshotAsync() => Task.Run(() => monitor.Capture(true));
}
