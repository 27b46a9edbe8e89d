using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Takes the window's settings back from a saved session (the inverse of what a save
    /// captures): libraries, playback, interface and library view preferences, recent media, the
    /// volume on the slider (the startup volume when the session resets it) and the keyboard
    /// shortcuts (a command the session does not bind gets its default). A settings object the
    /// session lacks comes back as its defaults. With loadPlaylist the watch progress and the
    /// custom playlists come back too, as the catalogue holds them; with applyPreferences the
    /// theme, text disclosure and context menu profiles are applied at once (at startup the
    /// constructor has applied them already).
    /// </summary>
    private void RestoreSession(PlayerSession session, bool loadPlaylist, bool applyPreferences)
    {
        _mediaLibraries.Clear();
        _mediaLibraries.AddRange(session.Libraries ?? []);
        if (loadPlaylist)
        {
            // The catalogue's progress and playlists come first, so the first save keeps them.
            _mediaRepository.LoadSessionMediaState(session);
            _playlistService.ReplaceAll(session.CustomPlaylists ?? []);
            _libraryMediaProgress.Clear();
            _libraryWatchedMedia.Clear();
            foreach (var (path, progress) in session.LibraryMediaProgress ?? [])
            {
                _libraryMediaProgress[path] = progress;
                if (progress.IsWatched) _libraryWatchedMedia.Add(path);
            }
        }

        _fileAssociationExtensions = (session.FileAssociationExtensions ?? []).ToArray();
        _customFileAssociationTypes = (session.CustomFileAssociationTypes ?? []).ToArray();
        _keyboardShortcuts = ShortcutCatalog.WithDefaults(session.KeyboardShortcuts);
        _autoAnalyzeLibraries = session.AutoAnalyzeLibraries;
        _pendingLibrarySynchronization = session.PendingLibrarySynchronization;
        _chapterSkip = (session.ChapterSkip ?? new()).ValidatedCopy();
        ConfigureDisplayRefresh(session.DisplayRefresh ?? new());
        _selectedAudioDevice = session.AudioDevice;
        _libraryGridColumns = ReadLibraryGridColumns(session);
        _playlistGridColumns = ReadPlaylistGridColumns(session);
        _fileAssociationsEnabled = session.FileAssociationsEnabled;
        _topmostBehavior = session.TopmostBehavior;
        _disablePlayerToolTips = session.DisablePlayerToolTips;
        _alwaysPrioritizeForcedSubtitles = session.AlwaysPrioritizeForcedSubtitles;
        _subtitleAutoAlignmentEnabled = session.SubtitleAutoAlignmentEnabled;
        _audioAutoAlignmentEnabled = session.AudioAutoAlignmentEnabled;
        _preferredForcedSubtitleProfile = session.PreferredForcedSubtitleProfile;
        _videoZoom = session.VideoZoom;
        _mediaPlayer.SetVideoZoom(_videoZoom);
        _rewindSeconds = session.RewindSeconds;
        _forwardSeconds = session.ForwardSeconds;
        _prioritizeChapters = session.PrioritizeChapters;
        _playNextMediaAutomatically = session.PlayNextMediaAutomatically;
        _enhancedPlaybackEnabled = session.EnhancedPlaybackEnabled;
        _enhancedFolderAdvanceEnabled = session.EnhancedFolderAdvanceEnabled;
        _showEnhancedUpcomingInPlaylist = session.ShowEnhancedUpcomingInPlaylist;
        _showEnhancedNextFolderInPlaylist = session.ShowEnhancedNextFolderInPlaylist;
        _resumePlayback = session.ResumePlayback;
        _resumePromptStartSkipPercent = session.ResumePromptStartSkipPercent;
        _resumePromptEndSkipPercent = session.ResumePromptEndSkipPercent;
        _autoPlayOnOpen = session.AutoPlayOnOpen;
        _rememberMediaSettings = session.RememberMediaSettings;
        _recentMediaRetentionDays = session.RecentMediaRetentionDays;
        _playlistFolderDepth = session.PlaylistFolderDepth;
        _shufflePlayback = session.ShufflePlayback;
        _repeatPlayback = session.RepeatPlayback;
        _repeatPlaylist = session.RepeatPlaylist;
        _keepLibraryHardDrivesActive = session.KeepLibraryHardDrivesActive;
        _adaptiveAudioModeEnabled = session.AdaptiveAudioModeEnabled;
        _adaptiveAudioDisplayMappings = session.AdaptiveAudioDisplayMappings ?? [];
        _autoHideCursor = session.AutoHideCursor;
        _cursorAutoHideDelayMilliseconds = session.CursorAutoHideDelayMilliseconds;
        _interfaceLanguage = session.InterfaceLanguage;
        _disableToolTips = session.DisableToolTips;
        _togglePlaybackOnSingleClick = session.TogglePlaybackOnSingleClick;
        _toggleFullscreenOnDoubleClick = session.ToggleFullscreenOnDoubleClick;
        _diagnosticLoggingEnabled = session.DiagnosticLoggingEnabled;
        _topBarAutoHideDelayMilliseconds = session.TopBarAutoHideDelayMilliseconds;
        _bottomBarAutoHideDelayMilliseconds = session.BottomBarAutoHideDelayMilliseconds;
        _autoCompactMissingBottomBarItems = session.AutoCompactMissingBottomBarItems;
        _volumeControlStyle = session.VolumeControlStyle;
        _volumePopupHideDelayMilliseconds = session.VolumePopupHideDelayMilliseconds;
        _volumeIndicatorHideDelayMilliseconds = session.VolumeIndicatorHideDelayMilliseconds;
        // The hide timers were made before the session came back; they take its delays now.
        _volumePopupHideTimer.Interval = TimeSpan.FromMilliseconds(_volumePopupHideDelayMilliseconds);
        _volumeIndicatorHideTimer.Interval = TimeSpan.FromMilliseconds(_volumeIndicatorHideDelayMilliseconds);
        _cursorHideTimer.Interval = TimeSpan.FromMilliseconds(_cursorAutoHideDelayMilliseconds);
        _startVideoFullscreen = session.StartVideoFullscreen;
        _mouseWheelTimelineEnabled = session.MouseWheelTimelineEnabled;
        _centerWheelVolumeEnabled = session.CenterWheelVolumeEnabled;
        _centerWheelTimelineEnabled = session.CenterWheelTimelineEnabled;
        _ignoreKeyboardVolumeButtons = session.IgnoreKeyboardVolumeButtons;
        _disableAudioByDefault = session.DisableAudioByDefault;
        _autoSelectPreferredAudio = session.AutoSelectPreferredAudio;
        _preferredAudioProfile = session.PreferredAudioProfile;
        _autoSelectPreferredSubtitle = session.AutoSelectPreferredSubtitle;
        _preferredSubtitleProfile = session.PreferredSubtitleProfile;
        _disableSubtitlesByDefault = session.DisableSubtitlesByDefault;
        _statisticsViewSettings = (session.StatisticsView ?? new()).ValidatedCopy();
        _themeSettings = (session.Theme ?? new()).ValidatedCopy();
        _textDisclosureSettings = session.TextDisclosure ?? new();
        _cardQuickActions = CardQuickActionCatalog.Normalize(session.CardQuickActions);
        _navigationHistoryRetentionDays = session.NavigationHistoryRetentionDays;
        _mediaInformationPreference.Restore(session.ShowAdditionalMediaInformation);
        _displayFilterOptions = NormalizeMenuOptions(session.DisplayFilterOptions, DisplayFilterOptionKeys);
        _librarySortOptions = NormalizeMenuOptions(session.LibrarySortOptions, LibrarySortCriterionKeys);
        _playlistSortOptions = NormalizeMenuOptions(session.PlaylistSortOptions, PlaylistOverviewSortCriterionKeys);
        _librarySortCriterionKey = MigrateSortCriterionKey(session.LibrarySortCriterion, LibrarySortCriterionKeys, "");
        // The stored direction belongs to the stored name; a criterion renamed through the aliases
        // starts in its own default direction.
        _librarySortDescending = _librarySortCriterionKey == session.LibrarySortCriterion
            ? session.LibrarySortDescending : GetDefaultSortDescending(_librarySortCriterionKey);
        RestoreGlobalLibraryViewPreferences(session);
        _customPlaylistSortKey = session.PlaylistMediaSortCriterion;
        _customPlaylistSortDescending = session.PlaylistMediaSortDescending;
        _watchedThresholdMode = NormalizeWatchedThresholdMode(session.WatchedThresholdMode);
        _watchedThresholdValue = NormalizeWatchedThresholdValue(_watchedThresholdMode, session.WatchedThresholdValue);
        _startedThresholdMode = NormalizeStartedThresholdMode(session.StartedThresholdMode);
        _startedThresholdValue = NormalizeStartedThresholdValue(_startedThresholdMode, session.StartedThresholdValue);
        _markEpisodeWatchedOnNextEpisode = session.MarkEpisodeWatchedOnNextEpisode;
        _nextEpisodeWatchedThresholdMode = NormalizeStartedThresholdMode(session.NextEpisodeWatchedThresholdMode);
        _nextEpisodeWatchedThresholdValue = NormalizeStartedThresholdValue(_nextEpisodeWatchedThresholdMode, session.NextEpisodeWatchedThresholdValue);
        _hideLibrarySidebarScrollbar = session.HideLibrarySidebarScrollbar;
        _hideLibraryHomeNavigation = session.HideLibraryHomeNavigation;
        _hideLibraryPlaylistsNavigation = session.HideLibraryPlaylistsNavigation;
        _showMediaCast = session.ShowMediaCast;
        _showOtherMedia = session.ShowOtherMedia;
        _showOtherMediaSameGenre = session.ShowOtherMediaSameGenre;
        _showRelatedMedia = session.ShowRelatedMedia;
        _showMediaTrailer = session.ShowMediaTrailer;
        _preferredCertificationCountry = session.PreferredCertificationCountry;
        _hideUnownedSeasons = session.HideUnownedSeasons;
        _homeSections = HomeSectionSettingsCatalog.Normalize(session.HomeSections ?? []);
        _lastLibraryFolderPickerPath = session.LibraryFolderPickerPath;
        _audioPassthrough = session.AudioPassthrough;
        _mediaPlayer.SetAudioExclusive(session.AudioExclusive);
        _mediaPlayer.SetAudioPassthrough(_audioPassthrough);
        _toolBarPinnedOpen = session.ToolBarPinnedOpen;
        _recentMedia.Clear();
        _recentMedia.AddRange(session.RecentMedia ?? []);
        _recentMediaLastOpenedUtc = new(session.RecentMediaLastOpenedUtc ?? [], StringComparer.OrdinalIgnoreCase);
        _mediaPlaybackPreferences = new(session.MediaPlaybackPreferences ?? [], StringComparer.OrdinalIgnoreCase);
        _lastMediaLocation = session.LastMediaLocation;
        _lastMediaPositionMilliseconds = session.LastMediaPositionMilliseconds;

        VolumeSlider.Value = Math.Clamp(session.ResetVolumeOnStartup ? session.StartupVolume : session.Volume,
            (int)VolumeSlider.Minimum, (int)VolumeSlider.Maximum);
        UpdateVolumePresentation();
        if (applyPreferences)
        {
            ThemeService.Apply(_themeSettings);
            TextDisclosureService.Apply(_textDisclosureSettings);
            _contextMenus.Load(session.ContextMenus);
        }
        RefreshLibraryDriveKeepAwake();
    }
}
