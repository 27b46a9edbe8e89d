namespace FusePlayer.Services;

/// <summary>
/// Validation status of local data; Current is another name for Complete.
/// </summary>
internal enum LocalDataValidationStatus
{
    Complete = 0,
    Incomplete = 1,
    NeedsRecheck = 2,
    TemporaryError = 3,
    Checking = 4,
    Obsolete = 5,
    Current = Complete
}
