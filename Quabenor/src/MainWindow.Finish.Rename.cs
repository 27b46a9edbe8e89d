using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Reads what a rename batch changes in the catalogue before any file moves: the index and
    /// recent baseline of each library owning a renamed path, the catalogue moves of every media
    /// under a renamed file or folder, and the identities and displaced entries the catalogue check
    /// finds. Approved rows give the media id each source must still carry.
    /// </summary>
    private async Task<RenameCataloguePlan> PrepareRenameCatalogueAsync(
        IReadOnlyList<PhysicalRenameOperation> operations,
        IReadOnlyList<MediaRenameRow>? approvedRows = null,
        string? restoreOperationId = null)
    {
        var owners = operations.Select(move => FindOwningMediaLibrary(move.OldPath, null))
            .OfType<MediaLibraryData>().Distinct().ToArray();
        var scope = new RenameCatalogueScope
        {
            owner = this,
            owners = owners,
            cachedBaselines = owners.Where(_libraryRecentBaselineCache.ContainsKey)
                .ToDictionary(library => library, library => _libraryRecentBaselineCache[library]),
            operations = operations,
            restoreOperationId = restoreOperationId!,
            expected = (approvedRows ?? [])
                .Where(row => row.Source.MediaId is not null)
                .GroupBy(row => Path.GetFullPath(row.CurrentPath), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().Source.MediaId!, StringComparer.OrdinalIgnoreCase)
        };
        var (metadata, index, baselines) = await RunScheduled(
            () => scope.LoadCatalogue(CancellationToken.None),
            BackgroundResource.Sql,
            BackgroundWorkPriority.Interaction);
        // Media moves carry the association scope of their target; the path moves take them over.
        scope.scopes = metadata.Values.Select(scope.MapMedia)
            .Where(pair => !string.Equals(pair.Media.FilePath, pair.Target, StringComparison.OrdinalIgnoreCase))
            .Select(scope.CreateMediaMove)
            .GroupBy(move => move.OldPath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        scope.atomicMoves = metadata.Keys.Select(scope.MapPath)
            .Where(move => !string.Equals(move.Source, move.Target, StringComparison.OrdinalIgnoreCase))
            .Select(scope.CreatePathMove)
            .ToArray();
        scope.restored = restoreOperationId is null
            ? []
            : await RunScheduled(() => scope.LoadRestoredMedia(CancellationToken.None), BackgroundResource.Sql, BackgroundWorkPriority.Interaction);
        var validation = await RunScheduled(
            () => scope.ValidateCatalogue(CancellationToken.None),
            BackgroundResource.Sql,
            BackgroundWorkPriority.Interaction);
        return new RenameCataloguePlan(index, baselines, scope.atomicMoves, scope.atomicMoves.Length,
            validation.Identities, validation.Displaced, scope.restored, restoreOperationId!);
    }

    private sealed partial class RenameValidationScope
    {
        /// <summary>
        /// Moves the files of the catalogue's operations on disk.
        /// </summary>
        internal void ExecuteRenames()
            => MediaRenameService.ApplyPhysical(catalogue.operations.Select(toRenameMove!).ToArray());
    }
}
