/*
 * Stages of SQL database maintenance, numbered in declared order from zero.
 */
namespace FusePlayer.Services;

internal enum SqlMaintenanceStage
{
    QuickCheck = 0,
    Indexes = 1,
    WalCheckpoint = 2,
    Relations = 3,
    Statistics = 4,
    Growth = 5
}
