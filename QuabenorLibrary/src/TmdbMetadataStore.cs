/*
 * Keeps per-file TMDB metadata in a SQLite catalog, made of the media_metadata rows and their
 * media_cast index, and falls back to a legacy JSON file. The size and write time of that legacy
 * file form a stamp that decides whether the catalog is current. Readers open a connection, check
 * IsCatalogReady, and turn SQLite errors into empty results. Writers go through
 * WithMetadataWriteLock, a named mutex, and work inside one transaction that usually ends by
 * bumping the catalog revision. Merge, MovePaths and ReconcileEpisodeFiles re-read rows and media
 * ids inside that transaction, skipping or aborting stale writes. Season artwork lives in a
 * separate JSON file that is replaced through a temporary file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using FusePlayer.Models;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

public sealed class TmdbMetadataStore
{
    /// <summary>
    /// Path of the legacy JSON metadata file. Its size and last write time form the stamp that
    /// IsCatalogReady compares with the catalog state, and Load reads the file itself when the
    /// catalog is not ready.
    /// </summary>
    private readonly string _filePath = Path.Combine(
        StorageRootService.MetadataRoot, "tmdb-metadata.json");
    /// <summary>
    /// Separate JSON file of season lists, keyed by series id and language. It never goes through
    /// the SQLite catalog and is rewritten whole on every save.
    /// </summary>
    private readonly string _seriesSeasonsFilePath = Path.Combine(
        StorageRootService.MetadataRoot, "tmdb-series-seasons.json");
    /// <summary>
    /// Name of the mutex shared by every WithMetadataWriteLock call. A Windows named mutex with the
    /// Local\ prefix is scoped to the current session, so writers in other processes of that
    /// session wait on it too.
    /// </summary>
    private const string MetadataMutexName = @"Local\Quabenor.TmdbMetadataCache";

    public string ImagesDirectory
        => QuabenorStoragePaths.ImagesDirectory;

    /// <summary>
    /// Gives callers a cheap change token. When the catalog is ready, the revision is returned as
    /// both parts: revision 57 yields a UTC DateTime of 57 ticks and a Length of 57, and Math.Clamp
    /// keeps negative or oversized values inside the DateTime range. Otherwise it reports the
    /// legacy file's last write time and size, or (MinValue, 0) when that file is missing or
    /// unreadable.
    /// </summary>
    public (DateTime Time, long Length) GetMetadataFileStamp()
    {
        try
        {
            QuabenorCatalogDatabase.EnsureCreated();
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            if (IsCatalogReady(connection))
            {
                var version = QuabenorCatalogDatabase.ReadRevision(connection);
                return (
                    new DateTime(Math.Clamp(version, 0, DateTime.MaxValue.Ticks),
                        DateTimeKind.Utc),
                    version);
            }
            if (!File.Exists(_filePath))
                return (DateTime.MinValue, 0);
            var info = new FileInfo(_filePath);
            return (info.LastWriteTimeUtc, info.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (DateTime.MinValue, 0);
        }
    }

    /// <summary>
    /// Returns every entry, keyed by file path. A not-ready catalog and a SQLite failure both fall
    /// back to the legacy JSON, so callers still get data before the migration has run.
    /// </summary>
    public IReadOnlyDictionary<string, TmdbMediaMetadata> Load()
    {
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            if (IsCatalogReady(connection))
                return LoadCatalog(connection, null);
        }
        catch (SqliteException)
        {
            // Legacy JSON remains an explicit fallback during an unavailable migration.
        }
        return LoadLegacy();
    }

    /// <summary>
    /// Unlike Load, this has no legacy fallback: a not-ready catalog or a SQLite error gives an
    /// empty dictionary. Blank paths are dropped and case-insensitive duplicates collapsed before
    /// the query. The result keys come from each stored entry's FilePath, not from the requested
    /// spelling.
    /// </summary>
    public IReadOnlyDictionary<string, TmdbMediaMetadata> LoadForFiles(
        IEnumerable<string> files)
    {
        var paths = files
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (paths.Length == 0)
            return new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            if (IsCatalogReady(connection))
                return LoadCatalog(connection, paths);
        }
        catch (SqliteException)
        {
        }
        return new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns full payloads, not summaries, for a series: every row whose series_tmdb_id matches,
    /// plus the row typed 'tv' with that TMDB id. A non-positive id, a not-ready catalog or a
    /// SQLite error gives an empty list. Rows come back in no guaranteed order.
    /// </summary>
    public IReadOnlyList<TmdbMediaMetadata> LoadSeriesMembers(int seriesId)
    {
        if (seriesId <= 0)
            return [];
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            if (!IsCatalogReady(connection))
                return [];
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT payload FROM media_metadata
                WHERE series_tmdb_id = $series
                   OR (media_type = 'tv' AND tmdb_id = $series);
                """;
            command.Parameters.AddWithValue("$series", seriesId);
            using var reader = command.ExecuteReader();
            var entries = new List<TmdbMediaMetadata>();
            while (reader.Read())
            {
                try
                {
                    var entry = JsonSerializer.Deserialize<TmdbMediaMetadata>(reader.GetString(0));
                    if (entry is not null)
                        entries.Add(entry);
                }
                catch (JsonException)
                {
                    // Keep the affected legacy row recoverable without hiding the group.
                }
            }
            return entries;
        }
        catch (SqliteException)
        {
            return [];
        }
    }

    /// <summary>
    /// Summary lookup without restoring cast members; see the two-argument overload.
    /// </summary>
    public IReadOnlyDictionary<string, TmdbMediaMetadata> LoadSummariesForFiles(
        IEnumerable<string> files)
        => LoadSummariesForFiles(files, includeCast: false);

    /// <summary>
    /// Reads the compact summary_payload per file instead of the full payload. With includeCast
    /// false, the SQL picks the summary when it is non-empty and the payload otherwise; a NULL
    /// summary also falls to the payload, because NULL &lt;&gt; '' is not true. With includeCast
    /// true, both columns are read so that a summary without cast members can borrow a compact cast
    /// list from the full payload.
    /// </summary>
    public IReadOnlyDictionary<string, TmdbMediaMetadata> LoadSummariesForFiles(
        IEnumerable<string> files, bool includeCast)
    {
        var paths = files
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (paths.Length == 0)
            return new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            if (!IsCatalogReady(connection))
                return new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
            var result = new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
            // Paths are bound in batches of 400, each converted with GetFullPath because rows are
            // stored under full paths. For example, 1,000 paths run as three queries of 400, 400
            // and 200 parameters.
            foreach (var batch in paths.Chunk(400))
            {
                using var command = connection.CreateCommand();
                var parameters = new List<string>(batch.Length);
                for (var index = 0; index < batch.Length; index++)
                {
                    var name = $"$p{index}";
                    parameters.Add(name);
                    command.Parameters.AddWithValue(name, Path.GetFullPath(batch[index]));
                }
                command.CommandText = includeCast
                    ? $"SELECT summary_payload, payload FROM media_metadata WHERE file_path IN ({string.Join(',', parameters)});"
                    : $"SELECT CASE WHEN summary_payload <> '' THEN summary_payload ELSE payload END FROM media_metadata WHERE file_path IN ({string.Join(',', parameters)});";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var json = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                    var fullJson = includeCast && !reader.IsDBNull(1)
                        ? reader.GetString(1) : string.Empty;
                    if (string.IsNullOrWhiteSpace(json))
                        json = fullJson; // Migration fallback for rows without a summary.
                    try
                    {
                        var entry = JsonSerializer.Deserialize<TmdbMediaMetadata>(json);
                        if (entry is null || string.IsNullOrWhiteSpace(entry.FilePath))
                            continue;
                        // Example: a summary with an empty Cast and a payload listing {id 5, "A"},
                        // {id 0, "B"} and {id 7, ""} ends with member 5 only, since a member needs
                        // a positive id and a non-blank name. Only TmdbId, Name and Character are
                        // copied.
                        if (includeCast && (entry.Cast is not { Count: > 0 }) &&
                            !string.IsNullOrWhiteSpace(fullJson))
                        {
                            try
                            {
                                var full = JsonSerializer.Deserialize<TmdbMediaMetadata>(fullJson);
                                if (full?.Cast is { Count: > 0 })
                                    entry.Cast = full.Cast
                                        .Where(member => member is not null && member.TmdbId > 0 &&
                                            !string.IsNullOrWhiteSpace(member.Name))
                                        .Select(member => new TmdbCastMemberMetadata
                                        {
                                            TmdbId = member.TmdbId,
                                            Name = member.Name,
                                            Character = member.Character
                                        })
                                        .ToList();
                            }
                            catch (JsonException)
                            {
                                // Keep the compact metadata even if its compatibility payload is invalid.
                            }
                        }
                        // A later row overwrites an earlier one with the same FilePath, ignoring
                        // case, so duplicate spellings across batches leave a single entry.
                        result[entry.FilePath] = entry;
                    }
                    catch (JsonException)
                    {
                        // A damaged compatibility row should not hide the whole filtered result.
                    }
                }
            }
            return result;
        }
        catch (SqliteException)
        {
            return new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Picks one representative file per requested movie or series and returns its summary, keyed
    /// by file path. Non-positive and duplicate ids are dropped. When no ids are left, the empty
    /// result returns before any database access.
    /// </summary>
    public IReadOnlyDictionary<string, TmdbMediaMetadata> LoadSummariesForTmdbIds(
        IEnumerable<int> movieIds, IEnumerable<int> seriesIds)
    {
        var movies = movieIds.Where(id => id > 0).Distinct().ToArray();
        var series = seriesIds.Where(id => id > 0).Distinct().ToArray();
        var result = new Dictionary<string, TmdbMediaMetadata>(
            StringComparer.OrdinalIgnoreCase);
        if (movies.Length == 0 && series.Length == 0)
            return result;
        // An empty id list becomes one empty batch, so the nested loops still run once for the
        // other list. Example: 500 movies and no series run two queries (400 and 100 ids) with
        // only a movie condition; 500 movies and 500 series run four queries, each movie batch
        // paired with each series batch.
        var movieBatches = movies.Length == 0
            ? new[] { Array.Empty<int>() }
            : movies.Chunk(400).ToArray();
        var seriesBatches = series.Length == 0
            ? new[] { Array.Empty<int>() }
            : series.Chunk(400).ToArray();
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            if (!IsCatalogReady(connection))
                return result;
            foreach (var movieIdsBatch in movieBatches)
            {
                foreach (var seriesIdsBatch in seriesBatches)
                {
                using var command = connection.CreateCommand();
                var conditions = new List<string>();
                if (movieIdsBatch.Length > 0)
                {
                var names = new List<string>(movieIdsBatch.Length);
                for (var i = 0; i < movieIdsBatch.Length; i++)
                {
                    var name = $"$movie{i}";
                    command.Parameters.AddWithValue(name, movieIdsBatch[i]);
                    names.Add(name);
                }
                // Movie ids match only rows typed 'movie'; episode or tv rows that share a number
                // are ignored.
                conditions.Add($"(mm.media_type = 'movie' AND mm.tmdb_id IN ({string.Join(',', names)}))");
                }
                if (seriesIdsBatch.Length > 0)
                {
                var names = new List<string>(seriesIdsBatch.Length);
                for (var i = 0; i < seriesIdsBatch.Length; i++)
                {
                    var name = $"$series{i}";
                    command.Parameters.AddWithValue(name, seriesIdsBatch[i]);
                    names.Add(name);
                }
                // The same parameter names appear twice in the SQL. SQLite binds a repeated named
                // parameter to one value, so each series id is added only once.
                var values = string.Join(',', names);
                // A series id matches its own 'tv' row and every row whose series_tmdb_id points
                // to it, so episodes count too.
                conditions.Add($"((mm.media_type = 'tv' AND mm.tmdb_id IN ({values})) OR mm.series_tmdb_id IN ({values}))");
                }
                // The CTE groups rows per movie ('movie:' plus id) or per series ('tv:' plus the
                // series id, or the row's own id when it has none). Only files listed in
                // library_files take part. Within a group, tv rows rank first, then rows with a
                // poster, then rows by file path. Example: series 42 with no tv row, episode /b/e1
                // without a poster and /a/e2 with one, keeps /a/e2. When paired batches repeat the
                // same match, it lands on the same key.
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
                    WHERE {string.Join(" OR ", conditions)}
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
                    // A NULL payload becomes "", which Deserialize rejects with a JsonException
                    // that is caught below.
                    var json = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                    try
                    {
                        var entry = JsonSerializer.Deserialize<TmdbMediaMetadata>(json);
                        if (entry is not null && !string.IsNullOrWhiteSpace(entry.FilePath))
                            result[entry.FilePath] = entry;
                    }
                    catch (JsonException)
                    {
                        // Keep the remaining compact items usable.
                    }
                }
                }
            }
            return result;
        }
        catch (SqliteException)
        {
            return result;
        }
    }

    /// <summary>
    /// Public form of the readiness check; a SQLite error counts as not ready.
    /// </summary>
    public bool IsCatalogReady()
    {
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            return IsCatalogReady(connection);
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    /// <summary>
    /// True only when the catalog is ready and the thumbnail_schema state holds exactly "3". Any
    /// other stored value, including none, reads as false.
    /// </summary>
    public bool AreCatalogThumbnailsReady()
    {
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            return IsCatalogReady(connection) &&
                string.Equals(QuabenorCatalogDatabase.ReadState(connection, "thumbnail_schema"),
                    "3", StringComparison.Ordinal);
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    /// <summary>
    /// Stores the thumbnail_schema value that AreCatalogThumbnailsReady expects, then checkpoints
    /// after the commit. It runs outside WithMetadataWriteLock and swallows SQLite errors, in which
    /// case the flag simply stays unset.
    /// </summary>
    public void MarkCatalogThumbnailsReady()
    {
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var transaction = connection.BeginTransaction();
            QuabenorCatalogDatabase.WriteState(connection, transaction, "thumbnail_schema",
                "3");
            transaction.Commit();
            QuabenorCatalogDatabase.Checkpoint();
        }
        catch (SqliteException)
        {
        }
    }

    /// <summary>
    /// Same pattern as the thumbnail flag, for cast_index_schema "1". That flag is written by
    /// PrepareCatalogCastIndex, PrepareCatalogFromLegacy and Save.
    /// </summary>
    public bool IsCatalogCastIndexReady()
    {
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            return IsCatalogReady(connection) &&
                string.Equals(QuabenorCatalogDatabase.ReadState(connection, "cast_index_schema"),
                    "1", StringComparison.Ordinal);
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    /// <summary>
    /// Rebuilds the whole media_cast table from the full payloads and returns the number of (file,
    /// person) rows inserted. It returns 0 when the lock times out or the catalog is not ready, and
    /// it checkpoints only after a successful rebuild.
    /// </summary>
    public int PrepareCatalogCastIndex()
    {
        var indexed = 0;
        var ready = WithMetadataWriteLock(() =>
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            if (!IsCatalogReady(connection))
                return false; // The legacy-backed catalog is already the compatibility fallback.
            // Payloads are read before the transaction starts. The surrounding mutex keeps other
            // writers that use it from changing rows between this read and the rewrite.
            var rows = new List<(string Path, int[] People)>();
            using (var read = connection.CreateCommand())
            {
                read.CommandText = "SELECT file_path, payload FROM media_metadata;";
                using var reader = read.ExecuteReader();
                while (reader.Read())
                {
                    try
                    {
                        var metadata = JsonSerializer.Deserialize<TmdbMediaMetadata>(reader.GetString(1));
                        if (metadata is null)
                            continue;
                        // Distinct keeps first occurrences, so the array index becomes the billing
                        // order. Example: cast ids [10, 20, 10, 0] give [10, 20], stored with
                        // orders 0 and 1.
                        var people = (metadata.Cast ?? [])
                            .Where(member => member.TmdbId > 0)
                            .Select(member => member.TmdbId)
                            .Distinct()
                            .ToArray(); // Preserve TMDB billing order.
                        rows.Add((reader.GetString(0), people));
                    }
                    catch (JsonException)
                    {
                        // Corrupt legacy payloads remain isolated without blocking the migration.
                    }
                }
            }
            // Clearing and refilling happen in one transaction, so other connections see either
            // the old index or the complete new one. A failure before Commit leaves the
            // transaction uncommitted, and disposing it rolls back the delete as well.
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
            // prepared command serves every insert.
            var path = insert.Parameters.Add("$path", SqliteType.Text);
            var person = insert.Parameters.Add("$person", SqliteType.Integer);
            var order = insert.Parameters.Add("$order", SqliteType.Integer);
            foreach (var row in rows)
            {
                path.Value = row.Path;
                for (var index = 0; index < row.People.Length; index++)
                {
                    person.Value = row.People[index];
                    order.Value = index;
                    insert.ExecuteNonQuery();
                    indexed++;
                }
            }
            // The flag is written in the same transaction as the rows, so it is set only when the
            // whole index was rebuilt.
            QuabenorCatalogDatabase.WriteState(connection, transaction,
                "cast_index_schema", "1");
            transaction.Commit();
            return true;
        });
        if (ready)
            QuabenorCatalogDatabase.Checkpoint();
        return ready ? indexed : 0;
    }

    /// <summary>
    /// Maps each requested person id to the summaries of files whose cast includes that person.
    /// Only files still listed in library_files are included, sorted by sort title, display title,
    /// then path. All ids go into one command with one parameter each. Ids without a match still
    /// appear with an empty list; a not-ready catalog or a SQLite error gives an empty dictionary.
    /// </summary>
    public IReadOnlyDictionary<int, IReadOnlyList<TmdbMediaMetadata>>
        LoadSummariesForCastMembers(IEnumerable<int> personIds)
    {
        var ids = personIds.Where(id => id > 0).Distinct().ToArray();
        if (ids.Length == 0)
            return new Dictionary<int, IReadOnlyList<TmdbMediaMetadata>>();
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            if (!IsCatalogReady(connection))
                return new Dictionary<int, IReadOnlyList<TmdbMediaMetadata>>();
            using var command = connection.CreateCommand();
            var parameters = new List<string>(ids.Length);
            for (var index = 0; index < ids.Length; index++)
            {
                var name = $"$person{index}";
                parameters.Add(name);
                command.Parameters.AddWithValue(name, ids[index]);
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
            // Seeding the dictionary with every id makes TryGetValue below drop rows for any
            // person who was not requested.
            var result = ids.ToDictionary(id => id, _ => new List<TmdbMediaMetadata>());
            while (reader.Read())
            {
                try
                {
                    var entry = JsonSerializer.Deserialize<TmdbMediaMetadata>(
                        reader.IsDBNull(1) ? string.Empty : reader.GetString(1));
                    if (entry is not null && !string.IsNullOrWhiteSpace(entry.FilePath) &&
                        result.TryGetValue(reader.GetInt32(0), out var list))
                        list.Add(entry);
                }
                catch (JsonException)
                {
                    // Skip a corrupt compatibility row.
                }
            }
            // Copies the lists into a dictionary typed with read-only lists.
            return result.ToDictionary(pair => pair.Key,
                pair => (IReadOnlyList<TmdbMediaMetadata>)pair.Value);
        }
        catch (SqliteException)
        {
            return new Dictionary<int, IReadOnlyList<TmdbMediaMetadata>>();
        }
    }

    /// <summary>
    /// Imports the legacy JSON into the catalog under the write lock, unless the catalog is already
    /// ready. Returns true when the catalog was ready or has been rebuilt, and false when the lock
    /// could not be taken within 30 seconds. SQLite exceptions propagate to the caller.
    /// </summary>
    public bool PrepareCatalogFromLegacy(IProgress<string>? progress = null)
    {
        var ready = WithMetadataWriteLock(() =>
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            if (IsCatalogReady(connection) &&
                string.Equals(QuabenorCatalogDatabase.ReadState(connection, "summary_schema"),
                    "2", StringComparison.Ordinal))
                return true;
            progress?.Report("Migration du catalogue local…");
            // LoadLegacy turns a missing, unreadable or malformed file into an empty set. In those
            // cases the catalog is rebuilt empty but still stamped with the current legacy stamp,
            // so IsCatalogReady reports true afterwards.
            var entries = LoadLegacy();
            using var transaction = connection.BeginTransaction();
            using (var clear = connection.CreateCommand())
            {
                clear.Transaction = transaction;
                // Existing rows are wiped rather than merged, so the catalog mirrors the legacy
                // file exactly.
                clear.CommandText = "DELETE FROM media_metadata;";
                clear.ExecuteNonQuery();
            }
            UpsertCatalog(connection, transaction, entries.Values);
            // IsCatalogReady later compares against this stored stamp. If the legacy file changes
            // size or write time afterwards, the catalog reads as not ready again.
            QuabenorCatalogDatabase.WriteState(connection, transaction,
                "legacy_metadata_stamp", GetLegacyStamp());
            QuabenorCatalogDatabase.WriteState(connection, transaction,
                "summary_schema", "2");
            // UpsertCatalog has just rewritten the cast rows of every imported entry, so the cast
            // index flag can be set without running PrepareCatalogCastIndex.
            QuabenorCatalogDatabase.WriteState(connection, transaction,
                "cast_index_schema", "1");
            // Bumping the revision changes the token that GetMetadataFileStamp reports.
            QuabenorCatalogDatabase.IncrementRevision(connection, transaction);
            transaction.Commit();
            progress?.Report($"Catalogue prêt — {entries.Count} fiche(s).");
            return true;
        });
        if (ready)
            QuabenorCatalogDatabase.Checkpoint();
        return ready;
    }

    /// <summary>
    /// Reads the legacy JSON through a stream opened with FileShare.ReadWrite, so a process holding
    /// the file open for writing does not block the read; the stream uses a 1 MiB buffer and a
    /// sequential-scan hint. Entries with blank paths are dropped. Case-insensitive duplicates keep
    /// the last entry under the first spelling seen: "C:\a.mkv" followed by "c:\A.mkv" gives the
    /// key "C:\a.mkv" with the second entry's data.
    /// </summary>
    private IReadOnlyDictionary<string, TmdbMediaMetadata> LoadLegacy()
    {
        try
        {
            if (!File.Exists(_filePath))
                return new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);

            using var stream = new FileStream(_filePath,
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                1024 * 1024, FileOptions.SequentialScan);
            // A JSON literal null yields a new empty cache object rather than a null to
            // dereference.
            return (JsonSerializer.Deserialize<TmdbMetadataCache>(stream) ?? new())
                .Entries
                .Where(entry => !string.IsNullOrWhiteSpace(entry.FilePath))
                .GroupBy(entry => entry.FilePath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(p => p.Key, p => p.Last(), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException
            or JsonException or UnauthorizedAccessException)
        {
            return new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Replaces the entire catalog with the given entries and restamps it, so afterwards the
    /// catalog is ready for the current legacy file. Returns false only when the lock times out;
    /// SQLite and other exceptions propagate. Unlike PrepareCatalogFromLegacy, it does not
    /// checkpoint.
    /// </summary>
    public bool Save(IReadOnlyDictionary<string, TmdbMediaMetadata> entries)
    {
        return WithMetadataWriteLock(() =>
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
            QuabenorCatalogDatabase.WriteState(connection, transaction,
                "summary_schema", "2");
            QuabenorCatalogDatabase.WriteState(connection, transaction,
                "cast_index_schema", "1");
            QuabenorCatalogDatabase.IncrementRevision(connection, transaction);
            transaction.Commit();
            return true;
        });
    }

    /// <summary>
    /// Returns the given files to their state in snapshot. Each path's row is deleted, then
    /// reinserted only if the snapshot has an entry for it, so a path missing from the snapshot
    /// ends up with no metadata. Paths and snapshot entries are compared as full paths, ignoring
    /// case. With no usable path, it returns true without opening the database.
    /// </summary>
    public bool RestoreFiles(IEnumerable<string> files,
        IReadOnlyDictionary<string, TmdbMediaMetadata> snapshot)
    {
        var paths = files.Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (paths.Length == 0)
            return true;
        return WithMetadataWriteLock(() =>
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var transaction = connection.BeginTransaction();
            DeleteCatalogPaths(connection, transaction, paths);
            var restored = snapshot.Values.Where(entry =>
                !string.IsNullOrWhiteSpace(entry.FilePath) &&
                paths.Contains(Path.GetFullPath(entry.FilePath), StringComparer.OrdinalIgnoreCase)).ToArray();
            UpsertCatalog(connection, transaction, restored);
            // The revision is bumped unconditionally, since the delete alone may have removed
            // rows.
            QuabenorCatalogDatabase.IncrementRevision(connection, transaction);
            transaction.Commit();
            return true;
        });
    }

    /// <summary>
    /// Moves catalog rows and media ids from old to new paths in one transaction and reports,
    /// through moved, how many moves carried metadata. Optional guards: expectedIdentities pins the
    /// media id expected at each source, expectedMetadataCount pins how many sources still have
    /// rows, and displaced or restoreDisplaced archive or restore rows at destinations. A failed
    /// guard returns false with moved 0 and nothing written; a displaced plan that does not fit the
    /// moves throws IOException.
    /// </summary>
    public bool MovePaths(IEnumerable<TmdbMetadataPathMove> pathMoves,
        out int moved,
        IReadOnlyDictionary<string, string>? expectedIdentities = null,
        int? expectedMetadataCount = null,
        Action<TmdbMediaMetadata>? remapLocalAssets = null,
        Action? onCommitted = null,
        IReadOnlyList<RenameDisplacedMedia>? displaced = null,
        string? renameOperationId = null,
        IReadOnlyList<RenameDisplacedMedia>? restoreDisplaced = null,
        string? restoreOperationId = null)
    {
        // Moves are normalized before the lock is taken. Blank ends are dropped, both ends become
        // full paths, renames that differ only by case are dropped, and only the last move per
        // source is kept. Example: a.mkv to b.mkv followed by a.mkv to c.mkv leaves only a.mkv to
        // c.mkv.
        var moves = pathMoves
            .Where(move => !string.IsNullOrWhiteSpace(move.OldPath) &&
                !string.IsNullOrWhiteSpace(move.NewPath))
            .Select(move => move with
            {
                OldPath = Path.GetFullPath(move.OldPath),
                NewPath = Path.GetFullPath(move.NewPath)
            })
            .Where(move => !string.Equals(move.OldPath, move.NewPath,
                StringComparison.OrdinalIgnoreCase))
            .GroupBy(move => move.OldPath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .ToArray();
        moved = 0;
        if (moves.Length == 0)
            return true;
        // From here on, moves are applied in the order RenameDependencyOrder.Order returns, keyed
        // on their old and new paths.
        moves = RenameDependencyOrder.Order(moves, move => move.OldPath, move => move.NewPath);
        // Sources vacated within this same batch. A destination found in this set counts as free,
        // because its occupant is about to move away.
        var movingSources = moves.Select(move => move.OldPath).ToHashSet(
            StringComparer.OrdinalIgnoreCase);
        int committedMoves = 0;

        if (!WithMetadataWriteLock(() =>
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var transaction = connection.BeginTransaction();
            // Reads the media id bound to a path inside the current transaction, so it sees moves
            // already applied earlier in the loop.
            string? Identity(string path)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "SELECT media_id FROM media_entities WHERE file_path=$path";
                command.Parameters.AddWithValue("$path", path);
                return command.ExecuteScalar() as string;
            }
            // Every move must pass. Its source must still hold the expected id, and its
            // destination must be vacated in this batch, hold neither a media id nor a metadata
            // row, or be covered by a displaced item whose archived row still matches. A source
            // missing from expectedIdentities fails as well, which later lets the post-check index
            // that dictionary directly. The first failure returns false, and the uncommitted
            // transaction rolls back on dispose.
            if (expectedIdentities is not null)
            {
                foreach (var move in moves)
                {
                    if (expectedIdentities.TryGetValue(move.OldPath, out var expected) &&
                        string.Equals(Identity(move.OldPath), expected, StringComparison.Ordinal))
                    {
                        if (movingSources.Contains(move.NewPath) ||
                            (Identity(move.NewPath) is null &&
                             LoadOneCatalog(connection, transaction, move.NewPath) is null))
                            continue;
                        // A concurrent scanner/TMDB writer can claim an already occupied
                        // destination. Accept this stale queue entry only when its current
                        // occupant exactly matches the row preserved under its original path.
                        if (displaced is { Count: > 0 } && displaced.Any(item =>
                            string.Equals(item.OriginalPath, move.NewPath,
                                StringComparison.OrdinalIgnoreCase) &&
                            RenameCatalogueArchive.Matches(connection, transaction, item, physicalFolderMerge: false)))
                            continue;
                    }
                    // A direct/manual rename may win while the deferred background queue is
                    // running. In that case do not write a stale old->new mapping over it.
                    return false;
                }
            }
            // Example: an expected count of 3 while only two sources still have rows returns
            // false.
            if (expectedMetadataCount is { } expectedCount &&
                moves.Count(move => LoadOneCatalog(connection, transaction, move.OldPath) is not null) != expectedCount)
                return false; // A library/TMDB write changed state after the review.
            // Displaced items are accepted only for a guarded rename with an operation id. Each
            // item's original path must be some move's destination and must not be a source;
            // otherwise the IOException escapes the lock and the transaction rolls back.
            if (displaced is { Count: > 0 })
            {
                if (expectedIdentities is null || string.IsNullOrWhiteSpace(renameOperationId) ||
                    displaced.Any(item => movingSources.Contains(item.OriginalPath) ||
                        !moves.Any(move => string.Equals(move.NewPath, item.OriginalPath,
                            StringComparison.OrdinalIgnoreCase))))
                    throw new IOException("La conservation d’une ancienne fiche ne correspond pas au plan confirmé.");
                RenameCatalogueArchive.Archive(connection, transaction, displaced, renameOperationId!);
            }

            // Collects the operations returned by MoveReferences across all moves, so that
            // RefreshIndexes runs once at the end.
            var referenceOps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var move in moves)
            {
                // Despite its name, this holds the source's metadata row, read before MoveMediaId
                // changes anything.
                var fingerprint = LoadOneCatalog(connection, transaction, move.OldPath);
                QuabenorCatalogDatabase.MoveMediaId(connection, transaction, move.OldPath, move.NewPath);
                if (expectedIdentities is not null)
                {
                    foreach (var operation in RenameCatalogueArchive.MoveReferences(connection, transaction,
                        move.OldPath, move.NewPath,
                        expectedIdentities.GetValueOrDefault(move.OldPath), preserveSource: true))
                        referenceOps.Add(operation);
                }
                var expectedIdentity = expectedIdentities?.GetValueOrDefault(move.OldPath);
                // Records the old path as removed under the expected media id and deletes any
                // removal record at the new path. Merge reads catalogue_removed_files to drop late
                // writes aimed at a path whose media id now lives elsewhere.
                if (expectedIdentity is not null)
                {
                    using var cancel = connection.CreateCommand();
                    cancel.Transaction = transaction;
                    cancel.CommandText = """
                        DELETE FROM catalogue_removed_files WHERE file_path=$new;
                        INSERT INTO catalogue_removed_files(file_path,media_id,confirmed_ticks)
                        VALUES($old,$id,$now) ON CONFLICT(file_path) DO UPDATE SET
                            media_id=excluded.media_id,confirmed_ticks=excluded.confirmed_ticks;
                        """;
                    cancel.Parameters.AddWithValue("$new", move.NewPath);
                    cancel.Parameters.AddWithValue("$old", move.OldPath);
                    cancel.Parameters.AddWithValue("$id", expectedIdentity);
                    cancel.Parameters.AddWithValue("$now", DateTime.UtcNow.Ticks);
                    cancel.ExecuteNonQuery();
                }
                // A source without metadata still had its media id moved, but it does not count in
                // committedMoves.
                if (fingerprint is null)
                    continue;

                var destination = LoadOneCatalog(connection, transaction, move.NewPath);
                // The source row replaces the destination row when there is no destination row,
                // when only the source is a manual association, or when both share the manual flag
                // and the source matched at the same time or later. Example: both automatic,
                // source matched at 10:00 and destination at 09:00, the source wins; with the
                // destination at 11:00, the destination stays. In every case the source row is
                // deleted below.
                if (destination is null ||
                    (fingerprint.IsManualAssociation && !destination.IsManualAssociation) ||
                    (destination.IsManualAssociation == fingerprint.IsManualAssociation &&
                     fingerprint.MatchedUtc >= destination.MatchedUtc))
                {
                    // Works on a snapshot of the source row, so remapLocalAssets and the path
                    // changes affect only the copy being written.
                    var movedMetadata = fingerprint.CreateSynchronizationSnapshot();
                    remapLocalAssets?.Invoke(movedMetadata);
                    movedMetadata.FilePath = move.NewPath;
                    // The write time is taken from the file at its new path when that file exists;
                    // otherwise the source's recorded time is kept.
                    movedMetadata.FileLastWriteTimeUtc = File.Exists(move.NewPath)
                        ? File.GetLastWriteTimeUtc(move.NewPath) : fingerprint.FileLastWriteTimeUtc;
                    // A resume-auto-merge strategy moves its guarded title-scope identity
                    // together with the file. Absent an explicit merge, the destination
                    // keeps its own scope and manual editions remain distinct.
                    if (!string.IsNullOrWhiteSpace(move.AssociationScope))
                        movedMetadata.AssociationScope = move.AssociationScope;
                    UpsertCatalog(connection, transaction, [movedMetadata]);
                }

                DeleteCatalogPaths(connection, transaction, [move.OldPath]);
                committedMoves++;
            }
            // After all moves, each destination must hold its expected media id; a null
            // expectation is not checked. Every OldPath is a key at this point because the first
            // guard rejected moves without one.
            if (expectedIdentities is not null)
            {
                foreach (var move in moves)
                {
                    var expected = expectedIdentities[move.OldPath];
                    if (expected is not null && !string.Equals(
                        Identity(move.NewPath), expected, StringComparison.Ordinal))
                        return false;
                }
            }
            // Restoring displaced rows needs the operation id of their archive; without it the
            // call throws and the transaction rolls back.
            if (restoreDisplaced is { Count: > 0 })
            {
                if (string.IsNullOrWhiteSpace(restoreOperationId))
                    throw new IOException("Journal d’origine absent pour restaurer les anciennes fiches.");
                RenameCatalogueArchive.Restore(connection, transaction, restoreDisplaced, restoreOperationId);
            }
            RenameCatalogueArchive.RefreshIndexes(connection, transaction, referenceOps);
            // The revision is bumped when some metadata moved or when the call was guarded, since
            // guarded calls also moved media ids and references.
            if (committedMoves > 0 || expectedIdentities is { Count: > 0 })
                QuabenorCatalogDatabase.IncrementRevision(connection, transaction);
            transaction.Commit();
            // onCommitted runs after the commit while the mutex is still held.
            onCommitted?.Invoke();
            return true;
        }))
        {
            moved = 0;
            return false;
        }
        // The traces are written only after a successful commit.
        moved = committedMoves;
        if (displaced is { Count: > 0 })
            BackgroundSchedulerTrace.Event("RENAME_STALE_ENTRIES_PRESERVED",
                $"operation={renameOperationId} count={displaced.Count} merged=false physical_archive_moves=false");
        if (restoreDisplaced is { Count: > 0 })
            BackgroundSchedulerTrace.Event("RENAME_STALE_ENTRIES_RESTORED",
                $"operation={restoreOperationId} count={restoreDisplaced.Count}");
        return true;
    }

    /// <summary>
    /// Writes fresh metadata for files while keeping user edits and refusing stale responses.
    /// Entries are deduplicated by path, the last one winning. With expectedMediaId, every update
    /// must match the row and media id it was derived from, and one mismatch aborts the whole
    /// batch; without it, rejected updates are skipped one at a time. Returns false only on that
    /// abort or a lock timeout.
    /// </summary>
    public bool Merge(IEnumerable<TmdbMediaMetadata> entries,
        bool replaceLegacyAutoTitles = false, string? expectedMediaId = null)
    {
        var updates = entries
            .Where(entry => entry is not null && !string.IsNullOrWhiteSpace(entry.FilePath))
            .GroupBy(entry => entry.FilePath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .ToArray();
        if (updates.Length == 0)
            return true;

        return WithMetadataWriteLock(() =>
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var transaction = connection.BeginTransaction();
            var preserved = new List<TmdbMediaMetadata>(updates.Length);
            foreach (var update in updates)
            {
                using (var displaced = connection.CreateCommand())
                {
                    displaced.Transaction = transaction;
                    // A path that an unfinished rename archived (restored_ticks 0) accepts an
                    // unguarded update only if the file exists and its disk write time equals the
                    // update's FileLastWriteTimeUtc. A MinValue time always fails this test.
                    displaced.CommandText = "SELECT EXISTS(SELECT 1 FROM rename_displaced_media WHERE original_path=$path AND restored_ticks=0)";
                    displaced.Parameters.AddWithValue("$path", update.FilePath);
                    if (Convert.ToInt64(displaced.ExecuteScalar()) != 0 && expectedMediaId is null)
                    {
                        if (!File.Exists(update.FilePath) || update.FileLastWriteTimeUtc == DateTime.MinValue ||
                            File.GetLastWriteTimeUtc(update.FilePath) != update.FileLastWriteTimeUtc)
                        {
                            BackgroundSchedulerTrace.Event("RENAME_DISPLACED_STALE_RESPONSE_REJECTED",
                                "path=" + update.FilePath);
                            continue;
                        }
                    }
                }
                // A slow remote episode response may arrive after the user starts
                // another guarded refresh. Reject an identity mismatch rather than
                // writing season N's artwork onto season N+1 or a new episode slot.
                if (update.SeriesTmdbId is > 0 && update.SeasonNumber is >= 0 &&
                    update.EpisodeNumber is >= 0 &&
                    LocalEpisodeStructure.TryNumbers(update.FilePath, out var currentSeason,
                        out var currentEpisode) &&
                    (update.SeasonNumber != currentSeason ||
                     update.EpisodeNumber != currentEpisode))
                {
                    // Reached when the filename parses to a season and episode that differ from
                    // the slot in the update. Example: a file named for S02E03 receiving an update
                    // for S01E03 is skipped.
                    BackgroundSchedulerTrace.Event("EPISODE_STALE_RESPONSE_REJECTED",
                        $"path={update.FilePath} received=S{update.SeasonNumber:00}E{update.EpisodeNumber:00} " +
                        $"local=S{currentSeason:00}E{currentEpisode:00}");
                    continue;
                }
                // For a missing file, the update is dropped if the path is recorded as removed and
                // its media id is now bound to another path. This keeps a late response from
                // recreating a row at a moved file's old location.
                if (!File.Exists(update.FilePath))
                {
                    using var moved = connection.CreateCommand();
                    moved.Transaction = transaction;
                    moved.CommandText = """
                        SELECT EXISTS(SELECT 1 FROM catalogue_removed_files r
                        JOIN media_entities e ON e.media_id=r.media_id
                        WHERE r.file_path=$path AND e.file_path<>r.file_path)
                        """;
                    moved.Parameters.AddWithValue("$path", update.FilePath);
                    if (Convert.ToInt64(moved.ExecuteScalar()) != 0)
                        continue;
                }
                var current = LoadOneCatalog(connection, transaction, update.FilePath);
                // Guarded refresh: the media id, TMDB ids, media type, season, episode and manual
                // flag must all be unchanged, and the stored match may not be newer than the
                // update. Otherwise nothing from this call is kept.
                if (expectedMediaId is not null)
                {
                    using var identity = connection.CreateCommand();
                    identity.Transaction = transaction;
                    identity.CommandText = "SELECT media_id FROM media_entities WHERE file_path=$path";
                    identity.Parameters.AddWithValue("$path", update.FilePath);
                    if (!string.Equals(identity.ExecuteScalar() as string,
                            expectedMediaId, StringComparison.Ordinal) ||
                        current is null || current.TmdbId != update.TmdbId ||
                        current.SeriesTmdbId != update.SeriesTmdbId ||
                        current.MediaType != update.MediaType ||
                        current.SeasonNumber != update.SeasonNumber ||
                        current.EpisodeNumber != update.EpisodeNumber ||
                        current.IsManualAssociation != update.IsManualAssociation ||
                        current.MatchedUtc > update.MatchedUtc)
                        return false;
                }
                // A title-matching resume can decide that a newly discovered copy
                // belongs to an existing catalogue entry while their filenames
                // imply two different TMDB identities. Keep the newly loaded
                // manual/local state, but never let stale generated identity win.
                if (current is null ||
                    ((!current.IsManualAssociation || update.IsManualAssociation) &&
                    (update.IsManualAssociation || current.TmdbId <= 0 || update.TmdbId <= 0 ||
                     current.TmdbId == update.TmdbId ||
                     !string.Equals(current.MediaType, "movie", StringComparison.OrdinalIgnoreCase) ||
                     !string.Equals(update.MediaType, "movie", StringComparison.OrdinalIgnoreCase))) &&
                    (current.IsManualAssociation != update.IsManualAssociation ||
                     current.MatchedUtc <= update.MatchedUtc))
                    preserved.Add(PreserveUserEditedFields(current, update, replaceLegacyAutoTitles));
            }
            // Only updates that passed the acceptance test above get here. With no stored row, an
            // update is always accepted. An automatic update never replaces a manual row. Two
            // automatic movie matches with different positive ids keep the stored one. With equal
            // manual flags, the update must not be older. Examples: stored automatic movie 100
            // against an automatic update for movie 200 is skipped; a stored automatic row against
            // a manual update is replaced whatever the times.
            UpsertCatalog(connection, transaction, preserved);
            // The stamp and revision are written even when every update was skipped.
            QuabenorCatalogDatabase.WriteState(connection, transaction,
                "legacy_metadata_stamp", GetLegacyStamp());
            QuabenorCatalogDatabase.IncrementRevision(connection, transaction);
            transaction.Commit();
            return true;
        });
    }

    /// <summary>
    /// Applies episode titles, still paths and resolved-still markers to the given files that
    /// belong to this series and season. Returns true at once when there are no files or nothing to
    /// apply, and false only on a lock timeout. The revision changes only when some row changed.
    /// </summary>
    public bool UpdateEpisodeNames(int seriesId, int seasonNumber,
        IReadOnlyDictionary<int, string> names, IEnumerable<string> files,
        IReadOnlyDictionary<int, string>? stillPaths = null,
        IReadOnlySet<int>? resolvedStillEpisodes = null)
    {
        var paths = files.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (paths.Length == 0 ||
            (names.Count == 0 && (stillPaths is null || stillPaths.Count <= 0) &&
             (resolvedStillEpisodes is null || resolvedStillEpisodes.Count <= 0)))
            return true;
        return WithMetadataWriteLock(() =>
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var transaction = connection.BeginTransaction();
            var changed = new List<TmdbMediaMetadata>();
            foreach (var path in paths)
            {
                var entry = LoadOneCatalog(connection, transaction, path);
                if (entry is null || entry.SeriesTmdbId != seriesId ||
                    entry.SeasonNumber != seasonNumber || entry.EpisodeNumber is null or < 0)
                    continue;
                var updated = false;
                // Names are trimmed, and a blank name never clears an existing title.
                if (names.TryGetValue(entry.EpisodeNumber.Value, out var name) &&
                    !string.IsNullOrWhiteSpace(name) &&
                    entry.SecondaryText != name.Trim())
                {
                    entry.SecondaryText = name.Trim();
                    updated = true;
                }
                // A still path is used only when the file exists on disk and differs from the
                // stored path by more than case.
                if (stillPaths is not null &&
                    stillPaths.TryGetValue(entry.EpisodeNumber.Value, out var stillPath) &&
                    !string.IsNullOrWhiteSpace(stillPath) && File.Exists(stillPath) &&
                    !string.Equals(entry.EpisodeStillLocalPath, stillPath, StringComparison.OrdinalIgnoreCase))
                {
                    entry.EpisodeStillLocalPath = stillPath;
                    updated = true;
                }
                // This method only ever sets the resolved flag; it never clears it.
                if (resolvedStillEpisodes?.Contains(entry.EpisodeNumber.Value) == true &&
                    !entry.EpisodeStillResolved)
                {
                    entry.EpisodeStillResolved = true;
                    updated = true;
                }
                if (updated)
                    changed.Add(entry);
            }
            if (changed.Count > 0)
            {
                UpsertCatalog(connection, transaction, changed);
                QuabenorCatalogDatabase.IncrementRevision(connection, transaction);
            }
            transaction.Commit();
            return true;
        });
    }

    /// <summary>
    /// Decides which stored values survive an incoming update, applies them to the update and
    /// returns it. Values tied to the same TMDB association are carried over first. Then, if
    /// neither side is edited or manually associated, stored titles, texts and artwork win where
    /// present. Otherwise only the fields flagged in the stored UserEditedFields are copied back,
    /// and the flags are merged.
    /// </summary>
    private static TmdbMediaMetadata PreserveUserEditedFields(
        TmdbMediaMetadata? current, TmdbMediaMetadata update, bool replaceLegacyAutoTitles)
    {
        if (current is null)
            return update;

        // Same movie: when the refresh did not load the collection, the stored collection, release
        // date and loaded flag are kept, and a blank original title is filled from the stored row.
        if (HasSameTmdbAssociation(current, update) &&
            string.Equals(update.MediaType, "movie", StringComparison.OrdinalIgnoreCase))
        {
            // A lightweight refresh can legitimately miss the collection once.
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
        // Same episode of the same series: the stored still path fills a blank one, and the
        // resolved flag is OR'ed so this merge cannot lose it.
        if (HasSameTmdbAssociation(current, update) &&
            current.SeriesTmdbId is > 0 && current.SeriesTmdbId == update.SeriesTmdbId &&
            current.SeasonNumber == update.SeasonNumber &&
            current.EpisodeNumber == update.EpisodeNumber)
        {
            // A season/library scan may legitimately finish before the slower
            // episode still. When the filename still names the exact same
            // episode, keep the already verified asset instead of erasing it.
            if (string.IsNullOrWhiteSpace(update.EpisodeStillLocalPath))
                update.EpisodeStillLocalPath = current.EpisodeStillLocalPath;
            update.EpisodeStillResolved |= current.EpisodeStillResolved;
        }
        // The episode title is kept whenever the series, season and episode are unchanged, even if
        // TmdbId differs, as long as the update brings no title of its own.
        if (current.SeriesTmdbId is > 0 &&
            current.SeriesTmdbId == update.SeriesTmdbId &&
            current.SeasonNumber == update.SeasonNumber && current.EpisodeNumber == update.EpisodeNumber &&
            string.IsNullOrWhiteSpace(update.SecondaryText))
            update.SecondaryText = current.SecondaryText;

        var fields = current.UserEditedFields;
        // Fully automatic on both sides: no edit flags and no manual association.
        if (fields == TmdbMediaEditedFields.None && update.UserEditedFields == TmdbMediaEditedFields.None &&
            !current.IsManualAssociation && !update.IsManualAssociation)
        {
            // A different association brings all of its own values, so nothing below applies to
            // it.
            if (!HasSameTmdbAssociation(current, update))
                return update;
            // When replaceLegacyAutoTitles is set, the update's titles replace the stored
            // automatic ones.
            if (!replaceLegacyAutoTitles)
            {
                if (!string.IsNullOrWhiteSpace(current.DisplayTitle))
                    update.DisplayTitle = current.DisplayTitle;
                if (!string.IsNullOrWhiteSpace(current.SortTitle))
                    update.SortTitle = current.SortTitle;
            }
            // A stored overview is kept unless the stored row is a tv row whose series overview is
            // not loaded or is blank; in that case the update's overview is used.
            if (!(string.Equals(current.MediaType, "tv", StringComparison.OrdinalIgnoreCase) &&
                    (!current.SeriesOverviewLoaded || string.IsNullOrWhiteSpace(current.SeriesOverview))) &&
                !string.IsNullOrWhiteSpace(current.Overview))
                update.Overview = current.Overview;
            if (!string.IsNullOrWhiteSpace(current.ReleaseYear))
                update.ReleaseYear = current.ReleaseYear;
            if (!string.IsNullOrWhiteSpace(current.ContentRating))
                update.ContentRating = current.ContentRating;
            // A stored poster wins when it fits this TMDB item and it either has no managed file
            // name, equals the update's path, or the update's image cannot be read. Example:
            // stored "movie-603-a.jpg" against a readable "movie-603-b.jpg" in the update keeps
            // the update's poster.
            if (!string.IsNullOrWhiteSpace(current.PosterLocalPath) &&
                IsTmdbArtworkCompatible(current, current.PosterLocalPath) &&
                (!IsManagedArtwork(current.PosterLocalPath) ||
                 string.Equals(current.PosterLocalPath, update.PosterLocalPath,
                     StringComparison.OrdinalIgnoreCase) ||
                 !LibraryThumbnailStore.IsImageReadable(update.PosterLocalPath ?? string.Empty)))
                update.PosterLocalPath = current.PosterLocalPath;
            if (!string.IsNullOrWhiteSpace(current.BackdropLocalPath) &&
                IsTmdbArtworkCompatible(current, current.BackdropLocalPath) &&
                (!IsManagedArtwork(current.BackdropLocalPath) ||
                 string.Equals(current.BackdropLocalPath, update.BackdropLocalPath,
                     StringComparison.OrdinalIgnoreCase) ||
                 !LibraryThumbnailStore.IsImageReadable(update.BackdropLocalPath ?? string.Empty)))
                update.BackdropLocalPath = current.BackdropLocalPath;
            return update;
        }

        // From here on, someone edited a field or associated the item manually. With no stored
        // edit flags, the update is taken as it is, including any flags it carries.
        if (fields == TmdbMediaEditedFields.None)
            return update;
        if (fields.HasFlag(TmdbMediaEditedFields.DisplayTitle))
            update.DisplayTitle = current.DisplayTitle;
        if (fields.HasFlag(TmdbMediaEditedFields.SortTitle))
            update.SortTitle = current.SortTitle;
        if (fields.HasFlag(TmdbMediaEditedFields.Overview))
            update.Overview = current.Overview;
        // For tv rows, the visible overview is the series overview, so a protected series overview
        // also replaces Overview.
        if (fields.HasFlag(TmdbMediaEditedFields.SeriesOverview))
        {
            update.SeriesOverview = current.SeriesOverview;
            update.SeriesOverviewLoaded = current.SeriesOverviewLoaded;
            if (string.Equals(current.MediaType, "tv", StringComparison.OrdinalIgnoreCase))
                update.Overview = current.SeriesOverview;
        }
        if (fields.HasFlag(TmdbMediaEditedFields.ReleaseYear))
            update.ReleaseYear = current.ReleaseYear;
        if (fields.HasFlag(TmdbMediaEditedFields.ContentRating))
            update.ContentRating = current.ContentRating;
        if (fields.HasFlag(TmdbMediaEditedFields.Poster))
            update.PosterLocalPath = current.PosterLocalPath;
        if (fields.HasFlag(TmdbMediaEditedFields.Backdrop))
            update.BackdropLocalPath = current.BackdropLocalPath;
        // Flags accumulate, so a field stays protected across later merges.
        update.UserEditedFields |= fields;
        return update;
    }

    /// <summary>
    /// Compares media type (ignoring case), TMDB id and series id; season and episode are not part
    /// of it.
    /// </summary>
    private static bool HasSameTmdbAssociation(TmdbMediaMetadata current, TmdbMediaMetadata update)
        => string.Equals(current.MediaType, update.MediaType, StringComparison.OrdinalIgnoreCase) &&
           current.TmdbId == update.TmdbId && current.SeriesTmdbId == update.SeriesTmdbId;

    /// <summary>
    /// Reads the TMDB id encoded in a managed artwork name and checks it against the metadata;
    /// names it cannot parse count as compatible. Examples: "movie-603-x.jpg" fits only a movie
    /// with TmdbId 603. "backdrop-tv-42-x.jpg" loses its prefix and fits when SeriesTmdbId, or
    /// TmdbId if there is none, is 42. "movie-603.jpg" has only two parts and passes. Episode and
    /// unknown prefixes always pass.
    /// </summary>
    private static bool IsTmdbArtworkCompatible(TmdbMediaMetadata metadata, string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        if (name.StartsWith("backdrop-", StringComparison.OrdinalIgnoreCase))
            name = name["backdrop-".Length..];
        // Splitting into at most three parts keeps any dashes after the id inside the last part.
        var parts = name.Split('-', 3);
        if (parts.Length < 3 || !int.TryParse(parts[1], out var tmdbId))
            return true;
        return parts[0].ToLowerInvariant() switch
        {
            "movie" => string.Equals(metadata.MediaType, "movie", StringComparison.OrdinalIgnoreCase) && tmdbId == metadata.TmdbId,
            "tv" => tmdbId == (metadata.SeriesTmdbId ?? metadata.TmdbId),
            "episode" => true,
            _ => true
        };
    }

    /// <summary>
    /// Matches file names that start with an optional "backdrop-", then movie, tv or episode, a
    /// dash, digits and another dash, ignoring case. "TV-42-a.jpg" matches; "tv-42.jpg" does not.
    /// </summary>
    private static bool IsManagedArtwork(string path)
        => System.Text.RegularExpressions.Regex.IsMatch(
            Path.GetFileName(path), @"^(?:backdrop-)?(?:movie|tv|episode)-\d+-",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Deletes the catalog rows for the given files and returns how many were deleted, or 0 when
    /// the lock times out. Before each batch is deleted, its poster, backdrop and episode still
    /// paths are recorded in cache_removed_artwork with the current ticks.
    /// </summary>
    public int Remove(IEnumerable<string> files)
    {
        var paths = files
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (paths.Length == 0)
            return 0;
        var removed = 0;
        if (!WithMetadataWriteLock(() =>
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var transaction = connection.BeginTransaction();
            foreach (var batch in paths.Chunk(400))
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    var names = new List<string>(batch.Length);
                    for (var index = 0; index < batch.Length; index++)
                    {
                        var name = $"$r{index}";
                        names.Add(name);
                        command.Parameters.AddWithValue(name, Path.GetFullPath(batch[index]));
                    }
                    // The three selects share the same parameter names. UNION drops duplicate
                    // paths, and the outer WHERE drops null or empty ones. An image already
                    // recorded gets its removal time refreshed. json_valid keeps json_extract away
                    // from payloads that are not valid JSON.
                    command.CommandText = $"""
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
                    command.Parameters.AddWithValue("$removed_ticks", DateTime.UtcNow.Ticks);
                    command.ExecuteNonQuery();
                }
                // The delete follows the artwork insert within the same batch and transaction, so
                // the subqueries above still see the rows.
                using var delete = connection.CreateCommand();
                delete.Transaction = transaction;
                var parameters = new List<string>(batch.Length);
                for (var index = 0; index < batch.Length; index++)
                {
                    var name = $"$p{index}";
                    parameters.Add(name);
                    delete.Parameters.AddWithValue(name, Path.GetFullPath(batch[index]));
                }
                delete.CommandText = $"DELETE FROM media_metadata WHERE file_path IN ({string.Join(',', parameters)});";
                removed += delete.ExecuteNonQuery();
            }
            // The revision changes only when some row was actually deleted.
            if (removed > 0)
                QuabenorCatalogDatabase.IncrementRevision(connection, transaction);
            transaction.Commit();
            return true;
        }))
            return 0;
        return removed;
    }

    /// <summary>
    /// Deletes rows for the given paths in batches of 400, converting each path to full form. It
    /// touches neither media_cast nor the revision; callers bump the revision themselves.
    /// </summary>
    private static void DeleteCatalogPaths(SqliteConnection connection,
        SqliteTransaction transaction, IReadOnlyCollection<string> paths)
    {
        foreach (var batch in paths.Chunk(400))
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            var parameters = new List<string>(batch.Length);
            for (var index = 0; index < batch.Length; index++)
            {
                var name = $"$p{index}";
                parameters.Add(name);
                command.Parameters.AddWithValue(name, Path.GetFullPath(batch[index]));
            }
            command.CommandText = $"DELETE FROM media_metadata WHERE file_path IN ({string.Join(',', parameters)});";
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// With null paths, reads every row; otherwise reads in batches of 400 full paths. Keys are the
    /// FilePath stored in each payload, not the requested path.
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
        foreach (var batch in paths.Chunk(400))
        {
            using var command = connection.CreateCommand();
            var parameters = new List<string>(batch.Length);
            for (var index = 0; index < batch.Length; index++)
            {
                var name = $"$p{index}";
                parameters.Add(name);
                command.Parameters.AddWithValue(name, Path.GetFullPath(batch[index]));
            }
            command.CommandText = $"SELECT payload FROM media_metadata WHERE file_path IN ({string.Join(',', parameters)});";
            ReadMetadataRows(command, result);
        }
        return result;
    }

    /// <summary>
    /// Lists every catalog path in ascending order, or nothing when the catalog is not ready or
    /// SQLite fails.
    /// </summary>
    public IReadOnlyList<string> LoadCatalogPaths()
    {
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            if (!IsCatalogReady(connection))
                return [];
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT file_path FROM media_metadata ORDER BY file_path;";
            using var reader = command.ExecuteReader();
            var paths = new List<string>();
            while (reader.Read())
                paths.Add(reader.GetString(0));
            return paths;
        }
        catch (SqliteException)
        {
            return [];
        }
    }

    /// <summary>
    /// Deserializes column 0 of each row and stores it under its FilePath, overwriting any earlier
    /// entry with that key. Rows with blank paths are left out.
    /// </summary>
    private static void ReadMetadataRows(SqliteCommand command,
        IDictionary<string, TmdbMediaMetadata> destination)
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
            catch (JsonException)
            {
                // Skip a damaged row and keep the others.
            }
        }
    }

    /// <summary>
    /// Wipes all stored metadata: both JSON files, the catalog rows, the image directory and the
    /// thumbnail directory. Each step swallows its own failures, so a partial clear is possible,
    /// and the lock result is ignored.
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
                using var clear = connection.CreateCommand();
                clear.Transaction = transaction;
                clear.CommandText = "DELETE FROM media_metadata;";
                clear.ExecuteNonQuery();
                // GetLegacyStamp reports "none" for a missing legacy file. After a successful
                // delete, and provided summary_schema is already "2", the empty catalog therefore
                // stays ready and Load does not reimport anything. If the legacy file survived
                // TryDelete, the stamps differ and IsCatalogReady returns false.
                QuabenorCatalogDatabase.WriteState(connection, transaction,
                    "legacy_metadata_stamp", "none");
                QuabenorCatalogDatabase.IncrementRevision(connection, transaction);
                transaction.Commit();
                return true;
            });
        }
        catch (SqliteException)
        {
        }
        try
        {
            if (Directory.Exists(ImagesDirectory))
                Directory.Delete(ImagesDirectory, recursive: true);
            if (Directory.Exists(LibraryThumbnailStore.DirectoryPath))
                Directory.Delete(LibraryThumbnailStore.DirectoryPath, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Returns the cached seasons for a series and language, filtered to that series with
    /// non-negative numbers and ordered by season number. A missing file, an unknown key, or an I/O
    /// or JSON error all give an empty list.
    /// </summary>
    public IReadOnlyList<TmdbSeriesSeasonMetadata> LoadSeriesSeasons(
        int seriesId, string? language)
    {
        if (seriesId <= 0)
            return [];
        try
        {
            if (!File.Exists(_seriesSeasonsFilePath))
                return [];
            var cache = JsonSerializer.Deserialize<
                Dictionary<string, List<TmdbSeriesSeasonMetadata>>>(
                File.ReadAllText(_seriesSeasonsFilePath));
            return cache is not null && cache.TryGetValue(
                GetSeriesSeasonsKey(seriesId, language), out var seasons)
                ? seasons
                    .Where(season => season is not null &&
                        season.SeriesTmdbId == seriesId && season.SeasonNumber >= 0)
                    .OrderBy(season => season.SeasonNumber).ToArray()
                : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Returns the whole season file as parsed, or an empty dictionary when the file is missing.
    /// Unlike LoadSeriesSeasons, it lets I/O and JSON exceptions reach the caller.
    /// </summary>
    public IReadOnlyDictionary<string, List<TmdbSeriesSeasonMetadata>> LoadSeriesArtworkSnapshot()
    {
        if (!File.Exists(_seriesSeasonsFilePath))
            return new Dictionary<string, List<TmdbSeriesSeasonMetadata>>();
        return JsonSerializer.Deserialize<Dictionary<string, List<TmdbSeriesSeasonMetadata>>>(
            File.ReadAllText(_seriesSeasonsFilePath)) ?? new Dictionary<string, List<TmdbSeriesSeasonMetadata>>();
    }

    /// <summary>
    /// Saves under the write lock. A lock timeout or any failure reported by the core becomes an
    /// IOException carrying this method's message.
    /// </summary>
    public void SaveSeriesSeasons(
        int seriesId, string? language, IEnumerable<TmdbSeriesSeasonMetadata> seasons)
    {
        if (!WithMetadataWriteLock(() => SaveSeriesSeasonsCore(seriesId, language, seasons)))
            throw new IOException("Impossible d’enregistrer les affiches de saisons.");
    }

    /// <summary>
    /// Merges the incoming seasons into the stored list for the same series and language key, then
    /// replaces the file through a temporary copy. Non-positive ids and an incoming set that is
    /// empty after filtering write nothing, so this method cannot clear a stored list.
    /// </summary>
    private bool SaveSeriesSeasonsCore(
        int seriesId, string? language, IEnumerable<TmdbSeriesSeasonMetadata> seasons)
    {
            if (seriesId <= 0)
                return true;
            // Seasons of another series or with negative numbers are dropped. CreateSnapshot
            // produces copies, so the edits below do not change the caller's objects.
            var cleanSeasons = seasons
                .Where(season => season is not null && season.SeriesTmdbId == seriesId &&
                    season.SeasonNumber >= 0)
                .Select(season => season.CreateSnapshot())
                .OrderBy(season => season.SeasonNumber).ToList();
            if (cleanSeasons.Count == 0)
                return true;
            // A unique temporary name keeps concurrent or failed writes apart. File.Move with
            // overwrite then swaps the finished file in, so readers see either the old content or
            // the new.
            var temporaryPath = $"{_seriesSeasonsFilePath}.{Guid.NewGuid():N}.tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_seriesSeasonsFilePath)!);
                Dictionary<string, List<TmdbSeriesSeasonMetadata>> cache;
                try
                {
                    // A parse failure throws an IOException, which the outer catch below also
                    // handles: it deletes the temporary file and returns false, so the existing
                    // file stays untouched.
                    cache = File.Exists(_seriesSeasonsFilePath)
                        ? JsonSerializer.Deserialize<
                            Dictionary<string, List<TmdbSeriesSeasonMetadata>>>(
                                File.ReadAllText(_seriesSeasonsFilePath))
                            ?? new Dictionary<string, List<TmdbSeriesSeasonMetadata>>()
                        : new Dictionary<string, List<TmdbSeriesSeasonMetadata>>();
                }
                catch (JsonException)
                {
                    // Never replace an existing user/TMDB season state with a smaller,
                    // freshly fetched set after a JSON parsing error.
                    throw new IOException("Le cache des saisons est illisible ; original conservé.");
                }
                var key = GetSeriesSeasonsKey(seriesId, language);
                if (cache.TryGetValue(key, out var existing))
                {
                    // Duplicate season numbers in the stored list resolve to the last one.
                    var current = existing.Where(season => season is not null)
                        .GroupBy(season => season.SeasonNumber)
                        .ToDictionary(group => group.Key, group => group.Last());
                    foreach (var season in cleanSeasons)
                    {
                        if (!current.TryGetValue(season.SeasonNumber, out var existingSeason))
                            continue;
                        // A stored user edit of name, sort title and overview beats an unedited
                        // incoming season. The result is marked as edited and no longer generated.
                        if (!season.IsUserEdited && existingSeason.IsUserEdited)
                        {
                            season.Name = existingSeason.Name;
                            season.SortTitle = existingSeason.SortTitle;
                            season.Overview = existingSeason.Overview;
                            season.IsUserEdited = true;
                            season.HasGeneratedName = false;
                        }
                        // The stored manual poster wins when the incoming season has no manual
                        // poster or chose its own earlier. Example: a stored selection at 12:00
                        // against an incoming manual one at 11:00 keeps the stored poster.
                        if (existingSeason.HasManualPoster &&
                            (!season.HasManualPoster ||
                             existingSeason.PosterSelectionUtc > season.PosterSelectionUtc))
                        {
                            season.PosterLocalPath = existingSeason.PosterLocalPath;
                            season.PosterSource = SeasonPosterSource.UserSelection;
                            season.IsPosterUserEdited = true;
                            season.PosterSelectionUtc = existingSeason.PosterSelectionUtc;
                        }
                    }
                    // Stored seasons missing from the incoming set are appended after the sorted
                    // list, so the saved list may be out of order. LoadSeriesSeasons sorts on
                    // read.
                    cleanSeasons.AddRange(existing.Where(old => old is not null &&
                        !cleanSeasons.Any(current => current.SeasonNumber == old.SeasonNumber)));
                }
                cache[key] = cleanSeasons;
                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(cache,
                    new JsonSerializerOptions { WriteIndented = true }));
                File.Move(temporaryPath, _seriesSeasonsFilePath, overwrite: true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                TryDelete(temporaryPath);
                return false;
            }
    }

    /// <summary>
    /// Example: series 42 with " FR-fr " gives "42:fr-fr", and a null language gives "42:".
    /// </summary>
    private static string GetSeriesSeasonsKey(int seriesId, string? language)
        => $"{seriesId}:{language?.Trim().ToLowerInvariant() ?? string.Empty}";

    /// <summary>
    /// Best-effort delete that swallows every exception.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A tracked media id, its current path and its stored fingerprint, used to recognize the same
    /// physical file under another name.
    /// </summary>
    private sealed record EpisodeFileEvidence(
        string MediaId, string Path, MediaFileFingerprint Fingerprint);

    /// <summary>
    /// Detects episode files renamed on disk and carries their catalog identity, progress, playlist
    /// entries, library membership and metadata to the new path. Evidence and fingerprints are
    /// gathered first, without the lock. A pair moves only when the old path is confirmed missing
    /// and the physical id and hash match uniquely, and it is checked again inside the transaction.
    /// That same transaction rebinds season and episode numbers from filenames and stores fresh
    /// fingerprints.
    /// </summary>
    internal EpisodeFileReconciliation ReconcileEpisodeFiles(
        MediaLibraryData library, IReadOnlyCollection<string> files,
        CancellationToken token)
    {
        // Scanned paths are compared as full paths, ignoring case.
        var paths = files.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var pathSet = paths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var evidence = new List<EpisodeFileEvidence>();
        using (var connection = QuabenorCatalogDatabase.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            // Only fingerprints with both a physical id and a sample hash count as evidence.
            command.CommandText = """
                SELECT e.media_id,e.file_path,f.size,f.created_ticks,f.write_ticks,f.physical_id,f.sample_hash,f.version
                FROM media_entities e JOIN media_file_fingerprints f ON f.media_id=e.media_id
                WHERE f.physical_id<>'' AND f.sample_hash<>'';
                """;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var path = reader.GetString(1);
                // Membership is by folder prefix plus a trailing separator, or by an exact listed
                // file, so "D:\Shows2\x.mkv" is not inside the folder "D:\Shows".
                var inActiveLibrary = (library.Folders ?? []).Any(root =>
                    path.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) +
                        Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) ||
                    (library.Files ?? []).Contains(path, StringComparer.OrdinalIgnoreCase);
                if (!inActiveLibrary)
                    continue; // A deactivated/copied library must not become an implicit move source.
                evidence.Add(new EpisodeFileEvidence(reader.GetString(0), path, new(
                    reader.GetInt64(2), reader.GetInt64(3), reader.GetInt64(4),
                    reader.GetString(5), reader.GetString(6), reader.GetInt32(7))));
            }
        }
        // A source counts as absent only when it was not in this scan, parses as an episode, and
        // is confirmed missing. A physical id shared by two absent entries is dropped, because the
        // source would be ambiguous.
        var absent = evidence.Where(entry => !pathSet.Contains(entry.Path))
            .Where(entry => LocalEpisodeStructure.TryNumbers(entry.Path, out _, out _) &&
                ConfirmedMissingEpisodePath(entry.Path))
            .GroupBy(entry => entry.Fingerprint.PhysicalId)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single(),
                StringComparer.OrdinalIgnoreCase);
        var candidates = new List<(EpisodeFileEvidence Old, string New, MediaFileFingerprint NewFingerprint)>();
        var observed = new List<(string Path, MediaFileFingerprint Fingerprint)>();
        var fingerprints = new Dictionary<string, MediaFileFingerprint>(StringComparer.OrdinalIgnoreCase);
        var tracked = evidence.ToDictionary(entry => entry.Path, StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            token.ThrowIfCancellationRequested();
            if (!LocalEpisodeStructure.TryNumbers(path, out _, out _))
                continue;
            // The quick fingerprint decides whether the expensive strong one is needed. A tracked
            // file whose stored snapshot still matches is skipped; every other episode file is
            // hashed strongly.
            var quick = MediaFileFingerprint.Capture(path, ensureStrong: false, token);
            if (quick is null)
                continue;
            observed.Add((path, quick));
            if (tracked.GetValueOrDefault(path)?.Fingerprint.MatchesSnapshot(quick) != true)
            {
                var strong = MediaFileFingerprint.Capture(path, ensureStrong: true, token);
                if (strong is not null)
                    fingerprints[path] = strong;
            }
        }
        // Only physical ids seen on exactly one scanned file qualify, so each absent source maps
        // to at most one target.
        if (absent.Count > 0)
            foreach (var group in observed.GroupBy(entry => entry.Fingerprint.PhysicalId)
                .Where(group => group.Count() == 1))
            {
                if (absent.TryGetValue(group.Key, out var old))
                {
                    var target = group.Single();
                    // Retain both copies if the source reappears or the target belongs to another file.
                    if (evidence.Any(entry => entry.Fingerprint.PhysicalId == group.Key &&
                        !entry.Path.Equals(target.Path, StringComparison.OrdinalIgnoreCase) &&
                        File.Exists(entry.Path)))
                        continue;
                    // The strong fingerprint is reused from the scan loop or computed now. It must
                    // be a certain match with the stored one before the pair becomes a candidate.
                    var targetFingerprint = fingerprints.GetValueOrDefault(target.Path) ??
                        MediaFileFingerprint.Capture(target.Path, ensureStrong: true, token);
                    if (targetFingerprint is not null && old.Fingerprint.CertainMatch(targetFingerprint))
                        candidates.Add((old, target.Path, targetFingerprint));
                }
            }
        var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var moves = new List<TmdbMetadataPathMove>();
        // Everything below is one transaction under the write lock. Any exception, cancellation
        // included, leaves it uncommitted, and a lock timeout raises the IOException after the
        // block.
        if (!WithMetadataWriteLock(() =>
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var transaction = connection.BeginTransaction();
            foreach (var (old, newPath, newFingerprint) in candidates)
            {
                token.ThrowIfCancellationRequested();
                // Fingerprinting is intentionally expensive. Recheck against the
                // live file contents and identity so a copy/hardlink snapshot or
                // late rename cannot transfer the old catalogue identity.
                if (!ConfirmedMissingEpisodePath(old.Path))
                    continue;
                // The target must still match the fingerprint taken during the scan; a file
                // changed since then is skipped.
                var current = MediaFileFingerprint.Capture(newPath, ensureStrong: false, token);
                if (current is null || !newFingerprint.MatchesSnapshot(current))
                    continue;
                // The old path must still carry the same media id; otherwise another writer has
                // changed it since the evidence was read.
                using (var check = connection.CreateCommand())
                {
                    check.Transaction = transaction;
                    check.CommandText = "SELECT media_id FROM media_entities WHERE file_path=$old";
                    check.Parameters.AddWithValue("$old", old.Path);
                    if (!string.Equals(check.ExecuteScalar() as string, old.MediaId, StringComparison.Ordinal))
                        continue;
                }
                var oldMetadata = LoadOneCatalog(connection, transaction, old.Path);
                var destinationMetadata = LoadOneCatalog(connection, transaction, newPath);
                using (var check = connection.CreateCommand())
                {
                    check.Transaction = transaction;
                    // A conflict exists when another media id at the destination already has user
                    // state, progress, playlist entries or movie versions, or when the destination
                    // metadata is a manual association or carries user edits. Conflicting pairs
                    // are traced and skipped.
                    check.CommandText = """
                        SELECT EXISTS(SELECT 1 FROM media_entities e WHERE e.file_path=$new AND e.media_id<>$id AND (
                            EXISTS(SELECT 1 FROM media_user_state u WHERE u.media_id=e.media_id) OR
                            EXISTS(SELECT 1 FROM media_progress p WHERE p.media_id=e.media_id OR p.location=$new) OR
                            EXISTS(SELECT 1 FROM playlist_media p WHERE p.media_id=e.media_id OR p.location=$new) OR
                            EXISTS(SELECT 1 FROM movie_versions v WHERE v.version_id=e.media_id)));
                        """;
                    check.Parameters.AddWithValue("$new", newPath);
                    check.Parameters.AddWithValue("$id", old.MediaId);
                    var conflict = Convert.ToInt64(check.ExecuteScalar()) != 0 ||
                        destinationMetadata?.IsManualAssociation == true ||
                        destinationMetadata?.UserEditedFields is { } destinationEdits && destinationEdits != TmdbMediaEditedFields.None;
                    // A destination already associated with a different TMDB series
                    // is treated as a conflict as well.
                    if (!conflict && destinationMetadata?.SeriesTmdbId is > 0 &&
                        oldMetadata?.SeriesTmdbId is > 0 &&
                        destinationMetadata.SeriesTmdbId != oldMetadata.SeriesTmdbId)
                        conflict = true;
                    if (conflict)
                    {
                        BackgroundSchedulerTrace.Event("EPISODE_RENAME_DEFERRED",
                            $"media_id={old.MediaId} old={old.Path} new={newPath} reason=destination-conflict");
                        continue;
                    }
                }
                // If the destination is itself tracked, its stored fingerprint must certainly
                // match the new one; otherwise the pair is skipped.
                var destinationEvidence = evidence.FirstOrDefault(entry =>
                    entry.Path.Equals(newPath, StringComparison.OrdinalIgnoreCase));
                if (destinationEvidence is not null && !destinationEvidence.Fingerprint.CertainMatch(newFingerprint))
                    continue;
                // Removes fingerprint rows of any other media id at the new path before
                // MoveMediaId binds the old id there.
                const string deleteStaleTemp = """
                    DELETE FROM media_file_fingerprints WHERE media_id<>$id AND media_id IN
                        (SELECT media_id FROM media_entities WHERE file_path=$new);
                    """;
                // Repoints progress and playlist rows. Merges library_files and recent-baseline
                // rows, dropping the old row when the new path is already in that library. Marks
                // the affected library indexes stale by emptying files_json. Records the old path
                // as removed under the moved id.
                const string remap = """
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
                    """;
                // Steps run in this order: stale fingerprints are deleted, the media id moves, the
                // references follow, metadata moves, and the new fingerprint is stored for the
                // moved id.
                ExecuteEpisodeSql(connection, transaction, deleteStaleTemp,
                    old.MediaId, old.Path, newPath, newFingerprint.PhysicalId);
                QuabenorCatalogDatabase.MoveMediaId(connection, transaction, old.Path, newPath);
                ExecuteEpisodeSql(connection, transaction, remap,
                    old.MediaId, old.Path, newPath, newFingerprint.PhysicalId);
                if (oldMetadata is not null)
                {
                    var moved = oldMetadata.CreateSynchronizationSnapshot();
                    moved.FilePath = newPath;
                    UpsertCatalog(connection, transaction, [moved]);
                }
                DeleteCatalogPaths(connection, transaction, [old.Path]);
                MediaFileFingerprint.Store(connection, transaction, old.MediaId, newFingerprint);
                moves.Add(new(old.Path, newPath, null));
                changed.Add(newPath);
                BackgroundSchedulerTrace.Event("EPISODE_RENAME_RECONCILED",
                    $"media_id={old.MediaId} old={old.Path} new={newPath} evidence=physical-id-and-sampled-hash old_metadata_removed=true");
            }
            // Any scanned episode whose filename now names another season or episode has its
            // metadata rebound, and Rebind's result is written as it is.
            foreach (var path in paths)
            {
                token.ThrowIfCancellationRequested();
                if (!LocalEpisodeStructure.TryNumbers(path, out var season, out var episode))
                    continue;
                var metadata = LoadOneCatalog(connection, transaction, path);
                if (metadata is null || (metadata.SeasonNumber == season && metadata.EpisodeNumber == episode))
                    continue;
                var updated = LocalEpisodeStructure.Rebind(metadata, season, episode);
                UpsertCatalog(connection, transaction, [updated]);
                changed.Add(path);
                BackgroundSchedulerTrace.Event("EPISODE_IDENTITY_CHANGED",
                    $"path={path} old=S{metadata.SeasonNumber:00}E{metadata.EpisodeNumber:00} " +
                    $"new=S{season:00}E{episode:00} old_tmdb={metadata.TmdbId} series={updated.SeriesTmdbId} " +
                    "episode_cache_invalidated=true");
            }
            // Fingerprints computed during the scan are stored only if the file still matches
            // them. EnsureMediaId creates an id for files that were not tracked yet.
            foreach (var (path, fingerprint) in fingerprints)
            {
                token.ThrowIfCancellationRequested();
                var current = MediaFileFingerprint.Capture(path, false, token);
                if (current is null || !fingerprint.MatchesSnapshot(current))
                    continue; // The file changed after hashing; keep the fresh stat/store result.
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
            $"files={paths.Length} tracked={evidence.Count} absent_with_evidence={absent.Count} " +
            $"candidates={candidates.Count} moved={moves.Count} changed={changed.Count}");
        return new([.. changed], moves);
    }

    /// <summary>
    /// True only when the parent folder exists and the file itself raises FileNotFoundException. A
    /// present file, a missing folder (DirectoryNotFoundException is an IOException) or an access
    /// error all return false, so such paths are never treated as moved sources.
    /// </summary>
    private static bool ConfirmedMissingEpisodePath(string path)
    {
        if (!Directory.Exists(Path.GetDirectoryName(path))) return false;
        try { File.GetAttributes(path); return false; }
        catch (FileNotFoundException) { return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Writes an exact season-detail response onto the matching episode rows, and returns false
    /// only on a lock timeout. A row is touched when it belongs to this series and season with an
    /// episode number, and its filename either does not parse or names the same slot. The revision
    /// is bumped when any row changed.
    /// </summary>
    internal bool UpdateExactEpisodeDetails(
        int seriesId, int seasonNumber,
        IReadOnlyDictionary<int, TmdbSeriesEpisodeMetadata> details,
        IEnumerable<string> files, IReadOnlySet<int> resolvedStills)
        => WithMetadataWriteLock(() =>
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var transaction = connection.BeginTransaction();
            var changed = new List<TmdbMediaMetadata>();
            foreach (var path in files.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var metadata = LoadOneCatalog(connection, transaction, path);
                if (metadata is null || metadata.SeriesTmdbId != seriesId ||
                    metadata.SeasonNumber != seasonNumber || metadata.EpisodeNumber is null or < 0)
                    continue;
                // The filename is authoritative once modern TMDB episode association
                // has run. A stale estimated/parsed identity must never be allowed
                // to steer an exact season-detail response or local reconciliation.
                if (LocalEpisodeStructure.TryNumbers(path, out var pathSeason, out var pathEpisode) &&
                    (pathSeason != seasonNumber || pathEpisode != metadata.EpisodeNumber))
                    continue;
                // Episode numbers missing from details are taken as verified-absent: the title,
                // overview, runtime and air date are cleared rather than kept.
                var found = details.TryGetValue(metadata.EpisodeNumber.Value, out var detail);
                // SourceData is copied before the keys are set, so the dictionary read from the
                // row is not modified in place.
                metadata.SourceData = new Dictionary<string, SourceDataEvidence>(
                    metadata.SourceData ?? new(StringComparer.Ordinal))
                {
                    ["Episode"] = SourceData.Verified(found),
                    ["EpisodeTitle"] = SourceData.Verified(found && SourceData.HasDescriptiveEpisodeTitle(
                        detail!.Name, metadata.EpisodeNumber))
                };
                metadata.EpisodeAssociationVersion = 1;
                // Reclassify rows created by the old Quabenor association as well as
                // unclassified local episodes; this must not wait for a later cast
                // invalidation before stale movie/series rows disappear.
                metadata.MediaType = "episode";
                // Without a detail, or with a non-positive episode id, TmdbId falls back to the
                // series id.
                metadata.TmdbId = found && detail!.TmdbId > 0 ? detail.TmdbId : seriesId;
                metadata.SecondaryText = found ? detail!.Name : "";
                // A user-edited overview survives this rewrite.
                if (!metadata.UserEditedFields.HasFlag(TmdbMediaEditedFields.Overview))
                    metadata.Overview = found ? detail!.Overview : "";
                metadata.RuntimeMinutes = found ? detail!.RuntimeMinutes : null;
                metadata.EpisodeAirDate = found ? detail!.AirDate : "";
                metadata.SourceData["Synopsis"] = SourceData.Verified(found && !string.IsNullOrWhiteSpace(detail!.Overview));
                // Preserve a resolver marker across a metadata save/restart, but do
                // not present a still cached by an older slot interpretation.
                // A definitively absent season/episode pair still must be
                // recorded; otherwise a future identical empty response repeats.
                if (!found ||
                    resolvedStills.Contains(metadata.EpisodeNumber.Value))
                {
                    metadata.EpisodeStillLocalPath = found ? detail!.StillLocalPath : null;
                    metadata.EpisodeStillResolved = true;
                    metadata.SourceData["EpisodeStill"] = SourceData.Verified(found &&
                        !string.IsNullOrWhiteSpace(detail!.StillLocalPath));
                }
                else
                {
                    // Example: episode 5, present in details but missing from resolvedStills, ends
                    // with no still, unresolved, and EpisodeStill marked unavailable. Episode 4,
                    // absent from details, took the branch above with a null still marked
                    // resolved.
                    metadata.EpisodeStillLocalPath = null;
                    metadata.EpisodeStillResolved = false;
                    metadata.SourceData["EpisodeStill"] = SourceData.Unavailable();
                }
                changed.Add(metadata);
                BackgroundSchedulerTrace.Event("EPISODE_ASSOCIATION_VERIFIED",
                    $"path={path} series={seriesId} season={seasonNumber} episode={metadata.EpisodeNumber} tmdb={metadata.TmdbId} available={found} still={metadata.EpisodeStillLocalPath} still_resolved={metadata.EpisodeStillResolved}");
            }
            UpsertCatalog(connection, transaction, changed);
            if (changed.Count > 0)
                QuabenorCatalogDatabase.IncrementRevision(connection, transaction);
            transaction.Commit();
            return true;
        });

    /// <summary>
    /// Reads one row's full payload by full path, optionally inside a transaction. A missing row
    /// yields a null scalar and a NULL payload yields an empty string; both return null, as does
    /// invalid JSON.
    /// </summary>
    internal static TmdbMediaMetadata? LoadOneCatalog(
        SqliteConnection connection, SqliteTransaction? transaction, string path)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT payload FROM media_metadata WHERE file_path = $path;";
        command.Parameters.AddWithValue("$path", Path.GetFullPath(path));
        var json = command.ExecuteScalar()?.ToString();
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            return JsonSerializer.Deserialize<TmdbMediaMetadata>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Runs one SQL text, which may hold several statements, with the shared episode-move
    /// parameters. All five parameters are bound whether or not the SQL uses them.
    /// </summary>
    private static void ExecuteEpisodeSql(
        SqliteConnection connection, SqliteTransaction transaction,
        string sql, string id, string oldPath, string newPath, string physical)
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
    /// Inserts or updates each entry and replaces its cast rows. One prepared command per table is
    /// reused with changing values. Entries with blank paths are skipped, paths are stored in full
    /// form, and a media id is ensured for each path before its row is written.
    /// </summary>
    private static void UpsertCatalog(SqliteConnection connection,
        SqliteTransaction transaction,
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
        var type = command.Parameters.Add("$media_type", SqliteType.Text);
        var id = command.Parameters.Add("$tmdb_id", SqliteType.Integer);
        var series = command.Parameters.Add("$series_tmdb_id", SqliteType.Integer);
        var season = command.Parameters.Add("$season_number", SqliteType.Integer);
        var episode = command.Parameters.Add("$episode_number", SqliteType.Integer);
        var poster = command.Parameters.Add("$poster_path", SqliteType.Text);
        var backdrop = command.Parameters.Add("$backdrop_path", SqliteType.Text);
        var written = command.Parameters.Add("$file_write_ticks", SqliteType.Integer);
        var matched = command.Parameters.Add("$matched_ticks", SqliteType.Integer);
                // summary_payload holds CreateSummary's compact JSON, the column the summary
                // readers prefer; payload holds the full entry.
                var summary = command.Parameters.Add("$summary_payload", SqliteType.Text);
                var payload = command.Parameters.Add("$payload", SqliteType.Text);
        using var deleteCast = connection.CreateCommand();
        deleteCast.Transaction = transaction;
        deleteCast.CommandText = "DELETE FROM media_cast WHERE file_path = $path;";
        var deletePath = deleteCast.Parameters.Add("$path", SqliteType.Text);
        using var insertCast = connection.CreateCommand();
        insertCast.Transaction = transaction;
        insertCast.CommandText = """
            INSERT INTO media_cast(file_path, person_id, billing_order)
            VALUES($path, $person, $order);
            """;
        var castPath = insertCast.Parameters.Add("$path", SqliteType.Text);
        var person = insertCast.Parameters.Add("$person", SqliteType.Integer);
        var order = insertCast.Parameters.Add("$order", SqliteType.Integer);

        foreach (var entry in entries.Where(entry =>
            entry is not null && !string.IsNullOrWhiteSpace(entry.FilePath)))
        {
            var fullPath = Path.GetFullPath(entry.FilePath);
            QuabenorCatalogDatabase.EnsureMediaId(connection, transaction, fullPath);
            path.Value = fullPath;
            title.Value = entry.DisplayTitle ?? string.Empty;
            // A blank sort title falls back to the display title, so sorting by sort_title still
            // places the row by its visible name.
            sort.Value = string.IsNullOrWhiteSpace(entry.SortTitle)
                ? entry.DisplayTitle ?? string.Empty : entry.SortTitle;
            year.Value = entry.ReleaseYear ?? string.Empty;
            type.Value = entry.MediaType ?? string.Empty;
            id.Value = entry.TmdbId;
            // Null values become DBNull, so the columns store SQL NULL.
            series.Value = (object?)entry.SeriesTmdbId ?? DBNull.Value;
            season.Value = (object?)entry.SeasonNumber ?? DBNull.Value;
            episode.Value = (object?)entry.EpisodeNumber ?? DBNull.Value;
            poster.Value = entry.PosterLocalPath ?? (object)DBNull.Value;
            backdrop.Value = entry.BackdropLocalPath ?? (object)DBNull.Value;
            written.Value = entry.FileLastWriteTimeUtc.Ticks;
            matched.Value = entry.MatchedUtc.Ticks;
            summary.Value = JsonSerializer.Serialize(CreateSummary(entry));
            payload.Value = JsonSerializer.Serialize(entry);
            command.ExecuteNonQuery();
            // This path's cast rows are deleted and rewritten every time, so removed members do
            // not linger. Duplicates keep their first listing: ids [7, 3, 7] give the rows (7, 0)
            // and (3, 1).
            deletePath.Value = fullPath;
            deleteCast.ExecuteNonQuery();
            castPath.Value = fullPath;
            var people = (entry.Cast ?? new List<TmdbCastMemberMetadata>())
                .Where(member => member.TmdbId > 0).GroupBy(member => member.TmdbId)
                .Select(group => group.First()).ToArray();
            for (var index = 0; index < people.Length; index++)
            {
                person.Value = people[index].TmdbId;
                order.Value = index;
                insertCast.ExecuteNonQuery();
            }
        }
    }

    /// <summary>Small list/search projection of a metadata entry.</summary>
    private static TmdbMediaMetadata CreateSummary(TmdbMediaMetadata entry)
        => new()
        {
            FilePath = entry.FilePath,
            FileLastWriteTimeUtc = entry.FileLastWriteTimeUtc,
            MetadataSchemaVersion = entry.MetadataSchemaVersion,
            SourceData = new Dictionary<string, SourceDataEvidence>(
                entry.SourceData ?? new(StringComparer.Ordinal), StringComparer.Ordinal),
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
            OriginalTitle = entry.OriginalTitle, SortTitle = entry.SortTitle,
            MatchedQuery = entry.MatchedQuery,
            AssociationScope = entry.AssociationScope,
            IsManualAssociation = entry.IsManualAssociation,
            UserEditedFields = entry.UserEditedFields, SecondaryText = entry.SecondaryText,
            ReleaseYear = entry.ReleaseYear, ContentRating = entry.ContentRating,
            CertificationRatingsByCountry = new Dictionary<string, string>(
                entry.CertificationRatingsByCountry, StringComparer.OrdinalIgnoreCase),
            Genres = entry.Genres, Directors = entry.Directors, Writers = entry.Writers,
            Producers = entry.Producers, Countries = entry.Countries, Studios = entry.Studios,
            CollectionId = entry.CollectionId,
            CollectionName = entry.CollectionName,
            MovieCollectionLoaded = entry.MovieCollectionLoaded,
            MovieReleaseDate = entry.MovieReleaseDate,
            TmdbRating = entry.TmdbRating, Overview = entry.Overview,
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
            // Compact cast entries for search and filter indexes.
            Cast = (entry.Cast ?? new List<TmdbCastMemberMetadata>())
                .Where(member => member is not null && member.TmdbId > 0 &&
                    !string.IsNullOrWhiteSpace(member.Name))
                .Select(member => new TmdbCastMemberMetadata
                {
                    TmdbId = member.TmdbId,
                    Name = member.Name,
                    Character = member.Character
                }).ToList()
        };

    /// <summary>
    /// The catalog is ready when the stored legacy stamp equals the current one and summary_schema
    /// is "2". Example: a legacy file of 2048 bytes written at tick T gives "2048:T". If that file
    /// later grows to 4096 bytes, the stamps differ, and Load falls back to the legacy JSON while
    /// the other readers return empty results.
    /// </summary>
    private bool IsCatalogReady(SqliteConnection connection)
        => string.Equals(QuabenorCatalogDatabase.ReadState(connection, "legacy_metadata_stamp"),
               GetLegacyStamp(), StringComparison.Ordinal) &&
           string.Equals(QuabenorCatalogDatabase.ReadState(connection, "summary_schema"),
               "2", StringComparison.Ordinal);

    /// <summary>
    /// Gives "length:ticks" for the legacy file, "none" when it does not exist, and "unavailable"
    /// when its details cannot be read.
    /// </summary>
    private string GetLegacyStamp()
    {
        try
        {
            return File.Exists(_filePath)
                ? $"{new FileInfo(_filePath).Length}:{File.GetLastWriteTimeUtc(_filePath).Ticks}"
                : "none";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "unavailable";
        }
    }

    /// <summary>
    /// Runs action while holding the named mutex, waiting up to 30 seconds; on timeout it returns
    /// false without running it. An abandoned mutex, left by a holder that exited without releasing
    /// it, counts as acquired. The mutex is released only when it was acquired, also when action
    /// throws, and the exception then propagates.
    /// </summary>
    private static bool WithMetadataWriteLock(Func<bool> action)
    {
        using var mutex = new Mutex(false, MetadataMutexName);
        var acquired = false;
        try
        {
            try
            {
                acquired = mutex.WaitOne(TimeSpan.FromSeconds(30));
            }
            catch (AbandonedMutexException)
            {
                acquired = true;
            }
            return acquired && action();
        }
        finally
        {
            if (acquired)
                mutex.ReleaseMutex();
        }
    }
}
