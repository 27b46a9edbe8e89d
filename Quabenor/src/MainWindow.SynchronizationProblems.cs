/*
 * Keeps the window's list of TMDB library-synchronization problems, stores it and a set of ignored
 * problem keys as JSON files, and shows them through a toolbar button and a single reusable
 * problems dialog. Sync runs report problems for the files they inspected.
 * ReplaceSynchronizationProblemsForFiles swaps out the entries for those files, skipping any that
 * the final stored metadata shows as resolved or whose key is ignored, then saves and refreshes
 * the indicator. LoadIgnoredSynchronizationProblems must run before LoadSynchronizationProblems,
 * or ignored entries will not be filtered out on load. From the dialog the user can open a
 * problem's media, re-sync every listed problem grouped by owning library, or ignore a selection
 * after confirming.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Threading.Tasks;
using FusePlayer.Services;
using FusePlayer.Models;
using System.Linq;
using System.Text.Json;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// True only for a temporary "Normal" test playlist that is shown in the library and was never
    /// modified (ModifiedUtc still equals CreatedUtc). It must also have no library name, no custom
    /// image and no media.
    /// </summary>
    private static bool IsUntouchedTestPlaylist(CustomPlaylistData playlist)
    {
        if (!playlist.IsTemporaryTestPlaylist || playlist.Kind != "Normal" || !playlist.ShowInLibrary || !(playlist.ModifiedUtc == playlist.CreatedUtc) || !string.IsNullOrWhiteSpace(playlist.LibraryName) || !string.IsNullOrWhiteSpace(playlist.CustomImagePath)) return false;
        if (playlist.MediaPaths is { Count: > 0 } || playlist.MediaItems is { Count: > 0 }) return false;
        // The name must be exactly "Test N" with N from 1 to 20. "Test 07" parses to 7 but fails
        // the final equality, because the rebuilt name is "Test 7". "Test 21" fails the range
        // check.
        return playlist.Name.StartsWith("Test ", StringComparison.Ordinal) && int.TryParse(playlist.Name.AsSpan(5), out int number) && number is >= 1 and <= 20 && playlist.Name == $"Test {number}";
    }
    /// <summary>
    /// Returns at once if TMDB is already configured. Otherwise it shows the settings dialog
    /// modally and reports whether configuration exists after it closes, so callers go on only once
    /// the user has set it up.
    /// </summary>
    private bool EnsureTmdbConfiguredForLibrarySync()
    {
        if (_tmdbMetadataService.IsConfigured) return true;
        TmdbSettingsDialog dialog = new(false);
        // Raised on both Loaded and Activated so the dialog returns above the video surface each
        // time it gains focus.
        dialog.Loaded += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
        dialog.Activated += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
        ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this));
        return _tmdbMetadataService.IsConfigured;
    }
  
    /// <summary>
    /// Adds each non-blank key from a JSON string array. A missing file leaves the set as it is. A
    /// read, parse or access error clears the whole set rather than keeping part of it.
    /// </summary>
    private void LoadIgnoredSynchronizationProblems()
    {
        try { if (!System.IO.File.Exists(IgnoredSynchronizationProblemsFilePath)) return; foreach (var key in System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<string>>(System.IO.File.ReadAllText(IgnoredSynchronizationProblemsFilePath)) ?? new System.Collections.Generic.List<string>()) if(!string.IsNullOrWhiteSpace(key)) _ignoredSynchronizationProblemKeys.Add(key); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { _ignoredSynchronizationProblemKeys.Clear(); }
    }
    private void SaveIgnoredSynchronizationProblems()
    {
        // Writes to a uniquely named temp file and then moves it over the target with overwrite,
        // so the target is replaced in one step. Keys are sorted case-insensitively so the file's
        // contents are stable.
        try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(IgnoredSynchronizationProblemsFilePath)!); var tmp=$"{IgnoredSynchronizationProblemsFilePath}.{System.Guid.NewGuid():N}.tmp"; System.IO.File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(_ignoredSynchronizationProblemKeys.OrderBy(k => k, System.StringComparer.OrdinalIgnoreCase).ToArray(), new System.Text.Json.JsonSerializerOptions { WriteIndented=true })); System.IO.File.Move(tmp, IgnoredSynchronizationProblemsFilePath, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Rebuilds the problem map from disk. Entries that are null, have no FilePath, or carry an
    /// ignored key are skipped. Entries are keyed by StableKey, so for a duplicate key the later
    /// entry wins.
    /// </summary>
    private void LoadSynchronizationProblems()
    {
        try
        {
            if (!System.IO.File.Exists(SynchronizationProblemsFilePath)) return;
            foreach (var problem in System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<TmdbSynchronizationProblem>>(System.IO.File.ReadAllText(SynchronizationProblemsFilePath)) ?? new System.Collections.Generic.List<TmdbSynchronizationProblem>())
                if (problem is not null && !string.IsNullOrWhiteSpace(problem.FilePath) && !_ignoredSynchronizationProblemKeys.Contains(problem.StableKey)) _synchronizationProblems[problem.StableKey] = problem;
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { _synchronizationProblems.Clear(); }
    }
    private void SaveSynchronizationProblems()
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SynchronizationProblemsFilePath)!);
            var tmp = $"{SynchronizationProblemsFilePath}.{System.Guid.NewGuid():N}.tmp";
            // Sorted naturally by library name and then media title, so the file order does not
            // depend on dictionary order.
            var json = System.Text.Json.JsonSerializer.Serialize(_synchronizationProblems.Values.OrderBy(p => p.LibraryName, FusePlayer.Services.NaturalTextComparer.Instance).ThenBy(p => p.MediaTitle, FusePlayer.Services.NaturalTextComparer.Instance).ToArray(), new System.Text.Json.JsonSerializerOptions { WriteIndented=true });
            System.IO.File.WriteAllText(tmp, json);
            System.IO.File.Move(tmp, SynchronizationProblemsFilePath, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
    /// <summary>
    /// The button is visible only while at least one problem exists. An open dialog gets a snapshot
    /// array instead of the live collection.
    /// </summary>
    private void UpdateSynchronizationProblemsIndicator()
    {
        if (LibrarySyncProblemsButton is null) return;
        int count = _synchronizationProblems.Count;
        LibrarySyncProblemsButton.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _synchronizationProblemsDialog?.Refresh(_synchronizationProblems.Values.ToArray());
    }
    /// <summary>
    /// For the inspected files, drops every stored problem and stores the reported ones that still
    /// apply. It returns the keys that were newly stored. Example: inspected {a, b}, reported
    /// problems for a and c. The problem for c is skipped because c was not inspected, and the one
    /// for a is skipped if a's final metadata now counts as resolved.
    /// </summary>
    private IReadOnlyCollection<string> ReplaceSynchronizationProblemsForFiles(MediaLibraryData library, IReadOnlyCollection<string> inspectedFiles, IReadOnlyList<TmdbSynchronizationProblem> reportedProblems)
    {
        var changedKeys = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Paths are made full and compared case-insensitively. Stored problems hold full paths
        // (see below), so the containment checks line up.
        var paths = inspectedFiles.Where(path => !string.IsNullOrWhiteSpace(path)).Select(path => System.IO.Path.GetFullPath(path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Metadata for all inspected files is loaded once and reused for every resolution check.
        var finalMetadata = _mediaRepository.LoadForFiles(paths);

        // Keys are copied to an array first, because removing from the dictionary while
        // enumerating it would throw.
        foreach (var key in _synchronizationProblems.Where(pair => paths.Contains(pair.Value.FilePath)).Select(pair => pair.Key).ToArray())
            _synchronizationProblems.Remove(key);

        // A null report list is treated as empty, which simply clears the inspected files'
        // problems.
        foreach (var problem in reportedProblems ?? [])
        {
            if (string.IsNullOrWhiteSpace(problem.FilePath)) continue;
            var path = System.IO.Path.GetFullPath(problem.FilePath);
            if (!paths.Contains(path) || IsResolvedUnmatchedTmdbProblem(problem, path, library, finalMetadata)) continue;
            // The stored copy uses the normalized path, and the current library's name when it has
            // one. Its StableKey is what gets checked against the ignored set.
            var stored = new TmdbSynchronizationProblem
            {
                LibraryName = library.Name ?? problem.LibraryName ?? string.Empty,
                FilePath = path,
                MediaTitle = problem.MediaTitle,
                SeasonNumber = problem.SeasonNumber,
                EpisodeNumber = problem.EpisodeNumber,
                ProblemType = problem.ProblemType,
                Details = problem.Details,
                DetectedUtc = problem.DetectedUtc
            };
            if (_ignoredSynchronizationProblemKeys.Contains(stored.StableKey)) continue;
            _synchronizationProblems[stored.StableKey] = stored;
            changedKeys.Add(stored.StableKey);
        }

        // Saves and refreshes even when nothing was stored, because the removals above may have
        // changed the map.
        SaveSynchronizationProblems();
        UpdateSynchronizationProblemsIndicator();
        return changedKeys;
    }
    /// <summary>
    /// Drops stored problems that are now resolved. With removeInactivePaths, any problem in the
    /// same library (matched by name) whose path was not inspected is also dropped. Callers can
    /// pass already loaded metadata to avoid a second repository load. The method saves only when
    /// something was removed.
    /// </summary>
    private void RemoveResolvedSynchronizationProblems(MediaLibraryData library, IEnumerable<string> inspectedFiles, IReadOnlyDictionary<string, TmdbMediaMetadata>? loadedMetadata = null, bool removeInactivePaths = false)
    {
        if (_synchronizationProblems.Count == 0) return;
        var existing = inspectedFiles.Where(path => !string.IsNullOrWhiteSpace(path)).Select(path => System.IO.Path.GetFullPath(path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Returns early when every inspected path was blank, since there is nothing to check.
        if (existing.Count == 0) return;
        var finalMetadata = loadedMetadata ?? _mediaRepository.LoadForFiles(existing);
        bool changed = false;
        foreach (var pair in _synchronizationProblems.ToArray())
        {
            if (removeInactivePaths && string.Equals(pair.Value.LibraryName, library.Name, StringComparison.OrdinalIgnoreCase) && !existing.Contains(pair.Value.FilePath))
            {
                changed |= _synchronizationProblems.Remove(pair.Key);
            }
            else if (existing.Contains(pair.Value.FilePath) && IsResolvedUnmatchedTmdbProblem(pair.Value, pair.Value.FilePath, library, finalMetadata))
            {
                changed |= _synchronizationProblems.Remove(pair.Key);
            }
        }
        if (!changed) return;
        SaveSynchronizationProblems();
        UpdateSynchronizationProblemsIndicator();
    }
    /// <summary>
    /// Only problems whose type contains one of the three match or metadata failure phrases can
    /// auto-resolve, and all others stay listed. "coherent" means a positive series id, or a "tv"
    /// entry with a positive TMDB id.
    /// </summary>
    private static bool IsResolvedUnmatchedTmdbProblem(TmdbSynchronizationProblem problem, string path, MediaLibraryData library, IReadOnlyDictionary<string, TmdbMediaMetadata> finalMetadata)
    {
        if (!problem.ProblemType.Contains("sans correspondance", StringComparison.OrdinalIgnoreCase) && !problem.ProblemType.Contains("association incorrecte", StringComparison.OrdinalIgnoreCase) && !problem.ProblemType.Contains("métadonnées impossibles", StringComparison.OrdinalIgnoreCase)) return false;
        if (!finalMetadata.TryGetValue(path, out var current)) return false;
        bool coherent = current.SeriesTmdbId is > 0 || (string.Equals(current.MediaType, "tv", StringComparison.OrdinalIgnoreCase) && current.TmdbId > 0);
        // Outside series libraries, any positive TMDB id or a coherent series link counts as
        // resolved.
        if (!IsSeriesLibrary(library.Type)) return current.TmdbId > 0 || coherent;
        // In series libraries, an entry that looks like an episode needs a series id and both
        // season and episode numbers. Example: MediaType "episode", SeriesTmdbId 42, SeasonNumber
        // 1, EpisodeNumber null is still unresolved.
        return (string.Equals(current.MediaType, "episode", StringComparison.OrdinalIgnoreCase) || current.EpisodeNumber is >= 0 || current.SeasonNumber is >= 0)
            ? current.SeriesTmdbId is > 0 && current.SeasonNumber is >= 0 && current.EpisodeNumber is >= 0
            : coherent;
    }
    /// <summary>
    /// Adds each key to the ignored set and removes its problem, then saves both files so the
    /// problem will not come back on reload or on a later sync report.
    /// </summary>
    private void IgnoreSynchronizationProblems(IReadOnlyCollection<TmdbSynchronizationProblem> problems)
    {
        if (problems.Count == 0) return;
        foreach (var problem in problems)
        {
            if (problem is null || string.IsNullOrWhiteSpace(problem.StableKey)) continue;
            _ignoredSynchronizationProblemKeys.Add(problem.StableKey);
            _synchronizationProblems.Remove(problem.StableKey);
        }
        SaveIgnoredSynchronizationProblems();
        SaveSynchronizationProblems();
        UpdateSynchronizationProblemsIndicator();
    }
    /// <summary>
    /// Asks for confirmation first. It proceeds only when the dialog result is true and the
    /// dialog's Confirmed flag is set.
    /// </summary>
    private void IgnoreSynchronizationProblemsWithConfirmation(IReadOnlyCollection<TmdbSynchronizationProblem> problems)
    {
        if (problems.Count == 0) return;
        var confirmation = new ConfirmCloseDialog("Ignorer les problèmes", "Êtes-vous sûr de vouloir ignorer ces problèmes?", "Ceci n'est pas réversible.", "Ignorer", false, false, false, false);
        confirmation.Loaded += (_, _) => BringAuxiliaryDialogAboveVideo(confirmation);
        confirmation.Activated += (_, _) => BringAuxiliaryDialogAboveVideo(confirmation);
        bool confirmed = ShowModalDialog(() => SecondaryWindowService.ShowDialog(confirmation, this)) == true && confirmation.Confirmed;
        if (!confirmed) return;
        IgnoreSynchronizationProblems(problems);
        // Brings the problems dialog back to the front, since the modal confirmation may have left
        // it behind other windows.
        if (_synchronizationProblemsDialog?.IsVisible == true)
        {
            SecondaryWindowService.EnsureInFront(_synchronizationProblemsDialog);
            _synchronizationProblemsDialog.Activate();
            BringAuxiliaryDialogAboveVideo(_synchronizationProblemsDialog);
        }
    }
    /// <summary>
    /// Creates the dialog lazily and wires its navigate, re-sync and ignore callbacks. Clearing the
    /// field on Closed makes the next click build a fresh instance.
    /// </summary>
    private void LibrarySyncProblemsButton_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (_synchronizationProblemsDialog is null)
        {
            _synchronizationProblemsDialog = new SyncProblemsDialog(this, NavigateToSynchronizationProblem, () => _ = SynchronizeSynchronizationProblemsAsync(), IgnoreSynchronizationProblemsWithConfirmation) { ShowActivated = true };
            _synchronizationProblemsDialog.Activated += (_, _) => BringAuxiliaryDialogAboveVideo(_synchronizationProblemsDialog);
            _synchronizationProblemsDialog.Closed += (_, _) => _synchronizationProblemsDialog = null;
        }
        // Refreshed before showing, so a reopened dialog never shows a stale list.
        _synchronizationProblemsDialog.Refresh(_synchronizationProblems.Values.ToArray());
        if (!_synchronizationProblemsDialog.IsVisible) SecondaryWindowService.Show(_synchronizationProblemsDialog, this);
        _synchronizationProblemsDialog.WindowState = WindowState.Normal;
        SecondaryWindowService.EnsureInFront(_synchronizationProblemsDialog);
        _synchronizationProblemsDialog.Activate();
        BringAuxiliaryDialogAboveVideo(_synchronizationProblemsDialog);
    }
    /// <summary>
    /// Works on a snapshot, because the sync calls below replace entries in the live map. Problems
    /// whose file has no owning library are left untouched.
    /// </summary>
    private async Task SynchronizeSynchronizationProblemsAsync()
    {
        var problems = _synchronizationProblems.Values.ToArray();
        if (problems.Length == 0) return;

        foreach (var group in problems.GroupBy(problem => FindOwningMediaLibrary(problem.FilePath, null)))
        {
            var library = group.Key;
            if (library is null) continue;
            var existingPaths = group.Select(problem => problem.FilePath).Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var missingPaths = group.Select(problem => problem.FilePath).Where(path => !File.Exists(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // For files that no longer exist, passing an empty report clears all of their
            // problems.
            if (missingPaths.Length > 0) ReplaceSynchronizationProblemsForFiles(library, missingPaths, Array.Empty<TmdbSynchronizationProblem>());
            // Existing files are re-synced library by library, awaiting each one before starting
            // the next.
            if (existingPaths.Length > 0) await SynchronizeSingleMediaLibraryAsync(library, false, existingPaths, true);
        }
    }
    /// <summary>
    /// Looks up the library by the problem's stored name first, then by which library owns the
    /// path. It switches and reloads files only if that library is not already selected.
    /// </summary>
    private async void NavigateToSynchronizationProblem(TmdbSynchronizationProblem problem)
    {
        if (_isClosing || string.IsNullOrWhiteSpace(problem.FilePath)) return;
        var library = _mediaLibraries.FirstOrDefault(candidate => string.Equals(candidate.Name, problem.LibraryName, StringComparison.OrdinalIgnoreCase)) ?? FindOwningMediaLibrary(problem.FilePath, null);
        if (library is null) return;
        EnterLibraryHome(false, false);
        if (!ReferenceEquals(_selectedMediaLibrary, library)) { _selectedMediaLibrary = library; UpdateLibraryNavigationActiveItem(); await LoadSelectedLibraryFilesAsync(library, false); }
        // Re-checked after the await, because the window may have begun closing while files
        // loaded.
        if (_isClosing) return;
        var metadataFound = _libraryMetadataByFile.TryGetValue(problem.FilePath, out var cachedMetadata);
        // Uses cached metadata when present. Otherwise it loads it through scheduled SQL work at
        // visible priority, and the result may be null if the repository has nothing for the path.
        var metadata = metadataFound && cachedMetadata is not null ? cachedMetadata : (await RunScheduled(() => _mediaRepository.LoadForFiles([problem.FilePath]), BackgroundResource.Sql, BackgroundWorkPriority.Visible, null)).GetValueOrDefault(problem.FilePath);
        ShowLibraryMediaDetails(problem.FilePath, metadata);
        // Opens the series episode page only when the problem names a season and the metadata
        // resolves to a positive series id.
        if (problem.SeasonNumber is >= 0 && metadata is not null && GetSeriesTmdbId(metadata) is > 0 and var seriesId) OpenLibrarySeriesEpisodesPage(seriesId, problem.SeasonNumber.Value);
    }
}
