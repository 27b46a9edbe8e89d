using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// Viewing time recorded while a file plays goes through the recorder's spool into the catalogue.
/// </summary>
public sealed class WatchHistoryTests
{
    private static object? Sql(string text, string id, string path = "")
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = text;
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$path", path);
        return command.ExecuteScalar();
    }

    [Fact]
    public async Task Time_played_at_normal_speed_is_recorded_for_the_media_and_a_seek_is_not()
    {
        var id = Guid.NewGuid().ToString("N");
        var path = Path.Combine(Path.GetTempPath(), id + ".mkv");
        Sql("INSERT INTO media_entities(media_id, file_path) VALUES($id, $path);", id, path);
        using var recorder = new WatchSessionRecorder(new MediaRepository());
        recorder.Begin(path, playing: true);
        await Task.Delay(300);

        recorder.Sample(10_000, 600_000, 1);
        await Task.Delay(400);
        recorder.Sample(10_400, 600_000, 1);
        await Task.Delay(400);
        recorder.Sample(10_800, 600_000, 1);
        // A jump far ahead is navigation: it re-anchors and credits nothing.
        recorder.Sample(300_000, 600_000, 1);
        await recorder.FinishAsync();

        var played = Convert.ToInt64(Sql("SELECT COALESCE(SUM(played_ms), 0) FROM watch_intervals WHERE media_id=$id;", id));
        Assert.InRange(played, 600, 900);
        Assert.Equal(10_800L, Convert.ToInt64(Sql("SELECT MAX(to_ms) FROM watch_intervals WHERE media_id=$id AND played_ms > 0;", id)));
    }
}
