/*
 * Compares a series' regular-season metadata with the locally held episodes and grades the
 * collection as Verified, Gap or Unknown. Evaluate walks the canonical season definitions,
 * skipping seasons that air after the given date, and gathers aired episodes into a released set.
 * Along the way it records whether the metadata is incomplete or lacks dates. A released episode
 * counts as missing when it is absent locally, or present without its positive TmdbId.
 */
using System.Globalization;

namespace FusePlayer.Services;

internal static class SeriesCollectionCompleteness
{
    internal static bool TryAirDate(string value, out DateOnly date)
        => DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    internal static SeriesCollectionResult Evaluate(SeriesCollectionFacts facts, IEnumerable<RegularEpisode> local,
        bool hasUnknownSeriesIdentity, DateOnly today,
        IReadOnlySet<int>? uncertainLocalSeasons = null, bool hasUnknownLocalSeason = false)
    {
        // Unusable facts return Unknown with zero counts before the local sequence is enumerated.
        if (facts == null || facts.Version != 2 || facts.SeriesId <= 0 || facts.Definitions.Count == 0)
            return new(SeriesCollectionState.Unknown, 0, 0, 0, "Regular season metadata unavailable");
        // Specials (season 0) and negative episode numbers are dropped, and duplicate rows for one
        // season and episode share a single key.
        var owned = local.Where(item => item.Season > 0 && item.Episode >= 0)
            .GroupBy(item => (item.Season, item.Episode)).ToDictionary(group => group.Key, group => group.ToArray());
        var local_seasons = owned.Keys.Select(key => key.Season).ToHashSet();
        var released = new Dictionary<(int, int), RegularEpisode>();
        var missing_seasons = new HashSet<int>();
        // Later steps only ever set incomplete to true and verified to false.
        bool incomplete = !facts.DefinitionsComplete, verified = facts.DefinitionsComplete;
        var definitions = SeriesOfficialCounts.CanonicalDefinitions(facts);
        var expected = definitions.Select(item => item.Number).ToArray();
        foreach (var definition in definitions)
        {
            // A season whose air date does not parse is not skipped here.
            if (TryAirDate(definition.AirDate, out var season) && season > today) continue;
            if (!facts.Seasons.TryGetValue(definition.Number, out var compatibility) || compatibility.Episodes.Count == 0)
            {
                incomplete = true; verified = false;
                // A season absent from facts.Seasons is a missing season only if it has episodes,
                // aired on or before today, has nothing local and carries no uncertainty.
                if (definition.EpisodeCount > 0 && TryAirDate(definition.AirDate, out season)
                    && season <= today && !local_seasons.Contains(definition.Number)
                    && uncertainLocalSeasons?.Contains(definition.Number) != true && !hasUnknownLocalSeason)
                    missing_seasons.Add(definition.Number);
                continue;
            }
            var unique = SeriesOfficialCounts.UniqueEpisodes(compatibility).ToArray();
            if (unique.Length != definition.EpisodeCount) { incomplete = true; verified = false; }
            foreach (var episode in unique)
            {
                var key = (definition.Number, episode.Number);
                var candidate = new RegularEpisode(definition.Number, episode.Number, episode.TmdbId);
                // An undated episode is never released; it marks the result incomplete only when
                // not held, e.g. TmdbId 55 against local rows holding only 60.
                if (!TryAirDate(episode.AirDate, out var air_date))
                {
                    verified = false;
                    if (!owned.TryGetValue(key, out var rows) || (episode.TmdbId > 0 && !rows.Any(item => item.TmdbId == episode.TmdbId)))
                        incomplete = true;
                    continue;
                }
                if (air_date <= today) released[key] = candidate;
            }
        }
        // When the expected TmdbId is 0, any local row at that key counts as held.
        var missing = released.Where(pair => !owned.TryGetValue(pair.Key, out var rows)
                || (pair.Value.TmdbId > 0 && !rows.Any(item => item.TmdbId == pair.Value.TmdbId)))
            .Select(pair => pair.Value)
            .OrderBy(item => item.Season).ThenBy(item => item.Episode).ToArray();
        foreach (int season_number in missing.Select(item => item.Season).Distinct())
            if (!local_seasons.Contains(season_number) && uncertainLocalSeasons?.Contains(season_number) != true
                && !hasUnknownLocalSeason)
                missing_seasons.Add(season_number);
        // Missing episodes that fall only in uncertain seasons do not cause a Gap.
        bool uncertain_season_affects_state = missing.Any(item => uncertainLocalSeasons?.Contains(item.Season) != true
            && !hasUnknownLocalSeason);
        // Unknown identity outranks Gap. For example, one missing episode in uncertain season 3
        // yields Unknown, because missing.Length is 1.
        var state = hasUnknownSeriesIdentity ? SeriesCollectionState.Unknown
            : missing_seasons.Count > 0 || uncertain_season_affects_state ? SeriesCollectionState.Gap
            : (incomplete || missing.Length > 0 || hasUnknownLocalSeason || uncertainLocalSeasons?.Count > 0)
                ? SeriesCollectionState.Unknown : SeriesCollectionState.Verified;
        // Held count is released minus missing, e.g. 10 released and 2 missing gives 8.
        return new(state, released.Count - missing.Length, released.Count, missing.Length,
            hasUnknownSeriesIdentity ? "Unresolved series association"
            : missing_seasons.Count > 0 ? "Aired regular seasons entirely absent locally"
            : uncertain_season_affects_state ? "Aired regular episode identities missing locally"
            : state == SeriesCollectionState.Unknown ? "Partial expected structure or unresolved local associations"
            : "All expected aired regular identities held locally; specials excluded", expected, local_seasons.Order().ToArray(),
            missing_seasons.Order().ToArray(), missing, verified);
    }
}
