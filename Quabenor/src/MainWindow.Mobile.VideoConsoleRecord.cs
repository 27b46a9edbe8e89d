/*
 * Bundles a resume preview with previous and next paths, rewind and forward seconds and a progress
 * revision.
 */
namespace FusePlayer;

public partial class MainWindow
{
    internal sealed record MobileVideoConsole(
        MobileResumePreview Preview,
        string PreviousPath,
        string NextPath,
        int RewindSeconds,
        int ForwardSeconds,
        long ProgressRevision);
}
