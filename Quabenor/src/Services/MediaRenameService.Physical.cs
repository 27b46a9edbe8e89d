namespace FusePlayer.Services;

/// <summary>
/// The moves on disk, which the operation journal also runs when it reverses a rename; the worker
/// builds this part without the rest of the rename engine.
/// </summary>
internal static partial class MediaRenameService
{
    private static bool SamePath(string left, string right) =>
        string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);

    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    /// <summary>True when the file still has the length and write time recorded by the preview (unset values are not checked).</summary>
    private static bool StampMatches(string path, bool directory, long length, long writtenTicks)
    {
        if (directory) return Directory.Exists(path);
        if (!File.Exists(path)) return false;
        var info = new FileInfo(path);
        return (length < 0 || info.Length == length) && (writtenTicks == 0 || info.LastWriteTimeUtc.Ticks == writtenTicks);
    }

    internal static void ApplyPhysical(IReadOnlyList<MediaRenameMove> moves) =>
        ApplyPhysical(moves, CancellationToken.None, null);

    /// <summary>
    /// Moves in dependency order (a name is freed before it is reused). Each source must still have
    /// its expected stamp and each target must be free. On any failure the moves already done are
    /// reversed, last first, and the error is rethrown.
    /// </summary>
    internal static void ApplyPhysical(IReadOnlyList<MediaRenameMove> moves, CancellationToken token,
        Action<int, int>? progress = null)
    {
        var ordered = RenameDependencyOrder.Order(moves, move => move.OldPath, move => move.NewPath);
        var done = new List<MediaRenameMove>();
        try
        {
            foreach (var move in ordered)
            {
                token.ThrowIfCancellationRequested();
                if (!StampMatches(move.OldPath, move.IsDirectory, move.ExpectedLength, move.ExpectedWrittenTicks))
                    throw new IOException("La source a changé ou n’existe plus : " + move.OldPath);
                if (!SamePath(move.OldPath, move.NewPath) && Exists(move.NewPath))
                    throw new IOException("La destination existe déjà : " + move.NewPath);
                MoveEntry(move.OldPath, move.NewPath, move.IsDirectory);
                done.Add(move);
                progress?.Invoke(done.Count, ordered.Length);
            }
        }
        catch
        {
            for (var index = done.Count - 1; index >= 0; index--)
            {
                try { MoveEntry(done[index].NewPath, done[index].OldPath, done[index].IsDirectory); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    UiPerformanceTrace.Event("RENAME_ROLLBACK_MOVE_FAILED", "error=" + error.GetType().Name);
                }
            }
            throw;
        }
    }

    /// <summary>A change of case only goes through a temporary name, which folders need on Windows.</summary>
    private static void MoveEntry(string source, string destination, bool directory)
    {
        if (Path.GetDirectoryName(destination) is { Length: > 0 } parent) Directory.CreateDirectory(parent);
        if (directory && SamePath(source, destination))
        {
            var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            Directory.Move(source, temporary);
            Directory.Move(temporary, destination);
        }
        else if (directory) Directory.Move(source, destination);
        else File.Move(source, destination);
    }
}
