/*
 * Creates, lists, validates and restores backup snapshots of the catalog database, the session
 * file and the data files. Each snapshot is a zip archive with a manifest recording every entry's
 * length and SHA-256. Creation fills a pending folder, archives it, checks the archive again and
 * only then renames it into place. Restore validates and extracts a snapshot into a temporary
 * folder and takes a pre-restore safety snapshot. It then either replaces everything with the
 * library host stopped or merges one scope (progress, playlists, one media, settings, metadata).
 * One process-wide semaphore serializes create, restore and portable import, and remaps keep media
 * IDs pointing at their current files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using FusePlayer.Models;

namespace FusePlayer.Services;

public sealed partial class QuabenorBackupService
{
    /// <summary>
    /// Single-permit semaphore, static so every instance shares it. CreateAsync, RestoreAsync and
    /// ImportPortableTransferAsync each hold it for their whole run, so only one runs at a time.
    /// Code already inside calls CreateCore directly, because SemaphoreSlim is not reentrant and a
    /// second WaitAsync from the same flow would wait forever.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Indented output and case-insensitive property matching, shared by preferences, manifests,
    /// session rewrites and metadata reads.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// Captured once when the type initializes, so later changes to StorageRootService.Root are not
    /// seen by these paths.
    /// </summary>
    private static readonly string DataDirectory = StorageRootService.Root;
    private static readonly string PreferencesPath = Path.Combine(
        DataDirectory,
        "backup-preferences.json");
    /// <summary>
    /// Used whenever the preferences name no directory; see GetDirectory.
    /// </summary>
    private static readonly string DefaultDirectory = StorageRootService.BackupsRoot;
    /// <summary>
    /// The Settings scope copies every saved session property whose name is NOT in this set. Media,
    /// playlist, library and progress state therefore stays as it is now. Names match
    /// case-insensitively.
    /// </summary>
    private static readonly HashSet<string> NonSettingSessionProperties = new(
        StringComparer.OrdinalIgnoreCase)
    {
        "MediaStateRevision", "CustomPlaylists", "Libraries", "Playlist",
        "SelectedIndex", "PlaylistVisible", "PendingLibrarySynchronization",
        "LibraryFolders", "LibraryFolderPickerPath", "SelectedLibraryName",
        "LibraryMediaProgress", "RecentMedia", "RecentMediaLastOpenedUtc",
        "MediaPlaybackPreferences", "LastMediaLocation",
        "LastMediaPositionMilliseconds", "ReorderTestLibrariesProvisioned",
        "TemporaryTestPlaylistsProvisioned"
    };
    /// <summary>
    /// Session properties copied by the Playlists scope, alongside the custom_playlists and
    /// playlist_media tables replaced in RestoreDatabaseTables.
    /// </summary>
    private static readonly HashSet<string> PlaylistSessionProperties = new(
        StringComparer.OrdinalIgnoreCase)
    {
        "CustomPlaylists", "TemporaryTestPlaylistsProvisioned",
        "PlaylistSortOptions", "PlaylistMediaSortCriterion",
        "PlaylistMediaSortDescending", "PlaylistOverviewSortCriterion",
        "PlaylistOverviewSortDescending", "PlaylistUsesGridView",
        "PlaylistGridColumns", "PlaylistDisplayMode"
    };
    /// <summary>
    /// Session properties copied by the Progress scope, alongside the media_progress table and the
    /// watch history.
    /// </summary>
    private static readonly HashSet<string> ProgressSessionProperties = new(
        StringComparer.OrdinalIgnoreCase)
    {
        "LibraryMediaProgress", "RecentMedia", "RecentMediaLastOpenedUtc",
        "LastMediaLocation", "LastMediaPositionMilliseconds"
    };

    /// <summary>
    /// Set once a full or scoped restore or a portable import has written its data. Nothing in this
    /// class resets it, so it stays true for the rest of the process.
    /// </summary>
    public static bool RestorationAppliedThisProcess { get; private set; }
    /// <summary>
    /// Full path of the snapshot being restored, written before RestoreAsync waits for Gate and
    /// cleared in its finally. CleanupRetention reads it, so a backup already holding Gate when the
    /// restore starts still skips that file. Volatile because writer and reader run on different
    /// threads.
    /// </summary>
    private static string? _restoringSnapshotPath;
    /// <summary>
    /// CurrentCount is 0 exactly while some operation holds Gate's one permit.
    /// </summary>
    public static bool IsBusy => Gate.CurrentCount == 0 || RestorationInProgress;

    /// <summary>
    /// A missing file gives defaults. Unreadable files, malformed JSON, or a directory that
    /// Normalize's GetFullPath rejects (ArgumentException, NotSupportedException) are traced and
    /// also give defaults, so callers always get an object. A JSON literal null deserializes to
    /// null and falls back the same way.
    /// </summary>
    public static QuabenorBackupPreferences LoadPreferences()
    {
        try
        {
            if (!File.Exists(PreferencesPath))
                return new QuabenorBackupPreferences();
            return Normalize(JsonSerializer.Deserialize<QuabenorBackupPreferences>(
                File.ReadAllText(PreferencesPath), JsonOptions) ?? new QuabenorBackupPreferences());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or JsonException or ArgumentException
                                   or NotSupportedException)
        {
            UiPerformanceTrace.Event("BACKUP_SETTINGS_RECOVERY", ex.Message);
            return new QuabenorBackupPreferences();
        }
    }

    /// <summary>
    /// Normalize runs first, so an invalid directory throws before anything is written. The JSON
    /// goes to a ".pending" sibling that is then moved over the real file, so an interrupted write
    /// leaves the previous preferences intact. The finally removes the pending file when the write
    /// or the move failed.
    /// </summary>
    public static void SavePreferences(QuabenorBackupPreferences preferences)
    {
        preferences = Normalize(preferences);
        Directory.CreateDirectory(DataDirectory);
        var target = PreferencesPath + ".pending";
        try
        {
            File.WriteAllText(target, JsonSerializer.Serialize(preferences, JsonOptions));
            File.Move(target, PreferencesPath, true);
        }
        finally { if (File.Exists(target)) File.Delete(target); }
    }

    /// <summary>
    /// An unknown frequency becomes weekly, the retention stays within the 1–100 the settings page
    /// accepts, and a chosen directory is made absolute (an invalid one throws here).
    /// </summary>
    private static QuabenorBackupPreferences Normalize(QuabenorBackupPreferences preferences)
    {
        if (preferences.Frequency is not ("disabled" or "daily" or "weekly"))
            preferences.Frequency = "weekly";
        // Example: a stored retention of 0 becomes 1, and 250 becomes 100.
        preferences.RetentionCount = Math.Clamp(preferences.RetentionCount, 1, 100);
        // Blank means "use DefaultDirectory" and is stored as empty. Otherwise the trimmed text is
        // resolved against the current directory when relative, so " Backups " becomes an absolute
        // path ending in Backups.
        preferences.DirectoryPath = string.IsNullOrWhiteSpace(preferences.DirectoryPath)
            ? string.Empty
            : Path.GetFullPath(preferences.DirectoryPath.Trim());
        return preferences;
    }

    /// <summary>
    /// Blank or absent preferences give DefaultDirectory; anything else is made absolute. The
    /// directory is not created here; CreateCore does that.
    /// </summary>
    public static string GetDirectory(QuabenorBackupPreferences? preferences = null)
    {
        return string.IsNullOrWhiteSpace(preferences?.DirectoryPath)
            ? DefaultDirectory
            : Path.GetFullPath(preferences.DirectoryPath);
    }

    /// <summary>
    /// Reads only each archive's manifest, not the checksums. It keeps archives marked Validated
    /// with FormatVersion 1. Unreadable or corrupt archives are traced and skipped. An error while
    /// enumerating the directory ends the scan but keeps what was found so far.
    /// </summary>
    public static IReadOnlyList<(string Path, QuabenorBackupManifest Manifest)> List(
        QuabenorBackupPreferences? preferences = null)
    {
        var directory = GetDirectory(preferences ?? LoadPreferences());
        if (!Directory.Exists(directory))
            return Array.Empty<(string Path, QuabenorBackupManifest Manifest)>();

        var snapshots = new List<(string Path, QuabenorBackupManifest Manifest)>();
        try
        {
            // Only the published extension is enumerated, so the ".pending-" zip and folder of a
            // running backup are never listed.
            foreach (var path in Directory.EnumerateFiles(directory, "*.fuzebackup"))
            {
                try
                {
                    using var archive = ZipFile.OpenRead(path);
                    var manifest = ReadManifest(archive);
                    // A null manifest means the archive has no manifest.json; such files are
                    // skipped without a trace event.
                    if (manifest?.Validated == true && manifest.FormatVersion == 1)
                        snapshots.Add((path, manifest));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                           or InvalidDataException or JsonException)
                {
                    UiPerformanceTrace.Event("BACKUP_VALIDATION_FAILED",
                        "file=" + Path.GetFileName(path) + " error=" + ex.Message);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            UiPerformanceTrace.Event("BACKUP_LIST_FAILED", ex.Message);
        }

        // Newest first by CreatedUtc. CleanupRetention's Skip(count) depends on this order to keep
        // the most recent snapshots.
        return snapshots.OrderByDescending(item => item.Manifest.CreatedUtc).ToArray();
    }

    /// <summary>
    /// Waits for Gate outside the try block. A cancelled wait therefore throws without reaching the
    /// finally, which would otherwise release a permit never taken. Only manual backups appear as a
    /// visible background operation; automatic and other kinds run without one.
    /// </summary>
    public async Task<(string Path, QuabenorBackupManifest Manifest)> CreateAsync(
        QuabenorBackupKind kind, string reason, CancellationToken cancellation = default)
    {
        await Gate.WaitAsync(cancellation).ConfigureAwait(false);
        BackgroundTaskScheduler.OperationHandle? operation = null;
        try
        {
            if (kind == QuabenorBackupKind.Manual)
            {
                operation = BackgroundTaskScheduler.Shared.BeginOperation(
                    $"backup:manual:{Guid.NewGuid():N}", "backup.manual",
                    "Sauvegarde manuelle", BackgroundWorkPriority.UserSynchronization);
                operation.Report("Création et validation du snapshot");
            }
            // CreateCore is synchronous file and SQLite work, so it runs on the thread pool. If
            // the token is already cancelled, the task is cancelled and the
            // OperationCanceledException reaches the catch below.
            var result = await Task.Run(
                () => CreateCore(kind, reason, cancellation), cancellation).ConfigureAwait(false);
            operation?.Complete();
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported separately from failure, then rethrown to the caller.
            operation?.Cancelled();
            throw;
        }
        catch (Exception ex)
        {
            operation?.Fail(ex.Message);
            throw;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Due means no Automatic snapshot younger than the interval exists in the configured
    /// directory. Example: weekly with the last automatic snapshot 3 days old does nothing, while 8
    /// days old creates one. Pre-restore and manual snapshots do not count.
    /// </summary>
    public async Task CreateScheduledIfDueAsync(CancellationToken cancellation = default)
    {
        // A running backup, restore or import defers the schedule to a later call.
        if (IsBusy) return;
        // The IsBusy check does not hold Gate. If another operation starts after it, CreateAsync
        // still waits its turn rather than running alongside it.
        var preferences = LoadPreferences();
        if (preferences.Frequency == "disabled") return;
        var interval = preferences.Frequency == "daily"
            ? TimeSpan.FromDays(1) : TimeSpan.FromDays(7);
        if (List(preferences).Any(item => item.Manifest.Kind == QuabenorBackupKind.Automatic &&
                                          DateTime.UtcNow - item.Manifest.CreatedUtc < interval))
            return;
        await CreateAsync(QuabenorBackupKind.Automatic, "Fréquence programmée", cancellation)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Must run with Gate held by the caller. The catalog is copied with SQLite's backup API and
    /// checked, then the session and optional data files and user-edited artwork are copied into a
    /// pending folder. That folder is zipped with a manifest, re-validated, and renamed to the
    /// final name. Only automatic and pre-operation kinds trigger retention cleanup afterwards.
    /// </summary>
    private static (string Path, QuabenorBackupManifest Manifest) CreateCore(
        QuabenorBackupKind kind, string reason, CancellationToken cancellation)
    {
        var preferences = LoadPreferences();
        var directory = GetDirectory(preferences);
        Directory.CreateDirectory(directory);
        // Id and CreatedUtc come from the manifest's own initial values and name both the pending
        // files and the final "yyyyMMdd-HHmmss-<id>.fuzebackup".
        var manifest = new QuabenorBackupManifest
        {
            Kind = kind,
            Reason = reason,
            FuseVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown"
        };
        // Both pending names sit inside the backup directory with the ".pending-" prefix. That is
        // the prefix DeleteOwnedTemporaryDirectory accepts for a direct child of this directory.
        var temporaryDirectory = Path.Combine(directory, ".pending-" + manifest.Id);
        var archivePath = Path.Combine(directory, ".pending-" + manifest.Id + ".zip");
        var finalPath = Path.Combine(
            directory,
            $"{manifest.CreatedUtc:yyyyMMdd-HHmmss}-{manifest.Id}.fuzebackup");

        UiPerformanceTrace.Event("BACKUP_START", $"id={manifest.Id} kind={kind} reason={reason}");
        try
        {
            cancellation.ThrowIfCancellationRequested();
            Directory.CreateDirectory(temporaryDirectory);
            var databasePath = Path.Combine(temporaryDirectory, "catalog.db");
            // Ensures a catalog exists so a first-run backup still has a database to copy.
            QuabenorCatalogDatabase.EnsureCreated();
            using (var source = QuabenorCatalogDatabase.OpenConnection())
            using (var destination = OpenDatabase(databasePath, SqliteOpenMode.ReadWriteCreate))
            {
                // The online backup API copies a consistent image even while the live catalog is
                // in use. user_version is read from the source and stored as the schema version in
                // the manifest.
                source.BackupDatabase(destination);
                using var version = source.CreateCommand();
                version.CommandText = "PRAGMA user_version;";
                manifest.DatabaseSchemaVersion = Convert.ToInt32(version.ExecuteScalar());
            }
            // A copy that fails quick_check aborts the backup before anything is archived.
            VerifyDatabase(databasePath);
            // The session is the one mandatory data file: the backup throws when neither
            // session.json nor its .bak parses as a JSON object.
            CopyValidSession(Path.Combine(temporaryDirectory, "session.json"));
            // Optional files are simply absent from the snapshot when missing now. On a full
            // restore, RestoreOptionalFile then keeps the live copy, while
            // RestorePreviousFileState deletes the live metadata files.
            CopyIfExists(PreferencesPath, Path.Combine(temporaryDirectory, "backup-preferences.json"));
            CopyIfExists(QuabenorStoragePaths.PreferencesPath,
                Path.Combine(temporaryDirectory, "storage-preferences.json"));
            CopyIfExists(Path.Combine(DataDirectory, "tmdb-token.dat"),
                Path.Combine(temporaryDirectory, "tmdb-token.dat"));
            CopyIfExists(Path.Combine(DataDirectory, "metadata", "library-index.json"),
                Path.Combine(temporaryDirectory, "library-index.json"));
            CopyIfExists(Path.Combine(DataDirectory, "metadata", "tmdb-metadata.json"),
                Path.Combine(temporaryDirectory, "tmdb-metadata.json"));
            CopyIfExists(Path.Combine(DataDirectory, "metadata", "tmdb-series-seasons.json"),
                Path.Combine(temporaryDirectory, "tmdb-series-seasons.json"));
            CopyIfExists(Path.Combine(DataDirectory, "metadata", "sync-problems.json"),
                Path.Combine(temporaryDirectory, "sync-problems.json"));
            CopyIfExists(Path.Combine(DataDirectory, "metadata", "sync-problems-ignored.json"),
                Path.Combine(temporaryDirectory, "sync-problems-ignored.json"));
            // Reads the copies in the pending folder rather than the live files, so the collected
            // artwork matches exactly the catalog, session and seasons stored in this snapshot.
            CollectUserArtwork(databasePath, Path.Combine(temporaryDirectory, "session.json"),
                Path.Combine(temporaryDirectory, "tmdb-series-seasons.json"), temporaryDirectory,
                manifest);
            // Last cancellation point: after it the archive is written and published without
            // further checks of the token.
            cancellation.ThrowIfCancellationRequested();

            // Each pending file becomes a flat entry named by its file name. Its uncompressed
            // length and SHA-256 are recorded first, then it is compressed with Fastest.
            using (var archive = ZipFile.Open(archivePath, ZipArchiveMode.Create))
            {
                foreach (var file in Directory.EnumerateFiles(temporaryDirectory))
                {
                    var name = Path.GetFileName(file);
                    manifest.Files.Add(new QuabenorBackupFile
                    {
                        Name = name,
                        Length = new FileInfo(file).Length,
                        Sha256 = HashFile(file)
                    });
                    archive.CreateEntryFromFile(file, name, CompressionLevel.Fastest);
                }
                // Total of the uncompressed file lengths; manifest.json itself is not counted or
                // listed in Files.
                manifest.ContentSizeBytes = manifest.Files.Sum(file => file.Length);
                // Set before serializing, so the manifest written last is the one Validate and
                // List accept.
                manifest.Validated = true;
                using var stream = archive.CreateEntry("manifest.json", CompressionLevel.Fastest).Open();
                JsonSerializer.Serialize(stream, manifest, JsonOptions);
            }

            // The closed archive is reopened and every entry's length and hash rechecked, so a
            // truncated or damaged zip never receives the .fuzebackup name.
            Validate(archivePath);
            // Move without overwrite: an existing file of the same name makes the backup fail with
            // IOException instead of replacing it.
            File.Move(archivePath, finalPath);
            UiPerformanceTrace.Event("BACKUP_COMPLETE",
                $"id={manifest.Id} bytes={new FileInfo(finalPath).Length}");
            // Manual snapshots skip the retention pass, and CleanupRetention never selects them.
            if (kind != QuabenorBackupKind.Manual)
                CleanupRetention(directory, preferences.RetentionCount);
            return (finalPath, manifest);
        }
        catch (Exception ex)
        {
            // Every failure, cancellation included, is traced with the snapshot id and full
            // exception text and then rethrown.
            UiPerformanceTrace.Event("BACKUP_VALIDATION_FAILED", $"id={manifest.Id} error={ex}");
            throw;
        }
        finally
        {
            // The pending zip exists here only if publishing did not happen. Cleanup errors are
            // traced rather than thrown, so they cannot replace the exception already in flight.
            try
            {
                if (File.Exists(archivePath)) File.Delete(archivePath);
                DeleteOwnedTemporaryDirectory(temporaryDirectory, directory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                UiPerformanceTrace.Event("BACKUP_TEMP_CLEANUP_FAILED", ex.Message);
            }
        }
    }
    /// <summary>
    /// Throws InvalidDataException when there is no manifest, the format is not 1, the manifest is
    /// not marked validated, or it lists no files. It also throws when a name has a directory part,
    /// an entry is missing, or an entry's uncompressed length or SHA-256 differs. Archive entries
    /// not listed in the manifest are not examined.
    /// </summary>
    public static QuabenorBackupManifest Validate(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        var manifest = ReadManifest(archive)
            ?? throw new InvalidDataException("Manifeste absent.");
        if (manifest.FormatVersion != 1 || !manifest.Validated || manifest.Files.Count == 0)
            throw new InvalidDataException("Format de sauvegarde non compatible.");
        foreach (var expected in manifest.Files)
        {
            // A name like "sub/catalog.db" differs from its file name and is rejected, so every
            // listed entry extracts directly into the target folder.
            if (Path.GetFileName(expected.Name) != expected.Name)
                throw new InvalidDataException("Chemin de sauvegarde invalide.");
            var entry = archive.GetEntry(expected.Name)
                ?? throw new InvalidDataException("Fichier manquant : " + expected.Name);
            using var stream = entry.Open();
            // Hashing streams the decompressed entry and produces uppercase hex; the comparison
            // below ignores case.
            var sha = Convert.ToHexString(SHA256.HashData(stream));
            if (entry.Length != expected.Length ||
                !string.Equals(sha, expected.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Checksum invalide : " + expected.Name);
        }
        return manifest;
    }

    /// <summary>
    /// session.json is tried first, then session.json.bak, and the first whose root is a JSON
    /// object is copied. A parse failure moves on to the next candidate, while I/O errors
    /// propagate. If neither qualifies, the backup fails.
    /// </summary>
    private static void CopyValidSession(string target)
    {
        foreach (var source in new[]
        {
            Path.Combine(DataDirectory, "session.json"),
            Path.Combine(DataDirectory, "session.json.bak")
        })
        {
            if (!File.Exists(source)) continue;
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(source));
                if (document.RootElement.ValueKind != JsonValueKind.Object) continue;
                File.Copy(source, target);
                return;
            }
            catch (JsonException) { }
        }
        throw new InvalidDataException("Aucune session Quabenor valide à sauvegarder.");
    }

    /// <summary>
    /// Null when the archive has no manifest.json. Deserialization errors propagate to the caller.
    /// </summary>
    private static QuabenorBackupManifest? ReadManifest(ZipArchive archive)
    {
        var entry = archive.GetEntry("manifest.json");
        if (entry is null) return null;
        using var stream = entry.Open();
        return JsonSerializer.Deserialize<QuabenorBackupManifest>(stream, JsonOptions);
    }

    /// <summary>
    /// Pooling is off, so disposing the connection closes the file. That lets the temporary folders
    /// holding these copies be deleted right after use. DefaultTimeout is the command timeout in
    /// seconds.
    /// </summary>
    private static SqliteConnection OpenDatabase(string path, SqliteOpenMode mode)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = mode,
            Pooling = false,
            DefaultTimeout = 30
        }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// quick_check returns the single value "ok" when it finds no problem. Any other text, or no
    /// result, throws.
    /// </summary>
    private static void VerifyDatabase(string path)
    {
        using var connection = OpenDatabase(path, SqliteOpenMode.ReadOnly);
        using var check = connection.CreateCommand();
        check.CommandText = "PRAGMA quick_check;";
        if (!string.Equals(check.ExecuteScalar()?.ToString(), "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("La copie SQLite est invalide.");
    }

    private static void CopyIfExists(string source, string target)
    {
        if (File.Exists(source)) File.Copy(source, target);
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the file, the same form Validate computes for archive entries.
    /// </summary>
    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Copies only user-chosen images into the pending folder and records each original path and
    /// entry name in the manifest. These are poster and backdrop paths whose metadata flags them as
    /// user-edited, playlist custom images from the session copy, and user-edited season posters.
    /// </summary>
    private static void CollectUserArtwork(
        string databasePath, string sessionPath, string seasonsPath,
        string temporaryDirectory, QuabenorBackupManifest manifest)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Skips blank paths, files missing now, and paths already copied (compared ignoring case),
        // so an image used twice is stored once.
        void Copy(string? path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || !seen.Add(path)) return;
            // The extension includes its dot and is kept only when 2 to 8 characters long and made
            // of letters, digits and dots. Example: ".jpg" is kept, while a path with no extension
            // or an extension containing "-" gets ".img".
            var extension = Path.GetExtension(path);
            if (extension is not { Length: >= 2 and <= 8 } ||
                extension.Any(character => !char.IsLetterOrDigit(character) && character != '.'))
                extension = ".img";
            // The entry name is a hash of the path string, not of the image bytes, so one path
            // always maps to one name and different paths to different names.
            var name = "artwork-" + Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(path))).ToLowerInvariant() + extension;
            File.Copy(path, Path.Combine(temporaryDirectory, name));
            manifest.Artwork.Add(new QuabenorBackupArtwork { OriginalPath = path, EntryName = name });
        }

        using (var connection = OpenDatabase(databasePath, SqliteOpenMode.ReadOnly))
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT payload FROM media_metadata;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                try
                {
                    var metadata = JsonSerializer.Deserialize<TmdbMediaMetadata>(
                        reader.GetString(0), JsonOptions);
                    // Rows whose payload is malformed JSON are skipped by the catch below; a
                    // literal null payload is skipped here.
                    if (metadata is null) continue;
                    if (metadata.UserEditedFields.HasFlag(TmdbMediaEditedFields.Poster))
                        Copy(metadata.PosterLocalPath);
                    if (metadata.UserEditedFields.HasFlag(TmdbMediaEditedFields.Backdrop))
                        Copy(metadata.BackdropLocalPath);
                }
                catch (JsonException) { }
            }
        }

        // CopyValidSession already guaranteed this copy exists and has an object root.
        using var sessionDocument = JsonDocument.Parse(File.ReadAllText(sessionPath));
        var root = sessionDocument.RootElement;
        if (root.TryGetProperty("CustomPlaylists", out var playlists) &&
            playlists.ValueKind == JsonValueKind.Array)
        {
            foreach (var playlist in playlists.EnumerateArray())
            {
                if (playlist.TryGetProperty("CustomImagePath", out var image) &&
                    image.ValueKind == JsonValueKind.String)
                    Copy(image.GetString());
            }
        }
        // The seasons copy exists only if the live file existed when copying; otherwise season
        // posters are not collected.
        if (File.Exists(seasonsPath) &&
            JsonSerializer.Deserialize<Dictionary<string, List<TmdbSeriesSeasonMetadata>>>(
                File.ReadAllText(seasonsPath), JsonOptions) is { } seasonsByIdentity)
        {
            foreach (var season in seasonsByIdentity.Values.SelectMany(items => items))
                if (season.IsUserEdited) Copy(season.PosterLocalPath);
        }
    }

    /// <summary>
    /// Rewrites the poster, backdrop and episode still of the catalogue (of one media when mediaId
    /// is given) in the payload and the summary payload, for each path that replace maps to a new
    /// one. The poster_path and backdrop_path columns take the payload's values.
    /// </summary>
    internal static void RewriteArtworkPaths(Func<string, string?> replace, string? mediaId = null)
    {
        using (var connection = QuabenorCatalogDatabase.OpenConnection())
        using (var transaction = connection.BeginTransaction())
        using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            // With a media id, only the metadata row joined to that id through media_entities is
            // selected; otherwise every metadata row is.
            select.CommandText = mediaId is not null
                ? """
SELECT m.file_path, m.payload, m.summary_payload
FROM media_metadata AS m JOIN media_entities AS e
ON e.file_path=m.file_path WHERE e.media_id=$id;
"""
                : "SELECT file_path, payload, summary_payload FROM media_metadata;";
            if (mediaId is not null)
                select.Parameters.AddWithValue("$id", mediaId!);
            var updates = new List<(string Path, string Payload, string Summary, string? Poster, string? Backdrop)>();
            // Each of the three fields is rewritten only when it holds a string and replace
            // returns non-null for it. A null document, such as an empty summary, reports no
            // change.
            bool Rewrite(JsonObject? document)
            {
                var changed = false;
                foreach (var field in new[] { "PosterLocalPath", "BackdropLocalPath", "EpisodeStillLocalPath" })
                    if (document?[field] is JsonValue value && value.TryGetValue<string>(out var path)
                        && replace(path) is { } newPath)
                    {
                        document[field] = newPath;
                        changed = true;
                    }
                return changed;
            }
            // Changed rows are gathered while reading and written only after the reader is
            // disposed.
            using (var reader = select.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Rows whose payload is not a JSON object are left untouched.
                    if (JsonNode.Parse(reader.GetString(1)) is not JsonObject payload) continue;
                    // An empty summary (the cards then read the payload) stays empty.
                    var summaryText = reader.GetString(2);
                    var summary = summaryText.Length == 0 ? null : JsonNode.Parse(summaryText) as JsonObject;
                    // | rather than ||, so both documents are rewritten.
                    if (Rewrite(payload) | Rewrite(summary))
                        updates.Add((reader.GetString(0), payload.ToJsonString(), summary?.ToJsonString() ?? summaryText,
                            payload["PosterLocalPath"]?.GetValue<string>(), payload["BackdropLocalPath"]?.GetValue<string>()));
                }
            }
            // The poster and backdrop columns are set from the rewritten payload, with absent
            // values stored as NULL.
            foreach (var update in updates)
            {
                using var write = connection.CreateCommand();
                write.Transaction = transaction;
                write.CommandText = """
UPDATE media_metadata SET payload=$payload, summary_payload=$summary, poster_path=$poster,
    backdrop_path=$backdrop WHERE file_path=$path;
""";
                write.Parameters.AddWithValue("$payload", update.Payload);
                write.Parameters.AddWithValue("$summary", update.Summary);
                write.Parameters.AddWithValue("$poster", (object?)update.Poster ?? DBNull.Value);
                write.Parameters.AddWithValue("$backdrop", (object?)update.Backdrop ?? DBNull.Value);
                write.Parameters.AddWithValue("$path", update.Path);
                write.ExecuteNonQuery();
            }
            // One transaction: either every collected row is updated or none is.
            transaction.Commit();
        }
    }

    /// <summary>
    /// The manifest id and every entry name must be plain file names, because they form paths under
    /// restored-artwork/&lt;id&gt;. Media and Playlists scopes first narrow the copied artwork to
    /// the current catalog's paths for that media or for the playlists. Each copied image's
    /// original path then maps to its new location. Metadata and Media rewrite catalog artwork,
    /// Metadata and Playlists rewrite playlist images in the catalog and session, and Metadata
    /// alone rewrites season posters.
    /// </summary>
    private static void RestoreUserArtwork(
        string temporaryDirectory, QuabenorBackupManifest manifest,
        QuabenorRestoreScope scope, string? mediaId, string sessionPath)
    {
        // A snapshot without user artwork leaves every path untouched.
        if (manifest.Artwork.Count == 0) return;
        if (!IsPlainFileName(manifest.Id) ||
            manifest.Artwork.Any(artwork => !IsPlainFileName(artwork.EntryName)))
            throw new InvalidDataException("Chemin de sauvegarde invalide.");

        HashSet<string>? scopedPaths = null;
        if (scope == QuabenorRestoreScope.Media)
        {
            scopedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
SELECT m.poster_path, m.backdrop_path FROM media_metadata AS m
JOIN media_entities AS e ON e.file_path=m.file_path
WHERE e.media_id=$id;
""";
            // The Media scope requires a media id; the RestoreAsync caller supplies it for that
            // scope.
            command.Parameters.AddWithValue("$id", mediaId!);
            using var reader = command.ExecuteReader();
            // Only the first joined row contributes paths; no row leaves the set empty, so nothing
            // is copied.
            if (reader.Read())
            {
                if (!reader.IsDBNull(0)) scopedPaths.Add(reader.GetString(0));
                if (!reader.IsDBNull(1)) scopedPaths.Add(reader.GetString(1));
            }
        }
        else if (scope == QuabenorRestoreScope.Playlists)
        {
            scopedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT payload FROM custom_playlists;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var path = JsonNode.Parse(reader.GetString(0)) is JsonObject playlist
                    ? playlist["CustomImagePath"]?.GetValue<string>() : null;
                if (!string.IsNullOrWhiteSpace(path)) scopedPaths.Add(path);
            }
        }

        // One folder per snapshot id: restoring the same snapshot again overwrites the same file
        // names through AtomicCopy instead of piling up copies.
        var restoredDirectory = Path.Combine(
            DataDirectory, "restored-artwork", manifest.Id);
        var replacements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var artwork in manifest.Artwork)
        {
            // Original paths are matched ignoring case, like the set itself.
            if (scopedPaths is not null && !scopedPaths.Contains(artwork.OriginalPath))
                continue;
            var destination = Path.Combine(restoredDirectory, artwork.EntryName);
            AtomicCopy(Path.Combine(temporaryDirectory, artwork.EntryName), destination);
            replacements[artwork.OriginalPath] = destination;
        }

        if (scope is QuabenorRestoreScope.Metadata or QuabenorRestoreScope.Media)
            RewriteArtworkPaths(path => replacements.GetValueOrDefault(path),
                scope == QuabenorRestoreScope.Media ? mediaId : null);

        if (scope is QuabenorRestoreScope.Metadata or QuabenorRestoreScope.Playlists)
        {
            using (var connection = QuabenorCatalogDatabase.OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                var updates = new List<(string Id, string Payload)>();
                using (var read = connection.CreateCommand())
                {
                    read.Transaction = transaction;
                    read.CommandText = "SELECT playlist_id, payload FROM custom_playlists;";
                    using var reader = read.ExecuteReader();
                    while (reader.Read())
                    {
                        if (JsonNode.Parse(reader.GetString(1)) is not JsonObject playlist)
                            continue;
                        var path = playlist["CustomImagePath"]?.GetValue<string>();
                        if (path is not null && replacements.TryGetValue(path, out var replacement))
                        {
                            playlist["CustomImagePath"] = replacement;
                            updates.Add((reader.GetString(0), playlist.ToJsonString()));
                        }
                    }
                }
                foreach (var update in updates)
                {
                    using var write = connection.CreateCommand();
                    write.Transaction = transaction;
                    write.CommandText = "UPDATE custom_playlists SET payload=$payload WHERE playlist_id=$id;";
                    write.Parameters.AddWithValue("$payload", update.Payload);
                    write.Parameters.AddWithValue("$id", update.Id);
                    write.ExecuteNonQuery();
                }
                transaction.Commit();
            }

            // The session keeps its own CustomPlaylists copy, so its image paths are rewritten
            // too, through a pending file then a move over the session.
            if (File.Exists(sessionPath) &&
                JsonNode.Parse(File.ReadAllText(sessionPath)) is JsonObject session &&
                session["CustomPlaylists"] is JsonArray customPlaylists)
            {
                foreach (var playlist in customPlaylists.OfType<JsonObject>())
                {
                    var path = playlist["CustomImagePath"]?.GetValue<string>();
                    if (path is not null && replacements.TryGetValue(path, out var replacement))
                        playlist["CustomImagePath"] = replacement;
                }
                var pending = sessionPath + ".restore-pending";
                File.WriteAllText(pending, session.ToJsonString(JsonOptions));
                File.Move(pending, sessionPath, true);
            }
        }

        // Seasons are rewritten only for the Metadata scope, and the file is rewritten only when
        // at least one user-edited poster was remapped.
        if (scope == QuabenorRestoreScope.Metadata)
        {
            var seasonPath = Path.Combine(DataDirectory, "metadata", "tmdb-series-seasons.json");
            if (File.Exists(seasonPath) &&
                JsonSerializer.Deserialize<Dictionary<string, List<TmdbSeriesSeasonMetadata>>>(
                    File.ReadAllText(seasonPath), JsonOptions) is { } seasonsByIdentity)
            {
                var changed = false;
                foreach (var season in seasonsByIdentity.Values.SelectMany(items => items))
                {
                    if (!season.IsUserEdited || season.PosterLocalPath is null) continue;
                    if (!replacements.TryGetValue(season.PosterLocalPath, out var newPath)) continue;
                    season.PosterLocalPath = newPath;
                    changed = true;
                }
                if (changed)
                {
                    var pending = seasonPath + ".restore-pending";
                    File.WriteAllText(pending, JsonSerializer.Serialize(
                        seasonsByIdentity, JsonOptions));
                    File.Move(pending, seasonPath, true);
                }
            }
        }
    }

    /// <summary>
    /// Holds Gate, takes a PreOperation backup with CreateCore, then sets the restoration flag and
    /// stops the library host before applying the plan. If applying fails after the host was
    /// stopped, the host is restarted and the exception rethrown. On success the host is not
    /// restarted here.
    /// </summary>
    internal async Task<QuabenorPortableTransfer.ImportResult> ImportPortableTransferAsync(
        QuabenorPortableTransfer.Plan plan, SessionStore sessions, CancellationToken cancellation)
    {
        await Gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                var backup = CreateCore(QuabenorBackupKind.PreOperation, "Avant transfert de PC", cancellation);
                UiPerformanceTrace.Event("PORTABLE_TRANSFER_PREBACKUP_COMPLETE", "id=" + backup.Manifest.Id);
                // After the backup is on disk, a cancellation still aborts before anything live
                // changes.
                cancellation.ThrowIfCancellationRequested();
                RestorationInProgress = true;
                var hostStopped = false;
                try
                {
                    hostStopped = QuiesceLibraryHost();
                    var result = QuabenorPortableTransfer.Apply(plan, sessions, cancellation);
                    RestorationAppliedThisProcess = true;
                    UiPerformanceTrace.Event("PORTABLE_TRANSFER_COMPLETE",
                        $"imported={result.Imported} retained_at_commit={result.Retained}");
                    return result;
                }
                catch when (hostStopped) { RestartLibraryHost(); throw; }
                finally { RestorationInProgress = false; }
            }, cancellation).ConfigureAwait(false);
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// The snapshot path is published before waiting for Gate, so a backup already running its
    /// retention pass keeps this file. acquired makes the finally release Gate only after a
    /// successful wait. Without it, a cancelled wait would release a permit it never took and let
    /// two operations in at once.
    /// </summary>
    public async Task RestoreAsync(
        string snapshotPath, QuabenorRestoreScope scope, string? mediaId = null,
        CancellationToken cancellation = default)
    {
        Volatile.Write(ref _restoringSnapshotPath, Path.GetFullPath(snapshotPath));
        var acquired = false;
        BackgroundTaskScheduler.OperationHandle? operation = null;
        try
        {
            await Gate.WaitAsync(cancellation).ConfigureAwait(false);
            acquired = true;
            operation = BackgroundTaskScheduler.Shared.BeginOperation(
                $"backup:restore:{Guid.NewGuid():N}", "backup.restore",
                "Restauration — " + scope,
                BackgroundWorkPriority.UserSynchronization);
            operation.Report("Validation et restauration");
            // RestoreCore runs on the thread pool while Gate stays held; its exceptions are
            // reported on the operation by the catches below.
            await Task.Run(() => RestoreCore(snapshotPath, scope, mediaId, cancellation), cancellation)
                .ConfigureAwait(false);
            operation.Complete();
        }
        catch (OperationCanceledException)
        {
            operation?.Cancelled();
            throw;
        }
        catch (Exception ex)
        {
            operation?.Fail(ex.Message);
            throw;
        }
        finally
        {
            // The path is cleared even on failure, so later retention passes may delete this
            // snapshot again.
            Volatile.Write(ref _restoringSnapshotPath, null);
            if (acquired) Gate.Release();
        }
    }

    /// <summary>
    /// Runs with Gate held. The snapshot is validated and extracted into a temporary folder, and a
    /// safety snapshot of the current state is taken before anything live changes. All replaces
    /// the catalog and the data files with the library host stopped; the other scopes restore
    /// their tables and session properties only.
    /// </summary>
    private static void RestoreCore(
        string snapshotPath, QuabenorRestoreScope scope, string? mediaId, CancellationToken cancellation)
    {
        // Validate rejects a damaged snapshot before any temporary folder is created.
        var manifest = Validate(snapshotPath);
        // A fresh random folder under the system temp path. Its "quabenor-restore-" prefix is one
        // DeleteOwnedTemporaryDirectory accepts there.
        var directory = Path.Combine(
            Path.GetTempPath(), "quabenor-restore-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            ExtractValidated(snapshotPath, manifest, directory);
            var databasePath = Path.Combine(directory, "catalog.db");
            var savedSession = Path.Combine(directory, "session.json");
            var sessionPath = Path.Combine(DataDirectory, "session.json");
            var metadataDirectory = Path.Combine(DataDirectory, "metadata");
            // The extracted catalog is checked before the safety snapshot and before anything live
            // changes.
            VerifyDatabase(databasePath);
            cancellation.ThrowIfCancellationRequested();
            // CreateCore rather than CreateAsync: Gate is already held by RestoreAsync.
            var safety = CreateCore(QuabenorBackupKind.PreRestore,
                "Avant restauration de " + Path.GetFileNameWithoutExtension(snapshotPath), cancellation);
            // From here on, the state before this restore is recoverable from the safety snapshot.
            UiPerformanceTrace.Event("RESTORE_PREBACKUP_COMPLETE", $"id={safety.Manifest.Id} scope={scope}");
            cancellation.ThrowIfCancellationRequested();

            if (scope == QuabenorRestoreScope.All)
            {
                RestorationInProgress = true;
                var hostStopped = false;
                try
                {
                    hostStopped = QuiesceLibraryHost();
                    // Media paths of the live catalog, captured before it is overwritten so
                    // ReconnectRenamedMedia can compare them with the restored ones.
                    var pathsBeforeRestore = ReadMediaPaths();
                    ReplaceDatabase(databasePath);
                    // The session is replaced outright in this scope, then remapped by
                    // ReconnectRenamedMedia and RestoreUserArtwork.
                    AtomicCopy(savedSession, sessionPath);
                    // Preference and token files missing from the snapshot leave the live copies
                    // as they are.
                    RestoreOptionalFile(directory, "backup-preferences.json", PreferencesPath);
                    RestoreOptionalFile(directory, "storage-preferences.json", QuabenorStoragePaths.PreferencesPath);
                    RestoreOptionalFile(directory, "tmdb-token.dat", Path.Combine(DataDirectory, "tmdb-token.dat"));
                    // These metadata files are made to match the snapshot: a file missing from the
                    // snapshot is deleted from the live folder.
                    foreach (var name in new[] { "library-index.json", "tmdb-metadata.json",
                                 "tmdb-series-seasons.json", "sync-problems.json", "sync-problems-ignored.json" })
                        RestorePreviousFileState(directory, name, Path.Combine(metadataDirectory, name));
                    // Runs after the catalog and session are in place, because it updates both to
                    // the paths that existed before the restore.
                    ReconnectRenamedMedia(pathsBeforeRestore, sessionPath);
                    RestoreUserArtwork(directory, manifest, scope, mediaId, sessionPath);
                    RestorationAppliedThisProcess = true;
                }
                catch when (hostStopped) { RestartLibraryHost(); throw; }
                finally { RestorationInProgress = false; }
            }
            else
            {
                // Only Progress, Playlists and Media change tables here; Settings and Metadata
                // leave the catalog as it is.
                RestoreDatabaseTables(databasePath, scope, mediaId);
                switch (scope)
                {
                    case QuabenorRestoreScope.Media:
                        // Moves that one media's session entries from its saved path to its
                        // current path.
                        RestoreOneMediaSessionState(databasePath, savedSession, sessionPath, mediaId!);
                        break;
                    case QuabenorRestoreScope.Playlists:
                        RestoreSessionProperties(savedSession, sessionPath, PlaylistSessionProperties.Contains);
                        // Restored session entries still use the snapshot's paths. They are moved
                        // to each media id's current path.
                        RemapSessionPathsForMediaIds(databasePath, sessionPath);
                        break;
                    case QuabenorRestoreScope.Progress:
                        RestoreSessionProperties(savedSession, sessionPath, ProgressSessionProperties.Contains);
                        RemapSessionPathsForMediaIds(databasePath, sessionPath);
                        break;
                    case QuabenorRestoreScope.Settings:
                        RestoreSessionProperties(savedSession, sessionPath,
                            name => !NonSettingSessionProperties.Contains(name));
                        break;
                    case QuabenorRestoreScope.Metadata:
                        foreach (var name in new[] { "tmdb-metadata.json", "tmdb-series-seasons.json" })
                            RestorePreviousFileState(directory, name, Path.Combine(metadataDirectory, name));
                        break;
                }
                // Media, Playlists and Metadata restore user artwork after their tables and files;
                // Settings and Progress leave artwork alone.
                if (scope is not QuabenorRestoreScope.Settings and not QuabenorRestoreScope.Progress)
                    RestoreUserArtwork(directory, manifest, scope, mediaId, sessionPath);
                // The window's state is now older than the files: its closing save must not undo them.
                RestorationAppliedThisProcess = true;
            }
            UiPerformanceTrace.Event("RESTORE_COMPLETE", $"id={manifest.Id} scope={scope}");
        }
        finally
        {
            // Deletion is limited to a direct child of the temp path with a known prefix. Failures
            // are traced so they do not replace the restore's own exception.
            try { DeleteOwnedTemporaryDirectory(directory, Path.GetTempPath()); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { UiPerformanceTrace.Event("BACKUP_TEMP_CLEANUP_FAILED", ex.Message); }
        }
    }

    /// <summary>
    /// Validates the archive again, then extracts each listed file flat into the folder. GetEntry
    /// cannot return null here, since Validate just confirmed every listed entry exists.
    /// ExtractToFile does not overwrite, which the fresh folder never needs.
    /// </summary>
    private static void ExtractValidated(
        string archivePath, QuabenorBackupManifest manifest, string directory)
    {
        Validate(archivePath);
        using var archive = ZipFile.OpenRead(archivePath);
        foreach (var expected in manifest.Files)
        {
            if (Path.GetFileName(expected.Name) != expected.Name)
                throw new InvalidDataException("Chemin de sauvegarde invalide.");
            archive.GetEntry(expected.Name)!.ExtractToFile(Path.Combine(directory, expected.Name));
        }
    }

    /// <summary>
    /// Validates the snapshot and extracts only catalog.db to a temporary folder. It returns each
    /// media id with a display title and file path. The title falls back to the file path when
    /// missing or empty, and the list is sorted by that title ignoring case.
    /// </summary>
    public static IReadOnlyList<QuabenorBackupMedia> ListMedia(string snapshotPath)
    {
        var manifest = Validate(snapshotPath);
        var directory = Path.Combine(
            Path.GetTempPath(), "quabenor-backup-media-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            using (var archive = ZipFile.OpenRead(snapshotPath))
            {
                // A snapshot without a catalog cannot be browsed by media, so it throws.
                if (!manifest.Files.Any(file => file.Name == "catalog.db"))
                    throw new InvalidDataException("Catalogue absent de la sauvegarde.");
                archive.GetEntry("catalog.db")!
                    .ExtractToFile(Path.Combine(directory, "catalog.db"));
            }
            var databasePath = Path.Combine(directory, "catalog.db");
            VerifyDatabase(databasePath);
            using var connection = OpenDatabase(databasePath, SqliteOpenMode.ReadOnly);
            using var command = connection.CreateCommand();
            command.CommandText = """
SELECT e.media_id,
       COALESCE(NULLIF(m.display_title, ''), e.file_path),
       e.file_path
FROM media_entities AS e
LEFT JOIN media_metadata AS m ON m.file_path=e.file_path
ORDER BY 2 COLLATE NOCASE;
""";
            // The connection and reader are disposed as the try block ends, before the finally
            // deletes the folder; with pooling off, the file is then free.
            using var reader = command.ExecuteReader();
            var items = new List<QuabenorBackupMedia>();
            while (reader.Read())
                items.Add(new QuabenorBackupMedia(
                    reader.GetString(0), reader.GetString(1), reader.GetString(2)));
            return items;
        }
        finally
        {
            try { DeleteOwnedTemporaryDirectory(directory, Path.GetTempPath()); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { UiPerformanceTrace.Event("BACKUP_TEMP_CLEANUP_FAILED", ex.Message); }
        }
    }

    /// <summary>
    /// The snapshot copy is checked again, then pooled connections are cleared so no cached handle
    /// to the live catalog survives the overwrite. The copy's pages are written into the live file
    /// with the backup API. The result must pass quick_check before the schema is refreshed.
    /// </summary>
    private static void ReplaceDatabase(string sourcePath)
    {
        VerifyDatabase(sourcePath);
        SqliteConnection.ClearAllPools();
        using var source = OpenDatabase(sourcePath, SqliteOpenMode.ReadOnly);
        using var destination = OpenDatabase(QuabenorCatalogDatabase.DatabasePath, SqliteOpenMode.ReadWrite);
        source.BackupDatabase(destination);
        using var check = destination.CreateCommand();
        check.CommandText = "PRAGMA quick_check;";
        if (!string.Equals(check.ExecuteScalar()?.ToString(), "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("La base restaurée a échoué au contrôle SQLite.");
        QuabenorCatalogDatabase.RefreshSchemaAfterRestore();
    }

    private static Dictionary<string, string> ReadMediaPaths()
    {
        return ReadMediaPaths(QuabenorCatalogDatabase.DatabasePath);
    }

    /// <summary>
    /// media_id to file_path, keyed ignoring case. A repeated id keeps its last row.
    /// </summary>
    private static Dictionary<string, string> ReadMediaPaths(string databasePath)
    {
        using var connection = OpenDatabase(databasePath, SqliteOpenMode.ReadOnly);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT media_id, file_path FROM media_entities;";
        using var reader = command.ExecuteReader();
        var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read()) paths[reader.GetString(0)] = reader.GetString(1);
        return paths;
    }

    /// <summary>
    /// For each media id present in both catalogs with a different path, the saved path is replaced
    /// by the current one throughout the session. Example: id X saved at old.mkv and now at new.mkv
    /// turns every old.mkv key or value into new.mkv. Ids absent now are ignored.
    /// </summary>
    private static void RemapSessionPathsForMediaIds(string savedDatabasePath, string sessionPath)
    {
        var saved = ReadMediaPaths(savedDatabasePath);
        var current = ReadMediaPaths();
        var moves = saved
            .Where(item => current.TryGetValue(item.Key, out var newPath) &&
                           !string.Equals(item.Value, newPath, StringComparison.OrdinalIgnoreCase))
            .Select(item => new TmdbMetadataPathMove(item.Value, current[item.Key]))
            .ToArray();
        if (moves.Length == 0) return;
        RemapSessionPaths(sessionPath, moves);
    }

    /// <summary>
    /// After a full restore, the current catalog is the restored one. For each media id whose
    /// pre-restore path differs from its restored path, the restored path is moved back to the
    /// pre-restore one when the file still exists. Example: id X restored as old.mkv but at new.mkv
    /// before the restore, with new.mkv on disk, is rewritten to new.mkv everywhere. The metadata
    /// store, progress, playlists, library files, recent baseline, library indexes and session are
    /// all updated.
    /// </summary>
    private static void ReconnectRenamedMedia(
        IReadOnlyDictionary<string, string> pathsBeforeRestore, string sessionPath)
    {
        var current = ReadMediaPaths();
        var restoredPathOwners = current.ToDictionary(
            pair => pair.Value, pair => pair.Key, StringComparer.OrdinalIgnoreCase);
        var wanted = new List<TmdbMetadataPathMove>();
        foreach (var pair in pathsBeforeRestore)
        {
            // Ids that exist only before the restore are dropped by the restore and not
            // reconnected.
            if (!current.TryGetValue(pair.Key, out var currentPath)) continue;
            if (string.Equals(currentPath, pair.Value, StringComparison.OrdinalIgnoreCase)) continue;
            // The same saved path can coexist with several restored media rows when a user-modified
            // file was renamed and later recreated by the library index. In this important inverse
            // case the restored path still belongs to its own, separately selected media ID. Never
            // move that ID away. Only a path owned by an unchanged media ID may be reconnected to
            // the renamed path preserved by the backup.
            if (restoredPathOwners.TryGetValue(pair.Value, out var currentOwner) &&
                !string.Equals(currentOwner, pair.Key, StringComparison.OrdinalIgnoreCase))
                continue;
            // A pre-restore path whose file is gone now is not reconnected; the restored path
            // stays.
            if (!File.Exists(pair.Value)) continue;
            wanted.Add(new TmdbMetadataPathMove(currentPath, pair.Value));
        }
        if (wanted.Count == 0) return;

        var store = new TmdbMetadataStore();
        // A failed metadata-store move throws before any catalog table is touched.
        if (!store.MovePaths(wanted, out _))
            throw new IOException("Impossible de reconnecter les chemins des médias renommés.");

        using (var connection = QuabenorCatalogDatabase.OpenConnection())
        using (var transaction = connection.BeginTransaction())
        {
            foreach (var move in wanted)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // Rows already at the new path are deleted before the old row is renamed onto it,
                // so only the renamed row remains at that path.
                command.CommandText = """
UPDATE media_progress SET location=$new WHERE location=$old;
UPDATE playlist_media SET location=$new WHERE location=$old;
DELETE FROM library_files WHERE file_path=$new;
UPDATE library_files SET file_path=$new WHERE file_path=$old;
DELETE FROM library_recent_baseline WHERE file_path=$new;
UPDATE library_recent_baseline SET file_path=$new WHERE file_path=$old;
""";
                command.Parameters.AddWithValue("$old", move.OldPath);
                command.Parameters.AddWithValue("$new", move.NewPath);
                command.ExecuteNonQuery();
            }

            // Library indexes keep file paths inside a JSON array, so matching elements are
            // replaced and only changed indexes are written back.
            var indexes = new List<(string Key, string Json)>();
            using (var read = connection.CreateCommand())
            {
                read.Transaction = transaction;
                read.CommandText = "SELECT library_key, files_json FROM library_indexes;";
                using var reader = read.ExecuteReader();
                var replacements = wanted.ToDictionary(
                    move => move.OldPath, move => move.NewPath, StringComparer.OrdinalIgnoreCase);
                while (reader.Read())
                {
                    var files = JsonSerializer.Deserialize<List<string>>(reader.GetString(1)) ?? [];
                    var changed = false;
                    for (var i = 0; i < files.Count; i++)
                        if (replacements.TryGetValue(files[i], out var newPath))
                        {
                            files[i] = newPath;
                            changed = true;
                        }
                    if (changed)
                        indexes.Add((reader.GetString(0), JsonSerializer.Serialize(files)));
                }
            }
            foreach (var index in indexes)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "UPDATE library_indexes SET files_json=$json WHERE library_key=$key;";
                command.Parameters.AddWithValue("$json", index.Json);
                command.Parameters.AddWithValue("$key", index.Key);
                command.ExecuteNonQuery();
            }
            // The table updates and index rewrites commit together; the session is remapped only
            // after that.
            transaction.Commit();
        }
        RemapSessionPaths(sessionPath, wanted);
        UiPerformanceTrace.Event("RESTORE_MEDIA_ID_RECONNECTED", $"count={wanted.Count}");
    }

    /// <summary>
    /// Every matching path is replaced, as a key or as a whole string value, anywhere in the
    /// session. The result goes through a pending file and a move. Old paths must be distinct
    /// ignoring case, or ToDictionary throws.
    /// </summary>
    private static void RemapSessionPaths(
        string sessionPath, IReadOnlyCollection<TmdbMetadataPathMove> moves)
    {
        var replacements = moves.ToDictionary(
            move => move.OldPath, move => move.NewPath, StringComparer.OrdinalIgnoreCase);
        var root = JsonNode.Parse(File.ReadAllText(sessionPath))
            ?? throw new InvalidDataException("Session sauvegardée invalide.");
        var changed = RemapJsonNode(root, replacements)
            ?? throw new InvalidDataException("Session sauvegardée invalide.");
        var pending = sessionPath + ".restore-pending";
        File.WriteAllText(pending, changed.ToJsonString(JsonOptions));
        File.Move(pending, sessionPath, true);
    }

    /// <summary>
    /// Builds a new tree rather than changing the given one. Object keys and whole string values
    /// found in replacements are swapped, matching by the dictionary's comparer, and everything
    /// else is cloned. Example:
    /// {"LibraryMediaProgress":{"old.mkv":1200},"LastMediaLocation":"old.mkv"} with old.mkv→new.mkv
    /// gives new.mkv in both places. Substrings are not replaced.
    /// </summary>
    internal static JsonNode? RemapJsonNode(
        JsonNode? node, IReadOnlyDictionary<string, string> replacements)
    {
        if (node is JsonObject source)
        {
            var result = new JsonObject();
            foreach (var property in source)
            {
                // Media paths are dictionary keys, not isolated JSON strings, so
                // every dictionary must have its keys remapped recursively.
                var key = replacements.TryGetValue(property.Key, out var replacementKey)
                    ? replacementKey : property.Key;
                // If two keys map to the same new key, the later property overwrites the earlier
                // one.
                result[key] = RemapJsonNode(property.Value, replacements);
            }
            return result;
        }
        if (node is JsonArray sourceArray)
        {
            var result = new JsonArray();
            foreach (var item in sourceArray) result.Add(RemapJsonNode(item, replacements));
            return result;
        }
        if (node is JsonValue value && value.TryGetValue<string>(out var path) &&
            path is not null && replacements.TryGetValue(path, out var replacement))
            return JsonValue.Create(replacement);
        // Numbers, booleans, unmatched strings and null pass through, null staying null.
        return node?.DeepClone();
    }

    /// <summary>
    /// Null when no media_entities row has this id.
    /// </summary>
    internal static string? ReadStoredMediaPath(SqliteConnection connection, string id)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT file_path FROM media_entities WHERE media_id=$id;";
        command.Parameters.AddWithValue("$id", id);
        return command.ExecuteScalar()?.ToString();
    }

    /// <summary>
    /// Only processes whose executable is this installation's copy are considered. The worker and
    /// the resident host are one program, QuabenorLibrary: the host runs once per user and holds its
    /// lock, so any other such process is a worker, and a running worker blocks the restore
    /// outright. The host must acknowledge --shutdown with exit code 0 within 10 s and then exit
    /// within another 10 s. A return of false means nothing was stopped, so nothing needs
    /// restarting.
    /// </summary>
    private static bool QuiesceLibraryHost()
    {
        var hostPath = Path.GetFullPath(Path.Combine(
            AppContext.BaseDirectory, "Runtime", "QuabenorLibrary", "QuabenorLibrary.exe"));
        var hosts = Process.GetProcessesByName("QuabenorLibrary")
            .Where(process => !process.HasExited && string.Equals(
                process.MainModule?.FileName, hostPath, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // With the host running, exactly one matching process is allowed, the host itself.
        // Example: host running and two processes, or host not running and one process, means a
        // worker is active, so the restore is refused.
        var hostRunning = LibraryHostChannel.IsHostRunning();
        if (hosts.Length > (hostRunning ? 1 : 0))
        {
            foreach (var process in hosts) process.Dispose();
            throw new InvalidOperationException("Un traitement QuabenorLibrary est encore actif; restauration reportée.");
        }
        // Nothing running means nothing to stop or restart later.
        if (hosts.Length == 0) return false;
        try
        {
            // A second copy of the executable started with --shutdown asks the running host to
            // stop. Its own exit code reports whether the host accepted.
            using var shutdown = Process.Start(new ProcessStartInfo
            {
                FileName = hostPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(hostPath),
                ArgumentList = { "--shutdown" }
            }) ?? throw new IOException("Impossible de contacter Quabenor Library.");
            if (!shutdown.WaitForExit(10_000) || shutdown.ExitCode != 0)
                throw new IOException("Quabenor Library traite encore une opération.");
            // Each host process gets its own 10-second wait, after the shutdown request was
            // acknowledged.
            foreach (var host in hosts)
                if (!host.WaitForExit(10_000))
                    throw new IOException("Quabenor Library ne s’est pas fermé à temps.");
            UiPerformanceTrace.Event("RESTORE_LIBRARY_HOST_STOPPED");
            return true;
        }
        finally { foreach (var host in hosts) host.Dispose(); }
    }

    /// <summary>
    /// Starts the host again with --background when its executable exists. Start failures are
    /// traced and swallowed, so the restore's original exception is what the caller sees.
    /// </summary>
    private static void RestartLibraryHost()
    {
        try
        {
            var hostPath = Path.Combine(
                AppContext.BaseDirectory, "Runtime", "QuabenorLibrary", "QuabenorLibrary.exe");
            if (!File.Exists(hostPath)) return;
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = hostPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(hostPath),
                ArgumentList = { "--background" }
            });
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
                                   or UnauthorizedAccessException)
        {
            UiPerformanceTrace.Event("RESTORE_LIBRARY_HOST_RESTART_FAILED", ex.ToString());
        }
    }

    /// <summary>
    /// Attaches the extracted snapshot catalog as schema "saved" on a live connection. In one
    /// transaction it then replaces the rows for the scope, and any failure rolls the transaction
    /// back.
    /// </summary>
    private static void RestoreDatabaseTables(
        string snapshotDatabase, QuabenorRestoreScope scope, string? mediaId)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        // ATTACH runs before BeginTransaction because SQLite does not allow attaching inside a
        // transaction; the DETACH in the finally likewise runs after commit or rollback.
        using (var attach = connection.CreateCommand())
        {
            attach.CommandText = "ATTACH DATABASE $path AS saved;";
            attach.Parameters.AddWithValue("$path", snapshotDatabase);
            attach.ExecuteNonQuery();
        }

        using var transaction = connection.BeginTransaction();
        try
        {
            switch (scope)
            {
                case QuabenorRestoreScope.Progress:
                    // Progress rows are re-keyed against the current catalog. A saved row whose
                    // media id still exists takes that id as entity key and the id's current file
                    // path as location. Example: id X saved at old.mkv, now at new.mkv, gets
                    // location new.mkv. A row whose id is gone keeps its saved key and location.
                    Execute(connection, transaction, "DELETE FROM media_progress;");
                    Execute(connection, transaction, """
INSERT INTO media_progress(entity_key, media_id, location,
    position_ms, duration_ms, is_watched, updated_ticks)
SELECT CASE WHEN e.media_id IS NOT NULL THEN e.media_id ELSE p.entity_key END,
       e.media_id, COALESCE(e.file_path, p.location),
       p.position_ms, p.duration_ms, p.is_watched, p.updated_ticks
FROM saved.media_progress AS p
LEFT JOIN main.media_entities AS e ON e.media_id = p.media_id;
""");
                    // Playlists and Media bump this too after changing session-related tables.
                    BumpSessionRevision(connection, transaction);
                    // A null media id restores the watch history of every media.
                    RestoreWatchHistory(connection, transaction, null);
                    break;
                case QuabenorRestoreScope.Playlists:
                    // Both playlist tables are emptied, so playlists created after the snapshot
                    // are removed.
                    Execute(connection, transaction,
                        "DELETE FROM playlist_media; DELETE FROM custom_playlists;");
                    // Playlist media rows take the current path of their media id when it still
                    // exists, the saved location otherwise.
                    Execute(connection, transaction, """
INSERT INTO custom_playlists(playlist_id, ordinal, payload)
SELECT playlist_id, ordinal, payload FROM saved.custom_playlists;
INSERT INTO playlist_media(playlist_id, ordinal, media_id, location, added_ticks)
SELECT p.playlist_id, p.ordinal, e.media_id,
       COALESCE(e.file_path, p.location), p.added_ticks
FROM saved.playlist_media AS p
LEFT JOIN main.media_entities AS e ON e.media_id = p.media_id;
""");
                    BumpSessionRevision(connection, transaction);
                    break;
                case QuabenorRestoreScope.Media:
                    RestoreOneMedia(connection, transaction, mediaId!);
                    RestoreWatchHistory(connection, transaction, mediaId);
                    BumpSessionRevision(connection, transaction);
                    // Only the Media scope also increments the catalog revision.
                    QuabenorCatalogDatabase.IncrementRevision(connection, transaction);
                    break;
            }
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
        finally
        {
            // The pooled connection goes back without the snapshot attached, so the next restore
            // can attach one again under the same name.
            using var detach = connection.CreateCommand();
            detach.CommandText = "DETACH DATABASE saved;";
            detach.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// All writes share the caller's transaction. It records a restore timestamp keyed by the media
    /// id or "*", sets the aggregate version to "0", and stores a fresh epoch value that differs
    /// from any earlier one. Every cached "watch_stats_report:" row is deleted.
    /// </summary>
    private static void MarkWatchHistoryRestored(
        SqliteConnection connection, SqliteTransaction transaction, string? mediaId)
    {
        QuabenorCatalogDatabase.WriteState(
            connection, transaction, "watch_history_restore:" + (mediaId ?? "*"),
            DateTime.UtcNow.Ticks.ToString());
        QuabenorCatalogDatabase.WriteState(connection, transaction, "watch_aggregate_version", "0");
        QuabenorCatalogDatabase.WriteState(
            connection, transaction, "watch_history_epoch", Guid.NewGuid().ToString("N"));
        Execute(connection, transaction, "DELETE FROM catalog_state WHERE key LIKE 'watch_stats_report:%';");
    }

    /// <summary>
    /// An empty-string id means all media: "$id=''" is then true for every row, so every current
    /// interval is deleted and every saved one copied. A given id limits both steps to that media.
    /// Snapshots from before maximum_position_ms existed get MAX(from_ms,to_ms) instead. Example:
    /// from 1000 and to 5000 give 5000.
    /// </summary>
    private static void RestoreWatchHistory(
        SqliteConnection connection, SqliteTransaction transaction, string? mediaId)
    {
        using var exists = connection.CreateCommand();
        exists.Transaction = transaction;
        exists.CommandText =
            "SELECT 1 FROM saved.sqlite_master WHERE type='table' AND name='watch_intervals';";
        if (exists.ExecuteScalar() is null)
        {
            // Do not erase measured history when restoring from a legacy
            // snapshot that predates measured watch intervals.
            UiPerformanceTrace.Event(
                "WATCH_STATS_LEGACY_RESTORE", "measured_history_preserved=true");
            return;
        }
        // Column 1 of table_info is the column name.
        var hasMaximum = false;
        using (var schema = connection.CreateCommand())
        {
            schema.Transaction = transaction;
            schema.CommandText = "PRAGMA saved.table_info(watch_intervals);";
            using var reader = schema.ExecuteReader();
            while (reader.Read())
                if (reader.GetString(1) == "maximum_position_ms") hasMaximum = true;
        }
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
DELETE FROM main.watch_intervals WHERE $id='' OR media_id=$id;
INSERT INTO main.watch_intervals(interval_id,session_id,group_id,media_id,
    started_ticks,ended_ticks,local_day,played_ms,from_ms,to_ms,duration_ms,reached_watched,maximum_position_ms)
SELECT interval_id,session_id,group_id,media_id,started_ticks,ended_ticks,
    local_day,played_ms,from_ms,to_ms,duration_ms,reached_watched,
""" + "\n    " + (hasMaximum ? "maximum_position_ms" : "MAX(from_ms,to_ms)") +
            "\nFROM saved.watch_intervals WHERE $id='' OR media_id=$id;";
        command.Parameters.AddWithValue("$id", mediaId ?? "");
        command.ExecuteNonQuery();
        MarkWatchHistoryRestored(connection, transaction, mediaId);
    }

    /// <summary>
    /// The media id must exist now with its file on disk, and must also exist in the snapshot.
    /// Saved metadata, cast, progress, user state and playlist memberships are then copied from the
    /// saved path onto the current one, all in the caller's transaction.
    /// </summary>
    private static void RestoreOneMedia(
        SqliteConnection connection, SqliteTransaction transaction, string mediaId)
    {
        using var currentCommand = connection.CreateCommand();
        currentCommand.Transaction = transaction;
        currentCommand.CommandText =
            "SELECT file_path FROM main.media_entities WHERE media_id=$id;";
        currentCommand.Parameters.AddWithValue("$id", mediaId);
        var current = currentCommand.ExecuteScalar()?.ToString();
        if (string.IsNullOrWhiteSpace(current) || !File.Exists(current))
            throw new FileNotFoundException("Le média physique n'existe plus.", current);

        using var oldCommand = connection.CreateCommand();
        oldCommand.Transaction = transaction;
        oldCommand.CommandText =
            "SELECT file_path FROM saved.media_entities WHERE media_id=$id;";
        oldCommand.Parameters.AddWithValue("$id", mediaId);
        var old = oldCommand.ExecuteScalar()?.ToString();
        if (string.IsNullOrWhiteSpace(old))
            throw new InvalidDataException("Ce Media ID est absent de la sauvegarde.");

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The saved metadata row is inserted under the current path, or overwrites the row
            // already there.
            command.CommandText = """
INSERT INTO main.media_metadata(file_path, display_title, sort_title,
    release_year, media_type, tmdb_id, series_tmdb_id, season_number,
    episode_number, poster_path, backdrop_path, file_write_ticks,
    matched_ticks, summary_payload, payload)
SELECT $current, display_title, sort_title, release_year, media_type,
    tmdb_id, series_tmdb_id, season_number, episode_number, poster_path,
    backdrop_path, file_write_ticks, matched_ticks, summary_payload, payload
FROM saved.media_metadata WHERE file_path=$old
ON CONFLICT(file_path) DO UPDATE SET
    display_title=excluded.display_title, sort_title=excluded.sort_title,
    release_year=excluded.release_year, media_type=excluded.media_type,
    tmdb_id=excluded.tmdb_id, series_tmdb_id=excluded.series_tmdb_id,
    season_number=excluded.season_number, episode_number=excluded.episode_number,
    poster_path=excluded.poster_path, backdrop_path=excluded.backdrop_path,
    file_write_ticks=excluded.file_write_ticks, matched_ticks=excluded.matched_ticks,
    summary_payload=excluded.summary_payload, payload=excluded.payload;
""";
            command.Parameters.AddWithValue("$current", current);
            command.Parameters.AddWithValue("$old", old);
            // No affected row means the snapshot has no metadata for the saved path; the throw
            // makes the caller roll everything back.
            if (command.ExecuteNonQuery() == 0)
                throw new InvalidDataException("Aucune métadonnée de ce média dans la sauvegarde.");
        }

        using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = """
SELECT payload, summary_payload FROM main.media_metadata
WHERE file_path=$path;
""";
            read.Parameters.AddWithValue("$path", current);
            using var reader = read.ExecuteReader();
            if (reader.Read())
            {
                var payload = JsonNode.Parse(reader.GetString(0)) as JsonObject
                    ?? throw new InvalidDataException("Métadonnées du média invalides.");
                // The payload JSON carries its own FilePath, which would otherwise still name the
                // saved path.
                payload["FilePath"] = current;
                var summary = !reader.IsDBNull(1) && !string.IsNullOrWhiteSpace(reader.GetString(1))
                    ? JsonNode.Parse(reader.GetString(1)) as JsonObject : null;
                if (summary is not null) summary["FilePath"] = current;
                // The reader is closed before the UPDATE runs on the same connection.
                reader.Close();
                using var update = connection.CreateCommand();
                update.Transaction = transaction;
                update.CommandText = """
UPDATE main.media_metadata SET payload=$payload,
    summary_payload=$summary WHERE file_path=$path;
""";
                update.Parameters.AddWithValue("$payload", payload.ToJsonString());
                // A missing or blank summary is stored as an empty string, not NULL.
                update.Parameters.AddWithValue("$summary", summary?.ToJsonString() ?? string.Empty);
                update.Parameters.AddWithValue("$path", current);
                update.ExecuteNonQuery();
            }
        }

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
DELETE FROM main.media_cast WHERE file_path=$current;
INSERT INTO main.media_cast(file_path, person_id, billing_order)
SELECT $current, person_id, billing_order
FROM saved.media_cast WHERE file_path=$old;
""";
            command.Parameters.AddWithValue("$current", current);
            command.Parameters.AddWithValue("$old", old);
            command.ExecuteNonQuery();
        }

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Only one saved row is copied, because the restored row is keyed by the media id
            // alone.
            command.CommandText = """
DELETE FROM main.media_progress WHERE media_id=$id;
INSERT INTO main.media_progress(entity_key, media_id, location,
    position_ms, duration_ms, is_watched, updated_ticks)
SELECT $id, $id, $current, position_ms, duration_ms, is_watched,
    updated_ticks FROM saved.media_progress WHERE media_id=$id
LIMIT 1;
""";
            command.Parameters.AddWithValue("$id", mediaId);
            command.Parameters.AddWithValue("$current", current);
            command.ExecuteNonQuery();
        }
        using (var check = connection.CreateCommand())
        {
            check.Transaction = transaction;
            check.CommandText = """
SELECT 1 FROM saved.sqlite_master
WHERE type='table' AND name='media_user_state';
""";
            // An older snapshot without media_user_state leaves the current watchlist and hidden
            // state untouched.
            if (check.ExecuteScalar() is not null)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = """
DELETE FROM main.media_user_state WHERE media_id=$id;
INSERT INTO main.media_user_state(media_id,
    watchlist, hidden, updated_ticks)
SELECT $id, watchlist, hidden, updated_ticks
FROM saved.media_user_state WHERE media_id=$id;
""";
                command.Parameters.AddWithValue("$id", mediaId);
                command.ExecuteNonQuery();
            }
        }

        var playlists = new List<string>();
        using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            // Only playlists that still exist now are considered, each once.
            read.CommandText = """
SELECT DISTINCT p.playlist_id FROM saved.playlist_media AS p
JOIN main.custom_playlists AS c ON c.playlist_id=p.playlist_id
WHERE p.media_id=$id ORDER BY p.playlist_id;
""";
            read.Parameters.AddWithValue("$id", mediaId);
            using var reader = read.ExecuteReader();
            while (reader.Read()) playlists.Add(reader.GetString(0));
        }
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The media leaves every current playlist, including ones it was not in when the
            // snapshot was taken.
            command.CommandText = "DELETE FROM main.playlist_media WHERE media_id=$id;";
            command.Parameters.AddWithValue("$id", mediaId);
            command.ExecuteNonQuery();
        }
        foreach (var playlist in playlists)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The media is appended after the playlist's last ordinal, not at its saved position.
            // Example: ordinals 0 to 4 give 5, and an empty playlist gives 0.
            command.CommandText = """
INSERT INTO main.playlist_media(playlist_id, ordinal, media_id,
    location, added_ticks)
SELECT $playlist,
    COALESCE((SELECT MAX(ordinal)+1 FROM main.playlist_media
              WHERE playlist_id=$playlist), 0),
    $id, $current, p.added_ticks
FROM saved.playlist_media AS p
WHERE p.playlist_id=$playlist AND p.media_id=$id
LIMIT 1;
""";
            command.Parameters.AddWithValue("$playlist", playlist);
            command.Parameters.AddWithValue("$id", mediaId);
            command.Parameters.AddWithValue("$current", current);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns without change when either session file is missing, or when either catalog lacks a
    /// path for the id. Entries under both the current and the saved path are removed from three
    /// session dictionaries. Then the saved value for the saved path is copied under the current
    /// path.
    /// </summary>
    private static void RestoreOneMediaSessionState(
        string snapshotDatabase, string sourceSessionPath,
        string targetSessionPath, string mediaId)
    {
        if (!File.Exists(sourceSessionPath) || !File.Exists(targetSessionPath)) return;
        using var saved = OpenDatabase(snapshotDatabase, SqliteOpenMode.ReadOnly);
        using var current = QuabenorCatalogDatabase.OpenConnection();
        var oldPath = ReadStoredMediaPath(saved, mediaId);
        var newPath = ReadStoredMediaPath(current, mediaId);
        if (string.IsNullOrWhiteSpace(oldPath) || string.IsNullOrWhiteSpace(newPath)) return;

        var source = JsonNode.Parse(File.ReadAllText(sourceSessionPath)) as JsonObject;
        var target = JsonNode.Parse(File.ReadAllText(targetSessionPath)) as JsonObject;
        if (source is null || target is null) return;

        // A Media ID selects one logical item. Never remove any other media that shares the
        // saved path, especially when that path is now owned by a different restored ID.
        foreach (var property in new[]
        { "LibraryMediaProgress", "RecentMediaLastOpenedUtc", "MediaPlaybackPreferences" })
        {
            // A dictionary missing from the current session is created so the saved value has
            // somewhere to go.
            if (target[property] is not JsonObject targetDictionary)
            {
                targetDictionary = new JsonObject();
                target[property] = targetDictionary;
            }
            targetDictionary.Remove(newPath);
            if (!string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
                targetDictionary.Remove(oldPath);
            if (source[property] is JsonObject sourceDictionary &&
                sourceDictionary[oldPath] is { } value)
                targetDictionary[newPath] = value.DeepClone();
        }

        // Recent entries for either path are removed. If the saved list contained the media, it is
        // reinserted at the front rather than at its saved position. Without a RecentMedia array
        // in the current session, recents are left alone.
        if (target["RecentMedia"] is JsonArray targetRecent)
        {
            for (var i = targetRecent.Count - 1; i >= 0; i--)
                if (string.Equals(targetRecent[i]?.GetValue<string>(), newPath, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(targetRecent[i]?.GetValue<string>(), oldPath, StringComparison.OrdinalIgnoreCase))
                    targetRecent.RemoveAt(i);
            if (source["RecentMedia"] is JsonArray sourceRecent &&
                sourceRecent.Any(item => string.Equals(item?.GetValue<string>(), oldPath, StringComparison.OrdinalIgnoreCase)))
                targetRecent.Insert(0, newPath);
        }

        // The last location and its position are taken only when the snapshot's last media was
        // this one.
        if (string.Equals(source["LastMediaLocation"]?.GetValue<string>(),
                          oldPath, StringComparison.OrdinalIgnoreCase))
        {
            target["LastMediaLocation"] = newPath;
            target["LastMediaPositionMilliseconds"] = source["LastMediaPositionMilliseconds"]?.DeepClone();
        }
        var pending = targetSessionPath + ".restore-pending";
        File.WriteAllText(pending, target.ToJsonString(JsonOptions));
        File.Move(pending, targetSessionPath, true);
    }

    /// <summary>
    /// Both values are written inside the caller's transaction: the current UTC ticks as
    /// session_media_revision, and "1" as session_media_migrated.
    /// </summary>
    private static void BumpSessionRevision(
        SqliteConnection connection, SqliteTransaction transaction)
    {
        QuabenorCatalogDatabase.WriteState(
            connection, transaction, "session_media_revision",
            DateTime.UtcNow.Ticks.ToString());
        QuabenorCatalogDatabase.WriteState(
            connection, transaction, "session_media_migrated", "1");
    }

    /// <summary>
    /// The SQL may hold several statements, as some callers pass; all run in the given transaction.
    /// </summary>
    private static void Execute(
        SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Copies each top-level saved property whose name passes the predicate over the current
    /// session. A property present now but absent from the snapshot is kept. A missing or
    /// non-object current session starts empty. A missing or non-object saved session throws. The
    /// result is written through a pending file and a move.
    /// </summary>
    private static void RestoreSessionProperties(
        string sourcePath, string targetPath, Func<string, bool> predicate)
    {
        if (!File.Exists(sourcePath)) throw new InvalidDataException("La sauvegarde ne contient pas de session.");
        var sourceRoot = JsonNode.Parse(File.ReadAllText(sourcePath)) as JsonObject
            ?? throw new InvalidDataException("Session sauvegardée invalide.");
        var targetRoot = File.Exists(targetPath)
            ? JsonNode.Parse(File.ReadAllText(targetPath)) as JsonObject
            : new JsonObject();
        targetRoot ??= new JsonObject();

        foreach (var property in sourceRoot)
            if (predicate(property.Key))
                targetRoot[property.Key] = property.Value?.DeepClone();

        var pending = targetPath + ".restore-pending";
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        File.WriteAllText(pending, targetRoot.ToJsonString(JsonOptions));
        File.Move(pending, targetPath, true);
    }

    /// <summary>
    /// A file absent from the snapshot leaves the current target untouched.
    /// </summary>
    private static void RestoreOptionalFile(
        string directory, string fileName, string targetPath)
    {
        var source = Path.Combine(directory, fileName);
        if (File.Exists(source)) AtomicCopy(source, targetPath);
    }

    /// <summary>
    /// Makes the target match the snapshot: a file absent from the snapshot deletes the current
    /// one.
    /// </summary>
    private static void RestorePreviousFileState(
        string directory, string fileName, string targetPath)
    {
        var source = Path.Combine(directory, fileName);
        if (File.Exists(source))
            AtomicCopy(source, targetPath);
        else if (File.Exists(targetPath))
            File.Delete(targetPath);
    }

    /// <summary>
    /// Example: "a.png" passes, while "x/a.png", "." and ".." fail.
    /// </summary>
    private static bool IsPlainFileName(string? name)
    {
        return !string.IsNullOrEmpty(name) && name != "." && name != ".." &&
               Path.GetFileName(name) == name;
    }

    /// <summary>
    /// Copies to a pending sibling, then moves it over the target, so the target is either the old
    /// file or the complete new one. Parent folders are created as needed.
    /// </summary>
    private static void AtomicCopy(string source, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var pending = target + ".restore-pending";
        File.Copy(source, pending, true);
        File.Move(pending, target, true);
    }

    /// <summary>
    /// Lists the valid snapshots in the directory, newest first. Manual snapshots and the one being
    /// restored are excluded. The newest count of the rest are kept, whatever their kind. Example:
    /// retention 3 with automatic and pre-restore snapshots A to E, newest first, deletes D and E.
    /// </summary>
    private static void CleanupRetention(string directory, int count)
    {
        var snapshots = List(new QuabenorBackupPreferences { DirectoryPath = directory });
        foreach (var old in snapshots
            .Where(item => item.Manifest.Kind != QuabenorBackupKind.Manual &&
                           !string.Equals(item.Path, Volatile.Read(ref _restoringSnapshotPath),
                               StringComparison.OrdinalIgnoreCase))
            .Skip(count))
        {
            try
            {
                // Each candidate is revalidated first; an invalid one is traced and left on disk.
                Validate(old.Path);
                File.Delete(old.Path);
                UiPerformanceTrace.Event("BACKUP_RETENTION_CLEANUP", "id=" + old.Manifest.Id);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { UiPerformanceTrace.Event("BACKUP_RETENTION_FAILED", ex.Message); }
            catch (InvalidDataException ex)
            { UiPerformanceTrace.Event("BACKUP_VALIDATION_FAILED",
                "file=" + Path.GetFileName(old.Path) + " error=" + ex.Message); }
        }
    }

    /// <summary>
    /// Deletes a folder only when it is a direct child of parent and its name starts with one of
    /// the three temporary prefixes; otherwise it throws IOException, which the callers trace.
    /// Trailing separators are trimmed so "C:\Temp\" and "C:\Temp" compare equal.
    /// </summary>
    private static void DeleteOwnedTemporaryDirectory(string path, string parent)
    {
        var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        var fullParent = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar);
        if (!string.Equals(Path.GetDirectoryName(fullPath), fullParent, StringComparison.OrdinalIgnoreCase) ||
            (!Path.GetFileName(fullPath).StartsWith(".pending-", StringComparison.Ordinal) &&
             !Path.GetFileName(fullPath).StartsWith("quabenor-restore-", StringComparison.Ordinal) &&
             !Path.GetFileName(fullPath).StartsWith("quabenor-backup-media-", StringComparison.Ordinal)))
            throw new IOException("Nettoyage temporaire refusé : chemin inattendu.");
        if (Directory.Exists(fullPath)) Directory.Delete(fullPath, true);
    }
}
