/*
 * Handles per-card library actions: resynchronizing selected items, reading and toggling watched
 * state, and deciding whether a card can be renamed. Watched state lives in two shared
 * collections, _libraryMediaProgress and _libraryWatchedMedia. Reads resolve a card to target
 * paths, either one file, the chosen version of a movie work, or every episode in a series display
 * group. A journaled write snapshots those paths with CaptureWatchState, then calls
 * SetLibraryMediaWatchedState again with journaling off to do the mutation, and flushes the
 * session. On any exception it restores the snapshots through ApplyWatchState.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using WpfButton = System.Windows.Controls.Button;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// In playlist scope, paths from every selected custom playlist are flattened, filtered to
    /// existing files and de-duplicated case-insensitively. They are then grouped by owning
    /// library, so each library is synchronized once with only its own files. Paths whose owning
    /// library cannot be found are dropped.
    /// </summary>
    private async void LibrarySelectionSynchronizeButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (string.Equals(_librarySelectionScope, "playlists", StringComparison.Ordinal))
        {
            var groups = GetOrderedSelectedCustomPlaylists()
                .SelectMany(GetCustomPlaylistMediaItems)
                .Select(item => item.Path)
                .Where(File.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()
                .Select(path => new
                {
                    Path = path,
                    Library = FindOwningMediaLibrary(path, GetLibraryCardMetadata(path, null))
                })
                .Where(item => item.Library is not null)
                .GroupBy(item => item.Library!);

            // Libraries are synchronized one after another, each awaited before the next starts.
            foreach (var group in groups)
                await SynchronizeSingleMediaLibraryAsync(
                    group.Key,
                    reportFinalState: true,
                    filePaths: group.Select(item => item.Path).ToArray(),
                    replaceMetadata: true);
            return;
        }

        var selection = GetOrderedLibrarySelection();
        var contextLibrary = _librarySelectionContextLibrary;
        // Outside playlist scope, all files are synchronized against the single context library,
        // so nothing happens without one or with an empty selection.
        if (selection.Count == 0 || contextLibrary is null)
            return;

        var selectedFiles = selection
            .SelectMany(GetLibrarySelectionSynchronizationFiles)
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (selectedFiles.Length == 0)
            return;

        await SynchronizeSingleMediaLibraryAsync(
            contextLibrary,
            reportFinalState: true,
            filePaths: selectedFiles,
            replaceMetadata: true);
    }

    /// <summary>
    /// A season with a number expands to its episode paths. An episode yields itself only if the
    /// file still exists. Every other kind, including a season without a number, goes through the
    /// generic media expansion.
    /// </summary>
    private IReadOnlyList<string> GetLibrarySelectionSynchronizationFiles(LibrarySelectionEntry entry)
    {
        return entry.Kind switch
        {
            LibrarySelectionKind.Season when entry.SeasonNumber is int seasonNumber =>
                GetLibrarySeasonEpisodePaths(
                    entry.Library,
                    entry.Path,
                    entry.SeriesTmdbId,
                    seasonNumber),
            LibrarySelectionKind.Episode => File.Exists(entry.Path)
                ? new[] { entry.Path }
                : Array.Empty<string>(),
            _ => GetLibraryMediaSynchronizationFiles(entry.Path, entry.Library, null)
        };
    }

    /// <summary>
    /// Maps a button Tag to the card's path, library and metadata. A bare string tag carries only a
    /// path, so callers fall back to the selected library and looked-up metadata. Any other tag
    /// returns false with an empty path.
    /// </summary>
    private static bool TryResolveLibraryCardAction(
        object? tag,
        out string path,
        out MediaLibraryData? library,
        out TmdbMediaMetadata? metadata)
    {
        switch (tag)
        {
            case string cachedPath:
                path = cachedPath;
                library = null;
                metadata = null;
                return true;
            case LibraryHomeMediaEntry entry:
                path = entry.Path;
                library = entry.Library;
                metadata = entry.Metadata;
                return true;
            case LibrarySelectionEntry selection:
                path = selection.Path;
                library = selection.Library;
                metadata = selection.Metadata;
                return true;
            default:
                path = string.Empty;
                library = null;
                metadata = null;
                return false;
        }
    }

    /// <summary>
    /// An empty target list counts as not watched, because of the Count check before All.
    /// </summary>
    private bool IsLibraryMediaCardWatched(
        string path,
        MediaLibraryData? libraryOverride = null)
    {
        if (_mediaRepository.GetMovieWork(path) is not null)
            return IsMovieWorkWatched(path);

        var targetPaths = ResolveLibraryWatchedTargetPaths(path, libraryOverride);
        return targetPaths.Count > 0 && targetPaths.All(IsLibraryMediaWatched);
    }

    /// <summary>
    /// Answers from the cached series index without rebuilding it. Null means "not known yet": no
    /// library, no index, an index built from other snapshot collections, or an unknown or empty
    /// display group. Non-series cards are answered directly by the movie-work check.
    /// </summary>
    private bool? TryGetReadyLibraryMediaCardWatched(
        string path,
        MediaLibraryData? libraryOverride,
        TmdbMediaMetadata? metadataOverride)
    {
        var library = libraryOverride ?? _selectedMediaLibrary;
        GetLibraryCardSnapshot(
            libraryOverride,
            out var files,
            out var metadataByFile);
        var metadata = metadataOverride
            ?? (metadataByFile.TryGetValue(path, out var cachedMetadata)
                ? cachedMetadata
                : null);
        if (!IsSeriesLibrary(library?.Type) && !IsSeriesMedia(metadata, library))
            return IsMovieWorkWatched(path);
        // ReferenceEquals ensures the index was built from exactly these snapshot collections;
        // after the snapshot is replaced, the old index is treated as stale rather than trusted.
        if (library is null
            || !_librarySeriesEpisodeIndexes.TryGetValue(library, out var index)
            || !ReferenceEquals(index.Files, files)
            || !ReferenceEquals(index.Metadata, metadataByFile))
            return null;

        var displayGroup = GetLibrarySeriesDisplayGroupKey(
            path,
            metadata,
            seriesContext: true,
            library);
        if (string.IsNullOrWhiteSpace(displayGroup)
            || !index.ByDisplayGroup.TryGetValue(displayGroup, out var episodePaths)
            || episodePaths.Length == 0)
            return null;
        return episodePaths.All(IsLibraryMediaWatched);
    }

    /// <summary>
    /// Non-series cards target only their own path. Series cards target all episodes sharing the
    /// card's display group key, taken first from the episode index, then from a linear scan. If
    /// both come up empty, the card falls back to the path itself, so the result is never empty for
    /// a non-blank path.
    /// </summary>
    private IReadOnlyList<string> ResolveLibraryWatchedTargetPaths(
        string path,
        MediaLibraryData? libraryOverride = null)
    {
        if (string.IsNullOrWhiteSpace(path))
            return Array.Empty<string>();

        var library = libraryOverride ?? _selectedMediaLibrary;
        GetLibraryCardSnapshot(
            libraryOverride,
            out var files,
            out var metadataByFile);
        metadataByFile.TryGetValue(path, out var metadata);
        var isSeriesCard = IsSeriesLibrary(library?.Type) || IsSeriesMedia(metadata, library);
        if (!isSeriesCard)
            return new[] { path };

        var groupKey = GetLibrarySeriesDisplayGroupKey(
            path,
            metadata,
            seriesContext: true,
            library);
        if (string.IsNullOrWhiteSpace(groupKey))
            return new[] { path };
        // GetLibrarySeriesEpisodeIndex may build the index here, unlike the read-only check in
        // TryGetReadyLibraryMediaCardWatched.
        if (library is not null
            && GetLibrarySeriesEpisodeIndex(library, files, metadataByFile)
                .ByDisplayGroup.TryGetValue(groupKey, out var indexedEpisodePaths)
            && indexedEpisodePaths.Length > 0)
        {
            return indexedEpisodePaths;
        }

        // The fallback recomputes each file's group key and compares case-insensitively, so its
        // cost grows with the library's file count.
        var episodePaths = files
            .Where(candidate =>
            {
                metadataByFile.TryGetValue(candidate, out var candidateMetadata);
                return string.Equals(
                    GetLibrarySeriesDisplayGroupKey(candidate, candidateMetadata, seriesContext: true, library),
                    groupKey,
                    StringComparison.OrdinalIgnoreCase);
            })
            .ToArray();
        return episodePaths.Length > 0 ? episodePaths : new[] { path };
    }

    /// <summary>
    /// Paths are de-duplicated case-insensitively. A path counts as watched if it is in the watched
    /// set or its progress entry is flagged. A missing journal media id becomes an empty string,
    /// and HasProgress records whether a progress entry existed so it can be removed again on
    /// restore.
    /// </summary>
    private QuabenorWatchSnapshot[] CaptureWatchState(IEnumerable<string> paths)
        => paths.Distinct(StringComparer.OrdinalIgnoreCase).Select(path =>
        {
            _libraryMediaProgress.TryGetValue(path, out var progress);
            return new QuabenorWatchSnapshot(
                QuabenorOperationJournal.MediaIdForPath(path) ?? string.Empty,
                path,
                progress is not null,
                progress?.PositionMilliseconds ?? 0,
                progress?.DurationMilliseconds ?? 0,
                _libraryWatchedMedia.Contains(path) || progress?.IsWatched == true);
        }).ToArray();

    /// <summary>
    /// When a media id is present, the state is written to the path the journal currently maps it
    /// to, falling back to the recorded path. A snapshot without progress removes any entry added
    /// since. All touched paths are reported in a single NotifyChanged call.
    /// </summary>
    private void ApplyWatchState(IEnumerable<QuabenorWatchSnapshot> states)
    {
        var affected = new List<string>();
        foreach (var state in states)
        {
            var path = string.IsNullOrWhiteSpace(state.MediaId)
                ? state.Path
                : QuabenorOperationJournal.PathForMediaId(state.MediaId) ?? state.Path;
            if (state.HasProgress)
            {
                _libraryMediaProgress[path] = new MediaWatchProgressData
                {
                    PositionMilliseconds = state.PositionMilliseconds,
                    DurationMilliseconds = state.DurationMilliseconds,
                    IsWatched = state.IsWatched,
                    UpdatedUtc = DateTime.UtcNow
                };
            }
            else
            {
                _libraryMediaProgress.Remove(path);
            }
            if (state.IsWatched) _libraryWatchedMedia.Add(path);
            else _libraryWatchedMedia.Remove(path);
            affected.Add(path);
        }
        _watchStateService.NotifyChanged(affected);
    }

    /// <summary>
    /// Returns false for an empty list, when every path is already in the requested state, or on
    /// failure. Order matters: create and start the journal entry, mutate, flush the session,
    /// record the after-state, complete, then refresh the UI. A failed flush is turned into an
    /// IOException so the rollback path runs.
    /// </summary>
    private bool RunJournaledWatchChange(
        IReadOnlyList<string> paths,
        bool watched,
        Action mutate,
        Action refresh)
    {
        if (paths.Count == 0) return false;
        QuabenorJournalEntry? operation = null;
        QuabenorWatchSnapshot[]? before = null;
        try
        {
            before = CaptureWatchState(paths);
            if (before.All(state => state.IsWatched == watched))
                return false;
            // A single path is keyed by its media id. A batch gets a unique "batch:" key from a
            // fresh GUID, so two batches never share a key.
            operation = _operationJournal.Create("WatchState", paths.Count == 1
                ? $"{Path.GetFileName(paths[0])} marqué {(watched ? "vu" : "non vu")}"
                : $"{paths.Count} médias marqués {(watched ? "vus" : "non vus")}",
                paths.Count == 1 ? before[0].MediaId : "batch:" + Guid.NewGuid().ToString("N"),
                before,
                null,
                paths,
                true);
            _operationJournal.Start(operation.Id);
            mutate();
            if (!PersistSession(flushImmediately: true))
                throw new IOException("La progression n’a pas pu être enregistrée.");
            _operationJournal.UpdateAfter(operation.Id, CaptureWatchState(paths));
            _operationJournal.Complete(operation.Id, true);
            foreach (var path in paths) QueueCardQuickActionRefresh(path);
            refresh();
            ShowLatestOperation(operation.Id);
            return true;
        }
        catch (Exception ex)
        {
            // If capturing the before-state itself threw, there is nothing to restore. Otherwise
            // memory is rolled back first. The entry is marked failed only if the rolled-back
            // session could be flushed; if not, it is flagged for recovery with the full exception
            // text.
            if (before is not null)
            {
                ApplyWatchState(before);
                if (operation is not null)
                {
                    if (PersistSession(flushImmediately: true))
                        _operationJournal.Fail(operation.Id, ex);
                    else
                        _operationJournal.RequireRecovery(operation.Id, ex.ToString());
                }
            }
            QuabenorMessageBox.Show(DialogOwnerWindow, ex.Message, "État de visionnement",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// With refreshPresentation and journalOperation both true, the call routes through
    /// RunJournaledWatchChange. That call re-enters this method with both flags false to do the
    /// actual mutation, so the mutation code runs once and the journal handles persistence and
    /// refresh.
    /// </summary>
    private void SetLibraryMediaWatchedState(
        string path,
        bool watched,
        WpfButton? sourceButton = null,
        MediaLibraryData? libraryOverride = null,
        bool refreshPresentation = true,
        bool journalOperation = true,
        Action? refreshOverride = null)
    {
        var work = _mediaRepository.GetMovieWork(path);
        var selectedVersionPath = SelectedLibraryMovieVersionPath();
        // A selected version is used only if it belongs to the same movie work as the clicked
        // path.
        if (selectedVersionPath is not null && _mediaRepository.GetMovieWork(selectedVersionPath)?.WorkId != work?.WorkId)
            selectedVersionPath = null;
        // For a movie work, marking watched touches just one version: the selected one, else the
        // preferred one, else the clicked path. Marking unwatched clears every version currently
        // watched.
        var targetPaths = work is not null
            ? watched
                ? new[] { selectedVersionPath ?? work.Preferred?.Path ?? path }
                : work.Versions.Where(version => IsLibraryMediaWatched(version.Path)).Select(version => version.Path).ToArray()
            : ResolveLibraryWatchedTargetPaths(path, libraryOverride);
        if (targetPaths.Count == 0)
            return;

        if (refreshPresentation && journalOperation)
        {
            RunJournaledWatchChange(targetPaths, watched,
                () => SetLibraryMediaWatchedState(path, watched, sourceButton, libraryOverride,
                    refreshPresentation: false, journalOperation: false),
                refreshOverride ?? (() =>
                {
                    if (libraryOverride is null
                        || ReferenceEquals(libraryOverride, _selectedMediaLibrary))
                    {
                        RenderFilteredLibraryItems(work is null ? targetPaths : null);
                    }
                    QueueLibraryHomeSectionsRefresh();
                }));
            return;
        }

        // One UTC value keeps every progress entry from this action identical.
        var watchedAtUtc = DateTime.UtcNow;
        // The loop works only on in-memory state. Persisting is left to the journal in the
        // journaled path, or to the refreshPresentation block below.
        foreach (var targetPath in targetPaths)
        {
            _libraryMediaProgress.TryGetValue(targetPath, out var progress);
            if (watched)
            {
                // Duration comes from existing progress, else from metadata runtime. For example,
                // 42 minutes gives 42 × 60,000 = 2,520,000 ms; with neither it stays 0. Position
                // is set equal to duration so the item reads as fully played.
                var durationMilliseconds = Math.Max(
                    0,
                    progress?.DurationMilliseconds ?? 0);
                if (durationMilliseconds <= 0)
                {
                    var metadata = GetLibraryCardMetadata(targetPath, libraryOverride);
                    if (metadata?.RuntimeMinutes is > 0)
                        durationMilliseconds = metadata.RuntimeMinutes.Value * 60_000L;
                }
                _libraryMediaProgress[targetPath] =
                    new MediaWatchProgressData
                    {
                        PositionMilliseconds = durationMilliseconds,
                        DurationMilliseconds = durationMilliseconds,
                        IsWatched = true,
                        UpdatedUtc = watchedAtUtc
                    };
                _libraryWatchedMedia.Add(targetPath);
            }
            else
            {
                // Unwatching keeps any stored duration and resets the position to 0. No progress
                // entry is created when none existed.
                if (progress is not null)
                {
                    progress.PositionMilliseconds = 0;
                    progress.IsWatched = false;
                    progress.UpdatedUtc = watchedAtUtc;
                }
                _libraryWatchedMedia.Remove(targetPath);
            }
        }
        _watchStateService.NotifyChanged(targetPaths);

        // The optional button is updated in place with a check or circle glyph and theme brushes,
        // so it reflects the new state without waiting for a re-render.
        if (sourceButton is not null)
        {
            sourceButton.Content = watched ? "✓" : "○";
            sourceButton.Background = watched
                ? ThemeService.Brush("AccentPrimaryShade001")
                : ThemeService.Brush("SurfacePrimaryShade028");
            sourceButton.Foreground = watched
                ? ThemeService.Brush("TextOnAccentShade003")
                : ThemeService.Brush("TextPrimaryShade001");
        }

        // Runs only for a direct, non-journaled call that still wants a refresh. The list is
        // re-rendered only when the target library is the one on screen. The session is saved
        // without forcing an immediate flush.
        if (refreshPresentation)
        {
            if (libraryOverride is null || ReferenceEquals(libraryOverride, _selectedMediaLibrary))
                RenderFilteredLibraryItems(work is null ? targetPaths : null);
            PersistSession();
            QueueLibraryHomeSectionsRefresh();
        }
    }

    /// <summary>
    /// For a movie work, metadata comes from its canonical version when that version has an entry,
    /// so every version shows the same metadata. Otherwise the path's own entry is used, or null.
    /// </summary>
    private TmdbMediaMetadata? GetLibraryCardMetadata(
        string path,
        MediaLibraryData? libraryOverride)
    {
        GetLibraryCardSnapshot(
            libraryOverride,
            out _,
            out var metadataByFile);
        metadataByFile.TryGetValue(path, out var metadata);
        var canonical = _mediaRepository.GetMovieWork(path)?.Canonical;
        return canonical is not null && metadataByFile.TryGetValue(canonical.Path, out var canonicalMetadata)
            ? canonicalMetadata
            : metadata;
    }

    /// <summary>
    /// The routed event is marked handled before anything else, so ancestor handlers do not process
    /// the same click even when the tag cannot be resolved. A string tag has no selection kind, so
    /// it is treated as plain media.
    /// </summary>
    private void LibraryMediaOptionsButton_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var threeDotsTrace = TraceThreeDotsClick("media_card");
        if (sender is not WpfButton { Tag: { } tag }
            || !TryResolveLibraryCardAction(
                tag,
                out var path,
                out var library,
                out var metadata))
            return;
        var selectionKind = tag switch
        {
            LibraryHomeMediaEntry entry => entry.SelectionKind,
            LibrarySelectionEntry entry => entry.Kind,
            _ => LibrarySelectionKind.Media
        };
        OpenLibraryMediaFileOptions(
            path,
            (WpfButton)sender,
            library,
            metadata,
            threeDotsTrace,
            selectionKind);
    }

    /// <summary>
    /// A season can be renamed only with a positive TMDb series id and a season number of zero or
    /// more, so season 0 qualifies.
    /// </summary>
    private bool CanRenameLibraryMedia(LibrarySelectionEntry entry)
    {
        if (entry.Kind == LibrarySelectionKind.Season)
        {
            return entry.SeriesTmdbId > 0
                && entry.SeasonNumber is >= 0;
        }

        return CanRenameLibraryMedia(
            entry.Path,
            entry.Library,
            entry.Metadata);
    }

    /// <summary>
    /// Rules are checked in order: blank path fails; season metadata always passes; episodes pass
    /// only inside a custom playlist or the series episodes page; series media passes. Otherwise it
    /// must be a movie, or a file with an enhanced video extension outside a series library, even
    /// without metadata.
    /// </summary>
    private bool CanRenameLibraryMedia(
        string path,
        MediaLibraryData? libraryOverride,
        TmdbMediaMetadata? metadataOverride = null)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        var library = libraryOverride ?? _selectedMediaLibrary;
        var metadata = metadataOverride
            ?? GetLibraryCardMetadata(path, libraryOverride);
        var mediaType = metadata?.MediaType?.Trim();

        if (string.Equals(
                mediaType,
                "season",
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(
                mediaType,
                "episode",
                StringComparison.OrdinalIgnoreCase)
            && (_selectedCustomPlaylist is not null
                || _librarySeriesEpisodesPageVisible))
        {
            return true;
        }

        if (IsSeriesMedia(metadata, library))
            return true;

        return string.Equals(
            mediaType,
            "movie",
            StringComparison.OrdinalIgnoreCase)
            || (!IsSeriesLibrary(library?.Type)
                && EnhancedVideoExtensions.Contains(Path.GetExtension(path)));
    }

    /// <summary>
    /// Wraps the single card as a Media entry and hands it to the bulk rename. A library must be
    /// resolvable first, or the user gets a toast and nothing is renamed.
    /// </summary>
    private void RenameLibraryMedia(
        string path,
        MediaLibraryData? libraryOverride,
        TmdbMediaMetadata? metadataOverride = null)
    {
        var library = libraryOverride ?? _selectedMediaLibrary;
        var metadata = metadataOverride
            ?? GetLibraryCardMetadata(path, libraryOverride);
        if (library is null)
        {
            ShowToast("La médiathèque du média est introuvable.");
            return;
        }

        RenameLibraryMediaEntries(new[]
        {
            new LibrarySelectionEntry(
                path,
                library,
                metadata,
                LibrarySelectionKind.Media)
        });
    }
}
