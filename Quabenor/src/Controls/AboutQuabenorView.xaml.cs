/*
 * Shows version, operating system, runtime and distribution-channel details, and runs a
 * user-started update flow in three steps: check for a release, download its setup into a fresh
 * temporary folder, then verify and launch it. One CancellationTokenSource field marks the single
 * update operation in progress. BeginUpdateOperation sets it, FinishUpdateOperation clears it only
 * if it still matches, and each update entry point returns early while it is set or after
 * CloseUpdateView. _availableUpdate and _downloadedSetup carry results from one step to the next
 * and, together with the busy flag, decide which buttons RefreshUpdateActions shows. Link and
 * legal-file handlers open their targets through the shell and reveal a status line when that
 * fails.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using FusePlayer.Services;

namespace FusePlayer.Controls;

/// <summary>
/// Update and diagnostic view. Every outbound action is started explicitly.
/// </summary>
public partial class AboutQuabenorView : UserControl
{
    /// <summary>
    /// Holds a release known to be newer than the installed version. It is set only by
    /// DisplayAvailableUpdate and cleared whenever a new check starts.
    /// </summary>
    private WindowsUpdateRelease? _availableUpdate;
    /// <summary>
    /// Holds the setup path only after DownloadAsync finished without an exception. It is cleared
    /// by a new check, a new download or a failed verification.
    /// </summary>
    private string? _downloadedSetup;
    /// <summary>
    /// Holds the running operation, so a non-null value means busy.
    /// </summary>
    private CancellationTokenSource? _updateOperation;
    /// <summary>
    /// Set once by CloseUpdateView and never reset. After that, no new operation starts and no
    /// status text is written.
    /// </summary>
    private bool _updateViewClosed;
    private readonly Version _installedVersion = QuabenorApplicationVersion.Current;

    /// <summary>Creates the about view.</summary>
    public AboutQuabenorView()
    {
        InitializeComponent();
        LocalizationService.ApplyToElement(this);
        VersionText.Text = " " + QuabenorApplicationVersion.Label;
        OperatingSystemText.Text = RuntimeInformation.OSDescription + " · " +
            RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
        RuntimeText.Text = RuntimeInformation.FrameworkDescription + " / WPF · " +
            RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        var channel = WindowsUpdateService.DistributionMetadata("QuabenorDistributionChannel");
        // A null or unrecognised channel falls to the unknown label. "site-stable" gives the
        // stable label only when the install reports itself as stable; otherwise it shares the
        // portable label with "stable".
        DistributionText.Text = channel switch
        {
            "site-stable" when WindowsUpdateService.IsInstalledStable => LocalizationService.GetKey("About.ChannelStable"),
            "site-stable" or "stable" => LocalizationService.GetKey("About.ChannelPortable"),
            "setup-preview" => LocalizationService.GetKey("About.ChannelPreview"),
            "development" => LocalizationService.GetKey("About.ChannelDevelopment"),
            _ => LocalizationService.GetKey("About.ChannelUnknown")
        };
    }

    private void CheckUpdates_OnClick(object sender, RoutedEventArgs e) => BeginUpdateCheck();

    internal async void BeginUpdateCheck()
    {
        // This guard keeps overlapping operations from replacing each other's state.
        if (_updateOperation is not null || _updateViewClosed) return;

        // Stale results are cleared first, so a failed or older check cannot leave the download or
        // open buttons pointing at an earlier release.
        _availableUpdate = null;
        _downloadedSetup = null;
        var session = BeginUpdateOperation("Recherche des mises à jour…");
        try
        {
            var release = await WindowsUpdateService.CheckAsync(session.Token);
            // Once the view is closed, the result is dropped, but the finally block still disposes
            // the session.
            if (_updateViewClosed) return;
            if (release is null)
            {
                SetUpdateStatus("Aucune version stable n’est disponible sur quabenor.example.");
                return;
            }

            // A release that is not newer only updates the text, and _availableUpdate stays null,
            // so the download button stays hidden.
            if (!release.IsNewerThan(_installedVersion))
            {
                UpdateStatus.Text = LocalizationService.FormatKey("About.NoNewerUpdate", release.DisplayVersion);
                return;
            }

            DisplayAvailableUpdate(release);
        }
        catch (OperationCanceledException) when (session.IsCancellationRequested)
        {
            SetUpdateStatus("Vérification annulée.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException
            or System.Text.Json.JsonException or CryptographicException or FormatException or OperationCanceledException)
        {
            // Only the exception type name is traced, not its message.
            UiPerformanceTrace.Event("WINDOWS_UPDATE_CHECK_FAILED", ex.GetType().Name);
            SetUpdateStatus("Impossible de vérifier la mise à jour. Aucun fichier n’a été téléchargé.");
        }
        finally
        {
            FinishUpdateOperation(session);
        }
    }

    private void DownloadUpdate_OnClick(object sender, RoutedEventArgs e)
    {
        if (_availableUpdate is { } release)
            BeginSetupDownload(release);
    }

    private void DisplayAvailableUpdate(WindowsUpdateRelease release)
    {
        _availableUpdate = release;
        UpdateStatus.Text = LocalizationService.Format("Quabenor {0} est disponible.", release.DisplayVersion);
    }

    internal async void BeginSetupDownload(WindowsUpdateRelease release)
    {
        // The newer-version test is repeated here because this method is internal and can be
        // called with any release.
        if (_updateOperation is not null || _updateViewClosed || !release.IsNewerThan(_installedVersion)) return;
        if (release.IsExpired)
        {
            SetUpdateStatus("La fiche de mise à jour a expiré. Vérifiez à nouveau les mises à jour.");
            // Because the release is expired, this refresh collapses the download button.
            RefreshUpdateActions();
            return;
        }

        _downloadedSetup = null;
        DisplayAvailableUpdate(release);
        try
        {
            // The "N" format gives 32 hex digits without hyphens. Each download therefore gets its
            // own folder under QuabenorUpdates and never overwrites an earlier file.
            var folder = Path.Combine(Path.GetTempPath(), "QuabenorUpdates", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // DownloadUpdateAsync handles its own failures, so this catch only sees IO or access
            // errors from preparing the folder.
            await DownloadUpdateAsync(release, Path.Combine(folder, release.FileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetUpdateStatus("Impossible de préparer le téléchargement. Réessayez ou consultez quabenor.example.");
            RefreshUpdateActions();
        }
    }

    private async Task DownloadUpdateAsync(WindowsUpdateRelease release, string destination)
    {
        var session = BeginUpdateOperation("Téléchargement de la mise à jour…");
        // Progress<int> created on the UI thread posts reports back to it. A late report from a
        // finished or replaced session is ignored.
        var progress = new Progress<int>(percent =>
        {
            if (!_updateViewClosed && ReferenceEquals(session, _updateOperation))
                UpdateStatus.Text = LocalizationService.Format("Téléchargement : {0} %", percent);
        });
        try
        {
            await WindowsUpdateService.DownloadAsync(release, destination, progress, session.Token);
            if (!_updateViewClosed)
            {
                // The path is stored only after a successful download, which is what makes the
                // open button appear.
                _downloadedSetup = destination;
                SetUpdateStatus("Téléchargement vérifié. Ouvrez le programme d’installation pour choisir quoi conserver.");
            }
        }
        catch (OperationCanceledException) when (session.IsCancellationRequested)
        {
            SetUpdateStatus("Téléchargement annulé.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
            or InvalidDataException or NotSupportedException or OperationCanceledException)
        {
            SetUpdateStatus("Téléchargement interrompu ou fichier non vérifié. Réessayez ou consultez quabenor.example.");
        }
        finally
        {
            FinishUpdateOperation(session);
        }
    }

    private async void OpenSetup_OnClick(object sender, RoutedEventArgs e)
    {
        // Opening needs an idle view, a downloaded file and a still-newer release.
        if (_updateOperation is not null || _updateViewClosed ||
            _downloadedSetup is not { } setup || _availableUpdate is not { } release || !release.IsNewerThan(_installedVersion))
            return;

        var session = BeginUpdateOperation("Vérification du programme d’installation de Quabenor…");
        try
        {
            // The stream denies writers while it is open, and it stays open until the try block
            // ends, including while Process.Start runs.
            await using var source = new FileStream(setup, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The token only stops the task if it is cancelled before Verify starts. A cancel
            // during verification is caught by the check after it.
            var verified = await Task.Run(() => WindowsSetupTrust.Verify(source, release), session.Token);
            if (_updateViewClosed || session.IsCancellationRequested) return;
            // Expiry is checked again because time has passed since the download. Clearing the
            // path hides the open button.
            if (!verified || release.IsExpired)
            {
                _downloadedSetup = null;
                SetUpdateStatus("Le programme d’installation ne correspond pas à la mise à jour vérifiée. Il n’a pas été ouvert.");
                return;
            }

            // Disposing the Process object only releases its handle; the setup keeps running.
            using var process = Process.Start(new ProcessStartInfo(setup) { UseShellExecute = true });
            SetUpdateStatus("Programme d’installation ouvert. Fermez Quabenor quand l’assistant vous le demande.");
        }
        catch (OperationCanceledException) when (session.IsCancellationRequested)
        {
            SetUpdateStatus("Ouverture annulée.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            SetUpdateStatus("Impossible d’ouvrir le programme d’installation. Rien n’a été installé.");
        }
        finally
        {
            FinishUpdateOperation(session);
        }
    }

    /// <summary>
    /// This overwrites _updateOperation without checking it, so callers must test for busy before
    /// calling.
    /// </summary>
    private CancellationTokenSource BeginUpdateOperation(string status)
    {
        var operation = new CancellationTokenSource();
        _updateOperation = operation;
        SetUpdateStatus(status);
        RefreshUpdateActions();
        return operation;
    }

    private void FinishUpdateOperation(CancellationTokenSource operation)
    {
        // The identity check keeps a finishing older session from clearing a newer one. The source
        // is disposed in every case.
        if (ReferenceEquals(_updateOperation, operation)) _updateOperation = null;
        operation.Dispose();
        if (!_updateViewClosed) RefreshUpdateActions();
    }

    /// <summary>
    /// Status strings go through LocalizationService.Get before they are shown.
    /// </summary>
    private void SetUpdateStatus(string status)
    {
        if (!_updateViewClosed)
            UpdateStatus.Text = LocalizationService.Get(status);
    }

    /// <summary>
    /// Example: after a check finds a newer release, download is visible and open is collapsed.
    /// After the download, they swap. When the release has expired, both are collapsed.
    /// </summary>
    private void RefreshUpdateActions()
    {
        var busy = _updateOperation is not null;
        CheckUpdateButton.IsEnabled = !busy;
        DownloadUpdateButton.IsEnabled = !busy;
        DownloadUpdateButton.Visibility = _availableUpdate is { IsExpired: false } && _downloadedSetup is null
            ? Visibility.Visible : Visibility.Collapsed;
        OpenSetupButton.IsEnabled = !busy;
        OpenSetupButton.Visibility = _downloadedSetup is not null && _availableUpdate is { IsExpired: false }
            ? Visibility.Visible : Visibility.Collapsed;
        CancelUpdateButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// This only signals the token. Clean-up happens in the operation's own finally block.
    /// </summary>
    private void CancelUpdate_OnClick(object sender, RoutedEventArgs e) => _updateOperation?.Cancel();

    private void UpdateLink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Marking the event handled stops the Hyperlink from navigating on its own, so the shell
        // start below is the only action.
        e.Handled = true;
        try
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            SetUpdateStatus("Impossible d’ouvrir ce lien. L’adresse est affichée ci-dessus.");
        }
    }

    /// <summary>
    /// The view does not dispose the source here. The running operation's finally block still
    /// disposes it.
    /// </summary>
    internal void CloseUpdateView()
    {
        _updateViewClosed = true;
        _updateOperation?.Cancel();
    }

    private void ProjectLink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        e.Handled = true;
        ContactLinkStatus.Visibility = Visibility.Collapsed;
        try
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // The visible address remains available when Windows declines to start a browser.
            ContactLinkStatus.Visibility = Visibility.Visible;
        }
    }

    private void OpenLegalFile_OnClick(object sender, RoutedEventArgs e)
    {
        // A sender that is not a Button, a missing Tag or an unknown Tag gives null, and the click
        // is ignored.
        var legalFile = (sender as Button)?.Tag as string switch
        {
            "gpl" => Path.Combine("Licenses", "GPL-3.0.txt"),
            "attribution" => "ATTRIBUTION.txt",
            "third-party" => "THIRD-PARTY-NOTICES.txt",
            _ => null
        };
        if (legalFile is null) return;
        // Paths are resolved against the application base directory, not the current directory.
        var path = Path.Combine(AppContext.BaseDirectory, legalFile);
        LegalFileStatus.Visibility = Visibility.Collapsed;
        try
        {
            if (File.Exists(path))
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                return;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // The status line explains that this batch/package location cannot be opened here.
        }
        // This line is reached when the file is missing or the shell refused to open it.
        LegalFileStatus.Visibility = Visibility.Visible;
    }
}
