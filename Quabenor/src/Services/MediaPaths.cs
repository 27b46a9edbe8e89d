using System.IO;

namespace FusePlayer.Services;

/// <summary>
/// Comparisons of media file paths as Windows sees them: case is ignored.
/// </summary>
internal static class MediaPaths
{
    /// <summary>
    /// The same file once both paths are made absolute; a path that cannot be made absolute is
    /// compared as written.
    /// </summary>
    internal static bool IsSamePath(string? left, string? right)
    {
        if (left is null || right is null) return left == right;
        try
        {
            return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Both files have the same extension (".mkv" and ".MKV" match; two paths without one match).
    /// </summary>
    internal static bool IsSameFileType(string? left, string? right) =>
        string.Equals(Path.GetExtension(left), Path.GetExtension(right), StringComparison.OrdinalIgnoreCase);
}
