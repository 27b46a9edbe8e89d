/*
 * Removes stale catalogue rows for a confirmed set of health issues, and keeps a lazily built
 * in-memory index of movie works and their versions. ValidateMetadataSelection checks the
 * selection against a fresh health snapshot. CaptureMetadataRemoval resolves the issue paths into
 * a removal scope and hashes the rows in that scope. RemoveHealthMetadata repeats that capture
 * inside one transaction, rejects the request if the hash differs from the confirmed one, and
 * journals the rows before and after. It then moves playlist and progress rows to live versions,
 * deletes the rows, repairs movie works and library indexes, and commits. The movie index is
 * cached under _movieVersionGate, and each write that changes works or versions calls
 * InvalidateMovieVersionIndex so the next read rebuilds it.
 */
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using FusePlayer.Models;

namespace FusePlayer.Services;

public sealed partial class MediaRepository {
    /// <summary>
    /// Rejects an empty selection, or one where any issue fails CanRemoveMetadata. For
    /// "library-reference-orphan" issues only, it rebuilds the library scope from a new snapshot
    /// and requires the same id and path (case-insensitive) to still be listed as orphans. A
    /// reference that has been relinked since the Health Center was shown is then refused instead
    /// of removed.
    /// </summary>
    private void ValidateMetadataSelection(
        IReadOnlyList<QuabenorHealthIssue> issues,
        IReadOnlyList<MediaLibraryData> libraries) {
        if (issues.Count == 0 || !issues.All(QuabenorHealthCenterService.CanRemoveMetadata))
            throw new InvalidOperationException(
                "La sélection ne contient pas uniquement des entrées de catalogue supprimables.");
        var scope = HealthLibraryScope.Build(
            CaptureHealthSnapshot(false, CancellationToken.None, null, null),
            libraries, CancellationToken.None);
        // Issues with other rules are not checked against the snapshot here.
        foreach (var issue in issues.Where(issue => issue.Rule == "library-reference-orphan")) {
            if (!scope.Orphans.Any(current =>
                    current.Id == issue.Id &&
                    current.Path.Equals(issue.Path, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException(
                    "Cette référence n’est plus orpheline. Actualisez le Centre de santé avant de la retirer.");
        }
    }

    /// <summary>
    /// Builds the removal scope and its signature. Paths are deduplicated case-insensitively, and
    /// each path gets the media_id of its media_entities row. When there is no entity row the
    /// media_id is an empty string, and the id-based deletes in RemoveHealthMetadata are skipped
    /// for it.
    /// </summary>
    private static HealthMetadataRemoval CaptureMetadataRemoval(
        SqliteConnection c, SqliteTransaction tx,
        IReadOnlyList<QuabenorHealthIssue> issues) {
        var resolvedTargets = issues.DistinctBy(issue => issue.Path, StringComparer.OrdinalIgnoreCase).Select(issue => {
            using var lookup = c.CreateCommand(); lookup.Transaction = tx;
            lookup.CommandText = "SELECT media_id FROM media_entities WHERE file_path=$path";
            lookup.Parameters.AddWithValue("$path", issue.Path);
            return new CatalogueFileTarget(lookup.ExecuteScalar() as string ?? "", issue.Path, "", null);
        }).ToArray();
        // A target must still have at least one row in one of the seven tables. ExecuteScalar
        // returns null only when all seven are empty, so removing the same entry a second time
        // throws instead of journaling an empty operation.
        foreach (var target in resolvedTargets) {
            using var lookup = c.CreateCommand(); lookup.Transaction = tx;
            lookup.CommandText = """
                SELECT 1 FROM media_entities WHERE file_path=$path
                UNION ALL SELECT 1 FROM media_metadata WHERE file_path=$path
                UNION ALL SELECT 1 FROM media_cast WHERE file_path=$path
                UNION ALL SELECT 1 FROM media_progress WHERE location=$path
                UNION ALL SELECT 1 FROM playlist_media WHERE location=$path
                UNION ALL SELECT 1 FROM library_files WHERE file_path=$path
                UNION ALL SELECT 1 FROM library_recent_baseline WHERE file_path=$path LIMIT 1
                """;
            lookup.Parameters.AddWithValue("$path", target.Path);
            if (lookup.ExecuteScalar() is null)
                throw new InvalidOperationException("Cette entrée a déjà été retirée du catalogue.");
        }
        // The scope from CreateFileScope is widened below with library keys and relation media
        // ids, both sorted, so two captures of unchanged data give the same scope.
        var scope = CreateFileScope(c, tx, resolvedTargets);
        using (var read = c.CreateCommand()) {
            read.Transaction = tx;
            // Collects the library keys of baseline rows whose media_id belongs to a target or to
            // the scope's extra ids. They are merged with the existing keys so each affected
            // library index gets rebuilt after the delete.
            read.CommandText = "SELECT library_key FROM library_recent_baseline WHERE media_id IN " +
                               SqlSet(resolvedTargets.Select(target => target.MediaId)
                                   .Concat(scope.ExtraMediaIds));
            var keys = new List<string>();
            using var rd = read.ExecuteReader();
            while (rd.Read()) keys.Add(rd.GetString(0));
            scope = scope with {
                LibraryKeys = scope.LibraryKeys.Concat(keys).Distinct().Order().ToArray()
            };
        }
        using (var read = c.CreateCommand()) {
            read.Transaction = tx;
            var paths = SqlSet(resolvedTargets.Select(target => target.Path));
            // Each playlist or progress media_id found at a target path (null ids skipped) is kept
            // together with the id it resolves to through aliases. For example, a playlist row
            // with id A, an alias A→B and an entity for B adds both A and B. The redirected rows
            // then fall inside the hashed scope.
            read.CommandText = "SELECT media_id FROM playlist_media WHERE location IN " + paths +
                               " UNION SELECT media_id FROM media_progress WHERE location IN " + paths;
            var ids = new List<string>();
            using var rd = read.ExecuteReader();
            while (rd.Read()) if (!rd.IsDBNull(0)) ids.Add(rd.GetString(0));
            scope = scope with {
                RelationMediaIds = ids.SelectMany(original => {
                    var resolved = ResolveMetadataRelation(c, tx, original);
                    return resolved is null ? new[] { original } : new[] { original, resolved.Value.MediaId };
                }).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToArray()
            };
        }
        // The signature is the uppercase hex SHA-256 of the JSON of the scope's rows. Any change
        // in those rows between confirmation and removal produces a different string.
        return new HealthMetadataRemoval(
            scope, Convert.ToHexString(SHA256.HashData(
                JsonSerializer.SerializeToUtf8Bytes(
                    CaptureFileRows(c, tx, scope)))));
    }

    /// <summary>
    /// Returns the new operation id. expected must come from an earlier CaptureMetadataRemoval over
    /// the same issues, and a null backupId is stored as an empty string.
    /// </summary>
    internal string RemoveHealthMetadata(
        IReadOnlyList<QuabenorHealthIssue> issues,
        IReadOnlyList<MediaLibraryData> libraries,
        HealthMetadataRemoval expected, string? backupId) {
        ValidateMetadataSelection(issues, libraries);
        var operationId = Guid.NewGuid().ToString("N");
        string[] removedPaths;
        using (var c = QuabenorCatalogDatabase.OpenConnection()) {
            using var tx = c.BeginTransaction();
            // The capture is repeated inside the transaction so the comparison and the deletes see
            // the same data. If it throws, or the signature differs, the transaction is disposed
            // without a commit and nothing changes.
            var current = CaptureMetadataRemoval(c, tx, issues);
            if (current.Signature != expected.Signature)
                throw new InvalidOperationException(
                    "Les données ont changé depuis la confirmation. Aucune entrée n’a été supprimée.");
            var scope = current.Scope;
            // The journal row is inserted as InProgress with the before rows, and becomes
            // UndoAvailable with the after rows just before the commit. Because both steps share
            // the transaction, a failure in between leaves no journal row.
            var before = CaptureFileRows(c, tx, scope);
            Execute(c, tx, """
                INSERT INTO operation_journal(operation_id,operation_type,description,entity_id,before_json,after_json,
                    resources_json,backup_id,state,undoable,created_ticks,updated_ticks,error)
                VALUES($id,'HealthMetadataDelete',$description,'',$before,'','',$backup,'InProgress',1,$now,$now,'')
                """,
                ("$id", operationId), ("$description",
                    $"Métadonnées obsolètes retirées — {scope.Targets.Length}"),
                ("$before", JsonSerializer.Serialize(before)),
                ("$backup", backupId ?? ""), ("$now", DateTime.UtcNow.Ticks));
            foreach (var target in scope.Targets) {
                // Runs before the path deletes. Otherwise playlist and progress rows at this path
                // would be gone before they could be moved to a live version.
                PreserveLiveMetadataRelations(c, tx, target);
                Execute(c, tx, """
                    DELETE FROM media_cast WHERE file_path=$path;
                    DELETE FROM media_metadata WHERE file_path=$path;
                    DELETE FROM media_progress WHERE location=$path;
                    DELETE FROM playlist_media WHERE location=$path;
                    DELETE FROM library_files WHERE file_path=$path;
                    DELETE FROM library_recent_baseline WHERE file_path=$path;
                    """, ("$path", target.Path));
                // The media_entities row is deleted only when both the id and the path match. An
                // id that now points to another path keeps its entity.
                if (target.MediaId.Length > 0)
                    Execute(c, tx, """
                    DELETE FROM media_progress WHERE media_id=$id;
                    DELETE FROM playlist_media WHERE media_id=$id;
                    DELETE FROM media_file_fingerprints WHERE media_id=$id;
                    DELETE FROM library_recent_baseline WHERE media_id=$id;
                    DELETE FROM media_entities WHERE media_id=$id AND file_path=$path;
                    """, ("$id", target.MediaId), ("$path", target.Path));
            }
            // Second pass by id over the targets and the scope's extra ids. It catches playlist
            // and progress rows stored under those ids at paths other than the target paths.
            var ids = SqlSet(scope.Targets.Select(target => target.MediaId)
                .Concat(scope.ExtraMediaIds));
            Execute(c, tx, $"DELETE FROM media_progress WHERE media_id IN {ids}; " +
                           $"DELETE FROM playlist_media WHERE media_id IN {ids};");
            // For each affected work: the work is deleted when no movie_versions row is left.
            // Otherwise canonical and default are moved to the lowest-ordinal version if theirs no
            // longer exists, and last_version_id is cleared. For example, if the canonical V1
            // (ordinal 0) is gone and V2 (ordinal 1) remains, canonical becomes V2.
            foreach (var work in scope.WorkIds) {
                Execute(c, tx, """
                    DELETE FROM movie_works WHERE work_id=$work AND NOT EXISTS(SELECT 1 FROM movie_versions WHERE work_id=$work);
                    UPDATE movie_works SET canonical_media_id=CASE WHEN NOT EXISTS(SELECT 1 FROM movie_versions WHERE version_id=canonical_media_id)
                    THEN (SELECT version_id FROM movie_versions WHERE work_id=$work ORDER BY ordinal LIMIT 1) ELSE canonical_media_id END,
                    default_version_id=CASE WHEN NOT EXISTS(SELECT 1 FROM movie_versions WHERE version_id=default_version_id)
                    THEN (SELECT version_id FROM movie_versions WHERE work_id=$work ORDER BY ordinal LIMIT 1) ELSE default_version_id END,
                    last_version_id=CASE WHEN NOT EXISTS(SELECT 1 FROM movie_versions WHERE version_id=last_version_id) THEN '' ELSE last_version_id END
                    WHERE work_id=$work;
                    """, ("$work", work));
            }
            // Rebuilds files_json from the library_files rows that remain, ordered by ordinal. A
            // library left with no files gets "[]", because json_group_array over zero rows
            // returns an empty array.
            foreach (var key in scope.LibraryKeys) {
                Execute(c, tx, """
                    UPDATE library_indexes SET files_json=(SELECT json_group_array(file_path) FROM (SELECT file_path FROM library_files WHERE library_key=$key ORDER BY ordinal)),updated_ticks=$now WHERE library_key=$key
                    """, ("$key", key), ("$now", DateTime.UtcNow.Ticks));
            }
            BumpFileState(c, tx);
            var after = CaptureFileRows(c, tx, scope);
            Execute(c, tx, """
                UPDATE operation_journal SET state='UndoAvailable',after_json=$after,updated_ticks=$now WHERE operation_id=$id
                """, ("$after", JsonSerializer.Serialize(after)), ("$now", DateTime.UtcNow.Ticks),
                ("$id", operationId));
            tx.Commit();
            // Taken only after the commit, so the change published below lists only removals that
            // were saved.
            removedPaths = scope.Targets.Select(target => target.Path).ToArray();
        }
        // Caches are invalidated after the connection is closed, so the next reads load the
        // committed state.
        InvalidateReadCache(); InvalidateMovieVersionIndex();
        PublishChange(new MediaRepositoryChange(
            "catalogue_files_removed", "", "", null, removedPaths, null));
        UiPerformanceTrace.Event(
            "HEALTH_METADATA_REMOVAL_COMPLETE",
            $"operation={operationId} entries={removedPaths.Length} physical_files_changed=false");
        return operationId;
    }

    /// <summary>
    /// For each distinct media id (case-insensitive) referenced at this path by playlist or
    /// progress rows, it follows aliases to a live entity. If that entity sits at a different path,
    /// the rows matching both the old path and the original id are moved to the live path and id.
    /// Unresolved ids, and ids that resolve back to this same path, are left for the delete that
    /// follows.
    /// </summary>
    private static void PreserveLiveMetadataRelations(
        SqliteConnection c, SqliteTransaction tx, CatalogueFileTarget target) {
        using var read = c.CreateCommand();
        read.Transaction = tx;
        read.CommandText = "SELECT media_id FROM playlist_media WHERE location=$path UNION SELECT media_id " +
                           "FROM media_progress WHERE location=$path";
        read.Parameters.AddWithValue("$path", target.Path);
        var ids = new List<string>();
        using var rd = read.ExecuteReader();
        while (rd.Read()) if (!rd.IsDBNull(0)) ids.Add(rd.GetString(0));
        foreach (var original in ids.Distinct(StringComparer.OrdinalIgnoreCase)) {
            var resolved = ResolveMetadataRelation(c, tx, original);
            if (resolved is null || resolved.Value.Path.Equals(target.Path, StringComparison.OrdinalIgnoreCase))
                continue;
            Execute(c, tx, """
                UPDATE playlist_media SET location=$new,media_id=$canonical WHERE location=$old AND media_id=$original;
                UPDATE media_progress SET location=$new,media_id=$canonical WHERE location=$old AND media_id=$original;
                """, ("$new", resolved.Value.Path), ("$canonical", resolved.Value.MediaId),
                ("$old", target.Path), ("$original", original));
        }
    }

    /// <summary>
    /// Follows watch_media_aliases from old to new ids until an id has no alias, then returns that
    /// id with its entity path, or null if it has no entity. The seen set stops cycles and the loop
    /// also ends on an empty id; both cases return null. For example, A→B, B→C with C at p gives
    /// (C, p), while A→B, B→A gives null.
    /// </summary>
    private static (string MediaId, string Path)? ResolveMetadataRelation(
        SqliteConnection c, SqliteTransaction tx, string original) {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var id = original;
        while (id.Length > 0 && seen.Add(id)) {
            using var aliasCommand = c.CreateCommand();
            aliasCommand.Transaction = tx;
            aliasCommand.Parameters.AddWithValue("$id", id);
            aliasCommand.CommandText = "SELECT media_id FROM watch_media_aliases WHERE old_media_id=$id";
            if (aliasCommand.ExecuteScalar() is string next) {
                id = next; continue;
            }
            using var pathCommand = c.CreateCommand();
            pathCommand.Transaction = tx;
            pathCommand.Parameters.AddWithValue("$id", id);
            pathCommand.CommandText = "SELECT file_path FROM media_entities WHERE media_id=$id";
            return pathCommand.ExecuteScalar() is string path ? (id, path) : null;
        }
        return null;
    }

    /// <summary>
    /// Drops the cached index under the same lock that guards the build, so the next
    /// GetMovieVersionIndex reads the database again.
    /// </summary>
    internal void InvalidateMovieVersionIndex() {
        lock (_movieVersionGate) _movieVersionIndex = null;
    }

    /// <summary>
    /// The whole build, database read included, runs under the lock, so concurrent callers wait and
    /// receive the same single index. The inner joins leave out works without versions and versions
    /// without an entity row. The ORDER BY fills each Versions list in ordinal order.
    /// </summary>
    private MovieVersionIndex GetMovieVersionIndex() {
        lock (_movieVersionGate) {
            if (_movieVersionIndex is not null) return _movieVersionIndex;
            var index = new MovieVersionIndex();
            using var c = QuabenorCatalogDatabase.OpenConnection();
            using var cmd = c.CreateCommand();
            cmd.CommandText = """
                SELECT w.work_id,w.canonical_media_id,w.default_version_id,
                       w.last_version_id,v.version_id,e.file_path,v.label,
                       v.edition,v.file_size,v.duration_ms,v.technical_json,
                       v.ordinal
                FROM movie_works w
                JOIN movie_versions v ON v.work_id=w.work_id
                JOIN media_entities e ON e.media_id=v.version_id
                ORDER BY w.work_id,v.ordinal,v.version_id;
                """;
            using var rd = cmd.ExecuteReader();
            var accumulators = new Dictionary<string,
                (string Canonical, string Default, string Last,
                List<MovieVersionData> Versions)>(StringComparer.OrdinalIgnoreCase);
            while (rd.Read()) {
                var workId = rd.GetString(0);
                // The tuple is a value type while its List is shared by reference. Storing the
                // builder back below is what adds a new work to the dictionary.
                if (!accumulators.TryGetValue(workId, out var builder)) {
                    builder = (rd.GetString(1), rd.GetString(2), rd.GetString(3), []);
                }
                builder.Versions.Add(new(
                        rd.GetString(4), workId, rd.GetString(4), rd.GetString(5),
                        rd.GetString(6), rd.GetString(7), rd.GetInt64(8),
                        rd.GetInt64(9), rd.GetString(10), rd.GetInt32(11)));
                accumulators[workId] = builder;
            }
            // ByPath maps every version's path to its whole work, so any version's path finds all
            // its sibling versions.
            foreach (var (workId, value) in accumulators) {
                var work = new MovieWorkData(
                    workId, value.Canonical, value.Default, value.Last,
                    value.Versions);
                index.ByWork[workId] = work;
                foreach (var version in work.Versions)
                    index.ByPath[version.Path] = work;
            }
            _movieVersionIndex = index;
            return index;
        }
    }

    /// <summary>
    /// A blank path returns null without touching the index. SQLite, IO and access errors are
    /// reported through Diagnostic and also return null, so callers fall back to treating the file
    /// on its own. Other exceptions propagate.
    /// </summary>
    internal MovieWorkData? GetMovieWork(string path) {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try {
            return GetMovieVersionIndex().ByPath.GetValueOrDefault(path);
        } catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException) {
            Diagnostic?.Invoke("MOVIE_VERSION_READ_FAILED", ex.ToString());
            return null;
        }
    }

    /// <summary>
    /// Uses the canonical version's path only when IsAvailable is true, then the Preferred version,
    /// then the given path.
    /// </summary>
    internal string GetMoviePresentationPath(string path) {
        var work = GetMovieWork(path);
        return work?.Canonical?.IsAvailable == true
            ? work.Canonical.Path
            : work?.Preferred?.Path ?? path;
    }

    /// <summary>
    /// For example, every version of work W gives "movie:W", while a file outside any work gives
    /// "file:" plus its own path, so the versions of one work share a group.
    /// </summary>
    internal string GetMovieGroupKey(string path) =>
        GetMovieWork(path)?.WorkId is { } id ? $"movie:{id}" : $"file:{path}";

    internal string ResolvePreferredMovieVersion(string path) =>
        GetMovieWork(path)?.Preferred?.Path ?? path;

    /// <summary>
    /// The version is matched case-insensitively by path. The write is skipped when the path is not
    /// in a work, or is already the last version. SQLite and IO failures are traced rather than
    /// thrown, and the index is invalidated only after a successful update.
    /// </summary>
    internal void RememberMovieVersion(string path) {
        var work = GetMovieWork(path);
        var version = work?.Versions.FirstOrDefault(item =>
            string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase));
        if (work is null || version is null || work.LastVersionId == version.VersionId) return;
        try {
            using var c = QuabenorCatalogDatabase.OpenConnection();
            using var cmd = c.CreateCommand();
            cmd.CommandText = """
                UPDATE movie_works SET last_version_id=$version,
                    updated_ticks=$ticks WHERE work_id=$work;
                """;
            cmd.Parameters.AddWithValue("$version", version.VersionId);
            cmd.Parameters.AddWithValue("$ticks", DateTime.UtcNow.Ticks);
            cmd.Parameters.AddWithValue("$work", work.WorkId);
            cmd.ExecuteNonQuery();
            InvalidateMovieVersionIndex();
        } catch (Exception ex) when (ex is SqliteException or IOException) {
            UiPerformanceTrace.Event("MOVIE_VERSION_REMEMBER_FAILED",
                $"version={version.VersionId} error={ex}");
        }
    }

    /// <summary>
    /// The duration is overwritten only when the new value is above zero, so a probe that reports 0
    /// keeps the stored duration. When the update does not touch exactly one row, it returns
    /// without invalidating the index or publishing.
    /// </summary>
    internal void UpdateMovieVersionTechnical(string versionId,
        MovieVersionTechnicalData technical) {
        using var c = QuabenorCatalogDatabase.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            UPDATE movie_versions SET technical_json=$technical,
                duration_ms=CASE WHEN $duration>0 THEN $duration
                                 ELSE duration_ms END,
                updated_ticks=$ticks WHERE version_id=$id;
            """;
        cmd.Parameters.AddWithValue("$technical", JsonSerializer.Serialize(technical));
        cmd.Parameters.AddWithValue("$duration", technical.DurationMilliseconds);
        cmd.Parameters.AddWithValue("$ticks", DateTime.UtcNow.Ticks);
        cmd.Parameters.AddWithValue("$id", versionId);
        if (cmd.ExecuteNonQuery() != 1) return;
        InvalidateMovieVersionIndex();
        var path = FindPath(versionId) ?? "";
        PublishChange(new("movie_version_technical", versionId, path, null, null, null));
    }

    /// <summary>
    /// The path shown as the shared work is the canonical path of the first item that belongs to a
    /// work. If there is none, or that work has no canonical version, it is the first item with a
    /// positive TmdbId, and otherwise the first item. The TMDB line shows the first positive id or
    /// the missing marker. Each item then lists its path, the retained id, the preferences line and
    /// any detected edition.
    /// </summary>
    internal string BuildMovieVersionGroupingPreview(DuplicateGroup group) {
        var winnerPath = group.Items.Select(item => GetMovieWork(item.Path)).OfType<MovieWorkData>()
                .FirstOrDefault()?.Canonical?.Path
            ?? (group.Items.FirstOrDefault(item => item.TmdbId > 0) ?? group.Items[0]).Path;
        var sb = new StringBuilder();
        sb.AppendLine(LocalizationService.FormatKey(
            "Library.Duplicates.Grouping.SharedWork",
            Path.GetFileNameWithoutExtension(winnerPath)));
        sb.AppendLine(LocalizationService.FormatKey(
            "Library.Duplicates.Grouping.SharedMetadata", winnerPath));
        var tmdbId = group.Items.FirstOrDefault(item => item.TmdbId > 0)?.TmdbId ?? 0;
        sb.AppendLine(LocalizationService.FormatKey("Library.Duplicates.TmdbLine",
            tmdbId > 0 ? tmdbId.ToString(LocalizationService.CurrentCulture) : DuplicateDisplay.Missing));
        sb.AppendLine();
        foreach (var item in group.Items) {
            sb.AppendLine("• " + item.Path);
            sb.AppendLine("  " + LocalizationService.FormatKey(
                "Library.Duplicates.Grouping.RetainedId", item.MediaId));
            sb.AppendLine("  " + LocalizationService.GetKey(
                "Library.Duplicates.Grouping.RetainedPreferences"));
            if (!string.IsNullOrWhiteSpace(item.EditionHint))
                sb.AppendLine("  " + LocalizationService.FormatKey(
                    "Library.Duplicates.Grouping.DetectedEdition", item.EditionHint));
        }
        sb.AppendLine();
        sb.AppendLine(LocalizationService.GetKey("Library.Duplicates.Grouping.Policy"));
        return sb.ToString();
    }
}
