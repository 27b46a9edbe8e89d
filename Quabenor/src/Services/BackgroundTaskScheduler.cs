using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FusePlayer.Services;

/// <summary>
/// Runs background work on a bounded number of slots per resource and keeps the operations shown
/// in the task centre. Work waiting for a slot starts by priority, then in arrival order; a
/// pending item whose token is cancelled never starts. No WPF type is used here: the worker builds
/// this file too.
/// </summary>
internal sealed class BackgroundTaskScheduler
{
    internal static BackgroundTaskScheduler Shared { get; } = new();

    /// <summary>
    /// Optional second sink for scheduler events, beside BackgroundSchedulerTrace.
    /// </summary>
    internal static Action<string, string>? Trace { get; set; }

    private static readonly AsyncLocal<BackgroundWorkPriority?> FlowPriority = new();
    private static readonly AsyncLocal<OperationRecord?> FlowOperation = new();
    private static readonly AsyncLocal<BackgroundTaskElement?> FlowElement = new();
    private static readonly AsyncLocal<WorkItem?> FlowWork = new();

    private readonly object _gate = new();
    private readonly List<WorkItem> _pending = [];
    private readonly Dictionary<BackgroundResource, int> _running = [];
    private readonly Dictionary<string, WorkItem> _byKey = new(StringComparer.Ordinal);
    private readonly Dictionary<string, OperationRecord> _operations = new(StringComparer.Ordinal);
    private readonly List<WorkItem> _active = [];
    private readonly ManualResetEventSlim _playbackIdle = new(true);
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Dictionary<object, CancellationTokenSource> _debounced = [];
    private CancellationTokenSource _interaction = new();
    private long _lastInteractionTicks = Environment.TickCount64;
    private readonly HashSet<SafeModeComponent> _suspended = [];

    internal event Action? TasksChanged;

    /// <summary>
    /// Cancelled when the scheduler shuts down; work that has no token of its own can observe it.
    /// </summary>
    internal CancellationToken Token => _lifetime.Token;

    internal PlaybackPriorityMode PlaybackMode { get; private set; }

    /// <summary>
    /// The last condition worth a health correction: a work item that failed with an unexpected
    /// error. Null while none was seen.
    /// </summary>
    internal BackgroundSchedulerIncident? SchedulerIncident { get; private set; }

    /// <summary>
    /// The priority of the work running in the current flow; outside scheduled work it is Visible,
    /// the priority of what the user is looking at.
    /// </summary>
    internal static BackgroundWorkPriority CurrentPriority => FlowPriority.Value ?? BackgroundWorkPriority.Visible;

    /// <summary>
    /// Enum values are stored, so their order is not their urgency: this rank is. Lower runs
    /// first.
    /// </summary>
    private static int Rank(BackgroundWorkPriority priority) => priority switch
    {
        BackgroundWorkPriority.PlaybackCritical => 0,
        BackgroundWorkPriority.Interaction => 1,
        BackgroundWorkPriority.Explicit => 2,
        BackgroundWorkPriority.Active => 3,
        BackgroundWorkPriority.Visible => 4,
        BackgroundWorkPriority.Normal => 5,
        BackgroundWorkPriority.PlaybackPrefetch => 6,
        BackgroundWorkPriority.ProbableNavigation => 7,
        BackgroundWorkPriority.Warm => 8,
        BackgroundWorkPriority.UserSynchronization => 9,
        BackgroundWorkPriority.Library => 10,
        BackgroundWorkPriority.Offscreen => 11,
        BackgroundWorkPriority.Maintenance => 12,
        BackgroundWorkPriority.LocalDataCompletion => 13,
        _ => 9,
    };

    /// <summary>
    /// True when priority is as urgent as threshold or less urgent.
    /// </summary>
    internal static bool IsAtOrBelowPriority(BackgroundWorkPriority priority, BackgroundWorkPriority threshold) =>
        Rank(priority) >= Rank(threshold);

    /// <summary>
    /// Slots per resource. SQLite writes one at a time; reads, disks and the network share a few.
    /// Interaction and playback work may take one slot beyond these.
    /// </summary>
    private static int Capacity(BackgroundResource resource) => resource switch
    {
        BackgroundResource.Sql => 1,
        BackgroundResource.DatabaseRead => 4,
        BackgroundResource.Disk => 2,
        BackgroundResource.Cpu => Math.Max(1, Environment.ProcessorCount - 1),
        BackgroundResource.Image => 2,
        BackgroundResource.Network => 6,
        BackgroundResource.Playback => 2,
        _ => 32,
    };

    /// <summary>
    /// The French name shown for work that has none of its own: the area its kind belongs to,
    /// e.g. "Miniatures" for "worker.catalog-thumbnails". It is also a translation key.
    /// </summary>
    internal static string FriendlyName(string kind) => BackgroundTaskElementResolver.Fallback(kind).Label;

    private static void Event(string name, string detail)
    {
        BackgroundSchedulerTrace.Event(name, detail);
        Trace?.Invoke(name, detail);
    }

    internal void NotifyChanged() => RaiseChanged();

    private void RaiseChanged()
    {
        try { TasksChanged?.Invoke(); }
        catch (Exception exception) when (exception is InvalidOperationException or ObjectDisposedException) { Event("BACKGROUND_TASKS_CHANGED_FAILED", exception.Message); }
    }

    // ---- Scheduling --------------------------------------------------------------------------

    /// <summary>
    /// Runs work on a slot of resource. key deduplicates: while an item with the same key is
    /// pending or running, its task is returned. Named aliases (cancellation, token, ct) are the
    /// same token as cancellationToken.
    /// </summary>
    internal Task<T> Schedule<T>(string kind, BackgroundWorkPriority priority, BackgroundResource resource,
        Func<CancellationToken, T> work, string? key = null, CancellationToken cancellationToken = default,
        bool userInitiated = false, bool preemptible = true, bool enforceBudget = false, bool trackProgress = false,
        bool schedulerOwned = true, CancellationToken cancellation = default, CancellationToken token = default,
        CancellationToken ct = default) =>
        Enqueue(kind, priority, resource, run => Task.FromResult(work(run)), key,
            Combine(cancellationToken, cancellation, token, ct), userInitiated, preemptible, enforceBudget,
            trackProgress, schedulerOwned, cancelWhileRunning: false, propagateCancellation: true);

    internal Task Schedule(string kind, BackgroundWorkPriority priority, BackgroundResource resource,
        Action<CancellationToken> work, string? key = null, CancellationToken cancellationToken = default,
        bool userInitiated = false, bool preemptible = true, bool enforceBudget = false, bool trackProgress = false,
        bool schedulerOwned = true, CancellationToken cancellation = default, CancellationToken token = default,
        CancellationToken ct = default) =>
        Enqueue<bool>(kind, priority, resource, run => { work(run); return Task.FromResult(true); }, key,
            Combine(cancellationToken, cancellation, token, ct), userInitiated, preemptible, enforceBudget,
            trackProgress, schedulerOwned, cancelWhileRunning: false, propagateCancellation: true);

    /// <summary>
    /// As Schedule, for asynchronous work. With cancelWhileRunning the caller stops waiting as
    /// soon as its token is cancelled, even while the work still runs; with propagateCancellation
    /// false a cancelled run gives default instead of throwing.
    /// </summary>
    internal Task<T> ScheduleAsync<T>(string kind, BackgroundWorkPriority priority, BackgroundResource resource,
        Func<CancellationToken, Task<T>> work, string? key = null, CancellationToken cancellationToken = default,
        bool userInitiated = false, string? cacheKey = null, bool cancelWhileRunning = false,
        bool propagateCancellation = true, CancellationToken cancellation = default, CancellationToken token = default) =>
        Enqueue(kind, priority, resource, work, key ?? cacheKey, Combine(cancellationToken, cancellation, token),
            userInitiated, preemptible: true, enforceBudget: false, trackProgress: false, schedulerOwned: true,
            cancelWhileRunning, propagateCancellation);

    internal Task ScheduleAsync(string kind, BackgroundWorkPriority priority, BackgroundResource resource,
        Func<CancellationToken, Task> work, string? key = null, CancellationToken cancellationToken = default,
        bool userInitiated = false, string? cacheKey = null, bool cancelWhileRunning = false,
        bool propagateCancellation = true, CancellationToken cancellation = default, CancellationToken token = default) =>
        Enqueue(kind, priority, resource, async run => { await work(run).ConfigureAwait(false); return true; },
            key ?? cacheKey, Combine(cancellationToken, cancellation, token), userInitiated, preemptible: true,
            enforceBudget: false, trackProgress: false, schedulerOwned: true, cancelWhileRunning, propagateCancellation);

    /// <summary>
    /// The running or pending work of that key, when it yields T; null when there is none, so
    /// the caller starts it.
    /// </summary>
    internal Task<T>? TryJoinCompletionRepair<T>(string key, BackgroundWorkPriority priority, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            if (!_byKey.TryGetValue(key, out var existing) || existing.Completion is not Task<T> task) return null;
            if (Rank(priority) < Rank(existing.Priority)) existing.Priority = priority;
            return cancellationToken.CanBeCanceled ? task.WaitAsync(cancellationToken) : task;
        }
    }

    private static CancellationToken Combine(params CancellationToken[] tokens)
    {
        var live = tokens.Where(token => token.CanBeCanceled).Distinct().ToArray();
        return live.Length switch
        {
            0 => CancellationToken.None,
            1 => live[0],
            _ => CancellationTokenSource.CreateLinkedTokenSource(live).Token,
        };
    }

    private Task<T> Enqueue<T>(string kind, BackgroundWorkPriority priority, BackgroundResource resource,
        Func<CancellationToken, Task<T>> work, string? key, CancellationToken callerToken, bool userInitiated,
        bool preemptible, bool enforceBudget, bool trackProgress, bool schedulerOwned, bool cancelWhileRunning,
        bool propagateCancellation)
    {
        if (userInitiated && Rank(priority) > Rank(BackgroundWorkPriority.Visible)) priority = BackgroundWorkPriority.Visible;
        var current = FlowWork.Value;
        // Work started from work that already holds a slot of the same resource, or that its
        // caller owns, runs in place: waiting for a second slot could wait forever.
        if (!schedulerOwned || current is not null && current.Resource == resource)
            return RunInline(priority, work, callerToken, propagateCancellation);
        WorkItem item;
        lock (_gate)
        {
            if (key is not null && _byKey.TryGetValue(key, out var existing) && existing.Completion is Task<T> shared)
            {
                if (Rank(priority) < Rank(existing.Priority)) existing.Priority = priority;
                Event("BACKGROUND_TASK_DEDUPLICATED", $"kind={kind} key={key}");
                return callerToken.CanBeCanceled ? shared.WaitAsync(callerToken) : shared;
            }
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The outcome is kept until the slot is released, so a caller that awaits the work no
            // longer finds it in the task list.
            Action settle = () => completion.TrySetCanceled();
            item = new WorkItem(this, kind, priority, resource, key, callerToken, preemptible, enforceBudget, trackProgress,
                FlowOperation.Value, BackgroundTaskElementResolver.ForWork(kind, FlowElement.Value), completion.Task)
            {
                Start = async run =>
                {
                    try
                    {
                        var result = await work(run).ConfigureAwait(false);
                        settle = () => completion.TrySetResult(result);
                    }
                    catch (OperationCanceledException) when (!propagateCancellation) { settle = () => completion.TrySetResult(default!); }
                    catch (OperationCanceledException exception) { settle = () => completion.TrySetCanceled(exception.CancellationToken); throw; }
                    catch (Exception exception) { settle = () => completion.TrySetException(exception); throw; }
                },
                Settle = () => settle(),
                Cancel = () => completion.TrySetCanceled(),
            };
            _pending.Add(item);
            if (key is not null) _byKey[key] = item;
        }
        if (callerToken.CanBeCanceled)
            item.CallerRegistration = callerToken.Register(() => CancelItem(item, fromCaller: true));
        Event("BACKGROUND_TASK_QUEUED", $"id={item.Id} kind={kind} priority={priority} resource={resource}");
        Dispatch();
        RaiseChanged();
        var result = (Task<T>)item.Completion;
        return cancelWhileRunning && callerToken.CanBeCanceled ? result.WaitAsync(callerToken) : result;
    }

    private static async Task<T> RunInline<T>(BackgroundWorkPriority priority, Func<CancellationToken, Task<T>> work,
        CancellationToken token, bool propagateCancellation)
    {
        token.ThrowIfCancellationRequested();
        // Set inside this async method, the priority flows into the work and not back out.
        FlowPriority.Value = priority;
        try { return await work(token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!propagateCancellation) { return default!; }
    }

    /// <summary>
    /// Starts pending items while their resource has a free slot, the most urgent first, then the
    /// oldest. A forced item goes before every other.
    /// </summary>
    private void Dispatch()
    {
        List<WorkItem> starting = [];
        lock (_gate)
        {
            foreach (var item in _pending.OrderBy(item => item.ForceStart ? -1 : Rank(item.Priority)).ThenBy(item => item.Sequence).ToArray())
            {
                var running = _running.GetValueOrDefault(item.Resource);
                var limit = Capacity(item.Resource) + (item.ForceStart || Rank(item.Priority) <= 1 ? 1 : 0);
                if (running >= limit) continue;
                _running[item.Resource] = running + 1;
                _pending.Remove(item);
                _active.Add(item);
                item.State = "Running";
                item.StartedUtc = DateTime.UtcNow;
                starting.Add(item);
            }
        }
        foreach (var item in starting) _ = Task.Run(() => RunAsync(item));
    }

    private async Task RunAsync(WorkItem item)
    {
        FlowPriority.Value = item.Priority;
        FlowOperation.Value = item.Operation;
        FlowElement.Value = item.Element;
        FlowWork.Value = item;
        Event("BACKGROUND_TASK_STARTED", $"id={item.Id} kind={item.Kind} waited_ms={(item.StartedUtc!.Value - item.QueuedUtc).TotalMilliseconds:0}");
        try
        {
            if (item.EnforceBudget) await WaitForPlaybackBudgetAsync(item.RunToken, item.Priority).ConfigureAwait(false);
            item.RunToken.ThrowIfCancellationRequested();
            await item.Start!(item.RunToken).ConfigureAwait(false);
            Event("BACKGROUND_TASK_COMPLETED", $"id={item.Id} kind={item.Kind}");
        }
        catch (OperationCanceledException)
        {
            Event("BACKGROUND_TASK_CANCELLED", $"id={item.Id} kind={item.Kind}");
        }
        catch (Exception exception)
        {
            SchedulerIncident = new BackgroundSchedulerIncident(DateTime.UtcNow, $"{item.Kind}: [{exception.GetType().Name}] {exception.Message}");
            Event("BACKGROUND_TASK_FAILED", $"id={item.Id} kind={item.Kind} error={exception.GetType().Name}: {exception.Message}");
        }
        finally
        {
            item.CallerRegistration.Dispose();
            lock (_gate)
            {
                _active.Remove(item);
                _running[item.Resource] = Math.Max(0, _running.GetValueOrDefault(item.Resource) - 1);
                if (item.Key is not null && _byKey.TryGetValue(item.Key, out var owner) && ReferenceEquals(owner, item)) _byKey.Remove(item.Key);
            }
            item.Source.Dispose();
            item.Settle!();
            Dispatch();
            RaiseChanged();
        }
    }

    /// <summary>
    /// A pending item is dropped at once; a running one has its token cancelled and ends when its
    /// work observes it. Non-preemptible work ignores the task centre.
    /// </summary>
    private bool CancelItem(WorkItem item, bool fromCaller)
    {
        if (!fromCaller && !item.Preemptible) return false;
        bool wasPending;
        lock (_gate)
        {
            wasPending = _pending.Remove(item);
            if (wasPending && item.Key is not null && _byKey.TryGetValue(item.Key, out var owner) && ReferenceEquals(owner, item)) _byKey.Remove(item.Key);
        }
        if (wasPending)
        {
            item.CallerRegistration.Dispose();
            item.Cancel!();
            Event("BACKGROUND_TASK_CANCELLED", $"id={item.Id} kind={item.Kind} pending=true");
            RaiseChanged();
            return true;
        }
        if (item.State != "Running") return false;
        try { item.Source.Cancel(); } catch (ObjectDisposedException) { return false; }
        item.State = "CancelRequested";
        RaiseChanged();
        return true;
    }

    /// <summary>
    /// Runs work once delay has passed without another call for the same key; a newer call
    /// cancels the older one, whether it still waits or already runs.
    /// </summary>
    internal void Debounce(object key, TimeSpan delay, BackgroundWorkPriority priority, Func<CancellationToken, Task> work)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        lock (_gate)
        {
            if (_debounced.Remove(key, out var previous)) previous.Cancel();
            _debounced[key] = source;
        }
        _ = RunDebouncedAsync(key, delay, priority, work, source);
    }

    private async Task RunDebouncedAsync(object key, TimeSpan delay, BackgroundWorkPriority priority, Func<CancellationToken, Task> work, CancellationTokenSource source)
    {
        try
        {
            await Task.Delay(delay, source.Token).ConfigureAwait(false);
            await ScheduleAsync("watcher", priority, BackgroundResource.Coordination, work, cancellationToken: source.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { Event("BACKGROUND_DEBOUNCE_FAILED", $"{exception.GetType().Name}: {exception.Message}"); }
        finally
        {
            lock (_gate) { if (_debounced.TryGetValue(key, out var current) && ReferenceEquals(current, source)) _debounced.Remove(key); }
            source.Dispose();
        }
    }

    internal void CancelDebounced()
    {
        CancellationTokenSource[] sources;
        lock (_gate) { sources = [.. _debounced.Values]; _debounced.Clear(); }
        foreach (var source in sources) { try { source.Cancel(); } catch (ObjectDisposedException) { } }
    }

    // ---- Playback and idle ------------------------------------------------------------------

    internal void SetPlaybackMode(PlaybackPriorityMode mode)
    {
        PlaybackMode = mode;
        if (mode == PlaybackPriorityMode.Active) _playbackIdle.Reset(); else _playbackIdle.Set();
        Event("BACKGROUND_PLAYBACK_MODE", $"mode={mode}");
    }

    internal void SetPlaybackActive(bool active) => SetPlaybackMode(active ? PlaybackPriorityMode.Active : PlaybackPriorityMode.Stopped);

    /// <summary>
    /// How long background work gives way, per call, while playback is active. Work as urgent as
    /// Visible does not wait.
    /// </summary>
    private static readonly TimeSpan PlaybackSlice = TimeSpan.FromMilliseconds(40);

    /// <summary>
    /// Called between the steps of background work: while media plays, work less urgent than
    /// Visible waits a short slice (or until playback stops), so playback keeps the disk and CPU.
    /// </summary>
    internal void YieldToPlayback(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (PlaybackMode != PlaybackPriorityMode.Active || !IsAtOrBelowPriority(CurrentPriority, BackgroundWorkPriority.Normal)) return;
        _playbackIdle.Wait(PlaybackSlice, cancellationToken);
    }

    internal Task WaitForPlaybackBudgetAsync(CancellationToken cancellationToken) =>
        WaitForPlaybackBudgetAsync(cancellationToken, CurrentPriority);

    internal async Task WaitForPlaybackBudgetAsync(CancellationToken cancellationToken, BackgroundWorkPriority priority)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (PlaybackMode != PlaybackPriorityMode.Active || !IsAtOrBelowPriority(priority, BackgroundWorkPriority.Normal)) return;
        await Task.Delay(PlaybackSlice, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Waits for the completion budget: while playback is active, local-data completion gives way
    /// slice by slice, and reports the wait through setWait (true while waiting).
    /// </summary>
    internal async Task WaitForCompletionBudgetAsync(CancellationToken cancellationToken, Action<bool>? setWait = null)
    {
        var waited = false;
        while (PlaybackMode == PlaybackPriorityMode.Active)
        {
            if (!waited) { waited = true; setWait?.Invoke(true); }
            await Task.Delay(PlaybackSlice * 5, cancellationToken).ConfigureAwait(false);
        }
        if (waited) setWait?.Invoke(false);
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Any user input: idle maintenance running under TryAcquireIdleMaintenance is withdrawn.
    /// </summary>
    internal void NotifyInteraction()
    {
        Interlocked.Exchange(ref _lastInteractionTicks, Environment.TickCount64);
        CancellationTokenSource previous;
        lock (_gate) { previous = _interaction; _interaction = new CancellationTokenSource(); }
        try { previous.Cancel(); } catch (ObjectDisposedException) { }
        previous.Dispose();
    }

    /// <summary>
    /// Grants an idle window when the user has been quiet for quietPeriod, nothing plays, safe mode
    /// does not hold maintenance and no work more urgent than Maintenance waits or runs. The token is cancelled at the next
    /// interaction.
    /// </summary>
    internal bool TryAcquireIdleMaintenance(TimeSpan quietPeriod, out CancellationToken idleCancellation)
    {
        idleCancellation = CancellationToken.None;
        lock (_gate) { if (_suspended.Contains(SafeModeComponent.Maintenance)) return false; }
        if (PlaybackMode == PlaybackPriorityMode.Active) return false;
        if (Environment.TickCount64 - Interlocked.Read(ref _lastInteractionTicks) < quietPeriod.TotalMilliseconds) return false;
        lock (_gate)
        {
            if (_pending.Concat(_active).Any(item => Rank(item.Priority) < Rank(BackgroundWorkPriority.Maintenance))) return false;
            idleCancellation = _interaction.Token;
        }
        return true;
    }

    /// <summary>
    /// Safe mode suspends every component until the user re-enables it; idle maintenance is
    /// granted only while the Maintenance component runs.
    /// </summary>
    internal void SetSafeMode(bool enabled)
    {
        lock (_gate)
        {
            _suspended.Clear();
            if (enabled) _suspended.UnionWith(Enum.GetValues<SafeModeComponent>());
        }
        Event("BACKGROUND_SAFE_MODE", $"enabled={enabled}");
    }

    internal void ReenableSafeModeComponent(SafeModeComponent component)
    {
        lock (_gate) _suspended.Remove(component);
        Event("BACKGROUND_SAFE_MODE_COMPONENT", $"component={component} enabled=true");
        RaiseChanged();
    }

    // ---- Flow scopes -------------------------------------------------------------------------

    /// <summary>
    /// Work scheduled and operations begun in this flow show element until the scope ends.
    /// </summary>
    internal static IDisposable EnterElementScope(BackgroundTaskElement element)
    {
        var previous = FlowElement.Value;
        FlowElement.Value = element;
        return new Scope(() => FlowElement.Value = previous);
    }

    /// <summary>
    /// Marks the current work and operation as waiting on something outside the scheduler (a
    /// lock, a slot) until disposed.
    /// </summary>
    internal static IDisposable EnterExternalWait(string code, string reason)
    {
        var work = FlowWork.Value;
        var operation = FlowOperation.Value;
        if (work is not null) { work.WaitReasonCode = code; work.WaitReason = reason; }
        if (operation is not null) { operation.WaitReasonCode = code; operation.WaitReason = reason; }
        return new Scope(() =>
        {
            if (work is not null && work.WaitReasonCode == code) { work.WaitReasonCode = ""; work.WaitReason = null; }
            if (operation is not null && operation.WaitReasonCode == code) { operation.WaitReasonCode = ""; operation.WaitReason = null; }
        });
    }

    /// <summary>
    /// Work started inside runs on its own, not as part of the enclosing operation.
    /// </summary>
    internal static IDisposable EnterIndependentCompletionScope()
    {
        var operation = FlowOperation.Value;
        var work = FlowWork.Value;
        FlowOperation.Value = null;
        FlowWork.Value = null;
        return new Scope(() => { FlowOperation.Value = operation; FlowWork.Value = work; });
    }

    internal static IDisposable EnterOperationScope(OperationRecord record)
    {
        var previous = FlowOperation.Value;
        FlowOperation.Value = record;
        return new Scope(() => FlowOperation.Value = previous);
    }

    /// <summary>
    /// Runs the rest of the flow at priority until disposed, for work done outside Schedule.
    /// </summary>
    internal static Lease Acquire(BackgroundWorkPriority priority, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Shared.YieldToPlayback(cancellationToken);
        var previous = FlowPriority.Value;
        FlowPriority.Value = priority;
        return new Lease(() => FlowPriority.Value = previous);
    }

    internal sealed class Lease : IDisposable
    {
        private Action? _release;
        internal Lease(Action release) => _release = release;
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }

    private sealed class Scope(Action undo) : IDisposable
    {
        private Action? _undo = undo;
        public void Dispose() => Interlocked.Exchange(ref _undo, null)?.Invoke();
    }

    // ---- Operations --------------------------------------------------------------------------

    /// <summary>
    /// Opens an operation shown in the task centre (or returns the live one of that id). Its
    /// callbacks answer the centre's pause, cancel, resume and retry. element and its aliases
    /// (library, initialElement, elementResolver) name what it works on.
    /// </summary>
    internal OperationHandle BeginOperation(string id, string kind, string name, BackgroundWorkPriority priority,
        Action? onPause = null, Action? onCancel = null, Action? onResume = null, Action? onRetry = null,
        bool retryable = false, Func<string?>? blockReason = null, DateTime? startedUtc = null,
        bool hasCheckpoint = false, bool canResumeAfterShutdown = false, BackgroundTaskElement? element = null,
        Action? cancel = null, Action? onInterrupt = null, string? checkpointJson = null, bool isLifecycleAction = false,
        BackgroundTaskElement? library = null, BackgroundTaskElement? initialElement = null,
        BackgroundTaskElement? elementResolver = null)
    {
        OperationRecord record;
        lock (_gate)
        {
            var parent = FlowOperation.Value;
            if (!_operations.TryGetValue(id, out record!) || record.IsFinished)
            {
                record = new OperationRecord(id) { QueuedUtc = startedUtc ?? DateTime.UtcNow };
                _operations[id] = record;
            }
            record.Kind = kind;
            record.Name = name;
            record.Priority = priority;
            record.Parent = parent is not null && parent.Id != id ? parent : null;
            record.State = "Running";
            record.StartedUtc = DateTime.UtcNow;
            record.FinishedUtc = null;
            record.Error = null;
            record.OnPause = onPause;
            record.OnCancel = onCancel ?? cancel;
            record.OnResume = onResume;
            record.OnRetry = onRetry;
            record.OnInterrupt = onInterrupt;
            record.Retryable = retryable || onRetry is not null;
            record.BlockReason = blockReason;
            record.CheckpointAvailable = hasCheckpoint;
            record.ResumableAfterShutdown = canResumeAfterShutdown;
            record.Element = element ?? library ?? initialElement ?? elementResolver ?? FlowElement.Value;
            record.Cancelable = true;
        }
        Event("BACKGROUND_OPERATION_STARTED", $"id={id} kind={kind} priority={priority}");
        RaiseChanged();
        return new OperationHandle(this, record);
    }

    /// <summary>
    /// Shows an operation that can be resumed (after a restart or an interruption) without running
    /// it; resume runs when the user asks, retry when it failed.
    /// </summary>
    internal void RegisterResumableOperation(string id, string kind, string name, BackgroundWorkPriority priority,
        Action resume, string? resumeDisplayState = null, bool allowPresentedResume = false,
        Func<string?>? blockReason = null, bool retryable = false, Action? retry = null, Action? cancel = null,
        DateTime? createdUtc = null, long completedItems = 0, long totalItems = 0, BackgroundTaskElement? element = null,
        Func<string?>? shutdownReasonProvider = null, bool ownsRecovery = false, Action? autoStart = null,
        Action? interruptAction = null, long totalBytes = 0, BackgroundTaskElement? elementResolver = null)
    {
        lock (_gate)
        {
            if (_operations.TryGetValue(id, out var live) && !live.IsFinished && live.State != "ResumeAvailable") return;
            _operations[id] = new OperationRecord(id)
            {
                Kind = kind,
                Name = name,
                Priority = priority,
                State = "ResumeAvailable",
                Stage = resumeDisplayState,
                QueuedUtc = createdUtc ?? DateTime.UtcNow,
                Completed = completedItems,
                Total = totalItems > 0 ? totalItems : totalBytes > 0 ? totalBytes : null,
                OnResume = resume,
                OnRetry = retry ?? autoStart,
                OnCancel = cancel,
                OnInterrupt = interruptAction,
                Retryable = retryable || retry is not null || autoStart is not null,
                BlockReason = blockReason ?? shutdownReasonProvider,
                CheckpointAvailable = true,
                ResumableAfterShutdown = allowPresentedResume || ownsRecovery,
                Element = element ?? elementResolver ?? FlowElement.Value,
                Cancelable = true,
            };
        }
        Event("BACKGROUND_OPERATION_RESUMABLE", $"id={id} kind={kind}");
        RaiseChanged();
    }

    internal bool IsOperationPending(string id)
    {
        lock (_gate) return _operations.TryGetValue(id, out var record) && record.State is "Pending" or "ResumeAvailable";
    }

    /// <summary>
    /// Puts a resumable operation back to ResumeAvailable, with an optional stage to show.
    /// </summary>
    internal void ResetResumeAvailable(string id, string? stage = null)
    {
        lock (_gate)
        {
            if (!_operations.TryGetValue(id, out var record)) return;
            record.State = "ResumeAvailable";
            record.FinishedUtc = null;
            record.WaitReason = null;
            record.ForceStartRequested = false;
            if (stage is not null) record.Stage = stage;
        }
        RaiseChanged();
    }

    /// <summary>
    /// Keeps a waiting operation waiting, with the reason shown beside it.
    /// </summary>
    internal void DeferTaskExecution(string id, string reason)
    {
        lock (_gate)
        {
            if (!_operations.TryGetValue(id, out var record) || record.IsFinished) return;
            record.State = "Pending";
            record.WaitReason = reason;
            record.WaitReasonCode = "Blocked";
        }
        Event("BACKGROUND_OPERATION_DEFERRED", $"id={id} reason={reason}");
        RaiseChanged();
    }

    internal void SetOperationCancelable(string id, bool cancelable)
    {
        lock (_gate) { if (_operations.TryGetValue(id, out var record)) record.Cancelable = cancelable; }
        RaiseChanged();
    }

    /// <summary>
    /// Reports the stage of the current work: to the work item itself when it tracks its own
    /// progress, else to the enclosing operation.
    /// </summary>
    internal void ReportCurrentWork(string stage, long? completed, long? total, string unit, string currentItem = "")
    {
        var work = FlowWork.Value;
        if (work is not null && (work.TrackProgress || FlowOperation.Value is null))
        {
            work.Stage = stage; work.Completed = completed; work.Total = total; work.Unit = unit; work.CurrentItem = currentItem;
            work.LastProgressUtc = DateTime.UtcNow;
        }
        else FlowOperation.Value?.Report(stage, completed, total, unit, currentItem);
        RaiseChanged();
    }

    /// <summary>
    /// Reports a stage on the operation that encloses the current flow.
    /// </summary>
    internal void ReportParentStage(string stage, long completed, long total, string unit = "éléments")
    {
        FlowOperation.Value?.Report(stage, completed, total, unit, "");
        RaiseChanged();
    }

    internal void WarnParentOperation(string message)
    {
        if (FlowOperation.Value is not { } operation) return;
        operation.Warn(message);
        RaiseChanged();
    }

    // ---- Task centre requests ----------------------------------------------------------------

    internal bool RequestTaskPause(string id)
    {
        var record = Find(id);
        if (record?.OnPause is not { } pause || record.State is not ("Running" or "Pending")) return false;
        record.State = "PauseRequested";
        Invoke(pause, "pause", id);
        RaiseChanged();
        return true;
    }

    internal bool RequestTaskCancel(string id)
    {
        WorkItem? item;
        lock (_gate) item = _pending.Concat(_active).FirstOrDefault(work => work.Id == id);
        if (item is not null) return CancelItem(item, fromCaller: false);
        var record = Find(id);
        if (record is null || record.IsFinished || !record.Cancelable) return false;
        if (record.OnCancel is { } cancel)
        {
            if (record.State is "Running" or "PauseRequested") record.State = "CancelRequested";
            else record.Finish("Cancelled");
            Invoke(cancel, "cancel", id);
        }
        else if (record.State is "Pending" or "ResumeAvailable" or "Paused" or "Interrupted") record.Finish("Cancelled");
        else return false;
        RaiseChanged();
        return true;
    }

    internal bool RequestTaskResume(string id)
    {
        var record = Find(id);
        if (record?.OnResume is not { } resume || record.State is not ("Paused" or "ResumeAvailable" or "Interrupted" or "Pending")) return false;
        if (record.BlockReason?.Invoke() is { } reason)
        {
            DeferTaskExecution(id, reason);
            return false;
        }
        record.State = "Pending";
        record.WaitReason = null;
        Invoke(resume, "resume", id);
        RaiseChanged();
        return true;
    }

    internal bool RequestTaskRetry(string id)
    {
        var record = Find(id);
        if (record?.OnRetry is not { } retry || record.State is not ("Failed" or "Interrupted" or "ResumeAvailable" or "CompletedWithWarnings")) return false;
        record.State = "Pending";
        record.Error = null;
        Invoke(retry, "retry", id);
        RaiseChanged();
        return true;
    }

    internal void RequestTaskForceStart(string id) => ForceStart(id);

    /// <summary>
    /// Puts a waiting item first in its queue, or runs a waiting operation's resume now.
    /// </summary>
    internal BackgroundForceStartResult ForceStart(string id)
    {
        WorkItem? item;
        lock (_gate) item = _pending.Concat(_active).FirstOrDefault(work => work.Id == id);
        if (item is not null)
        {
            if (item.State != "Pending") return new(false, "AlreadyRunning", "");
            item.ForceStart = true;
            Dispatch();
            RaiseChanged();
            return item.State == "Running" ? new(true, "Started", "") : new(true, "Queued", "attente d’un emplacement " + item.Resource);
        }
        var record = Find(id);
        if (record is null || record.IsFinished) return new(false, "Unavailable", "tâche introuvable");
        if (record.State is "Running" or "PauseRequested" or "CancelRequested") return new(false, "AlreadyRunning", "");
        record.ForceStartRequested = true;
        if (record.BlockReason?.Invoke() is { } reason) return new(false, "Blocked", reason);
        if (record.OnResume is { } resume)
        {
            record.State = "Pending";
            Invoke(resume, "force-start", id);
            RaiseChanged();
            return new(true, "Started", "");
        }
        return new(false, "Unavailable", "aucune reprise possible");
    }

    private OperationRecord? Find(string id)
    {
        lock (_gate) return _operations.GetValueOrDefault(id);
    }

    private static void Invoke(Action action, string what, string id)
    {
        try { action(); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Event("BACKGROUND_TASK_ACTION_FAILED", $"id={id} action={what} error={exception.GetType().Name}: {exception.Message}");
        }
    }

    // ---- Snapshots ---------------------------------------------------------------------------

    /// <summary>
    /// How long a finished operation stays visible in the task centre.
    /// </summary>
    private static readonly TimeSpan FinishedRetention = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Operations with their scheduled work as children, then work outside any operation.
    /// Operations finished more than 30 minutes ago are dropped.
    /// </summary>
    internal IReadOnlyList<BackgroundTaskView> GetTasksSnapshot()
    {
        lock (_gate)
        {
            var cutoff = DateTime.UtcNow - FinishedRetention;
            foreach (var stale in _operations.Values.Where(record => record.FinishedUtc < cutoff).Select(record => record.Id).ToArray())
                _operations.Remove(stale);
            var work = _active.Concat(_pending).OrderBy(item => item.Sequence).ToArray();
            var operations = _operations.Values.OrderBy(record => record.Sequence).ToArray();
            var views = new List<BackgroundTaskView>();
            foreach (var record in operations.Where(record => record.Parent is null || !_operations.ContainsKey(record.Parent.Id)))
                views.Add(View(record, operations, work));
            views.AddRange(work.Where(item => item.Operation is null || !_operations.ContainsKey(item.Operation.Id)).Select(item => View(item, null)));
            return views;
        }
    }

    internal IReadOnlyList<BackgroundTaskView> GetOperationsSnapshot(params string[] kinds) =>
        GetTasksSnapshot().Where(view => kinds.Contains(view.Kind, StringComparer.Ordinal)).ToArray();

    private BackgroundTaskView View(OperationRecord record, OperationRecord[] operations, WorkItem[] work)
    {
        var children = operations.Where(child => child.Parent == record).Select(child => View(child, operations, work))
            .Concat(work.Where(item => item.Operation == record).Select(item => View(item, record.Id)))
            .Concat(record.ImportedChildren)
            .ToArray();
        var state = record.State == "Completed" && record.WarningCount > 0 ? "CompletedWithWarnings" : record.State;
        var element = BackgroundTaskElementResolver.Resolved(record.Kind, record.Element, record.CurrentItem);
        return new BackgroundTaskView(record.Id, record.Name, record.Kind, state, record.Priority.ToString(), record.Stage,
            record.Completed, record.Total, record.QueuedUtc, record.StartedUtc, record.FinishedUtc, record.Error, record.WaitReason,
            record.OnPause is not null && state is "Running" or "Pending",
            record.Cancelable && !record.IsFinished && (record.OnCancel is not null || state is "Pending" or "ResumeAvailable" or "Paused" or "Interrupted"),
            record.OnResume is not null && state is "Paused" or "ResumeAvailable" or "Interrupted",
            record.OnRetry is not null && state is "Failed" or "Interrupted" or "CompletedWithWarnings", children)
        {
            CanForceStart = record.OnResume is not null && state is "Pending" or "ResumeAvailable",
            ForceStartRequested = record.ForceStartRequested,
            WaitReasonCode = record.WaitReasonCode,
            ParentTaskId = record.Parent?.Id,
            InternalName = record.Kind,
            RequestId = record.Id,
            Worker = Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            CurrentItem = record.CurrentItem,
            Element = element!,
            Unit = record.Unit,
            LastActivityUtc = record.LastProgressUtc ?? record.StartedUtc,
            LastProgressUtc = record.LastProgressUtc,
            IsStalled = state == "Running" && DateTime.UtcNow - (record.LastProgressUtc ?? record.StartedUtc ?? record.QueuedUtc) > TimeSpan.FromMinutes(10),
            WarningCount = record.WarningCount,
            GroupEnteredUtc = record.QueuedUtc,
            GroupArrivalOrder = record.Sequence,
            IsActiveStep = state == "Running",
        };
    }

    private static BackgroundTaskView View(WorkItem item, string? parentId) =>
        new(item.Id, FriendlyName(item.Kind), item.Kind, item.State, item.Priority.ToString(), item.Stage, item.Completed,
            item.Total, item.QueuedUtc, item.StartedUtc, null, null, item.WaitReason ?? (item.State == "Pending" ? "attente d’un emplacement " + item.Resource : null),
            false, item.Preemptible, false, false, [])
        {
            CanForceStart = item.State == "Pending",
            ForceStartRequested = item.ForceStart,
            WaitReasonCode = item.WaitReasonCode.Length > 0 ? item.WaitReasonCode : item.State == "Pending" ? "WaitingForResource" : "",
            ParentTaskId = parentId,
            InternalName = item.Kind,
            RequestId = item.Key ?? item.Id,
            Worker = Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            CurrentItem = item.CurrentItem,
            Element = BackgroundTaskElementResolver.Resolved(item.Kind, item.Element, item.CurrentItem)!,
            Unit = item.Unit,
            LastActivityUtc = item.LastProgressUtc ?? item.StartedUtc,
            LastProgressUtc = item.LastProgressUtc,
            GroupEnteredUtc = item.QueuedUtc,
            GroupArrivalOrder = item.Sequence,
            IsActiveStep = item.State == "Running",
            Role = item.Preemptible ? "Required" : "Critical",
            IsCritical = !item.Preemptible,
        };

    // ---- Records -----------------------------------------------------------------------------

    private sealed class WorkItem(BackgroundTaskScheduler owner, string kind, BackgroundWorkPriority priority,
        BackgroundResource resource, string? key, CancellationToken callerToken, bool preemptible, bool enforceBudget,
        bool trackProgress, OperationRecord? operation, BackgroundTaskElement? element, Task completion)
    {
        internal readonly long Sequence = BackgroundTaskStates.NextSequence();
        internal string Id { get; } = "work:" + BackgroundTaskStates.NextSequence().ToString(System.Globalization.CultureInfo.InvariantCulture);
        internal string Kind { get; } = kind;
        internal BackgroundWorkPriority Priority { get; set; } = priority;
        internal BackgroundResource Resource { get; } = resource;
        internal string? Key { get; } = key;
        internal bool Preemptible { get; } = preemptible;
        internal bool EnforceBudget { get; } = enforceBudget;
        internal bool TrackProgress { get; } = trackProgress;
        internal OperationRecord? Operation { get; } = operation;
        internal BackgroundTaskElement? Element { get; } = element;
        internal Task Completion { get; } = completion;
        internal CancellationTokenSource Source { get; } = CancellationTokenSource.CreateLinkedTokenSource(callerToken, owner._lifetime.Token);
        internal CancellationToken RunToken => Source.Token;
        internal CancellationTokenRegistration CallerRegistration { get; set; }
        internal Func<CancellationToken, Task>? Start { get; init; }
        internal Action? Settle { get; init; }
        internal Action? Cancel { get; init; }
        internal DateTime QueuedUtc { get; } = DateTime.UtcNow;
        internal DateTime? StartedUtc { get; set; }
        internal volatile string State = "Pending";
        internal volatile bool ForceStart;
        internal string? Stage { get; set; }
        internal long? Completed { get; set; }
        internal long? Total { get; set; }
        internal string Unit { get; set; } = "éléments";
        internal string CurrentItem { get; set; } = "";
        internal string? WaitReason { get; set; }
        internal string WaitReasonCode { get; set; } = "";
        internal DateTime? LastProgressUtc { get; set; }
    }

    internal sealed class OperationRecord(string id)
    {
        internal readonly long Sequence = BackgroundTaskStates.NextSequence();
        internal string Id { get; } = id;
        internal string Kind { get; set; } = "";
        internal string Name { get; set; } = "";
        internal BackgroundWorkPriority Priority { get; set; }
        internal OperationRecord? Parent { get; set; }
        internal volatile string State = "Pending";
        internal string? Stage { get; set; }
        internal long? Completed { get; set; }
        internal long? Total { get; set; }
        internal string Unit { get; set; } = "éléments";
        internal string CurrentItem { get; set; } = "";
        internal string? Error { get; set; }
        internal string? WaitReason { get; set; }
        internal string WaitReasonCode { get; set; } = "";
        internal int WarningCount { get; set; }
        internal DateTime QueuedUtc { get; set; } = DateTime.UtcNow;
        internal DateTime? StartedUtc { get; set; }
        internal DateTime? FinishedUtc { get; set; }
        internal DateTime? LastProgressUtc { get; set; }
        internal Action? OnPause { get; set; }
        internal Action? OnCancel { get; set; }
        internal Action? OnResume { get; set; }
        internal Action? OnRetry { get; set; }
        internal Action? OnInterrupt { get; set; }
        internal bool Retryable { get; set; }
        internal Func<string?>? BlockReason { get; set; }
        internal bool CheckpointAvailable { get; set; }
        internal bool ResumableAfterShutdown { get; set; }
        internal bool Cancelable { get; set; } = true;
        internal bool ForceStartRequested { get; set; }
        internal bool BudgetWait { get; set; }
        internal BackgroundTaskElement? Element { get; set; }
        internal IReadOnlyList<BackgroundTaskView> ImportedChildren { get; set; } = [];
        internal bool IsFinished => State is "Completed" or "CompletedWithWarnings" or "Cancelled" or "Failed";

        internal void Report(string stage, long? completed, long? total, string? unit, string? currentItem)
        {
            Stage = stage;
            Completed = completed;
            Total = total;
            if (!string.IsNullOrEmpty(unit)) Unit = unit;
            if (currentItem is not null) CurrentItem = currentItem;
            LastProgressUtc = DateTime.UtcNow;
            if (State is "Pending" or "ResumeAvailable") { State = "Running"; StartedUtc ??= DateTime.UtcNow; }
        }

        internal void Warn(string message)
        {
            WarningCount++;
            Error = message;
        }

        internal void Finish(string state, string? error = null)
        {
            State = state;
            if (error is not null) Error = error;
            FinishedUtc = DateTime.UtcNow;
            WaitReason = null;
        }
    }

    /// <summary>
    /// The handle of an operation opened by BeginOperation, or of a known operation id.
    /// </summary>
    internal sealed class OperationHandle : BackgroundTaskHandle
    {
        internal OperationHandle(BackgroundTaskScheduler scheduler, string id)
            : base(scheduler, scheduler.Find(id) ?? new OperationRecord(id)) { }

        internal OperationHandle(BackgroundTaskScheduler scheduler, OperationRecord record) : base(scheduler, record) { }
    }
}

/// <summary>
/// Reports progress and the end of a task-centre operation. Every call raises TasksChanged.
/// </summary>
internal class BackgroundTaskHandle
{
    private readonly BackgroundTaskScheduler _scheduler;
    private readonly BackgroundTaskScheduler.OperationRecord _record;

    private protected BackgroundTaskHandle(BackgroundTaskScheduler scheduler, BackgroundTaskScheduler.OperationRecord record)
    {
        _scheduler = scheduler;
        _record = record;
    }

    internal string Id => _record.Id;

    internal void Report(string stage) => Update(() => _record.Report(stage, _record.Completed, _record.Total, null, null));

    /// <summary>
    /// A stage with its progress; element, when given, names what the operation now works on.
    /// </summary>
    internal void Report(string stage, long completed, long total, BackgroundTaskElement? element = null) => Update(() =>
    {
        _record.Report(stage, completed, total, null, null);
        if (element is not null) _record.Element = element;
    });

    internal void Increment() => Update(() => _record.Report(_record.Stage ?? "", (_record.Completed ?? 0) + 1, _record.Total, null, null));

    /// <summary>
    /// A synchronisation progress line: the stage, with the library named when there is one.
    /// </summary>
    internal void ReportSynchronization(string text, string? libraryName) =>
        Update(() => _record.Report(string.IsNullOrWhiteSpace(libraryName) ? text : libraryName + " — " + text, _record.Completed, _record.Total, null, null));

    internal void Warn(string message) => Update(() => _record.Warn(message));

    internal void Complete() => Update(() => _record.Finish("Completed"));

    internal void Fail(string message) => Update(() => _record.Finish("Failed", message));

    internal void Cancelled() => Update(() => _record.Finish("Cancelled"));

    /// <summary>
    /// Paused and Interrupted are not final: the operation can be resumed when it has a resume
    /// callback.
    /// </summary>
    internal void Paused() => Update(() => { _record.State = _record.CheckpointAvailable && _record.OnResume is null ? "ResumeAvailable" : "Paused"; _record.WaitReason = null; });

    internal void Interrupted() => Update(() => { _record.State = "Interrupted"; _record.FinishedUtc = DateTime.UtcNow; });

    internal void SetCheckpointAvailable(bool available) => Update(() => _record.CheckpointAvailable = available);

    internal void SetElement(BackgroundTaskElement element) => Update(() => _record.Element = element);

    /// <summary>
    /// Shows (true) or clears the wait for the completion budget.
    /// </summary>
    internal void SetBudgetWait(bool waiting) => Update(() =>
    {
        _record.BudgetWait = waiting;
        _record.WaitReasonCode = waiting ? "WaitingForBudget" : "";
        _record.WaitReason = waiting ? "lecture en cours" : null;
    });

    /// <summary>
    /// Takes the task list of a worker process as this operation's children.
    /// </summary>
    internal void ImportChildren(IReadOnlyList<BackgroundTaskView> children, int warningCount) => Update(() =>
    {
        _record.ImportedChildren = children.Select(child => child.ParentTaskId is null ? child with { ParentTaskId = _record.Id } : child).ToArray();
        _record.WarningCount = Math.Max(_record.WarningCount, warningCount);
    });

    /// <summary>
    /// Makes this operation the parent of the work scheduled in the flow until disposed.
    /// </summary>
    internal IDisposable EnterScope() => BackgroundTaskScheduler.EnterOperationScope(_record);

    private void Update(Action change)
    {
        change();
        _record.LastProgressUtc = DateTime.UtcNow;
        _scheduler.NotifyChanged();
    }
}
