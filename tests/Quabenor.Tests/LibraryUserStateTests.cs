using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// The watchlist and hidden flags change only from the value the caller last saw, so a stale
/// toggle (phone, undo) never overwrites a newer one.
/// </summary>
[Collection("StorageRoot")]
public sealed class LibraryUserStateTests
{
    [Fact]
    public void A_flag_is_written_only_over_the_value_the_caller_expects()
    {
        var id = Guid.NewGuid().ToString("N");
        var path = Path.Combine(Path.GetTempPath(), id + ".mkv");
        using (var connection = QuabenorCatalogDatabase.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "INSERT INTO media_entities(media_id, file_path) VALUES($id, $path);";
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$path", path);
            command.ExecuteNonQuery();
        }
        var repository = MediaRepository.Shared;

        Assert.True(repository.TrySetUserState(path, MediaUserStateField.Watchlist, true, false, out var before, out var after));
        Assert.False(before.Watchlist);
        Assert.True(after.Watchlist);
        Assert.True(repository.GetUserState(path).Watchlist);

        // The caller still believes the flag is off: refused, and the stored value stays.
        Assert.False(repository.TrySetUserState(path, MediaUserStateField.Watchlist, false, false, out _, out var unchanged));
        Assert.True(unchanged.Watchlist);
        Assert.True(repository.GetUserState(path).Watchlist);
        Assert.False(repository.GetUserState(path).Hidden);
    }

    [Fact]
    public void A_file_unknown_to_the_catalogue_has_no_flag_to_set()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mkv");
        Assert.False(MediaRepository.Shared.TrySetUserState(path, MediaUserStateField.Hidden, true, false, out _, out _));
        Assert.False(MediaRepository.Shared.GetUserState(path).Hidden);
    }
}
