/*
 * Criticality levels for startup steps, with Critical as the zero default.
 */
namespace FusePlayer.Services;

internal enum StartupCriticality
{
    Critical = 0,
    Recoverable = 1,
    Secondary = 2
}
