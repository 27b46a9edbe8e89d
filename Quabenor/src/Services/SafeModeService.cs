/*
 * Decides at each launch whether the application starts in Safe Mode, from a JSON marker kept
 * between launches. BeginStartup reads the marker, counts the previous attempt as lost when it was
 * left pending by a process that has ended on this boot, chooses the mode, then writes a pending
 * marker owned by the current process. MarkValidated, MarkFailure and MarkGracefulExit close that
 * attempt later. Normal and Safe Mode failures are counted apart, a latch holds Safe Mode across
 * validated safe launches, and RequestNormalRestart lets the next launch try normal mode. Instance
 * members share one state object under a lock.
 */
using System.Diagnostics;
using System.Text.Json;

namespace FusePlayer.Services;

/// <summary>
/// État de continuité du démarrage. Un marqueur pendant au démarrage
/// suivant est traité comme un crash, sans autre détection magique.
/// </summary>
internal sealed class StartupRecoveryState
{
    public int ConsecutiveFailures { get; set; }
    public int SafeModeFailures { get; set; }
    public int SettingsOpenFailures { get; set; }
    /// <summary>
    /// Takes "none", "pending", "validated", "failed" or "graceful"; only a "pending" marker found
    /// at the next start can be counted as lost.
    /// </summary>
    public string AttemptStatus { get; set; } = "none";
    public bool LastAttemptSafeMode { get; set; }
    public bool SafeModeLatch { get; set; }
    public bool ForceNormalNext { get; set; }
    public bool TrialNormalStart { get; set; }
    public DateTime LastValidatedUtc { get; set; }
    public DateTime LastAttemptUtc { get; set; }
    /// <summary>
    /// The process id and its UTC start ticks identify the owner of a pending marker, so a reused
    /// id is not taken for the same process.
    /// </summary>
    public int OwnerProcessId { get; set; }
    public long OwnerStartTicks { get; set; }
    public DateTime BootUtc { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    /// <summary>
    /// Components the user turned back on during this Safe Mode launch; BeginStartup clears them,
    /// so they last one launch.
    /// </summary>
    public List<SafeModeComponent> ReenabledComponents { get; set; } = [];
}

/// <summary>
/// Compteur de continuité fondé sur le cycle «démarrage tenté puis
/// validation du premier affichage». Les tentatives en mode sans échec
/// sont comptées à part, pour ne jamais boucler dans ce mode.
/// </summary>
internal sealed class SafeModeService
{
    /// <summary>
    /// Three unvalidated normal starts, or three Settings open failures, send later starts to Safe
    /// Mode.
    /// </summary>
    internal const int FailedStartupThreshold = 3;
    /// <summary>
    /// From the second Safe Mode failure on, Safe Mode is reduced (IsReducedSafeMode).
    /// </summary>
    private const int ReducedSafeModeThreshold = 2;
    private static readonly string StatePath = Path.Combine(
        StartupDiagnosticStore.DirectoryPath, "startup-recovery.json");
    private readonly object _gate = new();
    private StartupRecoveryState _state = new();
    /// <summary>
    /// Set once BeginStartup has written this process's pending marker. Until then the Mark methods
    /// return early, and Reenable, the Note methods and EnterSafeModeAfterPreferenceReadFailure
    /// change memory only.
    /// </summary>
    private bool _begun;

    public bool IsSafeMode { get; private set; }
    public bool IsReducedSafeMode { get; private set; }
    public string Reason => _state.Reason;
    public int ConsecutiveFailures => _state.ConsecutiveFailures;

    /// <summary>
    /// Safe Mode explicit for this startup only. It neither increments
    /// counters nor persists a latch for the following normal launch.
    /// </summary>
    internal void BeginEphemeralSafeMode(string reason)
    {
        IsSafeMode = true;
        // The state is replaced in memory and _begun stays false, so the Mark methods do nothing
        // and the counters on disk keep their values.
        _state = new StartupRecoveryState
        {
            Reason = reason,
            LastAttemptSafeMode = true,
            AttemptStatus = "pending"
        };
        _begun = false;
    }

    /// <summary>
    /// A corrupted preference is a criterion independent from the launch
    /// counter. It switches the current startup to Safe Mode and, once the
    /// attempt has begun, persists that state.
    /// </summary>
    internal void EnterSafeModeAfterPreferenceReadFailure(string reason)
    {
        lock (_gate)
        {
            IsSafeMode = true;
            _state.Reason = reason;
            // Before BeginStartup, only memory changes, and BeginStartup then rereads the file and
            // recomputes IsSafeMode. Once begun, LastAttemptSafeMode makes a loss of this attempt
            // count as a Safe Mode failure, and clearing TrialNormalStart keeps it from being read
            // as a failed normal trial.
            if (!_begun)
            {
                return;
            }

            _state.LastAttemptSafeMode = true;
            _state.TrialNormalStart = false;
            Persist();
        }
    }

    public void BeginStartup(
        bool requestedSafeMode = false,
        string? forcedReason = null,
        bool requestedNormal = false)
    {
        lock (_gate)
        {
            _state = ReadState();
            // Validated, failed and graceful attempts, markers from another boot and an owner
            // still running are not counted here; a failed attempt was already counted by
            // MarkFailure.
            bool lostPrevious = _state.AttemptStatus == "pending"
                && PreviousProcessTerminatedOnThisBoot(_state);
            if (lostPrevious)
            {
                // The loss goes to the counter of the mode the lost attempt ran in.
                if (_state.LastAttemptSafeMode)
                {
                    _state.SafeModeFailures++;
                }
                else
                {
                    _state.ConsecutiveFailures++;
                }
                _state.Reason = "Le démarrage précédent s’est interrompu " +
                    "avant validation.";
                UiPerformanceTrace.Event(
                    "STARTUP_FAILED",
                    $"normal={_state.ConsecutiveFailures} " +
                    $"safe={_state.SafeModeFailures}");
            }

            bool normalTrialRequested = requestedNormal || _state.ForceNormalNext;
            // True when the previous normal trial either failed or was lost.
            bool trialFailure =
                _state.TrialNormalStart
                && _state.AttemptStatus == "failed"
                || lostPrevious && _state.TrialNormalStart;
            // A Safe Mode exit preempts an old failure marker even when its
            // diagnostic requested a safe start. The following normal start
            // may still fail and immediately become Safe Mode.
            bool requestSafe = requestedSafeMode;
            // Here && binds tighter than ||. An explicit request always gives Safe Mode; a forced
            // reason does unless a normal trial is requested; otherwise, with no trial requested,
            // any listed cause does. Example: three lost normal starts leave ConsecutiveFailures
            // at 3, which reaches FailedStartupThreshold, while a set latch needs only one
            // failure.
            IsSafeMode = requestSafe
                || (forcedReason is not null && !normalTrialRequested)
                || !normalTrialRequested
                && (trialFailure
                    || _state.SafeModeLatch
                    && (_state.ConsecutiveFailures > 0
                        || _state.SettingsOpenFailures > 0)
                    || _state.SettingsOpenFailures >= FailedStartupThreshold
                    || _state.ConsecutiveFailures >= FailedStartupThreshold
                    || _state.SafeModeFailures > 0);
            IsReducedSafeMode = IsSafeMode
                && _state.SafeModeFailures >= ReducedSafeModeThreshold;

            if (IsSafeMode)
            {
                // The latch keeps later launches safe while ConsecutiveFailures or
                // SettingsOpenFailures stay above zero, even after a validated safe launch.
                _state.SafeModeLatch = true;
                // A forced reason wins, then the first matching cause in this chain. Since the
                // latch was just set, an existing non-blank reason, such as the one for a lost
                // start, is kept before the generic count message.
                _state.Reason = forcedReason
                    ?? (requestedSafeMode
                        ? "Mode sans échec demandé manuellement."
                        : trialFailure
                        ? "Le redémarrage normal d’essai a échoué."
                        : _state.SafeModeFailures > 0
                            ? "Un démarrage en mode sans échec " +
                                "s’est interrompu."
                        : _state.SettingsOpenFailures
                            >= FailedStartupThreshold
                            ? "Les Paramètres principaux ont échoué " +
                                "plusieurs fois."
                        : _state.SafeModeLatch
                            && !string.IsNullOrWhiteSpace(
                                _state.Reason)
                            ? _state.Reason
                            : $"{_state.ConsecutiveFailures} démarrages " +
                                "non validés.");
                UiPerformanceTrace.Event(
                    "SAFE_MODE_TRIGGERED",
                    $"reduced={IsReducedSafeMode}");
                UiPerformanceTrace.Event("SAFE_MODE_REASON", _state.Reason);
            }

            _state.AttemptStatus = "pending";
            _state.LastAttemptSafeMode = IsSafeMode;
            _state.LastAttemptUtc = DateTime.UtcNow;
            // The current time minus the uptime in Environment.TickCount64 gives the boot time,
            // which the next start compares within two minutes.
            _state.BootUtc = DateTime.UtcNow
                - TimeSpan.FromMilliseconds(Environment.TickCount64);
            using (Process current = Process.GetCurrentProcess())
            {
                _state.OwnerProcessId = current.Id;
                _state.OwnerStartTicks = current.StartTime
                    .ToUniversalTime().Ticks;
            }
            _state.Version = typeof(SafeModeService).Assembly
                .GetName().Version?.ToString() ?? "unknown";
            // This start consumes the exit request. A later start, safe or not, sees it no more.
            _state.ForceNormalNext = false;
            // Only the first normal launch after an exit request is a
            // trial. A later manual/forced safe start cannot consume it.
            _state.TrialNormalStart = normalTrialRequested && !IsSafeMode;
            _state.ReenabledComponents.Clear();
            _begun = true;
            // The pending marker is on disk before the rest of the startup runs. If the process
            // dies before an attempt is closed, the next BeginStartup counts it as lost.
            Persist();
            UiPerformanceTrace.Event(
                "STARTUP_ATTEMPT",
                $"safe={IsSafeMode} version={_state.Version} " +
                $"failed={_state.ConsecutiveFailures}");
            if (IsSafeMode)
            {
                foreach (SafeModeComponent component
                    in Enum.GetValues<SafeModeComponent>())
                {
                    UiPerformanceTrace.Event(
                        "SAFE_MODE_COMPONENT_SUSPENDED",
                        component.ToString());
                }
            }
        }
    }

    public bool IsEnabled(SafeModeComponent component)
    {
        lock (_gate)
        {
            // In normal mode every component is enabled; in Safe Mode only those passed to
            // Reenable are.
            return !IsSafeMode || _state.ReenabledComponents.Contains(component);
        }
    }

    public void Reenable(SafeModeComponent component)
    {
        lock (_gate)
        {
            if (!IsSafeMode || _state.ReenabledComponents.Contains(component))
            {
                return;
            }
            _state.ReenabledComponents.Add(component);
            if (_begun)
            {
                Persist();
            }
            UiPerformanceTrace.Event(
                "SAFE_MODE_COMPONENT_REENABLED", component.ToString());
        }
    }

    public void MarkValidated()
    {
        lock (_gate)
        {
            // Only a pending attempt can be validated, so a failed or graceful attempt is never
            // turned into a success.
            if (!_begun || _state.AttemptStatus != "pending")
            {
                return;
            }
            _state.AttemptStatus = "validated";
            if (!IsSafeMode)
            {
                // Normal starts clear the persisted latch and counters.
                _state.LastValidatedUtc = DateTime.UtcNow;
                _state.ConsecutiveFailures = 0;
                _state.SafeModeLatch = false;
                _state.SettingsOpenFailures = 0;
            }
            // Any validated start resets SafeModeFailures. After a validated safe start the latch
            // and ConsecutiveFailures remain, so the next launch is safe again until
            // RequestNormalRestart or a validated normal start.
            _state.SafeModeFailures = 0;
            _state.TrialNormalStart = false;
            Persist();
            UiPerformanceTrace.Event("STARTUP_VALIDATED", $"safe={IsSafeMode}");
        }
    }

    public void MarkFailure(Exception error)
    {
        lock (_gate)
        {
            // An attempt is counted as failed at most once. A validated or graceful attempt can
            // still become failed.
            if (!_begun || _state.AttemptStatus == "failed")
            {
                return;
            }
            _state.AttemptStatus = "failed";
            if (IsSafeMode)
            {
                _state.SafeModeFailures++;
            }
            else
            {
                _state.ConsecutiveFailures++;
            }
            _state.Reason = error.GetType().Name + ": " + error.Message;
            Persist();
            UiPerformanceTrace.Event("STARTUP_FAILED", error.ToString());
        }
    }

    public void NoteSettingsOpenFailure(Exception error)
    {
        lock (_gate)
        {
            // Counted even before BeginStartup. The third failure sets the latch, and BeginStartup
            // also checks the count against the threshold.
            _state.SettingsOpenFailures++;
            if (_state.SettingsOpenFailures >= FailedStartupThreshold)
            {
                _state.SafeModeLatch = true;
            }
            if (_begun)
            {
                Persist();
            }
            UiPerformanceTrace.Event(
                "MAIN_SETTINGS_OPEN_FAILED",
                $"count={_state.SettingsOpenFailures} error={error}");
        }
    }

    public void NoteSettingsOpened()
    {
        lock (_gate)
        {
            if (_state.SettingsOpenFailures == 0)
            {
                return;
            }
            _state.SettingsOpenFailures = 0;
            if (_begun)
            {
                Persist();
            }
        }
    }

    public void RequestNormalRestart()
    {
        lock (_gate)
        {
            // ForceNormalNext makes the next BeginStartup normal unless Safe Mode is requested
            // explicitly, and clearing the latch stops it from forcing Safe Mode. This is written
            // even when _begun is false. If that trial start fails or is lost, trialFailure sends
            // the following start back to Safe Mode.
            _state.ForceNormalNext = true;
            _state.TrialNormalStart = true;
            _state.SafeModeLatch = false;
            Persist();
            UiPerformanceTrace.Event(
                "SAFE_MODE_EXIT_REQUESTED", _state.Reason);
        }
    }

    public void MarkGracefulExit()
    {
        lock (_gate)
        {
            if (!_begun || _state.AttemptStatus != "pending")
            {
                return;
            }
            // A graceful exit leaves no pending marker, so the next start counts no loss.
            _state.AttemptStatus = "graceful";
            Persist();
        }
    }

    private static StartupRecoveryState ReadState()
    {
        try
        {
            // If only the older file under StorageRootService.Root exists, it is copied, not
            // moved, to the new path without overwriting.
            if (!File.Exists(StatePath))
            {
                string legacy = Path.Combine(
                    StorageRootService.Root, "startup-recovery.json");
                if (File.Exists(legacy))
                {
                    Directory.CreateDirectory(
                        Path.GetDirectoryName(StatePath)!);
                    File.Copy(legacy, StatePath, false);
                }
            }
            if (!File.Exists(StatePath))
            {
                return new StartupRecoveryState();
            }
            // A JSON null yields a fresh state.
            return JsonSerializer.Deserialize<StartupRecoveryState>(
                File.ReadAllText(StatePath)) ?? new StartupRecoveryState();
        }
        catch (Exception error)
            when (error is IOException or JsonException
                or UnauthorizedAccessException)
        {
            UiPerformanceTrace.Event(
                "SAFE_MODE_STATE_READ_FAILED", error.ToString());
            // Preserve the broken marker for diagnosis, then start from a
            // fresh state.
            try
            {
                if (File.Exists(StatePath))
                {
                    // The unreadable file is copied aside under a name stamped to the second,
                    // without overwriting, and the original stays in place.
                    File.Copy(StatePath, Path.Combine(
                        Path.GetDirectoryName(StatePath)!,
                        "startup-recovery.invalid." + DateTime.UtcNow
                            .ToString("yyyyMMdd-HHmmss") + ".json"), false);
                }
            }
            catch (Exception isolation)
                when (isolation is IOException or
                    UnauthorizedAccessException)
            {
                UiPerformanceTrace.Event(
                    "SAFE_MODE_CONFIG_ISOLATION_FAILED",
                    isolation.ToString());
            }
            // The fresh state has zero counters, status "none" and no latch, so an unreadable
            // marker alone never starts Safe Mode.
            return new StartupRecoveryState
            {
                SafeModeLatch = false,
                Reason = "État de démarrage illisible."
            };
        }
    }

    /// <summary>
    /// Un marqueur antérieur au dernier boot est obsolète, indépendamment de
    /// la validité d’un éventuel PID recyclé.
    /// </summary>
    private static bool PreviousProcessTerminatedOnThisBoot(
        StartupRecoveryState state)
    {
        DateTime currentBoot = DateTime.UtcNow
            - TimeSpan.FromMilliseconds(Environment.TickCount64);
        // Both owner fields must be set and the recorded boot time must lie within two minutes of
        // the current one. Otherwise the marker comes from an older format or an earlier boot and
        // is not counted.
        bool plausibleBoot = state.OwnerProcessId > 0
            && state.OwnerStartTicks > 0
            && Math.Abs((state.BootUtc - currentBoot).TotalMinutes) <= 2;
        if (!plausibleBoot)
        {
            // Une valeur héritée/boot-time écrite par une ancienne exécution
            // serait sinon comprise à tort comme une tentative actuelle.
            UiPerformanceTrace.Event(
                "STARTUP_STALE_MARKER",
                "reason=legacy_or_previous_boot not_counted_as_crash=true");
            return false;
        }
        try
        {
            using Process previous = Process.GetProcessById(state.OwnerProcessId);
            return previous.StartTime.ToUniversalTime().Ticks
                != state.OwnerStartTicks;
        }
        catch (ArgumentException)
        {
            return true;
        }
        catch (Exception error)
            when (error is System.ComponentModel.Win32Exception
                or InvalidOperationException)
        {
            // Ne comptons pas de crash sur une simple impossibilité de
            // vérifier le processus propriétaire du marqueur.
            UiPerformanceTrace.Event("STARTUP_MARKER_OWNER_UNAVAILABLE",
                error.Message);
            return false;
        }
    }

    /// <summary>Journal de propriété interrompu, jamais appliqué localement.</summary>
    public static string? FindInterruptedCriticalOperation()
    {
        // Opens the catalog read-only, with no pooling and a two-second timeout, and counts
        // journal rows still in progress, undoing or needing recovery. It writes nothing and
        // leaves the recovery state alone. A missing database or journal table yields null. Other
        // SQLite or file errors are logged and also yield null.
        if (!File.Exists(QuabenorCatalogDatabase.DatabasePath))
        {
            return null;
        }
        try
        {
            Microsoft.Data.Sqlite.SqliteConnectionStringBuilder builder = new()
            {
                DataSource = QuabenorCatalogDatabase.DatabasePath,
                Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
                Pooling = false,
                DefaultTimeout = 2
            };
            using Microsoft.Data.Sqlite.SqliteConnection connection = new(
                builder.ToString());
            connection.Open();
            using Microsoft.Data.Sqlite.SqliteCommand command =
                connection.CreateCommand();
            command.CommandText =
                "SELECT count(*) FROM operation_journal\n" +
                "WHERE state IN ('InProgress', 'UndoInProgress',\n" +
                "                'RecoveryRequired');";
            int count = Convert.ToInt32(command.ExecuteScalar());
            return count > 0
                ? $"{count} opération(s) critique(s) interrompue(s)."
                : null;
        }
        catch (Microsoft.Data.Sqlite.SqliteException error)
            when (error.SqliteErrorCode == 1
                && error.Message.Contains(
                    "no such table", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        catch (Exception error)
            when (error is Microsoft.Data.Sqlite.SqliteException or
                IOException or UnauthorizedAccessException)
        {
            UiPerformanceTrace.Event(
                "SAFE_MODE_JOURNAL_CHECK_FAILED", error.ToString());
            return null;
        }
    }

    private void Persist()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            // The state goes to a uniquely named temporary file, which is then moved over the
            // marker, so an interrupted write leaves the previous marker whole. The finally block
            // deletes the temporary file if the move did not happen. Write errors are logged, not
            // thrown, so the file on disk can lag behind memory.
            string temp = StatePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(
                    temp, JsonSerializer.Serialize(_state));
                File.Move(temp, StatePath, overwrite: true);
            }
            finally
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
        }
        catch (Exception error)
            when (error is IOException or UnauthorizedAccessException)
        {
            UiPerformanceTrace.Event(
                "SAFE_MODE_STATE_WRITE_FAILED", error.ToString());
        }
    }
}
