using System.Collections.Concurrent;

namespace FusePlayer.Services;

/// <summary>
/// Audio-against-subtitle analysis for the synchronisation dialog. The measurement of one input
/// (same file, streams and external subtitle) is kept, so asking again with another current
/// offset does not decode the file again; a failed or cancelled measurement is not kept.
/// </summary>
internal sealed class SubtitleAlignmentService
{
    private readonly ConcurrentDictionary<SubtitleAlignmentInput, SubtitleAutoAlignment.Measurement?> _measurements = new();

    internal async Task<AudioAlignmentEstimate?> AnalyzeAudioAsync(SubtitleAlignmentInput input, int audioId, int subtitleId,
        long currentRelativeOffset, CancellationToken token)
    {
        if (!_measurements.TryGetValue(input, out var measurement))
        {
            measurement = await SubtitleAutoAlignment.MeasureAsync(input, token).ConfigureAwait(false);
            _measurements[input] = measurement;
        }
        UiPerformanceTrace.Event("AUDIO_ALIGNMENT_MEASURED",
            $"audio={audioId} subtitle={subtitleId} offset={measurement?.OffsetMilliseconds:F0} drift={measurement?.Drift:G3}");
        return SubtitleAutoAlignment.Judge(measurement, input, currentRelativeOffset);
    }
}
