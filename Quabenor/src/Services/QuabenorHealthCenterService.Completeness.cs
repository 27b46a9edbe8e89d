/*
 * Persists per-stage verification results in a SQLite store next to the JSON checkpoint, restores
 * them, and merges local completeness issues into health scan results. StoreVerifiedStage writes
 * changed units and a unit-free stage aggregate in one transaction. WriteAnalysisCheckpoint strips
 * units and issues from stages flagged External, and HydrateCheckpoint reloads them from SQLite,
 * marking a stage incomplete when its rows disagree with the aggregate. SetCompletenessLibraries
 * publishes a library map that WithLocalCompleteness reads to turn validation views into issues,
 * caching each projection per library and language.
 */
using FusePlayer.Models;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace FusePlayer.Services;

sealed partial class QuabenorHealthCenterService
{
    /// <summary>
    /// Creates the directory and both tables on first use and returns an open connection that the
    /// caller owns and must dispose.
    /// </summary>
    static SqliteConnection OpenCheckpointStore()
    {
        Directory.CreateDirectory(StateDirectory);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(StateDirectory, "analysis-cache.sqlite3"),
            DefaultTimeout = 5
        }.ToString());
        try
        {
            connection.Open();
            using var pragma = connection.CreateCommand();
            pragma.CommandText = """
                PRAGMA journal_mode=WAL;
                PRAGMA synchronous=FULL;
                CREATE TABLE IF NOT EXISTS verified_units (
                    deep INTEGER NOT NULL, stage TEXT NOT NULL, unit_id TEXT NOT NULL,
                    payload TEXT NOT NULL, PRIMARY KEY(deep,stage,unit_id));
                CREATE TABLE IF NOT EXISTS verified_stages (
                    deep INTEGER NOT NULL, stage TEXT NOT NULL, payload TEXT NOT NULL,
                    PRIMARY KEY(deep,stage));
                """;
            pragma.ExecuteNonQuery();
            return connection;
        }
        catch
        {
            // A connection that failed during open or schema setup is disposed here so it does not
            // leak, and the original exception is rethrown.
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Only ids in modified are upserted, and ids missing from value.Units are skipped rather than
    /// deleted, so rows are removed only by the complete-stage pass below.
    /// </summary>
    static void StoreVerifiedStage(bool deep, string stage, VerifiedStage value,
        HashSet<string> modified)
    {
        using var connection = OpenCheckpointStore();
        using var transaction = connection.BeginTransaction();
        using (var upsert = connection.CreateCommand())
        {
            upsert.Transaction = transaction;
            upsert.CommandText = """
                INSERT INTO verified_units(deep,stage,unit_id,payload) VALUES($deep,$stage,$id,$payload)
                ON CONFLICT(deep,stage,unit_id) DO UPDATE SET payload=excluded.payload;
                """;
            // The parameters are created once with placeholder values and then reassigned for each
            // row.
            upsert.Parameters.AddWithValue("$deep", deep ? 1 : 0);
            upsert.Parameters.AddWithValue("$stage", stage);
            upsert.Parameters.AddWithValue("$id", "");
            upsert.Parameters.AddWithValue("$payload", "");
            foreach (var id in modified)
            {
                if (!value.Units.TryGetValue(id, out var u)) continue;
                upsert.Parameters["$id"].Value = id;
                upsert.Parameters["$payload"].Value =
                    JsonSerializer.Serialize(u);
                upsert.ExecuteNonQuery();
            }
        }
        // Only a complete stage is taken as the full set: rows whose unit id is absent from
        // value.Units are deleted, while an incomplete stage leaves earlier rows in place.
        if (value.Complete)
        {
            using var current = connection.CreateCommand();
            current.Transaction = transaction;
            current.CommandText = """
                SELECT unit_id FROM verified_units WHERE deep=$deep AND stage=$stage;
                """;
            current.Parameters.AddWithValue("$deep", deep ? 1 : 0);
            current.Parameters.AddWithValue("$stage", stage);
            var stale = new List<string>();
            // All stale ids are read before any delete runs, so the reader is closed before rows
            // of the same table are removed.
            using (var reader = current.ExecuteReader())
                while (reader.Read())
                    if (!value.Units.ContainsKey(reader.GetString(0))) stale.Add(reader.GetString(0));
            using var remove = connection.CreateCommand();
            remove.Transaction = transaction;
            remove.CommandText = "DELETE FROM verified_units WHERE deep=$deep AND stage=$stage AND unit_id=$id;";
            remove.Parameters.AddWithValue("$deep", deep ? 1 : 0);
            remove.Parameters.AddWithValue("$stage", stage);
            remove.Parameters.AddWithValue("$id", "");
            foreach (var id in stale)
            {
                remove.Parameters["$id"].Value = id;
                remove.ExecuteNonQuery();
            }
        }
        // The aggregate keeps only stage-level issues, meaning those with an empty CheckUnit, and
        // records the unit count; for example, with 3 units StoredUnitCount is 3, and hydration
        // later rejects the stage if only 2 valid rows come back.
        var aggregate = value with
        {
            Units = [],
            Issues = value.Issues.Where(i => i.CheckUnit.Length == 0).ToArray(),
            External = true, StoredUnitCount = value.Units.Count
        };
        using var stageWriter = connection.CreateCommand();
        stageWriter.Transaction = transaction;
        stageWriter.CommandText = """
            INSERT INTO verified_stages(deep,stage,payload) VALUES($deep,$stage,$payload)
            ON CONFLICT(deep,stage) DO UPDATE SET payload=excluded.payload;
            """;
        stageWriter.Parameters.AddWithValue("$deep", deep ? 1 : 0);
        stageWriter.Parameters.AddWithValue("$stage", stage);
        stageWriter.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(aggregate));
        stageWriter.ExecuteNonQuery();
        // Unit rows and the aggregate become visible together; if anything throws first, disposing
        // the uncommitted transaction rolls it back.
        transaction.Commit();
    }

    /// <summary>
    /// The JSON file drops the top-level issues and, for External stages, their units and issues,
    /// since HydrateCheckpoint rebuilds all of these; null Stages is written as an empty map.
    /// </summary>
    static void WriteAnalysisCheckpoint(AnalysisCheckpoint checkpoint)
    {
        var indexed = checkpoint with
        {
            Issues = [],
            Stages = (checkpoint.Stages ?? new()).ToDictionary(
                p => p.Key,
                p => p.Value.External ? p.Value with { Units = [], Issues = [] } : p.Value)
        };
        WriteAtomically(CheckpointPath(checkpoint.Deep),
            JsonSerializer.Serialize(indexed));
    }

    /// <summary>
    /// Returns the checkpoint unchanged, without opening the store, when no stage is External.
    /// </summary>
    static AnalysisCheckpoint HydrateCheckpoint(AnalysisCheckpoint checkpoint)
    {
        if (checkpoint.Stages is null
            || !checkpoint.Stages.Values.Any(s => s.External)) return checkpoint;
        using var connection = OpenCheckpointStore();
        // Starts from a copy so non-external stages pass through untouched.
        var stages = new Dictionary<string, VerifiedStage>(checkpoint.Stages, StringComparer.Ordinal);
        foreach (var (stage, value) in checkpoint.Stages.Where(p => p.Value.External))
            try
            {
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT payload FROM verified_stages WHERE deep=$deep AND stage=$stage;";
                command.Parameters.AddWithValue("$deep", checkpoint.Deep ? 1 : 0);
                command.Parameters.AddWithValue("$stage", stage);
                // No aggregate row yields null here, which makes stageValid false below.
                var aggregateText = command.ExecuteScalar()?.ToString();
                var aggregate = aggregateText is null ? null
                    : JsonSerializer.Deserialize<VerifiedStage>(aggregateText);
                var units = new Dictionary<string, VerifiedUnit>(StringComparer.Ordinal);
                command.CommandText = """
                    SELECT unit_id,payload FROM verified_units WHERE deep=$deep AND stage=$stage;
                    """;
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        try
                        {
                            // A row that fails to parse is logged and skipped, and a row lacking
                            // Source, TaskId or Issues, or holding an invalid issue, is dropped
                            // silently; either way the unit count falls short.
                            var unit = JsonSerializer.Deserialize<VerifiedUnit>(reader.GetString(1));
                            if (unit?.Source != null && unit.TaskId != null && unit.Issues != null
                                && unit.Issues.All(ValidStoredIssue))
                                units[reader.GetString(0)] = unit;
                        }
                        catch (JsonException ex)
                        { UiPerformanceTrace.Event("HEALTH_CHECKPOINT_UNIT_INVALID", ex.ToString()); }
                // The stage stays complete only if the aggregate matches source, task id, schema
                // version and stored count; for example, if StoredUnitCount is 5 and 4 units
                // survive, the 4 units are kept but Complete becomes false.
                bool stageValid = aggregate?.Source == value.Source
                    && aggregate.TaskId == value.TaskId
                    && aggregate.SchemaVersion == value.SchemaVersion
                    && units.Count == aggregate.StoredUnitCount;
                IEnumerable<QuabenorHealthIssue> modified =
                    aggregate?.Issues?.Where(ValidStoredIssue) ?? [];
                // Issues are rebuilt as stage-level issues followed by every unit's issues,
                // deduplicated by Id, with the first occurrence kept.
                stages[stage] = value with
                {
                    Units = units,
                    Complete = value.Complete && stageValid,
                    Issues = modified.Concat(units.Values.SelectMany(u => u.Issues))
                        .DistinctBy(i => i.Id).ToArray()
                };
            }
            catch (Exception ex) when (ex is SqliteException or JsonException)
            {
                // A store or JSON failure empties just this stage and marks it incomplete, and the
                // loop goes on to the other stages.
                stages[stage] = value with { Complete = false, Units = [], Issues = [] };
                UiPerformanceTrace.Event("HEALTH_CHECKPOINT_STAGE_INVALID",
                    $"stage={stage} error={ex}");
            }
        // Top-level issues are recomputed from all stages, which is why the writer can drop them.
        return checkpoint with
        {
            Stages = stages,
            Issues = stages.Values.SelectMany(s => s.Issues).DistinctBy(i => i.Id).ToArray()
        };
    }

    /// <summary>
    /// Libraries that share a key collapse to the first one's name and normalized language, and
    /// Volatile.Write publishes the finished dictionary as a whole to concurrent readers.
    /// </summary>
    internal void SetCompletenessLibraries(IReadOnlyList<MediaLibraryData> libraries)
    {
        LocalAvailabilityService.Shared.SetValidationLibraries(libraries);
        Volatile.Write(ref _completenessLibraries, libraries
            .GroupBy(LibraryIndexStore.GetLibraryKey, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => (group.First().Name,
                TmdbPersonStore.NormalizeLanguage(
                    TmdbMetadataService.ResolveLanguage(group.First().Language))),
                StringComparer.Ordinal));
    }

    QuabenorHealthScanResult? WithLocalCompleteness(QuabenorHealthScanResult? scan)
    {
        var libraries = Volatile.Read(ref _completenessLibraries);
        var issues = new List<QuabenorHealthIssue>();
        foreach (var view in LocalAvailabilityService.Shared.ValidationViews)
        {
            // A view is ignored when its library is unknown or its language differs from the
            // library's current language.
            if (!libraries.TryGetValue(view.LibraryKey, out var library)
                || library.Language != view.Language) continue;
            var key = $"{view.LibraryKey}|{view.Language}";
            // A cached projection is reused only for the same view instance and only while all of
            // its issues still carry the current library name and key, so a renamed library forces
            // a new projection.
            if (!_completenessProjection.TryGetValue(key, out var projection)
                || !ReferenceEquals(projection.View, view) || projection.Issues
                    .Any(issue => !issue.EntityLabel.Equals(library.Name,
                        StringComparison.Ordinal) || issue.LocalDataLibraryKey != view.LibraryKey))
            {
                projection = (view, ProjectCompleteness(view, library.Name));
                _completenessProjection[key] = projection;
            }
            issues.AddRange(projection.Issues);
            // A view with LastError adds one warning whose id is a hash of the library key, so it
            // keeps the same id from scan to scan.
            if (!string.IsNullOrWhiteSpace(view.LastError))
                issues.Add(new QuabenorHealthIssue(LocalDataValidationStore.Hash(
                        $"local-validation-error|{view.LibraryKey}"), CompletenessRule,
                    QuabenorHealthCategory.Checkpoint, QuabenorHealthSeverity.Warning,
                    "Erreur de vérification des données locales", view.LastError,
                    "", "", "", "", "", library.Name, "", "",
                    $"Library ID : {view.LibraryKey}\nDernier checkpoint conservé : {view.Summary}\nErreur DB/cache : {view.LastError}",
                    [library.Name], "", null, "", "", null, "", null,
                    view.CheckedUtc, "", "", null, false, null, view.LibraryKey));
        }
        // Returns null only when there is no scan and nothing to add; otherwise a default scan is
        // created to carry the issues.
        if (scan is null && issues.Count == 0) return null;
        scan ??= new(1, DateTime.UtcNow, false, 0, [], 7);
        // Earlier completeness-rule issues are replaced, not accumulated, so repeated calls do not
        // duplicate them.
        return scan with
        {
            Issues = scan.Issues.Where(i => i.Rule != CompletenessRule)
                .Concat(issues).ToArray()
        };
    }
}
