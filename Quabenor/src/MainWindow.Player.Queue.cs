using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    private void RefreshPlaylistCount()
    {
        if (PlaylistCountText is null)
        {
            return;
        }

        PlaylistCountText.Text = LocalizationService.Format("{0} éléments", Playlist.Count);
    }

    /// <summary>Selects the playing item in the queue panel and brings it into view.</summary>
    private void SelectCurrentPlaylistItem()
    {
        if (PlaylistList is null)
        {
            return;
        }

        if (_currentIndex < 0 || _currentIndex >= Playlist.Count)
        {
            PlaylistList.SelectedItem = null;
            return;
        }

        PlaylistItem item = Playlist[_currentIndex];
        PlaylistList.SelectedItem = item;
        PlaylistList.ScrollIntoView(item);
    }

    /// <summary>
    /// While an item is dragged near the top or bottom edge of the queue, the list scrolls one
    /// line per timer tick toward that edge.
    /// </summary>
    private void ScrollPlaylistForDrag()
    {
        if (!_playlistDragging || FindVisualDescendant<ScrollViewer>(PlaylistList) is not { } scrollViewer)
        {
            return;
        }

        const double edge = 28;
        double y = Mouse.GetPosition(PlaylistList).Y;
        if (y < edge)
        {
            scrollViewer.LineUp();
        }
        else if (y > PlaylistList.ActualHeight - edge)
        {
            scrollViewer.LineDown();
        }
    }

    /// <summary>
    /// Moves the dragged (selected) item to the row under the pointer. The playing index follows
    /// the playing item, so playback is not disturbed.
    /// </summary>
    private void MovePlaylistItemWithMouse(Point position)
    {
        if (!_playlistDragging || PlaylistList.SelectedItem is not PlaylistItem dragged)
        {
            return;
        }

        int from = Playlist.IndexOf(dragged);
        if (from < 0 || PlaylistList.InputHitTest(position) is not DependencyObject hit
            || ItemsControl.ContainerFromElement(PlaylistList, hit) is not ListBoxItem container
            || container.DataContext is not PlaylistItem target)
        {
            return;
        }

        int to = Playlist.IndexOf(target);
        if (to < 0 || to == from)
        {
            return;
        }

        PlaylistItem? playing = _currentIndex >= 0 && _currentIndex < Playlist.Count ? Playlist[_currentIndex] : null;
        Playlist.Move(from, to);
        if (playing is not null)
        {
            _currentIndex = Playlist.IndexOf(playing);
        }

        PlaylistList.SelectedItem = dragged;
        PlaylistList.ScrollIntoView(dragged);
    }
}
