namespace FusePlayer.Services;

/// <summary>
/// Rewrites a subtitle so its cues fall on the speech of the audio track: each cue moves by the
/// offset measured at its time (see SubtitleAutoAlignment). The text is SRT.
/// </summary>
internal static class SubtitleAudioAligner
{
    /// <summary>Null when the audio and the cues do not match.</summary>
    internal static SubtitleAlignmentResult? AlignFirstCue(SubtitleAlignmentInput input, CancellationToken token)
    {
        var measurement = SubtitleAutoAlignment.MeasureAsync(input, token).GetAwaiter().GetResult();
        if (measurement is null) return null;
        long Shift(long time) => time + (long)Math.Round(measurement.OffsetMilliseconds + measurement.Drift * time);
        var cues = measurement.Cues.Select(cue => cue with { Start = Shift(cue.Start), End = Shift(cue.End) });
        return new SubtitleAlignmentResult(SubtitleAutoAlignment.FormatSrt(cues), measurement.OffsetMilliseconds, measurement.Drift);
    }
}
