/*
 * Keeps per-series collection facts as JSON files under the metadata root and turns them into
 * display summaries. Load reads and checks one file, upgrading version 1 to version 2 in memory.
 * Update loads the facts, applies the caller's edit, removes non-positive season numbers,
 * recomputes the counts and replaces the file through a temporary file while holding a named
 * per-series mutex. ReadDisplaySnapshot starts from summaries built from the artwork season cache
 * and then applies the per-series files over them. ReadKnownDefinitions and WithKnownDefinitions
 * merge cached season rows into incomplete facts.
 */
using System.Text.Json;
using FusePlayer.Models;

namespace FusePlayer.Services
{
    /// <summary>
    /// Separate atomic collection-accounting checkpoints. Non-authoritative artwork searches use their own cache
    /// and must not share this per-series writer or discard definitions recovered from a currently parseable file.
    /// </summary>
    internal static class SeriesCollectionStore
    {
        internal static string DirectoryPath => Path.Combine(StorageRootService.MetadataRoot, "series-collection");
        /// <summary>
        /// The file name is the decimal id, so series 42 maps to "42.json". ReadDisplaySnapshot
        /// parses names back to integers, so files with non-numeric names are ignored.
        /// </summary>
        internal static string FilePath(int seriesId) => Path.Combine(DirectoryPath, seriesId + ".json");

        /// <summary>
        /// One structural read per observer/UI operation. Missing or incompatible evidence is represented by the
        /// one shared calculator as unknown; artwork/user fallbacks must not invent definite counts.
        /// </summary>
        internal static Dictionary<int, SeriesOfficialCountSummary> ReadDisplaySnapshot()
        {
            var result = new Dictionary<int, SeriesOfficialCountSummary>();
            foreach (var item in MediaRepository.Shared.LoadSeriesArtworkSnapshot())
            {
                var parts = item.Key.Split(':');
                if (!int.TryParse(parts[0], out var id) || id <= 0 || item.Value == null) continue;
                // Keeps rows for this id that are not local custom seasons, have non-negative
                // number and count, and carry at least one verified source entry.
                var seasons = item.Value.Where(r => r != null && !r.IsLocalCustomSeason && r.SeriesTmdbId == id && r.SeasonNumber >= 0 && r.EpisodeCount >= 0 && r.SourceData?.Values.Any(SourceData.IsVerified) == true).ToArray();
                // Season 0 is excluded from the regular seasons. For a duplicated season number,
                // the first row wins.
                var regulars = seasons.Where(r => r.SeasonNumber > 0).GroupBy(r => r.SeasonNumber).Select(g => g.First()).OrderBy(r => r.SeasonNumber).ToArray();
                if (regulars.Length == 0) continue;
                long total = regulars.Sum(r => (long)r.EpisodeCount);
                if (total > int.MaxValue) continue;
                var observed = regulars.SelectMany(r => r.SourceData!.Values).Where(SourceData.IsVerified).Max(e => e.VerifiedUtc);
                // This is the largest specials count, or 0 when there is no season 0 row.
                int specialsEpisodes = seasons.Where(r => r.SeasonNumber == 0).Select(r => r.EpisodeCount).DefaultIfEmpty(0).Max();
                var summary = new SeriesOfficialCountSummary(id, regulars.Length, (int)total, specialsEpisodes, observed, "HistoricalTMDBSeasonCache", false, "TMDB Series ID : " + id + "\nCache distant historique : " + item.Key + "\nUTC : " + observed.ToString("O") + "\n" + "Saisons régulières : " + string.Join(';', regulars.Select(r => "S" + r.SeasonNumber + "=" + r.EpisodeCount)) + "\n" + "Migration du dernier total distant connu ; validation racine en attente. Aucun total détenu/local.", true, "MigrationMissingValue");
                // When several keys share one id, the summary with the newest observation time is
                // kept.
                if (!result.TryGetValue(id, out var existing) || observed > existing.ObservedUtc) result[id] = summary;
            }
            // A file summary replaces the cache summary when it has a season or episode count. A
            // file with no counts only fills ids that the cache did not provide.
            if (Directory.Exists(DirectoryPath)) foreach (var path in Directory.EnumerateFiles(DirectoryPath, "*.json", SearchOption.TopDirectoryOnly)) { if (int.TryParse(Path.GetFileNameWithoutExtension(path), out var id) && id > 0) { var summary = ReadDisplay(id); if ((summary.Seasons ?? -1) >= 0 || (summary.Episodes ?? -1) >= 0 || !result.ContainsKey(id)) result[id] = summary; } }
            return result;
        }

        internal static SeriesOfficialCountSummary ReadDisplay(int seriesId, SeriesOfficialCountSummary? fallback = null)
        {
            var facts = Load(seriesId);
            var calculated = SeriesOfficialCounts.Calculate(facts, seriesId);
            // Load returns null both for a missing file and for a rejected one. File.Exists
            // separates the two cases, so only an existing file gets the parse-failure reason.
            if (facts == null && File.Exists(FilePath(seriesId))) calculated = calculated with
            {
                ValidationReason = "MetadataParseFailure",
                Details = "MetadataParseFailure : checkpoint structurel illisible ou incompatible ; ancien total conservé si disponible."
            };
            // The fallback is used only when the calculation gives no counts and the fallback
            // belongs to the same series. It is then flagged for validation with the calculated
            // reason. A null fallback always yields the calculated summary.
            return calculated.Seasons.HasValue || calculated.Episodes.HasValue || fallback?.SeriesId != seriesId ? calculated : fallback with { NeedsValidation = true, ValidationReason = calculated.ValidationReason };
        }

        internal static void MigrateDisplayCheckpoint(SeriesOfficialCountSummary summary)
        {
            // Only summaries built from the cache migrate. They fill LastKnownCounts only when
            // definitions are incomplete and nothing is stored yet, and Update may then replace
            // the value with its own calculation.
            if (summary.Source != "HistoricalTMDBSeasonCache") return;
            Update(summary.SeriesId, facts => { if (!facts.DefinitionsComplete && facts.LastKnownCounts == null) facts.LastKnownCounts = summary; });
        }

        internal static SeriesCollectionFacts? Load(int seriesId)
        {
            if (seriesId <= 0) return null;
            try
            {
                var info = new FileInfo(FilePath(seriesId));
                if (!info.Exists) return null;
                // Files larger than 16 MiB (16,777,216 bytes) are rejected before any parsing.
                if (info.Length > 16 * 1024 * 1024) throw new InvalidDataException("Oversized collection facts");
                using var stream = info.OpenRead();
                var facts = JsonSerializer.Deserialize<SeriesCollectionFacts>(stream);
                // The version 1 upgrade happens in memory only; Update writes it back. Definitions
                // count as complete only if an observation time is set and lies at most five
                // minutes ahead of now.
                if (facts != null && facts.Version == 1) { facts.Version = 2; facts.DefinitionsComplete = facts.DefinitionObservedUtc > DateTime.MinValue && facts.DefinitionObservedUtc <= DateTime.UtcNow.AddMinutes(5); facts.DefinitionSource = facts.DefinitionsComplete ? "TMDBSeriesDetail" : "Unknown"; }
                // A wrong version, a mismatched series id, or any null list, dictionary or element
                // rejects the whole file as null, which is the same result as a missing file.
                return facts == null || facts.Version != 2 || facts.SeriesId != seriesId || facts.Definitions == null || !facts.Definitions.All(item => item != null)
                    || (facts.ReportedSeasons != null && !facts.ReportedSeasons.All(item => item != null))
                    || (facts.SpecialSeason != null && (facts.SpecialSeason.Episodes == null || !facts.SpecialSeason.Episodes.All(item => item != null)))
                    || facts.Seasons == null || !facts.Seasons.Values.All(season => season?.Episodes != null && season.Episodes.All(episode => episode != null))
                    ? null : facts;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // Read failures are logged and reported as null, so callers treat the series as
                // having no stored facts.
                BackgroundSchedulerTrace.Event("COLLECTION_FACTS_READ_FAILED", "series=" + seriesId + " " + ex);
                return null;
            }
        }

        internal static Dictionary<int, CollectionSeasonDefinition[]> ReadKnownDefinitions()
        {
            // Groups cache entries by the id before ':'. Season rows are taken when their id
            // matches or is 0, and season 0 is left out.
            return MediaRepository.Shared.LoadSeriesArtworkSnapshot()
                .Where(pair => pair.Value != null && int.TryParse(pair.Key.Split(':')[0], out var parsedId) && parsedId > 0)
                .GroupBy(pair => int.Parse(pair.Key.Split(':')[0], System.Globalization.CultureInfo.InvariantCulture))
                .ToDictionary(group => group.Key, group => group.SelectMany(pair => pair.Value!)
                    .Where(season => season != null && !season.IsLocalCustomSeason && season.SeasonNumber > 0 && (season.SeriesTmdbId == group.Key || season.SeriesTmdbId == 0))
                    .GroupBy(season => season.SeasonNumber)
                    .Select(seasonGroup =>
                    {
                        var dates = seasonGroup.Select(season => season.AirDate).Where(date => !string.IsNullOrWhiteSpace(date)).Distinct(StringComparer.Ordinal).ToArray();
                        // Per season number, the episode count is the largest one, clamped at 0.
                        // For example, counts 8 and 10 give 10. The air date is kept only when
                        // every non-blank date agrees; two distinct dates give null.
                        return new CollectionSeasonDefinition(seasonGroup.Key, seasonGroup.Max(season => Math.Max(0, season.EpisodeCount)), dates.Length == 1 ? dates[0] : null);
                    })
                    .OrderBy(season => season.Number)
                    .ToArray());
        }

        /// <summary>
        /// Definitions are ordered by number, so input order does not matter. For example,
        /// (2,10,null) and (1,8,null) give "1:8:|2:10:".
        /// </summary>
        internal static string DefinitionFingerprint(IEnumerable<CollectionSeasonDefinition> definitions)
            => string.Join('|', definitions.OrderBy(item => item.Number).Select(item => $"{item.Number}:{item.EpisodeCount}:{item.AirDate}"));

        /// <summary>
        /// Combine a definitions-only checkpoint with known complete season facts for one series. A complete TMDB
        /// details checkpoint already owns its authoritative order/exceptions and must never be mixed silently.
        /// </summary>
        internal static SeriesCollectionFacts? WithKnownDefinitions(int seriesId, SeriesCollectionFacts? facts, IReadOnlyList<CollectionSeasonDefinition> known)
            => facts?.DefinitionsComplete == true || known == null || known.Count == 0 ? facts : new()
            {
                SeriesId = seriesId,
                DefinitionObservedUtc = facts?.DefinitionObservedUtc ?? default,
                DefinitionsComplete = false,
                DefinitionSource = "KnownSeasonMetadataPartial",
                LastKnownCounts = facts?.LastKnownCounts,
                ReportedSeasonCount = facts?.ReportedSeasonCount,
                ReportedEpisodeCount = facts?.ReportedEpisodeCount,
                ReportedSeasons = facts?.ReportedSeasons,
                SpecialSeason = facts?.SpecialSeason,
                Definitions = (facts?.Definitions ?? []).Concat(known).DistinctBy(item => item.Number).OrderBy(item => item.Number).ToList(),
                Seasons = new(facts?.Seasons ?? [])
            };

        internal static bool Update(int seriesId, Action<SeriesCollectionFacts> update)
        {
            if (seriesId <= 0) return false;
            // The name depends on the series id, so writers for one series are serialized within
            // the session while different series do not block each other.
            using var singleWriter = new Mutex(false, @"Local\Quabenor.SeriesCollection." + seriesId);
            bool ownsLock = false;
            string? tempPath = null;
            try
            {
                try { ownsLock = singleWriter.WaitOne(TimeSpan.FromSeconds(2)); }
                catch (AbandonedMutexException) { ownsLock = true; }
                if (!ownsLock) throw new IOException("Collection facts writer busy");
                // A missing or rejected file restarts from empty facts that hold only the id, and
                // the unreadable file is overwritten.
                var facts = Load(seriesId) ?? new() { SeriesId = seriesId }; update(facts);
                facts.Definitions.RemoveAll(item => item.Number <= 0);
                foreach (var number in facts.Seasons.Keys.Where(number => number <= 0).ToArray()) facts.Seasons.Remove(number);
                var calculated = SeriesOfficialCounts.Calculate(facts, seriesId);
                // Stores the new counts when they have any value and either they need no
                // validation or the stored counts are absent or also unvalidated. This keeps a
                // validated total from being replaced by an unvalidated one.
                if ((calculated.Seasons >= 0 || calculated.Episodes >= 0) && (!calculated.NeedsValidation || facts.LastKnownCounts?.NeedsValidation != false)) facts.LastKnownCounts = calculated;
                Directory.CreateDirectory(DirectoryPath);
                // The unique temporary name sits next to the target file. Move with overwrite then
                // replaces the old file in one step instead of leaving a half-written JSON file.
                tempPath = FilePath(seriesId) + "." + Guid.NewGuid().ToString("N") + ".tmp";
                using (var stream = File.Create(tempPath)) JsonSerializer.Serialize(stream, facts);
                File.Move(tempPath, FilePath(seriesId), true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // Write failures are logged and reported as false rather than thrown.
                BackgroundSchedulerTrace.Event("COLLECTION_FACTS_WRITE_FAILED", "series=" + seriesId + " " + ex);
                return false;
            }
            finally
            {
                if (ownsLock) singleWriter.ReleaseMutex();
                // The mutex is released only if it was acquired. A temporary file left by a failed
                // write is deleted, and a failure to delete it is only logged.
                if (tempPath != null && File.Exists(tempPath)) { try { File.Delete(tempPath); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { BackgroundSchedulerTrace.Event("COLLECTION_FACTS_TEMP_CLEANUP_FAILED", cleanup.ToString()); } }
            }
        }
    }
}
