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
    /// outcome. One check runs at a time: a check the user asks for takes the place of one still
    /// running or waiting. Closing the window cancels it.
    /// </summary>
    private async Task CheckStableUpdateAsync(bool userInitiated)
    {
        if (userInitiated)
        {
            _updateCancellation?.Cancel();
        }
        if (_isClosing
            || (!userInitiated && (_updateCancellation is not null || !WindowsUpdateService.IsInstalledStable || _safeMode.IsSafeMode)))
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

            await OfferStableUpdateAsync(release, waitForQuietMoment: !userInitiated, cancellation.Token);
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
