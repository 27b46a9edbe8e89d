namespace FusePlayer.Services;

/// <summary>
/// One file of a library's recent-file baseline. A file that could not be read when it was first
/// seen has length -1 and no fingerprint.
/// </summary>
public sealed record LibraryRecentBaselineEntry(
    string FilePath,
    long FileLength,
    long CreationUtcTicks,
    long AddedUtcTicks,
    string MediaId,
    MediaFileFingerprint? Fingerprint)
{
    public string Path => FilePath;

    public string PersistentMediaId => MediaId;

    public bool IsAvailable => FileLength >= 0;

    /// <summary>
    /// A move can be recognized only for an entry with a media id and a physical file identity.
    /// </summary>
    public bool HasStableIdentity =>
        !string.IsNullOrWhiteSpace(MediaId) && Fingerprint is { PhysicalId.Length: > 0 };
}
