/*
 * Rename inputs: a scope with optional media, series, season and title values, and a local file's
 * path and metadata.
 */
using FusePlayer.Models;

namespace FusePlayer.Services;

internal sealed record MediaRenameContext(
    MediaRenameScope Scope,
    string MediaId = "",
    int SeriesId = 0,
    int? SeasonNumber = null,
    string DisplayTitle = "");

internal sealed record MediaRenameLocalFile(
    string MediaId,
    string Path,
    TmdbMediaMetadata Metadata);
