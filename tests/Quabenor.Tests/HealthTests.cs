using FusePlayer;
using FusePlayer.Models;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// The health centre's analysis run as the app starts it: requested, executed by the scheduler
/// over the catalogue in the test data root, its result stored and read back.
/// </summary>
public sealed class HealthTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("quabenor-health-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static string[] Catalogue(MediaLibraryData library, params string[] paths)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        var ids = paths.Select(_ => Guid.NewGuid().ToString("N")).ToArray();
        for (var index = 0; index < paths.Length; index++)
        {
            using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO media_entities(media_id, file_path) VALUES($id, $path);
                INSERT INTO library_files(library_key, ordinal, file_path) VALUES($key, $ordinal, $path);
                """;
            command.Parameters.AddWithValue("$id", ids[index]);
            command.Parameters.AddWithValue("$path", paths[index]);
            command.Parameters.AddWithValue("$key", LibraryIndexStore.GetLibraryKey(library));
            command.Parameters.AddWithValue("$ordinal", index);
            command.ExecuteNonQuery();
        }
        return ids;
    }

    private static bool IsMissingFile(QuabenorHealthIssue issue) =>
        issue.Rule is "media-file-missing" or "media-relocation-incomplete" or "media-relocation-possible";

    private QuabenorHealthCenterService Service() => new(new MediaRepository(), new BackgroundTaskScheduler(),
        new TmdbMetadataService(new TmdbCredentialStore(Path.Combine(_root, "tmdb-token.dat"))));

    private async Task<QuabenorHealthScanResult> AnalyzeAsync(MediaLibraryData library)
    {
        var service = Service();
        service.RequestAnalysis([library], false, deep: false);
        for (var wait = 0; wait < 600 && !service.GetAnalyses().Any(task => task.IsFinal); wait++)
            await Task.Delay(50);
        var task = Assert.Single(service.GetAnalyses());
        Assert.True(task.State == "Completed", $"{task.State} {task.Stage} {task.Error} {task.WaitReason}");
        return service.LoadLastScan()!;
    }

    [Fact]
    public void Ignored_issues_survive_an_ignore_made_while_their_file_cannot_be_read()
    {
        QuabenorHealthIssue Issue(string id) => new(id, "media-file-missing", QuabenorHealthCategory.Files,
            QuabenorHealthSeverity.Warning, "Fichier introuvable", "");
        var kept = Issue(Guid.NewGuid().ToString("N"));
        Service().SetIgnored(kept, true);

        // Another process holds the file while the user ignores a second issue.
        using (new FileStream(Path.Combine(StorageRootService.HealthRoot, "ignored.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            Service().SetIgnored(Issue(Guid.NewGuid().ToString("N")), true);

        Assert.True(Service().IsIgnored(kept));
    }

    [Fact]
    public async Task An_analysis_reports_a_catalogued_file_that_is_gone_and_not_the_one_present()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "Films")).FullName;
        var present = Path.Combine(folder, "present.mkv");
        var gone = Path.Combine(folder, "gone.mkv");
        File.WriteAllText(present, "video");
        var library = new MediaLibraryData { Name = "Films", Type = "movie", Folders = [folder] };
        Catalogue(library, present, gone);

        var scan = await AnalyzeAsync(library);

        // Its library was searched and holds no copy of the same file, so it is reported missing.
        var missing = Assert.Single(scan.Issues, issue => issue.Path == gone && IsMissingFile(issue));
        Assert.Equal(("media-file-missing", QuabenorHealthSeverity.Critical), (missing.Rule, missing.Severity));
        Assert.DoesNotContain(scan.Issues, issue => issue.Path == present && IsMissingFile(issue));
    }

    [Fact]
    public async Task An_unreachable_library_source_is_reported_and_its_files_are_not_called_missing()
    {
        var offline = Path.Combine(_root, "Disque débranché");
        var file = Path.Combine(offline, "film.mkv");
        var library = new MediaLibraryData { Name = "Archives", Type = "movie", Folders = [offline] };
        Catalogue(library, file);

        var scan = await AnalyzeAsync(library);

        var source = Assert.Single(scan.Issues, issue => issue.Rule == "library-source-missing" && issue.Path == offline);
        Assert.Equal(QuabenorHealthSeverity.Warning, source.Severity);
        Assert.DoesNotContain(scan.Issues, issue => issue.Path == file && IsMissingFile(issue));
    }

    [Fact]
    public async Task A_playlist_entry_left_on_an_old_path_is_offered_the_current_path_of_its_media()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "Séries")).FullName;
        var current = Path.Combine(folder, "renamed.mkv");
        File.WriteAllText(current, "video");
        var library = new MediaLibraryData { Name = "Séries", Type = "tv", Folders = [folder] };
        var id = Catalogue(library, current)[0];
        var playlist = Guid.NewGuid().ToString("N");
        var old = Path.Combine(folder, "old name.mkv");
        using (var connection = QuabenorCatalogDatabase.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                INSERT INTO custom_playlists(playlist_id, ordinal, payload) VALUES($playlist, 0, $payload);
                INSERT INTO playlist_media(playlist_id, ordinal, media_id, location, added_ticks) VALUES($playlist, 0, $id, $old, 1);
                """;
            command.Parameters.AddWithValue("$playlist", playlist);
            command.Parameters.AddWithValue("$payload", $$"""{ "Id": "{{playlist}}", "Name": "Soirée", "ShowInLibrary": true, "LibraryName": "Séries" }""");
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$old", old);
            command.ExecuteNonQuery();
        }

        var scan = await AnalyzeAsync(library);

        // The entry keeps its Media ID, so only its path is stale: the repair proposes the path
        // the media has now, and the entry is not reported as a missing media.
        var stale = Assert.Single(scan.Issues, issue => issue.PlaylistId == playlist);
        Assert.Equal(("playlist-media-old-path", "Chemin de playlist périmé", current), (stale.Rule, stale.ProblemType, stale.ProposedPath));
    }

    [Fact]
    public void A_relocated_file_keeps_its_progress_under_its_new_path()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "Films")).FullName;
        var old = Path.Combine(folder, "old.mkv");
        var found = Path.Combine(folder, "found.mkv");
        File.WriteAllText(found, "video");
        var library = new MediaLibraryData { Name = "Films", Type = "movie", Folders = [folder] };
        var id = Catalogue(library, old)[0];
        var repository = new MediaRepository();
        var session = new PlayerSession
        {
            MediaStateRevision = DateTime.UtcNow.Ticks + TimeSpan.TicksPerDay,
            LibraryMediaProgress = { [old] = new MediaWatchProgressData { PositionMilliseconds = 5000, DurationMilliseconds = 60000 } }
        };
        repository.LoadSessionMediaState(session);
        foreach (var pair in session.LibraryMediaProgress) repository.LiveProgress[pair.Key] = pair.Value;

        repository.ChangeCatalogueFiles([new CatalogueFileTarget(id, old, found)], delete: false, backupId: "");
        // What the window does on the published relocation.
        repository.ReloadFileSessionState(null, [(old, found)]);

        Assert.Equal(5000, repository.LiveProgress[found].PositionMilliseconds);
        Assert.False(repository.LiveProgress.ContainsKey(old));
    }
}
