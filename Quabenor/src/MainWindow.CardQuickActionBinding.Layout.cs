using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using FusePlayer.Controls;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    private sealed partial class CardQuickActionBinding
    {
        /// <summary>
        /// Bundles a button with its parent panel, child index, margin, alignments, grid cell and
        /// spans, layout transform and size.
        /// </summary>
        private sealed record Placement(
            Button Button,
            Panel Parent,
            int Index,
            Thickness Margin,
            HorizontalAlignment Horizontal,
            VerticalAlignment Vertical,
            int Row,
            int Column,
            int RowSpan,
            int ColumnSpan,
            Transform Transform,
            double Width,
            double Height);

        /// <summary>
        /// Sizes the corner buttons and the centre content from the surface's measured size. For
        /// example, with a width of 200, a height of 150 and 20 reserved: the centre cap is min(96,
        /// 80) = 80, available is 130, inset is 5, separator is 4, and corner is min(51, 58) = 51,
        /// which is then capped to 28.
        /// </summary>
        private void Layout()
        {
            if (_toolbar is null || _surface is null)
            {
                return;
            }
            var width = _surface.ActualWidth;
            // ActualWidth is 0 before the surface has been measured, and every size below would
            // then come out zero or negative, so nothing is laid out.
            if (width <= 0)
            {
                return;
            }
            // The centre area gets at most 48% of the width and never more than 80.
            var centerMaximum = Math.Min(width * 0.48, 80);
            // List mode, or a surface with no row definitions, uses the whole surface height. A
            // card grid uses only the height of the row that holds the toolbar.
            var height = _list || _surface.RowDefinitions.Count == 0
                ? _surface.ActualHeight
                : _surface.RowDefinitions[Grid.GetRow(_toolbar)].ActualHeight;
            if (height <= 0)
            {
                return;
            }
            // Reserves the height of the tallest non-hit-testable, bottom-aligned overlay with a
            // finite Height. DefaultIfEmpty(0) keeps Max from throwing when there is none, and
            // list mode reserves nothing.
            var reserved = _list
                ? 0.0
                : _surface.Children
                    .OfType<FrameworkElement>()
                    .Where(element => !element.IsHitTestVisible
                        && element.VerticalAlignment == VerticalAlignment.Bottom
                        && double.IsFinite(element.Height))
                    .Select(element => element.Height)
                    .DefaultIfEmpty(0)
                    .Max();
            // The 0.2 floor keeps the usable height positive when the reserved overlay is as tall
            // as, or taller than, the surface.
            var available = Math.Max(0.2, height - reserved);
            var inset = Math.Min(5.0, Math.Min(width, available) * 0.08);
            var separator = Math.Min(4.0, available * 0.08);
            // Corner is the side length for every corner button. It must fit beside half of the
            // width left around the centre area after the inset and separator, and within half of
            // the available height after two insets and the separator. It is clamped between 0.1
            // and 28.
            var corner = Math.Max(0.1, Math.Min(28.0, Math.Min(
                (width - centerMaximum) / 2 - inset - separator,
                (available - 2 * inset - separator) / 2)));
            // The bottom margin lifts the toolbar above the reserved overlay.
            _toolbar.Margin = new Thickness(0, 0, 0, reserved);
            foreach (var button in _ordered.Values)
            {
                // Scales each button from its declared Width to the corner size. For example, a
                // Width of 24 with a corner of 28 gives a uniform scale of about 1.167.
                var ratio = corner / button.Width;
                // A new transform is assigned only when the ratio differs, so repeated passes with
                // an unchanged size leave the existing transform in place.
                if (button.LayoutTransform is not ScaleTransform scale || scale.ScaleX != ratio)
                {
                    button.LayoutTransform = new ScaleTransform(ratio, ratio);
                }
                button.Margin = new Thickness(inset);
            }
            if (_listLeadingColumn is not null)
            {
                // The leading list column opens only when a left corner holds a button. It gets
                // the corner plus both insets, for example 28 + 2 × 5 = 38.
                var hasLeading = _ordered.Keys.Any(corner => corner is CardQuickActionCorner.TopLeft or CardQuickActionCorner.BottomLeft);
                _listLeadingColumn.Width = new GridLength(hasLeading ? corner + 2 * inset : 0);
            }
            if (_listTrailingColumn is not null)
            {
                // Same rule as the leading column, applied to the right-hand corners.
                var hasTrailing = _ordered.Keys.Any(corner => corner is CardQuickActionCorner.TopRight or CardQuickActionCorner.BottomRight);
                _listTrailingColumn.Width = new GridLength(hasTrailing ? corner + 2 * inset : 0);
            }
            if (!_list)
            {
                // Drops cached transforms for elements that are no longer children. ToArray
                // snapshots the keys so the dictionary is not changed while it is being
                // enumerated.
                foreach (var element in _centerTransforms.Keys.Where(element => !_surface.Children.Contains(element)).ToArray())
                {
                    _centerTransforms.Remove(element);
                }
                // Centre content is the viewed badge plus the original card buttons, excluding the
                // selection and menu buttons.
                foreach (var element in _surface.Children.OfType<FrameworkElement>().Where(element =>
                    Equals(element.Tag, "LibraryViewedBadge")
                    || element is Button native
                    && _original.Contains(native)
                    && native != _selection
                    && native != _menu))
                {
                    // Each element's transform is recorded only the first time it is seen, so the
                    // cache keeps the pre-scaling transform and never stores one of this method's
                    // scale transforms.
                    if (!_centerTransforms.ContainsKey(element))
                    {
                        _centerTransforms.Add(element, element.LayoutTransform);
                    }
                    if (double.IsFinite(element.Width))
                    {
                        // An element wider than the centre cap is scaled down uniformly, for
                        // example a Width of 120 with a cap of 80 gives 0.667. Otherwise its
                        // cached original transform is restored. Elements with no finite Width are
                        // left as they are.
                        element.LayoutTransform = element.Width > centerMaximum
                            ? new ScaleTransform(centerMaximum / element.Width, centerMaximum / element.Width)
                            : _centerTransforms[element];
                    }
                }
            }
        }

        /// <summary>
        /// Brings badges, icons, labels and colours up to date with the current watch, watchlist
        /// and hidden state.
        /// </summary>
        public void Refresh()
        {
            if (!_host.IsLoaded)
            {
                return;
            }
            // The plan joins the action id of each catalogue corner with '|'. A missing or
            // unavailable action becomes an empty slot, so plans can be compared as strings.
            var plan = string.Join('|',
                CardQuickActionCatalog.Corners
                    .Select(_owner._cardQuickActions.ActionAt)
                    .Select(id => id.Length > 0 && Available(id) ? id : ""));
            // In custom mode a changed corner plan is handed to Apply instead of being updated in
            // place, and nothing further runs here.
            if (_custom && plan != _plan)
            {
                Apply();
                return;
            }
            // For episode cards hosted in a Grid, the viewed badge follows the watched state:
            // every badge is removed when the episode is unwatched, and one is added when it is
            // watched and none exists yet.
            if (_menu.Tag is TmdbSeriesEpisodeMetadata && _host is Grid badgeHost && _path is not null)
            {
                var badges = badgeHost.Children.OfType<Grid>()
                    .Where(grid => Equals(grid.Tag, "LibraryViewedBadge"))
                    .ToArray();
                if (!_owner.IsLibraryMediaWatched(_path))
                {
                    foreach (var badge in badges)
                    {
                        badgeHost.Children.Remove(badge);
                    }
                }
                else if (badges.Length == 0)
                {
                    AddLibraryViewedBadge(badgeHost, LocalizationService.Get("Vu"));
                }
            }
            foreach (var action in _extra)
            {
                var id = action.Key;
                var button = action.Value;
                var label = CardQuickActionCatalog.Label(id);
                // Without a path, every extra button keeps its catalogue label and stays inactive.
                var active = false;
                if (_path is not null)
                {
                    if (id == "WatchStateToggle")
                    {
                        // Watched is tri-state. True and false pick the matching toggle label, and
                        // null (state unknown) gives a neutral label.
                        var watched = Watched();
                        active = watched == true;
                        label = watched == true ? "Marquer comme non vu"
                            : watched == false ? "Marquer comme vu" : "Modifier l’état Vu";
                    }
                    else if (id is "WatchlistToggle" or "HiddenToggle")
                    {
                        var state = _owner.GetMediaUserState(_path, _library, _metadata, _kind);
                        // The watchlist state comes from the user state record, while the hidden
                        // state is queried separately.
                        active = id == "WatchlistToggle" ? state.Watchlist : _owner.IsMediaHidden(_path, _library, _metadata, _kind);
                        label = id == "WatchlistToggle"
                            ? active ? "Retirer de À regarder" : "Ajouter à À regarder"
                            : active ? "Afficher de nouveau" : "Masquer";
                    }
                }
                // Reuses the button's existing icon control and creates one only when the content
                // is something else.
                if (button.Content is not FuseActionIcon quickIcon)
                {
                    quickIcon = new FuseActionIcon();
                    button.Content = quickIcon;
                }
                quickIcon.Icon = CardActionIconCatalog.Resolve(id, active);
                button.Foreground = ThemeService.Brush(active ? "IconAccentBrush" : "TextPrimary");
                // The same localized label serves as both the tooltip and the automation name.
                button.ToolTip = LocalizationService.Get(label);
                AutomationProperties.SetName(button, LocalizationService.Get(label));
                // Extra buttons are fully visible only while the pointer is over the host,
                // otherwise transparent.
                button.Opacity = _host.IsMouseOver ? 1 : 0;
            }
            // Layout runs here only in custom mode.
            if (_custom)
            {
                Layout();
            }
        }

        /// <summary>
        /// Tries the season sources in a fixed order: the menu tag's season metadata, a selection
        /// entry or home card entry on the menu tag, the selection button's entry, and finally the
        /// loaded metadata. The first one with a season number wins, and null means none has one.
        /// </summary>
        private (int SeriesId, int SeasonNumber)? SeasonIdentity()
        {
            if (_menu.Tag is TmdbSeriesSeasonMetadata current)
            {
                return (current.SeriesTmdbId, current.SeasonNumber);
            }
            if (_menu.Tag is LibrarySelectionEntry { SeasonNumber: { } selectedSeason } selected)
            {
                return (selected.SeriesTmdbId, selectedSeason);
            }
            if (_menu.Tag is LibraryHomeMediaEntry { SeasonNumber: { } card } cardEntry)
            {
                return (cardEntry.SeriesTmdbId, card);
            }
            if (_selection.Tag is LibrarySelectionEntry { SeasonNumber: { } selection } selectionEntry)
            {
                return (selectionEntry.SeriesTmdbId, selection);
            }
            if (_metadata?.SeasonNumber is { } loaded)
            {
                return (MainWindow.GetSeriesTmdbId(_metadata), loaded);
            }
            return null;
        }

        /// <summary>
        /// Returns null when there is no path or the state cannot be resolved.
        /// </summary>
        private bool? Watched()
        {
            if (_path is null)
            {
                return null;
            }
            if (_context == ContextMenuContext.Episode)
            {
                return _owner.IsLibraryMediaWatched(_path);
            }
            if (_context == ContextMenuContext.Season && SeasonIdentity() is var (seriesId, seasonNumber))
            {
                var paths = _owner.ResolveLibrarySeriesSeasonWatchedPaths(
                    seriesId, seasonNumber, _path, _library);
                // A season counts as watched only when every resolved path is watched. The
                // explicit empty check returns null, because All would return true for an empty
                // set.
                return paths.Length == 0 ? null : paths.All(_owner.IsLibraryMediaWatched);
            }
            return _owner.TryGetReadyLibraryMediaCardWatched(_path, _library, _metadata);
        }

        private void OnClick(object sender, RoutedEventArgs e)
        {
            // The event is marked handled before any checks, so the click does not bubble up to
            // the card even when it is ignored.
            e.Handled = true;
            if (sender is not Button { Tag: string id } || !Available(id))
            {
                return;
            }
            try
            {
                // Play tries a custom playlist first, then re-raises Click on the first original
                // button that is neither the selection nor the menu button, and only then opens
                // the media by path according to the context.
                if (id == "Play")
                {
                    if (_selection.Tag is CustomPlaylistData playlist)
                    {
                        _owner.PlayCustomPlaylist(playlist);
                    }
                    else if (_original.FirstOrDefault(button =>
                        button != _selection && button != _menu) is { } originalPrimary)
                    {
                        originalPrimary.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, originalPrimary));
                    }
                    else if (_path is not null)
                    {
                        if (_context == ContextMenuContext.Series)
                        {
                            _owner.OpenPrimaryLibraryMedia(_path, _library, _metadata);
                        }
                        else
                        {
                            _owner.OpenOrResumeLibraryMedia(_path, _library);
                        }
                    }
                }
                else if (_path is not null)
                {
                    if (id == "AddToPlaylist")
                    {
                        // Series-level media is added through the series' represented location.
                        // Other media uses the represented path, falling back to the path.
                        var location = _kind == LibrarySelectionKind.Series
                            && MainWindow.IsSeriesMedia(_metadata, _library)
                            ? _owner.ResolveSeriesRepresentedLocation(_representedPath ?? _path, _library)
                            : _representedPath ?? _path;
                        _owner.AddMediaLocationsToExistingPlaylists([location], false);
                    }
                    else if (id == "OpenLocation")
                    {
                        // A season tag on the menu resolves its location from the series id and
                        // season number. Otherwise the selection kind decides between the
                        // represented path, the raw path or a resolved media location.
                        var location = _menu.Tag is TmdbSeriesSeasonMetadata seasonTag
                            ? _owner.ResolveSeasonRepresentedLocation(
                                seasonTag.SeriesTmdbId, seasonTag.SeasonNumber)
                            : _kind switch
                            {
                                LibrarySelectionKind.Season => _representedPath ?? _path,
                                LibrarySelectionKind.Episode => _path,
                                _ => _owner.ResolveLibraryMediaRepresentedLocation(_path, _library, _metadata)
                            };
                        _owner.OpenLibraryMediaLocation(location);
                    }
                    else if (id == "WatchStateToggle")
                    {
                        // The same refresh callback is passed to every watch-state setter below.
                        Action refresh = () => _owner.RefreshQuickActionWatchPresentation(_path, _library);
                        if (_context == ContextMenuContext.Season && SeasonIdentity() is var (seriesId, seasonNumber))
                        {
                            _owner.SetLibrarySeriesSeasonWatched(
                                seriesId, seasonNumber, true,
                                refreshOverride: refresh,
                                referencePath: _path, libraryOverride: _library);
                        }
                        else if (_context == ContextMenuContext.Episode)
                        {
                            // Episodes and other cards are toggled to the opposite of their
                            // current watched state.
                            _owner.SetLibrarySeriesEpisodeWatched(
                                _path, !_owner.IsLibraryMediaWatched(_path), true,
                                true, refresh);
                        }
                        else
                        {
                            _owner.SetLibraryMediaWatchedState(
                                _path, !_owner.IsLibraryMediaCardWatched(_path, _library),
                                null, _library, true, true, refresh);
                        }
                    }
                    else
                    {
                        // Any other id is run by building a context menu with the user state
                        // actions and raising Click on the menu item with that id. If no item
                        // matches, nothing happens.
                        var menu = _owner.CreateQuabenorContextMenu((ContextMenuContext?)_context);
                        _owner.AddMediaUserStateActions(menu, _path, _library, _metadata, _kind);
                        ContextMenuConfigurationService.FindAction(menu, id)?
                            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                    }
                }
                // Refreshes after a successful action so the icons and labels reflect the new
                // state.
                Refresh();
            }
            catch (Exception ex)
            {
                // A failing action is logged with its id and exception type, and shown to the user
                // as a toast with the exception message instead of propagating.
                UiPerformanceTrace.Event(
                    "CARD_QUICK_ACTION_FAILED",
                    $"action={id} error={ex.GetType().Name}");
                _owner.ShowToast(LocalizationService.Format("Impossible d’exécuter le raccourci : {0}", ex.Message));
            }
        }
    }
}
