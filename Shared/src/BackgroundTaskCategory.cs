/*
 * Enumerates twelve task categories with implicit values, Active 0 through AttentionRequired 11.
 */
namespace FusePlayer.Services;

internal enum BackgroundTaskCategory
{
    Active,
    Pending,
    Paused,
    Error,
    Completed,
    Cancelled,
    Unknown,
    Queued,
    Waiting,
    Preparing,
    Running,
    AttentionRequired,
}
