/*
 * Caches per-series episode details as JSON files, one for each profile key and options
 * fingerprint, and serves them from in-memory snapshots. Load rebuilds the snapshots from files
 * that still match the current options. Save writes a file and then publishes it. Read, IsComplete
 * and Apply return data only when the snapshot's owner is the exact options instance passed in.
 * Rebind carries details across an options change. CleanRetired and CleanOrphans delete cache
 * files and organization-* images that no longer match a live profile, but spare images still
 * referenced by snapshots or by the catalog database.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Data;
using System.Text.Json;
using System.Text.RegularExpressions;
using FusePlayer.Models;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

internal static partial class SeriesOrganizationDetailsStore
{
    /// <summary>
    /// Callers can poll this to detect changes; it is incremented after each snapshot is published
    /// or removed.
    /// </summary>
    internal static long Revision => Interlocked.Read(ref _revision);
    private static readonly object Gate = new();
    private static long _revision;
    private static string DirectoryPath => Path.Combine(StorageRootService.MetadataRoot, "series-organization-details");
    /// <summary>
    /// Writers never mutate this dictionary: they copy it, change the copy and swap the reference,
    /// so a dictionary a reader already holds never changes underneath it.
    /// </summary>
    private static Dictionary<string, Snapshot> _snapshots = new(StringComparer.Ordinal);
    /// <summary>
    /// Builds a case-insensitive set of full image paths still in use: stills from live snapshots
    /// plus poster, backdrop and episode-still paths from catalog rows that mention organization-.
    /// </summary>
    private static HashSet<string> ProtectedImages()
    {
        HashSet<string> protectedPaths = new(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, Snapshot> item in Volatile.Read(ref _snapshots))
        {
            SeriesOrganizationOptions? current = SeriesOrganizationStore.Get(item.Key);
            // A snapshot stays protective if its owner is the current instance, or if its
            // fingerprint matches the current options even though the instance differs; keys with
            // no profile are skipped.
            if (current is null || (!ReferenceEquals(current, item.Value.Owner) &&
                Fingerprint(current) != item.Value.Data.Fingerprint)) continue;
            foreach (OrganizationEpisodeDetails row in item.Value.Data.Episodes)
                if (!string.IsNullOrWhiteSpace(row.StillLocalPath))
                    protectedPaths.Add(Path.GetFullPath(row.StillLocalPath));
        }
        using SqliteConnection connection = QuabenorCatalogDatabase.OpenConnection(true);
        using SqliteCommand command = connection.CreateCommand();
        // Invalid payload JSON is replaced by '{}' so json_extract yields NULL instead of failing
        // the query; the LIKE filters only narrow the rows read.
        command.CommandText = """
SELECT poster_path, backdrop_path,
    json_extract(CASE WHEN json_valid(payload) THEN payload ELSE '{}' END, '$.EpisodeStillLocalPath')
FROM media_metadata WHERE poster_path LIKE '%organization-%' OR backdrop_path LIKE '%organization-%'
    OR payload LIKE '%organization-%';
""";
        using SqliteDataReader reader = command.ExecuteReader();
        // Each row yields up to three paths; NULL or blank columns are ignored.
        while (reader.Read())
            for (int i = 0; i < 3; i++)
                if (!reader.IsDBNull(i) && !string.IsNullOrWhiteSpace(reader.GetString(i)))
                    protectedPaths.Add(Path.GetFullPath(reader.GetString(i)));
        return protectedPaths;
    }
    internal static string KeyHash(string key) => Hash(key);
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Folders are sorted by key with ordinal comparison so that dictionary order cannot change the
    /// hash. Two distinct options instances with equal fields therefore share a fingerprint: 64
    /// uppercase hex characters from SHA-256.
    /// </summary>
    internal static string Fingerprint(SeriesOrganizationOptions options) => Hash(JsonSerializer.Serialize(new
    {
        options.PreserveEpisodeNumbers,
        Folders = options.Folders.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToArray(),
        options.Reference
    }));
    /// <summary>
    /// Gives "organization-", the 64-character key hash, "-", the 64-character fingerprint and a
    /// trailing "-", which is the shape the pattern in CleanOrphans expects.
    /// </summary>
    internal static string ImagePrefix(string key, SeriesOrganizationOptions options) => "organization-" + KeyHash(key) + "-" + Fingerprint(options) + "-";
    /// <summary>
    /// For example, series id 100, TMDB id 200, season 1 and episode 3 give
    /// "&lt;type&gt;:100:200:1:3"; Apply rejects details recorded against a different identity.
    /// </summary>
    internal static string SourceIdentity(TmdbMediaMetadata metadata) =>
        $"{metadata.MediaType}:{metadata.SeriesTmdbId}:{metadata.TmdbId}:{metadata.SeasonNumber}:{metadata.EpisodeNumber}";
    internal static void Load()
    {
        if (!Directory.Exists(DirectoryPath)) return;
        foreach (string file in Directory.EnumerateFiles(DirectoryPath, "*.json", SearchOption.TopDirectoryOnly))
        {
            try
            {
                // Files over 16 MiB are skipped unread; this is the same limit Save enforces.
                if (new FileInfo(file).Length > 16 * 1024 * 1024) continue;
                Document? data = JsonSerializer.Deserialize<Document>(File.ReadAllText(file));
                // Only version 1 files with a key and at most 50000 episode rows are accepted.
                if (data is not { Version: 1, Episodes: not null } || data.Key is null || data.Episodes.Length > 50000) continue;
                var current = SeriesOrganizationStore.Get(data.Key);
                // A file is used only if its fingerprint matches the current options and its name
                // is exactly the one Save would give it. Every row must also have a path, positive
                // series and TMDB ids, and non-negative season and episode numbers.
                if (current is null || data.Fingerprint != Fingerprint(current) ||
                    Path.GetFileName(file) != KeyHash(data.Key) + "-" + data.Fingerprint + ".json" ||
                    data.Episodes.Any(item => item is null || string.IsNullOrWhiteSpace(item.Path) || item.SeriesId <= 0 ||
                        item.Season < 0 || item.Episode < 0 || !(item.TmdbId > 0))) continue;
                // The store's current instance becomes the owner, so later Read and Apply calls
                // made with that instance succeed.
                Publish(data, current);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
            { UiPerformanceTrace.Event("SERIES_ORGANIZATION_DETAILS_LOAD_FAILED", exception.GetType().Name); }
        }
    }

    /// <summary>
    /// The ByPath index groups rows by path case-insensitively and keeps the last duplicate: rows
    /// for "A.mkv" then "a.mkv" keep the second. The revision is bumped only after the swap.
    /// </summary>
    private static void Publish(Document data, SeriesOrganizationOptions owner)
    {
        Dictionary<string, Snapshot> updated = new(_snapshots, StringComparer.Ordinal);
        string normalized = data.Key;
        updated[normalized] = new(data, owner, data.Episodes.GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase));
        Volatile.Write(ref _snapshots, updated);
        Interlocked.Increment(ref _revision);
    }

    /// <summary>
    /// Returns an empty array when there is no snapshot or when the owner is a different instance,
    /// even one with equal contents.
    /// </summary>
    internal static OrganizationEpisodeDetails[] Read(string key, SeriesOrganizationOptions owner)
    {
        Dictionary<string, Snapshot> snapshots = Volatile.Read(ref _snapshots);
        return snapshots.TryGetValue(key, out Snapshot? snapshot) && ReferenceEquals(snapshot.Owner, owner)
            ? snapshot.Data.Episodes : [];
    }

    /// <summary>
    /// Also requires the saved language to match, the Complete flag, and every still to be
    /// resolved. A still with a local path must exist on disk, checked on each call; a null path
    /// counts as resolved.
    /// </summary>
    internal static bool IsComplete(string key, SeriesOrganizationOptions owner, string language)
    {
        Dictionary<string, Snapshot> snapshots = Volatile.Read(ref _snapshots);
        return snapshots.TryGetValue(key, out Snapshot? snapshot) && ReferenceEquals(snapshot.Owner, owner) &&
            snapshot.Data.Complete && snapshot.Data.Language == language &&
            snapshot.Data.Episodes.All(item => item.StillResolved &&
                (item.StillLocalPath is null || File.Exists(item.StillLocalPath)));
    }
    /// <summary>
    /// Returns null whenever anything fails to line up, so the caller keeps its original metadata.
    /// The checks are: owner is the store's current instance and the snapshot's owner, a row exists
    /// for the path, the source identity matches, and when a Reference is set the expected season
    /// and episode match.
    /// </summary>
    internal static TmdbMediaMetadata? Apply(string key, SeriesOrganizationOptions owner, string path, TmdbMediaMetadata original,
        int? expectedSeason = null, int? expectedEpisode = null)
    {
        if (!ReferenceEquals(SeriesOrganizationStore.Get(key), owner)) return null;
        Dictionary<string, Snapshot> snapshots = Volatile.Read(ref _snapshots);
        if (!snapshots.TryGetValue(key, out Snapshot? snapshot) || !ReferenceEquals(snapshot.Owner, owner) ||
            !snapshot.ByPath.TryGetValue(path, out OrganizationEpisodeDetails? details) ||
            details.SourceIdentity != SourceIdentity(original) ||
            owner.Reference is not null && (details.Season != expectedSeason || details.Episode != expectedEpisode)) return null;
        TmdbMediaMetadata value = original.CreateSynchronizationSnapshot();
        // Fields flagged as user-edited are preserved. Air date and still are always overwritten,
        // while runtime is filled only when empty.
        if (!original.UserEditedFields.HasFlag(TmdbMediaEditedFields.DisplayTitle))
        {
            value.SecondaryText = details.Name;
            // The display title is blanked when the mapped numbering differs from the original's,
            // for example original S1E5 mapped to S2E1.
            if (original.SeasonNumber != details.Season || original.EpisodeNumber != details.Episode)
                value.DisplayTitle = string.Empty;
        }
        if (!original.UserEditedFields.HasFlag(TmdbMediaEditedFields.Overview)) value.Overview = details.Overview;
        value.EpisodeAirDate = details.AirDate;
        value.RuntimeMinutes ??= details.RuntimeMinutes;
        value.EpisodeStillLocalPath = details.StillLocalPath;
        value.EpisodeStillResolved = details.StillResolved;
        return value;
    }

    /// <summary>
    /// The moves map takes an old path to a new one, and identities are looked up by the moved
    /// path. Without a Reference, every row is kept under its moved path. With one, a row survives
    /// only if exactly one present member holds that path with the same TMDB id, season and
    /// episode, and it then takes its new source identity.
    /// </summary>
    internal static void Rebind(string key, SeriesOrganizationOptions previous, SeriesOrganizationOptions current,
        IReadOnlyDictionary<string, string> moves, IReadOnlyDictionary<string, string> identities)
    {
        Snapshot? snapshot = Volatile.Read(ref _snapshots).GetValueOrDefault(key);
        if (snapshot is null || !ReferenceEquals(snapshot.Owner, previous)) return;
        // Paths claimed by more than one present member are dropped here, so rows at those paths
        // are discarded.
        Dictionary<string, SeriesOrganizationMember>? approved = current.Tracking?.Members
            .Where(member => member.Present)
            .GroupBy(member => member.Assignment.Path, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        OrganizationEpisodeDetails[] adopted = snapshot.Data.Episodes.Select(row => moves.TryGetValue(row.Path, out string? target)
                ? row with { Path = target } : row)
            .Where(row => current.Reference is null || approved is not null &&
                approved.GetValueOrDefault(row.Path) is { } member &&
                member.TargetEpisodeId == row.TmdbId &&
                member.Assignment.Season == row.Season &&
                member.Assignment.Episode == row.Episode)
            .Select(row => identities.TryGetValue(row.Path, out string? identity) && current.Reference is not null
                    ? row with { SourceIdentity = identity } : row)
            .GroupBy(row => row.Path, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last()).ToArray();
        // Saved as incomplete, so IsComplete stays false until a full save. Save does nothing if
        // current is no longer the store's instance.
        Save(key, current, snapshot.Data.Language, adopted, false);
    }
    /// <summary>
    /// Runs under Gate inside SeriesOrganizationStore.WhileCurrent and returns its result. The JSON
    /// goes to a uniquely named temporary file, which is moved over the final name and then
    /// published. The finally block removes the temporary file if the move did not happen.
    /// </summary>
    internal static bool Save(string key, SeriesOrganizationOptions owner, string language,
        IEnumerable<OrganizationEpisodeDetails> episodes, bool complete)
    {
        lock (Gate)
        {
            return SeriesOrganizationStore.WhileCurrent(key, owner, () =>
            {
                string fingerprint = Fingerprint(owner);
                Document data = new(1, key, fingerprint, language, complete, episodes.ToArray());
                Directory.CreateDirectory(DirectoryPath);
                string final = Path.Combine(DirectoryPath, KeyHash(key) + "-" + fingerprint + ".json");
                string temporary = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    string json = JsonSerializer.Serialize(data);
                    // The size check happens before anything is written, so an oversized document
                    // throws and leaves the existing file and snapshot untouched.
                    if (Encoding.UTF8.GetByteCount(json) > 16 * 1024 * 1024)
                        throw new InvalidDataException("Organization details cache exceeds its size budget.");
                    File.WriteAllText(temporary, json);
                    File.Move(temporary, final, overwrite: true);
                    Publish(data, owner);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            });
        }
    }
    /// <summary>
    /// Deletes this key's cache files and images except those for the current fingerprint, or all
    /// of them when the key has no profile. Protected images and reparse points are skipped, and a
    /// snapshot whose owner is not the current instance is dropped.
    /// </summary>
    internal static void CleanRetired(string key)
    {
        lock (Gate)
        {
            SeriesOrganizationOptions? current = SeriesOrganizationStore.Get(key);
            SeriesOrganizationStore.WhileCurrent(key, current, () =>
            {
                // Built only when an image is first considered for deletion, because building it
                // queries the database.
                var protectedImages = default(HashSet<string>);
                string? expectedFingerprint = current is null ? null : Fingerprint(current);
                string hash = KeyHash(key);
                int removed = 0;
                void Delete(string file, bool image = false)
                {
                    if (File.GetAttributes(file).HasFlag(FileAttributes.ReparsePoint)) return;
                    if (image && (protectedImages ??= ProtectedImages()).Contains(Path.GetFullPath(file))) return;
                    File.Delete(file);
                    removed++;
                }
                if (Directory.Exists(DirectoryPath))
                {
                    // The "-*" pattern also catches leftover .tmp files and files for older
                    // fingerprints.
                    foreach (string file in Directory.EnumerateFiles(DirectoryPath, hash + "-*", SearchOption.TopDirectoryOnly))
                        if (expectedFingerprint is null || Path.GetFileName(file) != hash + "-" + expectedFingerprint + ".json")
                            Delete(file);
                }
                string imageRoot = QuabenorStoragePaths.ImagesDirectory;
                string profilePrefix = "organization-" + hash + "-";
                if (Directory.Exists(imageRoot))
                {
                    foreach (string file in Directory.EnumerateFiles(imageRoot, profilePrefix + "*", SearchOption.TopDirectoryOnly))
                        if (expectedFingerprint is null || !Path.GetFileName(file).StartsWith(profilePrefix + expectedFingerprint + "-", StringComparison.Ordinal))
                            Delete(file, image: true);
                }
                if (Volatile.Read(ref _snapshots).TryGetValue(key, out Snapshot? old) && !ReferenceEquals(old.Owner, current))
                {
                    Dictionary<string, Snapshot> updated = new(_snapshots, StringComparer.Ordinal);
                    updated.Remove(key);
                    Volatile.Write(ref _snapshots, updated);
                    Interlocked.Increment(ref _revision);
                }
                UiPerformanceTrace.Event("SERIES_ORGANIZATION_DETAILS_CLEANED",
                    $"profile={hash} cache_files_removed={removed} active={current is not null}");
            });
        }
    }
    /// <summary>
    /// Collects keys from snapshots, the store, and readable cache files whose name starts with
    /// their key's hash, then retires each one. Afterwards it deletes images that match no active
    /// profile prefix and are not protected.
    /// </summary>
    internal static void CleanOrphans()
    {
        HashSet<string> keys = Volatile.Read(ref _snapshots).Keys
            .Concat(SeriesOrganizationStore.Snapshot().Select(item => item.Key)).ToHashSet(StringComparer.Ordinal);
        if (Directory.Exists(DirectoryPath))
            foreach (string file in Directory.EnumerateFiles(DirectoryPath, "*.json", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    if (new FileInfo(file).Length > 16 * 1024 * 1024) continue;
                    string? key = JsonSerializer.Deserialize<Document>(File.ReadAllText(file))?.Key;
                    if (key is not null && Path.GetFileName(file).StartsWith(KeyHash(key) + "-", StringComparison.Ordinal))
                        keys.Add(key);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
            }
        // Each CleanRetired call takes Gate on its own; the image sweep below takes it again.
        foreach (string key in keys) CleanRetired(key);
        string imageRoot = QuabenorStoragePaths.ImagesDirectory;
        if (!Directory.Exists(imageRoot)) return;
        lock (Gate)
        {
            SeriesOrganizationStore.WithSnapshot(profiles =>
            {
                string[] active = profiles.Select(pair => ImagePrefix(pair.Key, pair.Value)).ToArray();
                HashSet<string>? protectedImages = null;
                foreach (string file in Directory.EnumerateFiles(imageRoot, "organization-*", SearchOption.TopDirectoryOnly))
                {
                    string name = Path.GetFileName(file);
                    // Names without two 64-character uppercase hex hashes are left alone, so other
                    // organization-* files survive.
                    if (!Regex.IsMatch(name, "^organization-[0-9A-F]{64}-[0-9A-F]{64}-")) continue;
                    if (active.Any(prefix => name.StartsWith(prefix, StringComparison.Ordinal))) continue;
                    protectedImages ??= ProtectedImages();
                    if (protectedImages.Contains(Path.GetFullPath(file))) continue;
                    if (!File.GetAttributes(file).HasFlag(FileAttributes.ReparsePoint)) File.Delete(file);
                }
            });
        }
    }

    /// <summary>
    /// On-disk format, currently version 1; the nullable fields reflect that values come from
    /// untrusted file contents and are validated in Load.
    /// </summary>
    private sealed record Document(int Version, string? Key, string? Fingerprint, string? Language, bool Complete,
        OrganizationEpisodeDetails[]? Episodes);
    /// <summary>
    /// Owner is compared by reference, and ByPath is keyed case-insensitively by file path.
    /// </summary>
    private sealed record Snapshot(Document Data, SeriesOrganizationOptions Owner, Dictionary<string, OrganizationEpisodeDetails> ByPath);
}
