/*
 * Maintenance actions for media libraries in the main window: desynchronizing, editing, deleting
 * and repairing a library, plus helpers that build local series metadata from file paths,
 * enumerate library files and load cached baselines. Desynchronizing, deleting and repairing
 * change state in the same order: a confirmation dialog where one applies, then a pre-operation
 * backup, then state changes, then PersistSession. Deletion and repair also record an
 * operation-journal entry that is either completed or marked for recovery. Each library object is
 * the key for several per-library caches, and every action that changes a library drops the caches
 * that have become stale. Edits end with a background call to LoadAndSynchronizeMediaLibraryAsync
 * that is not awaited.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Removes TMDB metadata only for files that belong to this library alone, then clears its
    /// synchronization state and reloads the view. Only IO and access errors are caught, and any
    /// cache or state changes made before such an error are kept.
    /// </summary>
    private async Task DesynchronizeMediaLibraryAsync(MediaLibraryData library)
    {
        var confirmation = new ConfirmCloseDialog(
            "Désynchroniser la médiathèque",
            "Êtes-vous sûr de vouloir désynchroniser cette médiathèque ?",
            FusePlayer.Services.LocalizationService.Format(
                "Médiathèque : {0}\nCette action est irréversible. Les correspondances et informations TMDB seront retirées de Quabenor; les fichiers d’origine ne seront pas modifiés.",
                library.Name),
            "Désynchroniser",
            false,
            false,
            false,
            false)
        {
            Width = 580,
            Height = 260
        };
        // The dialog must return true and also set Confirmed. If either fails, the method returns
        // before anything is touched.
        if (ShowModalDialog(() => FusePlayer.Services.SecondaryWindowService.ShowDialog(confirmation, this)) != true ||
            !confirmation.Confirmed)
        {
            return;
        }

        // If the backup is declined or fails, the method returns before any metadata or library
        // state changes.
        if (!await RequirePreOperationBackupAsync("Désynchronisation de " + library.Name))
        {
            return;
        }

        try
        {
            // Collects file paths from four sources: the index (refreshed by force), the
            // synchronized list, the explicit file list and, for the selected library, the
            // in-memory view. Missing files are dropped and the rest are deduplicated
            // case-insensitively, so a path found in two sources counts once. Metadata for files
            // deleted from disk is therefore not removed here.
            var libraryFiles = (await GetIndexedLibraryFilesAsync(library, forceRefresh: true))
                .Concat(library.SynchronizedFiles ?? [])
                .Concat(library.Files ?? [])
                .Concat(_selectedMediaLibrary == library ? _libraryAllFiles : Array.Empty<string>())
                .Where(File.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var otherLibraries = _mediaLibraries.Where(existing => existing != library).ToArray();
            var pathsUsedElsewhere = otherLibraries.SelectMany(existing => existing.Files ?? []).ToHashSet(
                StringComparer.OrdinalIgnoreCase);
            // Folders of other libraries that no longer exist on disk are ignored, so they cannot
            // protect any file.
            var foldersUsedElsewhere = otherLibraries.SelectMany(existing => existing.Folders ?? [])
                .Where(Directory.Exists).ToArray();
            // A file counts as exclusive only if no other library lists it and it is not inside
            // any existing folder of another library. For example, D:\Shows\A\e1.mkv keeps its
            // metadata if another library owns D:\Shows.
            var exclusiveFiles = libraryFiles.Where(path =>
                !pathsUsedElsewhere.Contains(path) &&
                !foldersUsedElsewhere.Any(folder => IsPathInsideFolder(path, folder))).ToArray();
            // The returned count only picks which toast message is shown.
            var removed = _tmdbMetadataService.RemoveMetadataForFiles(exclusiveFiles);
            InvalidateLibraryPresentationCache(library);
            _libraryFileCache.Remove(library);
            if (_selectedMediaLibrary == library)
            {
                // For the selected library, both in-memory metadata maps are emptied so the reload
                // below cannot show the removed TMDB data.
                _libraryMetadataByFile = new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
                _libraryFullMetadataByFile.Clear();
            }

            // With AutoSynchronize off, LoadAndSynchronizeMediaLibraryAsync will not resynchronize
            // this library until the option is turned on again.
            library.AutoSynchronize = false;
            library.IsSynchronized = false;
            library.SynchronizedElementCount = null;
            (library.SynchronizedFiles ??= []).Clear();
            // The cleared state is saved before the view reloads.
            PersistSession();
            // The selected library reloads its full view. Any other library only needs the sidebar
            // folders and the person map refreshed.
            if (_selectedMediaLibrary == library)
            {
                await LoadSelectedLibraryFilesAsync(library);
            }
            else
            {
                RefreshLibraryFolders();
                RefreshLibraryPersonOwnedMediaMap();
            }

            ShowToast(removed > 0
                ? FusePlayer.Services.LocalizationService.Format("{0} élément(s) TMDB retiré(s) de « {1} ».", removed, library.Name)
                : FusePlayer.Services.LocalizationService.Format("« {0} » est désynchronisée. Aucune association locale à retirer.", library.Name));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            WriteDiagnosticLog("Désynchronisation TMDB impossible : " + ex.Message);
            ShowToast(FusePlayer.Services.LocalizationService.Get("La désynchronisation de cette médiathèque a échoué."));
        }
    }

    /// <summary>
    /// Shows the edit dialog with the other libraries passed in. It compares the old settings with
    /// the result to decide which caches and synchronization state to discard, applies the result,
    /// persists it and starts a background load.
    /// </summary>
    private void EditMediaLibrary(MediaLibraryData library)
    {
        var otherLibraries = _mediaLibraries.Where(existing => existing != library).ToArray();
        var dialog = new MediaLibraryDialog(
            _lastLibraryFolderPickerPath,
            otherLibraries,
            library);
        // The dialog is moved above the video both when it first loads and each time it is
        // activated again.
        dialog.Loaded += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
        dialog.Activated += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
        if (ShowModalDialog(() => FusePlayer.Services.SecondaryWindowService.ShowDialog(dialog, this)) != true)
        {
            // The last folder picker path is remembered even when the dialog is cancelled.
            if (!string.IsNullOrWhiteSpace(dialog.LastFolderPath))
            {
                _lastLibraryFolderPickerPath = dialog.LastFolderPath;
            }
            return;
        }

        if (!string.IsNullOrWhiteSpace(dialog.LastFolderPath))
        {
            _lastLibraryFolderPickerPath = dialog.LastFolderPath;
        }
        // An OK result with no Result object applies nothing.
        if (dialog.Result is null)
        {
            return;
        }

        // These comparisons must run before the assignments below, because they read the old
        // values. The folder comparison depends on order, so reordering the same folders counts as
        // a change.
        var foldersChanged = !(library.Folders ?? []).SequenceEqual(dialog.Result.Folders, StringComparer.OrdinalIgnoreCase);
        var typeChanged = !string.Equals(library.Type, dialog.Result.Type, StringComparison.OrdinalIgnoreCase);
        // A language or type change invalidates synchronization. A name or type change resets the
        // recent baseline. Changes only in letter case are ignored because the comparisons are
        // case-insensitive.
        var synchronizationMetadataChanged = !string.Equals(library.Type, dialog.Result.Type, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(library.Language, dialog.Result.Language, StringComparison.OrdinalIgnoreCase);
        var metadataIdentityChanged = !string.Equals(library.Name, dialog.Result.Name, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(library.Type, dialog.Result.Type, StringComparison.OrdinalIgnoreCase);
        library.Name = dialog.Result.Name;
        library.Type = dialog.Result.Type;
        library.Cover = dialog.Result.Cover;
        library.Language = dialog.Result.Language;
        library.AutoSynchronize = dialog.Result.AutoSynchronize;
        library.Folders = dialog.Result.Folders.ToList();
        // A rename, a type change or a folder change drops the recent baseline and forces a new
        // initial scan.
        if (metadataIdentityChanged || foldersChanged)
        {
            _libraryRecentBaselineCache.Remove(library);
            library.HasCompletedInitialScan = false;
        }
        // A type or language change discards the whole synchronization state. A change of folders
        // alone keeps IsSynchronized and SynchronizedFiles and clears only the file cache and the
        // count.
        if (synchronizationMetadataChanged)
        {
            _libraryFileCache.Remove(library);
            library.IsSynchronized = false;
            library.SynchronizedElementCount = null;
            library.SynchronizedFiles?.Clear();
        }
        else if (foldersChanged)
        {
            // Le dossier principal peut changer même si les types sont identiques.
            // Le scan doit repartir de zéro dans ce cas.
            _libraryFileCache.Remove(library);
            library.SynchronizedElementCount = null;
        }

        if (typeChanged)
        {
            RefreshLibraryTypeContext(library);
        }
        RefreshLibraryDriveKeepAwake();
        RefreshLibraryFolders();
        PersistSession();
        // The task is not awaited, so its exceptions are not observed here.
        _ = LoadAndSynchronizeMediaLibraryAsync(library);
    }

    /// <summary>
    /// Synchronizes only when five conditions hold: safe mode reports the Synchronization component
    /// as enabled, the type supports TMDB, there is at least one source, AutoSynchronize is on and
    /// TMDB is configured. Otherwise it only reloads the view if the library is selected.
    /// </summary>
    private async Task LoadAndSynchronizeMediaLibraryAsync(MediaLibraryData library)
    {
        if (_safeMode.IsEnabled(FusePlayer.Services.SafeModeComponent.Synchronization)
            && SupportsTmdbLibraryType(library.Type)
            && GetLibrarySources(library).Count > 0
            && library.AutoSynchronize
            && _tmdbMetadataService.IsConfigured)
        {
            // When synchronization runs, this method does not load the view separately.
            await SynchronizeSingleMediaLibraryAsync(library, false);
            return;
        }
        if (_selectedMediaLibrary == library)
        {
            await LoadSelectedLibraryFilesAsync(library);
        }
    }

    private static bool SupportsTmdbLibraryType(string? type)
    {
        // The type is trimmed and matched case-insensitively, and null becomes an empty string
        // that returns false. For example, " TV " returns true and "music" returns false.
        return (type ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "movie" or "films" or "anime" or "film" or "animated-movie" or "documentary" or "tv" or "television" or "series" or "other-series" => true,
            _ => false
        };
    }

    /// <summary>
    /// Because this method is async void, callers cannot await it or catch its exceptions. The
    /// Contains check ignores a library that has already been removed.
    /// </summary>
    private async void DeleteMediaLibrary(MediaLibraryData library)
    {
        if (!_mediaLibraries.Contains(library))
        {
            return;
        }

        var confirmation = new ConfirmCloseDialog("Supprimer la médiathèque",
            FusePlayer.Services.LocalizationService.Format("Supprimer « {0} »?", library.Name),
            "Cette action retire uniquement la médiathèque de Quabenor. Les fichiers de vos dossiers ne seront pas supprimés.",
            "Supprimer", false, false, false, false);
        if (ShowModalDialog(() => FusePlayer.Services.SecondaryWindowService.ShowDialog(confirmation, this)) != true ||
            !confirmation.Confirmed)
        {
            return;
        }

        // Playlists are tied to a library by name, compared case-insensitively.
        var affectedPlaylists = _customPlaylists.Where(playlist =>
            string.Equals(playlist.LibraryName, library.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
        var remainingLibraries = _mediaLibraries.Where(candidate => candidate != library).ToArray();
        var assignments = new Dictionary<CustomPlaylistData, string>();
        // Playlists need a new library only when library playlist navigation is hidden. Otherwise
        // they are simply detached below. In hidden mode, deletion is blocked when no other
        // library exists.
        if (_hideLibraryPlaylistsNavigation && affectedPlaylists.Length > 0)
        {
            if (remainingLibraries.Length == 0)
            {
                QuabenorMessageBox.Show(DialogOwnerWindow,
                    FusePlayer.Services.LocalizationService.Get("Ajoutez une autre médiathèque avant de supprimer celle-ci afin que ses playlists restent accessibles."),
                    FusePlayer.Services.LocalizationService.Get("Impossible de supprimer la médiathèque"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Cancelling the destination choice aborts the deletion before the backup step.
            if (!TryChoosePlaylistDestinations(affectedPlaylists, remainingLibraries, out assignments))
            {
                return;
            }
        }

        if (!await RequirePreOperationBackupAsync("Suppression de la médiathèque " + library.Name))
        {
            return;
        }

        QuabenorJournalEntry journalEntry;
        try
        {
            // The journal entry stores snapshots of the library and its playlists, the chosen
            // destination for each playlist ID, the folders and the last backup ID. If the entry
            // cannot be created or started, nothing has been changed yet.
            journalEntry = _operationJournal.Create("LibraryDelete",
                "Médiathèque « " + library.Name + " » retirée de Quabenor", library.Name,
                new
                {
                    Library = CloneMediaLibrary(library),
                    Playlists = affectedPlaylists.Select(CloneCustomPlaylist).ToArray()
                },
                new { DestinationByPlaylist = assignments.ToDictionary(pair => pair.Key.Id, pair => pair.Value) },
                library.Folders?.ToArray(), false, _lastPreOperationBackupId);
            _operationJournal.Start(journalEntry.Id);
        }
        catch (Exception ex)
        {
            QuabenorMessageBox.Show(DialogOwnerWindow,
                "La médiathèque n’a pas été supprimée : " + ex.Message,
                "Journal des opérations", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // One timestamp is shared by all affected playlists.
        var now = DateTime.UtcNow;
        foreach (var playlist in affectedPlaylists)
        {
            // In hidden-navigation mode, each playlist moves to its chosen library and is made
            // visible there. Otherwise its LibraryName is cleared.
            playlist.LibraryName = _hideLibraryPlaylistsNavigation ? assignments[playlist] : string.Empty;
            if (_hideLibraryPlaylistsNavigation)
            {
                playlist.ShowInLibrary = true;
            }
            playlist.ModifiedUtc = now;
        }
        // Playlist reassignments are saved before the library itself is removed. The result of
        // this save is not checked.
        if (assignments.Count > 0)
        {
            PersistSession(false, false);
        }

        // The selection is captured before removal. The caches keyed by this library object are
        // dropped next.
        var wasSelected = _selectedMediaLibrary == library;
        _libraryFileCache.Remove(library);
        _libraryRecentBaselineCache.Remove(library);
        _libraryPreloadSnapshots.Remove(library);
        _libraryRenderedSnapshots.Remove(library);
        _mediaLibraries.Remove(library);
        _libraryElementCounts.Remove(library);
        _libraryElementCountLabels.Remove(library);
        // Keep-awake is recalculated because this library's folders no longer count.
        RefreshLibraryDriveKeepAwake();
        if (wasSelected)
        {
            _selectedMediaLibrary = null;
        }

        RefreshLibraryFolders();
        if (wasSelected)
        {
            ShowLibraryHomeContent();
        }
        RefreshLibraryPlaylistsCards();
        RefreshLibraryAfterPlaylistChange();
        RefreshLibraryPersonOwnedMediaMap();
        // Only this final save decides the journal outcome. On failure the entry is marked for
        // recovery, but the in-memory removal is not rolled back.
        if (PersistSession(false, false))
        {
            _operationJournal.Complete(journalEntry.Id, false);
            ShowLatestOperation(journalEntry.Id);
        }
        else
        {
            _operationJournal.RequireRecovery(journalEntry.Id,
                "La suppression de la médiathèque n’a pas pu être confirmée dans la session.");
        }
    }

    /// <summary>
    /// Groups existing non-movie files by series folder. In a group where the newest TMDB
    /// association conflicts with earlier ones, the newest series association is spread to the
    /// whole group. Results are keyed by file path, so a later group overwrites an earlier one for
    /// the same path.
    /// </summary>
    private static IReadOnlyList<TmdbMediaMetadata> MigrateRecentSeriesAssociation(MediaLibraryData library,
        IReadOnlyCollection<string> files, IReadOnlyDictionary<string, TmdbMediaMetadata> metadataByFile)
    {
        var migrated = new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
        // Files without metadata stay in the group and receive the new association. Files whose
        // metadata is a movie are excluded.
        foreach (var group in files.Where(File.Exists)
                     .Where(path => !metadataByFile.TryGetValue(path, out var metadata) ||
                                    LibraryMediaTypePolicy.MetadataKind(metadata) != LibraryMediaKind.Movie)
                     .GroupBy(path => GetSeriesFolderGroupKey(path, library), StringComparer.OrdinalIgnoreCase))
        {
            // Files outside any series folder group have a null key and are skipped.
            if (group.Key is null)
            {
                continue;
            }
            // Only files with a positive series ID and a real MatchedUtc are kept, newest first.
            // Locally built metadata has MatchedUtc set to MinValue, so it is never kept.
            var recentAssociations = group
                .Where(metadataByFile.ContainsKey)
                .Select(path => (Path: path, Metadata: metadataByFile[path]))
                .Where(item => GetSeriesTmdbId(item.Metadata) > 0 &&
                               item.Metadata.MatchedUtc > DateTime.MinValue)
                .OrderByDescending(item => item.Metadata.MatchedUtc)
                .ToArray();
            if (recentAssociations.Length < 2)
            {
                continue;
            }
            var recent = recentAssociations[0];
            var previous = recentAssociations[1];
            // Distinct runs over all associations in the group, not just the top two. Newest-first
            // IDs 10, 10, 20 pass this check.
            if (recentAssociations.Select(item => GetSeriesTmdbId(item.Metadata)).Distinct().Count() < 2)
            {
                continue;
            }
            if (recent.Metadata.SeasonNumber.HasValue)
            {
                continue;
            }
            // The newest match must have no episode number and must be at least a minute newer
            // than the previous one. For example, 12:05:00 against 12:04:30 is only 30 seconds, so
            // the group is skipped.
            if (recent.Metadata.EpisodeNumber is not null ||
                recent.Metadata.MatchedUtc - previous.Metadata.MatchedUtc < TimeSpan.FromMinutes(1))
            {
                continue;
            }
            foreach (var metadata in BuildManualAssociationMetadata(recent.Path, recent.Metadata, library, group.ToArray()))
            {
                migrated[metadata.FilePath] = metadata;
            }
        }
        return [.. migrated.Values];
    }

    private static bool TryGetSeriesSeasonEpisode(string path, out int season, out int episode) =>
        LocalEpisodeStructure.TryNumbers(path, out season, out episode);

    private static bool TryGetSeriesSeasonNumber(string path, out int season) =>
        LocalEpisodeStructure.TrySeason(path, out season);

    private static bool TryParseSeriesSeasonDirectoryName(string name, out int season) =>
        LocalEpisodeStructure.TrySeasonName(name, out season);

    /// <summary>
    /// Builds untagged episode metadata with TmdbId 0 and no series ID. Numbers are read from the
    /// path in this order: a full season and episode pair, then a season alone, then an episode
    /// number from the file name.
    /// </summary>
    private static TmdbMediaMetadata CreateLocalSeriesMetadata(string path, MediaLibraryData library,
        bool readFileStamp = true)
    {
        var hasEpisodeNumbers = TryGetSeriesSeasonEpisode(path, out var season, out var episode);
        // When an episode pair was found, the season is already set. Otherwise the season is read
        // from the path alone.
        var hasSeasonNumber = hasEpisodeNumbers || TryGetSeriesSeasonNumber(path, out season);
        // An episode found only in the file name, with no season anywhere, defaults to season 1
        // and so gives S01Exx.
        if (!hasEpisodeNumbers && LocalEpisodeStructure.TryEpisodeName(
                Path.GetFileNameWithoutExtension(path), out episode))
        {
            hasEpisodeNumbers = true;
            if (!hasSeasonNumber)
            {
                season = 1;
            }
            hasSeasonNumber = true;
        }
        var title = GetLocalSeriesDisplayTitle(path, library);
        // The file stamp is MinValue when readFileStamp is false, and the current time when the
        // file is missing.
        var metadata = new TmdbMediaMetadata
        {
            FilePath = path,
            FileLastWriteTimeUtc = !readFileStamp
                ? DateTime.MinValue
                : File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.UtcNow,
            MetadataSchemaVersion = 1,
            MediaType = "episode",
            TmdbId = 0,
            SeriesTmdbId = null,
            SeasonNumber = hasSeasonNumber ? season : null,
            EpisodeNumber = hasEpisodeNumbers ? episode : null
        };
        // For example, title "Show" with season 2 and episode 5 gives "Show — S02E05".
        metadata.DisplayTitle = hasEpisodeNumbers
            ? $"{title} — S{season:00}E{episode:00}"
            : title;
        metadata.MatchedQuery = title;
        metadata.SecondaryText = string.Empty;
        // MinValue marks the metadata as never matched.
        metadata.MatchedUtc = DateTime.MinValue;
        return metadata;
    }

    /// <summary>
    /// Tries each source in turn: the series directory title, the file name prefix before SxxEyy,
    /// the parent folder unless it is a season folder, the series group key and finally the raw
    /// file name.
    /// </summary>
    private static string GetLocalSeriesDisplayTitle(string path, MediaLibraryData library)
    {
        var directoryTitle = GetSeriesDirectoryTitle(path);
        if (!string.IsNullOrWhiteSpace(directoryTitle))
        {
            return directoryTitle;
        }

        var filenameTitle = Path.GetFileNameWithoutExtension(path);
        // For "My.Show.S01E02.mkv", the lazy title group stops at "My.Show" because the separator
        // class consumes the dot before S. The trim below leaves the inner dots in place.
        var episodeMatch = Regex.Match(
            filenameTitle,
            @"^(?<title>.+?)\s*[-._ ]*\bS\d{1,3}E\d{1,4}\b",
            RegexOptions.IgnoreCase);
        if (episodeMatch.Success)
        {
            var relativeTitle = episodeMatch.Groups["title"].Value.Trim(' ', '.', '_', '-', '[', '(');
            if (!string.IsNullOrWhiteSpace(relativeTitle))
            {
                return relativeTitle;
            }
        }

        // A parent folder such as a season directory is rejected here, so the group key is used
        // instead.
        var parentName = Directory.GetParent(path)?.Name;
        if (!string.IsNullOrWhiteSpace(parentName) &&
            !TryParseSeriesSeasonDirectoryName(parentName, out _))
        {
            return parentName.Trim();
        }

        var groupTitle = GetSeriesFolderGroupKey(path, library);
        return string.IsNullOrWhiteSpace(groupTitle) ? filenameTitle : groupTitle;
    }

    /// <summary>
    /// Runs a full synchronization inside a journal entry that records synchronization state before
    /// and after. Any exception marks the entry for recovery if one was created, and is then
    /// logged.
    /// </summary>
    private async void RepairSeriesMetadataDeferred(MediaLibraryData library)
    {
        QuabenorJournalEntry? repairEntry = null;
        try
        {
            // Returning here still runs the finally block, so the library leaves the queue.
            if (!await RequirePreOperationBackupAsync("Réparation des associations de " + library.Name))
            {
                return;
            }
            repairEntry = _operationJournal.Create("AutomaticRepair",
                "Réparation automatique de « " + library.Name + " »", library.Name,
                new { library.IsSynchronized, library.SynchronizedElementCount }, null,
                library.Folders?.ToArray(), false, _lastPreOperationBackupId);
            _operationJournal.Start(repairEntry.Id);
            await SynchronizeSingleMediaLibraryAsync(library);
            _operationJournal.UpdateAfter(repairEntry.Id,
                new { library.IsSynchronized, library.SynchronizedElementCount });
            _operationJournal.Complete(repairEntry.Id, false);
        }
        catch (Exception ex)
        {
            if (repairEntry is not null)
            {
                _operationJournal.RequireRecovery(repairEntry.Id, ex.ToString());
            }
            WriteDiagnosticLog("Réassociation des séries impossible : " + ex.Message);
        }
        finally
        {
            // Removing the library from the queue on every path lets a later repair be queued
            // again after success, failure or a declined backup.
            _seriesMetadataRepairQueued.Remove(library);
        }
    }

    /// <summary>
    /// Enumerates files lazily and recursively. An error when enumeration starts gives an empty
    /// sequence, and an error in the middle ends the whole sequence, although files already
    /// returned stay returned.
    /// </summary>
    private static IEnumerable<string> EnumerateLibraryFiles(string folder)
    {
        IEnumerable<string> files;
        try
        {
            files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            yield break;
        }

        // MoveNext is called by hand because C# forbids yield return inside a try block that has a
        // catch clause. The path is copied out first and yielded outside the try.
        using var enumerator = files.GetEnumerator();
        while (true)
        {
            string path;
            try
            {
                if (!enumerator.MoveNext())
                {
                    break;
                }
                path = enumerator.Current;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                break;
            }
            // Only paths that still exist as files when reached are returned.
            if (File.Exists(path))
            {
                yield return path;
            }
        }
    }

    /// <summary>
    /// Lists folders first, then files. Blank entries are dropped and duplicates are removed
    /// case-insensitively, keeping the first occurrence.
    /// </summary>
    private static IReadOnlyList<string> GetLibrarySources(MediaLibraryData library)
        => (library.Folders ?? [])
            .Concat(library.Files ?? [])
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Loads the recent baseline at most once per library. The load runs on the SQL background
    /// resource at visible priority.
    /// </summary>
    private async Task EnsureLibraryRecentBaselineLoadedAsync(MediaLibraryData library)
    {
        if (_libraryRecentBaselineCache.ContainsKey(library))
        {
            return;
        }
        var (loaded, items) = await RunScheduled(() =>
        {
            return (_mediaRepository.TryLoadRecentBaseline(library, out var loadedItems), loadedItems);
        }, FusePlayer.Services.BackgroundResource.Sql, FusePlayer.Services.BackgroundWorkPriority.Visible);
        // A result that arrives while the window is closing is discarded.
        if (_isClosing)
        {
            return;
        }
        // A failed load is not cached, so the next call tries again.
        if (loaded)
        {
            _libraryRecentBaselineCache[library] = items;
        }
    }
}
