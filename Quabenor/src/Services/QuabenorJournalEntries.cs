/*
 * Immutable records with value equality and no behaviour of their own, holding data for path
 * moves, playlist relations, path states, playlist edits and deleted playlists.
 */
using System;
using System.Text.Json;
using FusePlayer.Models;

namespace FusePlayer.Services;

/// <summary>
/// Omitted arguments leave FileLength at -1 and both tick fields at 0; record equality compares
/// DisplacedMediaIds by array reference, not contents.
/// </summary>
internal sealed record QuabenorJournalPathMove(
    string OldPath, string NewPath, bool IsDirectory,
    long FileLength = -1, long CreationUtcTicks = 0,
    string? MediaId = null, long WrittenUtcTicks = 0,
    string[]? DisplacedMediaIds = null);

internal sealed record QuabenorPlaylistRelation(string PlaylistId, string LibraryName,
    bool ShowInLibrary);

internal sealed record QuabenorPlaylistPathState(string PlaylistId, string MediaId,
    string? Location, string? AuthoritativePath);

/// <summary>
/// Omitted arguments leave SmartRules null and Kind as "Normal".
/// </summary>
internal sealed record QuabenorPlaylistEdit(string PlaylistId, string Name, string? LibraryName,
    bool ShowInLibrary, string? CustomImagePath, DateTime ModifiedUtc,
    SmartPlaylistRuleGroup? SmartRules = null, string Kind = "Normal");

internal sealed record QuabenorDeletedPlaylist(int Ordinal, CustomPlaylistData Playlist);
