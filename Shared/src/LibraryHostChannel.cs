using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace FusePlayer.Services;

/// <summary>
/// The local channel of the resident QuabenorLibrary host (--background) and its clients
/// (--shutdown and the app's LibraryHostStartupClient). There is one host per user: the lock file
/// lies in the user's AppDataRoot and the pipe name is derived from that path. AppDataRoot rather
/// than Root, because the data root can move while a host runs. A request is one line and the
/// answer is one line.
/// </summary>
internal static class LibraryHostChannel
{
    internal const string Ping = "PING";
    internal const string Shutdown = "SHUTDOWN";
    internal const string Ready = "READY";
    internal const string Accepted = "ACCEPTED";
    internal const string Busy = "BUSY";
    /// <summary>
    /// Asks the host for its scheduler's tasks; the answer is their JSON array on one line.
    /// </summary>
    internal const string Tasks = "TASKS";

    private static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>
    /// Windows names pipes machine-wide, so the name carries a hash of this user's AppDataRoot. The
    /// case is folded because Windows paths ignore it.
    /// </summary>
    internal static string PipeName =>
        "Quabenor.LibraryHost." + Convert.ToHexString(SHA256.HashData(Utf8.GetBytes(
            Path.GetFullPath(StorageRootService.AppDataRoot).ToUpperInvariant())))[..16];

    /// <summary>
    /// Held open without sharing by the running host for its whole life; the system releases it
    /// when the host ends, even when it is killed.
    /// </summary>
    internal static string LockPath => Path.Combine(StorageRootService.AppDataRoot, "library-host.lock");

    internal static FileStream? TryAcquireHostLock()
    {
        try
        {
            Directory.CreateDirectory(StorageRootService.AppDataRoot);
            return new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// A free lock means no host. The probe holds the lock only for the instant of the check; a host
    /// starting at that moment retries for a second before it gives up.
    /// </summary>
    internal static bool IsHostRunning()
    {
        if (!File.Exists(LockPath))
            return false;
        using var probe = TryAcquireHostLock();
        return probe is null;
    }

    /// <summary>
    /// Sends one request and returns the host's answer, or null when no host answered within the
    /// timeout. The pipe is restricted to the current user on both ends.
    /// </summary>
    internal static async Task<string?> SendAsync(string request, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        deadline.CancelAfter(timeout);
        try
        {
            await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await pipe.ConnectAsync(deadline.Token);
            using var reader = new StreamReader(pipe, Utf8, false, 256, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, Utf8, 256, leaveOpen: true) { AutoFlush = true };
            await writer.WriteLineAsync(request.AsMemory(), deadline.Token);
            return await reader.ReadLineAsync(deadline.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Answers requests one at a time until <paramref name="answer"/> returns a final answer or the
    /// token is cancelled. A client that sends nothing within 5 s is dropped.
    /// </summary>
    internal static async Task ServeAsync(Func<string, (string Answer, bool Final)> answer, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await pipe.WaitForConnectionAsync(cancellationToken);
            using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            requestTimeout.CancelAfter(TimeSpan.FromSeconds(5));
            try
            {
                using var reader = new StreamReader(pipe, Utf8, false, 256, leaveOpen: true);
                await using var writer = new StreamWriter(pipe, Utf8, 256, leaveOpen: true) { AutoFlush = true };
                var request = await reader.ReadLineAsync(requestTimeout.Token);
                if (request is null)
                    continue;
                var (reply, final) = answer(request.Trim());
                await writer.WriteLineAsync(reply.AsMemory(), requestTimeout.Token);
                // Windows drops what the client has not read yet when the server end closes.
                if (OperatingSystem.IsWindows())
                    pipe.WaitForPipeDrain();
                if (final)
                    return;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
            }
            catch (IOException)
            {
            }
        }
    }
}
