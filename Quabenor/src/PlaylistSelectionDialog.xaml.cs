/*
 * Shows the given playlists as check boxes, sorted by name with a natural comparer, and hands back
 * the checked ones through SelectedPlaylists. Each check box stores its playlist in Tag, so the
 * selection is read back from the controls rather than tracked separately. Confirm sets a true
 * result only when at least one box is checked, while cancel and close set false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class PlaylistSelectionDialog : Window
{
    /// <summary>
    /// Check boxes in display order; SelectedPlaylists reads only from this list.
    /// </summary>
    private readonly List<CheckBox> _playlistChecks = new();

    public PlaylistSelectionDialog(IEnumerable<CustomPlaylistData> playlists)
    {
        InitializeComponent();
        LocalizationService.ApplyToWindow(this);

        // Null entries and smart playlists are dropped before sorting.
        foreach (var playlist in playlists
                     .Where(item => item != null && item.Kind != "SmartPlaylist")
                     .OrderBy(item => item.Name, NaturalTextComparer.Instance))
        {
            // A non-blank library name is appended after a bullet, e.g. "Mix  •  Home".
            var label = string.IsNullOrWhiteSpace(playlist.LibraryName)
                ? playlist.Name
                : playlist.Name + "  •  " + playlist.LibraryName;
            var check = new CheckBox
            {
                Content = label,
                Tag = playlist,
                IsChecked = false,
                Style = (Style)FindResource("FuseSettingsToggle"),
                Margin = new Thickness(0, 2, 0, 2),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            _playlistChecks.Add(check);
            PlaylistOptionsPanel.Children.Add(check);
        }

        // With nothing listed, the empty-state text shows and Confirm stays disabled.
        if (_playlistChecks.Count == 0)
        {
            EmptyStateText.Visibility = Visibility.Visible;
            ConfirmButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// Rebuilt on every read.
    /// </summary>
    public IReadOnlyList<CustomPlaylistData> SelectedPlaylists
        => _playlistChecks
            .Where(check => check.IsChecked == true)
            .Select(check => check.Tag)
            .OfType<CustomPlaylistData>()
            .ToArray();

    private void ConfirmButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Keeps the dialog open when nothing is checked.
        if (SelectedPlaylists.Count == 0)
        {
            return;
        }

        DialogResult = true;
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        => DialogResult = false;

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        => DialogResult = false;

    private void TitleBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        DragMove();
        // Marked handled so the press does not route further after the drag.
        e.Handled = true;
    }
}
