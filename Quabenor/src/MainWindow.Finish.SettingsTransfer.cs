using System;
using System.IO;
using System.Text.Json;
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
    /// Reads an exported settings file into the saved session (the previous file kept as backup)
    /// and takes the window's settings back from it. True once imported.
    /// </summary>
    private bool ImportInterfaceSettings(string path)
    {
        try
        {
            PersistSession();
            var session = _sessionStore.Load();
            var applied = PlayerSettingsTransfer.Apply(File.ReadAllText(path), session, InterfaceSettingsJsonOptions);
            if (applied == 0 || !_sessionStore.Save(session, true))
            {
                ShowToast(LocalizationService.Get("Aucun paramètre importé."));
                return false;
            }
            RestoreSession(session, loadPlaylist: false, applyPreferences: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            UiPerformanceTrace.Event("SETTINGS_IMPORT_FAILED", ex.Message);
            ShowToast(LocalizationService.Get("Impossible d’importer les paramètres."));
            return false;
        }
    }
}
