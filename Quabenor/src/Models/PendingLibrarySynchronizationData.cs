namespace FusePlayer.Models;

/// <summary>
/// A manual synchronization saved in the session so it can be offered again after a restart: one
/// library (named and described by its sources) or all of them.
/// </summary>
public sealed class PendingLibrarySynchronizationData
{
    public bool AllLibraries { get; set; }
    public bool ResumeAfterRestart { get; set; }
    public string LibraryName { get; set; } = string.Empty;
    public string? Type { get; set; }
    public string? Language { get; set; }
    public List<string> Folders { get; set; } = [];
    public List<string> Files { get; set; } = [];
    public List<string>? TargetFiles { get; set; }
    public bool ForceTargetFiles { get; set; }
    public DateTime StartedUtc { get; set; }
}
