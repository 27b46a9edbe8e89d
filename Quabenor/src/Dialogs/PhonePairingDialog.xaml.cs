/*
 * Lets the user pair phones with a local account scope, choose which media libraries paired phones
 * may see, switch mobile video and the mobile access API on or off, and revoke paired phones. On
 * load it prepares the pairing scope off the UI thread, then fills the library checkboxes and the
 * device lists. Most long operations run through RunAsync, which sets _busy, disables Body and
 * shows a status; operations flagged as saving also block closing. A pairing invitation, either
 * local QR and manual codes or a remote code, is tracked in _invitationCode and polled by a
 * two-second timer until it is no longer pending. ClearInvitation cancels it and resets the
 * invitation UI.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Automation;
using Microsoft.Data.Sqlite;
using FusePlayer.Services;
using QRCoder;

namespace FusePlayer.Dialogs;

public partial class PhonePairingDialog : Window
{
    /// <summary>
    /// Stays null until PreparePhonePairing returns. Handlers that need it return early while it is
    /// null, and RunAsync keeps Body disabled, so a failed preparation leaves the dialog inert.
    /// </summary>
    private string? _scope;
    /// <summary>
    /// Started only after an invitation is created and stopped by ClearInvitation. Each tick asks
    /// whether the code is still pending.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _invitationTimer = new()
    {
        Interval = TimeSpan.FromSeconds(2)
    };
    private string? _invitationCode;
    /// <summary>
    /// Read only when a tick finds the code no longer pending, to choose between the expired and
    /// used messages.
    /// </summary>
    private DateTime _invitationExpires;
    /// <summary>
    /// _busy makes handlers ignore clicks while an operation runs. _saving is set only by RunAsync
    /// calls with saving: true, and OnClosing and Close_OnClick refuse to close while it is set.
    /// </summary>
    private bool _busy;
    private bool _saving;
    /// <summary>
    /// Makes the initial load run once even if Loaded is raised again.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Set by the Closed handler. Async continuations check it so they stop updating controls and
    /// state after the window has closed.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// The open full-screen QR window, so ClearInvitation can close it and Fullscreen_OnClick does
    /// not open a second one.
    /// </summary>
    private Window? _fullScreenQr;
    /// <summary>
    /// Library ids as last read from storage. LibrarySharing_OnChanged compares the ticked boxes
    /// against this set, and LoadLibrariesAsync replaces it with the set ReadMobileGrants returns.
    /// </summary>
    private HashSet<string> _savedLibraries = new(StringComparer.Ordinal);

    public PhonePairingDialog()
    {
        InitializeComponent();
        MobileVideoToggle.IsChecked = QuabenorMobileApi.MobileVideoEnabled;
        LocalizationService.ApplyToWindow(this);
        _invitationTimer.Tick += Invitation_OnTick;
        // Closing marks the dialog closed and cancels any outstanding invitation through
        // ClearInvitation, which also stops the timer.
        Closed += (_, _) =>
        {
            _closed = true;
            ClearInvitation();
        };
    }

    private static string L(string text) => LocalizationService.Get(text);

    /// <summary>
    /// Disables the toggle while the setting is written on a background thread. Only IO and access
    /// failures are handled here: the toggle is reset from the stored value and a failure status is
    /// shown.
    /// </summary>
    private async void MobileVideo_OnClick(object sender, RoutedEventArgs e)
    {
        bool enabled = MobileVideoToggle.IsChecked == true;
        MobileVideoToggle.IsEnabled = false;
        try
        {
            await Task.Run(() => QuabenorMobileApi.SetMobileVideoEnabled(enabled));
            StatusText.Text = enabled
                ? LocalizationService.GetKey("Settings.Phone.Video.Enabled")
                : LocalizationService.GetKey("Settings.Phone.Video.Disabled");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MobileVideoToggle.IsChecked = QuabenorMobileApi.MobileVideoEnabled;
            StatusText.Text = LocalizationService.GetKey("Settings.Phone.Video.SaveFailed");
        }
        finally
        {
            MobileVideoToggle.IsEnabled = true;
        }
    }

    /// <summary>
    /// Runs with saving false, so the window can still be closed during the first load. The _closed
    /// check after preparation prevents a late result from being stored. Libraries load before
    /// devices.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_loaded)
            return;
        _loaded = true;
        await RunAsync(async () =>
        {
            var scope = await Task.Run(LocalAccounts.PreparePhonePairing);
            if (_closed)
                return;
            _scope = scope;
            await LoadLibrariesAsync(scope);
            await LoadDevicesAsync(scope);
        }, "Chargement de la connexion téléphone…");
    }

    /// <summary>
    /// Clears the checkboxes and disables Save first. If the main window is not a MainWindow, the
    /// list stays empty. Grants are read only for the library ids the main window exposes. Checked
    /// and Unchecked handlers are attached after IsChecked is set in the initializer, so building
    /// the list does not trigger the change handler.
    /// </summary>
    private async Task LoadLibrariesAsync(string scope)
    {
        SharedLibraries.Children.Clear();
        SaveLibrarySharing.IsEnabled = false;
        if (Application.Current.MainWindow is not MainWindow main)
            return;
        var libraries = main.GetMobileLibraries();
        var visibleKeys = libraries.Select(library => library.Id).ToArray();
        var granted = await Task.Run(() => LocalAccounts.ReadMobileGrants(scope, visibleKeys));
        if (_closed)
            return;
        _savedLibraries = granted;
        LibrarySharingStatus.Text = libraries.Length == 0
            ? L("Aucune médiathèque configurée.")
            : "";
        foreach (var library in libraries)
        {
            var check = new CheckBox
            {
                Content = library.Name,
                Tag = library.Id,
                IsChecked = granted.Contains(library.Id),
                Margin = new Thickness(0, 3, 0, 3)
            };
            LocalizationService.SetPreserveUserText(check, true);
            check.SetResourceReference(StyleProperty, "FuseSettingsToggle");
            check.Checked += LibrarySharing_OnChanged;
            check.Unchecked += LibrarySharing_OnChanged;
            SharedLibraries.Children.Add(check);
        }
    }

    /// <summary>
    /// Returns the Tag ids of ticked boxes in panel order, or an empty array when none are ticked.
    /// </summary>
    private string[] SelectedMobileLibraries()
    {
        return [.. SharedLibraries.Children
            .OfType<CheckBox>()
            .Where(check => check.IsChecked == true)
            .Select(check => (string)check.Tag!)];
    }

    private void LibrarySharing_OnChanged(object sender, RoutedEventArgs e)
    {
        // Saving is offered only while the ticked libraries differ from the ones last saved.
        SaveLibrarySharing.IsEnabled = !_savedLibraries.SetEquals(SelectedMobileLibraries());
    }

    /// <summary>
    /// Sends both every shown library id and the ticked subset to SaveMobileGrants. Declining the
    /// confirmation changes nothing. Reloading afterwards refreshes _savedLibraries from storage,
    /// so the Save button is disabled again until the ticks change.
    /// </summary>
    private async void SaveLibrarySharing_OnClick(object sender, RoutedEventArgs e)
    {
        if (_busy || _scope is null)
            return;
        var visibleKeys = SharedLibraries.Children
            .OfType<CheckBox>()
            .Select(check => (string)check.Tag!)
            .ToArray();
        var keys = SelectedMobileLibraries();
        if (SecondaryWindowService.ShowDialog(new ConfirmCloseDialog(
            "Modifier le partage mobile",
            "Partager ces médiathèques ?",
            "Les téléphones jumelés pourront consulter uniquement les médiathèques cochées.",
            "Enregistrer le partage"), this) != true)
        {
            return;
        }
        await RunAsync(async () =>
        {
            await Task.Run(() => LocalAccounts.SaveMobileGrants(_scope!, visibleKeys, keys));
            await LoadLibrariesAsync(_scope!);
            StatusText.Text = L("Partage mobile enregistré.");
        }, "Enregistrement du partage…", saving: true);
    }

    /// <summary>
    /// Stops the timer first so no tick acts on a half-cleared invitation, then cancels the pending
    /// code and closes the full-screen window. When there is no invitation, it only resets the
    /// controls. Pairing calls it before issuing a new code, and stopping access calls it as well.
    /// </summary>
    private void ClearInvitation()
    {
        _invitationTimer.Stop();
        if (_invitationCode is { } invitationCode)
            LocalAccounts.CancelDeviceInvitation(invitationCode);
        _invitationCode = null;
        _fullScreenQr?.Close();
        _fullScreenQr = null;
        InvitationLabel.Text = "";
        InvitationQr.Source = null;
        InvitationQr.Visibility = Visibility.Collapsed;
        InvitationActions.Visibility = Visibility.Collapsed;
        ManualNetworkChoice.Visibility = Visibility.Collapsed;
        ManualNetwork.ItemsSource = null;
        ManualCodeText.Clear();
        RemoteInvitation.Visibility = Visibility.Collapsed;
        RemoteCodeText.Clear();
    }

    /// <summary>
    /// Returns while another operation runs, after close, or while the code is still pending, so a
    /// skipped tick is simply retried two seconds later. Example: for a code expiring at 12:05, a
    /// tick at 12:05:01 that finds it no longer pending reports expiry, and a tick at 12:03 reports
    /// that it was used.
    /// </summary>
    private async void Invitation_OnTick(object? sender, EventArgs e)
    {
        if (_busy || _closed || _scope is not { } scope ||
            _invitationCode is not { } code ||
            LocalAccounts.IsDeviceInvitationPending(code))
        {
            return;
        }
        var expired = DateTime.UtcNow >= _invitationExpires;
        ClearInvitation();
        await RunAsync(async () =>
        {
            await LoadDevicesAsync(scope);
            if (!_closed)
            {
                StatusText.Text = L(expired
                    ? "Les codes de jumelage ont expiré. Affichez-en de nouveaux au besoin."
                    : "Code de jumelage utilisé. Vérifiez la connexion sur le téléphone.");
            }
        }, "Actualisation des téléphones…", saving: true);
    }

    /// <summary>
    /// Called from RunAsync's finally, so the API button label and the pairing buttons follow the
    /// state after every operation.
    /// </summary>
    private void RefreshPairingControls()
    {
        ApiButton.Content = L(QuabenorMobileApi.AccessEnabled
            ? "Arrêter l’accès mobile"
            : "Démarrer l’accès mobile");
        PairButton.IsEnabled = _scope is not null;
        RemotePairButton.IsEnabled = _scope is not null;
    }

    /// <summary>
    /// The current state is captured before the action runs. Stopping clears any invitation before
    /// the API is turned off.
    /// </summary>
    private async void Api_OnClick(object sender, RoutedEventArgs e)
    {
        if (_busy || _scope is null)
            return;
        var stopping = QuabenorMobileApi.AccessEnabled;
        await RunAsync(async () =>
        {
            if (stopping)
                ClearInvitation();
            await Task.Run(() => QuabenorMobileApi.SetAccessEnabledAsync(!stopping));
            StatusText.Text = L(stopping ? "Accès mobile arrêté." : "Accès mobile HTTPS prêt sur le réseau local.");
        }, "Modification de l’accès mobile…", saving: true);
    }

    /// <summary>
    /// After confirmation, clears any earlier invitation, turns the API on, and then requests a
    /// local invitation. The code and expiry are stored before the QR is built, so a failure in the
    /// UI steps can still cancel that invitation through ClearInvitation before the exception is
    /// rethrown to RunAsync.
    /// </summary>
    private async void Pair_OnClick(object sender, RoutedEventArgs e)
    {
        if (_busy || _scope is not { } scope)
            return;
        if (SecondaryWindowService.ShowDialog(new ConfirmCloseDialog(
            "Jumeler un téléphone",
            "Afficher les codes de jumelage ?",
            "Le téléphone pourra contrôler Quabenor Windows et consulter les médiathèques cochées dans « Médiathèques sur mobile ». Elles sont toutes cochées par défaut. Montrez ces codes uniquement à la personne que vous autorisez.",
            "Afficher les codes de jumelage",
            false, false, true), this) != true)
        {
            return;
        }

        await RunAsync(async () =>
        {
            ClearInvitation();
            // The local API must be listening before scanning the code.
            await Task.Run(() => QuabenorMobileApi.SetAccessEnabledAsync(true));
            var invitation = await Task.Run(() => QuabenorMobileApi.ApproveLocalPairing(scope));
            _invitationCode = invitation.Code;
            _invitationExpires = invitation.ExpiresUtc;
            try
            {
                // The payload is encoded at error correction level M and rendered as a PNG at 6
                // pixels per module, with the quiet zone drawn.
                using var generator = QRCodeGenerator.GenerateQrCode(
                    QuabenorMobileApi.PairingPayload(invitation.Code, invitation.QrAuthorization),
                    QRCodeGenerator.ECCLevel.M);
                using var qrCode = new PngByteQRCode(generator);
                var bytes = qrCode.GetGraphic(6, true);
                using var stream = new MemoryStream(bytes);
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream
                // afterwards is fine. Freeze makes the bitmap immutable so the full-screen view
                // can reuse it.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                InvitationQr.Source = image;
                InvitationQr.Visibility = Visibility.Visible;
                ManualNetwork.ItemsSource = invitation.ManualCodes
                    .Select(item => new ManualCodeChoice(item.Address, item.Code))
                    .ToArray();
                // One manual code exists per address. The network picker is shown only when there
                // is more than one, and selecting index 0 fills ManualCodeText through the
                // selection handler.
                ManualNetworkChoice.Visibility = invitation.ManualCodes.Count > 1
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                ManualNetwork.SelectedIndex = 0;
                InvitationActions.Visibility = Visibility.Visible;
                InvitationLabel.Text = LocalizationService.Format("Usage unique · expire à {0:t}", invitation.ExpiresUtc.ToLocalTime());
                _invitationTimer.Start();
                StatusText.Text = L("Scannez le QR ou saisissez le code sur le téléphone.");
            }
            catch
            {
                ClearInvitation();
                throw;
            }
        }, "Création des codes de jumelage…", saving: true);
    }

    private void ManualNetwork_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The null check lets this handler run before ManualCodeText is assigned. A null or
        // non-choice selection empties the box.
        if (ManualCodeText is not null)
            ManualCodeText.Text = (ManualNetwork.SelectedItem as ManualCodeChoice)?.Code ?? "";
    }

    /// <summary>
    /// Follows the same sequence as local pairing, but shows the remote display code instead of a
    /// QR. The same timer then detects use or expiry.
    /// </summary>
    private async void RemotePair_OnClick(object sender, RoutedEventArgs e)
    {
        if (_busy || _scope is not { } scope)
            return;
        if (SecondaryWindowService.ShowDialog(new ConfirmCloseDialog(
            L("Settings.Phone.RemotePairing.Heading"),
            L("Settings.Phone.RemotePairing.Confirm"),
            L("Settings.Phone.RemotePairing.Permission"),
            L("Settings.Phone.RemotePairing.Action"),
            false, false, true), this) != true)
        {
            return;
        }

        await RunAsync(async () =>
        {
            ClearInvitation();
            await QuabenorMobileApi.SetAccessEnabledAsync(true);
            var (invitation, displayCode) = await QuabenorMobileApi.ApproveRemotePairingAsync(scope);
            _invitationCode = invitation.Code;
            _invitationExpires = invitation.ExpiresUtc;
            RemoteCodeText.Text = displayCode;
            RemoteInvitation.Visibility = Visibility.Visible;
            InvitationLabel.Text = LocalizationService.Format("Usage unique · expire à {0:t}", invitation.ExpiresUtc.ToLocalTime());
            StatusText.Text = "";
            _invitationTimer.Start();
        }, "Settings.Phone.RemotePairing.Creating", saving: true);
    }

    private void CopyRemoteCode_OnClick(object sender, RoutedEventArgs e)
    {
        // Copies only while the invitation is still pending and a code is shown. If the clipboard
        // cannot be opened, the code is selected instead so the user can copy it by hand.
        if (_invitationCode is { } code &&
            LocalAccounts.IsDeviceInvitationPending(code) &&
            RemoteCodeText.Text.Length > 0)
        {
            try
            {
                Clipboard.SetText(RemoteCodeText.Text);
                StatusText.Text = L("Settings.Phone.RemotePairing.Copied");
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                RemoteCodeText.Focus();
                RemoteCodeText.SelectAll();
            }
        }
    }

    private void Fullscreen_OnClick(object sender, RoutedEventArgs e)
    {
        // Opens only one full-screen view, and only for a pending invitation that has a rendered
        // QR.
        if (_fullScreenQr is not null ||
            _invitationCode is not { } invitationCode ||
            !LocalAccounts.IsDeviceInvitationPending(invitationCode) ||
            InvitationQr.Source is not { } source)
        {
            return;
        }

        // Uses three rows: the close button at the top, the QR filling the middle row, and the
        // expiry label at the bottom.
        var root = new Grid
        {
            Margin = new Thickness(24),
            UseLayoutRounding = true
        };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // IsCancel lets Escape close the window, just like clicking the button.
        var close = new Button
        {
            Content = L("Quitter le plein écran"),
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        close.SetResourceReference(StyleProperty, "FuseSettingsButton");
        root.Children.Add(close);
        var image = new Image
        {
            Source = source,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 12, 0, 12)
        };
        // Nearest-neighbour scaling keeps the module edges sharp when the small PNG is enlarged to
        // fill the screen.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        AutomationProperties.SetName(image, L("Code QR de jumelage Quabenor"));
        Grid.SetRow(image, 1);
        root.Children.Add(image);
        var label = new TextBlock
        {
            Text = InvitationLabel.Text,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        Grid.SetRow(label, 2);
        root.Children.Add(label);

        var window = new Window
        {
            Owner = this,
            Title = L("Code QR de jumelage Quabenor"),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            WindowStyle = WindowStyle.None,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            Content = root
        };
        SecondaryWindowService.SetExempt(window, true);
        window.SetResourceReference(BackgroundProperty, "BackgroundSecondary");
        // The window is maximized once loaded and focus moves to the close button.
        window.Loaded += (_, _) =>
        {
            window.WindowState = WindowState.Maximized;
            close.Focus();
        };
        close.Click += (_, _) => window.Close();
        _fullScreenQr = window;
        // ShowDialog blocks until the window closes, including when ClearInvitation closes it. The
        // finally block then forgets the reference.
        try
        {
            SecondaryWindowService.ShowDialog(window, this);
        }
        finally
        {
            _fullScreenQr = null;
        }
    }

    /// <summary>
    /// Remembers the selected phone's id before reloading and reselects the item with that id,
    /// falling back to the first item. A single `now` splits the devices into active entries in the
    /// combo box and past entries in the history, labelled as removed or expired.
    /// </summary>
    private async Task LoadDevicesAsync(string scope)
    {
        var selected = (Devices.SelectedItem as ComboBoxItem)?.Tag as PairedPhone;
        var devices = await Task.Run(() => LocalAccounts.LoadPairedPhones(scope));
        if (_closed)
            return;
        var now = DateTime.UtcNow;
        var currentDevices = devices
            .Where(device => HasActiveAccess(device, now))
            .Select(device => new ComboBoxItem
            {
                Tag = device,
                Content = LocalizationService.Format("{0} · Accès actif", LocalizationService.Format("{0} · Android", device.Name))
            })
            .ToArray();
        Devices.ItemsSource = currentDevices;
        Devices.SelectedItem = currentDevices
            .FirstOrDefault(item => (item.Tag as PairedPhone)?.Id == selected?.Id)
            ?? currentDevices.FirstOrDefault();
        Devices.Visibility = currentDevices.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The revoke button is shown or hidden together with the device list.
        RevokeButton.Visibility = Devices.Visibility;
        DeviceStatus.Text = L(currentDevices.Length == 0
            ? "Aucun téléphone n’a actuellement accès à Quabenor."
            : "Sélectionnez un téléphone pour gérer son accès.");
        var pastDevices = devices.Where(device => !HasActiveAccess(device, now))
            .Select(device => LocalizationService.Format(
                device.Revoked ? "{0} · Accès retiré" : "{0} · Accès expiré",
                LocalizationService.Format("{0} · Android", device.Name)))
            .ToArray();
        PairingHistory.ItemsSource = pastDevices;
        PairingHistoryPanel.Visibility = pastDevices.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Expiry is strict: a device whose ExpiresUtc equals utcNow already counts as inactive.
    /// </summary>
    private static bool HasActiveAccess(PairedPhone device, DateTime utcNow) =>
        !device.Revoked && device.ExpiresUtc > utcNow;

    private void Devices_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The null check lets this handler run before RevokeButton is assigned. Revoke is enabled
        // only for an item whose phone still has active access.
        if (RevokeButton is not null)
        {
            RevokeButton.IsEnabled = Devices.SelectedItem is ComboBoxItem { Tag: PairedPhone device } &&
                HasActiveAccess(device, DateTime.UtcNow);
        }
    }

    private async void Revoke_OnClick(object sender, RoutedEventArgs e)
    {
        // The device is captured before the confirmation, so the revoke targets the phone that was
        // selected when the button was clicked.
        if (_busy || _scope is not { } scope ||
            Devices.SelectedItem is not ComboBoxItem { Tag: PairedPhone device })
        {
            return;
        }
        if (SecondaryWindowService.ShowDialog(new ConfirmCloseDialog(
            "Retirer l’accès au téléphone",
            device.Name,
            "Ce téléphone devra utiliser un nouveau code de jumelage. Les autres appareils ne sont pas concernés.",
            "Retirer l’accès",
            false, true, false, true), this) != true)
        {
            return;
        }
        await RunAsync(async () =>
        {
            await Task.Run(() => LocalAccounts.RevokePairedPhone(scope, device.Id));
            await LoadDevicesAsync(scope);
            StatusText.Text = L("Accès retiré.");
        }, "Retrait de l’accès…", saving: true);
    }

    /// <summary>
    /// The busy message is passed through L. On success, the status is cleared only for non-saving
    /// actions, so saving actions keep the message they set. ArgumentException and
    /// InvalidOperationException show their own message through L, the other listed types show a
    /// generic network message, and unlisted exceptions propagate. The finally block always resets
    /// both flags and re-enables Body only when a scope exists.
    /// </summary>
    private async Task RunAsync(Func<Task> action, string busyMessage, bool saving = false)
    {
        _busy = true;
        _saving = saving;
        Body.IsEnabled = false;
        StatusText.Text = L(busyMessage);
        try
        {
            await action();
            if (!_closed && !saving)
                StatusText.Text = "";
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or
            UnauthorizedAccessException or SqliteException or CryptographicException or SocketException or
            HttpRequestException or OperationCanceledException)
        {
            if (!_closed)
                StatusText.Text = ex is ArgumentException or InvalidOperationException
                    ? L(ex.Message)
                    : L("Connexion téléphone indisponible. Vérifiez le réseau local, puis réessayez.");
        }
        finally
        {
            _busy = _saving = false;
            if (!_closed)
            {
                Body.IsEnabled = _scope is not null;
                RefreshPairingControls();
            }
        }
    }

    /// <summary>
    /// Cancels any close request while a saving operation is in progress.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e) => e.Cancel = _saving;
    private void Close_OnClick(object sender, RoutedEventArgs e) { if (!_saving) Close(); }
    private void DragHeader(object sender, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }

    /// <summary>
    /// ToString returns Address, so a ComboBox without a display template lists the addresses while
    /// Code fills the text box.
    /// </summary>
    private sealed record ManualCodeChoice(string Address, string Code)
    {
        public override string ToString() => Address;
    }
}
