using System.Diagnostics;
using System.Globalization;
using FusePlayer.Models;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// Library actions whose rules stand outside the window: the watchlist and hidden flags of a
/// series folder, the catalogue's part of a rename undo, the worker's data root beside a portable
/// app, and the watch statistics.
/// </summary>
[Collection("StorageRoot")]
public sealed class LibraryActionsTests
{
    [Fact]
    public void Hiding_a_series_folder_gives_it_a_catalogue_row_and_publishes_the_change()
    {
        var folder = Directory.CreateTempSubdirectory("quabenor-series-").FullName;
        var repository = new MediaRepository();
        var changes = new List<MediaRepositoryChange>();
        repository.Changed += (_, change) => changes.Add(change);

        Assert.True(repository.TrySetUserState(folder, MediaUserStateField.Hidden, true, false, out _, out var after));

        Assert.True(repository.GetUserState(folder).Hidden);
        var change = Assert.Single(changes);
        Assert.Equal("user_state:Hidden", change.Kind);
        Assert.Equal(after.MediaId, change.MediaId);
        Assert.Equal(folder, repository.FindPath(after.MediaId));
    }

    [Fact]
    public void Undoing_a_rename_moves_the_catalogue_back_and_restores_the_entry_it_set_aside()
    {
        var folder = Directory.CreateTempSubdirectory("quabenor-rename-").FullName;
        var (oldPath, newPath) = (Path.Combine(folder, "dune.mkv"), Path.Combine(folder, "Dune (2021).mkv"));
        var (renamed, stale) = (Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
        using (var connection = QuabenorCatalogDatabase.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "INSERT INTO media_entities(media_id, file_path) VALUES($a, $old), ($b, $new);";
            command.Parameters.AddWithValue("$a", renamed);
            command.Parameters.AddWithValue("$old", oldPath);
            command.Parameters.AddWithValue("$b", stale);
            command.Parameters.AddWithValue("$new", newPath);
            command.ExecuteNonQuery();
        }
        File.WriteAllBytes(oldPath, [0]);
        var repository = MediaRepository.Shared;
        var journal = new QuabenorOperationJournal();
        var rename = journal.Create("FileRename", "Renommage", "batch", null, null, null, true);
        journal.Start(rename.Id);

        // The forward rename: the stale entry that holds the new name is set aside under the rename.
        TmdbMetadataPathMove[] forward = [new(oldPath, newPath, null)];
        var plan = repository.ValidateRenameCatalogue(forward, new Dictionary<string, string>());
        File.Move(oldPath, newPath);
        Assert.True(repository.MovePaths(forward, out _, plan.Identities, 0, displaced: plan.Displaced, renameOperationId: rename.Id));
        journal.Complete(rename.Id, true);

        // The undo, as the journal runs it: the plan before the files move back, then the catalogue
        // phase with the rename's id as the operation to restore.
        var restored = RenameCatalogueArchive.Load(rename.Id);
        TmdbMetadataPathMove[] back = [new(newPath, oldPath, null)];
        var undo = repository.ValidateRenameCatalogue(back, new Dictionary<string, string>(), default, "preflight", null, false, restored);
        File.Move(newPath, oldPath);
        Assert.True(repository.MovePaths(back, out _, undo.Identities, 0, restoreDisplaced: restored, restoreOperationId: rename.Id));

        Assert.Equal(oldPath, repository.FindPath(renamed));
        Assert.Equal(newPath, repository.FindPath(stale));
        Assert.Empty(RenameCatalogueArchive.Load(rename.Id));
    }

    [Fact]
    public async Task The_worker_beside_a_portable_app_keeps_its_catalogue_in_the_app_data_root()
    {
        // The tests' output stands for the app's folder: the build copies Runtime/QuabenorLibrary
        // beside it, as beside Quabenor.exe.
        var home = Directory.CreateTempSubdirectory("quabenor-portable-").FullName;
        Directory.CreateDirectory(Path.Combine(home, "data"));
        File.WriteAllText(StorageRootService.PortableMarkerPath, "");
        var root = StorageRootService.Root;
        try
        {
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Runtime", "QuabenorLibrary", "QuabenorLibrary.dll"), "--prepare-catalog" },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.Environment["HOME"] = home;
            start.Environment["XDG_DATA_HOME"] = Path.Combine(home, "data");
            start.Environment["QUABENOR_UI_PERF_TRACE"] = "0";
            using var worker = Process.Start(start)!;
            var error = worker.StandardError.ReadToEndAsync();
            await worker.StandardOutput.ReadToEndAsync();
            await worker.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(90));

            Assert.True(worker.ExitCode == 0, await error);
            Assert.Equal(Path.Combine(StorageRootService.InstallRoot, "QuabenorData"), root);
            Assert.True(File.Exists(Path.Combine(root, "metadata", "quabenor-catalog.db")));
            Assert.False(Directory.Exists(Path.Combine(home, "data", "Quabenor", "metadata")));
        }
        finally
        {
            File.Delete(StorageRootService.PortableMarkerPath);
            var portableRoot = Path.Combine(StorageRootService.InstallRoot, "QuabenorData");
            if (Directory.Exists(portableRoot)) Directory.Delete(portableRoot, recursive: true);
            Directory.Delete(home, recursive: true);
        }
    }

    [Fact]
    public void Recorded_viewing_time_reaches_the_watch_statistics()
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
        var repository = new MediaRepository();
        var period = new StatisticsPeriod(null, null);
        var before = repository.ReadWatchStatistics(period, [], CancellationToken.None)!;

        // An interval as the recorder stores it (WatchHistoryTests covers the recorder itself).
        var now = DateTime.UtcNow;
        var today = now.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        repository.RecordWatchIntervals([new WatchInterval(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"),
            Guid.NewGuid().ToString("N"), id, path, now.AddSeconds(-1).Ticks, now.Ticks, today, 600, 10_000, 10_600, 600_000, false)],
            CancellationToken.None);
        var after = repository.ReadWatchStatistics(period, [], CancellationToken.None)!;

        Assert.Equal(600, after.TotalMilliseconds - before.TotalMilliseconds);
        Assert.Contains(after.Days, day => day.Name == today && day.Milliseconds >= 600);
    }
}
