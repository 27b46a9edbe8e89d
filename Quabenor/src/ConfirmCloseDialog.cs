using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// The confirmation asked before closing Quabenor, and every other yes/no question of the app:
/// a title, a question, details and the label of the confirming action. The dialog result is true
/// and Confirmed is set only when that action is chosen; Cancel, ✕ and Escape give false.
/// </summary>
internal sealed class ConfirmCloseDialog : Window
{
    private readonly Button _confirm;
    private readonly Button _cancel;
    private readonly ContentControl _details = new();
    private DispatcherTimer? _autoDismissTimer;

    /// <summary>
    /// The question asked when Quabenor is closed while it still has work in progress.
    /// </summary>
    internal ConfirmCloseDialog()
        : this("Fermer Quabenor", "Fermer Quabenor ?",
            "Des tâches sont encore en cours. Elles seront interrompues et pourront être reprises au prochain démarrage.",
            "Fermer")
    {
    }

    /// <param name="closeOnly">Only one button is shown, which closes without confirming.</param>
    /// <param name="destructive">The confirming action is shown as a dangerous one.</param>
    /// <param name="informational">The details are long: they scroll and can be selected and copied.</param>
    /// <param name="cancelByDefault">Enter chooses Cancel rather than the confirming action.</param>
    internal ConfirmCloseDialog(string title, string question, string details, string confirmLabel,
        bool closeOnly = false, bool destructive = false, bool informational = false, bool cancelByDefault = false)
    {
        Width = 520;
        _confirm = DialogLayout.Button(confirmLabel, Confirm, accent: !cancelByDefault);
        if (destructive) _confirm.SetResourceReference(BackgroundProperty, "ButtonDangerBackground");
        _cancel = DialogLayout.Button("Annuler", () => DialogResult = false);
        _cancel.IsCancel = true;
        _cancel.IsDefault = cancelByDefault;

        var body = new StackPanel();
        var questionText = DialogLayout.Text(LocalizationService.Get(question));
        questionText.FontSize = 15;
        questionText.FontWeight = FontWeights.SemiBold;
        body.Children.Add(questionText);
        var text = LocalizationService.Get(details);
        _details.Content = informational
            ? new TextBox
            {
                Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent, MaxHeight = 320,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            }
            : DialogLayout.Text(text, secondary: true);
        body.Children.Add(_details);
        DialogLayout.Frame(this, title, body, _cancel, _confirm);
        if (closeOnly) UseCloseOnly();
        Closed += (_, _) => _autoDismissTimer?.Stop();
    }

    public bool Confirmed { get; private set; }

    private void Confirm()
    {
        Confirmed = true;
        DialogResult = true;
    }

    /// <summary>
    /// Leaves a single button that closes without confirming, for a dialog that only reports.
    /// </summary>
    internal void UseCloseOnly()
    {
        _confirm.Visibility = Visibility.Collapsed;
        _cancel.Content = LocalizationService.Get("Fermer");
        _cancel.IsDefault = true;
    }

    internal void SetCancelActionLabel(string label) => _cancel.Content = LocalizationService.Get(label);

    /// <summary>
    /// The cancelling button goes back to the window that asked, instead of abandoning.
    /// </summary>
    internal void SetReturnAction() => _cancel.Content = LocalizationService.Get("Retour");

    /// <summary>
    /// Replaces the details text with a built element, and widens the dialog to show it. The
    /// height is a maximum: the element scrolls beyond it.
    /// </summary>
    internal void SetStructuredDetails(FrameworkElement details, double width, double height)
    {
        Width = width;
        MaxHeight = height;
        _details.Content = new ScrollViewer
        {
            Content = details,
            MaxHeight = Math.Max(120, height - 200),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
    }

    /// <summary>
    /// Closes the dialog without confirming after the given number of seconds, counting down on the
    /// cancelling button ("Fermer (5)").
    /// </summary>
    internal void EnableAutoDismiss(int seconds, string label)
    {
        var remaining = Math.Max(1, seconds);
        var text = LocalizationService.Get(label);
        _cancel.Content = $"{text} ({remaining})";
        _autoDismissTimer?.Stop();
        _autoDismissTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _autoDismissTimer.Tick += (_, _) =>
        {
            remaining--;
            if (remaining > 0)
            {
                _cancel.Content = $"{text} ({remaining})";
                return;
            }
            _autoDismissTimer.Stop();
            // Shown modeless, the dialog has no result to set and just closes.
            if (IsVisible)
            {
                try { DialogResult = false; }
                catch (InvalidOperationException) { Close(); }
            }
        };
        _autoDismissTimer.Start();
    }
}
