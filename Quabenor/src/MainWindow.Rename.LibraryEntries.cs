/*
 * Gathers the indexed files behind one or more library selections on a background SQL task, turns
 * them into rename candidates with a dialog title, and shows the rename manager, applying the
 * approved rows to the first selection's library. The other methods support physical renames. One
 * picks a consistent series title. Another rewrites stored paths after files or folders are
 * renamed, matching the longest old path first, and a third tests whether a path falls under a
 * rename operation.
 */
using FusePlayer.Models;
using FusePlayer.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace FusePlayer
{
    public partial class MainWindow : Window
    {
        private async void RenameLibraryMediaEntries(IReadOnlyList<LibrarySelectionEntry> entries)
        {
            // Nothing starts for an empty selection, or while a rename or its recovery is still
            // pending.
            if (entries.Count == 0 || _mediaRenameBusy || _mediaRenameRecoveryPending) return;
            // Each call takes a new generation number, so a later call makes this call's result
            // stale; the check after the background task drops it.
            var generation = ++_renameCatalogGeneration;
            (List<MediaRenameCandidate> Candidates, string Target) result;
            MediaRenamePreset preset;
            try
            {
                // The scope follows the selection kind: Season and Episode map directly, and any
                // other entry is Series or Media depending on IsSeriesMedia. The folder list is
                // copied to an array before the background work starts.
                var requests = entries.Select(entry => {
                    var scope = entry.Kind == LibrarySelectionKind.Season
                        ? MediaRenameScope.Season
                        : entry.Kind == LibrarySelectionKind.Episode
                            ? MediaRenameScope.Episode
                            : IsSeriesMedia(entry.Metadata, entry.Library) ? MediaRenameScope.Series : MediaRenameScope.Media;
                    var seriesPresentation = RenameSeriesPresentation(entry, scope);
                    return (entry, Folders: entry.Library.Folders.ToArray(), scope, SeriesPresentation: seriesPresentation);
                }).ToArray();
                // The lambda runs as interaction-priority work on the SQL resource and receives
                // the cancellation token it checks while loading files.
                result = await _backgroundTaskScheduler.Schedule(
                    "rename.context.catalog",
                    BackgroundWorkPriority.Interaction,
                    BackgroundResource.Sql,
                    cancellation => {
                        var localFiles = new List<(MediaRenameLocalFile File, string[] Folders)>();
                        foreach (var request in requests)
                        {
                            // Season scope uses an empty media id. The series TMDB id comes from
                            // the entry when it is positive and otherwise from its metadata.
                            var context = new MediaRenameContext(request.scope,
                                request.scope == MediaRenameScope.Season ? "" : _mediaRepository.FindMediaId(request.entry.Path) ?? "",
                                request.entry.SeriesTmdbId > 0 ? request.entry.SeriesTmdbId : GetSeriesTmdbId(request.entry.Metadata),
                                request.entry.SeasonNumber, "");
                            // The visible local presentation is the source for season and series renaming.
                            if (request.scope == MediaRenameScope.Season
                                || (request.scope == MediaRenameScope.Series && request.SeriesPresentation.Values.Any(item => item.Adapted)))
                            {
                                // For a season, only presentation items whose episode season
                                // equals the selected season are kept; for a series, every
                                // presented path is kept. Matching ignores case.
                                var wanted = request.SeriesPresentation.Values
                                    .Where(item => request.scope != MediaRenameScope.Season || RenameEpisodeSeason(item) == request.entry.SeasonNumber)
                                    .Select(item => item.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
                                // If the fast library load fails, this request adds no files.
                                if (_mediaRepository.TryLoadLibraryFast(request.entry.Library, out var cardFiles))
                                {
                                    var selectedFiles = cardFiles.Where(wanted.Contains).ToArray();
                                    var metadata = _mediaRepository.LoadForFiles(selectedFiles);
                                    var ids = _mediaRepository.FindMediaIds(selectedFiles);
                                    foreach (var path in selectedFiles)
                                    {
                                        cancellation.ThrowIfCancellationRequested();
                                        // Files with no media id are skipped.
                                        if (ids.TryGetValue(path, out var id))
                                            localFiles.Add((new MediaRenameLocalFile(id, path, metadata.GetValueOrDefault(path)), request.Folders));
                                    }
                                }
                            }
                            else localFiles.AddRange(_mediaRepository.ReadRenameSelection(request.entry.Library, context, cancellation)
                                .Select(file => (file, request.Folders)));
                        }
                        // Duplicates are removed first by media id and then by path, and the first
                        // occurrence is kept. A file reached through two selections therefore
                        // appears once, which also keeps the path dictionaries below from throwing
                        // on duplicate keys.
                        var files = localFiles.DistinctBy(item => item.File.MediaId, StringComparer.Ordinal).DistinctBy(item => item.File.Path, StringComparer.OrdinalIgnoreCase).ToArray();
                        if (requests.Any(selection => selection.scope is MediaRenameScope.Season or MediaRenameScope.Series))
                        {
                            // Sorting is by series TMDB id, then season, then episode. Missing
                            // numbers become int.MaxValue and so sort last, and the media id
                            // breaks ties to give a fixed order.
                            files = files.OrderBy(item => GetSeriesTmdbId(item.File.Metadata)).ThenBy(item => item.File.Metadata?.SeasonNumber ?? int.MaxValue)
                                .ThenBy(item => item.File.Metadata?.EpisodeNumber ?? int.MaxValue)
                                .ThenBy(item => item.File.MediaId, StringComparer.Ordinal).ToArray();
                        }
                        var paths = files.Select(item => item.File.Path).ToArray();
                        var metadataByPath = files.Where(item => item.File.Metadata != null)
                            .ToDictionary(item => item.File.Path, item => item.File.Metadata!, StringComparer.OrdinalIgnoreCase);
                        var idsByPath = files.ToDictionary(item => item.File.Path, item => item.File.MediaId, StringComparer.OrdinalIgnoreCase);
                        // When several selections present the same path, the first entry wins.
                        var seriesPresentationByPath = requests.SelectMany(all => all.SeriesPresentation)
                            .DistinctBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
                        var candidates = BuildMediaRenameCandidates(paths, requests.SelectMany(selection => selection.Folders).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), metadataByPath, idsByPath, seriesPresentationByPath);
                        // With no files, FirstOrDefault yields a default tuple whose File is null,
                        // so the title stays empty.
                        var first = files.FirstOrDefault().File;
                        // The title is the display title up to the first " — ", so "Show — Pilot"
                        // becomes "Show"; the file name is the fallback.
                        var target = first?.Metadata?.DisplayTitle?.Split(" — ", 2, StringSplitOptions.None)[0].Trim() ?? "";
                        if (target.Length == 0 && first is not null) target = Path.GetFileName(first.Path);
                        // A single season appends " / Saison N". A single episode with season 1
                        // and episode 3 appends " / S01E03". More than one selection replaces the
                        // title with a count of selected media.
                        if (requests.Length == 1 && requests[0].scope == MediaRenameScope.Season)
                            target += " / " + LocalizationService.Format("Saison {0}", requests[0].entry.SeasonNumber);
                        else if (requests.Length == 1 && requests[0].scope == MediaRenameScope.Episode && first?.Metadata?.SeasonNumber is int season && first.Metadata.EpisodeNumber is int episode)
                            target += $" / S{season:00}E{episode:00}";
                        else if (requests.Length > 1) target = LocalizationService.Format("{0} médias sélectionnés", requests.Length);
                        return (candidates, target);
                    });
                // Results are dropped if the window is closing or a newer call has started.
                if (_isClosing || generation != _renameCatalogGeneration) return;
                // At least one candidate must be a file rather than a directory.
                if (!result.Candidates.Any(item => !item.IsDirectory)) { ShowToast("Aucun fichier indexé à renommer."); return; }
                // The Series preset is chosen as soon as any candidate is an episode.
                preset = result.Candidates.Any(item => item.MediaType == "episode") ? MediaRenamePreset.Series
                    : MediaRenamePreset.Movie;
                var dialog = new Dialogs.RenameManagerDialog(result.Candidates, preset, false, result.Target);
                dialog.Loaded += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
                // The plan is applied only when the dialog returns true.
                if (ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this)) == true)
                    await ApplyMediaRenamePlanAsync(entries[0].Library, dialog.ApprovedRows);
            }
            catch (Exception ex) { ShowToast("Outil de renommage indisponible : " + ex.Message); }
        }

        /// <summary>
        /// Series files take the first non-blank card title among TV cards in the same series
        /// display group, in natural path order, so every episode gets the same series title. A
        /// blank group matches every TV card, and the file's own card title is the fallback.
        /// </summary>
        private string GetPhysicalRenameTitle(string path, TmdbMediaMetadata? metadata, MediaLibraryData library, bool isSeries)
        {
            if (!isSeries) return GetLibraryCardTitle(path, metadata, library);
            GetLibraryCardSnapshot(library, out var cardList, out var metadataByFile);
            var group = GetLibrarySeriesDisplayGroupKey(path, metadata, true, library);
            var sample = cardList
                .Where(candidate => metadataByFile.TryGetValue(candidate, out var candidateMetadata) && string.Equals(candidateMetadata.MediaType, "tv", StringComparison.OrdinalIgnoreCase))
                .Where(candidate => string.IsNullOrWhiteSpace(group) || string.Equals(GetLibrarySeriesDisplayGroupKey(candidate, metadataByFile[candidate], true, library), group, StringComparison.OrdinalIgnoreCase))
                .OrderBy(candidate => candidate, NaturalPathComparer.Instance)
                .Select(candidate => GetLibraryCardTitle(candidate, metadataByFile[candidate], library))
                .FirstOrDefault(title => !string.IsNullOrWhiteSpace(title)) ?? "";
            return string.IsNullOrWhiteSpace(sample) ? GetLibraryCardTitle(path, metadata, library) : sample;
        }

        /// <summary>
        /// Operations are tried longest old path first, so a nested rename wins over its parent.
        /// Example: a directory rename C:\A to C:\B maps C:\A\x.mkv to C:\B\x.mkv. Requiring a
        /// trailing separator keeps C:\AB from matching. A path GetFullPath rejects, or that
        /// nothing matches, is returned unchanged as given.
        /// </summary>
        private static string MapRenamedPath(string path, IReadOnlyList<PhysicalRenameOperation> operations)
        {
            if (string.IsNullOrWhiteSpace(path)) return path;
            string fullPath;
            try { fullPath = Path.GetFullPath(path); }
            catch (ArgumentException) { return path; }
            foreach (var operation in operations.OrderByDescending(item => item.OldPath.Length))
            {
                var oldPath = operation.OldPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (string.Equals(fullPath, oldPath, StringComparison.OrdinalIgnoreCase)) return operation.NewPath;
                if (operation.IsDirectory && fullPath.StartsWith(oldPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return operation.NewPath + fullPath[oldPath.Length..];
            }
            return path;
        }

        private static void RemapStringList(IList<string> values, IReadOnlyList<PhysicalRenameOperation> operations)
        {
            // Entries are overwritten in place.
            for (var index = 0; index < values.Count; index++) values[index] = MapRenamedPath(values[index], operations);
        }

        private static void RemapMediaLibraryPaths(MediaLibraryData library, IReadOnlyList<PhysicalRenameOperation> operations)
        {
            RemapStringList(library.Folders, operations); RemapStringList(library.Files, operations);
            // A null list is replaced by an empty one, so nothing is remapped.
            RemapStringList(library.SynchronizedFiles ?? [], operations);
            foreach (var item in library.RecentlyAdded ?? []) item.Path = MapRenamedPath(item.Path, operations);
        }

        /// <summary>
        /// Both paths are made full before comparing. A match is exact equality, or, for a
        /// directory, a path inside that folder. Paths the framework cannot resolve count as not
        /// affected instead of throwing.
        /// </summary>
        private static bool IsPathAffectedByPhysicalRename(string path, PhysicalRenameOperation operation)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(operation.OldPath)) return false;
            try
            {
                var fullPath = Path.GetFullPath(path);
                var oldPath = Path.GetFullPath(operation.OldPath);
                return string.Equals(fullPath, oldPath, StringComparison.OrdinalIgnoreCase) || operation.IsDirectory && IsPathInsideFolder(fullPath, oldPath);
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException) { return false; }
        }
    }
}
