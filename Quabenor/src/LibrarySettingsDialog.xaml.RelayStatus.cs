/*
 * Polls the mobile relay once a second while the phone pairing panel is visible and shows its
 * phase, executable location, address and whether it belongs to another installation. Each
 * visibility change cancels the running poll loop through _relayStatusLifetime and, if the panel
 * is now visible, starts a new loop with a fresh token. Closing the dialog cancels the current
 * loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using FusePlayer.Services;

namespace FusePlayer;

public partial class LibrarySettingsDialog
{
    private void InitializeRelayStatus()
    {
        PhonePairingPanel.IsVisibleChanged += PhonePairingVisibility_OnChanged;
        Closed += (_, _) => StopRelayStatus();
    }

    private void StopRelayStatus()
    {
        CancellationTokenSource? lifetime = _relayStatusLifetime;
        _relayStatusLifetime = null;
        lifetime?.Cancel();
    }

    private async void PhonePairingVisibility_OnChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Cancelling the old token wakes its loop from Task.Delay with OperationCanceledException,
        // which ends that loop.
        _relayStatusLifetime?.Cancel();
        _relayStatusLifetime?.Dispose();
        _relayStatusLifetime = null;
        if (PhonePairingPanel.Visibility != Visibility.Visible) return;

        // Each loop holds its own source in a local, so it still sees its cancellation after the
        // field points elsewhere.
        var lifetime = new CancellationTokenSource();
        _relayStatusLifetime = lifetime;
        while (!lifetime.IsCancellationRequested)
        {
            try
            {
                // Only argument, invalid-operation and overflow exceptions are caught. They show
                // the relay as unavailable with the error message and hide the address and
                // other-installation lines.
                ShowRelayStatus(QuabenorMobileServer.CheckRelay());
            }
            catch (Exception exception)when(exception is ArgumentException or InvalidOperationException or OverflowException)
            {
                RelayStateText.Text = LocalizationService.FormatKey(
                    "Settings.Phone.Relay.State",
                    LocalizationService.GetKey("Settings.Phone.Relay.Unavailable"));
                RelayLocationText.Text = LocalizationService.FormatKey(
                    LocalizationService.GetKey("Settings.Phone.Relay.ErrorFormat"),
                    exception.Message);
                RelayOtherInstallText.Visibility = Visibility.Collapsed;
                RelayAddressText.Visibility = Visibility.Collapsed;
            }

            try
            {
                // The one-second wait observes the token, so cancellation ends the loop at once
                // instead of after the delay.
                await Task.Delay(1_000, lifetime.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// The key is built from the suffix, so a phase named X is read from Settings.Phone.Relay.X and
    /// placed into the shared state format.
    /// </summary>
    private static string FormatRelayState(string key)
    {
        return LocalizationService.FormatKey(
            "Settings.Phone.Relay.State",
            LocalizationService.GetKey("Settings.Phone.Relay." + key));
    }

    private void ShowRelayStatus(QuabenorRelayStatus status)
    {
        var state = FormatRelayState(status.Phase.ToString());
        // The state text is assigned only when it differs, so the once-a-second poll leaves it
        // untouched while the phase is unchanged.
        if (RelayStateText.Text != state) RelayStateText.Text = state;
        RelayLocationText.Text = status.Executable is { } executable
            ? LocalizationService.FormatKey("Settings.Phone.Relay.Location", executable)
            : LocalizationService.GetKey("Settings.Phone.Relay.NoLocation");
        RelayOtherInstallText.Visibility = status.FromAnotherInstallation ? Visibility.Visible : Visibility.Collapsed;
        RelayAddressText.Text = status.Address is { } address
            ? LocalizationService.FormatKey("Settings.Phone.Relay.Address", address)
            : "";
        // The address line is hidden when the status has no address.
        RelayAddressText.Visibility = status.Address is null ? Visibility.Collapsed : Visibility.Visible;
    }
}
