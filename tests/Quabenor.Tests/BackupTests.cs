using System.IO.Compression;
using System.Text.Json.Nodes;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// Snapshots of the catalogue and session in the test data root. The backup service keeps one
/// data root and one preferences file per process, so its tests run in this one class.
/// </summary>
public sealed class BackupTests : IDisposable
{
    public void Dispose() => SessionRestoreTests.ForgetRestoration();

    private static string SessionPath => Path.Combine(StorageRootService.Root, "session.json");

    private static void WriteSession(int volume)
    {
        Directory.CreateDirectory(StorageRootService.Root);
        File.WriteAllText(SessionPath,
            $$"""{ "Volume": {{volume}}, "Libraries": [ { "Name": "Films" } ], "CustomPlaylists": [] }""");
    }

    [Fact]
    public async Task A_snapshot_is_written_with_its_manifest_and_restores_the_settings()
    {
        WriteSession(40);
        var service = new QuabenorBackupService();
        var (path, manifest) = await service.CreateAsync(QuabenorBackupKind.Manual, "Créée depuis les paramètres");

        Assert.True(manifest.Validated);
        Assert.Contains(manifest.Files, file => file.Name == "catalog.db");
        Assert.Contains(manifest.Files, file => file.Name == "session.json" && file.Sha256.Length == 64);
        Assert.Equal(manifest.Id, QuabenorBackupService.Validate(path).Id);
        Assert.Contains(QuabenorBackupService.List(), item => item.Path == path);

        // Settings come back from the snapshot; the libraries, not a setting, stay as they are now.
        File.WriteAllText(SessionPath, """{ "Volume": 80, "Libraries": [ { "Name": "Séries" } ], "CustomPlaylists": [] }""");
        await service.RestoreAsync(path, QuabenorRestoreScope.Settings);

        var session = JsonNode.Parse(File.ReadAllText(SessionPath))!;
        Assert.Equal(40, session["Volume"]!.GetValue<int>());
        Assert.Equal("Séries", session["Libraries"]![0]!["Name"]!.GetValue<string>());
        // The state before the restore was kept as a snapshot of its own.
        Assert.Contains(QuabenorBackupService.List(),
            item => item.Manifest.Kind == QuabenorBackupKind.PreOperation
                    && item.Manifest.Reason.StartsWith("Avant restauration de ", StringComparison.Ordinal));
    }

    private static object? Sql(string text, params (string Name, object Value)[] values)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = text;
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        return command.ExecuteScalar();
    }

    [Fact]
    public async Task Restored_watch_progress_follows_its_media_to_the_path_it_has_now()
    {
        WriteSession(30);
        var id = Guid.NewGuid().ToString("N");
        var before = Path.Combine(Path.GetTempPath(), id + "-avant.mkv");
        var after = Path.Combine(Path.GetTempPath(), id + "-après.mkv");
        Sql("""
            INSERT INTO media_entities(media_id, file_path) VALUES($id, $before);
            INSERT INTO media_progress(entity_key, media_id, location, position_ms, duration_ms, is_watched, updated_ticks)
            VALUES($id, $id, $before, 5000, 60000, 0, 1);
            """, ("$id", id), ("$before", before));
        var service = new QuabenorBackupService();
        var (path, _) = await service.CreateAsync(QuabenorBackupKind.Manual, "");

        // The file is renamed and its progress lost after the snapshot.
        Sql("UPDATE media_entities SET file_path=$after WHERE media_id=$id; DELETE FROM media_progress WHERE media_id=$id;",
            ("$id", id), ("$after", after));
        await service.RestoreAsync(path, QuabenorRestoreScope.Progress);

        Assert.Equal(after, Sql("SELECT location FROM media_progress WHERE media_id=$id;", ("$id", id)));
        Assert.Equal(5000L, Sql("SELECT position_ms FROM media_progress WHERE media_id=$id;", ("$id", id)));
    }

    [Fact]
    public async Task A_snapshot_whose_content_no_longer_matches_its_manifest_is_refused()
    {
        WriteSession(10);
        var (path, _) = await new QuabenorBackupService().CreateAsync(QuabenorBackupKind.Manual, "");
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            archive.GetEntry("session.json")!.Delete();
            using var writer = new StreamWriter(archive.CreateEntry("session.json").Open());
            writer.Write("""{ "Volume": 99 }""");
        }

        Assert.Throws<InvalidDataException>(() => QuabenorBackupService.Validate(path));
        await Assert.ThrowsAsync<InvalidDataException>(
            () => new QuabenorBackupService().RestoreAsync(path, QuabenorRestoreScope.Settings));
    }

    [Fact]
    public async Task A_scheduled_snapshot_is_taken_only_once_its_interval_has_passed()
    {
        WriteSession(20);
        QuabenorBackupService.SavePreferences(new QuabenorBackupPreferences
        {
            Frequency = "unknown", RetentionCount = 0,
            DirectoryPath = Directory.CreateTempSubdirectory("quabenor-backups-").FullName
        });
        var preferences = QuabenorBackupService.LoadPreferences();
        Assert.Equal(("weekly", 1), (preferences.Frequency, preferences.RetentionCount));

        var service = new QuabenorBackupService();
        await service.CreateScheduledIfDueAsync();
        await service.CreateScheduledIfDueAsync();

        Assert.Single(QuabenorBackupService.List(), item => item.Manifest.Kind == QuabenorBackupKind.Automatic);
        QuabenorBackupService.SavePreferences(new QuabenorBackupPreferences());
    }
}
