/*
 * Resolves where a library item lives on disk and runs the manual metadata-edit flow for a library
 * card. CloneTmdbMetadataForPath builds a detached copy of a metadata record for a given path and
 * episode, and drops episode-specific data when the episode changes. The location resolvers turn a
 * file into the folder it stands for: the series folder, a season folder, or the file itself.
 * OpenLibraryMediaEdit loads the full record, shows the edit dialog and works out which fields the
 * user changed. It then writes a journal entry, has the worker persist the change, reloads the
 * records to check them, and finally refreshes caches and the UI.
 */
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipelines;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Threading.RateLimiting;

namespace FusePlayer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a new record for filePath with the given match query, season, episode and match
        /// time, and copies every other field from source. When the requested season and episode
        /// both exist and differ from the source's, the episode-only data is cleared: still, air
        /// date, association version, overview, secondary text, and the episode entries in
        /// SourceData.
        /// </summary>
        private static TmdbMediaMetadata CloneTmdbMetadataForPath(
            TmdbMediaMetadata source,
            string filePath,
            string matchedQuery,
            int? seasonNumber,
            int? episodeNumber,
            DateTime matchedUtc)
        {
            // The `is >= 0` patterns are false for null, so a record only counts as an episode
            // when both numbers are present and non-negative.
            bool hasEpisode = seasonNumber is >= 0 && episodeNumber is >= 0;
            // Example: a source for S1E2 cloned for season 1, episode 2 is sameEpisode and keeps
            // its episode fields. Cloned for season 1, episode 3, it is not the same episode, so
            // those fields are reset below.
            bool sameEpisode = hasEpisode && source.SeasonNumber == seasonNumber && source.EpisodeNumber == episodeNumber;
            // When the episode differs, TmdbId falls back to the series id. If SeriesTmdbId is
            // null and the source MediaType is "tv", the source TmdbId is used; otherwise it
            // becomes 0. Cast and CertificationRatingsByCountry are placed in new collections,
            // while the other reference fields are assigned as they are.
            return new TmdbMediaMetadata
            {
                FilePath = filePath,
                FileLastWriteTimeUtc = File.Exists(filePath) ? File.GetLastWriteTimeUtc(filePath) : DateTime.UtcNow,
                MetadataSchemaVersion = source.MetadataSchemaVersion,
                SourceData = (source.SourceData ?? new Dictionary<string, SourceDataEvidence>())
                    .Where(pair => !hasEpisode || sameEpisode || pair.Key is not ("Synopsis" or "EpisodeStill" or "Episode" or "EpisodeTitle"))
                    .ToDictionary(pair => pair.Key, pair => pair.Value),
                MediaType = hasEpisode ? "episode" : source.MediaType,
                TmdbId = hasEpisode && !sameEpisode
                    ? source.SeriesTmdbId ?? (string.Equals(source.MediaType, "tv", StringComparison.OrdinalIgnoreCase) ? source.TmdbId : 0)
                    : source.TmdbId,
                SeriesTmdbId = source.SeriesTmdbId ?? (string.Equals(source.MediaType, "tv", StringComparison.OrdinalIgnoreCase) ? source.TmdbId : null),
                SeasonNumber = seasonNumber,
                EpisodeNumber = episodeNumber,
                EpisodeAssociationVersion = sameEpisode ? source.EpisodeAssociationVersion : 0,
                EpisodeAirDate = sameEpisode ? source.EpisodeAirDate : string.Empty,
                EpisodeStillLocalPath = sameEpisode ? source.EpisodeStillLocalPath : null,
                EpisodeStillResolved = sameEpisode && source.EpisodeStillResolved,
                SpecialEpisodeCount = source.SpecialEpisodeCount,
                SpecialEpisodeCountLoaded = source.SpecialEpisodeCountLoaded,
                SeriesStatus = source.SeriesStatus,
                SeriesStatusLoaded = source.SeriesStatusLoaded,
                DisplayTitle = source.DisplayTitle,
                SortTitle = source.SortTitle,
                MatchedQuery = matchedQuery,
                AssociationScope = source.AssociationScope,
                IsManualAssociation = source.IsManualAssociation,
                UserEditedFields = source.UserEditedFields,
                SecondaryText = hasEpisode && !sameEpisode ? string.Empty : source.SecondaryText,
                ReleaseYear = source.ReleaseYear,
                ContentRating = source.ContentRating,
                CertificationRatingsByCountry = new Dictionary<string, string>(source.CertificationRatingsByCountry, StringComparer.OrdinalIgnoreCase),
                Genres = source.Genres,
                Directors = source.Directors,
                Writers = source.Writers,
                Producers = source.Producers,
                Countries = source.Countries,
                Studios = source.Studios,
                CollectionName = source.CollectionName,
                CollectionId = source.CollectionId,
                MovieCollectionLoaded = source.MovieCollectionLoaded,
                MovieReleaseDate = source.MovieReleaseDate,
                OriginalTitle = source.OriginalTitle,
                TmdbRating = source.TmdbRating,
                Overview = hasEpisode && !sameEpisode ? string.Empty : source.Overview,
                SeriesOverview = source.SeriesOverview,
                SeriesOverviewLoaded = source.SeriesOverviewLoaded,
                PosterLocalPath = source.PosterLocalPath,
                BackdropLocalPath = source.BackdropLocalPath,
                RuntimeMinutes = source.RuntimeMinutes,
                Budget = source.Budget,
                Revenue = source.Revenue,
                TrailerUrl = source.TrailerUrl,
                Cast = source.Cast.ToList(),
                CastDataVersion = source.CastDataVersion,
                MatchedUtc = matchedUtc
            };
        }
        /// <summary>
        /// Does nothing when the path is neither an existing file nor an existing folder. A folder
        /// is opened in Explorer directly, and a file is opened through /select so its parent
        /// folder shows with the file highlighted.
        /// </summary>
        private void OpenLibraryMediaLocation(string path)
        {
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                return;
            }

            string arguments = Directory.Exists(path)
                ? $"\"{path}\""
                : $"/select,\"{path}\"";
            // The path is wrapped in quotes inside the arguments so spaces in it survive. The
            // localized message is what OpenExternalApplicationInForeground receives for the
            // failure case.
            OpenExternalApplicationInForeground(() => Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = arguments,
                UseShellExecute = true
            }), LocalizationService.Get("Impossible d’ouvrir le dossier du média."), true);
        }

        /// <summary>
        /// Series items map to their series folder and all other items keep their own path. A null
        /// libraryOverride falls back to the selected library, and when no metadata is passed, the
        /// card metadata is looked up.
        /// </summary>
        private string ResolveLibraryMediaRepresentedLocation(
            string path,
            MediaLibraryData libraryOverride,
            TmdbMediaMetadata? metadataOverride = null)
        {
            var library = libraryOverride ?? _selectedMediaLibrary;
            var metadata = metadataOverride ?? GetLibraryCardMetadata(path, libraryOverride);
            return IsSeriesMedia(metadata, library)
                ? ResolveSeriesRepresentedLocation(path, library)
                : path;
        }

        /// <summary>
        /// Tries these steps in order. An existing folder is returned as a full path without a
        /// trailing separator. Next comes the series folder identity key, if it names an existing
        /// folder. Otherwise the file's parent folder is used, moving up one more level when that
        /// parent's name parses as a season folder. Path errors return the input unchanged.
        /// </summary>
        private string ResolveSeriesRepresentedLocation(
            string representativeFile,
            MediaLibraryData? libraryOverride = null)
        {
            var library = libraryOverride ?? _selectedMediaLibrary;
            if (Directory.Exists(representativeFile))
            {
                try
                {
                    return Path.GetFullPath(representativeFile)
                        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }
                catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
                {
                    return representativeFile;
                }
            }

            // The identity key is only used when it is an existing directory; any other key value
            // falls through to the parent-folder logic.
            var groupKey = GetSeriesFolderIdentityKey(representativeFile, library);
            if (!string.IsNullOrWhiteSpace(groupKey) && Directory.Exists(groupKey))
            {
                return groupKey;
            }

            try
            {
                var current = Directory.GetParent(Path.GetFullPath(representativeFile));
                if (current == null)
                {
                    return representativeFile;
                }

                // Example: for Shows\X\Season 2\e01.mkv, the parent "Season 2" parses as a season
                // folder (if the parser accepts that name), so Shows\X is returned. For
                // Shows\X\e01.mkv, the result is Shows\X itself.
                if (TryParseSeriesSeasonDirectoryName(current.Name, out _)
                    && current.Parent is not null)
                {
                    return current.Parent.FullName;
                }

                return current.FullName;
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                return representativeFile;
            }
        }

        /// <summary>
        /// Finds the folder that stands for one season of the series shown in the detail pane. It
        /// checks, in order: the folder of a local custom season's first episode, a direct child
        /// folder of the series folder named for that season, and then a folder found by walking up
        /// from a representative episode file. If none of these work, it returns the series folder,
        /// the detail path, or an empty string.
        /// </summary>
        private string ResolveSeasonRepresentedLocation(int seriesId, int seasonNumber)
        {
            // A custom local season has no TMDB-backed folder, so its location comes from the
            // first local entry that carries that season number.
            if (_libraryDetailSeasons.Any(season =>
                season.SeasonNumber == seasonNumber && season.IsLocalCustomSeason))
            {
                var localEpisode = GetLocalSeriesEntries(seriesId)
                    .FirstOrDefault(item => item.SeasonNumber == seasonNumber);
                if (localEpisode is not null)
                {
                    return Path.GetDirectoryName(localEpisode.Path) ?? localEpisode.Path;
                }
            }

            // Stays empty when no detail item is open, so the directory checks below fail and are
            // skipped.
            var currentSeriesLocation = !string.IsNullOrWhiteSpace(_libraryDetailMediaPath)
                ? ResolveSeriesRepresentedLocation(_libraryDetailMediaPath, _selectedMediaLibrary)
                : string.Empty;
            if (Directory.Exists(currentSeriesLocation))
            {
                try
                {
                    // Enumeration errors are swallowed so that resolution can go on to the
                    // representative-file search.
                    string? directSeasonFolder = Directory.EnumerateDirectories(currentSeriesLocation)
                        .FirstOrDefault(directory =>
                            TryParseSeriesSeasonDirectoryName(Path.GetFileName(directory), out int value)
                            && value == seasonNumber);
                    if (!string.IsNullOrWhiteSpace(directSeasonFolder))
                    {
                        return directSeasonFolder;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }

            // A null group means the series id is used to match files instead of the folder group.
            var currentGroup = !string.IsNullOrWhiteSpace(_libraryDetailMediaPath)
                ? GetSeriesFolderGroupKey(_libraryDetailMediaPath, _selectedMediaLibrary)
                : null;
            // A candidate must exist on disk and have metadata. It must share the current series
            // group, or, with no group, carry the same series TMDB id. Its season must match
            // either through metadata or through the season parsed from its file name.
            var representative = _libraryAllFiles.FirstOrDefault(path =>
                File.Exists(path)
                && (currentGroup == null
                    || string.Equals(GetSeriesFolderGroupKey(path, _selectedMediaLibrary), currentGroup, StringComparison.OrdinalIgnoreCase))
                && _libraryMetadataByFile.TryGetValue(path, out var metadata)
                    && (currentGroup != null || GetSeriesTmdbId(metadata) == seriesId)
                    && (metadata.SeasonNumber == seasonNumber
                        || TryGetSeriesSeasonEpisode(path, out int fileSeason, out _) && fileSeason == seasonNumber));

            if (string.IsNullOrWhiteSpace(representative))
            {
                // Reached only when no representative file was found; here the direct child season
                // folder is the first fallback.
                if (Directory.Exists(currentSeriesLocation))
                {
                    try
                    {
                        string? directSeasonFolder = Directory.EnumerateDirectories(currentSeriesLocation)
                            .FirstOrDefault(directory =>
                                TryParseSeriesSeasonDirectoryName(Path.GetFileName(directory), out int value)
                                && value == seasonNumber);
                        if (!string.IsNullOrWhiteSpace(directSeasonFolder))
                        {
                            return directSeasonFolder;
                        }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                    }
                }

                // If no season folder exists, the series folder stands in for the season, and the
                // raw detail path is the last resort.
                if (!string.IsNullOrWhiteSpace(currentSeriesLocation))
                {
                    return currentSeriesLocation;
                }
                return _libraryDetailMediaPath ?? string.Empty;
            }

            try
            {
                var directory = Directory.GetParent(Path.GetFullPath(representative));
                // Walks up from the file's folder and stops at the first folder named for this
                // season. The walk also stops at the series folder, so it never climbs above the
                // series.
                while (directory is not null)
                {
                    if (TryParseSeriesSeasonDirectoryName(directory.Name, out int value) && value == seasonNumber)
                    {
                        return directory.FullName;
                    }

                    if (!string.IsNullOrWhiteSpace(currentSeriesLocation)
                        && string.Equals(directory.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                            currentSeriesLocation.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    directory = directory.Parent;
                }
                // If no season-named folder was met on the way up, the file's own folder is used.
                return Path.GetDirectoryName(Path.GetFullPath(representative)) ?? representative;
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                return representative;
            }
        }

        /// <summary>
        /// Runs the full edit flow for one library item: load, dialog, journal, worker write,
        /// verify, refresh. It returns early on an empty path, a read failure, window closing, a
        /// cancelled dialog, a journal failure or a worker failure.
        /// </summary>
        private async void OpenLibraryMediaEdit(string path, MediaLibraryData? libraryOverride = null)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            var selectedLibrary = libraryOverride ?? _selectedMediaLibrary;
            // The card snapshot is taken before any await, and later dictionaries are built as
            // copies of it rather than by changing it in place.
            GetLibraryCardSnapshot(selectedLibrary, out string[] libraryFiles, out var sourceMetadata);
            IReadOnlyDictionary<string, TmdbMediaMetadata> metadataByFile;
            try
            {
                // Loads the full persisted record for this one path on the SQL background resource
                // at visible priority. Listed I/O and SQLite errors show a retry toast and stop
                // the flow.
                metadataByFile = await RunScheduled(
                    () => _mediaRepository.LoadForFiles([path]),
                    BackgroundResource.Sql,
                    BackgroundWorkPriority.Visible);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or SqliteException)
            {
                ShowToast(LocalizationService.Get("La fiche TMDB n’a pas pu être lue. Réessayez."));
                return;
            }
            // The window may have started closing while the load ran, so the flow stops here
            // before touching any state.
            if (_isClosing)
            {
                return;
            }

            // Replaces the snapshot entry with the full record in a new dictionary. The live
            // metadata map is swapped only when the edited library is still the selected one.
            if (metadataByFile.TryGetValue(path, out var fullMetadata))
            {
                sourceMetadata = new Dictionary<string, TmdbMediaMetadata>(
                    sourceMetadata,
                    StringComparer.OrdinalIgnoreCase)
                {
                    [path] = fullMetadata
                };
                _libraryFullMetadataByFile[path] = fullMetadata;
                if (ReferenceEquals(selectedLibrary, _selectedMediaLibrary))
                {
                    _libraryMetadataByFile = sourceMetadata;
                }
            }

            // With no record at all, a placeholder is created that uses the file name as both
            // display and sort title, so the dialog still has something to edit.
            if (!sourceMetadata.TryGetValue(path, out var metadata))
            {
                metadata = new TmdbMediaMetadata
                {
                    FilePath = path,
                    DisplayTitle = Path.GetFileNameWithoutExtension(path),
                    SortTitle = Path.GetFileNameWithoutExtension(path),
                    FileLastWriteTimeUtc = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.UtcNow
                };
                var sourceCopy = new Dictionary<string, TmdbMediaMetadata>(
                    sourceMetadata,
                    StringComparer.OrdinalIgnoreCase)
                {
                    [path] = metadata
                };
                sourceMetadata = sourceCopy;
                if (ReferenceEquals(selectedLibrary, _selectedMediaLibrary))
                {
                    _libraryMetadataByFile = sourceCopy;
                }
            }
            bool isSeriesEdit = IsSeriesMedia(metadata, selectedLibrary);
            // The series presentation record is only built for the selected library; when the
            // builder returns null, the raw record is used instead.
            var editMetadata = !isSeriesEdit || !ReferenceEquals(selectedLibrary, _selectedMediaLibrary)
                ? metadata
                : BuildSeriesPresentationMetadata(path, metadata);
            editMetadata ??= metadata;
            // When the computed series sort title differs, the record is cloned before SortTitle
            // is changed, so the cached object stays untouched. MediaType is restored because the
            // clone sets "episode" whenever a season and episode are present.
            if (isSeriesEdit)
            {
                string seriesSortTitle = GetSeriesSortTitle(path, editMetadata);
                if (!string.Equals(seriesSortTitle, editMetadata.SortTitle, StringComparison.Ordinal))
                {
                    var detachedSeries = CloneTmdbMetadataForPath(
                        editMetadata,
                        editMetadata.FilePath,
                        editMetadata.MatchedQuery,
                        editMetadata.SeasonNumber,
                        editMetadata.EpisodeNumber,
                        editMetadata.MatchedUtc);
                    detachedSeries.MediaType = editMetadata.MediaType;
                    detachedSeries.SortTitle = seriesSortTitle;
                    editMetadata = detachedSeries;
                }
            }
            // For series, the dialog is given the series folder as the represented location; for
            // anything else, it gets the file path.
            string representedLocationPath = isSeriesEdit
                ? ResolveSeriesRepresentedLocation(path)
                : path;
            var dialog = new LibraryMediaEditDialog(
                editMetadata,
                path,
                selectedLibrary?.Name,
                _tmdbMetadataService,
                representedLocationPath,
                null,
                true);
            // A cancelled dialog or a missing result ends the flow with nothing changed.
            if (SecondaryWindowService.ShowDialog(dialog, this) != true || dialog.Result is not { } result)
            {
                return;
            }
            DateTime now = DateTime.UtcNow;
            // The edited record is a fresh clone stamped with one shared time, now. MediaType is
            // restored for the same reason as above.
            var editedMetadata = CloneTmdbMetadataForPath(
                editMetadata,
                editMetadata.FilePath,
                editMetadata.MatchedQuery ?? string.Empty,
                editMetadata.SeasonNumber,
                editMetadata.EpisodeNumber,
                now);
            editedMetadata.MediaType = editMetadata.MediaType;
            editedMetadata.DisplayTitle = result.DisplayTitle;
            editedMetadata.SortTitle = result.SortTitle;
            editedMetadata.Overview = result.Overview;
            if (isSeriesEdit)
            {
                editedMetadata.SeriesOverview = result.Overview;
                editedMetadata.SeriesOverviewLoaded = true;
            }
            editedMetadata.ReleaseYear = result.ReleaseYear;
            editedMetadata.SecondaryText = result.ReleaseYear;
            editedMetadata.ContentRating = result.ContentRating;
            editedMetadata.PosterLocalPath = result.PosterPath;
            editedMetadata.BackdropLocalPath = result.BackdropPath;
            // Flags add onto the existing UserEditedFields and are never cleared. Each one is set
            // when the dialog value differs from what the dialog was shown. Image paths are
            // compared case-insensitively, and an overview change is flagged as SeriesOverview for
            // series edits.
            TmdbMediaEditedFields fields = editMetadata.UserEditedFields;
            if (!string.Equals(result.DisplayTitle, editMetadata.DisplayTitle, StringComparison.Ordinal))
                fields |= TmdbMediaEditedFields.DisplayTitle;
            if (!string.Equals(result.SortTitle, editMetadata.SortTitle, StringComparison.Ordinal))
                fields |= TmdbMediaEditedFields.SortTitle;
            if (!string.Equals(result.Overview, editMetadata.Overview, StringComparison.Ordinal))
                fields |= isSeriesEdit ? TmdbMediaEditedFields.SeriesOverview : TmdbMediaEditedFields.Overview;
            if (!string.Equals(result.ReleaseYear, editMetadata.ReleaseYear, StringComparison.Ordinal))
                fields |= TmdbMediaEditedFields.ReleaseYear;
            if (!string.Equals(result.ContentRating, editMetadata.ContentRating, StringComparison.Ordinal))
                fields |= TmdbMediaEditedFields.ContentRating;
            if (!string.Equals(result.PosterPath, editMetadata.PosterLocalPath, StringComparison.OrdinalIgnoreCase))
                fields |= TmdbMediaEditedFields.Poster;
            if (!string.Equals(result.BackdropPath, editMetadata.BackdropLocalPath, StringComparison.OrdinalIgnoreCase))
                fields |= TmdbMediaEditedFields.Backdrop;
            editedMetadata.UserEditedFields = fields;
            // If the file no longer exists, the earlier timestamp is kept.
            editedMetadata.FileLastWriteTimeUtc = File.Exists(editedMetadata.FilePath)
                ? File.GetLastWriteTimeUtc(editedMetadata.FilePath)
                : editedMetadata.FileLastWriteTimeUtc;
            editedMetadata.MatchedUtc = now;
            var updates = new List<TmdbMediaMetadata> { editedMetadata };
            // When the stored record is an episode, a clone of that original record also receives
            // the series-level edits, so the underlying file record matches the presented series
            // record.
            if (string.Equals(metadata.MediaType, "episode", StringComparison.OrdinalIgnoreCase))
            {
                var parent = CloneTmdbMetadataForPath(
                    metadata,
                    metadata.FilePath,
                    metadata.MatchedQuery ?? string.Empty,
                    metadata.SeasonNumber,
                    metadata.EpisodeNumber,
                    now);
                parent.DisplayTitle = editedMetadata.DisplayTitle;
                parent.SortTitle = editedMetadata.SortTitle;
                parent.ReleaseYear = editedMetadata.ReleaseYear;
                parent.ContentRating = editedMetadata.ContentRating;
                parent.SecondaryText = editedMetadata.SecondaryText;
                parent.SeriesOverview = editedMetadata.SeriesOverview;
                parent.SeriesOverviewLoaded = true;
                parent.PosterLocalPath = editedMetadata.PosterLocalPath;
                parent.BackdropLocalPath = editedMetadata.BackdropLocalPath;
                parent.UserEditedFields = editedMetadata.UserEditedFields;
                parent.MatchedUtc = now;
                updates.Add(parent);
            }
            // Keeps one update per file path, and the later entry wins. If the episode's own
            // record and the edited record share a path, the parent clone added second is the one
            // that is saved.
            updates = updates
                .GroupBy(update => update.FilePath, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Last())
                .ToList();
            string[] editedPaths = updates.Select(update => update.FilePath).ToArray();
            QuabenorJournalEntry editEntry;
            bool mediaReferencesChanged;
            try
            {
                // The before state is loaded for the journal. Only paths that already had a record
                // can count as an image change, and that check picks the journal label.
                IReadOnlyDictionary<string, TmdbMediaMetadata> beforeEditMetadata = await RunScheduled(
                    () => _mediaRepository.LoadForFiles(editedPaths),
                    BackgroundResource.Sql,
                    BackgroundWorkPriority.Visible);
                mediaReferencesChanged = updates.Any(update =>
                    beforeEditMetadata.TryGetValue(update.FilePath, out TmdbMediaMetadata? previous)
                    && (!string.Equals(update.PosterLocalPath, previous.PosterLocalPath, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(update.BackdropLocalPath, previous.BackdropLocalPath, StringComparison.OrdinalIgnoreCase)));
                editEntry = _operationJournal.Create(
                    "MediaEdit",
                    (mediaReferencesChanged
                        ? "Image modifiée : "
                        : "Fiche modifiée : ")
                        + Path.GetFileName(path),
                    QuabenorOperationJournal.MediaIdForPath(path),
                    beforeEditMetadata.Values.ToArray(),
                    updates,
                    editedPaths,
                    true);
                // The journal entry is created and started before any write, so a worker failure
                // leaves an entry that can be recovered. Any error here aborts the edit before
                // anything is persisted.
                _operationJournal.Start(editEntry.Id);
            }
            catch (Exception ex)
            {
                ShowToast(LocalizationService.Format("Modification annulée : journal indisponible. {0}", ex.Message));
                return;
            }
            ShowLibrarySyncStatus(LocalizationService.Get("Modification en cours…"));
            // The empty invoke at Render priority gives the dispatcher a chance to draw the status
            // text before the worker call.
            await Dispatcher.InvokeAsync(() =>
            {
            }, DispatcherPriority.Render);
            // If the worker does not confirm the write, the entry is marked for recovery and the
            // local caches are left as they were.
            if (!await ApplyLibraryMediaEditWithWorkerAsync(updates))
            {
                _operationJournal.RequireRecovery(editEntry.Id, "Le worker n’a pas confirmé la modification de fiche.");
                ShowLibrarySyncStatus(LocalizationService.Get("Modification impossible."));
                ShowToast(LocalizationService.Get("Quabenor Library n’a pas pu enregistrer la modification."));
                return;
            }
            try
            {
                // Reloads the records to check that every edited path was persisted. A count
                // mismatch or any other error marks the entry for recovery but does not stop the
                // UI refresh below.
                var reloaded = await RunScheduled(
                    () => _mediaRepository.LoadForFiles(editedPaths),
                    BackgroundResource.Sql,
                    BackgroundWorkPriority.Visible);
                if (reloaded.Count != editedPaths.Length)
                {
                    throw new InvalidDataException("Fiche persistée incomplète.");
                }
                _operationJournal.UpdateAfter(editEntry.Id, reloaded.Values.ToArray());
                _operationJournal.Complete(editEntry.Id, true);
                ShowLatestOperation(editEntry.Id);
            }
            catch (Exception ex)
            {
                _operationJournal.RequireRecovery(editEntry.Id, ex.ToString());
                ShowToast("Modification enregistrée, mais validation du journal nécessaire.");
            }

            // Caches are updated from the in-memory updates, not from the reloaded records.
            var nextMetadataByFile = new Dictionary<string, TmdbMediaMetadata>(
                sourceMetadata,
                StringComparer.OrdinalIgnoreCase);
            foreach (var update in updates)
            {
                nextMetadataByFile[update.FilePath] = update;
            }

            // The presentation cache is refreshed for whichever library was edited, while the live
            // map, the grid and the detail pane change only if that library is still selected.
            if (selectedLibrary is not null)
            {
                UpdateLibraryPresentationCache(selectedLibrary, libraryFiles, nextMetadataByFile);
            }
            if (ReferenceEquals(selectedLibrary, _selectedMediaLibrary))
            {
                _libraryMetadataByFile = nextMetadataByFile;
            }
            PersistSession();
            if (ReferenceEquals(selectedLibrary, _selectedMediaLibrary))
            {
                var changedRepresentedPaths = updates.Select(update => update.FilePath).ToArray();
                RenderFilteredLibraryItems(changedRepresentedPaths, preserveScrollPosition: true);
                // The detail pane is redrawn only when it is showing this same path.
                if (string.Equals(_libraryDetailMediaPath, path, StringComparison.OrdinalIgnoreCase))
                {
                    ShowLibraryMediaDetails(path, editedMetadata);
                }
            }
            // The home sections refresh is queued whether or not the edited library is selected.
            QueueLibraryHomeSectionsRefresh();
            ShowLibrarySyncStatus(LocalizationService.Get("Modification terminée."));
        }

    }
}
