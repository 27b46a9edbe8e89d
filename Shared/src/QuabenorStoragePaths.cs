/*
 * Locates the data and cache folders and saves normalized storage preferences. Save writes JSON to
 * a pending file moved over the real one, then refreshes the in-memory copy and its timestamp
 * under Gate. Normalize upgrades older policy versions to version 2 and rederives
 * KeepOwnedMediaData from the active profile.
 */
using System;
using System.IO;
using System.Text.Json;

namespace FusePlayer.Services;

internal static partial class QuabenorStoragePaths
{
    /// <summary>
    /// Locked by Save so the cached preferences and their timestamp are updated together.
    /// </summary>
    private static readonly object Gate = new();
    private static StoragePreferences? _preferences;
    private static DateTime _checkedUtc;

    internal static string DataRoot => StorageRootService.Root;
    internal static string DefaultCacheRoot => Path.Combine(DataRoot, "metadata");
    internal static string PreferencesPath => Path.Combine(DataRoot, "storage-preferences.json");
    internal static string CacheRoot => Current.CacheRoot;
    /// <summary>
    /// Image and thumbnail folders follow the current cache root, which can differ from
    /// DefaultCacheRoot.
    /// </summary>
    internal static string ImagesDirectory => Path.Combine(CacheRoot, "images");
    internal static string ThumbnailsDirectory => Path.Combine(CacheRoot, "thumbnails");

    internal static void Save(StoragePreferences preferences)
    {
        var normalized = Normalize(preferences);
        // The file holds the persisted form of the cache root from PersistCachePreference, while
        // the in-memory copy keeps the resolved path.
        var stored = new StoragePreferences
        {
            CacheRoot = StorageRootService.PersistCachePreference(normalized.CacheRoot),
            KeepOwnedMediaData = normalized.KeepOwnedMediaData,
            CachePolicyVersion = normalized.CachePolicyVersion,
            ActiveProfile = normalized.ActiveProfile,
            CustomCachePolicy = normalized.CustomCachePolicy
        };
        Directory.CreateDirectory(DataRoot);
        var pending = PreferencesPath + ".pending";
        // A failed write cannot replace the existing file. The cache is refreshed only after the
        // move succeeds, and the finally block removes a leftover pending file.
        try { File.WriteAllText(pending, JsonSerializer.Serialize(stored)); File.Move(pending, PreferencesPath, true); lock (Gate) { _preferences = normalized; _checkedUtc = DateTime.UtcNow; } }
        finally { if (File.Exists(pending)) File.Delete(pending); }
    }

    /// <summary>
    /// Mutates and returns the same object.
    /// </summary>
    private static StoragePreferences Normalize(StoragePreferences value)
    {
        // An invalid cache path falls back to DefaultCacheRoot instead of failing the save.
        try { value.CacheRoot = StorageRootService.ResolveCachePreference(value.CacheRoot).TrimEnd(Path.DirectorySeparatorChar); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { value.CacheRoot = DefaultCacheRoot; }
        // Version 0, the default of a new object: keeping owned data maps to Light, otherwise
        // Unlimited, and the custom policy starts from the LocalIntelligent preset with the same
        // protection flag.
        if (value.CachePolicyVersion == 0)
        {
            value.ActiveProfile = value.KeepOwnedMediaData ? CacheProfile.Light : CacheProfile.Unlimited;
            value.CustomCachePolicy = CacheProfileService.Preset(CacheProfile.LocalIntelligent) with { ProtectOwnedMediaData = value.KeepOwnedMediaData };
            value.CachePolicyVersion = 2;
        }
        else if (value.CachePolicyVersion == 1)
        {
            // Version 1 keeps an existing custom policy and only copies the protection flag into
            // it; versions above 2 pass through unchanged.
            value.CustomCachePolicy = (value.CustomCachePolicy ?? CacheProfileService.Preset(CacheProfile.LocalIntelligent)) with { ProtectOwnedMediaData = value.KeepOwnedMediaData };
            value.CachePolicyVersion = 2;
        }
        if (!Enum.IsDefined(value.ActiveProfile)) value.ActiveProfile = CacheProfile.LocalIntelligent;
        value.CustomCachePolicy = CacheProfileService.Validate(value.CustomCachePolicy ?? CacheProfileService.Preset(CacheProfile.LocalIntelligent));
        // KeepOwnedMediaData is read back from the custom policy or the active preset, so any
        // value a caller set is overwritten.
        value.KeepOwnedMediaData = (value.ActiveProfile == CacheProfile.Custom ? value.CustomCachePolicy : CacheProfileService.Preset(value.ActiveProfile)).ProtectOwnedMediaData;
        return value;
    }
}

internal sealed class StoragePreferences
{
    public string CacheRoot { get; set; } = string.Empty;
    public bool KeepOwnedMediaData { get; set; } = true;
    public CacheProfile ActiveProfile { get; set; } = CacheProfile.LocalIntelligent;
    /// <summary>Version 2 stores one editable Custom policy; Version 1 objects remain readable.</summary>
    public int CachePolicyVersion { get; set; }
    public CachePolicy? CustomCachePolicy { get; set; }
}

internal sealed class StorageLocation { public int Version { get; set; } = 1; public StorageMode Mode { get; set; } public string CustomRoot { get; set; } = ""; public string LastPortableRoot { get; set; } = ""; }
/// <summary>
/// Id defaults to a new 32-hex-digit GUID, Stage starts at "Preparing", and the two counters track
/// copy progress.
/// </summary>
internal sealed class StorageMigrationJournal { public string Id { get; set; } = Guid.NewGuid().ToString("N"); public StorageMode TargetMode { get; set; } public string SourceRoot { get; set; } = ""; public string SourceCacheRoot { get; set; } = ""; public string TargetRoot { get; set; } = ""; public string StageRoot { get; set; } = ""; public string PreviousTargetRoot { get; set; } = ""; public string Stage { get; set; } = "Preparing"; public long FilesCopied { get; set; } public long BytesCopied { get; set; } }
