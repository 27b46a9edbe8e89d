/*
 * Shows a localized notice window with a single OK button in place of a standard message box.
 * QuabenorMessageBox.Show builds the dialog and passes it with its owner to
 * SecondaryWindowService.ShowDialog, then returns OK however the dialog was closed. The dialog
 * looks up its title and message through LocalizationService and can be dragged by its title bar.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using FusePlayer.Services;

namespace FusePlayer;

public partial class QuabenorNoticeDialog : Window
{
    public QuabenorNoticeDialog(string title, string message, MessageBoxImage icon)
    {
        InitializeComponent();
        Title = LocalizationService.Get(title);
        DialogTitleText.Text = Title;
        MessageText.Text = LocalizationService.Get(message);
        // Only Information shows "i"; every other icon value, None included, shows "!".
        MessageIcon.Text = icon == MessageBoxImage.Information ? "i" : "!";
        LocalizationService.ApplyToWindow(this);
    }

    private void Close_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void TitleBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        DragMove();
        e.Handled = true;
    }
}

internal static class QuabenorMessageBox
{
    public static MessageBoxResult Show(Window? owner, string message, string title, MessageBoxButton buttons, MessageBoxImage icon)
    {
        if (buttons != MessageBoxButton.OK)
        {
            // Any other button set throws before a window is created.
            throw new NotSupportedException("Cette fenêtre ne prend en charge que le bouton OK.");
        }

        SecondaryWindowService.ShowDialog(new QuabenorNoticeDialog(title, message, icon), owner);
        return MessageBoxResult.OK;
    }
}
