using FusePlayer.Models;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

[Collection("StorageRoot")]
public sealed class LibraryIndexStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("quabenor-library-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Saved_index_loads_while_the_folders_match_and_fast_or_stale_after_a_change()
    {
        var first = Path.Combine(_folder, "Alien (1979).mkv");
        var second = Path.Combine(_folder, "Aliens (1986).mkv");
        File.WriteAllText(first, "a");
        File.WriteAllText(second, "b");
        var library = new MediaLibraryData { Name = "Films " + Guid.NewGuid().ToString("N"), Type = "movie", Folders = [_folder] };
        var store = new LibraryIndexStore();
        Assert.False(store.TryLoadFast(library, out _));

        store.Save(library, [second, first]);
        Assert.True(store.TryLoad(library, out var files));
        Assert.Equal(new[] { first, second }, files);

        File.Delete(second);
        Directory.SetLastWriteTimeUtc(_folder, DateTime.UtcNow.AddMinutes(1));
        Assert.False(store.TryLoad(library, out _));
        Assert.True(store.TryLoadFast(library, out files));
        Assert.Equal(new[] { first, second }, files);
        Assert.True(store.TryLoadStale(library, out files));
        Assert.Equal(new[] { first }, files);
    }
}
