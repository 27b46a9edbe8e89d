using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using FusePlayer.Models;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

public sealed class TmdbMetadataStore
{
    /// <summary>
    /// The "Local\" prefix scopes this named mutex to the current Windows session. Every writer
    /// that goes through WithMetadataWriteLock opens it by this name, so two processes in one
    /// session never run catalog writes at the same time.
    /// </summary>
    private const string MetadataMutexName = @"Local\Quabenor.TmdbMetadataCache";

    /// <summary>
    /// One tracked file as ReconcileEpisodeFiles reads it from the fingerprint table: its media id,
    /// the path stored for it, and the last fingerprint recorded for that id.
    /// </summary>
    private sealed record EpisodeFileEvidence(
        string MediaId, string Path, MediaFileFingerprint Fingerprint);

    /// <summary>
    /// Inserted holds the paths whose entries InsertPortableAssociations wrote. Available holds
    /// those paths plus paths whose existing row already has the same TMDB association, so a caller
    /// can treat every path in Available as satisfied.
    /// </summary>
    internal sealed record PortableWriteResult(
        HashSet<string> Inserted, HashSet<string> Available);

    /// <summary>
    /// Legacy JSON metadata file. Its length and write time form the legacy stamp that
    /// IsCatalogReady compares with the stamp stored in the catalog, so any change to this file
    /// makes the catalog count as not ready.
    /// </summary>
    private readonly string _filePath = Path.Combine(
        StorageRootService.MetadataRoot, "tmdb-metadata.json");
    /// <summary>
    /// JSON dictionary keyed by "seriesId:language", each value a list of seasons. Season data
    /// lives only in this file, not in SQLite.
    /// </summary>
    private readonly string _seriesSeasonsFilePath = Path.Combine(
        StorageRootService.MetadataRoot, "tmdb-series-seasons.json");
    public string ImagesDirectory => QuabenorStoragePaths.ImagesDirectory;

    /// <summary>
    /// Returns a change marker for callers to compare between calls. When the catalog is ready, the
    /// revision counter fills both fields: as the tick count of a UTC DateTime, clamped to
    /// 0..DateTime.MaxValue.Ticks so the constructor cannot throw, and as the length. For example,
    /// revision 42 gives (a DateTime of 42 ticks, 42). Otherwise it uses the legacy file's write
    /// time and size, or (MinValue, 0) when that file is missing or unreadable.
    /// </summary>
    public (DateTime Modified, long Length) GetMetadataFileStamp()
    {
        try
        {
            QuabenorCatalogDatabase.EnsureCreated();
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            if (IsCatalogReady(connection))
            {
                var revision = QuabenorCatalogDatabase.ReadRevision(connection);
                return (new DateTime(
                    Math.Clamp(revision, 0L, DateTime.MaxValue.Ticks),
                    DateTimeKind.Utc), revision);
            }
            if (!File.Exists(_filePath)) return (DateTime.MinValue, 0);
            var info = new FileInfo(_filePath);
            return (info.LastWriteTimeUtc, info.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (DateTime.MinValue, 0);
        }
    }

    /// <summary>
    /// Returns every entry, keyed by file path without regard to case. A ready catalog is read in
    /// full. When the catalog is not ready, or opening it throws a SqliteException, the legacy JSON
    /// file is read instead, so callers still see data before migration.
    /// </summary>
    public IReadOnlyDictionary<string, TmdbMediaMetadata> Load()
    {
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            if (IsCatalogReady(connection)) return LoadCatalog(connection, null);
        }
        catch (SqliteException) { }
        return LoadLegacy();
    }

    public IReadOnlyDictionary<string, TmdbMediaMetadata> LoadForFiles(IEnumerable<string> files)
    {
        // Blank paths are dropped and duplicates that differ only in case are merged. LoadCatalog
        // turns each path into a full path before it queries.
        var paths = files.Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (paths.Length == 0)
            return new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            // Unlike Load, this method has no legacy fallback: a catalog that is not ready, or a
            // SqliteException, gives an empty dictionary. Keys come from the FilePath stored in
            // each payload, not from the requested strings.
            if (IsCatalogReady(connection)) return LoadCatalog(connection, paths);
        }
        catch (SqliteException) { }
        return new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns every row that belongs to the series: episode rows whose series_tmdb_id matches,
    /// plus the 'tv' row whose own TMDB id is the series id. A non-positive id returns an empty
    /// list without opening the database.
    /// </summary>
    public IReadOnlyList<TmdbMediaMetadata> LoadSeriesMembers(int seriesId)
    {
        if (seriesId <= 0) return [];
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            if (!IsCatalogReady(connection)) return [];
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT payload FROM media_metadata
                WHERE series_tmdb_id = $series
                   OR (media_type = 'tv' AND tmdb_id = $series);
                """;
            command.Parameters.AddWithValue("$series", seriesId);
            using var reader = command.ExecuteReader();
            var result = new List<TmdbMediaMetadata>();
            while (reader.Read())
            {
                try
                {
                    // Each row is parsed from its full payload on its own, so one corrupt JSON row
                    // is skipped without losing the rest.
                    var entry = JsonSerializer.Deserialize<TmdbMediaMetadata>(reader.GetString(0));
                    if (entry is not null) result.Add(entry);
                }
                catch (JsonException) { }
            }
            return result;
        }
        catch (SqliteException) { return []; }
    }

    /// <summary>
    /// Convenience overload that leaves out the cast copy described on the two-argument overload.
    /// </summary>
    public IReadOnlyDictionary<string, TmdbMediaMetadata> LoadSummariesForFiles(IEnumerable<string> files) =>
        LoadSummariesForFiles(files, includeCast: false);

    /// <summary>
    /// Reads the lighter summary payload for each requested file. Without cast, SQLite picks
    /// summary_payload when it is non-empty and the full payload otherwise. With cast, both columns
    /// come back: an entry whose summary has no cast members takes them from the full payload,
    /// trimmed to id, name and character. The result is keyed by the FilePath inside each payload.
    /// </summary>
    public IReadOnlyDictionary<string, TmdbMediaMetadata> LoadSummariesForFiles(
        IEnumerable<string> files, bool includeCast)
    {
        var paths = files.Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (paths.Length == 0)
            return new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            if (!IsCatalogReady(connection))
                return new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);

            var database = new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
            // Paths are queried 400 at a time to bound the number of parameters bound to one
            // statement. For example, 1,000 paths run three queries of 400, 400 and 200, and each
            // new command reuses the names $p0 upward.
            foreach (var chunk in paths.Chunk(400))
            {
                using var command = connection.CreateCommand();
                var parameters = new List<string>(chunk.Length);
                for (var index = 0; index < chunk.Length; index++)
                {
                    var name = $"$p{index}";
                    parameters.Add(name);
                    // Full paths are bound because UpsertCatalog stores file_path in that form, so
                    // a relative or differently formed request would otherwise never match.
                    command.Parameters.AddWithValue(name, Path.GetFullPath(chunk[index]));
                }
                command.CommandText = includeCast
                    ? $"SELECT summary_payload, payload FROM media_metadata WHERE file_path IN ({string.Join(',', parameters)});"
                    : $"SELECT CASE WHEN summary_payload <> '' THEN summary_payload ELSE payload END FROM media_metadata WHERE file_path IN ({string.Join(',', parameters)});";

                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var payload = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                    var fullPayload = includeCast && !reader.IsDBNull(1) ? reader.GetString(1) : string.Empty;
                    // A null or blank summary column falls back to the full payload. Without cast,
                    // fullPayload is always empty, so a blank first column stays blank and fails
                    // to parse below.
                    if (string.IsNullOrWhiteSpace(payload)) payload = fullPayload;
                    try
                    {
                        var entry = JsonSerializer.Deserialize<TmdbMediaMetadata>(payload);
                        if (entry is null || string.IsNullOrWhiteSpace(entry.FilePath)) continue;
                        // Only entries that have no cast in the summary and have a non-blank full
                        // payload pay for a second parse. A JSON error here keeps the summary
                        // entry without cast instead of dropping it.
                        if (includeCast && (entry.Cast is null || entry.Cast.Count == 0)
                            && !string.IsNullOrWhiteSpace(fullPayload))
                        {
                            try
                            {
                                var complete = JsonSerializer.Deserialize<TmdbMediaMetadata>(fullPayload);
                                // This filter and projection match the cast trimming in
                                // CreateSummary, so both paths produce cast lists of the same
                                // shape.
                                if (complete?.Cast is { Count: > 0 }) entry.Cast =
                                    complete.Cast.Where(member => member is not null && member.TmdbId > 0
                                            && !string.IsNullOrWhiteSpace(member.Name))
                                        .Select(member => new TmdbCastMemberMetadata
                                        {
                                            TmdbId = member.TmdbId,
                                            Name = member.Name,
                                            Character = member.Character
                                        }).ToList();
                            }
                            catch (JsonException) { }
                        }
                        // If two rows carry the same FilePath in their payload, the row read later
                        // replaces the earlier one.
                        database[entry.FilePath] = entry;
                    }
                    catch (JsonException) { }
                }
            }
            return database;
        }
        catch (SqliteException)
        {
            return new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Catalogue Media keyed by TMDB identity, preferring the shared TV facade.</summary>
    public IReadOnlyDictionary<string, TmdbMediaMetadata> LoadSummariesForTmdbIds(
        IEnumerable<int> movieIds, IEnumerable<int> seriesIds)
    {
        // Non-positive ids are dropped and duplicates removed. If both lists end up empty, the
        // method returns before opening a connection.
        var movies = movieIds.Where(id => id > 0).Distinct().ToArray();
        var series = seriesIds.Where(id => id > 0).Distinct().ToArray();
        var result = new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
        if (movies.Length == 0 && series.Length == 0) return result;
        // An empty side becomes a single empty chunk so the nested loops still run once for each
        // chunk of the other side. For example, 900 movie ids and no series ids give three movie
        // chunks times one empty chunk, so three queries run. With both sides present the loops
        // run every pairing: 900 movies and 500 series give 3 × 2 = 6 queries, and results merge
        // by path.
        var movieChunks = movies.Length == 0 ? new[] { Array.Empty<int>() } : movies.Chunk(400).ToArray();
        var seriesChunks = series.Length == 0 ? new[] { Array.Empty<int>() } : series.Chunk(400).ToArray();
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            if (!IsCatalogReady(connection)) return result;
            foreach (var movieChunk in movieChunks)
            foreach (var seriesChunk in seriesChunks)
            {
                using var command = connection.CreateCommand();
                // At least one predicate is always added, because the early return already handled
                // the case where both lists are empty. The WHERE clause below is therefore never
                // empty.
                var predicates = new List<string>();
                if (movieChunk.Length > 0)
                {
                    var names = new List<string>(movieChunk.Length);
                    for (var index = 0; index < movieChunk.Length; index++)
                    {
                        var name = $"$movie{index}";
                        command.Parameters.AddWithValue(name, movieChunk[index]);
                        names.Add(name);
                    }
                    predicates.Add($"(mm.media_type = 'movie' AND mm.tmdb_id IN ({string.Join(',', names)}))");
                }
                if (seriesChunk.Length > 0)
                {
                    var names = new List<string>(seriesChunk.Length);
                    for (var index = 0; index < seriesChunk.Length; index++)
                    {
                        var name = $"$series{index}";
                        command.Parameters.AddWithValue(name, seriesChunk[index]);
                        names.Add(name);
                    }
                    var joined = string.Join(',', names);
                    // A series id matches the 'tv' row that has that TMDB id, and also any episode
                    // row whose series_tmdb_id is that id. The same parameter names appear in both
                    // places.
                    predicates.Add($"((mm.media_type = 'tv' AND mm.tmdb_id IN ({joined})) OR mm.series_tmdb_id IN ({joined}))");
                }
                // Only files still present in library_files take part. There is one partition per
                // movie id and one per series, with episodes folded into their series through
                // COALESCE. Rows are ranked 'tv' first, then rows that have a poster path, then by
                // path, and only rank 1 is returned. Example: an episode without a poster at a.mkv
                // and the series' 'tv' row at z.mkv return only z.mkv.
                command.CommandText = $"""
                    WITH ranked AS (
                        SELECT mm.file_path,
                               ROW_NUMBER() OVER (
                                   PARTITION BY CASE WHEN mm.media_type = 'movie'
                                       THEN 'movie:' || mm.tmdb_id
                                       ELSE 'tv:' || COALESCE(mm.series_tmdb_id, mm.tmdb_id)
                                   END
                                   ORDER BY CASE WHEN mm.media_type = 'tv' THEN 0 ELSE 1 END,
                                            CASE WHEN COALESCE(mm.poster_path, '') <> '' THEN 0 ELSE 1 END,
                                            mm.file_path
                               ) AS rank_in_media
                        FROM media_metadata AS mm
                        INNER JOIN library_files AS lf ON lf.file_path = mm.file_path
                    WHERE {string.Join(" OR ", predicates)}
                    )
                    SELECT CASE WHEN mm.summary_payload <> ''
                                THEN mm.summary_payload ELSE mm.payload END
                    FROM ranked AS r
                    INNER JOIN media_metadata AS mm ON mm.file_path = r.file_path
                    WHERE r.rank_in_media = 1;
                    """;
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var payload = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                    try
                    {
                        var entry = JsonSerializer.Deserialize<TmdbMediaMetadata>(payload);
                        // Entries are keyed by their own FilePath. An entry already added by an
                        // earlier chunk pairing is overwritten, not duplicated.
                        if (entry is not null && !string.IsNullOrWhiteSpace(entry.FilePath))
                            result[entry.FilePath] = entry;
                    }
                    catch (JsonException) { }
                }
            }
        }
        catch (SqliteException) { }
        return result;
    }

    /// <summary>
    /// Public form of the readiness check. It returns false when opening the database throws a
    /// SqliteException.
    /// </summary>
    public bool IsCatalogReady()
    {
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            return IsCatalogReady(connection);
        }
        catch (SqliteException) { return false; }
    }

    /// <summary>
    /// Thumbnails count as ready only when the catalog is ready and the "thumbnail_schema" state
    /// holds "3", the value MarkCatalogThumbnailsReady writes.
    /// </summary>
    public bool AreCatalogThumbnailsReady()
    {
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            return IsCatalogReady(connection) && string.Equals(
                QuabenorCatalogDatabase.ReadState(connection, "thumbnail_schema"), "3", StringComparison.Ordinal);
        }
        catch (SqliteException) { return false; }
    }

    /// <summary>
    /// Writes the thumbnail marker in its own transaction and calls Checkpoint only after the
    /// commit succeeds. A SqliteException is swallowed, so on failure the marker stays unset and
    /// AreCatalogThumbnailsReady keeps returning false.
    /// </summary>
    public void MarkCatalogThumbnailsReady()
    {
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var transaction = connection.BeginTransaction();
            QuabenorCatalogDatabase.WriteState(connection, transaction, "thumbnail_schema", "3");
            transaction.Commit();
            QuabenorCatalogDatabase.Checkpoint();
        }
        catch (SqliteException) { }
    }

    /// <summary>
    /// True only when the catalog is ready and "cast_index_schema" is "1". PrepareCatalogCastIndex,
    /// PrepareCatalogFromLegacy and Save each write that value.
    /// </summary>
    public bool IsCatalogCastIndexReady()
    {
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            return IsCatalogReady(connection) && string.Equals(
                QuabenorCatalogDatabase.ReadState(connection, "cast_index_schema"), "1", StringComparison.Ordinal);
        }
        catch (SqliteException) { return false; }
    }

    /// <summary>
    /// Rebuilds the media_cast table from the full payload of every catalog row. All rows are first
    /// read into memory outside any transaction. Then one transaction clears the table, inserts one
    /// row per distinct cast member, and writes the cast-index marker. Returns the number of cast
    /// rows inserted, or 0 when the lock is not obtained or the catalog is not ready.
    /// </summary>
    public int PrepareCatalogCastIndex()
    {
        var indexed = 0;
        var prepared = WithMetadataWriteLock(() =>
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            if (!IsCatalogReady(connection)) return false;
            var rows = new List<(string Path, int[] Cast)>();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT file_path, payload FROM media_metadata;";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    try
                    {
                        var entry = JsonSerializer.Deserialize<TmdbMediaMetadata>(reader.GetString(1));
                        if (entry is null) continue;
                        // Cast ids are filtered to positive values and de-duplicated with their
                        // first position kept. Billing order is the index after de-duplication:
                        // cast ids [5, 9, 5, 0] become [5, 9] with orders 0 and 1.
                        var cast = (entry.Cast ?? [])
                            .Where(member => member.TmdbId > 0).Select(member => member.TmdbId)
                            .Distinct().ToArray();
                        rows.Add((reader.GetString(0), cast));
                    }
                    catch (JsonException) { }
                }
            }
            // The delete, every insert and the marker are committed together. An exception before
            // Commit disposes the transaction and rolls it back, so the old media_cast contents
            // and marker stay as they were.
            using var transaction = connection.BeginTransaction();
            using (var clear = connection.CreateCommand())
            {
                clear.Transaction = transaction;
                clear.CommandText = "DELETE FROM media_cast;";
                clear.ExecuteNonQuery();
            }
            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = """
                INSERT OR REPLACE INTO media_cast(file_path, person_id, billing_order)
                VALUES($path, $person, $order);
                """;
            // The parameters are created once and only their values change per row, so one
            // prepared INSERT serves every cast member.
            var path = insert.Parameters.Add("$path", SqliteType.Text);
            var person = insert.Parameters.Add("$person", SqliteType.Integer);
            var order = insert.Parameters.Add("$order", SqliteType.Integer);
            foreach (var item in rows)
            {
                path.Value = item.Path;
                for (var rank = 0; rank < item.Cast.Length; rank++)
                {
                    person.Value = item.Cast[rank];
                    order.Value = rank;
                    insert.ExecuteNonQuery();
                    indexed++;
                }
            }
            QuabenorCatalogDatabase.WriteState(connection, transaction, "cast_index_schema", "1");
            transaction.Commit();
            return true;
        });
        // Checkpoint runs only after a committed rebuild, and after WithMetadataWriteLock has
        // released the mutex.
        if (prepared) QuabenorCatalogDatabase.Checkpoint();
        return prepared ? indexed : 0;
    }

    /// <summary>
    /// Returns, for each requested person id, the summaries of files that list that person in
    /// media_cast and are still present in library_files. Lists are ordered by sort title, display
    /// title, then path. All ids are bound in one statement, with no chunking.
    /// </summary>
    public IReadOnlyDictionary<int, IReadOnlyList<TmdbMediaMetadata>> LoadSummariesForCastMembers(
        IEnumerable<int> personIds)
    {
        var people = personIds.Where(id => id > 0).Distinct().ToArray();
        if (people.Length == 0)
            return new Dictionary<int, IReadOnlyList<TmdbMediaMetadata>>();
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            if (!IsCatalogReady(connection))
                return new Dictionary<int, IReadOnlyList<TmdbMediaMetadata>>();
            using var command = connection.CreateCommand();
            var parameters = new List<string>(people.Length);
            for (var index = 0; index < people.Length; index++)
            {
                var name = $"$person{index}";
                parameters.Add(name);
                command.Parameters.AddWithValue(name, people[index]);
            }
            command.CommandText = $"""
                SELECT mc.person_id,
                       CASE WHEN mm.summary_payload <> ''
                            THEN mm.summary_payload ELSE mm.payload END
                FROM media_cast AS mc
                INNER JOIN media_metadata AS mm ON mm.file_path = mc.file_path
                WHERE mc.person_id IN ({string.Join(',', parameters)})
                  AND EXISTS (
                      SELECT 1 FROM library_files AS lf
                      WHERE lf.file_path = mc.file_path)
                ORDER BY mc.person_id, mm.sort_title, mm.display_title, mm.file_path;
                """;
            using var reader = command.ExecuteReader();
            // The dictionary is seeded with every requested id, so ids with no matching files
            // still appear, each with an empty list.
            var grouped = people.ToDictionary(id => id, _ => new List<TmdbMediaMetadata>());
            while (reader.Read())
            {
                try
                {
                    var entry = JsonSerializer.Deserialize<TmdbMediaMetadata>(
                        reader.IsDBNull(1) ? string.Empty : reader.GetString(1));
                    // A row is added only when its person id is one of the seeded keys and its
                    // payload has a FilePath. A null column is parsed as an empty string, which
                    // throws a JsonException and is skipped.
                    if (entry is not null && !string.IsNullOrWhiteSpace(entry.FilePath)
                        && grouped.TryGetValue(reader.GetInt32(0), out var list))
                        list.Add(entry);
                }
                catch (JsonException) { }
            }
            // Copies the result into a dictionary whose values are typed as read-only lists, so
            // callers receive the interface type.
            return grouped.ToDictionary(pair => pair.Key,
                pair => (IReadOnlyList<TmdbMediaMetadata>)pair.Value);
        }
        catch (SqliteException)
        {
            return new Dictionary<int, IReadOnlyList<TmdbMediaMetadata>>();
        }
    }

    /// <summary>
    /// Under the write lock, returns true at once when the catalog is already ready. Otherwise it
    /// rebuilds media_metadata from the legacy JSON file in one transaction. Writing the current
    /// legacy stamp is what makes IsCatalogReady start returning true. The method returns false
    /// only when the lock is not obtained in time; exceptions from the rebuild propagate.
    /// </summary>
    public bool PrepareCatalogFromLegacy(IProgress<string>? progress = null)
    {
        var prepared = WithMetadataWriteLock(() =>
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            if (IsCatalogReady(connection) && string.Equals(
                    QuabenorCatalogDatabase.ReadState(connection, "summary_schema"), "2", StringComparison.Ordinal))
                return true;
            // Progress is reported only on the migration path, once before the work and once with
            // the entry count after the commit.
            progress?.Report("Migration du catalogue local…");
            var legacy = LoadLegacy();
            using var transaction = connection.BeginTransaction();
            using (var clear = connection.CreateCommand())
            {
                clear.Transaction = transaction;
                clear.CommandText = "DELETE FROM media_metadata;";
                clear.ExecuteNonQuery();
            }
            UpsertCatalog(connection, transaction, legacy.Values);
            QuabenorCatalogDatabase.WriteState(connection, transaction,
                "legacy_metadata_stamp", GetLegacyStamp());
            QuabenorCatalogDatabase.WriteState(
                connection, transaction, "summary_schema", "2");
            QuabenorCatalogDatabase.WriteState(
                connection, transaction, "cast_index_schema", "1");
            QuabenorCatalogDatabase.IncrementRevision(connection, transaction);
            transaction.Commit();
            progress?.Report($"Catalogue prêt — {legacy.Count} fiche(s).");
            return true;
        });
        if (prepared) QuabenorCatalogDatabase.Checkpoint();
        return prepared;
    }

    /// <summary>
    /// Reads the legacy JSON file as a whole. FileShare.ReadWrite lets the read proceed while
    /// another handle has the file open for writing, and a 1 MiB buffer with SequentialScan suits a
    /// single front-to-back pass. Entries without a path are dropped. When a path appears twice,
    /// ignoring case, the last occurrence wins. I/O, access and JSON errors give an empty
    /// dictionary.
    /// </summary>
    private IReadOnlyDictionary<string, TmdbMediaMetadata> LoadLegacy()
    {
        try
        {
            if (!File.Exists(_filePath))
                return new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
            using var stream = new FileStream(
                _filePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite, 1024 * 1024, FileOptions.SequentialScan);
            return (JsonSerializer.Deserialize<TmdbMetadataCache>(stream)
                ?? new TmdbMetadataCache())
                .Entries.Where(entry => !string.IsNullOrWhiteSpace(entry.FilePath))
                .GroupBy(entry => entry.FilePath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Last(),
                    StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Replaces the whole catalog with the given entries in one transaction: every existing row is
    /// deleted, then each entry is upserted. It re-stamps the legacy file and writes both schema
    /// markers, so afterwards the catalog counts as ready. Returns false when the lock times out;
    /// unlike the migration path, it calls no Checkpoint.
    /// </summary>
    public bool Save(IReadOnlyDictionary<string, TmdbMediaMetadata> entries) =>
        WithMetadataWriteLock(() =>
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var transaction = connection.BeginTransaction();
            using (var clear = connection.CreateCommand())
            {
                clear.Transaction = transaction;
                clear.CommandText = "DELETE FROM media_metadata;";
                clear.ExecuteNonQuery();
            }
            UpsertCatalog(connection, transaction, entries.Values);
            QuabenorCatalogDatabase.WriteState(connection, transaction,
                "legacy_metadata_stamp", GetLegacyStamp());
            QuabenorCatalogDatabase.WriteState(
                connection, transaction, "summary_schema", "2");
            QuabenorCatalogDatabase.WriteState(
                connection, transaction, "cast_index_schema", "1");
            QuabenorCatalogDatabase.IncrementRevision(connection, transaction);
            transaction.Commit();
            return true;
        });

    /// <summary>
    /// Resets the given paths to their state in a snapshot. Rows for those paths are deleted, then
    /// snapshot entries whose full path is in the set are upserted. A path absent from the snapshot
    /// ends up with no row: restoring [a, b] from a snapshot holding only a leaves b deleted. An
    /// empty path list returns true without taking the lock.
    /// </summary>
    public bool RestoreFiles(
        IEnumerable<string> files,
        IReadOnlyDictionary<string, TmdbMediaMetadata> snapshot)
    {
        var paths = files.Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (paths.Length == 0) return true;
        return WithMetadataWriteLock(() =>
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var transaction = connection.BeginTransaction();
            DeleteCatalogPaths(connection, transaction, paths);
            var restored = snapshot.Values
                .Where(entry => !string.IsNullOrWhiteSpace(entry.FilePath)
                    && paths.Contains(
                        Path.GetFullPath(entry.FilePath!), StringComparer.OrdinalIgnoreCase))
                .ToArray();
            UpsertCatalog(connection, transaction, restored);
            QuabenorCatalogDatabase.IncrementRevision(connection, transaction);
            transaction.Commit();
            return true;
        });
    }

    /// <summary>
    /// Carries catalog rows and media identities from old paths to new ones in one transaction.
    /// expectedIdentities pins the media id each source must have. expectedMetadataCount pins how
    /// many sources have a metadata row. displaced lists stale destination entries to archive under
    /// renameOperationId; restoreDisplaced lists archived entries to bring back. Any failed guard
    /// returns false and sets moved to 0. onCommitted runs after the commit, still inside the lock.
    /// </summary>
    public bool MovePaths(
        IEnumerable<TmdbMetadataPathMove> pathMoves,
        out int moved,
        IReadOnlyDictionary<string, string>? expectedIdentities = null,
        int? expectedMetadataCount = default,
        Action<TmdbMediaMetadata>? remapLocalAssets = null,
        Action? onCommitted = null,
        IReadOnlyList<RenameDisplacedMedia>? displaced = null,
        string? renameOperationId = null,
        IReadOnlyList<RenameDisplacedMedia>? restoreDisplaced = null,
        string? restoreOperationId = null)
    {
        // Blank moves are dropped, both paths are made full, and moves whose paths differ only in
        // case are discarded. When one source appears more than once, the last move wins: [a→b,
        // a→c] keeps only a→c.
        var moves = pathMoves
            .Where(move => !string.IsNullOrWhiteSpace(move.OldPath)
                && !string.IsNullOrWhiteSpace(move.NewPath))
            .Select(move => move with {
                OldPath = Path.GetFullPath(move.OldPath),
                NewPath = Path.GetFullPath(move.NewPath)
            })
            .Where(move => !string.Equals(
                move.OldPath, move.NewPath, StringComparison.OrdinalIgnoreCase))
            .GroupBy(move => move.OldPath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last()).ToArray();
        moved = 0;
        if (moves.Length == 0) return true;
        // RenameDependencyOrder reorders the moves from each move's old and new path before
        // anything is written. The loop below applies them in that order.
        moves = RenameDependencyOrder.Order(
            moves, move => move.OldPath, move => move.NewPath);
        // Sources that are being vacated in this same batch do not count as occupied destinations
        // in the guard below. With a swap a→b plus b→a, b's current identity does not block a→b.
        var movingSources = moves.Select(move => move.OldPath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var committedMoves = 0;
        var ok = WithMetadataWriteLock(() =>
        {
            // Reads a path's media id inside the current transaction, so it sees moves already
            // made in this batch. Returns null when no entity row exists.
            string? SourceIdentity(
                SqliteConnection connection, SqliteTransaction transaction, string path)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "SELECT media_id FROM media_entities WHERE file_path=$path";
                command.Parameters.AddWithValue("$path", path);
                return command.ExecuteScalar() as string;
            }
            // A displaced item excuses an occupied destination only if it was recorded for exactly
            // this destination and the archive helper confirms it still matches the catalog.
            bool StaleEntryIntact(RenameDisplacedMedia item, TmdbMetadataPathMove move,
                SqliteConnection connection, SqliteTransaction transaction) =>
                string.Equals(item.OriginalPath, move.NewPath, StringComparison.OrdinalIgnoreCase)
                && RenameCatalogueArchive.Matches(connection, transaction, item, false);
            bool CatalogEntryExists(string path, SqliteConnection connection,
                SqliteTransaction transaction) =>
                LoadOneCatalog(connection, transaction, path) is not null;
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var transaction = connection.BeginTransaction();
            // With expectedIdentities, the whole batch is refused when any source is missing from
            // the map, when any source's current media id differs from the pinned one, or when a
            // destination that is not itself a source already holds an identity or a metadata row
            // that no intact displaced entry accounts for. Returning false here skips the commit,
            // and disposal rolls back.
            if (expectedIdentities is not null && moves.Any(move =>
                !expectedIdentities.TryGetValue(move.OldPath, out var expected)
                || !string.Equals(SourceIdentity(connection, transaction, move.OldPath),
                    expected, StringComparison.Ordinal)
                || (!movingSources.Contains(move.NewPath)
                    && (SourceIdentity(connection, transaction, move.NewPath) is not null
                        || CatalogEntryExists(move.NewPath, connection, transaction))
                    && displaced?.Any(item => StaleEntryIntact(
                        item, move, connection, transaction)) != true)))
                return false;
            // Counts the sources that currently have a metadata row. If the count differs from the
            // number the caller expected, nothing is written.
            if (expectedMetadataCount is { } expectedCount
                && moves.Count(move => CatalogEntryExists(
                    move.OldPath, connection, transaction)) != expectedCount)
                return false;
            // Archiving displaced entries needs expectedIdentities and an operation id. Each
            // displaced item must target a destination of this batch and must not itself be a
            // source. Otherwise an IOException leaves the lambda, the transaction rolls back, and
            // the exception reaches the caller once the mutex is released.
            if (displaced is { Count: > 0 } displacedAtCommit)
            {
                if (expectedIdentities is null || string.IsNullOrWhiteSpace(renameOperationId)
                    || displacedAtCommit.Any(item => movingSources.Contains(item.OriginalPath)
                        || !moves.Any(move => string.Equals(
                            move.NewPath, item.OriginalPath, StringComparison.OrdinalIgnoreCase))))
                    throw new IOException("La conservation d’une ancienne fiche ne correspond pas au plan confirmé.");
                RenameCatalogueArchive.Archive(
                    connection, transaction, displacedAtCommit, renameOperationId!);
            }
            // Gathers the media ids that MoveReferences reports as touched, so RefreshIndexes can
            // update them once after all moves.
            var affectedMediaIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var move in moves)
            {
                // The source row is read before MoveMediaId, while it is still stored under the
                // old path.
                var metadata = LoadOneCatalog(connection, transaction, move.OldPath);
                QuabenorCatalogDatabase.MoveMediaId(
                    connection, transaction, move.OldPath, move.NewPath);
                if (expectedIdentities is not null) foreach (var affected in
                    RenameCatalogueArchive.MoveReferences(connection, transaction,
                        move.OldPath, move.NewPath,
                        expectedIdentities.GetValueOrDefault(move.OldPath), true))
                    affectedMediaIds.Add(affected);
                // When the source's expected media id is known, any removed-file record for the
                // new path is deleted, and the old path is recorded as removed with that id and
                // the current time. Merge later checks this record to refuse late writes aimed at
                // the old path.
                if (expectedIdentities?.GetValueOrDefault(move.OldPath) is { } idCascade)
                {
                    using var del = connection.CreateCommand();
                    del.Transaction = transaction;
                    del.CommandText = """
                        DELETE FROM catalogue_removed_files WHERE file_path=$new;
                        INSERT INTO catalogue_removed_files(file_path,media_id,confirmed_ticks)
                        VALUES($old,$id,$now) ON CONFLICT(file_path) DO UPDATE SET
                            media_id=excluded.media_id,confirmed_ticks=excluded.confirmed_ticks;
                        """;
                    del.Parameters.AddWithValue("$new", move.NewPath);
                    del.Parameters.AddWithValue("$old", move.OldPath);
                    del.Parameters.AddWithValue("$id", idCascade);
                    del.Parameters.AddWithValue("$now", DateTime.UtcNow.Ticks);
                    del.ExecuteNonQuery();
                }
                // A move whose source has no metadata row still moves its identity, but it is not
                // counted in committedMoves, so moved counts only moves that carried metadata.
                if (metadata is null) continue;
                // The source row replaces the destination row when the destination has none, when
                // the source is a manual association and the destination is not, or when both have
                // the same manual flag and the source was matched at the same time or later.
                // Example: both automatic, source matched at 10:00 and destination at 11:00, so
                // the destination row is kept. Either way the source row is deleted below.
                var existing = LoadOneCatalog(connection, transaction, move.NewPath);
                if (existing is null || (metadata.IsManualAssociation
                        && !existing.IsManualAssociation)
                    || metadata.IsManualAssociation == existing.IsManualAssociation
                        && metadata.MatchedUtc >= existing.MatchedUtc)
                {
                    var relocated = metadata.CreateSynchronizationSnapshot();
                    remapLocalAssets?.Invoke(relocated);
                    relocated.FilePath = move.NewPath;
                    // The write time comes from the file at the new path when it exists, so later
                    // freshness checks compare against the moved file. Otherwise it keeps the
                    // source row's value.
                    relocated.FileLastWriteTimeUtc = File.Exists(move.NewPath)
                        ? File.GetLastWriteTimeUtc(move.NewPath) : metadata.FileLastWriteTimeUtc;
                    if (!string.IsNullOrWhiteSpace(move.AssociationScope))
                        relocated.AssociationScope = move.AssociationScope;
                    UpsertCatalog(connection, transaction, [relocated]);
                }
                DeleteCatalogPaths(connection, transaction, [move.OldPath]);
                committedMoves++;
            }
            // After every move, each destination must now hold the media id pinned for its source.
            // The indexer cannot throw because the first guard already required every source to be
            // in the map.
            if (expectedIdentities is not null && moves.Any(move =>
                expectedIdentities[move.OldPath] is {} expected
                && SourceIdentity(connection, transaction, move.NewPath) != expected))
                return false;
            // Restoring archived entries requires the id of the original operation. Without it an
            // IOException rolls the whole batch back.
            if (restoreDisplaced is { Count: > 0 } restoring)
            {
                if (string.IsNullOrWhiteSpace(restoreOperationId))
                    throw new IOException("Journal d’origine absent pour restaurer les anciennes fiches.");
                RenameCatalogueArchive.Restore(
                    connection, transaction, restoring, restoreOperationId);
            }
            RenameCatalogueArchive.RefreshIndexes(connection, transaction, affectedMediaIds);
            // The revision is bumped when metadata moved, and also when identities were supplied,
            // because identity moves alone change the catalog.
            if (committedMoves > 0 || expectedIdentities?.Count > 0)
                QuabenorCatalogDatabase.IncrementRevision(connection, transaction);
            transaction.Commit();
            onCommitted?.Invoke();
            return true;
        });
        // moved stays 0 unless the transaction committed, even if some moves ran before a later
        // guard failed.
        moved = ok ? committedMoves : 0;
        // Trace events are written only after a successful commit, outside the lock.
        if (ok && displaced?.Count > 0)
            BackgroundSchedulerTrace.Event("RENAME_STALE_ENTRIES_PRESERVED",
                $"operation={renameOperationId} count={displaced.Count} merged=false physical_archive_moves=false");
        if (ok && restoreDisplaced?.Count > 0)
            BackgroundSchedulerTrace.Event("RENAME_STALE_ENTRIES_RESTORED",
                $"operation={restoreOperationId} count={restoreDisplaced.Count}");
        return ok;
    }

    /// <summary>
    /// Applies fetched entries against the stored rows. Each one is dropped if it looks stale or
    /// would override a stronger association, and the rest are upserted together. When one path
    /// appears more than once in the input, the last entry wins. A non-null expectedMediaId turns
    /// on strict mode: any mismatch with the stored row aborts the whole batch with false instead
    /// of skipping that entry.
    /// </summary>
    public bool Merge(IEnumerable<TmdbMediaMetadata> entries,
        bool replaceLegacyAutoTitles = false, string? expectedMediaId = null)
    {
        var updates = entries.Where(entry => entry is not null
                && !string.IsNullOrWhiteSpace(entry.FilePath))
            .GroupBy(entry => entry.FilePath!, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last()).ToArray();
        if (updates.Length == 0) return true;
        return WithMetadataWriteLock(() =>
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var transaction = connection.BeginTransaction();
            var accepted = new List<TmdbMediaMetadata>(updates.Length);
            foreach (var update in updates)
            {
                // For a path that has a displaced entry not yet restored, and outside strict mode,
                // the update is accepted only when the file exists and its current write time
                // equals the one in the update. A MinValue write time counts as unknown and is
                // rejected.
                using (var displaced = connection.CreateCommand())
                {
                    displaced.Transaction = transaction;
                    displaced.CommandText = """
                        SELECT EXISTS(SELECT 1 FROM rename_displaced_media
                        WHERE original_path=$path AND restored_ticks=0)
                        """;
                    displaced.Parameters.AddWithValue("$path", update.FilePath!);
                    if (Convert.ToInt64(displaced.ExecuteScalar()) != 0 && expectedMediaId is null)
                    {
                        if (!File.Exists(update.FilePath)
                            || update.FileLastWriteTimeUtc == DateTime.MinValue
                            || File.GetLastWriteTimeUtc(update.FilePath)
                                != update.FileLastWriteTimeUtc)
                        {
                            BackgroundSchedulerTrace.Event("RENAME_DISPLACED_STALE_RESPONSE_REJECTED",
                                $"path={update.FilePath}");
                            continue;
                        }
                    }
                }
                // When the update names a series, season and episode, and the file path can be
                // parsed into season and episode numbers, the two must agree. Example: an update
                // for S01E02 on a path parsed as S01E03 is skipped and traced.
                if (update.SeriesTmdbId is int expectedSeries && expectedSeries > 0
                    && update.SeasonNumber is int expectedSeason && expectedSeason >= 0
                    && update.EpisodeNumber is int expectedEpisode && expectedEpisode >= 0
                    && LocalEpisodeStructure.TryNumbers(update.FilePath!, out var localSeason, out var localEpisode)
                    && (localSeason != expectedSeason || localEpisode != expectedEpisode))
                {
                    BackgroundSchedulerTrace.Event("EPISODE_STALE_RESPONSE_REJECTED",
                        $"path={update.FilePath} received=S{expectedSeason:00}E{expectedEpisode:00} local=S{localSeason:00}E{localEpisode:00}");
                    continue;
                }
                // For a file that no longer exists, the update is skipped when a removed-file
                // record exists for the path and its media id now belongs to a different path,
                // meaning the file was moved away by MovePaths or ReconcileEpisodeFiles.
                if (!File.Exists(update.FilePath!))
                {
                    using var tombstone = connection.CreateCommand();
                    tombstone.Transaction = transaction;
                    tombstone.CommandText = """
                        SELECT EXISTS(SELECT 1 FROM catalogue_removed_files r
                            JOIN media_entities e ON e.media_id=r.media_id
                            WHERE r.file_path=$path AND e.file_path<>r.file_path)
                        """;
                    tombstone.Parameters.AddWithValue("$path", update.FilePath!);
                    if (Convert.ToInt64(tombstone.ExecuteScalar()) != 0) continue;
                }
                var current = LoadOneCatalog(connection, transaction, update.FilePath!);
                // Strict mode needs the path's current media id to equal expectedMediaId, a stored
                // row to exist, the TMDB ids, type, season, episode and manual flag to be
                // unchanged, and the stored match to be no newer than the update. Any mismatch
                // returns false, so nothing in the batch is committed.
                if (expectedMediaId is not null)
                {
                    using var identity = connection.CreateCommand();
                    identity.Transaction = transaction;
                    identity.CommandText = """
                        SELECT media_id FROM media_entities WHERE file_path=$path
                        """;
                    identity.Parameters.AddWithValue("$path", update.FilePath!);
                    if (!string.Equals(identity.ExecuteScalar() as string, expectedMediaId,
                            StringComparison.Ordinal) || current is null
                        || current.TmdbId != update.TmdbId
                        || current.SeriesTmdbId != update.SeriesTmdbId
                        || current.MediaType != update.MediaType
                        || current.SeasonNumber != update.SeasonNumber
                        || current.EpisodeNumber != update.EpisodeNumber
                        || current.IsManualAssociation != update.IsManualAssociation
                        || current.MatchedUtc > update.MatchedUtc) return false;
                }
                // An update is accepted when there is no stored row, or when all three of these
                // hold. A manual stored row is replaced only by a manual update. An automatic
                // update may not switch a movie row to a different movie id. The update is not
                // older, unless the manual flags differ. Example: stored automatic movie 100, and
                // an automatic update to movie 200 is rejected even if it is newer.
                if (current is null
                    || (!current.IsManualAssociation || update.IsManualAssociation)
                    && (update.IsManualAssociation || current.TmdbId <= 0 || update.TmdbId <= 0
                            || current.TmdbId == update.TmdbId
                            || !string.Equals(
                                current.MediaType, "movie", StringComparison.OrdinalIgnoreCase)
                            || !string.Equals(
                                update.MediaType, "movie", StringComparison.OrdinalIgnoreCase))
                    && (current.IsManualAssociation != update.IsManualAssociation
                        || current.MatchedUtc <= update.MatchedUtc))
                    accepted.Add(PreserveUserEditedFields(current, update, replaceLegacyAutoTitles));
            }
            // The legacy stamp and revision are written even when no update was accepted.
            UpsertCatalog(connection, transaction, accepted);
            QuabenorCatalogDatabase.WriteState(
                connection, transaction, "legacy_metadata_stamp", GetLegacyStamp());
            QuabenorCatalogDatabase.IncrementRevision(connection, transaction);
            transaction.Commit();
            return true;
        });
    }

    /// <summary>
    /// Writes episode names, still images and still-resolved flags for the episode rows of one
    /// series season. A path is touched only if its row belongs to that series and season and has a
    /// non-negative episode number. Only rows where something changed are written, and the revision
    /// is bumped only in that case. The method returns true without locking when there are no paths
    /// or nothing to apply.
    /// </summary>
    public bool UpdateEpisodeNames(
        int seriesId, int seasonNumber, IReadOnlyDictionary<int, string> names,
        IEnumerable<string> files, IReadOnlyDictionary<int, string>? stillPaths = null,
        IReadOnlySet<int>? resolvedStillEpisodes = null)
    {
        var paths = files.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (paths.Length == 0 || (names.Count == 0 && (stillPaths?.Count ?? 0) <= 0
                && (resolvedStillEpisodes?.Count ?? 0) <= 0))
            return true;
        return WithMetadataWriteLock(() =>
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var transaction = connection.BeginTransaction();
            var changed = new List<TmdbMediaMetadata>();
            foreach (var path in paths)
            {
                var entry = LoadOneCatalog(connection, transaction, path);
                // A missing row makes entry?.SeriesTmdbId null, which is unequal to seriesId, so
                // the path is skipped.
                if (entry?.SeriesTmdbId != seriesId || entry.SeasonNumber != seasonNumber
                    || entry.EpisodeNumber is not int episodeNumber || episodeNumber < 0) continue;
                var isChanged = false;
                if (names.TryGetValue(episodeNumber, out var name)
                    && !string.IsNullOrWhiteSpace(name)
                    && entry.SecondaryText != name.Trim())
                {
                    entry.SecondaryText = name.Trim();
                    isChanged = true;
                }
                // A still path is taken only when the file exists on disk and differs from the
                // stored path, ignoring case.
                if (stillPaths is not null && stillPaths.TryGetValue(episodeNumber, out var stillPath)
                    && !string.IsNullOrWhiteSpace(stillPath)
                    && File.Exists(stillPath)
                    && !string.Equals(entry.EpisodeStillLocalPath, stillPath, StringComparison.OrdinalIgnoreCase))
                {
                    entry.EpisodeStillLocalPath = stillPath;
                    isChanged = true;
                }
                if (resolvedStillEpisodes?.Contains(episodeNumber) == true
                    && !entry.EpisodeStillResolved)
                {
                    entry.EpisodeStillResolved = true;
                    isChanged = true;
                }
                if (isChanged) changed.Add(entry);
            }
            UpsertCatalog(connection, transaction, changed);
            if (changed.Count > 0)
                QuabenorCatalogDatabase.IncrementRevision(connection, transaction);
            transaction.Commit();
            return true;
        });
    }

    /// <summary>
    /// Decides which stored values survive an incoming update; it changes update in place and
    /// returns it. Fetched data the update may lack for the same association is carried over first.
    /// Then, when neither side has user edits or a manual association, earlier automatic values are
    /// kept. Otherwise every field flagged in UserEditedFields is restored from the stored row and
    /// the flags are merged.
    /// </summary>
    private static TmdbMediaMetadata PreserveUserEditedFields(
        TmdbMediaMetadata? current, TmdbMediaMetadata update, bool replaceLegacyAutoTitles)
    {
        if (current is null) return update;
        // For the same movie association, collection data loaded earlier is kept when the update
        // has not loaded it, and a blank original title is filled from the stored row.
        if (HasSameTmdbAssociation(current, update)
            && string.Equals(update.MediaType, "movie", StringComparison.OrdinalIgnoreCase))
        {
            if (current.MovieCollectionLoaded && !update.MovieCollectionLoaded)
            {
                update.CollectionId = current.CollectionId;
                update.CollectionName = current.CollectionName;
                update.MovieCollectionLoaded = true;
                update.MovieReleaseDate = current.MovieReleaseDate;
            }
            if (string.IsNullOrWhiteSpace(update.OriginalTitle))
                update.OriginalTitle = current.OriginalTitle;
        }
        // For the same association and the same series, season and episode, the still path is kept
        // when the update has none, and the resolved flag can only turn on, never off.
        if (HasSameTmdbAssociation(current, update) && current.SeriesTmdbId > 0
            && current.SeriesTmdbId == update.SeriesTmdbId
            && current.SeasonNumber == update.SeasonNumber
            && current.EpisodeNumber == update.EpisodeNumber)
        {
            if (string.IsNullOrWhiteSpace(update.EpisodeStillLocalPath))
                update.EpisodeStillLocalPath = current.EpisodeStillLocalPath;
            update.EpisodeStillResolved |= current.EpisodeStillResolved;
        }
        // The episode name is kept for the same series, season and episode even when the TMDB
        // association changed, as long as the update brings no name.
        if (current.SeriesTmdbId > 0
            && current.SeriesTmdbId == update.SeriesTmdbId
            && current.SeasonNumber == update.SeasonNumber
            && current.EpisodeNumber == update.EpisodeNumber
            && string.IsNullOrWhiteSpace(update.SecondaryText))
            update.SecondaryText = current.SecondaryText;
        var edited = current.UserEditedFields;
        // Automatic branch: neither side has edited fields or a manual association.
        if (edited == TmdbMediaEditedFields.None
            && update.UserEditedFields == TmdbMediaEditedFields.None
            && !current.IsManualAssociation && !update.IsManualAssociation)
        {
            // A different association means the update describes another title, so it replaces the
            // stored values apart from the carry-overs above.
            if (!HasSameTmdbAssociation(current, update))
            {
                return update;
            }
            // Stored titles win unless the caller asked for legacy automatic titles to be
            // replaced.
            if (!replaceLegacyAutoTitles)
            {
                if (!string.IsNullOrWhiteSpace(current.DisplayTitle))
                    update.DisplayTitle = current.DisplayTitle;
                if (!string.IsNullOrWhiteSpace(current.SortTitle))
                    update.SortTitle = current.SortTitle;
            }
            // A stored non-blank overview is kept, except on a 'tv' row whose series overview is
            // unloaded or blank. In that case the update's overview replaces it.
            if (!(string.Equals(current.MediaType, "tv", StringComparison.OrdinalIgnoreCase)
                    && (!current.SeriesOverviewLoaded
                        || string.IsNullOrWhiteSpace(current.SeriesOverview)))
                && !string.IsNullOrWhiteSpace(current.Overview))
                update.Overview = current.Overview;
            if (!string.IsNullOrWhiteSpace(current.ReleaseYear))
                update.ReleaseYear = current.ReleaseYear;
            if (!string.IsNullOrWhiteSpace(current.ContentRating))
                update.ContentRating = current.ContentRating;
            // The stored poster is kept when its name does not point to a different TMDB title,
            // and it is either not a managed artwork name, the same path as the update's poster,
            // or the update's poster cannot be read. Example: a stored cover.jpg stays, while a
            // stored movie-12-x.jpg yields to a readable new poster.
            if (!string.IsNullOrWhiteSpace(current.PosterLocalPath)
                && IsTmdbArtworkCompatible(current, current.PosterLocalPath)
                && (!IsManagedArtwork(current.PosterLocalPath)
                    || string.Equals(current.PosterLocalPath, update.PosterLocalPath, StringComparison.OrdinalIgnoreCase)
                    || !LibraryThumbnailStore.IsImageReadable(update.PosterLocalPath ?? "")))
                update.PosterLocalPath = current.PosterLocalPath;
            if (!string.IsNullOrWhiteSpace(current.BackdropLocalPath)
                && IsTmdbArtworkCompatible(current, current.BackdropLocalPath)
                && (!IsManagedArtwork(current.BackdropLocalPath)
                    || string.Equals(current.BackdropLocalPath, update.BackdropLocalPath, StringComparison.OrdinalIgnoreCase)
                    || !LibraryThumbnailStore.IsImageReadable(update.BackdropLocalPath ?? "")))
                update.BackdropLocalPath = current.BackdropLocalPath;
            return update;
        }
        // With no stored edits, a manual association on either side simply takes the update as it
        // is.
        if (edited == TmdbMediaEditedFields.None) return update;

        if (edited.HasFlag(TmdbMediaEditedFields.DisplayTitle))
            update.DisplayTitle = current.DisplayTitle;
        if (edited.HasFlag(TmdbMediaEditedFields.SortTitle))
            update.SortTitle = current.SortTitle;
        if (edited.HasFlag(TmdbMediaEditedFields.Overview))
            update.Overview = current.Overview;
        // A user-edited series overview also replaces the main overview on 'tv' rows, because for
        // those rows the two are shown as one.
        if (edited.HasFlag(TmdbMediaEditedFields.SeriesOverview))
        {
            update.SeriesOverview = current.SeriesOverview;
            update.SeriesOverviewLoaded = current.SeriesOverviewLoaded;
            if (string.Equals(current.MediaType, "tv", StringComparison.OrdinalIgnoreCase))
                update.Overview = current.SeriesOverview;
        }
        if (edited.HasFlag(TmdbMediaEditedFields.ReleaseYear))
            update.ReleaseYear = current.ReleaseYear;
        if (edited.HasFlag(TmdbMediaEditedFields.ContentRating))
            update.ContentRating = current.ContentRating;
        if (edited.HasFlag(TmdbMediaEditedFields.Poster))
            update.PosterLocalPath = current.PosterLocalPath;
        if (edited.HasFlag(TmdbMediaEditedFields.Backdrop))
            update.BackdropLocalPath = current.BackdropLocalPath;
        // The flags are merged so that the fields restored above stay protected on later merges.
        update.UserEditedFields |= edited;
        return update;
    }

    /// <summary>
    /// Media types are compared ignoring case. Two null series ids count as equal, so movie rows
    /// without series compare only on type and id.
    /// </summary>
    private static bool HasSameTmdbAssociation(TmdbMediaMetadata current, TmdbMediaMetadata update) =>
        string.Equals(current.MediaType, update.MediaType, StringComparison.OrdinalIgnoreCase)
        && current.TmdbId == update.TmdbId
        && current.SeriesTmdbId == update.SeriesTmdbId;

    /// <summary>
    /// Checks whether an artwork file name points to the given title. The stem is
    /// "[backdrop-]kind-id-rest", split into at most three parts. "backdrop-movie-550-abc.jpg"
    /// yields ["movie", "550", "abc"] and matches only movie 550. A tv image is compared with the
    /// series id, or the TMDB id when the series id is null. Names that do not parse, episode
    /// images and unknown kinds all count as compatible.
    /// </summary>
    private static bool IsTmdbArtworkCompatible(TmdbMediaMetadata metadata, string path)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        if (stem.StartsWith("backdrop-", StringComparison.OrdinalIgnoreCase)) stem = stem["backdrop-".Length..];
        var components = stem.Split('-', 3);
        if (components.Length < 3 || !int.TryParse(components[1], out var imageTmdbId)) return true;
        return components[0].ToLowerInvariant() switch
        {
            "movie" => string.Equals(metadata.MediaType, "movie", StringComparison.OrdinalIgnoreCase)
                && imageTmdbId == metadata.TmdbId,
            "tv" => imageTmdbId == (metadata.SeriesTmdbId ?? metadata.TmdbId),
            "episode" => true,
            _ => true
        };
    }

    /// <summary>
    /// A name is managed when it starts with an optional "backdrop-", then movie, tv or episode,
    /// digits and a dash, ignoring case. "tv-1399-poster.jpg" is managed; "poster.jpg" is not.
    /// </summary>
    private static bool IsManagedArtwork(string path) =>
        System.Text.RegularExpressions.Regex.IsMatch(
            Path.GetFileName(path), @"^(?:backdrop-)?(?:movie|tv|episode)-\d+-", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Deletes the rows for the given files, 400 paths at a time in one transaction, and returns
    /// the number of rows deleted. Before each delete, the poster, backdrop and episode still paths
    /// of the affected rows are recorded in cache_removed_artwork with the current time. The method
    /// returns 0 when the lock is not obtained.
    /// </summary>
    public int Remove(IEnumerable<string> files)
    {
        var paths = files.Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (paths.Length == 0) return 0;
        var removed = 0;
        if (!WithMetadataWriteLock(() =>
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var transaction = connection.BeginTransaction();
            foreach (var chunk in paths.Chunk(400))
            {
                using (var tombstone = connection.CreateCommand())
                {
                    tombstone.Transaction = transaction;
                    var names = new List<string>(chunk.Length);
                    for (var index = 0; index < chunk.Length; index++)
                    {
                        var name = $"$r{index}";
                        names.Add(name);
                        tombstone.Parameters.AddWithValue(name, Path.GetFullPath(chunk[index]));
                    }
                    // UNION merges duplicate image paths across the three columns. json_valid
                    // guards json_extract so a malformed payload yields NULL instead of an error,
                    // and NULL or empty paths are filtered out. A path recorded earlier only has
                    // its time refreshed.
                    tombstone.CommandText = $"""
                        INSERT INTO cache_removed_artwork(image_path,removed_ticks)
                        SELECT image_path,$removed_ticks FROM (
                            SELECT poster_path AS image_path FROM media_metadata
                              WHERE file_path IN ({string.Join(',', names)})
                            UNION
                            SELECT backdrop_path FROM media_metadata
                              WHERE file_path IN ({string.Join(',', names)})
                            UNION
                            SELECT CASE WHEN json_valid(payload)
                              THEN json_extract(payload,'$.EpisodeStillLocalPath')
                              ELSE NULL END
                              FROM media_metadata
                              WHERE file_path IN ({string.Join(',', names)})
                        ) WHERE image_path IS NOT NULL AND image_path <> ''
                        ON CONFLICT(image_path) DO UPDATE SET
                          removed_ticks=excluded.removed_ticks;
                        """;
                    tombstone.Parameters.AddWithValue("$removed_ticks", DateTime.UtcNow.Ticks);
                    tombstone.ExecuteNonQuery();
                }
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                var parameters = new List<string>(chunk.Length);
                for (var index = 0; index < chunk.Length; index++)
                {
                    var name = $"$p{index}";
                    parameters.Add(name);
                    command.Parameters.AddWithValue(name, Path.GetFullPath(chunk[index]));
                }
                command.CommandText =
                    $"DELETE FROM media_metadata WHERE file_path IN ({string.Join(',', parameters)});";
                removed += command.ExecuteNonQuery();
            }
            // The revision is bumped only when at least one row was deleted.
            if (removed > 0)
                QuabenorCatalogDatabase.IncrementRevision(connection, transaction);
            transaction.Commit();
            return true;
        })) return 0;
        return removed;
    }

    /// <summary>
    /// Deletes rows for the given paths, as full paths and in chunks of 400, inside the caller's
    /// transaction. It does not bump the revision, so the calling writer must do that.
    /// </summary>
    private static void DeleteCatalogPaths(SqliteConnection connection,
        SqliteTransaction transaction, IReadOnlyCollection<string> paths)
    {
        foreach (var chunk in paths.Chunk(400))
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            var parameters = new List<string>(chunk.Length);
            for (var index = 0; index < chunk.Length; index++)
            {
                var name = $"$p{index}";
                parameters.Add(name);
                command.Parameters.AddWithValue(name, Path.GetFullPath(chunk[index]));
            }
            command.CommandText =
                $"DELETE FROM media_metadata WHERE file_path IN ({string.Join(',', parameters)});";
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// A null path list reads the whole table; otherwise paths are made full and queried in chunks
    /// of 400. Either way, keys come from the FilePath inside each payload.
    /// </summary>
    private static IReadOnlyDictionary<string, TmdbMediaMetadata> LoadCatalog(
        SqliteConnection connection, IReadOnlyCollection<string>? paths)
    {
        var result = new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
        if (paths is null)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT payload FROM media_metadata;";
            ReadMetadataRows(command, result);
            return result;
        }
        foreach (var chunk in paths.Chunk(400))
        {
            using var command = connection.CreateCommand();
            var parameters = new List<string>(chunk.Length);
            for (var index = 0; index < chunk.Length; index++)
            {
                var name = $"$p{index}";
                parameters.Add(name);
                command.Parameters.AddWithValue(name, Path.GetFullPath(chunk[index]));
            }
            command.CommandText =
                $"SELECT payload FROM media_metadata WHERE file_path IN ({string.Join(',', parameters)});";
            ReadMetadataRows(command, result);
        }
        return result;
    }

    /// <summary>
    /// Returns every stored file path in the order of an ORDER BY on file_path, or an empty list
    /// when the catalog is not ready or SQLite throws.
    /// </summary>
    public IReadOnlyList<string> LoadCatalogPaths()
    {
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            if (!IsCatalogReady(connection)) return [];
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT file_path FROM media_metadata ORDER BY file_path;";
            using var reader = command.ExecuteReader();
            var paths = new List<string>();
            while (reader.Read()) paths.Add(reader.GetString(0));
            return paths;
        }
        catch (SqliteException) { return []; }
    }

    /// <summary>
    /// Parses the first column of each row as a full entry. Rows with bad JSON or no FilePath are
    /// skipped, and a later row with the same path replaces an earlier one.
    /// </summary>
    private static void ReadMetadataRows(
        SqliteCommand command, IDictionary<string, TmdbMediaMetadata> destination)
    {
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            try
            {
                var entry = JsonSerializer.Deserialize<TmdbMediaMetadata>(reader.GetString(0));
                if (entry is not null && !string.IsNullOrWhiteSpace(entry.FilePath))
                    destination[entry.FilePath] = entry;
            }
            catch (JsonException) { }
        }
    }

    /// <summary>
    /// Reads a single row by full path. It returns null when there is no row, the payload is blank,
    /// or the JSON does not parse. Passing the writer's transaction lets callers see changes they
    /// have already made in it; the transaction may be null for plain reads.
    /// </summary>
    internal static TmdbMediaMetadata? LoadOneCatalog(
        SqliteConnection connection, SqliteTransaction? transaction, string path)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT payload FROM media_metadata WHERE file_path = $path;";
        command.Parameters.AddWithValue("$path", Path.GetFullPath(path));
        var payload = command.ExecuteScalar()?.ToString();
        if (string.IsNullOrWhiteSpace(payload)) return null;
        try { return JsonSerializer.Deserialize<TmdbMediaMetadata>(payload); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Inserts or updates one catalog row for each entry that is not null and has a path, and
    /// replaces that row's media_cast rows, all inside the caller's transaction. The three commands
    /// are prepared once and only their parameter values change per entry. EnsureMediaId runs
    /// first, so every stored path has an identity.
    /// </summary>
    private static void UpsertCatalog(
        SqliteConnection connection, SqliteTransaction transaction,
        IEnumerable<TmdbMediaMetadata> entries)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO media_metadata(
                file_path, display_title, sort_title, release_year, media_type,
                tmdb_id, series_tmdb_id, season_number, episode_number,
                poster_path, backdrop_path, file_write_ticks, matched_ticks,
                summary_payload, payload)
            VALUES($file_path, $display_title, $sort_title, $release_year, $media_type,
                $tmdb_id, $series_tmdb_id, $season_number, $episode_number,
                $poster_path, $backdrop_path, $file_write_ticks, $matched_ticks,
                $summary_payload, $payload)
            ON CONFLICT(file_path) DO UPDATE SET
                display_title=excluded.display_title,
                sort_title=excluded.sort_title,
                release_year=excluded.release_year,
                media_type=excluded.media_type,
                tmdb_id=excluded.tmdb_id,
                series_tmdb_id=excluded.series_tmdb_id,
                season_number=excluded.season_number,
                episode_number=excluded.episode_number,
                poster_path=excluded.poster_path,
                backdrop_path=excluded.backdrop_path,
                file_write_ticks=excluded.file_write_ticks,
                matched_ticks=excluded.matched_ticks,
                summary_payload=excluded.summary_payload,
                payload=excluded.payload;
            """;
        var path = command.Parameters.Add("$file_path", SqliteType.Text);
        var title = command.Parameters.Add("$display_title", SqliteType.Text);
        var sort = command.Parameters.Add("$sort_title", SqliteType.Text);
        var year = command.Parameters.Add("$release_year", SqliteType.Text);
        var media = command.Parameters.Add("$media_type", SqliteType.Text);
        var tmdb = command.Parameters.Add("$tmdb_id", SqliteType.Integer);
        var series = command.Parameters.Add("$series_tmdb_id", SqliteType.Integer);
        var season = command.Parameters.Add("$season_number", SqliteType.Integer);
        var episode = command.Parameters.Add("$episode_number", SqliteType.Integer);
        var poster = command.Parameters.Add("$poster_path", SqliteType.Text);
        var backdrop = command.Parameters.Add("$backdrop_path", SqliteType.Text);
        var write = command.Parameters.Add("$file_write_ticks", SqliteType.Integer);
        var matched = command.Parameters.Add("$matched_ticks", SqliteType.Integer);
        var summary = command.Parameters.Add("$summary_payload", SqliteType.Text);
        var payload = command.Parameters.Add("$payload", SqliteType.Text);
        using var deleteCast = connection.CreateCommand();
        deleteCast.Transaction = transaction;
        deleteCast.CommandText = "DELETE FROM media_cast WHERE file_path = $path;";
        var castPath = deleteCast.Parameters.Add("$path", SqliteType.Text);
        using var insertCast = connection.CreateCommand();
        insertCast.Transaction = transaction;
        insertCast.CommandText = """
            INSERT INTO media_cast(file_path, person_id, billing_order)
            VALUES($path, $person, $order);
            """;
        var cast = insertCast.Parameters.Add("$path", SqliteType.Text);
        var person = insertCast.Parameters.Add("$person", SqliteType.Integer);
        var order = insertCast.Parameters.Add("$order", SqliteType.Integer);
        foreach (var entry in entries.Where(value => value is not null
            && !string.IsNullOrWhiteSpace(value.FilePath)))
        {
            // The full path is the stored key. Every reader converts its requested paths the same
            // way so that they match.
            var normalizedPath = Path.GetFullPath(entry.FilePath!);
            QuabenorCatalogDatabase.EnsureMediaId(
                connection, transaction, normalizedPath);
            path.Value = normalizedPath;
            title.Value = entry.DisplayTitle ?? "";
            // A blank sort title falls back to the display title, so sorting by sort_title never
            // puts untitled-for-sort rows ahead of titled ones only because they are empty.
            sort.Value = string.IsNullOrWhiteSpace(entry.SortTitle)
                ? entry.DisplayTitle ?? "" : entry.SortTitle;
            year.Value = entry.ReleaseYear ?? "";
            media.Value = entry.MediaType ?? "";
            tmdb.Value = entry.TmdbId;
            // Missing series, season, episode and image values are stored as SQL NULL, not 0 or
            // "". This lets COALESCE in LoadSummariesForTmdbIds fall back to tmdb_id, and lets the
            // poster ranking treat NULL as no poster.
            series.Value = (object?)entry.SeriesTmdbId ?? DBNull.Value;
            season.Value = (object?)entry.SeasonNumber ?? DBNull.Value;
            episode.Value = (object?)entry.EpisodeNumber ?? DBNull.Value;
            poster.Value = (object?)entry.PosterLocalPath ?? DBNull.Value;
            backdrop.Value = (object?)entry.BackdropLocalPath ?? DBNull.Value;
            // Times are stored as raw tick counts of the DateTime values.
            write.Value = entry.FileLastWriteTimeUtc.Ticks;
            matched.Value = entry.MatchedUtc.Ticks;
            // Both JSON forms are written together, so the summary and full payload of a row
            // always come from the same entry.
            summary.Value = JsonSerializer.Serialize(CreateSummary(entry));
            payload.Value = JsonSerializer.Serialize(entry);
            command.ExecuteNonQuery();

            // The file's cast rows are deleted and rebuilt. Members with the same id are reduced
            // to the first one, and the billing order is the index after that. Cast ids [7, 3, 7]
            // give rows (7, 0) and (3, 1).
            castPath.Value = normalizedPath;
            deleteCast.ExecuteNonQuery();
            cast.Value = normalizedPath;
            var members = (entry.Cast ?? [])
                .Where(member => member.TmdbId > 0)
                .GroupBy(member => member.TmdbId)
                .Select(group => group.First())
                .ToArray();
            for (var index = 0; index < members.Length; index++)
            {
                person.Value = members[index].TmdbId;
                order.Value = index;
                insertCast.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Builds the summary payload, a copy of the entry's fields with the cast trimmed to id, name
    /// and character by the same filter LoadSummariesForFiles uses. Any property not listed keeps
    /// its default value in the summary. SourceData and the certification ratings are copied into
    /// new dictionaries, and the ratings copy compares keys without case.
    /// </summary>
    private static TmdbMediaMetadata CreateSummary(TmdbMediaMetadata entry) => new()
    {
        FilePath = entry.FilePath,
        FileLastWriteTimeUtc = entry.FileLastWriteTimeUtc,
        MetadataSchemaVersion = entry.MetadataSchemaVersion,
        SourceData = new Dictionary<string, SourceDataEvidence>(entry.SourceData ?? []),
        MediaType = entry.MediaType,
        TmdbId = entry.TmdbId,
        SeriesTmdbId = entry.SeriesTmdbId,
        SeasonNumber = entry.SeasonNumber,
        EpisodeNumber = entry.EpisodeNumber,
        EpisodeAssociationVersion = entry.EpisodeAssociationVersion,
        EpisodeAirDate = entry.EpisodeAirDate,
        EpisodeStillLocalPath = entry.EpisodeStillLocalPath,
        EpisodeStillResolved = entry.EpisodeStillResolved,
        SpecialEpisodeCount = entry.SpecialEpisodeCount,
        SpecialEpisodeCountLoaded = entry.SpecialEpisodeCountLoaded,
        SeriesStatus = entry.SeriesStatus,
        SeriesStatusLoaded = entry.SeriesStatusLoaded,
        DisplayTitle = entry.DisplayTitle,
        OriginalTitle = entry.OriginalTitle,
        SortTitle = entry.SortTitle,
        MatchedQuery = entry.MatchedQuery,
        AssociationScope = entry.AssociationScope,
        IsManualAssociation = entry.IsManualAssociation,
        UserEditedFields = entry.UserEditedFields,
        SecondaryText = entry.SecondaryText,
        ReleaseYear = entry.ReleaseYear,
        ContentRating = entry.ContentRating,
        CertificationRatingsByCountry = new Dictionary<string, string>(
            entry.CertificationRatingsByCountry,
            StringComparer.OrdinalIgnoreCase),
        Genres = entry.Genres,
        Directors = entry.Directors,
        Writers = entry.Writers,
        Producers = entry.Producers,
        Countries = entry.Countries,
        Studios = entry.Studios,
        CollectionId = entry.CollectionId,
        CollectionName = entry.CollectionName,
        MovieCollectionLoaded = entry.MovieCollectionLoaded,
        MovieReleaseDate = entry.MovieReleaseDate,
        TmdbRating = entry.TmdbRating,
        Overview = entry.Overview,
        SeriesOverview = entry.SeriesOverview,
        SeriesOverviewLoaded = entry.SeriesOverviewLoaded,
        PosterLocalPath = entry.PosterLocalPath,
        BackdropLocalPath = entry.BackdropLocalPath,
        RuntimeMinutes = entry.RuntimeMinutes,
        Budget = entry.Budget,
        Revenue = entry.Revenue,
        TrailerUrl = entry.TrailerUrl,
        CastDataVersion = entry.CastDataVersion,
        MatchedUtc = entry.MatchedUtc,
        Cast = (entry.Cast ?? [])
            .Where(member => member is not null && member.TmdbId > 0
                && !string.IsNullOrWhiteSpace(member.Name))
            .Select(member => new TmdbCastMemberMetadata
            {
                TmdbId = member.TmdbId,
                Name = member.Name,
                Character = member.Character
            }).ToList()
    };

    /// <summary>
    /// The catalog is ready only when its stored legacy stamp equals the current one and the
    /// summary schema is "2". A missing legacy file gives "none", which is also the value Clear
    /// writes.
    /// </summary>
    private bool IsCatalogReady(SqliteConnection connection) =>
        string.Equals(QuabenorCatalogDatabase.ReadState(connection, "legacy_metadata_stamp"),
            GetLegacyStamp(), StringComparison.Ordinal)
        && string.Equals(QuabenorCatalogDatabase.ReadState(connection, "summary_schema"),
            "2", StringComparison.Ordinal);

    /// <summary>
    /// Builds "length:ticks" from the legacy file. A 2,048-byte file gives "2048:" followed by its
    /// last write time in UTC ticks. The result is "none" when the file is absent and "unavailable"
    /// when it cannot be inspected.
    /// </summary>
    private string GetLegacyStamp()
    {
        try
        {
            if (!File.Exists(_filePath)) return "none";
            var info = new FileInfo(_filePath);
            return $"{info.Length}:{info.LastWriteTimeUtc.Ticks}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return "unavailable"; }
    }

    /// <summary>
    /// Waits up to 30 seconds for the session-wide mutex. An abandoned mutex still passes ownership
    /// to this thread, so it counts as acquired. On timeout the action never runs and false is
    /// returned; otherwise the action's result is returned. The mutex is released only when it was
    /// acquired, including when the action throws.
    /// </summary>
    private static bool WithMetadataWriteLock(Func<bool> action)
    {
        using var mutex = new Mutex(false, MetadataMutexName);
        var acquired = false;
        try
        {
            try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(30)); }
            catch (AbandonedMutexException) { acquired = true; }
            return acquired && action();
        }
        finally { if (acquired) mutex.ReleaseMutex(); }
    }

    /// <summary>
    /// Deletes both JSON files first, then empties media_metadata under the lock and sets the
    /// legacy stamp to "none", which matches a missing legacy file. If summary_schema is still "2",
    /// the empty catalog still counts as ready. Last, the image and thumbnail directories are
    /// deleted. SQLite and file-system failures are ignored.
    /// </summary>
    public void Clear()
    {
        TryDelete(_filePath);
        TryDelete(_seriesSeasonsFilePath);
        try
        {
            WithMetadataWriteLock(() =>
            {
                using var connection = QuabenorCatalogDatabase.OpenConnection();
                using var transaction = connection.BeginTransaction();
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "DELETE FROM media_metadata;";
                command.ExecuteNonQuery();
                QuabenorCatalogDatabase.WriteState(
                    connection, transaction, "legacy_metadata_stamp", "none");
                QuabenorCatalogDatabase.IncrementRevision(connection, transaction);
                transaction.Commit();
                return true;
            });
        }
        catch (SqliteException) { }
        try
        {
            if (Directory.Exists(ImagesDirectory)) Directory.Delete(ImagesDirectory, true);
            if (Directory.Exists(LibraryThumbnailStore.DirectoryPath))
                Directory.Delete(LibraryThumbnailStore.DirectoryPath, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Reads the whole seasons file on each call, without the write lock, and returns the seasons
    /// stored under the key for this id and language. Only seasons of this series with a
    /// non-negative number are kept, sorted by number. Missing files, missing keys and read or
    /// parse errors all give an empty list.
    /// </summary>
    public IReadOnlyList<TmdbSeriesSeasonMetadata> LoadSeriesSeasons(int seriesId, string language)
    {
        if (seriesId <= 0) return [];
        try
        {
            if (!File.Exists(_seriesSeasonsFilePath)) return [];
            var database = JsonSerializer.Deserialize<Dictionary<string, List<TmdbSeriesSeasonMetadata>>>(
                File.ReadAllText(_seriesSeasonsFilePath));
            if (database is null || !database.TryGetValue(
                    GetSeriesSeasonsKey(seriesId, language), out var seasons)) return [];
            return seasons
                .Where(season => season is not null && season.SeriesTmdbId == seriesId
                    && season.SeasonNumber >= 0)
                .OrderBy(season => season.SeasonNumber)
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Returns the whole seasons dictionary, or an empty one when the file is absent. Unlike
    /// LoadSeriesSeasons, read and parse errors propagate to the caller.
    /// </summary>
    public IReadOnlyDictionary<string, List<TmdbSeriesSeasonMetadata>> LoadSeriesArtworkSnapshot() =>
        File.Exists(_seriesSeasonsFilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, List<TmdbSeriesSeasonMetadata>>>(
                File.ReadAllText(_seriesSeasonsFilePath))
              ?? new Dictionary<string, List<TmdbSeriesSeasonMetadata>>()
            : [];

    /// <summary>
    /// Runs the save under the write lock and turns both a lock timeout and a failed save into an
    /// IOException, so callers never see a silent false.
    /// </summary>
    public void SaveSeriesSeasons(
        int seriesId, string language, IEnumerable<TmdbSeriesSeasonMetadata> seasons)
    {
        if (!WithMetadataWriteLock(() => SaveSeriesSeasonsCore(seriesId, language, seasons)))
            throw new IOException("Impossible d’enregistrer les affiches de saisons.");
    }

    /// <summary>
    /// Merges new seasons into the list stored for this series and language, then rewrites the file
    /// through a temporary file. Input is limited to seasons of this series with non-negative
    /// numbers, taken as snapshots and sorted. An empty result or a non-positive id returns true
    /// without touching the file.
    /// </summary>
    private bool SaveSeriesSeasonsCore(
        int seriesId, string language, IEnumerable<TmdbSeriesSeasonMetadata> seasons)
    {
        if (seriesId <= 0) return true;
        var cleanSeasons = seasons.Where(season => season is not null
                && season.SeriesTmdbId == seriesId
                && season.SeasonNumber >= 0)
            .Select(season => season.CreateSnapshot())
            .OrderBy(season => season.SeasonNumber)
            .ToList();
        if (cleanSeasons.Count == 0) return true;
        // The GUID makes the temporary name unique per call, so two saves never write to the same
        // temporary file.
        var temp = $"{_seriesSeasonsFilePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_seriesSeasonsFilePath)!);
            Dictionary<string, List<TmdbSeriesSeasonMetadata>> database;
            try
            {
                database = File.Exists(_seriesSeasonsFilePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, List<TmdbSeriesSeasonMetadata>>>(
                          File.ReadAllText(_seriesSeasonsFilePath))
                      ?? []
                    : [];
            }
            catch (JsonException) { throw new IOException("Le cache des saisons est illisible ; original conservé."); }
            var key = GetSeriesSeasonsKey(seriesId, language);
            if (database.TryGetValue(key, out var existing))
            {
                var existingBySeason = existing
                    .Where(season => season is not null)
                    .GroupBy(season => season.SeasonNumber)
                    .ToDictionary(group => group.Key, group => group.Last());
                foreach (var season in cleanSeasons)
                {
                    if (!existingBySeason.TryGetValue(season.SeasonNumber, out var previous)) continue;
                    // A user-edited name, sort title and overview from the stored season survive
                    // an automatic refresh, and the generated-name flag is cleared.
                    if (!season.IsUserEdited && previous.IsUserEdited)
                    {
                        season.Name = previous.Name;
                        season.SortTitle = previous.SortTitle;
                        season.Overview = previous.Overview;
                        season.IsUserEdited = true;
                        season.HasGeneratedName = false;
                    }
                    // A stored manual poster is kept when the new season's poster is not manual,
                    // or when the stored selection is newer. Example: stored manual pick at 10:00
                    // against a new manual pick at 09:00 keeps the stored one; a new pick at 11:00
                    // replaces it.
                    if (previous.HasManualPoster
                        && (!season.HasManualPoster || previous.PosterSelectionUtc > season.PosterSelectionUtc))
                    {
                        season.PosterLocalPath = previous.PosterLocalPath;
                        season.PosterSource = SeasonPosterSource.UserSelection;
                        season.IsPosterUserEdited = true;
                        season.PosterSelectionUtc = previous.PosterSelectionUtc;
                    }
                }
                // Stored seasons missing from the new list are appended after the sorted new
                // seasons, so the list is ordered only within each of the two parts.
                cleanSeasons.AddRange(existing.Where(old => old is not null
                    && !cleanSeasons.Any(current => current.SeasonNumber == old.SeasonNumber)));
            }
            database[key] = cleanSeasons;
            File.WriteAllText(temp, JsonSerializer.Serialize(
                database, new JsonSerializerOptions { WriteIndented = true }));
            // Moving with overwrite replaces the target file in one step. On any I/O or access
            // error the temporary file is deleted and false is returned.
            File.Move(temp, _seriesSeasonsFilePath, true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TryDelete(temp);
            return false;
        }
    }

    /// <summary>
    /// The language is trimmed and lower-cased: (1399, " FR ") gives "1399:fr", and a null language
    /// gives "1399:".
    /// </summary>
    private static string GetSeriesSeasonsKey(int seriesId, string? language) =>
        $"{seriesId}:{language?.Trim().ToLowerInvariant() ?? string.Empty}";

    /// <summary>
    /// Deletes a file if present and ignores every failure. It is used for best-effort cleanup, so
    /// an error must not hide the caller's outcome.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Finds tracked episode files that vanished from their stored path and reappear elsewhere with
    /// the same physical id and a certain fingerprint match. It moves their identity, progress,
    /// playlist entries, library membership and metadata to the new path, rebinds rows whose path
    /// now parses to other episode numbers, and stores fresh fingerprints. Fingerprints are
    /// captured before the lock, and each candidate is checked again inside the transaction. A lock
    /// timeout throws IOException.
    /// </summary>
    internal EpisodeFileReconciliation ReconcileEpisodeFiles(
        MediaLibraryData library, IReadOnlyCollection<string> files, CancellationToken token)
    {
        var paths = files.Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var pathSet = paths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var evidence = new List<EpisodeFileEvidence>();
        // A stored path is considered only when it lies under a library folder or is listed as a
        // library file. The trailing separator stops C:\TV\ from matching C:\TV2\x.mkv.
        bool Readable(string path) =>
            (library.Folders ?? []).Any(root => path.StartsWith(
                Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            || (library.Files ?? []).Contains(path, StringComparer.OrdinalIgnoreCase);
        using (var connection = QuabenorCatalogDatabase.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            // Only fingerprints that have both a physical id and a sample hash are loaded, because
            // matching below needs both.
            command.CommandText = """
                SELECT e.media_id,e.file_path,f.size,f.created_ticks,f.write_ticks,f.physical_id,f.sample_hash,f.version
                FROM media_entities e JOIN media_file_fingerprints f ON f.media_id=e.media_id
                WHERE f.physical_id<>'' AND f.sample_hash<>'';
                """;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var oldPath = reader.GetString(1);
                if (!Readable(oldPath)) continue;
                evidence.Add(new(reader.GetString(0), oldPath, new MediaFileFingerprint(
                    reader.GetInt64(2), reader.GetInt64(3), reader.GetInt64(4),
                    reader.GetString(5), reader.GetString(6), reader.GetInt32(7))));
            }
        }
        // Absent entries are tracked paths missing from the current file list that parse as
        // episodes and are confirmed missing on disk. They are grouped by physical id, and only
        // ids held by exactly one absent entry are kept, so an ambiguous id is never matched.
        var absent = evidence.Where(entry =>
                !pathSet.Contains(entry.Path)
                && LocalEpisodeStructure.TryNumbers(entry.Path, out _, out _)
                && ConfirmedMissingEpisodePath(entry.Path))
            .GroupBy(entry => entry.Fingerprint.PhysicalId)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single());
        var candidates = new List<(EpisodeFileEvidence Entry, string NewPath, MediaFileFingerprint Fingerprint)>();
        var discovered = new List<(string Path, MediaFileFingerprint Fingerprint)>();
        var fingerprints = new Dictionary<string, MediaFileFingerprint>(StringComparer.OrdinalIgnoreCase);
        var evidenceByPath = evidence.ToDictionary(entry => entry.Path, StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            token.ThrowIfCancellationRequested();
            if (!LocalEpisodeStructure.TryNumbers(path, out _, out _)) continue;
            // A cheap capture is taken for every episode-numbered file. When it matches the stored
            // snapshot for the same path, the file is unchanged and no sampled capture is needed.
            // Otherwise a sampled capture is kept for storing later.
            var cheap = MediaFileFingerprint.Capture(path, false, token);
            if (cheap is null) continue;
            discovered.Add((path, cheap));
            if (evidenceByPath.GetValueOrDefault(path)?.Fingerprint.MatchesSnapshot(cheap) == true)
                continue;
            var sampled = MediaFileFingerprint.Capture(path, true, token);
            if (sampled is not null) fingerprints[path] = sampled;
        }
        if (absent.Count > 0)
        {
            // A discovered file is a candidate only when its physical id is unique among the
            // discovered files, belongs to an absent entry, and is not also held by another
            // tracked file that still exists.
            foreach (var group in discovered.GroupBy(entry => entry.Fingerprint.PhysicalId)
                .Where(group => group.Count() == 1))
            {
                if (!absent.TryGetValue(group.Key, out var prior)) continue;
                var target = group.Single();
                if (evidence.Any(entry => entry.Fingerprint.PhysicalId == group.Key
                    && !entry.Path.Equals(target.Path, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(entry.Path))) continue;
                // The sampled capture from the scan is reused when there is one; otherwise one is
                // taken now, and it must be a certain match for the stored fingerprint.
                var targetFingerprint = fingerprints.GetValueOrDefault(target.Path)
                    ?? MediaFileFingerprint.Capture(target.Path, true, token);
                if (targetFingerprint is not null && prior.Fingerprint.CertainMatch(targetFingerprint))
                    candidates.Add((prior, target.Path, targetFingerprint));
            }
        }
        var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var moves = new List<TmdbMetadataPathMove>();
        if (!WithMetadataWriteLock(() =>
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var transaction = connection.BeginTransaction();
            foreach (var candidate in candidates)
            {
                token.ThrowIfCancellationRequested();
                var entry = candidate.Entry;
                // Each candidate is checked again under the lock. The old path must still be
                // missing, the new file's cheap capture must still match, and the old path must
                // still carry the same media id.
                if (!ConfirmedMissingEpisodePath(entry.Path)) continue;
                var confirmed = MediaFileFingerprint.Capture(candidate.NewPath, false, token);
                if (confirmed is null || !candidate.Fingerprint.MatchesSnapshot(confirmed)) continue;
                using (var identity = connection.CreateCommand())
                {
                    identity.Transaction = transaction;
                    identity.CommandText = "SELECT media_id FROM media_entities WHERE file_path=$old";
                    identity.Parameters.AddWithValue("$old", entry.Path);
                    if (!string.Equals(identity.ExecuteScalar() as string, entry.MediaId, StringComparison.Ordinal))
                        continue;
                }
                var priorCatalog = LoadOneCatalog(connection, transaction, entry.Path);
                var replacementCatalog = LoadOneCatalog(connection, transaction, candidate.NewPath);
                using (var preserved = connection.CreateCommand())
                {
                    preserved.Transaction = transaction;
                    preserved.CommandText = """
                        SELECT EXISTS(SELECT 1 FROM media_entities e WHERE e.file_path=$new AND e.media_id<>$id AND (
                            EXISTS(SELECT 1 FROM media_user_state u WHERE u.media_id=e.media_id) OR
                            EXISTS(SELECT 1 FROM media_progress p WHERE p.media_id=e.media_id OR p.location=$new) OR
                            EXISTS(SELECT 1 FROM playlist_media p WHERE p.media_id=e.media_id OR p.location=$new) OR
                            EXISTS(SELECT 1 FROM movie_versions v WHERE v.version_id=e.media_id)));
                        """;
                    preserved.Parameters.AddWithValue("$new", candidate.NewPath);
                    preserved.Parameters.AddWithValue("$id", entry.MediaId);
                    // The move is deferred when another entity at the new path has user state,
                    // progress, playlist entries or version links, or when the row at the new path
                    // is manual, user-edited, or bound to a different series.
                    if (Convert.ToInt64(preserved.ExecuteScalar()) != 0
                        || replacementCatalog?.IsManualAssociation == true
                        || replacementCatalog?.UserEditedFields is { } edited && edited != 0
                        || replacementCatalog?.SeriesTmdbId > 0
                        && priorCatalog?.SeriesTmdbId > 0
                        && replacementCatalog.SeriesTmdbId != priorCatalog.SeriesTmdbId)
                    {
                        BackgroundSchedulerTrace.Event("EPISODE_RENAME_DEFERRED",
                            $"media_id={entry.MediaId} old={entry.Path} new={candidate.NewPath} reason=destination-conflict");
                        continue;
                    }
                }
                var replacementEvidence = evidence.FirstOrDefault(other =>
                    other.Path.Equals(candidate.NewPath, StringComparison.OrdinalIgnoreCase));
                // If the new path already had tracked evidence of its own, that evidence must
                // certainly match the candidate too; otherwise the candidate is skipped.
                if (replacementEvidence is not null
                    && !replacementEvidence.Fingerprint.CertainMatch(candidate.Fingerprint))
                    continue;
                // Fingerprints of any other media id registered at the new path are removed before
                // MoveMediaId, so only the moved identity keeps a fingerprint for that file.
                ExecuteEpisodeSql(connection, transaction, """
                    DELETE FROM media_file_fingerprints WHERE media_id<>$id AND media_id IN
                        (SELECT media_id FROM media_entities WHERE file_path=$new);
                    """, entry.MediaId, entry.Path, candidate.NewPath,
                    candidate.Fingerprint.PhysicalId);
                QuabenorCatalogDatabase.MoveMediaId(
                    connection, transaction, entry.Path, candidate.NewPath);
                // Progress and playlist locations move to the new path. Library and baseline rows
                // for the old path are dropped where the same library already lists the new path,
                // and renamed otherwise. Libraries holding the new path get an emptied file list
                // and a fresh time. The old path is recorded as removed with this media id, which
                // Merge consults later.
                ExecuteEpisodeSql(connection, transaction, """
                    UPDATE media_progress SET location=$new WHERE media_id=$id OR location=$old;
                    UPDATE playlist_media SET location=$new WHERE media_id=$id OR location=$old;
                    DELETE FROM library_files WHERE file_path=$old AND library_key IN
                        (SELECT library_key FROM library_files WHERE file_path=$new);
                    UPDATE library_files SET file_path=$new WHERE file_path=$old;
                    DELETE FROM library_recent_baseline WHERE file_path=$old AND library_key IN
                        (SELECT library_key FROM library_recent_baseline WHERE file_path=$new);
                    UPDATE library_recent_baseline SET file_path=$new WHERE file_path=$old;
                    UPDATE library_recent_baseline SET media_id=$id WHERE file_path=$new;
                    UPDATE library_indexes SET updated_ticks=$now,files_json='[]' WHERE library_key IN
                        (SELECT library_key FROM library_files WHERE file_path=$new);
                    INSERT INTO catalogue_removed_files(file_path,media_id,confirmed_ticks) VALUES($old,$id,$now)
                        ON CONFLICT(file_path) DO UPDATE SET media_id=excluded.media_id,confirmed_ticks=excluded.confirmed_ticks;
                    """, entry.MediaId, entry.Path, candidate.NewPath,
                    candidate.Fingerprint.PhysicalId);
                // The old row's metadata is re-keyed to the new path, the old row is deleted, and
                // the candidate fingerprint is stored under the moved id. The move is returned so
                // the caller can follow it.
                if (priorCatalog is not null)
                {
                    var replacement = priorCatalog.CreateSynchronizationSnapshot();
                    replacement.FilePath = candidate.NewPath;
                    UpsertCatalog(connection, transaction, [replacement]);
                }
                DeleteCatalogPaths(connection, transaction, [entry.Path]);
                MediaFileFingerprint.Store(connection, transaction, entry.MediaId, candidate.Fingerprint);
                moves.Add(new(entry.Path, candidate.NewPath, null));
                changed.Add(candidate.NewPath);
                BackgroundSchedulerTrace.Event("EPISODE_RENAME_RECONCILED",
                    $"media_id={entry.MediaId} old={entry.Path} new={candidate.NewPath} evidence=physical-id-and-sampled-hash old_metadata_removed=true");
            }
            // Second pass over all given paths, including paths just moved into. A row whose
            // stored season and episode differ from what the path parses to is rebound to the
            // parsed numbers: a row stored as S01E02 at a path parsed as S01E03 becomes S01E03.
            foreach (var path in paths)
            {
                token.ThrowIfCancellationRequested();
                if (!LocalEpisodeStructure.TryNumbers(path, out var seasonNumber, out var episodeNumber))
                    continue;
                var entry = LoadOneCatalog(connection, transaction, path);
                if (entry is null || entry.SeasonNumber == seasonNumber
                    && entry.EpisodeNumber == episodeNumber) continue;
                var replacement = LocalEpisodeStructure.Rebind(entry, seasonNumber, episodeNumber);
                UpsertCatalog(connection, transaction, [replacement]);
                changed.Add(path);
                BackgroundSchedulerTrace.Event("EPISODE_IDENTITY_CHANGED",
                    $"path={path} old=S{entry.SeasonNumber:00}E{entry.EpisodeNumber:00} new=S{seasonNumber:00}E{episodeNumber:00} old_tmdb={entry.TmdbId} series={replacement.SeriesTmdbId} episode_cache_invalidated=true");
            }
            // A sampled fingerprint is stored only if a new cheap capture still matches it,
            // meaning the file did not change during the scan. EnsureMediaId gives new files an
            // identity first.
            foreach (var (path, fingerprint) in fingerprints)
            {
                token.ThrowIfCancellationRequested();
                var current = MediaFileFingerprint.Capture(path, false, token);
                if (current is null || !fingerprint.MatchesSnapshot(current)) continue;
                var mediaId = QuabenorCatalogDatabase.EnsureMediaId(connection, transaction, path);
                MediaFileFingerprint.Store(connection, transaction, mediaId, fingerprint);
                changed.Add(path);
            }
            if (changed.Count > 0)
                QuabenorCatalogDatabase.IncrementRevision(connection, transaction);
            transaction.Commit();
            return true;
        })) throw new IOException("La réconciliation des identités d’épisodes n’a pas pu être enregistrée.");
        BackgroundSchedulerTrace.Event("EPISODE_RECONCILIATION_SUMMARY",
            $"files={paths.Length} tracked={evidence.Count} absent_with_evidence={absent.Count} candidates={candidates.Count} moved={moves.Count} changed={changed.Count}");
        return new(changed.ToArray(), moves);
    }

    /// <summary>
    /// Returns true only when the parent directory exists and reading the file's attributes throws
    /// FileNotFoundException. A missing directory, which is an IOException, or any other error
    /// gives false, so a path whose whole folder is unavailable is never treated as moved away.
    /// </summary>
    private static bool ConfirmedMissingEpisodePath(string path)
    {
        if (!Directory.Exists(Path.GetDirectoryName(path))) return false;
        try
        {
            File.GetAttributes(path);
            return false;
        }
        catch (FileNotFoundException) { return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Writes TMDB episode details to the rows of one series season. When an episode is absent from
    /// details, its fields are cleared and the row is marked verified as unavailable. Rows are
    /// skipped when they belong elsewhere or when their path parses to other numbers. The type
    /// becomes "episode", the association version becomes 1, and a user-edited overview is left
    /// alone. Changed rows are upserted and the revision is bumped once.
    /// </summary>
    internal bool UpdateExactEpisodeDetails(
        int seriesId, int seasonNumber,
        IReadOnlyDictionary<int, TmdbSeriesEpisodeMetadata> details,
        IEnumerable<string> files, IReadOnlySet<int> resolvedStills) =>
        WithMetadataWriteLock(() =>
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var transaction = connection.BeginTransaction();
            var changed = new List<TmdbMediaMetadata>();
            foreach (var path in files.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var entry = LoadOneCatalog(connection, transaction, path);
                if (entry?.SeriesTmdbId != seriesId || entry.SeasonNumber != seasonNumber
                    || entry.EpisodeNumber is not int episodeNumber || episodeNumber < 0) continue;
                // The path check applies only when the path parses. A path without recognisable
                // numbers trusts the stored season and episode.
                if (LocalEpisodeStructure.TryNumbers(path, out var localSeason, out var localEpisode)
                    && (localSeason != seasonNumber || localEpisode != episodeNumber)) continue;
                var available = details.TryGetValue(episodeNumber, out var episode);
                // SourceData is copied into a new dictionary before keys are set, so the evidence
                // entries are written on a fresh instance.
                entry.SourceData = new Dictionary<string, SourceDataEvidence>(entry.SourceData ?? [])
                {
                    ["Episode"] = SourceData.Verified(available)
                };
                entry.SourceData["EpisodeTitle"] = SourceData.Verified(
                    available && SourceData.HasDescriptiveEpisodeTitle(episode!.Name, entry.EpisodeNumber));
                entry.EpisodeAssociationVersion = 1;
                entry.MediaType = "episode";
                // An available episode without a positive TMDB id falls back to the series id:
                // details with TmdbId 0 for series 1399 give TmdbId 1399.
                entry.TmdbId = available && episode!.TmdbId > 0 ? episode.TmdbId : seriesId;
                entry.SecondaryText = available ? episode!.Name : "";
                if (!entry.UserEditedFields.HasFlag(TmdbMediaEditedFields.Overview))
                    entry.Overview = available ? episode!.Overview : "";
                entry.RuntimeMinutes = available ? episode!.RuntimeMinutes : null;
                entry.EpisodeAirDate = available ? episode!.AirDate : "";
                entry.SourceData["Synopsis"] = SourceData.Verified(
                    available && !string.IsNullOrWhiteSpace(episode!.Overview));
                // A missing episode, or one whose still was resolved, is marked resolved with its
                // still path, which is null when the episode is missing. Otherwise the still is
                // cleared and marked pending, so it is fetched later.
                if (!available || resolvedStills.Contains(episodeNumber))
                {
                    entry.EpisodeStillLocalPath = available ? episode!.StillLocalPath : null;
                    entry.EpisodeStillResolved = true;
                    entry.SourceData["EpisodeStill"] = SourceData.Verified(
                        available && !string.IsNullOrWhiteSpace(episode!.StillLocalPath));
                }
                else
                {
                    entry.EpisodeStillLocalPath = null;
                    entry.EpisodeStillResolved = false;
                    entry.SourceData["EpisodeStill"] = new SourceDataEvidence(
                        SourceDataAvailability.Pending, DateTime.UtcNow, "TMDB", 1, true,
                        SourceFailureKind.None, "", null, null);
                }
                changed.Add(entry);
                BackgroundSchedulerTrace.Event("EPISODE_ASSOCIATION_VERIFIED",
                    $"path={path} series={seriesId} season={seasonNumber} episode={entry.EpisodeNumber} tmdb={entry.TmdbId} available={available} still={entry.EpisodeStillLocalPath} still_resolved={entry.EpisodeStillResolved}");
            }
            UpsertCatalog(connection, transaction, changed);
            if (changed.Count > 0)
                QuabenorCatalogDatabase.IncrementRevision(connection, transaction);
            transaction.Commit();
            return true;
        });

    /// <summary>
    /// Binds the same five parameters to any statement text. Each statement uses only the ones it
    /// names, and $now is the current UTC tick count.
    /// </summary>
    private static void ExecuteEpisodeSql(SqliteConnection connection,
        SqliteTransaction transaction, string sql, string id,
        string oldPath, string newPath, string physical)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$old", oldPath);
        command.Parameters.AddWithValue("$new", newPath);
        command.Parameters.AddWithValue("$physical", physical);
        command.Parameters.AddWithValue("$now", DateTime.UtcNow.Ticks);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// All-or-nothing alignment of episode rows to target numbers and ids. For any item whose file,
    /// numbered path, media id, series, type or source identity no longer matches, the lambda
    /// returns true without committing. finalized then stays false, so the method returns false
    /// with an empty changedPaths. Items already aligned with nothing new to add are skipped.
    /// </summary>
    internal bool TryFinalizeOrganizationEpisodes(
        IReadOnlyList<OrganizationAlignmentEpisode> episodes, out string[] changedPaths)
    {
        var changed = new List<string>();
        var finalized = false;
        var ok = WithMetadataWriteLock(() =>
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var transaction = connection.BeginTransaction();
            var writes = new List<TmdbMediaMetadata>();
            foreach (var item in episodes)
            {
                var target = item.Target;
                if (!File.Exists(item.Path) || !LocalEpisodeStructure.MatchesNumberedPath(
                    item.Path, target.Season, target.Episode)) return true;
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText =
                    "SELECT media_id FROM media_entities WHERE file_path=$path COLLATE NOCASE;";
                command.Parameters.AddWithValue("$path", item.Path);
                if (!string.Equals(command.ExecuteScalar() as string, item.MediaId,
                    StringComparison.OrdinalIgnoreCase)) return true;
                var current = LoadOneCatalog(connection, transaction, item.Path);
                if (current is null || current.SeriesTmdbId is not int seriesId
                    || seriesId != item.SeriesId || current.MediaType != "episode"
                    || SeriesOrganizationDetailsStore.SourceIdentity(current)
                        != item.SourceIdentity) return true;
                // existing means the row already carries the target episode id, season and
                // episode.
                var existing = current.TmdbId == target.TmdbId
                    && current.SeasonNumber == target.Season
                    && current.EpisodeNumber == target.Episode;
                // An aligned row is skipped when no details came, or when the title needs nothing
                // (already resolvable, or details bring no usable name) and the still needs
                // nothing (details have none, or the stored still exists on disk).
                if (existing && (item.Details is null
                    || (EpisodeTitleResolver.ResolveName(current, target.Episode) is not null
                        || EpisodeTitleResolver.NormalizeName(item.Details.Name, target.Episode) is null)
                    && (string.IsNullOrWhiteSpace(item.Details.StillLocalPath)
                        || File.Exists(current.EpisodeStillLocalPath)))) continue;
                // Re-associating is refused for a manual row, or for one bound to a TMDB id that
                // is neither the series nor the target episode, and the whole batch is abandoned.
                if (!existing && (current.IsManualAssociation || current.TmdbId > 0
                    && current.TmdbId != item.SeriesId && current.TmdbId != target.TmdbId)) return true;
                // The details must describe exactly this series, season, episode, episode id and
                // source, so details gathered for another state can never be applied.
                if (item.Details is not { } details
                    || details.SeriesId != item.SeriesId || details.Season != target.Season
                    || details.Episode != target.Episode || details.TmdbId != target.TmdbId
                    || details.SourceIdentity != item.SourceIdentity)
                    return true;

                // A row that is already aligned is refreshed as a snapshot; otherwise Rebind moves
                // it to the target numbers first.
                var updated = existing ? current.CreateSynchronizationSnapshot()
                    : LocalEpisodeStructure.Rebind(current, target.Season, target.Episode);
                updated.TmdbId = target.TmdbId;
                updated.EpisodeAssociationVersion = 1;
                updated.EpisodeAirDate = details.AirDate;
                // The episode name is not overwritten when the display title was edited by the
                // user, and the same applies to the overview with its own flag.
                if (!current.UserEditedFields.HasFlag(
                    TmdbMediaEditedFields.DisplayTitle))
                    updated.SecondaryText = details.Name;
                if (!current.UserEditedFields.HasFlag(
                    TmdbMediaEditedFields.Overview))
                    updated.Overview = details.Overview;
                // Runtime and still fall back to stored values, and the still flag stays resolved
                // if it was before, but only for a row that was already aligned.
                updated.RuntimeMinutes = details.RuntimeMinutes ?? current.RuntimeMinutes;
                updated.EpisodeStillLocalPath = details.StillLocalPath
                    ?? (existing ? current.EpisodeStillLocalPath : null);
                updated.EpisodeStillResolved = details.StillResolved
                    || (existing && current.EpisodeStillResolved);
                updated.SourceData["Episode"] = SourceData.Verified(true);
                updated.SourceData["EpisodeTitle"] = SourceData.Verified(
                    EpisodeTitleResolver.NormalizeName(details.Name, target.Episode)
                        is not null);
                writes.Add(updated);
            }
            if (writes.Count > 0)
            {
                UpsertCatalog(connection, transaction, writes);
                QuabenorCatalogDatabase.IncrementRevision(connection, transaction);
            }
            transaction.Commit();
            // Changed paths are collected only after the commit, so a rollback can never report
            // paths that were not written.
            changed.AddRange(writes.Select(item => item.FilePath)!);
            finalized = true;
            return true;
        });
        changedPaths = ok ? changed.ToArray() : [];
        return ok && finalized;
    }

    /// <summary>
    /// Reads catalog rows for the given paths from a connection opened with OpenConnection(true). A
    /// catalog that is not ready throws IOException instead of returning empty. A new store
    /// instance reaches the private readiness check, whose file paths come only from the storage
    /// root.
    /// </summary>
    internal static IReadOnlyDictionary<string, TmdbMediaMetadata> ReadPortableAssociationRows(
        string[] paths)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection(true);
        if (!new TmdbMetadataStore().IsCatalogReady(connection))
            throw new IOException("Le catalogue est en cours de préparation.");
        return LoadCatalog(connection, paths);
    }

    /// <summary>
    /// Insert-only import of associations. An entry is written only when its file exists with the
    /// same write time and the path has no row yet. An existing row with the same association
    /// counts as available. Duplicate paths keep the first entry. Cancellation is checked per item
    /// and again before the commit, so a cancel writes nothing. A lock timeout or an unready
    /// catalog throws IOException.
    /// </summary>
    internal static PortableWriteResult InsertPortableAssociations(
        IEnumerable<TmdbMediaMetadata> candidates, CancellationToken token)
    {
        var applied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var available = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var items = candidates.DistinctBy(entry => entry.FilePath,
            StringComparer.OrdinalIgnoreCase).ToArray();
        if (items.Length == 0) return new(applied, available);
        var ok = WithMetadataWriteLock(() =>
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            if (!new TmdbMetadataStore().IsCatalogReady(connection))
                throw new IOException("Le catalogue est en cours de préparation.");
            using var transaction = connection.BeginTransaction();
            var inserted = new List<TmdbMediaMetadata>();
            foreach (var item in items)
            {
                token.ThrowIfCancellationRequested();
                if (!File.Exists(item.FilePath)
                    || File.GetLastWriteTimeUtc(item.FilePath) != item.FileLastWriteTimeUtc)
                    continue;
                var existing = LoadOneCatalog(connection, transaction, item.FilePath!);
                if (existing is not null)
                {
                    if (existing.TmdbId == item.TmdbId
                        && existing.SeriesTmdbId == item.SeriesTmdbId
                        && existing.SeasonNumber == item.SeasonNumber
                        && existing.EpisodeNumber == item.EpisodeNumber
                        && existing.MediaType == item.MediaType)
                        available.Add(item.FilePath!);
                    continue;
                }
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText =
                    "SELECT 1 FROM media_metadata WHERE file_path=$path;";
                command.Parameters.AddWithValue("$path", item.FilePath!);
                // LoadOneCatalog also returns null for a row whose payload is blank or
                // unparseable. This direct check keeps such a row from being overwritten.
                if (command.ExecuteScalar() is not null) continue;
                inserted.Add(item);
            }
            if (inserted.Count > 0)
            {
                UpsertCatalog(connection, transaction, inserted);
                QuabenorCatalogDatabase.IncrementRevision(connection, transaction);
            }
            token.ThrowIfCancellationRequested();
            transaction.Commit();
            // Both result sets are filled only after the commit, so they never name writes that
            // were rolled back.
            applied.UnionWith(inserted.Select(entry => entry.FilePath!));
            available.UnionWith(applied);
            return true;
        });
        if (!ok) throw new IOException("Le catalogue Quabenor est occupé.");
        return new(applied, available);
    }

    /// <summary>
    /// Undoes InsertPortableAssociations. A row is deleted only when its stored payload equals the
    /// default serialization of the inserted entry, the form UpsertCatalog stored, so rows changed
    /// since the import survive. Returns the number of deleted rows and throws IOException when the
    /// lock is not obtained.
    /// </summary>
    internal static int RollBackPortableAssociations(
        IEnumerable<TmdbMediaMetadata> inserted)
    {
        var removed = 0;
        if (!WithMetadataWriteLock(() =>
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM media_metadata WHERE file_path=$path AND payload=$payload;";
            var path = command.Parameters.AddWithValue("$path", "");
            var payload = command.Parameters.AddWithValue("$payload", "");
            foreach (var item in inserted.DistinctBy(entry => entry.FilePath, StringComparer.OrdinalIgnoreCase))
            {
                path.Value = item.FilePath!;
                payload.Value = JsonSerializer.Serialize(item);
                removed += command.ExecuteNonQuery();
            }
            if (removed > 0)
                QuabenorCatalogDatabase.IncrementRevision(connection, transaction);
            transaction.Commit();
            return true;
        })) throw new IOException("Le catalogue a changé. La sauvegarde de sécurité est conservée.");
        return removed;
    }
}
