/*
 * One maintenance finding: a code, details, and a critical flag that defaults to false.
 */
namespace FusePlayer.Services;

internal sealed record SqlMaintenanceFinding(
    string Code,
    string Details,
    bool Critical = false);
