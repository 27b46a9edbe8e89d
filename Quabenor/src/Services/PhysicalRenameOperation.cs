namespace FusePlayer;

/// <summary>
/// One move of a rename plan on disk, as the window records it and MediaRenameService undoes it.
/// </summary>
internal sealed record PhysicalRenameOperation(
    string OldPath,
    string NewPath,
    bool IsDirectory);
