using System.Windows;
using System.Windows.Controls;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// What the availability dialog asks the window to do once it is closed.
/// </summary>
internal enum LocalAvailabilityDialogAction
{
    None,
    OpenTasks
}

/// <summary>
/// Shows which data of a media or a person is available locally, field by field, and offers to
/// synchronize what can be. The window refreshes it through UpdateResult while it is open.
/// </summary>
internal sealed class LocalAvailabilityDialog : Window
{
    private readonly Func<IReadOnlyList<LocalAvailabilityTarget>, Task> _synchronize;
    private readonly TextBox _details = new()
    {
        IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 360, BorderThickness = new Thickness(0),
        Background = System.Windows.Media.Brushes.Transparent, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };
    private readonly Button _synchronizeButton;

    internal LocalAvailabilityDialog(LocalAvailabilityResult result, string entityName,
        Func<IReadOnlyList<LocalAvailabilityTarget>, Task> synchronize)
    {
        Width = 560;
        Result = result;
        _synchronize = synchronize;
        _synchronizeButton = DialogLayout.Button("Synchroniser", Synchronize, accent: true);
        var body = new StackPanel();
        body.Children.Add(DialogLayout.Text(entityName));
        body.Children.Add(_details);
        var close = DialogLayout.Button("Fermer", () => DialogResult = false);
        close.IsCancel = true;
        DialogLayout.Frame(this, "Disponibilité locale", body,
            DialogLayout.Button("Voir les tâches", () => { RequestedAction = LocalAvailabilityDialogAction.OpenTasks; DialogResult = true; }),
            close, _synchronizeButton);
        UpdateResult(result);
    }

    public LocalAvailabilityResult Result { get; private set; }
    public LocalAvailabilityDialogAction RequestedAction { get; private set; }

    internal void UpdateResult(LocalAvailabilityResult result)
    {
        Result = result;
        _details.Text = result.Details;
        _synchronizeButton.IsEnabled = result.SynchronizableCount > 0;
    }

    private async void Synchronize()
    {
        if (Result.SynchronizationTargets is not { Count: > 0 } targets) return;
        // One run at a time; the refreshed result re-enables the button when work is left.
        _synchronizeButton.IsEnabled = false;
        try
        {
            await _synchronize(targets);
        }
        catch (Exception error)
        {
            // The window passes a failed run on (safe mode, a source error): its message is shown
            // here under the availability.
            _details.Text = Result.Details + Environment.NewLine + Environment.NewLine + error.Message;
        }
        finally
        {
            if (IsVisible) _synchronizeButton.IsEnabled = Result.SynchronizableCount > 0;
        }
    }
}
