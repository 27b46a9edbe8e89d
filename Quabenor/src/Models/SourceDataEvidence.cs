/*
 * Records where a piece of source data came from and whether it was found, and decides whether
 * such records can be relied on. IsAvailable, IsUnavailable and IsRevalidationDue all apply the
 * same check: version 1, source "TMDB", and a non-zero timestamp no more than five minutes ahead
 * of the current UTC clock. Verified stamps new evidence with the current time and the default
 * source and version, so it passes that check.
 */
namespace FusePlayer.Models;

public sealed record SourceDataEvidence(
    SourceDataAvailability Availability, DateTime VerifiedUtc, string Source = "TMDB",
    int Version = 1, bool SynchronizationFailed = false,
    SourceFailureKind FailureKind = SourceFailureKind.None, string FailureMessage = "",
    int? HttpStatus = null, string? Language = null)
{
    /// <summary>When the source last answered with data: null for a failed synchronization.</summary>
    public DateTime? SuccessfulAtUtc => SynchronizationFailed ? null : VerifiedUtc;
}

public static class SourceData
{
    public static bool IsVerified(SourceDataEvidence? evidence) =>
        evidence is
        {
            Version: 1,
            Source: "TMDB",
            VerifiedUtc.Ticks: > 0
        } && evidence.VerifiedUtc <= DateTime.UtcNow.AddMinutes(5);

    /// <summary>
    /// A null dictionary or a missing key gives false here and in IsUnavailable, so absent evidence
    /// counts as neither available nor unavailable.
    /// </summary>
    public static bool IsAvailable(
        IReadOnlyDictionary<string, SourceDataEvidence> data,
        string key) =>
        data is not null
            && data.TryGetValue(key, out var evidence)
            && IsVerified(evidence)
            && evidence.Availability == SourceDataAvailability.Available;

    public static bool IsUnavailable(
        IReadOnlyDictionary<string, SourceDataEvidence> data,
        string key) =>
        data is not null && data.TryGetValue(key, out var evidence) && evidence is
        {
            Version: 1,
            Source: "TMDB",
            VerifiedUtc.Ticks: > 0
        } && evidence.VerifiedUtc <= DateTime.UtcNow.AddMinutes(5)
            && evidence.Availability == SourceDataAvailability.Unavailable;

    public static SourceDataEvidence Verified(bool available) => new(
        available ? SourceDataAvailability.Available : SourceDataAvailability.Unavailable,
        DateTime.UtcNow);

    /// <summary>
    /// Rejects blank titles and bare numbering in either spelling, e.g. " episode 3 " with number 3
    /// trims to "episode 3", matches "Episode 3" ignoring case, and returns false.
    /// </summary>
    public static bool HasDescriptiveEpisodeTitle(string? title, int? number)
    {
        var trimmed = title?.Trim();
        return !string.IsNullOrWhiteSpace(trimmed)
        && !trimmed.Equals($"Épisode {number}", StringComparison.OrdinalIgnoreCase)
        && !trimmed.Equals($"Episode {number}", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only verified Unavailable evidence can be due, once it is older than 30 days; Available
    /// evidence never is.
    /// </summary>
    public static bool IsRevalidationDue(SourceDataEvidence evidence) =>
        IsVerified(evidence)
        && evidence.Availability == SourceDataAvailability.Unavailable
        && DateTime.UtcNow - evidence.VerifiedUtc > TimeSpan.FromDays(30);
}
