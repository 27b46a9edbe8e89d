/*
 * Creates the window's player, overlay and library control objects in code and connects each
 * interactive one to an event handler, so that input on any of them reaches one of this partial
 * class's handler methods. A group of private readonly menu items, buttons and one scroll viewer
 * is created by field initializers, while BuildLayout creates all the other members by assignment
 * and then subscribes handlers on both kinds. BuildLayout only constructs instances and wires
 * events: it sets no property and adds no child to any parent, so every element it produces keeps
 * default values and sits outside any visual tree when it returns. Several handlers are shared, so
 * a single method serves the same command whether it starts from a menu item, a bottom-bar button
 * or a mini-player button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using FusePlayer.Controls;

namespace FusePlayer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// These readonly items come from field initializers, which run before any constructor
        /// body, so they already exist whenever BuildLayout runs. BuildLayout never replaces them
        /// and only adds Click or SubmenuOpened handlers. A second call would therefore subscribe
        /// every handler again, and each click would run it twice.
        /// </summary>
        private readonly MenuItem mediaMenuItem = new MenuItem();
        private readonly MenuItem openFilesMenuItem = new MenuItem();
        private readonly MenuItem openMultipleFilesMenuItem = new MenuItem();
        private readonly MenuItem openFolderMenuItem = new MenuItem();
        private readonly MenuItem openDiscMenuItem = new MenuItem();
        private readonly MenuItem savePlaylistMenuItem = new MenuItem();
        private readonly MenuItem openPlaylistMenuItem = new MenuItem();
        private readonly MenuItem closeCurrentMediaMenuItem = new MenuItem();
        private readonly MenuItem libraryMenuItem = new MenuItem();
        private readonly MenuItem playMenuItem = new MenuItem();
        private readonly MenuItem goToTimeMenuItem = new MenuItem();
        private readonly MenuItem previousChapterMenuItem = new MenuItem();
        private readonly MenuItem nextChapterMenuItem = new MenuItem();
        private readonly MenuItem previousMediaMenuItem = new MenuItem();
        private readonly MenuItem nextMediaMenuItem = new MenuItem();
        private readonly MenuItem audioSynchronizationMenuItem = new MenuItem();
        private readonly MenuItem volumeUpMenuItem = new MenuItem();
        private readonly MenuItem volumeDownMenuItem = new MenuItem();
        private readonly MenuItem muteMenuItem = new MenuItem();
        private readonly MenuItem fullscreenMenuItem = new MenuItem();
        private readonly MenuItem snapshotMenuItem = new MenuItem();
        private readonly MenuItem videoSynchronizationMenuItem = new MenuItem();
        private readonly MenuItem addSubtitleMenuItem = new MenuItem();
        private readonly MenuItem subtitleSynchronizationMenuItem = new MenuItem();
        private readonly MenuItem trackSynchronizationMenuItem = new MenuItem();
        private readonly MenuItem resetTrackSynchronizationMenuItem = new MenuItem();
        private readonly MenuItem settingsMenuItem = new MenuItem();
        private readonly MenuItem shortcutsMenuItem = new MenuItem();
        private readonly MenuItem reportProblemMenuItem = new MenuItem();
        private readonly MenuItem websiteMenuItem = new MenuItem();
        private readonly MenuItem checkForUpdatesMenuItem = new MenuItem();
        private readonly MenuItem aboutMenuItem = new MenuItem();
        /// <summary>
        /// emptyStateOpenFilesButton is the second entry point for the Open Files command. It is
        /// wired to the same handler as openFilesMenuItem.
        /// </summary>
        private readonly Button emptyStateOpenFilesButton = new Button();
        private readonly Button playlistCloseButton = new Button();
        private readonly Button addFilesToPlaylistButton = new Button();
        private readonly Button savePlaylistButton = new Button();
        private readonly Button clearPlaylistButton = new Button();
        private readonly Button libraryGenreClearButton = new Button();
        /// <summary>
        /// This is the only readonly field that is not a menu item or a button. BuildLayout gives
        /// it just a preview wheel handler, near the person-details section.
        /// </summary>
        private readonly ScrollViewer libraryPersonKnownForScrollViewer = new ScrollViewer();
        /// <summary>
        /// operationJournalButton is the last readonly member to receive a handler, on the final
        /// line of BuildLayout.
        /// </summary>
        private readonly Button operationJournalButton = new Button();

        /// <summary>
        /// Each member assigned in this method gets a fresh instance on every call. A reference
        /// taken before a second call would still point at the discarded control, and that old
        /// control keeps its old subscriptions. Handlers are attached as soon as each control
        /// exists, before any Value, Text or selection is assigned, so any later assignment to
        /// those properties raises them.
        /// </summary>
        private void BuildLayout()
        {
            // AppShell and MenuRow are created bare. No rows or children are added to the grid
            // here.
            AppShell = new Grid();
            MenuRow = new RowDefinition();

            VideoViewport = new Grid();
            // VideoViewport, VideoOverlay and ToolBarHost all report to
            // PlayerLayout_OnSizeChanged, so resizing any one of the three runs the same method.
            // SizeChanged is raised after a layout pass changes ActualWidth or ActualHeight, and
            // that includes the first pass, which starts from zero.
            VideoViewport.SizeChanged += PlayerLayout_OnSizeChanged;
            // VideoView is one of two VideoHwndHost instances. The other,
            // LibraryMiniPlayerVideoView, is created with the mini player near the end of the
            // method.
            VideoView = new VideoHwndHost();
            OverlayParking = new Grid();

            VideoOverlay = new Grid();
            VideoOverlay.SizeChanged += PlayerLayout_OnSizeChanged;
            // Preview events tunnel, so the overlay receives left-button presses, releases, moves
            // and wheel turns before any element inside it. It also receives them when a
            // descendant later marks the event handled.
            VideoOverlay.PreviewMouseLeftButtonDown += VideoView_OnMouseLeftButtonDown;
            VideoOverlay.PreviewMouseLeftButtonUp += VideoOverlay_OnMouseLeftButtonUp;
            VideoOverlay.PreviewMouseMove += VideoOverlay_OnMouseMove;
            VideoOverlay.PreviewMouseWheel += VideoOverlay_OnMouseWheel;
            // The right-button release uses the bubbling event instead. It arrives only after
            // elements inside the overlay have seen it, and only if none of them marked it
            // handled.
            VideoOverlay.MouseRightButtonUp += VideoView_OnMouseRightButtonUp;

            TopActivationZone = new Border();
            ToolBarHost = new Grid();
            ToolBarHost.SizeChanged += PlayerLayout_OnSizeChanged;
            // Entering, moving over and leaving the toolbar host each run a separate handler.
            // ToolBarHost also shares the player size handler above.
            ToolBarHost.MouseEnter += ToolBarHost_OnMouseEnter;
            ToolBarHost.MouseMove += ToolBarHost_OnMouseMove;
            ToolBarHost.MouseLeave += ToolBarHost_OnMouseLeave;
            // ToolBarTranslate and TopMenuScaleTransform are detached transform objects. Nothing
            // in this method assigns them to any element's RenderTransform.
            ToolBarTranslate = new TranslateTransform();
            TopMenuContainer = new Border();
            TopMenuScaleTransform = new ScaleTransform();
            MenuBar = new Menu();

            // SubmenuOpened is a bubbling routed event. If submenus such as RecentMediaMenuItem
            // sit inside mediaMenuItem, their opening also reaches MediaMenuItem_OnSubmenuOpened,
            // unless that handler checks which item raised the event.
            mediaMenuItem.SubmenuOpened += MediaMenuItem_OnSubmenuOpened;
            // openFilesMenuItem and openMultipleFilesMenuItem run different handlers, while
            // emptyStateOpenFilesButton shares this one.
            openFilesMenuItem.Click += OpenFilesButton_OnClick;
            openMultipleFilesMenuItem.Click += OpenMultipleFilesButton_OnClick;
            openFolderMenuItem.Click += OpenFolderButton_OnClick;
            openDiscMenuItem.Click += OpenDiscButton_OnClick;
            // RecentMediaMenuItem, like the other submenu holders created below, is handled
            // through SubmenuOpened rather than Click. Its handler therefore runs each time the
            // submenu is shown, not once when the menu is built.
            RecentMediaMenuItem = new MenuItem();
            RecentMediaMenuItem.SubmenuOpened += RecentMediaMenuItem_OnSubmenuOpened;
            // savePlaylistMenuItem and savePlaylistButton both run SavePlaylistButton_OnClick.
            // openPlaylistMenuItem has no button twin in this method.
            savePlaylistMenuItem.Click += SavePlaylistButton_OnClick;
            openPlaylistMenuItem.Click += OpenPlaylistButton_OnClick;
            MediaInformationMenuItem = new MenuItem();
            MediaInformationMenuItem.Click += MediaInformationButton_OnClick;
            OpenPlayingFileLocationItem = new MenuItem();
            OpenPlayingFileLocationItem.Click += OpenPlayingFileLocationItem_OnClick;
            // Closing media has three separate handlers. This menu item runs
            // CloseCurrentMediaButton_OnClick, QuitMediaButton runs
            // QuitCurrentMediaButton_OnClick, and the mini player's quit button runs its own
            // method. A change made to one of these paths does not reach the other two.
            closeCurrentMediaMenuItem.Click += CloseCurrentMediaButton_OnClick;
            libraryMenuItem.Click += LibraryMenuItem_OnClick;

            // playMenuItem and PlayButton share PlayButton_OnClick. The mini player's play/pause
            // button is wired to a different method.
            playMenuItem.Click += PlayButton_OnClick;
            ChaptersMenuItem = new MenuItem();
            ChaptersMenuItem.SubmenuOpened += ChaptersMenuItem_OnSubmenuOpened;
            goToTimeMenuItem.Click += GoToTimeMenuItem_OnClick;
            PlaybackSpeedMenuItem = new MenuItem();
            PlaybackSpeedMenuItem.SubmenuOpened += PlaybackSpeedMenuItem_OnSubmenuOpened;
            // Chapter navigation exists only as menu items here. Each direction has its own
            // handler, and no bar button is wired to either one.
            previousChapterMenuItem.Click += PreviousChapterMenuItem_OnClick;
            nextChapterMenuItem.Click += NextChapterMenuItem_OnClick;
            // The previous and next media menu items use their own handlers, separate from
            // PreviousButton_OnClick and NextButton_OnClick on the bottom-bar buttons.
            previousMediaMenuItem.Click += PreviousMediaMenuItem_OnClick;
            nextMediaMenuItem.Click += NextMediaMenuItem_OnClick;
            // RewindMenuItem and ForwardMenuItem share their handlers with RewindButton and
            // ForwardButton, which are created later in the bottom bar.
            RewindMenuItem = new MenuItem();
            RewindMenuItem.Click += RewindButton_OnClick;
            ForwardMenuItem = new MenuItem();
            ForwardMenuItem.Click += ForwardButton_OnClick;

            // The four audio submenus each have their own SubmenuOpened handler. Audio
            // synchronization, volume up and volume down are plain Click items.
            AudioTracksMenuItem = new MenuItem();
            AudioTracksMenuItem.SubmenuOpened += AudioTracksMenuItem_OnSubmenuOpened;
            AudioDevicesMenuItem = new MenuItem();
            AudioDevicesMenuItem.SubmenuOpened += AudioDevicesMenuItem_OnSubmenuOpened;
            AudioModesMenuItem = new MenuItem();
            AudioModesMenuItem.SubmenuOpened += AudioModesMenuItem_OnSubmenuOpened;
            AudioProcessingMenuItem = new MenuItem();
            AudioProcessingMenuItem.SubmenuOpened += AudioProcessingMenuItem_OnSubmenuOpened;
            audioSynchronizationMenuItem.Click += AudioSynchronizationMenuItem_OnClick;
            volumeUpMenuItem.Click += VolumeUpMenuItem_OnClick;
            volumeDownMenuItem.Click += VolumeDownMenuItem_OnClick;
            // muteMenuItem shares MuteButton_OnClick with MuteButton and
            // LibraryMiniPlayerMuteButton. Muting from the menu, the bar or the mini player
            // therefore runs the same code.
            muteMenuItem.Click += MuteButton_OnClick;

            VideoTracksMenuItem = new MenuItem();
            VideoTracksMenuItem.SubmenuOpened += VideoTracksMenuItem_OnSubmenuOpened;
            // fullscreenMenuItem and FullscreenButton share FullscreenButton_OnClick.
            // LibraryFullscreenButton in the library header has a separate handler.
            fullscreenMenuItem.Click += FullscreenButton_OnClick;
            // snapshotMenuItem and ScreenshotButton both run SnapshotButton_OnClick.
            snapshotMenuItem.Click += SnapshotButton_OnClick;
            // Video zoom and aspect are submenus filled through SubmenuOpened, while video
            // synchronization is a plain Click item.
            VideoZoomMenuItem = new MenuItem();
            VideoZoomMenuItem.SubmenuOpened += VideoZoomMenuItem_OnSubmenuOpened;
            VideoAspectMenuItem = new MenuItem();
            VideoAspectMenuItem.SubmenuOpened += VideoAspectMenuItem_OnSubmenuOpened;
            videoSynchronizationMenuItem.Click += VideoSynchronizationMenuItem_OnClick;

            SubtitleTracksMenuItem = new MenuItem();
            SubtitleTracksMenuItem.SubmenuOpened += SubtitleTracksMenuItem_OnSubmenuOpened;
            addSubtitleMenuItem.Click += AddSubtitleButton_OnClick;
            subtitleSynchronizationMenuItem.Click += SubtitleSynchronizationMenuItem_OnClick;
            // TrackSynchronizationButton on the bottom bar is wired to this same menu handler.
            // Resetting the track synchronization uses a separate method that only the menu
            // reaches.
            trackSynchronizationMenuItem.Click += TrackSynchronizationMenuItem_OnClick;
            resetTrackSynchronizationMenuItem.Click += ResetTrackSynchronizationMenuItem_OnClick;

            settingsMenuItem.Click += SettingsMenuItem_OnClick;
            // SafeModeRecoveryMenuItem is created by assignment, while the items around it in this
            // group are readonly fields.
            SafeModeRecoveryMenuItem = new MenuItem();
            SafeModeRecoveryMenuItem.Click += SafeModeRecoveryMenuItem_OnClick;
            shortcutsMenuItem.Click += ShortcutsMenuItem_OnClick;
            reportProblemMenuItem.Click += ReportProblemMenuItem_OnClick;
            websiteMenuItem.Click += WebsiteMenuItem_OnClick;
            checkForUpdatesMenuItem.Click += CheckForUpdatesMenuItem_OnClick;
            aboutMenuItem.Click += AboutMenuItem_OnClick;

            ToolBarToggleButton = new Button();
            ToolBarToggleButton.Click += OptionsBarPinButton_OnClick;

            EmptyState = new StackPanel();
            emptyStateOpenFilesButton.Click += OpenFilesButton_OnClick;
            // Toast, ToastText, VideoPanModeIndicator and VideoPanStatusText receive no event
            // subscriptions in this method.
            Toast = new Border();
            ToastText = new TextBlock();
            VideoPanModeIndicator = new Border();
            VideoPanStatusText = new TextBlock();

            PlaylistPanel = new Border();
            PlaylistCountText = new TextBlock();
            // The playlist panel's close button and PlaylistButton on the bottom bar both run
            // PlaylistToggleButton_OnClick.
            playlistCloseButton.Click += PlaylistToggleButton_OnClick;
            PlaylistSearchTextBox = new TextBox();
            // TextChanged fires on every edit and also whenever code assigns Text. Filling or
            // clearing the search box from code runs PlaylistSearchTextBox_OnTextChanged too.
            PlaylistSearchTextBox.TextChanged += PlaylistSearchTextBox_OnTextChanged;
            // Gaining and losing keyboard focus have their own handlers next to TextChanged.
            // PlaylistSearchPlaceholderText, created next, has no handler of its own.
            PlaylistSearchTextBox.GotKeyboardFocus += PlaylistSearchTextBox_OnGotKeyboardFocus;
            PlaylistSearchTextBox.LostKeyboardFocus += PlaylistSearchTextBox_OnLostKeyboardFocus;
            PlaylistSearchPlaceholderText = new TextBlock();
            PlaylistList = new ListBox();
            // SelectionChanged fires when the user changes the selection and also when code
            // changes it.
            PlaylistList.SelectionChanged += PlaylistList_OnSelectionChanged;
            // MouseDoubleClick on a ListBox is raised for a double-click anywhere on the control,
            // not only on an item. That includes empty space below the last row.
            PlaylistList.MouseDoubleClick += PlaylistList_OnMouseDoubleClick;
            PlaylistList.PreviewKeyDown += PlaylistList_OnPreviewKeyDown;
            // The preview press, move and release handlers run before the ListBoxItem under the
            // pointer sees the event. Together with the preview key handler, they see input before
            // the ListBox's own selection handling does.
            PlaylistList.PreviewMouseLeftButtonDown += PlaylistList_OnPreviewMouseLeftButtonDown;
            PlaylistList.PreviewMouseLeftButtonUp += PlaylistList_OnPreviewMouseLeftButtonUp;
            PlaylistList.PreviewMouseMove += PlaylistList_OnPreviewMouseMove;
            // addFilesToPlaylistButton and clearPlaylistButton each run a handler that nothing
            // else in this method uses.
            addFilesToPlaylistButton.Click += AddFilesToPlaylistButton_OnClick;
            savePlaylistButton.Click += SavePlaylistButton_OnClick;
            clearPlaylistButton.Click += ClearPlaylistButton_OnClick;

            ControlActivationZone = new Border();
            // The activation zone has enter and move handlers but no leave handler.
            ControlActivationZone.MouseEnter += ControlActivationZone_OnMouseEnter;
            ControlActivationZone.MouseMove += ControlActivationZone_OnMouseMove;
            ControlsPanel = new Border();
            // ControlsPanel_OnSizeChanged is separate from PlayerLayout_OnSizeChanged, so a size
            // change of the controls panel alone does not run the player layout handler.
            ControlsPanel.SizeChanged += ControlsPanel_OnSizeChanged;
            // ControlsPanel reuses the activation zone's move handler. Moving the pointer over the
            // panel runs the same code as moving it over the zone.
            ControlsPanel.MouseMove += ControlActivationZone_OnMouseMove;
            // Drag-over and drop on ControlsPanel use the same preview handlers as
            // BottomBarLayoutGuideOverlay. A drop onto either surface is therefore processed by
            // one pair of methods, and because these are preview events, they run before any
            // element inside the panel handles them.
            ControlsPanel.PreviewDragOver += BottomBarLayout_OnDragOver;
            ControlsPanel.PreviewDrop += BottomBarLayout_OnDrop;
            // ControlsTranslate is a detached transform, like the other TranslateTransforms in
            // this method.
            ControlsTranslate = new TranslateTransform();
            ControlsLayoutRoot = new Grid();
            ControlsContentGrid = new Grid();

            SeekSurface = new Border();
            // Pointer seeking is driven from SeekSurface: press, release, move, preview wheel and
            // leave each have a handler, and SizeChanged has another. The canvases and rectangles
            // created next receive no input handlers.
            SeekSurface.MouseLeftButtonDown += SeekSurface_OnMouseLeftButtonDown;
            SeekSurface.MouseLeftButtonUp += SeekSurface_OnMouseLeftButtonUp;
            SeekSurface.MouseMove += SeekSurface_OnMouseMove;
            SeekSurface.PreviewMouseWheel += SeekSurface_OnMouseWheel;
            SeekSurface.MouseLeave += SeekSurface_OnMouseLeave;
            SeekSurface.SizeChanged += SeekSurface_OnSizeChanged;
            SeekCanvas = new Canvas();
            SeekTrackBackground = new Rectangle();
            SeekBufferedFill = new Rectangle();
            SeekProgressFill = new Rectangle();
            ChapterMarkersCanvas = new Canvas();
            SeekPlayhead = new Rectangle();
            // SeekSlider subscribes only to ValueChanged. That event fires on every change to
            // Value, including assignments from code, so moving the slider from code also runs
            // SeekSlider_OnValueChanged.
            SeekSlider = new Slider();
            SeekSlider.ValueChanged += SeekSlider_OnValueChanged;

            // DefaultBottomBarLayoutGrid is one of several bottom-bar containers created here,
            // alongside BottomBarCustomLayoutGrid, BottomBarLegacyLayoutGrid and
            // BottomBarFreeLayoutCanvas. Each has its own transform where one is created.
            DefaultBottomBarLayoutGrid = new Grid();
            DefaultBottomBarLayoutTranslateTransform = new TranslateTransform();
            PlaylistButton = new Button();
            PlaylistButton.Click += PlaylistToggleButton_OnClick;
            PreviousButton = new Button();
            PreviousButton.Click += PreviousButton_OnClick;
            RewindButton = new Button();
            RewindButton.Click += RewindButton_OnClick;
            PlayButton = new Button();
            PlayButton.Click += PlayButton_OnClick;
            // PlayGlyph is a WPF shape because this file aliases Path to
            // System.Windows.Shapes.Path, so every new Path() in this method builds a shape.
            // PauseGlyph is a Grid, so the play and pause glyphs are different element types.
            PlayGlyph = new Path();
            PauseGlyph = new Grid();
            QuitMediaButton = new Button();
            QuitMediaButton.Click += QuitCurrentMediaButton_OnClick;
            ForwardButton = new Button();
            ForwardButton.Click += ForwardButton_OnClick;
            NextButton = new Button();
            NextButton.Click += NextButton_OnClick;

            NowPlayingTitleHost = new Grid();
            NowPlayingTitle = new TextBlock();
            // WPF raises ToolTipOpening only while the element's ToolTip is non-null.
            // NowPlayingTitle_OnToolTipOpening therefore runs only once some tooltip value has
            // been assigned to NowPlayingTitle.
            NowPlayingTitle.ToolTipOpening += NowPlayingTitle_OnToolTipOpening;
            NowPlayingDetail = new TextBlock();
            TimelineTextHost = new StackPanel();
            ElapsedText = new TextBlock();
            // ElapsedText and DurationText respond to left-button release with separate handlers.
            // TimelineSeparatorText, which sits between them, has none.
            ElapsedText.MouseLeftButtonUp += ElapsedText_OnMouseLeftButtonUp;
            TimelineSeparatorText = new TextBlock();
            DurationText = new TextBlock();
            DurationText.MouseLeftButtonUp += DurationText_OnMouseLeftButtonUp;

            RightControlsHost = new StackPanel();
            ScreenshotButton = new Button();
            ScreenshotButton.Click += SnapshotButton_OnClick;
            // Shuffle, repeat, speed and video-pan buttons each have one Click handler that
            // nothing else in this method uses.
            ShuffleButton = new Button();
            ShuffleButton.Click += ShuffleButton_OnClick;
            RepeatButton = new Button();
            RepeatButton.Click += RepeatButton_OnClick;
            AudioTracksButton = new Button();
            // AudioTracksButton reacts in three ways: click, wheel and right-button release each
            // run a separate handler. The wheel uses the preview event, so it arrives before any
            // element inside the button. SubtitleTracksButton follows the same pattern with its
            // own three methods.
            AudioTracksButton.Click += AudioTracksButton_OnCycleClick;
            AudioTracksButton.PreviewMouseWheel += AudioTracksButton_OnMouseWheel;
            AudioTracksButton.MouseRightButtonUp += AudioTracksButton_OnMouseRightButtonUp;
            AudioTrackCountText = new TextBlock();
            SubtitleTracksButton = new Button();
            SubtitleTracksButton.Click += SubtitleTracksButton_OnCycleClick;
            SubtitleTracksButton.PreviewMouseWheel += SubtitleTracksButton_OnMouseWheel;
            SubtitleTracksButton.MouseRightButtonUp += SubtitleTracksButton_OnMouseRightButtonUp;
            SubtitleTrackCountText = new TextBlock();
            SpeedButton = new Button();
            SpeedButton.Click += SpeedButton_OnClick;
            TrackSynchronizationButton = new Button();
            TrackSynchronizationButton.Click += TrackSynchronizationMenuItem_OnClick;
            VideoPanButton = new Button();
            VideoPanButton.Click += VideoPanButton_OnClick;
            OptionsBarPinButton = new Button();
            OptionsBarPinButton.Click += ToolBarToggleButton_OnClick;

            // MuteButton handles five events. Click runs the shared MuteButton_OnClick,
            // right-button release, enter and leave have their own handlers, and the wheel goes to
            // VolumeControl_OnMouseWheel. That wheel handler is shared with the volume hit area
            // and the compact, inline and popup sliders.
            MuteButton = new Button();
            MuteButton.Click += MuteButton_OnClick;
            MuteButton.MouseRightButtonUp += MuteButton_OnMouseRightButtonUp;
            MuteButton.PreviewMouseWheel += VolumeControl_OnMouseWheel;
            MuteButton.MouseEnter += MuteButton_OnMouseEnter;
            MuteButton.MouseLeave += MuteButton_OnMouseLeave;
            VolumeControlHost = new Grid();
            VolumeSlider = new Slider();
            // This volume slider carries the level; the compact, inline and popup sliders drive it.
            VolumeSlider.ValueChanged += VolumeSlider_OnValueChanged;
            // The triangle canvas's size handler is an anonymous lambda. It cannot be detached
            // later with -=, and it lives as long as the canvas does.
            VolumeTriangleCanvas = new Canvas();
            // The triangle's fill follows its width, known from the first layout.
            VolumeTriangleCanvas.SizeChanged += (_, _) => UpdateVolumePresentation();
            // VolumeHitArea is a Path shape, and WPF hit-tests a shape only on its drawn geometry,
            // where Fill or Stroke is set. Only that drawn region, not the bounding box, receives
            // the mouse.
            VolumeHitArea = new Path();
            // Press, move and release together form the drag on the hit area. Without mouse
            // capture, a release that happens outside the shape is not delivered to
            // VolumeControl_OnMouseLeftButtonUp.
            VolumeHitArea.MouseLeftButtonDown += VolumeControl_OnMouseLeftButtonDown;
            VolumeHitArea.MouseLeftButtonUp += VolumeControl_OnMouseLeftButtonUp;
            VolumeHitArea.MouseMove += VolumeControl_OnMouseMove;
            VolumeHitArea.PreviewMouseWheel += VolumeControl_OnMouseWheel;
            VolumeHitArea.MouseRightButtonUp += VolumeControl_OnMouseRightButtonUp;
            VolumeFillPath = new Path();
            // VolumeFillClip is a standalone RectangleGeometry. Nothing in this method sets it as
            // any element's Clip.
            VolumeFillClip = new RectangleGeometry();
            VolumeText = new TextBlock();
            VolumeCompactBarHost = new Grid();
            CompactVolumeSlider = new Slider();
            // CompactVolumeSlider, InlineVolumeSlider, VolumePopupSlider and
            // LibraryMiniPlayerVolumeSlider all run LibraryMiniPlayerVolumeSlider_OnValueChanged,
            // so one method sees changes from four sliders. Setting any of their Value properties
            // from code to mirror the level runs that method again.
            CompactVolumeSlider.ValueChanged += LibraryMiniPlayerVolumeSlider_OnValueChanged;
            CompactVolumeSlider.PreviewMouseWheel += VolumeControl_OnMouseWheel;
            // VolumeControl_OnMouseRightButtonUp is attached to the hit area and to the compact
            // and inline sliders. It is not attached to the popup slider or to the mini player's
            // volume slider.
            CompactVolumeSlider.MouseRightButtonUp += VolumeControl_OnMouseRightButtonUp;
            VolumeInlineBarHost = new Grid();
            InlineVolumeSlider = new Slider();
            InlineVolumeSlider.ValueChanged += LibraryMiniPlayerVolumeSlider_OnValueChanged;
            InlineVolumeSlider.PreviewMouseWheel += VolumeControl_OnMouseWheel;
            InlineVolumeSlider.MouseRightButtonUp += VolumeControl_OnMouseRightButtonUp;
            VolumeInlineBarText = new TextBlock();
            BottomBarLayoutVolumePlaceholder = new TextBlock();
            FullscreenButton = new Button();
            FullscreenButton.Click += FullscreenButton_OnClick;

            // BottomBarCustomLayoutGrid and BottomBarFreeLayoutCanvas are instances of
            // PlayerBottomBarLayoutPanel and AdaptivePlayerCommandPanel from FusePlayer.Controls.
            // The other bottom-bar hosts here are plain WPF grids and stack panels.
            BottomBarCustomLayoutGrid = new PlayerBottomBarLayoutPanel();
            BottomBarCustomLayoutTranslateTransform = new TranslateTransform();
            BottomBarLegacyLayoutGrid = new Grid();
            BottomBarLeftHost = new StackPanel();
            BottomBarCenterHost = new StackPanel();
            BottomBarRightHost = new StackPanel();
            BottomBarFreeLayoutCanvas = new AdaptivePlayerCommandPanel();
            BottomBarLayoutGuideOverlay = new Grid();
            // The guide overlay uses preview handlers for press, move and release, so it sees them
            // before any element inside it, such as the item-bounds canvas or guides, if they are
            // placed there. It also shares its drag-over and drop handlers with ControlsPanel.
            BottomBarLayoutGuideOverlay.PreviewMouseLeftButtonDown += BottomBarLayoutGuide_OnPreviewMouseLeftButtonDown;
            BottomBarLayoutGuideOverlay.PreviewMouseMove += BottomBarLayoutGuide_OnPreviewMouseMove;
            BottomBarLayoutGuideOverlay.PreviewMouseLeftButtonUp += BottomBarLayoutGuide_OnPreviewMouseLeftButtonUp;
            BottomBarLayoutGuideOverlay.PreviewDragOver += BottomBarLayout_OnDragOver;
            BottomBarLayoutGuideOverlay.PreviewDrop += BottomBarLayout_OnDrop;
            BottomBarLayoutItemBoundsCanvas = new Canvas();
            BottomBarLayoutCenterLine = new Border();
            BottomBarLayoutVerticalGuides = new Grid();

            SeekPreviewLayer = new Canvas();
            // In the seek preview group, only SeekPreviewLayer gets a handler, for SizeChanged.
            // The popup border and its two text blocks get none.
            SeekPreviewLayer.SizeChanged += SeekPreviewLayer_OnSizeChanged;
            SeekPreviewPopup = new Border();
            SeekPreviewText = new TextBlock();
            SeekPreviewChapterText = new TextBlock();

            // VolumeIndicatorOverlay, with its track, fill and text, receives no handlers in this
            // method.
            VolumeIndicatorOverlay = new Border();
            VolumeIndicatorTrack = new Border();
            VolumeIndicatorFill = new Border();
            VolumeIndicatorText = new TextBlock();
            VolumePopup = new Border();
            // VolumePopup has its own enter and leave handlers, separate from MuteButton's. Its
            // slider shares the mirrored-volume ValueChanged handler and the common wheel handler.
            VolumePopup.MouseEnter += VolumePopup_OnMouseEnter;
            VolumePopup.MouseLeave += VolumePopup_OnMouseLeave;
            VolumePopupSlider = new Slider();
            VolumePopupSlider.ValueChanged += LibraryMiniPlayerVolumeSlider_OnValueChanged;
            VolumePopupSlider.PreviewMouseWheel += VolumeControl_OnMouseWheel;
            VolumePopupPercent = new TextBlock();

            LibraryHome = new Grid();
            // The library grid's two ColumnDefinitions and its backdrop image are created bare,
            // with no sizes set here.
            LibrarySidebarColumn = new ColumnDefinition();
            LibraryDetailBackdropImage = new Image();
            LibraryHeaderSidebarColumn = new ColumnDefinition();
            LibraryHeaderSidebarHost = new Grid();
            LibraryBrandButton = new Button();
            // LibraryBrandButton and LibraryHomeNavigationButton both run
            // LibraryHomeButton_OnClick.
            LibraryBrandButton.Click += LibraryHomeButton_OnClick;
            LibrarySidebarToggleButton = new Button();
            LibrarySidebarToggleButton.Click += LibrarySidebarToggleButton_OnClick;
            LibrarySyncStatusText = new TextBlock();
            // The detail back, forward and navigation-history buttons each have their own handler.
            LibraryDetailBackButton = new Button();
            LibraryDetailBackButton.Click += LibraryDetailBackButton_OnClick;
            LibraryDetailForwardButton = new Button();
            LibraryDetailForwardButton.Click += LibraryDetailForwardButton_OnClick;
            LibraryNavigationHistoryButton = new Button();
            LibraryNavigationHistoryButton.Click += LibraryNavigationHistoryButton_OnClick;
            LibrarySettingsButton = new Button();
            LibrarySettingsButton.Click += LibrarySettingsButton_OnClick;
            // The settings, health, tasks and statistics buttons in the library header each run a
            // separate handler.
            LibraryHealthButton = new Button();
            LibraryHealthButton.Click += LibraryHealthButton_OnClick;
            LibraryTasksButton = new Button();
            LibraryTasksButton.Click += LibraryTasksButton_OnClick;
            LibraryStatisticsButton = new Button();
            LibraryStatisticsButton.Click += LibraryStatisticsButton_OnClick;

            LibrarySearchHost = new Grid();
            // LayoutUpdated is raised for every layout pass on the dispatcher, not only for passes
            // that touch LibrarySearchHost. LibrarySearchHost_OnLayoutUpdated therefore runs very
            // often, including when unrelated parts of the window lay out.
            LibrarySearchHost.LayoutUpdated += LibrarySearchHost_OnLayoutUpdated;
            LibrarySearchTextBox = new TextBox();
            // The preview mouse-down runs before the TextBox moves the caret or takes focus.
            // GotFocus follows when focus arrives, and text edits go to a third handler.
            LibrarySearchTextBox.PreviewMouseLeftButtonDown += LibrarySearchTextBox_OnPreviewMouseLeftButtonDown;
            LibrarySearchTextBox.GotFocus += LibrarySearchTextBox_OnGotFocus;
            LibrarySearchTextBox.TextChanged += LibrarySearchTextBox_OnTextChanged;
            GlobalSearchFilterComboBox = new ComboBox();
            // GlobalSearchFilterComboBox has only SelectionChanged. It is not given the shared
            // filter drop-down handlers used by the library header combos.
            GlobalSearchFilterComboBox.SelectionChanged += GlobalSearchFilterComboBox_OnSelectionChanged;
            // GlobalSearchResultsPopup is a Popup, which renders its content in a separate
            // top-level window. It can therefore extend past the main window's edges.
            GlobalSearchResultsPopup = new Popup();
            GlobalSearchResultsPanel = new StackPanel();
            LibrarySyncProblemsButton = new Button();
            LibrarySyncProblemsButton.Click += LibrarySyncProblemsButton_OnClick;
            LibraryFullscreenButton = new Button();
            LibraryFullscreenButton.Click += LibraryFullscreenButton_OnClick;

            LibrarySidebarContentGrid = new Grid();
            LibrarySyncButton = new Button();
            LibrarySyncButton.Click += LibrarySyncButton_OnClick;
            // LibrarySyncButton has a click handler plus a separate right-button release handler.
            LibrarySyncButton.MouseRightButtonUp += LibrarySyncButton_OnMouseRightButtonUp;
            LibrarySidebarHeadingText = new TextBlock();
            LibraryHomeNavigationButton = new Button();
            LibraryHomeNavigationButton.Click += LibraryHomeButton_OnClick;
            LibraryHomeNavigationText = new TextBlock();
            LibraryPlaylistsNavigationButton = new Button();
            LibraryPlaylistsNavigationButton.Click += LibraryPlaylistsButton_OnClick;
            LibraryPlaylistsNavigationText = new TextBlock();
            LibraryFoldersPanel = new Grid();
            LibraryNoFoldersText = new TextBlock();
            LibraryNoFoldersDescription = new TextBlock();
            // LibraryLibrariesPanel is a ListBox that gets no handlers in this method, unlike
            // PlaylistList and LibraryFolderItemsPanel.
            LibraryLibrariesPanel = new ListBox();
            AddLibraryFolderButton = new Button();
            AddLibraryFolderButton.Click += AddLibraryFolderButton_OnClick;
            AddLibraryFolderText = new TextBlock();

            LibraryContentHeaderGrid = new Grid();
            LibraryDetailsHeaderSpacerRow = new RowDefinition();
            LibraryContentTitleText = new TextBlock();
            LibraryPlaylistsCenteredCreateHost = new Canvas();
            LibraryPlaylistsCenteredCreateButton = new Button();
            // LibraryPlaylistsCenteredCreateButton, LibraryPlaylistsHeaderCreateButton and
            // LibraryPlaylistsCreateButton all run LibraryPlaylistsCreateButton_OnClick.
            LibraryPlaylistsCenteredCreateButton.Click += LibraryPlaylistsCreateButton_OnClick;
            LibraryGenreBreadcrumbPanel = new WrapPanel();
            LibraryGenreLibraryButton = new Button();
            // LibraryGenreLibraryButton in the breadcrumb and libraryGenreClearButton share
            // LibraryGenreClearButton_OnClick, so both buttons run the same code.
            LibraryGenreLibraryButton.Click += LibraryGenreClearButton_OnClick;
            LibraryGenreLibraryName = new TextBlock();
            LibraryGenreCurrentText = new TextBlock();
            libraryGenreClearButton.Click += LibraryGenreClearButton_OnClick;
            LibraryContentSubtitleText = new TextBlock();

            LibraryFilterBar = new StackPanel();
            LibraryStatusFilterCombo = new ComboBox();
            // Seven combo boxes share LibraryFilterCombo_OnDropDownOpened and
            // LibraryFilterCombo_OnDropDownClosed: this one through
            // LibraryPlaylistFilterValueComboBox. Each of them keeps its own SelectionChanged
            // handler, and that event also fires when code sets the selection.
            LibraryStatusFilterCombo.DropDownOpened += LibraryFilterCombo_OnDropDownOpened;
            LibraryStatusFilterCombo.DropDownClosed += LibraryFilterCombo_OnDropDownClosed;
            LibraryStatusFilterCombo.SelectionChanged += LibraryStatusFilterCombo_OnSelectionChanged;
            LibrarySortCriterionCombo = new ComboBox();
            LibrarySortCriterionCombo.DropDownOpened += LibraryFilterCombo_OnDropDownOpened;
            LibrarySortCriterionCombo.DropDownClosed += LibraryFilterCombo_OnDropDownClosed;
            LibrarySortCriterionCombo.SelectionChanged += LibrarySortCriterionCombo_OnSelectionChanged;
            LibrarySortDirectionButton = new Button();
            // LibrarySortDirectionButton_OnClick is attached to four buttons: this one, the
            // playlist overview and playlist media direction buttons, and
            // LibraryPlaylistOverviewSortDirectionButtonLegacy. The handler receives whichever
            // button was clicked as its sender.
            LibrarySortDirectionButton.Click += LibrarySortDirectionButton_OnClick;
            LibraryFilterValueBar = new StackPanel();
            LibraryFilterValueCombo = new ComboBox();
            LibraryFilterValueCombo.DropDownOpened += LibraryFilterCombo_OnDropDownOpened;
            LibraryFilterValueCombo.DropDownClosed += LibraryFilterCombo_OnDropDownClosed;
            LibraryFilterValueCombo.SelectionChanged += LibraryFilterValueCombo_OnSelectionChanged;
            LibraryLocalAvailabilityText = new TextBlock();
            LibraryCompleteLocalDataButton = new Button();
            // LibraryCompleteLocalDataButton is the only interactive control in the filter value
            // bar besides its combo box.
            LibraryCompleteLocalDataButton.Click += LibraryCompleteLocalDataButton_OnClick;

            LibraryPlaylistFilterBar = new StackPanel();
            LibraryPlaylistOverviewFilterControls = new StackPanel();
            LibraryPlaylistOverviewSortComboBox = new ComboBox();
            LibraryPlaylistOverviewSortComboBox.DropDownOpened += LibraryFilterCombo_OnDropDownOpened;
            LibraryPlaylistOverviewSortComboBox.DropDownClosed += LibraryFilterCombo_OnDropDownClosed;
            // LibraryPlaylistOverviewSortComboBox and LibraryPlaylistOverviewSortComboBoxLegacy
            // both run LibraryPlaylistOverviewSortComboBox_OnSelectionChanged. Only the first also
            // has the shared drop-down handlers.
            LibraryPlaylistOverviewSortComboBox.SelectionChanged += LibraryPlaylistOverviewSortComboBox_OnSelectionChanged;
            LibraryPlaylistOverviewSortDirectionButton = new Button();
            LibraryPlaylistOverviewSortDirectionButton.Click += LibrarySortDirectionButton_OnClick;
            LibraryPlaylistDetailsFilterControls = new StackPanel();
            LibraryPlaylistMediaStatusComboBox = new ComboBox();
            LibraryPlaylistMediaStatusComboBox.DropDownOpened += LibraryFilterCombo_OnDropDownOpened;
            LibraryPlaylistMediaStatusComboBox.DropDownClosed += LibraryFilterCombo_OnDropDownClosed;
            LibraryPlaylistMediaStatusComboBox.SelectionChanged += LibraryPlaylistMediaStatusComboBox_OnSelectionChanged;
            LibraryPlaylistSortComboBox = new ComboBox();
            LibraryPlaylistSortComboBox.DropDownOpened += LibraryFilterCombo_OnDropDownOpened;
            LibraryPlaylistSortComboBox.DropDownClosed += LibraryFilterCombo_OnDropDownClosed;
            LibraryPlaylistSortComboBox.SelectionChanged += LibraryPlaylistSortComboBox_OnSelectionChanged;
            LibraryPlaylistMediaSortDirectionButton = new Button();
            LibraryPlaylistMediaSortDirectionButton.Click += LibrarySortDirectionButton_OnClick;
            LibraryPlaylistFilterValueControls = new StackPanel();
            LibraryPlaylistFilterValueComboBox = new ComboBox();
            LibraryPlaylistFilterValueComboBox.DropDownOpened += LibraryFilterCombo_OnDropDownOpened;
            LibraryPlaylistFilterValueComboBox.DropDownClosed += LibraryFilterCombo_OnDropDownClosed;
            LibraryPlaylistFilterValueComboBox.SelectionChanged += LibraryPlaylistFilterValueComboBox_OnSelectionChanged;

            LibraryViewModeControlsPanel = new StackPanel();
            LibraryPlaylistsHeaderCreateButton = new Button();
            LibraryPlaylistsHeaderCreateButton.Click += LibraryPlaylistsCreateButton_OnClick;
            LibraryListViewButton = new Button();
            // The library's list and grid buttons and the playlists' list, grid and row buttons
            // each have their own handler.
            LibraryListViewButton.Click += LibraryListViewButton_OnClick;
            LibraryGridViewButton = new Button();
            LibraryGridViewButton.Click += LibraryGridViewButton_OnClick;
            LibrarySizeControlsPanel = new StackPanel();
            LibrarySizeLabel = new TextBlock();
            LibraryCardSizeSlider = new Slider();
            // Both card-size sliders raise ValueChanged for drags and also for Value assignments
            // from code. Setting a size programmatically runs these handlers too.
            LibraryCardSizeSlider.ValueChanged += LibraryCardSizeSlider_OnValueChanged;
            LibraryCardSizeText = new TextBlock();
            LibraryPlaylistsHeaderControlsPanel = new StackPanel();
            LibraryPlaylistListViewButton = new Button();
            LibraryPlaylistListViewButton.Click += LibraryPlaylistListViewButton_OnClick;
            LibraryPlaylistGridViewButton = new Button();
            LibraryPlaylistGridViewButton.Click += LibraryPlaylistGridViewButton_OnClick;
            LibraryPlaylistRowViewButton = new Button();
            LibraryPlaylistRowViewButton.Click += LibraryPlaylistRowViewButton_OnClick;
            LibraryPlaylistSizeControlsPanel = new StackPanel();
            LibraryPlaylistCardSizeSlider = new Slider();
            LibraryPlaylistCardSizeSlider.ValueChanged += LibraryPlaylistCardSizeSlider_OnValueChanged;
            LibraryPlaylistCardSizeText = new TextBlock();
            LibraryPlaylistOverviewSortComboBoxLegacy = new ComboBox();
            LibraryPlaylistOverviewSortComboBoxLegacy.SelectionChanged += LibraryPlaylistOverviewSortComboBox_OnSelectionChanged;
            LibraryPlaylistOverviewSortDirectionButtonLegacy = new Button();
            LibraryPlaylistOverviewSortDirectionButtonLegacy.Click += LibrarySortDirectionButton_OnClick;
            LibraryPlaylistsCreateButton = new Button();
            LibraryPlaylistsCreateButton.Click += LibraryPlaylistsCreateButton_OnClick;

            // The selection action bar has ten buttons, and each one runs a handler used by no
            // other control here. LibrarySelectionCountText and the two toggle-all marks have
            // none.
            LibrarySelectionActionBar = new Border();
            LibrarySelectionCountText = new TextBlock();
            LibrarySelectionMarkWatchedButton = new Button();
            LibrarySelectionMarkWatchedButton.Click += LibrarySelectionMarkWatchedButton_OnClick;
            LibrarySelectionMarkUnwatchedButton = new Button();
            LibrarySelectionMarkUnwatchedButton.Click += LibrarySelectionMarkUnwatchedButton_OnClick;
            LibrarySelectionAddToExistingPlaylistButton = new Button();
            LibrarySelectionAddToExistingPlaylistButton.Click += LibrarySelectionAddToExistingPlaylistButton_OnClick;
            LibrarySelectionCreatePlaylistButton = new Button();
            LibrarySelectionCreatePlaylistButton.Click += LibrarySelectionCreatePlaylistButton_OnClick;
            LibrarySelectionRenameButton = new Button();
            LibrarySelectionRenameButton.Click += LibrarySelectionRenameButton_OnClick;
            LibrarySelectionAddToQueueButton = new Button();
            LibrarySelectionAddToQueueButton.Click += LibrarySelectionAddToQueueButton_OnClick;
            LibrarySelectionPlayButton = new Button();
            LibrarySelectionPlayButton.Click += LibrarySelectionPlayButton_OnClick;
            LibrarySelectionSynchronizeButton = new Button();
            LibrarySelectionSynchronizeButton.Click += LibrarySelectionSynchronizeButton_OnClick;
            LibrarySelectionDeletePlaylistButton = new Button();
            LibrarySelectionDeletePlaylistButton.Click += LibrarySelectionDeletePlaylistButton_OnClick;
            LibrarySelectionToggleAllButton = new Button();
            LibrarySelectionToggleAllButton.Click += LibrarySelectionToggleAllButton_OnClick;
            // The toggle-all marks are two different element types, a Path check mark and a Border
            // partial mark, and neither gets a handler.
            LibrarySelectionToggleAllCheckMark = new Path();
            LibrarySelectionToggleAllPartialMark = new Border();

            LibraryHomeSectionsScrollViewer = new ScrollViewer();
            // Loaded fires each time the scroll viewer joins a loaded visual tree. It can fire
            // again after a removal and re-add, so LibraryHomeSectionsScrollViewer_OnLoaded may
            // run more than once.
            LibraryHomeSectionsScrollViewer.Loaded += LibraryHomeSectionsScrollViewer_OnLoaded;
            LibraryHomeSectionsScrollViewer.SizeChanged += LibraryHomeSectionsScrollViewer_OnSizeChanged;
            LibraryHomeSectionsScrollViewer.ScrollChanged += LibraryHomeSectionsScrollViewer_OnScrollChanged;
            // LibraryHomeSectionsScrollViewer and LibraryFolderItemsPanel take the wheel through
            // preview handlers. These run before any nested scroll viewer or list inside them gets
            // the wheel event.
            LibraryHomeSectionsScrollViewer.PreviewMouseWheel += LibraryHomeSectionsScrollViewer_OnPreviewMouseWheel;
            LibraryHomeSectionsPanel = new StackPanel();
            LibraryFolderItemsPanel = new ListBox();
            LibraryFolderItemsPanel.SizeChanged += LibraryFolderItemsPanel_OnSizeChanged;
            LibraryFolderItemsPanel.PreviewMouseWheel += LibraryFolderItemsPanel_OnPreviewMouseWheel;

            LibraryPlaylistsPanel = new Border();
            // LibraryPlaylistsPanel has its own size handler. The cards and row scroll viewers
            // share LibraryPlaylistsOverviewScrollViewer_OnSizeChanged, while the list scroll
            // viewer gets no size handler.
            LibraryPlaylistsPanel.SizeChanged += LibraryPlaylistsPanel_OnSizeChanged;
            LibraryPlaylistsOverviewPanel = new Grid();
            LibraryPlaylistsCardsScrollViewer = new ScrollViewer();
            LibraryPlaylistsCardsScrollViewer.SizeChanged += LibraryPlaylistsOverviewScrollViewer_OnSizeChanged;
            LibraryPlaylistsCardsPanel = new WrapPanel();
            LibraryPlaylistsListScrollViewer = new ScrollViewer();
            LibraryPlaylistsListCardsPanel = new StackPanel();
            LibraryPlaylistsRowScrollViewer = new ScrollViewer();
            LibraryPlaylistsRowScrollViewer.SizeChanged += LibraryPlaylistsOverviewScrollViewer_OnSizeChanged;
            LibraryPlaylistsRowCardsPanel = new StackPanel();
            LibraryPlaylistDetailsPanel = new Grid();
            // The playlist media grid and list scroll viewers and their panels receive no handlers
            // in this method.
            LibraryPlaylistMediaGridScrollViewer = new ScrollViewer();
            LibraryPlaylistMediaCardsPanel = new WrapPanel();
            LibraryPlaylistMediaListScrollViewer = new ScrollViewer();
            LibraryPlaylistMediaListPanel = new StackPanel();

            LibraryMediaDetailsPanel = new Grid();
            LibraryMediaDetailsScrollViewer = new ScrollViewer();
            LibraryDetailMainContent = new Grid();
            LibraryDetailPosterImage = new Image();
            LibraryDetailPosterFallback = new TextBlock();
            LibraryDetailTitleText = new TextBlock();
            LibraryDetailOptionsButton = new Button();
            // LibraryDetailOptionsButton, LibraryDetailPlayButton and LibraryDetailTrailerButton
            // each have their own click handler.
            LibraryDetailOptionsButton.Click += LibraryDetailOptionsButton_OnClick;
            LibraryDetailYearText = new TextBlock();
            LibraryDetailLocalAvailabilityText = new TextBlock();
            LibraryDetailPrimaryInfoPanel = new WrapPanel();
            LibraryDetailRatingBorder = new Border();
            LibraryDetailPegiText = new TextBlock();
            LibraryDetailOtherSecondaryText = new TextBlock();
            LibraryDetailRuntimeSeparator = new TextBlock();
            LibraryDetailKindText = new TextBlock();
            LibraryDetailKindSeparator = new TextBlock();
            LibraryDetailSeriesStatusText = new TextBlock();
            LibraryDetailSeriesStatusGenreSeparator = new TextBlock();
            LibraryDetailGenresInsertionMarker = new Border();
            LibraryDetailGenreRuntimeSeparator = new TextBlock();
            LibraryDetailRuntimeText = new TextBlock();
            LibraryDetailSecondaryInfoPanel = new WrapPanel();
            LibraryDetailTmdbRatingText = new TextBlock();
            LibraryDetailEpisodeCountSeparator = new TextBlock();
            LibraryDetailEpisodeCountSeasonText = new TextBlock();
            LibraryDetailEpisodeCountInnerSeparator = new TextBlock();
            LibraryDetailEpisodeCountText = new TextBlock();
            LibraryDetailSpecialEpisodeSeparator = new TextBlock();
            LibraryDetailSpecialEpisodeText = new TextBlock();
            LibraryDetailBudgetSeparator = new TextBlock();
            LibraryDetailBudgetText = new TextBlock();
            LibraryDetailRevenueSeparator = new TextBlock();
            LibraryDetailRevenueText = new TextBlock();
            LibraryDetailPlayButton = new Button();
            LibraryDetailPlayButton.Click += LibraryDetailPlayButton_OnClick;
            LibraryDetailNextEpisodeButton = new Button();
            LibraryDetailTrailerButton = new Button();
            LibraryDetailTrailerButton.Click += LibraryDetailTrailerButton_OnClick;
            LibraryMovieVersionPanel = new StackPanel();
            LibraryMovieVersionComboBox = new ComboBox();
            // LibraryMovieVersionComboBox handles DropDownClosed and SelectionChanged with its own
            // methods, not the shared filter drop-down pair.
            LibraryMovieVersionComboBox.DropDownClosed += LibraryMovieVersionComboBox_OnDropDownClosed;
            LibraryMovieVersionComboBox.SelectionChanged += LibraryMovieVersionComboBox_OnSelectionChanged;
            LibraryMovieVersionManageButton = new Button();
            LibraryMovieVersionManageButton.Click += LibraryMovieVersionManageButton_OnClick;
            LibraryDetailOverviewText = new TextBlock();
            LibraryDetailOverviewTogglePanel = new WrapPanel();

            LibrarySeriesEpisodesPage = new Grid();
            LibrarySeriesEpisodesTitle = new TextBlock();
            LibrarySeriesEpisodesHeading = new TextBlock();
            LibrarySeriesEpisodesItemsPanel = new WrapPanel();
            LibrarySeriesEpisodesCastSection = new StackPanel();
            LibrarySeriesEpisodesCastHeading = new TextBlock();
            LibrarySeriesEpisodesCastScrollViewer = new ScrollViewer();
            // Three horizontal scroll viewers share
            // LibraryHorizontalScrollViewer_OnPreviewMouseWheel: the series episodes cast, the
            // detail seasons and the detail cast. As a preview handler, it sees each wheel turn
            // before the items inside them do.
            LibrarySeriesEpisodesCastScrollViewer.PreviewMouseWheel += LibraryHorizontalScrollViewer_OnPreviewMouseWheel;
            LibrarySeriesEpisodesCastItemsPanel = new StackPanel();
            LibraryDetailSeasonsSection = new StackPanel();
            LibraryDetailSeasonsHeading = new TextBlock();
            LibraryDetailSeasonsScrollViewer = new ScrollViewer();
            LibraryDetailSeasonsScrollViewer.PreviewMouseWheel += LibraryHorizontalScrollViewer_OnPreviewMouseWheel;
            LibraryDetailSeasonItemsPanel = new StackPanel();
            LibraryDetailEpisodesSection = new StackPanel();
            LibraryDetailEpisodesHeading = new TextBlock();
            LibraryDetailEpisodeItemsPanel = new WrapPanel();
            LibraryDetailCastSection = new StackPanel();
            LibraryDetailCastHeading = new TextBlock();
            LibraryDetailCastScrollViewer = new ScrollViewer();
            LibraryDetailCastScrollViewer.PreviewMouseWheel += LibraryHorizontalScrollViewer_OnPreviewMouseWheel;
            LibraryDetailCastItemsPanel = new StackPanel();
            LibraryDetailOwnedActorMediaPanel = new StackPanel();

            LibraryPersonDetailsPanel = new Grid();
            LibraryPersonDetailsScrollViewer = new ScrollViewer();
            LibraryPersonPortraitBorder = new Border();
            LibraryPersonSocialLinksPanel = new WrapPanel();
            LibraryPersonNameText = new TextBlock();
            LibraryPersonOptionsButton = new Button();
            // LibraryPersonOptionsButton is the only button in the person details section wired
            // here.
            LibraryPersonOptionsButton.Click += LibraryPersonOptionsButton_OnClick;
            LibraryPersonLocalAvailabilityText = new TextBlock();
            LibraryPersonInfoText = new TextBlock();
            LibraryPersonBiographyText = new TextBlock();
            LibraryPersonBiographyExpandedTogglePanel = new WrapPanel();
            LibraryPersonKnownForFilter = new ComboBox();
            LibraryPersonKnownForFilter.SelectionChanged += LibraryPersonKnownForFilter_OnSelectionChanged;
            // This readonly scroll viewer already exists from its field initializer, so this line
            // only adds its wheel handler. Unlike the three horizontal viewers above, it uses a
            // handler of its own.
            libraryPersonKnownForScrollViewer.PreviewMouseWheel += LibraryPersonKnownForScrollViewer_OnPreviewMouseWheel;
            LibraryPersonKnownForPanel = new StackPanel();
            LibraryPersonCreditsSection = new StackPanel();
            LibraryPersonCreditsPanel = new StackPanel();

            LibraryContentEmptyState = new StackPanel();
            LibraryNoMediaText = new TextBlock();
            LibraryNoMediaDescription = new TextBlock();

            LibraryMiniPlayer = new Border();
            LibraryMiniPlayerImage = new Image();
            // LibraryMiniPlayerVideoView is a second VideoHwndHost, separate from VideoView in the
            // player area.
            LibraryMiniPlayerVideoView = new VideoHwndHost();
            LibraryMiniPlayerImageFallback = new TextBlock();
            LibraryMiniPlayerTitle = new TextBlock();
            LibraryMiniPlayerSeekSurface = new Grid();
            // The mini player's seek surface has its own size handler, separate from
            // SeekSurface_OnSizeChanged.
            LibraryMiniPlayerSeekSurface.SizeChanged += LibraryMiniPlayerSeekSurface_OnSizeChanged;
            LibraryMiniPlayerSeekCanvas = new Canvas();
            LibraryMiniPlayerSeekTrackBackground = new Rectangle();
            LibraryMiniPlayerSeekBufferedFill = new Rectangle();
            LibraryMiniPlayerSeekProgressFill = new Rectangle();
            LibraryMiniPlayerSeekThumb = new Ellipse();
            LibraryMiniPlayerSeekSlider = new Slider();
            // Like SeekSlider, this slider has only ValueChanged, which also fires for Value
            // assignments from code.
            LibraryMiniPlayerSeekSlider.ValueChanged += LibraryMiniPlayerSeekSlider_OnValueChanged;
            LibraryMiniPlayerSeekHitArea = new Border();
            // Pointer seeking in the mini player comes through LibraryMiniPlayerSeekHitArea's
            // bubbling press, release and move events. These reach the handlers only if no element
            // inside the hit area marks them handled first.
            LibraryMiniPlayerSeekHitArea.MouseLeftButtonDown += LibraryMiniPlayerSeekSlider_OnPreviewMouseLeftButtonDown;
            LibraryMiniPlayerSeekHitArea.MouseLeftButtonUp += LibraryMiniPlayerSeekSlider_OnPreviewMouseLeftButtonUp;
            LibraryMiniPlayerSeekHitArea.MouseMove += LibraryMiniPlayerSeekSlider_OnPreviewMouseMove;
            LibraryMiniPlayerElapsedText = new TextBlock();
            LibraryMiniPlayerStateText = new TextBlock();
            LibraryMiniPlayerRemainingText = new TextBlock();
            LibraryMiniPlayerRewindButton = new Button();
            // The mini player's rewind button runs PreviousButton_OnClick, and its forward button
            // runs NextButton_OnClick. These are the same methods as PreviousButton and NextButton
            // on the bottom bar.
            LibraryMiniPlayerRewindButton.Click += PreviousButton_OnClick;
            LibraryMiniPlayerPlayPauseButton = new Button();
            LibraryMiniPlayerPlayPauseButton.Click += LibraryMiniPlayerPlayPauseButton_OnClick;
            LibraryMiniPlayerPlayGlyph = new Path();
            LibraryMiniPlayerPauseGlyph = new StackPanel();
            LibraryMiniPlayerQuitButton = new Button();
            LibraryMiniPlayerQuitButton.Click += LibraryMiniPlayerQuitButton_OnClick;
            LibraryMiniPlayerForwardButton = new Button();
            LibraryMiniPlayerForwardButton.Click += NextButton_OnClick;
            LibraryMiniPlayerMuteButton = new Button();
            // The mini player's mute button shares MuteButton_OnClick. Its wave and muted glyphs
            // have no handlers.
            LibraryMiniPlayerMuteButton.Click += MuteButton_OnClick;
            LibraryMiniPlayerVolumeWaveGlyph = new Path();
            LibraryMiniPlayerMutedGlyph = new Path();
            LibraryMiniPlayerVolumeSlider = new Slider();
            LibraryMiniPlayerVolumeSlider.ValueChanged += LibraryMiniPlayerVolumeSlider_OnValueChanged;
            LibraryMiniPlayerRestoreButton = new Button();
            // LibraryMiniPlayerRestoreButton runs a handler of its own, used by no other control.
            LibraryMiniPlayerRestoreButton.Click += LibraryMiniPlayerRestoreButton_OnClick;

            OperationBanner = new Border();
            OperationBannerText = new TextBlock();
            OperationUndoButton = new Button();
            // The undo button and the operation journal button each run their own handler. Nothing
            // else in the operation banner is wired.
            OperationUndoButton.Click += OperationUndoButton_OnClick;
            operationJournalButton.Click += OperationJournalButton_OnClick;
        }
    }
}
