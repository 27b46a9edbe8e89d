/*
 * Keeps the cache's storage preferences in a JSON file under the data root and builds the cache
 * directories from them. Current reads the file under a lock, reuses the result for up to five
 * seconds, and passes every loaded value through Normalize. Save normalizes the value, writes it
 * to a pending file, moves that file over the real one, and then refreshes the in-memory copy.
 * Normalize upgrades policy versions 0 and 1 to 2 and keeps KeepOwnedMediaData in step with the
 * active profile.
 */
using System;
using System.IO;
using System.Text.Json;

namespace FusePlayer.Services;

internal static partial class QuabenorStoragePaths
{
    /// <summary>
    /// Gate guards _preferences and _checkedUtc, which both Current and Save write.
    /// </summary>
    private static readonly object Gate = new();
    private static StoragePreferences? _preferences;
    private static DateTime _checkedUtc;

    internal static string DataRoot => StorageRootService.Root;
    internal static string DefaultCacheRoot => Path.Combine(DataRoot, "metadata");

    internal static string PreferencesPath => Path.Combine(DataRoot, "storage-preferences.json");
    internal static string CacheRoot
    {
        get
        {
            // Reading this can trigger a reread of the preferences file through Current.
            return Current.CacheRoot;
        }
    }

    /// <summary>
    /// How long the preferences read from disk are trusted before the file is read again, so a
    /// change made by another Quabenor process is seen.
    /// </summary>
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The normalized preferences. A missing file gives the current defaults; an unreadable one
    /// keeps the last preferences read.
    /// </summary>
    internal static StoragePreferences Current
    {
        get
        {
            lock (Gate)
            {
                if (_preferences is not null && DateTime.UtcNow - _checkedUtc < RecheckInterval) return _preferences;
                StoragePreferences loaded;
                try
                {
                    // A missing file, or one holding JSON null, gives version-2 defaults, so
                    // Normalize does not migrate them.
                    loaded = File.Exists(PreferencesPath)
                        ? JsonSerializer.Deserialize<StoragePreferences>(File.ReadAllText(PreferencesPath)) ?? new() { CachePolicyVersion = 2 }
                        : new() { CachePolicyVersion = 2 };
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
                {
                    // On a read or parse failure the previous preferences are kept and normalized
                    // again, and the check time is reset, so the file is retried only after
                    // another five seconds.
                    loaded = _preferences ?? new() { CachePolicyVersion = 2 };
                }
                _preferences = Normalize(loaded);
                _checkedUtc = DateTime.UtcNow;
                return _preferences;
            }
        }
    }

    internal static string ImagesDirectory => Path.Combine(CacheRoot, "images");
    internal static string ThumbnailsDirectory => Path.Combine(CacheRoot, "thumbnails");

    internal static void Save(StoragePreferences preferences)
    {
        StoragePreferences normalized = Normalize(preferences);
        // The copy written to disk takes its cache root from PersistCachePreference, while the
        // in-memory copy keeps the resolved root.
        StoragePreferences installation = new()
        {
            CacheRoot = StorageRootService.PersistCachePreference(normalized.CacheRoot),
            KeepOwnedMediaData = normalized.KeepOwnedMediaData,
            CachePolicyVersion = normalized.CachePolicyVersion,
            ActiveProfile = normalized.ActiveProfile,
            CustomCachePolicy = normalized.CustomCachePolicy
        };
        Directory.CreateDirectory(DataRoot);
        // The preferences file is replaced by a finished write instead of being written in place.
        string temporaryPath = PreferencesPath + ".pending";
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(installation));
            File.Move(temporaryPath, PreferencesPath, overwrite: true);
            // The cached copy changes only after the move succeeds.
            lock (Gate) { _preferences = normalized; _checkedUtc = DateTime.UtcNow; }
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }

    /// <summary>
    /// Mutates and returns the same instance it is given.
    /// </summary>
    private static StoragePreferences Normalize(StoragePreferences value)
    {
        // Trimming the trailing separator makes a root given with or without one end up the same;
        // a path that cannot be resolved falls back to DefaultCacheRoot.
        try { string root = StorageRootService.ResolveCachePreference(value.CacheRoot); value.CacheRoot = root.TrimEnd(Path.DirectorySeparatorChar); }
        catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException) { value.CacheRoot = DefaultCacheRoot; }
        if (value.CachePolicyVersion == 0)
        {
            // For version 0, KeepOwnedMediaData picks the profile: true gives Balanced and false
            // gives Bypass.
            value.ActiveProfile = value.KeepOwnedMediaData ? CacheProfile.Balanced : CacheProfile.Bypass;
            value.CustomCachePolicy = CacheProfileService.Preset(CacheProfile.LocalIntelligent) with { ProtectOwnedMediaData = value.KeepOwnedMediaData };
            value.CachePolicyVersion = 2;
        }
        else if (value.CachePolicyVersion == 1)
        {
            // Version 1 keeps any custom policy it has but copies KeepOwnedMediaData into
            // ProtectOwnedMediaData.
            value.CustomCachePolicy = (value.CustomCachePolicy ?? CacheProfileService.Preset(CacheProfile.LocalIntelligent)) with { ProtectOwnedMediaData = value.KeepOwnedMediaData };
            value.CachePolicyVersion = 2;
        }
        if (!Enum.IsDefined(value.ActiveProfile)) value.ActiveProfile = CacheProfile.LocalIntelligent;
        value.CustomCachePolicy = CacheProfileService.Validate(value.CustomCachePolicy ?? CacheProfileService.Preset(CacheProfile.LocalIntelligent));
        // For a preset profile, any stored KeepOwnedMediaData is overwritten by that preset's
        // ProtectOwnedMediaData.
        value.KeepOwnedMediaData = (value.ActiveProfile == CacheProfile.Custom ? value.CustomCachePolicy : CacheProfileService.Preset(value.ActiveProfile)).ProtectOwnedMediaData;
        return value;
    }
}

internal sealed class StoragePreferences
{
    public string CacheRoot { get; set; } = string.Empty;
    public bool KeepOwnedMediaData { get; set; } = true;
    public CacheProfile ActiveProfile { get; set; } = CacheProfile.LocalIntelligent;
    /// <summary>
    /// When the property is absent from the JSON it reads as 0, which Normalize treats as the
    /// oldest format.
    /// </summary>
    public int CachePolicyVersion { get; set; }
    public CachePolicy? CustomCachePolicy { get; set; }
}
