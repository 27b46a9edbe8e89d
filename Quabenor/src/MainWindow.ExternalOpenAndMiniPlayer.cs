/*
 * Manages the main window's playlist restore, media opened from the command line or from another
 * launch, the switch between the library home view and playback, and the mini player shown over
 * the library. Command-line arguments and external requests pass through
 * NormalizeMediaLocationArgument and IsUsableMediaLocation before OpenLocations receives them.
 * Entering the library home hides the playback surface and moves video output to the mini player
 * when media is still loaded; leaving the library home gives the output back to the main
 * VideoView. The mini player takes its timeline, state and volume from the shared player fields.
 * Its seek slider and frame image are driven by flags that the seek handlers and the frame loader
 * set and clear.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Picks the library grid column count. A stored column count from 4 to
    /// LibraryGridColumnsMaximum wins. Otherwise a stored size percent from 50 to 200 is mapped
    /// onto 4 + ratio × 8 columns and clamped (50 gives 4 and 200 gives 12 before the clamp). Any
    /// other stored data falls back to 8 columns.
    /// </summary>
    private static int ReadLibraryGridColumns(PlayerSession session)
    {
        if (session.LibraryGridColumns is >= 4 and <= LibraryGridColumnsMaximum)
        {
            return session.LibraryGridColumns.Value;
        }

        var percent = session.LibraryGridSizePercent;
        if (percent is >= 50 and <= 200)
        {
            var ratio = (percent - 50) / 150;
            return Math.Clamp((int)Math.Round(4 + ratio * 8), 4, LibraryGridColumnsMaximum);
        }

        return 8;
    }

    /// <summary>
    /// The playlist grid accepts only a stored column count from 4 to the shared maximum; any other
    /// value gives 8.
    /// </summary>
    private static int ReadPlaylistGridColumns(PlayerSession session)
    {
        return session.PlaylistGridColumns is >= 4 and <= LibraryGridColumnsMaximum
            ? session.PlaylistGridColumns.Value
            : 8;
    }

    /// <summary>
    /// Replaces the playlist with saved entries and clears the current index, so nothing counts as
    /// playing afterwards. Locations are normalized before they are filtered and deduplicated, so
    /// two spellings of one file collapse into one entry. The comparison ignores case, and the
    /// first occurrence keeps its title and flags.
    /// </summary>
    private void RestoreSavedPlaylist(IEnumerable<PlaylistItemData> savedItems)
    {
        Playlist.Clear();
        _currentIndex = -1;

        foreach (var saved in (savedItems ?? [])
                     .Where(static item => !string.IsNullOrWhiteSpace(item.Location))
                     .Select(static item => (Saved: item, Location: NormalizeMediaLocationArgument(item.Location)))
                     .Where(static item => IsUsableMediaLocation(item.Location))
                     .GroupBy(static item => item.Location, StringComparer.OrdinalIgnoreCase)
                     .Select(static group => group.First()))
        {
            // A blank saved title falls back to the title derived from the location. Negative
            // saved durations are stored as 0.
            var item = new PlaylistItem
            {
                Location = saved.Location,
                Title = string.IsNullOrWhiteSpace(saved.Saved.Title)
                    ? PlaylistItem.FromLocation(saved.Location).Title
                    : saved.Saved.Title,
                IsNetwork = saved.Saved.IsNetwork,
                DurationMilliseconds = Math.Max(0, saved.Saved.DurationMilliseconds),
                IsEnhancedQueued = saved.Saved.IsEnhancedQueued,
                IsEnhancedFolderStart = saved.Saved.IsEnhancedFolderStart,
                EnhancedFolderTitle = saved.Saved.EnhancedFolderTitle ?? string.Empty,
                IsManualQueueItem = saved.Saved.IsManualQueueItem
            };
            // Each restored item takes the window's current folder depth. ApplyPlaylistFolderDepth
            // re-applies that depth to every item when it changes.
            item.DisplayFolderDepth = _playlistFolderDepth;
            Playlist.Add(item);
        }
    }

    private void ApplyPlaylistFolderDepth()
    {
        foreach (var item in Playlist)
        {
            item.DisplayFolderDepth = _playlistFolderDepth;
        }
    }

    /// <summary>
    /// Returns false, and leaves the startup cloak in place, when no usable path was passed.
    /// Otherwise the window is uncloaked before the paths are opened, so playback does not start
    /// behind a hidden window.
    /// </summary>
    private bool OpenCommandLineMedia()
    {
        var locations = ResolveCommandLineMediaLocations();
        if (locations.Length == 0)
        {
            return false;
        }

        ReleaseStartupWindowCloakForPlayback();

        OpenLocations(locations, PlaybackLaunchOrigin.PersonalFolder);
        return true;
    }

    /// <summary>
    /// Runs its body only while the startup presentation is still pending, so later calls do
    /// nothing. Both the main window and the video overlay are uncloaked when their native handles
    /// exist. The overlay state is then recomputed, because it was hidden for startup.
    /// </summary>
    private void ReleaseStartupWindowCloakForPlayback()
    {
        if (!_startupWindowPresentationPending)
        {
            return;
        }

        _startupWindowPresentationPending = false;
        _videoOverlayHiddenForStartup = false;

        if (_windowHandle != IntPtr.Zero)
        {
            SetWindowCloaked(_windowHandle, false);
        }

        if (_videoOverlayHandle != IntPtr.Zero)
        {
            SetWindowCloaked(_videoOverlayHandle, false);
        }

        _startupWindowsCloaked = false;
        UpdateVideoOverlayPresentationState();
        RecoverPlayerOverlayIfNeeded();
    }

    private static string NormalizeMediaLocationArgument(string? value)
    {
        var location = value?.Trim() ?? string.Empty;
        if (location.Length >= 2 && location[0] == '"' && location[^1] == '"')
        {
            location = location[1..^1];
        }

        if (Uri.TryCreate(location, UriKind.Absolute, out var uri) && uri.IsFile)
        {
            return uri.LocalPath;
        }

        try
        {
            if (File.Exists(location) || Directory.Exists(location))
            {
                return Path.GetFullPath(location);
            }
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // Malformed or inaccessible paths are not fatal here; the later usability check
            // decides whether they are dropped.
            return location;
        }

        return location;
    }

    internal static string[] ResolveCommandLineMediaLocations()
    {
        // The first command-line element is the executable, so it is skipped before normalization.
        var arguments = Environment.GetCommandLineArgs()
            .Skip(1)
            .Select(NormalizeMediaLocationArgument)
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .ToArray();

        if (arguments.Length == 0)
        {
            return Array.Empty<string>();
        }

        // When at least one argument is usable on its own, those arguments are returned with
        // case-insensitive duplicates removed, and the rejoining pass below is skipped.
        var exactInputs = arguments
            .Where(IsUsableMediaLocation)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (exactInputs.Length > 0)
        {
            return exactInputs;
        }

        // Some Windows registrations or launch stubs split a local path at every
        // space. Rebuilding from the left preserves multiple file arguments
        // whose individual paths contain no separators.
        var recoveredInputs = new List<string>();
        // Example: the pieces C:\My and Movie.mkv. The first piece contains a backslash, so joins
        // of growing length are tried: C:\My, then C:\My Movie.mkv, which is kept if it is usable.
        // Movie.mkv has no separator or colon, so it is never a start index. Pieces starting with
        // a dash are treated as switches and skipped.
        for (var startIndex = 0; startIndex < arguments.Length; startIndex++)
        {
            var argument = arguments[startIndex];
            if (argument.StartsWith("-", StringComparison.Ordinal) ||
                (!argument.Contains('\\') && !argument.Contains('/') && !argument.Contains(':', StringComparison.Ordinal)))
            {
                continue;
            }

            // The shortest usable join from each start index wins, and the search for that start
            // stops there. A start index for which no join is usable adds nothing.
            for (var length = 1; startIndex + length <= arguments.Length; length++)
            {
                var candidate = string.Join(' ', arguments.Skip(startIndex).Take(length));
                if (!IsUsableMediaLocation(candidate))
                {
                    continue;
                }

                recoveredInputs.Add(candidate);
                break;
            }
        }

        return recoveredInputs
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Handles a request to open media that arrives from outside the running window. Before startup
    /// is ready, the raw locations are stored as the pending set, and a later request replaces an
    /// earlier one. Requests made while the window is closing are ignored.
    /// </summary>
    internal void HandleExternalOpenRequest(IEnumerable<string> locations)
    {
        if (_isClosing)
        {
            return;
        }

        if (!_applicationStartupReady)
        {
            _pendingStartupOpenLocations = locations.ToArray();
            return;
        }

        var normalized = locations
            .Select(NormalizeMediaLocationArgument)
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Where(IsUsableMediaLocation)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The window is restored and brought forward even when no location survives filtering, so
        // a launch with no usable path still surfaces the player.
        RestoreWindowForExternalMedia();

        if (normalized.Length == 0)
        {
            return;
        }

        // A request for the file that is already playing in this instance
        // forwards focus and leaves playback intact instead of reopening it.
        if (normalized.Length == 1 &&
            _currentIndex >= 0 &&
            string.Equals(_currentMedia?.Location, normalized[0], StringComparison.OrdinalIgnoreCase))
        {
            // The playback origin and every return-to-library target are reset, as if the file had
            // been opened from a personal folder. The library home is then left so the player is
            // shown, and paused, stopped or ended playback is resumed by toggling it.
            _playbackStartupBusy = true;
            _playbackLaunchOrigin = PlaybackLaunchOrigin.PersonalFolder;
            _playbackReturnLibrary = null;
            _playbackReturnDetailPath = null;
            _playbackReturnEpisodesPage = false;
            _playbackReturnSeasonNumber = null;
            ExitLibraryHome();
            if (_mediaPlayer.State is PlaybackState.Paused or PlaybackState.Stopped or PlaybackState.Ended)
            {
                TogglePlayback();
            }
            return;
        }

        OpenLocations(normalized, PlaybackLaunchOrigin.PersonalFolder);
    }

    /// <summary>
    /// Brings the window forward through both WPF state and Win32 calls. A minimized fullscreen
    /// window is restored as maximized, not normal. The overlay is then realigned, and in
    /// fullscreen it is raised again above the taskbar.
    /// </summary>
    private void RestoreWindowForExternalMedia()
    {
        if (_isClosing)
        {
            return;
        }

        if (WindowState == WindowState.Minimized)
        {
            WindowState = _isFullscreen ? WindowState.Maximized : WindowState.Normal;

            if (_windowHandle != IntPtr.Zero)
            {
                _ = ShowWindow(_windowHandle, _isFullscreen ? SwShowMaximized : SwRestore);
            }
        }

        if (!IsVisible)
        {
            Show();
        }

        Activate();

        if (_windowHandle != IntPtr.Zero)
        {
            _ = BringWindowToTop(_windowHandle);
            _ = SetForegroundWindow(_windowHandle);
        }

        UpdateVideoOverlayPresentationState();
        RecoverPlayerOverlayIfNeeded();
        AlignVideoOverlayWindow();
        if (_isFullscreen)
        {
            BringFullscreenWindowsAboveTaskbar();
        }
    }

    /// <summary>
    /// Only bumps the generation counter. A batched release loop started with an older generation
    /// sees the mismatch and stops at its next check.
    /// </summary>
    private void ReleaseLibraryVisualResourcesForPlayback()
    {
        _libraryVisualReleaseGeneration++;
    }

    /// <summary>
    /// Empties library visual collections a few items at a time, yielding to the dispatcher at
    /// background priority between passes. The loop stops when the window closes, when the library
    /// home becomes visible again, when a newer generation is issued, or when every collection is
    /// empty.
    /// </summary>
    private async Task ReleaseLibraryVisualCollectionsInBatchesAsync(int generation)
    {
        await Dispatcher.Yield(DispatcherPriority.Background);

        while (!_isClosing && !_isLibraryHomeVisible && generation == _libraryVisualReleaseGeneration)
        {
            // Each pass removes at most 4 items. Items are taken from the end of the first
            // non-empty collection in a fixed order, from virtual rows through actor media. The
            // early return ends the task once all of them are empty.
            for (var removed = 0; removed < 4; removed++)
            {
                if (_libraryVirtualRows.Count > 0)
                {
                    _libraryVirtualRows.RemoveAt(_libraryVirtualRows.Count - 1);
                    continue;
                }

                if (LibraryDetailSeasonItemsPanel.Children.Count > 0)
                {
                    LibraryDetailSeasonItemsPanel.Children.RemoveAt(LibraryDetailSeasonItemsPanel.Children.Count - 1);
                    continue;
                }

                if (LibraryDetailEpisodeItemsPanel.Children.Count > 0)
                {
                    LibraryDetailEpisodeItemsPanel.Children.RemoveAt(LibraryDetailEpisodeItemsPanel.Children.Count - 1);
                    continue;
                }

                if (LibrarySeriesEpisodesItemsPanel.Children.Count > 0)
                {
                    LibrarySeriesEpisodesItemsPanel.Children.RemoveAt(LibrarySeriesEpisodesItemsPanel.Children.Count - 1);
                    continue;
                }

                if (LibraryDetailCastItemsPanel.Children.Count > 0)
                {
                    LibraryDetailCastItemsPanel.Children.RemoveAt(LibraryDetailCastItemsPanel.Children.Count - 1);
                    continue;
                }

                if (LibrarySeriesEpisodesCastItemsPanel.Children.Count > 0)
                {
                    LibrarySeriesEpisodesCastItemsPanel.Children.RemoveAt(LibrarySeriesEpisodesCastItemsPanel.Children.Count - 1);
                    continue;
                }

                if (LibraryDetailOwnedActorMediaPanel.Children.Count > 0)
                {
                    LibraryDetailOwnedActorMediaPanel.Children.RemoveAt(LibraryDetailOwnedActorMediaPanel.Children.Count - 1);
                    continue;
                }

                return;
            }

            await Dispatcher.Yield(DispatcherPriority.Background);
        }
    }
    /// <summary>
    /// Switches to the library home. The flag is set first, then startup contention is released,
    /// the hide timers are stopped, and the playback controls and video viewport are hidden. When
    /// preserveCurrentLibrary is false, the search box and global search results are cleared.
    /// </summary>
    private void EnterLibraryHome(bool preserveCurrentLibrary = false, bool prepareInitialLayout = false)
    {
        if (_isClosing)
        {
            return;
        }

        CancelPlaybackControlsStartupStabilization();
        _isLibraryHomeVisible = true;
        UpdateTopBarPointerDetection();
        UpdateLibraryNavigationActiveItem();
        ReleasePlaybackStartupContention();
        _videoOverlayHiddenForStartup = true;
        _controlsHideTimer.Stop();
        _toolBarHideTimer.Stop();
        _cursorHideTimer.Stop();
        HidePlaybackControlsImmediately();
        EmptyState.Visibility = Visibility.Collapsed;
        VideoViewport.Visibility = Visibility.Collapsed;
        LibraryHome.Visibility = Visibility.Visible;
        if (!preserveCurrentLibrary)
        {
            CloseGlobalSearchResults();
            LibrarySearchTextBox.Clear();
        }
        LibrarySyncStatusText.Visibility = Visibility.Collapsed;
        SetPlaybackCursorVisibility(visible: true);
        _cursorIsHidden = false;
        UpdateLibraryViewModeControls();
        // The existing folder panel is only revealed when a library is selected and already has
        // files and items. Otherwise ShowLibraryHomeContent rebuilds the content.
        if (preserveCurrentLibrary && _selectedMediaLibrary is not null && _libraryAllFiles.Length > 0 && LibraryFolderItemsPanel.Items.Count > 0)
        {
            HideLibraryMediaDetails();
            LibraryFilterBar.Visibility = Visibility.Visible;
            LibraryFolderItemsPanel.Visibility = Visibility.Visible;
            LibraryContentEmptyState.Visibility = Visibility.Collapsed;
        }
        else
        {
            ShowLibraryHomeContent(prepareInitialLayout: prepareInitialLayout);
        }
        ScheduleLibraryGridLayoutSynchronization();
        UpdateVideoOverlayPresentationState();
        LocalizationService.ApplyToWindow(this);

        // A mini player that is already visible is only refreshed. It is created only when media
        // is current and the player still has a location loaded.
        if (_currentMedia is not null && _isLibraryMiniPlayerVisible)
        {
            RefreshLibraryMiniPlayer();
        }
        else if (_currentMedia is not null && _mediaPlayer.LoadedLocation is not null)
        {
            // Media still open in the player goes on in the mini player over the library.
            ShowLibraryMiniPlayer();
        }

        QueueCardQuickActionRefresh(null);

        if (_libraryWatchPresentationDirty)
        {
            // The watch-state refresh is deferred to background priority. It checks its conditions
            // again when it runs, because the user may have left the home view or closed the
            // window in between.
            _ = Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(() =>
                {
                    if (!_isClosing && _isLibraryHomeVisible && _libraryWatchPresentationDirty)
                    {
                        RefreshLibraryWatchStatePresentation([]);
                    }
                }));
        }
    }

    /// <summary>
    /// Returns early only when both the flag and the panel's visibility show the library home is
    /// already gone, so a mismatch between the two is still cleaned up.
    /// </summary>
    private void ExitLibraryHome()
    {
        if (!_isLibraryHomeVisible && LibraryHome.Visibility != Visibility.Visible)
        {
            return;
        }

        // Leaving Home can move the mouse onto the restored player. Seed the
        // pointer position before Home's pointer detection is removed so the
        // transition does not reveal top-left and playback overlays together.
        SeedTopBarPointerPosition();
        ResetTopBarForPlaybackView();

        _isLibraryHomeVisible = false;
        UpdateTopBarPointerDetection();
        UpdateLibraryNavigationActiveItem();
        // Hiding the mini player before showing the viewport also moves video output back onto the
        // main VideoView.
        HideLibraryMiniPlayer();
        LibraryHome.Visibility = Visibility.Collapsed;
        VideoViewport.Visibility = Visibility.Visible;
        _videoOverlayHiddenForStartup = false;
        _suppressToolBarActivation = false;
        SeedPlaybackPointerPosition();
        _cursorIsHidden = false;
        SetPlaybackCursorVisibility(visible: true);
        UpdateVideoOverlayPresentationState();
        ShowVideoOverlayWindow();
    }

    /// <summary>
    /// Requires current media. It starts with the frame image and its fallback visible and the live
    /// mini video view collapsed; the frame loader switches these once a frame is decoded. Output
    /// is attached right away, but that does nothing while the mini view has no native handle.
    /// </summary>
    private void ShowLibraryMiniPlayer()
    {
        if (_currentMedia is null || LibraryMiniPlayer is null)
        {
            return;
        }

        _isLibraryMiniPlayerVisible = true;
        LibraryMiniPlayer.Visibility = Visibility.Visible;

        LibraryMiniPlayerVideoView.Visibility = Visibility.Collapsed;
        LibraryMiniPlayerImage.Visibility = Visibility.Visible;
        LibraryMiniPlayerImageFallback.Visibility = Visibility.Visible;
        VideoView.Visibility = Visibility.Collapsed;
        AttachLibraryMiniPlayerVideoOutput();

        RefreshLibraryMiniPlayer();
    }

    /// <summary>
    /// Clears every piece of mini player frame and seek state, so the next show starts fresh. It
    /// then returns video output to the main view, even when the mini player control itself is
    /// null.
    /// </summary>
    private void HideLibraryMiniPlayer()
    {
        _isLibraryMiniPlayerVisible = false;
        _isLibraryMiniPlayerSeeking = false;
        _libraryMiniPlayerImageLocation = null;
        _libraryMiniPlayerFrameMediaPath = null;
        _libraryMiniPlayerLastFrameRequestTick = 0;
        _libraryMiniPlayerFrameRefreshRequested = false;
        LibraryMiniPlayerVideoView.Visibility = Visibility.Collapsed;
        LibraryMiniPlayerImage.Visibility = Visibility.Collapsed;
        LibraryMiniPlayerImageFallback.Visibility = Visibility.Collapsed;
        VideoView.Visibility = Visibility.Visible;
        AttachVideoOutput();

        if (LibraryMiniPlayer is not null)
        {
            LibraryMiniPlayer.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Retries the attach once the native handle exists, because an attach made while the handle
    /// was zero was skipped.
    /// </summary>
    private void LibraryMiniPlayerVideoView_OnHandleCreated(object? sender, EventArgs e)
    {
        if (_isLibraryMiniPlayerVisible)
        {
            AttachLibraryMiniPlayerVideoOutput();
        }
    }

    private void LibraryMiniPlayerVideoView_OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (_isLibraryMiniPlayerVisible)
        {
            AttachLibraryMiniPlayerVideoOutput();
        }
    }

    /// <summary>
    /// Attaches only while the mini player is visible and its native handle is non-zero. Calls made
    /// outside those conditions do nothing.
    /// </summary>
    private void AttachLibraryMiniPlayerVideoOutput()
    {
        if (_isClosing || !_isLibraryMiniPlayerVisible || LibraryMiniPlayerVideoView.NativeHandle == IntPtr.Zero)
        {
            return;
        }

        _mediaPlayer.AttachWindow(LibraryMiniPlayerVideoView.NativeHandle);
    }

    // The miniplayer restore frame is a safety net, not the video surface.
    // A cheap two-value stability check runs before decoding the bounded temporary image.
    private async void QueueLibraryMiniPlayerFrameLoad(string mediaPath)
    {
        // Only one load runs at a time; calls made while a load is queued are dropped. The finally
        // block clears the guard on every exit path.
        if (_libraryMiniPlayerFrameLoadQueued)
        {
            return;
        }

        _libraryMiniPlayerFrameLoadQueued = true;
        try
        {
            await Task.Delay(60).ConfigureAwait(true);

            // After the initial 60 ms wait, the load is abandoned if the mini player closed or the
            // frame now belongs to another media path.
            if (_isClosing || !_isLibraryMiniPlayerVisible ||
                !string.Equals(_libraryMiniPlayerFrameMediaPath, mediaPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Worst case without decoding: 60 ms, plus 9 × 25 ms between attempts, plus up to 10 ×
            // 10 ms stability waits, about 385 ms in all. A missing file, a file under 64 bytes, a
            // read error or a length change each moves on to the next attempt.
            BitmapImage? image = null;
            // Attempts are capped at 10. After the first attempt, each one waits
            // 25 ms.
            for (var attempt = 0; attempt < 10 && image is null; attempt++)
            {
                if (attempt > 0)
                {
                    await Task.Delay(25).ConfigureAwait(true);
                }

                if (!File.Exists(_libraryMiniPlayerFramePath))
                {
                    continue;
                }

                long firstLength;
                try
                {
                    firstLength = new FileInfo(_libraryMiniPlayerFramePath).Length;
                }
                catch (IOException)
                {
                    continue;
                }

                if (firstLength < 64)
                {
                    continue;
                }

                // Two metadata values are enough for a frame that mpv has finished
                // writing; a separate stability task doubled the temporary IO.
                await Task.Delay(10).ConfigureAwait(true);

                long secondLength;
                try
                {
                    secondLength = new FileInfo(_libraryMiniPlayerFramePath).Length;
                }
                catch (IOException)
                {
                    continue;
                }

                if (!File.Exists(_libraryMiniPlayerFramePath) || secondLength != firstLength)
                {
                    continue;
                }

                // Decoding runs through the background scheduler with image resources at
                // interaction priority and a size argument of 160. Execution then resumes on the
                // UI thread, because ConfigureAwait(true) is used.
                image = await RunScheduled(
                        () => ArtworkCacheService.DecodeImage(_libraryMiniPlayerFramePath, 160),
                        BackgroundResource.Image,
                        BackgroundWorkPriority.Interaction,
                        null)
                    .ConfigureAwait(true);
            }

            // If every attempt fails, the fallback stays visible and the live view stays
            // collapsed.
            if (image is not null)
            {
                LibraryMiniPlayerImage.Source = image;
                LibraryMiniPlayerImageFallback.Visibility = Visibility.Collapsed;
                LibraryMiniPlayerVideoView.Visibility = Visibility.Visible;
                AttachLibraryMiniPlayerVideoOutput();
            }
        }
        finally
        {
            _libraryMiniPlayerFrameLoadQueued = false;
        }
    }

    /// <summary>
    /// Rebuilds every mini player readout from the player's current state. The title is the current
    /// playlist entry's title, or else the library metadata title, or else the file name without
    /// its extension.
    /// </summary>
    private void RefreshLibraryMiniPlayer()
    {
        if (!_isLibraryMiniPlayerVisible || _currentMedia is null || LibraryMiniPlayerTitle is null)
        {
            return;
        }

        var mediaPath = _currentMedia.Location;
        _libraryMetadataByFile.TryGetValue(mediaPath, out var metadata);

        var title = _currentIndex >= 0 && _currentIndex < Playlist.Count
            ? Playlist[_currentIndex].Title
            : metadata?.DisplayTitle;
        LibraryMiniPlayerTitle.Text = string.IsNullOrWhiteSpace(title)
            ? Path.GetFileNameWithoutExtension(mediaPath)
            : title;

        RefreshLibraryMiniPlayerFrame(mediaPath, metadata);

        if (!string.Equals(_libraryMiniPlayerImageLocation, mediaPath, StringComparison.OrdinalIgnoreCase))
        {
            _libraryMiniPlayerImageLocation = mediaPath;
        }

        var duration = Math.Max(0, _mediaPlayer.Length);
        // While the user drags, elapsed time comes from the slider so the text follows the drag.
        // Otherwise it is the seek-aware position, clamped to the duration, or left unbounded
        // above when the duration is still 0.
        var elapsed = _isLibraryMiniPlayerSeeking && duration > 0
            ? (long)Math.Round(LibraryMiniPlayerSeekSlider.Value / LibraryMiniPlayerSeekSlider.Maximum * duration)
            : Math.Clamp(SeekAwarePlaybackPosition, 0, duration > 0 ? duration : long.MaxValue);

        if (!_isLibraryMiniPlayerSeeking)
        {
            // The updating flag is raised around the value change, so code that reads it can tell
            // this assignment apart from user input. The slider uses a 0–1000 scale: 30000 ms
            // elapsed of 120000 ms gives 250.
            _isUpdatingLibraryMiniPlayerSeek = true;
            try
            {
                LibraryMiniPlayerSeekSlider.Value = duration > 0 ? Math.Clamp(elapsed / (double)duration * 1000, 0, 1000) : 0;
            }
            finally
            {
                _isUpdatingLibraryMiniPlayerSeek = false;
            }
        }

        LibraryMiniPlayerElapsedText.Text = FormatTime(elapsed, _showTimelineMilliseconds);
        // In remaining mode, the text shows the duration minus elapsed with a leading minus sign,
        // for example -1:30 for 90000 ms left. In total mode, it shows the full duration with no
        // sign.
        var displayedRemaining = _showTotalDuration ? duration : Math.Max(0, duration - elapsed);
        LibraryMiniPlayerRemainingText.Text = (_showTotalDuration ? string.Empty : "-") + FormatTime(displayedRemaining, _showTimelineMilliseconds);
        UpdateLibraryMiniPlayerSeekSurface();
        // Buffering counts as playing, both for the state label and for the play/pause glyph.
        LibraryMiniPlayerStateText.Text = LocalizationService.Get(_mediaPlayer.State switch
        {
            PlaybackState.Playing or PlaybackState.Buffering => "EN LECTURE",
            PlaybackState.Paused => "EN PAUSE",
            PlaybackState.Ended => "TERMINÉ",
            _ => "PRÊT",
        });
        var playing = _mediaPlayer.State is PlaybackState.Playing or PlaybackState.Buffering;
        UpdateLibraryMiniPlayerPlayPauseGlyph(playing);

        _isUpdatingLibraryMiniPlayerVolume = true;
        try
        {
            // Copies the main volume slider value, limited to the range 0–125, with a guard flag
            // raised in the same way as for the seek slider.
            LibraryMiniPlayerVolumeSlider.Value = Math.Clamp(VolumeSlider.Value, 0, 125);
        }
        finally
        {
            _isUpdatingLibraryMiniPlayerVolume = false;
        }
    }

    private void LibraryMiniPlayerPlayPauseButton_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (_currentMedia is not null)
        {
            TogglePlayback();
        }
    }

    /// <summary>
    /// The mini player is hidden before the close handler runs, so video output is back on the main
    /// view when the media closes.
    /// </summary>
    private void LibraryMiniPlayerQuitButton_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;

        HideLibraryMiniPlayer();
        CloseCurrentMediaButton_OnClick(this, new RoutedEventArgs());
    }

    private void UpdateLibraryMiniPlayerPlayPauseGlyph(bool playing)
    {
        if (LibraryMiniPlayerPlayGlyph is null || LibraryMiniPlayerPauseGlyph is null)
        {
            return;
        }

        LibraryMiniPlayerPlayGlyph.Visibility = playing
            ? Visibility.Collapsed
            : Visibility.Visible;
        LibraryMiniPlayerPauseGlyph.Visibility = playing
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void LibraryMiniPlayerRestoreButton_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        ExitLibraryHome();
    }

    /// <summary>
    /// Seeking starts only when media has a known length. The hit area captures the mouse so the
    /// drag keeps reporting moves outside the slider.
    /// </summary>
    private void LibraryMiniPlayerSeekSlider_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_currentMedia is null || _mediaPlayer.Length <= 0)
        {
            return;
        }

        _isLibraryMiniPlayerSeeking = true;
        LibraryMiniPlayerSeekHitArea.CaptureMouse();
        SetLibraryMiniPlayerSeekFromPoint(e.GetPosition(LibraryMiniPlayerSeekHitArea));
        e.Handled = true;
    }

    private void LibraryMiniPlayerSeekSlider_OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isLibraryMiniPlayerSeeking || _mediaPlayer.Length <= 0 || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        SetLibraryMiniPlayerSeekFromPoint(e.GetPosition(LibraryMiniPlayerSeekHitArea));
        e.Handled = true;
    }

    /// <summary>
    /// The seek is sent only on release. The slider ratio is converted to milliseconds and queued
    /// with a cache flush. The refresh flag is raised and the last frame request tick is reset to 0
    /// so a new frame is requested.
    /// </summary>
    private void LibraryMiniPlayerSeekSlider_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isLibraryMiniPlayerSeeking || _mediaPlayer.Length <= 0)
        {
            return;
        }

        _isLibraryMiniPlayerSeeking = false;
        LibraryMiniPlayerSeekHitArea.ReleaseMouseCapture();
        var position = (long)Math.Round(LibraryMiniPlayerSeekSlider.Value / LibraryMiniPlayerSeekSlider.Maximum * _mediaPlayer.Length);
        QueueSeek(position, flushCache: true);
        _libraryMiniPlayerFrameRefreshRequested = true;
        _libraryMiniPlayerLastFrameRequestTick = 0;
        e.Handled = true;
    }

    /// <summary>
    /// Example: a 200-pixel hit area clicked at X = 50 gives a ratio of 0.25. That is slider value
    /// 250 when the maximum is 1000, and 30000 ms for a 120000 ms file. Clicks outside the area are
    /// clamped to 0 or 1. The time texts are updated here without seeking.
    /// </summary>
    private void SetLibraryMiniPlayerSeekFromPoint(Point point)
    {
        var width = LibraryMiniPlayerSeekHitArea.ActualWidth;
        if (width <= 0 || _mediaPlayer.Length <= 0)
        {
            return;
        }

        var ratio = Math.Clamp(point.X / width, 0, 1);
        var value = ratio * LibraryMiniPlayerSeekSlider.Maximum;

        _isUpdatingLibraryMiniPlayerSeek = true;
        try
        {
            LibraryMiniPlayerSeekSlider.Value = value;
        }
        finally
        {
            _isUpdatingLibraryMiniPlayerSeek = false;
        }
        UpdateLibraryMiniPlayerSeekSurface();

        var position = (long)Math.Round((double)ratio * _mediaPlayer.Length);
        LibraryMiniPlayerElapsedText.Text = FormatTime(position, _showTimelineMilliseconds);
        var remaining = _showTotalDuration ? _mediaPlayer.Length : Math.Max(0, _mediaPlayer.Length - position);
        LibraryMiniPlayerRemainingText.Text = (_showTotalDuration ? string.Empty : "-") + FormatTime(remaining, _showTimelineMilliseconds);
    }
}
