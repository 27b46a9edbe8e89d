namespace FusePlayer.Services;

/// <summary>
/// The rule MediaRepository applies before it removes metadata, in a file of its own so that
/// QuabenorLibrary builds it without the rest of the health centre.
/// </summary>
internal sealed partial class QuabenorHealthCenterService
{
    /// <summary>
    /// Only the listed rules qualify, and only for fully qualified paths.
    /// </summary>
    internal static bool CanRemoveMetadata(QuabenorHealthIssue issue) => Path.IsPathFullyQualified(issue.Path)
        && issue.Rule is "library-reference-orphan" or "progress-identity-orphan" or "metadata-without-identity" or "media-relocation-possible" or "progress-file-orphan" or "cast-media-orphan" or "media-file-missing" or "media-relocation-incomplete";
}
