using System.Text.Json;

namespace FusePlayer.Playback;

/// <summary>
/// Immutable snapshot whose instances compare equal when all fields match.
/// </summary>
public sealed record AudioOutputHealth(
    string Driver,
    string Device,
    string IntendedTrack,
    int SelectedTrack,
    int SampleRate,
    string Channels,
    bool Ready,
    string PreferredDevice,
    bool UsingDefaultFallback,
    long ChoiceRevision)
{
    /// <summary>
    /// Judges mpv's audio output from its properties: output is "current-ao", packet
    /// "audio-out-params" (JSON with samplerate and channels) and device "audio-device". Ready
    /// needs expected audio, at least one audio track, a real output (not none or "null") and a
    /// sample rate. The default device stands in for the preferred one when mpv runs on "auto"
    /// while another device was chosen. windowsDriver names the driver when mpv has no output.
    /// </summary>
    public static AudioOutputHealth Evaluate(bool audioExpected, int audioTrackCount, string? preferredDevice,
        string? output, string? packet, string? device, string? windowsDriver,
        int selectedTrack = -1, string intendedTrack = "auto", long choiceRevision = 0)
    {
        var sampleRate = 0;
        var channels = string.Empty;
        if (!string.IsNullOrWhiteSpace(packet))
        {
            try
            {
                using var document = JsonDocument.Parse(packet);
                var root = document.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    if (root.TryGetProperty("samplerate", out var rate) && rate.TryGetInt32(out var value))
                    {
                        sampleRate = value;
                    }

                    if ((root.TryGetProperty("hr-channels", out var layout) || root.TryGetProperty("channels", out layout))
                        && layout.ValueKind == JsonValueKind.String)
                    {
                        channels = layout.GetString() ?? string.Empty;
                    }
                }
            }
            catch (JsonException)
            {
            }
        }

        var driver = string.IsNullOrWhiteSpace(output) ? windowsDriver?.Trim() ?? string.Empty : output.Trim();
        var realOutput = !string.IsNullOrWhiteSpace(output) && !string.Equals(output.Trim(), "null", StringComparison.OrdinalIgnoreCase);
        var actualDevice = string.IsNullOrWhiteSpace(device) ? "auto" : device.Trim();
        var preferred = string.IsNullOrWhiteSpace(preferredDevice) ? "auto" : preferredDevice.Trim();
        return new AudioOutputHealth(
            driver,
            actualDevice,
            intendedTrack,
            selectedTrack,
            sampleRate,
            channels,
            audioExpected && audioTrackCount > 0 && realOutput && sampleRate > 0,
            preferred,
            preferred != "auto" && actualDevice == "auto",
            choiceRevision);
    }
}
