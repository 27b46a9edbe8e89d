/*
 * Immutable record of a series' season, episode and special counts, observed at one time.
 */
using System;

namespace FusePlayer.Services {
    /// <summary>
    /// Counts may be null; validation fields default to not needed.
    /// </summary>
    internal sealed record SeriesOfficialCountSummary(
        int SeriesId,
        int? Seasons,
        int? Episodes,
        int? Specials,
        DateTime ObservedUtc,
        string? Source,
        bool SourceMismatch,
        string? Details,
        bool NeedsValidation = false,
        string? ValidationReason = null);
}
