namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Episodes follow the series playback policy (next regular episode), so folder discovery
    /// must not queue neighbouring files as well.
    /// </summary>
    private bool SuppressSeriesFolderDiscovery => HasSeriesAutomaticPlaybackPolicy;

    /// <summary>
    /// The folder a location belongs to as seen from the reference folder: the reference folder
    /// itself for its own files, its first-level subfolder for files deeper below it, and the
    /// file's own folder elsewhere. Empty when the location is not a usable path.
    /// </summary>
    private static string GetEnhancedFolderRoot(string location, string referenceDirectory)
    {
        try
        {
            string? directory = Path.GetDirectoryName(Path.GetFullPath(location));
            if (string.IsNullOrWhiteSpace(directory))
            {
                return string.Empty;
            }

            string reference = Path.GetFullPath(referenceDirectory);
            string relative = Path.GetRelativePath(reference, directory);
            if (relative == ".")
            {
                return reference;
            }

            if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                return directory;
            }

            return Path.Combine(reference, relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0]);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Marks the first queued item of another folder, so the queue shows where that folder
    /// starts, under the folder's name.
    /// </summary>
    private static void MarkEnhancedFolderStart(PlaylistItem item, string currentDirectory)
    {
        string root = GetEnhancedFolderRoot(item.Location, currentDirectory);
        item.IsEnhancedFolderStart = true;
        item.EnhancedFolderTitle = string.IsNullOrWhiteSpace(root)
            ? null
            : Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    }
}
