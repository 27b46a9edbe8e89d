/*
 * Declares three positional records with value equality that carry alignment inputs, the resulting
 * subtitle text with offset and drift, and an offset estimate.
 */
namespace FusePlayer.Services;

internal sealed record SubtitleAlignmentInput(string MediaPath, int AudioStream, int SubtitleStream, string ExternalSubtitle, long Duration);

internal sealed record SubtitleAlignmentResult(string Text, double OffsetMilliseconds, double Drift);

internal sealed record AudioAlignmentEstimate(double OffsetMilliseconds, double Drift, bool AlreadyAligned);
