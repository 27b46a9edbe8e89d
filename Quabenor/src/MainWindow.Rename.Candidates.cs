/*
 * Builds the rows for the rename manager dialog, opens that dialog and hands the rows the user
 * approves to ApplyMediaRenamePlanAsync. Both entry points build candidates on a background
 * scheduler under the Sql resource. Each bumps the shared _renameCatalogGeneration counter and
 * drops its result if a newer request started or the window is closing. BuildMediaRenameCandidates
 * merges stored metadata, movie version data and file-name patterns into one row per file, then
 * adds one row per parent directory. RenameSeriesPresentation maps episode paths to series entries
 * carrying on-screen episode titles, in the form the builder accepts as seriesPresentation.
 */
using FusePlayer.Dialogs;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using QRCoder;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.RateLimiting;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace FusePlayer
{
    public partial class MainWindow : Window
    {
        // ---- Renommage : selection, scope et plan -------------------------------

        private Dictionary<string, LocalSeriesEntry> RenameSeriesPresentation(
            LibrarySelectionEntry entry,
            MediaRenameScope scope)
        {
            // Movies have no series structure, so an empty map lets the builder fall back to
            // metadata and file names.
            if (scope == MediaRenameScope.Movie)
                return new Dictionary<string, LocalSeriesEntry>(StringComparer.OrdinalIgnoreCase);
            TmdbMediaMetadata? entryMetadata = entry.Metadata ?? GetLibraryCardMetadata(entry.Path, entry.Library);
            // The id stored on the entry wins; otherwise it is read from the card metadata, and a
            // non-positive result means no series is known.
            int seriesTmdbId = entry.SeriesTmdbId > 0 ? entry.SeriesTmdbId : GetSeriesTmdbId(entryMetadata);
            // Without a series id, only a series-type library still goes on to look up local
            // entries.
            if (seriesTmdbId <= 0 && !IsSeriesLibrary(entry.Library.Type))
                return new Dictionary<string, LocalSeriesEntry>(StringComparer.OrdinalIgnoreCase);
            // Noms deja visibles dans l'UI : les fiches de la bibliotheque ouverte portent les
            // intitules deja charges.
            Dictionary<string, TmdbSeriesEpisodeMetadata> shownNames = ReferenceEquals(
                entry.Library,
                _selectedMediaLibrary)
                ? _libraryDetailEpisodesBySeason.Values
                    .SelectMany(rows => rows)
                    .Where(row => row.SeriesTmdbId == seriesTmdbId && row.LocalFilePath is not null)
                    .DistinctBy(row => row.LocalFilePath, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(row => row.LocalFilePath!, row => row, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, TmdbSeriesEpisodeMetadata>(StringComparer.OrdinalIgnoreCase);
            // A blank entry path is passed as null. With Episode scope, only the entry's own file
            // is kept from the series entries.
            return GetLocalSeriesEntries(seriesTmdbId, string.IsNullOrWhiteSpace(entry.Path) ? null : entry.Path, entry.Library)
                .Where(item => scope != MediaRenameScope.Episode || string.Equals(item.Path, entry.Path, StringComparison.OrdinalIgnoreCase))
                .Select(item =>
                {
                    // An entry keeps its stored presentation unless the visible list has a row for
                    // its path whose name normalizes to a non-null title.
                    if (!shownNames.TryGetValue(item.Path, out TmdbSeriesEpisodeMetadata? shownEpisode)
                        || EpisodeTitleResolver.NormalizeName(shownEpisode.Name, shownEpisode.EpisodeNumber) is not string shownTitle)
                        return item;
                    // The display metadata is snapshotted before SecondaryText is set, so the
                    // shared metadata object is not edited by the rename preview.
                    TmdbMediaMetadata presentationMetadata = item.DisplayMetadata.CreateSynchronizationSnapshot();
                    presentationMetadata.SecondaryText = shownTitle;
                    return item with
                    {
                        PresentationMetadata = presentationMetadata
                    };
                })
                .ToDictionary(item => item.Path, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An adapted entry carries its own season numbering; otherwise the metadata season is
        /// used, falling back to the entry's season when metadata has none.
        /// </summary>
        private static int RenameEpisodeSeason(LocalSeriesEntry item) =>
            item.Adapted ? item.SeasonNumber : item.Metadata.SeasonNumber ?? item.SeasonNumber;

        /// <summary>
        /// This is async void, so the catch below is the only place its failures are handled; they
        /// become a toast instead of escaping.
        /// </summary>
        private async void OpenRenameManagerForFolder(
            string folder,
            MediaLibraryData library)
        {
            // A running rename or a pending recovery blocks a new catalog silently here, unlike
            // the toast shown by OpenRenameManagerAsync.
            if (library is null || _mediaRenameBusy || _mediaRenameRecoveryPending) return;
            // Each request takes a new generation number; a result arriving after a newer request
            // is thrown away at the check below.
            int generation = ++_renameCatalogGeneration;
            try
            {
                // The folder list is copied on the UI thread before the background work reads it.
                string[] roots = library.Folders.ToArray();
                List<MediaRenameCandidate> preparedRows = await _backgroundTaskScheduler.Schedule(
                    "rename.folder.catalog",
                    BackgroundWorkPriority.Interaction,
                    BackgroundResource.Sql,
                    _ =>
                    {
                        // Every file under the folder, at any depth, is listed. Only files with a
                        // media id are kept, so files that are not indexed never reach the dialog.
                        string[] files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).ToArray();
                        var ids = _mediaRepository.FindMediaIds(files);
                        // The ids already found are passed in so the builder does not query them a
                        // second time.
                        return BuildMediaRenameCandidates(files.Where(ids.ContainsKey).ToArray(), roots, identities: ids);
                    });
                if (_isClosing || generation != _renameCatalogGeneration) return;
                // This variant always opens with the Custom preset and passes true where the
                // library variant passes false.
                var dialog = new RenameManagerDialog(preparedRows, MediaRenamePreset.Custom, true);
                // The dialog prepares its presets on Loaded and reports a failure inside itself.
                dialog.Loaded += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
                // ShowModalDialog wraps the secondary-window dialog so the result is the dialog's
                // nullable bool; only true applies the plan.
                bool? result = ShowModalDialog(() =>
                    SecondaryWindowService.ShowDialog(dialog, this));
                if (result == true) await ApplyMediaRenamePlanAsync(library, dialog.ApprovedRows);
            }
            catch (Exception error)
            {
                ShowToast($"Outil de renommage indisponible : {error.Message}");
            }
        }

        /// <summary>
        /// Unlike the folder variant, exceptions from the catalog or the dialog are not caught here
        /// and reach the awaiting caller.
        /// </summary>
        private async Task OpenRenameManagerAsync(MediaLibraryData library, IReadOnlyList<string> paths)
        {
            if (_mediaRenameBusy || _mediaRenameRecoveryPending)
            {
                // Recovery of an interrupted operation is reported first when both guards could
                // apply.
                ShowToast(_mediaRenameRecoveryPending ? "Une opération interrompue doit être récupérée avant un autre renommage." : "Un renommage est déjà en cours.");
                return;
            }
            int generation = ++_renameCatalogGeneration;
            string[] folders = library.Folders.ToArray();
            // The candidates come only from the given paths and library folders. Metadata and ids
            // are loaded inside the builder, on the scheduler's worker.
            List<MediaRenameCandidate> rows = await BackgroundTaskScheduler.Shared.ScheduleAsync(
                "rename.catalog",
                BackgroundWorkPriority.Interaction,
                BackgroundResource.Sql,
                _ => Task.FromResult(BuildMediaRenameCandidates(paths, folders)));
            if (_isClosing || generation != _renameCatalogGeneration) return;
            // An empty list ends the flow with a toast instead of opening an empty dialog.
            if (rows.Count == 0)
            {
                ShowToast("Aucun fichier indexé à renommer.");
                return;
            }
            UiPerformanceTrace.Event("RENAME_PLAN_CREATED", $"library={library.Name} count={rows.Count}");
            // The preset follows the library type: "anime" in any case gives AnimeSeasons, other
            // series libraries give Series, and everything else gives Movie.
            MediaRenamePreset preset = string.Equals(library.Type, "anime", StringComparison.OrdinalIgnoreCase)
                ? MediaRenamePreset.AnimeSeasons
                : IsSeriesLibrary(library.Type) ? MediaRenamePreset.Series : MediaRenamePreset.Movie;
            var dialog = new RenameManagerDialog(rows, preset, false);
            dialog.Loaded += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
            // Activated also re-raises the dialog, so it stays above the video after focus returns
            // to it.
            dialog.Activated += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
            bool? result = ShowModalDialog(() =>
                SecondaryWindowService.ShowDialog(dialog, this));
            if (result != true) return;
            await ApplyMediaRenamePlanAsync(library, dialog.ApprovedRows);
        }

        /// <summary>
        /// The optional maps let callers reuse data they already loaded; when one is null, it is
        /// loaded from the repository for all paths.
        /// </summary>
        private List<MediaRenameCandidate> BuildMediaRenameCandidates(
            IReadOnlyList<string> paths,
            IReadOnlyList<string> libraryFolders,
            IReadOnlyDictionary<string, TmdbMediaMetadata>? snapshots = null,
            IReadOnlyDictionary<string, string>? identities = null,
            IReadOnlyDictionary<string, LocalSeriesEntry>? seriesPresentation = null)
        {
            var metadataSnapshot = snapshots ?? _mediaRepository.LoadForFiles(paths);
            var identitySnapshot = identities ?? _mediaRepository.FindMediaIds(paths);
            List<MediaRenameCandidate> rows = new(paths.Count);
            // Paths are de-duplicated without regard to case, while the list capacity uses the raw
            // count.
            foreach (string path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // A file missing on disk still gets a row, with its missing flag set instead of
                // being skipped.
                bool missing = !File.Exists(path);
                // Files with no known media id get an empty string, not null.
                string mediaId = identitySnapshot.GetValueOrDefault(path) ?? "";
                TmdbMediaMetadata? metadata = metadataSnapshot.GetValueOrDefault(path);
                MovieWorkData? movieWork = string.Equals(metadata?.MediaType, "movie", StringComparison.OrdinalIgnoreCase)
                    ? _mediaRepository.GetMovieWork(path)
                    : null;
                MovieVersionData? movieVersion = movieWork?.Versions
                    .FirstOrDefault(item => item.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
                MovieVersionData? movieCanonical = movieWork?.Canonical;
                // When a movie has a canonical version, every version is named from the canonical
                // file's metadata. That metadata comes from the snapshot or, if absent, from one
                // extra repository load.
                if (movieCanonical is not null)
                {
                    if (metadataSnapshot.TryGetValue(movieCanonical.Path, out TmdbMediaMetadata? movieCanonicalMetadata)
                        || _mediaRepository.LoadForFiles([movieCanonical.Path]).TryGetValue(movieCanonical.Path, out movieCanonicalMetadata))
                        metadata = movieCanonicalMetadata;
                }
                string stem = Path.GetFileNameWithoutExtension(path);
                // This matches tags such as "Show.S01E02-E03", which gives season 1, episode 2 and
                // end 3; the dash and the second E block are optional.
                Match tvMatch = Regex.Match(stem, @"(?i)S(?<season>\d{1,3})E(?<episode>\d{1,4})(?:-?E(?<end>\d{1,4}))?");
                var presentationEpisode = seriesPresentation?.GetValueOrDefault(path);
                // A file whose metadata says movie is never a series row; otherwise a presentation
                // entry, episode metadata or an SxxEyy tag makes it one.
                bool isSeries = !string.Equals(metadata?.MediaType, "movie", StringComparison.OrdinalIgnoreCase)
                    && (presentationEpisode is not null || string.Equals(metadata?.MediaType, "episode", StringComparison.OrdinalIgnoreCase) || tvMatch.Success);
                int? season = metadata?.SeasonNumber;
                int? episode = metadata?.EpisodeNumber;
                int? episodeEnd = null;
                if (tvMatch.Success)
                {
                    // The tag only fills numbers the metadata lacks; it never replaces a stored
                    // season or episode.
                    season ??= int.Parse(tvMatch.Groups["season"].Value);
                    episode ??= int.Parse(tvMatch.Groups["episode"].Value);
                    if (tvMatch.Groups["end"].Success) episodeEnd = int.Parse(tvMatch.Groups["end"].Value);
                }
                // Adapted numbering overrides everything else. A range end is kept only when the
                // adapted numbers equal the metadata numbers, since the end came from the old
                // numbering.
                if (isSeries && presentationEpisode is not null && presentationEpisode.Adapted)
                {
                    season = presentationEpisode.SeasonNumber;
                    episode = presentationEpisode.EpisodeNumber;
                    if (metadata?.SeasonNumber != season || metadata?.EpisodeNumber != episode)
                        episodeEnd = null;
                }
                else if (isSeries && LocalEpisodeStructure.TryNumbers(path, out int structuralSeason, out int structuralEpisode))
                {
                    // Without adapted numbering, the folder structure decides both numbers when
                    // LocalEpisodeStructure.TryNumbers finds them, taking precedence over metadata
                    // and tag.
                    season = structuralSeason;
                    episode = structuralEpisode;
                }
                else if (isSeries && LocalEpisodeStructure.TrySeason(path, out int structuralSeasonOnly))
                    season = structuralSeasonOnly;

                string movieTitle = metadata?.DisplayTitle?.Trim() ?? "";
                // For episodes, the show name is the part of the display title before the first "
                // — ", so "Show — Pilot" gives "Show".
                string showTitle = isSeries
                    ? movieTitle.Split(" — ", 2, StringSplitOptions.None)[0].Trim()
                    : "";
                string sceneTitle = isSeries ? showTitle : movieTitle;
                // Only movies fall back to a title cleaned from the file name; a series row with
                // no title keeps an empty one.
                if (string.IsNullOrWhiteSpace(sceneTitle) && !isSeries)
                    sceneTitle = CleanRenameSceneTitle(stem);
                // Without on-screen metadata, the title is resolved from stored metadata with -1
                // when no episode number exists. With it, the title comes from the displayed
                // metadata and the adapted or stored episode number.
                string episodeTitle = isSeries
                    ? (presentationEpisode?.PresentationMetadata is null
                        ? EpisodeTitleResolver.ResolveName(metadata ?? presentationEpisode?.Metadata, metadata?.EpisodeNumber ?? episode ?? -1)
                        : EpisodeTitleResolver.ResolveName(
                            presentationEpisode.DisplayMetadata,
                            presentationEpisode.Adapted ? presentationEpisode.EpisodeNumber : presentationEpisode.Metadata.EpisodeNumber ?? presentationEpisode.EpisodeNumber))
                      ?? ""
                    : "";
                string year = metadata?.ReleaseYear?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(year))
                {
                    // The year is a standalone 19xx or 20xx, so "Film.2010.1080p" gives "2010"
                    // while the digits in 1080p are ignored.
                    Match yearMatch = Regex.Match(stem, @"(?<!\d)(19\d{2}|20\d{2})(?!\d)");
                    if (yearMatch.Success) year = yearMatch.Value;
                }
                // An absolute number is read only from the start of the name, after one optional
                // bracket tag: "[Grp] 012 - Title" gives 12.
                Match absoluteMatch = Regex.Match(stem, @"^(?:\[[^]]+\]\s*)?(?<number>\d{1,4})(?:\D|$)");
                int? absoluteEpisode = absoluteMatch.Success && int.TryParse(absoluteMatch.Groups["number"].Value, out int absoluteValue) ? absoluteValue : null;
                // The root is the longest library folder that contains the path, so for folders
                // D:\Media and D:\Media\Anime a file under Anime gets D:\Media\Anime. Without any
                // match it falls back to the file's own directory.
                string root = libraryFolders
                    .Select(folder =>
                    {
                        try { return Path.GetFullPath(folder); }
                        catch (Exception exception) when (
                            exception is ArgumentException or IOException or NotSupportedException)
                        {
                            // Un dossier supprime ou illisible ne doit pas faire tomber la liste du Manager.
                            return null;
                        }
                    })
                    .Where(folder => folder is not null
                        && path.StartsWith(folder!.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(folder => folder!.Length)
                    .FirstOrDefault()
                    ?? Path.GetDirectoryName(path)
                    ?? "";
                string resolution = "";
                string language = "";
                if (movieVersion is not null)
                {
                    try
                    {
                        MovieVersionTechnicalData? technical = JsonSerializer.Deserialize<MovieVersionTechnicalData>(movieVersion.TechnicalJson);
                        // Height decides the label: 2160 or more gives 4K, 1080 or more gives
                        // 1080p, 720 or more gives 720p, and anything lower leaves it empty.
                        resolution = technical?.Height >= 2160 ? "4K"
                            : technical?.Height >= 1080 ? "1080p"
                            : technical?.Height >= 720 ? "720p"
                            : "";
                        language = technical?.AudioLanguages?.FirstOrDefault() ?? "";
                    }
                    catch (JsonException)
                    {
                    }
                }
                if (string.IsNullOrWhiteSpace(resolution))
                    resolution = Regex.Match(stem, @"(?i)\b(2160p|1080p|720p|4K)\b").Value;
                if (string.IsNullOrWhiteSpace(language))
                    language = Regex.Match(stem, @"(?i)\b(VFQ|VFF|VO|VOSTFR)\b").Value;
                string edition = movieVersion?.Edition ?? "";
                if (string.IsNullOrWhiteSpace(edition))
                {
                    Match editionMatch = Regex.Match(stem, @"(?i)\b(Final[ ._-]?Cut|Director'?s[ ._-]?Cut|Extended[ ._-]?(?:Edition|Cut)?|Theatrical[ ._-]?Cut)\b");
                    // Separators inside the matched edition become spaces, so "Directors.Cut"
                    // gives "Directors Cut".
                    if (editionMatch.Success) edition = Regex.Replace(editionMatch.Value, @"[._-]+", " ").Trim();
                }
                rows.Add(new MediaRenameCandidate(
                    path,
                    mediaId,
                    root,
                    isSeries ? "episode" : metadata?.MediaType ?? "movie",
                    sceneTitle,
                    metadata?.OriginalTitle?.Trim() ?? "",
                    year,
                    showTitle,
                    season,
                    episode,
                    episodeEnd,
                    absoluteEpisode,
                    episodeTitle,
                    resolution,
                    edition,
                    movieVersion?.Label ?? "",
                    language,
                    false,
                    false,
                    "",
                    missing));
            }
            // Each distinct parent folder adds one directory row, copied from the first file row
            // of that folder. The copy has the folder's path and name, and its episode fields are
            // cleared. Directory rows come after all file rows.
            rows.AddRange(rows
                .GroupBy(item => Path.GetDirectoryName(item.Path), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First() with
                {
                    Path = group.Key!,
                    Title = Path.GetFileName(group.Key)!,
                    MediaType = "directory",
                    IsDirectory = true,
                    MissingSource = !Directory.Exists(group.Key),
                    Episode = null,
                    EpisodeEnd = null,
                    EpisodeTitle = ""
                })
                .ToArray());
            return rows;
        }

        /// <summary>
        /// Bracket tags are dropped, dots and underscores become spaces, and the text is cut at the
        /// first year or release token. "[Grp] The.Movie.2010.1080p" gives "The Movie" once
        /// whitespace is collapsed and the ends are trimmed.
        /// </summary>
        private static string CleanRenameSceneTitle(string stem) => Regex.Replace(
            Regex.Split(
                Regex.Replace(
                    Regex.Replace(stem, @"\[[^]]+\]", " "),
                    @"[._]+",
                    " "),
                @"(?i)\b(?:19\d{2}|20\d{2}|2160p|1080p|720p|UHD|BluRay|WEB-DL|REMUX|HEVC|x264|x265)\b")[0],
            @"\s+",
            " ").Trim(' ', '-', '.');
    }
}
