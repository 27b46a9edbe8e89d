/*
 * Keeps per-series organization profiles in memory and in a JSON file in the config folder, and
 * maps library groups and file paths back to the profile that owns them. Writers take Gate, build
 * a new dictionary, write it to disk, and only then publish it and rebuild the lookup. Readers
 * such as Get, ResolveKey and Snapshot read the published dictionaries without locking. Load
 * should run before saving, because a failed load blocks every later write so that a file that
 * could not be read is never overwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace FusePlayer.Services;

internal static class SeriesOrganizationStore
{
    /// <summary>
    /// Serializes Load, Save and the compare-and-run helpers; Monitor locks are reentrant, so an
    /// action passed to WhileCurrent can call Save.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Never changed in place; each successful load or save swaps in a whole new dictionary, so a
    /// reader keeps a consistent view.
    /// </summary>
    private static Dictionary<string, SeriesOrganizationOptions> _profiles = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a library-scoped "group:" or "path:" address to the owning profile key; a null value
    /// marks an address claimed by more than one profile.
    /// </summary>
    private static Dictionary<string, string> _lookup = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set when reading the file failed; while it is set, Save, WithSnapshot and WhileCurrent
    /// refuse to act.
    /// </summary>
    private static bool _loadFailed;
    /// <summary>
    /// Goes up once per successful load or save, so callers can tell whether cached results are
    /// stale.
    /// </summary>
    private static long _revision;
    internal static long Revision => Interlocked.Read(ref _revision);
    private static string FilePath => Path.Combine(StorageRootService.ConfigRoot, "series-organization.json");
    /// <summary>
    /// The canonical profile key, such as "Movies\nShow" for library "Movies" and group "Show".
    /// </summary>
    internal static string Key(string library, string group) => library + '\n' + group;

    internal static void Load()
    {
        lock (Gate)
        {
            try
            {
                var profiles = new Dictionary<string, SeriesOrganizationOptions>(StringComparer.Ordinal);
                if (File.Exists(FilePath))
                {
                    // A file over 4 MiB is treated like bad JSON, so the catch below marks the
                    // load as failed.
                    if (new FileInfo(FilePath).Length > 4L * 1024 * 1024) throw new JsonException();
                    var document = JsonSerializer.Deserialize<Document>(File.ReadAllText(FilePath));
                    // A single invalid entry rejects the whole file instead of loading only part
                    // of it.
                    if (document is null || document.Version != 1 || document.Series is null ||
                        document.Series.Count > 4096 || document.Series.Any(pair => !Valid(pair.Key, pair.Value))) throw new JsonException();
                    // The deserialized Folders dictionary is copied with a case-insensitive
                    // comparer, so folder lookups ignore case as they do after Save.
                    profiles = document.Series.ToDictionary(pair => pair.Key, pair => new SeriesOrganizationOptions(
                        pair.Value.PreserveEpisodeNumbers,
                        new Dictionary<string, SeriesOrganizationRule>(pair.Value.Folders, StringComparer.OrdinalIgnoreCase),
                        pair.Value.Reference, pair.Value.Tracking), StringComparer.Ordinal);
                }
                // When the file does not exist, an empty set is published and the load counts as a
                // success.
                Volatile.Write(ref _profiles, profiles);
                RebuildLookup(profiles);
                _loadFailed = false;
                Interlocked.Increment(ref _revision);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                // The profiles already in memory stay as they are.
                _loadFailed = true;
                UiPerformanceTrace.Event("SERIES_ORGANIZATION_LOAD_FAILED", exception.GetType().Name);
            }
        }
    }

    internal static SeriesOrganizationOptions? Get(string key) =>
        Volatile.Read(ref _profiles).GetValueOrDefault(key);

    private static string LibraryToken(string navigationId, string libraryKey) =>
        string.IsNullOrWhiteSpace(navigationId) ? "key:" + libraryKey : "nav:" + navigationId;

    private static void RebuildLookup(Dictionary<string, SeriesOrganizationOptions> profiles)
    {
        var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A second profile claiming the same address turns it null, and it stays null. Re-adding
        // the same owner changes nothing.
        void Add(string address, string owner)
        {
            if (lookup.TryGetValue(address, out var existing) && existing != owner)
            {
                lookup[address] = null!;
                return;
            }
            lookup.TryAdd(address, owner);
        }
        foreach (var profile in profiles)
        {
            var tracking = profile.Value.Tracking; if (tracking is null) continue;
            var library = LibraryToken(tracking.LibraryId, tracking.LibraryKey);
            foreach (var group in tracking.Groups) Add(library + "\ngroup:" + group, profile.Key);
            // Paths of members that are no longer present are left out, so they can't steer
            // ResolveKey.
            foreach (var member in tracking.Members.Where(member => member.Present)) Add(library + "\npath:" + member.Source.Path, profile.Key);
        }
        Volatile.Write(ref _lookup, lookup);
    }

    /// <summary>
    /// Tries the path address before the group address and accepts the first unambiguous owner that
    /// Current approves. Otherwise it falls back to the canonical key, or to a
    /// "\nseries:&lt;id&gt;" variant when that key belongs to another series.
    /// </summary>
    internal static string ResolveKey(string navigationId, string libraryKey, string group, string path, int seriesId)
    {
        var profiles = Volatile.Read(ref _profiles);
        var lookup = Volatile.Read(ref _lookup);
        var library = LibraryToken(navigationId, libraryKey);
        static bool Current(Dictionary<string, SeriesOrganizationOptions> profiles, int seriesId, string key)
        {
            if (!profiles.TryGetValue(key, out var profile)) return false;
            if (seriesId <= 0) return true;
            // A profile with neither tracking nor reference matches any series id.
            var ownerSeries = profile.Tracking?.SeriesId ?? profile.Reference?.SeriesId ?? seriesId;
            if (ownerSeries == seriesId) return true;
            // A tracked profile without a reference also matches when a present member's source
            // carries the requested TMDB series id.
            return profile.Reference is null && profile.Tracking is { } tracking &&
                tracking.Members.Any(member => member.Present && member.Source.TmdbSeries == seriesId);
        }
        foreach (var address in new[] { library + "\npath:" + path, library + "\ngroup:" + group })
            if (lookup.TryGetValue(address, out var owner) && owner is not null && Current(profiles, seriesId, owner))
                return owner;
        var canonical = Key(libraryKey, group);
        // For example, if "Lib\nShow" holds a tracked profile for series 10 and series 20 is
        // requested, the result is "Lib\nShow\nseries:20".
        if (!profiles.TryGetValue(canonical, out var current)) return canonical;
        if (current.Tracking is null && Current(profiles, seriesId, canonical)) return canonical;
        return canonical + "\nseries:" + seriesId;
    }

    internal static bool SaveIfCurrent(string key, SeriesOrganizationOptions? expected, SeriesOrganizationOptions? options)
    {
        // A compare-and-swap by reference identity. Save stores a new options object, so expected
        // must be the instance returned by Get, not the one passed to Save.
        lock (Gate) return ReferenceEquals(_profiles.GetValueOrDefault(key), expected) && Save(key, options);
    }

    internal static KeyValuePair<string, SeriesOrganizationOptions>[] Snapshot() =>
        Volatile.Read(ref _profiles).ToArray();

    internal static void WithSnapshot(Action<KeyValuePair<string, SeriesOrganizationOptions>[]> action)
    {
        // The action runs under Gate, so no save can change the profiles while it runs.
        lock (Gate) if (!_loadFailed) action(_profiles.ToArray());
    }

    internal static bool WhileCurrent(string key, SeriesOrganizationOptions expected, Action action)
    {
        lock (Gate)
        {
            // The action runs under the lock only while the stored profile is still the same
            // instance, and its result is not checked.
            if (_loadFailed || !ReferenceEquals(_profiles.GetValueOrDefault(key), expected)) return false;
            action();
            return true;
        }
    }

    internal static bool Save(string key, SeriesOrganizationOptions? options)
    {
        lock (Gate)
        {
            // Passing null options deletes the key. Options that fail validation are rejected
            // without touching the file.
            if (_loadFailed || (options is not null && !Valid(key, options))) return false;
            var profiles = new Dictionary<string, SeriesOrganizationOptions>(_profiles, StringComparer.Ordinal);
            // Saving into a copy means readers never see a half-applied change, and the cap of
            // 4096 matches what Load accepts.
            if (options is null) profiles.Remove(key);
            else profiles[key] = new SeriesOrganizationOptions(options.PreserveEpisodeNumbers,
                new Dictionary<string, SeriesOrganizationRule>(options.Folders, StringComparer.OrdinalIgnoreCase), options.Reference, options.Tracking);
            if (profiles.Count > 4096) return false;
            // A unique temporary name keeps two writes from colliding and leaves the live file
            // untouched until the final swap.
            var temporary = FilePath + '.' + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var json = JsonSerializer.Serialize(new Document(1, profiles));
                if (Encoding.UTF8.GetByteCount(json) > 4L * 1024 * 1024) return false;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(temporary, json);
                // File.Replace keeps the old file as ".previous". A first save has nothing to
                // replace, so it moves the file instead.
                if (File.Exists(FilePath)) File.Replace(temporary, FilePath, FilePath + ".previous");
                else File.Move(temporary, FilePath);
                // The memory copy is published only after the disk write succeeds, so memory and
                // file stay in step.
                Volatile.Write(ref _profiles, profiles);
                RebuildLookup(profiles);
                Interlocked.Increment(ref _revision);
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                UiPerformanceTrace.Event("SERIES_ORGANIZATION_SAVE_FAILED", exception.GetType().Name);
                return false;
            }
            finally
            {
                // Removes a temporary file left by a failed write. Errors during this cleanup are
                // ignored so that they don't hide the result.
                try { if (File.Exists(temporary)) File.Delete(temporary); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            }
        }
    }
    /// <summary>
    /// Enforces length, range and uniqueness limits on the key, folder rules, the optional
    /// reference episodes and the optional tracking data. Reference episodes need distinct TMDB ids
    /// and distinct season/episode pairs. Tracked members need GUID media ids that are unique
    /// regardless of case, and source paths that match their assignment paths apart from case.
    /// LibraryId may be empty, in which case LibraryToken falls back to the library key.
    /// </summary>
    private static bool Valid(string key, SeriesOrganizationOptions value) =>
        key.Length is > 0 and <= 2048 && value is not null && value.Folders is not null &&
        value.Folders.Count <= 1024 && value.Folders.All(pair => pair.Key.Length is > 0 and <= 32768 &&
            pair.Value is not null && pair.Value.Season is >= 0 and <= 9999 &&
                pair.Value.Name is { Length: > 0 and <= 120 }) &&
        (value.Reference is not { } reference || (reference is { SeriesId: > 0, Episodes: { } } &&
            reference.Episodes.Length is > 0 and <= 50000 &&
                reference.ObservedUtc != default &&
            reference.Episodes.All(item => item is not null && item.Season is > 0 and <= 9999 &&
                item.Episode > 0 &&
            item.TmdbId > 0) &&
            reference.Episodes.Select(item => item.TmdbId).Distinct().Count() == reference.Episodes.Length &&
            reference.Episodes.Select(item => (item.Season, item.Episode)).Distinct().Count() == reference.Episodes.Length)) &&
        (value.Tracking is not { } tracking || (
            tracking.LibraryId is not null && tracking.LibraryId.Length <= 128 &&
            tracking.LibraryKey is { Length: > 0 and <= 128 } && tracking.SeriesId > 0 &&
                tracking.Groups is not null && tracking.Members is not null &&
                tracking.Groups.Length <= 1024 &&
                tracking.Groups.All(group => group is { Length: > 0 and <= 2048 }) &&
            tracking.Members.Length <= 50000 &&
            tracking.Members.All(member => member is not null && member.Source is not null &&
                member.Assignment is not null &&
                    Guid.TryParse(member.MediaId, out _) &&
                    member.Source.Path is { Length: > 0 and <= 32768 } &&
                    string.Equals(member.Source.Path, member.Assignment.Path, StringComparison.OrdinalIgnoreCase) &&
                    member.Assignment.Season is >= 0 and <= 9999 &&
                    member.Assignment.Episode >= 0 &&
                    member.Assignment.SeasonName is { Length: > 0 and <= 120 }) &&
                tracking.Members.Select(member => member.MediaId).Distinct(StringComparer.OrdinalIgnoreCase).Count() == tracking.Members.Length));
    /// <summary>
    /// The on-disk shape. Load accepts only version 1.
    /// </summary>
    private sealed record Document(
        [property: JsonPropertyName("version")] int Version,
        [property: JsonPropertyName("series")] Dictionary<string, SeriesOrganizationOptions> Series);
}
