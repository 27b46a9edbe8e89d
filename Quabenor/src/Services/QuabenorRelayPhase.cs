namespace FusePlayer.Services;

/// <summary>
/// Unknown is 3, not 0, so an unset phase reads as Inactive.
/// </summary>
internal enum QuabenorRelayPhase
{
    Inactive = 0,
    Connecting = 1,
    Active = 2,
    Unknown = 3,
    /// <summary>Nothing runs and the scheduled relay could be read: the relay is off.</summary>
    Off = 4,
    /// <summary>Nothing runs and the scheduled relay could not be read.</summary>
    StateUnavailable = 5
}
