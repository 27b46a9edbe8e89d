/*
 * Keeps per-group duplicate decisions, builds a read-only comparison text for a duplicate group,
 * hashes a revision string over the catalog tables that health checks depend on, applies guarded
 * playlist-row repairs, and captures a health snapshot. Each method opens its own connection
 * through QuabenorCatalogDatabase.OpenConnection. The write methods publish a
 * MediaRepositoryChange only after exactly one row was affected. The playlist check and the
 * playlist update share one WHERE predicate and one parameter binder, so a caller can check first
 * and then apply, and the update re-tests the same conditions inside its own statement. The
 * snapshot runs every read in one deferred transaction and can be narrowed to one person or one
 * media item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using FusePlayer.Models;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services
{
    public sealed partial class MediaRepository
    {
        /// <summary>
        /// Upserts the decision for a group, so each group_key holds at most one decision and a new
        /// signature replaces the old one. Returns false without opening the database when the
        /// decision is not exactly "version" or "edition" (case-sensitive) or when either key is
        /// blank.
        /// </summary>
        internal bool SaveDuplicateDecision(string groupKey, string signature,
            string decision)
        {
            if (decision is not ("version" or "edition") ||
                string.IsNullOrWhiteSpace(groupKey) ||
                string.IsNullOrWhiteSpace(signature)) return false;
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"INSERT INTO duplicate_decisions(group_key,signature,decision,
    updated_ticks) VALUES($key,$signature,$decision,$ticks)
ON CONFLICT(group_key) DO UPDATE SET
    signature=excluded.signature,decision=excluded.decision,
    updated_ticks=excluded.updated_ticks;";
            command.Parameters.AddWithValue("$key", groupKey);
            command.Parameters.AddWithValue("$signature", signature);
            command.Parameters.AddWithValue("$decision", decision);
            command.Parameters.AddWithValue("$ticks", DateTime.UtcNow.Ticks);
            // An insert and a conflict update both report one row. Returning early skips Commit,
            // so disposing the transaction rolls the statement back.
            if (command.ExecuteNonQuery() != 1) return false;
            transaction.Commit();
            // The change is published only after Commit, so listeners that re-read the table see
            // the stored row.
            PublishChange(new MediaRepositoryChange("duplicate_decision",
                string.Empty, groupKey));
            return true;
        }

        /// <summary>
        /// Deletes only when both the group key and the stored signature match, so a decision
        /// recorded under another signature of the same group is kept. If nothing matches, the
        /// method returns false and publishes nothing. Unlike SaveDuplicateDecision it runs without
        /// an explicit transaction.
        /// </summary>
        internal bool ClearDuplicateDecision(string groupKey, string signature)
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"DELETE FROM duplicate_decisions
WHERE group_key=$key AND signature=$signature;";
            command.Parameters.AddWithValue("$key", groupKey);
            command.Parameters.AddWithValue("$signature", signature);
            if (command.ExecuteNonQuery() != 1) return false;
            PublishChange(new MediaRepositoryChange("duplicate_decision",
                string.Empty, groupKey));
            return true;
        }

        /// <summary>
        /// Builds the comparison text for a duplicate group. It writes localized header lines, then
        /// one block per item, reusing one connection for every item's query, and ends with the
        /// merge-policy line. Nothing is written to the database.
        /// </summary>
        internal string BuildDuplicateMergePreview(DuplicateGroup group)
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            var builder = new StringBuilder();
            builder.AppendLine(LocalizationService.GetKey(
                "Library.Duplicates.Compare.ReadOnly"));
            builder.AppendLine(LocalizationService.FormatKey(
                "Library.Duplicates.KindLine",
                DuplicateDisplay.Kind(group.Kind)));
            builder.AppendLine(LocalizationService.FormatKey(
                "Library.Duplicates.ConfidenceLine",
                DuplicateDisplay.Confidence(group.Confidence)));
            builder.AppendLine(LocalizationService.FormatKey(
                "Library.Duplicates.EvidenceLine", group.Evidence));
            foreach (var item in group.Items)
            {
                builder.AppendLine();
                builder.AppendLine(item.Summary);
                using var command = connection.CreateCommand();
                // The outer SELECT has no FROM clause, so it yields a single row of ten scalar
                // subqueries. media_metadata and media_cast are matched by file path, and the
                // other tables by media id. The COUNT and MAX/MIN aggregates fall back to 0 when
                // no row matches.
                command.CommandText = @"SELECT
  (SELECT COUNT(*) FROM media_metadata WHERE file_path=$path),
  (SELECT COALESCE(poster_path,'') FROM media_metadata
   WHERE file_path=$path LIMIT 1),
  (SELECT COALESCE(backdrop_path,'') FROM media_metadata
   WHERE file_path=$path LIMIT 1),
  (SELECT COUNT(*) FROM media_cast WHERE file_path=$path),
  (SELECT COUNT(DISTINCT playlist_id) FROM playlist_media
   WHERE media_id=$id),
  (SELECT COALESCE(MAX(position_ms),0) FROM media_progress
   WHERE media_id=$id),
  (SELECT COALESCE(MAX(is_watched),0) FROM media_progress
   WHERE media_id=$id),
  (SELECT COALESCE(MIN(added_ticks),0)
   FROM library_recent_baseline WHERE media_id=$id),
  (SELECT COALESCE(MAX(watchlist),0) FROM media_user_state
   WHERE media_id=$id),
  (SELECT COALESCE(MAX(hidden),0) FROM media_user_state
   WHERE media_id=$id);";
                command.Parameters.AddWithValue("$path", item.Path);
                command.Parameters.AddWithValue("$id", item.MediaId);
                using var reader = command.ExecuteReader();
                // If no row can be read, the item keeps only its summary line and gets no detail
                // lines.
                if (!reader.Read()) continue;
                builder.AppendLine(LocalizationService.FormatKey(
                    "Library.Duplicates.Compare.LocalRecord",
                    DuplicateDisplay.YesNo(reader.GetInt64(0) > 0)));
                builder.AppendLine(LocalizationService.FormatKey(
                    "Library.Duplicates.Compare.Poster", reader.GetString(1)));
                builder.AppendLine(LocalizationService.FormatKey(
                    "Library.Duplicates.Compare.Backdrop", reader.GetString(2)));
                builder.AppendLine(LocalizationService.FormatKey(
                    "Library.Duplicates.Compare.Cast", reader.GetInt64(3)));
                builder.AppendLine(LocalizationService.FormatKey(
                    "Library.Duplicates.Compare.Playlists", reader.GetInt64(4)));
                // position_ms is converted to minutes as a double; for example 90000 ms becomes
                // 1.5.
                builder.AppendLine(LocalizationService.FormatKey(
                    "Library.Duplicates.Compare.Progress",
                    reader.GetInt64(5) / 60000d));
                builder.AppendLine(LocalizationService.FormatKey(
                    "Library.Duplicates.Compare.Watched",
                    DuplicateDisplay.YesNo(reader.GetInt64(6) != 0)));
                // A value of 0 means there is no baseline row, because MIN over no rows is
                // coalesced to 0. Values above DateTime.MaxValue.Ticks would make the DateTime
                // constructor throw, so both cases show the unknown text. Stored ticks are treated
                // as UTC and shown in local time with the current culture's "g" pattern.
                var added = reader.GetInt64(7);
                builder.AppendLine(LocalizationService.FormatKey(
                    "Library.Duplicates.Compare.Added",
                    added > 0 && added <= DateTime.MaxValue.Ticks
                        ? new DateTime(added, DateTimeKind.Utc).ToLocalTime().ToString(
                            "g", LocalizationService.CurrentCulture)
                        : DuplicateDisplay.Unknown));
                builder.AppendLine(LocalizationService.FormatKey(
                    "Library.Duplicates.Compare.WatchlistAndHidden",
                    DuplicateDisplay.YesNo(reader.GetInt64(8) != 0),
                    DuplicateDisplay.YesNo(reader.GetInt64(9) != 0)));
            }
            builder.AppendLine();
            builder.AppendLine(LocalizationService.GetKey(
                "Library.Duplicates.Compare.MergePolicy"));
            return builder.ToString();
        }

        /// <summary>
        /// Produces an uppercase hex SHA-256 of a payload. The payload is every catalog_state pair
        /// as key:value, sorted by key and joined with '|', followed by count:latest-ticks for
        /// person_metadata, person_source_data, library_indexes and duplicate_decisions. For
        /// example, two person rows with a latest tick of 500 contribute "2:500". The hash moves
        /// only when one of these parts changes, so an update that leaves a table's count and
        /// maximum tick unchanged does not alter it.
        /// </summary>
        internal string ReadHealthSourceRevision()
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"SELECT COALESCE((SELECT group_concat(v,'|') FROM
    (SELECT key || ':' || value AS v FROM catalog_state ORDER BY key)),'') || '|' ||
    (SELECT COUNT(*) || ':' || COALESCE(MAX(updated_ticks),0) FROM person_metadata) || '|' ||
    (SELECT COUNT(*) || ':' || COALESCE(MAX(verified_ticks),0) FROM person_source_data) || '|' ||
    (SELECT COUNT(*) || ':' || COALESCE(MAX(updated_ticks),0) FROM library_indexes) || '|' ||
    (SELECT COUNT(*) || ':' || COALESCE(MAX(updated_ticks),0) FROM duplicate_decisions);";
            // A null scalar becomes an empty payload, which still hashes to a fixed value.
            var payload = command.ExecuteScalar()?.ToString() ?? string.Empty;
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
        }

        /// <summary>
        /// True only when exactly one playlist row has the expected media id and location, and the
        /// authoritative media id currently maps to the authoritative path in media_entities. If
        /// two identical rows match, the count is 2 and the result is false. A null expected id is
        /// bound as '' and so matches rows whose media_id is NULL.
        /// </summary>
        internal bool IsPlaylistRelationRepairCurrent(string playlistId,
            string? expectedMediaId, string expectedLocation,
            string authoritativeMediaId, string authoritativePath)
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"SELECT COUNT(*) FROM playlist_media
WHERE playlist_id=$playlist AND COALESCE(media_id,'')=$expectedMedia
  AND location=$expected AND EXISTS(
      SELECT 1 FROM media_entities
      WHERE media_id=$authorityMedia AND file_path=$authority
  );";
            BindPlaylistRepair(command, playlistId, expectedMediaId, expectedLocation,
                authoritativeMediaId, authoritativePath);
            return Convert.ToInt32(command.ExecuteScalar()) == 1;
        }

        /// <summary>
        /// Rewrites one playlist row under the same predicate as IsPlaylistRelationRepairCurrent,
        /// so a row changed since the check is left alone. A null or empty replacement id is stored
        /// as NULL through NULLIF. Anything other than exactly one updated row returns false before
        /// Commit, and disposing the transaction rolls the change back.
        /// </summary>
        internal bool TrySetPlaylistRelation(string playlistId, string? expectedMediaId,
            string expectedLocation, string? replacementMediaId,
            string replacementLocation, string authoritativeMediaId,
            string authoritativePath)
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"UPDATE playlist_media SET media_id=NULLIF($replacementMedia,''),
    location=$replacement
WHERE playlist_id=$playlist AND COALESCE(media_id,'')=$expectedMedia
  AND location=$expected AND EXISTS(
      SELECT 1 FROM media_entities
      WHERE media_id=$authorityMedia AND file_path=$authority
  );";
            BindPlaylistRepair(command, playlistId, expectedMediaId, expectedLocation,
                authoritativeMediaId, authoritativePath);
            command.Parameters.AddWithValue("$replacementMedia", replacementMediaId ?? string.Empty);
            command.Parameters.AddWithValue("$replacement", replacementLocation);
            if (command.ExecuteNonQuery() != 1) return false;
            transaction.Commit();
            // The change carries the authoritative media id together with the new and the old
            // location.
            PublishChange(new MediaRepositoryChange("playlist", authoritativeMediaId,
                replacementLocation, expectedLocation));
            return true;
        }

        /// <summary>SQLite's schema cookie, which changes with every change of the schema.</summary>
        private static long SchemaVersion(SqliteConnection connection)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA schema_version;";
            return Convert.ToInt64(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Binds the five parameters shared by the playlist check and the playlist update. A null
        /// expected media id becomes '' to line up with COALESCE(media_id,'') in both statements.
        /// </summary>
        private static void BindPlaylistRepair(SqliteCommand command,
            string playlistId, string? expectedMediaId, string expectedLocation,
            string authoritativeMediaId, string authoritativePath)
        {
            command.Parameters.AddWithValue("$playlist", playlistId);
            command.Parameters.AddWithValue("$expectedMedia", expectedMediaId ?? string.Empty);
            command.Parameters.AddWithValue("$expected", expectedLocation);
            command.Parameters.AddWithValue("$authorityMedia", authoritativeMediaId);
            command.Parameters.AddWithValue("$authority", authoritativePath);
        }

        /// <summary>
        /// A path repair is a relation repair in which the media id stays the same. It checks that
        /// the row still points to mediaId at oldPath and that the entity for mediaId now has
        /// newPath.
        /// </summary>
        internal bool IsPlaylistPathRepairCurrent(string playlistId, string mediaId,
            string oldPath, string newPath)
        {
            return IsPlaylistRelationRepairCurrent(playlistId, mediaId, oldPath,
                mediaId, newPath);
        }

        /// <summary>
        /// Reads the schema cookie before the deferred transaction begins and again after Commit.
        /// If the two differ, the snapshot's schema-change flag is set. Every query runs inside the
        /// one transaction, so all rows come from a single read view. The capture is targeted when
        /// personId or mediaId is given, and mediaId decides the filter when both are given.
        /// </summary>
        internal HealthRepositorySnapshot CaptureHealthSnapshot(bool deep,
            CancellationToken cancellationToken, int? personId = null,
            string? mediaId = null)
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            var schemaVersion = SchemaVersion(connection);
            using var transaction = connection.BeginTransaction(deferred: true);
            var targeted = personId.HasValue || mediaId is not null;
            // With only a personId, the filter selects files whose cast includes that person. With
            // a mediaId, it selects the file or files of that entity.
            var mediaFilter = mediaId is null
                ? "file_path IN (SELECT file_path FROM media_cast WHERE person_id=$person)"
                : "file_path IN (SELECT file_path FROM media_entities WHERE media_id=$media)";
            using var integrity = connection.CreateCommand();
            integrity.Transaction = transaction;
            integrity.CommandText = deep ? "PRAGMA integrity_check(1);" : "PRAGMA quick_check(1);";
            // A targeted capture skips the integrity check and reports "ok". A full capture runs
            // quick_check, or integrity_check when deep is set, limited to one result row. A null
            // result is replaced by the fixed message.
            var integrityResult = targeted ? "ok" : integrity.ExecuteScalar()?.ToString()
                ?? "Aucun résultat de vérification SQLite";
            // A targeted capture inserts its filter before the statement's closing semicolon; a
            // full capture reads every row.
            List<T> Query<T>(SqliteConnection source, string sql, Func<SqliteDataReader, T> read, string? filter)
            {
                using var command = source.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = targeted && filter is not null
                    ? sql.TrimEnd().TrimEnd(';') + "\n" + filter + ";"
                    : sql;
                // A parameter is bound only when its placeholder appears in the final text. A
                // missing personId binds 0 and a missing mediaId binds ''.
                if (command.CommandText.Contains("$person", StringComparison.Ordinal))
                    command.Parameters.AddWithValue("$person", personId ?? 0);
                if (command.CommandText.Contains("$media", StringComparison.Ordinal))
                    command.Parameters.AddWithValue("$media", mediaId ?? string.Empty);
                var rows = new List<T>();
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // Cancellation is checked once per row, so a long read can stop partway and
                    // throw.
                    cancellationToken.ThrowIfCancellationRequested();
                    rows.Add(read(reader));
                }
                return rows;
            }
            var entities = Query(connection, "SELECT media_id,file_path FROM media_entities;",
                reader => new HealthMediaEntity(reader.GetString(0), reader.GetString(1)),
                "WHERE " + mediaFilter);
            // A deep capture keeps the whole payload. Otherwise valid JSON is reduced to a compact
            // object of selected columns and payload fields, with '{}', '' and 0 as defaults for
            // missing fields. Invalid JSON is passed through unchanged.
            var details = deep ? "payload" : "CASE WHEN json_valid(payload) THEN json_object(\n    'FilePath',file_path,'DisplayTitle',display_title,'MediaType',media_type,\n    'TmdbId',tmdb_id,'SeriesTmdbId',series_tmdb_id,\n    'SeasonNumber',season_number,'EpisodeNumber',episode_number,\n    'SourceData',json(COALESCE(json_extract(payload,'$.SourceData'),'{}')),\n    'Overview',COALESCE(json_extract(payload,'$.Overview'),''),\n    'MetadataSchemaVersion',COALESCE(json_extract(payload,'$.MetadataSchemaVersion'),0),\n    'PosterLocalPath',poster_path,'BackdropLocalPath',backdrop_path,\n    'EpisodeStillLocalPath',json_extract(payload,'$.EpisodeStillLocalPath')) ELSE payload END";
            // In a person-targeted capture, the filter also picks TV rows whose tmdb_id is the
            // series_tmdb_id of a matching file, so series records come along with their episodes.
            // A media-targeted capture reads only the matching file rows.
            var metadata = Query(connection, @"SELECT file_path,display_title,release_year,media_type,tmdb_id,series_tmdb_id,
       season_number,episode_number,poster_path,backdrop_path,
       " + details + " FROM media_metadata;", reader => new HealthMediaMetadata(reader.GetString(0),
                reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetInt32(4),
                reader.IsDBNull(5) ? null : reader.GetInt32(5),
                reader.IsDBNull(6) ? null : reader.GetInt32(6),
                reader.IsDBNull(7) ? null : reader.GetInt32(7),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                reader.IsDBNull(9) ? null : reader.GetString(9),
                reader.GetString(10)),
                "WHERE " + mediaFilter + (mediaId is null ? " OR (media_type='tv' AND tmdb_id IN (SELECT series_tmdb_id FROM media_metadata WHERE " + mediaFilter + "))" : ""));
            var libraryFiles = Query(connection,
                "SELECT library_key,file_path FROM library_files;", reader =>
                new HealthLibraryFile(reader.GetString(0), reader.GetString(1)),
                "WHERE " + mediaFilter);
            var baselines = Query(connection,
                @"SELECT library_key,file_path,media_id,file_length,creation_ticks
FROM library_recent_baseline;", reader =>
                new HealthBaseline(reader.GetString(0), reader.GetString(1), reader.GetString(2),
                    reader.GetInt64(3), reader.GetInt64(4)), "WHERE " + mediaFilter);
            // In a targeted capture, "WHERE 0" returns no rows, so playlists, playlist media,
            // progress and removed files are read only in a full capture.
            var playlists = Query(connection,
                "SELECT playlist_id,payload FROM custom_playlists;",
                reader => new HealthPlaylist(reader.GetString(0), reader.GetString(1)),
                "WHERE 0");
            var playlistMedia = Query(connection,
                "SELECT playlist_id,media_id,location FROM playlist_media;",
                reader => new HealthPlaylistMedia(reader.GetString(0),
                    reader.IsDBNull(1) ? null : reader.GetString(1), reader.GetString(2)),
                "WHERE 0");
            // Expands each metadata payload's $.Cast array with json_each. An invalid payload is
            // replaced by '{}' and yields no rows. Only object entries with a positive TmdbId are
            // kept. Entries are keyed by upper-cased path and person id, and the first entry of
            // each key wins, so repeated entries or paths that differ only in case do not make
            // ToDictionary throw.
            var castDetails = Query(connection, @"SELECT m.file_path,
    CAST(json_extract(CASE WHEN c.type='object' THEN c.value ELSE '{}' END,'$.TmdbId') AS INTEGER),
    CAST(COALESCE(json_extract(CASE WHEN c.type='object' THEN c.value ELSE '{}' END,'$.Name'),'') AS TEXT),
    CAST(COALESCE(json_extract(CASE WHEN c.type='object' THEN c.value ELSE '{}' END,'$.Character'),'') AS TEXT),
    CAST(json_extract(CASE WHEN c.type='object' THEN c.value ELSE '{}' END,'$.ProfileLocalPath') AS TEXT)
FROM media_metadata m, json_each(
    CASE WHEN json_valid(m.payload) THEN m.payload ELSE '{}' END,'$.Cast') c
WHERE c.type='object' AND CAST(json_extract(
    CASE WHEN c.type='object' THEN c.value ELSE '{}' END,'$.TmdbId') AS INTEGER)>0;",
                    reader => new HealthCast(reader.GetString(0), reader.GetInt32(1),
                        reader.GetString(2), reader.GetString(3),
                        reader.IsDBNull(4) ? null : reader.GetString(4)),
                    "AND m." + mediaFilter)
                .GroupBy(item => (item.Path.ToUpperInvariant(), item.PersonId))
                .ToDictionary(group => group.Key, group => group.First());
            // A cast row takes its name, character and portrait from the payload when it has them.
            HealthCast ReadHealthCast(SqliteDataReader reader) =>
                castDetails.TryGetValue((reader.GetString(0).ToUpperInvariant(), reader.GetInt32(1)), out var detail)
                    ? detail : new HealthCast(reader.GetString(0), reader.GetInt32(1));
            // Rows come from media_cast and are enriched from castDetails when a payload entry
            // exists. A person target keeps that person's rows, and a media target reads none.
            var cast = Query(connection,
                "SELECT file_path,person_id FROM media_cast;",
                ReadHealthCast, mediaId is null ? "WHERE person_id=$person" : "WHERE 0");
            // The light form keeps identity fields and turns the biography and credits into
            // true/false flags. CachedDetailFlags defaults to 3 when the payload lacks it. Invalid
            // JSON is passed through unchanged.
            var personDetails = deep ? "payload" : @"CASE WHEN json_valid(payload) THEN json_object(
    'TmdbId',json_extract(payload,'$.TmdbId'),
    'Name',COALESCE(json_extract(payload,'$.Name'),''),
    'DataVersion',COALESCE(json_extract(payload,'$.DataVersion'),0),
    'CachedDetailFlags',COALESCE(json_extract(payload,'$.CachedDetailFlags'),3),
    'HasCachedBiography',json(CASE WHEN length(trim(COALESCE(json_extract(payload,'$.Biography'),'')))>0 THEN 'true' ELSE 'false' END),
    'HasCachedFilmography',json(CASE WHEN COALESCE(json_array_length(payload,'$.Credits'),0)>0 THEN 'true' ELSE 'false' END),
    'SourceData',json(COALESCE(json_extract(payload,'$.SourceData'),'{}')),
    'ProfileLocalPath',json_extract(payload,'$.ProfileLocalPath')) ELSE payload END";
            // The name is also read as a separate plain-text column, and it is '' when the payload
            // is not valid JSON.
            var people = Query(connection, @"SELECT person_id,language," + personDetails + @",
    CASE WHEN json_valid(payload) THEN CAST(COALESCE(json_extract(payload,'$.Name'),'') AS TEXT) ELSE '' END,
    updated_ticks
FROM person_metadata;", reader => new HealthPerson(reader.GetInt32(0), reader.GetString(1),
                reader.GetString(2), reader.GetString(3), reader.GetInt64(4)),
                mediaId is null ? "WHERE person_id=$person" : "WHERE 0");
            var personSources = Query(connection,
                "SELECT person_id,field,language,payload FROM person_source_data;",
                reader => new HealthPersonSource(reader.GetInt32(0), reader.GetString(1),
                    reader.GetString(2), reader.GetString(3)),
                mediaId is null ? "WHERE person_id=$person" : "WHERE 0");
            var progress = Query(connection,
                "SELECT media_id,location,duration_ms FROM media_progress;",
                reader => new HealthProgress(reader.IsDBNull(0) ? null : reader.GetString(0),
                    reader.GetString(1), reader.GetInt64(2)), "WHERE 0");
            // The filter is null, so every alias row is read even in a targeted capture.
            var aliases = Query(connection, "SELECT old_media_id,media_id FROM watch_media_aliases;",
                reader => new HealthMediaAlias(reader.GetString(0), reader.GetString(1)), null);
            // Removed files are sorted case-insensitively before they go into the snapshot.
            var ignoredFiles = Query(connection, "SELECT file_path FROM catalogue_removed_files;",
                    reader => reader.GetString(0), "WHERE 0")
                .Order(StringComparer.OrdinalIgnoreCase).ToArray();
            // Commit ends the read transaction, and the schema cookie is read again afterwards for
            // the comparison.
            transaction.Commit();
            return new HealthRepositorySnapshot(integrityResult, SchemaVersion(connection) != schemaVersion,
                entities, metadata, libraryFiles, baselines, playlists, playlistMedia,
                cast, people, progress, aliases, ignoredFiles, personSources);
        }

        /// <summary>
        /// The selection is validated before any connection is opened. The capture then reads
        /// through a deferred transaction that is never committed here and is disposed when the
        /// method returns.
        /// </summary>
        internal HealthMetadataRemoval PrepareHealthMetadataRemoval(
            IReadOnlyList<QuabenorHealthIssue> issues,
            IReadOnlyList<MediaLibraryData> libraries)
        {
            ValidateMetadataSelection(issues, libraries);
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var transaction = connection.BeginTransaction(deferred: true);
            return CaptureMetadataRemoval(connection, transaction, issues);
        }
    }
}
