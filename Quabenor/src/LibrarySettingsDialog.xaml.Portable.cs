/*
 * Lets the user map each folder in an incoming transfer package to a local folder, then runs the
 * transfer steps with shared cancellation, status and progress handling.
 * SelectPortableDestinations builds one labelled combo per package source inside a
 * ConfirmCloseDialog and returns the chosen folders in source order. RunPortableTransferAsync
 * keeps this run's token source in _portableTransferCts and disables the transfer and archive
 * buttons while the supplied delegate runs. It then turns completion, cancellation or failure into
 * the status text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using FusePlayer.Services;

namespace FusePlayer;

public partial class LibrarySettingsDialog
{
    private QuabenorPortableTransfer.Folder[]? SelectPortableDestinations(
        QuabenorPortableTransfer.Package package,
        QuabenorPortableTransfer.Folder[] folders)
    {
        // With no sources there is nothing to map, so the dialog is skipped and an empty array is
        // returned; null is kept for a dismissed dialog.
        if (package.Sources.Count == 0) return Array.Empty<QuabenorPortableTransfer.Folder>();

        var panel = new System.Windows.Controls.StackPanel();
        var combos = new List<System.Windows.Controls.ComboBox>();
        foreach (var source in package.Sources)
        {
            // Only folders that QuabenorPortableTransfer.Supports accepts for this source are
            // offered.
            var candidates = folders
                .Where(folder => QuabenorPortableTransfer.Supports(folder, source))
                .ToArray();
            // A candidate counts as a match when both its library name and the last segment of its
            // path equal the source's, ignoring case.
            var compatibleByName = candidates
                .Where(folder => string.Equals(folder.LibraryName, source.LibraryName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(System.IO.Path.GetFileName(folder.Path),
                        source.FolderLabel,
                        StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // Index 0 is the null choice meaning this source is skipped, so candidate i sits at
            // index i + 1.
            LibrarySettingsDialog.PortableFolderChoice[] choices =
            [
                new LibrarySettingsDialog.PortableFolderChoice(
                    null,
                    PortableText("Ne pas importer ce dossier")),
                .. candidates.Select(folder => new LibrarySettingsDialog.PortableFolderChoice(folder, folder.Display))
            ];
            var label = new System.Windows.Controls.TextBlock
            {
                Text = LocalizationService.Format("{0} · {1} · {2} association(s)",
                    source.LibraryName,
                    source.FolderLabel,
                    source.Entries.Count),
                TextWrapping = TextWrapping.Wrap
            };
            label.SetResourceReference(FrameworkElement.StyleProperty, "FuseSettingTitle");
            // The combo preselects a folder only if exactly one candidate matches by name.
            // Example: with candidates [A, B, C] and only B matching, IndexOf gives 1 and the
            // combo opens on index 2, which is B. With zero or several matches it opens on the
            // skip entry.
            var combo = new System.Windows.Controls.ComboBox
            {
                ItemsSource = choices,
                DisplayMemberPath = nameof(LibrarySettingsDialog.PortableFolderChoice.Label),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 4, 0, 10),
                SelectedIndex = compatibleByName.Length == 1
                    ? Array.IndexOf(candidates, compatibleByName[0]) + 1
                    : 0
            };
            combo.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryDialogComboBox");
            System.Windows.Automation.AutomationProperties.SetLabeledBy(combo, label);
            // The tooltip shows the full label of the current choice and is refreshed on each
            // selection change below.
            System.Windows.Controls.ToolTipService.SetToolTip(
                combo,
                (combo.SelectedItem as LibrarySettingsDialog.PortableFolderChoice)?.Label);
            combo.SelectionChanged += (_, _) => System.Windows.Controls.ToolTipService.SetToolTip(
                combo,
                (combo.SelectedItem as LibrarySettingsDialog.PortableFolderChoice)?.Label);
            // combos keeps the same order as package.Sources, which is how each entry of the
            // result lines up with its source.
            combos.Add(combo);
            panel.Children.Add(label);
            panel.Children.Add(combo);
        }

        var dialog = new ConfirmCloseDialog(
            "Transfert entre PC",
            "Choisir les dossiers de destination",
            "Si un dossier n’apparaît pas, ajoutez-le à une médiathèque sur ce PC et attendez son indexation.",
            "Vérifier les fichiers",
            false,
            false,
            false,
            true);
        dialog.SetStructuredDetails(panel, width: 720, height: 640);
        // Null is returned when the dialog is dismissed or not confirmed.
        if (SecondaryWindowService.ShowDialog(dialog, this) != true || !dialog.Confirmed) return null;

        // Each element is the folder chosen for the source at the same position, or null where the
        // skip entry is selected.
        return combos
            .Select(box => (box.SelectedItem as LibrarySettingsDialog.PortableFolderChoice)?.Folder)
            .ToArray()!;
    }

    private async Task RunPortableTransferAsync(
        string status,
        Func<System.Threading.CancellationToken, Task> run)
    {
        // Any previous source is disposed and the field then points to this run's source.
        _portableTransferCts?.Dispose();
        var cancellation = _portableTransferCts = new System.Threading.CancellationTokenSource();
        _portableTransfer.IsEnabled = false;
        _configurationArchives.IsEnabled = false;
        PortableTransferState.Text = status;
        // The progress timer runs only while the delegate is in flight and is stopped in finally.
        SettingsTransferProgressTimer.Start();
        try
        {
            // The steps run on the UI thread, where they update the dialog; each one moves its own
            // heavy work to the thread pool.
            await run(cancellation.Token);
            PortableTransferState.Text = QuabenorPortableTransfer.Completed;
        }
        catch (OperationCanceledException)
        {
            // Cancellation through the token is reported as a cancelled state, not as an error.
            PortableTransferState.Text = QuabenorPortableTransfer.Cancelled;
        }
        catch (Exception exception)
        {
            // Any other exception leaves a failure status and shows its message in an error box.
            PortableTransferState.Text = PortableText("Transfert impossible");
            QuabenorMessageBox.Show(this,
                exception.Message,
                PortableText("Transfert entre PC"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // The buttons are re-enabled on every outcome, including failure.
            _portableTransfer.IsEnabled = true;
            _configurationArchives.IsEnabled = true;
            cancellation.Dispose();
            // The field is cleared only if it still holds this run's source, so a newer run that
            // replaced it keeps its own.
            if (ReferenceEquals(_portableTransferCts, cancellation)) _portableTransferCts = null;
            SettingsTransferProgress.Visibility = Visibility.Collapsed;
            SettingsTransferProgressTimer.Stop();
        }
    }
}
