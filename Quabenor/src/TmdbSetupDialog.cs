using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// The start-up offer to enable TMDB. TryShow waits, while the window stays open, until the user
/// pastes a token and enables it or skips; the caller then checks the token and keeps the window
/// open with SetBusy, closing it on success, or waits with WaitForRetry for the next choice after a
/// failure. A window closed with ✕ gives no result.
/// </summary>
internal sealed class TmdbSetupDialog : Window
{
    private readonly PasswordBox _token = new() { MinHeight = 30, Padding = new Thickness(6, 3, 6, 3) };
    private readonly TextBlock _status = DialogLayout.Text(string.Empty, secondary: true);
    private readonly Button _enable;
    private readonly Button _skip;
    private DispatcherFrame? _waiting;
    private bool _chosen;

    /// <summary>The token the user enabled; empty when the offer was skipped.</summary>
    internal string Token { get; private set; } = string.Empty;

    private TmdbSetupDialog()
    {
        Width = 520;
        var body = new StackPanel();
        body.Children.Add(DialogLayout.Text(LocalizationService.Get(
            "Quabenor utilise TMDB pour les affiches, les résumés et les distributions. Collez votre jeton de lecture de l’API TMDB.")));
        body.Children.Add(DialogLayout.Field("Jeton de lecture de l’API", _token));
        body.Children.Add(_status);
        _enable = DialogLayout.Button("Activer", Enable, accent: true);
        _skip = DialogLayout.Button("Plus tard", Skip);
        _skip.IsCancel = true;
        DialogLayout.Frame(this, "TMDB", body, _skip, _enable);
        Loaded += (_, _) => _token.Focus();
        Closed += (_, _) => EndWait();
    }

    /// <summary>
    /// Shows the offer over the owner and returns once the user has chosen; null when the window
    /// was closed without a choice.
    /// </summary>
    internal static TmdbSetupDialog? TryShow(Window owner)
    {
        var dialog = new TmdbSetupDialog { Owner = owner };
        dialog._waiting = new DispatcherFrame();
        dialog.Show();
        Dispatcher.PushFrame(dialog._waiting);
        return dialog._chosen ? dialog : null;
    }

    /// <summary>Locks the inputs while the token is checked and shows the message given.</summary>
    internal void SetBusy(bool busy, string message)
    {
        _token.IsEnabled = !busy;
        _enable.IsEnabled = !busy;
        _skip.IsEnabled = !busy;
        _status.Text = message;
    }

    /// <summary>
    /// After a failed check, waits as TryShow does for the next token or a skip; false when the
    /// window was closed without a choice.
    /// </summary>
    internal bool WaitForRetry()
    {
        if (!IsVisible) return false;
        _chosen = false;
        _waiting = new DispatcherFrame();
        Dispatcher.PushFrame(_waiting);
        return _chosen;
    }

    /// <summary>An empty token is refused here, and the wait goes on for the next choice.</summary>
    private void Enable()
    {
        if (_token.Password.Trim().Length == 0)
        {
            _status.Text = LocalizationService.Get("Saisissez un jeton de lecture TMDB.");
            return;
        }
        Token = _token.Password.Trim();
        _chosen = true;
        EndWait();
    }

    private void Skip()
    {
        Token = string.Empty;
        _chosen = true;
        Close();
    }

    private void EndWait()
    {
        if (_waiting is null) return;
        _waiting.Continue = false;
        _waiting = null;
    }
}
