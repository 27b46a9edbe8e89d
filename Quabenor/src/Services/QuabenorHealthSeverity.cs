/*
 * Health severity levels; Orange is another name for Warning (1).
 */
namespace FusePlayer.Services;

internal enum QuabenorHealthSeverity
{
    Critical = 0,
    Warning = 1,
    Information = 2,
    Orange = Warning
}
