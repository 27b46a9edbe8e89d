/*
 * Builds the right-hand list for the selected custom playlist: entries are kept if they pass the
 * user-state filter, then a status, media-kind, duplicate or series-status filter, then an
 * optional value filter, and are finally ordered by the chosen sort key. The sort criterion also
 * sets which metadata values the value filter offers, so UpdateCustomPlaylistFilterValueChoices
 * and GetCustomPlaylistMediaItemsForCurrentView both read _customPlaylistSortKey and share
 * _customPlaylistMediaFilterValue. A playlist entry may be a folder or a single media location;
 * folders are expanded into playback paths, and the first one stands in as the representative
 * path. Metadata is looked up through the library that owns each resolved path.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Win32;
using File = System.IO.File;
using MessageBox = System.Windows.MessageBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Application = System.Windows.Application;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using MenuItem = System.Windows.Controls.MenuItem;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Threading.Timer;
using CornerRadius = System.Windows.CornerRadius;
using Cursors = System.Windows.Input.Cursors;
using Orientation = System.Windows.Controls.Orientation;
using UserControl = System.Windows.Controls.UserControl;
using Size = System.Windows.Size;
using Visibility = System.Windows.Visibility;
using TextDataFormat = System.Windows.TextDataFormat;
using RadioButton = System.Windows.Controls.RadioButton;


namespace FusePlayer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Refills the filter-value combo box for the current sort criterion and keeps
        /// _customPlaylistMediaFilterValue consistent with what the box shows.
        /// </summary>
        private void UpdateCustomPlaylistFilterValueChoices()
        {
            // Returns early with the stored filter value left unchanged while the controls or the
            // selected playlist are not yet available.
            if (LibraryPlaylistFilterValueComboBox == null || LibraryPlaylistFilterValueControls == null || _selectedCustomPlaylist == null)
            {
                return;
            }

            string criterion = ResolveLibraryFilterKey(_customPlaylistSortKey, CustomPlaylistSortCriterionKeys);
            string[] choices = GetCustomPlaylistFilterValues(criterion);

            // The previous value is captured before any reassignment so the user's choice can be
            // restored in the new list.
            string? previous = _customPlaylistMediaFilterValue;

            // When no value exists for the criterion, the filter is cleared and the controls
            // hidden, so no stale value keeps filtering the list.
            if (choices.Length == 0)
            {
                _customPlaylistMediaFilterValue = null;
                LibraryPlaylistFilterValueComboBox.ItemsSource = choices;
                LibraryPlaylistFilterValueComboBox.SelectedIndex = -1;
                LibraryPlaylistFilterValueControls.Visibility = Visibility.Collapsed;
                return;
            }

            LibraryPlaylistFilterValueComboBox.ItemsSource = choices;

            // Restores the previous selection with a case-insensitive match. For example, a
            // previous value of "drame" matched against choices that contain "Drame" gives that
            // index, and the stored value then takes the casing from the list. If there is no
            // match, the index is -1 and the filter is cleared.
            int selectedIndex = previous == null
                ? -1
                : Array.FindIndex(choices, value => string.Equals(value, previous, StringComparison.CurrentCultureIgnoreCase));

            LibraryPlaylistFilterValueComboBox.SelectedIndex = selectedIndex;
            _customPlaylistMediaFilterValue = selectedIndex >= 0 ? choices[selectedIndex] : null;
            LibraryPlaylistFilterValueControls.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Collects the distinct, non-blank values of the criterion across all usable playlist
        /// entries, in display order.
        /// </summary>
        private string[] GetCustomPlaylistFilterValues(string criterion)
        {
            // "Aucun tri" and "Playlists" have no per-item values, so they yield an empty list,
            // which hides the value controls.
            if (_selectedCustomPlaylist == null || criterion is "Aucun tri" or "Playlists")
            {
                return Array.Empty<string>();
            }

            string[] choices = GetCustomPlaylistMediaItems(_selectedCustomPlaylist)
                .Where(item => IsUsablePlaylistLocation(item.Path))
                .SelectMany(item => GetCustomPlaylistItemCriterionValues(item.Path, criterion))
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToArray();

            // Years sort newest first, and any value that does not parse as an integer gets
            // int.MinValue so it goes last. For example, "2021", "inconnu" and "1999" become 2021,
            // 1999, "inconnu". Other criteria use natural text order.
            return string.Equals(criterion, "Année", StringComparison.OrdinalIgnoreCase)
                ? choices.OrderByDescending(value => int.TryParse(value, out int year) ? year : int.MinValue)
                    .ThenBy(value => value, NaturalTextComparer.Instance)
                    .ToArray()
                : choices.OrderBy(value => value, NaturalTextComparer.Instance).ToArray();
        }

        /// <summary>
        /// Lazily yields every metadata value of the criterion for one playlist entry. A folder
        /// contributes the values of each of its playback paths, so the same value can appear more
        /// than once; callers remove repeats or only test with Any.
        /// </summary>
        private IEnumerable<string> GetCustomPlaylistItemCriterionValues(string itemPath, string criterion)
        {
            // A path that is neither an existing folder nor a usable media location yields
            // nothing.
            IReadOnlyList<string> playbackPaths = Directory.Exists(itemPath)
                ? ResolveCustomPlaylistPlaybackPaths(itemPath)
                : IsUsableMediaLocation(itemPath)
                    ? new[] { itemPath }
                    : Array.Empty<string>();

            foreach (string path in playbackPaths)
            {
                // The owning library is looked up separately for each resolved path before its
                // card metadata is read.
                MediaLibraryData? library = FindOwningMediaLibrary(path, null);
                TmdbMediaMetadata? metadata = GetLibraryCardMetadata(path, library);
                foreach (string value in GetLibraryMetadataValues(path, criterion, metadata))
                {
                    yield return value;
                }
            }
        }

        /// <summary>
        /// Retourne les entrées de la playlist locale Quabenor affichées dans la colonne de droite,
        /// en respectant le filtre actuel de titres visibles, regardés, non regardés ou masqués.
        /// </summary>
        private List<FusePlayer.Models.CustomPlaylistMediaData> GetCustomPlaylistMediaItemsForCurrentView()
        {
            // With no playlist selected, the view is empty.
            if (_selectedCustomPlaylist == null)
            {
                return new List<FusePlayer.Models.CustomPlaylistMediaData>();
            }

            string filterKey = ResolveLibraryFilterKey(_customPlaylistMediaStatusKey, GetAvailableCustomPlaylistFilterKeys());

            // User-state filtering happens first, and the later filters only see what survives it.
            List<FusePlayer.Models.CustomPlaylistMediaData> items = GetCustomPlaylistMediaItems(_selectedCustomPlaylist)
                .Where(item => IsUsablePlaylistLocation(item.Path))
                .Where(item => MatchesDisplayUserState(GetCustomPlaylistUserState(item.Path), filterKey))
                .ToList();

            string sortKey = ResolveLibraryFilterKey(_customPlaylistSortKey, CustomPlaylistSortCriterionKeys);
            // Duplicates are computed only when that filter is active, and only over the items
            // already narrowed by user state, so a duplicate hidden by that step does not flag its
            // twin.
            HashSet<string>? duplicateItems = filterKey == "Doublons" ? GetCustomPlaylistDuplicateItemPaths(items) : null;
            items = items.Where(item => MatchesCustomPlaylistMediaFilter(item, filterKey, duplicateItems)).ToList();

            // The value filter checks the item's values for the current sort criterion and keeps
            // the item if any of them matches, ignoring case.
            if (!string.IsNullOrWhiteSpace(_customPlaylistMediaFilterValue))
            {
                items = items
                    .Where(item => GetCustomPlaylistItemCriterionValues(item.Path, sortKey)
                        .Any(value => string.Equals(value, _customPlaylistMediaFilterValue, StringComparison.CurrentCultureIgnoreCase)))
                    .ToList();
            }

            // The added-date map is built once per call, and only for the date sort. The
            // null-forgiving uses below rely on that same sortKey check.
            Dictionary<string, long>? addedTicksByPath = sortKey == "Date d’ajout"
                ? GetCustomPlaylistAddedTicksByPath()
                : null;

            // Every branch breaks ties by title and then by path, both ascending even in
            // descending mode, so the order stays stable between refreshes. With "Aucun tri",
            // items are ordered by title.
            IEnumerable<FusePlayer.Models.CustomPlaylistMediaData> orderedItems = sortKey switch
            {
                "Date d’ajout" when _customPlaylistSortDescending => items
                    .OrderByDescending(item => GetCustomPlaylistAddedSortTicks(item.Path, newestFirst: true, addedTicksByPath!))
                    .ThenBy(item => GetCustomPlaylistMediaTitle(item.Path), NaturalTextComparer.Instance)
                    .ThenBy(item => item.Path, NaturalPathComparer.Instance),
                "Date d’ajout" => items
                    .OrderBy(item => GetCustomPlaylistAddedSortTicks(item.Path, newestFirst: false, addedTicksByPath!))
                    .ThenBy(item => GetCustomPlaylistMediaTitle(item.Path), NaturalTextComparer.Instance)
                    .ThenBy(item => item.Path, NaturalPathComparer.Instance),
                "Note TMDB" or "Durée" => OrderCustomPlaylistItemsByNumericCriterion(items, sortKey, _customPlaylistSortDescending),
                _ when _customPlaylistSortDescending => items
                    .OrderByDescending(item => sortKey == "Aucun tri" ? GetCustomPlaylistMediaTitle(item.Path) : GetCustomPlaylistSortValue(item.Path, sortKey), NaturalTextComparer.Instance)
                    .ThenBy(item => item.Path, NaturalPathComparer.Instance),
                _ => items
                    .OrderBy(item => sortKey == "Aucun tri" ? GetCustomPlaylistMediaTitle(item.Path) : GetCustomPlaylistSortValue(item.Path, sortKey), NaturalTextComparer.Instance)
                    .ThenBy(item => item.Path, NaturalPathComparer.Instance)
            };

            return orderedItems.ToList();
        }

        /// <summary>
        /// Ranks items that have a numeric value in the requested direction, then appends those
        /// without a value in title order, whatever the direction. For example, ratings 7.5, none
        /// and 8.1 in descending order give 8.1, 7.5, then the unrated item.
        /// </summary>
        private IEnumerable<FusePlayer.Models.CustomPlaylistMediaData> OrderCustomPlaylistItemsByNumericCriterion(
            IEnumerable<FusePlayer.Models.CustomPlaylistMediaData> items,
            string criterion,
            bool descending)
        {
            (FusePlayer.Models.CustomPlaylistMediaData Item, double? Value)[] scored = items
                .Select(item => (Item: item, Value: GetCustomPlaylistNumericSortValue(item.Path, criterion)))
                .ToArray();

            IEnumerable<(FusePlayer.Models.CustomPlaylistMediaData Item, double? Value)> available = scored
                .Where(entry => entry.Value.HasValue);

            // Both the rated and unrated groups are tie-broken by title and then by path.
            var rankedAvailable = (descending
                    ? available.OrderByDescending(entry => entry.Value)
                    : available.OrderBy(entry => entry.Value))
                .ThenBy(entry => GetCustomPlaylistMediaTitle(entry.Item.Path), NaturalTextComparer.Instance)
                .ThenBy(entry => entry.Item.Path, NaturalPathComparer.Instance);

            return rankedAvailable
                .Concat(scored.Where(entry => !entry.Value.HasValue)
                    .OrderBy(entry => GetCustomPlaylistMediaTitle(entry.Item.Path), NaturalTextComparer.Instance)
                    .ThenBy(entry => entry.Item.Path, NaturalPathComparer.Instance))
                .Select(entry => entry.Item);
        }

        /// <summary>
        /// Reads the numeric value from the representative path only. An entry with no
        /// representative gets null and lands in the unrated tail.
        /// </summary>
        private double? GetCustomPlaylistNumericSortValue(string itemPath, string criterion)
        {
            string? representative = GetCustomPlaylistRepresentativePath(itemPath);
            if (representative == null)
            {
                return null;
            }

            MediaLibraryData? library = FindOwningMediaLibrary(representative, null);
            return GetLibraryNumericSortValue(representative, criterion, library);
        }

        /// <summary>
        /// Applies the status, kind, duplicate or series-status filter to one entry. Keys this
        /// method does not recognise let every item through.
        /// </summary>
        private bool MatchesCustomPlaylistMediaFilter(
            FusePlayer.Models.CustomPlaylistMediaData item,
            string filterKey,
            IReadOnlySet<string>? duplicateItems)
        {
            // These keys pass every item at this stage.
            if (filterKey is "Tous" or "À regarder" or "Masqués")
            {
                return true;
            }

            // Media-type keys are compared ordinally with the entry's kind, so the key must match
            // that kind string exactly.
            if (CustomPlaylistMediaTypeFilterKeys.Contains(filterKey, StringComparer.Ordinal))
            {
                return string.Equals(GetCustomPlaylistMediaKind(item.Path), filterKey, StringComparison.Ordinal);
            }

            if (filterKey == "Doublons")
            {
                // The item passes only if its own playlist path was flagged. A null set, used when
                // the filter is not "Doublons", never matches.
                return duplicateItems?.Contains(item.Path) == true;
            }

            // An entry with no representative path is dropped by every remaining filter.
            string? representative = GetCustomPlaylistRepresentativePath(item.Path);
            if (representative == null)
            {
                return false;
            }

            MediaLibraryData? library = FindOwningMediaLibrary(representative, null);
            string[] affectedPaths = GetCustomPlaylistFilterTargetPaths(item.Path, representative, library);
            // Falls back to the representative so the checks below always have at least one path.
            if (affectedPaths.Length == 0)
            {
                affectedPaths = new[] { representative };
            }

            // "Non vus" and "En cours" need any one path to match, while "Vus" needs all of them.
            // "Sans correspondance" holds when every path has no metadata or a TMDB id that is not
            // positive. The series-status keys need at least one path whose metadata is a series
            // with that status.
            return filterKey switch
            {
                "Non vus" => affectedPaths.Any(IsLibraryMediaToWatch),
                "En cours" => affectedPaths.Any(IsLibraryMediaInProgress),
                "Vus" => affectedPaths.All(IsLibraryMediaWatched),
                "Sans correspondance" => affectedPaths.All(path =>
                {
                    int? tmdbId = GetLibraryCardMetadata(path, library)?.TmdbId;
                    return tmdbId is not > 0;
                }),
                "Statut : En cours" or "Statut : Terminée" or "Statut : Annulée" => affectedPaths
                    .Select(path => GetLibraryCardMetadata(path, library))
                    .Where(metadata => metadata != null)
                    .Any(metadata => IsSeriesMedia(metadata!, library) && MatchesLibrarySeriesStatus(metadata!.SeriesStatus, filterKey)),
                _ => true
            };
        }

        /// <summary>
        /// Picks the paths whose state decides a filter. For a series, these are the watched
        /// targets resolved from the representative. For a folder, they are its playback paths.
        /// Otherwise the representative alone is used.
        /// </summary>
        private string[] GetCustomPlaylistFilterTargetPaths(string itemPath, string representative, MediaLibraryData? library)
        {
            if (string.Equals(GetCustomPlaylistMediaKind(itemPath), "Séries", StringComparison.Ordinal))
            {
                return ResolveLibraryWatchedTargetPaths(representative, library).ToArray();
            }

            return Directory.Exists(itemPath)
                ? ResolveCustomPlaylistPlaybackPaths(itemPath).ToArray()
                : new[] { representative };
        }

        /// <summary>
        /// Flags playlist entries whose media shares a duplicate key with a different media file.
        /// Paths without metadata or without a positive TMDB id are skipped.
        /// </summary>
        private HashSet<string> GetCustomPlaylistDuplicateItemPaths(IReadOnlyCollection<FusePlayer.Models.CustomPlaylistMediaData> items)
        {
            var entries = new List<(string ItemPath, string MediaPath, string Key)>();
            foreach (FusePlayer.Models.CustomPlaylistMediaData item in items)
            {
                foreach (string mediaPath in ResolveCustomPlaylistPlaybackPaths(item.Path))
                {
                    MediaLibraryData? library = FindOwningMediaLibrary(mediaPath, null);
                    TmdbMediaMetadata? metadata = GetLibraryCardMetadata(mediaPath, library);
                    if (metadata == null || metadata.TmdbId <= 0)
                    {
                        continue;
                    }

                    entries.Add((item.Path, mediaPath, GetLibraryDuplicateKey(mediaPath, metadata, library)));
                }
            }

            // A group counts as duplicated only if it holds at least two distinct media paths,
            // ignoring case. The same file added twice is therefore not flagged, while two
            // different files with one key flag every entry that contains either of them.
            return entries.GroupBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Select(entry => entry.MediaPath).Distinct(StringComparer.OrdinalIgnoreCase).Skip(1).Any())
                .SelectMany(group => group.Select(entry => entry.ItemPath))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the path itself for an existing file, the first playback path for a folder (or
        /// null if it has none), and otherwise the path only if it is still a usable media
        /// location.
        /// </summary>
        private string? GetCustomPlaylistRepresentativePath(string path)
        {
            if (File.Exists(path))
            {
                return path;
            }

            if (Directory.Exists(path))
            {
                return ResolveCustomPlaylistPlaybackPaths(path).FirstOrDefault();
            }

            return IsUsableMediaLocation(path) ? path : null;
        }

        /// <summary>
        /// Uses the smallest value in natural order as the sort key. An entry with no value gets an
        /// empty string, which sorts first in ascending order.
        /// </summary>
        private string GetCustomPlaylistSortValue(string path, string criterion)
        {
            return GetCustomPlaylistItemCriterionValues(path, criterion)
                .OrderBy(value => value, NaturalTextComparer.Instance)
                .FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Builds a case-insensitive map from media path to added-time ticks by merging each
        /// library's cached baseline with its RecentlyAdded list.
        /// </summary>
        private Dictionary<string, long> GetCustomPlaylistAddedTicksByPath()
        {
            var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

            foreach (MediaLibraryData library in _mediaLibraries)
            {
                // Baseline entries with positive ticks overwrite any earlier value for the same
                // path, including one from a previous library.
                if (_libraryRecentBaselineCache.TryGetValue(library, out LibraryRecentBaselineEntry[]? baseline))
                {
                    foreach (LibraryRecentBaselineEntry entry in baseline)
                    {
                        if (entry.AddedUtcTicks > 0)
                        {
                            result[entry.FilePath] = entry.AddedUtcTicks;
                        }
                    }
                }

                // RecentlyAdded entries only replace a stored value when they are newer. Blank
                // paths and unset dates are skipped, and times are converted to UTC so they
                // compare against the baseline ticks.
                foreach (LibraryRecentMediaData item in library.RecentlyAdded ?? new List<LibraryRecentMediaData>())
                {
                    if (string.IsNullOrWhiteSpace(item.Path) || item.AddedUtc <= DateTime.MinValue)
                    {
                        continue;
                    }

                    long ticks = item.AddedUtc.ToUniversalTime().Ticks;
                    if (!result.TryGetValue(item.Path, out long existing) || ticks > existing)
                    {
                        result[item.Path] = ticks;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the added-time sort key for an entry. It is 0 when no owning library, candidate
        /// path or recorded time is found.
        /// </summary>
        private long GetCustomPlaylistAddedSortTicks(
            string path,
            bool newestFirst,
            IReadOnlyDictionary<string, long> addedTicksByPath)
        {
            string? representative = GetCustomPlaylistRepresentativePath(path);
            // The library is looked up from the entry path first and then from its representative,
            // so a folder outside any library can still resolve through one of its files.
            MediaLibraryData? library = FindOwningMediaLibrary(path, null) ?? (representative == null ? null : FindOwningMediaLibrary(representative, null));
            if (library == null)
            {
                return 0;
            }

            IEnumerable<string> candidatePaths;
            if (Directory.Exists(path))
            {
                // For a folder, the candidates are the library's known card paths inside it, which
                // falls back to the folder's playback paths when there are none.
                GetLibraryCardSnapshot(library, out string[] libraryPaths, out _);
                candidatePaths = libraryPaths.Where(candidate => IsPathInsideFolder(candidate, path)).ToArray();
                if (!candidatePaths.Any())
                {
                    candidatePaths = ResolveCustomPlaylistPlaybackPaths(path);
                }
            }
            else if (representative != null)
            {
                candidatePaths = new[] { representative };
            }
            else
            {
                return 0;
            }

            string[] paths = candidatePaths.ToArray();
            if (paths.Length == 0)
            {
                return 0;
            }

            // Paths missing from the map count as 0. For example, a folder whose files have ticks
            // 100, 300 and one unknown file gives 300 when newest first, but 0 otherwise, so that
            // folder sorts to the top in ascending order.
            IEnumerable<long> ticks = paths.Select(mediaPath =>
                addedTicksByPath.TryGetValue(mediaPath, out long value) ? value : 0);
            return newestFirst ? ticks.Max() : ticks.Min();
        }
    }
}
