namespace FusePlayer.Models;

/// <summary>The audio device adaptive audio selects while the video plays on one display.</summary>
public sealed class AdaptiveAudioDisplayMappingData
{
    public string DisplayId { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    /// <summary>mpv device name, or "auto".</summary>
    public string AudioDevice { get; set; } = "auto";
}
