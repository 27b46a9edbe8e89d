/*
 * Builds and refreshes the playlist overview shown in the library, in grid, list or row mode.
 * Width-change handlers merge refresh requests into one Render-priority dispatcher callback. That
 * callback rebuilds either the open custom playlist's media cards or the overview cards, then puts
 * the scroll offsets back at Loaded priority. RefreshAssociatedLibraryPlaylists fills
 * _libraryEmbeddedPlaylists with the playlists tied to the selected media library, and
 * RefreshLibraryAfterPlaylistChange uses it to re-render the media list. CreateCustomPlaylistCard
 * builds each card as a button with artwork, title, subtitle and three overlay buttons that appear
 * on hover.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    // ── Playlists dans la Bibliothèque ────────────────────────────

    private void LibraryPlaylistsPanel_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Width changes under one pixel are ignored, so height-only changes or sub-pixel jitter
        // cause no rebuild; for example 800 to 800.4 returns here.
        if (!_isLibraryPlaylistsVisible || _isClosing ||
            Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < 1)
        {
            return;
        }

        QueueLibraryPlaylistsLayoutRefresh();
    }

    private void LibraryPlaylistsOverviewScrollViewer_OnSizeChanged(
        object sender,
        SizeChangedEventArgs e)
    {
        // Also skips while a playlist is open or the overview is in list mode, the same cases in
        // which the queued callback leaves the overview cards alone.
        if (!_isLibraryPlaylistsVisible || _isClosing || _selectedCustomPlaylist != null ||
            _playlistDisplayMode == "list" ||
            Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < 1)
        {
            return;
        }

        QueueLibraryPlaylistsLayoutRefresh();
    }

    private void QueueLibraryPlaylistsLayoutRefresh()
    {
        // Merges requests: any number of size changes before the callback runs produce a single
        // queued refresh.
        if (_playlistLayoutRefreshQueued)
        {
            return;
        }

        _playlistLayoutRefreshQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
        {
            // Cleared first, so a resize caused by this rebuild can queue another refresh.
            _playlistLayoutRefreshQueued = false;
            if (_isClosing || !_isLibraryPlaylistsVisible)
            {
                return;
            }

            // With a playlist open, only its media cards are rebuilt, and only outside list mode;
            // the overview cards are not touched.
            if (_selectedCustomPlaylist != null)
            {
                if (_customPlaylistMediaDisplayMode != "list")
                {
                    RefreshCustomPlaylistMediaCards();
                }
                return;
            }

            if (_playlistDisplayMode == "list")
            {
                return;
            }

            // Offsets are read before the panels are cleared and refilled, so the position can be
            // restored afterwards; a missing scroll viewer counts as offset 0.
            var verticalOffset = LibraryPlaylistsCardsScrollViewer?.VerticalOffset ?? 0;
            var horizontalOffset = LibraryPlaylistsRowScrollViewer?.HorizontalOffset ?? 0;
            RefreshLibraryPlaylistsCards();
            // Loaded priority is lower than Render, so this runs after the rebuilt panels have
            // been laid out and the saved offsets can be reached again.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                // State is checked again because the view may have been closed, hidden or switched
                // to a playlist between the two callbacks.
                if (_isClosing || !_isLibraryPlaylistsVisible || _selectedCustomPlaylist != null)
                {
                    return;
                }

                LibraryPlaylistsCardsScrollViewer?.ScrollToVerticalOffset(verticalOffset);
                LibraryPlaylistsRowScrollViewer?.ScrollToHorizontalOffset(horizontalOffset);
            });
        });
    }

    private void LibrarySearchHost_OnLayoutUpdated(object sender, EventArgs e)
    {
        // LayoutUpdated fires on every layout pass; the alignment only writes a new value when the
        // button has actually drifted.
        if (_isLibraryPlaylistsVisible && _selectedCustomPlaylist == null)
        {
            AlignPlaylistCreateButtonWithSearch();
        }
    }

    private void AlignPlaylistCreateButtonWithSearch()
    {
        // Nothing is aligned before the window has loaded, while the centered host is hidden, or
        // before the search host has a width.
        if (!IsLoaded || LibrarySearchHost == null || LibraryPlaylistsCenteredCreateHost == null ||
            LibraryPlaylistsCenteredCreateButton == null ||
            LibraryPlaylistsCenteredCreateHost.Visibility != Visibility.Visible ||
            LibrarySearchHost.ActualWidth <= 0)
        {
            return;
        }

        // Maps the horizontal midpoint of the search host into the create host's coordinates and
        // centers the button on it; a center of 400 and a button Width of 160 give a left of 320.
        var searchCenter = LibrarySearchHost.TranslatePoint(
            new Point(LibrarySearchHost.ActualWidth / 2, 0),
            LibraryPlaylistsCenteredCreateHost).X;
        var desiredLeft = searchCenter - LibraryPlaylistsCenteredCreateButton.Width / 2;
        // Writes only when the button is off by more than half a pixel or has no left yet (NaN),
        // so repeated layout passes don't keep setting the same value.
        if (Math.Abs(Canvas.GetLeft(LibraryPlaylistsCenteredCreateButton) - desiredLeft) > .5 ||
            double.IsNaN(Canvas.GetLeft(LibraryPlaylistsCenteredCreateButton)))
        {
            Canvas.SetLeft(LibraryPlaylistsCenteredCreateButton, desiredLeft);
        }
    }

    /// <summary>
    /// The header panel and header create button are collapsed whatever the argument. Only the
    /// centered create host follows visible, and the filter bar is collapsed when hiding but left
    /// unchanged when showing.
    /// </summary>
    private void SetLibraryPlaylistsHeaderControlsVisible(bool visible)
    {
        if (LibraryPlaylistsHeaderControlsPanel != null)
        {
            LibraryPlaylistsHeaderControlsPanel.Visibility = Visibility.Collapsed;
        }

        if (LibraryPlaylistsHeaderCreateButton != null)
        {
            LibraryPlaylistsHeaderCreateButton.Visibility = Visibility.Collapsed;
        }

        if (LibraryPlaylistsCenteredCreateHost != null)
        {
            LibraryPlaylistsCenteredCreateHost.Visibility =
                visible ? Visibility.Visible : Visibility.Collapsed;
        }

        if (!visible && LibraryPlaylistFilterBar != null)
        {
            LibraryPlaylistFilterBar.Visibility = Visibility.Collapsed;
        }
    }

    private void RefreshLibraryPlaylistsCards()
    {
        // Queued before the panel checks, so it is requested even when the panels are not
        // available.
        QueueCardQuickActionRefresh();
        if (LibraryPlaylistsCardsPanel == null || LibraryPlaylistsListCardsPanel == null ||
            LibraryPlaylistsRowCardsPanel == null)
        {
            return;
        }

        // All three panels are cleared whatever the mode, so only the active one holds cards
        // afterwards.
        LibraryPlaylistsCardsPanel.Children.Clear();
        LibraryPlaylistsListCardsPanel.Children.Clear();
        LibraryPlaylistsRowCardsPanel.Children.Clear();
        var orderedPlaylists = GetOrderedCustomPlaylists().ToArray();
        // Compared ignoring case; any mode other than "list" or "row" shows the grid.
        var showList = string.Equals(_playlistDisplayMode, "list", StringComparison.OrdinalIgnoreCase);
        var showRow = string.Equals(_playlistDisplayMode, "row", StringComparison.OrdinalIgnoreCase);
        // Kept in display order for the selection code to use.
        _librarySelectablePlaylistsInDisplayOrder = orderedPlaylists;
        // When the selection is over playlists, IDs no longer shown are dropped; if none remain,
        // selection mode ends and the scope is cleared.
        if (string.Equals(_librarySelectionScope, "playlists", StringComparison.Ordinal))
        {
            var visibleIds = orderedPlaylists.Select(item => item.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            _librarySelectedPlaylists.RemoveWhere(id => !visibleIds.Contains(id));
            if (_librarySelectedPlaylists.Count == 0)
            {
                _librarySelectionModeActive = false;
                _librarySelectionScope = string.Empty;
            }
        }
        if (LibraryPlaylistsCardsScrollViewer != null)
        {
            LibraryPlaylistsCardsScrollViewer.Visibility =
                !showList && !showRow ? Visibility.Visible : Visibility.Collapsed;
        }
        if (LibraryPlaylistsListScrollViewer != null)
        {
            LibraryPlaylistsListScrollViewer.Visibility =
                showList ? Visibility.Visible : Visibility.Collapsed;
        }
        if (LibraryPlaylistsRowScrollViewer != null)
        {
            LibraryPlaylistsRowScrollViewer.Visibility =
                showRow ? Visibility.Visible : Visibility.Collapsed;
        }

        // With no playlists, a single message goes into whichever panel the current mode shows.
        if (orderedPlaylists.Length == 0)
        {
            var emptyState = new TextBlock
            {
                Text = LocalizationService.Get("Aucune playlist pour le moment."),
                Foreground = ThemeService.Brush("TextSecondaryShade029"),
                FontSize = 12,
                Margin = new Thickness(0, 8, 0, 0)
            };
            if (showList)
            {
                LibraryPlaylistsListCardsPanel.Children.Add(emptyState);
            }
            else if (showRow)
            {
                LibraryPlaylistsRowCardsPanel.Children.Add(emptyState);
            }
            else
            {
                LibraryPlaylistsCardsPanel.Children.Add(emptyState);
            }

            // Selection presentation is updated on both the empty path and the filled path.
            UpdateLibrarySelectionPresentation();
            return;
        }

        // Row mode reuses the grid card; only list mode builds list cards.
        foreach (var playlist in orderedPlaylists)
        {
            if (showList)
            {
                LibraryPlaylistsListCardsPanel.Children.Add(
                    CreateCustomPlaylistListCard(playlist));
            }
            else if (showRow)
            {
                LibraryPlaylistsRowCardsPanel.Children.Add(
                    CreateCustomPlaylistCard(playlist));
            }
            else
            {
                LibraryPlaylistsCardsPanel.Children.Add(CreateCustomPlaylistCard(playlist));
            }
        }

        UpdateLibrarySelectionPresentation();
    }

    /// <summary>
    /// Returns how many playlists were embedded. The map is cleared first, so every early exit
    /// leaves it empty and returns 0.
    /// </summary>
    private int RefreshAssociatedLibraryPlaylists()
    {
        _libraryEmbeddedPlaylists.Clear();
        var library = _selectedMediaLibrary;
        var status = ResolveLibraryFilterKey(
            LibraryStatusFilterCombo?.SelectedItem as string,
            LibraryStatusFilterKeys);
        // Only applies while a library's media are listed (its media details and the playlists
        // view are hidden), and the status filter is "Tous" or "Playlists".
        if (library == null || _isLibraryPlaylistsVisible ||
            LibraryMediaDetailsPanel?.Visibility == Visibility.Visible ||
            (status != "Tous" && status != "Playlists"))
        {
            return 0;
        }

        var sort = ResolveLibraryFilterKey(
            LibrarySortCriterionCombo?.SelectedItem as string,
            LibrarySortCriterionKeys);
        // A playlist name filter applies only when the sort criterion is "Playlists"; otherwise
        // selectedName is null and every playlist of the library marked ShowInLibrary matches.
        var selectedName = string.Equals(sort, "Playlists", StringComparison.OrdinalIgnoreCase)
            ? LibraryFilterValueCombo?.SelectedItem as string
            : null;
        // Matches the library name ignoring case and the selected name with culture-aware
        // case-insensitive comparison, then orders by name with NaturalTextComparer.
        var playlists = _customPlaylists
            .Where(item => item.ShowInLibrary &&
                           string.Equals(item.LibraryName, library.Name,
                               StringComparison.OrdinalIgnoreCase) &&
                           (string.IsNullOrWhiteSpace(selectedName) ||
                            string.Equals(item.Name, selectedName,
                                StringComparison.CurrentCultureIgnoreCase)))
            .OrderBy(item => item.Name, NaturalTextComparer.Instance)
            .ToArray();
        foreach (var playlist in playlists)
        {
            // Assigned by key rather than added, so two playlists with the same Id leave only the
            // later one.
            _libraryEmbeddedPlaylists[GetEmbeddedPlaylistKey(playlist)] = playlist;
        }

        return playlists.Length;
    }

    private void RefreshLibraryAfterPlaylistChange()
    {
        // The smart playlist catalog is invalidated before the associated playlists are gathered
        // again.
        _smartPlaylistService.InvalidateCatalog();
        RefreshAssociatedLibraryPlaylists();
        // Re-rendered only while the library's media list is the view shown.
        if (!IsLibraryGenreListVisible)
        {
            return;
        }

        // Filter choices are refreshed before rendering, because the playlist names offered under
        // the "Playlists" criterion may have changed.
        UpdateLibraryFilterValueChoices();
        _libraryVirtualColumns = -1;
        RenderFilteredLibraryItems(preserveScrollPosition: true);
    }

    private static string GetEmbeddedPlaylistKey(CustomPlaylistData playlist)
    {
        return "playlist://" + playlist.Id;
    }

    private IEnumerable<CustomPlaylistData> GetOrderedCustomPlaylists()
    {
        IEnumerable<CustomPlaylistData> playlists = _customPlaylists;
        IOrderedEnumerable<CustomPlaylistData> ordered = _customPlaylistOverviewSortKey switch
        {
            "library" => _customPlaylistOverviewSortDescending
                ? playlists
                    .OrderByDescending(
                        item => string.IsNullOrWhiteSpace(item.LibraryName)
                            ? "\uFFFF"
                            : item.LibraryName,
                        NaturalTextComparer.Instance)
                    .ThenByDescending(item => item.Name, NaturalTextComparer.Instance)
                : playlists
                    .OrderBy(
                        item => string.IsNullOrWhiteSpace(item.LibraryName)
                            ? "\uFFFF"
                            : item.LibraryName,
                        NaturalTextComparer.Instance)
                    .ThenBy(item => item.Name, NaturalTextComparer.Instance),
            "date" => _customPlaylistOverviewSortDescending
                ? playlists.OrderByDescending(GetCustomPlaylistCreatedUtc)
                    .ThenBy(item => item.Name, NaturalTextComparer.Instance)
                : playlists.OrderBy(GetCustomPlaylistCreatedUtc)
                    .ThenBy(item => item.Name, NaturalTextComparer.Instance),
            "modified" => _customPlaylistOverviewSortDescending
                ? playlists.OrderByDescending(GetCustomPlaylistModifiedUtc)
                    .ThenBy(item => item.Name, NaturalTextComparer.Instance)
                : playlists.OrderBy(GetCustomPlaylistModifiedUtc)
                    .ThenBy(item => item.Name, NaturalTextComparer.Instance),
            "count" => _customPlaylistOverviewSortDescending
                ? playlists.OrderByDescending(item => GetCustomPlaylistMediaItems(item).Count)
                    .ThenBy(item => item.Name, NaturalTextComparer.Instance)
                : playlists.OrderBy(item => GetCustomPlaylistMediaItems(item).Count)
                    .ThenBy(item => item.Name, NaturalTextComparer.Instance),
            _ => _customPlaylistOverviewSortDescending
                ? playlists.OrderByDescending(item => item.Name, NaturalTextComparer.Instance)
                : playlists.OrderBy(item => item.Name, NaturalTextComparer.Instance)
        };
        // LINQ ordering is deferred, so the sort, including the media count lookups, runs when the
        // caller enumerates, here at ToArray.
        return ordered;
    }

    private static DateTime GetCustomPlaylistCreatedUtc(CustomPlaylistData playlist)
    {
        // An unset date maps to DateTime.MinValue, so such playlists come first in ascending date
        // order.
        return playlist.CreatedUtc == default ? DateTime.MinValue : playlist.CreatedUtc.ToUniversalTime();
    }

    private static DateTime GetCustomPlaylistModifiedUtc(CustomPlaylistData playlist)
    {
        // Falls back to the creation date when no modification date is set; with neither set, the
        // result is DateTime.MinValue.
        var value = playlist.ModifiedUtc == default ? playlist.CreatedUtc : playlist.ModifiedUtc;
        return value == default ? DateTime.MinValue : value.ToUniversalTime();
    }

    private FrameworkElement CreateCustomPlaylistCard(
        CustomPlaylistData playlist,
        bool inLibrary = false,
        int? libraryColumnsOverride = null)
    {
        // The override takes precedence over _libraryGridColumns. Embedded library cards use
        // poster dimensions, while overview cards use GetCustomPlaylistCardDimensions.
        var libraryColumns = libraryColumnsOverride ?? _libraryGridColumns;
        var (cardWidth, archiveHeight) = inLibrary
            ? GetLibraryPosterCardDimensions(libraryColumns)
            : GetCustomPlaylistCardDimensions();
        var cardContent = new StackPanel
        {
            Width = cardWidth,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var artworkSlot = CreateCustomPlaylistArtwork(playlist, cardWidth, archiveHeight);
        cardContent.Children.Add(artworkSlot);

        var textPanel = new Grid
        {
            Width = cardWidth,
            Margin = new Thickness(0, 2, 0, 2),
            VerticalAlignment = VerticalAlignment.Top
        };
        textPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        textPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var title = new TextBlock
        {
            Text = playlist.Name,
            Foreground = ThemeService.Brush("TextPrimaryShade023"),
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 60,
            VerticalAlignment = VerticalAlignment.Top
        };
        textPanel.Children.Add(title);
        // A pending smart playlist shows a progress text. Otherwise a playlist with no library
        // name shows its media count, and any other shows its library name.
        var subtitle = new TextBlock
        {
            Text = playlist.Kind == "SmartPlaylist" &&
                   _smartPlaylistService.IsPending(playlist.Id)
                ? "Calcul en cours…"
                : string.IsNullOrWhiteSpace(playlist.LibraryName)
                    ? LocalizationService.Format("{0} médias", GetCustomPlaylistMediaItems(playlist).Count)
                    : playlist.LibraryName,
            Foreground = ThemeService.Brush("TextSecondaryShade035"),
            FontSize = 10.5,
            Height = LibraryPosterYearHeight,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetRow(subtitle, 1);
        textPanel.Children.Add(subtitle);

        cardContent.Children.Add(textPanel);

        // The style is looked up on LibraryHome first, then on the window. Uid marks cards
        // embedded in the library, and Tag carries the playlist for the click handlers.
        var card = new Button
        {
            Style = LibraryHome?.FindResource("LibraryNavigationButton") as Style ??
                    TryFindResource("LibraryNavigationButton") as Style,
            Uid = inLibrary ? "LibraryEmbeddedPlaylistCard" : string.Empty,
            Width = cardWidth,
            Height = double.NaN,
            Padding = new Thickness(0),
            Margin = new Thickness(
                0,
                0,
                GetLibraryPosterCardRightMargin(libraryColumns),
                24),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Top,
            Content = cardContent,
            ToolTip = playlist.Name,
            Tag = playlist
        };
        ThemeService.SetIsCard(card, true);
        card.Click += CustomPlaylistCard_OnClick;
        // The overlay buttons are attached only when the artwork is a Grid; otherwise the card has
        // no play, select or options overlays.
        var playButton = CreateLibraryOverlayButton("▶", playlist,
            CustomPlaylistPlayButton_OnClick, 36);
        var selectButton = CreateLibraryOverlayButton(
            GetCustomPlaylistSelectionButtonContent(playlist),
            playlist,
            CustomPlaylistSelectionButton_OnClick,
            28,
            5,
            5,
            HorizontalAlignment.Left,
            VerticalAlignment.Top);
        ConfigureCustomPlaylistSelectionButton(selectButton);
        var optionsButton = CreateLibraryOverlayButton(
            "⋮",
            playlist,
            CustomPlaylistOptionsButton_OnClick,
            30,
            0,
            0,
            HorizontalAlignment.Right,
            VerticalAlignment.Top);
        // Replaces the margin set by CreateLibraryOverlayButton, inset 5 from the top and right.
        optionsButton.Margin = new Thickness(0, 5, 5, 0);
        if (artworkSlot is Grid artworkGrid)
        {
            artworkGrid.Children.Add(selectButton);
            artworkGrid.Children.Add(playButton);
            artworkGrid.Children.Add(optionsButton);
            SetLibraryOverlayVisibilityOnHover(
                artworkGrid,
                [selectButton, playButton, optionsButton]);
        }

        return card;
    }

    private (double Width, double Height) GetCustomPlaylistCardDimensions()
    {
        // Columns are clamped between 4 and LibraryGridColumnsMaximum, so a _libraryGridColumns of
        // 2 still sizes cards as if there were 4 columns.
        var columns = Math.Clamp(_libraryGridColumns, 4, LibraryGridColumnsMaximum);
        var card = GetLibraryPosterCardDimensions(
            columns,
            LibraryPlaylistsCardsScrollViewer,
            _customPlaylists.Count);
        return (card.Width, card.Height);
    }
}
