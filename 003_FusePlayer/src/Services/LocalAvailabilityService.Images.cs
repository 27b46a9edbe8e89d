namespace FusePlayer.Services;

internal sealed partial class LocalAvailabilityService
{
    /// <summary>A local image counts when its file exists and is not empty.</summary>
    internal bool ImageValid(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try { return new FileInfo(path).Length > 0; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
