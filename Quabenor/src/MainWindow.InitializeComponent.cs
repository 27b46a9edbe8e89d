using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using FusePlayer.Controls;
using FusePlayer.Services;

namespace FusePlayer;

// MainWindow has no XAML. InitializeComponent makes the elements (BuildLayout) and places them:
// the application shell holds the menu row, the video viewport with its overlay (top tool bar with
// the menu, playlist panel, bottom controls), the library and the operation banner. The shell goes
// through the _loadingApplicationView deferral instead of replacing the window's chrome content.
public partial class MainWindow : IComponentConnector, IStyleConnector
{
    private bool _contentLoaded;

    public void InitializeComponent()
    {
        // BuildLayout must run once: a second run would attach every handler of the readonly
        // elements again.
        if (_contentLoaded)
            return;
        _contentLoaded = true;
        BuildLayout();

        PlaceCaptionButtons();
        MenuRow.Height = GridLength.Auto;
        AppShell.RowDefinitions.Add(MenuRow);
        AppShell.RowDefinitions.Add(new RowDefinition());

        VideoViewport.Background = Brushes.Black;
        Grid.SetRow(VideoViewport, 1);
        // The overlay waits in OverlayParking until it becomes the content of its own window
        // (InitializeVideoOverlayWindow), because no WPF element can draw over the video HWND.
        OverlayParking.Children.Add(VideoOverlay);
        LayoutAdd(VideoViewport, VideoView, OverlayParking);
        BuildVideoOverlay();

        BuildLibrary();
        Grid.SetRowSpan(LibraryHome, 2);

        OperationBanner.HorizontalAlignment = HorizontalAlignment.Center;
        OperationBanner.VerticalAlignment = VerticalAlignment.Top;
        OperationBanner.Padding = new Thickness(12, 6, 12, 6);
        OperationBanner.Visibility = Visibility.Collapsed;
        operationJournalButton.Content = LocalizationService.Get("Journal des opérations");
        OperationBanner.Child = LayoutRow(OperationBannerText, OperationUndoButton, operationJournalButton);
        Grid.SetRowSpan(OperationBanner, 2);
        Panel.SetZIndex(OperationBanner, 10);

        LayoutAdd(AppShell, VideoViewport, LibraryHome, OperationBanner);

        // While the application view loads, the shell is handed to InitializeStartupView, which
        // inserts it beneath the startup screen; the window keeps its chrome content.
        if (_loadingApplicationView)
            _deferredWindowContent = AppShell;
        else
            Content = AppShell;
    }

    void IComponentConnector.Connect(int connectionId, object target)
    {
        // Nothing to connect: no XAML, every element is made and wired by BuildLayout.
    }

    void IStyleConnector.Connect(int connectionId, object target)
    {
    }

    private void PlaceCaptionButtons()
    {
        WindowMinimizeCaption.Content = "\u2014";
        MaximizeButton.Content = "\u2610";
        WindowCloseCaption.Content = "\u2715";
        var captions = LayoutRow(WindowMinimizeCaption, MaximizeButton, WindowCloseCaption);
        captions.HorizontalAlignment = HorizontalAlignment.Right;
        foreach (Button caption in captions.Children)
            caption.Width = 46;
        TitleBar.Children.Add(captions);
    }

    private void BuildVideoOverlay()
    {
        // The overlay window passes alpha-0 pixels through to the video, so the free picture area
        // gets an almost transparent background that receives clicks, moves and the wheel.
        VideoOverlay.Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        TopActivationZone.VerticalAlignment = VerticalAlignment.Top;
        TopActivationZone.Height = 12;
        TopActivationZone.Background = Brushes.Transparent;

        // Top tool bar: the menu on the left, the pin button on the right.
        TopMenuContainer.LayoutTransform = TopMenuScaleTransform;
        TopMenuContainer.HorizontalAlignment = HorizontalAlignment.Left;
        TopMenuContainer.Child = MenuBar;
        BuildMenu();
        ToolBarToggleButton.HorizontalAlignment = HorizontalAlignment.Right;
        ToolBarHost.VerticalAlignment = VerticalAlignment.Top;
        ToolBarHost.RenderTransform = ToolBarTranslate;
        LayoutAdd(ToolBarHost, TopMenuContainer, ToolBarToggleButton);

        emptyStateOpenFilesButton.Content = LocalizationService.Get("Ouvrir des fichiers");
        EmptyState.HorizontalAlignment = HorizontalAlignment.Center;
        EmptyState.VerticalAlignment = VerticalAlignment.Center;
        EmptyState.Children.Add(emptyStateOpenFilesButton);

        Toast.HorizontalAlignment = HorizontalAlignment.Center;
        Toast.VerticalAlignment = VerticalAlignment.Bottom;
        Toast.Margin = new Thickness(0, 0, 0, 120);
        Toast.Padding = new Thickness(12, 6, 12, 6);
        Toast.Child = ToastText;
        Toast.Visibility = Visibility.Collapsed;

        VideoPanModeIndicator.HorizontalAlignment = HorizontalAlignment.Center;
        VideoPanModeIndicator.VerticalAlignment = VerticalAlignment.Top;
        VideoPanModeIndicator.Margin = new Thickness(0, 48, 0, 0);
        VideoPanModeIndicator.Child = VideoPanStatusText;
        VideoPanModeIndicator.Visibility = Visibility.Collapsed;

        BuildPlaylistPanel();

        ControlActivationZone.VerticalAlignment = VerticalAlignment.Bottom;
        ControlActivationZone.Height = 24;
        ControlActivationZone.Background = Brushes.Transparent;
        BuildControlsPanel();

        SeekPreviewLayer.IsHitTestVisible = false;
        SeekPreviewPopup.Child = LayoutColumn(SeekPreviewText, SeekPreviewChapterText);
        SeekPreviewPopup.Visibility = Visibility.Collapsed;
        SeekPreviewLayer.Children.Add(SeekPreviewPopup);

        VolumeIndicatorOverlay.HorizontalAlignment = HorizontalAlignment.Right;
        VolumeIndicatorOverlay.VerticalAlignment = VerticalAlignment.Center;
        VolumeIndicatorOverlay.Margin = new Thickness(0, 0, 32, 0);
        VolumeIndicatorOverlay.IsHitTestVisible = false;
        VolumeIndicatorTrack.Width = 8;
        VolumeIndicatorTrack.Height = 160;
        VolumeIndicatorFill.VerticalAlignment = VerticalAlignment.Bottom;
        VolumeIndicatorTrack.Child = VolumeIndicatorFill;
        VolumeIndicatorOverlay.Child = LayoutColumn(VolumeIndicatorTrack, VolumeIndicatorText);
        VolumeIndicatorOverlay.Visibility = Visibility.Collapsed;

        VolumePopup.HorizontalAlignment = HorizontalAlignment.Right;
        VolumePopup.VerticalAlignment = VerticalAlignment.Bottom;
        VolumePopup.Margin = new Thickness(0, 0, 96, 72);
        VolumePopupSlider.Orientation = Orientation.Vertical;
        VolumePopupSlider.Height = 120;
        VolumePopup.Child = LayoutColumn(VolumePopupSlider, VolumePopupPercent);
        VolumePopup.Visibility = Visibility.Collapsed;

        LayoutAdd(VideoOverlay, TopActivationZone, EmptyState, VideoPanModeIndicator, Toast, ControlActivationZone,
            ControlsPanel, PlaylistPanel, ToolBarHost, SeekPreviewLayer, VolumeIndicatorOverlay, VolumePopup);
    }

    private void BuildMenu()
    {
        MenuBar.Items.Add(LayoutMenu("Média", mediaMenuItem,
            openFilesMenuItem, "Ouvrir des fichiers", openMultipleFilesMenuItem, "Ouvrir plusieurs fichiers",
            openFolderMenuItem, "Ouvrir un dossier", openDiscMenuItem, "Ouvrir un disque",
            RecentMediaMenuItem, "Médias récents", savePlaylistMenuItem, "Enregistrer la playlist",
            openPlaylistMenuItem, "Ouvrir une playlist", MediaInformationMenuItem, "Informations sur le média",
            OpenPlayingFileLocationItem, "Ouvrir l’emplacement du fichier",
            closeCurrentMediaMenuItem, "Fermer le média", libraryMenuItem, "Médiathèque"));
        MenuBar.Items.Add(LayoutMenu("Lecture", new MenuItem(),
            playMenuItem, "Lecture / Pause", ChaptersMenuItem, "Chapitres", goToTimeMenuItem, "Aller à…",
            PlaybackSpeedMenuItem, "Vitesse de lecture", previousChapterMenuItem, "Chapitre précédent",
            nextChapterMenuItem, "Chapitre suivant", previousMediaMenuItem, "Média précédent",
            nextMediaMenuItem, "Média suivant", RewindMenuItem, "Reculer", ForwardMenuItem, "Avancer"));
        MenuBar.Items.Add(LayoutMenu("Audio", new MenuItem(),
            AudioTracksMenuItem, "Pistes audio", AudioDevicesMenuItem, "Périphérique audio",
            AudioModesMenuItem, "Mode audio", AudioProcessingMenuItem, "Traitement audio",
            audioSynchronizationMenuItem, "Synchronisation audio", volumeUpMenuItem, "Augmenter le volume",
            volumeDownMenuItem, "Diminuer le volume", muteMenuItem, "Muet"));
        MenuBar.Items.Add(LayoutMenu("Vidéo", new MenuItem(),
            VideoTracksMenuItem, "Pistes vidéo", fullscreenMenuItem, "Plein écran", snapshotMenuItem, "Capture d’écran",
            VideoZoomMenuItem, "Zoom", VideoAspectMenuItem, "Format d’image",
            videoSynchronizationMenuItem, "Synchronisation vidéo"));
        MenuBar.Items.Add(LayoutMenu("Sous-titres", new MenuItem(),
            SubtitleTracksMenuItem, "Pistes de sous-titres", addSubtitleMenuItem, "Ajouter des sous-titres",
            subtitleSynchronizationMenuItem, "Synchronisation des sous-titres",
            trackSynchronizationMenuItem, "Synchronisation des pistes",
            resetTrackSynchronizationMenuItem, "Réinitialiser la synchronisation"));
        MenuBar.Items.Add(LayoutMenu("Outils", new MenuItem(),
            settingsMenuItem, "Paramètres", SafeModeRecoveryMenuItem, "Récupération du mode sans échec",
            shortcutsMenuItem, "Raccourcis clavier"));
        MenuBar.Items.Add(LayoutMenu("Aide", new MenuItem(),
            reportProblemMenuItem, "Signaler un problème", websiteMenuItem, "Site web",
            checkForUpdatesMenuItem, "Rechercher des mises à jour", aboutMenuItem, "À propos"));
        SafeModeRecoveryMenuItem.Visibility = Visibility.Collapsed;
        // A MenuItem without items never opens, so each submenu filled by its SubmenuOpened
        // handler starts with a placeholder that the handler replaces.
        foreach (var submenu in new[] { RecentMediaMenuItem, ChaptersMenuItem, PlaybackSpeedMenuItem, AudioTracksMenuItem,
                     AudioDevicesMenuItem, AudioModesMenuItem, AudioProcessingMenuItem, VideoTracksMenuItem, VideoZoomMenuItem,
                     VideoAspectMenuItem, SubtitleTracksMenuItem })
            submenu.Items.Add(new MenuItem { Header = "\u2026", IsEnabled = false });
    }

    /// <summary>A top-level menu: its header, then pairs of item and header.</summary>
    private static MenuItem LayoutMenu(string header, MenuItem menu, params object[] itemsAndHeaders)
    {
        menu.Header = LocalizationService.Get(header);
        for (var index = 0; index + 1 < itemsAndHeaders.Length; index += 2)
        {
            var item = (MenuItem)itemsAndHeaders[index];
            // Headers set elsewhere (rewind and forward carry their step) are kept.
            item.Header ??= LocalizationService.Get((string)itemsAndHeaders[index + 1]);
            menu.Items.Add(item);
        }
        return menu;
    }

    private void BuildPlaylistPanel()
    {
        playlistCloseButton.Content = "\u2715";
        addFilesToPlaylistButton.Content = LocalizationService.Get("Ajouter");
        savePlaylistButton.Content = LocalizationService.Get("Enregistrer");
        clearPlaylistButton.Content = LocalizationService.Get("Vider");
        PlaylistSearchPlaceholderText.Text = LocalizationService.Get("Rechercher");
        PlaylistSearchPlaceholderText.IsHitTestVisible = false;
        PlaylistSearchPlaceholderText.Margin = new Thickness(6, 0, 0, 0);
        PlaylistSearchPlaceholderText.VerticalAlignment = VerticalAlignment.Center;
        PlaylistList.DisplayMemberPath = nameof(PlaylistItem.Title);

        var header = new DockPanel();
        DockPanel.SetDock(playlistCloseButton, Dock.Right);
        header.Children.Add(playlistCloseButton);
        header.Children.Add(PlaylistCountText);
        var search = new Grid();
        LayoutAdd(search, PlaylistSearchTextBox, PlaylistSearchPlaceholderText);
        var footer = LayoutRow(addFilesToPlaylistButton, savePlaylistButton, clearPlaylistButton);

        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition());
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(search, 1);
        Grid.SetRow(PlaylistList, 2);
        Grid.SetRow(footer, 3);
        LayoutAdd(layout, header, search, PlaylistList, footer);

        PlaylistPanel.HorizontalAlignment = HorizontalAlignment.Right;
        PlaylistPanel.Width = 360;
        PlaylistPanel.Margin = new Thickness(0, 40, 0, 96);
        PlaylistPanel.Padding = new Thickness(8);
        PlaylistPanel.Child = layout;
        PlaylistPanel.Visibility = Visibility.Collapsed;
    }

    private void BuildControlsPanel()
    {
        // Seek bar: track, buffered and played fills, chapter marks and playhead, over the slider
        // that carries the value.
        SeekSurface.Height = 16;
        SeekSurface.Background = Brushes.Transparent;
        SeekTrackBackground.Height = SeekBufferedFill.Height = SeekProgressFill.Height = 4;
        SeekPlayhead.Width = 3;
        SeekPlayhead.Height = 12;
        SetSeekBarFills(SeekTrackBackground, SeekBufferedFill, SeekProgressFill, SeekPlayhead);
        Canvas.SetTop(SeekPlayhead, 2);
        LayoutAdd(SeekCanvas, SeekTrackBackground, SeekBufferedFill, SeekProgressFill, ChapterMarkersCanvas, SeekPlayhead);
        var seek = new Grid();
        // The slider carries the position on 0-1000; presses go past it to the seek surface.
        SeekSlider.Maximum = 1000;
        SeekSlider.Opacity = 0;
        SeekSlider.IsHitTestVisible = false;
        LayoutAdd(seek, SeekSlider, SeekCanvas);
        SeekSurface.Child = seek;

        // Default bottom bar: transport on the left, title and times in the middle, the rest on
        // the right.
        PlayGlyph.Data = Geometry.Parse("M 0,0 L 10,6 L 0,12 Z");
        PlayGlyph.Fill = Brushes.White;
        PauseGlyph.Visibility = Visibility.Collapsed;
        PauseGlyph.Children.Add(new TextBlock { Text = "\u275A\u275A" });
        var playContent = new Grid();
        LayoutAdd(playContent, PlayGlyph, PauseGlyph);
        PlayButton.Content = playContent;
        PlaylistButton.Content = "\u2630";
        PreviousButton.Content = "\u23EE";
        RewindButton.Content = "\u23EA";
        QuitMediaButton.Content = "\u25A0";
        ForwardButton.Content = "\u23E9";
        NextButton.Content = "\u23ED";
        var left = LayoutRow(PlaylistButton, PreviousButton, RewindButton, PlayButton, QuitMediaButton, ForwardButton, NextButton);

        NowPlayingTitleHost.Children.Add(LayoutColumn(NowPlayingTitle, NowPlayingDetail));
        TimelineTextHost.Orientation = Orientation.Horizontal;
        TimelineSeparatorText.Text = " / ";
        LayoutAdd(TimelineTextHost, ElapsedText, TimelineSeparatorText, DurationText);
        var center = LayoutColumn(NowPlayingTitleHost, TimelineTextHost);
        center.VerticalAlignment = VerticalAlignment.Center;
        center.Margin = new Thickness(12, 0, 12, 0);

        ScreenshotButton.Content = "\u2399";
        ShuffleButton.Content = "\u21C4";
        RepeatButton.Content = "\u21BB";
        AudioTracksButton.Content = LayoutRow(new TextBlock { Text = "\u266A" }, AudioTrackCountText);
        SubtitleTracksButton.Content = LayoutRow(new TextBlock { Text = "CC" }, SubtitleTrackCountText);
        SpeedButton.Content = "1\u00D7";
        TrackSynchronizationButton.Content = "\u21C5";
        VideoPanButton.Content = "\u2725";
        OptionsBarPinButton.Content = "\u25B2";
        MuteButton.Content = "\uD83D\uDD0A";
        FullscreenButton.Content = "\u26F6";
        // VolumeSlider carries the volume (0-100); the bar shows the control of the volume style
        // (UpdateVolumePresentation): the triangle with its text, or the inline bar.
        VolumeSlider.Visibility = Visibility.Collapsed;
        VolumeSlider.Maximum = CompactVolumeSlider.Maximum = InlineVolumeSlider.Maximum = VolumePopupSlider.Maximum = 100;
        VolumeTriangleCanvas.Width = PlayerControlMetrics.VolumeTriangleWidth;
        VolumeTriangleCanvas.Height = 20;
        VolumeHitArea.Data = VolumeFillPath.Data = Geometry.Parse("M 0,20 L 100,20 L 100,0 Z");
        VolumeHitArea.Fill = ThemeService.Brush("BorderDefault");
        VolumeFillPath.Fill = ThemeService.Brush("IconAccentBrush");
        VolumeFillPath.IsHitTestVisible = false;
        VolumeFillPath.Clip = VolumeFillClip;
        LayoutAdd(VolumeTriangleCanvas, VolumeHitArea, VolumeFillPath);
        LayoutColumns(VolumeControlHost, VolumeSlider, VolumeTriangleCanvas, VolumeText);
        VolumeCompactBarHost.Visibility = VolumeInlineBarHost.Visibility = Visibility.Collapsed;
        VolumeCompactBarHost.Children.Add(CompactVolumeSlider);
        LayoutAdd(VolumeInlineBarHost, InlineVolumeSlider, VolumeInlineBarText);
        RightControlsHost.Orientation = Orientation.Horizontal;
        LayoutAdd(RightControlsHost, ScreenshotButton, ShuffleButton, RepeatButton, AudioTracksButton, SubtitleTracksButton,
            SpeedButton, TrackSynchronizationButton, VideoPanButton, OptionsBarPinButton, MuteButton, VolumeControlHost,
            VolumeCompactBarHost, VolumeInlineBarHost, BottomBarLayoutVolumePlaceholder, FullscreenButton);

        DefaultBottomBarLayoutGrid.RenderTransform = DefaultBottomBarLayoutTranslateTransform;
        LayoutColumns(DefaultBottomBarLayoutGrid, left, center, RightControlsHost);

        // The other bar layouts share the cell; the layout code shows one of them.
        BottomBarCustomLayoutGrid.RenderTransform = BottomBarCustomLayoutTranslateTransform;
        BottomBarCustomLayoutGrid.Visibility = Visibility.Collapsed;
        BottomBarLeftHost.Orientation = BottomBarCenterHost.Orientation = BottomBarRightHost.Orientation = Orientation.Horizontal;
        BottomBarCenterHost.HorizontalAlignment = HorizontalAlignment.Center;
        LayoutColumns(BottomBarLegacyLayoutGrid, BottomBarLeftHost, BottomBarCenterHost, BottomBarRightHost);
        BottomBarLegacyLayoutGrid.Visibility = Visibility.Collapsed;
        BottomBarFreeLayoutCanvas.Visibility = Visibility.Collapsed;
        LayoutAdd(BottomBarLayoutGuideOverlay, BottomBarLayoutItemBoundsCanvas, BottomBarLayoutCenterLine, BottomBarLayoutVerticalGuides);
        BottomBarLayoutGuideOverlay.Visibility = Visibility.Collapsed;
        var bar = new Grid();
        LayoutAdd(bar, DefaultBottomBarLayoutGrid, BottomBarCustomLayoutGrid, BottomBarLegacyLayoutGrid, BottomBarFreeLayoutCanvas,
            BottomBarLayoutGuideOverlay);

        ControlsContentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ControlsContentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(bar, 1);
        LayoutAdd(ControlsContentGrid, SeekSurface, bar);
        ControlsLayoutRoot.Children.Add(ControlsContentGrid);
        ControlsPanel.VerticalAlignment = VerticalAlignment.Bottom;
        ControlsPanel.Padding = new Thickness(12, 4, 12, 8);
        ControlsPanel.RenderTransform = ControlsTranslate;
        ControlsPanel.Child = ControlsLayoutRoot;
    }

    private void BuildLibrary()
    {
        LibrarySidebarColumn.Width = new GridLength(236);
        LibraryHome.ColumnDefinitions.Add(LibrarySidebarColumn);
        LibraryHome.ColumnDefinitions.Add(new ColumnDefinition());
        LibraryHome.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        LibraryHome.RowDefinitions.Add(new RowDefinition());
        LibraryDetailBackdropImage.Stretch = Stretch.UniformToFill;
        LibraryDetailBackdropImage.Opacity = 0.25;
        LibraryDetailBackdropImage.Visibility = Visibility.Collapsed;
        Grid.SetColumnSpan(LibraryDetailBackdropImage, 2);
        Grid.SetRowSpan(LibraryDetailBackdropImage, 2);

        // Header: brand and sidebar toggle over the sidebar column, then navigation, search and
        // the library buttons.
        LibraryBrandButton.Content = "Quabenor";
        LibrarySidebarToggleButton.Content = "\u2630";
        LayoutAdd(LibraryHeaderSidebarHost, LayoutRow(LibraryBrandButton, LibrarySidebarToggleButton));
        LibraryDetailBackButton.Content = "\u2190";
        LibraryDetailForwardButton.Content = "\u2192";
        LibraryNavigationHistoryButton.Content = "\u25F7";
        LibrarySearchTextBox.MinWidth = 240;
        GlobalSearchResultsPanel.MinWidth = 320;
        GlobalSearchResultsPopup.Child = new Border
        {
            Background = Brushes.Black,
            Child = new ScrollViewer { MaxHeight = 480, Content = GlobalSearchResultsPanel }
        };
        GlobalSearchResultsPopup.PlacementTarget = LibrarySearchHost;
        GlobalSearchResultsPopup.Placement = PlacementMode.Bottom;
        GlobalSearchResultsPopup.StaysOpen = false;
        LayoutChoices(GlobalSearchFilterComboBox, GlobalSearchFilterAll, "Tous", "title", "Titre", "actor", "Acteur",
            "director", "Réalisateur", "genre", "Genre", "year", "Année", "file", "Fichier");
        GlobalSearchFilterComboBox.SelectedIndex = 0;
        LayoutColumns(LibrarySearchHost, LibrarySearchTextBox, GlobalSearchFilterComboBox);
        LibrarySearchHost.Children.Add(GlobalSearchResultsPopup);
        LibrarySettingsButton.Content = "\u2699";
        LibraryHealthButton.Content = "\u2665";
        LibraryTasksButton.Content = "\u2630";
        LibraryStatisticsButton.Content = "\u2211";
        LibrarySyncProblemsButton.Content = "\u26A0";
        LibraryFullscreenButton.Content = "\u26F6";
        var navigation = LayoutRow(LibraryDetailBackButton, LibraryDetailForwardButton, LibraryNavigationHistoryButton,
            LibrarySearchHost, LibrarySyncStatusText);
        var tools = LayoutRow(LibrarySettingsButton, LibraryHealthButton, LibraryTasksButton, LibraryStatisticsButton,
            LibrarySyncProblemsButton, LibraryFullscreenButton);
        var header = new Grid();
        LibraryHeaderSidebarColumn.Width = new GridLength(236);
        header.ColumnDefinitions.Add(LibraryHeaderSidebarColumn);
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(navigation, 1);
        Grid.SetColumn(tools, 2);
        LayoutAdd(header, LibraryHeaderSidebarHost, navigation, tools);
        Grid.SetColumnSpan(header, 2);

        // Sidebar: synchronisation, home and playlists, the libraries, the add-folder button.
        LibrarySyncButton.Content = LocalizationService.Get("Synchroniser");
        LibraryHomeNavigationText.Text = LocalizationService.Get("Accueil");
        LibraryHomeNavigationButton.Content = LibraryHomeNavigationText;
        LibraryPlaylistsNavigationText.Text = LocalizationService.Get("Playlists");
        LibraryPlaylistsNavigationButton.Content = LibraryPlaylistsNavigationText;
        AddLibraryFolderText.Text = LocalizationService.Get("Ajouter un dossier");
        AddLibraryFolderButton.Content = AddLibraryFolderText;
        LibraryFoldersPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        LibraryFoldersPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        LibraryFoldersPanel.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(LibraryNoFoldersDescription, 1);
        Grid.SetRowSpan(LibraryLibrariesPanel, 3);
        LayoutAdd(LibraryFoldersPanel, LibraryNoFoldersText, LibraryNoFoldersDescription, LibraryLibrariesPanel);
        LayoutRows(LibrarySidebarContentGrid, 4, LibrarySyncButton, LibrarySidebarHeadingText, LibraryHomeNavigationButton,
            LibraryPlaylistsNavigationButton, LibraryFoldersPanel, AddLibraryFolderButton);
        Grid.SetRow(LibrarySidebarContentGrid, 1);

        var content = BuildLibraryContent();
        Grid.SetRow(content, 1);
        Grid.SetColumn(content, 1);

        BuildLibraryMiniPlayer();
        Grid.SetRow(LibraryMiniPlayer, 1);
        Grid.SetColumn(LibraryMiniPlayer, 1);
        LayoutAdd(LibraryHome, LibraryDetailBackdropImage, header, LibrarySidebarContentGrid, content, LibraryMiniPlayer);
    }

    private Grid BuildLibraryContent()
    {
        // Title, genre breadcrumb and subtitle, then the filter, view and size controls.
        libraryGenreClearButton.Content = "\u2715";
        LibraryGenreLibraryButton.Content = LibraryGenreLibraryName;
        LibraryGenreBreadcrumbPanel.Children.Add(LibraryGenreLibraryButton);
        LayoutAdd(LibraryGenreBreadcrumbPanel, new TextBlock { Text = " \u203A " }, LibraryGenreCurrentText, libraryGenreClearButton);
        LibraryContentTitleText.FontSize = 28;
        LibraryPlaylistsCenteredCreateButton.Content = LocalizationService.Get("Créer une playlist");
        LibraryPlaylistsCenteredCreateHost.Children.Add(LibraryPlaylistsCenteredCreateButton);
        LibrarySortDirectionButton.Content = "\u21C5";
        LayoutAdd(LibraryFilterBar, LibraryStatusFilterCombo, LibrarySortCriterionCombo, LibrarySortDirectionButton);
        LayoutAdd(LibraryFilterValueBar, LibraryFilterValueCombo);
        LibraryPlaylistOverviewSortDirectionButton.Content = "\u21C5";
        LayoutAdd(LibraryPlaylistOverviewFilterControls, LibraryPlaylistOverviewSortComboBox, LibraryPlaylistOverviewSortDirectionButton);
        LibraryPlaylistMediaSortDirectionButton.Content = "\u21C5";
        LayoutAdd(LibraryPlaylistDetailsFilterControls, LibraryPlaylistMediaStatusComboBox, LibraryPlaylistSortComboBox,
            LibraryPlaylistMediaSortDirectionButton);
        LayoutAdd(LibraryPlaylistFilterValueControls, LibraryPlaylistFilterValueComboBox);
        LayoutAdd(LibraryPlaylistFilterBar, LibraryPlaylistOverviewFilterControls, LibraryPlaylistDetailsFilterControls,
            LibraryPlaylistFilterValueControls);
        LibraryPlaylistsHeaderCreateButton.Content = "+";
        LibraryListViewButton.Content = "\u2630";
        LibraryGridViewButton.Content = "\u25A6";
        LayoutAdd(LibraryViewModeControlsPanel, LibraryPlaylistsHeaderCreateButton, LibraryListViewButton, LibraryGridViewButton);
        LibraryCardSizeSlider.Width = LibraryPlaylistCardSizeSlider.Width = 120;
        LayoutAdd(LibrarySizeControlsPanel, LibrarySizeLabel, LibraryCardSizeSlider, LibraryCardSizeText);
        LibraryPlaylistListViewButton.Content = "\u2630";
        LibraryPlaylistGridViewButton.Content = "\u25A6";
        LibraryPlaylistRowViewButton.Content = "\u2261";
        LayoutAdd(LibraryPlaylistSizeControlsPanel, LibraryPlaylistCardSizeSlider, LibraryPlaylistCardSizeText);
        LibraryPlaylistOverviewSortDirectionButtonLegacy.Content = "\u21C5";
        LibraryPlaylistsCreateButton.Content = LocalizationService.Get("Créer une playlist");
        LayoutAdd(LibraryPlaylistsHeaderControlsPanel, LibraryPlaylistListViewButton, LibraryPlaylistGridViewButton,
            LibraryPlaylistRowViewButton, LibraryPlaylistSizeControlsPanel, LibraryPlaylistOverviewSortComboBoxLegacy,
            LibraryPlaylistOverviewSortDirectionButtonLegacy, LibraryPlaylistsCreateButton);
        foreach (var panel in new[] { LibraryFilterBar, LibraryFilterValueBar, LibraryPlaylistOverviewFilterControls,
                     LibraryPlaylistDetailsFilterControls, LibraryPlaylistFilterValueControls, LibraryPlaylistFilterBar,
                     LibraryViewModeControlsPanel, LibrarySizeControlsPanel, LibraryPlaylistsHeaderControlsPanel,
                     LibraryPlaylistSizeControlsPanel })
            panel.Orientation = Orientation.Horizontal;
        LibraryCompleteLocalDataButton.Content = LocalizationService.Get("Compléter les données locales");
        var controls = new WrapPanel();
        LayoutAdd(controls, LibraryFilterBar, LibraryFilterValueBar, LibraryLocalAvailabilityText, LibraryCompleteLocalDataButton,
            LibraryPlaylistFilterBar, LibraryViewModeControlsPanel, LibrarySizeControlsPanel, LibraryPlaylistsHeaderControlsPanel);
        var titles = LayoutColumn(LibraryContentTitleText, LibraryGenreBreadcrumbPanel, LibraryContentSubtitleText);
        LibraryContentHeaderGrid.RowDefinitions.Add(LibraryDetailsHeaderSpacerRow);
        LibraryContentHeaderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        LibraryContentHeaderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(titles, 1);
        Grid.SetRow(LibraryPlaylistsCenteredCreateHost, 1);
        Grid.SetRow(controls, 2);
        LayoutAdd(LibraryContentHeaderGrid, titles, LibraryPlaylistsCenteredCreateHost, controls);

        // Pages: home sections, folder items, playlists, media details, person details and the
        // empty state share one cell; navigation shows one of them.
        LibraryHomeSectionsScrollViewer.Content = LibraryHomeSectionsPanel;
        LibraryPlaylistsCardsScrollViewer.Content = LibraryPlaylistsCardsPanel;
        LibraryPlaylistsListScrollViewer.Content = LibraryPlaylistsListCardsPanel;
        LibraryPlaylistsRowScrollViewer.Content = LibraryPlaylistsRowCardsPanel;
        LibraryPlaylistsRowScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        LibraryPlaylistsRowScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        LibraryPlaylistsRowCardsPanel.Orientation = Orientation.Horizontal;
        LayoutAdd(LibraryPlaylistsOverviewPanel, LibraryPlaylistsCardsScrollViewer, LibraryPlaylistsListScrollViewer,
            LibraryPlaylistsRowScrollViewer);
        LibraryPlaylistMediaGridScrollViewer.Content = LibraryPlaylistMediaCardsPanel;
        LibraryPlaylistMediaListScrollViewer.Content = LibraryPlaylistMediaListPanel;
        LayoutAdd(LibraryPlaylistDetailsPanel, LibraryPlaylistMediaGridScrollViewer, LibraryPlaylistMediaListScrollViewer);
        var playlists = new Grid();
        LayoutAdd(playlists, LibraryPlaylistsOverviewPanel, LibraryPlaylistDetailsPanel);
        LibraryPlaylistsPanel.Child = playlists;
        LibraryPlaylistsPanel.Visibility = Visibility.Collapsed;

        LibraryMediaDetailsScrollViewer.Content = BuildLibraryMediaDetails();
        LibraryMediaDetailsPanel.Children.Add(LibraryMediaDetailsScrollViewer);
        LibraryMediaDetailsPanel.Visibility = Visibility.Collapsed;
        LibraryPersonDetailsScrollViewer.Content = BuildLibraryPersonDetails();
        LibraryPersonDetailsPanel.Children.Add(LibraryPersonDetailsScrollViewer);
        LibraryPersonDetailsPanel.Visibility = Visibility.Collapsed;
        LibraryContentEmptyState.HorizontalAlignment = HorizontalAlignment.Center;
        LibraryContentEmptyState.VerticalAlignment = VerticalAlignment.Center;
        LayoutAdd(LibraryContentEmptyState, LibraryNoMediaText, LibraryNoMediaDescription);
        LibraryContentEmptyState.Visibility = Visibility.Collapsed;
        // A row of the library grid or list holds its cards side by side, each one made by a
        // DeferredContentControl once the row is realized.
        var cards = new FrameworkElementFactory(typeof(ItemsControl));
        cards.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Cards"));
        cards.SetBinding(FrameworkElement.HeightProperty, new Binding("RowHeight"));
        var cardsRow = new FrameworkElementFactory(typeof(StackPanel));
        cardsRow.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        cards.SetValue(ItemsControl.ItemsPanelProperty, new ItemsPanelTemplate(cardsRow));
        cards.SetValue(ItemsControl.ItemTemplateProperty, new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(DeferredContentControl)) });
        LibraryFolderItemsPanel.ItemTemplate = new DataTemplate { VisualTree = cards };
        var pages = new Grid();
        LayoutAdd(pages, LibraryHomeSectionsScrollViewer, LibraryFolderItemsPanel, LibraryPlaylistsPanel, LibraryMediaDetailsPanel,
            LibraryPersonDetailsPanel, LibraryContentEmptyState);

        // Selection bar under the pages.
        LibrarySelectionToggleAllCheckMark.Data = Geometry.Parse("M 0,5 L 4,9 L 12,0");
        LibrarySelectionToggleAllCheckMark.Stroke = Brushes.White;
        LibrarySelectionToggleAllPartialMark.Width = 10;
        LibrarySelectionToggleAllPartialMark.Height = 2;
        LibrarySelectionToggleAllPartialMark.Background = Brushes.White;
        var toggleAll = new Grid();
        LayoutAdd(toggleAll, LibrarySelectionToggleAllCheckMark, LibrarySelectionToggleAllPartialMark);
        LibrarySelectionToggleAllButton.Content = toggleAll;
        LibrarySelectionMarkWatchedButton.Content = LocalizationService.Get("Marquer comme vu");
        LibrarySelectionMarkUnwatchedButton.Content = LocalizationService.Get("Marquer comme non vu");
        LibrarySelectionAddToExistingPlaylistButton.Content = LocalizationService.Get("Ajouter à une playlist");
        LibrarySelectionCreatePlaylistButton.Content = LocalizationService.Get("Créer une playlist");
        LibrarySelectionRenameButton.Content = LocalizationService.Get("Renommer");
        LibrarySelectionAddToQueueButton.Content = LocalizationService.Get("Ajouter à la file");
        LibrarySelectionPlayButton.Content = LocalizationService.Get("Lire");
        LibrarySelectionSynchronizeButton.Content = LocalizationService.Get("Synchroniser");
        LibrarySelectionDeletePlaylistButton.Content = LocalizationService.Get("Supprimer");
        var selection = new WrapPanel();
        LayoutAdd(selection, LibrarySelectionToggleAllButton, LibrarySelectionCountText, LibrarySelectionMarkWatchedButton,
            LibrarySelectionMarkUnwatchedButton, LibrarySelectionAddToExistingPlaylistButton,
            LibrarySelectionCreatePlaylistButton, LibrarySelectionRenameButton, LibrarySelectionAddToQueueButton,
            LibrarySelectionPlayButton, LibrarySelectionSynchronizeButton, LibrarySelectionDeletePlaylistButton);
        LibrarySelectionActionBar.Child = selection;
        LibrarySelectionActionBar.Visibility = Visibility.Collapsed;

        var content = new Grid();
        LayoutRows(content, 1, LibraryContentHeaderGrid, pages, LibrarySelectionActionBar);
        return content;
    }

    private StackPanel BuildLibraryMediaDetails()
    {
        LibraryDetailPosterImage.Width = 240;
        LibraryDetailPosterImage.Stretch = Stretch.Uniform;
        var poster = new Grid { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 24, 0) };
        LayoutAdd(poster, LibraryDetailPosterFallback, LibraryDetailPosterImage);

        LibraryDetailTitleText.FontSize = 32;
        LibraryDetailTitleText.TextWrapping = TextWrapping.Wrap;
        LibraryDetailOptionsButton.Content = "\u22EF";
        LibraryDetailRatingBorder.Child = LibraryDetailPegiText;
        LayoutAdd(LibraryDetailPrimaryInfoPanel, LibraryDetailRatingBorder, LibraryDetailOtherSecondaryText,
            LibraryDetailRuntimeSeparator, LibraryDetailKindText, LibraryDetailKindSeparator, LibraryDetailSeriesStatusText,
            LibraryDetailSeriesStatusGenreSeparator, LibraryDetailGenresInsertionMarker, LibraryDetailGenreRuntimeSeparator,
            LibraryDetailRuntimeText);
        LayoutAdd(LibraryDetailSecondaryInfoPanel, LibraryDetailTmdbRatingText, LibraryDetailEpisodeCountSeparator,
            LibraryDetailEpisodeCountSeasonText, LibraryDetailEpisodeCountInnerSeparator, LibraryDetailEpisodeCountText,
            LibraryDetailSpecialEpisodeSeparator, LibraryDetailSpecialEpisodeText, LibraryDetailBudgetSeparator,
            LibraryDetailBudgetText, LibraryDetailRevenueSeparator, LibraryDetailRevenueText);
        LibraryDetailNextEpisodeButton.Content = LocalizationService.Get("Épisode suivant");
        LibraryDetailTrailerButton.Content = LocalizationService.Get("Bande-annonce");
        LibraryMovieVersionManageButton.Content = "\u2699";
        LibraryMovieVersionPanel.Orientation = Orientation.Horizontal;
        LibraryMovieVersionComboBox.SelectedValuePath = nameof(MovieVersionData.VersionId);
        LibraryMovieVersionComboBox.DisplayMemberPath = nameof(MovieVersionData.DisplayLabel);
        LayoutAdd(LibraryMovieVersionPanel, LibraryMovieVersionComboBox, LibraryMovieVersionManageButton);
        LibraryMovieVersionPanel.Visibility = Visibility.Collapsed;
        LibraryDetailOverviewText.TextWrapping = TextWrapping.Wrap;
        var info = LayoutColumn(LayoutRow(LibraryDetailTitleText, LibraryDetailOptionsButton), LibraryDetailYearText,
            LibraryDetailLocalAvailabilityText, LibraryDetailPrimaryInfoPanel, LibraryDetailSecondaryInfoPanel,
            LayoutRow(LibraryDetailPlayButton, LibraryDetailNextEpisodeButton, LibraryDetailTrailerButton),
            LibraryMovieVersionPanel, LibraryDetailOverviewText, LibraryDetailOverviewTogglePanel);
        LayoutColumns(LibraryDetailMainContent, poster, info);

        // The series episodes page replaces the main content; seasons, episodes, cast and the
        // owned media of an actor follow it.
        LibrarySeriesEpisodesCastItemsPanel.Orientation = Orientation.Horizontal;
        LibrarySeriesEpisodesCastScrollViewer.Content = LibrarySeriesEpisodesCastItemsPanel;
        LayoutHorizontal(LibrarySeriesEpisodesCastScrollViewer);
        LayoutAdd(LibrarySeriesEpisodesCastSection, LibrarySeriesEpisodesCastHeading, LibrarySeriesEpisodesCastScrollViewer);
        LibrarySeriesEpisodesPage.Children.Add(LayoutColumn(LibrarySeriesEpisodesTitle, LibrarySeriesEpisodesHeading,
            LibrarySeriesEpisodesItemsPanel, LibrarySeriesEpisodesCastSection));
        LibrarySeriesEpisodesPage.Visibility = Visibility.Collapsed;
        LibraryDetailSeasonItemsPanel.Orientation = Orientation.Horizontal;
        LibraryDetailSeasonsScrollViewer.Content = LibraryDetailSeasonItemsPanel;
        LayoutHorizontal(LibraryDetailSeasonsScrollViewer);
        LayoutAdd(LibraryDetailSeasonsSection, LibraryDetailSeasonsHeading, LibraryDetailSeasonsScrollViewer);
        LayoutAdd(LibraryDetailEpisodesSection, LibraryDetailEpisodesHeading, LibraryDetailEpisodeItemsPanel);
        LibraryDetailCastItemsPanel.Orientation = Orientation.Horizontal;
        LibraryDetailCastScrollViewer.Content = LibraryDetailCastItemsPanel;
        LayoutHorizontal(LibraryDetailCastScrollViewer);
        LayoutAdd(LibraryDetailCastSection, LibraryDetailCastHeading, LibraryDetailCastScrollViewer);
        var details = LayoutColumn(LibraryDetailMainContent, LibrarySeriesEpisodesPage, LibraryDetailSeasonsSection,
            LibraryDetailEpisodesSection, LibraryDetailCastSection, LibraryDetailOwnedActorMediaPanel);
        details.Margin = new Thickness(24);
        return details;
    }

    private StackPanel BuildLibraryPersonDetails()
    {
        LibraryPersonPortraitBorder.Width = 200;
        LibraryPersonPortraitBorder.Height = 300;
        var portrait = LayoutColumn(LibraryPersonPortraitBorder, LibraryPersonSocialLinksPanel);
        portrait.Margin = new Thickness(0, 0, 24, 0);
        LibraryPersonNameText.FontSize = 32;
        LibraryPersonOptionsButton.Content = "\u22EF";
        LibraryPersonBiographyText.TextWrapping = TextWrapping.Wrap;
        var info = LayoutColumn(LayoutRow(LibraryPersonNameText, LibraryPersonOptionsButton), LibraryPersonLocalAvailabilityText,
            LibraryPersonInfoText, LibraryPersonBiographyText, LibraryPersonBiographyExpandedTogglePanel);
        var top = new Grid();
        LayoutColumns(top, portrait, info);
        LibraryPersonKnownForPanel.Orientation = Orientation.Horizontal;
        libraryPersonKnownForScrollViewer.Content = LibraryPersonKnownForPanel;
        LayoutHorizontal(libraryPersonKnownForScrollViewer);
        LibraryPersonKnownForFilter.HorizontalAlignment = HorizontalAlignment.Left;
        // Opening a person page selects the first choice, "all".
        LayoutChoices(LibraryPersonKnownForFilter, GlobalSearchFilterAll, "Tous", "owned", "Possédés", "movie", "Films", "tv", "Séries");
        foreach (var department in new[] { "Acting", "Directing", "Production", "Writing", "Camera", "Editing", "Sound", "Music",
                     "Art", "Crew", "Costume & Make-Up", "Visual Effects" })
            LibraryPersonKnownForFilter.Items.Add(new ComboBoxItem { Tag = department, Content = LocalizeLibraryPersonDepartment(department, department) });
        LibraryPersonCreditsSection.Children.Add(LibraryPersonCreditsPanel);
        var person = LayoutColumn(top, LibraryPersonKnownForFilter, libraryPersonKnownForScrollViewer, LibraryPersonCreditsSection);
        person.Margin = new Thickness(24);
        return person;
    }

    private void BuildLibraryMiniPlayer()
    {
        var picture = new Grid { Height = 180, Background = Brushes.Black };
        LibraryMiniPlayerImage.Stretch = Stretch.Uniform;
        LibraryMiniPlayerVideoView.Visibility = Visibility.Collapsed;
        LayoutAdd(picture, LibraryMiniPlayerImageFallback, LibraryMiniPlayerImage, LibraryMiniPlayerVideoView);

        LibraryMiniPlayerSeekTrackBackground.Height = LibraryMiniPlayerSeekBufferedFill.Height =
            LibraryMiniPlayerSeekProgressFill.Height = 4;
        LibraryMiniPlayerSeekThumb.Width = LibraryMiniPlayerSeekThumb.Height = MiniPlayerSeekThumbSize;
        SetSeekBarFills(LibraryMiniPlayerSeekTrackBackground, LibraryMiniPlayerSeekBufferedFill, LibraryMiniPlayerSeekProgressFill,
            LibraryMiniPlayerSeekThumb);
        Canvas.SetTop(LibraryMiniPlayerSeekThumb, 2);
        LayoutAdd(LibraryMiniPlayerSeekCanvas, LibraryMiniPlayerSeekTrackBackground, LibraryMiniPlayerSeekBufferedFill,
            LibraryMiniPlayerSeekProgressFill, LibraryMiniPlayerSeekThumb);
        LibraryMiniPlayerSeekSlider.Maximum = 1000;
        LibraryMiniPlayerSeekSlider.Opacity = 0;
        LibraryMiniPlayerSeekHitArea.Background = Brushes.Transparent;
        LibraryMiniPlayerSeekSurface.Height = 16;
        LayoutAdd(LibraryMiniPlayerSeekSurface, LibraryMiniPlayerSeekSlider, LibraryMiniPlayerSeekCanvas, LibraryMiniPlayerSeekHitArea);

        var times = new DockPanel();
        DockPanel.SetDock(LibraryMiniPlayerElapsedText, Dock.Left);
        DockPanel.SetDock(LibraryMiniPlayerRemainingText, Dock.Right);
        LibraryMiniPlayerStateText.TextAlignment = TextAlignment.Center;
        LayoutAdd(times, LibraryMiniPlayerElapsedText, LibraryMiniPlayerRemainingText, LibraryMiniPlayerStateText);

        LibraryMiniPlayerPlayGlyph.Data = Geometry.Parse("M 0,0 L 10,6 L 0,12 Z");
        LibraryMiniPlayerPlayGlyph.Fill = Brushes.White;
        LibraryMiniPlayerPauseGlyph.Children.Add(new TextBlock { Text = "\u275A\u275A" });
        LibraryMiniPlayerPauseGlyph.Visibility = Visibility.Collapsed;
        var playPause = new Grid();
        LayoutAdd(playPause, LibraryMiniPlayerPlayGlyph, LibraryMiniPlayerPauseGlyph);
        LibraryMiniPlayerPlayPauseButton.Content = playPause;
        LibraryMiniPlayerVolumeWaveGlyph.Data = Geometry.Parse("M 0,4 L 4,4 L 8,0 L 8,12 L 4,8 L 0,8 Z");
        LibraryMiniPlayerVolumeWaveGlyph.Fill = Brushes.White;
        LibraryMiniPlayerMutedGlyph.Data = Geometry.Parse("M 0,0 L 12,12 M 12,0 L 0,12");
        LibraryMiniPlayerMutedGlyph.Stroke = Brushes.White;
        LibraryMiniPlayerMutedGlyph.Visibility = Visibility.Collapsed;
        var mute = new Grid();
        LayoutAdd(mute, LibraryMiniPlayerVolumeWaveGlyph, LibraryMiniPlayerMutedGlyph);
        LibraryMiniPlayerMuteButton.Content = mute;
        LibraryMiniPlayerRewindButton.Content = "\u23EA";
        LibraryMiniPlayerQuitButton.Content = "\u25A0";
        LibraryMiniPlayerForwardButton.Content = "\u23E9";
        LibraryMiniPlayerRestoreButton.Content = "\u2922";
        LibraryMiniPlayerVolumeSlider.Width = 80;
        LibraryMiniPlayerVolumeSlider.Maximum = 100;
        var buttons = LayoutRow(LibraryMiniPlayerRewindButton, LibraryMiniPlayerPlayPauseButton, LibraryMiniPlayerQuitButton,
            LibraryMiniPlayerForwardButton, LibraryMiniPlayerMuteButton, LibraryMiniPlayerVolumeSlider,
            LibraryMiniPlayerRestoreButton);
        buttons.HorizontalAlignment = HorizontalAlignment.Center;

        LibraryMiniPlayer.Width = 360;
        LibraryMiniPlayer.Margin = new Thickness(16);
        LibraryMiniPlayer.HorizontalAlignment = HorizontalAlignment.Right;
        LibraryMiniPlayer.VerticalAlignment = VerticalAlignment.Bottom;
        LibraryMiniPlayer.Child = LayoutColumn(picture, LibraryMiniPlayerTitle, LibraryMiniPlayerSeekSurface, times, buttons);
        LibraryMiniPlayer.Visibility = Visibility.Collapsed;
    }

    /// <summary>A seek bar in the theme's colours: track, buffered and played fills, 6 from the top, and playhead.</summary>
    private static void SetSeekBarFills(System.Windows.Shapes.Shape track, System.Windows.Shapes.Shape buffered,
        System.Windows.Shapes.Shape progress, System.Windows.Shapes.Shape playhead)
    {
        track.Fill = ThemeService.Brush("BorderDefault");
        buffered.Fill = ThemeService.Brush("AccentBufferedBrush");
        progress.Fill = ThemeService.Brush("IconAccentBrush");
        playhead.Fill = ThemeService.Brush("TextPrimary");
        foreach (var fill in new[] { track, buffered, progress })
            Canvas.SetTop(fill, 6);
    }

    /// <summary>Choices of a combo box: pairs of tag and label.</summary>
    private static void LayoutChoices(ComboBox combo, params string[] tagsAndLabels)
    {
        for (var index = 0; index + 1 < tagsAndLabels.Length; index += 2)
            combo.Items.Add(new ComboBoxItem { Tag = tagsAndLabels[index], Content = LocalizationService.Get(tagsAndLabels[index + 1]) });
    }

    private static void LayoutAdd(Panel panel, params UIElement[] children)
    {
        foreach (var child in children)
            panel.Children.Add(child);
    }

    private static StackPanel LayoutRow(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        LayoutAdd(row, children);
        return row;
    }

    private static StackPanel LayoutColumn(params UIElement[] children)
    {
        var column = new StackPanel();
        LayoutAdd(column, children);
        return column;
    }

    /// <summary>Auto-sized columns around one star column: the middle one, or the last of two.</summary>
    private static void LayoutColumns(Grid grid, params UIElement[] children)
    {
        var star = children.Length >= 3 ? 1 : children.Length - 1;
        for (var index = 0; index < children.Length; index++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = index == star ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            Grid.SetColumn(children[index], index);
            grid.Children.Add(children[index]);
        }
    }

    /// <summary>Auto-sized rows; the row at index star takes the remaining height.</summary>
    private static void LayoutRows(Grid grid, int star, params UIElement[] children)
    {
        for (var index = 0; index < children.Length; index++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = index == star ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            Grid.SetRow(children[index], index);
            grid.Children.Add(children[index]);
        }
    }

    private static void LayoutHorizontal(ScrollViewer viewer)
    {
        viewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        viewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
    }
}
