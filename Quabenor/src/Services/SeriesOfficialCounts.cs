/*
 * Works out the official season and episode counts for one series from collected remote metadata.
 * Calculate first checks that the facts match the requested series and come from a complete
 * definition of source "TMDBSeriesDetail". If they don't, it returns a stored checkpoint marked
 * for validation, or an unknown result. Otherwise it removes duplicate declared seasons and,
 * through CanonicalDefinitions, HasDetailedResponse and UniqueEpisodes, swaps summary counts for
 * unique detailed counts. It then flags any disagreements and builds a French explanation. Season
 * 0 is counted apart as specials and never enters the total.
 */
namespace FusePlayer.Services;

internal static class SeriesOfficialCounts
{
    /// <summary>
    /// Drops negative numbers, keeps the first entry for each number, then drops later entries that
    /// repeat a positive TmdbId. Entries whose TmdbId is not positive are keyed by their number
    /// instead. For example, 1(id 5), 2(id 5), 3(id 0) yields episodes 1 and 3.
    /// </summary>
    internal static IEnumerable<CollectionEpisode> UniqueEpisodes(CollectionSeasonFacts season) => season.Episodes
        .Where(item => item.Number >= 0)
        .OrderBy(item => item.Number)
        .DistinctBy(item => item.Number)
        .DistinctBy(item => item.TmdbId > 0 ? "id:" + item.TmdbId : "number:" + item.Number);

    /// <summary>
    /// A season counts as detailed only if it is present, its response is complete, it came from
    /// this same series, and its remote season id is positive.
    /// </summary>
    internal static bool HasDetailedResponse(SeriesCollectionFacts facts, int number) =>
        facts.Seasons.TryGetValue(number, out var season)
        && season.CompleteResponse
        && season.SourceSeriesId == facts.SeriesId
        && season.RemoteSeasonId > 0;

    /// <summary>
    /// Keeps only regular seasons in ascending order. When a number is declared more than once, the
    /// first declaration in source order wins. Its EpisodeCount is replaced by the unique detailed
    /// count whenever a qualifying detailed response exists.
    /// </summary>
    internal static CollectionSeasonDefinition[] CanonicalDefinitions(SeriesCollectionFacts facts) => facts.Definitions
        .Where(item => item.Number > 0)
        .GroupBy(item => item.Number)
        .OrderBy(group => group.Key)
        .Select(group => group.First())
        .Select(item => !HasDetailedResponse(facts, item.Number)
            ? item
            : item with { EpisodeCount = UniqueEpisodes(facts.Seasons[item.Number]).Count() })
        .ToArray();

    internal static SeriesOfficialCountSummary Calculate(SeriesCollectionFacts facts, int seriesId)
    {
        if (facts is null || facts.SeriesId != seriesId || !facts.DefinitionsComplete
            || facts.DefinitionSource != "TMDBSeriesDetail"
            || facts.DefinitionObservedUtc == default)
        {
            // A non-positive seriesId gives MissingRemoteAssociation even when facts is null.
            string reason = seriesId <= 0 ? "MissingRemoteAssociation"
                : facts is null ? "RemoteDetailsNeverFetched"
                : "RemoteStructureUnavailable";
            // A checkpoint is reused only if it belongs to this series and at least one of its two
            // counts is non-negative.
            if (facts?.SeriesId == seriesId && facts.LastKnownCounts is { SeriesId: var identity } checkpoint
                && identity == seriesId && (checkpoint.Seasons is >= 0 || checkpoint.Episodes is >= 0))
            {
                // Negative counts become null. A HistoricalTMDBSeasonCache checkpoint reports
                // MigrationMissingValue in place of the guard reason.
                return checkpoint with
                {
                    Seasons = checkpoint.Seasons is < 0 ? null : checkpoint.Seasons,
                    Episodes = checkpoint.Episodes is < 0 ? null : checkpoint.Episodes,
                    NeedsValidation = true,
                    ValidationReason = checkpoint.Source == "HistoricalTMDBSeasonCache"
                        ? "MigrationMissingValue" : reason
                };
            }
            return new SeriesOfficialCountSummary(seriesId, null, null, null, default, "Unknown", false,
                reason + " : aucune structure officielle exploitable pour cette identité ; aucun recours aux fichiers détenus.", true, reason);
        }
        // The separately reported seasons take precedence over the definitions when present.
        var declared = facts.ReportedSeasons ?? facts.Definitions;
        var reported = declared
            .Where(item => item.Number > 0).GroupBy(item => item.Number).Select(group => group.First()).ToArray();
        var canonical = CanonicalDefinitions(facts);
        // Both sums clamp negatives to zero and use long, so a total above int.MaxValue can be
        // detected further down.
        long regularReportedLong = reported.Sum(item => Math.Max(0L, item.EpisodeCount));
        long regularCanonicalLong = canonical.Sum(item => Math.Max(0L, item.EpisodeCount));
        int special = declared
            .Where(item => item.Number == 0).GroupBy(item => item.Number).Select(group => group.First())
            .Sum(item => Math.Max(0, item.EpisodeCount));
        // A valid detailed special season replaces the declared Season 0 count.
        if (facts.SpecialSeason is { } specialSeason
            && specialSeason.CompleteResponse && specialSeason.SourceSeriesId == seriesId && specialSeason.RemoteSeasonId > 0)
            special = UniqueEpisodes(specialSeason).Count();
        // Repeated declarations of a number count only when their episode counts differ. Identical
        // repeats are accepted.
        bool duplicatedSeasonDeclaration = declared.GroupBy(item => item.Number)
            .Any(group => group.Select(item => item.EpisodeCount).Distinct().Count() > 1);
        bool duplicatedEpisodeResponse = facts.Seasons.Any(pair => canonical.Any(item => item.Number == pair.Key)
            && pair.Value.Episodes.Count != UniqueEpisodes(pair.Value).Count());
        // Example: 20 regular episodes, 2 specials and a reported total of 22 mean the reported
        // total includes specials, so no mismatch is raised.
        bool totalIncludesSpecials = special > 0 && facts.ReportedEpisodeCount == regularReportedLong + special;
        // The last clause fires when a detailed response changed some season's count.
        bool metadataDisagrees = duplicatedSeasonDeclaration || duplicatedEpisodeResponse || declared.Any(item => item.EpisodeCount < 0 || item.Number < 0)
            || (facts.ReportedEpisodeCount is { } reportedEpisodes && reportedEpisodes != regularReportedLong && !totalIncludesSpecials)
            || (facts.ReportedSeasonCount is { } reportedSeasons && reportedSeasons != reported.Length) || regularReportedLong != regularCanonicalLong;
        bool allDetailsComplete = canonical.All(item => HasDetailedResponse(facts, item.Number));
        // On overflow, the total falls back to a non-negative checkpoint for this series, or else
        // stays null.
        int? total = regularCanonicalLong <= int.MaxValue ? (int)regularCanonicalLong : null;
        if (total is null && facts.LastKnownCounts is { Episodes: >= 0 } overflowCheckpoint && overflowCheckpoint.SeriesId == seriesId)
            total = overflowCheckpoint.Episodes;
        // Compared with the local date. Used only in the explanation text.
        var future = canonical
            .Where(item => SeriesCollectionCompleteness.TryAirDate(item.AirDate, out var parsed) && parsed > DateOnly.FromDateTime(DateTime.Today))
            .Select(item => item.Number);
        string source = allDetailsComplete ? "TMDBRegularSeasonDetails" : "TMDBRegularSeasonSummaries";
        var evidenceUtc = facts.DefinitionObservedUtc;
        // A validated checkpoint overrides the total, source and timestamp only when metadata
        // disagrees and not every canonical season has details.
        if (metadataDisagrees && !allDetailsComplete && facts.LastKnownCounts is { NeedsValidation: false, Episodes: >= 0 } validated && validated.SeriesId == seriesId)
        {
            total = validated.Episodes;
            source = validated.Source + ":LastValidatedDuringReconciliation";
            evidenceUtc = validated.ObservedUtc;
        }
        string seasonDetail = string.Join(';', facts.Seasons.Where(pair => canonical.Any(item => item.Number == pair.Key)).Select(pair => $"S{pair.Key}={pair.Value.ObservedUtc:O}"));
        var explanation = $"TMDB Series ID : {seriesId}\nSource : {source}\nRécupération racine UTC : {facts.DefinitionObservedUtc:O}\n"
            + $"number_of_seasons : {facts.ReportedSeasonCount?.ToString() ?? "non capturé (cache historique)"}\n"
            + $"number_of_episodes : {facts.ReportedEpisodeCount?.ToString() ?? "non capturé (cache historique)"}\n"
            + $"Saisons déclarées : {string.Join(';', declared.Select(item => $"S{item.Number}={item.EpisodeCount}"))}\n"
            + $"Récupération des détails UTC : {seasonDetail}\n"
            + $"Somme régulière déclarée : {regularReportedLong}\nSomme avec spéciaux : {regularReportedLong + special}\nSpéciaux : {special}\n"
            + $"Total global incluant exactement les spéciaux : {totalIncludesSpecials}\n"
            + $"Saisons futures incluses dans l'officiel : {string.Join(',', future)}\n"
            + $"Structure canonique : {string.Join(';', canonical.Select(item => $"S{item.Number}={item.EpisodeCount}"))}\n"
            + $"Total retenu : {total?.ToString() ?? "inconnu — synchronisation détaillée requise"}\n"
            + $"Dernier checkpoint connu : saisons={facts.LastKnownCounts?.Seasons}, épisodes={facts.LastKnownCounts?.Episodes}, UTC={facts.LastKnownCounts?.ObservedUtc:O}\n"
            + "Politique : officiel connu, sans Saison 0 ni total local ; détails uniques prioritaires, futurs inclus.\n"
            + $"Détails complets : {allDetailsComplete}\nDoublons contradictoires : {duplicatedSeasonDeclaration | duplicatedEpisodeResponse}";
        // The reason is chosen in priority order: a null total, then a mismatch, then a zero count
        // or no seasons.
        bool unknown = metadataDisagrees || total is null || canonical.Length == 0 || total == 0;
        // Specials is null unless reported seasons or a special season were supplied.
        return new SeriesOfficialCountSummary(seriesId, canonical.Length, total, facts.ReportedSeasons is not null || facts.SpecialSeason is not null ? special : null,
            evidenceUtc, source, metadataDisagrees, explanation, unknown,
            !unknown ? null : total is null ? "MetadataCountOverflow" : metadataDisagrees ? "MetadataCountMismatch" : "ZeroRemoteCount");
    }
}
