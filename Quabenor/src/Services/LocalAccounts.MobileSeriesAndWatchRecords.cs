namespace FusePlayer.Services;

internal static partial class LocalAccounts
{
    internal sealed partial record MobileSeries(MobileSeason[] Seasons, MobileWatchBadge? WatchBadge, string? ContinueLabel, MobileEpisodePage Page);
    /// <summary>
    /// Version defaults to 0, so states built without one carry 0 and still compare equal by value.
    /// </summary>
    private sealed record MobileEpisodeState(string Id, bool Watched, long Position, long Duration, long Version = 0);
    /// <summary>
    /// Kind is "episode" for an item of a series selection, otherwise the media's own kind; a
    /// stored watch plan only applies to the same kinds and ids.
    /// </summary>
    internal sealed record MobileWatchItem(string Id, string Path, long Runtime, bool HasProgress, long Position, long Duration, bool Watched, long Version)
    {
        public string Kind { get; init; } = "";
    }
    internal sealed record MobileWatchSelection(string SessionId, string AccountId, bool Owner, bool CanEdit, string LibraryId, string MediaId, int? Season, bool AllSeasons, MobileWatchItem[] Items);
}
