using System.Text.Json;

namespace FusePlayer.Services;

/// <summary>
/// Reads the tasks of the resident library host for the task centre, over the host's channel.
/// </summary>
internal static class LibraryHostTaskSnapshotClient
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The host's tasks, or null when no host runs, it does not answer in time, or its answer does
    /// not read.
    /// </summary>
    internal static async Task<IReadOnlyList<BackgroundTaskView>?> TryGetAsync(CancellationToken cancellationToken)
    {
        if (!LibraryHostChannel.IsHostRunning()) return null;
        var answer = await LibraryHostChannel.SendAsync(LibraryHostChannel.Tasks, Timeout, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrEmpty(answer)) return null;
        try
        {
            return JsonSerializer.Deserialize<BackgroundTaskView[]>(answer);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
