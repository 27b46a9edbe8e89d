/*
 * Immutable record bundling pending counts per priority with active, oldest-wait, cancelled and
 * deduplicated totals.
 */
namespace FusePlayer.Services;

internal sealed record BackgroundQueueSnapshot(
    IReadOnlyDictionary<BackgroundWorkPriority, int> PendingByPriority,
    int Active, double OldestWaitMs, long Cancelled, long Deduplicated);
