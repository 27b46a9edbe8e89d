/*
 * Components tracked by safe mode, numbered zero through four.
 */
namespace FusePlayer.Services;

internal enum SafeModeComponent
{
    AutomaticAnalysis = 0,
    Synchronization = 1,
    Preloading = 2,
    TmdbAutomation = 3,
    Maintenance = 4
}
