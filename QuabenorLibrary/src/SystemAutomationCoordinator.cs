/*
 * Three internal enums with explicit values name background work priorities, playback priority
 * modes and the components a safe mode can cover.
 */
namespace FusePlayer.Services;

/// <summary>
/// Values run from 0 to 8 in declaration order, so comparing the underlying numbers follows that
/// order.
/// </summary>
internal enum BackgroundWorkPriority
{
    Interaction = 0,
    Visible = 1,
    ProbableNavigation = 2,
    UserSynchronization = 3,
    Offscreen = 4,
    Maintenance = 5,
    LocalDataCompletion = 6,
    PlaybackCritical = 7,
    PlaybackPrefetch = 8,
}

internal enum PlaybackPriorityMode
{
    Stopped = 0,
    Paused = 1,
    Active = 2,
}

internal enum SafeModeComponent
{
    AutomaticAnalysis = 0,
    Synchronization = 1,
    Preloading = 2,
    TmdbAutomation = 3,
    Maintenance = 4,
}
