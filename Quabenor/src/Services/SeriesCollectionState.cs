namespace FusePlayer.Services;

/// <summary>
/// Unknown is 0, so an unset state is neither Complete nor Incomplete.
/// </summary>
internal enum SeriesCollectionState
{
    Unknown = 0,
    Complete = 1,
    Incomplete = 2,
    // The completeness check names its results after what it found: every expected episode held
    // locally, or a gap. They are the same states as Complete and Incomplete.
    Verified = Complete,
    Gap = Incomplete
}
