namespace FusePlayer.Services;

/// <summary>
/// What makes the members of a duplicate group duplicates of each other.
/// </summary>
public enum DuplicateKind
{
    Exact,
    PhysicalExact,
    SameWork,
    // MediaRepository.GroupMovieVersions names the same-work groups SameContent.
    SameContent = SameWork,
    Probable,
    Ghost,
    LibraryOverlap,
    IdentityConflict,
    AssociationConflict
}

/// <summary>
/// How sure the audit is that a group holds duplicates, from least to most.
/// </summary>
public enum DuplicateConfidence
{
    Low,
    Possible,
    VeryLikely,
    Certain
}
