namespace FusePlayer.Services;

internal enum BackgroundResource
{
    Sql,
    Disk,
    Cpu,
    Image,
    Network,
    Playback,
    Coordination,
}

/// <summary>
/// Values are implicit, Interaction 0 through PlaybackPrefetch 8, so reordering members renumbers
/// them.
/// </summary>
internal enum BackgroundWorkPriority
{
    Interaction,
    Visible,
    ProbableNavigation,
    UserSynchronization,
    Offscreen,
    Maintenance,
    LocalDataCompletion,
    PlaybackCritical,
    PlaybackPrefetch,
}
