/*
 * Shows the given privacy information and asks the user to confirm before the diagnostic report is
 * copied, exposing the answer through Confirmed and DialogResult. Focus starts on Cancel and Enter
 * cancels, so only a click on the confirm button confirms.
 */
using System.Windows;
using System.Windows.Input;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// Confirmation explicite avant copie du rapport dans le presse-papiers.
/// </summary>
public partial class DiagnosticReportDialog : Window
{
    internal DiagnosticReportDialog(string privacyInformation)
    {
        InitializeComponent();
        PrivacyInformationText.Text = privacyInformation;
        SecondaryWindowService.SetContentViewport(this, InformationViewport);
        Loaded += (_, _) => CancelButton.Focus();
        LocalizationService.ApplyToWindow(this);
    }

    public bool Confirmed { get; private set; }

    private void Confirm_OnClick(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        DialogResult = true;
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        DialogResult = false;
    }

    private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Every other key, Tab included, keeps its normal behaviour here.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        Cancel_OnClick(sender, e);
    }

    private void TitleBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        e.Handled = true;
        DragMove();
    }

}
