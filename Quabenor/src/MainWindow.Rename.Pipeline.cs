using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

// Rename pipeline: the two phases of a physical rename (files, then catalogue) and the entry
// points that open the rename manager on a library, a season or one file.
public partial class MainWindow
{
    /// <summary>
    /// With applyCatalogue false, only the files move (one progress step per item, cancellable
    /// between items). Otherwise the files are already in place and the catalogue follows them:
    /// identities, associations and local artwork paths move in one transaction, which either
    /// commits or throws.
    /// </summary>
    private async Task ApplyPhysicalRenameOperationsAsync(
        IReadOnlyList<PhysicalRenameOperation> operations,
        bool applyCatalogue = true,
        RenameCataloguePlan? snapshot = null,
        IReadOnlyList<MediaRenameRow>? approvedRows = null,
        Action? reportProgress = null,
        string? restoreOperationId = null,
        string? operationId = null,
        CancellationToken cancellationToken = default)
    {
        if (!applyCatalogue)
        {
            await Task.Run(() => MovePhysicalRenameFiles(
                operations,
                snapshot?.Baselines ?? new Dictionary<MediaLibraryData, LibraryRecentBaselineEntry[]>(),
                cancellationToken,
                (_, _) => reportProgress?.Invoke(),
                approvedRows), cancellationToken);
            UiPerformanceTrace.Event("RENAME_FILES_MOVED", $"operation={operationId} count={operations.Count}");
            return;
        }
        var catalogue = snapshot ?? await PrepareRenameCatalogueAsync(operations, approvedRows, restoreOperationId);
        await _backgroundTaskScheduler.ScheduleAsync("rename.catalog.commit", BackgroundWorkPriority.Interaction, BackgroundResource.Sql, _ =>
        {
            _mediaRepository.ValidateRenameCatalogue(catalogue.AtomicMoves, catalogue.Identities, default, "commit",
                catalogue.Displaced, catalogue.RestoreOperationId == null, catalogue.Restored);
            if (!_tmdbMetadataService.TryMoveMetadataPaths(catalogue.AtomicMoves, out int _, catalogue.Identities, catalogue.MetadataCount,
                    metadata => RemapMetadataAssetPaths(metadata, operations), null, catalogue.Displaced, operationId,
                    catalogue.Restored, catalogue.RestoreOperationId))
                throw new IOException("La transaction des associations et identités a échoué.");
            return Task.CompletedTask;
        });
        await RemapSeasonAssetPathsAsync(operations);
        UiPerformanceTrace.Event("RENAME_DATABASE_UPDATED", $"operation={operationId} identities={catalogue.AtomicMoves.Length} metadata={catalogue.MetadataCount}");
    }

    /// <summary>
    /// Checks again, just before the files move, that the catalogue still holds the sources and
    /// identities the snapshot was prepared from. Throws when it no longer does.
    /// </summary>
    private RenameCatalogueValidation ValidateRenameCatalogueSnapshot(RenameCataloguePlan snapshot) =>
        _mediaRepository.ValidateRenameCatalogue(snapshot.AtomicMoves, snapshot.Identities, default, "revalidate",
            snapshot.Displaced, snapshot.RestoreOperationId == null, snapshot.Restored);

    private void OpenRenameManagerForLibrary(MediaLibraryData library)
    {
        // Every indexed file of the library is offered; the dialog filters and previews them.
        if (!_mediaRepository.TryLoadLibraryFast(library, out var files))
        {
            ShowToast("Aucun fichier indexé à renommer.");
            return;
        }
        _ = OpenRenameManagerAsync(library, files);
    }

    private void OpenRenameManagerForSeason(int seriesTmdbId, int seasonNumber, MediaLibraryData? library)
    {
        if (library is null || seriesTmdbId <= 0 || seasonNumber < 0) return;
        RenameLibraryMediaEntries([new LibrarySelectionEntry("", library, null!, LibrarySelectionKind.Season, seriesTmdbId, seasonNumber)]);
    }

    private void OpenRenameManagerForFile(string path, MediaLibraryData? library)
    {
        if (library is null) return;
        var metadata = GetLibraryCardMetadata(path, library);
        RenameLibraryMediaEntries([new LibrarySelectionEntry(path, library, metadata!, LibrarySelectionKind.Episode, GetSeriesTmdbId(metadata), metadata?.SeasonNumber)]);
    }
}
