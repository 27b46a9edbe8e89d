using FusePlayer;
using FusePlayer.Models;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// A watchlist change on an unstarted episode keeps its series started when a sibling episode was
/// started, so the episode joins a playlist of watchlisted unwatched episodes of started series.
/// </summary>
[Collection("StorageRoot")]
public sealed class SmartPlaylistSeriesStartedTests
{
    [Fact]
    public async Task An_unstarted_episode_put_on_the_watchlist_still_belongs_to_a_started_series()
    {
        var folder = Directory.CreateTempSubdirectory("quabenor-smart-").FullName;
        var first = Path.Combine(folder, "Show.S01E01.mkv");
        var second = Path.Combine(folder, "Show.S01E02.mkv");
        var repository = new MediaRepository();
        repository.PrepareCatalogFromLegacy();
        Assert.True(repository.Merge([
            new TmdbMediaMetadata { FilePath = first, MediaType = "tv", SeriesTmdbId = 4242, SeasonNumber = 1, EpisodeNumber = 1 },
            new TmdbMediaMetadata { FilePath = second, MediaType = "tv", SeriesTmdbId = 4242, SeasonNumber = 1, EpisodeNumber = 2 }]));
        repository.LiveProgress[first] = new MediaWatchProgressData { PositionMilliseconds = 60000, DurationMilliseconds = 1200000 };
        var library = new MediaLibraryData { Name = "Séries", Type = "tv", Folders = [folder], Files = [first, second] };
        var playlist = new CustomPlaylistData { Name = "À suivre", Kind = "SmartPlaylist", SmartRules = new() { Rules = [
            new SmartPlaylistRule { Field = "UnwatchedStartedEpisode", Operator = "Is", Value = "true" },
            new SmartPlaylistRule { Field = "Watchlist", Operator = "Is", Value = "true" }] } };
        var service = new SmartPlaylistService(repository, new BackgroundTaskScheduler());
        Assert.Empty(await service.GetItemsAsync(playlist, [library], [playlist]));

        Assert.True(repository.TrySetUserState(second, MediaUserStateField.Watchlist, true, false, out _, out _));
        service.InvalidateMedia(second, "Watchlist", [library], [playlist]);

        Assert.Equal(second, Assert.Single(await service.GetItemsAsync(playlist, [library], [playlist])).Path);
    }
}
