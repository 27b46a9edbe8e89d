/*
 * Builds the custom-playlist rows shown in the library list, works out each playlist's media items
 * and poster paths, and drives the playlist details view with its sort, status and value filters.
 * A row gets its item count and artwork from GetCustomPlaylistMediaItems, and the artwork looks up
 * posters in preload snapshots, then in-memory metadata, then the repository. Opening a playlist
 * saves the navigation state and, for smart playlists, swaps in that playlist's own sort while
 * keeping the normal sort aside. It then resets the filters, toggles the panels and refreshes the
 * media cards. The combo-box handlers return early while _isUpdatingCustomPlaylistFilters is set,
 * so refilling the combos does not trigger refreshes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Lays out one row: artwork with a play overlay in the left column, then name and summary
    /// text, an options button on the right, and a selection button spanning both columns. The
    /// overlays appear on hover, and a click opens the details through the playlist stored in Tag.
    /// </summary>
    private FrameworkElement CreateCustomPlaylistListCard(CustomPlaylistData playlist)
    {
        // Looks first in LibraryHome's resources and falls back to the window's lookup when
        // LibraryHome is null or has no matching style.
        var buttonStyle = LibraryHome?.FindResource("LibraryNavigationButton") as Style
            ?? TryFindResource("LibraryNavigationButton") as Style;
        var dimensions = GetLibraryListItemDimensions(_libraryListSizePercent);
        var rowHeight = dimensions.RowHeight;
        // The artwork is 10 smaller than its column and row but never below
        // LibraryProgressOverlayHeight; for example an 80-wide icon column gives 70-wide artwork
        // unless that overlay height is larger.
        var artworkWidth = Math.Max(LibraryProgressOverlayHeight, dimensions.IconColumnWidth - 10);
        var artworkHeight = Math.Max(LibraryProgressOverlayHeight, rowHeight - 10);

        var contentGrid = new Grid { ClipToBounds = false };
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(dimensions.IconColumnWidth) });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The host is moved 10 units left by the transform, and ClipToBounds keeps the centred
        // artwork and play button inside its column-sized box.
        var artworkHost = new Grid
        {
            Width = dimensions.IconColumnWidth,
            Height = rowHeight,
            RenderTransform = new TranslateTransform(-10, 0),
            ClipToBounds = true
        };
        var artwork = CreateCustomPlaylistArtwork(playlist, artworkWidth, artworkHeight);
        artwork.HorizontalAlignment = HorizontalAlignment.Center;
        artwork.VerticalAlignment = VerticalAlignment.Center;
        artworkHost.Children.Add(artwork);

        var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Top, ClipToBounds = true };
        textPanel.Children.Add(new TextBlock
        {
            Text = playlist.Name,
            Foreground = ThemeService.Brush("TextPrimaryShade023"),
            FontSize = dimensions.TitleFontSize,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        // The count comes from the collapsed list, so the files of one movie group count as a
        // single media item.
        var mediaCount = GetCustomPlaylistMediaItems(playlist).Count;
        // A smart playlist still being computed shows a pending message instead of a count;
        // otherwise the count is shown, prefixed by the library name when one is set.
        var summary = playlist.Kind == "SmartPlaylist" && _smartPlaylistService.IsPending(playlist.Id)
            ? "Calcul en cours…"
            : string.IsNullOrWhiteSpace(playlist.LibraryName)
                ? LocalizationService.Format("{0} médias", mediaCount)
                : LocalizationService.Format("{0} • {1} médias", playlist.LibraryName, mediaCount);
        textPanel.Children.Add(new TextBlock
        {
            Text = summary,
            Margin = new Thickness(0, Math.Max(2, 3 * dimensions.Scale), 0, 0),
            Foreground = ThemeService.Brush("TextSecondaryShade035"),
            FontSize = dimensions.SecondaryFontSize,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        Grid.SetColumn(textPanel, 1);
        contentGrid.Children.Add(textPanel);

        // A NaN width means automatic width, so the button stretches across the row; Tag carries
        // the playlist to CustomPlaylistCard_OnClick.
        var cardButton = new Button
        {
            Style = buttonStyle,
            Uid = "LibraryListPlaylistItem",
            Width = double.NaN,
            Height = rowHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = contentGrid,
            ToolTip = playlist.Name,
            Tag = playlist
        };
        cardButton.Click += CustomPlaylistCard_OnClick;

        // The play button sits in the artwork host, the options button in its own column-1 host,
        // and the selection button over both columns.
        var playButton = CreateLibraryOverlayButton("▶", playlist, CustomPlaylistPlayButton_OnClick, 30, 0, 0, HorizontalAlignment.Center, VerticalAlignment.Center);
        var selectionButton = CreateLibraryOverlayButton(GetCustomPlaylistSelectionButtonContent(playlist), playlist, CustomPlaylistSelectionButton_OnClick, 24, -5, 5, HorizontalAlignment.Left, VerticalAlignment.Top);
        ConfigureCustomPlaylistSelectionButton(selectionButton);
        var optionsButton = CreateLibraryOverlayButton("⋮", playlist, CustomPlaylistOptionsButton_OnClick, 28, 0, 0, HorizontalAlignment.Right, VerticalAlignment.Top);
        optionsButton.Margin = new Thickness(0, 5, -5, 0);
        artworkHost.Children.Add(playButton);

        var optionsHost = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        optionsHost.Children.Add(optionsButton);
        Grid.SetColumn(optionsHost, 1);
        contentGrid.Children.Add(optionsHost);

        Grid.SetColumn(selectionButton, 0);
        Grid.SetColumnSpan(selectionButton, 2);
        contentGrid.Children.Add(selectionButton);

        // All three overlay buttons are tied to the row button's hover state.
        SetLibraryOverlayVisibilityOnHover(cardButton, new[] { selectionButton, playButton, optionsButton });
        Grid.SetColumn(artworkHost, 0);
        // Inserting at index 0 makes the artwork the first child, so later children such as the
        // two-column selection button draw above it.
        contentGrid.Children.Insert(0, artworkHost);
        return cardButton;
    }

    /// <summary>
    /// Picks the artwork: the custom image if its file exists; otherwise found posters; a
    /// placeholder glyph when none; one poster fills the frame; two or three show the last two side
    /// by side; four or more show the last four in a 2×2 grid.
    /// </summary>
    private FrameworkElement CreateCustomPlaylistArtwork(CustomPlaylistData playlist, double width, double height)
    {
        var border = new Border
        {
            Width = width,
            Height = height,
            Background = ThemeService.Brush("SurfacePrimaryShade006"),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            ClipToBounds = true
        };

        if (!string.IsNullOrWhiteSpace(playlist.CustomImagePath) && File.Exists(playlist.CustomImagePath))
        {
            // Returns right away, so posters are never looked up for a playlist with a valid
            // custom image.
            QueueLibraryBorderImageLoad(border, playlist.CustomImagePath, 500, Stretch.UniformToFill, new Thickness(0), true);
            return WrapCustomPlaylistArtwork(border, width, height);
        }

        // Each item path is mapped to a poster file, and items without one are dropped, so
        // posterPaths can be shorter than the item list.
        var posterPaths = GetCustomPlaylistMediaItems(playlist)
            .Select(item => item.Path)
            .ToList()
            .Select(GetCustomPlaylistPosterPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToList();

        if (posterPaths.Count == 0)
        {
            // The glyph size scales with width but is capped at 50; a 60-wide frame gives 27.
            border.Child = new TextBlock
            {
                Text = "☷",
                FontFamily = new FontFamily("Segoe UI Symbol"),
                FontSize = Math.Min(50, width * 0.45),
                Foreground = ThemeService.Brush("IconAccentBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            return WrapCustomPlaylistArtwork(border, width, height);
        }

        // Example: three posters keep only the last two, giving one row of two cells, each half
        // the frame width.
        var shownPaths = posterPaths.Count switch
        {
            1 => posterPaths,
            2 or 3 => posterPaths.TakeLast(2).ToList(),
            _ => posterPaths.TakeLast(4).ToList()
        };

        if (shownPaths.Count == 1)
        {
            border.Child = CreateCustomPlaylistArtworkCell(shownPaths[0], width, height);
            return WrapCustomPlaylistArtwork(border, width, height);
        }

        // Two paths give 1 row × 2 columns and four give 2 × 2; a count of three never reaches
        // here because the switch above cuts it to two.
        var grid = new UniformGrid
        {
            Rows = shownPaths.Count > 2 ? 2 : 1,
            Columns = shownPaths.Count > 2 ? 2 : shownPaths.Count
        };
        foreach (var path in shownPaths)
        {
            // Each cell gets an equal share of the frame, e.g. a 70×70 frame in 2×2 gives 35×35
            // cells.
            grid.Children.Add(CreateCustomPlaylistArtworkCell(path, width / grid.Columns, height / grid.Rows));
        }

        border.Child = grid;
        return WrapCustomPlaylistArtwork(border, width, height);
    }

    /// <summary>
    /// Puts the border in a fixed-size grid that clips, so content such as a UniformToFill image
    /// cannot overflow the given size.
    /// </summary>
    private static Grid WrapCustomPlaylistArtwork(Border artwork, double width, double height)
    {
        var wrapper = new Grid
        {
            Width = width,
            Height = height,
            ClipToBounds = true
        };
        wrapper.Children.Add(artwork);
        return wrapper;
    }

    /// <summary>
    /// Uses three sources in order: smart playlist results, stored MediaItems when there is at
    /// least one, then the plain MediaPaths list. Every path goes through
    /// CollapseMoviePlaylistItems.
    /// </summary>
    private IReadOnlyList<CustomPlaylistMediaData> GetCustomPlaylistMediaItems(CustomPlaylistData playlist)
    {
        if (playlist.Kind == "SmartPlaylist")
        {
            return CollapseMoviePlaylistItems(_smartPlaylistService.GetItems(playlist, _mediaLibraries, _customPlaylists));
        }

        if (playlist.MediaItems is { Count: > 0 })
        {
            return CollapseMoviePlaylistItems(playlist.MediaItems);
        }

        // A null MediaPaths gives an empty list, not an exception.
        return CollapseMoviePlaylistItems((playlist.MediaPaths ?? new List<string>())
            .Select((path, index) => new CustomPlaylistMediaData
            {
                Path = path,
                AddedUtc = playlist.CreatedUtc.AddTicks(index)
            })
            .ToArray());
    }

    /// <summary>
    /// Groups items by the repository's movie group key, ignoring case, and turns each group into
    /// one item with its presentation path. Groups come out in the order their keys first appear in
    /// the input.
    /// </summary>
    private IReadOnlyList<CustomPlaylistMediaData> CollapseMoviePlaylistItems(IEnumerable<CustomPlaylistMediaData> items)
    {
        return items
            .GroupBy(item => _mediaRepository.GetMovieGroupKey(item.Path), StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // The group's earliest-added item supplies both the timestamp and the path used to
                // get the presentation path.
                var first = group.OrderBy(item => item.AddedUtc).First();
                var presentationPath = _mediaRepository.GetMoviePresentationPath(first.Path);
                return new CustomPlaylistMediaData { Path = presentationPath, AddedUtc = first.AddedUtc };
            })
            .ToArray();
    }

    private Border CreateCustomPlaylistArtworkCell(string path, double width, double height)
    {
        var cell = new Border
        {
            Width = width,
            Height = height,
            Background = ThemeService.Brush("SurfacePrimaryShade006"),
            BorderThickness = new Thickness(1),
            BorderBrush = ThemeService.Brush("BorderDefaultShade041"),
            ClipToBounds = true
        };
        // The decode width comes from the cell width, so small grid cells decode smaller images
        // than the single-poster layout.
        QueueLibraryBorderImageLoad(cell, path, GetLibraryDecodePixelWidth(width), Stretch.UniformToFill, new Thickness(0), false);
        return cell;
    }

    /// <summary>
    /// Returns the first poster path whose file exists, checking in order: every preload snapshot,
    /// in-memory library metadata, the repository's stored metadata, then, for a folder, its first
    /// playback file. Returns null when none is found.
    /// </summary>
    private string GetCustomPlaylistPosterPath(string mediaPath)
    {
        foreach (var snapshot in _libraryPreloadSnapshots.Values)
        {
            if (snapshot.Metadata.TryGetValue(mediaPath, out var snapshotMetadata)
                && !string.IsNullOrWhiteSpace(snapshotMetadata.PosterLocalPath)
                && File.Exists(snapshotMetadata.PosterLocalPath))
            {
                return snapshotMetadata.PosterLocalPath;
            }
        }

        if (_libraryMetadataByFile.TryGetValue(mediaPath, out var libraryMetadata)
            && !string.IsNullOrWhiteSpace(libraryMetadata.PosterLocalPath)
            && File.Exists(libraryMetadata.PosterLocalPath))
        {
            return libraryMetadata.PosterLocalPath;
        }

        // The repository is loaded on every call that gets past the two in-memory lookups.
        var repositoryMetadata = _mediaRepository.Load();
        if (repositoryMetadata.TryGetValue(mediaPath, out var storedMetadata)
            && !string.IsNullOrWhiteSpace(storedMetadata.PosterLocalPath)
            && File.Exists(storedMetadata.PosterLocalPath))
        {
            return storedMetadata.PosterLocalPath;
        }

        // For a folder, only its first playback path is checked, and only in the in-memory and
        // repository metadata, not in the snapshots.
        if (Directory.Exists(mediaPath))
        {
            var firstPlaybackPath = ResolveCustomPlaylistPlaybackPaths(mediaPath).FirstOrDefault();
            if (firstPlaybackPath != null)
            {
                if (_libraryMetadataByFile.TryGetValue(firstPlaybackPath, out var playbackLibraryMetadata)
                    && !string.IsNullOrWhiteSpace(playbackLibraryMetadata.PosterLocalPath)
                    && File.Exists(playbackLibraryMetadata.PosterLocalPath))
                {
                    return playbackLibraryMetadata.PosterLocalPath;
                }

                if (repositoryMetadata.TryGetValue(firstPlaybackPath, out var playbackStoredMetadata)
                    && !string.IsNullOrWhiteSpace(playbackStoredMetadata.PosterLocalPath)
                    && File.Exists(playbackStoredMetadata.PosterLocalPath))
                {
                    return playbackStoredMetadata.PosterLocalPath;
                }
            }
        }

        return null;
    }

    private void CustomPlaylistCard_OnClick(object sender, RoutedEventArgs e)
    {
        // Only a button whose Tag holds a playlist opens details; any other sender is ignored.
        if (sender is Button { Tag: CustomPlaylistData playlist })
        {
            OpenCustomPlaylistDetails(playlist);
        }
    }

    private void OpenCustomPlaylistDetails(CustomPlaylistData playlist)
    {
        // The current state is pushed before anything changes, so going back returns to the view
        // as it was.
        PushCurrentLibraryNavigationState();
        if (!_isLibraryPlaylistsVisible)
        {
            ShowLibraryPlaylistsContent();
        }

        ResetLibraryMediaSelection(true);
        // This is read before _selectedCustomPlaylist is replaced. The normal sort is saved only
        // when coming from a playlist that is not smart, so moving between two smart playlists
        // keeps the saved normal sort from being overwritten by a smart one.
        var wasSmartPlaylist = _selectedCustomPlaylist?.Kind == "SmartPlaylist";
        _selectedCustomPlaylist = playlist;
        if (playlist.Kind == "SmartPlaylist")
        {
            if (!wasSmartPlaylist)
            {
                _normalPlaylistSortKey = _customPlaylistSortKey;
                _normalPlaylistSortDescending = _customPlaylistSortDescending;
            }

            _customPlaylistSortKey = ResolveLibraryFilterKey(playlist.SmartSortCriterion, CustomPlaylistSortCriterionKeys);
            _customPlaylistSortDescending = playlist.SmartSortDescending;
        }
        else
        {
            // A normal playlist gets back the saved normal sort, so all normal playlists share one
            // sort setting.
            _customPlaylistSortKey = _normalPlaylistSortKey;
            _customPlaylistSortDescending = _normalPlaylistSortDescending;
        }

        _customPlaylistMediaDisplayMode = "grid";
        // The status filter starts as "Masqués" when the playlist has a hidden rule and "Tous"
        // otherwise; the value filter is cleared.
        _customPlaylistMediaStatusKey = SmartPlaylistService.HasHiddenRule(playlist) ? "Masqués" : "Tous";
        _customPlaylistMediaFilterValue = null;
        SetLibraryViewModeButtonsVisible(true);
        SetLibraryPlaylistsHeaderControlsVisible(false);

        // Each named element is null-checked before it is used.
        if (LibraryPlaylistFilterBar != null)
        {
            LibraryPlaylistFilterBar.Visibility = Visibility.Visible;
        }

        if (LibraryPlaylistOverviewFilterControls != null)
        {
            LibraryPlaylistOverviewFilterControls.Visibility = Visibility.Collapsed;
        }

        if (LibraryPlaylistDetailsFilterControls != null)
        {
            LibraryPlaylistDetailsFilterControls.Visibility = Visibility.Visible;
        }

        if (LibraryViewModeControlsPanel != null)
        {
            LibraryViewModeControlsPanel.Visibility = Visibility.Visible;
        }

        if (LibraryContentTitleText != null)
        {
            LibraryContentTitleText.Text = playlist.Name;
        }

        if (LibraryPlaylistsOverviewPanel != null)
        {
            LibraryPlaylistsOverviewPanel.Visibility = Visibility.Collapsed;
        }

        if (LibraryPlaylistDetailsPanel != null)
        {
            LibraryPlaylistDetailsPanel.Visibility = Visibility.Visible;
        }

        // The filter controls are synced first because they may reset the sort and status keys
        // that RefreshCustomPlaylistMediaCards then uses.
        UpdateCustomPlaylistMediaFilterControls();
        UpdateCustomPlaylistMediaViewControls();
        LibraryPlaylistMediaGridScrollViewer?.UpdateLayout();
        RefreshCustomPlaylistMediaCards(null);
        QueueDisplayedNavigationCapture();
    }

    private void LibraryPlaylistDetailsBackButton_OnClick(object sender, RoutedEventArgs e)
    {
        LibraryDetailBackButton_OnClick(sender, e);
    }

    /// <summary>
    /// Puts the saved normal sort back only when a smart playlist is selected; otherwise the
    /// current sort fields are left as they are.
    /// </summary>
    private void RestoreNormalPlaylistSortIfSmart()
    {
        if (_selectedCustomPlaylist?.Kind != "SmartPlaylist")
        {
            return;
        }

        _customPlaylistSortKey = _normalPlaylistSortKey;
        _customPlaylistSortDescending = _normalPlaylistSortDescending;
    }

    private void LibraryPlaylistSortComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns during a programmatic update and when no string label is selected.
        if (_isUpdatingCustomPlaylistFilters || LibraryPlaylistSortComboBox?.SelectedItem is not string selectedLabel)
        {
            return;
        }

        var sortKey = ResolveLibraryFilterKey(selectedLabel, CustomPlaylistSortCriterionKeys);
        // Choosing a different criterion resets the direction to that criterion's default;
        // choosing the same one again keeps the current direction.
        if (!string.Equals(_customPlaylistSortKey, sortKey, StringComparison.Ordinal))
        {
            _customPlaylistSortDescending = GetDefaultSortDescending(sortKey);
        }

        _customPlaylistSortKey = sortKey;
        // A smart playlist stores the sort on its own object; otherwise the choice becomes the
        // shared normal sort.
        if (_selectedCustomPlaylist?.Kind == "SmartPlaylist")
        {
            _selectedCustomPlaylist.SmartSortCriterion = sortKey;
            _selectedCustomPlaylist.SmartSortDescending = _customPlaylistSortDescending;
        }
        else
        {
            _normalPlaylistSortKey = sortKey;
            _normalPlaylistSortDescending = _customPlaylistSortDescending;
        }

        UpdateSortDirectionControls();
        if (_selectedCustomPlaylist != null)
        {
            RefreshCustomPlaylistMediaCards(null);
        }

        // The session is saved even when no playlist is selected.
        PersistSession(true, false);
    }

    private void LibraryPlaylistFilterValueComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingCustomPlaylistFilters)
        {
            return;
        }

        // Becomes null when nothing is selected or the item is not a string, which clears the
        // value filter.
        _customPlaylistMediaFilterValue = LibraryPlaylistFilterValueComboBox?.SelectedItem as string;
        if (_selectedCustomPlaylist != null)
        {
            RefreshCustomPlaylistMediaCards(null);
        }
    }

    private void LibraryPlaylistMediaStatusComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingCustomPlaylistFilters || LibraryPlaylistMediaStatusComboBox?.SelectedItem is not string selectedLabel)
        {
            return;
        }

        // The label is mapped back to a key among the filters currently offered for this playlist.
        _customPlaylistMediaStatusKey = ResolveLibraryFilterKey(selectedLabel, GetAvailableCustomPlaylistFilterKeys());
        if (_selectedCustomPlaylist != null)
        {
            RefreshCustomPlaylistMediaCards(null);
        }
    }

    private void UpdateCustomPlaylistMediaFilterControls()
    {
        if (_selectedCustomPlaylist == null)
        {
            return;
        }

        // While the flag is set, the selection handlers fired by the ItemsSource and SelectedItem
        // changes below return early; finally clears it even if an update throws.
        _isUpdatingCustomPlaylistFilters = true;
        try
        {
            if (LibraryPlaylistSortComboBox != null)
            {
                var sortKeys = GetAvailableCustomPlaylistSortCriterionKeys();
                var sortLabels = sortKeys.Select(key => LocalizationService.Get(key)).ToArray();
                // ItemsSource is replaced only when the labels differ, so an unchanged list keeps
                // its current items and selection.
                if (LibraryPlaylistSortComboBox.ItemsSource is not IEnumerable<string> currentSortLabels
                    || !currentSortLabels.SequenceEqual(sortLabels))
                {
                    LibraryPlaylistSortComboBox.ItemsSource = sortLabels;
                }

                // The stored key is normalised first. If the playlist does not offer it, "Aucun
                // tri" is used when offered, otherwise the first offered key, and "Aucun tri"
                // again when no keys are offered; the direction then goes to that key's default.
                _customPlaylistSortKey = ResolveLibraryFilterKey(_customPlaylistSortKey, CustomPlaylistSortCriterionKeys);
                if (!sortKeys.Contains(_customPlaylistSortKey, StringComparer.Ordinal))
                {
                    _customPlaylistSortKey = sortKeys.Contains("Aucun tri", StringComparer.Ordinal)
                        ? "Aucun tri"
                        : sortKeys.FirstOrDefault() ?? "Aucun tri";
                    _customPlaylistSortDescending = GetDefaultSortDescending(_customPlaylistSortKey);
                }

                LibraryPlaylistSortComboBox.SelectedItem = sortKeys.Contains(_customPlaylistSortKey, StringComparer.Ordinal)
                    ? LocalizationService.Get(_customPlaylistSortKey)
                    : null;
            }

            if (LibraryPlaylistMediaStatusComboBox != null)
            {
                var filterKeys = GetAvailableCustomPlaylistFilterKeys();
                var filterLabels = filterKeys.Select(key => LocalizationService.Get(key)).ToArray();
                if (LibraryPlaylistMediaStatusComboBox.ItemsSource is not IEnumerable<string> currentFilterLabels
                    || !currentFilterLabels.SequenceEqual(filterLabels))
                {
                    LibraryPlaylistMediaStatusComboBox.ItemsSource = filterLabels;
                }

                // The status key is normalised the same way and falls back to "Tous" when it is
                // not offered.
                _customPlaylistMediaStatusKey = ResolveLibraryFilterKey(_customPlaylistMediaStatusKey, DisplayFilterOptionKeys);
                if (!filterKeys.Contains(_customPlaylistMediaStatusKey, StringComparer.Ordinal))
                {
                    _customPlaylistMediaStatusKey = "Tous";
                }

                LibraryPlaylistMediaStatusComboBox.SelectedItem = filterKeys.Contains(_customPlaylistMediaStatusKey, StringComparer.Ordinal)
                    ? LocalizationService.Get(_customPlaylistMediaStatusKey)
                    : null;
            }

            UpdateCustomPlaylistFilterValueChoices();
        }
        finally
        {
            _isUpdatingCustomPlaylistFilters = false;
        }

        // Runs after the flag is cleared, using the sort key settled above.
        UpdateSortDirectionControls();
    }

    /// <summary>
    /// Sorts a path into a media kind: a season-named folder gives "Saisons"; a folder without
    /// playback files gives "Autres"; a file with an episode number of zero or more gives
    /// "Épisodes"; series media gives "Séries"; movie metadata gives "Films"; anything else gives
    /// "Autres".
    /// </summary>
    private string GetCustomPlaylistMediaKind(string path)
    {
        if (Directory.Exists(path) && TryParseSeriesSeasonDirectoryName(Path.GetFileName(path), out _))
        {
            return "Saisons";
        }

        var mediaPath = Directory.Exists(path)
            ? ResolveCustomPlaylistPlaybackPaths(path).FirstOrDefault()
            : path;
        if (mediaPath == null)
        {
            return "Autres";
        }

        var library = FindOwningMediaLibrary(mediaPath, null);
        var metadata = GetLibraryCardMetadata(mediaPath, library);
        // The file check uses the original path, so a folder never counts as "Épisodes", even when
        // its first playback file is an episode.
        if (File.Exists(path) && metadata?.EpisodeNumber is >= 0)
        {
            return "Épisodes";
        }

        if (IsSeriesMedia(metadata, library))
        {
            return "Séries";
        }

        return string.Equals(metadata?.MediaType, "movie", StringComparison.OrdinalIgnoreCase)
            ? "Films"
            : "Autres";
    }
}
