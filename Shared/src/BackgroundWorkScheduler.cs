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
    DatabaseRead,
}

/// <summary>
/// Values are implicit, Interaction 0 through PlaybackPrefetch 8, so reordering members renumbers
/// them. Explicit through Warm came later, at the end, so stored values keep their meaning; the
/// scheduler ranks urgency on its own.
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
    Explicit,
    Active,
    Library,
    Normal,
    Warm,
}
