/*
 * Two immutable records hold the outcome of a library availability check: counts that are turned
 * into localized summary text, plus the incomplete paths, targets and an optional media result.
 */
using System.Collections.Generic;

namespace FusePlayer.Services;

internal sealed record LibraryAvailabilitySummary(int Complete, int Total, int Errors, int Stale, int Incomplete)
{
    internal string Label =>
        LocalizationService.FormatKey("Library.Availability.Summary", Complete, Total);

    /// <summary>
    /// Arguments go in as Incomplete, Errors, Stale, which differs from the record's parameter
    /// order.
    /// </summary>
    internal string Details =>
        LocalizationService.FormatKey("Library.Availability.SummaryDetails", Incomplete, Errors, Stale);
}

/// <summary>
/// MediaResult is null unless the caller supplies it.
/// </summary>
internal sealed record LibraryAvailabilityEvaluation(
    LibraryAvailabilitySummary Summary,
    IReadOnlyList<string> IncompletePaths,
    IReadOnlyList<LocalAvailabilityTarget> Targets,
    LocalAvailabilityResult? MediaResult = null);
