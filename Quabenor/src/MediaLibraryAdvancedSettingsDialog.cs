using System.Windows;
using System.Windows.Controls;
using FusePlayer.Models;

namespace FusePlayer;

/// <summary>
/// The library settings applied as the caller saves them.
/// </summary>
internal sealed record MediaLibraryAdvancedSettingsResult(
    string? Visibility,
    string? CertificationCountry,
    bool UseOriginalTitles,
    string? ArtworkLanguagePreference,
    bool HideSingleSeason);

/// <summary>
/// The less common settings of one library: where it is shown, the country of its age ratings,
/// original titles, the language of its artwork and single-season series. Result is set on save;
/// the library itself is not changed.
/// </summary>
internal sealed class MediaLibraryAdvancedSettingsDialog : Window
{
    // An empty key stores null: shown everywhere, the country of the application settings, the
    // library's own language.
    internal static readonly (string Key, string Label)[] Visibilities =
    [
        ("", "Partout"), ("no-home", "Masquer de l’accueil"),
        ("no-home-search", "Masquer de l’accueil et de la recherche"), ("none", "Masquer partout")
    ];

    internal static readonly (string Key, string Label)[] Countries =
    [
        ("", "Pays des paramètres"), ("US", "États-Unis"), ("CA", "Canada"), ("GB", "Royaume-Uni"),
        ("FR", "France"), ("ES", "Espagne"), ("DE", "Allemagne"), ("JP", "Japon")
    ];

    internal static readonly (string Key, string Label)[] ArtworkLanguages =
    [
        ("library", "Langue de la médiathèque"), ("fr", "Français"), ("en", "Anglais"), ("es", "Espagnol"),
        ("ja", "Japonais"), ("de", "Allemand"), ("it", "Italien"), ("pt", "Portugais"), ("ko", "Coréen"), ("zh", "Chinois")
    ];

    private readonly ComboBox _visibility = DialogLayout.ComboBox();
    private readonly ComboBox _country = DialogLayout.ComboBox();
    private readonly ComboBox _artworkLanguage = DialogLayout.ComboBox();
    private readonly CheckBox _originalTitles;
    private readonly CheckBox _hideSingleSeason;

    internal MediaLibraryAdvancedSettingsDialog(MediaLibraryData library)
    {
        Width = 480;
        DialogLayout.Fill(_visibility, Visibilities, library.Visibility ?? "");
        DialogLayout.Fill(_country, Countries, library.CertificationCountry ?? "");
        DialogLayout.Fill(_artworkLanguage, ArtworkLanguages, library.ArtworkLanguagePreference ?? "library");
        _originalTitles = DialogLayout.CheckBox("Afficher les titres originaux", library.UseOriginalTitles);
        _hideSingleSeason = DialogLayout.CheckBox("Ouvrir directement les épisodes des séries à une seule saison", library.HideSingleSeason);

        var body = new StackPanel();
        body.Children.Add(DialogLayout.Text(library.Name));
        body.Children.Add(DialogLayout.Field("Affichage", _visibility));
        body.Children.Add(DialogLayout.Field("Pays des classifications", _country));
        body.Children.Add(DialogLayout.Field("Langue des affiches", _artworkLanguage));
        body.Children.Add(_originalTitles);
        body.Children.Add(_hideSingleSeason);
        var cancel = DialogLayout.Button("Annuler", () => DialogResult = false);
        cancel.IsCancel = true;
        DialogLayout.Frame(this, "Paramètres supplémentaires", body, cancel, DialogLayout.Button("Enregistrer", Save, accent: true));
    }

    public MediaLibraryAdvancedSettingsResult? Result { get; private set; }

    private void Save()
    {
        static string? Stored(ComboBox combo) => combo.SelectedValue as string is { Length: > 0 } value ? value : null;
        Result = new MediaLibraryAdvancedSettingsResult(
            Stored(_visibility),
            Stored(_country),
            _originalTitles.IsChecked == true,
            Stored(_artworkLanguage),
            _hideSingleSeason.IsChecked == true);
        DialogResult = true;
    }
}
