using System;
using System.Collections.Generic;
using FusePlayer.Models;

namespace FusePlayer.Services;

internal static partial class LocalAccounts
{
    /// <summary>A server-backed slice of the library catalogue.</summary>
    internal sealed partial record MobileCataloguePage;

    private sealed record CatalogueEntry(
        string Id,
        string Path,
        string Title,
        string Type,
        TmdbMediaMetadata Metadata,
        bool IsCanonical,
        bool CountsAsEpisode);

    /// <summary>
    /// The mobile Watched badge: a movie is watched once it is flagged, a series once every episode is.
    /// </summary>
    internal sealed record MobileWatchBadge(bool Watched, int? WatchedEpisodes = null, int? TotalEpisodes = null);

    /// <summary>One pass of the badge rule over a title's catalogue entries.</summary>
    private readonly record struct MobileWatchTally(bool Watched, int WatchedEpisodes, int TotalEpisodes)
    {
        public MobileWatchTally Add(CatalogueEntry entry, bool watched)
        {
            if (entry.Type == "series")
            {
                // Series entries that are not episodes add nothing, so they never raise the total
                // or mark the series watched.
                if (!entry.CountsAsEpisode)
                {
                    return this;
                }

                return this with
                {
                    WatchedEpisodes = WatchedEpisodes + (watched ? 1 : 0),
                    TotalEpisodes = TotalEpisodes + 1,
                };
            }

            // One watched entry is enough for a non-series title.
            return this with { Watched = Watched || watched };
        }

        /// <summary>
        /// Episode counts win once any episode was tallied, so 3 of 5 watched gives Watched false
        /// with 3/5, and 5 of 5 gives true. Without episodes, only a flagged title gets a badge;
        /// otherwise null means no badge.
        /// </summary>
        public MobileWatchBadge? Badge => TotalEpisodes > 0
            ? new MobileWatchBadge(
                WatchedEpisodes == TotalEpisodes,
                WatchedEpisodes,
                TotalEpisodes)
            : Watched
                ? new MobileWatchBadge(true)
                : null;
    }

    /// <summary>A library as the card strips know it.</summary>
    internal sealed record MobileHomeLibrary(string Id, MediaLibraryData Data);

    internal sealed record MobileHomeSource(
        IReadOnlyDictionary<string, MobileHomeLibrary> Libraries,
        HomeSectionSettings[] Enabled,
        LibraryHomeSnapshotSection[] Sections,
        LibraryHomeSnapshotStore Store,
        string CurrentConfiguration);

    /// <summary>
    /// Sections is also an array, so page equality depends on array identity rather than contents.
    /// </summary>
    internal sealed partial record MobileHomePage(
        bool OwnerHome, MobileHomeSection[] Sections, bool Cached = false);
}
