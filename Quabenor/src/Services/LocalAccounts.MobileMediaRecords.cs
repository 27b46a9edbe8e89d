/*
 * Nested record types, all declared inside the static LocalAccounts class, that carry mobile
 * library data: media entries and their pages, detail access flags, playback locations and grants,
 * and catalogue cards and pages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using FusePlayer.Models;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

internal static partial class LocalAccounts
{
    // Mobile-only read projection for library pages/details.
    internal sealed partial record MobileMedia(string Id, string Title, string? Year);

    /// <summary>
    /// NextOffset is nullable, so a page can be built with no following offset.
    /// </summary>
    internal sealed record MobileMediaPage(IReadOnlyList<MobileMedia> Items, int? NextOffset);

    /// <summary>
    /// CanEditProgress defaults to false, so callers that leave it out deny progress editing.
    /// </summary>
    internal sealed record MobileDetailAccess(
        string Path,
        TmdbMediaMetadata Metadata,
        bool CanPlay,
        bool CanEditProgress = false);

    internal sealed record MobilePlaybackLocation(
        string LibraryId,
        string LibraryName,
        string MediaId);

    /// <summary>
    /// Record equality compares NavigationPaths by reference, so two grants holding equal but
    /// distinct sets are unequal.
    /// </summary>
    internal sealed record MobilePlaybackGrant(
        bool Current,
        bool Previous,
        bool Next,
        bool IsOwner,
        MobilePlaybackLocation? Location = null,
        HashSet<string>? NavigationPaths = null);

    /// <summary>
    /// ArtworkVersion is nullable, while every card must carry a WatchBadge.
    /// </summary>
    internal sealed record MobileCatalogueCard(
        string Id,
        string Title,
        string? Year,
        string Type,
        bool HasPoster,
        string? ArtworkVersion,
        MobileWatchBadge WatchBadge);

    internal sealed partial record MobileCataloguePage(
        MobileCatalogueCard[] Items,
        int Total,
        int Offset,
        int? NextOffset,
        string[] Genres,
        string[] Types,
        bool CanSortSaga);
}
