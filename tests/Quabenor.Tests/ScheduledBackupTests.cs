using System.IO.Compression;
using System.Text.Json.Nodes;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>The automatic snapshot the backup settings schedule, as the window's maintenance tick asks for it.</summary>
public sealed class ScheduledBackupTests
{
    /// <summary>Moves a snapshot's creation time back by the given age, as if it had been taken then.</summary>
    private static void Age(string path, TimeSpan age)
    {
        using var archive = ZipFile.Open(path, ZipArchiveMode.Update);
        var entry = archive.GetEntry("manifest.json")!;
        JsonNode manifest;
        using (var stream = entry.Open()) manifest = JsonNode.Parse(stream)!;
        entry.Delete();
        manifest["CreatedUtc"] = DateTime.UtcNow - age;
        using var writer = new StreamWriter(archive.CreateEntry("manifest.json").Open());
        writer.Write(manifest.ToJsonString());
    }

    private static int AutomaticCount() =>
        QuabenorBackupService.List().Count(item => item.Manifest.Kind == QuabenorBackupKind.Automatic);

    [Fact]
    public async Task A_daily_snapshot_is_due_once_a_day_has_passed_and_waits_for_a_running_backup()
    {
        Directory.CreateDirectory(StorageRootService.Root);
        File.WriteAllText(Path.Combine(StorageRootService.Root, "session.json"), """{ "Volume": 50, "Libraries": [] }""");
        QuabenorBackupService.SavePreferences(new QuabenorBackupPreferences
        {
            Frequency = "daily", RetentionCount = 10,
            DirectoryPath = Directory.CreateTempSubdirectory("quabenor-scheduled-").FullName
        });
        var service = new QuabenorBackupService();
        var (last, _) = await service.CreateAsync(QuabenorBackupKind.Automatic, "Fréquence programmée");

        Age(last, TimeSpan.FromHours(23));
        await service.CreateScheduledIfDueAsync();
        Assert.Equal(1, AutomaticCount());

        Age(last, TimeSpan.FromHours(25));
        var running = service.CreateAsync(QuabenorBackupKind.PreOperation, "Avant une opération");
        await service.CreateScheduledIfDueAsync();
        Assert.Equal(1, AutomaticCount());

        await running;
        await service.CreateScheduledIfDueAsync();
        Assert.Equal(2, AutomaticCount());
        QuabenorBackupService.SavePreferences(new QuabenorBackupPreferences());
    }
}
