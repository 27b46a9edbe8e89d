/*
 * Declares immutable record types that carry paged search results and season and episode listings
 * inside the static partial class; they hold data only and define no behaviour of their own.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.RateLimiting;
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;
using FusePlayer.Services;

namespace FusePlayer.Services;

internal static partial class LocalAccounts
{
    internal sealed record MobileSearchPage(
        MobileSearchHit[] Items,
        int Total,
        int Offset,
        int? NextOffset);

    /// <summary>
    /// Private, so it can't leave the class; it pairs a catalogue entry with its library, a group
    /// label and a rank.
    /// </summary>
    private sealed record MobileSearchMatch(
        CatalogueEntry Entry,
        MobileSearchLibrary Library,
        string Group,
        int Rank);

    /// <summary>
    /// Position and duration are in milliseconds, while RuntimeMinutes is a nullable count of
    /// minutes, so convert units before comparing them.
    /// </summary>
    internal sealed record MobileEpisode(
        string Id,
        int Number,
        string Title,
        int? RuntimeMinutes,
        long PositionMilliseconds,
        long DurationMilliseconds,
        bool HasStill,
        MobileWatchBadge WatchBadge);

    internal sealed record MobileSeason(
        int Id,
        string Name,
        MobileWatchBadge WatchBadge);

    /// <summary>
    /// Offset comes after NextOffset here, unlike in MobileSearchPage, so positional construction
    /// must follow this order.
    /// </summary>
    internal sealed record MobileEpisodePage(
        int SeasonId,
        MobileEpisode[] Items,
        int? NextOffset,
        int Offset);
}
