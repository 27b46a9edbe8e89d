using System;
using System.Collections.Generic;
using System.Linq;

using FusePlayer.Models;

namespace FusePlayer.Services;

/// <summary>Mobile read surface derived from the same library assignments, watch state and user-owned artwork as desktop.</summary>
internal static partial class LocalAccounts
{
    /// <summary>
    /// Record equality compares Items by array reference, so two sections with identical cards are
    /// unequal unless they share one array.
    /// </summary>
    internal sealed record MobileHomeSection(string Id, string Title, MobileHomeCard[] Items);
    /// <summary>
    /// ProgressPercent is nullable, which keeps an absent value separate from zero.
    /// </summary>
    internal sealed record MobileHomeCard(
        string Id,
        string LibraryId,
        string LibraryName,
        string Title,
        string Year,
        bool HasPoster,
        string ArtworkVersion,
        MobileWatchBadge WatchBadge,
        double? ProgressPercent,
        string Episode,
        string FocusEpisodeId);
    internal sealed record MobileSearchHit(
        string Id,
        string Title,
        string Year,
        string LibraryId,
        string LibraryName,
        string Cover,
        MobileWatchBadge WatchBadge);
    internal sealed record MobileSearchLibrary(string Id, MediaLibraryData Data, string Cover);

    /// <summary>Desktop stores an explicit inclusion list until the last selection is removed;
    /// removing that final selection represents “all libraries”. Keep that inverse structural.</summary>
    private sealed record MobileLibrarySharing(
        IReadOnlyDictionary<string, string[]>? Configured,
        HashSet<string> Keys,
        bool UsesExclusions)
    {
        /// <summary>Membership is an order-insensitive set comparison, not a hash-order string join.</summary>
        public bool Contains(string key) =>
            Configured is not null
            && Configured.TryGetValue(key, out var identities)
            && (!UsesExclusions
                    ? Keys.Contains(key)
                    : !identities.Any(Keys.Contains));

        /// <summary>Project current inclusions into desktop's persisted exclusions.</summary>
        public HashSet<string> GetExcludedIdentities(
            IReadOnlyDictionary<string, string[]> configured) =>
            UsesExclusions
                ? Keys
                : configured.Where(library => !Keys.Contains(library.Key))
                    .SelectMany(library => library.Value)
                    .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Paths compares by set reference, so two accesses with equal path contents are unequal unless
    /// they share one set.
    /// </summary>
    internal sealed record MobileQueueAccess(HashSet<string>? Paths, bool CanSelect);
}
