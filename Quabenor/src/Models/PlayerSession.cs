using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FusePlayer.Models;

/// <summary>
/// Everything session.json holds: the libraries and playlists, media progress, and the player's and
/// interface's settings. Progress and playlists are also kept in the catalogue
/// (MediaRepository.LoadSessionMediaState); MediaStateRevision tells which copy is newer. Keys this
/// class does not name are kept as read, so a save never drops them.
/// </summary>
public sealed class PlayerSession
{
    public List<MediaLibraryData> Libraries { get; set; } = [];
    public List<CustomPlaylistData> CustomPlaylists { get; set; } = [];
    public Dictionary<string, MediaWatchProgressData> LibraryMediaProgress { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public long MediaStateRevision { get; set; }
    /// <summary>
    /// A session without this key counts as auto-analyze enabled, as the library host reads it.
    /// </summary>
    public bool AutoAnalyzeLibraries { get; set; } = true;
    public PendingLibrarySynchronizationData? PendingLibrarySynchronization { get; set; }

    public ChapterSkipSettings? ChapterSkip { get; set; }
    public DisplayRefreshSettings? DisplayRefresh { get; set; }
    public string? AudioDevice { get; set; }
    public int? LibraryGridColumns { get; set; }
    public int? PlaylistGridColumns { get; set; }
    public double LibraryGridSizePercent { get; set; }
    public bool FileAssociationsEnabled { get; set; }
    public List<string> FileAssociationExtensions { get; set; } = [];
    public List<CustomFileAssociationData> CustomFileAssociationTypes { get; set; } = [];
    [JsonConverter(typeof(NavigationRetentionDaysJsonConverter))]
    public BigInteger NavigationHistoryRetentionDays { get; set; } = BigInteger.One;

    public string TopmostBehavior { get; set; } = "always";
    public bool DisablePlayerToolTips { get; set; }
    public bool ShowControlsOnJump { get; set; }
    public bool UseNormalControlsDelayForSeek { get; set; }
    public int SeekControlsAutoHideDelayMilliseconds { get; set; }
    public bool AlwaysPrioritizeForcedSubtitles { get; set; }
    public bool SubtitleAutoAlignmentEnabled { get; set; }
    public bool AudioAutoAlignmentEnabled { get; set; }
    public string PreferredForcedSubtitleProfile { get; set; } = "default";
    public double VideoZoom { get; set; }
    public string? VideoAspectRatio { get; set; }
    public int Volume { get; set; } = 100;
    public bool ResetVolumeOnStartup { get; set; }
    public int StartupVolume { get; set; }
    public int RewindSeconds { get; set; } = 10;
    public int ForwardSeconds { get; set; } = 10;
    public bool PrioritizeChapters { get; set; }
    public bool PlayNextMediaAutomatically { get; set; } = true;
    public bool EnhancedPlaybackEnabled { get; set; }
    public bool EnhancedFolderAdvanceEnabled { get; set; }
    public bool EnhancedFolderShowNameEnabled { get; set; }
    public bool ShowEnhancedUpcomingInPlaylist { get; set; }
    public bool ShowEnhancedNextFolderInPlaylist { get; set; }
    public bool ResumePlayback { get; set; } = true;
    public int ResumePromptStartSkipPercent { get; set; }
    public int ResumePromptEndSkipPercent { get; set; }
    public bool AutoPlayOnOpen { get; set; } = true;
    public bool ConfirmClose { get; set; }
    public bool PreventSleepDuringPlayback { get; set; }
    public bool RememberMediaSettings { get; set; }
    public int RecentMediaRetentionDays { get; set; }
    public int RecentMediaFolderDepth { get; set; }
    public int PlaylistFolderDepth { get; set; }
    public bool ShufflePlayback { get; set; }
    public bool RepeatPlayback { get; set; }
    public bool RepeatPlaylist { get; set; }
    public bool HardwareDecoding { get; set; }
    public bool Deinterlacing { get; set; }
    public string? HdrMode { get; set; }
    public bool BufferingEnabled { get; set; }
    public bool KeepLibraryHardDrivesActive { get; set; }
    public bool AudioNormalization { get; set; }
    public bool AutoSwitchAudioDevice { get; set; }
    public bool AdaptiveAudioModeEnabled { get; set; }
    public List<AdaptiveAudioDisplayMappingData>? AdaptiveAudioDisplayMappings { get; set; }
    public bool PreferSdhSubtitles { get; set; }
    public bool ShowScreenshotButton { get; set; }
    public bool AdaptiveInterfaceScale { get; set; }
    public bool AutoHideCursor { get; set; }
    public int CursorAutoHideDelayMilliseconds { get; set; } = 3000;
    public bool ShowOsd { get; set; }
    public string InterfaceLanguage { get; set; } = "en";
    public bool DisableToolTips { get; set; }
    public bool ShowChapterNameInSeekPreview { get; set; }
    public bool TogglePlaybackOnSingleClick { get; set; }
    public bool ToggleFullscreenOnDoubleClick { get; set; } = true;
    public bool DiscordActivityEnabled { get; set; }
    public bool DiagnosticLoggingEnabled { get; set; }
    public int TopBarAutoHideDelayMilliseconds { get; set; } = 3000;
    public int BottomBarAutoHideDelayMilliseconds { get; set; } = 3000;
    public double PlaylistScrollSpeed { get; set; }
    public bool AutoCompactMissingBottomBarItems { get; set; }
    public int VolumeControlStyle { get; set; }
    public int VolumePopupHideDelayMilliseconds { get; set; } = 2000;
    public int VolumeIndicatorHideDelayMilliseconds { get; set; } = 2000;
    public bool HideInterfaceOnVideoStart { get; set; }
    public bool ShowSynchronizationButton { get; set; }
    public bool ShowShuffleButton { get; set; }
    public bool ShowRepeatButton { get; set; }
    public bool ShowSpeedButton { get; set; }
    public bool ShowPlaylistButton { get; set; }
    public bool ShowVideoPanButton { get; set; }
    public bool ShowAdditionalMediaInformation { get; set; }
    public bool StartVideoFullscreen { get; set; }
    public string? VideoOutput { get; set; }
    public double CustomZoomPercent { get; set; }
    public string? CustomAspectRatio { get; set; }
    public string? ScreenshotFolderName { get; set; }
    public string? ScreenshotFormat { get; set; }
    public string? ScreenshotAffixMode { get; set; }
    public string? ScreenshotAffixText { get; set; }
    public bool ScreenshotSequentialNumbering { get; set; }
    public bool CopyScreenshotsToClipboard { get; set; }
    public bool MouseWheelTimelineEnabled { get; set; }
    public bool MouseWheelVolumeEnabled { get; set; }
    public bool CenterWheelVolumeEnabled { get; set; }
    public bool CenterWheelTimelineEnabled { get; set; }
    public bool MouseWheelAudioTracksEnabled { get; set; }
    public bool MouseWheelSubtitleTracksEnabled { get; set; }
    public bool IgnoreKeyboardVolumeButtons { get; set; }
    public string? AudioOutputMode { get; set; }
    public string? AudioTreatmentMode { get; set; }
    public bool AudioPassthrough { get; set; }
    public bool AudioExclusive { get; set; }
    public bool DisableAudioByDefault { get; set; }
    public bool AutoSelectPreferredAudio { get; set; }
    public string PreferredAudioProfile { get; set; } = "disabled";
    public List<string>? PreferredAudioTitlePriorities { get; set; }
    public long DefaultAudioDelayMilliseconds { get; set; }
    public bool StartupTitleOverlayEnabled { get; set; }
    public bool PreferOriginalTitleForStartup { get; set; }
    public string? StartupTitlePosition { get; set; }
    public int StartupTitleDelayMilliseconds { get; set; }
    public int StartupTitleDurationMilliseconds { get; set; }
    public string? StartupTitleFont { get; set; }
    public double StartupTitleFontSize { get; set; }
    public string? StartupTitleTextColor { get; set; }
    public string? StartupTitleBorderColor { get; set; }
    public double StartupTitleBorderSize { get; set; }
    public bool StartupTitleShadow { get; set; }
    public int StartupTitleMarginX { get; set; }
    public int StartupTitleMarginY { get; set; }
    public bool StartupTitleScaleWithWindow { get; set; }
    public bool AutoSelectPreferredSubtitle { get; set; }
    public bool AutoLoadExternalSubtitles { get; set; }
    public string PreferredSubtitleProfile { get; set; } = "default";
    public List<string>? PreferredSubtitleTitlePriorities { get; set; }
    public bool DisableSubtitlesByDefault { get; set; }
    public string? SubtitleEncoding { get; set; }
    public string? SubtitleFont { get; set; }
    public double SubtitleFontSize { get; set; }
    public string? SubtitleTextColor { get; set; }
    public string? SubtitleBorderColor { get; set; }
    public double SubtitleBorderSize { get; set; }
    public bool SubtitleShadow { get; set; }
    public bool SubtitleForcePosition { get; set; }
    public int SubtitlePosition { get; set; }
    public int SubtitleMarginX { get; set; }
    public int SubtitleMarginY { get; set; }
    public bool SubtitleScaleWithWindow { get; set; }
    public ThemeSettings? Theme { get; set; }
    public StatisticsViewSettings? StatisticsView { get; set; }
    public TextDisclosureSettings? TextDisclosure { get; set; }
    public ContextMenuSettings? ContextMenus { get; set; }
    public CardQuickActionSettings? CardQuickActions { get; set; }
    public MenuOptionPreferences? DisplayFilterOptions { get; set; }
    public MenuOptionPreferences? LibrarySortOptions { get; set; }
    public MenuOptionPreferences? PlaylistSortOptions { get; set; }
    public string? LibraryDisplayFilter { get; set; }
    public string? LibrarySortCriterion { get; set; }
    public bool LibrarySortDescending { get; set; }
    public string? PlaylistMediaSortCriterion { get; set; }
    public bool PlaylistMediaSortDescending { get; set; }
    public string? PlaylistOverviewSortCriterion { get; set; }
    public bool PlaylistOverviewSortDescending { get; set; }
    public Dictionary<string, string>? KeyboardShortcuts { get; set; }
    public string? WatchedThresholdMode { get; set; }
    public double WatchedThresholdValue { get; set; }
    public int WatchedThresholdSettingsVersion { get; set; }
    public string? StartedThresholdMode { get; set; }
    public double StartedThresholdValue { get; set; }
    public bool MarkEpisodeWatchedOnNextEpisode { get; set; }
    public string? NextEpisodeWatchedThresholdMode { get; set; }
    public double NextEpisodeWatchedThresholdValue { get; set; }
    public bool HideLibrarySidebarScrollbar { get; set; }
    public bool HideLibraryHomeNavigation { get; set; }
    public bool HideLibraryPlaylistsNavigation { get; set; }
    public bool ShowMediaCast { get; set; } = true;
    public bool ShowOtherMedia { get; set; } = true;
    public bool ShowOtherMediaSameGenre { get; set; } = true;
    public bool ShowRelatedMedia { get; set; } = true;
    public bool ShowMediaTrailer { get; set; } = true;
    public string PreferredCertificationCountry { get; set; } = "US";
    public bool HideUnownedSeasons { get; set; }
    public List<HomeSectionSettings>? HomeSections { get; set; }
    public string? LibraryFolderPickerPath { get; set; }
    public bool ToolBarPinnedOpen { get; set; }
    public List<string>? RecentMedia { get; set; }
    public Dictionary<string, DateTime>? RecentMediaLastOpenedUtc { get; set; }
    public Dictionary<string, MediaPlaybackPreferenceData>? MediaPlaybackPreferences { get; set; }
    public string? LastMediaLocation { get; set; }
    public long LastMediaPositionMilliseconds { get; set; }
    public List<BottomBarLayoutPresetData>? BottomBarLayoutPresets { get; set; }
    public string? ActiveBottomBarLayoutPreset { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalValues { get; set; }
}
