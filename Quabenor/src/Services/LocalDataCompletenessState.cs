namespace FusePlayer.Services;

/// <summary>
/// Completeness of local data, with Complete as the zero default value.
/// </summary>
internal enum LocalDataCompletenessState
{
    Complete = 0,
    IncompleteActionable = 1,
    TemporaryError = 2,
    NeedsRecheck = 3
}
