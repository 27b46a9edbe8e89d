namespace FusePlayer.Services;

/// <summary>
/// Unknown is 0, so an unset state is neither Complete nor Incomplete.
/// </summary>
internal enum SeriesCollectionState
{
    Unknown = 0,
    Complete = 1,
    Incomplete = 2
}
