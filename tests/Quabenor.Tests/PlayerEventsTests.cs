using FusePlayer.Playback;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// The engine events the window follows (start of playback, natural end) over a real libmpv, and
/// the rule that tells a series' episode files from its other local files.
/// </summary>
public sealed class PlayerEventsTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("quabenor-events-").FullName;
    private readonly MpvPlayer _player = new([new("vo", "null"), new("ao", "null")]);

    public void Dispose()
    {
        _player.Dispose();
        Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task A_file_that_plays_to_its_end_raises_start_once_then_end_with_its_length()
    {
        var path = MpvPlayerTests.WriteTone(Path.Combine(_directory, "tone.wav"), seconds: 1);
        int starts = 0;
        var started = new TaskCompletionSource();
        var ended = new TaskCompletionSource<long>();
        _player.PlaybackRestarted += (_, _) => { Interlocked.Increment(ref starts); started.TrySetResult(); };
        _player.EndReached += (_, length) => ended.TrySetResult(length);

        _player.Play(new MpvMedia(path));
        await started.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // A seek restarts playback too, but it is not a new start.
        Assert.True(_player.TrySeekTo(TimeSpan.FromMilliseconds(200)));
        var length = await ended.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(1, starts);
        Assert.InRange(length, 950, 1050);
        Assert.Equal(PlaybackState.Ended, _player.State);
    }

    [Fact]
    public async Task A_stopped_file_does_not_count_as_ended()
    {
        var path = MpvPlayerTests.WriteTone(Path.Combine(_directory, "tone.wav"), seconds: 3);
        var started = new TaskCompletionSource();
        bool ended = false;
        _player.PlaybackRestarted += (_, _) => started.TrySetResult();
        _player.EndReached += (_, _) => ended = true;

        _player.Play(new MpvMedia(path));
        await started.Task.WaitAsync(TimeSpan.FromSeconds(10));
        _player.Stop();
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (_player.State != PlaybackState.Stopped && DateTime.UtcNow < deadline)
        {
            await Task.Delay(20);
        }

        Assert.Equal(PlaybackState.Stopped, _player.State);
        Assert.False(ended);
    }

    [Theory]
    [InlineData(@"Série/Saison 1/Episode 01.MKV", true)]
    [InlineData(@"Série/Saison 1/Theme.mp3", false)]
    [InlineData(@"Série/Saison 1/Episode 01.srt", false)]
    public void Only_supported_video_files_count_as_playable_episode_files(string path, bool playable)
        => Assert.Equal(playable, SeriesOfficialMetadataService.IsPlayableMediaPath(path));
}
