/*
 * Turns a saved LibraryNavigationState back into live data by looking up stored media ids in the
 * media repository to get their current file paths. LoadDetail gathers what a detail or person
 * page needs, and ResolveState rewrites the selection and focus paths.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FusePlayer.Models;
using FusePlayer.Services;
using Application = System.Windows.Application;
using ListBox = System.Windows.Controls.ListBox;
using MenuItem = System.Windows.Controls.MenuItem;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;

namespace FusePlayer;

public partial class MainWindow
{
    private sealed class NavigationRestoreScope
    {
        public LibraryNavigationState state;
        public MainWindow owner;

        internal bool IsRestoredPlaylist(CustomPlaylistData item)
        {
            return item.Id == state.PlaylistId;
        }

        internal (string, TmdbMediaMetadata, TmdbPersonMetadata, bool) LoadDetail()
        {
            // A stored media id takes precedence over the stored path. If the repository can't
            // find the id, the path is null, so no metadata loads and the final flag is false.
            string detailPath = !string.IsNullOrEmpty(state.MediaId)
                ? owner._mediaRepository.FindPath(state.MediaId)
                : state.DetailPath;
            TmdbMediaMetadata media = string.IsNullOrEmpty(detailPath)
                ? null
                : owner._mediaRepository.LoadForFiles(new[] { detailPath })
                                        .GetValueOrDefault(detailPath);
            // Person metadata is loaded only on the person page, using the first item of the
            // repository's result.
            TmdbPersonMetadata person = state.Page == NavigationPage.Person
                ? owner._mediaRepository.LoadPerson(state.PersonId, owner._interfaceLanguage)?.Item1
                : null;
            // The last value tells whether the detail file exists on disk at this moment.
            return (detailPath, media, person,
                    !string.IsNullOrEmpty(detailPath) && System.IO.File.Exists(detailPath));
        }

        internal bool IsRestoredPerson(TmdbCastMemberMetadata member)
        {
            return member.TmdbId == state.PersonId;
        }

        internal LibraryNavigationState ResolveState()
        {
            // The record copy keeps every other field. A focused id that can't be resolved leaves
            // FocusedMediaPath null.
            return state with
            {
                Selection = state.Selection
                    .Select(ResolveSelection)
                    .ToArray(),
                FocusedMediaPath = string.IsNullOrEmpty(state.FocusedMediaId)
                    ? state.FocusedMediaPath
                    : owner._mediaRepository.FindPath(state.FocusedMediaId)
            };
        }

        internal NavigationSelection ResolveSelection(NavigationSelection item)
        {
            // Unlike the focused path, an unresolved selection id becomes an empty path, not null.
            var selection = item with { Path = string.IsNullOrEmpty(item.MediaId)
                ? item.Path
                : owner._mediaRepository.FindPath(item.MediaId) ?? "" };
            return selection;
        }
    }
}
