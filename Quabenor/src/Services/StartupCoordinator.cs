/*
 * Tracks one application startup attempt and exposes its state, message and failure details to a
 * UI through property change notifications. Startup code moves the coarse state with Phase, runs
 * each catalogued step through RunPhaseAsync, and ends with Release, Fail or RequestClose; the
 * last two cancel the shared token and cancel Released, while Release completes it. Two dispatcher
 * timers watch for slowness, and every step change, event and context value is kept under
 * _phaseGate so that reports can copy a consistent snapshot. Diagnostics queue until
 * EnableDiagnostics, and reports are persisted through StartupDiagnosticStore. The dispatcher and
 * the timers are bound to the thread that constructs the instance.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace FusePlayer.Services;

internal sealed class StartupCoordinator : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// If 35 s pass before Ready, failure or close, the slow message is shown and one slow snapshot
    /// report is captured; the timer stops itself on its first tick.
    /// </summary>
    static readonly TimeSpan SlowPresentationDelay = TimeSpan.FromSeconds(35);
    /// <summary>
    /// Every *_ms value, _phaseStarted and _closeRequestedAt are offsets on this clock, which
    /// starts at construction.
    /// </summary>
    readonly Stopwatch _clock = Stopwatch.StartNew();
    readonly DispatcherTimer _watchdog;
    readonly DispatcherTimer _slowPresentationTimer;
    readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Entries are stamped with total_ms when they are queued, so a flush after EnableDiagnostics
    /// keeps their original timing.
    /// </summary>
    readonly ConcurrentQueue<(string name, string detail)> _earlyDiagnostics = new();
    readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    string _message = "Démarrage de Quabenor…";
    /// <summary>
    /// Offset at which the current State began; the watchdog measures stalls from it, and Phase
    /// logs it as the previous phase's duration.
    /// </summary>
    long _phaseStarted;
    /// <summary>
    /// Stays 0 until RequestClose runs, so ShutdownStarted or CloseCompleted without a prior close
    /// measure from construction.
    /// </summary>
    long _closeRequestedAt;
    /// <summary>
    /// Volatile because Diagnostic is also called from continuations on pool threads.
    /// </summary>
    volatile bool _diagnosticsEnabled;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Released does not run inline inside
    /// Release, RequestClose, Fail or Dispose.
    /// </summary>
    readonly TaskCompletionSource _released = new(TaskCreationOptions.RunContinuationsAsynchronously);
    bool _stallReported;
    bool _slow, _interactive;
    bool _visualsReady;
    /// <summary>
    /// Ints rather than bools so that Interlocked.Exchange lets only the first caller through.
    /// </summary>
    int _closeRequested;
    int _shutdownStarted;
    StartupResponsivenessMonitor? _responsiveness;
    ApplicationStartupState _state;
    /// <summary>
    /// Guards _currentPhase, _steps, _context, _events, _recoveryIds and _reportWrites, which are
    /// touched from the dispatcher and from pool threads.
    /// </summary>
    readonly object _phaseGate = new();
    /// <summary>
    /// One NotStarted snapshot per catalog phase; dependency ids are looked up by indexer, so an id
    /// missing from the catalog throws KeyNotFoundException.
    /// </summary>
    readonly Dictionary<string, StartupStepSnapshot> _steps = StartupPhaseCatalog.All.ToDictionary(
        step => step.Id,
        step => new StartupStepSnapshot(step, StartupStepResult.NotStarted, null, 0, 0, 0, null, null));
    /// <summary>
    /// Seed values so that every report lists these subsystems even before SetContext overwrites
    /// them.
    /// </summary>
    readonly Dictionary<string, string> _context = new()
    {
        ["db.state"] = "not started",
        ["repository.state"] = "not started",
        ["preferences.state"] = "not started",
        ["theme.state"] = "not started",
        ["home.state"] = "not started",
        ["navigation.state"] = "not started",
        ["menus.state"] = "not started",
        ["scheduler.state"] = "not started"
    };
    /// <summary>
    /// Holds only the latest 200 event lines; RememberEvent drops the oldest.
    /// </summary>
    readonly Queue<string> _events = new();
    /// <summary>
    /// Ids of recovery reports saved in this attempt; CompleteTelemetryAsync passes them to the
    /// store.
    /// </summary>
    readonly HashSet<string> _recoveryIds = new();
    /// <summary>
    /// Tasks registered through ObserveDiagnosticTask; CompleteTelemetryAsync waits for all of them
    /// before closing the attempt.
    /// </summary>
    readonly List<Task> _reportWrites = [];
    StartupReportLocation? _failureReport;
    /// <summary>
    /// The default phase id is what reports name if a failure happens before any RunPhaseAsync
    /// call.
    /// </summary>
    string _currentPhase = "LoadCriticalPreferences", _diagnosticId = "", _failurePhase = "", _failureSummary = "";

    /// <summary>
    /// A GUID in "N" format (32 hex digits) that ties every report and the completion record to
    /// this attempt.
    /// </summary>
    internal string AttemptId { get; } = Guid.NewGuid().ToString("N");
    internal Task Released => _released.Task;
    /// <summary>
    /// Replaced by whichever slow or failure persistence task started last.
    /// </summary>
    internal Task DiagnosticTask { get; private set; } = Task.CompletedTask;
    internal TimeSpan Elapsed => _clock.Elapsed;

    internal StartupCoordinator()
    {
        _slowPresentationTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = SlowPresentationDelay
        };
        _slowPresentationTimer.Tick += (_, _) =>
        {
            _slowPresentationTimer.Stop();
            // The tick can arrive after the state has changed, so it is ignored once startup has
            // finished, failed or is closing.
            if (IsReady || HasFailed || IsClosing) return;
            _slow = true;
            Log("STARTUP_SLOW_UI_SHOWN", "phase=" + CurrentPhase);
            CaptureSlowDiagnostic();
            Changed(nameof(IsSlow));
            // Message switches to the slow text while _slow is set and startup has not failed.
            Changed(nameof(Message));
        };
        _watchdog = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(10)
        };
        _watchdog.Tick += (_, _) =>
        {
            if (IsClosing) return;
            // Reports at most once per phase, because Phase resets _stallReported. Example: a
            // phase started at 5000 ms and a tick at 35000 ms gives 30000 and logs once; later
            // ticks stay silent until the next Phase call.
            if (!_stallReported && _clock.ElapsedMilliseconds - _phaseStarted >= 30000)
            {
                _stallReported = true;
                Log("STARTUP_PHASE_SLOW", $"phase={CurrentPhase} elapsed_ms={_clock.ElapsedMilliseconds - _phaseStarted} operation={Message} running=[{RunningPhaseDescription()}]");
            }
        };
        _slowPresentationTimer.Start();
        _watchdog.Start();
    }

    void StopStartupTimers()
    {
        _watchdog.Stop();
        _slowPresentationTimer.Stop();
    }

    /// <summary>
    /// Until this runs, Log only records into _events and Diagnostic only queues; after it, both
    /// write to UiPerformanceTrace.
    /// </summary>
    internal void EnableDiagnostics()
    {
        _diagnosticsEnabled = true;
        Log("STARTUP_BEGIN", $"windows_uptime_ms={Environment.TickCount64} new_process=true");
        FlushEarlyDiagnostics();
    }

    internal void PrepareVisuals(string source)
    {
        if (IsClosing) return;
        Diagnostic("STARTUP_ACCENT_READY", "source=" + source + " accent=" + ThemeService.Current.Effective.Accent);
        _visualsReady = true;
        Changed(nameof(VisualsReady));
    }

    /// <summary>
    /// Callable from any thread and effective only once. The token is canceled first so running
    /// steps observe it; State already reads Closing at this point because it checks the flag,
    /// before ApplyClosingState runs.
    /// </summary>
    internal void RequestClose(string source)
    {
        if (Interlocked.Exchange(ref _closeRequested, 1) != 0) return;
        _closeRequestedAt = _clock.ElapsedMilliseconds;
        Diagnostic("STARTUP_CLOSE_CLICK_RECEIVED", $"source={source} phase={_state} interactive={_interactive}");
        _cancellation.Cancel();
        _released.TrySetCanceled(_cancellation.Token);
        // Applied directly on the dispatcher thread, otherwise posted at Send priority unless the
        // dispatcher is already shutting down.
        if (_dispatcher.CheckAccess()) ApplyClosingState();
        else if (!_dispatcher.HasShutdownStarted) _dispatcher.BeginInvoke(DispatcherPriority.Send, ApplyClosingState);
    }

    /// <summary>
    /// Runs on the dispatcher thread, so the timers stop and the notifications are raised there.
    /// </summary>
    void ApplyClosingState()
    {
        _state = ApplicationStartupState.Closing;
        _interactive = false;
        StopStartupTimers();
        _responsiveness?.Dispose();
        Changed(nameof(State));
        Changed(nameof(IsClosing));
        Changed(nameof(IsInteractive));
    }

    internal void ShutdownStarted()
    {
        if (Interlocked.Exchange(ref _shutdownStarted, 1) != 0) return;
        var delay = _clock.ElapsedMilliseconds - _closeRequestedAt;
        // A delay over 50 ms between the close click and shutdown is logged under the slow event
        // name.
        Diagnostic(delay > 50 ? "STARTUP_SHUTDOWN_DISPATCH_SLOW" : "STARTUP_SHUTDOWN_STARTED", $"click_to_shutdown_ms={delay} phase={State} non_cancelable_ui_operation_may_be_finishing={delay > 50}");
    }

    internal void CloseCompleted() => Log("APPLICATION_CLOSE_COMPLETED", $"close_ms={_clock.ElapsedMilliseconds - _closeRequestedAt}");

    /// <summary>
    /// Logs the duration of the outgoing state first, because State still holds the old value, then
    /// switches. Ready and RecoveryMode end the slow and stall timers. Ignored after failure or
    /// close.
    /// </summary>
    internal void Phase(ApplicationStartupState state, string message)
    {
        if (HasFailed || IsClosing) return;
        Log("STARTUP_PHASE_READY", $"phase={State} phase_ms={_clock.ElapsedMilliseconds - _phaseStarted}");
        _state = state; _message = message; _phaseStarted = _clock.ElapsedMilliseconds; _stallReported = false;
        Changed(nameof(State));
        Changed(nameof(Message));
        Changed(nameof(IsReady));
        if (state is ApplicationStartupState.Ready or ApplicationStartupState.RecoveryMode)
            StopStartupTimers();
        Log("STARTUP_PHASE", $"phase={state} operation={message}");
    }

    /// <summary>
    /// Builds the failure report before calling Phase, so _failureSummary is filled when the
    /// failure message is composed.
    /// </summary>
    internal void Fail(Exception error)
    {
        if (HasFailed || IsClosing) return;
        _interactive = false;
        _responsiveness?.Dispose();
        Changed(nameof(IsInteractive));
        Log("STARTUP_CRITICAL_FAILED", $"phase={State} error={error}");
        BeginFailureDiagnostic(error);
        // HasFailed is still false here, so the guard inside Phase passes; after this call every
        // later Phase or Fail returns early.
        Phase(ApplicationStartupState.Failed, "Quabenor n’a pas pu terminer son démarrage. " + _failureSummary);
        Changed(nameof(HasFailed));
        _cancellation.Cancel();
        _released.TrySetCanceled();
    }

    /// <summary>
    /// Takes effect only while State is Ready; recoveryOnly changes nothing but the logged text.
    /// </summary>
    internal void Release(bool recoveryOnly = false)
    {
        if (!IsReady || HasFailed || IsClosing) return;
        _interactive = true;
        Changed(nameof(IsInteractive));
        _responsiveness?.Revealed();
        Log("APPLICATION_READY", recoveryOnly ? "mode=recovery input_enabled=true catalogue_read_only=true background_services=false" : "critical_services=true home_stable=true input_enabled=true");
        _released.TrySetResult();
    }

    internal void BeginFinalValidation(Dispatcher dispatcher)
    {
        // Creates the monitor at most once, and only when tracing is enabled.
        if (UiPerformanceTrace.IsEnabled && _responsiveness is null)
            _responsiveness = new StartupResponsivenessMonitor(dispatcher);
    }
    /// <summary>
    /// Unlike Diagnostic, events logged before tracing is enabled never reach the trace; they
    /// survive only in _events for reports.
    /// </summary>
    void Log(string name, string detail)
    {
        RememberEvent(name, detail);
        if (_diagnosticsEnabled)
            UiPerformanceTrace.Event(name, $"total_ms={_clock.ElapsedMilliseconds} {detail}");
    }

    internal void Diagnostic(string name, string detail)
    {
        RememberEvent(name, detail);
        _earlyDiagnostics.Enqueue((name, $"total_ms={_clock.ElapsedMilliseconds} {detail}"));
        if (_diagnosticsEnabled) FlushEarlyDiagnostics();
    }

    /// <summary>
    /// A ConcurrentQueue, so a flush can overlap Diagnostic calls from other threads.
    /// </summary>
    void FlushEarlyDiagnostics()
    {
        while (_earlyDiagnostics.TryDequeue(out var item))
            UiPerformanceTrace.Event(item.name, item.detail);
    }

    /// <summary>
    /// Raised on the calling thread; callers pass nameof explicitly instead of relying on
    /// CallerMemberName.
    /// </summary>
    void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The close flag overrides _state so that Closing is reported immediately, on any thread.
    /// </summary>
    public ApplicationStartupState State => IsClosing ? ApplicationStartupState.Closing : _state;
    public bool IsReady => State == ApplicationStartupState.Ready;
    public bool IsInteractive => _interactive;
    public bool IsClosing => Volatile.Read(ref _closeRequested) != 0;
    public bool VisualsReady => _visualsReady;
    internal CancellationToken Cancellation => _cancellation.Token;
    /// <summary>
    /// The slow text replaces the phase message until a failure occurs; either text goes through
    /// LocalizationService.Get.
    /// </summary>
    public string Message => LocalizationService.Get(HasFailed || !_slow ? _message : "Quabenor prend un peu plus de temps que prévu.");
    public bool IsSlow => _slow;
    internal bool CriticalDataReady { get; set; }
    public bool HasFailed => State == ApplicationStartupState.Failed;
    /// <summary>
    /// Ends timers and monitoring and cancels the token and Released, like a close but without
    /// changing state.
    /// </summary>
    public void Dispose()
    {
        StopStartupTimers();
        _responsiveness?.Dispose();
        _cancellation.Cancel();
        _released.TrySetCanceled();
    }

    internal string CurrentPhase
    {
        get { lock (_phaseGate) return _currentPhase; }
    }

    public string DiagnosticId => _diagnosticId;
    public string FailurePhaseLabel => LocalizationService.Get(_failurePhase);
    public string FailureSummary => _failureSummary;
    internal StartupReportLocation? FailureReport => _failureReport;
    /// <summary>
    /// Registers a report write for CompleteTelemetryAsync to wait on; the continuation runs only
    /// on fault, so Exception is non-null there.
    /// </summary>
    internal void ObserveDiagnosticTask(Task task)
    {
        lock (_phaseGate) _reportWrites.Add(task);
        _ = task.ContinueWith(
            completed => Diagnostic("STARTUP_REPORT_TASK_FAILED", completed.Exception!.ToString()),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Saves a report synchronously for a terminating error, taking the phase from the exception
    /// when it carries one, otherwise the current phase; any failure while saving is logged and
    /// swallowed.
    /// </summary>
    internal void SaveTerminatingDiagnostic(Exception error)
    {
        try
        {
            var phase = (error as StartupPhaseException)?.Definition
                ?? StartupPhaseCatalog.Get(CurrentPhase);
            var location = StartupDiagnosticStore.Save(CreateReport(phase, error, null));
            Diagnostic("STARTUP_TERMINATING_REPORT", "id=" + location.Id + " path=" + location.TextPath);
        }
        catch (Exception diagnosticFailure)
        {
            Diagnostic("STARTUP_TERMINATING_REPORT_FAILED", diagnosticFailure.ToString());
        }
    }

    internal void SetContext(string name, object? value)
    {
        // A null value is stored as "unavailable".
        lock (_phaseGate) _context[name] = value?.ToString() ?? "unavailable";
    }

    void RememberEvent(string name, string detail)
    {
        lock (_phaseGate)
        {
            // Each line holds the UTC ISO time, the offset on _clock, the name and the detail.
            _events.Enqueue($"{DateTime.UtcNow:O} +{_clock.ElapsedMilliseconds}ms {name} {detail}");
            while (_events.Count > 200)
                _events.Dequeue();
        }
    }

    /// <summary>
    /// Adapts an action with no result to the generic overload by returning true.
    /// </summary>
    internal async Task RunPhaseAsync(string id, Func<CancellationToken, Task> action, Func<Exception, CancellationToken, Task>? fallback = null)
        => _ = await RunPhaseAsync<bool>(id, async token => { await action(token); return true; }, fallback is null ? null : async (error, token) => { await fallback(error, token); return true; });

    /// <summary>
    /// Runs one catalogued step: checks dependencies, retries transient errors with backoff,
    /// applies the optional timeout, tries a fallback for non-critical steps and records each
    /// transition in _steps.
    /// </summary>
    internal async Task<T> RunPhaseAsync<T>(string id, Func<CancellationToken, Task<T>> action, Func<Exception, CancellationToken, Task<T>>? fallback = null)
    {
        var definition = StartupPhaseCatalog.Get(id);
        Cancellation.ThrowIfCancellationRequested();
        lock (_phaseGate)
        {
            // A dependency counts as met only if it Succeeded, Recovered or was Skipped;
            // NotStarted, Running, Failed or Cancelled block. The throw happens before this step's
            // snapshot or _currentPhase changes.
            var unmet = definition.Dependencies.Where(dependency => _steps[dependency].Result is not StartupStepResult.Succeeded and not StartupStepResult.Recovered and not StartupStepResult.Skipped).ToArray();
            if (unmet.Length > 0)
                throw new StartupPhaseException(definition, new InvalidOperationException("Dépendances non prêtes : " + string.Join(", ", unmet)));
            _currentPhase = id;
        }
        // Shared across attempts, so a step's elapsed time includes earlier attempts and retry
        // delays.
        var clock = Stopwatch.StartNew();
        var started = DateTime.UtcNow;
        Exception? failure = null;
        for (var attempt = 1; attempt <= definition.MaximumAttempts; attempt++)
        {
            Cancellation.ThrowIfCancellationRequested();
            SetStep(StartupStepResult.Running, attempt);
            Diagnostic("STARTUP_STEP_BEGIN", $"phase={id} service={definition.Service} criticality={definition.Criticality} attempt={attempt} thread={Environment.CurrentManagedThreadId}");
            try
            {
                var operation = action(Cancellation);
                T completed;
                if (definition.TimeoutMilliseconds is { } timeout)
                {
                    try
                    {
                        // WaitAsync stops waiting at the timeout, but the operation keeps running;
                        // the continuation below logs whenever it later completes.
                        completed = await operation.WaitAsync(TimeSpan.FromMilliseconds(timeout), Cancellation);
                    }
                    catch (TimeoutException)
                    {
                        _ = operation.ContinueWith(
                            task => Diagnostic("STARTUP_TIMED_OUT_OPERATION_FINISHED", $"phase={id} error={task.Exception}"),
                            TaskScheduler.Default);
                        throw;
                    }
                }
                else
                {
                    completed = await operation;
                }
                // Checked again so that a result that arrives after a close or failure is not
                // recorded as success.
                Cancellation.ThrowIfCancellationRequested();
                SetStep(StartupStepResult.Succeeded, attempt, null, null);
                return completed;
            }
            catch (OperationCanceledException) when (IsClosing)
            {
                SetStep(StartupStepResult.Cancelled, attempt, null, null);
                throw;
            }
            catch (Exception error)
            {
                failure = error;
                Diagnostic("STARTUP_STEP_EXCEPTION", $"phase={id} attempt={attempt} thread={Environment.CurrentManagedThreadId} error={error}");
                // Backoff grows linearly: 150 ms after attempt 1 and 300 ms after attempt 2. The
                // logged reason reads transient_lock whatever the error.
                if (attempt < definition.MaximumAttempts && StartupPhaseCatalog.IsTransient(error))
                {
                    Diagnostic("STARTUP_STEP_RETRY", $"phase={id} next_attempt={attempt + 1} reason=transient_lock");
                    await Task.Delay(TimeSpan.FromMilliseconds(attempt * 150), Cancellation);
                    continue;
                }
                SetStep(StartupStepResult.Failed, attempt, error.ToString(), null);
                break;
            }
        }
        Cancellation.ThrowIfCancellationRequested();
        // Critical steps never use a fallback and always end with StartupPhaseException.
        if (fallback is not null && definition.Criticality is not StartupCriticality.Critical)
        {
            try
            {
                var result = await fallback(failure!, Cancellation);
                // Records the attempt number from the last snapshot; RecordRecoveryAsync then
                // rewrites the snapshot and saves a recovery report, logging its own errors rather
                // than throwing.
                SetStep(StartupStepResult.Recovered, CurrentAttempt(), failure!.ToString(), definition.Fallback);
                await RecordRecoveryAsync(definition, failure!, definition.Fallback ?? "Fonction temporairement indisponible.");
                return result;
            }
            catch (OperationCanceledException) when (IsClosing)
            {
                throw;
            }
            catch (Exception recoveryFailure)
            {
                // Both errors are kept; Flatten in CreateReport lists each of them.
                failure = new AggregateException("La récupération a également échoué.", failure!, recoveryFailure);
                SetStep(StartupStepResult.Failed, CurrentAttempt(), failure.ToString(), null);
            }
        }
        throw new StartupPhaseException(definition, failure!);

        int CurrentAttempt()
        {
            lock (_phaseGate) return _steps[id].Attempt;
        }

        // Each transition replaces the snapshot and emits an event named from the result, for
        // example STARTUP_STEP_SUCCEEDED.
        void SetStep(StartupStepResult result, int attempt, string? error = null, string? recovery = null)
        {
            lock (_phaseGate) _steps[id] = new StartupStepSnapshot(definition, result, started, clock.Elapsed.TotalMilliseconds, attempt, Environment.CurrentManagedThreadId, error, recovery);
            Diagnostic("STARTUP_STEP_" + result.ToString().ToUpperInvariant(), $"phase={id} elapsed_ms={clock.ElapsedMilliseconds} attempt={attempt} recovery={recovery}");
        }
    }

    /// <summary>
    /// A skip satisfies dependents just like success; the reason goes in the recovery field.
    /// </summary>
    internal void SkipPhase(string id, string reason)
    {
        lock (_phaseGate)
            _steps[id] = new StartupStepSnapshot(StartupPhaseCatalog.Get(id), StartupStepResult.Skipped, null, 0, 0, 0, null, reason);
        Diagnostic("STARTUP_STEP_SKIPPED", $"phase={id} reason={reason}");
    }

    /// <summary>
    /// Copies context, steps and events under the lock, giving Running steps a live duration
    /// measured from StartedUtc.
    /// </summary>
    private StartupReport CreateReport(StartupPhaseDefinition phase, Exception error, string? recovery)
    {
        Dictionary<string, string> context;
        StartupStepSnapshot[] steps;
        string[] events;
        lock (_phaseGate)
        {
            context = new(_context);
            steps = StartupPhaseCatalog.All.Select(step => _steps[step.Id]).Select(step =>
                step.Result is not StartupStepResult.Running || step.StartedUtc is null
                    ? step
                    : step with { DurationMilliseconds = (DateTime.UtcNow - step.StartedUtc.Value).TotalMilliseconds }).ToArray();
            events = [.. _events];
        }
        // Added to the copy, so the live _context never holds these machine values.
        context["application.version"] = typeof(App).Assembly.GetName().Version?.ToString() ?? "unknown";
        context["process.bitness"] = Environment.Is64BitProcess ? "64" : "32";
        context["windows.uptime_ms"] = Environment.TickCount64.ToString();
        context["dispatcher.thread"] = _dispatcher.Thread.ManagedThreadId.ToString();
        context["failure.thread"] = Environment.CurrentManagedThreadId.ToString();
        var chain = new List<StartupExceptionDetail>();
        // Depth first; an AggregateException is followed through InnerExceptions rather than
        // InnerException, which is only its first inner exception.
        void Flatten(Exception exception)
        {
            chain.Add(new(exception.GetType().FullName ?? exception.GetType().Name, exception.Message, exception.HResult, exception.StackTrace));
            if (exception is AggregateException aggregate)
                foreach (var inner in aggregate.InnerExceptions) Flatten(inner);
            else if (exception.InnerException is { } inner)
                Flatten(inner);
        }
        Flatten(error);
        // TryAdd, so an existing context key with the same name is kept.
        foreach (var step in steps)
            context.TryAdd("step." + step.Definition.Id, step.Result.ToString());
        var summary = recovery is null
            ? $"L’étape « {phase.Label} » a échoué. Vos données ne sont pas supprimées."
            : $"Quabenor a récupéré d’une erreur dans « {phase.Label} ». {recovery}";
        return new StartupReport(
            StartupDiagnosticStore.NewId(), AttemptId, DateTime.UtcNow,
            context["application.version"], RuntimeInformation.OSDescription,
            RuntimeInformation.FrameworkDescription, Environment.ProcessId,
            Environment.CurrentManagedThreadId, _clock.Elapsed.TotalMilliseconds,
            phase.Id, phase.Service, phase.Criticality.ToString(), summary, error.ToString(),
            chain.ToArray(), steps, context, events, StartupDiagnosticStore.ChangesFromLastGood(context), recovery);
    }

    /// <summary>
    /// The report is built synchronously so its id and summary can be bound at once; writing it is
    /// left to DiagnosticTask.
    /// </summary>
    void BeginFailureDiagnostic(Exception error)
    {
        var phase = (error as StartupPhaseException)?.Definition
            ?? StartupPhaseCatalog.Get(CurrentPhase);
        var report = CreateReport(phase, error, null);
        _diagnosticId = report.Id;
        _failurePhase = phase.Label;
        _failureSummary = report.Summary;
        Changed(nameof(DiagnosticId));
        Changed(nameof(FailurePhaseLabel));
        Changed(nameof(FailureSummary));
        DiagnosticTask = PersistFailureAsync(report);
    }

    /// <summary>
    /// The synthetic exception exists only to build the report; its exception fields are then
    /// replaced and the exception list is emptied.
    /// </summary>
    void CaptureSlowDiagnostic()
    {
        if (HasFailed || IsClosing || IsReady) return;
        var phase = StartupPhaseCatalog.Get(CurrentPhase);
        var running = RunningPhaseDescription();
        var report = CreateReport(phase, new InvalidOperationException(
            "Point de diagnostic de durée ; aucune annulation ou réparation. " + running), null);
        report = report with
        {
            Classification = "Slow (not failed)",
            Summary = "Le démarrage est plus long que prévu. Opérations actives : " + running,
            Exception = "Aucune exception d’exécution signalée. Ceci est un instantané d’un démarrage encore en cours.",
            Exceptions = []
        };
        _diagnosticId = report.Id;
        _failurePhase = phase.Label;
        Changed(nameof(DiagnosticId));
        Changed(nameof(FailurePhaseLabel));
        DiagnosticTask = PersistSlowAsync(report);
    }

    /// <summary>
    /// Sets _failureReport only if no newer report has replaced _diagnosticId since, such as a
    /// failure that follows the slow snapshot.
    /// </summary>
    private async Task PersistSlowAsync(StartupReport report)
    {
        var location = await StartupDiagnosticStore.SaveAsync(report);
        if (_diagnosticId == report.Id)
            _failureReport = location;
    }

    /// <summary>
    /// After saving, records the attempt's completion with both flags false, along with the failed
    /// phase and context.
    /// </summary>
    private async Task PersistFailureAsync(StartupReport report)
    {
        _failureReport = await StartupDiagnosticStore.SaveAsync(report);
        Diagnostic("STARTUP_DIAGNOSTIC_CREATED", $"id={report.Id} path={_failureReport.TextPath} write_error={_failureReport.WriteError}");
        await StartupDiagnosticStore.CompleteAttemptAsync(AttemptId, false, false, report.ElapsedMilliseconds, report.Phase, report.Context);
    }

    /// <summary>
    /// Marks the step Recovered before building the report so the report shows it, then saves the
    /// report, remembers its id and notifies the store; any error is logged, not thrown.
    /// </summary>
    internal async Task RecordRecoveryAsync(
        StartupPhaseDefinition phase, Exception error, string recovery)
    {
        try
        {
            lock (_phaseGate)
            {
                var previous = _steps[phase.Id];
                _steps[phase.Id] = previous with
                {
                    Result = StartupStepResult.Recovered,
                    Error = error.ToString(),
                    Recovery = recovery
                };
            }
            var report = CreateReport(phase, error, recovery);
            var location = await StartupDiagnosticStore.SaveAsync(report);
            lock (_phaseGate) _recoveryIds.Add(report.Id);
            await StartupDiagnosticStore.ObserveRecoveryAsync(
                location, phase.Id, report.Summary);
            Diagnostic("STARTUP_RECOVERED", $"phase={phase.Id} diagnostic={report.Id} action={recovery}");
        }
        catch (Exception diagnosticFailure)
        {
            Diagnostic("STARTUP_RECOVERY_REPORT_FAILED",
                $"phase={phase.Id} original_error={error} diagnostic_error={diagnosticFailure}");
        }
    }

    /// <summary>
    /// Returns an empty string when no step is Running; elapsed time for each Running step is taken
    /// from its StartedUtc.
    /// </summary>
    internal string RunningPhaseDescription()
    {
        lock (_phaseGate)
            return string.Join("; ", _steps.Values
                .Where(step => step.Result == StartupStepResult.Running)
                .Select(step => $"{step.Definition.Id}/{step.Definition.Service} thread={step.ThreadId} elapsed_ms={(DateTime.UtcNow - step.StartedUtc!.Value).TotalMilliseconds:F0}"));
    }

    /// <summary>
    /// Copies the shared state under the lock and awaits outside it. It waits for the registered
    /// report writes, then records completion with the recovery ids joined by commas, and resolves
    /// earlier observations only when not in safe mode.
    /// </summary>
    internal async Task CompleteTelemetryAsync(bool safeMode)
    {
        Task[] pending;
        HashSet<string> current;
        Dictionary<string, string> context;
        lock (_phaseGate)
        {
            pending = _reportWrites.ToArray();
            current = new HashSet<string>(_recoveryIds);
            context = new(_context);
        }
        await Task.WhenAll(pending);
        context["startup.recovery_ids"] = string.Join(",", current);
        context["application.version"] = typeof(App).Assembly.GetName().Version?.ToString() ?? "unknown";
        await StartupDiagnosticStore.CompleteAttemptAsync(
            AttemptId, true, safeMode, _clock.Elapsed.TotalMilliseconds, CurrentPhase, context);
        if (!safeMode)
            await StartupDiagnosticStore.ResolvePreviousObservationsAsync(current);
    }
}
