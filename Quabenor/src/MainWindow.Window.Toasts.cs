using System.Windows;
using System.Windows.Media.Animation;
using FusePlayer.Services;

namespace FusePlayer;

// Window: the short message shown above the player bar.
public partial class MainWindow
{
    private void ShowToast(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        ToastText.Text = LocalizationService.Get(message);
        Toast.BeginAnimation(OpacityProperty, null);
        Toast.Opacity = 1;
        Toast.Visibility = Visibility.Visible;
        _toastTimer.Stop();
        _toastTimer.Start();
    }
}
