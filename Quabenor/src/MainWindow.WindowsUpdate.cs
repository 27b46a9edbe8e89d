/*
 * Runs one stable update check after startup and offers the installer download when a newer
 * release exists. The check waits 12 seconds and is cancelled when the window closes, through a
 * Closed handler that is removed in finally. Cancellation, HTTP, I/O, data, JSON, cryptographic
 * and format errors end the check silently. The offer checks every 3 seconds until the window is
 * idle, asks through a confirmation dialog, and on acceptance starts the download from the about
 * dialog.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using QRCoder;

namespace FusePlayer
{
    public partial class MainWindow : Window
    {
            private async void RunStableUpdateCheckAfterStartup()
            {
                // The check is skipped if it already ran, if the installed build is not stable, or
                // in safe mode.
                if (_stableUpdateCheckStarted || !WindowsUpdateService.IsInstalledStable || _safeMode.IsSafeMode)
                {
                    return;
                }
                // The flag is set before the first await, so a second call made while the first is
                // still waiting returns at once.
                _stableUpdateCheckStarted = true;
                using var cancellation = new CancellationTokenSource();
                // A named local function is used so that the same delegate can be unsubscribed in
                // finally.
                void CancelCheck(object sender, EventArgs e) => cancellation.Cancel();
                Closed += CancelCheck;
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(12), cancellation.Token);
                    var release = await WindowsUpdateService.CheckAsync(cancellation.Token);
                    // A null release or one that is not newer than the running version ends the
                    // check without any message.
                    if (release is null || !release.IsNewerThan(QuabenorApplicationVersion.Current))
                    {
                        return;
                    }
                    await OfferStableUpdateAsync(release, waitForQuietMoment: true, cancellation.Token);
                }
                catch (Exception exception) when (exception is OperationCanceledException or HttpRequestException
                                                  or IOException or InvalidDataException or JsonException
                                                  or System.Security.Cryptography.CryptographicException
                                                  or FormatException)
                {
                }
                finally
                {
                    // Unsubscribing keeps Closed from calling Cancel on the token source after the
                    // using block has disposed it.
                    Closed -= CancelCheck;
                }
            }

            /// <summary>
            /// Offers the download of a newer release; an automatic check first waits for a quiet
            /// moment.
            /// </summary>
            private async Task OfferStableUpdateAsync(WindowsUpdateRelease release, bool waitForQuietMoment, CancellationToken cancellationToken)
            {
                // The code waits while the window is inactive or minimized, media is loaded,
                // fullscreen is on, a menu, picker, modal dialog or secondary window is open. The
                // delay throws OperationCanceledException once the token is cancelled.
                while (waitForQuietMoment && !_isClosing && (!IsActive || WindowState == WindowState.Minimized || _currentMedia != null
                       || _isFullscreen || HasOpenMenuOrVersionPicker || _modalDialogDepth > 0 || SecondaryWindowService.HasOpenWindows))
                {
                    await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
                }
                // The release is checked for expiry again, because the quiet-moment wait can last
                // a long time.
                if (_isClosing || cancellationToken.IsCancellationRequested || release.IsExpired)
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
                // Only an explicit true result counts as acceptance. Closing the window while the
                // dialog is open also ends the offer.
                if (ShowModalDialog(() => confirmation.ShowDialog()) != true || _isClosing)
                {
                    return;
                }
                // The about dialog opens without starting its own download, then receives this
                // release to download.
                OpenAboutDialog(startUpdateDownload: false);
                _aboutDialog?.BeginSetupDownload(release);
            }
    }
}
