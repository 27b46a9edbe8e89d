/*
 * Turns local availability results into a completeness view of a media library. Causes picks the
 * items that are not ready, and State sorts an incomplete result into error, actionable or
 * recheck. Describe turns one entry into an incomplete unit. Snapshot builds a whole view from all
 * entries. UpdateKnownUnit folds one re-checked entry into an existing view, replacing any preview
 * that shares its key or any of its paths, and recounts the summary.
 */
using System.IO;
using System.Security.Cryptography;
using FusePlayer.Models;

namespace FusePlayer.Services;

internal static class LocalDataCompleteness
{
    /// <summary>
    /// When BlockingItems is non-null it replaces Items entirely, so a not-ready item found only in
    /// Items is not reported as a cause.
    /// </summary>
    internal static LocalAvailabilityItem[] Causes(LocalAvailabilityResult result) =>
        (result.BlockingItems ?? result.Items).Where(item => !item.Ready).ToArray();

    /// <summary>
    /// The checks run in order: a complete result wins over an error state, and an error state wins
    /// over the cause scan.
    /// </summary>
    internal static LocalDataCompletenessState State(LocalAvailabilityResult result)
    {
        if (result.IsComplete)
            return LocalDataCompletenessState.Complete;
        if (result.State == LocalAvailabilityState.Error)
            return LocalDataCompletenessState.TemporaryError;
        // A result is actionable if any cause is still searching or downloading, or has no Target.
        // If every cause has a target and neither state applies, it needs a recheck.
        return Causes(result).Any(item => item.SynchronizationState is SynchronizationDataState.Searching or SynchronizationDataState.Downloading ||
            item.Target is null)
            ? LocalDataCompletenessState.IncompleteActionable
            : LocalDataCompletenessState.NeedsRecheck;
    }

    internal static LocalDataIncompleteUnit Describe(LocalDataValidationEntry entry)
    {
        var causes = Causes(entry.Result);
        // With no cause found, a synthetic item is built with a null Target and the
        // InternalConsistency failure kind, carrying the observed state, fields and file sizes as
        // evidence.
        if (causes.Length == 0)
        {
            // Every incomplete result must name its blocking leaf.  Fail closed
            // with the observed evidence if that invariant is ever violated.
            BackgroundSchedulerTrace.Event("CompletenessDiagnosticMismatch",
                $"unit={entry.Key} paths={string.Join('|', entry.Paths)} state={entry.Result.State} fields=none diagnostics=0 reason=missing-leaf-evidence");
            causes = [new LocalAvailabilityItem(
                "État de données locales incohérent",
                false,
                "Le résultat précédent ne contient pas de cause vérifiable. Relancer la vérification locale.\n" +
                $"État de complétion : {entry.Result.State}; cache : {entry.Status}; version : {entry.Version}; signature DB/métadonnées : {entry.Signature}\n" +
                "Champs vérifiés : " + string.Join("; ", entry.Result.Items.Select(item => item.Name + "=" + item.StatusLabel)) +
                "\nFichiers observés (taille à la vérification) : " + string.Join("; ", entry.Artifacts.Select(item => item.Path + "=" + item.Length)) +
                "\nContexte : " + entry.Result.Explanation,
                SynchronizationDataState.Unknown,
                null,
                false,
                SourceFailureKind.InternalConsistency,
                "",
                LocalDataFileState.None,
                false)];
        }
        // This check catches the synthetic cause and forces NeedsRecheck. Without it, State would
        // return IncompleteActionable because that cause's Target is null.
        var state = causes.Any(cause => cause.Target is null &&
                cause.FailureKind == SourceFailureKind.InternalConsistency)
            ? LocalDataCompletenessState.NeedsRecheck
            : State(entry.Result);
        // When the entry has no media, one record is built per path, using the file name without
        // its extension.
        var media = entry.Media ??
            entry.Paths.Select(path => new LocalDataMedia("", path, Path.GetFileNameWithoutExtension(path), "", null, null)).ToArray();
        return new(entry.Key, state, media, causes, entry.Result.Explanation, entry.CheckedUtc);
    }

    internal static LocalDataValidationView Snapshot(string libraryKey, string language, string libraryName,
        IReadOnlyCollection<LocalDataValidationEntry> entries, string? folderStamp)
    {
        // Only incomplete entries are described. Complete ones appear only in the previews.
        var incomplete = entries.Where(entry => !entry.Result.IsComplete).Select(Describe).ToArray();
        // The ready count is the total minus the incomplete count. For example, 10 entries with 3
        // incomplete give 7 of 10.
        var summary = new LibraryAvailabilitySummary(
            entries.Count - incomplete.Length, entries.Count,
            entries.Count(entry => entry.Result.State == LocalAvailabilityState.Error),
            entries.Count(entry => entry.Result.State == LocalAvailabilityState.Stale),
            incomplete.Length);
        return new(libraryKey, language, summary, DateTime.UtcNow, null, folderStamp, incomplete, libraryName,
            entries.Select(entry => new LocalDataMediaPreview(entry.Key, entry.Paths, entry.Result.State,
                entry.Result.Explanation, entry.CheckedUtc)).ToArray());
    }

    internal static LocalDataValidationView UpdateKnownUnit(LocalDataValidationView previous,
        LocalDataValidationEntry entry)
    {
        // Paths are compared ignoring case, while keys are compared ordinally.
        var matchingPaths = entry.Paths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var existingPreviews = previous.MediaPreviews ??
            throw new ArgumentException("A verified preview index is required.", nameof(previous));
        // Every previous unit with the same key, or sharing any path with the entry, is dropped.
        // This keeps a unit whose key changed but whose path stayed from being counted twice.
        var replacing = existingPreviews
            .Where(unit => unit.Key == entry.Key || unit.Paths.Any(matchingPaths.Contains))
            .Select(unit => unit.Key).ToHashSet(StringComparer.Ordinal);
        var mediaPreviews = existingPreviews
            .Where(unit => !replacing.Contains(unit.Key))
            .Append(new LocalDataMediaPreview(entry.Key, entry.Paths, entry.Result.State,
                entry.Result.Explanation, entry.CheckedUtc)).ToArray();
        // Incomplete units under replaced keys are removed as well. The entry is added back only
        // if it is still incomplete.
        var incomplete = (previous.IncompleteUnits ?? []).Where(unit => !replacing.Contains(unit.Key)).ToList();
        if (!entry.Result.IsComplete)
            incomplete.Add(Describe(entry));

        // The summary is recounted from the previews rather than carried over. Every preview not
        // in the Complete state counts as not ready, and LastError is cleared.
        var ready = mediaPreviews.Count(unit => unit.State == LocalAvailabilityState.Complete);
        return previous with
        {
            Summary = new(ready, mediaPreviews.Length,
                mediaPreviews.Count(unit => unit.State == LocalAvailabilityState.Error),
                mediaPreviews.Count(unit => unit.State == LocalAvailabilityState.Stale),
                mediaPreviews.Length - ready),
            CheckedUtc = DateTime.UtcNow, MediaPreviews = mediaPreviews,
            IncompleteUnits = incomplete.ToArray(), LastError = null
        };
    }

}
