/*
 * Playback priority modes, ordered by value from Stopped up to Active.
 */
namespace FusePlayer.Services;

internal enum PlaybackPriorityMode
{
    Stopped = 0,
    Paused = 1,
    Active = 2
}
