using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FusePlayer.Services;

/// <summary>
/// Hands the media of a second start (Explorer, a file association) to the window already running
/// for this user. The running app answers on a pipe that only the same user can open; a start with
/// files sends their locations there as one JSON line and ends once the window has taken them.
/// </summary>
internal static class ExternalOpenChannel
{
    private const string Accepted = "ACCEPTED";
    private static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>Per user, as the library host's pipe: a hash of the user's AppDataRoot.</summary>
    internal static string PipeName =>
        "Quabenor.Open." + Convert.ToHexString(SHA256.HashData(Utf8.GetBytes(
            Path.GetFullPath(StorageRootService.AppDataRoot).ToUpperInvariant())))[..16];

    private static Mutex? _instance;

    /// <summary>
    /// Whether an earlier start of this user still runs; the first start keeps the mark for its
    /// whole life, so it answers without waiting on a pipe that nobody serves.
    /// </summary>
    internal static bool AnotherInstanceRuns()
    {
        _instance = new Mutex(true, @"Local\" + PipeName, out var first);
        return !first;
    }

    /// <summary>True when a running window took the locations; false when none answered in time.</summary>
    internal static async Task<bool> TrySendAsync(IReadOnlyList<string> locations, TimeSpan timeout)
    {
        using var deadline = new CancellationTokenSource(timeout);
        try
        {
            await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await pipe.ConnectAsync(deadline.Token);
            using var reader = new StreamReader(pipe, Utf8, false, 256, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, Utf8, 256, leaveOpen: true) { AutoFlush = true };
            await writer.WriteLineAsync(JsonSerializer.Serialize(locations).AsMemory(), deadline.Token);
            return await reader.ReadLineAsync(deadline.Token) == Accepted;
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException
                                              or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Gives each request's locations to open, one request at a time, until the token is
    /// cancelled. While another instance still serves the pipe (one closing after a restart), it
    /// waits and tries again.
    /// </summary>
    internal static async Task ListenAsync(Action<string[]> open, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            }
            catch (IOException)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken); }
                catch (OperationCanceledException) { return; }
                continue;
            }
            await using (pipe)
            {
                try
                {
                    await pipe.WaitForConnectionAsync(cancellationToken);
                    using var reader = new StreamReader(pipe, Utf8, false, 256, leaveOpen: true);
                    await using var writer = new StreamWriter(pipe, Utf8, 256, leaveOpen: true) { AutoFlush = true };
                    var locations = JsonSerializer.Deserialize<string[]>(
                        await reader.ReadLineAsync(cancellationToken) ?? "null");
                    if (locations is not { Length: > 0 })
                        continue;
                    open(locations);
                    await writer.WriteLineAsync(Accepted.AsMemory(), cancellationToken);
                    // Windows drops what the client has not read yet when the server end closes.
                    if (OperatingSystem.IsWindows())
                        pipe.WaitForPipeDrain();
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception exception) when (exception is IOException or JsonException)
                {
                    UiPerformanceTrace.Event("EXTERNAL_OPEN_REQUEST_FAILED", exception.Message);
                }
            }
        }
    }
}
