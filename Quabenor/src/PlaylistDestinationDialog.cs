using System.Windows;
using System.Windows.Controls;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// Asks, for each playlist, the library it will be shown in, so that it stays reachable while the
/// Playlists navigation is hidden. Every playlist starts on the first library.
/// </summary>
internal sealed class PlaylistDestinationDialog : Window
{
    private readonly IReadOnlyList<(CustomPlaylistData Playlist, ComboBox Library)> _rows;

    internal PlaylistDestinationDialog(IReadOnlyList<CustomPlaylistData> playlists, IReadOnlyList<MediaLibraryData> libraries)
    {
        Width = 460;
        var body = new StackPanel();
        body.Children.Add(DialogLayout.Text(LocalizationService.Get("La navigation Playlists est masquée. Choisissez la médiathèque où chaque playlist sera affichée."), secondary: true));
        var choices = libraries.Select(library => (library.Name, library.Name)).ToArray();
        _rows = playlists.Select(playlist =>
        {
            var combo = DialogLayout.ComboBox();
            DialogLayout.Fill(combo, choices, playlist.LibraryName);
            body.Children.Add(DialogLayout.Field(playlist.Name, combo));
            return (playlist, combo);
        }).ToArray();
        var cancel = DialogLayout.Button("Annuler", () => DialogResult = false);
        cancel.IsCancel = true;
        DialogLayout.Frame(this, "Emplacement des playlists", body, cancel, DialogLayout.Button("Valider", () => DialogResult = true, accent: true));
    }

    /// <summary>
    /// The library name chosen for each playlist.
    /// </summary>
    internal Dictionary<CustomPlaylistData, string> Destinations =>
        _rows.Where(row => row.Library.SelectedValue is string)
            .ToDictionary(row => row.Playlist, row => (string)row.Library.SelectedValue);
}
