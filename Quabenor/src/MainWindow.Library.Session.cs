using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Writes the libraries and settings the window holds to the session file now (with the
    /// previous file kept as backup when asked) and returns whether that worked. The progress and
    /// playlist rows go to the catalogue too: at once with flushImmediately, otherwise in the
    /// background from a copy taken now. Nothing is written before the start is complete, during or
    /// after a backup restoration, or in safe mode without approved settings.
    /// </summary>
    private bool PersistSession(bool createBackup = false, bool flushImmediately = false)
    {
        lock (_sessionSaveLock)
        {
            if (!_applicationStartupReady ||
                QuabenorBackupService.RestorationInProgress ||
                QuabenorBackupService.RestorationAppliedThisProcess ||
                (_safeMode.IsSafeMode && !_safeModeSettingsApproved))
                return false;
            var session = _sessionStore.Load();
            CaptureSessionState(session);
            var mediaStateSaved = true;
            if (flushImmediately)
                mediaStateSaved = _mediaRepository.SaveSessionMediaState(session);
            else
                QueueSessionMediaStateSave(session);
            var saved = _sessionStore.Save(session, createBackup);
            if (saved) Interlocked.Increment(ref _sessionSynchronousSaveGeneration);
            if (!saved || !mediaStateSaved)
                UiPerformanceTrace.Event("SESSION_SAVE_FAILED", $"session={saved} media_state={mediaStateSaved}");
            return saved && mediaStateSaved;
        }
    }

    /// <summary>
    /// The catalogue keeps only the rows that changed since its last write, so queued saves of
    /// successive copies stay cheap and the last one leaves the latest state.
    /// </summary>
    private void QueueSessionMediaStateSave(PlayerSession session)
    {
        var snapshot = new PlayerSession
        {
            LibraryMediaProgress = session.LibraryMediaProgress,
            CustomPlaylists = session.CustomPlaylists
        };
        // The home snapshot writer waits while a save is pending.
        Interlocked.Increment(ref _backgroundSessionSavePending);
        _ = RunScheduled(() =>
        {
            if (!_mediaRepository.SaveSessionMediaState(snapshot))
                UiPerformanceTrace.Event("SESSION_MEDIA_STATE_SAVE_FAILED", string.Empty);
        }, BackgroundResource.Sql, BackgroundWorkPriority.Interaction)
            .ContinueWith(_ => Interlocked.Decrement(ref _backgroundSessionSavePending), TaskScheduler.Default);
    }

    private void CaptureSessionState(PlayerSession session)
    {
        session.Libraries = _mediaLibraries.ToList();
        session.CustomPlaylists = _customPlaylists.ToList();
        session.LibraryMediaProgress = new Dictionary<string, MediaWatchProgressData>(_libraryMediaProgress, StringComparer.OrdinalIgnoreCase);
        session.AutoAnalyzeLibraries = _autoAnalyzeLibraries;
        session.PendingLibrarySynchronization = _pendingLibrarySynchronization;
        session.ChapterSkip = _chapterSkip;
        session.DisplayRefresh = _displayRefreshSettings;
        session.AudioDevice = _selectedAudioDevice;
        session.LibraryGridColumns = _libraryGridColumns;
        session.PlaylistGridColumns = _playlistGridColumns;
        session.FileAssociationsEnabled = _fileAssociationsEnabled;
        session.FileAssociationExtensions = _fileAssociationExtensions.ToList();
        session.CustomFileAssociationTypes = _customFileAssociationTypes.ToList();
        session.TopmostBehavior = _topmostBehavior;
        session.DisablePlayerToolTips = _disablePlayerToolTips;
        session.AlwaysPrioritizeForcedSubtitles = _alwaysPrioritizeForcedSubtitles;
        session.SubtitleAutoAlignmentEnabled = _subtitleAutoAlignmentEnabled;
        session.AudioAutoAlignmentEnabled = _audioAutoAlignmentEnabled;
        session.PreferredForcedSubtitleProfile = _preferredForcedSubtitleProfile;
        session.VideoZoom = _videoZoom;
        session.RewindSeconds = _rewindSeconds;
        session.ForwardSeconds = _forwardSeconds;
        session.PrioritizeChapters = _prioritizeChapters;
        session.PlayNextMediaAutomatically = _playNextMediaAutomatically;
        session.EnhancedPlaybackEnabled = _enhancedPlaybackEnabled;
        session.EnhancedFolderAdvanceEnabled = _enhancedFolderAdvanceEnabled;
        session.ShowEnhancedUpcomingInPlaylist = _showEnhancedUpcomingInPlaylist;
        session.ShowEnhancedNextFolderInPlaylist = _showEnhancedNextFolderInPlaylist;
        session.ResumePlayback = _resumePlayback;
        session.ResumePromptStartSkipPercent = _resumePromptStartSkipPercent;
        session.ResumePromptEndSkipPercent = _resumePromptEndSkipPercent;
        session.AutoPlayOnOpen = _autoPlayOnOpen;
        session.RememberMediaSettings = _rememberMediaSettings;
        session.RecentMediaRetentionDays = _recentMediaRetentionDays;
        session.PlaylistFolderDepth = _playlistFolderDepth;
        session.ShufflePlayback = _shufflePlayback;
        session.RepeatPlayback = _repeatPlayback;
        session.RepeatPlaylist = _repeatPlaylist;
        session.KeepLibraryHardDrivesActive = _keepLibraryHardDrivesActive;
        session.AdaptiveAudioModeEnabled = _adaptiveAudioModeEnabled;
        session.AdaptiveAudioDisplayMappings = _adaptiveAudioDisplayMappings.ToList();
        session.AutoHideCursor = _autoHideCursor;
        session.CursorAutoHideDelayMilliseconds = _cursorAutoHideDelayMilliseconds;
        session.InterfaceLanguage = _interfaceLanguage;
        session.DisableToolTips = _disableToolTips;
        session.TogglePlaybackOnSingleClick = _togglePlaybackOnSingleClick;
        session.ToggleFullscreenOnDoubleClick = _toggleFullscreenOnDoubleClick;
        session.DiagnosticLoggingEnabled = _diagnosticLoggingEnabled;
        session.TopBarAutoHideDelayMilliseconds = _topBarAutoHideDelayMilliseconds;
        session.BottomBarAutoHideDelayMilliseconds = _bottomBarAutoHideDelayMilliseconds;
        session.AutoCompactMissingBottomBarItems = _autoCompactMissingBottomBarItems;
        session.VolumeControlStyle = _volumeControlStyle;
        session.VolumePopupHideDelayMilliseconds = _volumePopupHideDelayMilliseconds;
        session.VolumeIndicatorHideDelayMilliseconds = _volumeIndicatorHideDelayMilliseconds;
        session.Volume = (int)Math.Round(VolumeSlider.Value);
        session.StartVideoFullscreen = _startVideoFullscreen;
        session.MouseWheelTimelineEnabled = _mouseWheelTimelineEnabled;
        session.CenterWheelVolumeEnabled = _centerWheelVolumeEnabled;
        session.CenterWheelTimelineEnabled = _centerWheelTimelineEnabled;
        session.IgnoreKeyboardVolumeButtons = _ignoreKeyboardVolumeButtons;
        session.DisableAudioByDefault = _disableAudioByDefault;
        session.AutoSelectPreferredAudio = _autoSelectPreferredAudio;
        session.PreferredAudioProfile = _preferredAudioProfile;
        session.AutoSelectPreferredSubtitle = _autoSelectPreferredSubtitle;
        session.PreferredSubtitleProfile = _preferredSubtitleProfile;
        session.DisableSubtitlesByDefault = _disableSubtitlesByDefault;
        session.StatisticsView = _statisticsViewSettings;
        session.Theme = _themeSettings;
        session.TextDisclosure = _textDisclosureSettings;
        session.ContextMenus = _contextMenus.Snapshot;
        session.CardQuickActions = _cardQuickActions;
        session.NavigationHistoryRetentionDays = _navigationHistoryRetentionDays;
        session.ShowAdditionalMediaInformation = _showAdditionalMediaInformation;
        session.DisplayFilterOptions = _displayFilterOptions;
        session.LibrarySortOptions = _librarySortOptions;
        session.PlaylistSortOptions = _playlistSortOptions;
        session.LibraryDisplayFilter = _libraryDisplayFilterKey;
        session.LibrarySortCriterion = _librarySortCriterionKey;
        session.LibrarySortDescending = _librarySortDescending;
        session.PlaylistMediaSortCriterion = _customPlaylistSortKey;
        session.PlaylistMediaSortDescending = _customPlaylistSortDescending;
        session.KeyboardShortcuts = new Dictionary<string, string>(_keyboardShortcuts);
        session.WatchedThresholdMode = _watchedThresholdMode;
        session.WatchedThresholdValue = _watchedThresholdValue;
        session.StartedThresholdMode = _startedThresholdMode;
        session.StartedThresholdValue = _startedThresholdValue;
        session.MarkEpisodeWatchedOnNextEpisode = _markEpisodeWatchedOnNextEpisode;
        session.NextEpisodeWatchedThresholdMode = _nextEpisodeWatchedThresholdMode;
        session.NextEpisodeWatchedThresholdValue = _nextEpisodeWatchedThresholdValue;
        session.HideLibrarySidebarScrollbar = _hideLibrarySidebarScrollbar;
        session.HideLibraryHomeNavigation = _hideLibraryHomeNavigation;
        session.HideLibraryPlaylistsNavigation = _hideLibraryPlaylistsNavigation;
        session.ShowMediaCast = _showMediaCast;
        session.ShowOtherMedia = _showOtherMedia;
        session.ShowOtherMediaSameGenre = _showOtherMediaSameGenre;
        session.ShowRelatedMedia = _showRelatedMedia;
        session.ShowMediaTrailer = _showMediaTrailer;
        session.PreferredCertificationCountry = _preferredCertificationCountry;
        session.HideUnownedSeasons = _hideUnownedSeasons;
        session.HomeSections = _homeSections;
        session.LibraryFolderPickerPath = _lastLibraryFolderPickerPath;
        session.AudioExclusive = _mediaPlayer.AudioExclusive;
        session.AudioPassthrough = _audioPassthrough;
        session.ToolBarPinnedOpen = _toolBarPinnedOpen;
        session.RecentMedia = _recentMedia.ToList();
        session.RecentMediaLastOpenedUtc = new Dictionary<string, DateTime>(_recentMediaLastOpenedUtc);
        session.MediaPlaybackPreferences = new Dictionary<string, MediaPlaybackPreferenceData>(_mediaPlaybackPreferences);
        if (_currentMedia is { } current && _mediaPlayer.Time > 0)
            (_lastMediaLocation, _lastMediaPositionMilliseconds) = (current.Location, _mediaPlayer.Time);
        session.LastMediaLocation = _lastMediaLocation;
        session.LastMediaPositionMilliseconds = _lastMediaPositionMilliseconds;
    }
}
