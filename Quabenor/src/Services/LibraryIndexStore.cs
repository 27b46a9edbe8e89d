/*
 * Keeps each media library's scanned file list and a "recent baseline" of files in the SQLite
 * catalog database, under a key that hashes the library's name, type, folders and files. Save
 * stores the list with a signature made from the last-write times of every configured folder, each
 * of its subfolders and each configured file. TryLoad rebuilds that signature and rejects the list
 * when it differs, while TryLoadFast and TryLoadStale skip the check. The baseline methods store
 * per-file length, creation and added ticks with media ids, and can capture sampled fingerprints
 * first, then write everything in one transaction. SQLite, IO and access errors are caught and
 * turn into zero, false or an empty result.
 */
using FusePlayer.Models;
using Microsoft.Data.Sqlite;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FusePlayer.Services;

public sealed class LibraryIndexStore
{
    private readonly string _filePath;
    private readonly object _gate = new();

    /// <summary>
    /// Directory.CreateDirectory does nothing when the folder already exists, so building several
    /// stores is harmless.
    /// </summary>
    public LibraryIndexStore()
    {
        var dataDirectory = StorageRootService.MetadataRoot;
        Directory.CreateDirectory(dataDirectory);
        _filePath = Path.Combine(dataDirectory, "library-index.json");
    }

    /// <summary>
    /// Returns the ticks that SaveCatalog wrote from DateTime.UtcNow at the last save, so 0 means
    /// both "never indexed" and "could not read".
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
            // With no row, ExecuteScalar gives null, the ?. yields null, TryParse fails and the
            // method returns 0.
            return long.TryParse(command.ExecuteScalar()?.ToString(), out var ticks) ? ticks : 0;
        }
        catch (Exception exception) when (exception is SqliteException or IOException
            or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns true whenever any row exists for the key, even if every row is skipped below. This
    /// is how the placeholder row written by SaveRecentBaseline for an empty list reads back as
    /// true with no files, while a library never saved reads back as false.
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
            // The LEFT JOIN leaves every fingerprint column NULL when the media id has no
            // fingerprint row, so only column 5 is tested below to decide between null and a full
            // fingerprint.
            command.CommandText = """
SELECT b.file_path,b.file_length,b.creation_ticks,b.added_ticks,b.media_id,
    f.size,f.created_ticks,f.write_ticks,f.physical_id,f.sample_hash,f.version
FROM library_recent_baseline b LEFT JOIN media_file_fingerprints f ON f.media_id=b.media_id
WHERE b.library_key = $key ORDER BY b.ordinal;
""";
            command.Parameters.AddWithValue("$key", GetLibraryKey(library));
            using var reader = command.ExecuteReader();
            var entries = new List<LibraryRecentBaselineEntry>();
            var hadRow = false;
            while (reader.Read())
            {
                hadRow = true;
                var path = reader.GetString(0);
                // Skips the placeholder row, whose path is empty.
                if (!string.IsNullOrWhiteSpace(path))
                {
                    entries.Add(new LibraryRecentBaselineEntry(
                        path,
                        reader.GetInt64(1),
                        reader.GetInt64(2),
                        reader.GetInt64(3),
                        reader.GetString(4),
                        reader.IsDBNull(5) ? null : new MediaFileFingerprint(
                            reader.GetInt64(5),
                            reader.GetInt64(6),
                            reader.GetInt64(7),
                            reader.GetString(8),
                            reader.GetString(9),
                            reader.GetInt32(10))));
                }
            }
            // DistinctBy keeps the first entry in ordinal order, so for "C:\a.mkv" then "c:\A.MKV"
            // only the first survives.
            files = entries
                .DistinctBy(entry => entry.FilePath, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            return hadRow;
        }
        catch (Exception exception) when (exception is SqliteException or IOException
            or UnauthorizedAccessException)
        {
            files = Array.Empty<LibraryRecentBaselineEntry>();
            return false;
        }
    }

    /// <summary>
    /// Works in two phases: any disk work for fingerprints happens before the database is opened,
    /// then all baseline rows for the key are replaced inside one transaction. Cancellation throws
    /// OperationCanceledException, which the catch below does not take. A transaction that is
    /// disposed without Commit is rolled back, so an early exit leaves the previously committed
    /// baseline in place.
    /// </summary>
    public void SaveRecentBaseline(
        MediaLibraryData library,
        IReadOnlyCollection<LibraryRecentBaselineEntry> files,
        CancellationToken cancellation = default,
        bool refreshFingerprints = true,
        bool refreshKnownFingerprints = true)
    {
        // Only SQLite, IO and access errors are swallowed here, and the caller gets no signal that
        // the save failed.
        try
        {
            // Keyed by the entry's path exactly as given, not its full path, because the insert
            // loop looks entries up by that same string.
            var capturedFingerprints = new Dictionary<string, MediaFileFingerprint>(
                StringComparer.OrdinalIgnoreCase);
            if (refreshFingerprints)
            {
                var storedFingerprints = MediaFileFingerprint.Load();
                foreach (var entry in files)
                {
                    cancellation.ThrowIfCancellationRequested();
                    BackgroundTaskScheduler.Shared.YieldToPlayback(cancellation);
                    var stored = storedFingerprints.GetValueOrDefault(entry.MediaId);
                    // Only when refreshKnownFingerprints is false is a file skipped without
                    // touching the disk. That needs a stored, non-empty sample hash, a matching
                    // length and creation time, and an entry snapshot that MatchesSnapshot
                    // accepts.
                    if (!refreshKnownFingerprints
                        && stored?.SampleHash is { Length: > 0 } sample
                        && entry.FileLength == stored.Size
                        && entry.CreationUtcTicks == stored.CreatedTicks
                        && entry.Fingerprint is { } snapshot
                        && stored.MatchesSnapshot(snapshot))
                    {
                        continue;
                    }
                    if (!File.Exists(entry.FilePath))
                    {
                        continue;
                    }
                    // A capture with the flag false is taken first. A null result, like a missing
                    // file, drops that file from fingerprint refresh without an error.
                    var current = MediaFileFingerprint.Capture(entry.FilePath, false, cancellation);
                    if (current is null)
                    {
                        continue;
                    }
                    // A second capture with the flag true is taken and kept only when nothing is
                    // stored, size, write ticks or physical id differ, or the stored sample hash
                    // is empty. For example, stored size 100 against current 120 triggers it.
                    if (stored is null
                            || stored.Size != current.Size
                            || stored.WriteTicks != current.WriteTicks
                            || stored.PhysicalId != current.PhysicalId
                            || stored.SampleHash.Length == 0)
                    {
                        var sampled = MediaFileFingerprint.Capture(
                            entry.FilePath, true, cancellation);
                        if (sampled is not null)
                        {
                            capturedFingerprints[entry.FilePath] = sampled;
                        }
                    }
                }
            }

            using var connection = QuabenorCatalogDatabase.OpenConnection();
            // The delete and every insert commit together or not at all.
            using var transaction = connection.BeginTransaction();
            var key = GetLibraryKey(library);
            using (var clear = connection.CreateCommand())
            {
                clear.Transaction = transaction;
                clear.CommandText = "DELETE FROM library_recent_baseline WHERE library_key = $key;";
                clear.Parameters.AddWithValue("$key", key);
                clear.ExecuteNonQuery();
            }
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO library_recent_baseline(
    library_key, ordinal, file_path, media_id, file_length,
    creation_ticks, added_ticks)
VALUES($key, $ordinal, $path, $mediaId, $length, $created, $added);
""";
            command.Parameters.AddWithValue("$key", key);
            // The parameters are created once and only their values change for each row, so one
            // prepared command serves the whole loop.
            var ordinalParameter = command.Parameters.Add("$ordinal", SqliteType.Integer);
            var pathParameter = command.Parameters.Add("$path", SqliteType.Text);
            var mediaIdParameter = command.Parameters.Add("$mediaId", SqliteType.Text);
            var lengthParameter = command.Parameters.Add("$length", SqliteType.Integer);
            var createdParameter = command.Parameters.Add("$created", SqliteType.Integer);
            var addedParameter = command.Parameters.Add("$added", SqliteType.Integer);
            var ordinal = 0;
            // Ordinals are counted after duplicates are removed, so they run 0..n-1 without gaps.
            // The stored path is the full path, while the dedup and the fingerprint lookup use the
            // raw entry path.
            foreach (var entry in files.DistinctBy(entry => entry.FilePath, StringComparer.OrdinalIgnoreCase))
            {
                cancellation.ThrowIfCancellationRequested();
                ordinalParameter.Value = ordinal++;
                pathParameter.Value = Path.GetFullPath(entry.FilePath);
                // The id comes back inside the same transaction. The value is reused below, cast
                // to string, so the fingerprint is stored under the same id the baseline row got.
                mediaIdParameter.Value = QuabenorCatalogDatabase.EnsureMediaId(
                    connection,
                    transaction,
                    entry.FilePath,
                    entry.MediaId);
                lengthParameter.Value = entry.FileLength;
                createdParameter.Value = entry.CreationUtcTicks;
                addedParameter.Value = entry.AddedUtcTicks;
                command.ExecuteNonQuery();
                if (capturedFingerprints.TryGetValue(entry.FilePath, out var fingerprint))
                {
                    MediaFileFingerprint.Store(
                        connection,
                        transaction,
                        (string)mediaIdParameter.Value!,
                        fingerprint);
                }
            }
            // An empty list still writes one row, with an empty path and length -1.
            // TryLoadRecentBaseline then returns true with no files, which marks the library as
            // having an empty baseline rather than none.
            if (ordinal == 0)
            {
                ordinalParameter.Value = 0;
                pathParameter.Value = string.Empty;
                mediaIdParameter.Value = string.Empty;
                lengthParameter.Value = -1;
                createdParameter.Value = 0;
                addedParameter.Value = 0;
                command.ExecuteNonQuery();
            }
            // A last check: a cancellation that arrives after the inserts still discards them,
            // because Commit is never reached.
            cancellation.ThrowIfCancellationRequested();
            transaction.Commit();
        }
        catch (Exception exception) when (exception is SqliteException or IOException
            or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The stored file list, only while the library's folders still match the stored signature;
    /// files gone from disk are left out.
    /// </summary>
    public bool TryLoad(MediaLibraryData library, out string[] files) =>
        TryLoadCatalog(library, validateSignature: true, out files);

    /// <summary>
    /// The stored file list as saved, without touching the library's folders or files.
    /// </summary>
    public bool TryLoadFast(MediaLibraryData library, out string[] files) =>
        TryLoadCatalog(library, validateSignature: false, out files);

    /// <summary>
    /// The stored file list even when the folders changed since it was saved, less the files gone
    /// from disk: a usable list while a new scan runs.
    /// </summary>
    public bool TryLoadStale(MediaLibraryData library, out string[] files) =>
        TryLoadCatalog(library, validateSignature: false, out files, dropMissing: true);

    /// <summary>
    /// Stores the library's file list with the current signature of its folders.
    /// </summary>
    public void Save(MediaLibraryData library, IReadOnlyCollection<string> files) =>
        SaveCatalog(library, files, BuildSourceSignature(library), DateTime.UtcNow);

    /// <summary>
    /// True when an index row is stored for the library; false too when the database cannot be
    /// read.
    /// </summary>
    public static bool Exists(MediaLibraryData library)
    {
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM library_indexes WHERE library_key = $key;";
            command.Parameters.AddWithValue("$key", GetLibraryKey(library));
            return Convert.ToInt64(command.ExecuteScalar()) > 0;
        }
        catch (Exception exception) when (exception is SqliteException or IOException
            or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Delegates to the shared identity service with a default cancellation token, so the call
    /// cannot be cancelled.
    /// </summary>
    public static LibraryRecentBaselineEntry CreateRecentBaselineEntry(string path)
    {
        return MediaIdentityService.Shared.CreateBaselineEntry(path, default);
    }

    /// <summary>
    /// Returns false when there is no row, when validation is on and the stored signature no longer
    /// matches the folders on disk, or on failure. Validation also drops files that no longer
    /// exist, unless dropMissing says otherwise.
    /// </summary>
    private static bool TryLoadCatalog(
        MediaLibraryData library,
        bool validateSignature,
        out string[] files,
        bool? dropMissing = null)
    {
        files = [];
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
SELECT source_signature, files_json
FROM library_indexes WHERE library_key = $key;
""";
            var key = GetLibraryKey(library);
            command.Parameters.AddWithValue("$key", key);
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return false;
            }
            var signature = reader.GetString(0);
            var legacyJson = reader.GetString(1);
            // When validation is on, this walks every configured folder recursively on each load.
            // Both sides are built by BuildSourceSignature, so an ordinal comparison is enough.
            if (validateSignature && !string.Equals(
                    signature,
                    BuildSourceSignature(library),
                    StringComparison.Ordinal))
            {
                return false;
            }
            reader.Close();

            using var fileCommand = connection.CreateCommand();
            fileCommand.CommandText = """
SELECT file_path FROM library_files
WHERE library_key = $key ORDER BY ordinal;
""";
            fileCommand.Parameters.AddWithValue("$key", key);
            using var fileReader = fileCommand.ExecuteReader();
            var rows = new List<string>();
            while (fileReader.Read())
            {
                rows.Add(fileReader.GetString(0));
            }
            fileReader.Close();
            // Falls back to the files_json column only when library_files holds no rows for the
            // key. SaveCatalog always writes "[]" there, so the fallback yields files only for
            // rows that no SaveCatalog call has overwritten.
            var rawFiles = rows.Count > 0
                ? rows
                : JsonSerializer.Deserialize<List<string>>(legacyJson) ?? [];
            // ?? binds tighter than ?:, so this reads as (dropMissing ?? validateSignature).
            // TryLoad passes null and true, so it filters. TryLoadFast passes null and false, so
            // it keeps all files. TryLoadStale passes true, so it filters.
            var candidates = dropMissing ?? validateSignature
                ? rawFiles.Where(File.Exists)
                : rawFiles;
            // The result is deduplicated and sorted case-insensitively, so callers get
            // alphabetical order rather than the stored ordinal order.
            files = candidates
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Moves a list read from JSON into library_files. It keeps the stored signature, so
            // later validation is unchanged, but it stores the list after filtering and sets the
            // updated ticks to now. The return value is ignored, and a failed write means the move
            // is tried again on the next load.
            if (rows.Count == 0 && rawFiles.Count > 0)
            {
                SaveCatalog(library, files, signature, DateTime.UtcNow);
            }
            return true;
        }
        catch (Exception exception) when (exception is SqliteException or IOException
            or JsonException or UnauthorizedAccessException)
        {
            files = [];
            return false;
        }
    }

    /// <summary>
    /// Upserts the index row, then clears and rewrites the library's file rows in the same
    /// transaction. Rows keep the input order after case-insensitive dedup, and paths are stored as
    /// full paths. Returns false when a caught error rolls everything back.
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
            command.Parameters.AddWithValue("$files", "[]");
            command.ExecuteNonQuery();

            using (var clear = connection.CreateCommand())
            {
                clear.Transaction = transaction;
                clear.CommandText = "DELETE FROM library_files WHERE library_key = $key;";
                clear.Parameters.AddWithValue("$key", key);
                clear.ExecuteNonQuery();
            }
            using var fileCommand = connection.CreateCommand();
            fileCommand.Transaction = transaction;
            fileCommand.CommandText = """
INSERT INTO library_files(library_key, ordinal, file_path)
VALUES($key, $ordinal, $path);
""";
            fileCommand.Parameters.AddWithValue("$key", key);
            var ordinalParameter = fileCommand.Parameters.Add("$ordinal", SqliteType.Integer);
            var pathParameter = fileCommand.Parameters.Add("$path", SqliteType.Text);
            var ordinal = 0;
            foreach (var file in files.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                ordinalParameter.Value = ordinal++;
                pathParameter.Value = Path.GetFullPath(file);
                fileCommand.ExecuteNonQuery();
            }
            transaction.Commit();
            return true;
        }
        catch (Exception exception) when (exception is SqliteException or IOException
            or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The key is the uppercase hex SHA-256 of name, type, folders and files joined by newlines, 64
    /// characters long. For name "A", type "movie" and folder "D:\M", the input is
    /// "A\nmovie\nD:\M". Any change in name, type, folder order or letter case gives a new key, and
    /// earlier rows are no longer found under it.
    /// </summary>
    public static string GetLibraryKey(MediaLibraryData library)
    {
        var material = string.Join('\n',
            new[] { library.Name, library.Type }
                .Concat(library.Folders ?? [])
                .Concat(library.Files ?? []));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>
    /// Emits one line per folder and per subfolder ("D|PATH|ticks") and one per configured file
    /// ("F|PATH|ticks", where a missing file gets 0). A path that throws becomes "P|PATH|0". Paths
    /// are uppercased and the lines are sorted, so reordering folders in the library does not
    /// change the signature, though it does change the key.
    /// </summary>
    private static string BuildSourceSignature(MediaLibraryData library)
    {
        var signatures = new List<string>();
        foreach (var rawPath in (library.Folders ?? []).Concat(library.Files ?? [])
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var fullPath = Path.GetFullPath(rawPath);
                if (Directory.Exists(fullPath))
                {
                    AddDirectorySignature(signatures, fullPath);
                    // If enumeration throws partway through, the catch below adds a P line while
                    // the D lines already added stay in the signature.
                    foreach (var directory in Directory.EnumerateDirectories(
                        fullPath, "*", SearchOption.AllDirectories))
                    {
                        AddDirectorySignature(signatures, directory);
                    }
                }
                else
                {
                    var updated = File.Exists(fullPath)
                        ? File.GetLastWriteTimeUtc(fullPath).Ticks
                        : 0L;
                    signatures.Add($"F|{fullPath.ToUpperInvariant()}|{updated}");
                }
            }
            catch (Exception exception) when (exception is ArgumentException
                or IOException or UnauthorizedAccessException)
            {
                signatures.Add($"P|{rawPath.Trim().ToUpperInvariant()}|0");
            }
        }
        return string.Join('\n',
            signatures.OrderBy(value => value, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// When the full path or the write time cannot be read, the trimmed path is recorded with ticks
    /// 0, so the signature can still be built and compared.
    /// </summary>
    private static void AddDirectorySignature(ICollection<string> signatures, string path)
    {
        try
        {
            signatures.Add($"D|{Path.GetFullPath(path).ToUpperInvariant()}|"
                + Directory.GetLastWriteTimeUtc(path).Ticks);
        }
        catch (Exception exception) when (exception is ArgumentException
            or IOException or UnauthorizedAccessException)
        {
            signatures.Add($"D|{path.Trim().ToUpperInvariant()}|0");
        }
    }

    private sealed class LibraryIndexEntry
    {
        public string SourceSignature { get; set; } = string.Empty;
        public DateTime UpdatedUtc { get; set; }
        public List<string> Files { get; set; } = [];
    }
}
