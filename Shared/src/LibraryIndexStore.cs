/*
 * Stores per-library scan results in the SQLite catalog opened through QuabenorCatalogDatabase: a
 * list of file paths guarded by a source signature and an update timestamp, plus an ordered
 * "recent baseline" of entries with optional file fingerprints. Each query finds its rows by
 * GetLibraryKey, so a change to a library's name, type, folders or files, including their order,
 * points to a different set of rows. Reads and writes swallow SQLite, IO and access errors and
 * return 0, false or an empty array instead. Cancellation in SaveRecentBaseline is not caught and
 * leaves the earlier baseline in place. Loading a catalog still held as JSON moves it into the
 * library_files table.
 */
using System.Data;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FusePlayer.Models;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

public sealed class LibraryIndexStore
{
    private readonly string _filePath;
    private readonly object _gate = new();

    /// <summary>
    /// Directory.CreateDirectory throws if MetadataRoot can't be created, so in that case
    /// constructing the store fails.
    /// </summary>
    public LibraryIndexStore()
    {
        string folder = StorageRootService.MetadataRoot;
        Directory.CreateDirectory(folder);
        _filePath = Path.Combine(folder, "library-index.json");
    }

    /// <summary>
    /// Returns 0 when the library has no index row (ExecuteScalar yields null, so TryParse fails)
    /// or when the database can't be read.
    /// </summary>
    public long ReadUpdatedTicks(MediaLibraryData library)
    {
        try
        {
            using SqliteConnection connection = QuabenorCatalogDatabase.OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT updated_ticks FROM library_indexes
                WHERE library_key = $key;
                """;
            command.Parameters.AddWithValue("$key", GetLibraryKey(library));
            return long.TryParse(command.ExecuteScalar()?.ToString(), out long ticks) ? ticks : 0;
        }
        catch (Exception ex) when (
            ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// The return value reports whether any baseline rows exist, not whether any usable entries
    /// came back.
    /// </summary>
    public bool TryLoadRecentBaseline(
        MediaLibraryData library,
        out LibraryRecentBaselineEntry[] files)
    {
        files = [];
        try
        {
            using SqliteConnection connection = QuabenorCatalogDatabase.OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT b.file_path,b.file_length,b.creation_ticks,b.added_ticks,b.media_id,
                    f.size,f.created_ticks,f.write_ticks,f.physical_id,f.sample_hash,f.version
                FROM library_recent_baseline b LEFT JOIN media_file_fingerprints f ON f.media_id=b.media_id
                WHERE b.library_key = $key ORDER BY b.ordinal;
                """;
            command.Parameters.AddWithValue("$key", GetLibraryKey(library));
            using SqliteDataReader reader = command.ExecuteReader();
            var loaded = new List<LibraryRecentBaselineEntry>();
            // found is set even for rows skipped below. The placeholder row that
            // SaveRecentBaseline writes for an empty list has an empty path, so loading it gives
            // true with an empty array: a baseline was saved, but it holds no files.
            bool found = false;
            while (reader.Read())
            {
                found = true;
                var filePath = reader.GetString(0);
                if (string.IsNullOrWhiteSpace(filePath)) continue;
                // Fingerprint columns come from the LEFT JOIN, so a NULL size means no fingerprint
                // row exists for this media id and the entry's fingerprint is null.
                loaded.Add(new(
                    filePath,
                    reader.GetInt64(1),
                    reader.GetInt64(2),
                    reader.GetInt64(3),
                    reader.GetString(4),
                    reader.IsDBNull(5) ? null : new(
                        reader.GetInt64(5),
                        reader.GetInt64(6),
                        reader.GetInt64(7),
                        reader.GetString(8),
                        reader.GetString(9),
                        reader.GetInt32(10))));
            }
            // Rows arrive in ordinal order and DistinctBy keeps the first occurrence, so for paths
            // that differ only in case the earliest saved entry wins.
            files = loaded
                .DistinctBy(entry => entry.FilePath, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            return found;
        }
        catch (Exception ex) when (
            ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            files = [];
            return false;
        }
    }

    /// <summary>
    /// Fingerprints are computed before the connection opens, so the slow file reads run outside
    /// the transaction. The delete and the inserts then replace the baseline as one unit.
    /// </summary>
    public void SaveRecentBaseline(
        MediaLibraryData library,
        IReadOnlyCollection<LibraryRecentBaselineEntry> files,
        CancellationToken cancellation = default,
        bool refreshFingerprints = true,
        bool refreshKnownFingerprints = true)
    {
        try
        {
            var fingerprints = new Dictionary<string, MediaFileFingerprint>(StringComparer.OrdinalIgnoreCase);
            if (refreshFingerprints)
            {
                var existing = MediaFileFingerprint.Load();
                foreach (LibraryRecentBaselineEntry entry in files)
                {
                    cancellation.ThrowIfCancellationRequested();
                    BackgroundTaskScheduler.Shared.YieldToPlayback(cancellation);
                    var previous = existing.GetValueOrDefault(entry.MediaId);
                    // When refreshKnownFingerprints is false, an entry is trusted without opening
                    // the file if its stored fingerprint has a sample hash, the size and creation
                    // ticks agree, and the entry's own snapshot matches.
                    if (!refreshKnownFingerprints
                        && previous is not null
                        && !string.IsNullOrEmpty(previous.SampleHash)
                        && entry.FileLength == previous.Size
                        && entry.CreationUtcTicks == previous.CreatedTicks
                        && entry.Fingerprint is not null
                        && previous.MatchesSnapshot(entry.Fingerprint))
                        continue;
                    // Missing files get no fresh fingerprint, but they are still written to the
                    // baseline below.
                    if (!File.Exists(entry.FilePath)) continue;
                    var current = MediaFileFingerprint.Capture(
                        entry.FilePath, false, cancellation);
                    if (current is null) continue;
                    // A cheap capture (false) comes first. Only if size, write ticks or physical
                    // id differ from the stored fingerprint, or it has no sample hash, does a
                    // second capture with true run and get queued for storage.
                    if (previous is null || previous.Size != current.Size
                        || previous.WriteTicks != current.WriteTicks
                        || previous.PhysicalId != current.PhysicalId
                        || previous.SampleHash.Length <= 0)
                    {
                        var sampled = MediaFileFingerprint.Capture(
                            entry.FilePath, true, cancellation);
                        // Keyed by the path exactly as given, which is the same key the lookup
                        // after each insert uses.
                        if (sampled is not null) fingerprints[entry.FilePath] = sampled;
                    }
                }
            }
            using SqliteConnection connection = QuabenorCatalogDatabase.OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();
            string key = GetLibraryKey(library);
            // Deleting the old rows first means the new ordinals 0..n-1 fully replace the previous
            // list rather than mixing with it.
            using (SqliteCommand clearCommand = connection.CreateCommand())
            {
                clearCommand.Transaction = transaction;
                clearCommand.CommandText =
                    "DELETE FROM library_recent_baseline WHERE library_key = $key;";
                clearCommand.Parameters.AddWithValue("$key", key);
                clearCommand.ExecuteNonQuery();
            }
            using SqliteCommand insertCommand = connection.CreateCommand();
            insertCommand.Transaction = transaction;
            insertCommand.CommandText =
                """
                INSERT INTO library_recent_baseline(
                    library_key, ordinal, file_path, media_id, file_length,
                    creation_ticks, added_ticks)
                VALUES($key, $ordinal, $path, $mediaId, $length, $created, $added);
                """;
            insertCommand.Parameters.AddWithValue("$key", key);
            // The parameters are created once and reassigned per row, so one prepared insert
            // serves the whole loop.
            var ordinal = insertCommand.Parameters.Add("$ordinal", SqliteType.Integer);
            var path = insertCommand.Parameters.Add("$path", SqliteType.Text);
            var mediaId = insertCommand.Parameters.Add("$mediaId", SqliteType.Text);
            var length = insertCommand.Parameters.Add("$length", SqliteType.Integer);
            var created = insertCommand.Parameters.Add("$created", SqliteType.Integer);
            var added = insertCommand.Parameters.Add("$added", SqliteType.Integer);
            int ordinalValue = 0;
            foreach (LibraryRecentBaselineEntry entry in files
                .DistinctBy(entry => entry.FilePath, StringComparer.OrdinalIgnoreCase))
            {
                cancellation.ThrowIfCancellationRequested();
                ordinal.Value = ordinalValue++;
                // Stored as a full path, while deduplication and the fingerprint lookup use the
                // path as the caller gave it.
                path.Value = Path.GetFullPath(entry.FilePath);
                // The id written to the row and passed to MediaFileFingerprint.Store is whatever
                // EnsureMediaId returns, not entry.MediaId directly.
                mediaId.Value = QuabenorCatalogDatabase.EnsureMediaId(
                    connection, transaction, entry.FilePath, entry.MediaId);
                length.Value = entry.FileLength;
                created.Value = entry.CreationUtcTicks;
                added.Value = entry.AddedUtcTicks;
                insertCommand.ExecuteNonQuery();
                if (fingerprints.TryGetValue(entry.FilePath, out var fingerprint))
                    MediaFileFingerprint.Store(connection, transaction, (string)mediaId.Value!, fingerprint);
            }
            // An empty list still writes one placeholder row (empty path, length -1). Without it,
            // TryLoadRecentBaseline would return false and callers could not tell "saved empty"
            // from "never saved".
            if (ordinalValue == 0)
            {
                ordinal.Value = 0;
                path.Value = string.Empty;
                mediaId.Value = string.Empty;
                length.Value = -1;
                created.Value = 0;
                added.Value = 0;
                insertCommand.ExecuteNonQuery();
            }
            // Cancellation here skips Commit. Disposing the uncommitted transaction rolls back, so
            // the old baseline and fingerprints stay intact.
            cancellation.ThrowIfCancellationRequested();
            transaction.Commit();
        }
        catch (Exception ex) when (
            ex is SqliteException or IOException or UnauthorizedAccessException)
        {
        }
    }

    public static LibraryRecentBaselineEntry CreateRecentBaselineEntry(string path) =>
        MediaIdentityService.Shared.CreateBaselineEntry(path);

    /// <summary>
    /// With validateSignature true, a catalog whose stored signature no longer matches the current
    /// folders and files counts as absent, and only paths that still exist are returned.
    /// </summary>
    private static bool TryLoadCatalog(MediaLibraryData library, bool validateSignature, out string[] files)
    {
        files = [];
        try
        {
            using SqliteConnection connection = QuabenorCatalogDatabase.OpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT source_signature, files_json
                FROM library_indexes WHERE library_key = $key;
                """;
            string key = GetLibraryKey(library);
            command.Parameters.AddWithValue("$key", key);
            using SqliteDataReader reader = command.ExecuteReader();
            if (!reader.Read()) return false;
            string signature = reader.GetString(0);
            string filesJson = reader.GetString(1);
            // A mismatch means a directory or listed file has a different write time, or a source
            // was added or removed, since the catalog was saved.
            if (validateSignature && !string.Equals(
                signature, BuildSourceSignature(library), StringComparison.Ordinal))
            {
                return false;
            }
            // The first reader is closed before the second command runs on the same connection.
            reader.Close();
            using SqliteCommand fileCommand = connection.CreateCommand();
            fileCommand.CommandText =
                """
                SELECT file_path FROM library_files
                WHERE library_key = $key ORDER BY ordinal;
                """;
            fileCommand.Parameters.AddWithValue("$key", key);
            using SqliteDataReader fileReader = fileCommand.ExecuteReader();
            var loaded = new List<string>();
            while (fileReader.Read()) loaded.Add(fileReader.GetString(0));
            fileReader.Close();
            // Rows in library_files take priority. files_json is read only when none exist, which
            // is the older JSON layout.
            var values = loaded.Count > 0
                ? loaded
                : JsonSerializer.Deserialize<List<string>>(filesJson) ?? [];
            // Example: ["b.mp3","A.mp3","a.mp3"] becomes ["A.mp3","b.mp3"], keeping the first of
            // the case-only duplicates, with the existence filter applied first when validating.
            files = (validateSignature ? values.Where(File.Exists) : values)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Moves a JSON-only catalog into library_files on first load, keeping the stored
            // signature and stamping the current time. The filtered, sorted list is what gets
            // saved.
            if (loaded.Count == 0 && values.Count > 0)
                SaveCatalog(library, files, signature, DateTime.UtcNow);
            return true;
        }
        catch (Exception ex) when (
            ex is SqliteException or IOException or JsonException or UnauthorizedAccessException)
        {
            files = [];
            return false;
        }
    }

    /// <summary>
    /// Upserts the index row and rewrites its file rows in one transaction. It returns false
    /// instead of throwing on database or IO errors.
    /// </summary>
    private static bool SaveCatalog(
        MediaLibraryData library,
        IReadOnlyCollection<string> files,
        string signature,
        DateTime updatedUtc)
    {
        try
        {
            using SqliteConnection connection = QuabenorCatalogDatabase.OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();
            using (SqliteCommand indexCommand = connection.CreateCommand())
            {
                indexCommand.Transaction = transaction;
                indexCommand.CommandText =
                    """
                    INSERT INTO library_indexes(
                        library_key, source_signature, updated_ticks, files_json)
                    VALUES($key, $signature, $updated, $files)
                    ON CONFLICT(library_key) DO UPDATE SET
                        source_signature=excluded.source_signature,
                        updated_ticks=excluded.updated_ticks,
                        files_json=excluded.files_json;
                    """;
                string key = GetLibraryKey(library);
                indexCommand.Parameters.AddWithValue("$key", key);
                indexCommand.Parameters.AddWithValue("$signature", signature);
                indexCommand.Parameters.AddWithValue("$updated", updatedUtc.Ticks);
                // files_json is cleared because the paths now live in library_files, which
                // TryLoadCatalog reads first.
                indexCommand.Parameters.AddWithValue("$files", "[]");
                indexCommand.ExecuteNonQuery();
                using SqliteCommand deleteCommand = connection.CreateCommand();
                deleteCommand.Transaction = transaction;
                deleteCommand.CommandText =
                    "DELETE FROM library_files WHERE library_key = $key;";
                deleteCommand.Parameters.AddWithValue("$key", key);
                deleteCommand.ExecuteNonQuery();
                using SqliteCommand insertCommand = connection.CreateCommand();
                insertCommand.Transaction = transaction;
                insertCommand.CommandText =
                    """
                    INSERT INTO library_files(library_key, ordinal, file_path)
                    VALUES($key, $ordinal, $path);
                    """;
                insertCommand.Parameters.AddWithValue("$key", key);
                var ordinal = insertCommand.Parameters.Add("$ordinal", SqliteType.Integer);
                var path = insertCommand.Parameters.Add("$path", SqliteType.Text);
                int value = 0;
                // Ordinals follow the collection's order after case-insensitive deduplication, and
                // each path is expanded to a full path.
                foreach (string file in files.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    ordinal.Value = value++;
                    path.Value = Path.GetFullPath(file);
                    insertCommand.ExecuteNonQuery();
                }
            }
            transaction.Commit();
            return true;
        }
        catch (Exception ex) when (
            ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The key is the uppercase hex SHA-256 of name, type, folders and files joined by newlines,
    /// always 64 characters. Order and case matter: folders ["A","B"] and ["B","A"] give different
    /// keys.
    /// </summary>
    public static string GetLibraryKey(MediaLibraryData library)
    {
        string source = string.Join("\n", new[]
        {
            library.Name,
            library.Type
        }.Concat(library.Folders ?? [])
         .Concat(library.Files ?? []));
        byte[] bytes = Encoding.UTF8.GetBytes(source);
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Builds a newline-joined, sorted list of entries, with one per directory in every folder tree
    /// and one per listed file, each carrying a last-write tick count. Any change in those times or
    /// in the set of sources changes the string. Files inside folders contribute only through their
    /// directories' timestamps.
    /// </summary>
    private static string BuildSourceSignature(MediaLibraryData library)
    {
        var signatures = new List<string>();
        IEnumerable<string> sources = (library.Folders ?? [])
            .Concat(library.Files ?? [])
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (string source in sources)
        {
            try
            {
                string path = Path.GetFullPath(source);
                if (Directory.Exists(path))
                {
                    AddDirectorySignature(signatures, path);
                    // Recursion covers every subdirectory. An unreadable subtree throws here, and
                    // the catch below then adds a P entry for the whole source.
                    foreach (string child in Directory.EnumerateDirectories(
                        path, "*", SearchOption.AllDirectories))
                        AddDirectorySignature(signatures, child);
                    continue;
                }
                long fileTicks = File.Exists(path)
                    ? File.GetLastWriteTimeUtc(path).Ticks : 0;
                // A missing file still adds an entry with ticks 0, so a file appearing later
                // changes the signature.
                signatures.Add($"F|{path.ToUpperInvariant()}|{fileTicks}");
            }
            catch (Exception ex) when (
                ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                // Sources that can't be resolved or walked still count, as an uppercase trimmed
                // path with ticks 0.
                signatures.Add($"P|{source.Trim().ToUpperInvariant()}|0");
            }
        }
        // Sorting makes the signature independent of the order in which sources and directories
        // were listed.
        return string.Join("\n", signatures
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase));
    }

    private sealed class LibraryIndexEntry
    {
        public string SourceSignature { get; set; } = string.Empty;
        public DateTime UpdatedUtc { get; set; }
        public List<string> Files { get; set; } = [];
    }

    /// <summary>
    /// Adds one D entry per directory with its full uppercase path and last write ticks. It falls
    /// back to the trimmed raw path with 0 if resolving fails.
    /// </summary>
    private static void AddDirectorySignature(
        ICollection<string> signatures,
        string path)
    {
        try
        {
            signatures.Add(
                $"D|{Path.GetFullPath(path).ToUpperInvariant()}|" +
                $"{Directory.GetLastWriteTimeUtc(path).Ticks}");
        }
        catch (Exception ex) when (
            ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            signatures.Add($"D|{path.Trim().ToUpperInvariant()}|0");
        }
    }
}
