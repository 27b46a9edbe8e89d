using System.Diagnostics;
using System.Text;
using System.Text.Json;
using FusePlayer.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// The TMDB stand-in (stubs/TmdbStub) on a free loopback port, shared by the sync tests.
/// </summary>
public sealed class TmdbStandIn : IAsyncLifetime
{
    internal const string Token = "quabenor-stub-token";
    private Process? _process;
    internal string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { WorkerTests.Program("TmdbStub", "TmdbStub.dll"), "--urls", "http://127.0.0.1:0", "--token", Token },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        _process = Process.Start(start)!;
        Url = (await _process.StandardOutput.ReadLineAsync())!.TrimEnd('/');
    }

    public Task DisposeAsync()
    {
        _process?.Kill();
        _process?.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>
/// Starts QuabenorLibrary as the app does, from Runtime/QuabenorLibrary in the app's output, here as
/// `dotnet QuabenorLibrary.dll …`, with a temporary HOME and XDG_DATA_HOME as its data root.
/// </summary>
public sealed class WorkerTests : IClassFixture<TmdbStandIn>, IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("quabenor-worker-").FullName;
    private readonly TmdbStandIn _tmdb;

    public WorkerTests(TmdbStandIn tmdb)
    {
        _tmdb = tmdb;
        // .NET gives no local application data folder when XDG_DATA_HOME does not exist.
        Directory.CreateDirectory(Path.Combine(_home, "data"));
    }

    private string DataRoot => Path.Combine(_home, "data", "Quabenor");
    private string Media => Path.Combine(_home, "media");

    public void Dispose()
    {
        try { Directory.Delete(_home, recursive: true); }
        catch (IOException) { }
    }

    /// <summary>The tests run from tests/Quabenor.Tests/bin/&lt;configuration&gt;/&lt;framework&gt;/, beside the app's output.</summary>
    internal static string Program(string folder, string dll)
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        return folder == "QuabenorLibrary"
            ? Path.Combine(root, "Quabenor", "bin", output.Parent!.Name, output.Name, "Runtime", folder, dll)
            : Path.Combine(root, "stubs", folder, "bin", output.Parent!.Name, "net10.0", dll);
    }

    private ProcessStartInfo Start(string[] arguments, IReadOnlyDictionary<string, string>? environment = null)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        start.ArgumentList.Add(Program("QuabenorLibrary", "QuabenorLibrary.dll"));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        start.Environment["HOME"] = _home;
        start.Environment["XDG_DATA_HOME"] = Path.Combine(_home, "data");
        start.Environment["QUABENOR_UI_PERF_TRACE"] = "0";
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) start.Environment[name] = value;
        return start;
    }

    private async Task<(int Exit, string[] Lines, string Error)> RunAsync(string[] arguments, IReadOnlyDictionary<string, string>? environment = null)
    {
        using var process = Process.Start(Start(arguments, environment))!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }
        return (process.ExitCode, (await output).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), await error);
    }

    private string MediaFile(string relative)
    {
        var path = Path.Combine(Media, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, [0]);
        return path;
    }

    [Fact]
    public async Task FileList_IsTheFolderTreeAndTheFilesInNaturalOrder()
    {
        string[] expected =
        [
            MediaFile("Série/Saison 2/Épisode 9.mkv"),
            MediaFile("Série/Saison 2/Épisode 10.mkv"),
            MediaFile("Série/Saison 10/Épisode 1.mkv"),
        ];
        var single = MediaFile("Film 3.mkv");

        var (exit, lines, _) = await RunAsync(["--folder", Path.Combine(Media, "Série"), "--file", single, "--folder", Path.Combine(Media, "absent")]);

        Assert.Equal(0, exit);
        Assert.Equal([single, .. expected], JsonSerializer.Deserialize<string[]>(Assert.Single(lines)));
    }

    /// <summary>The legacy metadata file the app wrote before its SQLite catalogue, for the files of a library.</summary>
    private void WriteLegacyCatalogue(params (string Path, string Title)[] entries)
    {
        Directory.CreateDirectory(Path.Combine(DataRoot, "metadata"));
        File.WriteAllText(Path.Combine(DataRoot, "metadata", "tmdb-metadata.json"), JsonSerializer.Serialize(new
        {
            Entries = entries.Select(entry => new { FilePath = entry.Path, DisplayTitle = entry.Title, MediaType = "movie", TmdbId = 1001, MatchedUtc = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc) }),
        }));
    }

    private string? ReadTitle(string path)
    {
        using var connection = new SqliteConnection($"Data Source={Path.Combine(DataRoot, "metadata", "quabenor-catalog.db")};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT display_title FROM media_metadata WHERE file_path = $path;";
        command.Parameters.AddWithValue("$path", path);
        return command.ExecuteScalar() as string;
    }

    [Fact]
    public async Task PrepareCatalog_PublishesTheCatalogueOfALibraryThenItsThumbnails()
    {
        var film = MediaFile("Films/The Lighthouse Keeper (2010).mkv");
        var other = MediaFile("Films/Harbour Lights (1998).mkv");
        WriteLegacyCatalogue((film, "Le Gardien du phare"), (other, "Les Feux du port"));

        var (exit, lines, error) = await RunAsync(["--prepare-catalog"]);

        Assert.True(exit == 0, error);
        Assert.Equal(["CATALOG_READY\t0", "RESULT\tREADY\t2"], lines.Where(line => !line.StartsWith("PROGRESS\t", StringComparison.Ordinal)));
        Assert.Equal("Le Gardien du phare", ReadTitle(film));
    }

    [Fact]
    public async Task ApplyMediaEdit_SavesTheEditedEntriesOfTheRequestFile()
    {
        var film = MediaFile("Films/The Lighthouse Keeper (2010).mkv");
        WriteLegacyCatalogue((film, "The Lighthouse Keeper"));
        // The user's edit: newer than the stored match, with the title marked as edited.
        var request = Path.Combine(_home, "edit.json");
        File.WriteAllText(request, JsonSerializer.Serialize(new[] { new { FilePath = film, DisplayTitle = "Le Gardien du phare", MediaType = "movie", TmdbId = 1001, MatchedUtc = DateTime.UtcNow, UserEditedFields = 1 } }));

        var (exit, lines, error) = await RunAsync(["--apply-media-edit", "--request-file", request]);

        Assert.True(exit == 0, error);
        Assert.Equal("RESULT\tAPPLIED", lines[^1]);
        Assert.Equal("Le Gardien du phare", ReadTitle(film));
        Assert.Equal(4, (await RunAsync(["--apply-media-edit", "--request-file", Path.Combine(_home, "absent.json")])).Exit);
    }

    /// <summary>
    /// The token stands where TmdbCredentialStore keeps it (plain off Windows). Artwork is pointed at
    /// a route that answers 404: thumbnails are drawn with GDI+, which works on Windows only.
    /// </summary>
    private IReadOnlyDictionary<string, string> Tmdb(bool withToken = true)
    {
        if (withToken)
        {
            Directory.CreateDirectory(DataRoot);
            File.WriteAllText(Path.Combine(DataRoot, "tmdb-token.dat"), TmdbStandIn.Token);
        }
        return new Dictionary<string, string>
        {
            ["QUABENOR_TMDB_API_URL"] = _tmdb.Url + "/3/",
            ["QUABENOR_TMDB_IMAGE_URL"] = _tmdb.Url + "/no-artwork/",
        };
    }

    [Fact]
    public async Task SyncTmdb_MatchesTheLibraryAgainstTmdbAndReports()
    {
        var film = MediaFile("Films/The Lighthouse Keeper (2010).mkv");
        MediaFile("Films/Harbour Lights (1998).mkv");

        var (exit, lines, error) = await RunAsync(["--sync-tmdb", "--folder", Path.Combine(Media, "Films"), "--type", "movie", "--language", "fr-CA"], Tmdb());

        Assert.True(exit == 0, error);
        var report = JsonSerializer.Deserialize<JsonElement>(Assert.Single(lines, line => line.StartsWith("RESULT\t", StringComparison.Ordinal))["RESULT\t".Length..]);
        Assert.Equal(2, report.GetProperty("Inspected").GetInt32());
        Assert.Equal(2, report.GetProperty("Matched").GetInt32());
        Assert.Contains(lines, line => line.StartsWith("TASKS\t[", StringComparison.Ordinal));
        Assert.Equal("Le Gardien du phare", ReadTitle(film));
    }

    [Fact]
    public async Task SyncTmdb_ExitsThreeWithoutTokenAndFiveThroughTheCancelFile()
    {
        MediaFile("Films/The Lighthouse Keeper (2010).mkv");
        string[] sync = ["--sync-tmdb", "--folder", Path.Combine(Media, "Films"), "--type", "movie"];

        var (exit, _, error) = await RunAsync(sync, Tmdb(withToken: false));
        Assert.Equal(3, exit);
        Assert.Contains("TMDB_NOT_CONFIGURED", error);

        var cancel = Path.Combine(_home, "cancel");
        File.WriteAllText(cancel, "");
        (exit, _, error) = await RunAsync([.. sync, "--cancel-file", cancel], Tmdb());
        Assert.Equal(5, exit);
        Assert.Contains("TMDB_CANCELED", error);
    }

    [Fact]
    public async Task Background_IsOneHostPerUserThatIndexesItsLibrariesAndStopsOnShutdown()
    {
        MediaFile("Séries/Show/Épisode 1.mkv");
        MediaFile("Séries/Show/Épisode 2.mkv");
        Directory.CreateDirectory(DataRoot);
        File.WriteAllText(Path.Combine(DataRoot, "session.json"), JsonSerializer.Serialize(new
        {
            Libraries = new[] { new { Name = "Séries", Type = "tv", Folders = new[] { Path.Combine(Media, "Séries") } } },
        }));
        using var host = Process.Start(Start(["--background"]))!;
        try
        {
            await ShutdownAfterIndexingAsync(host);
        }
        finally
        {
            if (!host.HasExited) host.Kill();
        }
    }

    private async Task ShutdownAfterIndexingAsync(Process host)
    {
        // The monitor saves the library's index and records the change in the catalogue.
        var indexed = false;
        for (var waited = Stopwatch.StartNew(); !indexed && waited.Elapsed < TimeSpan.FromSeconds(60); await Task.Delay(200))
            indexed = File.Exists(Path.Combine(DataRoot, "metadata", "quabenor-catalog.db")) && CountLibraryChanges() > 0;
        Assert.True(indexed);
        // A second host of the same user leaves at once.
        Assert.Equal(0, (await RunAsync(["--background"])).Exit);

        var (exit, lines, error) = await RunAsync(["--shutdown"]);
        Assert.True(exit == 0, error);
        Assert.Equal("RESULT\tSTOPPING", Assert.Single(lines));
        Assert.True(host.WaitForExit(10_000));
        Assert.Equal(0, host.ExitCode);
        Assert.Equal(["RESULT\tNOT_RUNNING"], (await RunAsync(["--shutdown"])).Lines);
    }

    private long CountLibraryChanges()
    {
        try
        {
            using var connection = new SqliteConnection($"Data Source={Path.Combine(DataRoot, "metadata", "quabenor-catalog.db")};Mode=ReadOnly;Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM catalog_changes WHERE change_kind = 'library-index' AND entity_key = '2';";
            return (long)command.ExecuteScalar()!;
        }
        catch (SqliteException)
        {
            return 0;
        }
    }

    /// <summary>
    /// The app's start: LibraryHostStartupClient starts the host, then runs the catalogue
    /// preparation and yields its lines (MainWindow.Library.StartupPreload.cs). It runs in this process, on the tests'
    /// data root, with the worker the build copies beside the tests.
    /// </summary>
    [Fact]
    public async Task HostClient_StartsTheHostThenYieldsTheCatalogPreparation()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        Assert.NotNull(LibraryHostStartupClient.FindWorker());
        try
        {
            Assert.True(await LibraryHostStartupClient.EnsureAsync(timeout.Token));
            Assert.True(LibraryHostChannel.IsHostRunning());
            var lines = new List<string>();
            await foreach (var line in LibraryHostStartupClient.RunAsync(["--prepare-catalog"], timeout.Token))
                lines.Add(line);
            Assert.Contains("CATALOG_READY\t0", lines);
            Assert.StartsWith("RESULT\tREADY\t", lines[^1]);
            // A worker that fails ends the enumeration with its exit code.
            var failure = await Assert.ThrowsAsync<IOException>(async () =>
            {
                await foreach (var _ in LibraryHostStartupClient.RunAsync(["--apply-season-edit"], timeout.Token)) { }
            });
            Assert.Contains("SEASON_EDIT_REQUEST_MISSING", failure.Message);
        }
        finally
        {
            // The host refuses while it indexes what other tests left in the shared data root.
            var answer = "";
            for (var waited = Stopwatch.StartNew(); answer != LibraryHostChannel.Accepted && waited.Elapsed < TimeSpan.FromSeconds(30); await Task.Delay(200))
                answer = await LibraryHostChannel.SendAsync(LibraryHostChannel.Shutdown, TimeSpan.FromSeconds(10));
            Assert.Equal(LibraryHostChannel.Accepted, answer);
        }
    }
}
