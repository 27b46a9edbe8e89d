/*
 * Lists the four outcomes a home refresh decision can take.
 */
namespace FusePlayer.Services;

internal enum HomeRefreshDecision
{
    Apply = 0,
    PreserveDuringPreload = 1,
    PreserveProvisionalState = 2,
    Unchanged = 3
}
