/*
 * Enumerates five components, with implicit values from AutomaticAnalysis 0 to Maintenance 4.
 */
namespace FusePlayer.Services;

internal enum SafeModeComponent
{
    AutomaticAnalysis,
    Synchronization,
    Preloading,
    TmdbAutomation,
    Maintenance,
}
