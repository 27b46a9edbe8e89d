/*
 * Stores local validation results as JSON files in a metadata folder and keeps copies in memory.
 * Each file is named by the SHA-256 hex of its key. Per-entry records load lazily through
 * ReadEntry. Per-library summaries, keyed by library key and language joined with a bar, load in
 * bulk through LoadViews. Reads drop records that fail the structural checks, and writes go
 * through a temp file that then replaces the target. Save(view) and UpdateView share one lock
 * object per summary key.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Text.Json;

namespace FusePlayer.Services;

// Invalid, corrupt, or unsafe validation records are ignored.
internal sealed class LocalDataValidationStore
{
    private static string DirectoryPath => Path.Combine(StorageRootService.MetadataRoot, "local-validation");

    internal static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Hashing keeps bar separators and path characters out of file names. The suffix tells entry
    /// files apart from summary files, and LoadViews enumerates only summary files.
    /// </summary>
    private static string FilePath(string key, string suffix) { return Path.Combine(DirectoryPath, Hash(key) + suffix); }

    internal void LoadViews()
    {
        // A summary is kept only when its counts agree, for example Total 5, Complete 3,
        // Incomplete 2. If it then fails ValidCauses, it is kept without previews or incomplete
        // units and with a fixed error message. Any IO failure ends the loop, and views already
        // loaded stay.
        try { if (!Directory.Exists(DirectoryPath)) return; foreach (string file in Directory.EnumerateFiles(DirectoryPath, "*.summary.json")) { LocalDataValidationView view = Read<LocalDataValidationView>(file); if (view != null && view.LibraryKey != null && view.Language != null && view.Summary is LibraryAvailabilitySummary summary && summary.Complete >= 0 && summary.Total >= summary.Complete && summary.Incomplete == summary.Total - summary.Complete) _views[view.LibraryKey + "|" + view.Language] = ValidCauses(view) ? view : view with { MediaPreviews = null, IncompleteUnits = null, LastError = "Les causes du dernier résultat doivent être revérifiées." }; } }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { BackgroundSchedulerTrace.Event("LOCAL_VALIDATION_CACHE_READ_FAILED", error.ToString()); }
    }
    internal LocalDataValidationView Peek(string libraryKey, string language) { return _views.GetValueOrDefault(libraryKey + "|" + language); }
    internal LocalDataValidationView[] Views => [.. _views.Values];
    /// <summary>
    /// Returns the first preview whose paths contain the given path, compared case-insensitively.
    /// It returns null when there is no view, no previews or no match.
    /// </summary>
    internal LocalDataMediaPreview PeekMedia(string libraryKey, string language, string path) { LocalDataValidationView view = Peek(libraryKey, language); return view?.MediaPreviews?.FirstOrDefault(unit => unit.Paths.Contains(path, StringComparer.OrdinalIgnoreCase)); }
    private static bool ValidCauses(LocalDataValidationView view)
    {
        // Previews, when present, must number exactly Total and have unique ordinal keys,
        // non-empty path lists and defined states. They must also include exactly Summary.Complete
        // Complete states. With Total 3 and Complete 2, three previews with two Complete pass.
        if (view.MediaPreviews != null && (view.MediaPreviews.Length != view.Summary.Total || !view.MediaPreviews.All(unit => unit != null && unit.Key != null && unit.Paths != null && unit.Explanation != null && unit.Paths.Length > 0 && unit.Paths.All(path => path != null) && Enum.IsDefined(unit.State)) || view.MediaPreviews.Select(unit => unit.Key).Distinct(StringComparer.Ordinal).Count() != view.MediaPreviews.Length || view.MediaPreviews.Count(unit => unit.State == LocalAvailabilityState.Complete) != view.Summary.Complete)) return false;
        // Incomplete units must number exactly Summary.Incomplete, and each must carry at least
        // one media item and one cause.
        return view.IncompleteUnits == null || (view.IncompleteUnits.Length == view.Summary.Incomplete && view.IncompleteUnits.All(unit => unit != null && unit.Key != null && unit.Explanation != null && unit.Media is { Length: > 0 } && unit.Causes is { Length: > 0 } && unit.Media.All(media => media != null && media.MediaId != null && media.Path != null && media.Title != null && media.MediaType != null) && unit.Causes.All(ValidItem)));
    }

    private static bool ValidItem(LocalAvailabilityItem item)
    {
        // A target is optional, but when present all four of its fields must be non-null.
        return item != null && item.Name != null && item.Detail != null && item.ResourcePath != null && (item.Target == null || (item.Target is { Identity: not null, Field: not null, Language: not null, MediaPath: not null }));
    }

    internal LocalDataValidationEntry ReadEntry(string key)
    {
        // A cache hit returns without rechecking, because the cache only receives validated reads
        // and saved entries.
        if (_entries.TryGetValue(key, out LocalDataValidationEntry hot)) return hot; LocalDataValidationEntry entry = Read<LocalDataValidationEntry>(FilePath(key, ".entry.json"));
        // The stored key must equal the requested key. CheckedUtc may be at most five minutes
        // ahead of the clock, and NextCheckUtc at most 31 days after CheckedUtc.
        bool valid = entry is { Result.Items: not null, Paths: not null, People: not null, Artifacts: not null }
            && entry.Key == key
            && entry.Artifacts.All(a => a != null && a.Path != null)
            && !(entry.Directories?.Any(a => a == null || a.Path == null) ?? false)
            && entry.Result.Items.All(ValidItem) && (entry.Result.BlockingItems?.All(ValidItem) ?? true)
            && (entry.Media?.All(media => media != null && media.MediaId != null && media.Path != null && media.Title != null && media.MediaType != null) ?? true)
            && entry.CheckedUtc <= DateTime.UtcNow.AddMinutes(5) && entry.NextCheckUtc <= entry.CheckedUtc.AddDays(31)
            && entry.Paths.All(path => path != null)
            && !((entry.Result.SynchronizationTargets ?? Array.Empty<LocalAvailabilityTarget>()).Concat(entry.Result.VerificationTargets ?? Array.Empty<LocalAvailabilityTarget>()).Any(target => target == null || target.Identity == null || target.Field == null || target.Language == null || target.MediaPath == null));
        if (!valid) return null;
        // Reaching the limit empties the whole cache, so entries are read from disk again
        // afterwards.
        if (_entries.Count >= 2048) _entries.Clear();
        _entries[key] = entry;
        return entry;
    }

    /// <summary>
    /// Write traces IO failures without rethrowing them, so the memory copy updates even when the
    /// file was not written.
    /// </summary>
    internal void Save(LocalDataValidationEntry entry) { Write(FilePath(entry.Key, ".entry.json"), entry); if (_entries.Count >= 2048) _entries.Clear(); _entries[entry.Key] = entry; }

    // Persist the complete aggregate as one atomic replacement, including zero-issue
    // summaries.
    internal void Save(LocalDataValidationView view)
    {
        // Queued updates must not repaint an older snapshot after a newer check completes.
        object gate = _viewGates.GetOrAdd(view.LibraryKey + "|" + view.Language, _ => new object()); lock (gate) { Write(FilePath(view.LibraryKey + "|" + view.Language, ".summary.json"), view); _views[view.LibraryKey + "|" + view.Language] = view; }
    }

    // Serialize concurrent updates for the same library and language.
    internal LocalDataValidationView UpdateView(string libraryKey, string language, Func<LocalDataValidationView, LocalDataValidationView> update)
    {
        // Save(view) takes this same gate inside the lock; because C# locks are reentrant on one
        // thread, it does not block.
        object gate = _viewGates.GetOrAdd(libraryKey + "|" + language, _ => new object());
        lock (gate)
        {
            // The callback receives null when no view is stored, and returning null skips the
            // save.
            LocalDataValidationView updated = update(Peek(libraryKey, language));
            if (updated != null) Save(updated);
            return updated;
        }
    }
    private static T Read<T>(string path) where T : class
    {
        // Missing files and files over 32 MiB give null without being parsed, and traced read or
        // parse errors also give null.
        try { return File.Exists(path) && new FileInfo(path).Length <= 32 * 1024 * 1024 ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { BackgroundSchedulerTrace.Event("LOCAL_VALIDATION_CACHE_READ_FAILED", "file=" + Path.GetFileName(path) + " error=" + error.Message); return null; }
    }
    private static void Write<T>(string path, T value)
    {
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The unique temp name with CreateNew keeps concurrent writers apart. Flush(true) reaches
        // the disk before File.Move overwrites the target, and finally removes any temp file left
        // by a failure.
        try { Directory.CreateDirectory(DirectoryPath); using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, value); stream.Flush(true); } File.Move(temp, path, true); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { BackgroundSchedulerTrace.Event("LOCAL_VALIDATION_CACHE_SAVE_FAILED", error.ToString()); }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { BackgroundSchedulerTrace.Event("LOCAL_VALIDATION_CACHE_TEMP_FAILED", error.Message); } }
    }
    // At most 2048 entries stay in memory; the cache is cleared when the limit is reached.
    private readonly ConcurrentDictionary<string, LocalDataValidationEntry> _entries = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, LocalDataValidationView> _views = new(StringComparer.Ordinal);
    /// <summary>
    /// One lock object per summary key, created on first use and never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _viewGates = new(StringComparer.Ordinal);
}
