namespace FusePlayer.Services;

/// <summary>
/// Unknown is 3, not 0, so an unset phase reads as Inactive.
/// </summary>
internal enum QuabenorRelayPhase
{
    Inactive = 0,
    Connecting = 1,
    Active = 2,
    Unknown = 3
}
