using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// Creates a playlist, or edits an existing one: its name, the library it belongs to, whether it
/// shows inside that library, its image, and for a new playlist whether it is a smart playlist
/// with rules. The kind of an existing playlist cannot change.
/// </summary>
internal sealed class PlaylistCreationDialog : Window
{
    private readonly CustomPlaylistData? _existing;
    private readonly TextBox _name;
    private readonly ComboBox _library = DialogLayout.ComboBox();
    private readonly CheckBox _showInLibrary;
    private readonly RadioButton _normal = new() { Margin = new Thickness(0, 2, 0, 2) };
    private readonly RadioButton _smart = new() { Margin = new Thickness(0, 2, 0, 2) };
    private readonly Button _rules;
    private readonly TextBlock _image = DialogLayout.Text(string.Empty, secondary: true);
    private readonly TextBlock _error = DialogLayout.Text(string.Empty, secondary: true);

    internal PlaylistCreationDialog(List<MediaLibraryData> libraries, CustomPlaylistData? playlist)
    {
        Width = 480;
        _existing = playlist;
        SmartRules = playlist?.SmartRules;
        CustomImagePath = playlist?.CustomImagePath;
        _name = DialogLayout.TextBox(playlist?.Name);
        // The empty key stands for "no library"; names are the keys because playlists name their
        // library.
        DialogLayout.Fill(_library,
            new[] { (string.Empty, "Aucune médiathèque") }.Concat(libraries.Select(library => (library.Name, library.Name))),
            playlist?.LibraryName ?? string.Empty);
        _showInLibrary = DialogLayout.CheckBox("Afficher dans la médiathèque", playlist?.ShowInLibrary ?? false);
        _library.SelectionChanged += (_, _) => UpdateLibraryChoice();

        _normal.Content = LocalizationService.Get("Playlist");
        _smart.Content = LocalizationService.Get("Playlist intelligente");
        _normal.IsChecked = playlist?.Kind != "SmartPlaylist";
        _smart.IsChecked = playlist?.Kind == "SmartPlaylist";
        _normal.IsEnabled = _smart.IsEnabled = playlist is null;
        _rules = DialogLayout.Button("Règles…", EditRules);
        _rules.HorizontalAlignment = HorizontalAlignment.Left;
        _smart.Checked += (_, _) => _rules.IsEnabled = true;
        _normal.Checked += (_, _) => _rules.IsEnabled = false;
        _rules.IsEnabled = _smart.IsChecked == true;

        var image = new StackPanel { Orientation = Orientation.Horizontal };
        image.Children.Add(DialogLayout.Button("Choisir…", ChooseImage));
        var clear = DialogLayout.Button("Retirer", () => { CustomImagePath = null; UpdateImageText(); });
        clear.Margin = new Thickness(8, 0, 0, 0);
        image.Children.Add(clear);

        var body = new StackPanel();
        body.Children.Add(DialogLayout.Field("Nom", _name));
        body.Children.Add(DialogLayout.Field("Médiathèque", _library));
        body.Children.Add(_showInLibrary);
        body.Children.Add(_normal);
        body.Children.Add(_smart);
        body.Children.Add(_rules);
        body.Children.Add(DialogLayout.Field("Image", image));
        body.Children.Add(_image);
        body.Children.Add(_error);
        var cancel = DialogLayout.Button("Annuler", () => DialogResult = false);
        cancel.IsCancel = true;
        DialogLayout.Frame(this, playlist is null ? "Nouvelle playlist" : "Modifier la playlist", body,
            cancel, DialogLayout.Button(playlist is null ? "Créer" : "Enregistrer", Confirm, accent: true));
        UpdateLibraryChoice();
        UpdateImageText();
        Loaded += (_, _) => _name.Focus();
    }

    public string PlaylistName { get; private set; } = string.Empty;
    public string? SelectedLibraryName => _library.SelectedValue as string is { Length: > 0 } name ? name : null;
    public bool ShowInLibrary => SelectedLibraryName is not null && _showInLibrary.IsChecked == true;
    public string? CustomImagePath { get; private set; }
    public string PlaylistKind => _existing?.Kind is { Length: > 0 } kind ? kind : _smart.IsChecked == true ? "SmartPlaylist" : "Normal";
    public SmartPlaylistRuleGroup? SmartRules { get; private set; }

    /// <summary>
    /// The trimmed name, or null with the reason when it cannot be used.
    /// </summary>
    internal static string? ValidateName(string? text, out string error)
    {
        var name = (text ?? string.Empty).Trim();
        error = name.Length == 0 ? "Entrez un nom de playlist." : string.Empty;
        return name.Length == 0 ? null : name;
    }

    private void UpdateLibraryChoice()
    {
        // Showing inside a library needs a library.
        _showInLibrary.IsEnabled = SelectedLibraryName is not null;
    }

    private void UpdateImageText()
        => _image.Text = string.IsNullOrWhiteSpace(CustomImagePath) ? LocalizationService.Get("Image automatique") : CustomImagePath;

    private void ChooseImage()
    {
        var dialog = new OpenFileDialog
        {
            Title = LocalizationService.Get("Choisir une image"),
            Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp;*.webp",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        CustomImagePath = dialog.FileName;
        UpdateImageText();
    }

    private void EditRules()
    {
        var dialog = new SmartPlaylistRulesDialog(SmartRules) { Owner = this };
        if (dialog.ShowDialog() == true) SmartRules = dialog.Rules;
    }

    private void Confirm()
    {
        if (ValidateName(_name.Text, out var error) is not { } name)
        {
            _error.Text = LocalizationService.Get(error);
            return;
        }
        PlaylistName = name;
        // A smart playlist without edited rules starts from the editor's default group.
        if (PlaylistKind == "SmartPlaylist") SmartRules ??= SmartPlaylistService.NewGroup();
        DialogResult = true;
    }
}
