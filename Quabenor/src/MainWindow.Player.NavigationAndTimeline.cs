/*
 * Handles the player's navigation commands and its timeline display. Previous and next controls go
 * through NavigatePrevious and NavigateNext, which try a chapter jump first and otherwise change
 * media using the index chosen by GetNextPlaylistIndex. HandlePlaybackEnded uses the same index
 * choice to repeat, auto-advance or return to where playback was launched. RefreshTimeline maps
 * the position onto SeekSlider's 0–1000 scale, updates the elapsed and remaining text, and redraws
 * the custom seek surface. Chapter markers load lazily: EnsureChapterMarkers polls the chapter
 * count, then fetches descriptions on a background task tagged with _chapterMediaGeneration, which
 * ResetChapterMarkers increments.
 */
using System.Globalization;
using System.IO;
using System.Media;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;

namespace FusePlayer;
public partial class MainWindow
{
    /// <summary>
    /// The toolbar buttons use the combined chapter-then-media navigation; the media menu items
    /// further down skip the chapter step.
    /// </summary>
    private void PreviousButton_OnClick(object sender, RoutedEventArgs e) => PlayPrevious();

    private void NextButton_OnClick(object sender, RoutedEventArgs e) => PlayNext();

    /// <summary>
    /// The submenu is rebuilt each time it opens, so the checked entry follows the current playback
    /// position.
    /// </summary>
    private void ChaptersMenuItem_OnSubmenuOpened(object sender, RoutedEventArgs e)
    {
        RefreshChaptersMenu();
    }

    private void RefreshChaptersMenu()
    {
        ChaptersMenuItem.Items.Clear();
        if (_currentIndex < 0)
        {
            AddChapterMenuPlaceholder("Aucun média ouvert");
            return;
        }

        // Passing force skips the 400 ms throttle, so opening the menu triggers a load attempt
        // straight away.
        EnsureChapterMarkers(_mediaPlayer.Length, true);
        // While markers are not ready, the raw chapter count tells "still loading" apart from "no
        // chapters". A failing read counts as zero.
        if (!_chapterMarkersReady)
        {
            var itemCount = 0;
            try { itemCount = _mediaPlayer.ChapterCount; }
            catch (MpvException) { }
            AddChapterMenuPlaceholder(itemCount > 0 ? "Chargement des chapitres…" : "Aucun chapitre");
            return;
        }

        if (_chapterMarkers.Count == 0)
        {
            AddChapterMenuPlaceholder("Aucun chapitre");
            return;
        }

        var currentTime = SeekAwarePlaybackPosition;
        // The 250 ms tolerance lets a position just before a chapter start count as that chapter.
        // Example: with chapters at 0 and 60 000 ms and the position at 59 800, 59 800 + 250 = 60
        // 050 ≥ 60 000, so the second chapter is checked.
        var selectedChapter = _chapterMarkers.LastOrDefault(chapter => chapter.TimeOffset <= currentTime + 250);
        foreach (var chapter in _chapterMarkers)
        {
            var item = new MenuItem
            {
                Header = chapter.Name,
                InputGestureText = FormatTime(chapter.TimeOffset),
                IsCheckable = true,
                IsChecked = ReferenceEquals(chapter, selectedChapter),
                Tag = chapter
            };
            item.Click += ChapterMenuItem_OnClick;
            ChaptersMenuItem.Items.Add(item);
        }
    }

    private void AddChapterMenuPlaceholder(string text)
    {
        // Placeholders are disabled and have no Tag, so they can never trigger a chapter seek.
        ChaptersMenuItem.Items.Add(new MenuItem { Header = LocalizationService.Get(text), IsEnabled = false });
    }

    private void ChapterMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        // Only items whose Tag holds a ChapterMarkerInfo act; any other sender is ignored.
        if (sender is not MenuItem { Tag: ChapterMarkerInfo chapter })
        {
            return;
        }

        QueueSeek(chapter.TimeOffset);
        ShowToast(chapter.Name);
    }

    private void GoToTimeMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        if (_currentIndex < 0)
        {
            ShowToast("Aucun média ouvert");
            return;
        }

        // This runs before the position is read, so whatever it applies is reflected in the
        // dialog's starting time.
        CommitPendingSeek();
        var currentTime = SeekAwarePlaybackPosition;
        // The length is floored at 0 so a negative length never reaches the dialog.
        var dialog = new GoToTimeDialog(currentTime, Math.Max(0, _mediaPlayer.Length));
        // A pinned toolbar has its hide timer stopped while the modal dialog is open. The finally
        // block re-pins and re-expands it even if the dialog throws, unless the window is closing.
        var hadPinnedToolBar = _toolBarPinnedOpen;
        if (hadPinnedToolBar)
        {
            _toolBarHideTimer.Stop();
        }

        bool? result;
        try
        {
            result = ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this));
        }
        finally
        {
            if (hadPinnedToolBar && !_isClosing)
            {
                _toolBarPinnedOpen = true;
                _suppressToolBarActivation = false;
                ExpandToolBar(false);
                RestartToolBarHideTimer("toolbar-action", announceReminder: true);
            }
        }

        // Both null and false leave the position unchanged.
        if (result != true)
        {
            return;
        }

        QueueSeek(dialog.TargetMilliseconds);
        // Milliseconds are forced so the toast shows the exact target that was entered.
        ShowToast(LocalizationService.Format("Position {0}", FormatTime(dialog.TargetMilliseconds, forceMilliseconds: true)));
    }

    private void PreviousChapterMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        // Loading is forced so the command can find chapters even inside the polling throttle
        // window.
        EnsureChapterMarkers(_mediaPlayer.Length, true);
        if (!TryPlayPreviousChapter())
        {
            ShowToast("Aucun chapitre précédent");
        }
    }

    private void NextChapterMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        // Loading is forced for the same reason as for the previous-chapter command.
        EnsureChapterMarkers(_mediaPlayer.Length, true);
        if (!TryPlayNextChapter())
        {
            ShowToast("Aucun chapitre suivant");
        }
    }

    /// <summary>
    /// These menu commands change media directly and never try a chapter jump first.
    /// </summary>
    private void PreviousMediaMenuItem_OnClick(object sender, RoutedEventArgs e) => PlayPreviousMedia();

    private void NextMediaMenuItem_OnClick(object sender, RoutedEventArgs e) => PlayNextMedia();

    // Texte dynamique (réglages des boutons d'avance/recul + info-bulle de navigation) :
    // refléter la langue choisie.
    private void UpdateSkipButtons()
    {
        // Templates are localized, but the seconds value is formatted with the invariant culture,
        // so the number does not follow the UI culture.
        RewindButton.ToolTip = string.Format(CultureInfo.InvariantCulture, LocalizationService.Get("Reculer de {0} secondes"), _rewindSeconds);
        ForwardButton.ToolTip = string.Format(CultureInfo.InvariantCulture, LocalizationService.Get("Avancer de {0} secondes"), _forwardSeconds);
        RewindMenuItem.Header = string.Format(CultureInfo.InvariantCulture, LocalizationService.Get("Reculer de {0} secondes"), _rewindSeconds);
        ForwardMenuItem.Header = string.Format(CultureInfo.InvariantCulture, LocalizationService.Get("Avancer de {0} secondes"), _forwardSeconds);
        UpdateNavigationToolTips();
    }

    private void UpdateNavigationToolTips()
    {
        // L'info-bulle du bouton Suivant reflète le réglage
        // (chapitre suivant ou média suivant d'abord selon le paramétrage).
        var nextHint = _prioritizeChapters ? "Chapitre suivant, puis média suivant (N)" : "Média suivant (N)";
        // The previous hint is fixed because NavigatePrevious does not consult
        // _prioritizeChapters.
        var previousHint = "Média précédent jusqu’à 5 secondes, puis chapitre précédent s’il existe (P)";
        PreviousButton.ToolTip = LocalizationService.Get(previousHint);
        LibraryMiniPlayerRewindButton.ToolTip = LocalizationService.Get(previousHint);
        NextButton.ToolTip = LocalizationService.Get(nextHint);
    }

    // Précédent : au-delà de 5 s → chapitre précédent s'il existe ; sinon → média précédent.
    private void PlayPrevious() => NavigatePrevious(authorize: null);

    /// <summary>
    /// Returns whether navigation happened. The optional authorize callback receives the target
    /// media's location and can veto the move. It is never applied to chapter jumps. The order is:
    /// the after-skip handler, then the previous chapter when past 5 s, then the previous media.
    /// Example: at 3 s it goes to the previous media; at 12 s with an earlier chapter it jumps to
    /// that chapter.
    /// </summary>
    private bool NavigatePrevious(Func<string, bool>? authorize)
    {
        if (Playlist.Count == 0)
        {
            return false;
        }

        // When the after-skip handler takes over, its handled flag becomes the result, and neither
        // the chapter check nor the media change runs.
        if (TryNavigatePreviousAfterSkip(authorize, out var handled))
        {
            return handled;
        }

        if (SeekAwarePlaybackPosition > 5_000)
        {
            EnsureChapterMarkers(_mediaPlayer.Length, true);
            if (TryPlayPreviousChapter())
            {
                return true;
            }
        }

        return NavigatePreviousMedia(authorize);
    }

    // Suivant : chapitre suivant → (en fin de fichier) média suivant. Avec « Priorité aux chapitres »
    // désactivée, on passe directement au média suivant.
    private void PlayNext() => NavigateNext(authorize: null);

    /// <summary>
    /// The chapter attempt happens only when _prioritizeChapters is on. Otherwise, or when there is
    /// no next chapter, it falls through to the next media.
    /// </summary>
    private bool NavigateNext(Func<string, bool>? authorize)
    {
        if (Playlist.Count == 0)
        {
            return false;
        }

        if (_prioritizeChapters)
        {
            EnsureChapterMarkers(_mediaPlayer.Length, true);
            if (TryPlayNextChapter())
            {
                return true;
            }
        }

        return NavigateNextMedia(authorize);
    }

    // Média précédent (manuel) : redémarre le premier média seulement s'il s'agit du seul élément de la file.
    private void PlayPreviousMedia()
    {
        if (TryNavigatePreviousAfterSkip(null, out _))
        {
            return;
        }

        NavigatePreviousMedia(authorize: null);
    }

    private bool NavigatePreviousMedia(Func<string, bool>? authorize)
    {
        if (Playlist.Count == 0)
        {
            ShowToast("Aucun média précédent");
            return false;
        }

        // Seul élément de la file : redémarre le média actuel.
        if (Playlist.Count == 1 && _currentIndex == 0)
        {
            if (authorize is not null && !authorize(Playlist[0].Location))
            {
                return false;
            }

            QueueSeek(0);
            ShowToast("Retour au début");
            return true;
        }

        // Under a series playback policy the policy picks the index and may return -1. Otherwise
        // the choice wraps regardless of _repeatPlaylist: with 4 items and index 0 current, it
        // picks 3.
        var prevIndex = HasSeriesAutomaticPlaybackPolicy ? NextAllowedSeriesQueueIndex(previous: true) : _currentIndex > 0 ? _currentIndex - 1 : Playlist.Count - 1;
        if (prevIndex < 0)
        {
            ShowToast("Aucun média précédent");
            return false;
        }

        if (authorize is not null && !authorize(Playlist[prevIndex].Location))
        {
            return false;
        }

        // A resume position of 0 makes the previous media start from its beginning.
        PlayAt(prevIndex, startPlayback: true, explicitResumePositionMs: 0, configuredStartSource: "manual_previous");
        return true;
    }

    // Média suivant (manuel) : avance ; si la file est finie, reboucle seulement quand « Répéter la liste » est actif.
    private void PlayNextMedia() => NavigateNextMedia(authorize: null);

    private bool NavigateNextMedia(Func<string, bool>? authorize)
    {
        if (Playlist.Count == 0)
        {
            ShowToast("Aucun média suivant");
            return false;
        }

        // Queueing enhanced content happens before the index is computed. If nothing follows and
        // folder advance is enabled, the folder's next item is queued and the index is computed
        // again.
        EnsureEnhancedNextQueued();
        var nextIndex = GetNextPlaylistIndex();
        if (nextIndex < 0 && _enhancedFolderAdvanceEnabled)
        {
            EnsureEnhancedFolderNextQueued();
            nextIndex = GetNextPlaylistIndex();
        }

        if (nextIndex >= 0)
        {
            if (authorize is not null && !authorize(Playlist[nextIndex].Location))
            {
                return false;
            }

            // This is called before PlayAt, while _currentIndex still refers to the media being
            // left.
            MaybeMarkCurrentEpisodeWatchedOnNextEpisode(Playlist[nextIndex].Location);
            PlayAt(nextIndex, startPlayback: true, explicitResumePositionMs: 0, configuredStartSource: "manual_next");
            return true;
        }

        ShowToast("Aucun média suivant");
        return false;
    }

    /// <summary>
    /// Returns -1 when nothing should follow. Shuffle is tried first, then the series policy, then
    /// plain sequential order with optional wrap. Shuffle mutates _shufflePlayedIndices, so each
    /// call can change later picks.
    /// </summary>
    private int GetNextPlaylistIndex()
    {
        if (Playlist.Count == 0)
        {
            return -1;
        }

        // Lecture aléatoire : tire un média pas encore joué dans ce tour.
        if (_shufflePlayback && CanShuffleCurrentQueue)
        {
            // Once every index has been played, a new round starts. The current index is re-added
            // so it is not drawn first.
            if (_shufflePlayedIndices.Count >= Playlist.Count)
            {
                _shufflePlayedIndices.Clear();
                if (_currentIndex >= 0)
                {
                    _shufflePlayedIndices.Add(_currentIndex);
                }
            }

            // Candidates exclude the current item, items already played this round, and items
            // CanAutomaticallyAdvanceTo rejects. This filter applies to manual next as well.
            var remaining = Enumerable.Range(0, Playlist.Count)
                .Where(index => index != _currentIndex && !_shufflePlayedIndices.Contains(index) && CanAutomaticallyAdvanceTo(Playlist[index].Location))
                .ToArray();
            if (remaining.Length > 0)
            {
                var pick = remaining[_shuffleRandom.Next(remaining.Length)];
                _shufflePlayedIndices.Add(pick);
                return pick;
            }

            // If every unplayed item is rejected, a new round begins and any other allowed item
            // may be drawn again. If none is allowed, shuffle gives up and the series or
            // sequential rules below decide.
            _shufflePlayedIndices.Clear();
            if (_currentIndex >= 0)
            {
                _shufflePlayedIndices.Add(_currentIndex);
            }

            var others = Enumerable.Range(0, Playlist.Count).Where(index => index != _currentIndex && CanAutomaticallyAdvanceTo(Playlist[index].Location)).ToArray();
            if (others.Length > 0)
            {
                var pick = others[_shuffleRandom.Next(others.Length)];
                _shufflePlayedIndices.Add(pick);
                return pick;
            }
        }

        if (HasSeriesAutomaticPlaybackPolicy)
        {
            return NextAllowedSeriesQueueIndex(previous: false);
        }

        // Sequential example: with 5 items and index 4 current, 5 ≥ 5 gives -1 unless list repeat
        // is on, which gives 0. With nothing current (-1), it gives 0.
        var nextIndex = _currentIndex + 1;
        if (nextIndex >= Playlist.Count)
        {
            // Repeat de liste : reboucle au premier élément au lieu de s'arrêter.
            if (!_repeatPlaylist)
            {
                return -1;
            }

            nextIndex = 0;
        }

        return nextIndex;
    }

    /// <summary>
    /// The decisions are checked in a fixed order: stop after the current episode, repeat the
    /// single item, stop when automatic advance is off, advance to the next target, and finally end
    /// the playlist. Progress and the session are saved before any of these branches.
    /// </summary>
    private void HandlePlaybackEnded(long endedDuration)
    {
        ClearSeekContinuity();
        TracePlayerMediaIdentity("eof_dispatch", _mediaPlayer.LoadedLocation);
        UpdateSystemPlaybackAwakeState(false);
        // Fin naturelle : enregistre l'avancement à 100 %.
        if (_currentMedia is not null && endedDuration > 0)
        {
            // Passing the duration as both position and length records the media as fully watched.
            RecordLibraryMediaProgress(_currentMedia.Location, endedDuration, endedDuration, true);
        }

        PersistSession();
        if (StopAfterCurrentEpisode)
        {
            ClearScheduledEpisodeStop();
            FinishPlaybackAtOrigin("playback_finished");
            return;
        }

        if (_repeatPlayback && _currentIndex >= 0)
        {
            PlayAt(_currentIndex, true, true, 0, "repeat");
            return;
        }

        // Stopping here requires both automatic next-media playback and continuous series playback
        // to be off.
        if (!_playNextMediaAutomatically && !_librarySeriesContinuousPlayback)
        {
            FinishPlaybackAtOrigin("playback_finished");
            return;
        }

        EnsureEnhancedNextQueued();
        var target = GetNextPlaylistIndex();
        if (target < 0)
        {
            EnsureEnhancedFolderNextQueued();
            target = GetNextPlaylistIndex();
        }

        // A prepared auto-advance is preferred. PlayAt is the fallback for the same target when it
        // declines.
        if (target >= 0 && TryBeginPreparedAutoAdvance(target))
        {
            return;
        }

        if (target >= 0)
        {
            PlayAt(target, true, true, 0, "auto_next");
            return;
        }

        FinishPlaybackAtOrigin("playlist_finished");
    }

    private void FinishPlaybackAtOrigin(string reason)
    {
        StopDisplayRefreshSession(reason);
        SetPlayPauseVisual(false);
        SetEngineState("TERMINÉ", "#FF8C929F");
        ReturnToPlaybackOrigin();
    }

    private void ReturnToPlaybackOrigin()
    {
        // The return target is copied into locals and the fields reset to the PersonalFolder
        // defaults first. The next launch then starts clean, and the asynchronous restore works
        // from the captured values.
        var origin = _playbackLaunchOrigin;
        var returnLibrary = _playbackReturnLibrary;
        var returnDetailPath = _playbackReturnDetailPath;
        var returnEpisodesPage = _playbackReturnEpisodesPage;
        var returnSeasonNumber = _playbackReturnSeasonNumber;
        _playbackLaunchOrigin = PlaybackLaunchOrigin.PersonalFolder;
        _playbackReturnLibrary = null;
        _playbackReturnDetailPath = null;
        _playbackReturnEpisodesPage = false;
        _playbackReturnSeasonNumber = null;
        // Retour au menu depuis une lecture lancée depuis « Fuse Library » : on y revient
        // sur la page média sélectionnée plutôt que sur l'accueil.
        if (origin == PlaybackLaunchOrigin.FuseLibrary)
        {
            // The task is not awaited, so this method returns before the library page is restored.
            _ = RestoreLibraryPlaybackPageAsync(returnLibrary, returnDetailPath, returnEpisodesPage, returnSeasonNumber);
        }
        else
        {
            EnterLibraryHome(false, false);
        }
    }

    private async Task RestoreLibraryPlaybackPageAsync(MediaLibraryData? library, string? detailPath, bool episodesPage = false, int? seasonNumber = null)
    {
        // The library counts as still loaded only if it is the selected one and both its file list
        // and item panel are populated. In that case the home view can be entered without
        // reloading.
        var libraryStillLoaded = library is not null
            && ReferenceEquals(_selectedMediaLibrary, library)
            && _libraryAllFiles.Length > 0
            && LibraryFolderItemsPanel.Items.Count > 0;
        if (!_isLibraryHomeVisible)
        {
            EnterLibraryHome(libraryStillLoaded, false);
        }

        // If the library was removed in the meantime, the user is left on the library home.
        if (library is null || !_mediaLibraries.Contains(library))
        {
            return;
        }

        if (!libraryStillLoaded)
        {
            _selectedMediaLibrary = library;
            UpdateLibraryNavigationActiveItem();
            await LoadSelectedLibraryFilesAsync(library, restartWatcher: false);
        }
        else
        {
            HideLibraryMediaDetails();
        }

        // Re-checked after the await, because the window may have closed or the user may have
        // moved to another page or library during the load.
        if (_isClosing || !_isLibraryHomeVisible || !ReferenceEquals(_selectedMediaLibrary, library))
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(detailPath) && File.Exists(detailPath))
        {
            _libraryMetadataByFile.TryGetValue(detailPath, out var metadata);
            ShowLibraryMediaDetails(detailPath, metadata);
            // Retour d'une liste d'épisodes : y revenir.
            if (episodesPage && seasonNumber is >= 0 && GetSeriesTmdbId(_libraryDetailMetadata) is > 0 and var returnSeriesId)
            {
                OpenLibrarySeriesEpisodesPage(returnSeriesId, seasonNumber.Value);
            }
        }
    }

    private void RefreshTimeline()
    {
        using var timelineTrace = UiPerformanceTrace.EnterUiOperation("player.timeline");
        if (_isClosing) return;
        AdvanceSeekConfirmation();
        var mediaLength = _mediaPlayer.Length;
        EnsureSkipperPlayback();
        RefreshAutomaticChapterSkip(mediaLength);
        // While dragging, the text shows the drag's origin time, and the slider is left alone so
        // the user's drag position is not overwritten.
        var time = _isSeeking ? _seekDragOriginTime : SeekAwarePlaybackPosition;
        if (!_isSeeking)
        {
            // The slider spans 0–1000. Example: 30 000 ms of 120 000 ms gives 250. An unknown
            // length gives 0.
            SeekSlider.Value = mediaLength > 0 ? Math.Clamp(time / (double)mediaLength * 1000.0, 0, 1000) : 0;
        }

        UpdateTimelineText(time, mediaLength);

        if (_isLibraryMiniPlayerVisible)
        {
            RefreshLibraryMiniPlayer();
        }

        EnsureChapterMarkers(mediaLength);
        UpdateSeekSurface();

        if (_currentIndex >= 0 && _currentIndex < Playlist.Count && mediaLength > 0)
        {
            // The measured length is stored on the playlist item so its duration stays current.
            Playlist[_currentIndex].DurationMilliseconds = mediaLength;
        }

        // Préchargement du média suivant une fois le seuil de progression atteint.
        if (CanUseEnhancedCurrentMedia() && (_playNextMediaAutomatically || _librarySeriesContinuousPlayback) && !BlocksPreparedPlayerAdvance && mediaLength > 0 && time >= mediaLength * EnhancedPreloadStartProgress)
        {
            _enhancedPreloadThresholdReached = true;
            StartEnhancedPreload();
        }
    }

    private void UpdateTimelineText(long elapsedMilliseconds, long durationMilliseconds)
    {
        UpdatePlayerTimeFieldWidths(elapsedMilliseconds, durationMilliseconds);
        if (_bottomBarLayoutPreviewActive)
        {
            // The layout preview shows the widest strings so field widths can be sized for them.
            ElapsedText.Text = "100:00:00.000";
            DurationText.Text = "-100:00:00.000";
            return;
        }

        var elapsed = Math.Max(0, elapsedMilliseconds);
        var duration = Math.Max(0, durationMilliseconds);
        ElapsedText.Text = FormatTime(elapsed, _showTimelineMilliseconds);
        // Remaining time is clamped at 0. Example: elapsed 65 000 and duration 200 000 show "-"
        // plus the formatted 135 000.
        var displayedTime = _showTotalDuration ? duration : Math.Max(0, duration - elapsed);
        var prefix = _showTotalDuration ? string.Empty : "-";
        DurationText.Text = prefix + FormatTime(displayedTime, _showTimelineMilliseconds);
    }

    private void ElapsedText_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _showTimelineMilliseconds = !_showTimelineMilliseconds;
        // The title is remeasured because toggling milliseconds changes the width of the time
        // fields beside it.
        UpdateNowPlayingTitleWidth();
        UpdateTimelineText(SeekAwarePlaybackPosition, _mediaPlayer.Length);
        ShowToast(_showTimelineMilliseconds ? "Millisecondes affichées" : "Millisecondes masquées");
        RestartControlsHideTimer();
        e.Handled = true;
    }

    private void UpdateNowPlayingTitleWidth()
    {
        NowPlayingTitleHost.InvalidateMeasure();
    }

    private void NowPlayingTitle_OnToolTipOpening(object sender, ToolTipEventArgs e)
    {
        // The tooltip is shown only when the title is actually truncated. Setting Handled cancels
        // it.
        if (sender is not TextBlock { ActualWidth: > 0 } title || string.IsNullOrWhiteSpace(title.Text))
        {
            e.Handled = true;
            return;
        }

        var typeface = new Typeface(title.FontFamily, title.FontStyle, title.FontWeight, title.FontStretch);
        var formattedText = new FormattedText(title.Text, CultureInfo.CurrentUICulture, title.FlowDirection, typeface, title.FontSize, title.Foreground, VisualTreeHelper.GetDpi(title).PixelsPerDip);
        // The full text is measured with the title's own font and DPI. A 0.5 px tolerance keeps
        // rounding from showing a tooltip on text that fits.
        if (formattedText.WidthIncludingTrailingWhitespace <= title.ActualWidth + 0.5)
        {
            e.Handled = true;
        }
    }

    private void DurationText_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _showTotalDuration = !_showTotalDuration;
        UpdateTimelineText(SeekAwarePlaybackPosition, _mediaPlayer.Length);
        ShowToast(_showTotalDuration ? "Durée totale" : "Temps restant");
        RestartControlsHideTimer();
        e.Handled = true;
    }

    private void SeekSurface_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_mediaPlayer.Length <= 0)
        {
            return;
        }

        _seekDragOriginTime = SeekAwarePlaybackPosition;
        _isSeeking = true;
        // Capturing the mouse lets move and release events arrive even when the pointer leaves the
        // bar mid-drag.
        SeekSurface.CaptureMouse();
        UpdateSeekPreviewFromPointer(e, updateProgress: true);
        RevealPlaybackControls("control-action");
        e.Handled = true;
    }

    private void SeekSurface_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isSeeking)
        {
            return;
        }

        // The final ratio comes from the release point. Example: a ratio of 0.25 on a 3 600 000 ms
        // media seeks to 900 000 ms. No seek happens when the length or width is zero.
        var targetRatio = UpdateSeekPreviewFromPointer(e, updateProgress: true);
        _isSeeking = false;
        SeekSurface.ReleaseMouseCapture();

        if (targetRatio is { } ratio && _mediaPlayer.Length > 0)
        {
            QueueSeek((long)(_mediaPlayer.Length * ratio));
        }

        RestartControlsHideTimer();
        e.Handled = true;
    }

    private void SeekSurface_OnMouseMove(object sender, MouseEventArgs e)
    {
        TrackPointerProximity("seek-move");
        // The slider follows the pointer only during a drag with the button held. Otherwise only
        // the preview popup moves.
        UpdateSeekPreviewFromPointer(e, updateProgress: _isSeeking && e.LeftButton == MouseButtonState.Pressed);
    }

    private void SeekSurface_OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Delta == 0)
        {
            return;
        }

        if (!_mouseWheelTimelineEnabled)
        {
            // The event is still marked handled, so ordinary handlers further up do not react to
            // it.
            e.Handled = true;
            return;
        }

        // Wheel up moves forward by _forwardSeconds, and wheel down moves back by _rewindSeconds,
        // both converted to milliseconds.
        SeekRelative(e.Delta > 0 ? _forwardSeconds * 1000 : -_rewindSeconds * 1000);
        e.Handled = true;
    }

    private void SeekSurface_OnMouseLeave(object sender, MouseEventArgs e)
    {
        if (!_isSeeking)
        {
            // During a drag the preview stays visible even after the pointer leaves the bar.
            SeekPreviewPopup.Visibility = Visibility.Hidden;
        }
    }

    private void SeekSurface_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateSeekSurface();
        PositionSeekPreview();
    }

    private void SeekSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateSeekSurface();
    }

    private double? UpdateSeekPreviewFromPointer(MouseEventArgs e, bool updateProgress = false)
    {
        if (_mediaPlayer.Length <= 0 || SeekSurface.ActualWidth <= 0)
        {
            SeekPreviewPopup.Visibility = Visibility.Hidden;
            return null;
        }

        // Clamping x to the surface keeps the ratio between 0 and 1 while a captured drag goes
        // past either end.
        var x = Math.Clamp(e.GetPosition(SeekSurface).X, 0, SeekSurface.ActualWidth);
        var ratio = ShowSeekPreview(x);
        if (updateProgress)
        {
            SeekSlider.Value = ratio * SeekSlider.Maximum;
        }

        return ratio;
    }

    private void UpdateSeekSurface()
    {
        // Named elements are checked first because size and value events can fire before all of
        // them exist.
        if (SeekSurface is null || SeekTrackBackground is null || SeekBufferedFill is null || SeekProgressFill is null || SeekPlayhead is null)
        {
            return;
        }

        var surfaceWidth = SeekSurface.ActualWidth;
        if (surfaceWidth <= 0)
        {
            return;
        }

        var ratio = SeekSlider.Maximum > 0 ? Math.Clamp(SeekSlider.Value / SeekSlider.Maximum, 0, 1) : 0;
        // The track is inset 8 px on each side. Example: a 416 px surface gives 400 px inside, and
        // a ratio of 0.25 gives a 100 px fill.
        var innerWidth = Math.Max(0, surfaceWidth - 16);
        SeekTrackBackground.Width = innerWidth;
        Canvas.SetLeft(SeekTrackBackground, 8);
        Canvas.SetLeft(SeekBufferedFill, 8);
        Canvas.SetLeft(SeekProgressFill, 8);
        var mediaLength = Math.Max(0, _mediaPlayer.Length);
        var time = Math.Max(_mediaPlayer.Time, _mediaPlayer.BufferedTime);
        // The buffered ratio is clamped to at least the progress ratio, so the buffered bar is
        // never shorter than the progress fill.
        var bufferedRatio = mediaLength > 0 ? Math.Clamp(time / (double)mediaLength, ratio, 1) : ratio;
        SeekBufferedFill.Width = Math.Round(innerWidth * bufferedRatio);
        var fillWidth = innerWidth * ratio;
        SeekProgressFill.Width = fillWidth <= 0 ? 0 : Math.Round(Math.Min(innerWidth, fillWidth));
        // The playhead is centred on the fill's end, then clamped so it stays within the surface,
        // at most 3 px short of the right edge.
        var playheadLeft = Math.Clamp(8 + fillWidth - SeekPlayhead.ActualWidth / 2, 0, Math.Max(0, surfaceWidth - 3));
        Canvas.SetLeft(SeekPlayhead, Math.Round(playheadLeft));
        UpdateChapterMarkerLayout(surfaceWidth, Math.Max(0, _mediaPlayer.Length));
    }

    private void ResetChapterMarkers()
    {
        ResetAutomaticChapterSkip();
        SeekPreviewPopup.Visibility = Visibility.Hidden;
        _chapterMarkers = new List<ChapterMarkerInfo>();
        _chapterMarkersReady = false;
        _chapterMarkerLoadInProgress = false;
        _chapterMarkerLoadAttempts = 0;
        // Bumping the generation lets a description load started for the previous media be
        // recognised when it completes.
        _chapterMediaGeneration++;
        _nextChapterMarkerLoadTick = 0;
        ChapterMarkersCanvas?.Children.Clear();
    }

    private void EnsureChapterMarkers(long mediaLength, bool force = false)
    {
        // Nothing happens without a current media and a known length, or once markers are ready or
        // a load is already running.
        if (_isClosing || _currentIndex < 0 || mediaLength <= 0 || _chapterMarkersReady || _chapterMarkerLoadInProgress)
        {
            return;
        }

        var now = Environment.TickCount64;
        if (!force && now < _nextChapterMarkerLoadTick)
        {
            return;
        }

        // Unforced attempts are spaced at least 400 ms apart, and every attempt that gets past
        // this point is counted.
        _nextChapterMarkerLoadTick = now + 400;
        _chapterMarkerLoadAttempts++;
        int chapterCount;
        try { chapterCount = _mediaPlayer.ChapterCount; }
        catch (MpvException) { return; }
        // The chapter-skip plan is invalidated when the count changes, and once more on the second
        // attempt.
        if (chapterCount != _skipperChapterCount || _chapterMarkerLoadAttempts == 2)
        {
            _skipperChapterCount = chapterCount;
            InvalidateChapterSkipPlan();
        }
        if (chapterCount <= 0)
        {
            // Au-delà de quelques tentatives, le média n'a simplement pas de marqueurs.
            if (_chapterMarkerLoadAttempts >= 10)
            {
                _chapterMarkersReady = true;
                ChapterMarkersCanvas.Children.Clear();
            }

            return;
        }

        // The flag blocks overlapping loads. It stays set until something else clears it, as
        // ResetChapterMarkers does.
        _chapterMarkerLoadInProgress = true;
        var generation = _chapterMediaGeneration;
        _backgroundTaskScheduler.Schedule("player.chapter-descriptions", BackgroundWorkPriority.PlaybackCritical, BackgroundResource.Playback, _ =>
        {
            ChapterDescription[] descriptions;
            // A null result and the two handled exception types both become an empty description
            // list, so the load still completes.
            try { descriptions = _mediaPlayer.FullChapterDescriptions() ?? Array.Empty<ChapterDescription>(); }
            catch (Exception exception) when (exception is MpvException or InvalidOperationException) { descriptions = Array.Empty<ChapterDescription>(); }

            // The captured generation, length and count are passed back through Dispatch, so
            // completion runs with the values from when the load was scheduled.
            Dispatch(() => CompleteChapterMarkerLoad(generation, mediaLength, chapterCount, descriptions));
        });
    }
}
