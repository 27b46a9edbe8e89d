/*
 * Builds the library home page's recently-added rows, fingerprints home entries so a redraw can
 * tell when a card changed, opens a home card into the library detail view, and handles the global
 * search inputs and the data they search. BuildHomeRecentEntries matches each library's
 * RecentlyAdded list against scanned entries and keeps one card per SourcePath.
 * UpdateLibraryHomeProgressFingerprints fills _libraryHomeProgressFingerprintsByGroup, which
 * GetLibraryHomeEntryFingerprint later reads, so progress is only reflected in an entry
 * fingerprint after that update has run. For search, text and filter changes schedule a
 * presentation, CaptureGlobalSearchSources snapshots files and metadata per searchable library,
 * and HydrateGlobalSearchActorSources fills in missing cast lists from the repository.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Media;
using FusePlayer.Models;
using FusePlayer.Services;
using Color = System.Windows.Media.Color;

namespace FusePlayer
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns up to 200 cards per library, newest first, built only from RecentlyAdded records
        /// whose path also appears in the scanned entries.
        /// </summary>
        private Dictionary<MediaLibraryData, IReadOnlyList<LibraryHomeMediaEntry>> BuildHomeRecentEntries(
            IEnumerable<(MediaLibraryData Library, string Path, TmdbMediaMetadata Metadata, DateTime AddedUtc, string SourcePath, bool HasSeasonHint)> allEntries)
        {
            // Indexes entries by library, then by path case-insensitively; ToDictionary throws if
            // one library holds two paths that differ only in case.
            Dictionary<MediaLibraryData, Dictionary<string, (MediaLibraryData Library, string Path, TmdbMediaMetadata Metadata, DateTime AddedUtc, string SourcePath, bool HasSeasonHint)>> entriesByLibraryAndPath =
                allEntries
                    .GroupBy(entry => entry.Library)
                    .ToDictionary(
                        group => group.Key,
                        group => group.ToDictionary(entry => entry.Path, entry => entry, StringComparer.OrdinalIgnoreCase));
            Dictionary<MediaLibraryData, IReadOnlyList<LibraryHomeMediaEntry>> result = new Dictionary<MediaLibraryData, IReadOnlyList<LibraryHomeMediaEntry>>();
            // Libraries come only from allEntries, so a library with no scanned entries gets no
            // key in the result.
            foreach (MediaLibraryData library in allEntries.Select(entry => entry.Library).Distinct())
            {
                Dictionary<string, LibraryHomeMediaEntry> entriesByHomeGroup = new Dictionary<string, LibraryHomeMediaEntry>(StringComparer.OrdinalIgnoreCase);
                // A null RecentlyAdded list is treated as empty, which gives that library an empty
                // card array.
                foreach (LibraryRecentMediaData indexed in library.RecentlyAdded ?? new List<LibraryRecentMediaData>())
                {
                    if (indexed == null || string.IsNullOrWhiteSpace(indexed.Path))
                    {
                        continue;
                    }
                    // Records for files that were not scanned are skipped, as are records in a
                    // library with no scanned entries; the path lookup ignores case.
                    if (!entriesByLibraryAndPath.TryGetValue(library, out Dictionary<string, (MediaLibraryData Library, string Path, TmdbMediaMetadata Metadata, DateTime AddedUtc, string SourcePath, bool HasSeasonHint)>? entriesByPath) ||
                        !entriesByPath.TryGetValue(indexed.Path, out (MediaLibraryData Library, string Path, TmdbMediaMetadata Metadata, DateTime AddedUtc, string SourcePath, bool HasSeasonHint) source))
                    {
                        continue;
                    }
                    (string CardPath, TmdbMediaMetadata? CardMetadata) cardSource = source.HasSeasonHint
                        ? ResolveHomeSeriesCardSource(entriesByPath.Values.Where(candidate => string.Equals(candidate.SourcePath, source.SourcePath, StringComparison.OrdinalIgnoreCase)).Select(candidate => (candidate.Path, candidate.Metadata)))
                        : ResolveHomeMovieCardSource(entriesByPath.Values.Where(candidate => string.Equals(candidate.SourcePath, source.SourcePath, StringComparison.OrdinalIgnoreCase)).Select(candidate => (candidate.Path, candidate.Metadata)));
                    // The card's path and metadata come from the resolved card source, but its
                    // time comes from the indexed record; the indexed path is passed through only
                    // for season-hinted entries.
                    LibraryHomeMediaEntry entry = new LibraryHomeMediaEntry(
                        library,
                        cardSource.CardPath,
                        cardSource.CardMetadata,
                        indexed.AddedUtc,
                        source.HasSeasonHint ? source.Path : null);
                    // Keeps one card per SourcePath, replacing it only with a strictly newer one.
                    // For example, episodes of one folder added at 10:00 and 12:00 give a single
                    // card dated 12:00, and on a tie the first one seen stays.
                    if (!entriesByHomeGroup.TryGetValue(source.SourcePath, out LibraryHomeMediaEntry? existing) || entry.ActivityUtc > existing.ActivityUtc)
                    {
                        entriesByHomeGroup[source.SourcePath] = entry;
                    }
                }
                // Ties on activity time are broken by natural title order, so "Part 2" sorts
                // before "Part 10".
                result[library] = entriesByHomeGroup.Values
                    .OrderByDescending(entry => entry.ActivityUtc)
                    .ThenBy(entry => GetHomeMediaTitle(entry.Library, entry.Path, entry.Metadata), NaturalTextComparer.Instance)
                    .Take(200)
                    .ToArray();
            }

            return result;
        }

        /// <summary>
        /// Counts as started only when a progress record exists and its position passes
        /// HasReachedStartedThreshold.
        /// </summary>
        private bool GetProgressStarted(string path)
        {
            (bool HasProgress, bool IsWatched, double Progress, long PositionMs, long DurationMs) progressState = GetLibraryMediaProgressState(path);
            // The playback position is what gets tested against the started threshold.
            return progressState.HasProgress && HasReachedStartedThreshold(progressState.PositionMs, progressState.DurationMs);
        }

        private bool GetProgressWatched(string path)
        {
            return IsLibraryMediaWatched(path);
        }

        /// <summary>
        /// Stores one hashed progress fingerprint per library and SourcePath, so a change to any
        /// file's progress in that group changes the group's fingerprint.
        /// </summary>
        private void UpdateLibraryHomeProgressFingerprints(
            IEnumerable<(MediaLibraryData Library, string Path, TmdbMediaMetadata Metadata, DateTime AddedUtc, string SourcePath, bool HasSeasonHint)> entries,
            bool replaceAll = true)
        {
            // With replaceAll false, groups not present in entries keep their earlier fingerprints
            // and only the given groups are overwritten.
            if (replaceAll)
            {
                _libraryHomeProgressFingerprintsByGroup.Clear();
            }

            foreach (IGrouping<(MediaLibraryData Library, string SourcePath), (MediaLibraryData Library, string Path, TmdbMediaMetadata Metadata, DateTime AddedUtc, string SourcePath, bool HasSeasonHint)> group in entries.GroupBy(entry => (entry.Library, entry.SourcePath)))
            {
                StringBuilder progress = new StringBuilder();
                // Paths are sorted so the fingerprint does not depend on the order of the input
                // entries.
                foreach ((MediaLibraryData Library, string Path, TmdbMediaMetadata Metadata, DateTime AddedUtc, string SourcePath, bool HasSeasonHint) input in group.OrderBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase))
                {
                    progress.Append(input.Path);
                    // A file with no progress record contributes only its path and its watched
                    // flag.
                    if (_libraryMediaProgress.TryGetValue(input.Path, out MediaWatchProgressData? item))
                    {
                        progress.Append('|').Append(item.PositionMilliseconds)
                            .Append('|').Append(item.DurationMilliseconds)
                            .Append('|').Append(item.IsWatched)
                            .Append('|').Append(item.UpdatedUtc.ToUniversalTime().Ticks);
                    }

                    // Membership in the watched set is recorded separately from the progress
                    // record's IsWatched, so a change to either one changes the fingerprint.
                    progress.Append('|').Append(_libraryWatchedMedia.Contains(input.Path));
                    progress.Append('\n');
                }

                // The key has the form "libraryKey|SourcePath", and GetLibraryHomeEntryFingerprint
                // must build the same string for the lookup to hit.
                string groupKey = $"{GetLibraryHomeKey(group.Key.Library)}|{group.Key.SourcePath}";
                _libraryHomeProgressFingerprintsByGroup[groupKey] =
                    ComputeLibraryHomeFingerprint(progress.ToString());
            }
        }

        /// <summary>
        /// Creates an empty section, a vertical panel holding a heading and a horizontal scroller,
        /// and returns the heading and inner panel so callers can set the title and add cards.
        /// </summary>
        private LibraryHomeRenderedSection CreateLibraryHomeSection()
        {
            StackPanel panel = new StackPanel
            {
                Margin = new System.Windows.Thickness(0, 0, 0, 24)
            };
            // The heading text is left empty here and is filled in by whoever uses the returned
            // section.
            System.Windows.Controls.TextBlock heading = new System.Windows.Controls.TextBlock
            {
                Foreground = ThemeService.Brush("IconAccentBrush"),
                FontSize = 15,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Margin = new System.Windows.Thickness(0, 0, 0, 10)
            };
            panel.Children.Add(heading);

            StackPanel innerPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
            };
            ScrollViewer scrollViewer = new ScrollViewer
            {
                Content = innerPanel,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                PanningMode = System.Windows.Controls.PanningMode.HorizontalOnly,
                Background = System.Windows.Media.Brushes.Transparent
            };
            // The large scrollbar style is applied only when the resource is found, as an implicit
            // ScrollBar style scoped to this scroller.
            if (TryFindResource("QuabenorLargeHorizontalScrollBar") is System.Windows.Style largeHorizontalScrollbarStyle)
            {
                scrollViewer.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] = largeHorizontalScrollbarStyle;
            }
            panel.Children.Add(scrollViewer);
            return new LibraryHomeRenderedSection(panel, heading, innerPanel, scrollViewer);
        }

        /// <summary>
        /// Keys a section by its title plus the distinct library keys of its entries, sorted, so
        /// card order does not matter. For example, title "Recent" with library keys B, A, b gives
        /// "Recent|A|B", because the case-insensitive Distinct keeps the first "B".
        /// </summary>
        private static string GetLibraryHomeSectionKey(
            string title,
            IReadOnlyList<LibraryHomeMediaEntry> entries)
        {
            return title + "|" + string.Join(
                '|',
                entries.Select(entry => GetLibraryHomeKey(entry.Library))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(key => key, StringComparer.OrdinalIgnoreCase));
        }

        private static string GetLibraryHomeEntryKey(LibraryHomeMediaEntry entry)
        {
            return GetLibraryHomeKey(entry.Library) + "|" + entry.Path;
        }

        /// <summary>
        /// Concatenates every value shown on the card, together with the metadata snapshot, the
        /// group's progress fingerprint and the poster file stamp, then hashes the result.
        /// </summary>
        private string GetLibraryHomeEntryFingerprint(LibraryHomeMediaEntry entry)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(entry.ActivityUtc.ToUniversalTime().Ticks)
                .Append('|').Append(entry.SourcePath)
                .Append('|').Append(entry.SelectionKind)
                .Append('|').Append(entry.SeriesTmdbId)
                .Append('|').Append(entry.SeasonNumber)
                .Append('|').Append(GetHomeMediaTitle(entry.Library, entry.Path, entry.Metadata))
                .Append('|');

            if (entry.Metadata != null)
            {
                // Only the snapshot produced by CreateLibraryHomeMetadataSnapshot is serialized,
                // so metadata fields left out of it do not affect the fingerprint.
                builder.Append(JsonSerializer.Serialize(CreateLibraryHomeMetadataSnapshot(entry.Metadata)));
            }

            // The progress lookup uses GetHomeMediaGroupKey; progress contributes only when that
            // key equals a SourcePath stored by UpdateLibraryHomeProgressFingerprints.
            string homeGroupKey = GetHomeMediaGroupKey(entry.Library, entry.Path, entry.Metadata);
            string groupKey = GetLibraryHomeKey(entry.Library) + "|" + homeGroupKey;
            if (_libraryHomeProgressFingerprintsByGroup.TryGetValue(groupKey, out string? progressFingerprint))
            {
                builder.Append('|').Append(progressFingerprint);
            }

            // The poster's length and last-write time are included so that replacing the poster
            // file on disk changes the fingerprint even when the path stays the same.
            if (!string.IsNullOrWhiteSpace(entry.Metadata?.PosterLocalPath))
            {
                SetLibraryHomeFileStamp(entry.Metadata.PosterLocalPath, out long length, out long lastWriteTicks);
                builder.Append('|').Append(length).Append('|').Append(lastWriteTicks);
            }

            return ComputeLibraryHomeFingerprint(builder.ToString());
        }

        /// <summary>
        /// Reuses the library poster item builder, placing the card in the home sections scroller
        /// at index 0 with the given column count and size.
        /// </summary>
        private Button CreateLibraryHomeMediaCard(
            LibraryHomeMediaEntry entry,
            int cardColumns,
            (double Width, double Height) dimensions)
        {
            return CreateLibraryPosterMediaItem(
                entry.Path,
                entry.Metadata,
                false,
                entry,
                null,
                null,
                this.LibraryHomeSectionsScrollViewer,
                0,
                cardColumns,
                dimensions);
        }

        /// <summary>
        /// Switches the library view to the entry's library and opens its detail page, redirecting
        /// series entries to the series card's chosen file.
        /// </summary>
        private async System.Threading.Tasks.Task OpenLibraryHomeMediaAsync(LibraryHomeMediaEntry entry)
        {
            // Nothing happens if the window is closing or the file no longer exists on disk.
            if (_isClosing || !File.Exists(entry.Path))
            {
                return;
            }

            // The current navigation state is pushed before anything changes, so going back
            // returns to the view that was showing.
            PushCurrentLibraryNavigationState();
            // The outgoing library's rendered state is captured unless a batch render is still
            // running.
            if (_selectedMediaLibrary != null && !_libraryItemBatchRenderInProgress)
            {
                CaptureLibraryRenderedSnapshot(_selectedMediaLibrary);
            }
            _selectedMediaLibrary = entry.Library;
            UpdateLibraryNavigationActiveItem();
            _libraryRenderGeneration++;

            // A stored snapshot is restored when one is available; otherwise the library's files
            // are loaded, which awaits.
            if (!TryRestoreLibraryRenderedSnapshot(entry.Library))
            {
                await LoadSelectedLibraryFilesAsync(entry.Library, false);
            }
            // Rechecked after the await because, in the meantime, the window may be closing, the
            // home view may be hidden, or another library may be selected.
            if (_isClosing || !_isLibraryHomeVisible || !ReferenceEquals(_selectedMediaLibrary, entry.Library))
            {
                return;
            }

            // Freshly loaded metadata is preferred, with the entry's own metadata as a fallback.
            _libraryMetadataByFile.TryGetValue(entry.Path, out TmdbMediaMetadata? metadata);
            metadata ??= entry.Metadata;
            string openPath = entry.Path;
            // For series, every loaded file that shares the entry's series display group key is
            // collected; an empty key matches nothing, which leaves openPath as the entry's path.
            if (IsSeriesLibrary(entry.Library.Type) || IsSeriesMedia(metadata, entry.Library))
            {
                string? groupKey = GetLibrarySeriesDisplayGroupKey(entry.Path, metadata, true, entry.Library);
                (string Path, TmdbMediaMetadata? Metadata)[] allEntries = _libraryAllFiles
                    .Where(candidate =>
                    {
                        _libraryMetadataByFile.TryGetValue(candidate, out TmdbMediaMetadata? candidateMetadata);
                        return !string.IsNullOrWhiteSpace(groupKey)
                            && string.Equals(GetLibrarySeriesDisplayGroupKey(candidate, candidateMetadata, true, entry.Library), groupKey, StringComparison.OrdinalIgnoreCase);
                    })
                    .Select(candidate => (Path: candidate, Metadata: _libraryMetadataByFile.TryGetValue(candidate, out TmdbMediaMetadata? candidateMetadata) ? candidateMetadata : null))
                    .ToArray();
                if (allEntries.Length > 0)
                {
                    (string selectedPath, TmdbMediaMetadata? selectedMetadata) = ResolveLibrarySeriesCardSource(allEntries);
                    openPath = selectedPath;
                    metadata = selectedMetadata;
                }
            }

            ShowLibraryMediaDetails(openPath, metadata);
            // Season cards also open the episode page, but only with a positive series id and a
            // season number of zero or more, so season 0 is accepted.
            if (entry.SelectionKind == LibrarySelectionKind.Season
                && entry.SeriesTmdbId > 0
                && entry.SeasonNumber.HasValue
                && entry.SeasonNumber.Value >= 0)
            {
                OpenLibrarySeriesEpisodesPage(entry.SeriesTmdbId, entry.SeasonNumber.Value);
            }
        }

        private void LibrarySearchTextBox_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (LibrarySearchTextBox == null)
            {
                return;
            }

            try
            {
                // Clearing the box, or entering only whitespace, closes the results instead of
                // searching.
                if (string.IsNullOrWhiteSpace(LibrarySearchTextBox.Text))
                {
                    CloseGlobalSearchResults();
                    return;
                }

                ScheduleGlobalSearchPresentation(true);
            }
            catch (InvalidOperationException)
            {
                CloseGlobalSearchResults();
            }
            catch (ArgumentException)
            {
                CloseGlobalSearchResults();
            }
        }

        private void GlobalSearchFilterComboBox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Selection changes that add no item, such as clearing the selection, leave the filter
            // unchanged.
            if (e.AddedItems.Count == 0)
            {
                return;
            }

            // The filter key comes from the selected item's string Tag; a missing or blank tag
            // falls back to GlobalSearchFilterAll.
            string? selectedKey = (e.AddedItems[0] as System.Windows.Controls.ComboBoxItem)?.Tag as string;
            _globalSearchFilterKey = string.IsNullOrWhiteSpace(selectedKey)
                ? GlobalSearchFilterAll
                : selectedKey;

            if (LibrarySearchTextBox != null)
            {
                ScheduleGlobalSearchPresentation(true);
            }
        }

        /// <summary>
        /// Only the visibility values "no-home-search" and "none" exclude a library, compared
        /// case-insensitively; any other value, null included, keeps it searchable.
        /// </summary>
        private static bool IsLibraryIncludedInGlobalSearch(MediaLibraryData library)
        {
            return !string.Equals(library.Visibility, "no-home-search", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(library.Visibility, "none", StringComparison.OrdinalIgnoreCase);
        }

        private int IncludedGlobalSearchLibraryCount()
        {
            return _mediaLibraries.Count(IsLibraryIncludedInGlobalSearch);
        }

        /// <summary>
        /// Captures copies of each searchable library's file list and metadata, so the search works
        /// on a fixed snapshot.
        /// </summary>
        private IReadOnlyList<GlobalSearchSource> CaptureGlobalSearchSources()
        {
            List<GlobalSearchSource> sources = new List<GlobalSearchSource>();
            // The library list is iterated over a copy, so changes to _mediaLibraries during the
            // loop do not affect it.
            foreach (MediaLibraryData library in _mediaLibraries.ToArray())
            {
                if (!IsLibraryIncludedInGlobalSearch(library))
                {
                    continue;
                }

                string[] files;
                IReadOnlyDictionary<string, TmdbMediaMetadata> metadata;
                // Sources are tried in order: the preload snapshot, then the selected library's
                // loaded files with a copy of their metadata, then the cached file list with empty
                // metadata; a library with none of these is left out of the search.
                if (_libraryPreloadSnapshots.TryGetValue(library, out LibraryPreloadSnapshot? snapshot))
                {
                    files = snapshot.Files.ToArray();
                    metadata = snapshot.Metadata;
                }
                else if (ReferenceEquals(_selectedMediaLibrary, library) && _libraryAllFiles.Length > 0)
                {
                    files = _libraryAllFiles.ToArray();
                    metadata = new Dictionary<string, TmdbMediaMetadata>(
                        _libraryMetadataByFile,
                        StringComparer.OrdinalIgnoreCase);
                }
                else if (_libraryFileCache.TryGetValue(library, out string[]? cachedFiles))
                {
                    files = cachedFiles.ToArray();
                    metadata = new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
                }
                else
                {
                    continue;
                }

                sources.Add(new GlobalSearchSource(library, files, metadata));
            }

            return sources;
        }

        /// <summary>
        /// Returns new sources in which every file whose metadata lacks a non-empty cast list is
        /// looked up again in the repository with cast included.
        /// </summary>
        private IReadOnlyList<GlobalSearchSource> HydrateGlobalSearchActorSources(
            IReadOnlyList<GlobalSearchSource> sources)
        {
            List<GlobalSearchSource> hydratedSources = new List<GlobalSearchSource>(sources.Count);
            foreach (GlobalSearchSource source in sources)
            {
                // The metadata dictionary is copied so adding entries does not change the input
                // source's dictionary.
                Dictionary<string, TmdbMediaMetadata> metadataByFile = new Dictionary<string, TmdbMediaMetadata>(
                    source.Metadata,
                    StringComparer.OrdinalIgnoreCase);
                // A file is selected when it has no metadata at all or when its Cast is null or
                // empty.
                string[] missingCastFiles = source.Files
                    .Where(path => !metadataByFile.TryGetValue(path, out TmdbMediaMetadata? metadata)
                        || metadata.Cast?.Count is not > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                if (missingCastFiles.Length > 0)
                {
                    IReadOnlyDictionary<string, TmdbMediaMetadata> diskMetadata =
                        _mediaRepository!.LoadSummariesForFiles(missingCastFiles, includeCast: true);
                    foreach (string path in missingCastFiles)
                    {
                        if (diskMetadata.TryGetValue(path, out TmdbMediaMetadata? metadata)
                            && metadata.Cast?.Count is > 0)
                        {
                            // When metadata already exists, only its Cast is replaced; that object
                            // is the same one the original dictionary holds.
                            if (metadataByFile.TryGetValue(path, out TmdbMediaMetadata? existing))
                            {
                                existing.Cast = metadata.Cast;
                            }
                            else
                            {
                                // A file that had no metadata gets the repository summary, but
                                // only when that summary has a non-empty cast.
                                metadataByFile[path] = metadata;
                            }
                        }
                    }
                }

                // The record is copied with the hydrated metadata; the files and library are kept
                // unchanged.
                hydratedSources.Add(source with { Metadata = metadataByFile });
            }

            return hydratedSources;
        }
    }
}
