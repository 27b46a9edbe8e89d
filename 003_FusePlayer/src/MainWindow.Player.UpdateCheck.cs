using System.Net.Http;
using System.Text.Json;
using System.Windows;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Asks the stable feed for a newer release. An automatic check runs only for installed
    /// stable builds outside safe mode and waits for a quiet moment (no playback, menus, dialogs
    /// or fullscreen) before offering the download; a check the user asked for reports its
    /// outcome. One check runs at a time; closing the window cancels it.
    /// </summary>
    private async Task CheckStableUpdateAsync(bool userInitiated)
    {
        if (_isClosing || _updateCancellation is not null
            || (!userInitiated && (!WindowsUpdateService.IsInstalledStable || _safeMode.IsSafeMode)))
        {
            return;
        }

        using var cancellation = new CancellationTokenSource();
        _updateCancellation = cancellation;
        void CancelCheck(object? sender, EventArgs e) => cancellation.Cancel();
        Closed += CancelCheck;
        try
        {
            var release = await WindowsUpdateService.CheckAsync(cancellation.Token);
            if (_isClosing)
            {
                return;
            }

            if (release is null || release.IsExpired || !release.IsNewerThan(QuabenorApplicationVersion.Current))
            {
                if (userInitiated)
                {
                    ShowToast(LocalizationService.Get("Quabenor est à jour."));
                }
                return;
            }

            while (!userInitiated && !_isClosing && (!IsActive || WindowState == WindowState.Minimized || _currentMedia != null
                   || _isFullscreen || HasOpenMenuOrVersionPicker || _modalDialogDepth > 0 || SecondaryWindowService.HasOpenWindows))
            {
                await Task.Delay(TimeSpan.FromSeconds(3), cancellation.Token);
            }

            if (_isClosing || release.IsExpired)
            {
                return;
            }

            var confirmation = new ConfirmCloseDialog(
                "Mise à jour de Quabenor",
                LocalizationService.Format("Quabenor {0} est disponible", release.DisplayVersion),
                "Télécharger le programme d’installation ? Il vous laissera choisir quoi conserver.",
                "Télécharger le programme d’installation",
                false,
                false,
                true,
                true);
            confirmation.SetCancelActionLabel("Plus tard");
            if (ShowModalDialog(() => confirmation.ShowDialog()) != true || _isClosing)
            {
                return;
            }

            OpenAboutDialog(startUpdateDownload: false);
            _aboutDialog?.BeginSetupDownload(release);
        }
        catch (Exception exception) when (exception is OperationCanceledException or HttpRequestException
                                          or IOException or InvalidDataException or JsonException
                                          or System.Security.Cryptography.CryptographicException
                                          or FormatException)
        {
            if (userInitiated && exception is not OperationCanceledException && !_isClosing)
            {
                ShowToast(LocalizationService.Get("La recherche de mise à jour a échoué."));
            }
        }
        finally
        {
            Closed -= CancelCheck;
            if (ReferenceEquals(_updateCancellation, cancellation))
            {
                _updateCancellation = null;
            }
        }
    }
}
