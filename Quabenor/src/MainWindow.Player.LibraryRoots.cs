using FusePlayer.Models;
using FusePlayer.Playback;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// The folders of the active library: the one on view, else the one that owns the playing
    /// file. Empty without either.
    /// </summary>
    private string[] CurrentLibraryRoots()
    {
        MediaLibraryData? library = _selectedMediaLibrary;
        if (library is null && _currentMedia is not null && MpvPlayer.TryGetLocalFilePath(_currentMedia.Location, out var path))
        {
            library = FindOwningMediaLibrary(path, null);
        }

        return (library?.Folders ?? [])
            .Where(folder => !string.IsNullOrWhiteSpace(folder))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>The deepest active library folder that is, or holds, the path; null outside them.</summary>
    private string? RootPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        string full = Path.GetFullPath(path);
        return CurrentLibraryRoots()
            .Where(root => string.Equals(root.TrimEnd(Path.DirectorySeparatorChar), full.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
                           || IsPathInsideFolder(full, root))
            .OrderByDescending(root => root.Length)
            .FirstOrDefault();
    }

    /// <summary>The name of the library that has this folder among its own; null when none has.</summary>
    private string? LibraryNameForLibraryPath(string root)
        => _mediaLibraries.FirstOrDefault(library => (library.Folders ?? []).Any(folder =>
                !string.IsNullOrWhiteSpace(folder)
                && string.Equals(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)))
            ?.Name;

    /// <summary>
    /// The active library folder that holds the media (or, without a local media, the playlist
    /// file), used when the media itself names no folder.
    /// </summary>
    private string? FindLibraryRoot(string? playlist, string? location)
    {
        string? path = location is not null && MpvPlayer.TryGetLocalFilePath(location, out var local) ? local : playlist;
        return string.IsNullOrWhiteSpace(path) ? null : RootPath(Path.GetDirectoryName(Path.GetFullPath(path)));
    }

    /// <summary>
    /// Waits, at most the given time, until no rename, incremental synchronisation or library
    /// index refresh is changing local media, so what follows reads settled files.
    /// </summary>
    private async Task WaitForLocalMediaMutationsAsync(TimeSpan timeout)
    {
        long deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        while (!_isClosing
               && (_mediaRenameBusy || _incrementalSynchronizationTaskRunning || _libraryIndexRefreshesInProgress.Count > 0)
               && Environment.TickCount64 < deadline)
        {
            await Task.Delay(50);
        }
    }
}
