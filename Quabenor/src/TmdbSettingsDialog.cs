using System.Windows;
using System.Windows.Controls;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// Adds, replaces or removes the TMDB read token. A token is checked against TMDB before it is
/// stored; the dialog returns true once a token is saved or removed. Shown as a reminder, it also
/// lets the user stop the reminder.
/// </summary>
internal sealed class TmdbSettingsDialog : Window
{
    private readonly TmdbCredentialStore _credentials = new();
    private readonly PasswordBox _token = new() { MinHeight = 30, Padding = new Thickness(6, 3, 6, 3) };
    private readonly TextBlock _status = DialogLayout.Text(string.Empty, secondary: true);
    private readonly CheckBox? _stopReminder;
    private readonly Button _save;
    private readonly Button _remove;

    internal TmdbSettingsDialog(bool reminder)
    {
        Width = 520;
        var body = new StackPanel();
        body.Children.Add(DialogLayout.Text(LocalizationService.Get(
            "Quabenor utilise TMDB pour les affiches, les résumés et les distributions. Collez votre jeton de lecture de l’API TMDB.")));
        body.Children.Add(DialogLayout.Field("Jeton de lecture de l’API", _token));
        if (reminder)
        {
            _stopReminder = DialogLayout.CheckBox("Ne plus me le rappeler", TmdbReminderPreference.IsSuppressed);
            body.Children.Add(_stopReminder);
        }
        body.Children.Add(_status);
        _save = DialogLayout.Button("Enregistrer", () => _ = SaveAsync(), accent: true);
        _remove = DialogLayout.Button("Retirer le jeton", Remove);
        var close = DialogLayout.Button(reminder ? "Plus tard" : "Fermer", () => DialogResult = false);
        close.IsCancel = true;
        DialogLayout.Frame(this, "TMDB", body, _remove, close, _save);
        _remove.Visibility = _credentials.HasToken ? Visibility.Visible : Visibility.Collapsed;
        _status.Text = LocalizationService.Get(_credentials.HasToken ? "Un jeton est enregistré." : "Aucun jeton n’est enregistré.");
        // The reminder choice is kept however the dialog closes.
        Closed += (_, _) =>
        {
            if (_stopReminder is not null) TmdbReminderPreference.SetSuppressed(_stopReminder.IsChecked == true);
        };
        Loaded += (_, _) => _token.Focus();
    }

    private async Task SaveAsync()
    {
        _save.IsEnabled = false;
        _status.Text = LocalizationService.Get("Vérification du jeton…");
        try
        {
            var result = await TmdbMetadataService.SaveCredentialsAndValidateAsync(_token.Password);
            if (!IsLoaded) return;
            _status.Text = LocalizationService.Get(result.Message);
            if (result.Success) DialogResult = true;
        }
        finally
        {
            if (IsLoaded) _save.IsEnabled = true;
        }
    }

    private void Remove()
    {
        _credentials.Clear();
        DialogResult = true;
    }
}
