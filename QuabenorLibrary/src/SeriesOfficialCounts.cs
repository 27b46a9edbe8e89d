/*
 * Derives a series' official season and episode counts from cached remote metadata and wraps them,
 * with a diagnostic text, in a summary that says whether the numbers need validation. Calculate
 * drives the work. It first rejects facts that belong to another series or lack a complete
 * series-detail definition set, and falls back to last-known counts where it can. Otherwise it
 * builds canonical regular seasons through CanonicalDefinitions, which uses UniqueEpisodes counts
 * for each season that HasDetailedResponse accepts. It then cross-checks declared sums, reported
 * totals and duplicates to set the mismatch flag, and may swap in a previously validated total.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FusePlayer.Services;

internal static class SeriesOfficialCounts
{
    /// <summary>
    /// Drops negative numbers, sorts by number and keeps the first episode per number, then
    /// collapses again by a positive TmdbId, or else by number. For example, episodes 1 and 2 that
    /// both carry TmdbId 7 reduce to episode 1 alone.
    /// </summary>
    internal static IEnumerable<CollectionEpisode> UniqueEpisodes(CollectionSeasonFacts season) => season.Episodes
        .Where(item => item.Number >= 0).OrderBy(item => item.Number)
        .DistinctBy(item => item.Number).DistinctBy(item => item.TmdbId > 0
            ? "id:" + item.TmdbId
            : "number:" + item.Number);
    /// <summary>
    /// All four conditions must hold: the season exists, its response was complete, it came from
    /// this same series, and it has a positive remote season ID.
    /// </summary>
    internal static bool HasDetailedResponse(SeriesCollectionFacts facts, int number) =>
        facts.Seasons.TryGetValue(number, out var season) && season.CompleteResponse &&
        season.SourceSeriesId == facts.SeriesId && season.RemoteSeasonId > 0;
    /// <summary>
    /// Keeps only regular seasons, taking the first definition per number in ascending order.
    /// Detailed seasons get their de-duplicated episode count, and the rest keep the declared
    /// count.
    /// </summary>
    internal static CollectionSeasonDefinition[] CanonicalDefinitions(SeriesCollectionFacts facts) => facts
        .Definitions.Where(item => item.Number > 0).GroupBy(item => item.Number)
        .OrderBy(group => group.Key)
        .Select(group => group.First())
        .Select(item => HasDetailedResponse(facts, item.Number)
            ? item with { EpisodeCount = UniqueEpisodes(facts.Seasons[item.Number]).Count() }
            : item).ToArray();
    internal static SeriesOfficialCountSummary Calculate(SeriesCollectionFacts facts, int seriesId)
    {
        // With null facts, facts?.SeriesId is null and so differs from seriesId, which sends null
        // input into this branch.
        if (facts?.SeriesId != seriesId || !facts.DefinitionsComplete ||
            facts.DefinitionSource != "TMDBSeriesDetail" || facts.DefinitionObservedUtc == default)
        {
            // The reasons are checked in order: a non-positive ID wins, then missing facts, and
            // anything else means the structure is unavailable.
            var reason = seriesId <= 0 ? "MissingRemoteAssociation"
                : facts is null ? "RemoteDetailsNeverFetched"
                : "RemoteStructureUnavailable";
            // A cached checkpoint is reused only when the facts and the cache both match this
            // series and at least one cached count is non-negative. Negative counts are returned
            // as null.
            if (facts?.SeriesId == seriesId && facts.LastKnownCounts is { SeriesId: var cachedSeriesId } cached
                && cachedSeriesId == seriesId
                && ((cached.Seasons ?? -1) >= 0 || (cached.Episodes ?? -1) >= 0))
            {
                return cached with
                {
                    Seasons = (cached.Seasons ?? -1) >= 0 ? cached.Seasons : null,
                    Episodes = (cached.Episodes ?? -1) >= 0 ? cached.Episodes : null,
                    NeedsValidation = true,
                    ValidationReason = cached.Source == "HistoricalTMDBSeasonCache"
                        ? "MigrationMissingValue" : reason
                };
            }
            // With nothing usable, the result has no counts, source "Unknown", and validation
            // required.
            return new(seriesId, null, null, null, default, "Unknown", false,
                reason + " : aucune structure officielle exploitable pour cette identité ; aucun recours aux fichiers détenus.", true, reason);
        }
        // The declared side prefers ReportedSeasons over Definitions, keeping the first entry per
        // season number.
        var declaredSource = (facts.ReportedSeasons ?? facts.Definitions)
            .Where(item => item.Number > 0).GroupBy(item => item.Number)
            .Select(group => group.First()).ToArray();
        var canonical = CanonicalDefinitions(facts);
        // The sums use long, and each negative count is clamped to zero, so large totals cannot
        // wrap an int.
        var regularDeclared = declaredSource.Sum(item => (long)Math.Max(0, item.EpisodeCount));
        var officialRegularTotal = canonical.Sum(item => (long)Math.Max(0, item.EpisodeCount));
        var specials = (facts.ReportedSeasons ?? facts.Definitions).Where(item => item.Number == 0)
            .GroupBy(item => item.Number).Select(group => group.First())
            .Sum(item => Math.Max(0, item.EpisodeCount));
        var special = facts.SpecialSeason;
        if (special is { CompleteResponse: true } && special.SourceSeriesId == seriesId && special.RemoteSeasonId > 0)
            specials = UniqueEpisodes(special).Count();
        // This flag is set when the same season number is listed with different episode counts.
        var contradictoryDuplicates = (facts.ReportedSeasons ?? facts.Definitions).GroupBy(item => item.Number)
            .Any(group => group.Select(item => item.EpisodeCount).Distinct().Count() > 1);
        // This flag is set when a canonical season's detailed episode list holds duplicate numbers
        // or IDs.
        var contradictoryComplete = facts.Seasons.Any(pair => canonical.Any(item => item.Number == pair.Key) &&
            pair.Value.Episodes.Count != UniqueEpisodes(pair.Value).Count());
        // The reported total may include specials. For example, with 20 regular episodes, 2
        // specials and a reported total of 22, this is true, so 22 versus 20 is not counted as a
        // mismatch.
        var globalTotal = specials > 0 && facts.ReportedEpisodeCount == regularDeclared + specials;
        contradictoryDuplicates |= contradictoryComplete;
        var mismatch = contradictoryDuplicates
            || (facts.ReportedSeasons ?? facts.Definitions).Any(item => item.EpisodeCount < 0 || item.Number < 0)
            || (facts.ReportedEpisodeCount is { } declaredEpisodes && declaredEpisodes != regularDeclared && !globalTotal)
            || (facts.ReportedSeasonCount is { } declaredSeasons && declaredSeasons != declaredSource.Length)
              || regularDeclared != officialRegularTotal;
        // This is true when there are no canonical seasons, because All returns true on an empty
        // sequence.
        var detailsComplete = canonical.All(item => HasDetailedResponse(facts, item.Number));
        // A sum above int.MaxValue becomes null, and a non-negative last-known episode count for
        // this series then fills the gap.
        var aggregateOverflow = officialRegularTotal > int.MaxValue;
        var regularTotal = aggregateOverflow ? null : (int?)officialRegularTotal;
        if (regularTotal is null && facts.LastKnownCounts is { SeriesId: var cachedCountSeriesId } lastKnown
            && lastKnown.Episodes is int cachedOfficialTotal && cachedOfficialTotal >= 0
            && cachedCountSeriesId == seriesId)
            regularTotal = lastKnown.Episodes;
        // Seasons are compared with the local date and are used only in the diagnostic text.
        var futureSeasons = canonical
            .Where(item => SeriesCollectionCompleteness.TryAirDate(item.AirDate, out var airDate)
                && airDate > DateOnly.FromDateTime(DateTime.Today))
            .Select(item => item.Number);
        var source = detailsComplete ? "TMDBRegularSeasonDetails" : "TMDBRegularSeasonSummaries";
        var count = facts.DefinitionObservedUtc;
        // On a mismatch without full details, a checkpoint that needs no validation supplies the
        // total, the source tag and the timestamp.
        if (mismatch && !detailsComplete && facts.LastKnownCounts is { NeedsValidation: false } counts
            && counts.Episodes is int countedEpisodes && countedEpisodes >= 0
            && counts.SeriesId == seriesId)
        {
            regularTotal = counts.Episodes;
            source = $"{counts.Source}:LastValidatedDuringReconciliation";
            count = counts.ObservedUtc;
        }
        // This string lists the fetch time of each canonical season that has detail data.
        var detailStates = string.Join(';', facts.Seasons.Where(pair => canonical.Any(item => item.Number == pair.Key))
            .Select(pair => $"S{pair.Key}={pair.Value.ObservedUtc:O}"));
        var details = $"TMDB Series ID : {seriesId}\nSource : {source}\nRécupération racine UTC : {facts.DefinitionObservedUtc:O}\n" +
            $"number_of_seasons : {(facts.ReportedSeasonCount is { } rs ? rs.ToString() : "non capturé (cache historique)")}\n" +
            $"number_of_episodes : {(facts.ReportedEpisodeCount is { } re ? re.ToString() : "non capturé (cache historique)")}\n" +
            "Saisons déclarées : " + string.Join(';', (facts.ReportedSeasons ?? facts.Definitions)
                .Select(item => $"S{item.Number}={item.EpisodeCount}")) + "\n" +
            $"Récupération des détails UTC : {detailStates}\nSomme régulière déclarée : {regularDeclared}\nSomme avec spéciaux : {regularDeclared + specials}\nSpéciaux : {specials}\n" +
            $"Total global incluant exactement les spéciaux : {globalTotal}\n" +
            $"Saisons futures incluses dans l'officiel : {string.Join(',', futureSeasons)}\n" +
            $"Structure canonique : {string.Join(';', canonical.Select(item => $"S{item.Number}={item.EpisodeCount}"))}\n" +
            $"Total retenu : {(regularTotal is int total ? total.ToString() : "inconnu — synchronisation détaillée requise")}\n" +
            $"Dernier checkpoint connu : saisons={facts.LastKnownCounts?.Seasons}, épisodes={facts.LastKnownCounts?.Episodes}, UTC={facts.LastKnownCounts?.ObservedUtc:O}\n" +
            "Politique : officiel connu, sans Saison 0 ni total local ; détails uniques prioritaires, futurs inclus.\n" +
            $"Détails complets : {detailsComplete}\nDoublons contradictoires : {contradictoryDuplicates || contradictoryComplete}";
        // The reason is checked in order: a null total, then a mismatch, otherwise a zero or empty
        // count. Specials are reported only when reported seasons or a special season exist.
        var needs = mismatch || canonical.Length == 0 || regularTotal is null || regularTotal == 0;
        return new(seriesId, canonical.Length, regularTotal,
            facts.ReportedSeasons is not null || facts.SpecialSeason is not null ? specials : null,
            count, source, mismatch, details, needs, needs
                ? regularTotal is null ? "MetadataCountOverflow" : mismatch ? "MetadataCountMismatch" : "ZeroRemoteCount"
                : null);
    }
}
