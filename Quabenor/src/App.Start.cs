using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// The start of Quabenor (the part that does not need the main window): the startup coordinator,
/// the startup phases that prepare the services before the window exists, and closing and
/// restarting. App.Window.cs runs them with the window phases.
/// </summary>
public partial class App : Application
{
    /// <summary>Starts this launch in Safe Mode (the startup screen's "Mode sans échec").</summary>
    internal const string SafeModeArgument = "--safe-mode";
    /// <summary>Starts this launch normally even after failed starts ("Réessayer").</summary>
    internal const string NormalStartArgument = "--normal-start";

    private readonly SafeModeService _safeMode = new();
    private ThemeSettings _theme = new();
    private PlayerSession _session = new();
    private InitialWindowPlacement _placement = new(Rect.Empty, WindowState.Maximized);
    private string? _relaunchArgument;
    private int _closeRequested;

    /// <summary>
    /// Created on the UI thread by OnStartup, before the main window.
    /// </summary>
    internal StartupCoordinator StartupCoordinator { get; private set; } = null!;

    /// <summary>
    /// The phases that run before the window exists, keyed by phase id, each with its fallback
    /// (null where the plan gives none). The caller runs them in dependency order.
    /// </summary>
    private Dictionary<string, (Func<CancellationToken, Task> Run, Func<Exception, CancellationToken, Task>? Fallback)> ServicePhases(
        bool requestedSafeMode, bool requestedNormal)
    {
        var startup = StartupCoordinator;
        return new()
        {
            [StartupPhaseCatalog.Preferences] = (
                _ =>
                {
                    _theme = (new SessionStore().Load().Theme ?? new ThemeSettings()).ValidatedCopy();
                    startup.SetContext("preferences.state", "theme read");
                    return Task.CompletedTask;
                },
                (_, _) =>
                {
                    // The stored preference is left as it is; only this start uses the default.
                    _theme = new ThemeSettings();
                    startup.SetContext("preferences.state", "default theme");
                    return Task.CompletedTask;
                }),
            [StartupPhaseCatalog.Storage] = (
                _ =>
                {
                    var root = StorageRootService.Root;
                    Directory.CreateDirectory(root);
                    startup.SetContext("storage.root", root);
                    startup.EnableDiagnostics();
                    return Task.CompletedTask;
                },
                null),
            [StartupPhaseCatalog.RecoveryState] = (
                _ =>
                {
                    _safeMode.BeginStartup(requestedSafeMode, SafeModeService.FindInterruptedCriticalOperation(), requestedNormal);
                    startup.SetContext("safe_mode", _safeMode.IsSafeMode);
                    return Task.CompletedTask;
                },
                (_, _) =>
                {
                    // The recovery state stays in memory for this start; a requested Safe Mode
                    // still applies.
                    if (requestedSafeMode)
                        _safeMode.BeginEphemeralSafeMode("Mode sans échec demandé manuellement.");
                    startup.SetContext("safe_mode", _safeMode.IsSafeMode);
                    return Task.CompletedTask;
                }),
            [StartupPhaseCatalog.Database] = (
                token => Task.Run(() =>
                {
                    // Safe Mode opens the catalogue without the data backfill.
                    QuabenorCatalogDatabase.SkipDataBackfillForRecovery = _safeMode.IsSafeMode;
                    QuabenorCatalogDatabase.EnsureCreated();
                    startup.SetContext("db.state", "ready");
                }, token),
                null),
            [StartupPhaseCatalog.Session] = (
                _ =>
                {
                    _session = new SessionStore().Load();
                    LocalizationService.SetLanguage(_session.InterfaceLanguage, LocalizationService.LoadTranslations(_session.InterfaceLanguage));
                    startup.SetContext("language", LocalizationService.CurrentLanguage);
                    return Task.CompletedTask;
                },
                (error, _) =>
                {
                    // Nothing is written back over the unreadable preferences in Safe Mode.
                    _session = new PlayerSession();
                    _safeMode.EnterSafeModeAfterPreferenceReadFailure("Préférences illisibles : " + error.Message);
                    return Task.CompletedTask;
                }),
            [StartupPhaseCatalog.Theme] = (
                _ =>
                {
                    ThemeService.Apply(_theme);
                    startup.SetContext("theme.selected", ThemeService.Current.Selected);
                    startup.SetContext("theme.accent", ThemeService.Current.Effective.Accent);
                    startup.PrepareVisuals("preferences");
                    return Task.CompletedTask;
                },
                (_, _) =>
                {
                    ThemeService.Apply(new ThemeSettings(), false);
                    startup.SetContext("theme.selected", "default");
                    startup.PrepareVisuals("fallback");
                    return Task.CompletedTask;
                }),
            [StartupPhaseCatalog.Placement] = (
                _ =>
                {
                    _placement = InitialWindowPlacement.Resolve();
                    startup.SetContext("layout.placement", $"{_placement.Bounds} {_placement.State}");
                    return Task.CompletedTask;
                },
                (_, _) =>
                {
                    _placement = new InitialWindowPlacement(Rect.Empty, WindowState.Maximized);
                    startup.SetContext("layout.placement", "windows default, maximized");
                    return Task.CompletedTask;
                }),
            [StartupPhaseCatalog.Display] = (
                _ => DisplayRefreshService.Shared.RecoverAsync(),
                (_, _) => Task.CompletedTask)
        };
    }

    /// <summary>
    /// Errors that reach the dispatcher or the process while starting leave a report; a start that
    /// has not become ready counts as failed for Safe Mode.
    /// </summary>
    private void ObserveUnhandledErrors()
    {
        DispatcherUnhandledException += (_, args) =>
        {
            if (StartupCoordinator.IsReady)
                return;
            StartupCoordinator.SaveTerminatingDiagnostic(args.Exception);
            _safeMode.MarkFailure(args.Exception);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is not Exception error)
                return;
            StartupCoordinator.SaveTerminatingDiagnostic(error);
            if (!StartupCoordinator.IsReady)
                _safeMode.MarkFailure(error);
        };
    }

    /// <summary>
    /// Closes Quabenor from the startup screen or the recovery view (their close button, Alt+F4):
    /// the running phases are cancelled and the application shuts down once the current dispatcher
    /// work is done.
    /// </summary>
    internal void RequestStartupClose()
    {
        if (Interlocked.Exchange(ref _closeRequested, 1) != 0)
            return;
        StartupCoordinator.RequestClose("application");
        Dispatcher.BeginInvoke(DispatcherPriority.Normal, () => Shutdown());
    }

    /// <summary>
    /// Starts Quabenor again once this instance has exited: in Safe Mode, or normally despite the
    /// failed starts counted so far.
    /// </summary>
    internal void RestartStartup(bool safeMode)
    {
        _relaunchArgument = safeMode ? SafeModeArgument : NormalStartArgument;
        RequestStartupClose();
    }

    /// <summary>
    /// Leaves Safe Mode: the next start is a normal trial (SafeModeService.RequestNormalRestart)
    /// and Quabenor starts again once the main window has closed.
    /// </summary>
    internal void RestartNormally()
    {
        _safeMode.RequestNormalRestart();
        _relaunchArgument = string.Empty;
        if (MainWindow is { } window)
            window.Close();
        else
            RequestStartupClose();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (StartupCoordinator is { } startup)
        {
            startup.ShutdownStarted();
            // A closed start is not a crash on the next launch.
            _safeMode.MarkGracefulExit();
            startup.CloseCompleted();
            startup.Dispose();
        }
        if (_relaunchArgument is { } argument && Environment.ProcessPath is { } executable)
        {
            try
            {
                Process.Start(new ProcessStartInfo(executable) { UseShellExecute = false, Arguments = argument })?.Dispose();
            }
            catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                UiPerformanceTrace.Event("STARTUP_RELAUNCH_FAILED", error.Message);
            }
        }
        base.OnExit(e);
    }
}
