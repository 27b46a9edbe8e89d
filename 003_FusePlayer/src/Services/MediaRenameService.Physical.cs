namespace FusePlayer.Services;

internal static partial class MediaRenameService
{
    /// <summary>
    /// Applies the moves on disk in their order. A move whose source no longer has the length and
    /// write time it was planned with, or whose destination is taken, stops the batch with an
    /// IOException; the moves already applied stay applied, and the caller's journal reverses them.
    /// Progress reports the moves done and the total.
    /// </summary>
    internal static void ApplyPhysical(IReadOnlyList<MediaRenameMove> moves, CancellationToken cancellationToken = default, Action<int, int>? progress = null)
    {
        for (var index = 0; index < moves.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var move = moves[index];
            if (move.IsDirectory ? !Directory.Exists(move.OldPath) : !File.Exists(move.OldPath))
                throw new IOException("Le fichier à renommer est introuvable : " + move.OldPath);
            if (!move.IsDirectory && move.ExpectedLength >= 0)
            {
                var source = new FileInfo(move.OldPath);
                if (source.Length != move.ExpectedLength || (move.ExpectedWrittenTicks > 0 && source.LastWriteTimeUtc.Ticks != move.ExpectedWrittenTicks))
                    throw new IOException("Le fichier a changé depuis l’aperçu : " + move.OldPath);
            }
            // A change of letter case only is the same entry on a case-insensitive disk.
            var caseOnly = string.Equals(move.OldPath, move.NewPath, StringComparison.OrdinalIgnoreCase);
            if (!caseOnly && (File.Exists(move.NewPath) || Directory.Exists(move.NewPath)))
                throw new IOException("La destination existe déjà : " + move.NewPath);
            if (Path.GetDirectoryName(move.NewPath) is { Length: > 0 } parent)
                Directory.CreateDirectory(parent);
            if (move.IsDirectory) Directory.Move(move.OldPath, move.NewPath);
            else File.Move(move.OldPath, move.NewPath);
            progress?.Invoke(index + 1, moves.Count);
        }
    }
}
