/*
 * Records for a startup phase's fixed definition, with its dependencies, attempt limit, optional
 * timeout and fallback, and for a snapshot of one step's run that embeds that definition.
 */
namespace FusePlayer.Services;

internal sealed record StartupPhaseDefinition(
    string Id,
    string Label,
    string Service,
    StartupCriticality Criticality,
    StartupDataKind DataKind,
    string[] Dependencies,
    int MaximumAttempts = 1,
    int? TimeoutMilliseconds = null,
    string? Fallback = null);

internal sealed record StartupStepSnapshot(
    StartupPhaseDefinition Definition,
    StartupStepResult Result,
    DateTime? StartedUtc = null,
    double DurationMilliseconds = 0,
    int Attempt = 0,
    int ThreadId = 0,
    string? Error = null,
    string? Recovery = null);
