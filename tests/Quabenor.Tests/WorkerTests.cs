using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// Starts QuabenorLibrary as the app does, from Runtime/QuabenorLibrary in the app's output, here as
/// `dotnet QuabenorLibrary.dll …`, with a temporary HOME and XDG_DATA_HOME as its data root.
/// </summary>
public sealed class WorkerTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("quabenor-worker-").FullName;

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
            ? Path.Combine(root, "003_FusePlayer", "bin", output.Parent!.Name, output.Name, "Runtime", folder, dll)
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
        await process.WaitForExitAsync(timeout.Token);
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
}
