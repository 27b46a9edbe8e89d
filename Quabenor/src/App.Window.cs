using System.Windows;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Windows.Threading;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// The start of Quabenor with its main window: every startup phase the application runs, in
/// dependency order through the StartupCoordinator, then the window's own phases
/// (MainWindow.InitializeApplicationAsync), and the members the window calls back during them.
/// </summary>
public partial class App
{
    private NavigationService? _navigation;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The installer starts Quabenor once with this argument to pin it to Start.
        if (SetupStartMenuPin.Configure(e.Args, !File.Exists(StorageRootService.PortableMarkerPath), "Quabenor"))
            return;
        // A start with files (Explorer, a file association) hands them to the window already
        // running and ends; with none running it starts as usual.
        var externalLocations = FusePlayer.MainWindow.ResolveCommandLineMediaLocations();
        if (ExternalOpenChannel.AnotherInstanceRuns() && externalLocations.Length > 0
            && await ExternalOpenChannel.TrySendAsync(externalLocations, TimeSpan.FromSeconds(5)))
        {
            Shutdown();
            return;
        }
        StartupCoordinator = new StartupCoordinator();
        ObserveUnhandledErrors();
        bool requestedSafeMode = e.Args.Contains(SafeModeArgument, StringComparer.OrdinalIgnoreCase);
        bool requestedNormal = e.Args.Contains(NormalStartArgument, StringComparer.OrdinalIgnoreCase);
        MainWindow? window = null;
        try
        {
            var phases = ServicePhases(requestedSafeMode, requestedNormal);
            await RunPhasesAsync(phases, []);
            // Reduced Safe Mode (Safe Mode that failed twice) opens only the recovery view over
            // the shell: no catalogue, navigation, library engine or window content.
            bool recoveryOnly = _safeMode.IsReducedSafeMode;
            StartupVisualPalette? palette = null;
            var windowPhases = WindowPhases(() => window, created => window = created, () => palette, captured => palette = captured, recoveryOnly);
            var completed = phases.Keys.ToList();
            // Safe Mode starts no library engine.
            if (_safeMode.IsSafeMode && !recoveryOnly)
            {
                windowPhases.Remove(StartupPhaseCatalog.Host);
                StartupCoordinator.SkipPhase(StartupPhaseCatalog.Host, "mode sans échec");
                completed.Add(StartupPhaseCatalog.Host);
            }
            await RunPhasesAsync(windowPhases, completed);
            if (recoveryOnly)
            {
                window!.ShowStartupRecovery(new StartupRecoveryView(StartupCoordinator, _safeMode.Reason));
                StartupCoordinator.Phase(ApplicationStartupState.RecoveryMode, "Démarrage sécurisé : centre de récupération.");
                return;
            }
            _ = ExternalOpenChannel.ListenAsync(locations => window!.Dispatcher.BeginInvoke(
                new Action(() => window.HandleExternalOpenRequest(locations))), CancellationToken.None);
            window!.PrepareShellForInteraction();
            await window.InitializeApplicationAsync();
        }
        catch (OperationCanceledException) when (StartupCoordinator.IsClosing)
        {
        }
        catch (Exception error)
        {
            // InitializeApplicationAsync has already recorded its own failure.
            if (StartupCoordinator.HasFailed || StartupCoordinator.IsClosing)
                return;
            _safeMode.MarkFailure(error);
            // With a startup screen the failure and its actions show there.
            if (window is { HasStartupPresentation: true })
            {
                StartupCoordinator.Fail(error);
                return;
            }
            // Otherwise the recovery window opens; its read-only checks run on the startup
            // cancellation, so the start is not failed (which cancels it) but left in recovery,
            // with the report on disk where its diagnostic actions find it.
            StartupCoordinator.SaveTerminatingDiagnostic(error);
            StartupCoordinator.Phase(ApplicationStartupState.RecoveryMode, "Démarrage sécurisé : centre de récupération.");
            new StartupRecoveryWindow(StartupCoordinator, _safeMode.Reason).Show();
        }
    }

    private async Task RunPhasesAsync(
        Dictionary<string, (Func<CancellationToken, Task> Run, Func<Exception, CancellationToken, Task>? Fallback)> phases,
        IReadOnlyCollection<string> completed)
    {
        foreach (var id in StartupPhaseOrder.Order(phases.Keys, completed))
            await StartupCoordinator.RunPhaseAsync(id, phases[id].Run, phases[id].Fallback);
    }

    /// <summary>
    /// The phases from the catalogue and the services the window needs up to its first content.
    /// </summary>
    private Dictionary<string, (Func<CancellationToken, Task> Run, Func<Exception, CancellationToken, Task>? Fallback)> WindowPhases(
        Func<MainWindow?> window, Action<MainWindow> created, Func<StartupVisualPalette?> palette, Action<StartupVisualPalette> captured, bool recoveryOnly)
    {
        var startup = StartupCoordinator;
        var phases = new Dictionary<string, (Func<CancellationToken, Task> Run, Func<Exception, CancellationToken, Task>? Fallback)>
        {
            [StartupPhaseCatalog.Shell] = (
                _ =>
                {
                    var visuals = StartupVisualPalette.Capture();
                    captured(visuals);
                    created(new MainWindow(visuals));
                    return Task.CompletedTask;
                },
                null),
            [StartupPhaseCatalog.Bounds] = (
                _ =>
                {
                    _placement.Apply(window()!);
                    return Task.CompletedTask;
                },
                (_, _) =>
                {
                    // Windows places the window; the stored placement is not changed.
                    window()!.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    window()!.WindowState = WindowState.Normal;
                    return Task.CompletedTask;
                }),
            [StartupPhaseCatalog.Chrome] = (
                _ =>
                {
                    var shell = window()!;
                    if (WindowChrome.GetWindowChrome(shell) is null)
                        throw new InvalidOperationException("Chrome de fenêtre absent.");
                    // Creates the window handle, so SourceInitialized applies the native appearance
                    // before the first show.
                    new WindowInteropHelper(shell).EnsureHandle();
                    return Task.CompletedTask;
                },
                null),
            [StartupPhaseCatalog.Splash] = (
                _ =>
                {
                    window()!.PrepareStartupAnimation(palette()!);
                    return Task.CompletedTask;
                },
                null),
            [StartupPhaseCatalog.Show] = (_ => window()!.ShowStartupAsync(), null)
        };
        if (recoveryOnly)
            return phases;
        phases[StartupPhaseCatalog.Repository] = (
            token => Task.Run(() =>
            {
                _ = MediaRepository.Shared;
                startup.SetContext("repository.state", "ready");
            }, token),
            null);
        phases[StartupPhaseCatalog.Navigation] = (
            _ =>
            {
                // Safe Mode keeps the history in memory only.
                _navigation = new NavigationService(_safeMode.IsSafeMode, _session.NavigationHistoryRetentionDays);
                startup.SetContext("navigation.state", "ready");
                return Task.CompletedTask;
            },
            (_, _) =>
            {
                _navigation = new NavigationService(true, _session.NavigationHistoryRetentionDays);
                startup.SetContext("navigation.state", "in memory");
                return Task.CompletedTask;
            });
        phases[StartupPhaseCatalog.Host] = (
            async token =>
            {
                if (!await LibraryHostStartupClient.EnsureAsync(token))
                    throw new InvalidOperationException("Moteur de médiathèque indisponible.");
            },
            (_, _) => Task.CompletedTask);
        phases[StartupPhaseCatalog.Content] = (
            _ =>
            {
                var shell = window()!;
                shell.InitializeStartupView(_safeMode, _session, _navigation!);
                shell.InitializeStartupContent(_session);
                return Task.CompletedTask;
            },
            null);
        return phases;
    }

    /// <summary>
    /// Phase PrepareMaximizedHome: the home opens maximized on its monitor; Windows refusing the
    /// maximization fails the phase (its fallback keeps a valid normal window).
    /// </summary>
    internal async Task PrepareMaximizedHomeAsync(MainWindow window, bool startup)
    {
        window.WindowState = WindowState.Maximized;
        await window.Dispatcher.InvokeAsync(window.UpdateLayout, DispatcherPriority.Loaded);
        if (window.WindowState != WindowState.Maximized)
            throw new InvalidOperationException("Windows a refusé la maximisation.");
        StartupCoordinator.SetContext("layout.window", $"maximized {window.ActualWidth:F0}x{window.ActualHeight:F0} startup={startup}");
    }

    /// <summary>
    /// Fallback of PrepareMaximizedHome: a normal window centred on the work area of its monitor.
    /// </summary>
    internal async Task UseStartupWindowFallbackAsync(MainWindow window, Exception error, bool startup)
    {
        new InitialWindowPlacement(MonitorDisplayService.WorkAreaFor(window), WindowState.Normal).Apply(window);
        await window.Dispatcher.InvokeAsync(window.UpdateLayout, DispatcherPriority.Loaded);
        StartupCoordinator.SetContext("layout.window", $"normal {window.ActualWidth:F0}x{window.ActualHeight:F0} startup={startup}");
        StartupCoordinator.Diagnostic("STARTUP_WINDOW_FALLBACK", $"error={error.GetType().Name} state={window.WindowState}");
    }

    /// <summary>
    /// Ends the startup presentation: the startup screen fades once the home has had its last
    /// layout pass, then it is removed and input goes to the window.
    /// </summary>
    internal async Task CommitStartupRevealAsync(MainWindow window)
    {
        await window.FinishStartupAsync(async () =>
            await window.Dispatcher.InvokeAsync(window.UpdateLayout, DispatcherPriority.Render));
        StartupCoordinator.Diagnostic("STARTUP_REVEAL_COMMITTED", $"state={window.WindowState}");
    }
}
