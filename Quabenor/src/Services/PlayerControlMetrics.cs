/*
 * Shared constant sizes for the player controls: icon and hit areas, gaps, padding, and widths for
 * the time labels, track, speed and volume parts.
 */
namespace FusePlayer.Services;

public static class PlayerControlMetrics
{
    public const double IconSize = 21d;
    public const double HitWidth = 32d;
    public const double HitHeight = 34d;
    /// <summary>
    /// The play button gets a wider hit area than the other 32-wide controls.
    /// </summary>
    public const double PlayHitWidth = 36d;
    public const double Gap = 4d;
    public const double CompactGap = 2d;
    public const double MinimumGap = 0d;
    public const double RowGap = 4d;
    public const double BarMinHeight = 52d;
    public const double ProgressHeight = 16d;
    public const double VerticalPadding = 4d;
    public const double HorizontalPadding = 8d;
    public const double ElapsedWidth = 80d;
    public const double DurationWidth = 90d;
    public const double ElapsedDetailedWidth = 125d;
    public const double DurationDetailedWidth = 135d;
    public const double TrackMinWidth = 54d;
    public const double SpeedMinWidth = 52d;
    public const double VolumeTriangleWidth = 100d;
    public const double VolumeTrackPreferredWidth = 102d;
    public const double VolumeLabelGap = 4d;
    /// <summary>
    /// 138 matches the sum of the preferred track 102, label gap 4 and percent 32; the minimum 84
    /// likewise matches 48 plus 4 plus 32.
    /// </summary>
    public const double VolumeInlineWidth = 138d;
    public const double VolumeTrackMinWidth = 48d;
    public const double VolumeInlineMinWidth = 84d;
    public const double VolumePercentWidth = 32d;
}
