/*
 * Synchronization states for data; Unavailable is another name for UnavailableAtSource, so both
 * equal 3.
 */
namespace FusePlayer.Services;

internal enum SynchronizationDataState
{
    Synchronized = 0,
    MissingLocally = 1,
    Failed = 2,
    UnavailableAtSource = 3,
    Stale = 4,
    Unknown = 5,
    Synchronizing = 6,
    Searching = 7,
    Downloading = 8,
    Unavailable = UnavailableAtSource
}
