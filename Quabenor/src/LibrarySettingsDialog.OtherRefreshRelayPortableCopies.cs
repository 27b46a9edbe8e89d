/*
 * Shows display-refresh, relay and portable-transfer status in the library settings dialog and
 * keeps that state in step with the user's choices. Small scope classes hold the dialog `owner`
 * and values such as a category, a content panel or a saved period. Their handlers read and write
 * the dialog's controls and fields through `owner`. `UpdateRelayStatus` polls the relay on a
 * five-second timer for as long as its own cancellation source stays current. `ForPortableStatus`
 * wraps one transfer delegate: it locks the transfer and backup buttons, turns cancellation and
 * failures into status text, and restores the buttons afterwards.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FusePlayer.Controls;
using FusePlayer.Models;
using FusePlayer.Services;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace FusePlayer
{
    public partial class LibrarySettingsDialog : Window
    {
        private sealed partial class DisplayRefreshEditorScope
        {
            /// <summary>
            /// Every text change re-reads the custom delay box and stores the result in the
            /// dialog's `_lastValidRefreshCustomDelay`, whatever text is typed.
            /// </summary>
            internal void CustomDelay_OnTextChanged(
              object _,
              System.Windows.Controls.TextChangedEventArgs ignored) =>
              this.owner._lastValidRefreshCustomDelay = this.owner.ReadCustomDisplayRefreshDelay();

            /// <summary>
            /// True when the selected mode is any value other than the zero-valued member. TargetsSpecificScreen and
            /// IsCustomDelaySelected build on this check.
            /// </summary>
            internal bool IsRefreshActive() =>
              this.owner._refreshMode.SelectedItem is ComboBoxItem
              {
                  // An item whose Tag is null or not a `DisplayRefreshMode` fails this pattern, so
                  // a missing or odd selection counts as inactive.
                  Tag: DisplayRefreshMode refreshMode
              }
              && refreshMode != 0;

            /// <summary>
            /// Both conditions must hold: an inactive mode overrides a target combo still left on
            /// `SpecificScreen`.
            /// </summary>
            internal bool TargetsSpecificScreen() =>
              IsRefreshActive()
              && this.owner._refreshTarget.SelectedItem is ComboBoxItem
              {
                  Tag: DisplayRefreshTarget.SpecificScreen
              };

            /// <summary>
            /// The custom entry is recognised only by having a string Tag, so any delay item tagged
            /// with a string counts as custom.
            /// </summary>
            internal bool IsCustomDelaySelected() =>
              IsRefreshActive()
              && this.owner._refreshDelay.SelectedItem is ComboBoxItem
              {
                  Tag: string
              };

            /// <summary>
            /// Unlike the checks above, this one does not call `IsRefreshActive` and matches the
            /// `DuringPlayback` member directly.
            /// </summary>
            internal bool IsDuringPlayback() =>
              this.owner._refreshMode.SelectedItem is ComboBoxItem
              {
                  Tag: DisplayRefreshMode.DuringPlayback
              };

            internal void ShowRecoveryNotice()
            {
                // A null notice becomes an empty string before localisation, so an absent notice
                // ends up as blank text.
                recoveryStatus.Text = LocalizationService.Get(DisplayRefreshService.Shared.RecoveryNotice ?? string.Empty);
                // The status text and the retry button are shown together, and only when the
                // localised text is not blank.
                recoveryStatus.Visibility = retryRecovery.Visibility =
                    string.IsNullOrWhiteSpace(recoveryStatus.Text) ? Visibility.Collapsed : Visibility.Visible;
            }

            internal async void RetryRecovery_OnClick(
              object _,
              RoutedEventArgs args)
            {
                // The button stays disabled while the retry is awaited, so a second click cannot
                // start an overlapping retry.
                this.retryRecovery.IsEnabled = false;
                await DisplayRefreshService.Shared.RetryRecoveryAsync();
                this.retryRecovery.IsEnabled = true;
                // The notice is refreshed after the retry so it shows the service's current
                // `RecoveryNotice`.
                this.ShowRecoveryNotice();
            }

            internal async void LoadMonitors_OnLoaded(
              object _,
              RoutedEventArgs args)
            {
                // The recovery notice is shown before the slower monitor enumeration begins.
                this.ShowRecoveryNotice();
                try
                {
                    // Enumeration runs on the thread pool; the code after the await updates the
                    // combo and adds controls.
                    WindowsDisplayRefresh.Display[] displays =
                      await Task.Run(() => WindowsDisplayRefresh.Read().Displays);
                    // If the dialog closed during enumeration, the combo is left untouched.
                    if (!this.owner.IsLoaded)
                        return;
                    // Clearing first means a second Loaded event rebuilds the list rather than
                    // adding duplicates.
                    this.owner._refreshMonitor.Items.Clear();
                    // For a display reporting 1920 by 1080, the label ends in "(1920 × 1080)". The
                    // Tag holds the display id used for matching.
                    foreach (WindowsDisplayRefresh.Display display in displays)
                        this.owner._refreshMonitor.Items.Add(
                          new ComboBoxItem
                          {
                              Tag = display.Id,
                              Content =
                                    $"{display.Name} — {display.GdiName} ({display.Source.Width} × {display.Source.Height})"
                          });
                    LibrarySettingsDialog.SelectTaggedItem(
                      this.owner._refreshMonitor,
                      this.settings.DisplayId);
                    // The saved id matched no connected display, so a placeholder labelled
                    // unavailable keeps that id selected instead of switching to another screen.
                    if (this.owner._refreshMonitor.SelectedItem == null && !string.IsNullOrWhiteSpace(
                      this.settings.DisplayId))
                    {
                        ComboBoxItem item = new()
                        {
                            Content = LocalizationService.Format("{0} — indisponible", this.settings.DisplayName),
                            DataContext = this.settings.DisplayName,
                            Tag = this.settings.DisplayId
                        };
                        this.owner._refreshMonitor.Items.Add(item);
                        this.owner._refreshMonitor.SelectedItem = item;
                    }
                    else if (this.owner._refreshMonitor.SelectedItem == null
                      && this.owner._refreshMonitor.Items.Count > 0)
                        this.owner._refreshMonitor.SelectedIndex = 0;
                }
                catch (Exception exception)
                {
                    // On failure the exception message is traced and a wrapped notice is appended
                    // to the content panel. The monitor combo keeps whatever items it already had.
                    UiPerformanceTrace.Event(
                      "DISPLAY_REFRESH_TARGET_SELECTED",
                      "Monitor enumeration unavailable: " + exception.Message);
                    TextBlock notice = new TextBlock
                    {
                        Text = LocalizationService.Get("Liste des écrans indisponible. Aucun changement automatique ne sera forcé."),
                        TextWrapping = TextWrapping.Wrap
                    };
                    // A resource reference, rather than a fixed brush, lets the text colour follow
                    // later resource changes.
                    notice.SetResourceReference(TextBlock.ForegroundProperty, "AccentPrimaryShade009");
                    this.content.Children.Add(notice);
                }
            }
        }

        private sealed class CategorySelectionScope
        {
            public string category;
            public LibrarySettingsDialog owner;
            internal bool IsCategoryItem(
              object item) =>
              item is ListBoxItem listItem
              && string.Equals(listItem.Tag as string, this.category, StringComparison.Ordinal);

            /// <summary>
            /// Posting at Loaded priority delays `BringIntoView` until layout has run, so the combo
            /// has a position to scroll to.
            /// </summary>
            internal void BringBackupFrequencyIntoViewAfterLayout() =>
              this.owner.Dispatcher.BeginInvoke(new Action(this.BringBackupFrequencyIntoView),
              System.Windows.Threading.DispatcherPriority.Loaded);

            internal void BringBackupFrequencyIntoView() =>
              this.owner.BackupFrequencyComboBox.BringIntoView();

            internal void BringBackupFrequencyIntoView_OnLoaded(
              object _,
              RoutedEventArgs e) =>
              this.BringBackupFrequencyIntoViewAfterLayout();
        }

        private sealed class PerformanceSectionScope
        {
            public LibrarySettingsDialog owner;
            public StackPanel content;
            public string savedPeriod;
            internal ComboBox AddCombo(
              string title,
              string description,
              params (string Label, string Value)[] choices)
            {
                // `FindResource` throws if the `SettingsComboBox` style cannot be found.
                Style box = (Style)this.owner.FindResource("SettingsComboBox");
                ComboBox combo = new()
                {
                    Style = box,
                    Width = 230,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                // Each label becomes the visible content and each value becomes the Tag, which
                // `IsSavedPeriod` later compares.
                foreach ((string Label, string Value) in choices)
                    combo.Items.Add(
                      new ComboBoxItem
                      {
                          Content = Label,
                          Tag = Value
                      });
                combo.SelectedIndex = 0;
                // The combo is wrapped in a `SettingItem` and appended to `content`, so choices
                // appear in call order.
                this.content.Children.Add(
                  new SettingItem
                  {
                      Title = title,
                      Description = description,
                      Content = combo
                  });
                return combo;
            }

            /// <summary>
            /// A null Tag matches when `savedPeriod` is also null, because `string.Equals` treats
            /// two nulls as equal.
            /// </summary>
            internal bool IsSavedPeriod(
              ComboBoxItem item) =>
              string.Equals(item.Tag as string, this.savedPeriod, StringComparison.Ordinal);

            internal void PerformanceRefresh_OnTick(
              object _,
              EventArgs e) =>
              this.owner.RequestPerformanceRefresh(false);

            internal void PerformanceVisibility_OnRoutedEvent(
              object _,
              RoutedEventArgs e) =>
              this.owner.UpdatePerformanceSectionVisibility();

            internal void PerformanceVisibility_OnPropertyChanged(
              object _,
              DependencyPropertyChangedEventArgs e) =>
              this.owner.UpdatePerformanceSectionVisibility();

            internal void PerformanceVisibility_OnEvent(
              object _,
              EventArgs e) =>
              this.owner.UpdatePerformanceSectionVisibility();

            /// <summary>
            /// On close, all three performance flags are reset and the timer is stopped. Any
            /// pending read is cancelled, and the null check skips this when no read exists.
            /// </summary>
            internal void PerformanceReset_OnClosed(
              object _,
              EventArgs e)
            {
                this.owner._performanceInitialized = false;
                this.owner._performanceVisible = false;
                this.owner._performanceRefreshPending = false;
                this.owner._performanceTimer.Stop();
                this.owner._performanceRead?.Cancel();
            }
        }

        private sealed class ContextMenuEditorScope
        {
            public ContextMenuContext context;
            public LibrarySettingsDialog owner;
            internal bool MatchesContext(
              ContextMenuProfile profile) =>
              profile.Context == this.context;

            /// <summary>
            /// The draft is captured before the order-change notification is sent.
            /// </summary>
            internal void CaptureDraftAndNotifyOrderChanged()
            {
                this.owner.CaptureContextMenuDraft();
                this.owner.NotifyInterfaceOrderChanged();
            }
        }

        private static class CachedPredicates
        {
            /// <summary>
            /// These static fields are shared by every dialog instance and stay null until
            /// assigned.
            /// </summary>
            public static Func<char, bool> hcb;
            public static Func<TextBlock, bool> hcc;
        }

        private async void UpdateRelayStatus()
        {
            jn relay = new jn();
            // A hidden pairing panel stops any running poll instead of starting one.
            if (!this.PhonePairingPanel.IsVisible)
            {
                this.StopRelayStatus();
                return;
            }
            // A non-null lifetime means a poll loop is already running, so only one loop exists at
            // a time.
            if (this._relayStatusLifetime != null)
                return;
            CancellationTokenSource lifetime;
            this._relayStatusLifetime = lifetime = new CancellationTokenSource();
            relay.cancellation = lifetime.Token;
            this.RelayStateText.Text = FormatRelayState("Checking");
            this.RelayLocationText.Text = "";
            // Earlier results are cleared, so the panel shows only the checking state until the
            // first status arrives.
            this.RelayAddressText.Visibility = this.RelayOtherInstallText.Visibility = Visibility.Collapsed;
            try
            {
                try
                {
                    using (PeriodicTimer timer = new PeriodicTimer(TimeSpan.FromSeconds(5)))
                    {
                        // The do-while loop makes the first check right away; after that, checks
                        // follow each five-second tick until the token is cancelled.
                        do
                        {
                            QuabenorRelayStatus status = await Task.Run<QuabenorRelayStatus>(relay.hgg, relay.cancellation);
                            // If `StopRelayStatus` or a newer loop replaced the lifetime during
                            // the await, this result is dropped.
                            if (this._relayStatusLifetime != lifetime)
                                return;
                            this.ShowRelayStatus(status);
                        }
                        while (await timer.WaitForNextTickAsync(relay.cancellation));
                    }
                }
                catch (OperationCanceledException) when (relay.cancellation.IsCancellationRequested)
                {
                }
            }
            finally
            {
                // The field is cleared only if it still holds this loop's source, so a newer
                // loop's source is not released.
                if (this._relayStatusLifetime == lifetime)
                    this._relayStatusLifetime = null;
                lifetime.Dispose();
            }
        }

        private async Task ForPortableStatus(
          string status,
          Func<CancellationToken, Task> run)
        {
            jj transfer = new jj();
            transfer.hfy = this;
            // The linked source is cancelled when the app's startup coordinator cancels, as well
            // as when it is cancelled directly.
            using (transfer.cancellation = CancellationTokenSource.CreateLinkedTokenSource(
              ((App)Application.Current).StartupCoordinator.Cancellation))
            {
                // The running operation's source is stored here while the delegate runs and is
                // cleared in finally.
                this._portableTransferOperation = transfer.cancellation;
                // The Closing handler is attached only for the length of this transfer and is
                // removed in finally.
                this.Closing += transfer.hfz;
                this.ExportPortableTransferButton.IsEnabled = this.ImportPortableTransferButton.IsEnabled = false;
                // The backup buttons' previous states are kept so they can be restored as they
                // were. Export, import and settings-only are simply re-enabled.
                bool createBackupEnabled = this.CreateBackupButton.IsEnabled;
                bool restoreBackupEnabled = this.RestoreBackupButton.IsEnabled;
                this.CreateBackupButton.IsEnabled = this.RestoreBackupButton.IsEnabled = this.SettingsOnlyTransfer.IsEnabled = false;
                this.PortableTransferStatus.Text = PortableText(status);
                try
                {
                    await run(transfer.cancellation.Token);
                }
                catch (OperationCanceledException) when (transfer.cancellation.IsCancellationRequested)
                {
                    // Only cancellation of this operation's own token is treated as a user-visible
                    // cancel, and no text is written once the dialog is hidden.
                    if (this.IsVisible)
                        this.PortableTransferStatus.Text = PortableText("Transfert annulé.");
                }
                catch (Exception exception)
                {
                    // Only the exception type name is traced, not its message.
                    UiPerformanceTrace.Event("PORTABLE_TRANSFER_FAILED", exception.GetType().Name);
                    if (this.IsVisible)
                    {
                        this.PortableTransferStatus.Text = PortableText("Transfert impossible. Vérifiez le fichier et les dossiers choisis, puis réessayez.");
                        // An `IOException` replaces the general message with one about file access
                        // and free space.
                        if (exception is IOException)
                            this.PortableTransferStatus.Text = PortableText("Transfert impossible. Vérifiez l’accès au fichier et l’espace disponible, puis réessayez.");
                    }
                }
                finally
                {
                    this.Closing -= transfer.hfz;
                    // The committing flag is cleared on every exit path, including after
                    // cancellation or failure.
                    this._portableTransferCommitting = false;
                    this._portableTransferOperation = null;
                    this.ExportPortableTransferButton.IsEnabled = this.ImportPortableTransferButton.IsEnabled = true;
                    this.SettingsOnlyTransfer.IsEnabled = true;
                    this.CreateBackupButton.IsEnabled = createBackupEnabled;
                    this.RestoreBackupButton.IsEnabled = restoreBackupEnabled;
                }
            }
        }
    }
}
