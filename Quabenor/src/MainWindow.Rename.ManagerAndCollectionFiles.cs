/*
 * Opens a rename manager for the folder of the playing media, and separately works out how
 * complete each series collection in the library is. For renaming, OpenRenameManager builds
 * candidates on a worker thread through LoadRenamePlanAsync, shows the dialog and applies the
 * approved rows. The other rename helpers build journal entries, run a catalogue preflight check
 * and move files off the UI thread. _renameManagerLoadGeneration is shared by the rename steps,
 * and any await that finds it changed abandons its work. For completeness, the media files are
 * grouped, a cached result is reused when it still matches, and each remaining group is evaluated
 * against the stored series facts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FusePlayer.Dialogs;
using FusePlayer.Models;
using FusePlayer.Services;
namespace FusePlayer;
public partial class MainWindow
{
    /// <summary>
    /// Opens the rename manager on the playing media's folder. _renameManagerLoadGeneration marks
    /// which opening still owns the load, so stale work from an earlier opening is dropped.
    /// </summary>
    private async void OpenRenameManager()
    {
        // The folder comes from the current media, then from the library root found for the
        // playlist and location, and otherwise is empty, which leads to the warning below.
        string folder = string.IsNullOrWhiteSpace(_currentMedia?.Folder) ? FindLibraryRoot(_currentPlaylist, _currentMedia?.Location) ?? "" : _currentMedia!.Folder;
        string[] roots = CurrentLibraryRoots();
        // With no root path the library name is null, no owner matches, and the same warning is
        // shown.
        string? library = RootPath(folder) is { } r ? LibraryNameForLibraryPath(r) : null;
        MediaLibraryData? owner = _mediaLibraries.FirstOrDefault(item => string.Equals(item.Name, library, StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrWhiteSpace(folder) || owner is null || roots.Length == 0) { StatusMessage.Warn("Dossier local introuvable dans la bibliothèque active"); return; }
        // This check comes after the folder check, so a missing folder still gets a message while
        // an active rename or pending recovery returns silently.
        if (_mediaRenameBusy || _mediaRenameRecoveryPending) return;
        // The generation is taken before the first await, and each later await compares against it
        // so that only the newest opening continues.
        int generation = ++_renameManagerLoadGeneration;
        if (_currentMedia is not null) SaveCurrentMediaState();
        // The wait is capped at 2.5 seconds, and a newer opening that starts during it takes over.
        await WaitForLocalMediaMutationsAsync(TimeSpan.FromSeconds(2.5));
        if (generation != _renameManagerLoadGeneration) return;
        var candidates = await LoadRenamePlanAsync(folder, owner, roots);
        // A null result means the load failed and a toast was already shown, and nothing is opened
        // while the window is closing.
        if (candidates is null || _isClosing || generation != _renameManagerLoadGeneration) return;
        var dialog = new RenameManagerDialog(candidates, MediaRenamePreset.Custom, false, Path.GetFileName(folder));
        dialog.Loaded += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
        bool? result = ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this));
        // Bumped after close so a load still running never opens a second dialog.
        _renameManagerLoadGeneration++;
        // Only the rows the dialog approved are applied, and only when it returned true.
        if (result == true) await ApplyMediaRenamePlanAsync(owner, dialog.ApprovedRows);
    }

    /// <summary>
    /// Runs on the thread pool and returns the file candidates below the folder plus one directory
    /// candidate, which is always last, or null after a toast on I/O or access errors.
    /// </summary>
    private async Task<List<MediaRenameCandidate>?> LoadRenamePlanAsync(string folder, MediaLibraryData library, string[] roots)
    {
        try
        {
            return await Task.Run(() =>
            {
                if (!Directory.Exists(folder)) throw new IOException("Dossier local introuvable.");
                // If the fast library load fails, no paths are used and the list holds only the
                // folder candidate.
                string[] paths = _mediaRepository.TryLoadLibraryFast(library, out string[]? library_paths)
                    ? library_paths.Where(path => MediaRenameService.IsBelow(path, folder)).ToArray()
                    : Array.Empty<string>();
                // Directory candidates built from the paths are dropped, so the folder entry added
                // below is the only directory in the list.
                var items = BuildMediaRenameCandidates(paths, roots).Where(item => !item.IsDirectory).ToList();
                // The first file candidate, or a blank record, serves as the template. LibraryRoot
                // is the longest root that contains or equals the folder: with roots C:\Media and
                // C:\Media\Series and folder C:\Media\Series\Show, C:\Media\Series is chosen, and
                // the folder itself is used when no root matches.
                MediaRenameCandidate folderCandidate = (items.FirstOrDefault() ?? new MediaRenameCandidate(folder, "", "", "directory", "", "", "", "", null, null, null, null, "", "", "", "", "", false, false, "", false))
                    with { Path = folder, LibraryRoot = roots.Where(path => MediaRenameService.IsBelow(folder, Path.GetFullPath(path)) || string.Equals(Path.GetFullPath(path), folder, StringComparison.OrdinalIgnoreCase)).OrderByDescending(path => path.Length).FirstOrDefault() ?? folder, Title = Path.GetFileName(folder), IsDirectory = true, MediaType = "directory" };
                items.Add(folderCandidate);
                return items;
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowToast(ex is UnauthorizedAccessException ? "Dossier momentanément indisponible : " + ex.Message : "Dossier indisponible : " + ex.Message);
            return null;
        }
    }

    private bool CurrentMediaAffectedByRename(PhysicalRenameOperation[] moves) =>
        _currentMedia != null && moves.Any(move => IsPathAffectedByPhysicalRename(_currentMedia.Location, move));

    /// <summary>
    /// Throws IOException if the preview no longer matches or any accepted file now maps to a
    /// different media id, and otherwise snapshots each move for the journal.
    /// </summary>
    private QuabenorJournalPathMove[] BuildRenameJournalMoves(MediaRenameRow[] plan, PhysicalRenameOperation[] moves, MediaRenameRow[] accepted)
    {
        if (!MediaRenameService.ApprovedPreviewStillMatches(plan, CancellationToken.None)
            || accepted.Any(row => !row.Source.IsDirectory && !row.Source.IsAssociated && !string.Equals(_mediaRepository.FindMediaId(row.CurrentPath), row.Source.MediaId, StringComparison.Ordinal)))
            throw new IOException("Une source ou son identité a changé depuis l’aperçu.");
        // Duplicate CurrentPath values, compared case-insensitively, make ToDictionary throw, and
        // every move's OldPath must be the CurrentPath of an accepted row, or the lookups below
        // throw.
        Dictionary<string, MediaRenameRow> stamps = accepted.ToDictionary(row => row.CurrentPath, StringComparer.OrdinalIgnoreCase);
        return moves.Select(move => new QuabenorJournalPathMove(
            move.OldPath,
            move.NewPath,
            move.IsDirectory,
            move.IsDirectory ? -1L : new FileInfo(move.OldPath).Length,
            move.IsDirectory ? Directory.GetCreationTimeUtc(move.OldPath).Ticks : File.GetCreationTimeUtc(move.OldPath).Ticks,
            stamps[move.OldPath].Source.IsAssociated || move.IsDirectory ? null : stamps[move.OldPath].Source.MediaId,
            stamps[move.OldPath].ExpectedWrittenTicks,
            null)).ToArray();
    }

    private RenameCatalogueValidation ValidateRenameCataloguePreflight(RenameCataloguePlan snapshot, CancellationToken token) =>
        _mediaRepository.ValidateRenameCatalogue(snapshot.AtomicMoves, snapshot.Identities, token, "preflight", snapshot.Displaced, true, null);

    /// <summary>
    /// The token is also given to Task.Run, so a cancellation before start cancels the task.
    /// Exceptions from the move surface through the returned task, and true means every move
    /// completed.
    /// </summary>
    private static Task<bool> MoveRenameFilesAsync(PhysicalRenameOperation[] moves, RenameCataloguePlan snapshot, MediaRenameRow[] plan, BackgroundTaskScheduler.OperationHandle task, CancellationToken token) =>
        Task.Run(() =>
        {
            MovePhysicalRenameFiles(moves, snapshot.Baselines, token, (done, total) => task.Report("Déplacement des fichiers", done, total, null), plan);
            return true;
        }, token);

    /// <summary>
    /// Keeps pairs with a non-null value whose metadata passes IncompleteCollectionFilter for the
    /// library type.
    /// </summary>
    private CollectionLocalFile[] SelectCollectionFiles(IEnumerable<KeyValuePair<string, string>> candidates, string libraryType) =>
        candidates
            .Where(pair => pair.Value != null && LibraryDisplayFilterCatalog.MatchesMedia(IncompleteCollectionFilter, libraryType, _libraryMetadataByFile.GetValueOrDefault(pair.Key)))
            .Select(pair =>
            {
                var t = _libraryMetadataByFile.GetValueOrDefault(pair.Key);
                // Files without metadata get EpisodeId 0, AssociationVersion 0 and an empty
                // MediaType, so they can never count as identified episodes.
                return new CollectionLocalFile(pair.Key, pair.Value, GetSeriesTmdbId(t), t?.SeasonNumber, t?.EpisodeNumber, t?.TmdbId ?? 0, t?.EpisodeAssociationVersion ?? 0, t?.MediaType ?? "");
            })
            .ToArray();

    private async Task<(Dictionary<string, CollectionGroupCache> Groups, Dictionary<int, CollectionSeasonDefinition[]>? KnownDefinitions)> EvaluateCollectionGroupsAsync(CollectionLocalFile[] files, IReadOnlyDictionary<string, CollectionGroupCache> reusable, DateOnly day, MediaLibraryData localLibrary, CancellationToken scheduledToken)
    {
        var result = new Dictionary<string, CollectionGroupCache>(StringComparer.OrdinalIgnoreCase);
        var loadedSeries = new Dictionary<int, SeriesCollectionFacts>();
        Dictionary<int, CollectionSeasonDefinition[]>? knownDefinitions = null;
        // Groups are matched case-insensitively, like the result dictionary and the cache keys.
        foreach (IGrouping<string, CollectionLocalFile> group in files.GroupBy(file => file.Group, StringComparer.OrdinalIgnoreCase))
        {
            // Each group first waits for playback budget, so evaluation yields to playback, and
            // then stops if cancelled.
            await _backgroundTaskScheduler.WaitForPlaybackBudgetAsync(scheduledToken).ConfigureAwait(false);
            scheduledToken.ThrowIfCancellationRequested();
            CollectionLocalFile[] groupFiles = group.ToArray();
            // A cached result is reused only for the same day and an identical file sequence,
            // compared element by element and in order.
            if (reusable.TryGetValue(group.Key, out var cached) && cached.Day == day && cached.Files.AsSpan().SequenceEqual(groupFiles))
            {
                result[group.Key] = cached;
                continue;
            }
            var regularEpisodes = new List<RegularEpisode>();
            var regularFiles = new List<CollectionLocalFile>();
            var unmatchedSeasons = new HashSet<int>();
            bool hasUnplacedFile = false;
            foreach (CollectionLocalFile file in groupFiles)
            {
                bool hasFolderSeason = LocalEpisodeStructure.TrySeason(file.Path, out int folderSeason);
                // Season 0, season-0 folders, special folders and custom season folders are
                // treated as specials and skipped.
                if (file.Season == 0) continue;
                if (hasFolderSeason && folderSeason == 0) continue;
                if (hasFolderSeason && CollectionHasSpecialFolder(file.Path)) continue;
                if (!hasFolderSeason && GetCustomLocalSeasonFolder(file.Path, localLibrary, group.Key) != null) continue;
                bool hasNameNumbers = LocalEpisodeStructure.TryNumbers(file.Path, out int nameSeason, out int nameEpisode);
                // The season comes from metadata first, then from the folder, then from the file
                // name.
                int? season = file.Season ?? (hasFolderSeason ? folderSeason : hasNameNumbers ? nameSeason : null);
                int? episode = file.Episode;
                if (season == 0) continue;
                // A file is added before the existence check, so a missing or empty file still
                // supplies its series id but is never counted as owned.
                regularFiles.Add(file);
                try
                {
                    var info = new FileInfo(file.Path);
                    if (!info.Exists || info.Length <= 0) continue;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                // Metadata must agree with the folder and name numbers. For example, metadata
                // S02E05 inside a "Season 3" folder is not identified, so season 2 goes to
                // unmatchedSeasons.
                bool identified = season > 0 && episode >= 0 && file.AssociationVersion > 0 && file.EpisodeId > 0 && file.EpisodeId != file.SeriesId && file.MediaType.Equals("episode", StringComparison.OrdinalIgnoreCase)
                    && (!hasFolderSeason || folderSeason == season)
                    && (!hasNameNumbers || nameSeason == season && nameEpisode == episode);
                if (identified) regularEpisodes.Add(new RegularEpisode(season.Value, episode.Value, file.EpisodeId));
                else if (season > 0) unmatchedSeasons.Add(season.Value);
                else hasUnplacedFile = true;
            }
            // Series ids come from the regular files, and from the whole group only when there are
            // none.
            IEnumerable<CollectionLocalFile> seriesSource = regularFiles.Count > 0 ? regularFiles : groupFiles;
            int[] seriesIds = seriesSource.Select(file => file.SeriesId).Where(id => id > 0).Distinct().ToArray();
            SeriesCollectionFacts? facts = null;
            // Facts are loaded only when exactly one series id remains, and they are cached per
            // call in loadedSeries. Otherwise facts stay null and the group is evaluated as
            // ambiguous.
            if (seriesIds.Length == 1 && !loadedSeries.TryGetValue(seriesIds[0], out facts))
            {
                facts = SeriesCollectionStore.Load(seriesIds[0]);
                if (facts?.DefinitionsComplete != true)
                {
                    Volatile.Write(ref _collectionUsesKnownDefinitions, 1);
                    // Known definitions are read at most once per call and only when a series'
                    // stored definitions are incomplete.
                    knownDefinitions ??= SeriesCollectionStore.ReadKnownDefinitions();
                    facts = SeriesCollectionStore.WithKnownDefinitions(seriesIds[0], facts, knownDefinitions.GetValueOrDefault(seriesIds[0]));
                }
                loadedSeries[seriesIds[0]] = facts;
            }
            SeriesCollectionResult evaluation = SeriesCollectionCompleteness.Evaluate(facts, regularEpisodes, seriesIds.Length != 1, day, unmatchedSeasons, hasUnplacedFile);
            result[group.Key] = new CollectionGroupCache(groupFiles, day, evaluation);
            UiPerformanceTrace.Event("COLLECTION_COMPLETENESS",
                $"group={group.Key} series={string.Join(',', seriesIds)} state={evaluation.State} owned={evaluation.Owned} expected={evaluation.Expected} exactExpected={evaluation.ExpectedEpisodeSetComplete} missing={evaluation.Missing} " +
                $"known_seasons={string.Join(',', evaluation.KnownRegularSeasons ?? Array.Empty<int>())} owned_seasons={string.Join(',', evaluation.OwnedRegularSeasons ?? Array.Empty<int>())} missing_seasons={string.Join(',', evaluation.MissingSeasons ?? Array.Empty<int>())} " +
                $"missing_episodes={string.Join(',', (evaluation.MissingEpisodes ?? Array.Empty<RegularEpisode>()).Select(item => $"S{item.Season:D2}E{item.Episode:D2}"))} source={facts?.DefinitionSource} reason={evaluation.Reason}");
        }
        // knownDefinitions is null when no evaluated group needed them.
        return (result, knownDefinitions);
    }
}
