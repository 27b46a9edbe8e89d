using FusePlayer.Models;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// A smart playlist created without opening « Règles… » gets the editor's default group, which the
/// service accepts and which selects media.
/// </summary>
[Collection("StorageRoot")]
public sealed class SmartPlaylistDefaultTests
{
    [Fact]
    public async Task The_default_group_selects_the_unwatched_media_of_a_library()
    {
        var folder = Directory.CreateTempSubdirectory("quabenor-smart-").FullName;
        var film = Path.Combine(folder, "film.mkv");
        File.WriteAllBytes(film, [0]);
        var library = new MediaLibraryData { Name = "Films", Type = "Films", Folders = [folder], Files = [film] };
        var playlist = new CustomPlaylistData { Name = "Intelligente", Kind = "SmartPlaylist", SmartRules = SmartPlaylistService.NewGroup() };
        var service = new SmartPlaylistService(new MediaRepository(), new BackgroundTaskScheduler());

        var items = await service.GetItemsAsync(playlist, [library], [playlist]);

        Assert.Equal(film, Assert.Single(items).Path);
    }
}
