/*
 * Defines records for a resume preview and an offline candidate that wraps one.
 */
namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Pairs a launch with position, duration and whether resuming is allowed.
    /// </summary>
    internal sealed record MobileResumePreview(
        MobileMediaLaunch Launch,
        string Title,
        long Position,
        long Duration,
        bool CanResume,
        bool Current,
        string Revision,
        string Source,
        string Reason);

    /// <summary>
    /// Revision here is a long, unlike the string Revision on the wrapped preview.
    /// </summary>
    internal sealed record MobileOfflineCandidate(
        MobileResumePreview Preview,
        string Edition,
        long Revision);
}
