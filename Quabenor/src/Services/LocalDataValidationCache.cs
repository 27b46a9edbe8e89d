/*
 * Declares three immutable records for local data validation: a stored entry per key, a media
 * preview, and a library-level view; none has behavior.
 */
using System;

namespace FusePlayer.Services;

/// <summary>
/// Directories and Media are optional and default to null, not empty arrays.
/// </summary>
internal sealed record LocalDataValidationEntry(
    string Key,
    string Signature,
    int Version,
    LocalAvailabilityResult Result,
    string[] Paths,
    int[] People,
    LocalDataArtifact[] Artifacts,
    DateTime CheckedUtc,
    DateTime NextCheckUtc,
    int Failures,
    LocalDataValidationStatus Status,
    LocalDataArtifact[] Directories = null,
    LocalDataMedia[] Media = null);

internal sealed record LocalDataMediaPreview(
    string Key,
    string[] Paths,
    LocalAvailabilityState State,
    string Explanation,
    DateTime CheckedUtc);

/// <summary>
/// Optional members default to null, except ArtifactDirectoryStamp and LibraryName, which default
/// to empty strings.
/// </summary>
internal sealed record LocalDataValidationView(
    string LibraryKey,
    string Language,
    LibraryAvailabilitySummary Summary,
    DateTime CheckedUtc,
    string LastError = null,
    string ArtifactDirectoryStamp = "",
    LocalDataIncompleteUnit[] IncompleteUnits = null,
    string LibraryName = "",
    LocalDataMediaPreview[] MediaPreviews = null);
