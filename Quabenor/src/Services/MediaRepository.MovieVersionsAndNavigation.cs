/*
 * Groups duplicate movie files into one movie work with several versions in the SQLite catalog,
 * edits a version's label, edition and the work's default version, detaches versions, and reads
 * navigation and person-evidence data. Grouping and detaching are journaled: the entry is created
 * and started before the database is opened. It is completed right after the transaction commits,
 * marked failed when an error comes before the commit, and marked as needing recovery when it
 * comes after. Every successful catalog write calls InvalidateMovieVersionIndex and then
 * PublishChange, so cached version data and listeners see the new state. After grouping, a
 * background probe later fills each version's technical data and availability. The navigation
 * readers map paths to media IDs and list a library's files. The person readers merge stored
 * evidence per field, keeping the newest success time.
 */
using System.Collections.Concurrent;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Linq;
using Microsoft.Data.Sqlite;
using File = System.IO.File;
using Directory = System.IO.Directory;
using FusePlayer.Models;

namespace FusePlayer.Services;

public sealed partial class MediaRepository {
    /// <summary>
    /// Validates the group, checks that the catalog still matches the analysis, and reuses the work
    /// that any version already belongs to or creates a new one. It then adds the version rows and
    /// records the group's decision as 'version', all in one transaction, and returns the work ID.
    /// </summary>
    internal string GroupMovieVersions(
        DuplicateGroup group,
        string backupId) {
        // Preconditions: the kind is Exact or SameContent, there are at least two items, and each
        // item has a media ID and an existing file. Each media type must also be empty or "movie",
        // compared without case. A single-item group, or one containing a non-movie type, is
        // rejected before anything is written.
        if (group.Kind is not (DuplicateKind.Exact or DuplicateKind.SameContent)
            || group.Items.Count < 2
            || group.Items.Any(item =>
                   string.IsNullOrWhiteSpace(item.MediaId)
                   || !File.Exists(item.Path)
                   || (!string.IsNullOrWhiteSpace(item.MediaType)
                       && !string.Equals(item.MediaType, "movie",
                           StringComparison.OrdinalIgnoreCase)))) {
            throw new InvalidOperationException(
                "Ce groupe ne contient pas plusieurs versions de film valides.");
        }
        // IDs of zero or less count as unknown. For example, {0, 603, 603} leaves one known ID and
        // passes, while {603, 604} is refused.
        int[] knownTmdbIds = group.Items.Select(item => item.TmdbId)
            .Where(id => id > 0).Distinct().ToArray();
        if (knownTmdbIds.Length > 1) {
            throw new InvalidOperationException(
                "Les fichiers portent des associations TMDB différentes.");
        }
        string[] versionIds = group.Items.Select(item => item.MediaId)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // The first item with a TMDB ID, or else the first item, becomes the canonical and default
        // version when a new work is created.
        var canonical = group.Items.FirstOrDefault(item => item.TmdbId > 0)
            ?? group.Items[0];
        // Media IDs are compared without case. Two files sharing one ID, even one that differs
        // only in case, give fewer distinct IDs than items and are refused here.
        if (versionIds.Length != group.Items.Count) {
            throw new InvalidOperationException(
                "Un Media ID représente plusieurs fichiers dans ce groupe.");
        }
        // The journal entry lists the canonical ID, every version ID, the group ID and all paths,
        // and is undoable with the given backup ID.
        var journal = new QuabenorOperationJournal();
        QuabenorJournalEntry operation = journal.Create(
            "MovieVersionGroup",
            $"Regrouper {versionIds.Length} versions de {group.Title}",
            canonical.MediaId, versionIds, group.Id,
            group.Items.Select(item => item.Path).ToArray(),
            undoable: true, backupId: backupId);
        journal.Start(operation.Id);
        // Tells the catch block whether the catalog already holds the change. Before the commit,
        // disposing the transaction discards the writes and the entry is failed. After it, the
        // data stays written and the entry needs recovery.
        bool committed = false;
        try {
            using SqliteConnection connection =
                QuabenorCatalogDatabase.OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();
            // Re-reads each entity inside the transaction. The stored path must equal the item
            // path without regard to case, and the stored type must be empty or "movie". The
            // stored TMDB ID, which COALESCE turns to 0 when there is no metadata row, must equal
            // the item's. A missing entity row also aborts.
            foreach (DuplicateMediaItem item in group.Items) {
                using SqliteCommand verify = connection.CreateCommand();
                verify.Transaction = transaction;
                verify.CommandText = """
                    SELECT e.file_path,COALESCE(m.media_type,''),
                           COALESCE(m.tmdb_id,0)
                    FROM media_entities e
                    LEFT JOIN media_metadata m ON m.file_path=e.file_path
                    WHERE e.media_id=$id;
                    """;
                verify.Parameters.AddWithValue("$id", item.MediaId);
                using SqliteDataReader row = verify.ExecuteReader();
                if (!row.Read() || !string.Equals(row.GetString(0), item.Path,
                        StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrWhiteSpace(row.GetString(1))
                        && !string.Equals(row.GetString(1), "movie",
                            StringComparison.OrdinalIgnoreCase))
                    || row.GetInt32(2) != item.TmdbId) {
                    throw new InvalidOperationException(
                        "Un média a changé depuis l’analyse; "
                        + "relancez celle-ci.");
                }
            }
            HashSet<string> existingWorks = new(
                StringComparer.OrdinalIgnoreCase);
            // Collects the works that any of these versions already belongs to. Work IDs are
            // gathered without regard to case.
            foreach (string id in versionIds) {
                using SqliteCommand select = connection.CreateCommand();
                select.Transaction = transaction;
                select.CommandText = """
                    SELECT work_id FROM movie_versions WHERE version_id=$id;
                    """;
                select.Parameters.AddWithValue("$id", id);
                if (select.ExecuteScalar() is string existing) {
                    existingWorks.Add(existing);
                }
            }
            // Versions spread over two or more works are not merged. They must be detached first.
            if (existingWorks.Count > 1) {
                throw new InvalidOperationException(
                    "Des versions appartiennent déjà à plusieurs œuvres; "
                    + "détachez-les d’abord.");
            }
            // Reuses the single existing work, or makes a new ID in the "N" format (32 hex digits,
            // no hyphens).
            string workId = existingWorks.FirstOrDefault()
                ?? Guid.NewGuid().ToString("N");
            // Only a new work gets a movie_works row, with the canonical item as the default
            // version and an empty last version. A reused work keeps its canonical and default
            // settings.
            if (existingWorks.Count == 0) {
                using SqliteCommand work = connection.CreateCommand();
                work.Transaction = transaction;
                work.CommandText = """
                    INSERT INTO movie_works(work_id,canonical_media_id,
                        default_version_id,last_version_id,updated_ticks)
                    VALUES($work,$canonical,$canonical,'',$ticks);
                    """;
                work.Parameters.AddWithValue("$work", workId);
                work.Parameters.AddWithValue("$canonical", canonical.MediaId);
                work.Parameters.AddWithValue("$ticks", DateTime.UtcNow.Ticks);
                work.ExecuteNonQuery();
            }
            // Each version's ordinal is its position in the group. INSERT OR IGNORE skips rows
            // that hit a uniqueness constraint instead of failing the whole transaction.
            for (int index = 0; index < group.Items.Count; index++) {
                DuplicateMediaItem item = group.Items[index];
                using SqliteCommand insert = connection.CreateCommand();
                insert.Transaction = transaction;
                // Label starts empty and technical_json starts as '{}'. The background probe fills
                // these in after the commit.
                insert.CommandText = """
                    INSERT OR IGNORE INTO movie_versions(version_id,work_id,
                        label,edition,file_size,duration_ms,technical_json,
                        ordinal,updated_ticks)
                    VALUES($id,$work,'',$edition,$size,$duration,'{}',
                        $ordinal,$ticks);
                    """;
                insert.Parameters.AddWithValue("$id", item.MediaId);
                insert.Parameters.AddWithValue("$work", workId);
                insert.Parameters.AddWithValue("$edition", item.EditionHint);
                insert.Parameters.AddWithValue("$size", item.Size);
                insert.Parameters.AddWithValue("$duration", item.DurationMilliseconds);
                insert.Parameters.AddWithValue("$ordinal", index);
                insert.Parameters.AddWithValue("$ticks", DateTime.UtcNow.Ticks);
                insert.ExecuteNonQuery();
            }
            using (SqliteCommand save = connection.CreateCommand()) {
                save.Transaction = transaction;
                // Upserts on the group key, so marking the same group again replaces the earlier
                // signature and decision.
                save.CommandText = """
                    INSERT INTO duplicate_decisions(group_key,signature,decision,
                        updated_ticks) VALUES($key,$signature,'version',$ticks)
                    ON CONFLICT(group_key) DO UPDATE SET
                        signature=excluded.signature,decision='version',
                        updated_ticks=excluded.updated_ticks;
                    """;
                save.Parameters.AddWithValue("$key", group.Id);
                save.Parameters.AddWithValue("$signature", group.Signature);
                save.Parameters.AddWithValue("$ticks", DateTime.UtcNow.Ticks);
                save.ExecuteNonQuery();
            }
            // The flag is set before Complete, so a failure in Complete or in the steps after it
            // is sent to RequireRecovery rather than Fail.
            transaction.Commit(); committed = true; journal.Complete(operation.Id, true);
            InvalidateMovieVersionIndex();
            PublishChange(new MediaRepositoryChange("movie_versions",
                canonical.MediaId, group.Items[0].Path,
                Paths: group.Items.Select(item => item.Path).ToArray()));
            UiPerformanceTrace.Event("DUPLICATE_MARKED_AS_VERSION",
                $"work={workId} versions={versionIds.Length} "
                + $"operation={operation.Id}");
            // The probe task is not awaited. The work ID returns at once, and the technical data
            // arrives later through its own change event.
            _ = PopulateMovieVersionTechnicalDataAsync(group.Items);
            return workId;
        } catch (Exception exception) {
            if (committed) journal.RequireRecovery(operation.Id, exception.ToString());
            else journal.Fail(operation.Id, exception);
            throw;
        }
    }

    /// <summary>
    /// Probes every file on a thread-pool thread, then writes all results in one transaction.
    /// Database errors in the write stage are caught, so those versions keep their placeholder
    /// values.
    /// </summary>
    private async Task PopulateMovieVersionTechnicalDataAsync(
        IReadOnlyList<DuplicateMediaItem> items) {
        MovieVersionTechnicalSnapshot[] snapshots =
            await Task.Run(() => items.Select(item => new MovieVersionTechnicalSnapshot(
                item.MediaId, MediaProbeService.Read(item.Path))).ToArray());
        try {
            using SqliteConnection connection = QuabenorCatalogDatabase.OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();
            foreach (MovieVersionTechnicalSnapshot snapshot in snapshots) {
                MediaTechnicalData technical = snapshot.Technical;
                // A version is partial when the probe reports a problem, finds no positive
                // duration, or finds no video description. For example, a duration of 0 gives
                // "partial".
                bool partial = technical.Problem != null ||
                    technical.DurationMilliseconds <= 0 ||
                    string.IsNullOrWhiteSpace(technical.Video);
                using SqliteCommand update = connection.CreateCommand();
                update.Transaction = transaction;
                update.CommandText = """
                    UPDATE movie_versions
                    SET duration_ms=COALESCE(NULLIF(duration_ms,0),$duration),
                        technical_json=$technical,
                        availability=$availability,updated_ticks=$ticks
                    WHERE version_id=$id;
                    """;
                update.Parameters.AddWithValue("$id", snapshot.VersionId);
                update.Parameters.AddWithValue("$duration", technical.DurationMilliseconds);
                update.Parameters.AddWithValue("$technical",
                    QuabenorCatalogDatabase.SaveJson(technical));
                update.Parameters.AddWithValue("$availability",
                    partial ? "partial" : "available");
                update.Parameters.AddWithValue("$ticks", DateTime.UtcNow.Ticks);
                update.ExecuteNonQuery();
            }
            transaction.Commit();
            InvalidateMovieVersionIndex();
            PublishChange(new MediaRepositoryChange("movie_versions",
                Paths: items.Select(item => item.Path).ToArray()));
        } catch { }
    }

    /// <summary>
    /// Finds the work through GetMovieWork, which throws here when the file belongs to no work. It
    /// then finds the version by path without regard to case, and First throws if the path is not
    /// among the versions. The trimmed label is written with one statement, with no transaction or
    /// journal.
    /// </summary>
    internal void SetMovieVersionLabel(string path, string label) {
        MovieVersionData version = (GetMovieWork(path) ?? throw new InvalidOperationException(
            "Aucune œuvre regroupée pour ce fichier."))
            .Versions.First(item => string.Equals(item.Path, path,
                StringComparison.OrdinalIgnoreCase));
        using SqliteConnection connection = QuabenorCatalogDatabase.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            UPDATE movie_versions SET label=$label,updated_ticks=$ticks
            WHERE version_id=$id;
            """;
        command.Parameters.AddWithValue("$label", label.Trim());
        command.Parameters.AddWithValue("$ticks", DateTime.UtcNow.Ticks);
        command.Parameters.AddWithValue("$id", version.VersionId);
        command.ExecuteNonQuery(); InvalidateMovieVersionIndex();
        PublishChange(new MediaRepositoryChange("movie_version_label",
            version.MediaId, path));
    }

    /// <summary>
    /// Same lookup and single-statement write as the label setter, applied to the trimmed edition.
    /// </summary>
    internal void SetMovieVersionEdition(string path, string edition) {
        MovieVersionData version = (GetMovieWork(path) ?? throw new InvalidOperationException(
            "Aucune œuvre regroupée pour ce fichier."))
            .Versions.First(item => string.Equals(item.Path, path,
                StringComparison.OrdinalIgnoreCase));
        using SqliteConnection connection = QuabenorCatalogDatabase.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            UPDATE movie_versions SET edition=$edition,updated_ticks=$ticks
            WHERE version_id=$id;
            """;
        command.Parameters.AddWithValue("$edition", edition.Trim());
        command.Parameters.AddWithValue("$ticks", DateTime.UtcNow.Ticks);
        command.Parameters.AddWithValue("$id", version.VersionId);
        command.ExecuteNonQuery(); InvalidateMovieVersionIndex();
        PublishChange(new MediaRepositoryChange("movie_version_edition",
            version.MediaId, path));
    }

    /// <summary>
    /// Points the work's default version at the version for this path. Canonical and last version
    /// are left unchanged.
    /// </summary>
    internal void SetDefaultMovieVersion(string path) {
        MovieWorkData work = GetMovieWork(path)
            ?? throw new InvalidOperationException("Aucune œuvre regroupée pour ce fichier.");
        MovieVersionData version = work.Versions.First(item =>
            string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase));
        using SqliteConnection connection = QuabenorCatalogDatabase.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            UPDATE movie_works SET default_version_id=$id,updated_ticks=$ticks
            WHERE work_id=$work;
            """;
        command.Parameters.AddWithValue("$id", version.VersionId);
        command.Parameters.AddWithValue("$ticks", DateTime.UtcNow.Ticks);
        command.Parameters.AddWithValue("$work", work.WorkId);
        command.ExecuteNonQuery(); InvalidateMovieVersionIndex();
        PublishChange(new MediaRepositoryChange("movie_version_default",
            version.MediaId, path));
    }

    /// <summary>
    /// Removes one version from its work. When it was the only version, the work row is deleted
    /// too. Otherwise the canonical, default and last pointers are repaired to refer only to the
    /// remaining versions, all in one journaled transaction.
    /// </summary>
    internal void DetachMovieVersion(string path, string backupId) {
        MovieWorkData work = GetMovieWork(path)
            ?? throw new InvalidOperationException("Aucune œuvre regroupée pour ce fichier.");
        MovieVersionData version = work.Versions.First(item =>
            string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase));
        var journal = new QuabenorOperationJournal();
        QuabenorJournalEntry operation = journal.Create("MovieVersionDetach",
            "Détacher " + version.DisplayLabel, version.MediaId, work.WorkId,
            version.VersionId, work.Versions.Select(item => item.Path).ToArray(),
            undoable: true, backupId: backupId);
        journal.Start(operation.Id); bool committed = false;
        try {
            using SqliteConnection connection = QuabenorCatalogDatabase.OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();
            using (SqliteCommand delete = connection.CreateCommand()) {
                delete.Transaction = transaction;
                delete.CommandText = "DELETE FROM movie_versions\n" +
                    "WHERE version_id=$version AND work_id=$work;";
                delete.Parameters.AddWithValue("$version", version.VersionId);
                delete.Parameters.AddWithValue("$work", work.WorkId);
                // Exactly one row must be deleted. If the version was already removed or moved to
                // another work after GetMovieWork read it, the transaction is abandoned.
                if (delete.ExecuteNonQuery() != 1) throw new InvalidOperationException(
                    "Le rattachement a changé; rouvrez la fiche.");
            }
            // The remaining set comes from the snapshot read before the transaction, not from a
            // fresh query.
            MovieVersionData[] remaining = work.Versions
                .Where(item => item.VersionId != version.VersionId).ToArray();
            if (remaining.Length == 0) {
                using var deleteWork = connection.CreateCommand();
                deleteWork.Transaction = transaction;
                deleteWork.CommandText = "DELETE FROM movie_works WHERE work_id=$work;";
                deleteWork.Parameters.AddWithValue("$work", work.WorkId);
                deleteWork.ExecuteNonQuery();
            } else {
                // The canonical version is kept if it remains, else the first remaining one is
                // used. The default falls back to the canonical, and the last version is cleared
                // when it was the detached one. Example: A, B, C with canonical, default and last
                // all A; detaching A gives canonical B, default B, last "".
                MovieVersionData canonical = remaining
                    .FirstOrDefault(item => item.VersionId == work.CanonicalMediaId)
                    ?? remaining[0];
                MovieVersionData defaultVersion = remaining
                    .FirstOrDefault(item => item.VersionId == work.DefaultVersionId)
                    ?? canonical;
                string last = remaining.FirstOrDefault(item => item.VersionId == work.LastVersionId)
                    ?.VersionId ?? "";
                using var update = connection.CreateCommand();
                update.Transaction = transaction;
                update.CommandText = """
                    UPDATE movie_works SET canonical_media_id=$canonical,
                        default_version_id=$default,last_version_id=$last,
                        updated_ticks=$ticks WHERE work_id=$work;
                    """;
                update.Parameters.AddWithValue("$canonical", canonical.VersionId);
                update.Parameters.AddWithValue("$default", defaultVersion.VersionId);
                update.Parameters.AddWithValue("$last", last);
                update.Parameters.AddWithValue("$ticks", DateTime.UtcNow.Ticks);
                update.Parameters.AddWithValue("$work", work.WorkId);
                update.ExecuteNonQuery();
            }
            transaction.Commit(); committed = true; journal.Complete(operation.Id, true);
            InvalidateMovieVersionIndex();
            // The paths come from the work as it was before the detach, so the detached file's
            // path is included.
            PublishChange(new MediaRepositoryChange("movie_versions",
                version.MediaId, version.Path,
                Paths: work.Versions.Select(item => item.Path).ToArray()));
        } catch (Exception exception) {
            if (committed) journal.RequireRecovery(operation.Id, exception.ToString());
            else journal.Fail(operation.Id, exception);
            throw;
        }
    }

    /// <summary>
    /// Returns an entry for every non-blank requested path, deduplicated without case, valued with
    /// its media ID or null. Keys keep the caller's spelling. Matching uses full paths, so "a.mkv"
    /// and its absolute form can both resolve to the same row.
    /// </summary>
    internal IReadOnlyDictionary<string, string> ReadNavigationMediaIds(
        IEnumerable<string> requested) {
        string[] paths = requested.Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        Dictionary<string,string?> result = paths.ToDictionary(path => path,
            _ => (string?)null, StringComparer.OrdinalIgnoreCase);
        if (paths.Length == 0) return result;
        var byFullPath = paths.ToLookup(Path.GetFullPath, StringComparer.OrdinalIgnoreCase);
        using SqliteConnection connection = QuabenorCatalogDatabase.OpenConnection();
        // Queries at most 256 full paths per statement, so each IN list has a bounded number of
        // parameters. For example, 600 distinct full paths run as 256, 256 and 88.
        foreach (string[] chunk in byFullPath.Select(group => group.Key).Chunk(256)) {
            using var command = connection.CreateCommand();
            string[] names = chunk.Select((_, i) => "$p" + i).ToArray();
            command.CommandText = "SELECT file_path, media_id FROM media_entities" +
                " WHERE file_path IN (" + string.Join(',', names) + ");";
            for (int i = 0; i < chunk.Length; i++) command.Parameters.AddWithValue(names[i], chunk[i]);
            using var reader = command.ExecuteReader();
            while (reader.Read()) {
                // Copies the ID to every requested spelling that shares this full path. A returned
                // path outside the lookup yields an empty group and is ignored.
                foreach (string path in byFullPath[reader.GetString(0)]) result[path] = reader.GetString(1);
            }
        }
        return result;
    }

    /// <summary>
    /// Lists a library's files in the order of library_files. With no rows, it falls back to the
    /// files_json summary and, when there is no summary row, to the library's own file list. Both
    /// reads run in one deferred transaction.
    /// </summary>
    internal string[] ReadNavigationLibraryFiles(MediaLibraryData library) {
        using SqliteConnection connection = QuabenorCatalogDatabase.OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction(true);
        string key = LibraryIndexStore.GetLibraryKey(library);
        using var files = connection.CreateCommand();
        files.Transaction = transaction;
        files.CommandText = "SELECT file_path FROM library_files " +
                            "WHERE library_key=$key ORDER BY ordinal;";
        files.Parameters.AddWithValue("$key", key);
        using SqliteDataReader reader = files.ExecuteReader();
        List<string> values = new();
        while (reader.Read()) values.Add(reader.GetString(0));
        // Closes the first reader before the fallback command runs on the same connection.
        reader.Close();
        if (values.Count == 0) {
            using var summary = connection.CreateCommand();
            summary.Transaction = transaction;
            summary.CommandText = "SELECT files_json FROM library_indexes " +
                                  "WHERE library_key=$key;";
            summary.Parameters.AddWithValue("$key", key);
            // A JSON null gives an empty list, and malformed JSON throws to the caller. An empty
            // stored array yields no files and does not fall back to library.Files.
            if (summary.ExecuteScalar() is string json) values.AddRange(JsonSerializer
                .Deserialize<List<string>>(json) ?? new());
            else values.AddRange(library.Files ?? new());
        }
        // Drops blank entries and case-insensitive duplicates, keeping the first occurrence in
        // order.
        return values.Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Merges evidence per field from the given profile, from stored person payloads and from
    /// source rows. For each field the entry with the later SuccessfulAtUtc wins, and a missing
    /// time counts as DateTime.MinValue. On a tie the later applied entry replaces the earlier one,
    /// so stored rows can override the profile.
    /// </summary>
    internal static Dictionary<string, SourceDataEvidence> ResolvePersonSourceEvidence(
        int personId,
        string language,
        TmdbPersonMetadata? profile,
        IEnumerable<(string Language, string Payload, long DataTicks)> people,
        IEnumerable<(string Field, string Language, string Payload)> sources) {
        Dictionary<string, SourceDataEvidence> result = new(StringComparer.Ordinal);
        // Null evidence clears only CareerSummary and PopularWorks, letting a null source row
        // erase earlier evidence for those fields. A null for any other field is ignored.
        void Apply(string field, SourceDataEvidence? evidence) {
            if (evidence == null) {
                if (field is "CareerSummary" or "PopularWorks") {
                    result.Remove(field);
                }
                return;
            }
            if (!result.TryGetValue(field, out SourceDataEvidence? current)
                || (evidence.SuccessfulAtUtc ?? DateTime.MinValue)
                >= (current.SuccessfulAtUtc ?? DateTime.MinValue)) {
                result[field] = evidence;
            }
        }
        long profileChanged = 0;
        foreach (KeyValuePair<string, SourceDataEvidence> entry in
                     profile?.SourceData ?? new Dictionary<string, SourceDataEvidence>()) {
            Apply(entry.Key, entry.Value);
        }
        // Payloads for another person ID are skipped. Profile and Portrait evidence is taken from
        // every language, while other fields are taken only when the normalized languages match.
        // Rows with a positive DataVersion and a name raise profileChanged to their latest updated
        // ticks.
        foreach ((string storedLanguage, string payload, long dataTicks) in people) {
            try {
                TmdbPersonMetadata? stored = JsonSerializer.Deserialize<TmdbPersonMetadata>(payload);
                if (stored?.TmdbId != personId) continue;
                if (stored.DataVersion > 0
                    && !string.IsNullOrWhiteSpace(stored.Name)) {
                    profileChanged = Math.Max(profileChanged, dataTicks);
                }
                foreach (var entry in stored.SourceData
                             ?? new Dictionary<string, SourceDataEvidence>()) {
                    if (entry.Key == nameof(PersonProfileField.Profile)
                        || entry.Key == nameof(PersonProfileField.Portrait)
                        || TmdbPersonStore.NormalizeLanguage(storedLanguage)
                        == TmdbPersonStore.NormalizeLanguage(language)) {
                        Apply(entry.Key, entry.Value);
                    }
                }
            } catch (JsonException) {
            }
        }
        // Only CareerSummary and PopularWorks rows are read from the source data, whatever their
        // language. Payloads that fail to parse are skipped.
        foreach (var entry in sources.Where(
                     source => source.Field == "CareerSummary"
                               || source.Field == "PopularWorks")) {
            try {
                Apply(entry.Field, JsonSerializer.Deserialize<SourceDataEvidence>(entry.Payload));
            } catch (JsonException) {
            }
        }
        // Synthesizes Profile evidence only when none was found and a stored row gave a usable
        // tick count. The upper bound keeps the DateTime constructor from throwing. The result is
        // marked Available at that UTC time, with "TMDB" as its third argument.
        if (!result.ContainsKey(nameof(PersonProfileField.Profile))
            && profileChanged > 0 && profileChanged <= DateTime.MaxValue.Ticks) {
            Apply(nameof(PersonProfileField.Profile), new SourceDataEvidence(
                SourceDataAvailability.Available,
                new DateTime(profileChanged, DateTimeKind.Utc), "TMDB"));
        }
        return result;
    }


    /// <summary>
    /// Reads every language's person_metadata row and every person_source_data row for the person,
    /// then leaves language filtering and merging to ResolvePersonSourceEvidence.
    /// </summary>
    internal Dictionary<string, SourceDataEvidence> LoadPersonSourceEvidenceSet(
        int personId,
        string language,
        TmdbPersonMetadata? profile = null) {
        using SqliteConnection connection = QuabenorCatalogDatabase.OpenConnection();
        List<(string Language, string Payload, long DataTicks)> people = new();
        List<(string Field, string Language, string Payload)> sources = new();
        using (SqliteCommand command = connection.CreateCommand()) {
            command.CommandText = "SELECT language,payload," +
                "updated_ticks FROM person_metadata WHERE person_id=$id";
            command.Parameters.AddWithValue("$id", personId);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read()) people.Add((reader.GetString(0),
                reader.GetString(1), reader.GetInt64(2)));
        }
        using (SqliteCommand command = connection.CreateCommand()) {
            command.CommandText = "SELECT field,language,payload FROM " +
                "person_source_data WHERE person_id=$id";
            command.Parameters.AddWithValue("$id", personId);
            command.Parameters.AddWithValue("$language", language);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read()) sources.Add((reader.GetString(0),
                reader.GetString(1), reader.GetString(2)));
        }
        return ResolvePersonSourceEvidence(personId, language, profile,
            people, sources);
    }
}
