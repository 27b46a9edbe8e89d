using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Data.Sqlite;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Missing files the user confirms as deleted leave the catalogue, with their playlist entries
    /// and progress, after a safety backup. The catalogue journals the removal itself.
    /// </summary>
    private Task<bool> ConfirmHealthFilesDeletedAsync(IReadOnlyList<QuabenorHealthIssue> issues) =>
        ConfirmHealthCatalogueFilesAsync(issues, delete: true,
            "Retirer les fichiers supprimés",
            LocalizationService.Format("Retirer {0} fichier(s) supprimé(s) du catalogue ?", issues.Count),
            "Leurs fiches, leur progression et leurs entrées de playlists seront retirées. L’opération pourra être annulée depuis le journal des opérations.",
            "Retirer");

    /// <summary>
    /// Missing files take the new location proposed by the analysis, keeping their fiche,
    /// progress and playlist entries.
    /// </summary>
    private Task<bool> ConfirmHealthFileRelocationAsync(IReadOnlyList<QuabenorHealthIssue> issues) =>
        ConfirmHealthCatalogueFilesAsync(issues.Where(issue => !string.IsNullOrWhiteSpace(issue.ProposedPath)).ToArray(), delete: false,
            "Utiliser le nouvel emplacement",
            LocalizationService.Format("Associer {0} fichier(s) à leur nouvel emplacement ?", issues.Count),
            string.Join(Environment.NewLine, issues.Take(5).Select(issue => issue.Path + " → " + issue.ProposedPath)),
            "Utiliser");

    private Task<bool> ConfirmHealthEntriesRemovedAsync(IReadOnlyList<QuabenorHealthIssue> issues) =>
        ConfirmHealthMetadataRemovalAsync(issues,
            "Retirer les entrées",
            LocalizationService.Format("Retirer {0} entrée(s) orpheline(s) des médiathèques ?", issues.Count));

    private Task<bool> ConfirmHealthMetadataRemovedAsync(IReadOnlyList<QuabenorHealthIssue> issues) =>
        ConfirmHealthMetadataRemovalAsync(issues,
            "Retirer les informations",
            LocalizationService.Format("Retirer les informations obsolètes de {0} élément(s) ?", issues.Count));

    private async Task<bool> ConfirmHealthCatalogueFilesAsync(
        IReadOnlyList<QuabenorHealthIssue> issues, bool delete, string title, string question, string details, string confirmLabel)
    {
        if (issues.Count == 0) return false;
        if (!ConfirmHealthAction(title, question, details, confirmLabel)) return false;
        if (!await RequirePreOperationBackupAsync(title)) return false;
        var targets = issues
            .Select(issue => new CatalogueFileTarget(issue.EntityId, issue.Path, delete ? string.Empty : issue.ProposedPath))
            .ToArray();
        var backupId = _lastPreOperationBackupId;
        try
        {
            await RunScheduled(() => _mediaRepository.ChangeCatalogueFiles(targets, delete, backupId),
                BackgroundResource.Sql, BackgroundWorkPriority.Interaction);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or SqliteException or UnauthorizedAccessException)
        {
            ShowHealthActionFailure(title, ex);
            return false;
        }
        _healthCenterService.RemoveResolvedFileIssues(issues.Select(issue => issue.EntityId));
        return true;
    }

    /// <summary>
    /// The scope is captured when the user is asked and checked again when it is removed: a
    /// catalogue that changed in between removes nothing.
    /// </summary>
    private async Task<bool> ConfirmHealthMetadataRemovalAsync(IReadOnlyList<QuabenorHealthIssue> issues, string title, string question)
    {
        if (issues.Count == 0) return false;
        var libraries = _mediaLibraries.Select(CloneMediaLibrary).ToArray();
        HealthMetadataRemoval expected;
        try
        {
            expected = await RunScheduled(() => _mediaRepository.PrepareHealthMetadataRemoval(issues, libraries),
                BackgroundResource.Sql, BackgroundWorkPriority.Interaction);
        }
        catch (Exception ex) when (ex is InvalidOperationException or SqliteException)
        {
            ShowHealthActionFailure(title, ex);
            return false;
        }
        var details = LocalizationService.Format(
            "{0} fichier(s), {1} playlist(s) et {2} médiathèque(s) sont concernés. L’opération pourra être annulée depuis le journal des opérations.",
            expected.Scope.Targets.Length, expected.Scope.PlaylistIds.Length, expected.Scope.LibraryKeys.Length);
        if (!ConfirmHealthAction(title, question, details, "Retirer")) return false;
        if (!await RequirePreOperationBackupAsync(title)) return false;
        var backupId = _lastPreOperationBackupId;
        try
        {
            await RunScheduled(() => _mediaRepository.RemoveHealthMetadata(issues, libraries, expected, backupId),
                BackgroundResource.Sql, BackgroundWorkPriority.Interaction);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or SqliteException)
        {
            ShowHealthActionFailure(title, ex);
            return false;
        }
        return true;
    }

    private bool ConfirmHealthAction(string title, string question, string details, string confirmLabel)
    {
        var dialog = new ConfirmCloseDialog(title, question, details, confirmLabel, destructive: true, cancelByDefault: true);
        return ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this)) == true && dialog.Confirmed;
    }

    private void ShowHealthActionFailure(string title, Exception error)
    {
        UiPerformanceTrace.Event("HEALTH_ACTION_FAILED", $"{title}: {error.GetType().Name}");
        QuabenorMessageBox.Show(DialogOwnerWindow, error.Message, LocalizationService.Get(title),
            MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Opens the duplicate assistant on the given group. Opened from the health centre, that
    /// window comes back in front when the assistant closes.
    /// </summary>
    private void OpenDuplicateAssistant(string groupId, bool returnToHealth)
    {
        var dialog = new DuplicateAssistantDialog(
            new DuplicateAssistantService(_mediaRepository, _backgroundTaskScheduler),
            _mediaLibraries.Select(CloneMediaLibrary).ToArray(),
            groupId);
        dialog.Loaded += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
        ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this));
        if (returnToHealth && _healthCenterDialog is { IsVisible: true } health)
            SecondaryWindowService.EnsureInFront(health);
    }

    /// <summary>
    /// Has QuabenorLibrary write the edited records (--apply-media-edit) and rebuild their
    /// thumbnails. True only when the worker answered RESULT APPLIED and exited with 0; its
    /// progress lines show in the library status.
    /// </summary>
    private async Task<bool> ApplyLibraryMediaEditWithWorkerAsync(IEnumerable<TmdbMediaMetadata> updates)
    {
        var worker = FindQuabenorLibraryWorker();
        if (string.IsNullOrWhiteSpace(worker))
        {
            UiPerformanceTrace.Event("MEDIA_EDIT_WORKER_MISSING", string.Empty);
            return false;
        }
        var requestFile = Path.Combine(Path.GetTempPath(), $"quabenor-media-edit-{Guid.NewGuid():N}.json");
        try
        {
            await File.WriteAllTextAsync(requestFile, JsonSerializer.Serialize(updates.ToList()));
            var startInfo = new ProcessStartInfo
            {
                FileName = worker,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            startInfo.ArgumentList.Add("--apply-media-edit");
            startInfo.ArgumentList.Add("--request-file");
            startInfo.ArgumentList.Add(requestFile);
            using var process = Process.Start(startInfo);
            if (process is null) return false;
            var errors = process.StandardError.ReadToEndAsync();
            var applied = false;
            while (await process.StandardOutput.ReadLineAsync() is { } line)
            {
                if (line.StartsWith("PROGRESS\t", StringComparison.Ordinal))
                    ShowLibrarySyncStatus(line["PROGRESS\t".Length..]);
                else if (line == "RESULT\tAPPLIED")
                    applied = true;
            }
            await process.WaitForExitAsync();
            var errorText = await errors;
            if (process.ExitCode != 0 || !applied)
                UiPerformanceTrace.Event("MEDIA_EDIT_WORKER_FAILED", $"exit={process.ExitCode} error={errorText.Trim()}");
            return process.ExitCode == 0 && applied;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            UiPerformanceTrace.Event("MEDIA_EDIT_WORKER_FAILED", ex.Message);
            return false;
        }
        finally
        {
            try { File.Delete(requestFile); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// One metadata synchronization of a library through the worker: the given files only when a
    /// list is passed (already synchronized ones too when replaceMetadata is set), otherwise the
    /// files the library needs. A reported run rehashes changed files and tells the user its
    /// outcome; resume continues from the paused checkpoint.
    /// </summary>
    private Task SynchronizeSingleMediaLibraryAsync(
        MediaLibraryData library,
        bool reportFinalState = false,
        IReadOnlyCollection<string>? filePaths = null,
        bool replaceMetadata = false,
        bool resume = false) =>
        SynchronizeLibraryCoreAsync(library, reportFinalState, filePaths, replaceMetadata, resume);
}
