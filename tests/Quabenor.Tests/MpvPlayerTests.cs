using FusePlayer.Playback;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// The player over a real libmpv (libmpv2), headless: no video or sound device is opened.
/// </summary>
public sealed class MpvPlayerTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("quabenor-mpv-").FullName;
    private readonly MpvPlayer _player = new([new("vo", "null"), new("ao", "null")]);

    public void Dispose()
    {
        _player.Dispose();
        Directory.Delete(_directory, true);
    }

    [Fact]
    public void Opened_file_plays_pauses_seeks_and_ends()
    {
        var path = WriteTone(Path.Combine(_directory, "tone é.wav"), seconds: 3);

        _player.Play(new MpvMedia(path));

        WaitFor(() => _player.State == PlaybackState.Playing);
        Assert.Equal(path, _player.LoadedLocation);
        Assert.InRange(_player.Length, 2950, 3050);
        Assert.Equal(1, _player.AudioTrackCount);
        Assert.True(_player.AudioExpectedForCurrentMedia);

        var sequence = _player.NativeSeekSequence;
        Assert.True(_player.TrySeekTo(TimeSpan.FromMilliseconds(1500)));
        WaitFor(() => _player.LatestSeekRestart?.Sequence > sequence);
        Assert.InRange(_player.LatestSeekRestart!.Position!.Value, 1450, 1550);
        Assert.Equal(path, _player.LatestSeekRestart.Location);
        Assert.True(_player.Time >= 1450);

        _player.SetPause(true);
        WaitFor(() => _player.State == PlaybackState.Paused);
        Thread.Sleep(300);
        var pausedAt = _player.Time;
        Thread.Sleep(300);
        Assert.Equal(pausedAt, _player.Time);

        _player.SetPause(false);
        WaitFor(() => _player.State == PlaybackState.Ended);
        Assert.Equal(_player.Length, _player.Time);
        Assert.Null(_player.LoadedLocation);
        Assert.False(_player.TrySeekTo(TimeSpan.Zero));
    }

    [Fact]
    public async Task Unopenable_file_raises_the_error_and_leaves_the_player_stopped()
    {
        var failure = new TaskCompletionSource<MpvException>();
        _player.EncounteredError += (_, exception) => failure.TrySetResult(exception);

        _player.Play(new MpvMedia(Path.Combine(_directory, "missing.mkv")));

        var exception = await failure.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(-13, exception.Error);
        WaitFor(() => _player.State == PlaybackState.Stopped);
        Assert.Throws<MpvException>(() => _player.ChapterCount);
    }

    [Fact]
    public void Audio_health_needs_a_real_output_with_a_format_and_reports_the_default_fallback()
    {
        const string packet = """{"samplerate":48000,"channel-count":2,"channels":"stereo","hr-channels":"stereo","format":"float"}""";

        var health = AudioOutputHealth.Evaluate(true, 1, "wasapi/{abc}", "wasapi", packet, "auto", "wasapi");

        Assert.True(health.Ready);
        Assert.Equal(48000, health.SampleRate);
        Assert.Equal("stereo", health.Channels);
        Assert.True(health.UsingDefaultFallback);
        Assert.False(AudioOutputHealth.Evaluate(true, 1, "auto", "null", packet, "auto", "wasapi").Ready);
        Assert.False(AudioOutputHealth.Evaluate(true, 1, "auto", "wasapi", "", "auto", "wasapi").Ready);
        Assert.False(AudioOutputHealth.Evaluate(true, 0, "auto", "wasapi", packet, "auto", "wasapi").UsingDefaultFallback);
    }

    private static void WaitFor(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(20);
        }
    }

    /// <summary>A mono 8 kHz 16-bit PCM sine tone.</summary>
    internal static string WriteTone(string path, int seconds)
    {
        const int rate = 8000;
        using var writer = new BinaryWriter(File.Create(path));
        var samples = rate * seconds;
        writer.Write("RIFF"u8);
        writer.Write(36 + samples * 2);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(rate);
        writer.Write(rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples * 2);
        for (var index = 0; index < samples; index++)
        {
            writer.Write((short)(8000 * Math.Sin(index * 2 * Math.PI * 440 / rate)));
        }

        return path;
    }
}
