using System.Net;
using System.Net.Sockets;
using System.Text;
using FusePlayer.Models;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// The update check against the stand-in feed (stubs/UpdateFeed) served on loopback, and the
/// platform rules that run off Windows: feed validation, version order and expiry, refresh rate
/// choice, file type normalisation and audio endpoint matching.
/// </summary>
public sealed class PlatformTests : IDisposable
{
    private readonly HttpListener _server = new();
    private readonly string _feedFolder;
    private readonly Uri _feed;

    public PlatformTests()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Quabenor.slnx"))) root = Path.GetDirectoryName(root)!;
        _feedFolder = Path.Combine(root, "stubs", "UpdateFeed");
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server.Prefixes.Add($"http://127.0.0.1:{port}/");
        _server.Start();
        _ = ServeAsync();
        _feed = new Uri($"http://127.0.0.1:{port}/stable.json");
        Environment.SetEnvironmentVariable("QUABENOR_UPDATE_FEED", _feed.AbsoluteUri);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("QUABENOR_UPDATE_FEED", null);
        _server.Close();
    }

    private async Task ServeAsync()
    {
        while (_server.IsListening)
        {
            HttpListenerContext context;
            try { context = await _server.GetContextAsync(); }
            catch (Exception) { return; }
            var file = Path.Combine(_feedFolder, Path.GetFileName(context.Request.Url!.AbsolutePath));
            if (File.Exists(file))
            {
                var bytes = await File.ReadAllBytesAsync(file);
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    [Fact]
    public async Task UpdateCheckFindsDownloadsAndVerifiesTheStableSetup()
    {
        var release = await WindowsUpdateService.CheckAsync(CancellationToken.None);
        Assert.NotNull(release);
        Assert.Equal("9.9.0", release.DisplayVersion);
        Assert.True(release.IsNewerThan(new Version(1, 0, 0)));
        Assert.False(release.IsExpired);
        var folder = Directory.CreateTempSubdirectory("quabenor-update-").FullName;
        var setup = Path.Combine(folder, release.FileName);
        var reports = new List<int>();
        await WindowsUpdateService.DownloadAsync(release, setup, new SynchronousProgress(reports.Add), CancellationToken.None);
        Assert.Equal(100, reports[^1]);
        using (var stream = File.OpenRead(setup))
            Assert.True(WindowsSetupTrust.Verify(stream, release));
        File.AppendAllText(setup, "x");
        using (var stream = File.OpenRead(setup))
            Assert.False(WindowsSetupTrust.Verify(stream, release));
    }

    [Fact]
    public async Task DownloadWithAnotherHashFailsAndLeavesNoFile()
    {
        var release = await WindowsUpdateService.CheckAsync(CancellationToken.None);
        var forged = release! with { Sha256 = new string('0', 64) };
        var setup = Path.Combine(Directory.CreateTempSubdirectory("quabenor-update-").FullName, forged.FileName);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            WindowsUpdateService.DownloadAsync(forged, setup, null, CancellationToken.None));
        Assert.False(File.Exists(setup));
        var expired = release with { ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(-1) };
        Assert.True(expired.IsExpired);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            WindowsUpdateService.DownloadAsync(expired, setup, null, CancellationToken.None));
    }

    [Fact]
    public void FeedValidation()
    {
        static byte[] Feed(string url = "QuabenorSetup-2.0.exe", string file = "QuabenorSetup-2.0.exe", string sha = "") =>
            Encoding.UTF8.GetBytes("{\"stable\":{\"version\":\"2.0\",\"file\":\"" + file + "\",\"url\":\"" + url +
                "\",\"sha256\":\"" + (sha == "" ? new string('a', 64) : sha) + "\",\"size\":10,\"expires\":\"2099-01-01T00:00:00Z\"}}");
        var release = WindowsUpdateService.ParseFeed(Feed(), _feed)!;
        Assert.Equal(new Uri(_feed, "QuabenorSetup-2.0.exe"), release.DownloadUrl);
        Assert.Null(WindowsUpdateService.ParseFeed("""{"stable":null}"""u8.ToArray(), _feed));
        Assert.Throws<InvalidDataException>(() => WindowsUpdateService.ParseFeed(Feed(url: "https://elsewhere.example/setup.exe"), _feed));
        Assert.Throws<InvalidDataException>(() => WindowsUpdateService.ParseFeed(Feed(file: "../setup.exe"), _feed));
        Assert.Throws<InvalidDataException>(() => WindowsUpdateService.ParseFeed(Feed(file: "setup.msi"), _feed));
        Assert.Throws<FormatException>(() => WindowsUpdateService.ParseFeed(Feed(sha: "zz"), _feed));
    }

    [Fact]
    public void VersionOrderIgnoresMissingParts()
    {
        var release = new WindowsUpdateRelease(new Version(1, 4), "a.exe", new Uri("https://quabenor.example/a.exe"), "", 1, DateTimeOffset.MaxValue);
        Assert.False(release.IsNewerThan(new Version(1, 4, 0)));
        Assert.False(release.IsNewerThan(new Version(1, 4, 0, 0)));
        Assert.True(release.IsNewerThan(new Version(1, 3, 9)));
        Assert.False(release.IsNewerThan(new Version(1, 4, 1)));
        Assert.Equal("1.4.0", release.DisplayVersion);
    }

    [Fact]
    public void RefreshRateChoiceTakesTheLowestWholeMultiple()
    {
        var r = WindowsDisplayRefresh.FromWholeHertz;
        WindowsDisplayRefresh.Rate[] monitor = [r(24), r(23), r(50), r(59), r(60), r(120)];
        Assert.Equal(24000d / 1001, WindowsDisplayRefresh.SelectRate(24000d / 1001, monitor)!.Value.Hz, 6);
        Assert.Equal(24, WindowsDisplayRefresh.SelectRate(24, monitor)!.Value.Hz);
        Assert.Equal(50, WindowsDisplayRefresh.SelectRate(25, monitor)!.Value.Hz);
        Assert.Equal(60000d / 1001, WindowsDisplayRefresh.SelectRate(30000d / 1001, monitor)!.Value.Hz, 6);
        Assert.Null(WindowsDisplayRefresh.SelectRate(25, [r(60), r(144)]));
        Assert.Null(WindowsDisplayRefresh.SelectRate(double.NaN, monitor));
    }

    [Fact]
    public void DisplayModesCompareMonitorResolutionAndRate()
    {
        var signal = new WindowsDisplayRefresh.Signal { VSync = new(60, 1) };
        var display = new WindowsDisplayRefresh.Display("id", "Écran", @"\\.\DISPLAY1", true,
            new WindowsDisplayRefresh.SourceMode { Width = 1920, Height = 1080 }, signal);
        Assert.True(display.SameMode(display with { Signal = signal with { VSync = new(120000, 2000) } }));
        Assert.False(display.SameMode(display with { Signal = signal with { VSync = new(60000, 1001) } }));
        Assert.False(display.SameMode(display with { Id = "other" }));
        Assert.False(display.SameMode(display with { Source = new() { Width = 1280, Height = 720 } }));
        Assert.False(display.SameMode(null));
    }

    [Fact]
    public async Task DisplayRecoveryRecordIsReadBackAndCheckedBeforeAnyRestore()
    {
        var path = Path.Combine(StorageRootService.ConfigRoot, "display-refresh-recovery.json");
        Directory.CreateDirectory(StorageRootService.ConfigRoot);
        var original = new WindowsDisplayRefresh.Display(@"\\?\DISPLAY#TEST", "Écran", @"\\.\DISPLAY1", true,
            new WindowsDisplayRefresh.SourceMode { Width = 1920, Height = 1080 },
            new WindowsDisplayRefresh.Signal { VSync = new(60000, 1001) });
        string Record(WindowsDisplayRefresh.Display saved) => System.Text.Json.JsonSerializer.Serialize(new
        {
            Version = 1, SessionId = "s", Active = true, ProcessId = 1, SavedUtc = DateTime.UtcNow,
            Original = saved, Expected = saved with { Signal = saved.Signal with { VSync = new(24000, 1001) } }
        }, new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
        // A valid record (its original rate reads back above 0 Hz) is accepted and goes on to a
        // restore, which cannot reach Windows here: the notice is the restore's, and it stays.
        File.WriteAllText(path, Record(original));
        await DisplayRefreshService.Shared.RecoverAsync();
        Assert.StartsWith("La fréquence précédente n’a pas pu être restaurée", DisplayRefreshService.Shared.RecoveryNotice);
        Assert.True(File.Exists(path));
        File.WriteAllText(path, Record(original with { Signal = new() }));
        await DisplayRefreshService.Shared.RecoverAsync();
        Assert.Contains("invalide", DisplayRefreshService.Shared.RecoveryNotice);
        File.WriteAllText(path, "{ not json");
        await DisplayRefreshService.Shared.RecoverAsync();
        Assert.Contains("illisible", DisplayRefreshService.Shared.RecoveryNotice);
        Assert.True(File.Exists(path));
    }

    [Fact]
    public void FileTypesNormalise()
    {
        Assert.Equal([".mkv", ".mp3"], FileAssociationService.NormalizeExtensions(["MP3", ".MKV", "mkv", ".exe", "", "  "]));
        var custom = FileAssociationService.NormalizeCustomTypes([
            new CustomFileAssociationData { Extension = "DTS", Title = " " , IsAudio = true },
            new CustomFileAssociationData { Extension = ".dts", Title = "Second" },
            new CustomFileAssociationData { Extension = ".a/b", Title = "Bad" },
            new CustomFileAssociationData { Extension = ".", Title = "Empty" }]);
        var only = Assert.Single(custom);
        Assert.Equal((".dts", "DTS", true), (only.Extension, only.Title, only.IsAudio));
    }

    [Fact]
    public void AudioDeviceNamesSelectTheirEndpoint()
    {
        WindowsAudioEndpoint First = new("{0.0.0.00000000}.{a}", 1, 1, 1, true, ""), Second = new("{0.0.0.00000000}.{b}", 1, 0, 0, true, "");
        var snapshot = new WindowsAudioSnapshot("wasapi", [First, Second], Second.Id, null);
        Assert.Same(Second, snapshot.Selected("auto"));
        Assert.Same(First, snapshot.Selected("wasapi/{0.0.0.00000000}.{A}"));
        Assert.Null(snapshot.Selected("wasapi/{missing}"));
        Assert.Null(snapshot.Selected("openal/default"));
    }

    private sealed class SynchronousProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
