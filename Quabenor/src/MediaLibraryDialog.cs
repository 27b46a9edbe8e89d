using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// Creates a media library, or edits one: name, kind, cover symbol, metadata language, automatic
/// synchronization and its folders. Result is a new object; the library passed in is not changed.
/// LastFolderPath is the folder last chosen in the picker, kept even when the dialog is cancelled.
/// </summary>
internal sealed class MediaLibraryDialog : Window
{
    internal static readonly (string Key, string Label)[] Types =
    [
        ("movie", "Films"), ("animated-movie", "Films d’animation"), ("documentary", "Documentaires"),
        ("tv", "Séries"), ("anime", "Animés"), ("other-series", "Autres séries"),
        ("other-video", "Autres vidéos"), ("music", "Musique")
    ];

    internal static readonly (string Key, string Label)[] Languages =
    [
        ("system", "Langue du système"), ("fr-FR", "Français"), ("en-US", "Anglais"), ("es-ES", "Espagnol"),
        ("de-DE", "Allemand"), ("it-IT", "Italien"), ("ja-JP", "Japonais")
    ];

    private readonly IReadOnlyList<MediaLibraryData> _otherLibraries;
    private readonly MediaLibraryData? _existing;
    private readonly TextBox _name;
    private readonly ComboBox _type = DialogLayout.ComboBox();
    private readonly TextBox _cover;
    private readonly ComboBox _language = DialogLayout.ComboBox();
    private readonly CheckBox _autoSynchronize;
    private readonly ListBox _folders = new() { MinHeight = 90, MaxHeight = 180 };
    private readonly TextBlock _error = DialogLayout.Text(string.Empty, secondary: true);

    internal MediaLibraryDialog(string? lastFolderPath, IReadOnlyList<MediaLibraryData> otherLibraries, MediaLibraryData? library = null)
    {
        Width = 520;
        LastFolderPath = lastFolderPath;
        _otherLibraries = otherLibraries;
        _existing = library;
        _name = DialogLayout.TextBox(library?.Name);
        DialogLayout.Fill(_type, Types, LibraryMediaTypePolicy.EditorKey(library?.Type));
        _cover = DialogLayout.TextBox(library?.Cover);
        DialogLayout.Fill(_language, Languages, library?.Language);
        _autoSynchronize = DialogLayout.CheckBox("Synchroniser automatiquement les nouveaux fichiers", library?.AutoSynchronize ?? true);
        foreach (var folder in library?.Folders ?? []) _folders.Items.Add(folder);

        var folderButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        folderButtons.Children.Add(DialogLayout.Button("Ajouter un dossier…", AddFolder));
        var remove = DialogLayout.Button("Retirer", () =>
        {
            if (_folders.SelectedItem is not null) _folders.Items.Remove(_folders.SelectedItem);
        });
        remove.Margin = new Thickness(8, 0, 0, 0);
        folderButtons.Children.Add(remove);
        var folders = new StackPanel();
        folders.Children.Add(_folders);
        folders.Children.Add(folderButtons);

        var body = new StackPanel();
        body.Children.Add(DialogLayout.Field("Nom", _name));
        body.Children.Add(DialogLayout.Field("Type de contenu", _type));
        body.Children.Add(DialogLayout.Field("Symbole (facultatif)", _cover));
        body.Children.Add(DialogLayout.Field("Langue des informations", _language));
        body.Children.Add(_autoSynchronize);
        body.Children.Add(DialogLayout.Field("Dossiers", folders));
        body.Children.Add(_error);
        var cancel = DialogLayout.Button("Annuler", () => DialogResult = false);
        cancel.IsCancel = true;
        DialogLayout.Frame(this, library is null ? "Nouvelle médiathèque" : "Modifier la médiathèque", body,
            cancel, DialogLayout.Button(library is null ? "Créer" : "Enregistrer", Confirm, accent: true));
        Loaded += (_, _) => _name.Focus();
    }

    public string? LastFolderPath { get; private set; }
    public MediaLibraryData? Result { get; private set; }

    private void AddFolder()
    {
        var dialog = new OpenFolderDialog { Title = LocalizationService.Get("Choisir un dossier"), Multiselect = true };
        if (!string.IsNullOrWhiteSpace(LastFolderPath) && Directory.Exists(LastFolderPath)) dialog.InitialDirectory = LastFolderPath;
        if (dialog.ShowDialog(this) != true) return;
        foreach (var folder in dialog.FolderNames)
        {
            LastFolderPath = folder;
            if (!_folders.Items.Cast<string>().Contains(folder, StringComparer.OrdinalIgnoreCase)) _folders.Items.Add(folder);
        }
    }

    private void Confirm()
    {
        var folders = _folders.Items.Cast<string>().ToList();
        if (MediaLibraryValidation.Validate(_name.Text, folders, _otherLibraries) is { } error)
        {
            _error.Text = LocalizationService.Get(error);
            return;
        }
        Result = new MediaLibraryData
        {
            Name = _name.Text.Trim(),
            Type = _type.SelectedValue as string ?? "movie",
            Cover = string.IsNullOrWhiteSpace(_cover.Text) ? null : _cover.Text.Trim(),
            Language = _language.SelectedValue as string ?? "system",
            AutoSynchronize = _autoSynchronize.IsChecked == true,
            Folders = folders,
            // The settings edited elsewhere travel with the edited library.
            NavigationId = _existing?.NavigationId ?? string.Empty,
            Visibility = _existing?.Visibility,
            CertificationCountry = _existing?.CertificationCountry,
            UseOriginalTitles = _existing?.UseOriginalTitles ?? false,
            ArtworkLanguagePreference = _existing?.ArtworkLanguagePreference,
            HideSingleSeason = _existing?.HideSingleSeason ?? false,
            Files = _existing?.Files.ToList() ?? []
        };
        DialogResult = true;
    }
}

/// <summary>
/// What a library needs before it is saved.
/// </summary>
internal static class MediaLibraryValidation
{
    /// <summary>
    /// The reason a library cannot be saved, or null when it can: it needs a name that no other
    /// library uses (ignoring case) and at least one folder.
    /// </summary>
    internal static string? Validate(string name, IReadOnlyCollection<string> folders, IEnumerable<MediaLibraryData> otherLibraries)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Entrez un nom de médiathèque.";
        if (otherLibraries.Any(other => string.Equals(other.Name?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)))
            return "Une autre médiathèque porte déjà ce nom.";
        if (folders.Count == 0) return "Ajoutez au moins un dossier.";
        return null;
    }
}
