/*
 * Outcome of a startup step; NotStarted is the zero default value.
 */
namespace FusePlayer.Services;

internal enum StartupStepResult
{
    NotStarted = 0,
    Running = 1,
    Succeeded = 2,
    Recovered = 3,
    Failed = 4,
    Cancelled = 5,
    Skipped = 6
}
