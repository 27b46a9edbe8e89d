/*
 * These records describe local artifacts, media entries and incomplete units, which pair the media
 * concerned with the availability items causing the incompleteness.
 */
using System;

namespace FusePlayer.Services;

internal sealed record LocalDataArtifact(string Path, long Length, long WrittenTicks);

internal sealed record LocalDataMedia(
    string MediaId,
    string Path,
    string Title,
    string MediaType,
    int? SeasonNumber = null,
    int? EpisodeNumber = null);

internal sealed record LocalDataIncompleteUnit(
    string Key,
    LocalDataCompletenessState State,
    LocalDataMedia[] Media,
    LocalAvailabilityItem[] Causes,
    string Explanation,
    DateTime CheckedUtc);
