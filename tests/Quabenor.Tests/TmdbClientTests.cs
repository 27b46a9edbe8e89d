using System.Diagnostics;
using System.Net;
using System.Net.Http;
using FusePlayer.Models;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// Starts the TMDB stand-in (stubs/TmdbStub) on a free loopback port and points the client at it
/// through QUABENOR_TMDB_API_URL and QUABENOR_TMDB_IMAGE_URL.
/// </summary>
public sealed class TmdbStubFixture : IAsyncLifetime
{
    internal const string Token = "quabenor-stub-token";
    private Process? _process;

    public string BaseUrl { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Quabenor.slnx"))) root = Path.GetDirectoryName(root)!;
        string configuration = AppContext.BaseDirectory.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug";
        string stub = Path.Combine(root, "stubs", "TmdbStub", "bin", configuration, "net10.0", "TmdbStub.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (string argument in new[] { "exec", stub, "--urls", "http://127.0.0.1:0", "--token", Token })
            start.ArgumentList.Add(argument);
        _process = Process.Start(start)!;
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        string? url = await _process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));
        BaseUrl = url?.Trim().TrimEnd('/') ?? throw new InvalidOperationException("TmdbStub did not start.");
        Environment.SetEnvironmentVariable("QUABENOR_TMDB_API_URL", BaseUrl + "/3/");
        // Artwork goes through GDI+ (System.Drawing), which does not run off Windows: images answer 404 here.
        Environment.SetEnvironmentVariable("QUABENOR_TMDB_IMAGE_URL", BaseUrl + "/no-artwork/");
    }

    public Task DisposeAsync()
    {
        if (_process is { HasExited: false }) _process.Kill(entireProcessTree: true);
        _process?.Dispose();
        return Task.CompletedTask;
    }
}

[CollectionDefinition("TmdbStub", DisableParallelization = true)]
public class TmdbStubCollection : ICollectionFixture<TmdbStubFixture>;

[Collection("TmdbStub")]
public sealed class TmdbClientTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("quabenor-tmdb-").FullName;

    public TmdbClientTests(TmdbStubFixture stub) => _ = stub.BaseUrl;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private TmdbMetadataService Service(string token = TmdbStubFixture.Token)
    {
        var credentials = new TmdbCredentialStore(Path.Combine(_folder, "tmdb-token.dat"));
        credentials.SaveToken(token);
        return new TmdbMetadataService(credentials);
    }

    private (MediaLibraryData Library, string[] Files) Library(string type, params string[] names)
    {
        string root = Path.Combine(_folder, type);
        Directory.CreateDirectory(root);
        string[] files = [.. names.Select(name => Path.Combine(root, name))];
        foreach (string file in files) File.WriteAllBytes(file, [0]);
        return (new MediaLibraryData { Name = "Test " + type, Type = type, Language = "en-US", Folders = [root] }, files);
    }

    [Fact]
    public async Task SynchronizationMatchesAFilmAndAnEpisodeFromTheirFileNames()
    {
        using TmdbMetadataService service = Service();
        var (movies, movieFiles) = Library("movie", "The Lighthouse Keeper (2010).mkv");
        var (series, episodeFiles) = Library("tv", "Ashford Street S01E02.mkv");

        TmdbSynchronizationReport movieReport = await service.SynchronizeLibraryAsync(movies, movieFiles, synchronizationKey: "test-movie");
        TmdbSynchronizationReport seriesReport = await service.SynchronizeLibraryAsync(series, episodeFiles, synchronizationKey: "test-tv");

        Assert.Equal((1, 0), (movieReport.Matched, seriesReport.Unmatched + movieReport.Unmatched));
        TmdbMediaMetadata film = service.LoadCachedMetadataForFiles(movieFiles)[movieFiles[0]];
        Assert.Equal((1001, "movie", "2010"), (film.TmdbId, film.MediaType, film.ReleaseYear));
        TmdbMediaMetadata episode = service.LoadCachedMetadataForFiles(episodeFiles)[episodeFiles[0]];
        Assert.Equal((2001102, 2001, 1, 2, "The Second Key"),
            (episode.TmdbId, episode.SeriesTmdbId, episode.SeasonNumber, episode.EpisodeNumber, episode.SecondaryText));
    }

    [Fact]
    public async Task TheFilmWhoseRuntimeIsTheMeasuredLengthOfTheFileIsOfferedFirst()
    {
        using TmdbMetadataService service = Service();
        var (_, files) = Library("movie", "Harbour Lights.mp4");
        // 101 minutes, the runtime of film 1004 (1998). Film 1005 (2016), of the same title, runs
        // 124 minutes.
        WriteMp4(files[0], 6_060_000);

        var (results, _) = await service.SearchMovieAssociationAsync(files[0], "Harbour Lights", null, null, "en-US",
            _ => { }, (_, _) => { }, CancellationToken.None);

        Assert.Equal(1004, results[0].TmdbId);
    }

    [Fact]
    public async Task ASequelNumberedByItsReleaseOrderInItsCollectionIsMatchedAutomatically()
    {
        using TmdbMetadataService service = Service();
        var (library, files) = Library("movie", "The Lighthouse Keeper Returns 2 (2014).mp4");
        // 118 minutes, the runtime of film 1002: the second film of collection 5001 by release
        // date, though the first result of its search.
        WriteMp4(files[0], 7_080_000);

        TmdbSynchronizationReport report = await service.SynchronizeLibraryAsync(library, files, synchronizationKey: "test-sequel");

        Assert.Equal((1, 1002), (report.Matched, service.LoadCachedMetadataForFiles(files).GetValueOrDefault(files[0])?.TmdbId));
    }

    /// <summary>An MP4 whose movie header gives the length in milliseconds (1,000 units a second).</summary>
    private static void WriteMp4(string path, uint milliseconds)
    {
        var mvhd = new byte[108];
        "mvhd"u8.CopyTo(mvhd.AsSpan(4));
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(mvhd, 108);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(mvhd.AsSpan(20), 1000);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(mvhd.AsSpan(24), milliseconds);
        File.WriteAllBytes(path, [0, 0, 0, 116, .. "moov"u8, .. mvhd]);
    }

    [Fact]
    public async Task ATitleTmdbDoesNotKnowIsReportedWithoutAMatch()
    {
        using TmdbMetadataService service = Service();
        var (library, files) = Library("movie", "Zzyzx Nowhere (2001).mkv");

        TmdbSynchronizationReport report = await service.SynchronizeLibraryAsync(library, files, synchronizationKey: "test-unknown");

        Assert.Equal((0, 1), (report.Matched, report.Unmatched));
        Assert.Equal("Sans correspondance TMDB", Assert.Single(report.Problems!).ProblemType);
    }

    [Fact]
    public async Task AMissingResourceIsNullWhereAllowedAndAnErrorElsewhere()
    {
        using TmdbMetadataService service = Service();

        Assert.Null(await service.LoadPersonAsync(999999, "en-US"));
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => service.LoadSeriesSeasonsAsync(999999, "en-US"));
        Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
    }

    [Fact]
    public async Task ASeriesFetchedAgainUnchangedKeepsTheSeasonsAlreadyObserved()
    {
        using TmdbMetadataService service = Service();
        await service.LoadSeriesSeasonsAsync(2001, "en-US");
        await service.LoadSeriesEpisodesAsync(2001, 1, "en-US", requireOfficialList: true);

        await service.LoadSeriesSeasonsAsync(2001, "en-US");

        Assert.True(SeriesCollectionStore.Load(2001)!.Seasons.ContainsKey(1));
    }

    [Fact]
    public async Task ATokenTmdbRefusesStopsTheSynchronizationAsNotConfigured()
    {
        using TmdbMetadataService service = Service("not-a-valid-token");
        var (library, files) = Library("movie", "The Lighthouse Keeper (2010).mkv");

        await Assert.ThrowsAsync<TmdbNotConfiguredException>(
            () => service.SynchronizeLibraryAsync(library, files, synchronizationKey: "test-refused"));
    }

    [Fact]
    public async Task AnInterruptedSynchronizationResumesFromItsCheckpoint()
    {
        using TmdbMetadataService service = Service();
        var (library, files) = Library("movie", "The Lighthouse Keeper (2010).mkv", "Harbour Lights (1998).mkv");
        using var cancellation = new CancellationTokenSource();
        var stopAfterFirst = new StopAfter("(1/2)", cancellation);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.SynchronizeLibraryAsync(
            library, files, stopAfterFirst, cancellation.Token, synchronizationKey: "test-resume"));
        TmdbSynchronizationReport resumed = await service.SynchronizeLibraryAsync(
            library, files, synchronizationKey: "test-resume", resume: true);

        Assert.Equal((1, 1), (resumed.Matched, resumed.Cached));
        Assert.True(new TmdbSyncCheckpointStore("test-resume", library.Name).IsStageCompleted(TmdbSyncCheckpointStore.Metadata));
        Assert.Equal(1004, service.LoadCachedMetadataForFiles(files)[files[1]].TmdbId);
    }

    /// <summary>Cancels the run, synchronously, once a progress message contains the marker.</summary>
    private sealed class StopAfter(string marker, CancellationTokenSource cancellation) : IProgress<string>
    {
        public void Report(string value)
        {
            if (value.Contains(marker, StringComparison.Ordinal)) cancellation.Cancel();
        }
    }
}
