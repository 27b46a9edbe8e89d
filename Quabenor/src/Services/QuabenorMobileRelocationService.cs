/*
 * Describes where a moved media file may now be: candidate paths with confidence, evidence, size,
 * duration and episode data, and the search result with completion and relocation flags.
 */
using System.Text.Json;

namespace FusePlayer.Services;

internal sealed record FileRelocationCandidate(
    string Path,
    string Confidence,
    string Evidence,
    long Size,
    long DurationMilliseconds,
    string Title,
    int? SeasonNumber,
    int? EpisodeNumber,
    MediaFileFingerprint? Fingerprint = null);

internal sealed record FileRelocationResult(
    string MediaId,
    string OldPath,
    FileRelocationCandidate[] Candidates,
    bool SearchIncomplete = false,
    bool Relocated = false);
