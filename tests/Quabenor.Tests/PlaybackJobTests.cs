using System.Text;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// What follows the start of a file, through the app's classes: its frame rate for the display
/// refresh, the engine's screenshot and the key its chapter-skip choices are read under.
/// </summary>
[Collection("StorageRoot")]
public sealed class PlaybackJobTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("quabenor-playback-").FullName;
    private readonly MpvPlayer _player = new([new("vo", "null"), new("ao", "null")]);

    public void Dispose()
    {
        _player.Dispose();
        Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task The_frame_rate_the_player_reads_is_the_cadence_the_display_is_switched_for()
    {
        var refresh = new DisplayRefreshService();
        refresh.Configure(new DisplayRefreshSettings { Mode = DisplayRefreshMode.DuringPlayback });
        var tone = MpvPlayerTests.WriteTone(Path.Combine(_directory, "tone.wav"), seconds: 2);
        var video = WriteVideo(Path.Combine(_directory, "film.y4m"));

        // A file without pictures has no cadence: nothing is switched.
        var log = TraceLength();
        await Played(tone);
        refresh.BeginMedia(tone, 0, false);
        await refresh.ReportPlayerCadenceAsync(tone, _player.GetStringPropertyAsync);
        Thread.Sleep(300);
        Assert.DoesNotContain("DISPLAY_REFRESH_", TraceSince(log));

        // 24000/1001 from the container; the switch then reaches for Windows, absent here.
        await Played(video);
        refresh.BeginMedia(video, 0, false);
        await refresh.ReportPlayerCadenceAsync(video, _player.GetStringPropertyAsync);
        WaitFor(() => TraceSince(log).Contains("DISPLAY_REFRESH_CHANGE_FAILED"));
        Assert.Contains("DISPLAY_REFRESH_DETECTED_FPS", TraceSince(log));
        Assert.Matches(@"fps=23\.9760\d* source=container-fps", TraceSince(log));
    }

    [Fact]
    public async Task The_engine_saves_the_frame_in_the_format_its_file_name_asks_for()
    {
        await Played(WriteVideo(Path.Combine(_directory, "film.y4m")));
        var png = Path.Combine(_directory, "capture 001.png");
        var jpg = Path.Combine(_directory, "capture 001.jpg");

        Assert.True(_player.TakeScreenshot(png));
        Assert.True(_player.TakeScreenshot(jpg));

        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(png)[..4]);
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(jpg)[..2]);
        Assert.False(_player.TakeScreenshot(Path.Combine(_directory, "missing", "capture.png")));
    }

    [Fact]
    public void A_film_is_read_under_its_card_key_and_an_episode_under_its_series()
    {
        var film = Path.Combine(_directory, "Film (2020).mkv");
        var episode = Path.Combine(_directory, "Série S02E03.mkv");
        Catalogue(film, "movie", null);
        Catalogue(episode, "tv", 1399);
        var contexts = MediaRepository.Shared.LoadPlaybackContexts([film, episode]);
        string SeriesKey(PlaybackMediaContext context) => FormattableString.Invariant($"tmdb:{context.SeriesId}");

        // The film card writes its choices under "film:" and the id the catalogue gives its file.
        var settings = new ChapterSkipSettings()
            .WithMedia(ChapterSkipSettings.FilmKeyPrefix + MediaRepository.Shared.FindMediaId(film), new ChapterSkipProfile(SkipCredits: true))
            .WithMedia("tmdb:1399", new ChapterSkipProfile(SkipIntro: true));

        var filmKey = ChapterSkipSettings.PlaybackKey(contexts[film], SeriesKey);
        var episodeKey = ChapterSkipSettings.PlaybackKey(contexts[episode], SeriesKey);
        Assert.StartsWith(ChapterSkipSettings.FilmKeyPrefix, filmKey);
        Assert.True(settings.ForMedia(filmKey).SkipCredits);
        Assert.Equal("tmdb:1399", episodeKey);
        Assert.True(settings.ForMedia(episodeKey).SkipIntro);
        Assert.Null(ChapterSkipSettings.PlaybackKey(null, SeriesKey));
    }

    private async Task Played(string path)
    {
        var restarted = new TaskCompletionSource();
        void OnRestart(object? sender, EventArgs args) => restarted.TrySetResult();
        _player.PlaybackRestarted += OnRestart;
        _player.Play(new MpvMedia(path), startPaused: true);
        await restarted.Task.WaitAsync(TimeSpan.FromSeconds(10));
        _player.PlaybackRestarted -= OnRestart;
    }

    private static void Catalogue(string path, string type, int? series)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO media_entities(media_id, file_path) VALUES($id, $path);
            INSERT INTO media_metadata(file_path, display_title, media_type, series_tmdb_id, season_number, episode_number, payload)
            VALUES($path, 'Titre', $type, $series, $season, $episode, '{}');
            """;
        command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("N"));
        command.Parameters.AddWithValue("$path", Path.GetFullPath(path));
        command.Parameters.AddWithValue("$type", type);
        command.Parameters.AddWithValue("$series", (object?)series ?? DBNull.Value);
        command.Parameters.AddWithValue("$season", series is null ? DBNull.Value : (object)2);
        command.Parameters.AddWithValue("$episode", series is null ? DBNull.Value : (object)3);
        command.ExecuteNonQuery();
    }

    /// <summary>Two seconds of 64×48 grey frames at 24000/1001 fps, as YUV4MPEG2.</summary>
    private static string WriteVideo(string path)
    {
        using var stream = File.Create(path);
        stream.Write(Encoding.ASCII.GetBytes("YUV4MPEG2 W64 H48 F24000:1001 Ip A1:1 C420jpeg\n"));
        var frame = Enumerable.Repeat((byte)128, 64 * 48 * 3 / 2).ToArray();
        for (var index = 0; index < 48; index++)
        {
            stream.Write("FRAME\n"u8);
            stream.Write(frame);
        }

        return path;
    }

    private static long TraceLength()
    {
        UiPerformanceTrace.FlushNow();
        return File.Exists(UiPerformanceTrace.FilePath) ? new FileInfo(UiPerformanceTrace.FilePath).Length : 0;
    }

    private static string TraceSince(long offset)
    {
        UiPerformanceTrace.FlushNow();
        if (!File.Exists(UiPerformanceTrace.FilePath)) return string.Empty;
        using var stream = new FileStream(UiPerformanceTrace.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        stream.Seek(offset, SeekOrigin.Begin);
        return new StreamReader(stream).ReadToEnd();
    }

    private static void WaitFor(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(50);
        }
    }
}
