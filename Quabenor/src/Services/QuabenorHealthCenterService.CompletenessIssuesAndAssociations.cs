/*
 * Turns a library's local-data validation view into health issues, sends user synchronization
 * requests either to the standard path or to local-data repair, and renders stored association
 * text through localized formats. ProjectCompleteness merges each incomplete unit's causes by
 * target into issues whose ids are hashes; a reconciliation step recomputes those hashes to count
 * units that no issue explains. SynchronizeSelectionAsync first passes non-completeness issues to
 * the existing synchronization methods, then repairs the distinct local-data targets. A finally
 * block then re-evaluates availability for each indexed library, even if the repair throws.
 * DisplayAssociation and its helpers strip French prefixes and trailing season and episode numbers
 * before formatting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FusePlayer.Models;

namespace FusePlayer.Services;

internal sealed partial class QuabenorHealthCenterService
{
    /// <summary>
    /// When the view has no per-unit detail, no causes are available. A zero incomplete count then
    /// yields no issues, and any other count yields one warning asking for a recheck, keyed by
    /// library and language.
    /// </summary>
    static QuabenorHealthIssue[] ProjectCompleteness(LocalDataValidationView view, string libraryName)
    {
        if (view.IncompleteUnits is null)
        {
            return view.Summary.Incomplete == 0
                ? []
                : [new(
                    LocalDataValidationStore.Hash("legacy-completeness|" + view.LibraryKey + "|" + view.Language),
                    CompletenessRule, QuabenorHealthCategory.UserActionRequired, QuabenorHealthSeverity.Warning,
                    "État de données locales incohérent — ancien résultat à revérifier",
                    $"{view.Summary.Complete} / {view.Summary.Total} : ce résultat ancien ne conservait pas ses causes. " +
                    "La revérification incrémentale identifie les éléments concernés ; Synchroniser permet de la reprendre.",
                    "", "", "", "", "", libraryName, "", "", "", new[] { libraryName }, "", default, "", "À revérifier", null, "", null, view.CheckedUtc, "", "", null, false, null, view.LibraryKey)];
        }
        // A unit counted incomplete but carrying no causes gets a synthetic InternalConsistency
        // cause, so it still yields an issue instead of dropping out of the grouping below.
        var units = view.IncompleteUnits.Select(unit => unit.Causes.Length != 0 ? unit : unit with
        {
            Causes = [new(
                "État de données locales incohérent",
                false,
                "L’unité est comptée incomplète mais son checkpoint ne possède aucune cause. " +
                $"État={unit.State}; Media IDs={string.Join(',', unit.Media.Select(member => member.MediaId))}",
                SynchronizationDataState.Unknown,
                null,
                false,
                SourceFailureKind.InternalConsistency,
                "",
                LocalDataFileState.None,
                false)]
        }).ToArray();
        // The grouping key is the cause's target key when it has one, otherwise unit key plus
        // cause name. The same target missing in two units therefore merges into one issue listing
        // both unit keys, while untargeted causes stay separate per unit.
        var projected = units.SelectMany(unit => unit.Causes.Select(cause => (unit, cause)))
            .GroupBy(pair => pair.cause.Target?.Key ?? pair.unit.Key + "|" + pair.cause.Name)
            .Select(group =>
            {
                var pair = group.First();
                var target = pair.cause.Target;
                // A media target (person 0, no season) keeps members whose id matches or whose
                // path matches case-insensitively. A season target keeps that season's members
                // plus members with no season. Otherwise all of the unit's media are kept.
                // Duplicates collapse on media id, or on path when the id is empty.
                var members = group.SelectMany(pair =>
                        pair.cause.Target is { PersonId: 0, SeasonNumber: null } mediaTarget
                            ? pair.unit.Media.Where(member => member.MediaId == mediaTarget.Identity ||
                                member.Path.Equals(mediaTarget.MediaPath, StringComparison.OrdinalIgnoreCase))
                            : pair.cause.Target?.SeasonNumber is int seasonNumber
                                ? pair.unit.Media.Where(member => member.SeasonNumber == seasonNumber || member.SeasonNumber is null)
                                : pair.unit.Media)
                    .DistinctBy(member => member.MediaId.Length > 0 ? member.MediaId : member.Path)
                    .ToArray();
                // Prefers the member whose path equals the target's media path, then the first
                // member. It can be null when no member matched, so the fields below fall back to
                // empty strings or the library name.
                var job = members.FirstOrDefault(member =>
                    member.Path.Equals(target?.MediaPath, StringComparison.OrdinalIgnoreCase)) ?? members.FirstOrDefault();
                var mediaIds = members.Select(member => member.MediaId).Where(id => id.Length > 0).Distinct().ToArray();
                // Category, type, source and action come from the first pair's cause only.
                // Severity is the lowest Severity value across every cause in the group.
                var classified = LocalDataProblemClassifier.Classify(pair.cause);
                var causes = group.Select(pair => pair.cause.Name + " : " +
                    pair.cause.StatusLabel + " — " + LocalDataProblemClassifier.Classify(pair.cause).Cause).Distinct().ToArray();
                // These flags feed the status label, checked in this order: a mandatory cause
                // unavailable at source, then a temporary error in any unit, then a needed
                // recheck, otherwise incomplete with action required.
                var unavailable = group.Any(pair => pair.unit.State == LocalDataCompletenessState.TemporaryError);
                var indexing = group.Any(pair => pair.unit.State == LocalDataCompletenessState.NeedsRecheck);
                return new QuabenorHealthIssue(
                    LocalDataValidationStore.Hash("local-data-completeness|" + view.LibraryKey + "|" + view.Language + "|" + group.Key),
                    CompletenessRule,
                    classified.Category,
                    group.Min(pair => LocalDataProblemClassifier.Classify(pair.cause).Severity),
                    pair.cause.Name,
                    string.Join("\n", causes),
                    target?.PersonId > 0 ? target.PersonId.ToString() : job?.MediaId ?? "",
                    job?.Path ?? "", "", "", "", job?.Title ?? libraryName,
                    classified.Type,
                    job?.MediaId ?? "",
                    $"Library ID : {view.LibraryKey}\nLangue : {view.Language}\nMedia IDs : {string.Join(", ", mediaIds)}\n" +
                    $"Types : {string.Join(", ", members.Select(m => m.MediaType).Distinct())}\n" +
                    $"Unités : {string.Join(", ", group.Select(pair => pair.unit.Key).Distinct())}\nChamp : {target?.Field ?? pair.cause.Name}\n" +
                    $"Catégorie : {QuabenorHealthIssue.LabelForCategory(classified.Category)}\nSous-type : {classified.Type}\n" +
                    $"Source : {classified.Source}\nAction : {classified.Action}\nÉtat : {pair.cause.SynchronizationState}\n" +
                    $"Cause technique : {classified.Cause}\nFichier : {pair.cause.ResourcePath}\nValidation fichier : {pair.cause.FileState}\n" +
                    $"Requis à la source : {pair.cause.RequiredAtSource}\nVérification : {view.CheckedUtc:O}",
                    [libraryName],
                    string.Join("\n", members.Select(member => member.Title + " — " + member.Path)),
                    target?.PersonId > 0 ? target.PersonId : default(int?),
                    "",
                    pair.cause.IsUnavailableAtSource ? "UnavailableAtSource — obligatoire" :
                        unavailable ? pair.cause.StatusLabel :
                        indexing ? "À revérifier" : "Incomplet — action requise",
                    group.Select(pair => pair.cause.Name).Distinct().ToArray(), view.Language, null,
                    group.Max(pair => pair.unit.CheckedUtc), classified.Source, classified.Action, mediaIds, pair.cause.SourceVerifiedAvailable,
                    group.Select(pair => pair.cause.Target).OfType<LocalAvailabilityTarget>().DistinctBy(t => t.Key).ToArray(), view.LibraryKey);
            }).ToArray();
        // When the manifest's unit count differs from the summary counter, a critical issue is
        // appended. For example, a counter of 3 against 2 described units adds one issue naming
        // both unit keys.
        if (units.Length != view.Summary.Incomplete)
            projected = [.. projected,
                new(LocalDataValidationStore.Hash("completeness-count-mismatch|" + view.LibraryKey), CompletenessRule,
                    QuabenorHealthCategory.UserActionRequired, QuabenorHealthSeverity.Critical, "Compteur de données locales incohérent",
                    $"Le compteur indique {view.Summary.Incomplete} unité(s) incomplète(s), mais le manifeste en décrit {units.Length}. Revérifier la médiathèque.",
                    "", "", "", "", "", libraryName, "", "",
                    $"Library ID : {view.LibraryKey}\nSummary : {view.Summary}\nUnités : {string.Join(',', units.Select(unit => unit.Key))}",
                    [libraryName], "", default(int?), "", "", null, "", null, default, "", "", null, false, null, view.LibraryKey)];
        // The hash formula below must stay identical to the issue id built above. A unit counts as
        // unexplained when it has no media, or when none of its causes maps to a projected id.
        var projectedIds = projected.Select(issue => issue.Id).ToHashSet(StringComparer.Ordinal);
        var reconciliation = units.Where(unit =>
            unit.Media.Length == 0 || !unit.Causes.Any(cause => projectedIds.Contains(LocalDataValidationStore.Hash("local-data-completeness|" +
                view.LibraryKey + "|" + view.Language + "|" + (cause.Target?.Key ?? unit.Key + "|" + cause.Name)))))
            .ToArray();
        // The mismatch trace is written only when counts disagree or some unit is unexplained. The
        // self-check trace after it is written on every call.
        if (units.Length != view.Summary.Incomplete || reconciliation.Length != 0)
            BackgroundSchedulerTrace.Event("CompletenessDiagnosticMismatch", $"library={view.LibraryKey} incomplete={view.Summary.Incomplete} " +
                $"units={units.Length} diagnostics={projected.Length} unexplained={reconciliation.Length} reason=checkpoint-membership " +
                string.Join(";", reconciliation.Select(unit => $"unit={unit.Key} media_ids={string.Join(',', unit.Media.Select(m => m.MediaId))} state={unit.State} fields={string.Join(',', unit.Causes.Select(c => c.Name))}")));
        BackgroundSchedulerTrace.Event("LOCAL_DATA_HEALTH_SELF_CHECK",
            $"library={view.LibraryKey} incomplete={view.Summary.Incomplete} explained={units.Length - reconciliation.Length} diagnostics={projected.Length}");
        return projected;
    }

    /// <summary>
    /// When wholeView is true, standard issues go through SynchronizeAll instead of
    /// SynchronizeSelection. Local-data issues always take the repair path.
    /// </summary>
    internal async Task SynchronizeSelectionAsync(IReadOnlyList<QuabenorHealthIssue> issues,
        IReadOnlyList<MediaLibraryData> libraries, bool wholeView = false)
    {
        // If analysis is stopping, nothing runs. The cancellation token is captured before any
        // work so that every scheduled step shares it.
        if (Volatile.Read(ref _analysisStopping) != 0) return;
        var cancellationToken = _completenessCancellation.Token;
        SetCompletenessLibraries(libraries);
        var standard = issues.Where(issue => issue.Rule != CompletenessRule).ToArray();
        if (standard.Length != 0)
        {
            if (wholeView) SynchronizeAll(standard, libraries);
            else SynchronizeSelection(standard, libraries);
        }
        var local = issues.Where(issue => issue.Rule == CompletenessRule).ToArray();
        if (local.Length == 0) return;

        // Targets from all selected issues are merged by key, so a target shared by several issues
        // is repaired once.
        var projectedTargets = local.SelectMany(issue => issue.LocalDataTargets).DistinctBy(target => target.Key).ToArray();
        try
        {
            if (projectedTargets.Length != 0)
                await _completenessRepair.SynchronizeAsync(projectedTargets, "Données locales — Centre de santé").ConfigureAwait(false);
        }
        finally
        {
            // Runs after the repair even when it throws or when there were no targets. The stop
            // flag is checked again before each library.
            foreach (var library in libraries.Where(library => LibraryIndexStore.Exists(library)))
            {
                if (Volatile.Read(ref _analysisStopping) != 0) break;
                // Loads the library index on the SQL resource at user-synchronization priority. A
                // failed fast load returns null, and that library's availability evaluation is
                // skipped.
                var mediaIds = await _scheduler.Schedule("health.local-data-index",
                    BackgroundWorkPriority.UserSynchronization, BackgroundResource.Sql,
                    _ => new LibraryIndexStore().TryLoadFast(library, out var files) ? files : null, cancellationToken: cancellationToken).ConfigureAwait(false);
                if (mediaIds is not null)
                    await LocalAvailabilityService.Shared.EvaluateLibraryAsync(mediaIds, library.Language, _scheduler,
                        BackgroundWorkPriority.UserSynchronization,
                        cancellationToken, libraryKey: LibraryIndexStore.GetLibraryKey(library),
                        libraryName: library.Name).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Library names are tried longest first, so when one name is a prefix of another, such as
    /// "Films" and "Films HD", the longer name matches. Lines without the library prefix are
    /// formatted directly. A library line whose name matches no known library is returned
    /// unchanged.
    /// </summary>
    internal static string DisplayAssociation(QuabenorHealthIssue issue)
    {
        // A null LibraryNames is treated as an empty list.
        var libraries = (issue.LibraryNames ?? []).OrderByDescending(name => name.Length).ToArray();
        return string.Join("\n", issue.Association.Split('\n').Select(line =>
        {
            if (!line.StartsWith("• Médiathèque ", StringComparison.Ordinal)) return DisplayAssociationLine(line);
            foreach (var library in libraries)
            {
                var prefix = "• Médiathèque " + library + " — ";
                if (line.StartsWith(prefix, StringComparison.Ordinal))
                    return LocalizationService.FormatKey("Settings.Health.Association.Library",
                        library, DisplayAssociationLine(line[prefix.Length..]));
            }
            return line;
        }));
    }

    /// <summary>
    /// Maps each known French prefix to its localization key. Series and playlist names also pass
    /// through DisplayAssociationName. Unknown lines are returned as they are.
    /// </summary>
    private static string DisplayAssociationLine(string line)
    {
        if (line.StartsWith("Série : ", StringComparison.Ordinal))
        {
            var value = line["Série : ".Length..];
            // The episode is removed before the season because it is the trailing part. "X ·
            // Saison : 2 · Épisode : 5" yields episode 5 and leaves "X · Saison : 2", which then
            // yields season 2 and leaves "X".
            var episode = TakeAssociationNumber(ref value, " · Épisode : ");
            var season = TakeAssociationNumber(ref value, " · Saison : ");
            var result = LocalizationService.FormatKey("Settings.Health.Association.Series", DisplayAssociationName(value));
            if (season is not null)
                result += " · " + LocalizationService.FormatKey("Settings.Health.Association.Season", season.GetValueOrDefault());
            if (episode is not null)
                result += " · " + LocalizationService.FormatKey("Settings.Health.Association.Episode", episode.GetValueOrDefault());
            return result;
        }
        if (line.StartsWith("Film : ", StringComparison.Ordinal))
            return LocalizationService.FormatKey("Settings.Health.Association.Movie", line["Film : ".Length..]);
        if (line.StartsWith("Média : ", StringComparison.Ordinal))
            return LocalizationService.FormatKey("Settings.Health.Association.Media", line["Média : ".Length..]);
        return line.StartsWith("Playlist : ", StringComparison.Ordinal)
            ? LocalizationService.FormatKey("Settings.Health.Association.Playlist", DisplayAssociationName(line["Playlist : ".Length..]))
            : line;
    }

    /// <summary>
    /// Parses the text after the last separator using NumberStyles.None, so only plain digits are
    /// accepted. On success the tuple assigns the truncated text back before returning the number.
    /// On failure, as in "X · Épisode : 5a", the text is left unchanged and null is returned.
    /// </summary>
    private static int? TakeAssociationNumber(ref string text, string separator)
    {
        var index = text.LastIndexOf(separator, StringComparison.Ordinal);
        return index >= 0 && int.TryParse(text.AsSpan(index + separator.Length), System.Globalization.NumberStyles.None,
            CultureInfo.InvariantCulture, out var number) ? (text = text[..index], number).number : null;
    }

    /// <summary>
    /// Only this exact placeholder is replaced with the localized "name unavailable" text. Any
    /// other name passes through unchanged.
    /// </summary>
    private static string DisplayAssociationName(string name) =>
        name == "nom local indisponible" ? LocalizationService.GetKey("Settings.Health.Association.NameUnavailable") : name;
}
