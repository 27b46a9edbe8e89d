using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    private static readonly JsonSerializerOptions InterfaceSettingsJsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Writes the player settings of the current session (saved first) to the chosen file.
    /// </summary>
    private void ExportInterfaceSettings(string path)
    {
        try
        {
            PersistSession();
            var export = PlayerSettingsTransfer.CreateExport(_sessionStore.Load(), InterfaceSettingsJsonOptions);
            File.WriteAllText(path, export.ToJsonString(InterfaceSettingsJsonOptions));
            ShowToast(LocalizationService.Get("Paramètres exportés."));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            UiPerformanceTrace.Event("SETTINGS_EXPORT_FAILED", ex.Message);
            ShowToast(LocalizationService.Get("Impossible d’exporter les paramètres."));
        }
    }

    /// <summary>
    /// Reads an exported settings file into the saved session (the previous file kept as backup).
    /// The window reads its settings from the session at start, so the imported values apply once
    /// Quabenor is reopened.
    /// </summary>
    private void ImportInterfaceSettings(string path)
    {
        try
        {
            PersistSession();
            var session = _sessionStore.Load();
            var applied = PlayerSettingsTransfer.Apply(File.ReadAllText(path), session, InterfaceSettingsJsonOptions);
            if (applied == 0 || !_sessionStore.Save(session, true))
            {
                ShowToast(LocalizationService.Get("Aucun paramètre importé."));
                return;
            }
            MessageBox.Show(this, LocalizationService.Get("Les paramètres ont été importés. Rouvrez Quabenor pour les appliquer."),
                "Quabenor", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            UiPerformanceTrace.Event("SETTINGS_IMPORT_FAILED", ex.Message);
            ShowToast(LocalizationService.Get("Impossible d’importer les paramètres."));
        }
    }
}
