/*
 * Immutable records that carry series organization settings: per-folder rules keyed by string, an
 * optional tracking snapshot of library members and groups, and an optional reference of observed
 * episodes, shaped for System.Text.Json serialization.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FusePlayer.Services;

internal sealed record SeriesOrganizationOptions(
    bool PreserveEpisodeNumbers,
    Dictionary<string, SeriesOrganizationRule> Folders,
    SeriesOrganizationReference? Reference = null,
    SeriesOrganizationTracking? Tracking = null);

/// <summary>
/// Present defaults to true, so a member created without that argument counts as present.
/// </summary>
internal sealed record SeriesOrganizationMember(
    string MediaId,
    SeriesOrganizationSource Source,
    SeriesOrganizationEntry? Assignment,
    int TargetEpisodeId,
    bool Present = true);

internal sealed record SeriesOrganizationTracking(
    string LibraryId,
    string LibraryKey,
    int SeriesId,
    string[] Groups,
    SeriesOrganizationMember[] Members);

internal sealed record SeriesOrganizationBroadcastBlock(int FirstIndex, int Count);

/// <summary>
/// When BroadcastBlocks is null, the JsonIgnore condition leaves the property out of serialized
/// JSON instead of writing null. Reading JSON that lacks it leaves the default null.
/// </summary>
internal sealed record SeriesOrganizationReference(
    int SeriesId,
    DateTime ObservedUtc,
    RegularEpisode[] Episodes,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    SeriesOrganizationBroadcastBlock[]? BroadcastBlocks = null);
