using System.Text.Json;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// The start's rules that run off WPF: the order the application runs its startup phases in, the
/// Safe Mode decisions made at each start, and the startup diagnostic store. They share the test
/// data root with the storage tests, so they run in that collection.
/// </summary>
[Collection("StorageRoot")]
public sealed class StartupTests
{
    // The phases the application runs itself, before MainWindow.InitializeApplicationAsync.
    private static readonly string[] ApplicationPhases =
    [
        "LoadCriticalPreferences", "ResolveStorage", "LoadStartupRecovery", "InitializeDatabase", "LoadUserPreferences",
        "InitializeTheme", "ResolveInitialWindow", "InitializeRepository", "PrepareNavigation", "PrepareLibraryHost",
        "RecoverDisplay", "CreateWindowObject", "RestoreBounds", "InitializeChrome", "PrepareSplash", "ShowWindow",
        "InitializeWindowContent"
    ];

    public StartupTests()
    {
        // Every test starts from no recorded start and no reports.
        if (Directory.Exists(StartupDiagnosticStore.DirectoryPath))
            Directory.Delete(StartupDiagnosticStore.DirectoryPath, recursive: true);
    }

    [Fact]
    public void Phases_run_after_every_phase_they_depend_on()
    {
        var order = StartupPhaseOrder.Order(ApplicationPhases.Reverse());

        Assert.Equal(ApplicationPhases.Order(), order.Order());
        foreach (var id in order)
            foreach (var dependency in StartupPhaseCatalog.Get(id).Dependencies)
                Assert.True(Array.IndexOf(order, dependency) < Array.IndexOf(order, id), $"{dependency} before {id}");
    }

    [Fact]
    public void A_phase_whose_dependency_neither_runs_nor_ran_is_refused()
    {
        var refused = Assert.Throws<InvalidOperationException>(() => StartupPhaseOrder.Order(["ShowWindow"]));

        Assert.Contains("PrepareSplash", refused.Message);
        Assert.Equal(["ShowWindow"], StartupPhaseOrder.Order(["ShowWindow"], completed: ["PrepareSplash"]));
    }

    private static SafeModeService Start(bool safe = false, bool normal = false)
    {
        var service = new SafeModeService();
        service.BeginStartup(safe, null, normal);
        return service;
    }

    [Fact]
    public void Three_unvalidated_starts_switch_to_safe_mode()
    {
        for (var attempt = 0; attempt < SafeModeService.FailedStartupThreshold; attempt++)
        {
            var start = Start();
            Assert.False(start.IsSafeMode);
            start.MarkFailure(new InvalidOperationException("échec " + attempt));
        }

        var safe = Start();

        // The reason shown is the last failure's.
        Assert.True(safe.IsSafeMode);
        Assert.Equal("InvalidOperationException: échec 2", safe.Reason);
    }

    [Fact]
    public void Safe_mode_lasts_until_a_normal_restart_is_requested_and_a_failed_trial_returns_to_it()
    {
        for (var attempt = 0; attempt < SafeModeService.FailedStartupThreshold; attempt++)
            Start().MarkFailure(new InvalidOperationException("échec"));
        var safe = Start();
        safe.MarkValidated();
        safe.MarkGracefulExit();
        Assert.True(Start().IsSafeMode);

        new SafeModeService().RequestNormalRestart();
        var trial = Start();
        Assert.False(trial.IsSafeMode);
        trial.MarkFailure(new InvalidOperationException("échec"));

        var back = Start();
        Assert.True(back.IsSafeMode);
        Assert.Equal("Le redémarrage normal d’essai a échoué.", back.Reason);
    }

    [Fact]
    public void A_requested_safe_mode_applies_to_that_start_only()
    {
        var requested = Start(safe: true);
        Assert.True(requested.IsSafeMode);
        Assert.Equal("Mode sans échec demandé manuellement.", requested.Reason);
        requested.MarkValidated();
        requested.MarkGracefulExit();

        Assert.False(Start().IsSafeMode);
    }

    [Fact]
    public void A_safe_mode_kept_in_memory_leaves_the_recorded_failures_as_they_were()
    {
        for (var attempt = 0; attempt < SafeModeService.FailedStartupThreshold - 1; attempt++)
            Start().MarkFailure(new InvalidOperationException("échec"));
        // The recovery state could not be loaded: the requested Safe Mode stays in memory.
        var ephemeral = new SafeModeService();
        ephemeral.BeginEphemeralSafeMode("Mode sans échec demandé manuellement.");
        ephemeral.Reenable(SafeModeComponent.Synchronization);

        Start().MarkFailure(new InvalidOperationException("échec"));

        Assert.True(Start().IsSafeMode);
    }

    private static StartupReport Report(string phase) => new(
        StartupDiagnosticStore.NewId(), "attempt", DateTime.UtcNow, "1.0", "Linux", ".NET", 1, 1, 12.5,
        phase, "SessionStore", "Recoverable", "L’étape a échoué.", "System.IO.IOException: disque",
        [new("System.IO.IOException", "disque", -2147024864, null)],
        [new(StartupPhaseCatalog.Get(phase), StartupStepResult.Failed, DateTime.UtcNow, 3, 1, 1, "disque", null)],
        new() { ["theme.selected"] = "Dark" }, ["STARTUP_BEGIN"], [], null);

    [Fact]
    public async Task A_saved_report_is_written_as_text_and_as_a_record_that_reads_back()
    {
        var report = Report("LoadUserPreferences");

        var location = await StartupDiagnosticStore.SaveAsync(report);

        Assert.Null(location.WriteError);
        Assert.True(StartupDiagnosticStore.IsReportPath(location.TextPath));
        Assert.Contains("Phase : LoadUserPreferences", File.ReadAllText(location.TextPath));
        var read = JsonSerializer.Deserialize<StartupReport>(File.ReadAllText(location.JsonPath))!;
        Assert.Equal(report.Id, read.Id);
        Assert.Equal(StartupStepResult.Failed, read.Steps.Single().Result);
        Assert.Equal("Dark", read.Context["theme.selected"]);
    }

    [Fact]
    public async Task A_recovery_stays_observed_until_a_normal_start_resolves_it()
    {
        var location = await StartupDiagnosticStore.SaveAsync(Report("InitializeTheme"));

        await StartupDiagnosticStore.ObserveRecoveryAsync(location, "InitializeTheme", "Palette minimale locale");
        Assert.Equal(location.Id, StartupDiagnosticStore.ActiveObservations().Single().Id);

        await StartupDiagnosticStore.ResolvePreviousObservationsAsync(new HashSet<string>());
        Assert.Empty(StartupDiagnosticStore.ActiveObservations());
    }

    [Fact]
    public async Task Changes_are_reported_against_the_last_successful_start_only()
    {
        await StartupDiagnosticStore.CompleteAttemptAsync("a", true, false, 10, "CommitLastKnownGood", new() { ["theme.selected"] = "Dark", ["db.state"] = "ready" });
        await StartupDiagnosticStore.CompleteAttemptAsync("b", false, false, 10, "InitializeTheme", new() { ["theme.selected"] = "Oled" });

        var changes = StartupDiagnosticStore.ChangesFromLastGood(new Dictionary<string, string> { ["theme.selected"] = "Light", ["db.state"] = "busy" });

        Assert.Equal(["theme.selected: Dark → Light"], changes);
    }
}
