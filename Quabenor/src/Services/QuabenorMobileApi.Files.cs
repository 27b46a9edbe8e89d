namespace FusePlayer.Services;

// Kept apart from the rest of QuabenorMobileApi so that the skipper, which finds ffmpeg the same way, builds without the rest of the phone API.
internal static partial class QuabenorMobileApi
{
    internal static string? FindPhoneVideoFfmpeg(bool includeBundled = true)
    {
        var directory = AppContext.BaseDirectory;
        var bundled = WindowsMediaRuntime.BundledFfmpeg;
        // Search order is bundled, then the app directory, then the fixed path, then PATH. With
        // includeBundled false, the bundled file is skipped even when found elsewhere, compared
        // case-insensitively.
        if (includeBundled && GetMobileVideoFile(bundled) is { Path: var global })
            return global;
        foreach (var candidate in new[]
        {
            Path.Combine(directory, "ffmpeg.exe"),
            "C:\\FFMPEG Program\\ffmpeg.exe"
        })
            if (GetMobileVideoFile(candidate) is { Path: var path }
                && (includeBundled || !string.Equals(
                    path, bundled, StringComparison.OrdinalIgnoreCase)))
                return path;
        foreach (var directory2 in (Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries
                    | StringSplitOptions.TrimEntries))
            if (GetMobileVideoFile(Path.Combine(directory2.Trim('"'), "ffmpeg.exe"))
                    is { Path: var path }
                && (includeBundled || !string.Equals(
                        path, bundled, StringComparison.OrdinalIgnoreCase)))
                return path;
        return null;
    }

    static (string Path, long Length, DateTime Stamp)? GetMobileVideoFile(string path)
    {
        // Examples: "C:\a\v.mp4" passes; "C:v.mp4" is not fully qualified; "C:\v.mp4:s" has a
        // colon after index 1; "\\host\share\v.mp4" has no colon at index 1.
        try
        {
            // Tickets must name an ordinary Windows drive path, never drive-relative
            // syntax or an NTFS alternate data stream that can bypass the indexed views.
            if (path.Length < 4 || !Path.IsPathFullyQualified(path) || path[1] != ':' ||
                !char.IsAsciiLetter(path[0]) || path.IndexOf(':', 2) >= 0)
                return null;
            var full = Path.GetFullPath(path);
            var file = new FileInfo(full);
            if (!file.Exists || file.Length <= 0) return null;
            // Walks the file and every parent directory up to the root, and rejects the path if
            // any of them is a reparse point, such as a symbolic link or junction.
            for (FileSystemInfo? entry = file; entry != null; entry = entry is FileInfo item ? item.Directory : ((DirectoryInfo)entry).Parent)
                if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint)) return null;
            // The returned length and last write time act as the file's identity. Any later change
            // to either one makes progress tickets and conversions for it return 410.
            return (full, file.Length, file.LastWriteTimeUtc);
        }
        catch (Exception causedByFile) when (causedByFile is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }
}
