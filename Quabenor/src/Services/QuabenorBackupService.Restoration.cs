namespace FusePlayer.Services;

/// <summary>
/// Set while an import is being applied; MediaRepository stops its reads then. In a file of its own
/// so that QuabenorLibrary builds it without the rest of the backup service.
/// </summary>
public sealed partial class QuabenorBackupService
{
    public static bool RestorationInProgress { get; private set; }
}
