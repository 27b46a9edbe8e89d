/*
 * Runs the library settings dialog's handlers for custom file-type associations, settings export
 * and import, backup preferences, snapshots, creation and restore, and the storage, journal and
 * diagnostic-log buttons. Custom types live in `_customFileAssociationTypes`, and
 * `RefreshCustomFileAssociationChoices` rebuilds their rows from that list. Export, import, backup
 * preparation and restore checks are handed to event subscribers, so this dialog decides only when
 * to ask. Backup state sits in `_backupPreferences`, and `_backupSettingsInitialized` keeps the
 * change handlers from saving or loading anything until `InitializeBackupSettings` has filled the
 * controls.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using FusePlayer.Services;
using FusePlayer.Models;

namespace FusePlayer;

public partial class LibrarySettingsDialog : Window
{
    /// <summary>
    /// Rebuilds every custom-type row from scratch: old rows are detached from their panels, the
    /// extension-keyed map is emptied, then one row is made per entry in
    /// `_customFileAssociationTypes`. Call it after every change to that list, because the rows are
    /// not updated in place.
    /// </summary>
    private void RefreshCustomFileAssociationChoices()
    {
        // The `ToArray` snapshot keeps the loop from reading the dictionary's live value view
        // while rows are detached; the dictionary itself is cleared only afterward.
        foreach (var row in _customFileAssociationRows.Values.ToArray())
        {
            if (row.Parent is Panel parent) parent.Children.Remove(row);
        }
        _customFileAssociationRows.Clear();

        foreach (var type in _customFileAssociationTypes)
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var toggle = new CheckBox
            {
                Content = $"{type.Title} ({type.Extension}) · {LocalizationService.Get(type.IsAudio ? "Audio" : "Vidéo")}",
                IsChecked = type.Enabled,
                Style = (Style)FindResource("FuseSettingsToggle")
            };
            // These closures write straight into the data object, so ticking a box changes the
            // list entry at once with no separate save step here.
            toggle.Checked += (_, __) => type.Enabled = true;
            toggle.Unchecked += (_, __) => type.Enabled = false;
            row.Children.Add(toggle);
            // `Tag` carries the same data object that is stored in the list, which is what lets
            // the remove handler find and drop that exact entry.
            var remove = new Button
            {
                Content = "×",
                Tag = type,
                Width = 27,
                Height = 27,
                Padding = new Thickness(0),
                Margin = new Thickness(8, 0, 0, 0),
                ToolTip = LocalizationService.Get("Retirer ce type de fichier"),
                Style = (Style)FindResource("FuseSettingsButton")
            };
            remove.Click += RemoveCustomFileAssociation_OnClick;
            Grid.SetColumn(remove, 1);
            row.Children.Add(remove);
            CustomFileAssociationTypesPanel.Children.Add(row);
            // Keyed by extension, so two entries with the same key would leave only the last row
            // in the map; the add handler rejects duplicate extensions, ignoring case.
            _customFileAssociationRows[type.Extension] = row;
        }
    }

    private void AddCustomFileAssociation_OnClick(object sender, RoutedEventArgs e)
    {
        var title = CustomFileTitleTextBox.Text.Trim();
        var typedExtension = CustomFileExtensionTextBox.Text.Trim();
        // Adds a leading dot when it is missing: "mp3" becomes ".mp3" and ".mp3" stays as typed.
        // An empty box becomes ".", which is left for `NormalizeCustomTypes` to judge.
        var extension = typedExtension.StartsWith('.')
            ? typedExtension
            : $".{typedExtension}";
        // Audio only when the selected tag is "audio", ignoring case. With no tagged selection the
        // fallback "video" applies, so the result is false.
        var isAudio = string.Equals(
            GetSelectedTag(CustomFileKindComboBox, "video"),
            "audio",
            StringComparison.OrdinalIgnoreCase);

        var candidate = new CustomFileAssociationData
        {
            Title = title,
            Extension = extension,
            IsAudio = isAudio
        };

        // A blank title is refused here. Any other rule on what is valid comes from
        // `NormalizeCustomTypes`: the candidate counts as invalid when it returns no entries for
        // it.
        if (string.IsNullOrWhiteSpace(title) ||
            FileAssociationService.NormalizeCustomTypes(new[] { candidate }).Length == 0)
        {
            QuabenorMessageBox.Show(
                this,
                LocalizationService.Get("Entrez un titre et une extension valide, par exemple : MP3 et .mp3."),
                LocalizationService.Get("Format personnalisé"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The duplicate check covers both the built-in supported types and the custom list,
        // ignoring case, and it compares the extension before lowercasing.
        if (FileAssociationService.SupportedFileTypes.Any(type =>
            string.Equals(type.Extension, extension, StringComparison.OrdinalIgnoreCase)) ||
            _customFileAssociationTypes.Any(type =>
            string.Equals(type.Extension, extension, StringComparison.OrdinalIgnoreCase)))
        {
            QuabenorMessageBox.Show(
                this,
                LocalizationService.Get("Cette extension existe déjà dans la liste."),
                LocalizationService.Get("Format personnalisé"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Stores the extension in lowercase. `Enabled` is copied from the candidate, which never
        // set it, so it holds the property's default.
        _customFileAssociationTypes.Add(new CustomFileAssociationData
        {
            Title = candidate.Title,
            Extension = extension.ToLowerInvariant(),
            IsAudio = candidate.IsAudio,
            Enabled = candidate.Enabled
        });

        // Resets the form to an empty title and extension with "video" selected, then redraws the
        // rows so the new entry appears.
        CustomFileTitleTextBox.Clear();
        CustomFileExtensionTextBox.Clear();
        SelectTaggedItem(CustomFileKindComboBox, "video", "video");
        RefreshCustomFileAssociationChoices();
    }

    private void RemoveCustomFileAssociation_OnClick(object sender, RoutedEventArgs e)
    {
        // Only buttons whose `Tag` is a `CustomFileAssociationData` count. The list then removes
        // that entry and the rows are rebuilt.
        if (sender is Button { Tag: CustomFileAssociationData type })
        {
            _customFileAssociationTypes.Remove(type);
            RefreshCustomFileAssociationChoices();
        }
    }

    /// <summary>
    /// Receives the path chosen in the save dialog; the file is written by the subscriber, never by
    /// this dialog.
    /// </summary>
    public event Action<string>? ExportSettingsRequested;
    /// <summary>True when the settings were imported; the dialog then closes, so Save cannot write its older values back.</summary>
    public event Func<string, bool>? ImportSettingsRequested;

    /// <summary>
    /// Lets the owner report the result of an export or import on top of this dialog. Both the
    /// title and the message go through localization first.
    /// </summary>
    public void ShowTransferNotice(string title, string message)
    {
        QuabenorMessageBox.Show(this, LocalizationService.Get(message), LocalizationService.Get(title), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ExportSettings_OnClick(object sender, RoutedEventArgs e)
    {
        // The suggested folder is Documents\Quabenor\Exports. If it cannot be created for any
        // reason, the plain Documents folder is used instead.
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Quabenor",
            "Exports");
        try
        {
            Directory.CreateDirectory(directory);
        }
        catch
        {
            directory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = LocalizationService.Get("Exporter les paramètres Quabenor"),
            Filter = LocalizationService.Get("Configuration Quabenor (*.json)|*.json|Tous les fichiers|*.*"),
            DefaultExt = ".json",
            AddExtension = true,
            FileName = "quabenor-parametres.json",
            InitialDirectory = directory,
            OverwritePrompt = true
        };

        // `ShowDialog` returns a nullable result, and only an explicit true raises the export
        // event.
        if (SecondaryWindowService.ShowDialog(dialog, this) == true)
            ExportSettingsRequested?.Invoke(dialog.FileName);
    }

    private void ImportSettings_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = LocalizationService.Get("Importer les paramètres Quabenor"),
            Filter = LocalizationService.Get("Configuration Quabenor (*.json)|*.json|Tous les fichiers|*.*"),
            CheckFileExists = true,
            Multiselect = false
        };

        // With no subscriber, or with a subscriber that returns false, the comparison with true
        // fails and the dialog stays open.
        if (SecondaryWindowService.ShowDialog(dialog, this) == true
            && ImportSettingsRequested?.Invoke(dialog.FileName) == true)
        {
            // The flag is set before `Close` so the owner can tell that an import happened, and
            // Save is then not applied over the imported values.
            SettingsImported = true;
            Close();
        }
    }

    /// <summary>
    /// Order matters: the combo box and text box are filled while `_backupSettingsInitialized` is
    /// still false, so the change handlers they fire neither save the preferences back nor load
    /// media choices. The directory and snapshot views are filled last.
    /// </summary>
    private void InitializeBackupSettings()
    {
        _backupPreferences = QuabenorBackupService.LoadPreferences();
        // An unknown or empty stored frequency falls back to the "weekly" item.
        SelectTaggedItem(BackupFrequencyComboBox, _backupPreferences.Frequency, "weekly");
        BackupRetentionTextBox.Text = _backupPreferences.RetentionCount.ToString(CultureInfo.InvariantCulture);
        // Selecting index 0 runs the scope handler, which only sets the media picker's visibility
        // here because initialization is not finished.
        BackupRestoreScopeComboBox.SelectedIndex = 0;
        _backupSettingsInitialized = true;
        RefreshBackupDirectory();
        RefreshBackupSnapshots();
    }

    private void BackupPreferences_OnChanged(object sender, RoutedEventArgs e)
    {
        if (!_backupSettingsInitialized) return;
        _backupPreferences.Frequency = GetSelectedTag(BackupFrequencyComboBox, "weekly");
        // Unparsable text falls back to 10, and parsed values are clamped to 1–100: "abc" becomes
        // 10, "0" becomes 1 and "250" becomes 100.
        _backupPreferences.RetentionCount = ReadInteger(BackupRetentionTextBox, 1, 100, 10);
        try
        {
            // A failed write is only traced; the changed values stay in memory for the rest of
            // this dialog.
            QuabenorBackupService.SavePreferences(_backupPreferences);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            UiPerformanceTrace.Event("BACKUP_SETTINGS_WRITE_FAILED", ex.ToString());
        }
    }

    /// <summary>
    /// Shows the backup folder and the free space on its drive. A null path root leaves the
    /// free-space text unchanged, and a drive that is not ready, or that throws while being read,
    /// shows an empty text.
    /// </summary>
    private void RefreshBackupDirectory()
    {
        var directory = QuabenorBackupService.GetDirectory(_backupPreferences);
        BackupDirectoryTextBlock.Text = directory;
        try
        {
            var root = Path.GetPathRoot(directory);
            if (root is not null)
            {
                var drive = new DriveInfo(root);
                // Dividing by 1073741824 (2^30) turns bytes into GiB: 53687091200 bytes passes
                // 50.0 to the format.
                BackupFreeSpaceTextBlock.Text = drive.IsReady
                    ? LocalizationService.FormatKey("Settings.Backup.AvailableSpace", drive.AvailableFreeSpace / 1073741824d)
                    : string.Empty;
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            BackupFreeSpaceTextBlock.Text = string.Empty;
        }
    }

    /// <summary>
    /// Refreshes the folder and free-space text first, then the snapshot list.
    /// </summary>
    private void RefreshBackupsDisplay()
    {
        RefreshBackupDirectory();
        RefreshBackupSnapshots();
    }

    /// <summary>
    /// Rebuilds the list from `QuabenorBackupService.List`. Each item's `Tag` holds the snapshot
    /// path, which the media-loading and restore handlers read back.
    /// </summary>
    private void RefreshBackupSnapshots()
    {
        BackupSnapshotsList.Items.Clear();
        foreach (var snapshot in QuabenorBackupService.List(_backupPreferences))
        {
            BackupSnapshotsList.Items.Add(new ListBoxItem
            {
                Content = BackupDisplayCopy.Row(snapshot.Manifest),
                Tag = snapshot.Path,
                ToolTip = snapshot.Path
            });
        }
        // Selecting the first snapshot raises the selection handler, which loads media choices
        // when the media picker is visible.
        if (BackupSnapshotsList.Items.Count > 0) BackupSnapshotsList.SelectedIndex = 0;
    }

    private void ChooseBackupDirectory_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = LocalizationService.GetKey("Settings.Backup.LocationDialog"),
            InitialDirectory = QuabenorBackupService.GetDirectory(_backupPreferences)
        };
        if (SecondaryWindowService.ShowDialog(dialog, this) != true) return;
        // The new folder is assigned before the try block, so it stays in memory even if creating
        // the folder or saving the preferences then fails.
        _backupPreferences.DirectoryPath = dialog.FolderName;
        try
        {
            Directory.CreateDirectory(dialog.FolderName);
            QuabenorBackupService.SavePreferences(_backupPreferences);
            RefreshBackupDirectory();
            RefreshBackupSnapshots();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            QuabenorMessageBox.Show(this, ex.Message, LocalizationService.GetKey("Settings.Backup.Notice.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenStorageManager_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            SecondaryWindowService.ShowDialog(new StorageManagerDialog(), this);
            // The active cache profile label is reread whenever the manager dialog returns,
            // whatever its result.
            ActiveCacheProfileText.Text = LocalizationService.FormatKey(
                "Settings.Storage.ActiveProfile",
                LocalizationService.Get(CacheProfileService.DisplayName(CacheProfileService.ActiveProfile)));
        }
        catch (Exception ex) when (ex is System.Windows.Markup.XamlParseException or IOException or UnauthorizedAccessException)
        {
            // A stale or unavailable modal must not close Settings; the user
            // can try again.
            UiPerformanceTrace.Event("STORAGE_MANAGER_OPEN_FAILED", ex.ToString());
            QuabenorMessageBox.Show(
                this,
                LocalizationService.Get("Le gestionnaire de stockage n’a pas pu s’ouvrir. Les paramètres restent ouverts. Vous pouvez réessayer."),
                LocalizationService.Get("Gestionnaire de stockage"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private async void CreateBackup_OnClick(object sender, RoutedEventArgs e)
    {
        // Only an explicit false from the subscriber blocks the backup. With no subscriber the
        // result is null and the backup goes ahead.
        if (PrepareBackupRequested?.Invoke() == false)
        {
            QuabenorMessageBox.Show(this, LocalizationService.GetKey("Settings.Backup.Notice.SyncBeforeBackup"), LocalizationService.GetKey("Settings.Backup.Notice.BackupFailed"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The button stays disabled while the backup runs, and the finally block turns it back on
        // after success or failure.
        CreateBackupButton.IsEnabled = false;
        try
        {
            await _backupService.CreateAsync(QuabenorBackupKind.Manual, "Créée depuis les paramètres");
            // Reloads the list so the new snapshot appears before the success notice.
            RefreshBackupSnapshots();
            QuabenorMessageBox.Show(this, LocalizationService.GetKey("Settings.Backup.Notice.BackupCreated"), LocalizationService.GetKey("Settings.Backup.Notice.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            QuabenorMessageBox.Show(this, ex.Message, LocalizationService.GetKey("Settings.Backup.Notice.BackupFailed"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            CreateBackupButton.IsEnabled = true;
        }
    }

    private async void BackupRestoreScope_OnChanged(object sender, RoutedEventArgs e)
    {
        // This handler can fire while the window is still being built, before these named controls
        // are assigned.
        if (BackupMediaComboBox is null || BackupRestoreScopeComboBox is null) return;
        // Only the "Media" scope shows the media picker. No tagged selection falls back to "All",
        // which hides it.
        BackupMediaComboBox.Visibility = GetSelectedTag(BackupRestoreScopeComboBox, "All") == "Media"
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (_backupSettingsInitialized && BackupMediaComboBox.Visibility == Visibility.Visible)
            await LoadBackupMediaChoicesAsync();
    }

    private async void BackupSnapshots_OnChanged(object sender, RoutedEventArgs e)
    {
        // Media choices are reloaded for a new snapshot only after initialization and only while
        // the media picker is shown.
        if (!_backupSettingsInitialized || BackupMediaComboBox is null || BackupMediaComboBox.Visibility != Visibility.Visible) return;
        await LoadBackupMediaChoicesAsync();
    }

    private async Task LoadBackupMediaChoicesAsync()
    {
        // With no tagged selection the method returns at once, leaving the current choices as they
        // are.
        if (BackupSnapshotsList.SelectedItem is not ListBoxItem { Tag: string path }) return;
        // The old choices are cleared and the picker is locked while the archive is read, so a
        // choice from the previous snapshot cannot be picked meanwhile.
        BackupMediaComboBox.ItemsSource = null;
        BackupMediaComboBox.IsEnabled = false;
        try
        {
            // Reading the snapshot's media runs through the shared scheduler as visible-priority
            // disk work instead of on the UI thread.
            var choices = await BackgroundTaskScheduler.Shared.Schedule(
                "backup.list-media", BackgroundWorkPriority.Visible, BackgroundResource.Disk,
                _ => QuabenorBackupService.ListMedia(path));
            // The selected backup can change while the worker inspects the
            // archive; never let an older backup fill a newer selection.
            if (BackupSnapshotsList.SelectedItem is ListBoxItem { Tag: string current } &&
                string.Equals(path, current, StringComparison.OrdinalIgnoreCase))
                BackupMediaComboBox.ItemsSource = choices;
        }
        catch (Exception ex)
        {
            // A failure is only traced; the picker is left empty but is re-enabled in the finally
            // block.
            UiPerformanceTrace.Event("BACKUP_VALIDATION_FAILED", ex.ToString());
        }
        finally
        {
            BackupMediaComboBox.IsEnabled = true;
        }
    }

    private async void RestoreBackup_OnClick(object sender, RoutedEventArgs e)
    {
        // The steps run in order: selection, restore permission, scope, media choice, background
        // validation, user confirmation, preparation, then the restore itself. A failure at any
        // step ends the click before anything is restored.
        if (BackupSnapshotsList.SelectedItem is not ListBoxItem { Tag: string path }) return;
        if (CanRestoreRequested?.Invoke() == false)
        {
            QuabenorMessageBox.Show(this, LocalizationService.GetKey("Settings.Backup.Notice.SyncBeforeRestore"), LocalizationService.GetKey("Settings.Backup.Notice.RestoreTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // An item tag that is not a QuabenorRestoreScope name ends the click without any notice.
        if (!Enum.TryParse<QuabenorRestoreScope>(GetSelectedTag(BackupRestoreScopeComboBox, "All"), out var scope)) return;
        // A selected value that is not a string becomes null and triggers the missing-media
        // warning below.
        var mediaId = scope == QuabenorRestoreScope.Media ? BackupMediaComboBox.SelectedValue as string : null;
        if (scope == QuabenorRestoreScope.Media && string.IsNullOrWhiteSpace(mediaId))
        {
            QuabenorMessageBox.Show(this, LocalizationService.GetKey("Settings.Backup.Notice.SelectMedia"), LocalizationService.GetKey("Settings.Backup.Notice.RestoreTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            // Validation runs on the scheduler; any exception it throws is shown as an
            // invalid-backup message and stops the restore.
            await BackgroundTaskScheduler.Shared.Schedule(
                "backup.validate", BackgroundWorkPriority.UserSynchronization, BackgroundResource.Disk,
                _ => QuabenorBackupService.Validate(path));
        }
        catch (Exception ex)
        {
            QuabenorMessageBox.Show(this, ex.Message, LocalizationService.GetKey("Settings.Backup.Notice.InvalidBackup"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        var confirmation = new ConfirmCloseDialog(
            LocalizationService.GetKey("Settings.Backup.ConfirmRestore"),
            LocalizationService.GetKey("Settings.Backup.RestoreQuestion"),
            LocalizationService.GetKey("Settings.Backup.RestoreDescription"),
            LocalizationService.GetKey("Settings.Backup.Restore"),
            false, true, false, true);
        // Both the dialog result and the `Confirmed` property must be true to go on.
        if (SecondaryWindowService.ShowDialog(confirmation, this) != true || !confirmation.Confirmed) return;
        // Preparation is asked for only after confirmation, so cancelling the dialog prepares
        // nothing.
        if (PrepareBackupRequested?.Invoke() == false)
        {
            QuabenorMessageBox.Show(this, LocalizationService.GetKey("Settings.Backup.Notice.RestoreCancelled"), LocalizationService.GetKey("Settings.Backup.Notice.RestoreTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        RestoreBackupButton.IsEnabled = false;
        try
        {
            await _backupService.RestoreAsync(path, scope, mediaId);
            QuabenorMessageBox.Show(this, LocalizationService.GetKey("Settings.Backup.Notice.RestoreComplete"), LocalizationService.GetKey("Settings.Backup.Notice.RestoreTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            // A successful restore shuts the application down after the notice; the finally block
            // still runs as the handler unwinds.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            QuabenorMessageBox.Show(this, ex.Message, LocalizationService.GetKey("Settings.Backup.Notice.RestoreFailed"), MessageBoxButton.OK, MessageBoxImage.Error);
            // After a failed restore the snapshot list is reloaded.
            RefreshBackupSnapshots();
        }
        finally
        {
            RestoreBackupButton.IsEnabled = true;
        }
    }

    private void OpenOperationJournal_OnClick(object sender, RoutedEventArgs e)
    {
        SecondaryWindowService.ShowDialog(new FusePlayer.Dialogs.OperationJournalDialog(
            new QuabenorOperationJournal(),
            UndoOperationRequested ?? (_ => Task.FromResult(false))), this);
    }

    private void OpenDiagnosticLog_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var directory = Path.GetDirectoryName(PlayerDiagnosticLog.DiagnosticLogPath);
            // Creates the log's folder first so Explorer has a folder to open even before any log
            // has been written.
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            var processStart = new ProcessStartInfo
            {
                // Select the local log in Explorer rather than invoking an
                // arbitrary file-type handler for a support attachment.
                FileName = "explorer.exe",
                Arguments = $"/select,\"{PlayerDiagnosticLog.DiagnosticLogPath}\"",
                UseShellExecute = true
            };
            Process.Start(processStart);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            QuabenorMessageBox.Show(
                this,
                LocalizationService.Format("Impossible d’ouvrir l’emplacement du journal : {0}", ex.Message),
                LocalizationService.Get("JOURNAL DE DIAGNOSTIC"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Returns the tag only when the selected item is a `ComboBoxItem` whose `Tag` is a string;
    /// every other case returns `fallback`.
    /// </summary>
    private static string GetSelectedTag(ComboBox comboBox, string fallback) =>
        comboBox.SelectedItem is ComboBoxItem { Tag: string tag } ? tag : fallback;

    /// <summary>
    /// Matches tags ignoring case after trimming: a stored "Daily " selects the item tagged
    /// "daily". If neither the target nor the fallback matches, nothing is selected.
    /// </summary>
    private static void SelectTaggedItem(ComboBox comboBox, string selectedTag, string fallback)
    {
        var target = string.IsNullOrWhiteSpace(selectedTag) ? fallback : selectedTag.Trim();
        comboBox.SelectedItem = comboBox.Items.OfType<ComboBoxItem>()
                                    .FirstOrDefault(item => string.Equals(item.Tag as string, target, StringComparison.OrdinalIgnoreCase)) ??
                                comboBox.Items.OfType<ComboBoxItem>()
                                    .FirstOrDefault(item => string.Equals(item.Tag as string, fallback, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Parses with the invariant culture, which allows surrounding whitespace and a leading sign.
    /// </summary>
    private static int ReadInteger(TextBox textBox, int minimum, int maximum, int fallback)
    {
        if (!int.TryParse(textBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)) return fallback;
        return Math.Clamp(value, minimum, maximum);
    }
}
