namespace FusePlayer.Services;

/// <summary>
/// Startup phases in order. Starting is 0, so a coordinator that has not reported a phase yet
/// reads as starting.
/// </summary>
internal enum ApplicationStartupState
{
    Starting = 0,
    PreparingHome,
    FinalizingUi,
    Ready,
    RecoveryMode,
    Failed,
    Closing
}
