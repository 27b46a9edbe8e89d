using System;
using System.IO;
using System.Text.Json;

namespace FusePlayer.Services;

/// <summary>
/// Where Quabenor keeps its data. AppDataRoot is always %LOCALAPPDATA%\Quabenor, the folder the
/// relay supervisor uses too, and holds the bootstrap file (storage-location.json, a
/// StorageLocation) that says where the data root is: AppData keeps it there, Custom moves it to
/// CustomRoot, Portable puts it beside the app. A portable marker file beside the app forces
/// portable mode whatever the bootstrap says.
/// </summary>
internal static class StorageRootService
{
    private static readonly object Gate = new();
    private static (string Bootstrap, DateTime BootstrapStamp, bool Portable, string Root)? _resolved;

    internal static string AppDataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Quabenor");

    /// <summary>
    /// The app's folder. QuabenorLibrary runs from Runtime\QuabenorLibrary beside Quabenor.exe, so
    /// from there it is two levels up: every program finds the app's marker and portable root.
    /// </summary>
    internal static string InstallRoot
    {
        get
        {
            var directory = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
            var runtime = Path.GetDirectoryName(directory);
            return string.Equals(Path.GetFileName(runtime), "Runtime", StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(runtime)! : directory;
        }
    }

    internal static string BootstrapPath => Path.Combine(AppDataRoot, "storage-location.json");

    internal static string PortableMarkerPath => Path.Combine(InstallRoot, "Quabenor.portable");

    /// <summary>
    /// The data root used in portable mode when the bootstrap remembers none.
    /// </summary>
    private static string DefaultPortableRoot => Path.Combine(InstallRoot, "QuabenorData");

    /// <summary>
    /// The data root, read again whenever the bootstrap file or the portable marker changes.
    /// </summary>
    internal static string Root
    {
        get
        {
            var bootstrap = BootstrapPath;
            var stamp = File.Exists(bootstrap) ? File.GetLastWriteTimeUtc(bootstrap) : DateTime.MinValue;
            var portable = File.Exists(PortableMarkerPath);
            lock (Gate)
            {
                if (_resolved is { } known && known.Bootstrap == bootstrap && known.BootstrapStamp == stamp && known.Portable == portable)
                    return known.Root;
                var root = Resolve(ReadLocation(bootstrap), portable);
                _resolved = (bootstrap, stamp, portable, root);
                return root;
            }
        }
    }

    internal static string MetadataRoot => Path.Combine(Root, "metadata");
    internal static string ConfigRoot => Path.Combine(Root, "config");
    internal static string HealthRoot => Path.Combine(Root, "health");
    internal static string LogsRoot => Path.Combine(Root, "logs");
    internal static string BackupsRoot => Path.Combine(Root, "backups");
    internal static string HomeRoot => Path.Combine(Root, "home");

    /// <summary>
    /// Custom needs a fully qualified CustomRoot; otherwise the default AppData root is kept.
    /// </summary>
    private static string Resolve(StorageLocation? location, bool portableMarker)
    {
        if (portableMarker || location?.Mode == StorageMode.Portable)
            return location is { LastPortableRoot.Length: > 0 } && Path.IsPathFullyQualified(location.LastPortableRoot)
                ? Path.GetFullPath(location.LastPortableRoot)
                : DefaultPortableRoot;
        if (location?.Mode == StorageMode.Custom && Path.IsPathFullyQualified(location.CustomRoot))
            return Path.GetFullPath(location.CustomRoot);
        return AppDataRoot;
    }

    /// <summary>
    /// A missing or unreadable bootstrap reads as null, so the AppData root applies.
    /// </summary>
    private static StorageLocation? ReadLocation(string path)
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<StorageLocation>(File.ReadAllText(path)) : null; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>
    /// The stored cache preference as a full path: empty means the default cache under the data
    /// root, and a relative path is relative to the data root (so a portable set-up keeps its
    /// cache when the drive letter changes).
    /// </summary>
    internal static string ResolveCachePreference(string stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return QuabenorStoragePaths.DefaultCacheRoot;
        return Path.GetFullPath(Path.IsPathFullyQualified(stored) ? stored : Path.Combine(Root, stored));
    }

    /// <summary>
    /// The inverse of ResolveCachePreference: the default cache is stored empty and a cache inside
    /// the data root as a path relative to it.
    /// </summary>
    internal static string PersistCachePreference(string resolved)
    {
        if (string.IsNullOrWhiteSpace(resolved)) return "";
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(resolved));
        var comparison = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        if (string.Equals(full, Path.TrimEndingDirectorySeparator(QuabenorStoragePaths.DefaultCacheRoot), comparison)) return "";
        var root = Path.TrimEndingDirectorySeparator(Root) + Path.DirectorySeparatorChar;
        return full.StartsWith(root, comparison) ? Path.GetRelativePath(root, full) : full;
    }
}
