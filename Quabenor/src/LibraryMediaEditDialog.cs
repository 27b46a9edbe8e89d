using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using FusePlayer.Controls;
using FusePlayer.Models;
using FusePlayer.Services;
using FusePlayer.Windows;

namespace FusePlayer;

/// <summary>
/// Edits how a library media is shown: titles, overview, year, rating, poster and backdrop. Images
/// come from a file or, when offered, from the TMDB images of the media. Result holds the edited
/// values once the dialog returns true; nothing is saved here.
/// </summary>
internal sealed class LibraryMediaEditDialog : Window
{
    private readonly TmdbMediaMetadata _metadata;
    private readonly TmdbMetadataService _tmdb;
    private readonly int? _season;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly TextBox _displayTitle;
    private readonly TextBox _sortTitle;
    private readonly TextBox _overview;
    private readonly TextBox _releaseYear;
    private readonly TextBox _contentRating;
    private readonly TextBlock _poster = DialogLayout.Text(string.Empty, secondary: true);
    private readonly TextBlock _backdrop = DialogLayout.Text(string.Empty, secondary: true);
    private readonly TextBlock _status = DialogLayout.Text(string.Empty, secondary: true);
    private string? _posterPath;
    private string? _backdropPath;

    /// <param name="season">The season whose images the gallery offers, or null for the media's own.</param>
    /// <param name="offerOnlineArtwork">Whether the TMDB images of the media can be chosen.</param>
    internal LibraryMediaEditDialog(TmdbMediaMetadata metadata, string path, string? libraryName, TmdbMetadataService tmdb,
        string representedLocationPath, int? season, bool offerOnlineArtwork)
    {
        Width = 720;
        _metadata = metadata;
        _tmdb = tmdb;
        _season = season;
        _posterPath = metadata.PosterLocalPath;
        _backdropPath = metadata.BackdropLocalPath;
        _displayTitle = DialogLayout.TextBox(metadata.DisplayTitle);
        _sortTitle = DialogLayout.TextBox(metadata.SortTitle);
        _overview = DialogLayout.TextBox(metadata.Overview);
        _overview.AcceptsReturn = true;
        _overview.TextWrapping = TextWrapping.Wrap;
        _overview.MinHeight = 110;
        _overview.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _releaseYear = DialogLayout.TextBox(metadata.ReleaseYear);
        _contentRating = DialogLayout.TextBox(metadata.ContentRating);

        var body = new StackPanel();
        var context = DialogLayout.Text(string.IsNullOrWhiteSpace(libraryName) ? representedLocationPath : libraryName + " — " + representedLocationPath, secondary: true);
        context.ToolTip = path;
        body.Children.Add(context);
        body.Children.Add(DialogLayout.Field("Titre affiché", _displayTitle));
        body.Children.Add(DialogLayout.Field("Titre de tri", _sortTitle));
        body.Children.Add(DialogLayout.Field("Résumé", _overview));
        body.Children.Add(DialogLayout.Field("Année", _releaseYear));
        body.Children.Add(DialogLayout.Field("Classification", _contentRating));
        body.Children.Add(DialogLayout.Field("Affiche", ImageRow(backdrop: false)));
        body.Children.Add(_poster);
        body.Children.Add(DialogLayout.Field("Image de fond", ImageRow(backdrop: true)));
        body.Children.Add(_backdrop);
        if (offerOnlineArtwork && ArtworkId() is { } id)
        {
            var gallery = new ArtworkOptionsGallery { Height = 270 };
            gallery.Configure(tmdb, id, ArtworkType(), season, _lifetime.Token, Stopwatch.GetTimestamp());
            gallery.StatusChanged += status => _status.Text = status;
            gallery.ChoiceRequested += option => _ = UseOnlineArtworkAsync(option, id);
            body.Children.Add(DialogLayout.Field("Images TMDB", gallery));
            Loaded += async (_, _) =>
            {
                try
                {
                    gallery.SetOptions(season is { } number
                        ? await tmdb.LoadSeasonArtworkOptionsAsync(id, number, _lifetime.Token)
                        : await tmdb.LoadArtworkOptionsAsync(id, ArtworkType(), null, _lifetime.Token));
                }
                catch (OperationCanceledException) { }
                catch (Exception error) { _status.Text = LocalizationService.Get("Images TMDB indisponibles : ") + error.Message; }
            };
        }
        body.Children.Add(_status);
        Closed += (_, _) => _lifetime.Cancel();

        var cancel = DialogLayout.Button("Annuler", () => DialogResult = false);
        cancel.IsCancel = true;
        DialogLayout.Frame(this, "Modifier les informations", new ScrollViewer { Content = body, MaxHeight = 760, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            cancel, DialogLayout.Button("Enregistrer", Save, accent: true));
        UpdateImages();
    }

    public LibraryMediaEditResult? Result { get; private set; }

    // Episodes and seasons show the images of their series.
    private int? ArtworkId() => _metadata.MediaType is "episode" or "season" ? _metadata.SeriesTmdbId : _metadata.TmdbId > 0 ? _metadata.TmdbId : null;

    private string ArtworkType() => _metadata.MediaType is "movie" ? "movie" : "tv";

    private StackPanel ImageRow(bool backdrop)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(DialogLayout.Button("Choisir un fichier…", () => ChooseFile(backdrop)));
        var clear = DialogLayout.Button("Retirer", () =>
        {
            if (backdrop) _backdropPath = null; else _posterPath = null;
            UpdateImages();
        });
        clear.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(clear);
        return row;
    }

    private void ChooseFile(bool backdrop)
    {
        var dialog = new OpenFileDialog
        {
            Title = LocalizationService.Get(backdrop ? "Choisir une image de fond" : "Choisir une affiche"),
            Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp;*.webp",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        if (backdrop) _backdropPath = dialog.FileName; else _posterPath = dialog.FileName;
        UpdateImages();
    }

    private async Task UseOnlineArtworkAsync(TmdbArtworkOption option, int id)
    {
        _status.Text = LocalizationService.Get("Téléchargement de l’image…");
        try
        {
            var file = await _tmdb.LoadArtworkChoiceFileAsync(option, id, ArtworkType(), _season, 0, true,
                BackgroundWorkPriority.Visible, _lifetime.Token);
            if (option.IsBackdrop) _backdropPath = file.Path; else _posterPath = file.Path;
            _status.Text = string.Empty;
            UpdateImages();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { _status.Text = LocalizationService.Get("Téléchargement impossible : ") + error.Message; }
    }

    private void UpdateImages()
    {
        _poster.Text = _posterPath ?? LocalizationService.Get("Aucune affiche");
        _backdrop.Text = _backdropPath ?? LocalizationService.Get("Aucune image de fond");
    }

    private void Save()
    {
        // An empty display title falls back to the one shown before.
        var title = string.IsNullOrWhiteSpace(_displayTitle.Text) ? _metadata.DisplayTitle : _displayTitle.Text.Trim();
        Result = new LibraryMediaEditResult(title, _sortTitle.Text.Trim(), _overview.Text.Trim(),
            _releaseYear.Text.Trim(), _contentRating.Text.Trim(), _posterPath, _backdropPath);
        DialogResult = true;
    }
}
