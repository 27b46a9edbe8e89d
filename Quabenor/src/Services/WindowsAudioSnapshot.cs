namespace FusePlayer.Services;

/// <summary>
/// Windows' render endpoints at one moment. DefaultId is the default endpoint's id, Driver the
/// audio driver name when known, and Error the reason enumeration failed (then Endpoints is
/// empty).
/// </summary>
internal sealed record WindowsAudioSnapshot(string? Driver, IReadOnlyList<WindowsAudioEndpoint> Endpoints, string? DefaultId, string? Error)
{
    /// <summary>
    /// The endpoint behind an mpv audio device name: "auto" is the default endpoint and
    /// "wasapi/{id}" the endpoint with that id; any other name matches none.
    /// </summary>
    public WindowsAudioEndpoint? Selected(string device)
    {
        var id = device == "auto" ? DefaultId
            : device.StartsWith("wasapi/", StringComparison.OrdinalIgnoreCase) ? device["wasapi/".Length..]
            : null;
        return id is null ? null : Endpoints.FirstOrDefault(endpoint => string.Equals(endpoint.Id, id, StringComparison.OrdinalIgnoreCase));
    }
}
