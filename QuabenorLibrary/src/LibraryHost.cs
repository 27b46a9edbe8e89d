using FusePlayer.Services;

namespace QuabenorLibrary;

/// <summary>
/// The resident library host (--background) and its stop request (--shutdown). The host keeps
/// LibraryCatalogMonitor running until a client asks it to stop through LibraryHostChannel.
/// </summary>
internal static class LibraryHost
{
    /// <summary>
    /// Exit 0 once stopped on request, and also at once when another host of this user already
    /// runs. Exit 4 with ERROR when the data root cannot be used.
    /// </summary>
    internal static async Task<int> RunAsync()
    {
        FileStream? hostLock = null;
        try
        {
            // A client probing the lock holds it for an instant; retry for about a second before
            // concluding that another host runs.
            for (var attempt = 0; attempt < 10 && hostLock is null; attempt++)
            {
                hostLock = LibraryHostChannel.TryAcquireHostLock();
                if (hostLock is null)
                    await Task.Delay(100);
            }
        }
        catch (UnauthorizedAccessException exception)
        {
            Console.Error.WriteLine($"ERROR\t{exception.Message}");
            return 4;
        }
        if (hostLock is null)
            return 0;

        using (hostLock)
        {
            try
            {
                QuabenorCatalogDatabase.EnsureCreated();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
            {
                Console.Error.WriteLine($"ERROR\t{exception.Message}");
                return 4;
            }
            using var monitor = new LibraryCatalogMonitor();
            monitor.Start();
            await LibraryHostChannel.ServeAsync(Answer, CancellationToken.None);
        }
        return 0;
    }

    /// <summary>
    /// A stop is refused while scheduled work runs in the host, such as an index scan or save, so
    /// that nothing is cut off halfway.
    /// </summary>
    private static (string Answer, bool Final) Answer(string request)
    {
        if (string.Equals(request, LibraryHostChannel.Shutdown, StringComparison.Ordinal))
        {
            var busy = BackgroundTaskScheduler.Shared.GetTasksSnapshot().Any(task => task.State == "Running");
            return busy ? (LibraryHostChannel.Busy, false) : (LibraryHostChannel.Accepted, true);
        }
        // The task centre of the app lists the host's work beside its own.
        if (string.Equals(request, LibraryHostChannel.Tasks, StringComparison.Ordinal))
            return (System.Text.Json.JsonSerializer.Serialize(BackgroundTaskScheduler.Shared.GetTasksSnapshot()), false);
        return (string.Equals(request, LibraryHostChannel.Ping, StringComparison.Ordinal) ? LibraryHostChannel.Ready : "UNKNOWN", false);
    }

    /// <summary>
    /// Exit 0 when the host accepted, or when no host runs. Exit 4 with LIBRARY_HOST_BUSY while it
    /// is busy, and with LIBRARY_HOST_NOT_RESPONDING when a host holds the lock but does not answer
    /// within 8 s (the app waits 10 s for this process).
    /// </summary>
    internal static async Task<int> RequestShutdownAsync()
    {
        if (!LibraryHostChannel.IsHostRunning())
        {
            Console.WriteLine("RESULT\tNOT_RUNNING");
            return 0;
        }
        switch (await LibraryHostChannel.SendAsync(LibraryHostChannel.Shutdown, TimeSpan.FromSeconds(8)))
        {
            case LibraryHostChannel.Accepted:
                Console.WriteLine("RESULT\tSTOPPING");
                return 0;
            case LibraryHostChannel.Busy:
                Console.Error.WriteLine("LIBRARY_HOST_BUSY");
                return 4;
            default:
                Console.Error.WriteLine("LIBRARY_HOST_NOT_RESPONDING");
                return 4;
        }
    }
}
