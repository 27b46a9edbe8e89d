using System.Windows;
using System.Windows.Threading;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Interactive services: the library snapshot later steps read, then the audio endpoint
    /// monitoring the player relies on. The phase's fallback takes over when either fails.
    /// </summary>
    private async Task PrepareInteractiveStartupServicesAsync()
    {
        _startupLibrarySnapshot = _mediaLibraries.Select(CloneMediaLibrary).ToArray();
        await StartAudioEndpointMonitoring();
        _startupServicesReady = true;
        ApplicationStartup.SetContext("services.state", "ready");
    }

    /// <summary>
    /// Waits, one layout pass at a time, until the home viewport has a width (at most about two
    /// seconds); the caller checks the width again and fails the phase without one.
    /// </summary>
    private async Task WaitForStartupViewportAsync()
    {
        for (int pass = 0; pass < 120 && !IsStartupStopping; pass++)
        {
            if (TryGetLibraryHomeViewportWidth(out _))
            {
                return;
            }

            await Dispatcher.InvokeAsync(UpdateLayout, DispatcherPriority.Loaded);
            await Task.Delay(16);
        }
    }

    /// <summary>
    /// Waits until the window has its size, and, when asked, the home viewport its width and the
    /// home its first sections, so what shows first is the final geometry.
    /// </summary>
    private async Task WaitForStartupHomeGeometryAsync(bool requireSections, bool requireViewport, CancellationToken cancellation)
    {
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            if (IsStartupStopping)
            {
                return;
            }

            if (IsLoaded && ActualWidth > 0 && ActualHeight > 0
                && (!requireViewport || TryGetLibraryHomeViewportWidth(out _))
                && (!requireSections || LibraryHomeSectionsPanel.Children.Count > 0))
            {
                return;
            }

            await Dispatcher.InvokeAsync(UpdateLayout, DispatcherPriority.Loaded, cancellation);
            await Task.Delay(16, cancellation);
        }
    }

    /// <summary>The startup screen is gone: the home takes input.</summary>
    private void CommitStartupHomeInput()
    {
        AppShell.IsEnabled = true;
        AppShell.IsHitTestVisible = true;
        ApplicationStartup.SetContext("input.state", "home");
    }

    /// <summary>
    /// One full layout and render pass with the final window state, so the first frame the user
    /// can act on is complete.
    /// </summary>
    private async Task PrepareFirstInteractiveFrameAsync(CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        UpdateVideoOverlayPresentationState();
        await Dispatcher.InvokeAsync(UpdateLayout, DispatcherPriority.Render, cancellation);
        UpdateResponsiveInterfaceScale();
    }

    /// <summary>
    /// The last gate before the window is released: home and services prepared, a measured window
    /// that is still open. issue names the first missing condition.
    /// </summary>
    private bool CanEnterInteractiveState(out string issue)
    {
        issue = IsStartupStopping ? "fermeture en cours"
            : !_startupHomeReady ? "Accueil non préparé"
            : !_startupServicesReady ? "services non préparés"
            : !IsLoaded || ActualWidth <= 0 || ActualHeight <= 0 ? "fenêtre non mesurée"
            : string.Empty;
        return issue.Length == 0;
    }

    /// <summary>
    /// Work deferred until the window is usable starts now: the periodic audio output checks, then
    /// each automatic component that safe mode leaves on (the same work re-enabling it restarts).
    /// </summary>
    private Task StartSecondaryStartupWorkAsync()
    {
        if (IsStartupStopping)
        {
            return Task.CompletedTask;
        }

        _audioRecoveryTimer.Start();
        if (_safeMode.IsEnabled(SafeModeComponent.AutomaticAnalysis))
        {
            _libraryCatalogPollTimer.Start();
            RebuildLibraryFileWatchers();
        }
        if (_safeMode.IsEnabled(SafeModeComponent.TmdbAutomation))
        {
            QueueQuabenorLibraryCatalogPreparation();
        }
        if (_safeMode.IsEnabled(SafeModeComponent.Synchronization))
        {
            QueuePendingLibrarySynchronizationPrompt();
        }
        if (_safeMode.IsEnabled(SafeModeComponent.Maintenance))
        {
            _sqlMaintenanceTimer.Start();
            _ = CreateScheduledBackupIfDueAsync();
        }
        _ = Task.Run(() => QuabenorMobileApi.RestoreAccessAsync(ApplicationStartup.Cancellation));
        ApplicationStartup.SetContext("scheduler.state", "ready; secondary work started");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The automatic snapshot of the backup settings' frequency, taken once its interval has passed;
    /// run after the secondary work and on each maintenance tick, so only while Maintenance is on.
    /// </summary>
    private async Task CreateScheduledBackupIfDueAsync()
    {
        if (_isClosing)
        {
            return;
        }
        try
        {
            await new QuabenorBackupService().CreateScheduledIfDueAsync();
        }
        catch (Exception exception)
        {
            WriteDiagnosticLog("Sauvegarde programmée : " + exception.Message);
        }
    }

    /// <summary>A series data file changed on disk (watcher thread).</summary>
    private void CollectionFileChanged(string path) => OnSeriesDataFileChanged(path);
}
