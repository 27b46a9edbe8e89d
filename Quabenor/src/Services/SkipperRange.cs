namespace FusePlayer.Services;

/// <summary>
/// A span of a file in milliseconds, from Start to End (exclusive).
/// </summary>
internal sealed record SkipperRange(long Start, long End)
{
    /// <summary>
    /// True when the range is not empty and lies within a file of the given length.
    /// </summary>
    internal bool IsValid(long length) => Start >= 0 && End > Start && End <= length;
}
