/*
 * Persists each library's scan results in the shared SQLite catalog: a file list with a source
 * signature in library_indexes and library_files, and a recent-files baseline with content
 * fingerprints in library_recent_baseline. Every record is addressed by GetLibraryKey, a SHA-256
 * of the library's name, type and source paths, so editing any of those finds no earlier data.
 * Each method that touches the database opens its own connection, and writers replace a library's
 * rows inside one transaction so a failure part-way leaves the earlier rows in place. Database, IO
 * and access errors are swallowed and come back as 0, false or an empty result.
 */
using System.IO;
using FusePlayer.Models;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json;

namespace FusePlayer.Services;

public sealed class LibraryIndexStore
{
    private sealed class LibraryIndexEntry
    {
        public DateTime UpdatedUtc { get; set; }

        public string SourceSignature { get; set; } = string.Empty;

        public List<string> Files { get; set; } = new();
    }

    private readonly string _filePath;
    private readonly object _gate = new();

    public LibraryIndexStore()
    {
        var root = StorageRootService.MetadataRoot;
        // CreateDirectory does nothing when the folder already exists, so building the store more
        // than once is harmless.
        Directory.CreateDirectory(root);
        _filePath = Path.Combine(root, "library-index.json");
    }

    /// <summary>
    /// Returns the stored update time in ticks, or 0 when the library has no row, the value does
    /// not parse, or the database cannot be read.
    /// </summary>
    public long ReadUpdatedTicks(MediaLibraryData library)
    {
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
SELECT updated_ticks FROM library_indexes
WHERE library_key = $key;
""";
            command.Parameters.AddWithValue("$key", GetLibraryKey(library));
            var value = command.ExecuteScalar()?.ToString();
            // ExecuteScalar yields null when no row matches; null?.ToString() stays null, TryParse
            // fails and the result is 0.
            return long.TryParse(value, out var ticks) ? ticks : 0;
        }
        catch (Exception error) when (error is SqliteException or IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns true when any row exists for the library, even if every row is skipped, so an empty
    /// baseline that was saved can be told apart from one never saved.
    /// </summary>
    public bool TryLoadRecentBaseline(
        MediaLibraryData library,
        out LibraryRecentBaselineEntry[] files)
    {
        files = Array.Empty<LibraryRecentBaselineEntry>();
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
SELECT b.file_path,b.file_length,b.creation_ticks,b.added_ticks,b.media_id,
    f.size,f.created_ticks,f.write_ticks,f.physical_id,f.sample_hash,f.version
FROM library_recent_baseline b LEFT JOIN media_file_fingerprints f ON f.media_id=b.media_id
WHERE b.library_key = $key ORDER BY b.ordinal;
""";
            command.Parameters.AddWithValue("$key", GetLibraryKey(library));
            using var reader = command.ExecuteReader();
            var entries = new List<LibraryRecentBaselineEntry>();
            var read = false;
            while (reader.Read())
            {
                // Set before the blank-path check so the placeholder row written by
                // SaveRecentBaseline for an empty list still counts as read.
                read = true;
                var path = reader.GetString(0);
                // Skips the placeholder row SaveRecentBaseline inserts when it has no entries.
                if (string.IsNullOrWhiteSpace(path))
                    continue;
                // The LEFT JOIN leaves the fingerprint columns NULL when the media id has no
                // fingerprint row; a NULL size means the entry carries no fingerprint.
                entries.Add(new LibraryRecentBaselineEntry(
                    path,reader.GetInt64(1),reader.GetInt64(2),reader.GetInt64(3),reader.GetString(4),
                    reader.IsDBNull(5)?null:new MediaFileFingerprint(
                        reader.GetInt64(5),reader.GetInt64(6),reader.GetInt64(7),
                        reader.GetString(8),reader.GetString(9),reader.GetInt32(10))));
            }

            // Rows arrive ordered by ordinal, so DistinctBy keeps the earliest entry for paths
            // that differ only in letter case.
            files = entries
                .DistinctBy(entry => entry.FilePath, StringComparer.OrdinalIgnoreCase).ToArray();
            return read;
        }
        catch (Exception error) when (error is SqliteException or IOException or UnauthorizedAccessException)
        {
            files = Array.Empty<LibraryRecentBaselineEntry>();
            return false;
        }
    }

    /// <summary>
    /// Replaces the library's baseline with the given entries and, when refreshFingerprints is set,
    /// first captures fingerprints for changed files; cancellation raises
    /// OperationCanceledException, which is not caught, while database errors are swallowed and
    /// leave the old baseline.
    /// </summary>
    public void SaveRecentBaseline(
        MediaLibraryData library,
        IReadOnlyCollection<LibraryRecentBaselineEntry> files,
        CancellationToken cancellation=default,
        bool refreshFingerprints=true,
        bool refreshKnownFingerprints=true)
    {
        try
        {
            var fingerprints=new Dictionary<string,MediaFileFingerprint>(StringComparer.OrdinalIgnoreCase);
            if(refreshFingerprints)
            {
                var inventory=MediaFileFingerprint.Load();
                foreach(var entry in files)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Runs before each file is probed so fingerprinting gives way to playback
                    // between files.
                    BackgroundTaskScheduler.Shared.YieldToPlayback(cancellation);
                    var old=inventory.GetValueOrDefault(entry.MediaId);
                    // With refreshKnownFingerprints off, a file whose stored fingerprint has a
                    // sample hash, matches the entry's length and creation time, and agrees with
                    // the entry's own snapshot is skipped without touching the disk.
                    if(!refreshKnownFingerprints && old is not null && old.SampleHash is {Length:>0} &&
                        entry.FileLength==old.Size && entry.CreationUtcTicks==old.CreatedTicks &&
                        entry.Fingerprint is {} previous && old.MatchesSnapshot(previous))
                        continue;
                    if(!File.Exists(entry.FilePath))
                        continue;
                    // The first capture passes false and is compared with the stored fingerprint;
                    // a full capture with true is taken only when there is no stored fingerprint,
                    // the size, write time or physical id differ, or the stored sample hash is
                    // empty.
                    var live=MediaFileFingerprint.Capture(entry.FilePath,false,cancellation);
                    if(live is not null && (old is null || old.Size!=live.Size ||
                        old.WriteTicks!=live.WriteTicks || old.PhysicalId!=live.PhysicalId || old.SampleHash.Length==0))
                    {
                        var content=MediaFileFingerprint.Capture(entry.FilePath,true,cancellation);
                        // Keyed by the entry's path as given, case-insensitive, and read back by
                        // that same path in the insert loop below.
                        if(content is not null)fingerprints[entry.FilePath]=content;
                    }
                }
            }
            using var connection=QuabenorCatalogDatabase.OpenConnection();
            using var transaction=connection.BeginTransaction();
            var key=GetLibraryKey(library);
            // Deleting and reinserting inside the transaction means the old baseline survives if
            // any later step throws.
            using(var clear=connection.CreateCommand())
            {
                clear.Transaction=transaction;
                clear.CommandText="DELETE FROM library_recent_baseline WHERE library_key = $key;";
                clear.Parameters.AddWithValue("$key",key);
                clear.ExecuteNonQuery();
            }
            using var insert=connection.CreateCommand();
            insert.Transaction=transaction;
            insert.CommandText="""
INSERT INTO library_recent_baseline(
    library_key, ordinal, file_path, media_id, file_length,
    creation_ticks, added_ticks)
VALUES($key, $ordinal, $path, $mediaId, $length, $created, $added);
""";
            insert.Parameters.AddWithValue("$key",key);
            var ordinal=insert.Parameters.Add("$ordinal",SqliteType.Integer);
            var path=insert.Parameters.Add("$path",SqliteType.Text);
            var mediaId=insert.Parameters.Add("$mediaId",SqliteType.Text);
            var length=insert.Parameters.Add("$length",SqliteType.Integer);
            var created=insert.Parameters.Add("$created",SqliteType.Integer);
            var added=insert.Parameters.Add("$added",SqliteType.Integer);
            var index=0;
            // Ordinals follow the caller's order after case-insensitive de-duplication, and
            // TryLoadRecentBaseline returns rows in that order.
            foreach(var entry in files.DistinctBy(entry => entry.FilePath, StringComparer.OrdinalIgnoreCase))
            {
                cancellation.ThrowIfCancellationRequested();
                ordinal.Value=index++;
                path.Value=Path.GetFullPath(entry.FilePath);
                // The media id actually stored may differ from entry.MediaId, so the fingerprint
                // below is stored under the value EnsureMediaId returned.
                mediaId.Value=QuabenorCatalogDatabase.EnsureMediaId(connection,transaction,entry.FilePath,entry.MediaId);
                length.Value=entry.FileLength;created.Value=entry.CreationUtcTicks;added.Value=entry.AddedUtcTicks;
                insert.ExecuteNonQuery();
                if(fingerprints.TryGetValue(entry.FilePath,out var fingerprint))
                    MediaFileFingerprint.Store(connection,transaction,(string)mediaId.Value!,fingerprint);
            }
            // An empty list still writes one row with a blank path and length -1, so a later load
            // reports that a baseline exists but has no files.
            if(index==0)
            {
                ordinal.Value=0;path.Value=string.Empty;mediaId.Value=string.Empty;
                length.Value=-1;created.Value=0;added.Value=0;
                insert.ExecuteNonQuery();
            }
            // Checked once more before committing; throwing here disposes the transaction
            // uncommitted and the earlier baseline stays.
            cancellation.ThrowIfCancellationRequested();
            transaction.Commit();
        }
        catch (Exception error) when (error is SqliteException or IOException or UnauthorizedAccessException)
        {
        }
    }

    public static LibraryRecentBaselineEntry CreateRecentBaselineEntry(
        string path)
    {
        return MediaIdentityService.Shared.CreateBaselineEntry(path);
    }

    /// <summary>
    /// Returns false when the library has no index row, when validateSignature is set and the
    /// stored signature differs from the current one, or on error; otherwise true, possibly with an
    /// empty array.
    /// </summary>
    private static bool TryLoadCatalog(
        MediaLibraryData library,
        bool validateSignature,
        out string[] files)
    {
        files = Array.Empty<string>();
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var metadata = connection.CreateCommand();
            metadata.CommandText = """
SELECT source_signature, files_json
FROM library_indexes WHERE library_key = $key;
""";
            var key = GetLibraryKey(library);
            metadata.Parameters.AddWithValue("$key", key);
            using var metadataReader = metadata.ExecuteReader();
            if (!metadataReader.Read())
                return false;

            var signature = metadataReader.GetString(0);
            var legacyFiles = metadataReader.GetString(1);
            if (validateSignature && !string.Equals(
                signature, BuildSourceSignature(library), StringComparison.Ordinal))
                return false;
            // The metadata reader must be closed before the same connection runs the next command.
            metadataReader.Close();

            using var rows = connection.CreateCommand();
            rows.CommandText = """
SELECT file_path FROM library_files
WHERE library_key = $key ORDER BY ordinal;
""";
            rows.Parameters.AddWithValue("$key", key);
            using var rowReader = rows.ExecuteReader();
            var loaded = new List<string>();
            while (rowReader.Read())
                loaded.Add(rowReader.GetString(0));
            rowReader.Close();
            // When library_files has no rows, the list is taken from the JSON array stored in
            // files_json instead.
            var indexedFiles = loaded.Count > 0
                ? loaded
                : JsonSerializer.Deserialize<List<string>>(legacyFiles) ?? new List<string>();

            IEnumerable<string> validFiles = indexedFiles;
            // Only a validated load checks the disk, dropping paths that no longer exist.
            if (validateSignature)
                validFiles = indexedFiles.Where(File.Exists);
            // The result is de-duplicated and sorted case-insensitively, so it does not keep the
            // stored ordinal order.
            files = validFiles.Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();
            // A list that came from JSON is rewritten as library_files rows, keeping the stored
            // signature but stamping the current time and, if validated, only files that still
            // exist.
            if (loaded.Count == 0 && indexedFiles.Count > 0)
                SaveCatalog(library, files, signature, DateTime.UtcNow);
            return true;
        }
        catch (Exception error) when (
            error is SqliteException or IOException or JsonException or UnauthorizedAccessException)
        {
            files = Array.Empty<string>();
            return false;
        }
    }

    /// <summary>
    /// Upserts the index row and replaces the library's file rows in one transaction; returns false
    /// on error, in which case the uncommitted transaction leaves earlier rows unchanged.
    /// </summary>
    private static bool SaveCatalog(
        MediaLibraryData library,
        IReadOnlyCollection<string> files,
        string signature,
        DateTime updatedUtc)
    {
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO library_indexes(
    library_key, source_signature, updated_ticks, files_json)
VALUES($key, $signature, $updated, $files)
ON CONFLICT(library_key) DO UPDATE SET
    source_signature=excluded.source_signature,
    updated_ticks=excluded.updated_ticks,
    files_json=excluded.files_json;
""";
            var key = GetLibraryKey(library);
            command.Parameters.AddWithValue("$key", key);
            command.Parameters.AddWithValue("$signature", signature);
            command.Parameters.AddWithValue("$updated", updatedUtc.Ticks);
            // files_json is always written as an empty array; the list itself goes into
            // library_files, which TryLoadCatalog reads first.
            command.Parameters.AddWithValue("$files", "[]");
            command.ExecuteNonQuery();

            using (var clear = connection.CreateCommand())
            {
                clear.Transaction = transaction;
                clear.CommandText = "DELETE FROM library_files WHERE library_key = $key;";
                clear.Parameters.AddWithValue("$key", key);
                clear.ExecuteNonQuery();
            }
            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = """
INSERT INTO library_files(library_key, ordinal, file_path)
VALUES($key, $ordinal, $path);
""";
            insert.Parameters.AddWithValue("$key", key);
            var ordinal = insert.Parameters.Add("$ordinal", SqliteType.Integer);
            var path = insert.Parameters.Add("$path", SqliteType.Text);
            var index = 0;
            // Duplicates are removed by the raw strings before each is expanded to a full path.
            foreach (var file in files.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                ordinal.Value = index++;
                path.Value = Path.GetFullPath(file);
                insert.ExecuteNonQuery();
            }
            transaction.Commit();
            return true;
        }
        catch (Exception error) when (error is SqliteException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Joins name, type, folders and files with newlines and hashes the UTF-8 bytes; for name "A",
    /// type "B", folder "C" and no files the input is "A\nB\nC", giving a 64-character uppercase
    /// hex key, and any change in order or content gives a new key.
    /// </summary>
    public static string GetLibraryKey(MediaLibraryData library)
    {
        var source = string.Join(
            "\n",
            new[] { library.Name, library.Type }
                .Concat(library.Folders ?? new List<string>())
                .Concat(library.Files ?? new List<string>()));
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(source)));
    }

    /// <summary>
    /// Builds a sorted, newline-joined list of entries of the form kind|UPPERCASE PATH|ticks, so a
    /// change in the last-write time of a listed file, a source folder or any of its subfolders
    /// changes the result.
    /// </summary>
    private static string BuildSourceSignature(MediaLibraryData library)
    {
        var signatures = new List<string>();
        foreach (var sourcePath in (library.Folders ?? new List<string>())
            .Concat(library.Files ?? new List<string>())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var normalized = Path.GetFullPath(sourcePath);
                if (Directory.Exists(normalized))
                {
                    AddDirectorySignature(signatures, normalized);
                    // Walks every subfolder; if enumeration fails part-way, entries already added
                    // stay and the catch below adds a P entry as well.
                    foreach (var directory in Directory.EnumerateDirectories(
                        normalized, "*", SearchOption.AllDirectories))
                        AddDirectorySignature(signatures, directory);
                }
                else
                {
                    var ticks = File.Exists(normalized)
                        ? File.GetLastWriteTimeUtc(normalized).Ticks
                        : 0;
                    // A missing file gets ticks 0, so its later appearance changes the signature.
                    signatures.Add($"F|{normalized.ToUpperInvariant()}|{ticks}");
                }
            }
            catch (Exception error) when (
                error is ArgumentException or IOException or UnauthorizedAccessException)
            {
                // Paths that cannot be resolved or read fall back to the trimmed, uppercased text
                // with ticks 0.
                signatures.Add($"P|{sourcePath.Trim().ToUpperInvariant()}|0");
            }
        }
        // Sorting makes the signature independent of source order and of the order directories are
        // enumerated.
        return string.Join("\n", signatures.OrderBy(value => value, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Adds one directory entry with its last-write ticks, or ticks 0 for the trimmed path when the
    /// time cannot be read.
    /// </summary>
    private static void AddDirectorySignature(ICollection<string> signatures, string path)
    {
        try
        {
            signatures.Add(
                $"D|{Path.GetFullPath(path).ToUpperInvariant()}|{Directory.GetLastWriteTimeUtc(path).Ticks}");
        }
        catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException)
        {
            signatures.Add($"D|{path.Trim().ToUpperInvariant()}|0");
        }
    }
}
