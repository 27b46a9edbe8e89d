using System.Globalization;
using System.Text.RegularExpressions;

namespace FusePlayer.Services;

/// <summary>
/// Aperçu et application des renommages : le plan est calculé sans toucher au disque, puis
/// appliqué dans l'ordre des dépendances, et annulé en sens inverse en cas d'échec.
/// </summary>
internal static partial class MediaRenameService
{
    private const string Unchanged = "Inchangé";
    private const string Ready = "Prêt";
    private const string Conflict = "Conflit";
    private const string InvalidName = "Nom invalide";
    private const string InvalidExpression = "Expression invalide";
    private const string Missing = "Fichier introuvable";

    /// <summary>
    /// One row per source kept by the options. Excluded paths stay listed but are not included.
    /// Overrides (from an earlier suffix pass) replace a proposal: a bare name stays in the
    /// proposed folder, a full path is used as it is. With addSuffix, a conflicting name gets
    /// " (2)", " (3)"… until it is free.
    /// </summary>
    internal static MediaRenameRow[] CreatePreview(IReadOnlyList<MediaRenameCandidate> candidates,
        MediaRenameOptions options, HashSet<string> excluded, CancellationToken token,
        Dictionary<string, string>? overrides, bool addSuffix = false)
    {
        IComparer<string?> comparer = options.Order == 1
            ? Comparer<string?>.Create((x, y) => NaturalPathComparer.Instance.Compare(y, x))
            : NaturalPathComparer.Instance;
        var main = candidates.Where(item => !item.IsAssociated && item.IsDirectory == options.FoldersOnly)
            .OrderBy(item => item.Path, comparer).ToArray();
        var rows = new List<MediaRenameRow>();
        var counters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in main)
        {
            token.ThrowIfCancellationRequested();
            var row = NewRow(source, excluded);
            rows.Add(row);
            if (!row.Included) continue;
            var folder = options.ResetPerFolder ? Path.GetDirectoryName(source.Path) ?? "" : "";
            var position = counters.GetValueOrDefault(folder);
            counters[folder] = position + 1;
            try
            {
                var name = ProposedName(source, options, position);
                if (name.Length == 0) { row.Status = InvalidName; continue; }
                var extension = source.IsDirectory ? "" : Path.GetExtension(source.Path);
                row.ProposedPath = Path.Combine(TargetFolder(source, options), name + extension);
                if (overrides?.GetValueOrDefault(source.Path) is { Length: > 0 } chosen)
                    row.ProposedPath = Path.IsPathFullyQualified(chosen)
                        ? chosen : Path.Combine(Path.GetDirectoryName(row.ProposedPath) ?? "", chosen);
            }
            catch (Exception error) when (error is ArgumentException or RegexMatchTimeoutException)
            {
                row.Status = InvalidExpression;
            }
        }
        MarkConflicts(rows, addSuffix);
        if (options.IncludeSubtitles && !options.FoldersOnly)
        {
            var parents = rows.ToDictionary(row => row.CurrentPath, StringComparer.OrdinalIgnoreCase);
            var followers = new List<MediaRenameRow>();
            foreach (var source in candidates.Where(item => item.IsAssociated).OrderBy(item => item.Path, comparer))
            {
                token.ThrowIfCancellationRequested();
                var row = NewRow(source, excluded);
                followers.Add(row);
                if (!parents.TryGetValue(source.ParentPath, out var parent) || !parent.Included
                    || parent.ProposedPath.Length == 0)
                {
                    row.Included = false;
                    continue;
                }
                row.AssociatedParentTarget = parent.ProposedPath;
                var oldBase = Path.GetFileNameWithoutExtension(parent.CurrentPath);
                var name = Path.GetFileName(source.Path);
                var rest = name.StartsWith(oldBase, StringComparison.OrdinalIgnoreCase)
                    ? name[oldBase.Length..] : Path.GetExtension(name);
                row.ProposedPath = Path.Combine(Path.GetDirectoryName(parent.ProposedPath) ?? "",
                    Path.GetFileNameWithoutExtension(parent.ProposedPath) + rest);
            }
            rows.AddRange(followers);
            MarkConflicts(rows, addSuffix: false);
        }
        var order = 0;
        foreach (var row in rows)
        {
            row.Order = ++order;
            if (row.Included && row.CanApply && row.Source.IsDirectory) row.FolderMembers = FolderMembers(row);
        }
        return rows.ToArray();
    }

    private static MediaRenameRow NewRow(MediaRenameCandidate source, HashSet<string> excluded)
    {
        var row = new MediaRenameRow { Source = source, Included = !source.MissingSource && !excluded.Contains(source.Path) };
        if (source.MissingSource) { row.Status = Missing; return row; }
        if (!source.IsDirectory && File.Exists(source.Path))
        {
            var info = new FileInfo(source.Path);
            row.ExpectedLength = info.Length;
            row.ExpectedWrittenTicks = info.LastWriteTimeUtc.Ticks;
        }
        return row;
    }

    /// <summary>
    /// The passes in order: template (or the current name), search and replace, numbering,
    /// prefix and suffix, deletion, moving characters. The extension is never part of the name.
    /// </summary>
    private static string ProposedName(MediaRenameCandidate source, MediaRenameOptions options, int position)
    {
        var current = TemplateValue(source, "nom");
        var name = options.UseTemplate
            ? RenderTemplate(source, options with { Template = NameOnlyTemplate(options.Template) })
            : current;
        if (options.Replace && options.Find.Length > 0)
            name = options.Regex
                ? Regex.Replace(name, options.Find, options.Replacement, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250))
                : name.Replace(options.Find, options.Replacement, StringComparison.Ordinal);
        if (options.Numbering)
        {
            var number = (options.Start + (long)options.Increment * position)
                .ToString("D" + Math.Clamp(options.Digits, 1, 12), CultureInfo.InvariantCulture);
            var label = !string.IsNullOrWhiteSpace(options.NumberNameOverride) ? options.NumberNameOverride
                : !string.IsNullOrWhiteSpace(source.Series) ? source.Series
                : !string.IsNullOrWhiteSpace(source.Title) ? source.Title : current;
            name = options.NumberPattern.Replace("%name%", label, StringComparison.OrdinalIgnoreCase)
                .Replace("%num%", number, StringComparison.OrdinalIgnoreCase);
        }
        name = options.Prefix + name + options.Suffix;
        if (options.Delete && options.DeleteCount > 0)
        {
            var start = options.DeleteMode switch
            {
                0 => options.DeleteFromEnd ? name.Length - options.DeletePosition - options.DeleteCount : options.DeletePosition,
                _ when options.DeleteMarker.Length == 0 || name.IndexOf(options.DeleteMarker, StringComparison.Ordinal) < 0 => -1,
                1 => name.IndexOf(options.DeleteMarker, StringComparison.Ordinal) - options.DeleteCount,
                _ => name.IndexOf(options.DeleteMarker, StringComparison.Ordinal) + options.DeleteMarker.Length,
            };
            if (start != -1 || options.DeleteMode == 0)
            {
                var end = Math.Clamp(start + options.DeleteCount, 0, name.Length);
                start = Math.Clamp(start, 0, name.Length);
                name = name.Remove(start, end - start);
            }
        }
        if (options.Move && options.MoveCount > 0 && name.Length > 0)
        {
            var from = Math.Clamp(options.MoveFromEnd ? name.Length - options.MoveFrom - options.MoveCount : options.MoveFrom, 0, name.Length);
            var count = Math.Min(options.MoveCount, name.Length - from);
            var moved = name.Substring(from, count);
            name = name.Remove(from, count);
            name = name.Insert(options.MoveToEnd ? name.Length : Math.Clamp(options.MoveTo, 0, name.Length), moved);
        }
        return CleanName(name);
    }

    private static string TargetFolder(MediaRenameCandidate source, MediaRenameOptions options)
    {
        var here = Path.GetDirectoryName(source.Path.TrimEnd('\\', '/')) ?? "";
        if (options.KeepLocation) return here;
        return !string.IsNullOrWhiteSpace(options.CommonDestination) ? options.CommonDestination
            : !string.IsNullOrWhiteSpace(options.Root) ? options.Root : here;
    }

    /// <summary>
    /// Sets Status and CanApply of the included rows that have a proposal. A target is taken when
    /// another row of the batch aims at it too, or when something on disk holds it that the batch
    /// does not move away.
    /// </summary>
    private static void MarkConflicts(List<MediaRenameRow> rows, bool addSuffix)
    {
        var leaving = rows.Where(row => row.Included && row.ProposedPath.Length > 0 && !SamePath(row.CurrentPath, row.ProposedPath))
            .Select(row => row.CurrentPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows.Where(row => row.Included && row.ProposedPath.Length > 0))
        {
            if (row.Status is InvalidName or InvalidExpression or Missing) continue;
            if (string.Equals(row.CurrentPath, row.ProposedPath, StringComparison.Ordinal))
            {
                row.Status = Unchanged; row.CanApply = false; taken.Add(row.ProposedPath);
                continue;
            }
            bool Free(string path) => !taken.Contains(path)
                && (SamePath(path, row.CurrentPath) || leaving.Contains(path) || !Exists(path));
            if (!Free(row.ProposedPath) && addSuffix)
            {
                var folder = Path.GetDirectoryName(row.ProposedPath) ?? "";
                var stem = Path.GetFileNameWithoutExtension(row.ProposedPath);
                var extension = row.Source.IsDirectory ? "" : Path.GetExtension(row.ProposedPath);
                if (row.Source.IsDirectory) stem = Path.GetFileName(row.ProposedPath);
                for (var index = 2; index < 10000 && !Free(row.ProposedPath); index++)
                    row.ProposedPath = Path.Combine(folder, $"{stem} ({index}){extension}");
            }
            row.CanApply = Free(row.ProposedPath);
            row.Status = row.CanApply ? Ready : Conflict;
            taken.Add(row.ProposedPath);
        }
    }

    private static IReadOnlyList<MediaRenameFolderMember> FolderMembers(MediaRenameRow row)
    {
        if (!Directory.Exists(row.CurrentPath)) return [];
        var members = new List<MediaRenameFolderMember>();
        foreach (var entry in new DirectoryInfo(row.CurrentPath).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(row.ProposedPath, Path.GetRelativePath(row.CurrentPath, entry.FullName));
            members.Add(entry is FileInfo file
                ? new(file.FullName, destination, false, file.Length, file.LastWriteTimeUtc.Ticks)
                : new(entry.FullName, destination, true, -1, 0));
        }
        return members;
    }

    internal static MediaRenameRow CopyRow(MediaRenameRow row) => new()
    {
        Source = row.Source, ProposedPath = row.ProposedPath, Included = row.Included, Status = row.Status,
        CanApply = row.CanApply, Order = row.Order, ExpectedLength = row.ExpectedLength,
        ExpectedWrittenTicks = row.ExpectedWrittenTicks, AssociatedParentTarget = row.AssociatedParentTarget,
        FolderMembers = row.FolderMembers.ToArray(),
    };

    /// <summary>
    /// The approved plan still fits the disk: every source is where the preview saw it, unchanged,
    /// folder contents included, and no target has appeared meanwhile.
    /// </summary>
    internal static bool ApprovedPreviewStillMatches(IReadOnlyList<MediaRenameRow> rows, CancellationToken token = default)
    {
        var applied = rows.Where(row => row.Included && row.CanApply).ToArray();
        var sources = applied.Select(row => row.CurrentPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in applied)
        {
            token.ThrowIfCancellationRequested();
            if (!StampMatches(row.CurrentPath, row.Source.IsDirectory, row.ExpectedLength, row.ExpectedWrittenTicks)
                || !targets.Add(row.ProposedPath)
                || (!SamePath(row.CurrentPath, row.ProposedPath) && !sources.Contains(row.ProposedPath) && Exists(row.ProposedPath))
                || row.FolderMembers.Any(member => !StampMatches(member.SourcePath, member.IsDirectory, member.Length, member.WrittenTicks)))
                return false;
        }
        return true;
    }

    /// <summary>Every approved source is still at its original path with the recorded stamp.</summary>
    internal static bool OriginalPathsIntact(IReadOnlyList<MediaRenameRow> rows) =>
        rows.All(row => StampMatches(row.CurrentPath, row.Source.IsDirectory, row.ExpectedLength, row.ExpectedWrittenTicks));

    /// <summary>The approved rows whose move changes a path the catalogue records.</summary>
    internal static MediaRenameRow[] RenameNeedsCatalogueChange(IReadOnlyList<MediaRenameRow> rows) =>
        rows.Where(row => row.Included && row.CanApply && row.ProposedPath.Length > 0
            && !string.Equals(row.CurrentPath, row.ProposedPath, StringComparison.Ordinal)).ToArray();

    /// <summary>
    /// After a failed batch: true when the disk agrees that the originals are intact, meaning each
    /// changing row's source is back with its stamp and its target is gone.
    /// </summary>
    internal static bool CatalogueChangeMatchesAny(IReadOnlyList<MediaRenameRow> plan, IReadOnlyList<MediaRenameRow> changes) =>
        changes.All(row => StampMatches(row.CurrentPath, row.Source.IsDirectory, row.ExpectedLength, row.ExpectedWrittenTicks)
            && (SamePath(row.CurrentPath, row.ProposedPath) || !Exists(row.ProposedPath)));

    /// <summary>Strictly inside the folder (the folder itself is not below itself).</summary>
    internal static bool IsBelow(string path, string folder)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(folder)) return false;
        var parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(parent, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Puts every renamed entry back at its old path.</summary>
    internal static void Undo(IReadOnlyList<PhysicalRenameOperation> operations) =>
        ApplyPhysical(operations.Select(operation =>
            new MediaRenameMove(operation.NewPath, operation.OldPath, operation.IsDirectory)).ToArray());

    /// <summary>
    /// After a failed rename: only the entries found at their new path (and no longer at the old
    /// one) are moved back; with stamps, a file must still have its recorded length.
    /// </summary>
    internal static void RestorePlanned(IReadOnlyList<PhysicalRenameOperation> operations,
        Dictionary<string, MediaRenameRow>? stamps)
    {
        var moves = operations.Where(operation => Exists(operation.NewPath)
                && (SamePath(operation.OldPath, operation.NewPath) || !Exists(operation.OldPath)))
            .Select(operation => stamps?.GetValueOrDefault(operation.OldPath) is { } row && !operation.IsDirectory
                ? new MediaRenameMove(operation.NewPath, operation.OldPath, false, row.ExpectedLength)
                : new MediaRenameMove(operation.NewPath, operation.OldPath, operation.IsDirectory))
            .ToArray();
        if (moves.Length > 0) ApplyPhysical(moves);
    }

    /// <summary>True when every source is back at its old path and no new path is left.</summary>
    internal static bool VerifyTargetsAbsentAndSourcesPresent(IReadOnlyList<PhysicalRenameOperation> operations) =>
        operations.All(operation => (operation.IsDirectory ? Directory.Exists(operation.OldPath) : File.Exists(operation.OldPath))
            && (SamePath(operation.OldPath, operation.NewPath) || !Exists(operation.NewPath)));
}
