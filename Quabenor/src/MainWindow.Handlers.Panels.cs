using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FusePlayer.Dialogs;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Win32;

namespace FusePlayer;

/// <summary>
/// Handlers of the media and help menus, the queue panel, the bars' pointer zones, the bottom-bar
/// layout guide and the library toolbar.
/// </summary>
public partial class MainWindow
{
    // state
    private Point? _playlistDragStartPoint;

    private const string WebsiteUrl = "https://quabenor.example/";

    private void MediaMenuItem_OnSubmenuOpened(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, mediaMenuItem)) return;
        // Entries that act on the open media are only offered while one is open.
        var hasMedia = _currentIndex >= 0 && _currentMedia is not null;
        MediaInformationMenuItem.IsEnabled = hasMedia;
        OpenPlayingFileLocationItem.IsEnabled = hasMedia && GetPlayingFileLocation() is not null;
        closeCurrentMediaMenuItem.IsEnabled = hasMedia;
        savePlaylistMenuItem.IsEnabled = Playlist.Count > 0;
    }

    private void LibraryMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        // The open media goes on in the library's mini player.
        EnterLibraryHome(true);
    }

    private void RecentMediaMenuItem_OnSubmenuOpened(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, RecentMediaMenuItem)) return;
        RefreshRecentMediaMenu();
    }

    private void OpenFilesButton_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = LocalizationService.Get("Ouvrir des fichiers"),
            Filter = MediaFileFilter,
            CheckFileExists = true
        };
        if (ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, DialogOwnerWindow)) != true)
        {
            return;
        }

        OpenLocations(dialog.FileNames);
    }

    private void OpenFolderButton_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = LocalizationService.Get("Ouvrir un dossier") };
        if (ShowModalDialog(() => dialog.ShowDialog(DialogOwnerWindow)) != true)
        {
            return;
        }

        // A folder opens its media files, in natural order, as dropping it on the player does.
        string[] paths = ExpandDroppedPaths([dialog.FolderName]).ToArray();
        if (paths.Length == 0)
        {
            ShowToast("Aucun média reconnu");
            return;
        }

        OpenLocations(paths);
    }

    /// <summary>
    /// Opens the media on the first ready optical drive: the files at its root, or those of a DVD's
    /// VIDEO_TS or a Blu-ray's BDMV\STREAM folder.
    /// </summary>
    private void OpenDiscButton_OnClick(object sender, RoutedEventArgs e)
    {
        var drive = DriveInfo.GetDrives().FirstOrDefault(candidate => candidate.DriveType == DriveType.CDRom && candidate.IsReady);
        if (drive is null)
        {
            ShowToast("Aucun disque détecté");
            return;
        }

        var root = drive.RootDirectory.FullName;
        string[] folders = [root, Path.Combine(root, "VIDEO_TS"), Path.Combine(root, "BDMV", "STREAM")];
        string[] paths = ExpandDroppedPaths(folders.Where(Directory.Exists)).ToArray();
        if (paths.Length == 0)
        {
            ShowToast("Aucun média reconnu");
            return;
        }

        OpenLocations(paths);
    }

    /// <summary>
    /// Writes the queue as an M3U8 list, one location per line after its title.
    /// </summary>
    private void SavePlaylistButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (Playlist.Count == 0)
        {
            ShowToast("La playlist est vide");
            return;
        }

        Directory.CreateDirectory(PlaylistsDirectory);
        var dialog = new SaveFileDialog
        {
            Title = LocalizationService.Get("Enregistrer la playlist"),
            Filter = "M3U8 (*.m3u8)|*.m3u8|M3U (*.m3u)|*.m3u",
            DefaultExt = ".m3u8",
            InitialDirectory = PlaylistsDirectory,
            FileName = LocalizationService.Get("Playlist") + ".m3u8"
        };
        if (ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, DialogOwnerWindow)) != true)
        {
            return;
        }

        var lines = new List<string> { "#EXTM3U" };
        foreach (var item in Playlist)
        {
            var seconds = item.DurationMilliseconds > 0 ? item.DurationMilliseconds / 1000 : -1;
            lines.Add($"#EXTINF:{seconds},{item.Title ?? Path.GetFileNameWithoutExtension(item.Location)}");
            lines.Add(item.Location);
        }

        try
        {
            File.WriteAllLines(dialog.FileName, lines, new System.Text.UTF8Encoding(false));
            ShowToast(LocalizationService.Format("Playlist enregistrée • {0}", Path.GetFileName(dialog.FileName)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            QuabenorMessageBox.Show(DialogOwnerWindow, exception.Message, LocalizationService.Get("Enregistrer la playlist"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Reads an M3U or M3U8 list: comment lines are skipped and relative entries are taken from the
    /// list's own folder.
    /// </summary>
    private void OpenPlaylistButton_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = LocalizationService.Get("Ouvrir une playlist"),
            Filter = "Playlists (*.m3u;*.m3u8)|*.m3u;*.m3u8",
            CheckFileExists = true,
            InitialDirectory = Directory.Exists(PlaylistsDirectory) ? PlaylistsDirectory : string.Empty
        };
        if (ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, DialogOwnerWindow)) != true)
        {
            return;
        }

        string[] lines;
        try
        {
            lines = File.ReadAllLines(dialog.FileName);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            QuabenorMessageBox.Show(DialogOwnerWindow, exception.Message, LocalizationService.Get("Ouvrir une playlist"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var folder = Path.GetDirectoryName(dialog.FileName) ?? string.Empty;
        var locations = lines
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith('#'))
            .Select(line => Uri.TryCreate(line, UriKind.Absolute, out _) || Path.IsPathRooted(line) ? line : Path.GetFullPath(Path.Combine(folder, line)))
            .ToArray();
        _currentPlaylist = dialog.FileName;
        OpenLocations(locations, keepOrder: true);
    }

    private void MediaInformationButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_currentIndex < 0 || _currentIndex >= Playlist.Count)
        {
            ShowToast("Aucun média ouvert");
            return;
        }

        // The player's information entry is the library's one for the playing file.
        var item = Playlist[_currentIndex];
        var menu = new ContextMenu();
        AddLibraryMediaInformationContextAction(menu, GetPlayingFileLocation() ?? item.Location, item.Title ?? Path.GetFileNameWithoutExtension(item.Location));
        if (menu.Items.OfType<MenuItem>().FirstOrDefault() is { } information)
        {
            information.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, information));
        }
    }

    private void OpenPlayingFileLocationItem_OnClick(object sender, RoutedEventArgs e)
    {
        if (GetPlayingFileLocation() is not { } path)
        {
            ShowToast("Aucun fichier local en lecture");
            return;
        }

        OpenLibraryMediaLocation(path);
    }

    private void ShortcutsMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        // Each command with the key it is bound to now; an unbound command says so.
        var lines = ShortcutCatalog.Definitions.Select(definition =>
        {
            var binding = _keyboardShortcuts.TryGetValue(definition.Id, out var encoded)
                && ShortcutCatalog.TryDecode(encoded, out var key, out var modifiers)
                    ? (modifiers == ModifierKeys.None ? string.Empty : modifiers.ToString().Replace(", ", "+") + "+") + key
                    : LocalizationService.Get("Aucun");
            return $"{LocalizationService.Get(definition.Label)} : {binding}";
        });
        QuabenorMessageBox.Show(DialogOwnerWindow, string.Join(Environment.NewLine, lines), LocalizationService.Get("Raccourcis clavier"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// After the user agrees, the diagnostic log is copied to the clipboard with the version and
    /// system, ready to paste into a report.
    /// </summary>
    private void ReportProblemMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new DiagnosticReportDialog(LocalizationService.Get(
            "Le rapport contient la version de Quabenor, celle de Windows et le journal de diagnostic, qui peut citer des chemins de fichiers. Rien n’est envoyé : le rapport est seulement copié dans le presse-papiers."));
        if (ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, DialogOwnerWindow)) != true || !dialog.Confirmed)
        {
            return;
        }

        var report = new System.Text.StringBuilder();
        report.AppendLine($"Quabenor {typeof(MainWindow).Assembly.GetName().Version}");
        report.AppendLine(Environment.OSVersion.ToString());
        report.AppendLine();
        try
        {
            if (File.Exists(PlayerDiagnosticLog.DiagnosticLogPath))
            {
                // Only the end of the log is useful and fits a report.
                var log = File.ReadAllLines(PlayerDiagnosticLog.DiagnosticLogPath);
                foreach (var line in log.Skip(Math.Max(0, log.Length - 400))) report.AppendLine(line);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            report.AppendLine(exception.Message);
        }

        Clipboard.SetText(report.ToString());
        ShowToast("Rapport copié dans le presse-papiers");
    }

    private void WebsiteMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        OpenExternalApplicationInForeground(
            () => Process.Start(new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true }),
            "Impossible d’ouvrir ce lien.");
    }

    private void CheckForUpdatesMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        _ = CheckStableUpdateAsync(userInitiated: true);
    }

    private void AboutMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        OpenAboutDialog(startUpdateDownload: false);
    }

    private void AddFilesToPlaylistButton_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = LocalizationService.Get("Ajouter à la playlist"),
            Filter = MediaFileFilter,
            Multiselect = true,
            CheckFileExists = true
        };
        if (ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, DialogOwnerWindow)) != true)
        {
            return;
        }

        // With nothing open, the files are simply opened.
        if (Playlist.Count == 0)
        {
            OpenLocations(dialog.FileNames);
            return;
        }

        foreach (var location in dialog.FileNames.Where(IsUsableMediaLocation))
        {
            Playlist.Add(new PlaylistItem { Location = location, Title = Path.GetFileNameWithoutExtension(location), IsManualQueueItem = true });
        }

        ApplyPlaylistSearch();
        RefreshPlaylistCount();
        PersistSession();
    }

    /// <summary>
    /// Empties the queue but keeps the playing item, which stays first.
    /// </summary>
    private void ClearPlaylistButton_OnClick(object sender, RoutedEventArgs e)
    {
        PlaylistItem? playing = _currentIndex >= 0 && _currentIndex < Playlist.Count ? Playlist[_currentIndex] : null;
        for (var index = Playlist.Count - 1; index >= 0; index--)
        {
            if (!ReferenceEquals(Playlist[index], playing))
            {
                Playlist.RemoveAt(index);
            }
        }

        _currentIndex = playing is null ? -1 : 0;
        _shufflePlayedIndices.Clear();
        ApplyPlaylistSearch();
        RefreshPlaylistCount();
        SelectCurrentPlaylistItem();
        PersistSession();
    }

    private void PlaylistSearchTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        _playlistSearchQuery = PlaylistSearchTextBox.Text.Trim();
        PlaylistSearchPlaceholderText.Visibility = PlaylistSearchTextBox.Text.Length == 0 && !PlaylistSearchTextBox.IsKeyboardFocused
            ? Visibility.Visible
            : Visibility.Collapsed;
        ApplyPlaylistSearch();
    }

    private void PlaylistSearchTextBox_OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        PlaylistSearchPlaceholderText.Visibility = Visibility.Collapsed;
    }

    private void PlaylistSearchTextBox_OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        PlaylistSearchPlaceholderText.Visibility = PlaylistSearchTextBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The list shows the whole queue, or the items whose title or location contains every word of
    /// the search, ignoring case and accents.
    /// </summary>
    private void ApplyPlaylistSearch()
    {
        var words = NormalizeSearchText(_playlistSearchQuery ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        _displayedPlaylist = words.Length == 0
            ? Playlist
            : Playlist.Where(item =>
            {
                var text = NormalizeSearchText((item.Title ?? string.Empty) + " " + item.Location);
                return words.All(word => text.Contains(word, StringComparison.Ordinal));
            }).ToList();
        PlaylistList.ItemsSource = _displayedPlaylist;
    }

    private void PlaylistList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A selection made from code (the playing item) is not a user choice.
        if (PlaylistList.SelectedItem is PlaylistItem item && PlaylistList.IsKeyboardFocusWithin)
        {
            PlaylistList.ScrollIntoView(item);
        }
    }

    private void PlaylistList_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left
            || ItemsControl.ContainerFromElement(PlaylistList, e.OriginalSource as DependencyObject) is not ListBoxItem { DataContext: PlaylistItem item })
        {
            return;
        }

        PlayPlaylistItem(item);
        e.Handled = true;
    }

    private void PlaylistList_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter when PlaylistList.SelectedItem is PlaylistItem item:
                PlayPlaylistItem(item);
                e.Handled = true;
                break;
            case Key.Delete when PlaylistList.SelectedItems.Count > 0:
                RemovePlaylistItems(PlaylistList.SelectedItems.OfType<PlaylistItem>().ToArray());
                e.Handled = true;
                break;
        }
    }

    private void PlayPlaylistItem(PlaylistItem item)
    {
        var index = Playlist.IndexOf(item);
        if (index < 0)
        {
            return;
        }

        PlayAt(index, true, false, 0, "manual_selection");
    }

    /// <summary>
    /// The playing item is never removed from the queue; the others go and the playing index
    /// follows its item.
    /// </summary>
    private void RemovePlaylistItems(IReadOnlyList<PlaylistItem> items)
    {
        PlaylistItem? playing = _currentIndex >= 0 && _currentIndex < Playlist.Count ? Playlist[_currentIndex] : null;
        foreach (var item in items.Where(item => !ReferenceEquals(item, playing)))
        {
            Playlist.Remove(item);
        }

        _currentIndex = playing is null ? -1 : Playlist.IndexOf(playing);
        _shufflePlayedIndices.Clear();
        ApplyPlaylistSearch();
        RefreshPlaylistCount();
        PersistSession();
    }

    private void PlaylistList_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A drag starts from an item, on a single press, and only on the whole (unfiltered) queue.
        _playlistDragStartPoint = e.ClickCount == 1
            && string.IsNullOrEmpty(_playlistSearchQuery)
            && ItemsControl.ContainerFromElement(PlaylistList, e.OriginalSource as DependencyObject) is ListBoxItem
                ? e.GetPosition(PlaylistList)
                : null;
    }

    private void PlaylistList_OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var position = e.GetPosition(PlaylistList);
        if (!_playlistDragging)
        {
            if (_playlistDragStartPoint is not { } start
                || (Math.Abs(position.X - start.X) < SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(position.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance))
            {
                return;
            }

            _playlistDragging = true;
            PlaylistList.CaptureMouse();
            _playlistAutoScrollTimer.Start();
        }

        _playlistDragLastPoint = position;
        MovePlaylistItemWithMouse(position);
        e.Handled = true;
    }

    private void PlaylistList_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _playlistDragStartPoint = null;
        if (!_playlistDragging)
        {
            return;
        }

        _playlistDragging = false;
        PlaylistList.ReleaseMouseCapture();
        PersistSession();
        e.Handled = true;
    }

    private void ToolBarHost_OnMouseEnter(object sender, MouseEventArgs e)
    {
        // The pointer on the bar keeps it open; its hide delay waits for the pointer to leave.
        _toolBarHideTimer.Stop();
        if (!_suppressToolBarActivation)
        {
            ExpandToolBar(!_toolBarPinnedOpen);
        }
    }

    private void ToolBarHost_OnMouseMove(object sender, MouseEventArgs e)
    {
        _toolBarHideTimer.Stop();
    }

    private void ToolBarHost_OnMouseLeave(object sender, MouseEventArgs e)
    {
        // An open menu keeps the bar until it closes.
        if (!_toolBarPinnedOpen && !IsTopBarMenuOpen())
        {
            RestartToolBarHideTimer("toolbar-leave");
        }
    }

    /// <summary>
    /// The options button of the bottom bar shows the top bar for a while, or folds it when it is
    /// showing unpinned.
    /// </summary>
    private void ToolBarToggleButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!_toolBarPinnedOpen && ToolBarHost.Visibility == Visibility.Visible && ToolBarHost.IsHitTestVisible)
        {
            CollapseToolBar();
            return;
        }

        _suppressToolBarActivation = false;
        ExpandToolBar(!_toolBarPinnedOpen);
        RestartToolBarHideTimer("options-bar");
    }

    private void ControlActivationZone_OnMouseEnter(object sender, MouseEventArgs e)
    {
        RevealPlaybackControls("activation-zone");
    }

    private void ControlActivationZone_OnMouseMove(object sender, MouseEventArgs e)
    {
        // The pointer over the bar keeps it showing.
        if (ControlsPanel.Opacity < 1 || !ControlsPanel.IsHitTestVisible)
        {
            RevealPlaybackControls("controls-move");
        }
        else
        {
            RestartControlsHideTimer();
        }
    }

    private void ControlsPanel_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateResponsiveBottomBarTitleWidthForCurrentLayout();
        PositionBottomBarFreeLayout();
        ScheduleVideoLayoutRefresh();
    }

    private void PlayerLayout_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ScheduleVideoLayoutRefresh();
    }

    private void SeekPreviewLayer_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The preview is placed against the layer; a resize places it again where it shows.
        if (SeekPreviewPopup.Visibility == Visibility.Visible)
        {
            PositionSeekPreview();
        }
    }

    private void BottomBarLayout_OnDragOver(object sender, DragEventArgs e)
    {
        // Media dropped on the bar open as they do on the video.
        Window_OnDragOver(sender, e);
    }

    private void BottomBarLayout_OnDrop(object sender, DragEventArgs e)
    {
        Window_OnDrop(sender, e);
    }

    /// <summary>
    /// While the layout is edited, a press on an item starts moving it along the bar.
    /// </summary>
    private void BottomBarLayoutGuide_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!IsBottomBarLayoutEditing || _appliedBottomBarLayout is null)
        {
            return;
        }

        var hit = _bottomBarLayoutElements.FirstOrDefault(pair =>
        {
            if (pair.Value.Visibility != Visibility.Visible || pair.Value.ActualWidth <= 0) return false;
            var point = e.GetPosition(pair.Value);
            return point.X >= 0 && point.Y >= 0 && point.X <= pair.Value.ActualWidth && point.Y <= pair.Value.ActualHeight;
        });
        if (hit.Value is null)
        {
            _bottomBarLayoutSelectedItemIds.Clear();
            UpdateBottomBarLayoutItemBounds();
            return;
        }

        _bottomBarLayoutSelectedItemIds.Clear();
        _bottomBarLayoutSelectedItemIds.Add(hit.Key);
        _bottomBarLayoutDragItem = hit.Value;
        _bottomBarLayoutDragActive = true;
        _bottomBarLayoutDragStartPositions.Clear();
        foreach (var (id, center) in _appliedBottomBarLayout.HorizontalPositions)
        {
            _bottomBarLayoutDragStartPositions[id] = new Point(center, 0);
        }

        BottomBarLayoutGuideOverlay.CaptureMouse();
        UpdateBottomBarLayoutItemBounds();
        e.Handled = true;
    }

    private void BottomBarLayoutGuide_OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_bottomBarLayoutDragActive || _bottomBarLayoutDragItem is null || _appliedBottomBarLayout is null)
        {
            return;
        }

        var id = _bottomBarLayoutElements.First(pair => ReferenceEquals(pair.Value, _bottomBarLayoutDragItem)).Key;
        var width = Math.Max(1, BottomBarFreeLayoutCanvas.ActualWidth);
        var center = ClampBottomBarLayoutCenter(id, e.GetPosition(BottomBarFreeLayoutCanvas).X, width);
        _appliedBottomBarLayout.HorizontalPositions[id] = Math.Clamp(center / width, 0, 1);
        // Outside free mode the others close up around the moved item.
        if (!_bottomBarLayoutFreeDragMode)
        {
            PackAndPersistBottomBarPositions(_appliedBottomBarLayout, width, id);
        }

        PositionBottomBarFreeLayout();
        e.Handled = true;
    }

    private void BottomBarLayoutGuide_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_bottomBarLayoutDragActive)
        {
            return;
        }

        _bottomBarLayoutDragActive = false;
        _bottomBarLayoutDragItem = null;
        _bottomBarLayoutDragStartPositions.Clear();
        BottomBarLayoutGuideOverlay.ReleaseMouseCapture();
        PositionBottomBarFreeLayout();
        e.Handled = true;
    }

    private void LibraryStatusFilterCombo_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingLibraryFilters || LibraryStatusFilterCombo.SelectedItem is null)
        {
            return;
        }

        _libraryDisplayFilterKey = CurrentLibraryStatusFilterKey();
        RenderFilteredLibraryItems();
        PersistSession();
    }

    private void LibrarySortCriterionCombo_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingLibraryFilters || LibrarySortCriterionCombo.SelectedItem is null)
        {
            return;
        }

        // A new criterion starts in its own default direction; the same one keeps the current one.
        var sortKey = CurrentLibrarySortKey();
        if (!string.Equals(_librarySortCriterionKey, sortKey, StringComparison.Ordinal))
        {
            _librarySortDescending = GetDefaultSortDescending(sortKey);
        }

        _librarySortCriterionKey = sortKey;
        UpdateLibraryFilterValueChoices();
        UpdateSortDirectionControls();
        RenderFilteredLibraryItems();
        PersistSession();
    }

    private async void LibraryFilterValueCombo_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingLibraryFilters)
        {
            return;
        }

        // Under "Genre" the values are the genre view's choices ("Tous les genres" clears it).
        if (CurrentLibrarySortKey() == "Genre")
        {
            await SelectLibraryGenreAsync(LibraryFilterValueCombo.SelectedItem as string);
            return;
        }

        RenderFilteredLibraryItems();
    }

    /// <summary>
    /// One handler for every sort-direction button: each one turns the direction of its own view.
    /// </summary>
    private void LibrarySortDirectionButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (ReferenceEquals(sender, LibraryPlaylistMediaSortDirectionButton))
        {
            _customPlaylistSortDescending = !_customPlaylistSortDescending;
            if (_selectedCustomPlaylist?.Kind == "SmartPlaylist")
            {
                _selectedCustomPlaylist.SmartSortDescending = _customPlaylistSortDescending;
            }
            else
            {
                _normalPlaylistSortDescending = _customPlaylistSortDescending;
            }

            UpdateSortDirectionControls();
            if (_selectedCustomPlaylist != null)
            {
                RefreshCustomPlaylistMediaCards(null);
            }
        }
        else if (ReferenceEquals(sender, LibraryPlaylistOverviewSortDirectionButton)
                 || ReferenceEquals(sender, LibraryPlaylistOverviewSortDirectionButtonLegacy))
        {
            _customPlaylistOverviewSortDescending = !_customPlaylistOverviewSortDescending;
            UpdateSortDirectionControls();
            if (_isLibraryPlaylistsVisible && _selectedCustomPlaylist is null)
            {
                RefreshLibraryPlaylistsCards();
            }
        }
        else
        {
            var descending = !CurrentLibrarySortDescending();
            _librarySortCriterionKey = CurrentLibrarySortKey();
            _librarySortDescending = descending;
            UpdateSortDirectionControls();
            RenderFilteredLibraryItems();
        }

        PersistSession();
    }

    private void LibraryFilterCombo_OnDropDownOpened(object sender, EventArgs e)
    {
        // An open list is a popup of its own; the window's topmost guard must leave it above.
        UpdateActiveTopmostProtection();
    }

    private void LibraryFilterCombo_OnDropDownClosed(object sender, EventArgs e)
    {
        if (_isClosing) return;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (_isClosing) return;
            UpdateActiveTopmostProtection();
        });
    }

    private void LibraryDetailPlayButton_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (string.IsNullOrWhiteSpace(_libraryDetailMediaPath))
        {
            return;
        }

        // A film with several versions plays the one picked in the selector.
        if (SelectedLibraryMovieVersionPath() is { } version)
            OpenOrResumeLibraryMedia(version, _selectedMediaLibrary, versionSelectedExplicitly: true);
        else
            OpenPrimaryLibraryMedia(_libraryDetailMediaPath, _selectedMediaLibrary, _libraryDetailMetadata);
    }

    /// <summary>
    /// The watch statistics of all time, read off the UI thread from the recorded viewing time:
    /// the totals, then the first rows of each ranked table, in a read-only dialog.
    /// </summary>
    private async void LibraryStatisticsButton_OnClick(object sender, RoutedEventArgs e)
    {
        var period = new StatisticsPeriod(null, null);
        var libraries = _mediaLibraries.ToArray();
        WatchStatisticsSnapshot? statistics;
        ActorStatisticsSnapshot actors;
        try
        {
            (statistics, actors) = await _backgroundTaskScheduler.Schedule("watch.statistics", BackgroundWorkPriority.Interaction,
                BackgroundResource.Sql, token => (_mediaRepository.ReadWatchStatistics(period, libraries, token),
                    _mediaRepository.ReadActorWatchStatistics(period, token)));
        }
        catch (OperationCanceledException) { return; }
        catch (Exception error)
        {
            ShowToast(LocalizationService.Format("Statistiques indisponibles : {0}", error.Message));
            return;
        }
        if (_isClosing || statistics is null) return;
        var lines = new List<string>
        {
            LocalizationService.Format("Temps de visionnement : {0}", WatchStatisticsFormat.Duration(statistics.TotalMilliseconds)),
            LocalizationService.Format("Cette année : {0}", WatchStatisticsFormat.Duration(statistics.YearMilliseconds)),
            LocalizationService.Format("Ce mois-ci : {0}", WatchStatisticsFormat.Duration(statistics.MonthMilliseconds)),
            LocalizationService.Format("Plus longue séance : {0}", WatchStatisticsFormat.Duration(statistics.LongestMilliseconds)),
            LocalizationService.Format("Films terminés : {0}", statistics.CompletedMovies),
            LocalizationService.Format("Épisodes vus : {0}", statistics.WatchedEpisodes),
            LocalizationService.Format("Séries terminées : {0}", statistics.CompletedSeries),
            LocalizationService.Format("Médias commencés : {0}", statistics.StartedMedia),
            LocalizationService.Format("Visionnements complets : {0}", statistics.CompletedViewings),
            LocalizationService.Format("Revisionnements : {0}", statistics.Rewatches),
            LocalizationService.Format("Temps restant : {0}", WatchStatisticsFormat.Duration(statistics.RemainingMilliseconds)),
            LocalizationService.Format("Acteurs distincts : {0}", actors.DistinctActors)
        };
        if (statistics.FirstMeasuredDay.Length > 0)
            lines.Add(LocalizationService.Format("Mesuré depuis le {0}", statistics.FirstMeasuredDay));
        // Ranked tables show their first rows, years and months their latest; a row shows its time,
        // its detail or share, and how many media or viewings it counts.
        foreach (var (title, rows) in new (string, IReadOnlyList<StatisticsRow>)[]
        {
            ("Années", statistics.Years), ("Mois", statistics.Months), ("Genres", statistics.Genres),
            ("Acteurs", actors.Rows), ("Réalisateurs", statistics.Directors), ("Séries", statistics.Series),
            ("Médiathèques", statistics.Libraries), ("Les plus revus", statistics.MostRewatched)
        })
        {
            if (rows.Count == 0) continue;
            lines.Add("");
            lines.Add(LocalizationService.Get(title));
            lines.AddRange((title is "Années" or "Mois" ? rows.TakeLast(10) : rows.Take(10)).Select(row => "  " + string.Join(" — ", new[]
            {
                row.Name,
                row.Milliseconds > 0 ? row.Time : "",
                row.Detail.Length > 0 ? row.Detail : row.Percentage > 0 ? $"{row.Percentage:0} %" : "",
                row.Count > 0 ? row.CountText : ""
            }.Where(part => part.Length > 0))));
        }
        var dialog = new ConfirmCloseDialog("Statistiques", "Statistiques de visionnement", string.Join(Environment.NewLine, lines),
            "Fermer", closeOnly: true, informational: true);
        ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this));
    }

    /// <summary>
    /// The banner's undo button carries the id of the operation it shows.
    /// </summary>
    private async void OperationUndoButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (OperationUndoButton.Tag is not string id)
        {
            return;
        }

        OperationUndoButton.IsEnabled = false;
        try
        {
            await UndoJournalOperationAsync(id);
        }
        finally
        {
            OperationUndoButton.IsEnabled = true;
        }
    }

    private void OperationJournalButton_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OperationJournalDialog(_operationJournal, UndoJournalOperationAsync);
        ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, DialogOwnerWindow));
    }
}
