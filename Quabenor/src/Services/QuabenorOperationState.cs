/*
 * Lifecycle states of an operation, including undo and recovery states.
 */
namespace FusePlayer.Services;

internal enum QuabenorOperationState
{
    Pending = 0,
    InProgress = 1,
    Completed = 2,
    UndoAvailable = 3,
    UndoInProgress = 4,
    Undone = 5,
    Failed = 6,
    RecoveryRequired = 7
}
