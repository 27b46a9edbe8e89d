using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace FusePlayer.Services;

/// <summary>
/// The app's side of Quabenor Library: it makes sure the resident host runs, and runs the worker's
/// one-shot commands. Both start Runtime/QuabenorLibrary/QuabenorLibrary.exe beside the app.
/// </summary>
internal static class LibraryHostStartupClient
{
    /// <summary>
    /// Off Windows the SDK names the worker's launcher without the .exe suffix.
    /// </summary>
    internal static string? FindWorker()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "Runtime", "QuabenorLibrary");
        return new[] { Path.Combine(folder, "QuabenorLibrary.exe"), Path.Combine(folder, "QuabenorLibrary") }
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// True once the host answers on its channel, after starting it with --background when it did
    /// not. False when the worker is missing, cannot start or does not answer within 15 s: the
    /// caller retries later.
    /// </summary>
    internal static async Task<bool> EnsureAsync(CancellationToken cancellationToken)
    {
        if (LibraryHostChannel.IsHostRunning() &&
            await LibraryHostChannel.SendAsync(LibraryHostChannel.Ping, TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false) == LibraryHostChannel.Ready)
            return true;
        var worker = FindWorker();
        if (worker is null)
            return false;
        try
        {
            // Not awaited: the host outlives this call and the app.
            using (Process.Start(new ProcessStartInfo
            {
                FileName = worker,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(worker)!,
                ArgumentList = { "--background" }
            })) { }
        }
        catch (Exception exception) when (exception is Win32Exception or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            UiPerformanceTrace.Event("LIBRARY_HOST_START_FAILED", exception.Message);
            return false;
        }
        return await LibraryHostChannel.SendAsync(LibraryHostChannel.Ping, TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false) == LibraryHostChannel.Ready;
    }

    /// <summary>
    /// Runs the worker with <paramref name="arguments"/> and yields its stdout lines as they come.
    /// A non-zero exit throws IOException with the worker's last stderr line once every line has
    /// been yielded. Cancelling kills the worker.
    /// </summary>
    internal static async IAsyncEnumerable<string> RunAsync(string[] arguments, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var worker = FindWorker() ?? throw new FileNotFoundException("Quabenor Library est introuvable.", "QuabenorLibrary.exe");
        var startInfo = new ProcessStartInfo
        {
            FileName = worker,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(worker)!,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo) ?? throw new IOException("Impossible de démarrer Quabenor Library.");
        // Read concurrently so a full stderr buffer cannot stall the worker.
        var errorTask = process.StandardError.ReadToEndAsync(CancellationToken.None);
        using var kill = cancellationToken.Register(() =>
        {
            try { process.Kill(entireProcessTree: true); }
            catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) { }
        });
        while (await process.StandardOutput.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
            yield return line;
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        var error = await errorTask.ConfigureAwait(false);
        if (process.ExitCode != 0)
        {
            var detail = error.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
            throw new IOException($"Quabenor Library a échoué (code {process.ExitCode}){(detail is null ? "" : " : " + detail)}.");
        }
    }
}
