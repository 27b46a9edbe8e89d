using FusePlayer.Models;

namespace FusePlayer.Services;

/// <summary>
/// View state for the library home: the sections last rendered, the startup flags of its first
/// render, and the paths whose watch state changed since the home last accepted them. Paths
/// compare ignoring case.
/// </summary>
internal sealed class HomeViewModel
{
    private readonly HashSet<string> _pendingWatchPaths = new(StringComparer.OrdinalIgnoreCase);

    public LibraryHomeSnapshotSection[] LastRenderedSections { get; set; } = [];
    public bool AwaitingAuthoritativePreload { get; set; }
    public bool FirstRenderReported { get; set; }
    public int ValidStateCount { get; set; }

    public bool HasPendingWatchChanges => _pendingWatchPaths.Count > 0;

    /// <summary>A copy, so the caller can accept it later while new changes keep arriving.</summary>
    public string[] PendingWatchPaths => [.. _pendingWatchPaths];

    /// <summary>
    /// A change is heavy for the home rows when it is an explicit edit, flips the watched flag, or
    /// crosses the started or the next-episode watched threshold. Other progress only stays pending.
    /// </summary>
    public static bool IsRelevantProgressChange(WatchStateChange change,
        bool wasStarted, bool isStarted, bool wasNextEpisodeWatched, bool isNextEpisodeWatched)
        => change.ExplicitEdit || change.PreviouslyWatched != change.IsWatched ||
           wasStarted != isStarted || wasNextEpisodeWatched != isNextEpisodeWatched;

    public void InvalidateWatchState(string path) => _pendingWatchPaths.Add(path);

    /// <summary>Only the given paths are accepted; a change that came in since stays pending.</summary>
    public void AcceptWatchState(IEnumerable<string> paths)
    {
        foreach (var path in paths)
            _pendingWatchPaths.Remove(path);
    }
}
