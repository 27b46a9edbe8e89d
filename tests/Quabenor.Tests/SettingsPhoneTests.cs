using System.Net;
using System.Security.Cryptography;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// The phone API's GET /home and GET /player cannot run here: their handlers, and ReadMobileHome
/// that builds the home, hold main-window (WPF) types, so even the 401 path throws while loading
/// PresentationFramework.
/// </summary>
public sealed class SettingsPhoneTests(RelayProcess relay) : IClassFixture<RelayProcess>
{
    [Fact]
    public async Task A_remote_invitation_counts_once_the_relay_directory_holds_its_capsule()
    {
        var digits = QuabenorRemotePairingCode.NewDigits();
        var lookup = QuabenorRemotePairingCode.Derive(digits, "lookup");
        var capsule = QuabenorRemotePairingCode.Seal(digits, lookup, "PC", "pin", new { origin = "https://relay" });
        using (var publish = await relay.Http.SendAsync(relay.AsHost("v1/invite/publish", [.. lookup, .. capsule])))
            Assert.Equal(HttpStatusCode.NoContent, publish.StatusCode);

        Environment.SetEnvironmentVariable(QuabenorRemotePairingCode.DirectoryVariable, new Uri(relay.Http.BaseAddress!, "v1/invite/fetch").ToString());
        try
        {
            Assert.True(await QuabenorRemotePairingCode.DirectoryHasAsync(lookup, capsule, default));
            Assert.False(await QuabenorRemotePairingCode.DirectoryHasAsync(lookup, RandomNumberGenerator.GetBytes(capsule.Length), default));
            Assert.False(await QuabenorRemotePairingCode.DirectoryHasAsync(RandomNumberGenerator.GetBytes(32), capsule, default));
        }
        finally
        {
            Environment.SetEnvironmentVariable(QuabenorRemotePairingCode.DirectoryVariable, null);
        }
    }

    [Fact]
    public async Task Moving_the_cache_copies_it_to_the_target_points_the_cache_and_the_catalogue_artwork_there_and_leaves_the_catalogue()
    {
        MediaRepository.Shared.PrepareCatalogFromLegacy();
        var source = QuabenorStoragePaths.CacheRoot;
        var image = Path.Combine(source, "images", "poster.jpg");
        Directory.CreateDirectory(Path.GetDirectoryName(image)!);
        File.WriteAllBytes(image, [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(source, "images", "still.jpg"), [4]);
        var film = Path.Combine(source, "film.mkv");
        Assert.True(MediaRepository.Shared.Merge([new FusePlayer.Models.TmdbMediaMetadata { FilePath = film, TmdbId = 1, MediaType = "movie", PosterLocalPath = image,
            EpisodeStillLocalPath = Path.Combine(source, "images", "still.jpg") }]));
        var target = Path.Combine(Directory.CreateTempSubdirectory("quabenor-cache-").FullName, "cache");
        var storage = new QuabenorStorageManagerService(BackgroundTaskScheduler.Shared, MediaRepository.Shared);

        await storage.MoveCacheAsync(target);
        try
        {
            Assert.Equal(target, QuabenorStoragePaths.CacheRoot);
            var poster = MediaRepository.Shared.LoadForFiles([film])[film].PosterLocalPath;
            Assert.Equal(Path.Combine(target, "images", "poster.jpg"), poster);
            Assert.Equal([1, 2, 3], File.ReadAllBytes(poster!));
            // The cards read the summary; the episode rows and the phone read the still.
            var card = MediaRepository.Shared.LoadSummariesForFiles([film])[film];
            var still = Path.Combine(target, "images", "still.jpg");
            Assert.Equal((poster, still), (card.PosterLocalPath, card.EpisodeStillLocalPath));
            Assert.Equal(still, MediaRepository.Shared.LoadForFiles([film])[film].EpisodeStillLocalPath);
            Assert.Equal([4], File.ReadAllBytes(still));
            Assert.False(Directory.Exists(Path.GetDirectoryName(image)));
            Assert.True(File.Exists(QuabenorCatalogDatabase.DatabasePath));
            Assert.Null(QuabenorStorageManagerService.PendingMoveDescription);
        }
        finally
        {
            await storage.MoveCacheAsync(source);
            // Artwork left in the shared catalogue would make the worker's catalogue preparation
            // draw thumbnails, which GDI+ cannot do off Windows.
            MediaRepository.Shared.Remove([film]);
        }
    }
}
