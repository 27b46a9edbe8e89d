/*
 * Opens a set of media locations into the playlist and starts playback, then keeps an "enhanced"
 * look-ahead queue of upcoming video files found on disk. OpenLocations filters and deduplicates
 * the input, chooses a resume position from an explicit value, library progress or the last-played
 * record, rebuilds the playlist and hands off to PlayAt. Enhanced discovery is guarded by
 * _enhancedPlaybackGeneration: ResetEnhancedPlaybackState increments it, and
 * EnsureEnhancedNextQueued captures it before a background disk scan so that late results are
 * dropped. Discovered files are inserted after the current folder's run of playlist items, with
 * same-folder files first and files from later folders behind them. Next-folder lookups walk the
 * sibling directories of the current folder in NaturalPathComparer order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the playlist from the given locations and starts playback at initialLocation, or at
    /// the first item when initialLocation is missing or not among the usable locations. When no
    /// location is usable, it shows a toast and returns before any playback field or the playlist
    /// is changed.
    /// </summary>
    private void OpenLocations(IEnumerable<string> locations, PlaybackLaunchOrigin launchOrigin = PlaybackLaunchOrigin.PersonalFolder, string? initialLocation = null, IReadOnlyDictionary<string, string>? displayTitles = null, bool continuousSeriesPlayback = false, bool catalogSeriesQueue = false, bool resumeFromMobile = false, long? explicitStartPosition = null, bool keepOrder = false)
    {
        // A trace that a caller has already begun is kept running, so its timings include this
        // method's steps.
        if (!_startupPlaybackTraceActive)
        {
            BeginStartupPlaybackTrace("demande de lecture reçue par OpenLocations", contextReady: true, launchOrigin.ToString());
        }
        long locationsStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        // Duplicates are removed case-insensitively, and the first spelling of each path is kept.
        // A directory is rejected here because IsUsableMediaLocation accepts only existing files
        // or absolute non-file URIs.
        var items = locations.Select(NormalizeMediaLocationArgument).Where(IsUsableMediaLocation).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        TraceStartupPlaybackDuration("Normalisation/validation des chemins", locationsStarted, $"{items.Length} fichier(s)");
        if (items.Length == 0)
        {
            ShowToast("Aucun média reconnu");
            return;
        }

        long resumeStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        long resumePosition = 0L;
        bool startFromBeginning = false;
        // The match is case-insensitive, so requestedLocation can differ in case from the stored
        // item. The lookup at the start-index step also compares case-insensitively, for this
        // reason.
        string requestedLocation = !string.IsNullOrWhiteSpace(initialLocation) && items.Contains(initialLocation, StringComparer.OrdinalIgnoreCase)
            ? initialLocation
            : items[0];
        // An explicit start position overrides any saved progress and skips the resume dialog. A
        // negative value is clamped to 0, which starts playback at the beginning.
        if (explicitStartPosition.HasValue)
        {
            resumePosition = explicitStartPosition.Value;
            resumePosition = Math.Max(0L, resumePosition);
        }
        else if (_resumePlayback && TryGetSavedMediaResumePosition(requestedLocation, out long savedPosition))
        {
            // The duration comes only from library progress. When only the last-played record
            // matched, it is 0, and ShouldSkipResumePrompt then never skips.
            long savedDuration = GetSavedMediaDuration(requestedLocation);
            if (!ShouldSkipResumePrompt(savedPosition, savedDuration))
            {
                // This flag is set whenever a prompt would apply, whatever the user answers. It
                // feeds the second PlayAt argument together with resumeFromMobile and
                // _autoPlayOnOpen.
                startFromBeginning = !resumeFromMobile;
                // A resume coming from mobile skips the dialog and always uses the saved position.
                if (resumeFromMobile || AskToResumeMediaBeforeOpen(requestedLocation, savedPosition))
                {
                    resumePosition = savedPosition;
                }
            }
        }
        TraceStartupPlaybackDuration("Lecture de la progression et choix de reprise", resumeStarted, resumePosition > 0 ? $"reprise à {FormatTime(resumePosition, false)}" : "démarrage au début");
        _playbackLaunchOrigin = launchOrigin;
        _librarySeriesContinuousPlayback = continuousSeriesPlayback;
        _catalogSeriesQueue = catalogSeriesQueue;
        _playbackStartupBusy = true;
        // The return-to-library navigation fields are kept only for FuseLibrary launches. Every
        // other origin clears them, so closing playback cannot jump back to a stale library page.
        if (launchOrigin != PlaybackLaunchOrigin.FuseLibrary)
        {
            _playbackReturnLibrary = null;
            _playbackReturnDetailPath = null;
            _playbackReturnEpisodesPage = false;
            _playbackReturnSeasonNumber = null;
        }
        long localFilesStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        // A single URL or missing file makes localFiles false, and that alone rules out enhanced
        // playback.
        bool localFiles = items.All(File.Exists);
        // True only when every file resolves to the same parent directory. For example, C:\A\1.mkv
        // and C:\A\2.mkv give one directory, while adding C:\B\3.mkv gives two.
        bool localFolder = localFiles && items.Length > 0 && items
            .Select(path => Path.GetDirectoryName(Path.GetFullPath(path)) ?? string.Empty)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count() == 1;
        TraceStartupPlaybackDuration("Vérification locale des fichiers/dossiers", localFilesStarted, localFiles ? (localFolder ? "même dossier" : "dossiers multiples") : "source non locale");
        // Files from one folder are reordered with NaturalPathComparer unless the caller asked to
        // keep its order. Mixed folders and URLs keep the caller's order.
        if (localFolder && !keepOrder)
        {
            items = items.OrderBy(path => path, NaturalPathComparer.Instance).ToArray();
        }
        // Series playback started from the library may span several folders and still qualify for
        // enhanced playback.
        bool includesSerialMediaSource = continuousSeriesPlayback &&
            (launchOrigin == PlaybackLaunchOrigin.FuseLibrary || launchOrigin == PlaybackLaunchOrigin.LibraryHome);
        // Every item must be a local file with an extension in EnhancedVideoExtensions. Files from
        // several folders qualify only through the series exception above.
        _enhancedPlaybackEligible = _enhancedPlaybackEnabled && localFiles && (localFolder || includesSerialMediaSource) && items.All(path => EnhancedVideoExtensions.Contains(Path.GetExtension(path)));
        // This clears any queued mpv media and bumps the generation before the playlist is
        // rebuilt, so a discovery still running for the old playlist discards its results.
        ResetEnhancedPlaybackState();
        _enhancedFolderTitleLocation = null;
        _playlistSearchQuery = string.Empty;
        PlaylistSearchTextBox.Clear();
        Playlist.Clear();
        _shufflePlayedIndices.Clear();
        foreach (string location in items)
        {
            PlaylistItem item = PlaylistItem.FromLocation(location);
            string? displayTitle = null;
            // A caller-supplied, non-blank title wins. Otherwise an episode title derived from
            // known metadata is used when one can be built.
            bool hasDisplayTitle = displayTitles is not null && displayTitles.TryGetValue(location, out displayTitle) && !string.IsNullOrWhiteSpace(displayTitle);
            if (!hasDisplayTitle && TryGetKnownPlaybackMetadata(location, out TmdbMediaMetadata? metadata) && TryBuildEpisodePlaybackTitle(location, metadata, out string? derivedTitle))
            {
                displayTitle = derivedTitle;
                hasDisplayTitle = true;
            }
            if (hasDisplayTitle)
            {
                // The replacement item copies only Location, Title and IsNetwork from the item
                // built by FromLocation.
                item = new PlaylistItem { Location = item.Location, Title = displayTitle, IsNetwork = item.IsNetwork };
            }
            item.DisplayFolderDepth = _playlistFolderDepth;
            Playlist.Add(item);
        }
        RefreshPlaylistCount();
        // The index falls back to 0 if requestedLocation is not found. The clamp that follows is
        // safe because the playlist holds at least one item at this point.
        int startIndex = Playlist.Select((item, index) => new { item, index })
            .FirstOrDefault(pair => string.Equals(pair.item.Location, requestedLocation, StringComparison.OrdinalIgnoreCase))?.index ?? 0;
        var startItem = Playlist[Math.Clamp(startIndex, 0, Playlist.Count - 1)];
        ResolvePlaylistPlaybackContext(startItem, "direct");
        long visualStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        ExitLibraryHome();
        ReleaseLibraryVisualResourcesForPlayback();
        TraceStartupPlaybackDuration("Préparation de la vue du lecteur", visualStarted, null);
        // The start is resolved through the resume position computed above, so
        // resumeFromLastPosition is passed as false to avoid a second lookup.
        PlayAt(Math.Clamp(startIndex, 0, Math.Max(0, Playlist.Count - 1)), resumeFromMobile || startFromBeginning || _autoPlayOnOpen, resumeFromLastPosition: false, resumePosition, configuredStartSource: "direct");
        EnsurePlaybackViewVisible();
        // EnsureEnhancedNextQueued returns at once if discovery has already started for the
        // current generation, so this call cannot queue twice.
        if (_showEnhancedUpcomingInPlaylist)
        {
            EnsureEnhancedNextQueued();
        }
    }
    /// <summary>
    /// Acts only while media is loaded, the library home is showing and the mini-player is hidden.
    /// It then forces layout passes so the video viewport redraws after the home view is left.
    /// </summary>
    private void EnsurePlaybackViewVisible()
    {
        if (_isClosing || _currentMedia is null || _isLibraryMiniPlayerVisible || !_isLibraryHomeVisible)
        {
            return;
        }
        ExitLibraryHome();
        AppShell.UpdateLayout();
        VideoViewport.InvalidateVisual();
        VideoViewport.UpdateLayout();
    }

    /// <summary>
    /// Returns true only when the dialog closes with a true result and its Resume flag is set. An
    /// unloaded or hidden window is not used as the dialog owner.
    /// </summary>
    private bool AskToResumeMediaBeforeOpen(string location, long positionMilliseconds)
    {
        string title = Path.GetFileNameWithoutExtension(location);
        if (string.IsNullOrWhiteSpace(title))
        {
            title = "ce média";
        }

        var dialog = new ResumePlaybackDialog(title, positionMilliseconds);
        MainWindow? owner = IsLoaded && IsVisible ? this : null;
        return ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, owner)) == true && dialog.Resume;
    }

    private bool TryGetSavedMediaResumePosition(string location, out long positionMilliseconds)
    {
        positionMilliseconds = 0L;
        if (string.IsNullOrWhiteSpace(location))
        {
            return false;
        }

        // Library progress takes priority. A watched entry, or one at or below 1 s,
        // returns false without falling back to the last-played position.
        if (_libraryMediaProgress.TryGetValue(location, out MediaWatchProgressData? progress))
        {
            if (progress.IsWatched || progress.PositionMilliseconds <= 1000)
            {
                return false;
            }

            positionMilliseconds = progress.PositionMilliseconds;
            return true;
        }

        // The last-played fallback is used only when no library progress entry exists. It needs a
        // case-insensitive path match and a position above 1 s.
        if (string.Equals(location, _lastMediaLocation, StringComparison.OrdinalIgnoreCase) && _lastMediaPositionMilliseconds > 1000)
        {
            positionMilliseconds = _lastMediaPositionMilliseconds;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Closing is confirmed only when the dialog returns true and Confirmed is set. Any other
    /// outcome, such as dismissing the dialog, returns false.
    /// </summary>
    private bool AskToConfirmClose()
    {
        var dialog = new ConfirmCloseDialog();
        return ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this)) == true && dialog.Confirmed;
    }

    private bool AskToConfirmCloseDuringSynchronization()
    {
        var dialog = new ConfirmCloseDialog(
            "Fermer Quabenor",
            "Fermer Quabenor ?",
            "Une synchronisation TMDB est encore en cours. Si vous quittez maintenant, elle sera interrompue et pourra être reprise au prochain démarrage. Voulez-vous vraiment quitter Quabenor ?",
            "Fermer quand même",
            false,
            false,
            false,
            false);
        return ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this)) == true && dialog.Confirmed;
    }

    /// <summary>
    /// Returns 0 when there is no library progress for the location, and a negative stored duration
    /// is also clamped to 0.
    /// </summary>
    private long GetSavedMediaDuration(string location)
    {
        return _libraryMediaProgress.TryGetValue(location, out MediaWatchProgressData? progress)
            ? Math.Max(0L, progress.DurationMilliseconds)
            : 0L;
    }

    /// <summary>
    /// Returns true when the saved position is close enough to either end that asking is pointless.
    /// For example, 30 000 ms of 600 000 ms is 5 %, so with a start skip of 5 the prompt is
    /// skipped. With an end skip of 10, any position at 90 % or more is also skipped. An unknown
    /// duration of 0 or less never skips.
    /// </summary>
    private bool ShouldSkipResumePrompt(long positionMilliseconds, long durationMilliseconds)
    {
        if (durationMilliseconds <= 0)
        {
            return false;
        }

        double progressPercent = Math.Clamp(positionMilliseconds / (double)durationMilliseconds * 100d, 0d, 100d);
        return progressPercent <= Math.Clamp(_resumePromptStartSkipPercent, 0, 100) ||
            progressPercent >= 100d - Math.Clamp(_resumePromptEndSkipPercent, 0, 100);
    }
    /// <summary>
    /// Accepts an existing file or an absolute URI that is not a file URI. Directories, and file
    /// URIs to missing files, are rejected.
    /// </summary>
    private static bool IsUsableMediaLocation(string location)
    {
        if (string.IsNullOrWhiteSpace(location))
        {
            return false;
        }

        if (File.Exists(location))
        {
            return true;
        }

        return Uri.TryCreate(location, UriKind.Absolute, out Uri? uri) && !uri.IsFile;
    }

    /// <summary>
    /// Same rule as IsUsableMediaLocation, except that existing directories are also accepted.
    /// </summary>
    private static bool IsUsablePlaylistLocation(string location)
    {
        if (string.IsNullOrWhiteSpace(location))
        {
            return false;
        }

        if (File.Exists(location) || Directory.Exists(location))
        {
            return true;
        }

        return Uri.TryCreate(location, UriKind.Absolute, out Uri? uri) && !uri.IsFile;
    }

    /// <summary>
    /// Incrementing _enhancedPlaybackGeneration invalidates any EnsureEnhancedNextQueued call still
    /// awaiting its disk scan. Clearing _enhancedNextDiscoveryStarted lets discovery run again for
    /// the new state.
    /// </summary>
    private void ResetEnhancedPlaybackState()
    {
        _mediaPlayer.ClearQueuedMedia();
        _enhancedPreloadStarted = false;
        _enhancedPreloadThresholdReached = false;
        _enhancedNextLocation = null;
        _enhancedQueuedInMpvLocation = null;
        _enhancedPendingAutoAdvanceIndex = -1;
        _enhancedNextDiscoveryStarted = false;
        _enhancedCurrentMediaLoaded = false;
        _enhancedPlaybackGeneration++;
    }

    /// <summary>
    /// Unlike OpenLocations, this requires a non-empty playlist whose files all share one folder,
    /// with no series exception. The state is then reset and recomputed for the current item.
    /// </summary>
    private void RefreshEnhancedPlaybackEligibility()
    {
        string[] locations = Playlist.Select(static item => item.Location).ToArray();
        bool localFiles = locations.Length > 0 && locations.All(File.Exists);
        bool localFolder = localFiles && locations
            .Select(path => Path.GetDirectoryName(Path.GetFullPath(path)) ?? string.Empty)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count() == 1;
        _enhancedPlaybackEligible = _enhancedPlaybackEnabled && localFiles && localFolder && locations.All(path => EnhancedVideoExtensions.Contains(Path.GetExtension(path)));
        ResetEnhancedPlaybackStateForCurrentMedia();
    }

    /// <summary>
    /// Picks the preload target in this priority: the next index allowed by the series policy,
    /// otherwise the following playlist item, otherwise the first item when the playlist repeats.
    /// Each candidate is used only if its file exists. Folder discovery then runs to fill in more
    /// items.
    /// </summary>
    private void ResetEnhancedPlaybackStateForCurrentMedia()
    {
        ResetEnhancedPlaybackState();
        if (!CanUseEnhancedCurrentMedia())
        {
            return;
        }

        if (HasSeriesAutomaticPlaybackPolicy)
        {
            int nextQueueIndex = NextAllowedSeriesQueueIndex(forceAdvance: false);
            if (nextQueueIndex >= 0 && File.Exists(Playlist[nextQueueIndex].Location))
            {
                _enhancedNextLocation = Playlist[nextQueueIndex].Location;
            }
        }
        else if (_currentIndex + 1 < Playlist.Count)
        {
            string candidate = Playlist[_currentIndex + 1].Location;
            if (File.Exists(candidate))
            {
                _enhancedNextLocation = candidate;
            }
        }
        else if (_repeatPlaylist && Playlist.Count > 0 && File.Exists(Playlist[0].Location))
        {
            _enhancedNextLocation = Playlist[0].Location;
        }

        EnsureEnhancedNextQueued();
    }

    /// <summary>
    /// True only when enhanced playback is enabled, _currentIndex is in range, and the current item
    /// is an existing file with an enhanced video extension.
    /// </summary>
    private bool CanUseEnhancedCurrentMedia()
    {
        if (!_enhancedPlaybackEnabled || _currentIndex < 0 || _currentIndex >= Playlist.Count)
        {
            return false;
        }

        string location = Playlist[_currentIndex].Location;
        return File.Exists(location) && EnhancedVideoExtensions.Contains(Path.GetExtension(location));
    }

    /// <summary>
    /// The first file found on disk after the current one wins. Otherwise the next playlist item is
    /// used if it is an existing file. This performs the disk scan synchronously on the calling
    /// thread.
    /// </summary>
    private string? ResolveEnhancedNextLocation()
    {
        if (!CanUseEnhancedCurrentMedia())
        {
            return null;
        }

        string[] upcoming = ResolveEnhancedUpcomingLocations();
        if (upcoming.Length > 0)
        {
            return upcoming[0];
        }

        if (_currentIndex + 1 < Playlist.Count)
        {
            string candidate = Playlist[_currentIndex + 1].Location;
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    private string[] ResolveEnhancedUpcomingLocations()
    {
        if (!CanUseEnhancedCurrentMedia())
        {
            return [];
        }

        // The next folder is included only when it is both shown in the playlist and allowed for
        // automatic advance.
        return ResolveEnhancedUpcomingLocations(
            Playlist[_currentIndex].Location,
            _showEnhancedNextFolderInPlaylist && _enhancedFolderAdvanceEnabled);
    }

    /// <summary>
    /// Lists every enhanced video under the current file's directory, subfolders included, sorted
    /// with NaturalPathComparer. It returns the files after the current one, optionally followed by
    /// the first non-empty sibling folder. If the current file is not in that listing, for example
    /// because its extension is not an enhanced one, the result is empty. I/O and path errors also
    /// yield an empty array.
    /// </summary>
    private static string[] ResolveEnhancedUpcomingLocations(string location, bool includeNextFolder)
    {
        try
        {
            string currentLocation = Path.GetFullPath(location);
            string? currentDirectory = Path.GetDirectoryName(currentLocation);
            if (string.IsNullOrWhiteSpace(currentDirectory))
            {
                return [];
            }

            // Full paths are needed so the case-insensitive comparison with currentLocation
            // matches regardless of how the enumeration spells the path.
            string[] files = GetEnhancedVideoFiles(currentDirectory, SearchOption.AllDirectories)
                .Select(Path.GetFullPath)
                .ToArray();
            int currentIndex = Array.FindIndex(files, file => string.Equals(file, currentLocation, StringComparison.OrdinalIgnoreCase));
            if (currentIndex < 0)
            {
                return [];
            }

            var upcoming = files.Skip(currentIndex + 1).ToArray();

            if (includeNextFolder)
            {
                upcoming = upcoming.Concat(ResolveEnhancedFolderPreviewLocations(currentLocation)).ToArray();
            }

            return upcoming;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return [];
        }
    }

    private string[] ResolveEnhancedFolderPreviewLocations()
    {
        if (_currentIndex < 0 || _currentIndex >= Playlist.Count)
        {
            return [];
        }

        return ResolveEnhancedFolderPreviewLocations(Playlist[_currentIndex].Location);
    }

    /// <summary>
    /// Finds the first directory after the current one among its parent's subdirectories, sorted
    /// with NaturalPathComparer, that contains any enhanced video at any depth, and returns all
    /// those files. A file directly under a drive root has no parent folder to scan, so the result
    /// is empty.
    /// </summary>
    private static string[] ResolveEnhancedFolderPreviewLocations(string location)
    {
        try
        {
            string currentLocation = Path.GetFullPath(location);
            string? currentDirectory = Path.GetDirectoryName(currentLocation);
            string? parentDirectory = string.IsNullOrWhiteSpace(currentDirectory)
                ? null
                : Directory.GetParent(currentDirectory)?.FullName;
            if (string.IsNullOrWhiteSpace(currentDirectory) || string.IsNullOrWhiteSpace(parentDirectory))
            {
                return [];
            }

            string[] siblings = Directory.EnumerateDirectories(parentDirectory)
                .OrderBy(directory => directory, NaturalPathComparer.Instance)
                .ToArray();
            int currentFolderIndex = Array.FindIndex(siblings, directory =>
                string.Equals(Path.GetFullPath(directory), Path.GetFullPath(currentDirectory), StringComparison.OrdinalIgnoreCase));
            if (currentFolderIndex < 0)
            {
                return [];
            }

            for (int index = currentFolderIndex + 1; index < siblings.Length; index++)
            {
                string[] files = GetEnhancedVideoFiles(siblings[index], SearchOption.AllDirectories);
                if (files.Length > 0)
                {
                    return files.Select(Path.GetFullPath).ToArray();
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Une vignette optionnelle ne doit jamais perturber le pont du prochain fichier.
        }

        return [];
    }

    /// <summary>
    /// Looks only at the top level of the file's own directory. It returns null for the last file,
    /// for a file whose extension is not listed, or on I/O and path errors.
    /// </summary>
    private static string? FindNextSiblingLocation(string location)
    {
        if (!File.Exists(location))
        {
            return null;
        }

        try
        {
            string fullLocation = Path.GetFullPath(location);
            string? directory = Path.GetDirectoryName(fullLocation);
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                return null;
            }

            string[] files = GetEnhancedVideoFiles(directory);
            int index = Array.FindIndex(files, file => string.Equals(Path.GetFullPath(file), fullLocation, StringComparison.OrdinalIgnoreCase));
            return index >= 0 && index + 1 < files.Length ? files[index + 1] : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Scans only the top directory unless told otherwise. With AllDirectories, an error raised
    /// while walking any subfolder is caught here and empties the whole result, not just that
    /// subfolder.
    /// </summary>
    private static string[] GetEnhancedVideoFiles(string directory, SearchOption searchOption = SearchOption.TopDirectoryOnly)
    {
        try
        {
            return Directory.EnumerateFiles(directory, "*", searchOption)
                .Where(file => EnhancedVideoExtensions.Contains(Path.GetExtension(file)))
                .OrderBy(file => file, NaturalPathComparer.Instance)
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return [];
        }
    }

    /// <summary>
    /// Returns a file from another folder only when the current file is the last enhanced video in
    /// its own folder tree. It then takes the first file, in the next sibling folder that has any,
    /// that CanAutomaticallyAdvanceTo accepts. Unlike the preview lookup, a sibling folder whose
    /// files are all rejected is skipped.
    /// </summary>
    private string? ResolveEnhancedFolderNextLocation()
    {
        if (SuppressSeriesFolderDiscovery)
        {
            return null;
        }

        if (!_enhancedFolderAdvanceEnabled || _currentIndex < 0 || _currentIndex >= Playlist.Count)
        {
            return null;
        }

        try
        {
            string currentLocation = Path.GetFullPath(Playlist[_currentIndex].Location);
            string? currentDirectory = Path.GetDirectoryName(currentLocation);
            if (string.IsNullOrWhiteSpace(currentDirectory))
            {
                return null;
            }

            string[] folderFiles = GetEnhancedVideoFiles(currentDirectory, SearchOption.AllDirectories)
                .Select(Path.GetFullPath)
                .ToArray();
            int currentFileIndex = Array.FindIndex(folderFiles, file => string.Equals(file, currentLocation, StringComparison.OrdinalIgnoreCase));
            // A current file that is missing from the listing gives index -1, which is never the
            // last index, so this also returns null.
            if (folderFiles.Length == 0 || currentFileIndex != folderFiles.Length - 1)
            {
                return null;
            }

            string? parentDirectory = Directory.GetParent(currentDirectory)?.FullName;
            if (string.IsNullOrWhiteSpace(parentDirectory))
            {
                return null;
            }

            string[] siblingDirectories = Directory.EnumerateDirectories(parentDirectory)
                .OrderBy(directory => directory, NaturalPathComparer.Instance)
                .ToArray();
            int currentDirectoryIndex = Array.FindIndex(siblingDirectories, directory =>
                string.Equals(Path.GetFullPath(directory), Path.GetFullPath(currentDirectory), StringComparison.OrdinalIgnoreCase));
            if (currentDirectoryIndex < 0)
            {
                return null;
            }

            for (int index = currentDirectoryIndex + 1; index < siblingDirectories.Length; index++)
            {
                string[] nextFiles = GetEnhancedVideoFiles(siblingDirectories[index], SearchOption.AllDirectories)
                    .Where(CanAutomaticallyAdvanceTo)
                    .ToArray();
                if (nextFiles.Length > 0)
                {
                    return nextFiles[0];
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // La détection de dossier suivant est opportuniste.
        }

        return null;
    }

    /// <summary>
    /// The flag is set before the first await, so calls made while the scan runs return early. The
    /// generation and current location are captured so the results can be checked against the state
    /// after the await.
    /// </summary>
    private async void EnsureEnhancedNextQueued()
    {
        if (SuppressSeriesFolderDiscovery || !CanUseEnhancedCurrentMedia() || _enhancedNextDiscoveryStarted)
        {
            return;
        }

        _enhancedNextDiscoveryStarted = true;
        int generation = _enhancedPlaybackGeneration;
        string currentLocation = Playlist[_currentIndex].Location;
        bool includeNextFolder = _showEnhancedNextFolderInPlaylist && _enhancedFolderAdvanceEnabled;
        string[] upcoming;
        try
        {
            // The scan runs as scheduled background disk work, so the UI thread does not block on
            // the recursive enumeration.
            upcoming = await RunScheduled(
                () => ResolveEnhancedUpcomingLocations(currentLocation, includeNextFolder),
                BackgroundResource.Disk,
                BackgroundWorkPriority.ProbableNavigation,
                null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            upcoming = [];
        }
        // Results are dropped if the window is closing, state was reset in the meantime, or a
        // different item is now current.
        if (_isClosing ||
            generation != _enhancedPlaybackGeneration ||
            _currentIndex < 0 ||
            _currentIndex >= Playlist.Count ||
            !string.Equals(Playlist[_currentIndex].Location, currentLocation, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        ApplyEnhancedUpcomingLocations(upcoming);
        // If playback passed the preload threshold while the scan was still running, the preload
        // starts now, because the threshold event has already happened.
        if (_enhancedCurrentMediaLoaded && _enhancedPreloadThresholdReached)
        {
            StartEnhancedPreload();
        }
    }

    /// <summary>
    /// Inserts discovered files into the playlist as enhanced-queued items. When upcoming items are
    /// not shown, only the first accepted file is inserted.
    /// </summary>
    private void ApplyEnhancedUpcomingLocations(string[] upcoming)
    {
        if (SuppressSeriesFolderDiscovery)
        {
            return;
        }

        upcoming = upcoming.Where(CanAutomaticallyAdvanceTo).ToArray();
        if (!CanUseEnhancedCurrentMedia() || upcoming.Length == 0)
        {
            return;
        }

        // A target already chosen, for example by the series policy in
        // ResetEnhancedPlaybackStateForCurrentMedia, is not overwritten.
        _enhancedNextLocation ??= upcoming[0];
        string[] locationsToShow = _showEnhancedUpcomingInPlaylist
            ? upcoming
            : upcoming.Take(1).ToArray();

        bool changed = false;
        // The null-forgiving operator relies on CanUseEnhancedCurrentMedia having confirmed above
        // that the current item is an existing local file.
        string currentDirectory = Path.GetDirectoryName(Path.GetFullPath(Playlist[_currentIndex].Location))!;

        // Un nouveau sous-dossier ne doit pas remonter dans le dossier courant.
        // On insère d'abord ses fichiers directs, puis on reprend le point
        // d'insertion après lui pour placer ensuite les lointains attendus.
        string[] currentFolderLocations = locationsToShow
            .Where(location => !IsDifferentDirectory(location, currentDirectory))
            .ToArray();
        string[] preparedFolderLocations = locationsToShow
            .Where(location => IsDifferentDirectory(location, currentDirectory))
            .ToArray();
        // Same-folder files go right after the current folder's run of items, in discovery order.
        int insertIndex = FindEnhancedFolderInsertionIndex(currentDirectory);

        foreach (string next in currentFolderLocations)
        {
            // A same-folder file already in the playlist is left exactly as it is, including its
            // flags.
            if (Playlist.FirstOrDefault(item => string.Equals(item.Location, next, StringComparison.OrdinalIgnoreCase)) is null)
            {
                PlaylistItem preparedItem = PlaylistItem.FromLocation(next);
                preparedItem.DisplayFolderDepth = _playlistFolderDepth;
                preparedItem.IsEnhancedQueued = true;
                Playlist.Insert(insertIndex++, preparedItem);
                changed = true;
            }
        }

        // Les dossiers suivants sont préparés derrière tout le contenu du dossier courant.
        insertIndex = FindEnhancedFolderInsertionIndex(currentDirectory);
        // Only the first item from another folder, whether newly inserted or already present, is
        // marked as a folder start.
        bool folderStartMarked = false;
        foreach (string next in preparedFolderLocations)
        {
            PlaylistItem? existing = Playlist.FirstOrDefault(item => string.Equals(item.Location, next, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                // Manually queued items keep their state and are never re-flagged as enhanced.
                if (!existing.IsManualQueueItem)
                {
                    existing.IsEnhancedQueued = true;
                    if (!folderStartMarked && IsDifferentDirectory(existing.Location, currentDirectory))
                    {
                        MarkEnhancedFolderStart(existing, currentDirectory);
                        folderStartMarked = true;
                    }
                }
                continue;
            }

            PlaylistItem item = PlaylistItem.FromLocation(next);
            item.DisplayFolderDepth = _playlistFolderDepth;
            item.IsEnhancedQueued = true;
            if (!folderStartMarked && IsDifferentDirectory(next, currentDirectory))
            {
                MarkEnhancedFolderStart(item, currentDirectory);
                folderStartMarked = true;
            }
            Playlist.Insert(insertIndex++, item);
            changed = true;
        }

        // The count and selection are refreshed only when items were inserted. Re-flagging items
        // that already existed does not trigger a refresh.
        if (changed)
        {
            RefreshPlaylistCount();
            SelectCurrentPlaylistItem();
        }
    }

    /// <summary>
    /// Starts just after the current item and skips every following item that is not in a different
    /// directory. For example, with the current item at 3, items 4 and 5 in the same folder and
    /// item 6 elsewhere, the result is 6.
    /// </summary>
    private int FindEnhancedFolderInsertionIndex(string currentDirectory)
    {
        int insertIndex = Math.Min(_currentIndex + 1, Playlist.Count);
        while (insertIndex < Playlist.Count && !IsDifferentDirectory(Playlist[insertIndex].Location, currentDirectory))
        {
            insertIndex++;
        }

        return insertIndex;
    }

    /// <summary>
    /// Compares the folder root from GetEnhancedFolderRoot with the full reference path, ignoring
    /// case. A blank root counts as the same directory, so such items stay with the current folder.
    /// </summary>
    private static bool IsDifferentDirectory(string location, string referenceDirectory)
    {
        string root = GetEnhancedFolderRoot(location, referenceDirectory);

        return !string.IsNullOrWhiteSpace(root) &&
               !string.Equals(root, Path.GetFullPath(referenceDirectory), StringComparison.OrdinalIgnoreCase);
    }
}
