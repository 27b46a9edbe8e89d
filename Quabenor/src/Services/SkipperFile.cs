using System.IO;

namespace FusePlayer.Services;

/// <summary>
/// A file the intro skipper knows: Key names it in skipper.json ("media:" + library id or "path:"
/// + path), Path is where it is read, and Season ("series\nseason:N") groups the episodes that
/// share one reference. A file without a season gets hand marks only.
/// </summary>
internal sealed record SkipperFile(string Key, string Path, string? Season = null)
{
    /// <summary>
    /// The size and last write time of the file now, or null when it does not exist. Marks and
    /// matches are kept against this stamp, so a changed file loses them.
    /// </summary>
    internal SkipperFileStamp? ReadStamp()
    {
        var info = new FileInfo(Path);
        return info.Exists ? new(info.Length, info.LastWriteTimeUtc.Ticks) : null;
    }
}

internal sealed record SkipperFileStamp(long Length, long LastWriteUtcTicks);
