using System.Text.Json;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// Tests that move the data root (XDG_DATA_HOME, the portable marker) run alone.
/// </summary>
[CollectionDefinition("StorageRoot", DisableParallelization = true)]
public class StorageRootCollection;

[Collection("StorageRoot")]
public sealed class StorageRootTests : IDisposable
{
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _home = Directory.CreateTempSubdirectory("quabenor-storage-").FullName;

    public StorageRootTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        File.Delete(StorageRootService.PortableMarkerPath);
        Directory.Delete(_home, recursive: true);
    }

    private static void WriteLocation(StorageLocation location)
    {
        Directory.CreateDirectory(StorageRootService.AppDataRoot);
        File.WriteAllText(StorageRootService.BootstrapPath, JsonSerializer.Serialize(location));
        File.SetLastWriteTimeUtc(StorageRootService.BootstrapPath, DateTime.UtcNow.AddSeconds(Random.Shared.Next(1, 1000)));
    }

    [Fact]
    public void Root_follows_the_storage_mode()
    {
        var appData = Path.Combine(_home, "Quabenor");
        Assert.Equal(appData, StorageRootService.AppDataRoot);
        Assert.Equal(appData, StorageRootService.Root);
        Assert.Equal(Path.Combine(appData, "metadata"), StorageRootService.MetadataRoot);

        var custom = Path.Combine(_home, "Elsewhere");
        WriteLocation(new StorageLocation { Mode = StorageMode.Custom, CustomRoot = custom });
        Assert.Equal(custom, StorageRootService.Root);
        Assert.Equal(Path.Combine(custom, "config"), StorageRootService.ConfigRoot);
        // The relay's folder does not move with the data.
        Assert.Equal(appData, StorageRootService.AppDataRoot);

        WriteLocation(new StorageLocation { Mode = StorageMode.Custom, CustomRoot = "relative" });
        Assert.Equal(appData, StorageRootService.Root);

        var portable = Path.Combine(_home, "Stick");
        WriteLocation(new StorageLocation { Mode = StorageMode.Portable, LastPortableRoot = portable });
        Assert.Equal(portable, StorageRootService.Root);

        // The marker beside the program wins over a custom bootstrap.
        WriteLocation(new StorageLocation { Mode = StorageMode.Custom, CustomRoot = custom });
        File.WriteAllText(StorageRootService.PortableMarkerPath, "");
        Assert.Equal(Path.Combine(StorageRootService.InstallRoot, "QuabenorData"), StorageRootService.Root);
    }

    [Fact]
    public void Cache_preference_is_stored_relative_to_the_data_root()
    {
        var inside = Path.Combine(StorageRootService.Root, "cache", "images");
        var outside = Path.Combine(_home, "OtherDrive", "cache");

        Assert.Equal("", StorageRootService.PersistCachePreference(QuabenorStoragePaths.DefaultCacheRoot));
        Assert.Equal(Path.Combine("cache", "images"), StorageRootService.PersistCachePreference(inside));
        Assert.Equal(outside, StorageRootService.PersistCachePreference(outside));
        Assert.Equal(inside, StorageRootService.ResolveCachePreference(StorageRootService.PersistCachePreference(inside)));
        Assert.Equal(QuabenorStoragePaths.DefaultCacheRoot, StorageRootService.ResolveCachePreference(""));
    }
}
