/*
 * Rebuilds a saved library navigation position from a LibraryNavigationState. It makes sure the
 * library home is showing, finds the library, and restores the grid settings. It then branches on
 * the page kind to open the playlist overview, one playlist, home, or the library, detail, season
 * and person views. Lookups of media path, TMDB metadata and person from the SQLite store run as
 * scheduled background work, and the code checks _isClosing again after each await. It returns
 * true only when the full position was reached; false means it stopped early, sometimes after
 * falling back to the plain library view or home.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Data.Sqlite;
using QRCoder;
using Microsoft.Win32;

namespace FusePlayer
{
    public partial class MainWindow : Window
    {
            private async Task<bool> RestoreNavigationAsync(LibraryNavigationState state)
            {
                if (!_isLibraryHomeVisible)
                {
                    EnterLibraryHome(false, false);
                }
                // A null key means no library is involved. A key that no longer matches a library
                // is a failure, and the code falls back to home.
                var library = NavigationLibrary(state.LibraryKey);
                if (state.LibraryKey != null && library == null)
                {
                    ShowLibraryHomeContent(false);
                    return false;
                }
                _libraryUsesGridView = state.GridView;
                // Saved column counts are kept in range: 2 becomes 4, and anything above
                // LibraryGridColumnsMaximum becomes that maximum. Playlist grids reuse the same
                // count.
                _libraryGridColumns = Math.Clamp(state.Columns, 4, LibraryGridColumnsMaximum);
                _playlistGridColumns = _libraryGridColumns;
                switch (state.Page)
                {
                    case NavigationPage.Playlists or NavigationPage.Playlist:
                        ShowLibraryPlaylistsContent();
                        if (state.Page == NavigationPage.Playlist)
                        {
                            // Playlist ids are matched without regard to case. A playlist that was
                            // deleted since the state was saved ends the restore.
                            var playlist = _customPlaylists.FirstOrDefault(
                                item => string.Equals(item.Id, state.PlaylistId, StringComparison.OrdinalIgnoreCase));
                            if (playlist == null)
                            {
                                return false;
                            }
                            OpenCustomPlaylistDetails(playlist);
                            // Sort and filter values are assigned after the playlist opens and
                            // before the control updates and card refresh, so those steps read the
                            // restored values.
                            _customPlaylistSortKey = state.Sort;
                            _customPlaylistSortDescending = state.Descending;
                            _customPlaylistMediaStatusKey = state.Filter;
                            _customPlaylistMediaFilterValue = state.FilterValue;
                            // Any saved value other than "list" falls back to "grid".
                            _customPlaylistMediaDisplayMode = state.PlaylistView == "list" ? "list" : "grid";
                            UpdateCustomPlaylistMediaFilterControls();
                            UpdateCustomPlaylistMediaViewControls();
                            RefreshCustomPlaylistMediaCards(null);
                        }
                        else
                        {
                            _customPlaylistOverviewSortKey = state.Sort;
                            _customPlaylistOverviewSortDescending = state.Descending;
                            // Only "list" and "row" are kept; any other value, null included,
                            // becomes "grid".
                            _playlistDisplayMode = state.PlaylistView is "list" or "row" ? state.PlaylistView : "grid";
                            UpdatePlaylistOverviewSortControls();
                            UpdatePlaylistDisplayControls(true);
                        }
                        break;
                    case NavigationPage.Home:
                        ShowLibraryHomeContent(false);
                        break;
                    default:
                        // The SQL work runs on the background scheduler. CanRestoreDetail is true
                        // for Details and Season, for Person only with a TMDB id, and for Library
                        // only with a media id that is not a series collection and has either no
                        // TMDB id or a person id. For example, a Library page with MediaId set,
                        // TmdbId 0 and no series collection can restore its detail.
                        var detailContext = await RunScheduled(() => (
                            MediaPath: state.MediaId == null ? null : SqliteMediaLibraryStore.FindMediaPath(state.MediaId),
                            Metadata: state.TmdbId > 0 ? SqliteMediaLibraryStore.LoadTmdbMedia(state.TmdbId) : null,
                            Person: state.PersonId > 0 ? SqliteMediaLibraryStore.LoadTmdbPerson(state.PersonId) : null,
                            CanRestoreDetail: state.Page is NavigationPage.Details or NavigationPage.Season
                                             || (state.Page == NavigationPage.Person && state.TmdbId > 0)
                                             || (state.Page == NavigationPage.Library && state.MediaId != null
                                                 && !state.IsSeriesCollection && (state.TmdbId <= 0 || state.PersonId > 0))
                        ), BackgroundResource.Sql, BackgroundWorkPriority.Interaction);
                        if (_isClosing)
                        {
                            return false;
                        }
                        if (library != null)
                        {
                            // The Library page always reloads its library. Other pages reload only
                            // when a different library is selected or no files are loaded.
                            if (state.Page is NavigationPage.Library)
                            {
                                await RestoreNavigationLibraryAsync(library, state);
                            }
                            else if (!ReferenceEquals(_selectedMediaLibrary, library) || _libraryAllFiles.Length == 0)
                            {
                                await RestoreNavigationLibraryAsync(library, state);
                            }
                        }
                        else
                        {
                            ShowLibraryHomeContent(false);
                        }
                        // The library may have been removed from _mediaLibraries during the awaits
                        // above. Restoring into a library that was removed would show stale
                        // content.
                        if (_isClosing || (library != null && !_mediaLibraries.Contains(library)))
                        {
                            return false;
                        }
                        if (state.Page != NavigationPage.Library)
                        {
                            SetLibraryGenreState(library, NavigationGenre(state));
                            // A detail page that cannot be restored falls back to the library
                            // listing and reports failure. Person pages go on, because they can
                            // open without a media detail.
                            if (!detailContext.CanRestoreDetail && state.Page != NavigationPage.Person)
                            {
                                if (library != null)
                                {
                                    await RestoreNavigationLibraryAsync(library, state);
                                }
                                return false;
                            }
                            // Person details, media selection and the episodes page are cleared
                            // before the detail opens, so no earlier view stays layered on top.
                            CloseLibraryPersonDetails(false);
                            ResetLibraryMediaSelection(true);
                            SetLibrarySeriesEpisodesPage(false);
                            if (detailContext.CanRestoreDetail && detailContext.MediaPath != null)
                            {
                                ShowLibraryMediaDetails(detailContext.MediaPath, detailContext.Metadata);
                                _synopsisDisclosure.RestoreExpanded(state.SynopsisExpanded);
                            }
                            if (state.Page == NavigationPage.Season)
                            {
                                // The series id comes from the metadata that
                                // ShowLibraryMediaDetails just loaded. A missing id or a null or
                                // negative season number ends the restore.
                                int seriesId = GetSeriesTmdbId(_libraryDetailMetadata);
                                if (seriesId <= 0 || state.SeasonNumber is null or < 0)
                                {
                                    return false;
                                }
                                OpenLibrarySeriesEpisodesPage(seriesId, state.SeasonNumber.Value);
                            }
                            else if (state.Page == NavigationPage.Person)
                            {
                                var detailCastMembers = detailContext.Metadata?.Cast;
                                var cast = detailCastMembers?.FirstOrDefault(item => item.TmdbId == state.PersonId);
                                // With neither a stored person record nor a matching cast entry
                                // there is nothing to show. The code falls back to the library, or
                                // to home when there is no library.
                                if (detailContext.Person == null && cast == null)
                                {
                                    if (library != null)
                                    {
                                        await RestoreNavigationLibraryAsync(library, state);
                                    }
                                    else
                                    {
                                        ShowLibraryHomeContent(false);
                                    }
                                    return false;
                                }
                                // A person page without a restorable detail hides the detail and
                                // clears its path and metadata, so the person view does not refer
                                // back to unrelated media.
                                if (!detailContext.CanRestoreDetail)
                                {
                                    HideLibraryMediaDetails();
                                    _libraryDetailMediaPath = null;
                                    _libraryDetailMetadata = null;
                                }
                                // This reuses the cast button click handler through a button
                                // created in code whose Tag holds the cast member. When there is
                                // no cast match, the member is built from detailContext.Person,
                                // which cannot be null here because of the check above.
                                LibraryCastButton_OnClick(new Button
                                {
                                    Tag = cast ?? new TmdbCastMemberMetadata
                                    {
                                        TmdbId = state.PersonId,
                                        Name = detailContext.Person.Name,
                                        ProfileLocalPath = detailContext.Person.ProfileLocalPath
                                    }
                                }, new RoutedEventArgs());
                                if (detailContext.Person != null)
                                {
                                    UpdateLibraryPersonDetails(detailContext.Person, _libraryPersonViewGeneration);
                                }
                                RestoreNavigationPersonPresentation(state);
                            }
                        }
                    break;
                }
                // An empty dispatcher call at Loaded priority lets layout finish before selection
                // and scroll are applied.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                if (_isClosing)
                {
                    return false;
                }
                // Saved selection and focus carry media ids that must be resolved to current keys.
                // The state is replaced by what the navigation history resolves on the SQL
                // resource.
                if (state.Selection.Any(item => !string.IsNullOrEmpty(item.MediaId)) || !string.IsNullOrEmpty(state.FocusedMediaId))
                {
                    state = await RunScheduled(
                        () => _navigationHistory.ResolveCurrentSelectionKeys(),
                        BackgroundResource.Sql,
                        BackgroundWorkPriority.Interaction);
                }
                RestoreNavigationSelection(state);
                RestoreNavigationScroll(state);
                return true;
            }
    }
}
